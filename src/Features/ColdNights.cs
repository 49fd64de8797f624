using HarmonyLib;
using UltimateAscent.Core;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Turns off the cold of the night while ascent rules apply and the host
    /// has switched cold nights off.
    /// </summary>
    [HarmonyPatch(typeof(Ascents), "get_isNightCold")]
    internal static class ColdNights
    {
        private static void Postfix(ref bool __result)
        {
            // This only turns true into false. Otherwise the game's value passes through
            // unchanged.
            if (__result && Rules.ByAscent && !HostOptions.ColdNightsOn) __result = false;
        }
    }
}
