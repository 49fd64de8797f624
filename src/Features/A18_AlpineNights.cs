using HarmonyLib;
using Peak;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Ascent 18: in the Alpine, the sky shows night through the first and last quarter of the day as well.
    /// </summary>
    internal static class A18_AlpineNights
    {
        // Seconds for the sky to ease into or out of the longer nights.
        private const float BlendSeconds = 3f;

        private static float blend;

        internal static void Reset() => blend = 0f;

        private static bool Wanted => Rules.Enabled(18) && Map.InAlpine;

        // Whether the clock is in the first or last quarter of the day while this ascent is wanted.
        internal static bool DarkQuarterNow(DayNightManager clock)
            => clock != null && Wanted && InDarkQuarter(clock.timeOfDay, clock.dayStart, clock.dayEnd);

        internal static bool InDarkQuarter(float time, float dayStart, float dayEnd)
        {
            var quarter = (dayEnd - dayStart) / 4f;
            // A day of zero or negative length has no dark quarters.
            if (quarter <= 0f) return false;
            time = Mathf.Repeat(time, 24f);
            return (time >= dayStart && time < dayStart + quarter) || (time >= dayEnd - quarter && time < dayEnd);
        }

        // The hour the sky is drawn at: the middle half of the day stretched over the whole day, the rest of
        // the clock squeezed into the night.
        internal static float SkyTime(float time, float dayStart, float dayEnd)
        {
            var day = dayEnd - dayStart;
            var night = 24f - day;
            if (day <= 0f || night <= 0f) return time;
            var quarter = day / 4f;
            var start = dayStart + quarter;
            var end = dayEnd - quarter;
            time = Mathf.Repeat(time, 24f);
            if (time >= start && time < end) return dayStart + (time - start) * day / (end - start);
            var rest = Mathf.Repeat(time - end, 24f);
            // Day 6 to 18: hours 9 to 15 draw as 6 to 18; 15 draws as 18, 18 as 20, and 9 wraps to
            // 6, so the sky never jumps.
            return Mathf.Repeat(dayEnd + rest * night / (night + 2f * quarter), 24f);
        }

        // UpdateCycle draws the sky at the shifted hour; the real hour is put back afterwards, so the run's
        // clock carries on unchanged.
        [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
        private static class Sky
        {
            private static void Prefix(DayNightManager __instance, out float? __state)
            {
                __state = null;
                if (!Application.isPlaying) return;
                // Eases fully over three seconds, and keeps running when not wanted so the sky
                // eases back.
                blend = Mathf.MoveTowards(blend, Wanted ? 1f : 0f, Time.deltaTime / BlendSeconds);
                if (blend <= 0f) return;
                var realTime = __instance.timeOfDay;
                var renderedTime = SkyTime(realTime, __instance.dayStart, __instance.dayEnd);
                // DeltaAngle on hours times 15 gives the shortest signed gap, within 12 hours, so
                // blending goes the short way round midnight: real 23, drawn 1 gives +2, not -22.
                var offset = Mathf.DeltaAngle(realTime * 15f, renderedTime * 15f) / 15f;
                __state = realTime;
                __instance.timeOfDay = Mathf.Repeat(realTime + offset * blend, 24f);
            }
            private static System.Exception Finalizer(DayNightManager __instance, float? __state, System.Exception __exception)
            {
                // Restored even if UpdateCycle throws.
                if (__state != null) __instance.timeOfDay = __state.Value;
                return __exception;
            }
        }
    }
}
