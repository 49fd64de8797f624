/*
 * Replaces the game's own poison infliction for certain foods with a gradual, exact dose, and pins
 * the amounts a few other berries give. When the local character eats a food listed in Totals, the
 * game's poison action is skipped and a Meal is queued instead. Tick then feeds that meal's total
 * in along a linear ramp through ExactStatus, which carries rounding remainders between calls.
 * TryExact supplies the ModifyStatus patch with a raw amount that the AddStatus boost in
 * A15_StrongerAilments scales back to a fixed target, and the patch restores the item's own amount
 * afterwards. Cures clear the queue, except when the poison clear happens inside
 * UpdateNormalStatuses, which a thread-local counter detects.
 */
using System.Collections.Generic;
using HarmonyLib;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    internal static class A15_FoodPoison
    {
        const CharacterAfflictions.STATUSTYPE Poison = CharacterAfflictions.STATUSTYPE.Poison;
        const CharacterAfflictions.STATUSTYPE Spores = CharacterAfflictions.STATUSTYPE.Spores;
        const string GreenKingberry = "Green Kingberry";
        const float GreenKingberryPoison = 0.35f;
        const string Shroomberry = "Shroomberry";
        const float ShroomberrySpores = 0.15f;
        const string Napberry = "Napberry";
        const float NapberryDrowsiness = 2f;
        const string Scorchberry = "Scorchberry";
        const float ScorchberryHeat = 0.8f;
        /// <summary>
        /// Total poison each listed food delivers over its infliction time, keyed by the name
        /// NameOf returns; foods not listed keep the game's own poison action.
        /// </summary>
        static readonly Dictionary<string, float> Totals = new Dictionary<string, float>
        {
            { "Button Shroom", 1.5f },
            { "Cluster Shroom", 0.75f },
            { "Bugle Shroom", 1.2f },
            { "Green Crispberry", 0.4f },
            { "Yellow Kingberry", 1.5f },
            { "Pink Berrynana", 1f }
        };
        /// <summary>
        /// Pending doses for the local character, shared by Tick, the PoisonousFood prefix and the
        /// cure postfixes.
        /// </summary>
        static readonly List<Meal> meals = new List<Meal>();
        /// <summary>
        /// Only ever grows, so each meal gets its own ExactStatus source key and meals do not share
        /// a rounding carry-over.
        /// </summary>
        static int mealCount;
        /// <summary>
        /// Per-thread depth counter raised around UpdateNormalStatuses; nonzero means a poison
        /// clear is happening inside that update rather than through a cure.
        /// </summary>
        [System.ThreadStatic]
        static int recovering;

        /// <summary>
        /// given is the cumulative amount already handed to ExactStatus, so each tick adds only the
        /// gap up to the ramp value.
        /// </summary>
        sealed class Meal
        {
            internal string source;
            internal float eatenAt;
            internal float delay;
            internal float duration;
            internal float total;
            internal float given;
        }

        static bool On => Rules.Enabled(Flag.Overheat);
        internal static bool Recovering => recovering > 0;

        internal static void Reset()
        {
            meals.Clear();
        }

        /// <summary>
        /// Prefers the UI display name and falls back to the object name; a null item yields an
        /// empty string, which matches no table entry.
        /// </summary>
        static string NameOf(Item item)
        {
            if (item == null)
            {
                return "";
            }
            return item.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName)
                ? item.UIData.itemName
                : item.name;
        }

        internal static void Tick()
        {
            if (meals.Count == 0)
            {
                return;
            }
            Character local = Character.localCharacter;
            // Meals left over while the rule is off, or the local character is missing or dead,
            // are dropped rather than delivered later.
            if (!On || local == null || local.data.dead)
            {
                meals.Clear();
                return;
            }
            float now = Time.time;
            // Iterates backwards so RemoveAt leaves the indices still to be visited valid.
            for (int i = meals.Count - 1; i >= 0; i--)
            {
                Meal meal = meals[i];
                // Stays at or below zero until the action's delay has passed since eating.
                float elapsed = now - meal.eatenAt - meal.delay;
                if (elapsed <= 0f)
                {
                    continue;
                }
                // Linear ramp example: a Button Shroom (1.5) with a duration of 10 is due 0.6 at
                // elapsed 4; if 0.45 was already given, 0.15 goes to ExactStatus, which applies
                // whole 0.025 steps and carries any remainder.
                float due = meal.total * Mathf.Clamp01(elapsed / meal.duration);
                if (due > meal.given)
                {
                    ExactStatus.Add(local.refs.afflictions, Poison, due - meal.given, meal.source);
                    meal.given = due;
                }
                // Removal waits for the full duration, so the last tick clamps to 1 and tops up to
                // exactly the total.
                if (elapsed >= meal.duration)
                {
                    meals.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// total is zero whenever this returns false.
        /// </summary>
        internal static bool TryTotal(Item item, out float total)
        {
            total = 0f;
            return On && Totals.TryGetValue(NameOf(item), out total);
        }

        /// <summary>
        /// Only positive changes are retargeted. The returned amount comes from Raw, so once
        /// AddStatus multiplies it by the status factor the character receives the constant target,
        /// for example 0.35 poison for a Green Kingberry. Shroomberry matches any name ending with
        /// that word.
        /// </summary>
        internal static bool TryExact(Action_ModifyStatus action, out float amount)
        {
            amount = 0f;
            if (!On || action == null || action.changeAmount <= 0f)
            {
                return false;
            }
            string name = NameOf(action.item);
            if (action.statusType == Poison && name == GreenKingberry)
            {
                amount = A15_StrongerAilments.Raw(Poison, GreenKingberryPoison);
                return true;
            }
            if (action.statusType == Spores && name.EndsWith(Shroomberry, System.StringComparison.Ordinal))
            {
                amount = A15_StrongerAilments.Raw(Spores, ShroomberrySpores);
                return true;
            }
            if (action.statusType == CharacterAfflictions.STATUSTYPE.Drowsy && name == Napberry)
            {
                amount = A15_StrongerAilments.Raw(CharacterAfflictions.STATUSTYPE.Drowsy, NapberryDrowsiness);
                return true;
            }
            if (action.statusType == CharacterAfflictions.STATUSTYPE.Hot && name == Scorchberry)
            {
                amount = A15_StrongerAilments.Raw(CharacterAfflictions.STATUSTYPE.Hot, ScorchberryHeat);
                return true;
            }
            return false;
        }

        [HarmonyPatch(typeof(Action_InflictPoison), nameof(Action_InflictPoison.RunAction))]
        static class PoisonousFood
        {
            /// <summary>
            /// Returning false skips the game's poison action only for listed foods eaten by the
            /// local character; everything else runs unchanged.
            /// </summary>
            static bool Prefix(Action_InflictPoison __instance)
            {
                Character character = __instance.character;
                if (!On || character == null || !character.IsLocal)
                {
                    return true;
                }
                string name = NameOf(__instance.item);
                float total;
                if (!Totals.TryGetValue(name, out total))
                {
                    return true;
                }
                mealCount++;
                // The duration is floored at 0.1, so Tick never divides by zero when the
                // infliction is instant.
                meals.Add(new Meal
                {
                    source = "meal " + mealCount,
                    eatenAt = Time.time,
                    delay = __instance.delay,
                    duration = Mathf.Max(0.1f, __instance.inflictionTime),
                    total = total
                });
                return false;
            }
        }

        [HarmonyPatch(typeof(Action_ModifyStatus), nameof(Action_ModifyStatus.RunAction))]
        static class ExactFood
        {
            /// <summary>
            /// __state holds the original amount only when it was replaced, which tells the
            /// finalizer whether to restore it.
            /// </summary>
            static void Prefix(Action_ModifyStatus __instance, out float? __state)
            {
                __state = null;
                float amount;
                if (TryExact(__instance, out amount))
                {
                    __state = __instance.changeAmount;
                    __instance.changeAmount = amount;
                }
            }

            /// <summary>
            /// Runs even when RunAction throws, so the item's configured amount is put back; the
            /// exception is passed on unchanged.
            /// </summary>
            static System.Exception Finalizer(Action_ModifyStatus __instance, float? __state,
                System.Exception __exception)
            {
                if (__state.HasValue)
                {
                    __instance.changeAmount = __state.Value;
                }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.UpdateNormalStatuses))]
        static class NaturalRecovery
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix()
            {
                recovering++;
            }

            /// <summary>
            /// Decremented in a finalizer, so an exception inside the update cannot leave the
            /// counter raised.
            /// </summary>
            static System.Exception Finalizer(System.Exception __exception)
            {
                recovering--;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.ClearPoisonAfflictions))]
        static class Cured
        {
            /// <summary>
            /// Cures of the local character cancel pending meals, while clears made during
            /// UpdateNormalStatuses leave them running.
            /// </summary>
            static void Postfix(CharacterAfflictions __instance)
            {
                if (recovering == 0 && __instance.character != null && __instance.character.IsLocal)
                {
                    meals.Clear();
                }
            }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.ClearAllAfflictions))]
        static class AllCleared
        {
            /// <summary>
            /// Unlike Cured, this drops the meals whatever the recovery counter says.
            /// </summary>
            static void Postfix(CharacterAfflictions __instance)
            {
                if (__instance.character != null && __instance.character.IsLocal)
                {
                    meals.Clear();
                }
            }
        }
    }
}
