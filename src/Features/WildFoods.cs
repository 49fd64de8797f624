/*
 * Puts three cut foods back into the wild: a Wonderberry, built from a copy of the Red Crispberry
 * unless the game already has one, a green Clusterberry and a weird mushroom. Build runs first and
 * fills the static item fields. OnMapLoaded may later give the built berry the game's own model
 * and icon. Harmony postfixes on LootData.GetRandomItem and SpawnList.GetSpawns swap a finished
 * pick for one of these pieces by chance, but only while NewItems.WildOn holds and only when the
 * matching field is not null. Two more patches shorten the berry's rush under Rules.Enabled(15)
 * and give glowing afflictions a light prefab when they lack one.
 */
using HarmonyLib;
using Peak.Afflictions;
using System.Collections.Generic;
using System.Linq;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

/// The cut food pieces, put back where the game generates them.
internal static class WildFoods
{
    internal const string WonderberryPrefab = "Wonderberry";
    /// <summary>
    /// Passed to ModItems.Register only when the berry is built here, not when the game's own
    /// prefab is found.
    /// </summary>
    internal const ushort WonderberryId = 9002;
    internal const string WonderberryNameKey = "NAME_WONDERBERRY";
    internal const string WonderberryName = "Wonderberry";

    internal const string GreenClusterberryPrefab = "Clusterberry_UNUSED";

    internal const string WeirdShroomPrefab = "Mushroom Glow";

    private const string CrispberryPrefab = "Apple Berry Red";

    /// The piece the rainbow look is copied from.
    private const string LollipopPrefab = "Lollipop";

    internal const string ClusterShroomPrefab = "Mushroom Cluster";

    private const string BerryMesh = "Apple Berry";

    /// <summary>
    /// Overwrites the restoration amount on every hunger action copied from the Crispberry.
    /// </summary>
    private const float WonderberryHunger = 0.2f;

    internal const float WonderberryRush = 10f;

    /// The rush's length when the shorter rush rule is on.
    internal const float WonderberryRushWorse = 5f;

    /// The chance a berry spawn rolls a Wonderberry instead.
    internal const float WonderberryShare = 0.002f;

    internal const float GreenClusterberryCureWorse = 0.15f;

    /// <summary>
    /// Each of these stays null when its piece could not be found or built, and every patch below
    /// checks for that.
    /// </summary>
    private static Item? wonderberry;
    private static Item? greenClusterberry;
    private static Item? weirdShroom;

    internal const float WeirdShroomHunger = 0.05f;

    /// <summary>
    /// True once the Wonderberry wears its final look, so OnMapLoaded does the swap at most once.
    /// </summary>
    private static bool wonderberryLook;
    /// <summary>
    /// The light prefab borrowed from the weird mushroom's glowing affliction and lent to glowing
    /// afflictions that have none.
    /// </summary>
    private static GameObject? glowLight;

    /// <summary>
    /// The Common rarity weight, treated as if the green Clusterberry were one more entry in the
    /// JungleVine pool.
    /// </summary>
    internal static readonly int GreenClusterberryWeight = LootData.RarityWeights[Rarity.Common];

    internal static bool IsWonderberry(Item? item) =>
        item != null && wonderberry != null && item.itemID == wonderberry.itemID;

    internal static bool IsGreenClusterberry(Item? item) =>
        item != null && greenClusterberry != null && item.itemID == greenClusterberry.itemID;

    /// <summary>
    /// Must run before any spawn roll, or the null fields turn every patch into a no-op.
    /// </summary>
    internal static void Build()
    {
        BuildWonderberry();

            if (!ItemDatabase.TryGetItem(GreenClusterberryPrefab, out greenClusterberry) || greenClusterberry == null)
                Plugin.Log.LogWarning($"{GreenClusterberryPrefab} is missing from the item database; it does not grow in the wild.");

            if (ItemDatabase.TryGetItem(WeirdShroomPrefab, out weirdShroom) && weirdShroom != null)
            {
                foreach (var restore in weirdShroom.GetComponents<Action_RestoreHunger>())
                    restore.restorationAmount = WeirdShroomHunger;

                var afflict = weirdShroom.GetComponents<Action_ApplyAffliction>()
                    .FirstOrDefault(a => a.affliction is Affliction_Glowing);

                // Stays null when the mushroom has no glowing affliction, and then GlowLight fills
                // nothing.
                glowLight = afflict != null ? ((Affliction_Glowing)afflict.affliction).pointLightPref : null;
            }
            else Plugin.Log.LogWarning($"{WeirdShroomPrefab} is missing from the item database; it does not grow in the wild.");
    }

