using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace UltimateAscent.Features
{
    // Ascent 17. While someone is on the last stretch of the Caldera's trail,
    // eruptions go off on random spots of it, kept away from the fire, the
    // statue and the river.
    internal static class CalderaPathEruptions
    {
        /// <summary>
        /// Seconds between eruptions. The first wait after someone reaches the stretch is 0 to 2 s,
        /// and each later one is 2 to 6 s.
        /// </summary>
        private const float EveryFrom = 2f;
        internal const float EveryTo = 6f;

        // Spots within this of the fire or the statue are never used.
        internal const float KeepClear = 20f;

        // How far to either side of the line from the statue to the fire a
        // spot is taken from.
        private const float Wide = 60f;

        // How far below the lower of the fire and the statue a spot may lie.
        private const float Below = 25f;
        /// <summary>
        /// Grid spacing of the downward rays along z and x. Each row across the line has 41 rays
        /// (−60 to +60 in steps of 3), so a 250-long stretch casts about 84 rows, or roughly 3,400
        /// rays, in one Build.
        /// </summary>
        private const float Step = 3f;

        // How many recent pillars a new one is kept away from.
        private const int Remembered = 8;

        // How many random spots are looked at for the one furthest from the
        // recent pillars.
        private const int Tries = 10;

        private static readonly List<Vector3> ground = new List<Vector3>();
        private static readonly List<Vector3> recent = new List<Vector3>();

        /// <summary>
        /// The terrain the ground list belongs to. It stays null until a Build succeeds, and
        /// TooClose and OnTheStretch answer false while it is null.
        /// </summary>
        private static UnityEngine.Object builtFor;
        private static Vector3 campfire;
        private static Vector3 statue;
        private static bool hasStatue;
        private static float fromZ;
        private static float toZ;
        private static float nextAt;

        internal static int Spawned;
        internal static float LongestWait;

        internal static int Cleared;
        internal static bool Held;
        private static bool On => Core.Rules.Enabled(17);
        /// <summary>
        /// A value of -100 means no eruption yet, so the first eruption does not count toward
        /// LongestWait.
        /// </summary>
        internal static float LastAt = -100f;
        internal static IReadOnlyList<Vector3> Ground => ground;
        internal static Vector3 Campfire => campfire;
        internal static Vector3 Statue => statue;
        internal static bool HasStatue => hasStatue;
        internal static float FromZ => fromZ;
        internal static float ToZ => toZ;

        internal static void Reset()
        {
            builtFor = null;
            ground.Clear();
            recent.Clear();
            hasStatue = false;
            nextAt = 0f;
            LastAt = -100f;
            LongestWait = 0f;
        }

        // The caldera's fire is never a spot an eruption goes off on.
        internal static bool TooClose(Vector3 position)
        {
            // No stretch was built, so there is no fire and no statue.
            if (builtFor == null) return false;

            // Flat ignores height, so a spot straight above or below the fire is still kept clear.
            return Flat(position, campfire) < KeepClear
                || (hasStatue && Flat(position, statue) < KeepClear);
        }

        // Whether a position lies on the built stretch or close beside it.
        internal static bool OnTheStretch(Vector3 position)
        {
            if (builtFor == null) return false;
            // The window runs 30 before the start of the stretch and 5 past the fire. Sideways it
            // allows 20 more than the spots themselves.
            if (position.z < fromZ - 30f || position.z > toZ + 5f) return false;

            return Mathf.Abs(position.x - LineX(position.z)) <= Wide + 20f;
        }

        /// <summary>
        /// This is the x of the line from the statue to the fire at a given z, clamped at both
        /// ends. With no statue both ends are the fire, so it is always the fire's x. For example,
        /// with the statue at x 0, z 100 and the fire at x 40, z 300, z 200 gives t 0.5 and x 20.
        /// </summary>
        private static float LineX(float z)
        {
            Vector3 from = hasStatue ? statue : campfire;
            float t = Mathf.Approximately(campfire.z, from.z)
                ? 1f
                : Mathf.Clamp01((z - from.z) / (campfire.z - from.z));

            return Mathf.Lerp(from.x, campfire.x, t);
        }


        // Eruptions on the last stretch of the Trail. Host only: this is a
        // roll and it has to be one roll.
        internal static void Tick()
        {
            if (!On || Held) return;
            if (!PhotonNetwork.IsMasterClient || !Core.Map.InVolcanoCaldera) return;
            if (!Build() || ground.Count == 0) return;

            bool someoneThere = Character.AllCharacters.Any(
                c => c != null && !c.data.dead && OnTheStretch(c.Center));

            if (!someoneThere)
            {
                // Nobody on it: the timer starts afresh once someone gets
                // there.
                nextAt = 0f;
                return;
            }

            // Zero marks that no eruption is scheduled.
            if (nextAt == 0f) nextAt = Time.time + UnityEngine.Random.Range(0f, EveryFrom);
            if (Time.time < nextAt) return;

            nextAt = Time.time + UnityEngine.Random.Range(EveryFrom, EveryTo);

            Vector3 pillar = Pick();
            // LastAt is not cleared while nobody is on the stretch, so LongestWait also counts
            // time the stretch stood empty.
            if (LastAt > 0f)
                LongestWait = Mathf.Max(LongestWait, Time.time - LastAt);
            LastAt = Time.time;
            Spawned++;
            A17_Hazards.Erupt(pillar);
        }

        // The furthest from the recent pillars, among a handful of random
        // spots.
        private static Vector3 Pick()
        {
            // This first pick never survives. Best starts at -1 and every distance is at least 0,
            // so the first try always replaces it. With no recent pillars, the first try wins
            // outright.
            Vector3 pillar = ground[UnityEngine.Random.Range(0, ground.Count)];
            float best = -1f;

            for (int t = 0; t < Tries; t++)
            {
                Vector3 candidate = ground[UnityEngine.Random.Range(0, ground.Count)];
                float distance = recent.Count == 0
                    ? float.MaxValue
                    : recent.Min(r => Flat(r, candidate));

                if (distance > best)
                {
                    best = distance;
                    pillar = candidate;
                }
            }

            // Only the last 8 pillars are remembered, and the oldest is dropped first.
            recent.Add(pillar);
            if (recent.Count > Remembered)
                recent.RemoveAt(0);

            return pillar;
        }

        // Built once per terrain, once the map and its fire are there.
        internal static bool Build()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map == null) return false;

            Compat.Tfa.Stage stage = Compat.Tfa.CurrentStage;
            // The key is the current stage's terrain, or otherwise the map itself. Ground is
            // rebuilt only when that key changes.
            UnityEngine.Object terrain = stage != null ? stage.Terrain : (UnityEngine.Object)map;
            if (terrain == null) return false;
            if (builtFor == terrain) return true;

            GameObject exitRoot = stage != null
                ? (stage.Exit != null ? stage.Exit : stage.Campfire)
                : MapHandler.GetCampfireRoot(3);
            Campfire fire = exitRoot != null ? exitRoot.GetComponentInChildren<Campfire>(true) : null;
            GameObject terrainRoot = stage != null
                ? stage.Terrain
                : (map.segments.Length > 3 ? map.segments[3].segmentParent : null);

            // Nothing is committed before this point, so a failed Build leaves builtFor null and
            // the next Tick tries again.
            if (fire == null || terrainRoot == null) return false;

            // This must be set before the loop, or TooClose would answer false and no spot would
            // be cleared.
            builtFor = terrain;
            ground.Clear();
            recent.Clear();
            Cleared = 0;

            campfire = fire.transform.position;
            // The statue nearest the fire, if there is one, is the other end
            // of the stretch.
            RespawnChest statueChest = terrainRoot.GetComponentsInChildren<RespawnChest>(true)
                .OrderBy(c => Flat(c.transform.position, campfire))
                .FirstOrDefault();
            hasStatue = statueChest != null;
            statue = hasStatue ? statueChest.transform.position : Vector3.zero;

            Lava river = terrainRoot.GetComponentsInChildren<Lava>(true)
                .FirstOrDefault(l => l.name == "River");

            // Without a statue, the stretch is the 250 in z that lead up to the fire.
            fromZ = hasStatue ? statue.z : campfire.z - 250f;
            toZ = campfire.z;

            // The floor is 25 below the lower end, but never less than 2 above the river's origin.
            // For example, with the fire at y 800, the statue at 780 and the river at 770, the
            // floor is 772 rather than 755.
            float lowest = Mathf.Min(campfire.y, hasStatue ? statue.y : campfire.y) - Below;
            if (river != null)
                lowest = Mathf.Max(lowest, river.transform.position.y + 2f);
            // Rays run from 40 above the fire to 120 below the lower end. That reaches past the
            // floor of any spot that could be accepted.
            float fromY = campfire.y + 40f;
            float toY = Mathf.Min(campfire.y, hasStatue ? statue.y : campfire.y) - 120f;

            for (float z = fromZ; z <= toZ; z += Step)
            {
                float centre = LineX(z);

                for (float x = centre - Wide; x <= centre + Wide; x += Step)
                {
                    RaycastHit hit = HelperFunctions.LineCheck(
                        new Vector3(x, fromY, z), new Vector3(x, toY, z),
                        HelperFunctions.LayerType.TerrainMap);

                    if (hit.transform == null) continue;
                    // Surfaces steeper than about 57° from flat are skipped.
                    if (hit.normal.y < 0.55f) continue;

                    // The water is not somewhere a volcano is put up, and
                    // neither is its bed.
                    if (hit.point.y < lowest) continue;
                    if (hit.point.y > campfire.y + 15f) continue;
                    if (hit.collider.GetComponentInParent<Lava>() != null) continue;

                    if (TooClose(hit.point))
                    {
                        Cleared++;
                        continue;
                    }

                    ground.Add(hit.point);
                }
            }


            Plugin.Debug(
                $"Ascent 17: the Caldera's last stretch (z {fromZ:0} to {toZ:0}) has "
                + $"{ground.Count} spots to erupt on.");

            return true;
        }


        /// <summary>
        /// This is horizontal distance only. The Vector3 parameter is a copy, so the caller's
        /// vector keeps its height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y;
            return Vector3.Distance(a, b);
        }
    }
}
