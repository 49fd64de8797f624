using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UltimateAscent.Compat;
using UltimateAscent.Core;

namespace UltimateAscent.Features;

// Ascent 10: big and epic luggage spawns, half of the time, at its first spot only.
// Luggage spawned by True Final Ascent is left alone.
[HarmonyPatch(typeof(Spawner), nameof(Spawner.SpawnItems))]
internal static class A10_LightLuggage
{
    /// <summary>
    /// Only Big and Epic luggage, by name prefix, count. Respawn chests are excluded even though
    /// the type check would match them.
    /// </summary>
    internal static bool Lightens(Spawner spawner)
    {
        if (!Rules.Enabled(Cast.Mutators) || spawner == null)
        {
            return false;
        }

        string name = spawner.gameObject.name;
        return spawner is not RespawnChest && spawner is Luggage
                                           && (name.StartsWith("LuggageBig") || name.StartsWith("LuggageEpic"))
                                           && !Tfa.Spawned(spawner);
    }

    /// <summary>
    /// With fewer than two spots there is nothing to drop. The replacement is a new list, so the
    /// caller's list is not changed.
    /// </summary>
    private static void Prefix(Spawner __instance, ref List<Transform> spawnSpots)
    {
        if (spawnSpots == null || spawnSpots.Count < 2 || !Lightens(__instance))
        {
            return;
        }

        if (Random.Range(0, 2) == 0)
        {
            spawnSpots = new List<Transform> { spawnSpots[0] };
        }
    }
}
