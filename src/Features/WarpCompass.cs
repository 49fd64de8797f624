using System.Linq;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UltimateAscent.Core;
using UltimateAscent.Features.Fixes;
using UnityEngine;

namespace UltimateAscent.Features;

/// The Warp Compass, brought back as a real item.
/// Use it and it puts you down beside a random alive climber standing on the ground. The candidates
/// are only climbers grounded for a moment, the spot is measured from their own standing height
/// against wherever the floor really is, and the slope angle must show the landing is ground one
/// can stand on.
/// If none of that can happen the compass says so and keeps its use, rather than spending a charge
/// on a failure.
internal static class WarpCompass
{
    /// <summary>
    /// Matched against the item database by this exact prefab name; any other name leaves the
    /// compass unbuilt.
    /// </summary>
    internal const string PrefabName = "Warp Compass";

    internal const SpawnPool Pools = SpawnPool.Backpack_Port | SpawnPool.Overworld;

    internal const int Uses = 1;

    /// How long a climber must have stood on the ground to be warped to.
    internal const float GroundedSeconds = 1f;

    /// The directions the landing is searched in, around a starting direction that points back
    /// toward the user.
    private const int Directions = 12;

    /// Close enough to be on the same piece of ground as the climber.
    internal const float SameLevel = 1f;

    internal const float MaxSlope = 40f;

    /// Above a climber's floor, taken from where the floor under them really is.
    private const float Height = 1.7f;

    /// The width of the capsule a landing must leave clear.
    private const float Radius = 0.35f;

    /// How close to anyone a landing may lie, measured flat.
    private const float Personal = 0.9f;

    /// How far above an active lava surface a landing must be.
    private const float AboveLava = 1.5f;

    /// How far out from the climber the landing is searched, nearest first.
    internal static readonly float[] Rings = { 1.5f, 2.2f, 3f };

    internal static readonly Failure NoOne = new Failure("NO ONE TO WARP TO", "НЕ К КОМУ ПЕРЕМЕСТИТЬСЯ");
    internal static readonly Failure TooClose = new Failure("EVERYONE IS TOO CLOSE", "ВСЕ СЛИШКОМ БЛИЗКО");
    internal static readonly Failure NotOnGround = new Failure("NO ONE IS ON SOLID GROUND", "НИКТО НЕ СТОИТ НА ТВЕРДОЙ ЗЕМЛЕ");
    internal static readonly Failure NoRoom = new Failure("NO ROOM TO LAND BESIDE ANYONE", "НИ С КЕМ НЕТ МЕСТА ДЛЯ ПРИЗЕМЛЕНИЯ");

    /// <summary>
    /// Set only at the end of Build, after every check has passed. While it is null, IsCompass is
    /// always false and every patch below falls through to the game's own behaviour.
    /// </summary>
    private static Item? template;

    /// Set only around Action_ReduceUses.RunAction — see UseOnlyOnWarp.
    private static bool spending = false;

    /// Warps performed and uses kept, this run.
    internal static int Warps { get; private set; } = 0;
    internal static int Kept { get; private set; } = 0;

    internal static Item? Template => template;

    private static bool Allowed => NewItems.Available;

    /// What the compass refuses to do, and says so. `English` is plain language; `Russian` is the
    /// same line in Cyrillic.
    internal sealed class Failure
    {
        internal readonly string English;
        internal readonly string Russian;

        internal Failure(string english, string russian)
        {
            English = english;
            Russian = russian;
        }
    }

    /// <summary>
    /// Compares item IDs, so every spawned compass matches, not only the prefab itself.
    /// </summary>
    internal static bool IsCompass(Item? item) =>
        item != null && template != null && item.itemID == template.itemID;

    internal static void Build()
    {
        // The warp action is required because SafeWarp hooks that action; without it the compass
        // could never warp.
        if (!ItemDatabase.TryGetItem(PrefabName, out var item) || item == null
            || item.GetComponent<Action_WarpToRandomPlayer>() == null)
        {
            Plugin.Log.LogWarning("The cut Warp Compass is missing from the item database; it does not spawn.");
            return;
        }

        var loot = item.GetComponent<LootData>();

        if (loot == null)
        {
            Plugin.Log.LogWarning("The cut Warp Compass has no loot data; it does not spawn.");
            return;
        }

        loot.spawnLocations = Pools;
        item.totalUses = Uses;
        // Assigned last, so an early return above leaves the compass inactive rather than half set
        // up.
        template = item;

        Plugin.Debug($"Warp Compass: spawns in {loot.spawnLocations}, {loot.Rarity}, banned in solo {loot.banInSolo}, {item.totalUses} use.");
    }

