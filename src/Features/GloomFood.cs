/*
 * Adds food to the gloom biome during a run. One Harmony prefix raises the base spawn chance of
 * gloom banana vines to at least BananaVineChance. Another prefix, on the master only, queues each
 * biome once when one of its cattail Hot Dog spawners runs. Tick then counts the game's own
 * cattail spawners in each queued biome and spawns networked Hot Dogs on flat, open, natural
 * ground until there are HotDogs, each placed apart from the others horizontally. Reset clears the
 * queue, the done set, the count and the Added list.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;
using Zorro.Core;

namespace UltimateAscent.Features
{
    /// The Gloom's food supply: more bananas on the vines and more cattail Hot Dogs
    /// than the game gives the biome on its own.
    internal static class GloomFood
    {
        internal const float BananaVineChance = 0.4f;
        internal const int HotDogs = 10;
        /// <summary>
        /// The minimum horizontal distance between any two Hot Dogs, whether the game's own or
        /// added.
        /// </summary>
        internal const float HotDogsApart = 20f;
        const string CattailHotDog = "Glizzy_CattailVariant";
        /// <summary>
        /// Summed over every biome topped up since Reset.
        /// </summary>
        internal static int GameHotDogs;
        internal static readonly System.Collections.Generic.List<Item> Added = new();
        static readonly System.Collections.Generic.List<Biome> pending = new();
        /// <summary>
        /// Biomes already queued since Reset. Each one is topped up at most once, although many
        /// spawners run the prefix.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<Biome> done = new();

        internal static void Reset()
        {
            pending.Clear();
            done.Clear();
            GameHotDogs = 0;
            Added.Clear();
        }

        /// <summary>
        /// A BerryVine counts as a banana vine if any of its spawn entries has a prefab whose name
        /// starts with "Berrynana".
        /// </summary>
        internal static bool IsBananaVine(Spawner spawner)
            => spawner is BerryVine && spawner.spawns != null && spawner.spawns.items != null
                && spawner.spawns.items.Any(entry => entry.prefab != null && entry.prefab.name.StartsWith("Berrynana"));

        internal static bool IsGloomBananaVine(Spawner spawner) =>
            IsBananaVine(spawner)
            && Map.TryGetBiome(spawner, out var biome)
            && biome == Biome.BiomeType.Gloom;

        internal static bool IsCattailHotDog(SingleItemSpawner spawner)
            => spawner != null && spawner.prefab != null && spawner.prefab.name == CattailHotDog;

        /// Adds the missing Hot Dogs for the biomes queued while the game was spawning items.
        internal static void Tick()
        {
            if (pending.Count == 0) return;

            var biomes = pending.ToList();
            // The queue is emptied even on a client that is not the master, which then drops it.
            pending.Clear();
            if (!PhotonNetwork.IsMasterClient) return;

            foreach (var biome in biomes.Where(b => b != null))
            {
                try
                {
                    // Each biome has its own try, so one failure does not stop the rest.
                    AddHotDogs(biome);
                }
                catch (System.Exception exception)
                {
                    Plugin.Log.LogError($"Gloom food: adding Hot Dogs failed: {exception}");
                }
            }
        }

        static void AddHotDogs(Biome biome)
        {
            var game = biome.GetComponentsInChildren<SingleItemSpawner>(true).Where(IsCattailHotDog).ToList();
            GameHotDogs += game.Count;
            // Example: the game has 4, so the shortfall is 6. It returns if nothing is missing, if
            // the game has none to copy height and rotation from, or if no gloom area is found.
            int shortfall = HotDogs - game.Count;
            if (shortfall <= 0 || game.Count == 0 || !MoreNests.GloomArea(biome, out var area, out _))
                return;

            // New Hot Dogs must land within the game's own height band, widened by 1 on each side.
            float below = game.Min(spawner => spawner.transform.position.y) - 1f;
            float above = game.Max(spawner => spawner.transform.position.y) + 1f;
            var taken = game.Select(spawner => spawner.transform.position).ToList();
            int added = 0;
            for (int tries = 0; tries < 4000 && added < shortfall; tries++)
            {
                // Casts down 200 from 80 above the top of the band, at a random point in the area,
                // up to 4000 times in all.
                var guess = new Vector3(Random.Range(area.xMin, area.xMax), above + 80f, Random.Range(area.yMin, area.yMax));
                // Rejects a miss, a point outside the band, a slope where the normal's y is below
                // 0.9 (steeper than about 25.8 degrees), ground that is not natural, or a spot
                // closer than HotDogsApart to one already taken.
                if (!Physics.Raycast(guess, Vector3.down, out var hit, 200f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                    || hit.point.y < below || hit.point.y > above || hit.normal.y < 0.9f || !MoreNests.NaturalGround(hit.collider, biome)
                    || taken.Any(point => new Vector2(point.x - hit.point.x, point.z - hit.point.z).magnitude < HotDogsApart))
                    continue;

                // Anything physical more than 0.3 above the terrain hit is covering the spot.
                if (Physics.Raycast(guess, Vector3.down, out var cover, 200f, HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore)
                    && cover.point.y > hit.point.y + 0.3f)
                    continue;
                // Terrain within 30 above the spot means an overhang.
                if (Physics.Raycast(hit.point + Vector3.up, Vector3.up, 30f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    continue;

                var like = game[Random.Range(0, game.Count)];
                var position = hit.point + Vector3.up * 0.1f;
                // Aligns a random game spawner's up with world up, then adds a random turn about
                // the vertical.
                var rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                    * Quaternion.FromToRotation(like.transform.up, Vector3.up) * like.transform.rotation;
                var instance = PhotonNetwork.InstantiateItemRoom(CattailHotDog, position, rotation, true);
                var item = instance != null ? instance.GetComponent<Item>() : null;
                if (item == null)
                    continue;
                if (like.isKinematic)
                    item.GetComponent<PhotonView>().RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, item.transform.position, item.transform.rotation);

                taken.Add(hit.point);
                Added.Add(item);
                added++;
            }

            Plugin.Log.LogInfo($"Gloom food: {game.Count} cattail Hot Dogs from the game, {added} added ({shortfall} missing).");
        }

        /// Raises the spawn chance of the Gloom's banana vines to at least BananaVineChance.
        [HarmonyPatch(typeof(Spawner), "TrySpawnItems")]
        static class BananaVines
        {
            static void Prefix(Spawner __instance)
            {
                // The chance is only raised, never lowered.
                if (Rules.InRun && IsGloomBananaVine(__instance) && __instance.baseSpawnChance < BananaVineChance)
                    __instance.baseSpawnChance = BananaVineChance;
            }
        }

        [HarmonyPatch(typeof(SingleItemSpawner), "TrySpawnItems")]
        static class HotDogsDue
        {
            // Queues each biome once so its Hot Dogs are topped up on the next tick.
            static void Prefix(SingleItemSpawner __instance)
            {
                // Only the master queues, matching Tick, which adds only on the master.
                if (!Rules.InRun || !PhotonNetwork.IsMasterClient || !IsCattailHotDog(__instance))
                    return;
                var biome = __instance.GetComponentInParent<Biome>(true);
                if (biome != null && done.Add(biome))
                    pending.Add(biome);
            }
        }
    }

}
