using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UltimateAscent.Features;

internal static class A17_BeeAmbush {
    // Marks a swarm this sent, in its instantiation data.
    internal const string Marker = "UltimateAscent.bees";
    private const float ChancePerMoment     = 0.50f;
    internal const float AngrySeconds       = 50f;

    // How far an ambush swarm may be from its hive before it calms.
    private const float Leash = 120f;

    // Used when no hive has yet named the swarm prefab.
    private const string FallbackPrefab = "BeeSwarm";

    // How far from the scout a swarm appears.
    internal const float MinSpawnDistance = 3f;
    internal const float MaxSpawnDistance = 3.5f;

    // How long a swarm keeps its scout before the game may calm it (TryDeAggro).
    internal const float MinChaseSeconds = 12f;

    // How far apart two scouts' moments are kept.
    internal const float ApartSeconds = 30f;

    private static string prefabName;
    private static BeeSwarm template;

    // The stretch under way when the moments were drawn, and where it began/ended.
    // Moments are measured along it, so a wrap past midnight is not taken for the
    // far side of the day.
    private static bool stretchIsDay;
    private static float stretchFrom;
    private static float stretchTo;

    // While set, no moments are drawn or reached.
    internal static bool HeldOff;

    // Troubleshooting: checks made, and what they found.
    internal static int ChecksMade;
    internal static int MomentsCome;
    internal static int RollsSkipped;
    internal static int MomentsAfterFire;
    internal static int CalledOff;

    // A count of the days whose check has begun; a scout ambushed on one is not
    // drawn for again until the next.
    private static int beeDay;

    // Whether the lit campfire has already called the swarms off.
    private static bool fireSeen;

    /// <summary>
    /// Weakly keyed, so a chase window does not keep its swarm alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BeeSwarm, Chase> chases = new();
    private static float lastTime = -1f;
    private static float lastCheckAt = -1000f;
    /// <summary>
    /// A scout's moment by ViewID, as an hour of timeOfDay. NaN means no ambush this stretch and
    /// PositiveInfinity means it has come; neither ever passes. A scout with no entry is rolled on
    /// the next tick.
    /// </summary>
    private static readonly Dictionary<int, float> moments = [];

    // A scout's last ambush, by the day count it fell on.
    private static readonly Dictionary<int, int> ambushedOn = [];

    internal static float Chance = ChancePerMoment;

    // Swarms sent out, so a lit campfire can call them off.
    private static readonly List<BeeSwarm> sent = [];

    internal static bool StillChasing(BeeSwarm swarm) =>
        swarm != null && chases.TryGetValue(swarm, out Chase chasing) && Time.time < chasing.until;
    private sealed class Chase { internal float until; }

    internal static bool IsAmbush(BeeSwarm swarm) {
        object[] parts = swarm.photonView != null ? swarm.photonView.InstantiationData : null;
        return parts is { Length: > 0 }
            && (parts[0] as string == Marker || parts[0] as string == ScatteredBees.Marker);
    }

    // Marks a scout as having been ambushed on this day, so the same one
    // is not drawn for again until the next.
    internal static void Ambushed(Character scout) {
        ambushedOn[scout.photonView.ViewID] = beeDay;
    }

    // An ambush swarm has no hive to look for.
    [HarmonyLib.HarmonyPatch(typeof(BeeSwarm), nameof(BeeSwarm.TryGetBeehive))]
    static class NoHive {
        /// <summary>
        /// Returning false skips the game's hive lookup.
        /// </summary>
        static bool Prefix(BeeSwarm __instance) {
            if (!IsAmbush(__instance)) return true;
            __instance.beehiveID = -1;
            return false;
        }
    }

    // An ambush swarm keeps its scout for its first seconds while he is up.
    [HarmonyLib.HarmonyPatch(typeof(BeeSwarm), nameof(BeeSwarm.TryDeAggro))]
    static class ChasesItsScout {
        static bool Prefix(BeeSwarm __instance) {
            Character target = __instance.currentAggroCharacter;
            // Returning false skips the game's TryDeAggro, and only while the chase window is open
            // and the target is conscious.
            return !StillChasing(__instance) || target == null || !target.data.fullyConscious;
        }
    }