    /// <summary>
    /// The distance test is strict: a mate exactly at minimumDistance is not a candidate.
    /// </summary>
    internal static bool CanWarpTo(Character user, Character mate, float minimumDistance) =>
        mate != null
        && mate != user
        && !mate.data.dead
        && Vector3.Distance(user.Center, mate.Center) > minimumDistance
        && Grounded(mate);

    /// Why a warp was refused, in the same words the player sees.
    internal static Failure WhyNot(Character user, float minimumDistance)
    {
        // The reasons are tested in order, and the first filter that empties the list names the
        // failure. NoRoom therefore means some far mate was grounded, but no landing was found or
        // it was refused.
        var alive = Character.AllCharacters
            .Where(c => c != null && c != user && !c.isBot && !c.data.dead)
            .ToList();

        if (alive.Count == 0) return NoOne;

        var far = alive
            .Where(c => Vector3.Distance(user.Center, c.Center) > minimumDistance)
            .ToList();

        if (far.Count == 0) return TooClose;

        if (!far.Any(Grounded)) return NotOnGround;

        return NoRoom;
    }

    internal static bool Grounded(Character mate)
    {
        var data = mate.data;

        // All four must hold. A climber who has just landed, is climbing, or is being carried does
        // not count.
        return data.isGrounded
               && data.groundedFor >= GroundedSeconds
               && !data.isClimbingAnything
               && data.carrier == null;
    }

    /// Searches rings around the climber for level, clear, dry ground out of the way of everyone.
    internal static bool TryFindLanding(Character mate, Vector3 from, out Vector3 landing)
    {
        landing = default;

        int mask = HelperFunctions.terrainMapMask;
        var centre = mate.Center;

        // The ray starts 0.5 above the centre and reaches 4 down, so it finds a floor up to 3.5
        // below the centre; with no floor there is no landing.
        if (!Physics.Raycast(centre + Vector3.up * 0.5f, Vector3.down, out var floor, 4f, mask,
                QueryTriggerInteraction.Ignore))
            return false;

        // The user is set down at the mate's own standing height, kept between 0.8 and 1.4. Centre
        // 1.1 above the floor gives 1.1; crouched at 0.5 gives 0.8; 2.0 gives 1.4.
        float standing = Mathf.Clamp(centre.y - floor.point.y, 0.8f, 1.4f);

        var toward = Vector3.ProjectOnPlane(from - centre, Vector3.up);
        // If the user is within 0.1 flat of the mate (squared 0.01), there is no direction to
        // face, so world forward is used.
        toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;

        // Found once per call rather than once per probe; up to 36 probes share them.
        var water = Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);
        var lava = Object.FindObjectsByType<Lava>(FindObjectsSortMode.None);

        foreach (float ring in Rings)
        {
            for (int i = 0; i < Directions; i++)
            {
                // 0, +1, -1, +2, -2 ... steps around the starting direction.
                int step = (i + 1) / 2 * (i % 2 == 0 ? 1 : -1);
                var direction = Quaternion.AngleAxis(step * 360f / Directions, Vector3.up) * toward;
                // The probe sits 1.7 above the mate's floor, not at the mate's centre, so it
                // clears small bumps between them.
                var probe = new Vector3(centre.x, floor.point.y + Height, centre.z) + direction * ring;

                // Rejects spots with terrain between the mate and the probe, so no one lands on
                // the far side of a wall.
                if (Physics.Linecast(centre, probe, mask, QueryTriggerInteraction.Ignore)) continue;

                // 3.2 down from 1.7 up reaches 1.5 below the mate's floor. The SameLevel test then
                // narrows this to 1.
                if (!Physics.Raycast(probe, Vector3.down, out var ground, 3.2f, mask,
                        QueryTriggerInteraction.Ignore))
                    continue;

                var groundPoint = ground.point;

                if (Mathf.Abs(groundPoint.y - floor.point.y) > SameLevel) continue;
                if (Vector3.Angle(ground.normal, Vector3.up) > MaxSlope) continue;

                // The capsule spans 0.3 to 1.7 above the ground, with a radius of 0.35. Its lowest
                // point stays above the ground, so the floor itself never counts as a blocker.
                if (Physics.CheckCapsule(groundPoint + Vector3.up * 0.65f, groundPoint + Vector3.up * 1.35f,
                        Radius, mask, QueryTriggerInteraction.Ignore))
                    continue;

                var spot = groundPoint + Vector3.up * standing;

                if (GroundItems.InWater(groundPoint, water)) continue;

                // Refused only when the spot lies within the lava's bounds and the ground is less
                // than 1.5 above the lava's surface height.
                if (lava.Any(l => l != null
                                  && l.isActiveAndEnabled
                                  && !l.OutsideBounds(spot)
                                  && groundPoint.y < l.transform.position.y + AboveLava))
                    continue;

                // This includes the mate and the user. Anyone within 0.9 flat and 1.7 vertical
                // blocks the spot.
                if (Character.AllCharacters.Any(c => c != null
                                                     && HelperFunctions.FlatDistance(c.Center, spot) < Personal
                                                     && Mathf.Abs(c.Center.y - spot.y) < 1.7f))
                    continue;

                landing = spot;
                return true;
            }
        }