    private static void BuildWonderberry()
    {
        // The game's own Wonderberry is used as it is, with no copy and no registration.
        if (ItemDatabase.TryGetItem(WonderberryPrefab, out var inUse) && inUse != null)
        {
            wonderberry = inUse;
            wonderberryLook = true;   // already the right look
            return;
        }

        if (!ItemDatabase.TryGetItem(CrispberryPrefab, out var crispberry) || crispberry == null)
        {
            Plugin.Log.LogWarning(
                $"The Red Crispberry is missing from the item database; the {WonderberryName} is not added.");
            return;
        }

        var berry = ModItems.Copy(crispberry, WonderberryPrefab);
        berry.UIData.itemName = WonderberryName;

        // Passing true also reaches inactive children, so every colorblind variant is removed
        // along with the icon flag.
        foreach (var variant in berry.GetComponentsInChildren<ColorblindVariant>(true))
            Object.DestroyImmediate(variant);

        berry.UIData.hasColorBlindIcon = false;

        // The lollipop's rainbow material, which no ordinary berry wears.
        var skin = RainbowSkin();

        if (skin != null)
        {
            // Only meshes named exactly BerryMesh take the skin, and other parts of the copy keep
            // their materials.
            foreach (var filter in berry.GetComponentsInChildren<MeshFilter>(true)
                     .Where(f => f.sharedMesh != null && f.sharedMesh.name == BerryMesh))
                filter.GetComponent<MeshRenderer>().sharedMaterial = skin;
        }

        foreach (var restore in berry.GetComponents<Action_RestoreHunger>())
            restore.restorationAmount = WonderberryHunger;

        var apply = berry.gameObject.AddComponent<Action_ApplyAffliction>();

        apply.affliction = new Affliction_InfiniteStamina(WonderberryRush);
        apply.extraAfflictions = new Affliction[0];
        // The stamina rush is applied when the eating cast finishes.
        apply.OnCastFinished = true;

        // The berry spawns only through BerryPicks, never from a pool of its own.
        if (berry.TryGetComponent<LootData>(out var loot))
        {
            // SpawnPool.None keeps it out of every stock pool, so BerryPicks is its only way into
            // the world.
            loot.spawnLocations = SpawnPool.None;
            loot.Rarity = Rarity.Common;
        }

        // If registration fails the field stays null and no berry spawns.
        if (ModItems.Register(berry, WonderberryId))
            wonderberry = berry;
    }

    /// A copy of the lollipop's material, retinted for the berry.
    private static Material? RainbowSkin()
    {
        var lollipop = ItemDatabase.TryGetItem(LollipopPrefab, out var l) && l != null ? l.mainRenderer : null;

        if (lollipop == null || lollipop.sharedMaterial == null) return null;

        // Constructing from the lollipop's material makes a separate material, so retinting it
        // leaves the lollipop unchanged.
        var material = new Material(lollipop.sharedMaterial)
            { name = "M_RainbowBerry (Ultimate Ascent)" };

        material.SetColor("_BaseColor", Color.white);
        material.SetColor("_Color1", Color.white);
        material.SetFloat("_BaseSmooth", 0.563f);
        material.SetTextureScale("_BaseTexture", new Vector2(5f, 1f));
        // Only the RGB is replaced, and the tint keeps its own alpha.
        material.SetColor("_Tint", new Color(0.6f, 0.6f, 0.6f, material.GetColor("_Tint").a));
        return material;
    }

    /// Swaps the built berry's look for the game's own model and icon when the game's own
    /// Wonderberry is loaded; otherwise the built one keeps the Crispberry's look.
    internal static void OnMapLoaded()
    {
        if (!Rules.InRun || wonderberry == null || wonderberryLook) return;

        // A prefab asset has no valid scene, which rules out scene instances, and the reference
        // check rules out the built copy.
        var own = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(i =>
            i != null
            && i != wonderberry
            && i.gameObject.name == WonderberryPrefab
            && !i.gameObject.scene.IsValid());

        if (own == null) Plugin.Debug($"The game's own {WonderberryName} is not loaded with this map; the built one keeps the Crispberry's look.");
        else
        {
            wonderberryLook = true;

            if (own.UIData.icon != null) wonderberry.UIData.icon = own.UIData.icon;

            // Maps each mesh name to the materials of the first renderer drawing that mesh.
            var meshes = own.GetComponentsInChildren<Renderer>(true)
                .Where(r => r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh != null)
                .GroupBy(r => r.GetComponent<MeshFilter>().sharedMesh.name)
                .ToDictionary(g => g.Key, g => g.First().sharedMaterials);

            // Renderers whose mesh name has a match take those materials; the rest keep the
            // Crispberry's.
            foreach (var each in wonderberry.GetComponentsInChildren<Renderer>(true))
            {
                var filter = each.GetComponent<MeshFilter>();

                if (filter != null && filter.sharedMesh != null
                    && meshes.TryGetValue(filter.sharedMesh.name, out var materials))
                    each.sharedMaterials = materials;
            }
        }
    }

