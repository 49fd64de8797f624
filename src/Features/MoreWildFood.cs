using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

/// More wild food in multiplayer: every berry bush, palm, vine and mushroom patch grows half as
/// much food again as the game gives it, beside the game's own.
internal static class MoreWildFood
{
    /// How far from a piece of the game's its extra piece lies.
    private const float Beside = 0.3f;

    /// Decided as the run starts, by the host's switch and the players then in the lobby; players
    /// joining or leaving later do not change it.
    internal static bool On { get; private set; }

    internal static void Reset() =>
        On = Rules.InRun && Plugin.MoreWildFood.Value && PhotonNetwork.PlayerList.Length > 1;

    /// Berry bushes (with the palms), vines and mushroom patches; a bird's nest is no food plant.
    internal static bool Grows(Spawner spawner) =>
        (spawner is BerryBush || spawner is BerryVine || spawner is GroundPlaceSpawner) && !MoreNests.IsNest(spawner);

    [HarmonyPatch(typeof(Spawner), "TrySpawnItems")]
    private static class HalfAgain
    {
        private static void Postfix(Spawner __instance, List<PhotonView> __result)
        {
            if (!On || __result == null || !Grows(__instance)) return;

            var game = __result.Select(view => view != null ? view.GetComponent<Item>() : null).Where(item => item != null).ToList();
            // An odd count rounds up or down at even odds, so 3 pieces give 1 or 2 more.
            int extra = (game.Count + (Random.value < 0.5f ? 1 : 0)) / 2;
            // The spawner draws the extra food as it drew its own.
            var food = __instance.GetObjectsToSpawn(extra, true);

            for (int i = 0; i < extra && i < food.Count; i++)
            {
                var like = game[i];
                var position = like.transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Beside;
                var made = food[i] != null ? PhotonNetwork.InstantiateItemRoom(food[i].name, position, like.transform.rotation) : null;
                var item = made != null ? made.GetComponent<Item>() : null;
                if (item == null) continue;
                // A piece held in its plant gets a held neighbour.
                if (like.rig != null && like.rig.isKinematic) item.SetKinematicNetworked(true, position, like.transform.rotation);
                __result.Add(item.photonView);
            }
        }
    }
}
