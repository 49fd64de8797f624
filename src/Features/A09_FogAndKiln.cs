using System;
using HarmonyLib;
using UnityEngine;
using UltimateAscent.Compat;
using UltimateAscent.Core;

namespace UltimateAscent.Features;

// Ascent 9: before the volcano the fog moves twice as fast and waits less between moves,
// and the volcano's, the citadel's and the Nadir's rising hazards rise faster.
internal static class A09_FogAndKiln
{
    // How long the fog waits before it moves again.
    private const float FogWaitSeconds = 20f;

    // The volcano and citadel hazards rise in 700/1200 of their time; the Nadir's in 1/2.5.
    internal const float RiseSeconds = 700f;
    /// <summary>
    /// Example: a game travel time of 1200 s becomes 700 s and 600 s becomes 350 s. A Nadir time of
    /// 1000 s becomes 400 s.
    /// </summary>
    internal const float GameRiseSeconds = 1200f;

    /// <summary>
    /// Fog origins from this index on are changed only while True Final Ascent's final ascent runs.
    /// </summary>
    private const int CalderaFogId = 3;

    internal static bool BeforeTheVolcano
    {
        get
        {
            switch (Map.CurrentPlace)
            {
                case Place.Shore:
                case Place.Tropics:
                case Place.Roots:
                case Place.Alpine:
                case Place.Mesa:
                    return true;

                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// The bounds check on currentID guards the origins lookup. Origins with fog disabled are left
    /// to the game.
    /// </summary>
    internal static bool Active(OrbFogHandler? handler)
    {
        if (!Rules.Enabled(9) || !Ascents.fogEnabled || handler == null || handler.sphere == null
            || handler.origins == null)
        {
            return false;
        }

        int id = handler.currentID;
        if (id < 0 || id >= handler.origins.Length || handler.origins[id] == null
            || handler.origins[id].disableFog)
        {
            return false;
        }

        return Tfa.FinalAscentActive || (id < CalderaFogId && BeforeTheVolcano);
    }

    // Doubles a slow fog speed while a move runs; the finalizer puts it back.
    [HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.Move))]
    private static class FogSpeed
    {
        internal struct State
        {
            internal bool changed;
            internal float original;
            internal float applied;
        }

        /// <summary>
        /// Only slow speeds in (0, 0.4] are doubled, so 0.3 becomes 0.6. A speed above 0.4 is left
        /// as it is.
        /// </summary>
        private static void Prefix(OrbFogHandler __instance, out State __state)
        {
            __state = default;

            if (__instance.speed > 0f && __instance.speed <= 0.4f && Active(__instance))
            {
                __state = new State { changed = true, original = __instance.speed, applied = __instance.speed * 2f };
                __instance.speed = __state.applied;
            }
        }

        private static Exception? Finalizer(OrbFogHandler __instance, State __state, Exception? __exception)
        {
            // The original speed comes back only if Move left the doubled value, so a speed the
            // game set during Move is kept. A finalizer runs even when Move throws. Returning
            // __exception passes it on unchanged.
            if (__state.changed && __instance.speed == __state.applied)
            {
                __instance.speed = __state.original;
            }

            return __exception;
        }
    }

    // The fog moves once it has waited FogWaitSeconds.
    [HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.TimeToMove))]
    private static class FogWait
    {
        private static void Postfix(OrbFogHandler __instance, ref bool __result)
        {
            if (Active(__instance))
            {
                // Replaces the game's decision entirely: the fog moves once it has waited more
                // than 20 s.
                __result = __instance.currentWaitTime > FogWaitSeconds;
            }
        }
    }

    // The volcano's lava, the citadel's walls and the Nadir's lava rise faster in the current
    // segment; outside the Nadir the initial wait is at most 30 seconds.
    [HarmonyPatch(typeof(LavaRising), nameof(LavaRising.Update))]
    private static class FasterRisingHazards
    {
        private static void Prefix(LavaRising __instance)
        {
            if (!Rules.Enabled(9) || !Map.Ready || Map.CurrentSegment != __instance.requiredSegment)
            {
                return;
            }

            bool volcano = __instance.risingFieldType == LavaRising.RisingFieldType.Volcano && Map.InVolcanoKiln;
            bool citadel = __instance.risingFieldType == LavaRising.RisingFieldType.CITADEL && Map.InCitadel;
            bool nadir   = __instance.risingFieldType == LavaRising.RisingFieldType.Nadir && Map.InNadir;
            if (!volcano && !citadel && !nadir)
            {
                return;
            }

            // Derived from the value recorded before any override, so running every frame gives
            // the same rise instead of shrinking it again.
            float original = Overrides.Original(__instance, "travelTime", __instance.travelTime);
            // A zero, negative or non-finite time is left to the game.
            if (original <= 0f || float.IsNaN(original) || float.IsInfinity(original))
            {
                return;
            }

            float rise = nadir ? original / 2.5f : original * RiseSeconds / GameRiseSeconds;

            // Capped at 30 s from the original value: a 45 s wait becomes 30 s, and a 20 s wait
            // stays 20 s.
            if (!nadir && __instance.initialWaitTime != 30f)
            {
                Overrides.Set(__instance, "initialWaitTime",
                    Mathf.Min(30f,
                              Overrides.Original(__instance, "initialWaitTime", __instance.initialWaitTime)));
            }

            // Written only when the value changes, so the debug line appears once per change, not
            // every frame.
            if (__instance.travelTime != rise)
            {
                Overrides.Set(__instance, "travelTime", rise);
                Plugin.Debug("Ascent 9: " + __instance.risingFieldType + " in " + __instance.requiredSegment
                             + " now rises in " + rise.ToString("F0") + " s.");
            }
        }
    }
}
