/*
 * Patches the Players Info helper's FormatTime(float), which is found by type and method name at
 * patch time and patched only while that plugin is loaded. Its prefix replaces the formatted text
 * with the endless sign for large times and lets the original format every other value.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace UltimateAscent.Compat
{
    // Players Info formats remaining affliction times; times at or past EndlessFrom are shown as endless.
    internal static class PlayersInfo
    {
        internal const string Guid = "com.players.info";

        // Shown for times at or past EndlessFrom.
        internal const string Endless = "∞";
        /// <summary>
        /// 360000 seconds is 100 hours.
        /// </summary>
        private const float EndlessFrom = 360000f;

        private static bool? present;
        internal static bool Present => present ?? (present = Chainloader.PluginInfos.ContainsKey(Guid)).Value;

        private static Type Helper() => AccessTools.TypeByName("PlayersInfo.Helpers.AfflictionTimeHelper");

        private static System.Reflection.MethodBase FormatTime()
            => Helper() != null ? AccessTools.Method(Helper(), "FormatTime", new[] { typeof(float) }) : null;

        [HarmonyPatch]
        private static class EndlessTime
        {
            private static bool Prepare() => Present && FormatTime() != null;
            private static System.Reflection.MethodBase TargetMethod() => FormatTime();

            private static bool Prefix(float seconds, ref string __result)
            {
                // NaN and times below the threshold run the original. For example, 400000 or
                // positive infinity returns "∞" and skips formatting.
                if (float.IsNaN(seconds) || seconds < EndlessFrom) return true;
                __result = Endless;
                return false;
            }
        }
    }
}
