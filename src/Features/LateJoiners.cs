/*
 * Changes how players who join a run already in progress arrive. It records when each character
 * wakes, lets a late joiner spawn alive when the last campfire is safe, and skips the post-revive
 * status for that arrival until the beach wake-up begins. It also tops up a newly spawned scout's
 * curse to the ascent's starting value.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UltimateAscent.Core;
using UnityEngine;
using static CharacterSpawner;
namespace UltimateAscent.Features
{
    internal static class LateJoiners
    {
        /// <summary>
        /// A weak table, so records vanish with their characters instead of keeping them alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Born> born = new();

        private sealed class Born { internal float at; }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Appeared
        {
            private static void Postfix(Character __instance)
            {
                born.GetOrCreateValue(__instance).at = Time.time;
            }
        }

        private const float ArrivalSeconds = 10f;
        private static bool arriving;

        [HarmonyPatch(typeof(CharacterSpawner), "RPC_NewPlayerSpawn")]
        private static class ArriveAlive
        {
            private static void Prefix(ref bool canRevive)
            {
                // Acts only in an extra ascent after players have left the shore, and only when
                // the spawn would not already revive.
                if (!Rules.InExtraAscent || !GameHandler.IsOnIsland || !GameHandler.PlayersHaveLeftShore || canRevive)
                    return;
                if (MapHandler.LastSeenCampfireIsSafe)
                {
                    canRevive = true;
                    // Read by FreeArrival to skip the post-revive status for the local character.
                    arriving = true;
                    Plugin.Log.LogInfo("Late joiner: arriving alive at the base camp.");
                }
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyPostReviveStatus")]
        private static class FreeArrival
        {
            /// <summary>
            /// Runs ahead of other prefixes; returning false skips the original, so the arriving
            /// local character gets no post-revive status while other characters are unaffected.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(CharacterAfflictions afflictions)
            {
                return !(arriving && afflictions != null && afflictions.character != null
                    && afflictions.character.IsLocal);
            }
        }

        [HarmonyPatch(typeof(Character), "StartPassedOutOnTheBeach")]
        private static class Woke
        {
            private static void Postfix(Character __instance)
            {
                // Clears the flag once the local character starts the beach wake-up, which ends
                // the skip.
                if (__instance.IsLocal) arriving = false;
            }
        }

        [HarmonyPatch(typeof(CharacterSpawner), "SpawnMyPlayerCharacter")]
        private static class StartingCurse
        {
            private static void Postfix(SpawnFlavor spawnFlavor, bool initializeNewScout, Character __result)
            {
                if (__result == null || !initializeNewScout
                    || !GameHandler.IsOnIsland || Peak.Quicksave.ShouldUseSaveData || RunSettings.isMiniRun)
                    return;
                __result.StartCoroutine(MakeUpStartingCurse(__result, spawnFlavor.ToString()));
            }
        }

        /// <summary>
        /// True for ArrivalSeconds, 10 s, after the character's Awake.
        /// </summary>
        internal static bool JustArrived(Character character)
        {
            return character != null && born.TryGetValue(character, out var record)
                && Time.time - record.at < ArrivalSeconds;
        }

        private const float CurseCheckSeconds = 60f;

        /// <summary>
        /// Checks every frame for up to 60 seconds and adds the missing curse once. It quits if the
        /// scout is gone or not local, waits while the scout is dead, passed out, falling,
        /// status-locked, warping or in the airport, and stops without change when no curse is
        /// wanted or the current one is within 0.001 of it. With want 0.2 and have 0.05 it adds
        /// 0.15 and logs had 5, now 20.
        /// </summary>
        internal static IEnumerator MakeUpStartingCurse(Character scout, string how)
        {
            float until = Time.time + CurseCheckSeconds;
            while (Time.time < until)
            {
                yield return null;
                if (scout == null || !scout.IsLocal) yield break;
                var afflictions = scout.refs != null ? scout.refs.afflictions : null;
                if (afflictions == null || !Rules.InRun
                    || scout.data.dead || scout.data.passedOut || scout.data.fullyPassedOut
                    || scout.data.passedOutOnTheBeach > 0f || scout.data.fallSeconds > 0f)
                    continue;
                float want = Ascents.startingCurse;
                float have = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);
                if (want <= 0f || have >= want - 0.001f) yield break;
                if (scout.statusesLocked || scout.warping || afflictions.m_inAirport) continue;
                afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, want - have,
                    false, true, true);
                Plugin.Log.LogInfo($"Starting curse made up ({how}): had {have * 100f:0.#}, now {want * 100f:0}.");
                yield break;
            }
        }
    }
}
