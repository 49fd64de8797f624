using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace UltimateAscent.Core
{
    /// <summary>Where on the mountain the player is, read off the segment and its biome.</summary>
    internal enum Place
    {
        Unknown,
        Shore,
        Tropics,
        Roots,
        Alpine,
        Mesa,
        Caldera,
        Gloom,
        Kiln,
        Citadel,
        Peak,
        Nadir,
    }

    /// <summary>
    /// The mountain as it is laid out now: the current segment and biome, where the player is, the way through a
    /// segment and the walls between segments.
    /// </summary>
    internal static class Map
    {
        /// <summary>The name of the Citadel's segment object.</summary>
        private const string CitadelSegmentName = "Temple_Segment";

        /// <summary>Safe to call while the mountain is loading or empty.</summary>
        internal static bool Ready => MapHandler.Exists
            && Singleton<MapHandler>.Instance is MapHandler m
            && m.segments != null && m.currentSegment >= 0 && m.currentSegment < m.segments.Length
            && m.segments[m.currentSegment] != null;

        /// <summary>The segment the player is on.</summary>
        internal static Segment CurrentSegment => !Ready ? 0 : Singleton<MapHandler>.Instance.GetCurrentSegment();
        /// <summary>
        /// Outside Ready both fall back to the enum's zero value rather than asking the handler.
        /// </summary>
        internal static Biome.BiomeType CurrentBiome => !Ready ? 0 : Singleton<MapHandler>.Instance.GetCurrentBiome();

        // The place is asked for many times in a frame, so it is worked out once a frame.
        private static int placeFrame = -1;
        private static Place placeCached = Place.Unknown;

        internal static Place CurrentPlace
        {
            get
            {
                int frame = Time.frameCount;
                // placeFrame starts at -1, so the first read always computes.
                if (frame != placeFrame) { placeFrame = frame; placeCached = ComputePlace(); }
                return placeCached;
            }
        }

        private static Place ComputePlace()
        {
            if (!Ready) return Place.Unknown;

            // True Final Ascent's own places come first.
            if (Compat.Tfa.TryGetFinalAscentPlace(out Place finale)) return finale;

            var map = Singleton<MapHandler>.Instance;
            var biome = map.GetCurrentBiome();
            // The segment alone does not tell every place apart. The biome splits Tropics from
            // Roots, Alpine from Mesa, Caldera from Gloom, and Kiln from Citadel, where either the
            // Kiln or the Caldera biome means Citadel.
            switch (map.GetCurrentSegment())
            {
                case Segment.Beach: return Place.Shore;
                case Segment.Tropics: return biome == Biome.BiomeType.Roots ? Place.Roots : Place.Tropics;
                case Segment.Alpine: return biome == Biome.BiomeType.Mesa ? Place.Mesa : Place.Alpine;
                case Segment.Caldera: return biome == Biome.BiomeType.Caldera ? Place.Gloom : Place.Caldera;
                case Segment.TheKiln:
                    return biome == Biome.BiomeType.Kiln || biome == Biome.BiomeType.Caldera ? Place.Citadel : Place.Kiln;
                case Segment.Peak: return Place.Peak;
                case Segment.TheAfterlife: return Place.Nadir;
                default: return Place.Unknown;
            }
        }

        /// <summary>Whether the player is in the volcano's caldera.</summary>
        internal static bool InVolcanoCaldera => CurrentPlace == Place.Caldera;
        internal static bool InGloom => CurrentPlace == Place.Gloom;
        internal static bool InVolcanoKiln => CurrentPlace == Place.Kiln;
        internal static bool InCitadel => CurrentPlace == Place.Citadel;

        /// <summary>Whether a component lies under the kiln segment when that segment is the Citadel, or under an
        /// object named <c>Temple_Segment</c>.</summary>
        internal static bool InCitadelSegment(Component component)
        {
            if (component == null) return false;
            if (Ready)
            {
                var map = Singleton<MapHandler>.Instance;
                // Index 4 is taken as the kiln segment, and it counts as the Citadel when its
                // biome is Caldera. The length check covers maps with fewer segments.
                const int kilnSegmentIndex = 4;
                if (kilnSegmentIndex < map.segments.Length
                    && map.segments[kilnSegmentIndex] is { biome: Biome.BiomeType.Caldera } kiln
                    && kiln.segmentParent != null
                    && component.transform.IsChildOf(kiln.segmentParent.transform))
                    return true;
            }
            // The name walk goes up to the scene root, so it also finds objects outside the
            // segment's tree.
            for (Transform t = component.transform; t != null; t = t.parent)
                if (t.name == CitadelSegmentName) return true;
            return false;
        }

        /// <summary>Whether the player is in the caldera or the kiln.</summary>
        internal static bool InVolcano
        {
            // Gloom and Citadel do not count as volcano here.
            get { var place = CurrentPlace; return place == Place.Caldera || place == Place.Kiln; }
        }

        internal static bool InAlpine => CurrentPlace == Place.Alpine;
        internal static bool InMesa => CurrentPlace == Place.Mesa;
        internal static bool InRoots => CurrentPlace == Place.Roots;

        /// <summary>Whether the player is in the Nadir.</summary>
        internal static bool InNadir => Ready && (Singleton<MapHandler>.Instance.inNadir || CurrentPlace == Place.Nadir);

        /// <summary>Adds a spawner of type <typeparamref name="T"/> under the part, once.</summary>
        internal static void AddSpawner<T>(GameObject part, string name) where T : MonoBehaviour
        {
            // Transform.Find with a plain name looks only at direct children, so the name must be
            // unique among them. A second call with the same name adds nothing.
            if (part == null || part.transform.Find(name) != null) return;
            var holder = new GameObject(name);
            // With false the holder keeps a zero local position and sits at the part's origin.
            holder.transform.SetParent(part.transform, false);
            holder.AddComponent<T>();
        }

        /// <summary>
        /// The way through a segment: from the campfire before it, or the spawn points on the first one, to its own
        /// campfire or exit.
        /// </summary>
        internal static bool WayThrough(Transform part, int segment, out Vector3 start, out Vector3 end)
        {
            start = end = Vector3.zero;
            GameObject beforeThis, thisOne;
            bool first;
            var stage = Compat.Tfa.StageOf(part);
            if (stage != null)
            {
                // A True Final Ascent stage names its own border, exit and campfire.
                beforeThis = stage.Before;
                thisOne = stage.Exit != null ? stage.Exit : stage.Campfire;
                first = stage.First;
            }
            else
            {
                var map = MapHandler.Exists ? Singleton<MapHandler>.Instance : null;
                if (map == null || map.segments == null || segment < 0 || segment >= map.segments.Length) return false;
                beforeThis = segment > 0 ? map.segments[segment - 1].segmentCampfire : null;
                thisOne = map.segments[segment].segmentCampfire;
                first = segment == 0;
            }

            // A True Final Ascent stage with neither exit nor campfire ends at the peak handler. A plain
            // segment without a campfire has no way through.
            if (thisOne != null) end = thisOne.transform.position;
            else if (stage != null && Singleton<PeakHandler>.Instance != null) end = Singleton<PeakHandler>.Instance.transform.position;
            else return false;

            // Past the first segment the way needs the previous campfire. A false return here
            // leaves end already set, so the outputs mean something only on true.
            if (!first)
            {
                if (beforeThis == null) return false;
                start = beforeThis.transform.position;
                return true;
            }

            // On the first segment the way starts at the middle of the spawn points.
            var placed = SpawnPoint.allSpawnPoints.Where(p => p != null).ToList();
            // With no spawn points there is nothing to average, and there is no division by zero.
            if (placed.Count == 0) return false;
            start = placed.Aggregate(Vector3.zero, (sum, p) => sum + p.transform.position) / placed.Count;
            return true;
        }

        /// <summary>The biome of whatever the component belongs to.</summary>
        internal static bool TryGetBiome(Component component, out Biome.BiomeType biome)
        {
            // GetComponentInParent also looks at the component's own object, and includeInactive
            // lets an inactive biome still count.
            var owner = component != null ? component.GetComponentInParent<Biome>(includeInactive: true) : null;
            biome = owner != null ? owner.biomeType : 0;
            return owner != null;
        }

        /// <summary>
        /// Maps a collider's instance id to its biome as an int, or to -1 for a collider under no
        /// biome.
        /// </summary>
        private static readonly Dictionary<int, int> colliderBiomes = new Dictionary<int, int>();

        /// <summary>Whether a collider belongs to a different biome than the given one. The answer is kept once a
        /// collider has been asked.</summary>
        internal static bool IsOtherBiome(Collider ground, Biome.BiomeType own)
        {
            if (ground == null) return false;
            int id = ground.GetInstanceID();
            if (!colliderBiomes.TryGetValue(id, out int cached))
            {
                // Past 8192 entries the whole cache is dropped rather than trimmed, and the
                // answers are worked out again. Until then a collider keeps its first answer even
                // if it is moved to another biome.
                if (colliderBiomes.Count > 8192) colliderBiomes.Clear();
                cached = TryGetBiome(ground, out var biome) ? (int)biome : -1;
                colliderBiomes[id] = cached;
            }
            // A collider under no biome never counts as another biome.
            return cached >= 0 && cached != (int)own;
        }

        /// <summary>The biome of the ground below a point.</summary>
        internal static bool TryGetGroundBiome(Vector3 point, out Biome.BiomeType biome)
        {
            biome = 0;
            // The line runs from one unit above the point to a hundred below it and ignores
            // triggers, so ground further down gives false.
            RaycastHit hit = HelperFunctions.LineCheck(point + Vector3.up, point + Vector3.down * 100f,
                HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
            return hit.transform != null && TryGetBiome(hit.transform, out biome);
        }

        /// <summary>Whether the day and night cycle counts, which it does until the third cold night is reached.</summary>
        internal static bool DayNightApplies
        {
            get
            {
                var handler = Singleton<MountainProgressHandler>.Instance;
                return handler != null && Compat.Tfa.ColdNightReached(handler) < 3;
            }
        }

        /// <summary>Whether it is night, where the day and night cycle counts.</summary>
        internal static bool IsNight => DayNightApplies
            && DayNightManager.instance != null && DayNightManager.instance.isDay < 0.5f;

        /// <summary>Whether a collider belongs to a wall between segments.</summary>
        internal static bool IsFogWall(Collider collider)
        {
            if (collider == null) return false;
            // True Final Ascent's walls are asked first.
            if (Compat.Tfa.BuilderWall(collider)) return true;
            var map = MapHandler.Exists ? Singleton<MapHandler>.Instance : null;
            // fogWallsFound starts at negative infinity, so the first call always gathers, even
            // with no map.
            if (map != fogWallsOf || Time.time - fogWallsFound > 10f)
            {
                fogWallsOf = map;
                fogWallsFound = Time.time;
                fogWalls.Clear();
                if (map != null && map.segments != null)
                    foreach (var segment in map.segments)
                        foreach (var wall in new[] { segment?.wallNext, segment?.wallPrevious })
                            if (wall != null) fogWalls.UnionWith(wall.GetComponentsInChildren<Collider>(true));
            }
            // A wall collider made after the last gathering is missed for up to ten seconds.
            return fogWalls.Contains(collider);
        }
        // The walls' colliders, gathered once per map and again every ten seconds.
        private static MapHandler fogWallsOf;
        private static float fogWallsFound = float.NegativeInfinity;
        private static readonly HashSet<Collider> fogWalls = new HashSet<Collider>();

        /// <summary>Whether the line from <paramref name="from"/> to <paramref name="to"/> passes through a wall between
        /// segments, cast from both ends.</summary>
        internal static bool ThroughFogWall(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // This guards the division below. Ends this close together count as no line.
            if (length < 0.0001f) return false;
            // A Unity ray does not report a collider its origin lies inside, so the line is cast
            // from each end toward the other.
            foreach (var probe in new[] { (from, delta / length), (to, -delta / length) })
            {
                Vector3 origin = probe.Item1, direction = probe.Item2;
                // At most 16 hits fit in a buffer shared by every call. Further hits along the
                // line are not reported.
                int hits = Physics.RaycastNonAlloc(origin, direction, fogWallHits, length,
                    HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits; i++)
                    if (IsFogWall(fogWallHits[i].collider)) return true;
            }
            return false;
        }
        private static readonly RaycastHit[] fogWallHits = new RaycastHit[16];
    }
}