    /// The share an added piece of this weight takes of the pool's stock weights.
    private static float ShareOf(SpawnPool pool, int weight)
    {
        // The spawn weight table is filled on first use if the game has not filled it yet.
        if (LootData.AllSpawnWeightData == null) LootData.PopulateLootData();

        int stock = LootData.AllSpawnWeightData.TryGetValue(pool, out var weights)
            ? weights.Values.Sum() : 0;

                     // With stock weights summing to 300 and a weight of 100, the share is 100 /
                     // 400 = 0.25. A pool missing from the table gives a stock of 0 and a share of
                     // 1.
                     return (float)weight / (stock + weight);
    }

    /// The share of this list an extra piece would take, at the Mushroom Cluster's weight.
    internal static float WeirdShroomShare(SpawnList list)
    {
        float total = 0;
        float glow = 0;

        foreach (var entry in list.items)
        {
            if (entry == null || entry.prefab == null) continue;

            total += entry.weight;
            if (entry.prefab.name == ClusterShroomPrefab) glow = entry.weight;
        }

        // With no Mushroom Cluster entry the share is 0, and ShroomPicks leaves the list
        // unchanged.
        if (glow <= 0) return 0;

        // With entries totalling 90, 10 of them the cluster's, the share is 10 / (90 + 10) = 0.1.
        // A repeated cluster entry counts only by its last weight.
        return glow / (total + glow);
    }

    [HarmonyPatch(typeof(LootData), nameof(LootData.GetRandomItem))]
    private static class BerryPicks
    {
        private static void Postfix(SpawnPool spawnPool, ref GameObject __result)
        {
            if (__result == null || !NewItems.WildOn) return;

            // Berry bush pools return here even when the roll fails, so they never reach the
            // Clusterberry branch. At 0.002, about one roll in 500 becomes a Wonderberry.
            if ((spawnPool == SpawnPool.BerryBushBeach || spawnPool == SpawnPool.BerryBushJungle) && wonderberry != null)
            {
                if (Random.value < WonderberryShare) __result = wonderberry.gameObject;
                return;
            }

            if (spawnPool == SpawnPool.JungleVine && greenClusterberry != null
                && Random.value < ShareOf(spawnPool, GreenClusterberryWeight))
                __result = greenClusterberry.gameObject;
        }
    }

    [HarmonyPatch(typeof(SpawnList), nameof(SpawnList.GetSpawns))]
    private static class ShroomPicks
    {
        private static void Postfix(SpawnList __instance, List<GameObject> __result)
        {
            if (__result == null || weirdShroom == null || __instance.items == null || !NewItems.WildOn) return;

            float share = WeirdShroomShare(__instance);

            if (share <= 0f) return;

            // Each non-null spawn is rolled on its own, so one list can gain several mushrooms.
            for (int i = 0; i < __result.Count; i++)
            {
                if (__result[i] != null && Random.value < share)
                    __result[i] = weirdShroom.gameObject;
            }
        }
    }

    [HarmonyPatch(typeof(Action_ApplyAffliction), nameof(Action_ApplyAffliction.RunAction))]
    private static class ShorterRush
    {
        private static void Prefix(Action_ApplyAffliction __instance, out float? __state)
        {
            // Null tells the finalizer that nothing was changed.
            __state = null;

            if (!Rules.Enabled(15) || !IsWonderberry(__instance.item)) return;

            if (__instance.affliction is Affliction_InfiniteStamina rush)
            {
                __state = rush.totalTime;
                // This changes the affliction object held by the item's action, so its original
                // length is saved in __state.
                rush.totalTime = WonderberryRushWorse;
            }
        }

        /// <summary>
        /// Runs even when RunAction throws, so the shortened length never stays on the item. The
        /// exception is returned unchanged and still propagates.
        /// </summary>
        private static System.Exception? Finalizer(Action_ApplyAffliction __instance, float? __state,
            System.Exception? __exception)
        {
            if (__state.HasValue && __instance.affliction != null)
                __instance.affliction.totalTime = __state.Value;

            return __exception;
        }
    }

    [HarmonyPatch(typeof(Affliction_Glowing), nameof(Affliction_Glowing.OnApplied))]
    private static class GlowLight
    {
        private static void Prefix(Affliction_Glowing __instance)
        {
            // Fills only a missing prefab, so a glow that brings its own light keeps it.
            if (__instance.pointLightPref == null) __instance.pointLightPref = glowLight;
        }
    }
}
