/*
 * Gives suitcases in the Alpine their own weight tables for the three luggage pools during the
 * game's loot draw. Tables() builds these from the stock pools and caches them under a key made of
 * the scene, the enabled rules and a signature of the stock tables. The explorers table gains the
 * key items and the ancient table doubles two items' share. The suitcase table is then solved so
 * that the expected count of each target item, over every Alpine spawner grouped by AlpineKinds
 * and computed exactly by Odds, approaches its target. Two Harmony patches apply the tables: one
 * records which spawner is drawing, and the other swaps the table into LootData.AllSpawnWeightData
 * for GetRandomItems and restores the stock table afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltimateAscent.Features
{
    // Gives the Alpine's luggage its own loot tables, tuned so the expected number of key items
    // across the Alpine's suitcases meets the targets below.
    internal static class AlpineLoot
    {
        /// <summary>
        /// Prefab names are resolved to item IDs through ItemDatabase, and a name that doesn't
        /// resolve is skipped wherever it is used.
        /// </summary>
        internal const string StovePrefab = "PortableStovetopItem";
        internal const string HeatPackPrefab = "Heat Pack";
        internal const string MilkPrefab = "FortifiedMilk";
        internal const string FaerieLanternPrefab = "Lantern_Faerie";
        internal const string CureAllPrefab = "Cure-All";
        /// <summary>
        /// The combined share of the Faerie Lantern and the Cure-All in the ancient table is
        /// multiplied by this factor; AncientTable shows how.
        /// </summary>
        internal const int AncientFactor = 2;

        private const int Scale = 100;         // factor the stock weights are raised by, so tuned weights keep their precision as integers

        /// <summary>
        /// This caps the solver's iterations, and the loop stops earlier once every count is within
        /// 5e-4 of its target ratio.
        /// </summary>
        private const int SolveRounds = 80;

        private static Spawner picking;           // the suitcase whose draw is in progress, for the Spawner.GetObjectsToSpawn patch
        private static string cachedKey;          // scene, rule and stock tables the cached tables were built for
        /// <summary>
        /// Tables() keeps returning this same instance until the key changes, so the GetRandomItems
        /// finalizer can recognise its table by reference.
        /// </summary>
        private static Dictionary<SpawnPool, Dictionary<ushort, int>> cachedTables;

        /// <summary>
        /// This counts the builds of the suitcase table, including builds that return early without
        /// solving.
        /// </summary>
        internal static int Solves;

        // Whether the spawner lies in the Alpine: by its Biome parent, or else by the biome at
        // its ground position.
        internal static bool InAlpine(Spawner spawner)
        {
            if (spawner == null)
            {
                return false;
            }
            // Passing true lets inactive parents count. A Biome found here decides the answer even
            // when it isn't Alpine, and the ground lookup is then skipped.
            Biome biome = spawner.GetComponentInParent<Biome>(true);
            if (biome != null)
            {
                return biome.biomeType == Biome.BiomeType.Alpine;
            }
            // The ground lookup is used only for spawners with no Biome above them.
            return Map.TryGetGroundBiome(spawner.transform.position, out Biome.BiomeType grounded)
                && grounded == Biome.BiomeType.Alpine;
        }

        // The replacement table for an Alpine suitcase drawing from one of the luggage pools,
        // or null where the stock table stays.
        internal static Dictionary<ushort, int> TableFor(Spawner spawner, SpawnPool pool)
        {
            if (pool != SpawnPool.Luggage_01 && pool != SpawnPool.Luggage_02 && pool != SpawnPool.Luggage_03)
            {
                return null;
            }
            // Only real Luggage counts here. Respawn chests, spawners for which Tfa.Spawned is
            // true and spawners outside the Alpine keep the stock table.
            if (!(spawner is Luggage luggage) || luggage is RespawnChest || !InAlpine(luggage) || Tfa.Spawned(luggage))
            {
                return null;
            }
            // This call may rebuild every table if the scene, the rules or the stock tables have
            // changed since the last call.
            Dictionary<SpawnPool, Dictionary<ushort, int>> all = Tables();
            if (all == null || !all.TryGetValue(pool, out Dictionary<ushort, int> table))
            {
                return null;
            }
            return table;
        }

        /// <summary>
        /// Returns the cached Alpine tables per pool, or null before the game has loaded its weight
        /// data. A pool whose stock table is missing gets no entry.
        /// </summary>
        internal static Dictionary<SpawnPool, Dictionary<ushort, int>> Tables()
        {
            if (LootData.AllSpawnWeightData == null)
            {
                return null;
            }
            Dictionary<ushort, int> suitcase = LootData.AllSpawnWeightData.TryGetValue(SpawnPool.Luggage_01, out Dictionary<ushort, int> c) ? c : null;
            Dictionary<ushort, int> explorers = LootData.AllSpawnWeightData.TryGetValue(SpawnPool.Luggage_02, out Dictionary<ushort, int> t) ? t : null;
            Dictionary<ushort, int> ancient = LootData.AllSpawnWeightData.TryGetValue(SpawnPool.Luggage_03, out Dictionary<ushort, int> u) ? u : null;
            // The scene handle changes with each scene load. The signatures also record whether
            // each item can spawn, so a change in spawnability rebuilds the tables too.
            string key = SceneManager.GetActiveScene().handle + "|" + Rules.Enabled(Cast.Mutators)
                         + "|" + Signature(suitcase) + "|" + Signature(explorers) + "|" + Signature(ancient);
            if (key == cachedKey && cachedTables != null)
            {
                return cachedTables;
            }
            // The key is stored before the build, so a second call with the same key reuses these
            // tables.
            cachedKey = key;
            cachedTables = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
            if (explorers != null)
            {
                cachedTables[SpawnPool.Luggage_02] = ExplorersTable(explorers, suitcase);
            }
            if (ancient != null)
            {
                cachedTables[SpawnPool.Luggage_03] = AncientTable(ancient);
            }
            if (suitcase != null)
            {
                // The suitcase table is built last because its solver reads the explorers and
                // ancient tables just built, for the suitcases drawing from those pools.
                cachedTables[SpawnPool.Luggage_01] = SuitcaseTable(suitcase, cachedTables);
            }
            return cachedTables;
        }

        /// <summary>
        /// Lists the entries by ascending ID as id:weight followed by + or - for spawnability. For
        /// example, valid items {5:10, 2:3} give "2:3+,5:10+,", and a missing table gives "-".
        /// </summary>
        private static string Signature(Dictionary<ushort, int> table)
        {
            if (table == null)
            {
                return "-";
            }
            var sb = new StringBuilder();
            foreach (KeyValuePair<ushort, int> e in table.OrderBy(e => e.Key))
            {
                sb.Append(e.Key).Append(':').Append(e.Value).Append(Valid(e.Key) ? '+' : '-').Append(',');
            }
            return sb.ToString();
        }

        private static bool Valid(ushort id) => ItemDatabase.TryGetItem(id, out Item i) && i != null && i.IsValidToSpawn();

        private static bool TryId(string prefab, out ushort id)
        {
            // The id is 0 whenever the lookup fails, and callers only use it when this returns
            // true.
            id = 0;
            if (!ItemDatabase.TryGetItem(prefab, out Item i) || i == null)
            {
                return false;
            }
            id = i.itemID;
            return true;
        }

        /// <summary>
        /// The weight comes from LootData.RarityWeights for the item's rarity. An item with no
        /// LootData component, or an unknown one, gets 0.
        /// </summary>
        private static int RarityWeight(ushort id)
        {
            return ItemDatabase.TryGetItem(id, out Item i) && i != null && i.TryGetComponent(out LootData d)
                ? LootData.RarityWeights[d.Rarity]
                : 0;
        }

        /// <summary>
        /// Each count is the expected total across all the Alpine's spawners of every pool, not per
        /// suitcase. Targets whose item is absent from the stock suitcase table, or cannot spawn,
        /// are dropped by SuitcaseTable.
        /// </summary>
        internal static readonly (string prefab, float count)[] Targets =
        {
            (StovePrefab, 4f), (MoreLanterns.LanternPrefab, 2f), (HeatPackPrefab, 7f), (MilkPrefab, 4f), (TorchItem.PrefabName, 3f),
        };

        /// <summary>
        /// Any of these items missing from the stock explorers table is added to it at its rarity
        /// weight.
        /// </summary>
        internal static readonly string[] InExplorers =
            { StovePrefab, MoreLanterns.LanternPrefab, HeatPackPrefab, MilkPrefab };

        /// <summary>
        /// Both are keyed by prefab name and filled by the last solve. They are cleared at its
        /// start, so they stay empty when that solve returns early.
        /// </summary>
        internal static readonly Dictionary<string, float> Expected = new Dictionary<string, float>();
        internal static readonly Dictionary<string, int> Weights = new Dictionary<string, int>();

        private static Dictionary<ushort, int> ExplorersTable(Dictionary<ushort, int> explorers, Dictionary<ushort, int> suitcase)
        {
            // The copy keeps every stock entry and weight, and only missing items are added.
            var table = new Dictionary<ushort, int>(explorers);
            foreach (string prefab in InExplorers)
            {
                if (TryId(prefab, out ushort id) && !table.ContainsKey(id))
                {
                    table[id] = RarityWeight(id);
                }
            }
            Item torch = TorchItem.Template;
            // The torch is added only when the stock suitcase table holds it and the explorers
            // table does not, using MoreLanterns.TorchWeight.
            if (torch != null && suitcase != null && suitcase.ContainsKey(torch.itemID) && !table.ContainsKey(torch.itemID))
            {
                table[torch.itemID] = MoreLanterns.TorchWeight;
            }
            return table;
        }

        // Doubles the share of the Faerie Lantern and the Cure-All against the rest of the
        // spawnable pool.
        private static Dictionary<ushort, int> AncientTable(Dictionary<ushort, int> ancient)
        {
            var table = new Dictionary<ushort, int>(ancient);
            var doubled = new List<ushort>();
            foreach (string prefab in new[] { FaerieLanternPrefab, CureAllPrefab })
            {
                if (TryId(prefab, out ushort id) && table.ContainsKey(id) && Valid(id))
                {
                    doubled.Add(id);
                }
            }
            if (doubled.Count == 0)
            {
                return table;
            }
            // Only spawnable entries are summed, the same pool that Odds draws from.
            long others = table.Where(e => !doubled.Contains(e.Key) && Valid(e.Key)).Sum(e => (long)e.Value);
            long doubledBase = doubled.Sum(id => (long)table[id]);
            // Scaling the doubled items by 2·others and the rest by others − doubledBase gives the
            // doubled items 2D/(O+D) of the total instead of D/(O+D).
            long rest = others - doubledBase;
            // A rest of zero or less means the doubled share would reach 100% or more.
            if (others <= 0 || rest <= 0)
            {
                // No room left for the doubling: only the doubled items remain.
                foreach (ushort id in table.Keys.ToList())
                {
                    if (!doubled.Contains(id))
                    {
                        table[id] = 0;
                    }
                }
                return table;
            }
            // Reduce by the GCD to keep the multiplied weights small.
            long g = Gcd(rest, AncientFactor * others);
            long restM = rest / g;
            long doubledM = AncientFactor * others / g;
            foreach (ushort id in table.Keys.ToList())
            {
                // Every non-doubled key is scaled by restM, unspawnable ones included.
                table[id] *= doubled.Contains(id) ? (int)doubledM : (int)restM;
            }
            return table;
        }

        private static long Gcd(long a, long b)
        {
            // This is Euclid's algorithm. Returning 1 when both inputs are zero keeps the caller's
            // divisions defined.
            while (b != 0) { long t = b; b = a % b; a = t; }
            return a == 0 ? 1 : a;
        }

        // The Alpine's suitcases, grouped by the things that change how the game spawns them.
        private sealed class Kind
        {
            /// <summary>
            /// This sums the suitcases in the group: 1 for each Luggage, or the base spawn chance
            /// for other spawners.
            /// </summary>
            internal float count;
            internal SpawnPool pool;
            internal bool repeats;
            internal bool lighter;
            /// <summary>
            /// Each entry is one spawn spot group: its share of the spawner's weight and its spot
            /// count, which is also the number of items drawn.
            /// </summary>
            internal List<(float weight, int size)> spots;
        }

        // The weights the game's GetRandomItems would sample from, and the chance a wanted
        // item is held by a suitcase drawing a number of items - computed, not sampled.
        private sealed class Odds
        {
            private readonly ushort[] ids;
            private readonly double[] weights;

            /// <summary>
            /// The changed IDs take their weights from changedWeights instead of the table. These
            /// are floats, so the solver can try non-integer multipliers. Unspawnable entries are
            /// left out entirely.
            /// </summary>
            internal Odds(Dictionary<ushort, int> table, ushort[] changed = null, float[] changedWeights = null)
            {
                List<ushort> keys = table.Keys.Where(Valid).ToList();   // spawnable now, the pool GetRandomItems sees
                ids = keys.ToArray();
                weights = new double[ids.Length];
                for (int i = 0; i < ids.Length; i++)
                {
                    int j = changed != null ? System.Array.IndexOf(changed, ids[i]) : -1;
                    weights[i] = j >= 0 ? changedWeights[j] : table[ids[i]];
                }
            }

            internal float Held(ushort id, int picks, bool repeats)
            {
                int at = System.Array.IndexOf(ids, id);
                if (at < 0)
                {
                    return 0f;
                }
                double total = weights.Sum();
                if (total <= 0)
                {
                    return 0f;
                }
                if (repeats)
                {
                    // With repeats allowed, each pick is independent, so this is the expected
                    // number of copies: picks · w / total.
                    return (float)(picks * weights[at] / total);
                }
                var gone = new bool[ids.Length];
                // Exact recursion is limited to three picks, and larger pick counts are scaled
                // linearly from the three-pick chance. For example, 5 picks give Without(…, 3) ×
                // 5/3.
                int exact = Mathf.Min(picks, 3);
                double chance = Without(at, exact, gone, total);
                if (picks > exact)
                {
                    chance *= (double)picks / exact;
                }
                return (float)chance;
            }

            /// <summary>
            /// Finds the chance that the item is among picks draws without replacement. The item is
            /// either drawn first, or another item is drawn first and the draw recurses with that
            /// item's weight removed. For example, with weights 1 (wanted), 1 and 2 and two picks:
            /// 1/4 + 1/4·1/3 + 2/4·1/2 ≈ 0.583.
            /// </summary>
            private double Without(int at, int picks, bool[] gone, double total)
            {
                if (picks <= 0 || total <= 0)
                {
                    return 0d;
                }
                double chance = weights[at] / total;
                if (picks == 1)
                {
                    return chance;
                }
                for (int i = 0; i < ids.Length; i++)
                {
                    if (i == at || gone[i] || weights[i] <= 0)
                    {
                        continue;
                    }
                    // The flag is cleared after each branch so that sibling branches see the same
                    // removed set.
                    gone[i] = true;
                    chance += weights[i] / total * Without(at, picks - 1, gone, total - weights[i]);
                    gone[i] = false;
                }
                return chance;
            }
        }

        private static Dictionary<ushort, int> SuitcaseTable(Dictionary<ushort, int> suitcase, Dictionary<SpawnPool, Dictionary<ushort, int>> alpine)
        {
            // Items that are not wanted keep their stock weight × Scale, so all weights share one
            // scale.
            var table = suitcase.ToDictionary(e => e.Key, e => e.Value * Scale);
            var wanted = new List<(ushort id, string name, float target)>();
            foreach ((string prefab, float target) in Targets)
            {
                if (TryId(prefab, out ushort id) && suitcase.ContainsKey(id) && Valid(id))
                {
                    wanted.Add((id, prefab, target));
                }
            }
            List<Kind> kinds = AlpineKinds();
            Solves++;
            Expected.Clear();
            Weights.Clear();
            List<Kind> packful = kinds.Where(k => k.pool == SpawnPool.Luggage_01).ToList();
            if (wanted.Count == 0 || packful.Count == 0)
            {
                return table;
            }
            var fixedCounts = new float[wanted.Count];
            // Suitcases of the other pools bring fixed counts, using the Alpine table built for
            // their pool if there is one, or else the stock table.
            foreach (Kind kind in kinds.Where(k => k.pool != SpawnPool.Luggage_01))
            {
                Dictionary<ushort, int> chosen = alpine.TryGetValue(kind.pool, out Dictionary<ushort, int> t) ? t
                    : LootData.AllSpawnWeightData.TryGetValue(kind.pool, out Dictionary<ushort, int> v) ? v : null;
                if (chosen == null)
                {
                    continue;
                }
                var odds = new Odds(chosen);
                for (int j = 0; j < wanted.Count; j++)
                {
                    fixedCounts[j] += Count(kind, odds, wanted[j].id);
                }
            }
            // Multipliers start at the stock weights, on the same unscaled footing as the other
            // entries of the suitcase table that Odds reads.
            float[] multiplier = wanted.Select(w => (float)suitcase[w.id]).ToArray();
            var variable = new float[wanted.Count];
            for (int round = 0; round < SolveRounds; round++)
            {
                var odds = new Odds(suitcase, wanted.Select(w => w.id).ToArray(), multiplier);
                float change = 0f;
                for (int i = 0; i < wanted.Count; i++)
                {
                    // These counts are measured with the multipliers from before this round's
                    // update. Expected keeps the values from the last round measured.
                    variable[i] = packful.Sum(k => Count(k, odds, wanted[i].id));
                }
                for (int j = 0; j < wanted.Count; j++)
                {
                    // The floor of 0.001 keeps the target positive when the other pools already
                    // meet or exceed it.
                    float target = Mathf.Max(0.001f, wanted[j].target - fixedCounts[j]);
                    if (variable[j] <= 0f)
                    {
                        continue;
                    }
                    float ratio = target / variable[j];
                    change = Mathf.Max(change, Mathf.Abs(ratio - 1f));
                    // The exponent of 0.85 damps each step. For example, target 4, fixed 1 and
                    // measured 1.5 give a ratio of 2, and the multiplier grows by 2^0.85 ≈ 1.80.
                    // The clamp keeps the multiplier between 0.01 and 100000.
                    multiplier[j] = Mathf.Clamp(multiplier[j] * Mathf.Pow(ratio, 0.85f), 0.01f, 100000f);
                }
                if (change < 5e-4f)
                {
                    break;
                }
            }
            for (int j = 0; j < wanted.Count; j++)
            {
                // The Max of 1 keeps wanted items drawable. For example, a multiplier of 2.574
                // becomes weight 257.
                table[wanted[j].id] = Mathf.Max(1, Mathf.RoundToInt(multiplier[j] * Scale));
                Weights[wanted[j].name] = table[wanted[j].id];
                Expected[wanted[j].name] = variable[j] + fixedCounts[j];
            }
            Plugin.Debug("Alpine loot: " + packful.Sum(k => k.count).ToString("0") + " suitcases drawing from the Alpine's table, the others bringing "
                         + string.Join(", ", wanted.Select((w, i) => w.name + " " + fixedCounts[i].ToString("0.00")))
                         + string.Concat("; weights (x", Scale.ToString(), ") ", string.Join(", ", wanted.Select(w => w.name + " " + table[w.id])),
                             "; expected ", string.Join(", ", wanted.Select((w, i) => w.name + " " + Expected[w.name].ToString("0.00"))),
                             "."));
            return table;
        }

        // The expected count of a wanted item from the suitcases of a kind: the chance of it
        // over the kind's weighted spawn spot groups, times how many suitcases of the kind there are.
        private static float Count(Kind kind, Odds odds, ushort id)
        {
            float count = 0f;
            foreach ((float weight, int size) spot in kind.spots)
            {
                // A group with no spots contributes nothing.
                float half = spot.size <= 0 ? 0f : odds.Held(id, spot.size, kind.repeats);
                if (kind.lighter && spot.size >= 2)
                {
                    // Lightened luggage counts as drawing one item half the time and the full
                    // group the other half. For example, a group of 3 becomes 0.5·Held(1) +
                    // 0.5·Held(3).
                    half = 0.5f * odds.Held(id, 1, kind.repeats) + 0.5f * odds.Held(id, spot.size, kind.repeats);
                }
                count += spot.weight * half;
            }
            return kind.count * count;
        }

        private static List<Kind> AlpineKinds()
        {
            var kinds = new Dictionary<string, Kind>();
            // Inactive spawners are included, so spawners that are disabled at the time of the
            // scan still count.
            foreach (Spawner spawner in Object.FindObjectsByType<Spawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (spawner == null || !spawner.gameObject.scene.IsValid() || spawner is RespawnChest
                    || Tfa.Spawned(spawner) || !InAlpine(spawner))
                {
                    continue;
                }
                SpawnPool pool = spawner.GetSpawnPool();
                if (pool == SpawnPool.None || spawner.spawnMode == Spawner.SpawnMode.None)
                {
                    continue;
                }
                // Non-luggage spawners count only when they spawn on start with a
                // belowAscentRequirement of -1, and then only at their base spawn chance.
                float count = spawner is Luggage ? 1f
                    : (spawner.spawnOnStart && spawner.belowAscentRequirement == -1 ? spawner.baseSpawnChance : 0f);
                if (count <= 0f)
                {
                    continue;
                }
                var spots = new List<(float, int)>();
                if (spawner.spawnPointMode == Spawner.SpawnPointMode.Weighted)
                {
                    // Only positive weights form the total, so the shares of the kept groups sum
                    // to 1.
                    float total = spawner.weightedSpawnSpots.Sum(e => Mathf.Max(0, e.weight));
                    foreach (Spawner.WeightedSpawnPointEntry e in spawner.weightedSpawnSpots)
                    {
                        if (e.weight > 0 && total > 0)
                        {
                            spots.Add((e.weight / total, e.spawnSpots?.Count ?? 0));
                        }
                    }
                }
                else
                {
                    spots.Add((1f, spawner.spawnSpots?.Count ?? 0));
                }
                bool lighter = A10_LightLuggage.Lightens(spawner);
                // Spawners with equal pool, repeat flag, lightening, count and spot layout share
                // one Kind. For example, two identical suitcases give a single Kind with count 2.
                string key = pool + "|" + spawner.canRepeatSpawns + "|" + lighter + "|" + count + "|"
                             + string.Join(",", spots.Select(s => s.Item1.ToString("0.####") + "x" + s.Item2));
                if (!kinds.TryGetValue(key, out Kind kind))
                {
                    kinds[key] = kind = new Kind { pool = pool, repeats = spawner.canRepeatSpawns, lighter = lighter, spots = spots };
                }
                kind.count += count;
            }
            return kinds.Values.ToList();
        }

        // The picking suitcase, for the GetRandomItems table hook
        [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
        private static class Picking
        {
            /// <summary>
            /// Any GetRandomItems call made outside GetObjectsToSpawn finds picking null and keeps
            /// the stock table.
            /// </summary>
            private static void Prefix(Spawner __instance) => picking = __instance;
            /// <summary>
            /// A Harmony finalizer runs whether or not the original method threw, so picking never
            /// stays set after a draw.
            /// </summary>
            private static void Finalizer() => picking = null;
        }

        // Swaps the Alpine table in for the draw and puts the stock one back afterwards, unless
        // Randomize is on.
        [HarmonyPatch(typeof(LootData), "GetRandomItems")]
        private static class AlpineTables
        {
            /// <summary>
            /// Priority.Last places this prefix after other prefixes of higher priority. A default
            /// state means nothing was swapped and the finalizer does nothing.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(SpawnPool spawnPool, out (Dictionary<SpawnPool, Dictionary<ushort, int>>, Dictionary<ushort, int>, Dictionary<ushort, int>) __state)
            {
                __state = default;
                if (picking == null || LootData.AllSpawnWeightData == null
                    || RunSettings.GetValue(Cast.Randomize, false) == 1)
                {
                    return;
                }
                Dictionary<ushort, int> table = TableFor(picking, spawnPool);
                if (table == null || !LootData.AllSpawnWeightData.TryGetValue(spawnPool, out Dictionary<ushort, int> stock))
                {
                    return;
                }
                // The state keeps the dictionary, the stock table and the Alpine table so the
                // finalizer can undo exactly this swap.
                __state = (LootData.AllSpawnWeightData, stock, table);
                LootData.AllSpawnWeightData[spawnPool] = table;
            }
            private static void Finalizer(SpawnPool spawnPool, (Dictionary<SpawnPool, Dictionary<ushort, int>>, Dictionary<ushort, int>, Dictionary<ushort, int>) __state)
            {
                // The stock table is put back only if the same weight dictionary still holds the
                // Alpine table, so a table that other code put there in between stays in place.
                if (__state.Item1 != null && ReferenceEquals(__state.Item1, LootData.AllSpawnWeightData)
                    && __state.Item1.TryGetValue(spawnPool, out Dictionary<ushort, int> current)
                    && ReferenceEquals(current, __state.Item3))
                {
                    __state.Item1[spawnPool] = __state.Item2;
                }
            }
        }
    }
}