    // An ambush swarm's hive distance is its leash; with no one to chase and
    // past it, the game's own aggro update is skipped.
    [HarmonyLib.HarmonyPatch(typeof(BeeSwarm), nameof(BeeSwarm.UpdateAggro))]
    static class StayLeashed {
        /// <summary>
        /// Only the owner drives the swarm. TryDeAggro runs first, through ChasesItsScout. The
        /// game's update then runs only while there is a target or the swarm is within
        /// maxHiveDistance less hiveAggroDistance.
        /// </summary>
        static bool Prefix(BeeSwarm __instance) {
            if (!IsAmbush(__instance) || !__instance.photonView.IsMine) return true;
            __instance.maxHiveDistance = Leash;
            __instance.TryDeAggro();
            return __instance.currentAggroCharacter != null
                || __instance.currentLastSawHiveDistance
                   <= __instance.maxHiveDistance - __instance.hiveAggroDistance;
        }
    }

    // Disperses the swarms still out, once while the fire stays lit.
    private static void CallOff() {
        // Runs once until Tick clears fireSeen when the fire no longer counts as lit.
        if (fireSeen) return;
        fireSeen = true;
        if (sent.Count == 0) return;
        foreach (BeeSwarm surviving in sent) {
            if (surviving != null && surviving.photonView != null
                && surviving.photonView.IsMine && !surviving.dispersing) {
                surviving.Disperse();
                CalledOff++;
            }
        }
        sent.Clear();
        Plugin.Debug("Ascent 17: the Tropics' campfire is lit; the ambush swarms still out disperse.");
    }

    // The two clock times the check runs at, day's then night's.
    internal static void Checks(DayNightManager clock, out float dayBegins, out float nightBegins) { dayBegins = clock.dayStart; nightBegins = clock.dayEnd; }

    internal static bool MomentOf(Character scout, out float moment) =>
        moments.TryGetValue(scout.photonView.ViewID, out moment);

    internal static void Reset() { lastTime = -1f; lastCheckAt = -1000f; moments.Clear(); beeDay = 0; ambushedOn.Clear(); sent.Clear(); fireSeen = false; }

    // True once the climb has gone past the Tropics.
    internal static bool TropicsFireLit => Core.Map.CurrentPlace is not (Core.Place.Shore or Core.Place.Tropics or Core.Place.Unknown);

    // The stretch the moments were drawn over.
    internal static (bool isDay, float from, float to) Stretch => (stretchIsDay, stretchFrom, stretchTo);

    // Whether a moment lies between two readings of the clock; a step back is
    // only taken for a wrap past midnight when it is a long one.
    private static bool Passed(float from, float to, float moment) =>
        from <= to ? from < moment && moment <= to
                   : from - to >= 12f && (moment > from || moment <= to);

    internal static void Tick() {
        if (!Core.Rules.Enabled(17)
            || !Core.Rules.Hazard(RunSettings.SETTINGTYPE.Bees)
            || !Core.Rules.IsHost
            || !Photon.Pun.PhotonNetwork.InRoom
            || DayNightManager.instance == null
            || LoadingScreenHandler.loading
            || !MapHandler.ExistsAndInitialized)
            return;

        DayNightManager clock = DayNightManager.instance;
        float now = clock.timeOfDay % 24f;
        float then = lastTime;
        lastTime = now;

        // The campfire first, and on every tick: any swarm still out goes home.
        if (TropicsFireLit) {
            CallOff();
            // A moment still to come is let pass rather than spawn a swarm
            // around the camp.
            foreach (Character scout in Scouts()) {
                if (
                    moments.TryGetValue(scout.photonView.ViewID, out float later)
                        && !float.IsNaN(later) && !float.IsInfinity(later)) {
                    // NaN keeps a moment from coming; moments already come stay PositiveInfinity.
                    // lastTime is still updated on this path.
                    moments[scout.photonView.ViewID] = float.NaN;
                    MomentsAfterFire++;
                }
            }
            return;
        }
        fireSeen = false;

        if (HeldOff) return;

        // The first reading draws for the stretch under way; after that a
        // check runs as the day or the night begins.
        if (then < 0f) {
            // then is negative only on the first reading after Reset; begun false leaves the day
            // count alone.
            Check(clock, now, begun: false);
            return;
        }

        Checks(clock, out float dayBegins, out float nightBegins);
        // Passed takes in moments in (then, now]. A step back counts as a wrap past midnight only
        // when it drops at least 12 hours of clock. So 23.9 to 0.1 takes in
        // 23.95 and 0.05, while 10.0 to 9.5 takes in nothing.
        if ((Passed(then, now, dayBegins) || Passed(then, now, nightBegins))
            && Time.time - lastCheckAt >= ApartSeconds) {
            // Checks stay ApartSeconds of real time apart; a turn reached sooner after the last
            // check draws nothing.
            lastCheckAt = Time.time;
            Check(clock, now, begun: true);
        }

        foreach (Character scout in Scouts())
            if (!moments.ContainsKey(scout.photonView.ViewID)) Roll(clock, scout, now);

        // A scout whose moment has come is ambushed if he is up and in the Tropics.
        foreach (Character scout in Scouts()) {
            if (moments.TryGetValue(scout.photonView.ViewID, out float moment)
                && !float.IsNaN(moment) && !float.IsInfinity(moment)
                && Passed(then, now, moment)) {
                // Marked as come before any spawn is tried, so a moment passes at most once even
                // when the scout is down or away, or the spawn fails.
                moments[scout.photonView.ViewID] = float.PositiveInfinity;
                MomentsCome++;
                if (scout.data.fullyConscious && InTropics(scout)) {
                    if (Spawn(scout)) Ambushed(scout);
                } else
                    Plugin.Debug($"Ascent 17: {scout.characterName}'s bee moment came; not in the Tropics (or not up), left alone.");
            }
        }
    }

