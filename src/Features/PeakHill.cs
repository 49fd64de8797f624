using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using UnityEngine;

/* Picking places on the summit for the Chaos Rules. The top rises to Peak.EndgameFlareSpawner,
   the pedestal with Peak.ScoutStatue stands to one side, and the hill falls away round all of it.
   Features that put things up there want level, firm ground on the summit; this is the part they
   share, rather than each finding the hill again. */
namespace UltimateAscent.Features
{
    /// <summary>
    /// Holds two transforms found once per map; Reset clears them, and a cached one is found again
    /// if Unity has destroyed it or it lies outside the Builder's summit.
    /// </summary>
    internal static class PeakHill
    {
        /* A scout this near is on the summit, even if it is climbing the hill. */
        internal const float LookNear = 400f;

        /* What counts as on the summit rather than up on its flank. */
        internal const float AwayFromSummit = 20f;

        /* Raycast spacing over the ground: close enough not to miss a flat, far enough to stay
           cheap over the whole hill. */
        private const float Grid = 2.5f;

        /******************* The lawns *******************/

        /* How far either way from the flare spawner the top is looked over. */
        internal const float TopReach = 30f;

        /* How far below the top a spot may fall and still count as the top. */
        internal const float TopDepth = 30f;

        /* The pedestal and its lawn, looked over from the statue's own height. */
        internal const float StatueReach = 15f;
        private const float StatueLevel = 3f; // how far above or below the statue its lawn may lie
        private const float TopGrid = 1.5f;   // spacing over the top lawns, so they are found whole

        /* The room kept clear round the flare spawner itself. */
        internal const float FlareRoom = 3f;
        private const int RoomAround = 4; // level neighbours a spot needs round it

        private static Transform sequence; // the Peak sequence, found once
        private static Transform flares;   // the summit's flare spawner, found once

        /* The map has come down: nothing we had is ours any more. */
        internal static void Reset() { sequence = null; flares = null; }

        /* The Peak sequence. */
        internal static Transform Sequence()
        {
            // A destroyed transform compares equal to null in Unity, so a map change is caught
            // here as well as by Reset.
            if (sequence == null || Moved(sequence)) sequence = Of<PeakSequence>();
            return sequence;
        }

        /* The summit, where the flare spawner is; the sequence when there is none. */
        internal static Transform Summit()
        {
            if (flares == null || Moved(flares)) flares = Of<Peak.EndgameFlareSpawner>();
            // With no flare spawner the sequence stands in as the summit, so every reach and depth
            // below is then measured from it.
            return flares != null ? flares : Sequence();
        }

        /* A transform found outside the Builder's summit, when there is one. */
        private static bool Moved(Transform found)
        {
            Transform builderSummit = Tfa.BuilderSummit;
            return (object)builderSummit != null && !found.IsChildOf(builderSummit);
        }

        /* Of the loaded objects of a type in a scene, the first one, under the Builder's summit
           when there is one. */
        private static Transform Of<T>() where T : Component
        {
            Transform builderPeak = Tfa.BuilderSummit;
            // FindObjectsOfTypeAll also returns prefabs and other assets; these have no valid
            // scene, so only objects placed in a loaded scene are kept.
            IEnumerable<T> components = Resources.FindObjectsOfTypeAll<T>().Where(p => p != null && p.gameObject.scene.IsValid());
            if (builderPeak != null) components = components.Where(p => p.transform.IsChildOf(builderPeak));
            return components.Select(p => p.transform).FirstOrDefault();
        }

        /* Is anyone near the summit? Only human scouts count. */
        internal static bool ScoutNear()
        {
            Transform summit = Summit();
            return summit != null && Character.AllCharacters.Any(
                c => c != null && !c.isBot && Vector3.Distance(c.Center, summit.position) <= LookNear);
        }

        /* Every ground hit over the hill away from the summit. The counts say what the rays found
           and how much of it reads as ground: they explain a thin answer. */
        internal static List<RaycastHit> Ground(out string counts)
        {
            List<RaycastHit> found = new List<RaycastHit>();
            counts = "no peak";
            // The hill is everything under the sequence's parent, not under the sequence itself.
            Transform peak = Sequence() != null ? Sequence().parent : null;
            Transform top = Summit();
            if (peak == null || top == null || !peak.gameObject.activeInHierarchy) return found;

            /* rocks that are the hill, not props on it, and none named as a hold */
            Collider[] hill = peak.GetComponentsInChildren<Collider>().Where(IsHill).ToArray();
            // The counts string names the stage that came up empty, so a log line shows why there
            // was no ground.
            if (hill.Length == 0) { counts = "no hill ground"; return found; }

            /* the colliders are built where their transforms are now */
            Physics.SyncTransforms();

            /* and the sea is not hill ground */
            WaterZone[] water = Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);
            // The search box is the union of every hill collider. At a 2.5 m grid, a 100 m by 100
            // m box takes 41 by 41, or 1681, rays.
            Bounds bounds = hill[0].bounds;
            foreach (Collider rock in hill) bounds.Encapsulate(rock.bounds);

