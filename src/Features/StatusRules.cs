using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using static CharacterAfflictions.STATUSTYPE;

namespace UltimateAscent.Features;

[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.UpdateNormalStatuses))]
internal static class StatusRecovery // StatusRules.cs
{
    /// <summary>
    /// InjuryWorsening is per second: 0.00033333 × 60 ≈ 0.02 a minute.
    /// </summary>
    const float SlowHeatRecovery = 0.005f,
                SlowDrowsyRecovery = 0.01f,
                DayDrowsyRecovery = 0.02f,
                InjuryWorsening = 0.00033333f;

    // The game's rates, slowed in the Gloom, the Citadel and the Volcano, set by
    // day and night, and scaled by NadirRules.RecoveryShare.
    internal static float DrowsyRate(float game)
    {
        var slow = Core.Rules.Enabled(16) && (Core.Map.InGloom || Core.Map.InCitadel);
        // With rule 22 on and a DayNightManager present, drowsiness never recovers at night; by
        // day it recovers 0.01 in the Gloom or Citadel and 0.02 elsewhere.
        return (Core.Rules.Enabled(22) && DayNightManager.instance != null
            ? Core.Map.IsNight ? 0f : slow ? SlowDrowsyRecovery : DayDrowsyRecovery
            : slow ? SlowDrowsyRecovery : game)
            * NadirRules.RecoveryShare;
    }
    internal static float HeatRate(float game) =>
        (Core.Rules.Enabled(16) && Core.Map.InVolcano ? SlowHeatRecovery : game) * NadirRules.RecoveryShare;

    // The game's own rates are remembered per afflictions, so each update scales
    // those and not the values it set before.
    readonly static ConditionalWeakTable<CharacterAfflictions, GameRates> gameRates = new();

    static void Prefix(CharacterAfflictions __instance, out float? __state)
    {
        __state = null;
        // Rates are captured on the first update only, before this prefix has changed them.
        var rates = gameRates.GetValue(__instance, afflictions => new GameRates(afflictions));
        __instance.drowsyReductionPerSecond = DrowsyRate(rates.drowsy);
        __instance.hotReductionPerSecond = HeatRate(rates.hot);
        __instance.poisonReductionPerSecond = rates.poison * NadirRules.RecoveryShare;
        __instance.sporesReductionPerSecond = rates.spores * NadirRules.RecoveryShare;

        var character = __instance.character;
        // Only the owner blocks poison healing, worsens injuries and pulls by weight; the scaled
        // rates above are set on every client.
        if (!Core.Rules.Owns(character)) { return; }

        // While poison healing is blocked, poison does not recover in this update.
        if (A17_Hazards.PoisonHealingBlocked)
        {
            // The Finalizer puts this rate back even if the update throws, so the block lasts a
            // single update.
            __state = __instance.poisonReductionPerSecond;
            __instance.poisonReductionPerSecond = 0f;
        }

        if (!Core.Rules.Enabled(22)) { return; }

        // Injuries past a small amount keep worsening.
        if (__instance.GetCurrentStatus(Injury) > 0.02f)
            __instance.AddStatus(Injury, InjuryWorsening * Time.deltaTime, false);

        // Weight pulls down a climber who is not climbing and not settled on the ground.
        var weight = __instance.GetCurrentStatus(Weight);
        // Weight 0.5 on a 0.02 s frame takes 1 off the hip's upward speed, 50 per second.
        if (weight > 0f && !character.data.isClimbing && character.data.groundedFor < 0.5f)
            character.GetBodypart(BodypartType.Hip).rig.linearVelocity -= Vector3.up * weight * 100f * Time.deltaTime;
    }

    static Exception? Finalizer(CharacterAfflictions __instance, float? __state, Exception? __exception)
    {
        if (__state is float poison) __instance.poisonReductionPerSecond = poison;
        return __exception;
    }

    private sealed class GameRates(CharacterAfflictions afflictions)
    {
        internal readonly float drowsy = afflictions.drowsyReductionPerSecond;
        internal readonly float hot = afflictions.hotReductionPerSecond;
        internal readonly float poison = afflictions.poisonReductionPerSecond;
        internal readonly float spores = afflictions.sporesReductionPerSecond;
    }
}

// While a rule that rewinds statuses is on, SetAll writes each valid status
// straight into the current statuses and clears its pending increments and
// decrements.
[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SetAll))]
internal static class StatusReplication // StatusRules.cs
{
    /// <summary>
    /// Counters are per thread, and SetAll calls may nest.
    /// </summary>
    [ThreadStatic] static int depth, restoring;

    // True while SetAll or ApplyStatusesFromFloatArray runs.
    internal static bool Active => depth > 0 || restoring > 0;
    static bool Relevant => Core.Rules.Enabled(15) || Core.Rules.Enabled(Core.Flag.Overheat) || Core.Rules.Enabled(17);

    static void Prefix(out bool __state)
    {
        __state = Relevant;
        // depth only grows when __state is true, and the Finalizer only shrinks it then, so the
        // count stays balanced.
        if (__state) depth++;
    }

    static void Postfix(CharacterAfflictions __instance, float[] statuses, bool __state)
    {
        // An array of another length writes nothing.
        if (!__state || statuses == null || statuses.Length != __instance.currentStatuses.Length) { return; }
        // At most the first 12 statuses are written.
        for (var status = 0; status < Math.Min(12, statuses.Length); status++)
        {
            var value = statuses[status];
            // NaN, infinite or negative entries leave that status as it is.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f) continue;
            __instance.currentStatuses[status] = value;
            // Pending changes are cleared so the next update does not move the written value.
            __instance.currentIncrementalStatuses[status] = 0f;
            __instance.currentDecrementalStatuses[status] = 0f;
        }
    }

    static Exception? Finalizer(Exception? __exception, bool __state)
    {
        if (__state) depth--;
        return __exception;
    }

    // Statuses applied from the network count as restoring while they run.
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.ApplyStatusesFromFloatArray))]
    internal static class Restore
    {
        static void Prefix() => restoring++;
        /// <summary>
        /// Runs even when the method throws, so restoring never stays raised.
        /// </summary>
        static Exception? Finalizer(Exception? __exception) { restoring--; return __exception; }
    }
}