    // One of the bees' checks: finds the stretch under way and draws a moment
    // in it for every scout.
    private static void Check(DayNightManager clock, float now, bool begun) {
        stretchIsDay = now >= clock.dayStart && now < clock.dayEnd;
        stretchFrom = stretchIsDay ? clock.dayStart : clock.dayEnd;
        stretchTo = stretchIsDay ? clock.dayEnd : clock.dayStart;
        // Only a check that begins a day moves the count on. The night after a day shares its
        // count, so a scout ambushed by day is skipped that night too.
        if (begun && stretchIsDay) beeDay++;
        moments.Clear();
        ChecksMade++;
        foreach (Character scout in Scouts())
            Roll(clock, scout, now);
        int picked = moments.Values.Count(m => !float.IsNaN(m));
        // The moments in the order they come along the stretch.
        Plugin.Debug(
            $"Ascent 17: the bees' check {(begun ? "as the" : "in the")} {(stretchIsDay ? "day" : "night")} {(begun ? "begins" : "running")}: {picked} of {moments.Count} scout(s) to be ambushed, at "
            + string.Join(", ",
                moments.Values.Where(m => !float.IsNaN(m))
                    .OrderBy(Since)
                    .Select(clock.FloatToTimeString)) + ".");
    }

    // One chance on the stretch, and a point in it still to come for a scout
    // who took, kept apart from everyone else's (NaN is the miss). One already
    // ambushed on this day is left out (RollsSkipped).
    private static void Roll(DayNightManager clock, Character scout, float now) {
        if (ambushedOn.TryGetValue(scout.photonView.ViewID, out int day) && day == beeDay) {
            moments[scout.photonView.ViewID] = float.NaN;
            RollsSkipped++;
            return;
        }
        if (Random.value >= Chance) {
            moments[scout.photonView.ViewID] = float.NaN;
            return;
        }
        // The seconds apart, as hours of timeOfDay at the day's length.
        float apart = ApartSeconds
                      / (Mathf.Max(clock.dayLengthInMinutes, 0.01f) * 60f) * 24f;
        // apart is 30 seconds as hours of clock: at a 20-minute day, 30 / 1200 * 24 = 0.6 hours.
        // The Max keeps a zero day length from dividing by zero.
        List<float> others = moments.Values
            .Where(m => !float.IsNaN(m) && !float.IsInfinity(m))
            .Select(Since)
            .ToList();
        // The window runs along the stretch from just past now to its end. The 0.01 hour keeps the
        // moment ahead of the current reading, so Passed can still reach it. A night from 21 to 5
        // is 8 hours long, and an offset of 5 maps back to 2.0.
        float offset = PickMoment(Since(now) + 0.01f,
            Mathf.Repeat(stretchTo - stretchFrom, 24f), others, apart);
        moments[scout.photonView.ViewID] = Mathf.Repeat(stretchFrom + offset, 24f);
    }

    // An hour measured along the stretch from its turn.
    private static float Since(float hour) => Mathf.Repeat(hour - stretchFrom, 24f);

