/*
 * Multiplies positive status gains for an owned character by a per-type factor while the rule is
 * on, and offers ways to bypass or pre-divide that boost. The AddStatus prefix scales the amount
 * unless the thread-local Unboosted counter is raised, cold is being added while Night is raised
 * during UpdateNormalStatuses, or Compat.Tfa.Causing is set. Raw divides by the factor, so callers
 * can name the final amount they want. AddUnboosted and the HotSun patch raise Unboosted to skip
 * the boost entirely. ExactStatus rounds requested amounts down to 0.025 steps and keeps the
 * remainder per source and status type for the next call.
 */
using System.Collections.Generic;
using HarmonyLib;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    internal static class A15_StrongerAilments
    {
        internal const float ColdFactor = 1.30f;
        internal const float DrowsyFactor = 1.30f;
        internal const float HeatFactor = 1.50f;
        internal const float SporesFactor = 1.65f;
        internal const float PoisonFactor = 1.75f;
        internal const float Step = 0.025f;

        /// <summary>
        /// Per-thread depth counters, kept balanced by try/finally and Harmony finalizers even when
        /// the wrapped call throws.
        /// </summary>
        [System.ThreadStatic]
        internal static int Unboosted;
        [System.ThreadStatic]
        internal static int Night;

        internal static float Factor(CharacterAfflictions.STATUSTYPE type)
        {
            return Rules.Enabled(Flag.Overheat) ? FullFactor(type) : 1f;
        }

        /// <summary>
        /// Rescales a value tuned for the full factor to the current one: with the rule off, 1.75
        /// of poison becomes 1.0; with it on, the value is unchanged.
        /// </summary>
        internal static float FromAscent15(CharacterAfflictions.STATUSTYPE type, float value)
        {
            return value * Factor(type) / FullFactor(type);
        }

        internal static float FullFactor(CharacterAfflictions.STATUSTYPE type)
        {
            switch (type)
            {
                case CharacterAfflictions.STATUSTYPE.Cold:
                    return ColdFactor;
                case CharacterAfflictions.STATUSTYPE.Drowsy:
                    return DrowsyFactor;
                case CharacterAfflictions.STATUSTYPE.Hot:
                    return HeatFactor;
                case CharacterAfflictions.STATUSTYPE.Poison:
                    return PoisonFactor;
                case CharacterAfflictions.STATUSTYPE.Spores:
                    return SporesFactor;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Inverse of the boost. For poison, a target of 0.35 gives 0.2001, which the prefix
        /// multiplies back to about 0.350175, slightly above the target.
        /// </summary>
        internal static float Raw(CharacterAfflictions.STATUSTYPE type, float target)
        {
            return target / Factor(type) + 0.0001f;
        }

        /// <summary>
        /// Same division as Raw, without the added margin.
        /// </summary>
        internal static float RawRate(CharacterAfflictions.STATUSTYPE type, float target)
        {
            return target / Factor(type);
        }

        /// <summary>
        /// With Unboosted raised, the prefix passes the amount through as given; finally lowers the
        /// counter even if AddStatus throws.
        /// </summary>
        internal static void AddUnboosted(CharacterAfflictions afflictions,
            CharacterAfflictions.STATUSTYPE type, float amount)
        {
            Unboosted++;
            try
            {
                afflictions.AddStatus(type, amount, false, true, true, false, false);
            }
            finally
            {
                Unboosted--;
            }
        }

        static void Prefix(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            // Zero or negative amounts, replicated status application, characters this client does
            // not own and a disabled rule all leave the amount untouched.
            if (amount <= 0f || StatusReplication.Active || !Rules.Owns(__instance.character) ||
                !Rules.Enabled(Flag.Overheat))
            {
                return;
            }
            if (Unboosted > 0 || (Night > 0 && statusType == CharacterAfflictions.STATUSTYPE.Cold))
            {
                return;
            }
            float factor = Factor(statusType);
            // A factor of 1 covers every type with no listed factor.
            if (factor == 1f || Compat.Tfa.Causing)
            {
                return;
            }
            amount = amount * factor;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.UpdateNormalStatuses))]
    static class NightColdUnboosted
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix()
        {
            // Lets the prefix leave cold added during UpdateNormalStatuses unboosted.
            A15_StrongerAilments.Night++;
        }

        static System.Exception Finalizer(System.Exception __exception)
        {
            A15_StrongerAilments.Night--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HotSun), "Update")]
    static class SunUnboosted
    {
        [HarmonyPriority(Priority.Last)]
        static void Prefix()
        {
            // Everything HotSun.Update adds goes through unboosted.
            A15_StrongerAilments.Unboosted++;
        }

        static System.Exception Finalizer(System.Exception __exception)
        {
            A15_StrongerAilments.Unboosted--;
            return __exception;
        }
    }

    // Adds a status exactly, carrying the fraction the 0.025 stepping cannot hold.
    internal static class ExactStatus
    {
        /// <summary>
        /// Sub-step remainders, keyed by source and status number, so separate sources round
        /// independently.
        /// </summary>
        static readonly Dictionary<string, float> owed = new Dictionary<string, float>();

        internal static void Reset()
        {
            owed.Clear();
        }

        internal static float Add(CharacterAfflictions afflictions,
            CharacterAfflictions.STATUSTYPE type, float target, string source)
        {
            if (afflictions == null || target <= 0f)
            {
                return 0f;
            }
            string key = source + "/" + (int)type;
            float carried;
            owed.TryGetValue(key, out carried);
            float total = carried + target;
            // The 0.0001 lets a total that divides to just under a whole number in float still
            // count that step. Example: a carry of 0.01 plus a target of 0.06 gives 0.07, which is
            // 2 steps; 0.05 is applied and 0.02 is kept for the next call.
            int steps = Mathf.FloorToInt(total / A15_StrongerAilments.Step + 0.0001f);
            if (steps > 0)
            {
                // Passes Raw of the stepped amount, so the AddStatus boost brings it back to steps
                // × Step.
                afflictions.AddStatus(type,
                    A15_StrongerAilments.Raw(type, steps * A15_StrongerAilments.Step),
                    false, true, true, false, false);
                total -= steps * A15_StrongerAilments.Step;
            }
            // Max keeps float error from storing a small negative remainder.
            owed[key] = Mathf.Max(0f, total);
            return steps * A15_StrongerAilments.Step;
        }
    }
}
