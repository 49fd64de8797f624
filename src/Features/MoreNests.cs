using Peak;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Debug = UnityEngine.Debug;
using Resources = UnityEngine.Resources;

namespace UltimateAscent.Features {

/// <summary>
/// More nests in two biomes. The Caldera gets two to three times as many
/// natural bird-egg nests. The Gloom gets 14 to 17 more. They go on free
/// natural ground, copied from nests that hold an egg. The host decides when a
/// nest there first tries to spawn its items. A room-published list makes
/// every client build the same nests.
/// </summary>
internal static partial class MoreNests {

    private sealed class Kind {
        internal Biome.BiomeType biome;
        internal string name;
        /// <summary>How far below the highest ground around it a spot may be.</summary>
        internal float nearTop;
        /// <summary>Least spot-to-spot (on the flat) a new nest has from any nest.</summary>
        internal float apart;
    }

    private static readonly Kind Caldera = new Kind
        { biome = Biome.BiomeType.Caldera, name = "Caldera", nearTop = 2.5f, apart = 25f };
    private static readonly Kind Gloom = new Kind
        { biome = Biome.BiomeType.Gloom, name = "Gloom", nearTop = 5f, apart = 10f };

    internal const string RoomKey = "UA.nests";
    private const string HolderName = "UltimateAscent.MoreNests";
    internal const float LeastTimes = 2f, MostTimes = 3f;
    /// <summary>How many nests the Gloom gains, at least and at most.</summary>
    internal const int GloomLeast = 14, GloomMost = 17;
    private const float Step = 2f;
    /// <summary>Every spot is at least this far (on the flat) from a condor's nest.</summary>
    internal const float CondorNestClearance = 30f;
    internal const float CampfireClearance = 25f;
    internal const float AboveLavaLeast = 18f, AboveLavaMost = 56f;
    internal const float AboveFogLeast = 2f, AboveFogMost = 46f;

    private static readonly HashSet<int> placed = new HashSet<int>();
    private static readonly List<int> pending = new List<int>();
    private static string built;
    internal static readonly List<Report> Reports = new List<Report>();
    internal static readonly List<BerryBush> Built = new List<BerryBush>();

    internal sealed class Report {
        internal Biome.BiomeType biome;
        internal int before, wanted, spots;
        internal float low, high, apart;
        internal int filled;
        internal readonly List<BerryBush> added = new List<BerryBush>();
        /// <summary>The nest the new nests were made from, in order.</summary>
        internal readonly List<BerryBush> templates = new List<BerryBush>();
    }

    internal static void Reset() {
        placed.Clear();
        pending.Clear();
        built = null;
        Reports.Clear();
        Built.Clear();
    }

    /// <summary>A nest a bird lays eggs in.</summary>
    internal static bool IsNest(Spawner spawner) =>
        spawner is BerryBush && spawner.spawnPool.HasFlag(SpawnPool.BirdNest);

    internal static bool IsAdded(Component component) =>
        component != null && component.GetComponentsInParent<Transform>(true)
            .Any(t => t.name == HolderName);

    /// <summary>
    /// Records carry an index into this list, so it must come out in the same order on every
    /// client.
    /// </summary>
    private static List<Biome> Biomes() =>
        Resources.FindObjectsOfTypeAll<Biome>()
            .Where(b => b != null && b.gameObject.scene.IsValid()
                && (b.biomeType == Biome.BiomeType.Caldera || b.biomeType == Biome.BiomeType.Gloom))
            .OrderBy(b => Key(b.transform.position)).ToList();

    /// <summary>
    /// Copies are left out, so template indices and the before count refer only to the biome's own
    /// nests.
    /// </summary>
    private static List<BerryBush> OwnNests(Biome biome) =>
        biome.GetComponentsInChildren<BerryBush>(true)
            .Where(n => IsNest(n) && !IsAdded(n))
            .OrderBy(n => Key(n.transform.position)).ToList();

