using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace UltimateAscent.Features;

/// <summary>Stones and sticks on the ground. 20 of each in every biome.</summary>
internal static class GroundItems
{
    internal const int PerBiome = 20;
    internal const float Spacing = 4f;       // no two within this of each other
    internal const float MaxSlope = 30f;     // steepest ground an item is laid on
    private const float Scatter = 6f;        // how far from an anchor it starts out
    private const float SameLevel = 1.5f;    // and how far below that, or above
    private const float OpenAbove = 6f;      // how far above the spot water is looked for
    private const int AttemptsPerItem = 60;

    // The stick is dropped a little above the ground and left to settle.
    private const float StickDrop = 0.5f;

    internal const string SpawnerName = "UltimateAscent Stones And Sticks";

    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.InitializeMap))]
    private static class EveryMap
    {
        private static void Postfix()
        {
            MapHandler handler = MapHandler.Exists ? MapHandler.Instance : null;
            // Both copies in Map Data must be there; with fewer than two segments nothing is
            // added.
            if (handler == null || handler.segments == null || handler.segments.Length < 2) return;
            // Cleared once per map, so each Spawn call that runs records its segment afresh.
            Placed.Clear();
            for (int segment = 0; segment < 2; segment++)                // Map Data holds two copies
                Map.AddSpawner<GroundItemSpawner>(handler.segments[segment].segmentParent, SpawnerName);

            // The shore, tropics and roots stages get their own spawner on their terrain.
            foreach (var stage in Tfa.Stages().Where(s => s.Kind == "Shore" || s.Kind == "Tropics" || s.Kind == "Roots"))
                Map.AddSpawner<GroundItemSpawner>(stage.Terrain, SpawnerName);
        }
    }

    internal static readonly Dictionary<string, List<Item>> Placed = new();

    private static readonly int WaterMask = LayerMask.GetMask("Water");

    internal static List<PhotonView> Spawn(Transform segment)
    {
        var items = new List<PhotonView>();
        // Only the host lays items, and only with the wild items option on; anyone else gets an
        // empty list.
        if (segment == null || !PhotonNetwork.IsMasterClient || !NewItems.WildOn) return items;
        // Raycasts read collider positions, so transforms moved this frame are pushed to physics
        // first.
        Physics.SyncTransforms();

        var anchors = Anchors(segment);
        if (anchors.Count == 0)
        {
            Plugin.Log.LogWarning($"No mushroom patches or berry bushes in {segment.name}; no stones or sticks there.");
            return items;
        }

        var water = Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);
        var taken = new List<Vector3>();
        var laid = new List<Item>();
        // Spruce branches where most anchors lie in the roots, plain sticks elsewhere.
        int spruces = anchors.Count(a => (Map.TryGetGroundBiome(a + Vector3.up * 0.5f, out Biome.BiomeType b) && b == Biome.BiomeType.Roots));
        // Spruce needs strictly more than half: 5 of 10 anchors in the roots still gives plain
        // sticks. A missing spruce template also falls back to sticks.
        Item stick = spruces * 2 > anchors.Count && SpruceBranch.Template != null ? SpruceBranch.Template : StickItem.Template;
        foreach (var template in new[] { StoneItem.Template, stick })
        {
            if (template == null) continue;
            int placed = 0;
            // At most 20 × 60 = 1200 tries per template, whether a try fails to find a spot or to
            // make the item.
            for (int tried = 0; tried < PerBiome * AttemptsPerItem && placed < PerBiome; tried++)
            {
                if (!TryFindSpot(anchors, taken, water, out var ground)) continue;
                var item = Lay(template, ground);
                if (item == null) continue;
                // Stones and sticks share one taken list, so sticks also keep their spacing from
                // the stones.
                taken.Add(ground.point);
                laid.Add(item);
                items.Add(item.photonView);
                placed++;
            }
            if (placed < PerBiome)
                Plugin.Debug($"Only {placed} spots for {template.UIData.itemName} in {segment.name}.");
        }

        Placed[segment.name] = laid;
        Plugin.Debug($"Laid out {laid.Count} stones and sticks in {segment.name}.");
        return items;
    }

    internal static List<Vector3> Anchors(Transform segment)
    {
        var anchors = new List<Vector3>();
        foreach (var spawner in segment.GetComponentsInChildren<Spawner>(true))
        {
            // A berry bush counts only if its spawn pool has bit 8 or bit 16 set.
            if (spawner is not GroundPlaceSpawner && !(spawner is BerryBush b && ((int)b.spawnPool & 24) != 0))
                continue;
            // A spawner with no terrain within 19.5 below it gives no anchor.
            if (Physics.Raycast(spawner.transform.position + Vector3.up * 0.5f, Vector3.down, out var ground, 20f, HelperFunctions.terrainMapMask))
                anchors.Add(ground.point);
        }
        return anchors;
    }

    internal static bool TryFindSpot(List<Vector3> anchors, List<Vector3> taken, WaterZone[] water, out RaycastHit ground)
    {
        var anchor = anchors[Random.Range(0, anchors.Count)];
        var around = Random.insideUnitCircle * Scatter;
        // The ray starts 6 above the anchor and reaches 7.5 down, so it finds ground no lower than
        // 1.5 below the anchor.
        if (!Physics.Raycast(new Vector3(anchor.x + around.x, anchor.y + Scatter, anchor.z + around.y),
            Vector3.down, out ground, Scatter + SameLevel, HelperFunctions.terrainMapMask))
            return false;

        var spot = ground.point;
        if (Mathf.Abs(spot.y - anchor.y) > SameLevel) return false;
        if (Vector3.Angle(ground.normal, Vector3.up) > MaxSlope) return false;
        if (InWater(spot, water)) return false;
        // Squared distances are compared, so 16 stands for a spacing of 4.
        return !taken.Any(t => (t - spot).sqrMagnitude < Spacing * Spacing);
    }

    // Under a water surface, or inside an active water zone.
    internal static bool InWater(Vector3 spot, WaterZone[] water = null)
    {
        water ??= Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);
        // Water colliders can be triggers, so triggers are hit. Water less than 0.05 below the
        // spot still counts as wet.
        if (Physics.Raycast(spot + Vector3.up * OpenAbove, Vector3.down, out var surface, OpenAbove + 0.3f, WaterMask, QueryTriggerInteraction.Collide)
            && surface.point.y > spot.y - 0.05f)
            return true;
        return water.Any(zone => zone != null && zone.isActiveAndEnabled && zone.zoneBounds.Contains(spot));
    }

    private static Item Lay(Item template, RaycastHit ground)
    {
        bool stone = StoneItem.IsStone(template);
        // A stone lies with its up along the ground and is held still; a stick falls at random.
        var rotation = stone ? HelperFunctions.GetRandomRotationWithUp(ground.normal) : Random.rotation;
        // A stone is raised along the ground normal by its rest height; a stick starts 0.5
        // straight up.
        var spot = ground.point + (stone ? ground.normal * RestHeight(template) : Vector3.up * StickDrop);
        var obj = PhotonNetwork.InstantiateItemRoom(template.gameObject.name, spot, rotation, true);
        var item = obj != null ? obj.GetComponent<Item>() : null;
        if (item != null && stone)
            item.SetKinematicNetworked(true, item.transform.position, item.transform.rotation);
        return item;
    }

    // How far above the ground the stone's root has to start for the lowest corner of its
    // mesh colliders to touch it.
    private static float RestHeight(Item template)
    {
        float lowest = 0f;
        bool found = false;
        // Every one of the eight corners of every collider's bounds.
        foreach (var col in template.GetComponentsInChildren<MeshCollider>(true))
        {
            if (col.sharedMesh == null) continue;
            var b = col.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                var corner = b.center + Vector3.Scale(b.extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                // Each corner is taken into the template root's space, so only its height under
                // the root matters.
                float y = template.transform.InverseTransformPoint(col.transform.TransformPoint(corner)).y;
                if (!found || y < lowest) { lowest = y; found = true; }
            }
        }
        // A lowest corner at -0.3 gives 0.3. With no mesh colliders a stone is raised 0.2.
        return found ? -lowest : 0.2f;
    }
}

// One Spawner under each segment of Map Data; the second segment is another copy, and
// this turns itself off once the host has laid them out.
internal sealed class GroundItemSpawner : MonoBehaviour, ISpawner
{
    private bool done;

    public List<PhotonView> TrySpawnItems()
    {
        if (done) return new List<PhotonView>();
        done = PhotonNetwork.IsMasterClient;     // only the host lays them out
        return GroundItems.Spawn(transform.parent);
    }
}