    // A random point in the window that keeps apart from every moment taken.
    internal static float PickMoment(float from, float to, List<float> others, float apart) {
        if (to <= from) return from;
        // Each taken moment cuts a band of apart on either side out of the free spans; spans left
        // empty are dropped.
        List<(float from, float to)> spare = new() { (from, to) };
        foreach (float taken in others) {
            List<(float from, float to)> next = [];
            foreach ((float a, float b) in spare) {
                if (taken - apart > a) next.Add((a, Mathf.Min(b, taken - apart)));
                if (taken + apart < b) next.Add((Mathf.Max(a, taken + apart), b));
            }
            spare = next.Where(f => f.to > f.from).ToList();
        }
        float free = spare.Sum(f => f.to - f.from);
        if (free > 0.00001f) {
            // A uniform point over the total free length. Spans 1–2 and 4–6 give 3 free, and a
            // point of 2.5 lands at 5.5.
            float point = Random.Range(0f, free);
            foreach ((float a, float b) in spare) {
                if (point <= b - a) return a + point;
                point -= b - a;
            }
            return spare[^1].to;
        }
        // With no room left: the window's ends or the middle of a gap between
        // moments, whichever lies farthest from all of them.
        List<float> walls = others.Where(o => o > from && o < to).OrderBy(o => o).ToList();
        walls.Insert(0, from);
        walls.Add(to);
        List<float> ideal = new() { from, to };
        for (int i = 0; i + 1 < walls.Count; i++) ideal.Add((walls[i] + walls[i + 1]) / 2f);
        return ideal.OrderByDescending(c => others.Count == 0 ? float.PositiveInfinity : others.Min(o => Mathf.Abs(o - c))).First();
    }

    // The living scouts, without bots and the Scoutmaster.
    private static List<Character> Scouts() => [
        .. Character.AllCharacters.Where(c => c != null && !c.isBot && !c.isScoutmaster
                                                               && c.data != null && !c.data.dead
                                                               && c.photonView != null)
    ];

    // Where the ground is known it decides who is in the Tropics; otherwise
    // the climb's place does.
    internal static bool InTropics(Character character) =>
        Core.Map.TryGetGroundBiome(character.Center, out Biome.BiomeType ground)
            ? ground == Biome.BiomeType.Tropics
            : Core.Map.CurrentPlace == Core.Place.Tropics;

   // The moment comes: a bee swarm near the scout, angry at once and aimed at him.
   private static bool Spawn(Character target) {
        // The marker in the instantiation data is what IsAmbush reads on every client.
        GameObject swarmObject = Photon.Pun.PhotonNetwork.Instantiate(PrefabName(), SpawnPoint(target),
            Quaternion.identity, 0, [Marker]);
        BeeSwarm swarm = swarmObject != null ? swarmObject.GetComponent<BeeSwarm>() : null;
        if (swarm == null) return false;
        // No hive to go back to.
        swarm.beehiveID = -1;
        swarm.maxHiveDistance = Leash;
        swarm.currentAggroCharacter = target;
        swarm.GetAngry(AngrySeconds);
        chases.AddOrUpdate(swarm, new Chase { until = Time.time + MinChaseSeconds });
        // Swarms that are gone are forgotten.
        sent.RemoveAll(s => s == null);
        sent.Add(swarm);
        Plugin.Log.LogInfo($"Ascent 17: a bee swarm ambushes {target.characterName}.");
        return true;
    }

    private static Vector3 SpawnPoint(Character target) {
        float distance = Random.Range(MinSpawnDistance, MaxSpawnDistance);
        Vector3 here = target.Center;
        // Up to eight directions at the chosen distance, one unit up. The first with no terrain
        // between the scout and the point wins; otherwise two units straight above.
        for (int i = 0; i < 8; i++) {
            Vector2 step = Random.insideUnitCircle.normalized;
            Vector3 point = here + new Vector3(step.x, 0f, step.y) * distance + Vector3.up;
            if (HelperFunctions.LineCheck(here, point, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform == null)
                return point;
        }
        return here + Vector3.up * 2f;
    }

    internal static string PrefabName() {
        // Only a name found on a hive is cached; the fallback is not, so the lookup is tried again
        // on the next spawn.
        if (prefabName != null) return prefabName;
        Beehive hive = Beehive.ALL_BEEHIVES.FirstOrDefault(b => b != null && b.beeSwarmPrefab != null);
        if (hive == null) {
            // Or an item that carries a hive.
            hive = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values
                .Select(i => i != null ? i.GetComponent<Beehive>() : null)
                .FirstOrDefault(b => b != null && b.beeSwarmPrefab != null);
        }
        if (hive != null) {
            template = hive.beeSwarmPrefab;
            return prefabName = template.gameObject.name;
        }
        return FallbackPrefab;
    }
}
