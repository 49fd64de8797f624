using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;
using System.Collections.Generic;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Ascent 17 puts twenty waiting bee swarms on the peak's hill, spread apart and kept away from the given
    /// spots. A waiting swarm does not disperse until it has gone for someone.
    /// </summary>
    internal static class ScatteredBees
    {
        /// <summary>Passed to the swarm as its instantiation data, and checked back.</summary>
        internal const string Marker = "UltimateAscent.bees.waiting";

        /// <summary>How many swarms the peak gets.</summary>
        internal const int Count = 20;

        /// <summary>How far apart the swarms are kept.</summary>
        const float Apart = 8f;

        /// <summary>How high above the ground a swarm is put down.</summary>
        const float AboveGround = 2.5f;

        /// <summary>The waiting swarms that have gone for someone, so each is only roused once.</summary>
        static readonly HashSet<BeeSwarm> roused = new HashSet<BeeSwarm>();

        /// <summary>Where the swarms were put down.</summary>
        internal static readonly List<Vector3> Placed = new List<Vector3>();

        /// <summary>
        /// Whether this swarm is one put down waiting, rather than one of the game's own: the marker it was
        /// spawned under is what says which.
        /// </summary>
        internal static bool IsWaiting(BeeSwarm swarm)
        {
            if (swarm == null || swarm.photonView == null)
                return false;

            var data = swarm.photonView.InstantiationData;
            // A non-string first item gives null here, so that swarm is treated as one of the
            // game's own.
            return data != null && data.Length > 0 && data[0] as string == Marker;
        }

        /// <summary>Forgets the swarms put down so far.</summary>
        internal static void Reset()
        {
            roused.Clear();
            Placed.Clear();
        }

        /// <summary>
        /// The swarms, put down by the master on the peak's hill, kept away from the zombies' spots.
        /// </summary>
        internal static void SpawnOnHill(List<Vector3> ground, IList<Vector3> zombies)
        {
            // Only the master spawns, and PhotonNetwork.Instantiate replicates the swarms to the
            // other clients. A non-empty Placed list stops a second spawn until Reset is called.
            if (!PhotonNetwork.IsMasterClient || Placed.Count > 0 ||
                !Rules.Hazard(RunSettings.SETTINGTYPE.Bees_6))
                return;

            var spots = PeakHill.Spread(ground, Count, Apart, zombies);
            foreach (var spot in spots)
            {
                // The marker travels as instantiation data, so IsWaiting can recognise the swarm
                // on every client.
                PhotonNetwork.Instantiate(A17_BeeAmbush.PrefabName(), spot + Vector3.up * AboveGround,
                    Quaternion.identity, 0, new object[] { Marker });
                Placed.Add(spot);
            }

            Plugin.Log.LogInfo($"Ascent 17: {Placed.Count} waiting bee swarms on the peak's hill.");
        }

        /// <summary>
        /// A waiting swarm skips its disperse until it has been roused.
        /// </summary>
        [HarmonyPatch(typeof(BeeSwarm), nameof(BeeSwarm.UpdateDisperse))]
        static class Waits
        {
            /// <summary>
            /// Returning false skips the game's UpdateDisperse for this frame.
            /// </summary>
            static bool Prefix(BeeSwarm __instance) =>
                !IsWaiting(__instance) || roused.Contains(__instance);
        }

        /// <summary>
        /// Once a waiting swarm the local client owns has someone to aggro, it is roused and made angry.
        /// </summary>
        [HarmonyPatch(typeof(BeeSwarm), nameof(BeeSwarm.UpdateAggro))]
        static class Roused
        {
            static void Postfix(BeeSwarm __instance)
            {
                // Only the owning client rouses a swarm. The roused set is local to each client.
                if (__instance.photonView == null || !__instance.photonView.IsMine ||
                    __instance.currentAggroCharacter == null ||
                    !IsWaiting(__instance) || roused.Contains(__instance))
                    return;

                // The swarm is added before GetAngry, so it is roused only once even if
                // UpdateAggro runs again.
                roused.Add(__instance);
                __instance.GetAngry(50f);
                Plugin.Debug($"Ascent 17: a waiting bee swarm goes for {__instance.currentAggroCharacter.characterName}.");
            }
        }
    }
}