            int hit = 0, onHill = 0;
            for (float x = bounds.min.x; x <= bounds.max.x; x += Grid)
                for (float z = bounds.min.z; z <= bounds.max.z; z += Grid)
                {
                    // Each ray starts 5 m above the box and runs its height plus 10 m, so it ends
                    // 5 m below the box's floor.
                    if (!Physics.Raycast(new Vector3(x, bounds.max.y + 5f, z), Vector3.down, out RaycastHit h,
                            bounds.size.y + 10f, HelperFunctions.terrainMapMask)) continue;
                    hit++;
                    // A ray counts as a hit on any terrain-mask collider, but as hill ground only
                    // when the first thing it meets is one of the hill's rocks.
                    if (!h.collider.transform.IsChildOf(peak) || !IsHill(h.collider)) continue;
                    onHill++;
                    // Ground within 20 m of the summit is left to TopGround.
                    if (Vector3.Distance(h.point, top.position) >= AwayFromSummit && !GroundItems.InWater(h.point, water)) found.Add(h);
                }

            counts = $"{hill.Length} hill colliders, {hit} ground hits, {onHill} on the hill, {found.Count} away from the summit";
            return found;
        }

        /* The top of the summit round the flare spawner, and the ground around the statue. The
           statue's lawn is looked for from the statue's own height, in the same search. */
        internal static List<Vector3> TopGround(out List<Vector3> byStatue, out string counts)
        {
            List<Vector3> raised = new List<Vector3>();
            byStatue = new List<Vector3>();
            Transform summit = Summit();
            if (summit == null) { counts = "no summit"; return raised; }

            Vector3 center = summit.position;
            Peak.ScoutStatue statue = SummitStatue(center);

            /* The colliders are built where their transforms are now. */
            Physics.SyncTransforms();
            WaterZone[] water = Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);

            /* Every open level spot either look finds, the top's first. */
            List<Vector3> found = new List<Vector3>();

