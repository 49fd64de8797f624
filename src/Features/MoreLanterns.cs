/*
 * Turns the lantern into a wider loot find and sets its weight per spawn pool. Before every random
 * loot pick, Sync makes the lantern's and the torch's spawn pools match Places, rebuilding loot
 * data only if either changed. After any rebuild, Weights rewrites the lantern's and torch's rows
 * in every pool that holds the lantern.
 */
using HarmonyLib;
using System.Linq;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    internal static class MoreLanterns
    {
        internal const string LanternPrefab = "Lantern";
        internal const SpawnPool Places =
            SpawnPool.Backpack | SpawnPool.ShopItemData | SpawnPool.Coast |
            SpawnPool.Medic | SpawnPool.Crate;

        internal const int TorchWeight = 10;

        /// <summary>
        /// Cached after the first successful lookup; a failed lookup leaves it null so the next
        /// Sync tries again.
        /// </summary>
        static Item lantern;

        //of every such find, the share it takes, "1/3" for one row out of three
        internal static (int, int) ShareIn(SpawnPool pool)
        {
            switch (pool)
            {
                case SpawnPool.Medic: return (1, 3);
                case SpawnPool.ShopItemData: return (1, 1);
                default: return (1, 2);
            }
        }

        internal static void Sync()
        {
            if (lantern == null)
            {
                if (!ItemDatabase.TryGetItem(LanternPrefab, out lantern) || lantern == null) return;
            }

            if (!lantern.TryGetComponent(out LootData data)) return;

            var pool = Places;
            bool changed = false;

            if (data.spawnLocations != pool)
            {
                data.spawnLocations = pool;
                changed = true;
            }

            if (TorchItem.Template != null &&
                TorchItem.Template.TryGetComponent(out LootData torch) &&
                torch.spawnLocations != pool)
            {
                torch.spawnLocations = pool;
                changed = true;
            }

            // The rebuild reruns the Weights postfix, so it happens only when a pool actually
            // changed.
            if (changed) LootData.PopulateLootData();
        }

        [HarmonyPatch(typeof(LootData), nameof(LootData.PopulateLootData))]
        static class Weights
        {
            /// <summary>
            /// Last priority makes this run after other postfixes on the rebuild, so its weights
            /// are the ones left in place.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix()
            {
                if (LootData.AllSpawnWeightData == null) return;
                if (!ItemDatabase.TryGetItem(LanternPrefab, out Item lanternItem) ||
                    lanternItem == null ||
                    !lanternItem.TryGetComponent(out LootData loot)) return;

                //its rarity's own weight
                int weight = LootData.RarityWeights[loot.Rarity];
                var torch = TorchItem.Template;

                foreach (var found in LootData.AllSpawnWeightData)
                {
                    var rows = found.Value;
                    // Pools without a lantern row are left untouched.
                    if (!rows.ContainsKey(lanternItem.itemID)) continue;

                    var (own, outOf) = ShareIn(found.Key);

                    //to keep its share of it at a whole weight, every weight in the room is
                    //scaled up
                    int scale = weight * own % outOf == 0 ? 1 : outOf;

                    if (scale > 1)
                        foreach (var id in rows.Keys.ToList()) rows[id] *= scale;

                    rows[lanternItem.itemID] = weight * own * scale / outOf;

                    if (torch != null && rows.ContainsKey(torch.itemID))
                        rows[torch.itemID] = TorchWeight * scale;
                }
            }
        }

        [HarmonyPatch(typeof(LootData), nameof(LootData.GetRandomItems))]
        static class SuitcasePicks
        {
            /// <summary>
            /// Both pick methods sync first, so pools are corrected before any item is drawn.
            /// </summary>
            static void Prefix() => MoreLanterns.Sync();
        }

        [HarmonyPatch(typeof(LootData), nameof(LootData.GetRandomItem))]
        static class SinglePicks
        {
            static void Prefix() => MoreLanterns.Sync();
        }
    }
}