    /// <summary>
    /// Rounded to tenths and padded, so the order does not depend on the order Unity finds objects
    /// in. Two objects at the same spot to a tenth tie.
    /// </summary>
    private static string Key(Vector3 p) =>
        string.Format("{0,9}{1,9}{2,9}", Mathf.RoundToInt(p.x * 10), Mathf.RoundToInt(p.y * 10),
            Mathf.RoundToInt(p.z * 10));

    private static string RunTag => Net.RunKey + "|" + SceneManager.GetActiveScene().name;

    private static void PlacePending() {
        if (pending.Count == 0) return;
        List<int> done = new List<int>(pending);
        pending.Clear();
        // pending is emptied first even on a client, so it never piles up there.
        if (!PhotonNetwork.IsMasterClient) return; // the host's game after all
        List<Biome> biomes = Biomes();
        foreach (int index in done) {
            // An index that no longer matches a loaded biome is skipped.
            if (index < 0 || index >= biomes.Count) continue;
            try { Place(biomes[index], index); }
            catch (Exception e) {
                Plugin.Log.LogError($"More nests: placing them failed: {e}");
            }
        }
    }

    /// <summary>Which of the nests hold an egg just now.</summary>
    private static List<int> Filled(List<BerryBush> own) {
        List<Vector3> eggs = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
            .Where(i => i != null && i.itemState == ItemState.Ground
                && i.gameObject.name.StartsWith("NestEgg")).Select(i => i.transform.position).ToList();
        List<int> filled = new List<int>();
        for (int i = 0; i < own.Count; i++) {
            Vector3 at = own[i].transform.position;
            // An egg within 1.5 m of a nest counts as in it.
            if (eggs.Any(e => (e - at).sqrMagnitude < 1.5f * 1.5f)) filled.Add(i);
        }
        return filled;
    }

    private static void Place(Biome biome, int index) {
        Kind kind = biome.biomeType == Biome.BiomeType.Caldera ? Caldera : Gloom;
        List<BerryBush> own = OwnNests(biome);
        if (own.Count == 0) return; // nothing to copy from
        Report report = new Report {
            biome = kind.biome, before = own.Count, apart = kind.apart,
            wanted = kind == Gloom
                ? own.Count + UnityEngine.Random.Range(GloomLeast, GloomMost + 1)
                : Mathf.RoundToInt(own.Count * UnityEngine.Random.Range(LeastTimes, MostTimes)),
        };
        Reports.Add(report);
        List<int> filled = Filled(own); // only nests holding an egg are copied
        report.filled = filled.Count;
        if (filled.Count == 0) {
            Plugin.Log.LogWarning($"More nests: none of the {kind.name}'s nests holds eggs; no new nests there.");
            return;
        }
        if (!Area(biome, kind, out Rect area, out float low, out float high, out float hillFoot)) {
            Plugin.Log.LogWarning($"More nests: the {kind.name} has no lava or fog to go by; no new nests there.");
            return;
        }
        // Inside the level's own edge walls - never at an edge.
        area = WithinEdgeWalls(area);
        report.low = low;
        report.high = high;
        // Lets the raycasts below see moved transforms.
        Physics.SyncTransforms();
        List<Vector3> spots = Spots(biome, kind, area, low, high, hillFoot);
        report.spots = spots.Count;
        List<Vector3> taken = own.Select(n => n.transform.position).ToList();
        List<Record> records = new List<Record>();
        foreach (Vector3 spot in spots.OrderBy(_ => UnityEngine.Random.value)) {
            // wanted counts the biome's own nests as well, so at most wanted minus own.Count new
            // ones are made.
            if (own.Count + records.Count >= report.wanted) break;
            // taken starts with the own nests and grows with each new spot, so every pair stays at
            // least apart on the flat.
            if (taken.Any(t => Flat(t, spot) < kind.apart)) continue; // too near a nest
            taken.Add(spot);
            records.Add(new Record {
                biome = index, template = filled[UnityEngine.Random.Range(0, filled.Count)],
                at = spot, yaw = UnityEngine.Random.Range(0f, 360f),
            });
        }
        // Published before building, so a record whose build gives null is still in the list every
        // client builds from.
        Publish(records);
        MapHandler maps = Singleton<MapHandler>.Instance;
        foreach (Record record in records) {
            BerryBush made = Build(biome, own, record);
            if (made == null) continue;
            report.added.Add(made);
            report.templates.Add(own[record.template]);
            // The copy sits under the holder, so IsAdded makes the prefix skip it and no new
            // placing starts from here.
            List<PhotonView> views = made.TrySpawnItems();
            // The spawned items are destroyed with the rest when the segment switches.
            if (maps != null && views != null) maps.viewsToDestoryIfNotAlreadyWhenSwitchingSegments.AddRange(views);
        }
        Plugin.Log.LogInfo($"More nests: the {kind.name} has {own.Count} nests; {report.wanted} wanted, " +
            $"{records.Count} new ones put on {spots.Count} spots found ({low:F0}-{high:F0} m).");
    }