            /* A grid about a centre and a reach: the height to look down from, the bounds on it. */
            void Look(Vector3 centre, float reach, float from, float lowest, float highest)
            {
                // The square grid is cut to a circle by the next check. At a 30 m reach and 1.5 m
                // steps that is 41 by 41 rays, about 1320 of them inside the circle.
                for (float x = -reach; x <= reach; x += TopGrid)
                    for (float z = -reach; z <= reach; z += TopGrid)
                    {
                        if (x * x + z * z > reach * reach) continue;
                        Ray ray = new Ray(new Vector3(centre.x + x, from, centre.z + z), Vector3.down);

                        /* Trigger volumes are left out */
                        if (!Physics.Raycast(ray, out RaycastHit h, from - lowest + 1f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;
                        // Anything steeper than 30° is not level ground.
                        if (h.point.y < lowest || h.point.y > highest || Vector3.Angle(h.normal, Vector3.up) >= 30f) continue;
                        // The statue and its pedestal are not ground to stand on.
                        if (h.collider.GetComponentInParent<Peak.ScoutStatue>() != null) continue;
                        // In both looks the room is kept round the summit, not round the look's
                        // own centre.
                        if (new Vector2(h.point.x - center.x, h.point.z - center.z).magnitude < FlareRoom) continue; // the flare spawner's own room
                        if (!Snakes.RoomForScout(h.point)) continue;
                        if (GroundItems.InWater(h.point, water)) continue;
                        found.Add(h.point);
                    }
            }

            Look(center, TopReach, center.y + 20f, center.y - TopDepth, center.y + 10f);
            // Spots before this index came from the top look and the rest from the statue look;
            // the loop below splits them by this index.
            int flat = found.Count;

            /* the statue lawn: its own centre, taking only ground near the statue's height */
            if (statue != null)
            {
                Vector3 at = statue.transform.position;
                Look(at, StatueReach, at.y + 8f, at.y - StatueLevel, at.y + StatueLevel);
            }

            /* a lawn is where several rays agree: one stray raised rock is not somewhere to stand */
            for (int i = 0; i < found.Count; i++)
            {
                Vector3 spot = found[i];
                // Neighbours are counted across both looks: within 2.2 m across and 0.6 m up or
                // down. An exact copy of the spot is not counted.
                int near = found.Count(o => o != spot
                    && new Vector2(o.x - spot.x, o.z - spot.z).magnitude <= 2.2f
                    && Mathf.Abs(o.y - spot.y) < 0.6f);
                List<Vector3> lawn = i < flat ? raised : byStatue;
                // Four neighbours are needed, and a spot within 0.1 m of one already kept is
                // dropped.
                if (near >= RoomAround && !lawn.Any(p => (p - spot).sqrMagnitude < 0.01f)) lawn.Add(spot);
            }

            /* The top's spots highest first, the statue lawn's nearest the statue first. */
            raised = raised.OrderByDescending(p => p.y).ToList();
            if (statue != null)
            {
                Vector3 at = statue.transform.position;
                byStatue = byStatue.OrderBy(p => Vector3.Distance(p, at)).ToList();
            }

            counts = $"top: {flat} open level spots, {raised.Count} with room round them; by the statue{ (statue != null ? $" ({Vector3.Distance(statue.transform.position, center):0} m from the summit)" : " (none)") }: {found.Count - flat}, {byStatue.Count} with room round them";
            return raised;
        }

        /* Level ground on the hill's rocks off the top and away from the statue, with room for a
           scout and level ground round it. */
        internal static List<Vector3> Ledges(List<RaycastHit> ground, out string counts)
        {
            Transform summit = Summit();
            if (summit == null) { counts = "no summit"; return new List<Vector3>(); }

            Vector3 center = summit.position;
            Peak.ScoutStatue statue = SummitStatue(center);

            // A ledge is more than 30 m out from the summit or more than 30 m below it, and more
            // than 20 m from the statue. That is wider than the 15 m the statue look searches.
            List<Vector3> flat = ground.Where(h => Vector3.Angle(h.normal, Vector3.up) < 30f).Select(h => h.point)
                .Where(p => new Vector2(p.x - center.x, p.z - center.z).magnitude > TopReach || p.y < center.y - TopDepth)
                .Where(p => statue == null || Vector3.Distance(p, statue.transform.position) > 20f).ToList();
            // Both checks cast extra rays, so they run only on spots that already passed the
            // cheaper filters.
            List<Vector3> free = flat.Where(p => Snakes.RoomForScout(p) && RoomRound(p)).ToList();
            counts = $"{flat.Count} level spots on its rocks off the top, {free.Count} with room round them";
            return free;
        }

        /* Ground all around a spot, not only under it: of the eight spots a grid step off, enough
           are level with it that it is a ledge and not the lip of a drop. */
        private static bool RoomRound(Vector3 spot)
        {
            int stood = 0;
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    if (x == 0 && z == 0) continue;
                    // Probe rays start 2 m above the spot and run 4 m, so they catch ground up to
                    // 2 m above or below it. It counts only if it is within 0.6 m of the spot's
                    // height.
                    Ray ray = new Ray(spot + new Vector3(x * TopGrid, 2f, z * TopGrid), Vector3.down);
                    if (Physics.Raycast(ray, out RaycastHit h, 4f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                        && Vector3.Angle(h.normal, Vector3.up) < 30f && Mathf.Abs(h.point.y - spot.y) < 0.6f) stood++;
                }
            // At least four of the eight neighbours must be level.
            return stood >= RoomAround;
        }

        /* The statue nearest the summit, if it is within 200 m of it. */
        private static Peak.ScoutStatue SummitStatue(Vector3 summit)
        {
            Peak.ScoutStatue statue = Object.FindObjectsByType<Peak.ScoutStatue>(FindObjectsSortMode.None)
                .Where(st => st != null).OrderBy(st => Vector3.Distance(st.transform.position, summit)).FirstOrDefault();
            // A statue more than 200 m away is taken as not the summit's, and null is returned.
            return statue != null && Vector3.Distance(statue.transform.position, summit) <= 200f ? statue : null;
        }

        /* Spots in their order, at most count of them, each the given distance from those taken;
           when that falls short, the gap shrinks to 3 m and then to the grid. */
        internal static List<Vector3> InTurn(List<Vector3> spots, int count, float apart)
        {
            List<Vector3> picked = new List<Vector3>();
            // Each pass keeps what earlier passes picked and walks the spots in their given order.
            // With apart 4, a count of 5 and only two spots 4 m clear, the 3 m pass and then the
            // 2.5 m pass fill the rest from what is left.
            float[] gaps = { apart, 3f, Grid };
            for (int g = 0; g < gaps.Length; g++)
            {
                float gap = gaps[g];
                foreach (Vector3 spot in spots)
                {
                    // A count of zero or below gives an empty list.
                    if (picked.Count >= count) break;
                    if (picked.All(p => (p - spot).sqrMagnitude >= gap * gap)) picked.Add(spot);
                }
            }
            return picked;
        }

        /* A rock of the hill: a solid collider named as a rock and not as a hold. */
        private static bool IsHill(Collider c)
        {
            string name = c.name;
            // "Rock_" must be a case-sensitive prefix; "Hold" anywhere, in any case, rules the
            // collider out.
            return c != null && !c.isTrigger && name.StartsWith("Rock_", System.StringComparison.Ordinal)
                && name.IndexOf("Hold", System.StringComparison.OrdinalIgnoreCase) < 0;
        }

        /* Places that do not crowd one another: shuffle the ground, take each spot that has room,
           and keep off any already taken. */
        internal static List<Vector3> Spread(IEnumerable<Vector3> ground, int count, float apart,
            IList<Vector3> taken = null)
        {
            List<Vector3> picked = new List<Vector3>();
            // Each spot gets one random key, so the order differs between calls.
            foreach (Vector3 spot in ground.OrderBy(_ => Random.value))
            {
                if (picked.Count >= count) break;
                if (!picked.All(p => (p - spot).sqrMagnitude >= apart * apart)) continue;
                // Taken spots are kept off by the same gap as the new picks.
                if (taken != null && !taken.All(p => (p - spot).sqrMagnitude >= apart * apart)) continue;
                picked.Add(spot);
            }
            return picked;
        }
    }
}
