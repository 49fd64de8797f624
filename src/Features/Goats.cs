/*
 * Places mountain goats on the alpine part of the map, registers their network prefab, loads their
 * sounds, and applies a goat's ram to the local scout. A Harmony postfix on map setup adds a
 * GoatSpawner under the alpine segment, or under each Alpine stage when the Tfa builder is active.
 * Spawn runs only on the master client and needs Register to have put the template in Photon's
 * prefab pool first. It splits MaxGoats into groups of one or two and finds ground for them by
 * raycasting between the Alps' two campfires. It then creates each goat as a room object. Sound
 * clips load lazily on first request, and the static counters and lists keep the figures from the
 * last placement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;
using Zorro.Core;

namespace UltimateAscent.Features
{
    /// <summary>The mountain goats of the Alps: where they are placed, how they are registered
    /// with the network, their sounds, and what a ram does to a scout.</summary>
    internal static class Goats
    {
        /// <summary>
        /// The same key stores the template in the pool's ResourceCache and names it in
        /// InstantiateRoomObject, so both must stay identical.
        /// </summary>
        internal const string PrefabName = "UA_Goat";
        private const string SpawnerName = "UltimateAscent Goat Spawner";

        /// <summary>
        /// The group sizes Spawn builds always add up to exactly this number, though fewer goats
        /// may end up placed.
        /// </summary>
        internal const int MaxGoats = 15;
        internal const float NoticeDistance = 20f;
        internal const float DecideEvery = 20f;

        // Charging.
        internal const float ChargeChance = 0.25f;
        internal const float WindUpSeconds = 1f;
        internal const float ChargeSpeed = 7f;
        internal const float MaxChargeSeconds = 4f;
        internal const float MaxChargeRun = 30f;
        internal const float RamReach = 0.85f;
        internal const float CommitDistance = 5f;

        // What the ram does to a scout.
        internal const float RamKnockDown = 2f;
        /// <summary>
        /// Injury and knock-down are multiplied by NewMobs.Strength in Rammed.
        /// </summary>
        internal const float RamInjury = 0.2f;
        internal const float RamLift = 300f;
        internal const float ThrowSpeed = 12f;
        internal const float ThrowSeconds = 1.15f;
        /// <summary>
        /// Gain on the gap between wanted and actual sideways speed in Thrown; MaxThrowPush caps
        /// the force each physics step.
        /// </summary>
        private const float ThrowGain = 60f;
        private const float MaxThrowPush = 700f;

        internal static int BleatsHeard;
        internal static int ChargeBleats;
        internal static int Landings;

        internal const float BleatReach = 40f;

        internal const float BleatEveryMin = 25f;
        internal const float BleatEveryMax = 70f;

        internal const float WalkSpeed = 1.3f;

        internal const float RoamRange = 150f;

        internal const float RoamStepMin = 4f;
        internal const float RoamStepMax = 15f;
        internal const float RoamUp = 12f;
        internal const float RoamDown = 30f;
        internal const float GrazeMin = 2f;
        internal const float GrazeMax = 5f;
        internal const float LookMin = 1f;
        internal const float LookMax = 2.5f;
        internal const float SetOffChance = 0.9f;
        internal const float WalkOnChance = 0.5f;
        internal const float HeadingSpread = 40f;

        // Slopes: the steepest it climbs, the steepest it rests on, the steepest it lands on.
        internal const float MaxSlope = 80f;
        internal const float RestSlope = 45f;
        internal const float LandSlope = 60f;

        internal const float MaxLeapUp = 3.5f;
        internal const float MaxLeapDown = 6f;
        internal const float MaxLeapAcross = 8f;

        // Placement.
        private const float SpotSlope = 30f;
        private const float AwayFromCampfires = 25f;
        private const float GroupsApart = 25f;
        private const int SpotTries = 2500;
        private const float SpotSpread = 90f;

        /// <summary>
        /// Loaded through ClimbingChalkModel.Resource; clip i gets the name "Goat_bleat_" plus i+1.
        /// </summary>
        internal static readonly string[] BleatResources = new string[] { "UltimateAscent.Goat_bleat_1.wav", "UltimateAscent.Goat_bleat_2.wav" };
        internal const string HoovesResource = "UltimateAscent.Goat_hooves.wav";

        internal const string GallopResource = "UltimateAscent.Goat_gallop.wav";

        internal const string LandResource = "UltimateAscent.Goat_land.wav";

        internal const string RamResource = "UltimateAscent.Goat_ram.wav";

        internal const float BleatVolume = 0.7f;
        internal const float HoovesVolume = 0.8f;
        internal const float GallopVolume = 0.9f;
        internal const float LandVolume = 0.7f;
        internal const float RamVolume = 1f;
        internal const float HoovesReach = 20f;
        internal const float GallopReach = 30f;
        internal const float ThudReach = 30f;

        internal const float BleatHeardFrom = 60f;

        internal static int Charges;
        internal static int RamsTaken;
        internal static int RamSounds;

        internal static int Misses;

        internal static float? NextRoll;
        internal static bool AllAwake;
        internal static int SpotsFound;
        internal static int SpotsTried;
        internal static int OnClimb;
        internal static (float, float) ClimbHeights;

        /// <summary>
        /// Non-null once Register has succeeded, which makes later Register calls return at once.
        /// </summary>
        private static GameObject template;
        private static AudioClip[] bleats;
        private static AudioClip hooves;
        private static AudioClip gallop;
        private static AudioClip land;
        private static AudioClip ram;
        /// <summary>
        /// Set before loading is attempted, so a failed load is never retried and the missing clips
        /// stay null.
        /// </summary>
        private static bool soundsLoaded;

        internal static readonly System.Collections.Generic.List<Goat> All = new System.Collections.Generic.List<Goat>();
        internal static readonly List<float> DecidedAt = new List<float>();

        internal static float LastBleat = float.NegativeInfinity;

        internal static bool HeadingKept = true;

        internal static string ClimbSpots = "";

        internal static System.Collections.Generic.List<float> ClimbPlaced = new System.Collections.Generic.List<float>();

        internal static bool On => NewMobs.Allowed(NewMobs.GoatsThreat);

        [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.InitializeMap))]
        private static class EveryMap
        {
            /// <summary>
            /// Runs after MapHandler.InitializeMap. Maps with fewer than three segments get no
            /// spawner. Without the Tfa builder, only segment 2 is checked, and only if its biome
            /// is Alpine.
            /// </summary>
            private static void Postfix()
            {
                var map = MapHandler.ExistsAndInitialized ? Singleton<MapHandler>.Instance : null;
                if (map == null || map.segments == null || map.segments.Length <= 2) return;
                if (Compat.Tfa.BuilderActive)
                {
                    foreach (var stage in Compat.Tfa.Stages().Where(s => s.Kind == "Alpine"))
                        Map.AddSpawner<GoatSpawner>(stage.Terrain, SpawnerName);
                    return;
                }
                var segment = map.segments[2];
                if (segment.biome == Biome.BiomeType.Alpine)
                    Map.AddSpawner<GoatSpawner>(segment.segmentParent, SpawnerName);
            }
        }

        // Distance on the level, ignoring height.
        internal static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        internal static System.Collections.Generic.List<PhotonView> Spawn(Transform segment)
        {
            var kept = new System.Collections.Generic.List<PhotonView>();
            // Returns the empty list on clients, when goats are not allowed, or when the prefab
            // could not be registered.
            if (segment == null || !PhotonNetwork.IsMasterClient || !On || !Register()) return kept;
            // Pushes pending transform changes to physics so the placement raycasts hit the
            // freshly built terrain where it now stands.
            Physics.SyncTransforms();
            // Groups of one or two, up to the cap.
            var groups = new System.Collections.Generic.List<int>();
            // A pair is only picked when it still fits under the cap. With 14 goats counted, a
            // pair would reach 16, so a single is taken and the sum lands exactly on 15.
            for (int goat = 0; goat < MaxGoats;)
            {
                int size = UnityEngine.Random.value < 0.5f && goat + 2 <= MaxGoats ? 2 : 1;
                groups.Add(size);
                goat += size;
            }
            var places = Places(groups, segment);
            int pairNumber = 0;
            foreach (var place in places)
            {
                // Counts every place, singles included, so pair numbers can skip values. A single
                // goat is sent pair 0, and only the second goat of a pair is marked as follower.
                pairNumber++;
                for (int i = 0; i < place.Length; i++)
                    kept.Add(Make(place[i], place.Length > 1 ? pairNumber : 0, i > 0));
            }
            // Drops entries where instantiation gave no object.
            kept.RemoveAll(v => v == null);
            Plugin.Log.LogInfo("New mobs: " + kept.Count + " mountain goats in " + segment.name
                + " (" + places.Count(p => p.Length == 1) + " alone, " + places.Count(p => p.Length == 2)
                + " pairs; "
                + OnClimb + " on the climb itself, " + (kept.Count - OnClimb)
                + " on the way to it; " + SpotsFound + " spots found in " + SpotsTried
                + " places looked at).");
            return kept;
        }

        /// <summary>
        /// Sends position, pair number and follower flag as instantiation data in that order, and
        /// faces the goat at a random yaw. A room object belongs to the room rather than to the
        /// master client that made it.
        /// </summary>
        private static PhotonView Make(Vector3 at, int pair, bool follower)
        {
            object[] data = { at, pair, follower };
            GameObject goat = PhotonNetwork.InstantiateRoomObject(PrefabName, at,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), 0, data);
            return goat != null ? goat.GetComponent<PhotonView>() : null;
        }

        // Spots between the Alps' two campfires: level rock in the alpine biome, away from the
        // fires and out of water, then spread over the climb and the way to it.
        private static List<Vector3[]> Places(List<int> groups, Transform segment)
        {
            var places = new List<Vector3[]>();
            // Index 2 is the alpine segment. Without both campfires there is no line to place
            // along.
            if (!Map.WayThrough(segment, 2, out Vector3 from, out Vector3 to))
            {
                Plugin.Log.LogWarning("Goats: the Alps' campfires were not found; no goats.");
                return places;
            }
            // The campfires' horizontal direction, normalised. A gap under one metre gives no
            // places.
            Vector3 along = to - from;
            along.y = 0f;
            float length = along.magnitude;
            if (length < 1f) return places;
            along /= length;
            // Up crossed with along gives the horizontal perpendicular used to scatter spots
            // sideways.
            Vector3 across = Vector3.Cross(Vector3.up, along);
            float top = Mathf.Max(from.y, to.y) + 250f;
            // The ray starts 250 above the higher campfire and reaches 150 below the lower
            // one. With fires at y 100 and 160, it starts at 410 and travels 460, down to y -50.
            float depth = top - Mathf.Min(from.y, to.y) + 150f;
            // Water zones are gathered once and shared by every attempt.
            WaterZone[] waters = UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);
            var found = new List<(Vector3, float)>();
            SpotsTried = SpotTries;
            for (int attempt = 0; attempt < SpotTries; attempt++)
            {
                // The fraction along the path is kept with each spot for NewMobs.Split.
                float share = UnityEngine.Random.value;
                Vector3 point = from + along * (share * length) + across * UnityEngine.Random.Range(-SpotSpread, SpotSpread);
                // A spot is kept only if the downward ray hits terrain no steeper than 30 degrees
                // in the alpine biome. It must also be at least 25 metres flat from both fires,
                // have room for a goat, have level ground around it, and lie out of water.
                if (Physics.Raycast(new Vector3(point.x, top, point.z), Vector3.down, out RaycastHit hit, depth, HelperFunctions.terrainMapMask)
                    && Vector3.Angle(hit.normal, Vector3.up) <= SpotSlope
                    && Map.TryGetBiome(hit.collider, out Biome.BiomeType biome) && biome == Biome.BiomeType.Alpine
                    && Flat(hit.point, from) >= AwayFromCampfires
                    && Flat(hit.point, to) >= AwayFromCampfires
                    && Goat.RoomAt(hit.point)
                    && LevelAround(hit.point)
                    && !GroundItems.InWater(hit.point, waters))
                    found.Add((hit.point, share));
            }
            SpotsFound = found.Count;
            NewMobs.Split(found, out var climbFound, out var wayFound);
            ClimbHeights = NewMobs.LastClimb;
            ClimbSpots = NewMobs.LastClimbSpots;
            // Groups are assigned greedily. With onClimb 6 and sizes 2,1,2,2,1, the climb takes
            // 2,1,2 (5 goats); the next 2 would make 7 and goes to the way; the last 1 reaches 6
            // and joins the climb.
            int onClimb = NewMobs.OnClimb(groups.Sum());
            var climbGroups = new List<int>();
            var wayGroups = new List<int>();
            foreach (int size in groups)
                (climbGroups.Sum() + size <= onClimb ? climbGroups : wayGroups).Add(size);
            var taken = new List<Vector3>();
            // Three passes share the taken list so spacing holds across them. Climb groups go
            // first, then way groups plus climb leftovers on the way, then whatever is still left
            // back on the climb spots.
            List<int> left = Settle(climbFound, climbGroups, taken, places);
            left = Settle(wayFound, wayGroups.Concat(left).ToList(), taken, places);
            Settle(climbFound, left, taken, places);
            // Counts goats, not groups, on the climb and records their heights.
            OnClimb = places.SelectMany(p => p).Count(NewMobs.OnTheClimb);
            ClimbPlaced = places.SelectMany(p => p).Where(NewMobs.OnTheClimb).Select(p => p.y).ToList();
            return places;
        }

        // Places as many of the groups as the spots allow and returns the sizes left over.
        private static List<int> Settle(List<(Vector3, float)> found, List<int> sizes, List<Vector3> taken, List<Vector3[]> places)
        {
            // Settle indexes sizes by spot, so it relies on Spread returning no more spots than
            // there are sizes. Sizes beyond the returned spots are handed back unplaced.
            List<Vector3> spots = NewMobs.Spread(found, sizes.Count, GroupsApart, taken);
            for (int i = 0; i < spots.Count; i++)
                places.Add(sizes[i] == 2 && Beside(spots[i], out Vector3 second)
                    ? new[] { spots[i], second }
                    : new[] { spots[i] });
            return sizes.Skip(spots.Count).ToList();
        }

        /// <summary>
        /// Checks four points one metre out at 0, 90, 180 and 270 degrees. Each ray starts 1.5
        /// metres above the spot and drops 3 metres, and the hit must be within 0.7 of the spot's
        /// height. For a spot at y 100, a hit at 99.4 passes and a hit at 99.2 fails.
        /// </summary>
        private static bool LevelAround(Vector3 at)
        {
            const float probeOut = 1f, probeDrop = 3f;
            const float slip = 0.7f;
            for (int step = 0; step < 360; step += 90)
            {
                Vector3 probe = at + Quaternion.Euler(0f, step, 0f) * Vector3.forward * probeOut + Vector3.up * 1.5f;
                if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, probeDrop, HelperFunctions.terrainMapMask))
                    return false;
                if (Mathf.Abs(hit.point.y - at.y) > slip) return false;
            }
            return true;
        }

        // A spot for the second goat of a pair, a metre and a half to three metres off.
        private static bool Beside(Vector3 at, out Vector3 second)
        {
            bool onClimb = NewMobs.OnTheClimb(at);
            // The first 16 tries insist the partner is on the same side of the climb boundary as
            // the first goat; the last 16 drop that rule. The ray starts 2 metres up and reaches 2
            // below, but the hit must also be within 1 metre of the first goat's height.
            for (int attempt = 0; attempt < 32; attempt++)
            {
                Vector3 probe = at + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward
                    * UnityEngine.Random.Range(1.5f, 3f) + Vector3.up * 2f;
                if (Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 4f, HelperFunctions.terrainMapMask)
                    && Vector3.Angle(hit.normal, Vector3.up) <= 40f
                    && Mathf.Abs(hit.point.y - at.y) <= 1f
                    && Goat.RoomAt(hit.point)
                    && (attempt >= 16 || NewMobs.OnTheClimb(hit.point) == onClimb)
                    && !NewMobs.UnderTheMap(hit.point))
                {
                    second = hit.point;
                    return true;
                }
            }
            // On failure the out value is the first spot itself, and callers go by the return
            // value.
            second = at;
            return false;
        }

        internal static void Build()
        {
            Register();
        }

        /// <summary>
        /// Builds the goat prefab once and caches it under PrefabName. Its PhotonView observes the
        /// Goat component and sends only on change, unreliably. The rigidbody is kinematic with
        /// gravity off, and the capsule lies along the z axis.
        /// </summary>
        internal static bool Register()
        {
            if (template != null) return true;
            DefaultPool pool = ModItems.GamePool();
            if (pool == null)
            {
                Plugin.Log.LogError("Goats: the game's prefab pool was not found ("
                    + PhotonNetwork.PrefabPool?.GetType().Name + "); no goats.");
                return false;
            }
            var holder = new GameObject("UltimateAscentGoats");
            // The holder is inactive, so the template's components stay dormant. DontDestroyOnLoad
            // keeps the template across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            template = new GameObject(PrefabName);
            template.transform.SetParent(holder.transform, false);
            var view = template.AddComponent<PhotonView>();
            var goat = template.AddComponent<Goat>();
            view.ObservedComponents = new List<Component> { goat };
            view.Synchronization = ViewSynchronization.UnreliableOnChange;
            var body = template.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            var capsule = template.AddComponent<CapsuleCollider>();
            capsule.direction = 2;
            capsule.center = new Vector3(0f, 0.76f, 0f);
            capsule.radius = 0.24f;
            capsule.height = 1.16f;
            pool.ResourceCache[PrefabName] = template;
            return true;
        }

        private static void LoadSounds()
        {
            if (soundsLoaded) return;
            soundsLoaded = true;
            try
            {
                // Any exception stops loading. Clips read before the failure are kept, and the
                // rest stay null.
                bleats = BleatResources
                    .Select((r, i) => ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(r), "Goat_bleat_" + (i + 1)))
                    .ToArray();
                hooves = ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(HoovesResource), "Goat_hooves");
                gallop = ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(GallopResource), "Goat_gallop");
                land = ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(LandResource), "Goat_land");
                ram = ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(RamResource), "Goat_ram");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Goats: their sounds could not be loaded: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when no bleat loaded. The index wraps and ignores sign: with two clips,
        /// which 5 gives clip 1 and which -4 gives clip 0.
        /// </summary>
        internal static AudioClip Bleat(int which)
        {
            LoadSounds();
            if (bleats == null || bleats.Length == 0) return null;
            return bleats[Mathf.Abs(which) % bleats.Length];
        }

        /// <summary>
        /// Zero when loading failed before the bleats were read.
        /// </summary>
        internal static int BleatCount
        {
            get
            {
                LoadSounds();
                return bleats == null ? 0 : bleats.Length;
            }
        }

        /// <summary>
        /// Each clip getter triggers the one-time load and may return null.
        /// </summary>
        internal static AudioClip HoovesClip
        {
            get { LoadSounds(); return hooves; }
        }

        internal static AudioClip GallopClip
        {
            get { LoadSounds(); return gallop; }
        }

        internal static AudioClip LandClip
        {
            get { LoadSounds(); return land; }
        }

        internal static AudioClip RamClip
        {
            get { LoadSounds(); return ram; }
        }

        // A ram on the local scout: knocked down, injured, and thrown away from the goat.
        internal static void Rammed(Character scout, Vector3 away)
        {
            // Only the local player's own scout reacts, and dead scouts are skipped.
            if (scout == null || !scout.IsLocal || scout.data.dead) return;
            RamsTaken++;
            // The ram's strength scales the fall, the injury, the lift and the throw speed.
            float strength = NewMobs.Strength;
            scout.Fall(RamKnockDown * strength, 0f);
            scout.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, RamInjury * strength, false, true, true, false, false);
            // Only the horizontal direction is used. When the goat is straight above or below,
            // nothing remains and the scout is knocked down without being thrown.
            away.y = 0f;
            if (away.sqrMagnitude > 0.0001f)
                scout.StartCoroutine(Thrown(scout, away.normalized, strength));
        }

        // A lift, then a push that holds the scout's sideways speed to a fading target.
        private static IEnumerator Thrown(Character scout, Vector3 away, float strength)
        {
            // One upward impulse first, then the sideways push each physics step.
            scout.AddForce(Vector3.up * RamLift * strength, 1f, 1f);
            float since = 0f;
            while (since < ThrowSeconds)
            {
                // Stops early if the scout is destroyed or dies mid-throw.
                if (scout == null || scout.data.dead) yield break;
                // The target speed falls linearly to zero. At strength 1 and 0.575 seconds it is
                // 6. If the scout moves at 2 along away, the push is (6-2)*60 = 240. At -10 it
                // would be 960, clamped to 700.
                float wanted = ThrowSpeed * strength * (1f - since / ThrowSeconds);
                float going = Vector3.Dot(scout.data.avarageVelocity, away);
                scout.AddForce(away * Mathf.Clamp((wanted - going) * ThrowGain, -MaxThrowPush, MaxThrowPush), 1f, 1f);
                // Waits one physics step, then advances time by the fixed step, so the throw lasts
                // about 1.15 seconds of physics time.
                yield return new WaitForFixedUpdate();
                since += Time.fixedDeltaTime;
            }
        }
    }

    /// <summary>
    /// A position with width, height and a round value that defaults to 2.4. The float constructor
    /// only builds the Vector3 and forwards to the other constructor.
    /// </summary>
    internal struct GoatRing
    {
        internal Vector3 at;
        internal float width, height, round;
        internal GoatRing(Vector3 at, float width, float height, float round = 2.4f)
        { this.at = at; this.width = width; this.height = height; this.round = round; }

        internal GoatRing(float x, float y, float z, float width, float height, float round = 2.4f)
            : this(new Vector3(x, y, z), width, height, round) { }
    }
}
