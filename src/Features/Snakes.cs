/*
 * Snake mobs for the Tropics segment: a Harmony postfix on map initialization adds a spawner
 * there, and Spawn, on the master client, registers a network prefab and instantiates tree snakes
 * on climbs up the giant trees and ground snakes on level, green spots between the campfires. Each
 * snake is made as a room object whose instantiation data carries its kind, position and, for
 * climbers, the flattened climb path. Static counters and lists record what each search looked at
 * and passed over, for one log line per spawn. Bites on the local scout add injury, then paralysis
 * or a coroutine of poison, while kicks and swings find snakes in reach and send a hit to the
 * master. The file also builds the shared skin material and a per-kind pattern texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace UltimateAscent.Features;

internal static class Snakes
{
    internal const string PrefabName = "UA_Snake";
    private const string SpawnerName = "UltimateAscent Snake Spawner";
    internal const float GroundBiteInjury = 0.10f;     // 10% of a full health bar
    internal const float GroundPoison = 0.40f;         // 40% of the poison bar
    internal const float GroundPoisonSeconds = 10f;
    internal const float TreeBiteInjury = 0.30f;
    internal const float ParalysisSeconds = 120f;
    internal const float CollapseSeconds = 4f;
    internal const float CollapseEveryMin = 15f;
    internal const float CollapseEveryMax = 30f;
    internal const float FirstCollapseMin = 5f;
    internal const float FirstCollapseMax = 15f;
    internal const float TreeWakeDistance = 5f;
    internal const float HissSeconds = 2f;
    internal const float UncoilSeconds = 0.8f;
    internal const float RearSeconds = 0.3f;
    internal const float TreeGiveUpDistance = 15f;
    internal const float GroundGiveUpDistance = 15f;
    internal const float MinChaseSeconds = 10f;
    internal const float LungeFrom = 2.5f;
    internal const float BiteReach = 1.5f;
    internal const float LungeSeconds = 0.35f;
    internal const float RestAfterBite = 3f;
    internal const float WanderSpeed = 0.5f;
    internal const float CircleRadius = 3.5f;
    internal const float CircleSpeed = 2f;
    internal const string SlitherResource = "UltimateAscent.Snake_slither.wav";
    internal const string RattleResource = "UltimateAscent.Snake_rattle.wav";
    internal const float SlitherVolume = 0.5f;
    internal const float RattleVolume = 0.7f;
    internal const float SlitherReach = 18f;
    internal const float RattleReach = 30f;            // the rattler's voice carries further
    internal const float GroundChaseSpeed = 3.4f;
    internal const float TreeChaseSpeed = 3.2f;
    /// <summary>
    /// The base speed for the kind, scaled by NewMobs.SnakeChase; with a factor of 1 a ground snake
    /// chases at 3.4 and a tree snake at 3.2.
    /// </summary>
    internal static float ChaseSpeed(bool tree) => (tree ? TreeChaseSpeed : GroundChaseSpeed) * NewMobs.SnakeChase;
    internal const float WanderRange = 40f;
    internal const float FallbackSight = 8f;
    /// <summary>
    /// Spawn aims for TreeCount tree snakes, and any it cannot home in a tree are added to the
    /// ground count, so 34 are sought in all.
    /// </summary>
    internal const int GroundCount = 25;
    internal const int TreeCount = 9;
    private const int SpotTries = 3000;                // terrain verticals to read
    private const float SpotSpread = 70f;              // sideways of the line between the campfires
    private const float SpotSlope = 30f;
    private const float AwayFromCampfires = 15f;
    private const float SnakesApart = 4f;
    private const float ScoutRadius = 0.3f;
    private const float ScoutHeight = 1.7f;
    internal const int GrassBlades = 6;
    internal const float PlantsNear = 6f;
    /// <summary>
    /// These counters and the fields that follow are reset and filled by each spawn's searches and
    /// read for its log lines.
    /// </summary>
    internal static int SpotsFound, SpotsTried;
    internal static int OnClimb;                       // ground snakes placed on the climb itself
    internal static (float start, float end) ClimbHeights;
    internal static int NoRoom, NoGround, NoPlants;    // what passed over a spot (for the log)
    internal static int WithBlades, ClimbLooked, ClimbGreen;
    internal static int Spawned, BitesTaken, BiteSounds, HitSounds;
    internal static float PoisonGiven;
    internal static string ClimbSpots = "";
    internal static List<float> ClimbPlaced = new List<float>();
    /// <summary>
    /// One entry per spot on the climb that got as far as the grass check: its height, the nearest
    /// plant within 16 m (or infinity), and whether it had enough blades.
    /// </summary>
    internal static readonly List<(float, float, bool)> ClimbCandidates = new List<(float, float, bool)>();
    internal static readonly List<Snake> All = new();
    /// <summary>
    /// One running total per ground bite; Bitten adds a slot and hands its index to Venom.Poison,
    /// which adds to that slot each second.
    /// </summary>
    internal static readonly List<float> PoisonByBite = new();

    private const int SurfacesDown = 6;
    private const string GiantTreeName = "GiantTree";
    internal const float ClimbPitch = 32f;
    internal const float SteepNormal = 0.6f;
    private const float TreeSnakeRadius = 0.14f;
    private const float ClimbStep = 0.15f;
    private const float WayPointApart = 0.25f;
    internal static int ClimbingWays, ClimbsTried, ClimbNoBark, ClimbNoFoot, ClimbLost, ClimbNoTop;
    internal static float ClimbBestRise;
    internal const float StoneReach = 0.8f;

    internal enum Kind : byte { Ground, Tree }

    internal static Greenery? Green;                   // the game's own blades and plants in the segment
    /// <summary>
    /// Buckets the game's grass points into 1 m cells by count and its plants into 4 m cells by
    /// position, so GrassAt and PlantNear read only the cells around a spot instead of every blade
    /// or plant.
    /// </summary>
    internal sealed class Greenery
    {
        internal int Blades, Plants;
        private const float PlantCell = 4f;
        private readonly Dictionary<long, int> grass = new Dictionary<long, int>();
        private readonly Dictionary<long, List<Vector3>> plants = new Dictionary<long, List<Vector3>>();

        internal Greenery(Transform segment)
        {
            // Every GrassChunk in the scene, inactive ones included, is counted, not only those
            // under the segment.
            foreach (var chunk in UnityEngine.Object.FindObjectsByType<GrassChunk>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (chunk == null || chunk.GrassPoints == null) continue;
                foreach (var point in chunk.GrassPoints)
                {
                    var key = Key(point.worldPos.x, point.worldPos.y, point.worldPos.z, GrassPatchCell);
                    grass[key] = grass.TryGetValue(key, out var n) ? n + 1 : 1;
                    Blades++;
                }
            }
            // Only the game's own vegetation groups count as plants.
            foreach (Transform t in segment.GetComponentsInChildren<Transform>(false))
            {
                var parent = t.parent;
                // A transform counts as a plant only when its direct parent's name is one of
                // PlantGroups; the group object itself is not counted unless its own parent is
                // also in that list.
                if (parent == null || Array.IndexOf(PlantGroups, parent.name) < 0) continue;
                var key = Key(t.position.x, t.position.y, t.position.z, PlantCell);
                if (!plants.TryGetValue(key, out var cell)) plants[key] = cell = new List<Vector3>();
                cell.Add(t.position);
                Plants++;
            }
        }

        private const float GrassPatchCell = 1f;       // a grass point's cell

        /// <summary>
        /// Turns a position into whole cell indices by flooring each coordinate over the cell size,
        /// so -0.5 with a 4 m cell lands in cell -1.
        /// </summary>
        private static long Key(float x, float y, float z, float cell) =>
            Key(Mathf.FloorToInt(x / cell), Mathf.FloorToInt(y / cell), Mathf.FloorToInt(z / cell));

        /// <summary>
        /// Packs the three indices, 21 bits each, into one long; masking keeps negatives in range
        /// (-1 becomes 0x1FFFFF), and indices collide only when they differ by a multiple of
        /// 2,097,152 cells.
        /// </summary>
        private static long Key(int x, int y, int z) =>
            ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (uint)(z & 0x1FFFFF);

        // How many of the game's own blades around this spot.
        internal int GrassAt(Vector3 at)
        {
            // Grass cells are 1 m, so flooring gives the cell directly; the 3×3×3 loop sums the 27
            // cells around it, e.g. (10.4, 2.9, -0.2) reads x 9..11, y 1..3, z -2..0.
            int cx = Mathf.FloorToInt(at.x), cy = Mathf.FloorToInt(at.y), cz = Mathf.FloorToInt(at.z);
            int n = 0;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                        n += grass.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out var c) ? c : 0;
            return n;
        }

        // The nearest game-placed plant within `within` metres (horizontally,
        // and half again vertically) of `at`, or infinity.
        internal float PlantNear(Vector3 at, float within)
        {
            // The search box is sized from `within`: for 6 m, rx = ceil(6/4) = 2 and ry =
            // ceil(3/4) = 1, so 5×3×5 cells, and each plant found is then checked exactly.
            int cx = Mathf.FloorToInt(at.x / PlantCell), cy = Mathf.FloorToInt(at.y / PlantCell), cz = Mathf.FloorToInt(at.z / PlantCell);
            int rx = Mathf.CeilToInt(within / PlantCell), ry = Mathf.CeilToInt(within * 0.5f / PlantCell);
            float best = float.PositiveInfinity;
            for (int dx = -rx; dx <= rx; dx++)
                for (int dy = -ry; dy <= ry; dy++)
                    for (int dz = -rx; dz <= rx; dz++)
                        if (plants.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out var cell))
                            foreach (var p in cell)
                            {
                                float d = Goats.Flat(p, at);
                                if (d <= within && Mathf.Abs(p.y - at.y) <= within * 0.5f) best = Mathf.Min(best, d);
                            }
            return best;
        }
    }

    // Room for a scout standing on this ground.
    internal static bool RoomForScout(Vector3 ground) =>
        !Physics.CheckCapsule(ground + Vector3.up * (ScoutRadius + 0.15f), ground + Vector3.up * (ScoutHeight - ScoutRadius), ScoutRadius,
            HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
    internal static bool On => NewMobs.Allowed(NewMobs.SnakesThreat);

    /// <summary>
    /// Homes found on branch tops have a spot only; their way and facesOut stay null, and Make then
    /// sends no path.
    /// </summary>
    internal struct TreeHome { internal Vector3 spot; internal Vector3[] way; internal Vector3[] facesOut; }   // way: the climb up; facesOut: per waypoint, the surface normal
    private static AudioClip? slitherClip;                           // read from a .wav once
    internal static AudioClip SlitherClip { get { LoadSounds(); return slitherClip; } }
    private static AudioClip? rattleClip;
    internal static AudioClip RattleClip { get { LoadSounds(); return rattleClip; } }
    private static bool soundsLoaded;

    /// <summary>
    /// The flag is set before reading, so a failed read is not retried and the clip properties keep
    /// returning null.
    /// </summary>
    private static void LoadSounds()
    {
        if (soundsLoaded) return;
        soundsLoaded = true;
        try
        {
            slitherClip = ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(SlitherResource), "Snake_slither");
            rattleClip = ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(RattleResource), "Snake_rattle");
        }
        catch (Exception e) { Plugin.Log.LogError($"{nameof(Snakes)}: their sounds could not be loaded: {e.Message}"); }
    }

    internal const string ScorpionGlintName = "VFX_Star";
    internal const string ScorpionSparksName = "VFX_Dart";
    internal static int FangGlints, FangSparks;
    private static Item? scorpionPrefab;
    private static bool scorpionLooked;

    // A copy of one of the scorpion item's particle effects, placed at `at` under `parent`.
    internal static ParticleSystem? ScorpionEffect(string name, Transform parent, Vector3 at, float radius)
    {
        // The item database is searched only once for an item with a Scorpion component; if none
        // is found, every later call returns null without searching again.
        if (!scorpionLooked)
        {
            scorpionLooked = true;
            scorpionPrefab = SingletonAsset<ItemDatabase>.Instance.Objects.FirstOrDefault(i => i != null && i.GetComponentInChildren<Scorpion>(true) != null);
        }
        // The effect is the first descendant of that item whose name matches exactly.
        var fx = scorpionPrefab != null ? scorpionPrefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) : null;
        var source = fx != null ? fx.GetComponent<ParticleSystem>() : null;
        if (source == null) return null;
        var clone = UnityEngine.Object.Instantiate(source, parent, false);
        clone.name = "UltimateAscent Snake " + name;
        clone.transform.localPosition = at;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one;
        foreach (var t in clone.GetComponentsInChildren<Transform>(true))
            if (t != clone.transform) t.localPosition = Vector3.zero;      // the source's own offsets off too
        // Stopped and cleared so nothing emits until ScorpionFangs.Effects.Play starts it.
        clone.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Sizes follow the radius against 0.09: a radius of 0.045 gives 0.5, and 0.27 would give 3
        // but is clamped to 2.
        float scale = Mathf.Clamp(radius / 0.09f, 0.5f, 2.0f);
        foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.startSizeMultiplier *= scale;
            main.playOnAwake = false;
            // Local simulation keeps emitted particles moving with the parent, and shape offsets
            // are zeroed so they leave from `at`.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var shape = ps.shape;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
        }
        ScorpionFangs.Effects.Play(clone);
        return clone;
    }

    internal static void PlayBite(Character bitten)
    {
        var sounds = ZombieDagger.HitSfx();
        if (bitten == null || sounds.Length == 0) return;
        // For the local scout the sound is played at the camera; for others at the bitten
        // character's centre. A random one of the hit sounds is chosen.
        var at = bitten.IsLocal && MainCamera.instance != null ? MainCamera.instance.transform.position : bitten.Center;
        sounds[UnityEngine.Random.Range(0, sounds.Length)].Play(at);
        BiteSounds++;
    }

    // The master's spawn for one Tropics segment: tree snakes first, the ground makes up the rest.
    internal static List<PhotonView> Spawn(Transform segment)
    {
        var views = new List<PhotonView>();
        // Returns an empty list unless a segment is given, this is the master client, the threat
        // is allowed and the prefab could be registered.
        if (segment == null || !PhotonNetwork.IsMasterClient || !On || !Register()) return views;
        // Pushes moved transforms to the physics scene so the raycasts below see current
        // positions.
        Physics.SyncTransforms();
        int trees = TreeCount;
        var homes = TreeHomes(segment, trees);
        if (homes.Count < trees)
            Plugin.Debug($"Snakes: {homes.Count} of {trees} tree snakes found a way up the giant trees; the rest live on the ground.");
        // For example, if 7 homes are found, the ground gets 25 + 9 − 7 = 27 snakes. Homes include
        // branch tops, so this shortfall happens only when those also run out.
        int ground = GroundCount + trees - homes.Count;
        foreach (var home in homes)
            views.Add(Make(Kind.Tree, home.spot, home.way, home.facesOut));
        // Counts only homes with a climb path, not the branch-top fallbacks.
        ClimbingWays = homes.Count(h => h.way != null);
        var spots = GroundSpots(segment, ground);
        foreach (var spot in spots)
            views.Add(Make(Kind.Ground, spot));
        // Drops any instantiation that returned no view, so Spawned counts only made snakes.
        views.RemoveAll(v => v == null);
        Spawned += views.Count;
        Plugin.Log.LogInfo(
            $"New mobs: {views.Count} snakes in {segment.name} ({homes.Count} in trees, {spots.Count} on the ground: {OnClimb} on the climb itself, " +
            $"{spots.Count - OnClimb} on the way to it; {SpotsFound} spots found in {SpotsTried} places looked at ({WithBlades} among the game's grass blades), passed over for want of room " +
            $"for a scout {NoRoom}, of the map's ground or rock {NoGround}, of plants near {NoPlants} (on the climb {ClimbGreen} of {ClimbLooked} green); " +
            $"{Green?.Blades ?? 0} grass blades and {Green?.Plants ?? 0} plants in the map).");
        return views;
    }

    /// <summary>
    /// Samples random verticals in a band up to 70 m either side of the line between the segment's
    /// two campfires, keeps the surfaces that pass Fit, and lets NewMobs.Place choose `count` spots
    /// at least 4 m apart.
    /// </summary>
    private static List<Vector3> GroundSpots(Transform segment, int count)
    {
        SpotsTried = SpotsFound = OnClimb = 0;
        if (!Map.WayThrough(segment, 1, out var from, out var to))
        {
            Plugin.Log.LogWarning("Snakes: the Tropics' campfires were not found; no ground snakes.");
            return new List<Vector3>();
        }
        // Flattened to a horizontal unit vector; across is its horizontal perpendicular. From
        // (0,10,0) to (0,30,100): along (0,0,1), length 100, across (1,0,0), top 230, depth 370.
        var along = to - from;
        along.y = 0f;
        float length = along.magnitude;
        if (length < 1f) return new List<Vector3>();
        along /= length;
        var across = Vector3.Cross(Vector3.up, along);
        float top = Mathf.Max(from.y, to.y) + 200f;
        float depth = top - Mathf.Min(from.y, to.y) + 150f;
        var water = UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);

        // Uncounted rejections come first (slope over 30°, inside a giant tree, not Tropics,
        // within 15 m of a campfire, not level, in water); later checks count their reason.
        // `first` marks the topmost surface of a vertical, which skips the under-the-map test.
        bool Fit(RaycastHit hit, bool first)
        {
            if (Vector3.Angle(hit.normal, Vector3.up) > SpotSlope || InGiantTree(hit.collider)
                || !Map.TryGetBiome(hit.collider, out var biome) || biome != Biome.BiomeType.Tropics
                || Goats.Flat(hit.point, from) < AwayFromCampfires || Goats.Flat(hit.point, to) < AwayFromCampfires
                || !LevelAround(hit.point) || GroundItems.InWater(hit.point, water))
                return false;
            if (!RoomForScout(hit.point)) { NoRoom++; return false; }
            if (!Snake.Climbable(hit.collider)) { NoGround++; return false; }
            if (!first && NewMobs.UnderTheMap(hit.point)) return false;
            bool onClimb = NewMobs.OnTheClimb(hit.point);
            ClimbLooked += onClimb ? 1 : 0;
            // Green is built just before the sampling loop, so it is set here.
            bool blades = Green.GrassAt(hit.point) >= GrassBlades;
            // Climb spots are recorded before the plant test so the log sees every one, green or
            // not.
            if (onClimb) ClimbCandidates.Add((hit.point.y, Green.PlantNear(hit.point, 16f), blades));
            // A spot stays only with at least 6 blades nearby or a plant within 6 m.
            if (!blades && float.IsInfinity(Green.PlantNear(hit.point, PlantsNear))) { NoPlants++; return false; }
            WithBlades += blades ? 1 : 0;
            ClimbGreen += onClimb ? 1 : 0;
            return true;
        }

        Green = new Greenery(segment);
        NoRoom = NoGround = NoPlants = WithBlades = ClimbLooked = ClimbGreen = 0;
        ClimbCandidates.Clear();
        var found = new List<(Vector3, float)>();
        // Set to the full number of verticals up front, since every one is read.
        SpotsTried = SpotTries;
        for (int i = 0; i < SpotTries; i++)
        {
            float progress = UnityEngine.Random.value;
            // The progress along the line, 0 to 1, travels with the point into NewMobs.Place.
            var at = from + along * (progress * length) + across * UnityEngine.Random.Range(-SpotSpread, SpotSpread);
            // Each surface Goat.Surfaces returns for this vertical is tried, with index 0 treated
            // as the first.
            var surfaces = Goat.Surfaces(new Vector3(at.x, top, at.z), depth, SurfacesDown);
            for (int s = 0; s < surfaces.Count; s++)
            {
                var hit = surfaces[s];
                if (Fit(hit, s == 0)) found.Add((hit.point, progress));
            }
        }
        SpotsFound = found.Count;
        var placed = NewMobs.Place(found, count, SnakesApart, out OnClimb);
        ClimbHeights = NewMobs.LastClimb;
        ClimbSpots = NewMobs.LastClimbSpots;
        ClimbPlaced = NewMobs.LastClimbPlaced;
        return placed;
    }

    // Level ground on four sides of the spot.
    private static bool LevelAround(Vector3 at)
    {
        // Four rays, 0.6 m out at 0°, 90°, 180° and 270°, start 1 m up and reach 2 m down; each
        // must hit within 0.4 m of the spot's height, which allows a rise of about 34° over 0.6 m.
        for (int angle = 0; angle < 360; angle += 90)
        {
            var start = at + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 0.6f + Vector3.up * 1f;
            if (!Physics.Raycast(start, Vector3.down, out var hit, 2f, HelperFunctions.terrainMapMask) || Mathf.Abs(hit.point.y - at.y) > 0.4f)
                return false;
        }
        return true;
    }

    private static PhotonView Make(Kind kind, Vector3 at, Vector3[] way = null, Vector3[] facesOut = null)
    {
        // Instantiation data: kind as a byte, the position, then for a climber the waypoints and
        // their normals flattened to x, y, z floats; Climb keeps both lists the same length.
        object[] data = way != null
            ? new object[] { (byte)kind, at,
                way.SelectMany(p => new[] { p.x, p.y, p.z }).ToArray(),
                facesOut.SelectMany(p => new[] { p.x, p.y, p.z }).ToArray() }
            : new object[] { (byte)kind, at };
        // A room object with a random yaw; null from Photon gives a null view.
        var made = PhotonNetwork.InstantiateRoomObject(PrefabName, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), 0, data);
        return made != null ? made.GetComponent<PhotonView>() : null;
    }

    internal static bool InGiantTree(Collider collider)
    {
        // Walks from the collider up through every parent, matching the name case-insensitively
        // anywhere in it.
        for (Transform t = collider != null ? collider.transform : null; t != null; t = t.parent)
            if (t.name.IndexOf(GiantTreeName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    // Each giant tree's solid colliders (its crown left out).
    private static List<Collider[]> GiantTrees(Transform segment)
    {
        var trees = new List<Collider[]>();
        foreach (Transform t in segment.GetComponentsInChildren<Transform>(false))
        {
            // A tree root is a transform whose name contains the tree name but not "Crown" and
            // whose direct parent's name does not contain it; its enabled non-trigger colliders,
            // children included, make one entry.
            bool tree = t.name.IndexOf(GiantTreeName, StringComparison.OrdinalIgnoreCase) >= 0
                        && t.name.IndexOf("Crown", StringComparison.OrdinalIgnoreCase) < 0;
            bool inTree = t.parent != null && t.parent.name.IndexOf(GiantTreeName, StringComparison.OrdinalIgnoreCase) >= 0;
            if (!tree || inTree) continue;
            var colliders = t.GetComponentsInChildren<Collider>(false).Where(c => c != null && !c.isTrigger).ToArray();
            if (colliders.Length != 0) trees.Add(colliders);
        }
        return trees;
    }

    private static List<TreeHome> TreeHomes(Transform segment, int wanted)
    {
        var homes = new List<TreeHome>();
        // Shuffled so the trees are tried in a random order.
        var trees = GiantTrees(segment).OrderBy(_ => UnityEngine.Random.value).ToList();
        ClimbsTried = ClimbNoBark = ClimbNoFoot = ClimbLost = ClimbNoTop = 0;
        ClimbBestRise = 0f;
        // One attempt per wanted snake, cycling through the trees; a tree that gives no climb in
        // its turn is not retried in that pass.
        for (int i = 0; i < wanted && trees.Count > 0; i++)
        {
            var tree = trees[i % trees.Count];
            var bounds = tree[0].bounds;
            foreach (var c in tree) bounds.Encapsulate(c.bounds);
            var own = new HashSet<Collider>(tree);
            // The union of the tree's collider bounds; reach is the larger half-width plus 5 m, so
            // each ray starts outside the trunk.
            float reach = Mathf.Max(bounds.extents.x, bounds.extents.z) + 5f;
            var starts = new List<(RaycastHit, Vector3)>();
            for (int n = 0; n < 120 && starts.Count < 12; n++)
            {
                ClimbsTried++;
                var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                // Starts outside and aims through the tree's centre axis at a height from 1 m
                // above its base up to 60% of its height.
                var from = new Vector3(bounds.center.x, UnityEngine.Random.Range(bounds.min.y + 1f, bounds.min.y + bounds.size.y * 0.6f), bounds.center.z) - dir * reach;
                // The hit must be on this tree and steep (normal.y at most 0.6), since the climb
                // starts on bark.
                if (!Physics.Raycast(from, dir, out var bark, reach * 2f, HelperFunctions.terrainMapMask) || !own.Contains(bark.collider) || bark.normal.y > SteepNormal)
                {
                    ClimbNoBark++;
                    continue;
                }
                // From 0.6 m out from the bark, ground must be found within 5 m below and be
                // fairly level (normal.y at least 0.6).
                if (!Physics.Raycast(bark.point + bark.normal * 0.6f, Vector3.down, out var foot, 5f, HelperFunctions.terrainMapMask) || foot.normal.y < SteepNormal)
                {
                    ClimbNoFoot++;
                    continue;
                }
                starts.Add((bark, foot.point));
            }
            // Tries the ten lowest feet first, each with a random side to spiral; the first climb
            // whose home is over 8 m from every other home (64 squared) and not under the map is
            // kept.
            foreach (var (bark, foot) in starts.OrderBy(s => s.Item2.y).Take(10))
            {
                if (Climb(bark, foot, UnityEngine.Random.value < 0.5f ? -1f : 1f, out var home)
                    && homes.All(h => (h.spot - home.spot).sqrMagnitude > 64f)
                    && !NewMobs.UnderTheMap(foot) && !NewMobs.UnderTheMap(home.spot))
                {
                    homes.Add(home);
                    break;
                }
            }
        }
        Plugin.Log.LogInfo(
            $"Snakes: climbs up the giant trees ({trees.Count} trees): {homes.Count} found a spot in {ClimbsTried} tries; no bark {ClimbNoBark}, no ground at the foot {ClimbNoFoot}, " +
            $"lost hold {ClimbLost}, no branch top {ClimbNoTop}; highest climb {ClimbBestRise:0.0} m.");
        // Snakes still without a home get level spots on the trees' branches instead.
        if (homes.Count < wanted)
            foreach (var spot in BranchTops(trees, wanted - homes.Count, homes.Select(h => h.spot).ToList()))
                homes.Add(new TreeHome { spot = spot });
        return homes;
    }

    // Level spots on the trees' branches, for snakes without a climb.
    private static List<Vector3> BranchTops(List<Collider[]> trees, int wanted, List<Vector3> taken)
    {
        var tops = new List<Vector3>();
        for (int i = 0; i < wanted && trees.Count > 0; i++)
        {
            var tree = trees[i % trees.Count];
            var bounds = tree[0].bounds;
            foreach (var c in tree) bounds.Encapsulate(c.bounds);
            var own = new HashSet<Collider>(tree);
            // Up to 300 random drops per wanted snake, from 8 m above the tree's base to 1 m above
            // its top, each reaching 12 m down.
            for (int n = 0; n < 300; n++)
            {
                var from = new Vector3(UnityEngine.Random.Range(bounds.min.x, bounds.max.x),
                    UnityEngine.Random.Range(bounds.min.y + 8f, bounds.max.y + 1f),
                    UnityEngine.Random.Range(bounds.min.z, bounds.max.z));
                // The hit must be on this tree, near level (normal.y ≥ 0.7), at least 6 m above
                // the base, with a clear 0.5 m sphere 0.8 m above, room to coil, and 8 m from
                // every spot taken.
                if (Physics.Raycast(from, Vector3.down, out var hit, 12f, HelperFunctions.terrainMapMask)
                    && own.Contains(hit.collider) && hit.normal.y >= 0.7f && hit.point.y >= bounds.min.y + 6f
                    && !Physics.CheckSphere(hit.point + Vector3.up * 0.8f, 0.5f, HelperFunctions.terrainMapMask)
                    && RoomToCoil(hit.point + Vector3.up * TreeSnakeRadius)
                    && !tops.Concat(taken).Any(s => (s - hit.point).sqrMagnitude < 64f)
                    && !NewMobs.UnderTheMap(hit.point))
                {
                    tops.Add(hit.point);
                    break;
                }
            }
        }
        return tops;
    }

    // Crawls from the foot up the bark until a level, roomy spot high enough.
    private static bool Climb(RaycastHit bark, Vector3 foot, float side, out TreeHome home)
    {
        home = default;
        // The way starts at the foot, raised by the body radius and facing up, then the crawl
        // continues from the bark point.
        var way = new List<Vector3> { foot + Vector3.up * TreeSnakeRadius };
        var facesOut = new List<Vector3> { Vector3.up };
        var at = bark.point + bark.normal * TreeSnakeRadius;
        var normal = bark.normal;
        float footY = foot.y;
        // Starting at WayPointApart makes the first step add a waypoint.
        float sinceLast = WayPointApart;
        for (int step = 0; step < 900; step++)
        {
            // On surfaces flatter than SteepNormal the snake heads straight up the slope; on steep
            // bark it spirals round at ClimbPitch to its side.
            var dir = normal.y > SteepNormal ? UpSlope(normal) : SpiralUp(normal, side);
            var was = at;
            if (!StepOnSurface(ref at, ref normal, dir, ClimbStep, TreeSnakeRadius))
            {
                ClimbLost++;
                ClimbBestRise = Mathf.Max(ClimbBestRise, at.y - footY);
                return false;
            }
            sinceLast += Vector3.Distance(was, at);
            // Waypoints are kept at least 0.25 m apart, each with the normal it was on, so way and
            // facesOut stay in step.
            if (sinceLast >= WayPointApart)
            {
                way.Add(at);
                facesOut.Add(normal);
                sinceLast = 0f;
            }
            float rise = at.y - footY;
            // A home is a near-level surface (normal.y > 0.75), at least 6 m above the foot, with
            // clear space above and room to coil. 900 steps of 0.15 m allow up to 135 m of crawl
            // before giving up.
            if (normal.y > 0.75f && rise >= 6f && !Physics.CheckSphere(at + Vector3.up * 0.8f, 0.5f, HelperFunctions.terrainMapMask) && RoomToCoil(at))
            {
                way.Add(at);
                facesOut.Add(normal);
                home = new TreeHome { spot = at, way = way.ToArray(), facesOut = facesOut.ToArray() };
                ClimbBestRise = Mathf.Max(ClimbBestRise, rise);
                return true;
            }
        }
        ClimbNoTop++;
        ClimbBestRise = Mathf.Max(ClimbBestRise, at.y - footY);
        return false;
    }

    /// <summary>
    /// Eight rays at 45° steps, 0.75 m out, start 0.5 m up and reach 1.2 m; each must land within
    /// 0.3 m of the surface under `at`, which sits one body radius above it.
    /// </summary>
    private static bool RoomToCoil(Vector3 at)
    {
        for (int angle = 0; angle < 360; angle += 45)
        {
            var start = at + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 0.75f + Vector3.up * 0.5f;
            if (!Physics.Raycast(start, Vector3.down, out var hit, 1.2f, HelperFunctions.terrainMapMask) || Mathf.Abs(hit.point.y - (at.y - TreeSnakeRadius)) > 0.3f)
                return false;
        }
        return true;
    }

    internal static bool StepOnSurface(ref Vector3 at, ref Vector3 normal, Vector3 dir, float step, float radius) =>
        StepOnSurface(ref at, ref normal, dir, step, radius, out _);

    // One step along a surface: straight on, else down onto it, else back round its edge.
    internal static bool StepOnSurface(ref Vector3 at, ref Vector3 normal, Vector3 dir, float step, float radius, out Collider on)
    {
        on = null;
        if (Physics.Raycast(at, dir, out var ahead, step + radius, HelperFunctions.terrainMapMask))
        {
            normal = ahead.normal;
            at = ahead.point + ahead.normal * radius;
            on = ahead.collider;
            return true;
        }
        var next = at + dir * step;
        if (Physics.Raycast(next + normal * radius * 2f, -normal, out var below, radius * 4f + 0.25f, HelperFunctions.terrainMapMask))
        {
            normal = below.normal;
            at = below.point + below.normal * radius;
            on = below.collider;
            return true;
        }
        if (Physics.Raycast(next - normal * (radius * 2f + 0.05f), -dir, out var edge, step + radius * 3f + 0.25f, HelperFunctions.terrainMapMask))
        {
            normal = edge.normal;
            at = edge.point + edge.normal * radius;
            on = edge.collider;
            return true;
        }
        return false;
    }

    /// <summary>
    /// sideways lies in the surface, square to the slope; the mix is about 0.53 up and 0.85
    /// sideways, and side ±1 picks the way round.
    /// </summary>
    internal static Vector3 SpiralUp(Vector3 normal, float side)
    {
        var up = UpSlope(normal);
        var sideways = Vector3.Cross(normal, up).normalized * side;
        float angle = ClimbPitch * Mathf.Deg2Rad;
        return (up * Mathf.Sin(angle) + sideways * Mathf.Cos(angle)).normalized;
    }

    internal static Vector3 UpSlope(Vector3 normal)
    {
        // On a level surface world up projects to almost nothing, so world forward projected onto
        // the plane is used instead.
        var up = Vector3.ProjectOnPlane(Vector3.up, normal);
        return up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
    }

    /// <summary>
    /// After the map is built: with a builder active, a spawner goes on each Tropics stage's
    /// terrain; otherwise only when the second segment is Tropics.
    /// </summary>
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.InitializeMap))]
    private static class EveryMap
    {
        private static void Postfix()
        {
            var handler = MapHandler.ExistsAndInitialized ? Singleton<MapHandler>.Instance : null;
            if (handler == null || handler.segments == null || handler.segments.Length < 2) return;
            if (Tfa.BuilderActive)
            {
                foreach (var stage in Tfa.Stages().Where(s => s.Kind == "Tropics"))
                    Map.AddSpawner<SnakeSpawner>(stage.Terrain, SpawnerName);
                return;
            }
            var segment = handler.segments[1];
            if (segment.biome != Biome.BiomeType.Tropics) return;
            Map.AddSpawner<SnakeSpawner>(segment.segmentParent, SpawnerName);
        }
    }

    // The first snake whose body lies near the line between two points.
    internal static Snake? StruckBetween(Vector3 from, Vector3 to)
    {
        // A coarse test on the head's distance skips far snakes; then each body part is tested
        // against the nearest point of the segment. From the origin to (10,0,0), a part at
        // (4,0.5,0) gives t = 4 and 0.5 m, within StoneReach. A zero-length segment tests against
        // `from` alone.
        var dir = to - from;
        float len = dir.magnitude;
        var unit = len > 1e-5f ? dir / len : Vector3.zero;
        foreach (var snake in All)
        {
            if (snake == null || (snake.Head - from).sqrMagnitude > (len + snake.Length + 2f) * (len + snake.Length + 2f)) continue;
            foreach (var point in snake.Parts())
            {
                float t = Mathf.Clamp(Vector3.Dot(point - from, unit), 0f, len);
                if ((from + unit * t - point).sqrMagnitude <= StoneReach * StoneReach) return snake;
            }
        }
        return null;
    }

    internal static void Hit(Snake snake, float seconds, Vector3 push, Character by)
    {
        // The hit is applied on the master through RPC_Hit, with the hitter's view ID or -1 when
        // there is none.
        if (snake != null && snake.photonView != null)
            snake.photonView.RPC("RPC_Hit", RpcTarget.MasterClient, seconds, push,
                by != null && by.photonView != null ? by.photonView.ViewID : -1);
    }

    internal static IEnumerable<Snake> InReach(Vector3 from, Vector3 look, float reach, float aim)
    {
        // Walks a copy of All, since the results are yielded lazily and the list may change
        // meanwhile; each snake is yielded at most once, on its first part within reach plus 0.5 m
        // and within the aim angle.
        foreach (var snake in All.ToList())
        {
            if (snake == null) continue;
            foreach (var p in snake.Parts())
            {
                var d = p - from;
                if (d.magnitude <= reach + 0.5f && Vector3.Angle(look, d) <= aim) { yield return snake; break; }
            }
        }
    }

    // A bite on the local scout: injury, then paralysis (tree) or poison over time (ground).
    internal static void Bitten(Character scout, Kind kind)
    {
        // Only the local, living scout takes the bite. Injury is scaled by NewMobs.Strength: at 1,
        // a ground bite gives 0.10 and a tree bite 0.30.
        if (scout == null || !scout.IsLocal || scout.data.dead) return;
        BitesTaken++;
        var afflictions = scout.refs.afflictions;
        float strength = NewMobs.Strength;
        afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, (kind == Kind.Tree ? TreeBiteInjury : GroundBiteInjury) * strength, false, true, true, false, false);
        if (kind == Kind.Tree)
        {
            SnakeParalysis.Bite(scout);
            return;
        }
        PoisonByBite.Add(0f);
        Venom.Runner.StartCoroutine(Venom.Poison(scout, PoisonByBite.Count - 1, strength));
    }

    /// <summary>
    /// A hidden object, made on first use and kept across scene loads, that runs the poison
    /// coroutines.
    /// </summary>
    internal sealed class Venom : MonoBehaviour
    {
        private static Venom? runner;
        internal static Venom Runner
        {
            get
            {
                if (runner == null)
                {
                    var holder = new GameObject("UltimateAscent Snake Venom");
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    runner = holder.AddComponent<Venom>();
                }
                return runner;
            }
        }

        /// <summary>
        /// Ends paralysis and every running poison at once.
        /// </summary>
        internal static void EndAll()
        {
            SnakeParalysis.Stop();
            if (runner != null) runner.StopAllCoroutines();
        }

        internal static IEnumerator Poison(Character scout, int bite, float strength)
        {
            // At strength 1, 0.4 / 10 = 0.04 per second over ten one-second ticks, 0.4 in all; if
            // the scout is gone or dead, the rest is not given.
            float perSecond = GroundPoison * strength / GroundPoisonSeconds;
            for (int second = 0; second < GroundPoisonSeconds; second++)
            {
                yield return new WaitForSeconds(1f);
                if (scout == null || scout.data.dead) yield break;
                ExactStatus.Add(scout.refs.afflictions, CharacterAfflictions.STATUSTYPE.Poison, perSecond, "snake bite");
                PoisonGiven += perSecond;
                PoisonByBite[bite] += perSecond;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.KickCast))]
    private static class KickedSnakes
    {
        /// <summary>
        /// Runs after the game's own kick, only for the local kicker and only while snakes exist.
        /// </summary>
        private static void Postfix(CharacterGrabbing __instance)
        {
            var kicker = __instance.character;
            if (All.Count > 0 && (kicker != null) && kicker.IsLocal)
                __instance.StartCoroutine(Kick(__instance, kicker));
        }

        /// <summary>
        /// Hits every snake in the kick's reach and angle, pushed along the look direction.
        /// </summary>
        private static IEnumerator Kick(CharacterGrabbing kick, Character kicker)
        {
            yield return new WaitForSeconds(kick.kickDelay);                 // the game's own kick delay
            foreach (var snake in InReach(kicker.Center, kicker.data.lookDirection, kick.kickDistance, kick.kickAngle))
                Hit(snake, kick.kickRagdollTime, kicker.data.lookDirection, kicker);
        }
    }

    /// <summary>
    /// Sends a hit to every snake within reach and aim of the holder.
    /// </summary>
    internal static void SwingHits(Character holder, float seconds, float reach, float aim, Vector3 look)
    {
        foreach (var snake in InReach(holder.Center, look, reach, aim))
            Hit(snake, seconds, look, holder);
    }

    private static readonly string[] PlantGroups = { "Bushes", "Weed", "Monsteras", "Ivy",
        "ClusterBerries", "Palms", "Trees", "Trees_Tall", "Trees_RockOnly" };

    private static GameObject? template;

    internal static void Build() => Register();

    // Builds the network prefab once and puts it in the game's prefab pool.
    internal static bool Register()
    {
        if (template != null) return true;
        var pool = ModItems.GamePool();
        if (pool is null) { Plugin.Log.LogError($"Snakes: the game's prefab pool was not found ({PhotonNetwork.PrefabPool?.GetType().Name}); no snakes."); return false; }
        var holder = new GameObject("UltimateAscentSnakes");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        template = new GameObject(PrefabName);
        template.transform.SetParent(holder.transform, false);
        var view = template.AddComponent<PhotonView>();
        var snake = template.AddComponent<Snake>();
        // The Snake component is the one whose state is synchronized, sent unreliably and only on
        // change.
        view.ObservedComponents = new List<Component> { snake };
        view.Synchronization = ViewSynchronization.UnreliableOnChange;
        // A 0.35 m trigger sphere with a kinematic, gravity-free body.
        var body = template.AddComponent<SphereCollider>();
        body.isTrigger = true;
        body.radius = 0.35f;
        var rigidbody = template.AddComponent<Rigidbody>();
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;
        pool.ResourceCache[PrefabName] = template;               // how instantiations can find it
        return true;
    }

    private static Material? skinMaterial;
    internal static Material Skin()
    {
        // Built once and shared by every snake.
        if (skinMaterial != null) return skinMaterial;
        // The game's own shader, taken from the backpack; URP/Lit otherwise.
        var donor = Resources.Load<GameObject>("0_Items/Backpack");
        var peak = donor != null
               ? donor.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial)
                      .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == ClimbingChalkModel.ItemShader)
               : null;
        skinMaterial = peak != null ? new Material(peak) { name = "UA_SnakeSkin" }
                                    : new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "UA_SnakeSkin" };
        skinMaterial.SetColor("_Tint", Color.white);
        skinMaterial.SetColor("_BaseColor", Color.white);
        skinMaterial.SetFloat("_BaseSmooth", 0.35f);
        return skinMaterial;
    }

    // The skin texture per kind: a pale belly band, and diamonds down the
    // ground snake's back or a band on the tree snake's side.
    internal static Texture2D Pattern(Kind kind)
    {
        bool tree = kind == Kind.Tree;
        var ground = tree ? new Color(0.16f, 0.45f, 0.14f) : new Color(0.93f, 0.86f, 0.14f);
        var mark = tree ? new Color(0.75f, 0.80f, 0.35f) : new Color(0.20f, 0.17f, 0.09f);
        var belly = tree ? new Color(0.72f, 0.78f, 0.38f) : new Color(0.98f, 0.94f, 0.62f);
        var pattern = new Texture2D(64, 32, TextureFormat.RGBA32, false, false) { name = "UA_SnakePattern_" + kind, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        // u runs along the body and v across it; the pattern repeats every 32 columns, so twice
        // across the texture's width.
        for (int u = 0; u < 64; u++)
            for (int v = 0; v < 32; v++)
            {
                // 32 is the texture's height. side runs from 0 at the middle rows to
                // about 1 at the edges: v 16 gives 0.03, v 0 gives 0.97.
                float side = Mathf.Abs((v + 0.5f) / 32f - 0.5f) * 2f;
                float along = u % 32 / 32f;
                var texel = ground;
                if (side < 0.3f) texel = belly;                          // the belly: a flat pale band
                else if (side < 0.38f) texel = Color.Lerp(belly, ground, (side - 0.3f) / 0.08f);
                else if (tree)
                {
                    // The tree snake's mark is a thin band on each side, over part of each repeat.
                    if (side > 0.5f && side < 0.56f && along > 0.1f && along < 0.75f) texel = mark;
                }
                else
                {
                    // The ground snake's marks are a diamond centred on the back at mid-repeat
                    // plus a spot at the repeat's start, halfway up the side. At along 0.5 and
                    // side 0.8, across is 0.28, which is marked.
                    float across = Mathf.Abs(along - 0.5f) * 2f + (1f - side) * 1.4f;
                    float down = new Vector2((along + 0.5f) % 1f - 0.5f, (side - 0.5f) * 2.2f).magnitude;
                    if (across < 0.6f || down < 0.17f) texel = mark;
                }
                // Alternate texels are brightened or darkened slightly for a fine checker.
                texel *= (u + v % 2) % 2 == 0 ? 1.04f : 0.95f;
                texel.a = 1f;
                pattern.SetPixel(u, v, texel);
            }
        // No mipmaps, and the CPU copy is released, so the texture can no longer be read or
        // written after this.
        pattern.Apply(false, true);
        return pattern;
    }
}

/// <summary>The scorpion item's effects, copied onto a snake's fangs.</summary>
internal static class ScorpionFangs
{
    /// <summary>
    /// The counters are kept on Snakes.
    /// </summary>
    internal static class Effects
    {
        /// <summary>Starts a copy made by ScorpionEffect, counted as a fang glint or spark by the effect it copies.</summary>
        internal static void Play(ParticleSystem effect)
        {
            effect.Play(true);
            // ScorpionEffect names each copy "UltimateAscent Snake " + the source name, so the
            // suffix tells glint from spark.
            if (effect.name.EndsWith(Snakes.ScorpionGlintName)) Snakes.FangGlints++;
            else if (effect.name.EndsWith(Snakes.ScorpionSparksName)) Snakes.FangSparks++;
        }
    }
}