    /// <summary>Narrows the area, east to west, to the edge walls beside it.</summary>
    private static Rect WithinEdgeWalls(Rect area) {
        int layer = LayerMask.NameToLayer("InvisWall");
        List<Bounds> walls = UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
            .Where(c => c.gameObject.layer == layer
                && c.bounds.max.z > area.yMin && c.bounds.min.z < area.yMax
                && c.bounds.max.x > area.xMin - 100f && c.bounds.min.x < area.xMax + 100f)
            .Select(c => c.bounds).ToList();
        if (walls.Count == 0) return area;
        // Only the east-west extent is narrowed; walls up to 100 m outside the area on x still
        // count.
        float west = walls.Min(b => b.min.x), east = walls.Max(b => b.max.x);
        return Rect.MinMaxRect(Mathf.Max(area.xMin, west), area.yMin,
            Mathf.Min(area.xMax, east), area.yMax);
    }

    /// <summary>Every spot where a nest fits, on a grid Step apart.</summary>
    private static List<Vector3> Spots(Biome biome, Kind kind, Rect area, float low, float high, float hillFoot) {
        // The +1 includes both edges. A 100 m wide area gives 51 columns.
        int cx = Mathf.Max(0, Mathf.FloorToInt(area.width / Step)) + 1;
        int cy = Mathf.Max(0, Mathf.FloorToInt(area.height / Step)) + 1;
        Cell[,] cells = new Cell[cx, cy];
        // From above the top of the range down.
        float fromY = high + 80f;
        float maxDrop = high - low + 200f;
        Vector3[] condors = biome.GetComponentsInChildren<Condor>(true).Where(c => c.nest != null)
            .Select(c => c.nest.transform.position).ToArray();
        Vector3[] fires = biome.GetComponentsInChildren<Campfire>(true)
            .Select(c => c.transform.position)
            .Concat(UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Select(c => c.transform.position)).ToArray();
        // In cells: 10 m is 5 cells and 24 m is 12 cells at a Step of 2.
        int curb = Mathf.RoundToInt(10 / Step), bare = Mathf.RoundToInt(24 / Step);
        List<Vector3> spots = new List<Vector3>();
        for (int i = 0; i < cx; i++)
            for (int j = 0; j < cy; j++) {
                Vector3 at = new Vector3(area.xMin + i * Step, fromY, area.yMin + j * Step);
                if (!Physics.Raycast(at, Vector3.down, out RaycastHit hit, maxDrop,
                        HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;
                Cell cell = cells[i, j] = new Cell { hit = true, y = hit.point.y, point = hit.point };
                bool fits = hit.point.y >= low && hit.point.y <= high
                    && hit.normal.y >= 0.9f // a flat spot to sit on
                    && Natural(hit.collider, biome) // never on a lava pillar
                    // Nothing physical above the ground that was hit.
                    && !(Physics.Raycast(at, Vector3.down, out RaycastHit any, maxDrop,
                        HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore)
                        && any.point.y > hit.point.y + 0.5f);
                cell.fit = fits;
                // Cell is a struct, so the local copy has to be written back for fit to be kept.
                cells[i, j] = cell;
            }
        for (int i = 0; i < cx; i++)
            for (int j = 0; j < cy; j++) {
                Cell cell = cells[i, j];
                // A spot is kept only when it is within nearTop of the highest ground within 10 m.
                // It also needs lower ground within 24 m: at least 10 m lower when there is no
                // hill foot, or below the hill foot when there is one.
                if (!cell.fit || cell.y < Around(cells, i, j, curb).Max() - kind.nearTop
                    || (float.IsNaN(hillFoot)
                        ? Around(cells, i, j, bare).Min() > cell.y - 10
                        : Around(cells, i, j, bare).Min() >= hillFoot)) continue; // lower ground has to be near
                Vector3 at = cell.point;
                if (condors.Any(c => Flat(c, at) < CondorNestClearance)) continue; // clear of a condor's nest
                if (fires.Any(f => Flat(f, at) < CampfireClearance)) continue; // clear of campfires
                if (Physics.Raycast(at + Vector3.up, Vector3.up, 30f,
                        HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue; // open above
                // Needs open room from about 0.4 m to 1.8 m above the spot.
                if (Physics.CheckSphere(at + Vector3.up * 1.1f, 0.7f,
                        HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore)) continue;
                spots.Add(at);
            }
        return spots;
    }

    private static IEnumerable<float> Around(Cell[,] cells, int i, int j, int radius) {
        // The cell's own height always comes first, so Max and Min never see an empty sequence.
        yield return cells[i, j].y;
        for (int di = -radius; di <= radius; di++)
            for (int dj = -radius; dj <= radius; dj++) {
                int x = i + di, y = j + dj;
                // Only cells inside the circle of this radius count, and only cells whose ray hit
                // ground.
                if (di * di + dj * dj <= radius * radius && x >= 0 && y >= 0
                    && x < cells.GetLength(0) && y < cells.GetLength(1) && cells[x, y].hit)
                    yield return cells[x, y].y;
            }
    }

    /// <summary>The natural part of the map: a cliff, the swamp floor or a rock of this biome, not on a lava pillar.</summary>
    private static bool Natural(Collider ground, Biome biome) {
        string name = ground.name;
        // && binds tighter than ||, so ground in another biome is refused whatever its name.
        if (name != "Cliff" && name != "SwampGround" && !name.StartsWith("Rock") && !name.StartsWith("Bl_Rock")
            || ground.GetComponentInParent<Biome>(true) != biome) return false;
        for (Transform t = ground.transform; t != null; t = t.parent)
            if (t.name.StartsWith("LavaPillar") || t.name == "UltraTall") return false;
        return true;
    }

    private static float Flat(Vector3 a, Vector3 b) =>
        new Vector2(a.x - b.x, a.z - b.z).magnitude;

    /// <summary>
    /// The biome's extent on the flat, from its colliders, and the height band of its new nests:
    /// over the lava's surface in the Caldera, over the fog's top in the Gloom. The fog's top is
    /// the Gloom's hill foot; the Caldera has none (NaN). False with nothing to measure from.
    /// </summary>
    private static bool Area(Biome biome, Kind kind, out Rect area, out float low, out float high, out float hillFoot) {
        area = default;
        low = high = hillFoot = float.NaN;
        Bounds[] ground = biome.GetComponentsInChildren<Collider>(true).Select(c => c.bounds).ToArray();
        if (ground.Length == 0) return false;
        Rect extent = area = Rect.MinMaxRect(ground.Min(b => b.min.x), ground.Min(b => b.min.z),
            ground.Max(b => b.max.x), ground.Max(b => b.max.z));
        bool Inside(Vector3 p) => extent.Contains(new Vector2(p.x, p.z));
        // The lava's surface is its height; the fog is a gloom field with no rising behind it.
        float[] levels = kind == Caldera
            ? UnityEngine.Object.FindObjectsByType<Lava>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(l => Inside(l.transform.position)).Select(l => l.transform.position.y).ToArray()
            : UnityEngine.Object.FindObjectsByType<StatusFieldGloom>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(f => f.GetComponentInParent<LavaRising>() == null).Select(f => f.GetComponent<Collider>())
                .Where(c => c != null && Inside(c.bounds.center)).Select(c => c.bounds.max.y).ToArray();
        if (levels.Length == 0) return false; // no lava or fog to go by
        float level = levels.Max();
        low = level + (kind == Caldera ? AboveLavaLeast : AboveFogLeast);
        high = level + (kind == Caldera ? AboveLavaMost : AboveFogMost);
        if (kind == Gloom) hillFoot = level;
        return true;
    }

    /// <summary>The Gloom's area for new nests, inside the edge walls, and the fog's top there.</summary>
    internal static bool GloomArea(Biome biome, out Rect area, out float fogTop) {
        fogTop = 0f;
        // The fourth out of Area, the hill foot, is the fog's top for the Gloom.
        if (!Area(biome, Gloom, out area, out _, out _, out fogTop)) return false;
        area = WithinEdgeWalls(area);
        return true;
    }

    /// <summary>Whether a new nest could go on this ground.</summary>
    internal static bool NaturalGround(Collider ground, Biome biome) => Natural(ground, biome);

    /// <summary>A copy of a nest a bird lays eggs in, at a record's spot.</summary>
    private static BerryBush Build(Biome biome, List<BerryBush> own, Record record) {
        if (record.template < 0 || record.template >= own.Count) return null;
        BerryBush template = own[record.template];
        Transform holder = Holder(template);
        GameObject made = UnityEngine.Object.Instantiate(template.gameObject, holder);
        made.name = template.gameObject.name;
        // Stood upright, then turned by the record's yaw.
        Quaternion stoodUp = Quaternion.FromToRotation(template.transform.up, Vector3.up) * template.transform.rotation;
        made.transform.SetPositionAndRotation(record.at, Quaternion.Euler(0, record.yaw, 0) * stoodUp);
        Vector3 a = template.transform.lossyScale, h = holder.lossyScale;
        // A template scale of 2 under a holder scale of 0.5 gives a local scale of 4.
        made.transform.localScale = new Vector3(a.x / h.x, a.y / h.y, a.z / h.z); // undo the holder's scale
        foreach (SpawnedItemTracker tracker in made.GetComponentsInChildren<SpawnedItemTracker>(true))
            UnityEngine.Object.DestroyImmediate(tracker); // the copy keeps none of the template's trackers
        if (made.GetComponentInChildren<MeshRenderer>(true) == null) { // no own mesh: copy the nearest nest mesh
            MeshRenderer nestMesh = template.transform.parent == null ? null : template.transform.parent
                .GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.name.Contains("Nest"))
                .OrderBy(r => (r.transform.position - template.transform.position).sqrMagnitude).FirstOrDefault();
            if (nestMesh != null) {
                GameObject visual = UnityEngine.Object.Instantiate(nestMesh.gameObject, made.transform);
                // The mesh keeps the same place and turn relative to the copy as it had to the
                // template.
                visual.transform.localPosition = template.transform.InverseTransformPoint(nestMesh.transform.position);
                visual.transform.localRotation = Quaternion.Inverse(template.transform.rotation) * nestMesh.transform.rotation;
            }
        }
        BerryBush nest = made.GetComponent<BerryBush>();
        // The copy can spawn even when the template has already tried.
        nest._hasTriedToSpawn = false;
        nest._hasSuccessfullySpawned = false;
        nest.baseSpawnChance = 1; // always spawns
        // Both bounds are at least 1, so a copy never rolls zero items.
        nest.possibleBerries = new Vector2(Mathf.Max(1, template.possibleBerries.x), Mathf.Max(1, template.possibleBerries.y));
        Built.Add(nest);
        return nest;
    }

    /// <summary>A holder of its own per segment, so one segment's nests are never in another segment's holder.</summary>
    private static Transform Holder(BerryBush template) {
        Transform segment = template.transform;
        while (segment.parent != null && !segment.name.EndsWith("_Segment")) segment = segment.parent;
        if (!segment.name.EndsWith("_Segment")) segment = template.transform.parent;
        Transform holder = segment.Find(HolderName);
        if (holder == null) {
            holder = new GameObject(HolderName).transform;
            holder.SetParent(segment, false);
        }
        return holder;
    }

    // ------ the published layout

    private struct Cell {
        internal bool hit;
        internal bool fit;
        internal float y;
        internal Vector3 point;
    }

    private struct Record {
        internal int biome;
        internal int template;
        internal Vector3 at;
        internal float yaw;
    }

    private static void Publish(List<Record> records) {
        // Keeps what is already published, in the same order, so placing the second biome does not
        // wipe the first, and clients can skip by count.
        List<Record> all = Records().Concat(records).ToList();
        StringBuilder value = new StringBuilder(RunTag);
        foreach (Record r in all)
            value.Append(';').Append(r.biome).Append(',').Append(r.template).Append(',')
                .Append(r.at.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                .Append(r.at.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                .Append(r.at.z.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                .Append(r.yaw.ToString("R", CultureInfo.InvariantCulture));
        string text = value.ToString();
        // The host stores its own text too, so its next Tick sees value == built and does not
        // build its own nests a second time.
        built = text;
        Net.SetRoom(RoomKey, text);
    }

    private static List<Record> Records() => Parse(Net.GetRoom(RoomKey) as string);

    private static List<Record> Parse(string value) {
        List<Record> records = new List<Record>();
        if (string.IsNullOrEmpty(value)) return records;
        string[] parts = value.Split(';');
        // A value from another run or scene has a different tag and gives no records, so it is
        // never built.
        if (parts[0] != RunTag) return records;
        for (int i = 1; i < parts.Length; i++) {
            string[] f = parts[i].Split(',');
            // Only called after the field count is checked below.
            float F(int k) => float.Parse(f[k], CultureInfo.InvariantCulture);
            if (f.Length == 6)
                records.Add(new Record { biome = int.Parse(f[0], CultureInfo.InvariantCulture),
                    template = int.Parse(f[1], CultureInfo.InvariantCulture),
                    at = new Vector3(F(2), F(3), F(4)), yaw = F(5) });
        }
        return records;
    }

    /// <summary>Watching for the host's placed nests: every client gets just those.</summary>
    internal static void Tick() {
        PlacePending();
        if (!Rules.InRun || !PhotonNetwork.InRoom) return;
        string value = Net.GetRoom(RoomKey) as string;
        // Nothing is built until the map handler is ready; an unchanged value is not parsed again.
        if (value == null || value == built || !MapHandler.ExistsAndInitialized) return;
        List<Record> records = Parse(value);
        // built stays as it was, so a value that becomes valid later is still picked up.
        if (records.Count == 0) return;
        // Records are only ever appended (Publish puts new ones after the published ones), so the
        // first Parse(built).Count records are already built here. With 5 built and 9 published,
        // only the last 4 are built.
        int done = Parse(built).Count;
        built = value; // before building, so a record that cannot be is not retried forever
        List<Biome> biomes = Biomes();
        foreach (Record record in records.Skip(done)) {
            if (record.biome < 0 || record.biome >= biomes.Count) continue;
            Biome biome = biomes[record.biome];
            // The host's nests stand for this biome. If this client becomes host later, its prefix
            // does not place the biome again.
            placed.Add(record.biome); // the host's nests stand; no placing of our own here
            Build(biome, OwnNests(biome), record);
        }
        Plugin.Debug($"More nests: {records.Count - done} new nests built from the host's places.");
    }

    [HarmonyPatch(typeof(Spawner), "TrySpawnItems")]
    private static class AsNestsFill {
        private static void Prefix(Spawner __instance) {
            // Only the host places, and only a biome's own nests start it.
            if (!IsNest(__instance) || !PhotonNetwork.IsMasterClient || !Rules.InRun || IsAdded(__instance)) return;
            Biome biome = __instance.GetComponentInParent<Biome>(true);
            if (biome == null || biome.biomeType != Biome.BiomeType.Caldera && biome.biomeType != Biome.BiomeType.Gloom) return;
            List<Biome> biomes = Biomes();
            int index = biomes.IndexOf(biome);
            // Each biome is placed at most once per run; Reset clears this.
            if (index < 0 || placed.Contains(index)) return;
            placed.Add(index);
            // A layout published earlier in this run, for example by a previous host, is kept.
            if (Records().Any(r => r.biome == index)) return; // already published
            // Not placed within this call; PlacePending does it at the start of the next Tick.
            pending.Add(index); // placed on the next Tick
        }
    }
}
}
