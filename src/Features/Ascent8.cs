using HarmonyLib;
using UltimateAscent.Core;

namespace UltimateAscent.Features
{
    /// <summary>
    /// With the host's Ascent 8 off, the game's ascent-8 rule answers as below ascent 8: the
    /// flares at the peak call the helicopter again.
    /// </summary>
    [HarmonyPatch(typeof(Ascents), "get_shouldSpawnFlare")]
    internal static class Ascent8
    {
        private static void Postfix(ref bool __result)
        {
            // This only turns false into true; below ascent 8 the game's value is already true.
            if (!HostOptions.Ascent8On) __result = true;
        }
    }
}