        return false;
    }

    [HarmonyPatch(typeof(Item), nameof(Item.Start))]
    private static class CompassUses
    {
        /// A compass with no uses recorded starts with its one use.
        private static void Postfix(Item __instance)
        {
            if (!IsCompass(__instance)) return;

            var data = __instance.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);

            // Only an item with no recorded uses is touched, so a saved or partly used count is
            // never reset.
            if (!data.HasData)
            {
                data.HasData = true;
                data.Value = Uses;
                __instance.SetUseRemainingPercentage(1f);
            }
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.IsValidToSpawn))]
    private static class OnlyWithNewItems
    {
        private static void Postfix(Item __instance, ref bool __result)
        {
            // This only turns true into false; it never makes an item spawnable that the game
            // refused.
            if (__result && !Allowed && IsCompass(__instance)) __result = false;
        }
    }

    /// A compass's use is spent only by a warp that happened (see Spend).
    [HarmonyPatch(typeof(Action_ReduceUses), nameof(Action_ReduceUses.RunAction))]
    private static class UseOnlyOnWarp
    {
        private static bool Prefix(Action_ReduceUses __instance)
        {
            // Skipping the game's method keeps the compass's use. Only Spend lets it run, by
            // setting spending.
            if (spending || !IsCompass(__instance.item)) return true;

            return false;
        }
    }

    [HarmonyPatch(typeof(Action_WarpToRandomPlayer), nameof(Action_WarpToRandomPlayer.RunAction))]
    private static class SafeWarp
    {
        private static bool Prefix(Action_WarpToRandomPlayer __instance)
        {
            var item = __instance.item;
            var user = __instance.character;

            if (!IsCompass(item) || user == null) return true;

            // The sound plays before the search, so it plays even when the use is kept.
            foreach (var sfx in __instance.warpSFX) sfx.Play();

            // Shuffled once; the first mate with a usable landing wins.
            var roster = Character.AllCharacters
                .Where(c => CanWarpTo(user, c, __instance.minimumDistance))
                .OrderBy(_ => Random.value)
                .ToList();

            foreach (var mate in roster)
            {
                if (WarpCompass.TryFindLanding(mate, user.Center, out var landing)
                    && !WarpFixes.ThroughVoidWall(user.Center, landing))
                {
                    // Sent to all clients so every one of them moves the user.
                    user.photonView.RPC(nameof(Character.WarpPlayerRPC), RpcTarget.All, landing, true);
                    Spend(item);
                    Warps++;
                    Plugin.Debug($"Warp Compass: warped beside {mate.characterName}, to {landing}.");
                    return false;
                }
            }

            // Not spent: no landing was found, and a use lost to that is no use at all.
            Kept++;

            // What the player sees when the charge is kept: the plain reason, in both languages.
            var why = WarpCompass.WhyNot(user, __instance.minimumDistance);
            Notice.Show(why.English, why.Russian);
            // roster.Count is the number of mates that passed CanWarpTo, not the number with room
            // to land.
            Plugin.Debug($"Warp Compass: {why.English} ({roster.Count} on the ground); the use is kept.");
            return false;
        }

        private static void Spend(Item item)
        {
            var action = item.GetComponent<Action_ReduceUses>();

            // With no ReduceUses component, the warp still counts but spends nothing.
            if (action == null) return;

            spending = true;

            try
            {
                action.RunAction();
            }
            finally
            {
                // The reset sits in finally. If it were left set after an exception, every later
                // compass use would be spent, warp or not.
                spending = false;
            }
        }
    }
}
