/*
 * Ascent 24 patches the pass-out RPC so that a living local climber dies instead of passing out;
 * all other characters pass out normally.
 */
using HarmonyLib;
using UltimateAscent.Core;
using UltimateAscent.Compat;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// Ascent 24: passing out kills the local climber outright.
    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_PassOut))]
    internal static class A24_NoUnconscious
    {
        private static bool Applies(Character character)
            => Rules.Enabled(24) && character.IsLocal && !character.data.dead && !Tfa.Causing;

        /// <summary>
        /// If WillDoCheckpoint reports true, the climber dies and passing out is skipped.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            if (Applies(__instance) && __instance.WillDoCheckpoint(out _))
            {
                __instance.DieInstantly();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Otherwise the climber dies once passing out has actually happened.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (Applies(__instance) && __instance.data.passedOut)
                __instance.DieInstantly();
        }
    }

}
