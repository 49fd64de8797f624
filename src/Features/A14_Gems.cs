/*
 * When Rules.Enabled(15) is true, writes new tuning values through Overrides.Set onto the actions
 * of gem and amulet items and onto the afflictions they carry. Prepare applies every tuner to the
 * matching components of one item. Harmony prefixes run the same tuners again before each
 * RunAction, and before the healing gem's FeederAction, so an item that never went through Prepare
 * still acts with the new values. Each tuner checks On again itself, so calling it while the
 * feature is off changes nothing.
 */
using HarmonyLib;
using Peak;
using Peak.Afflictions;
using UltimateAscent.Core;
using UnityEngine;
using Action_CloneSelectedItem = Peak.Action_CloneSelectedItem;
using Action_HealingGem = Peak.Action_HealingGem;
using Action_SuperJumpAmulet = Peak.Action_SuperJumpAmulet;

namespace UltimateAscent.Features
{
    static class A14_Gems
    {
        internal const float TenacitySeconds = 8f;

        static bool On => Rules.Enabled(15);
        /// <summary>
        /// Turns whole points into a fraction plus 0.0001; for example 15 gives 0.1501.
        /// </summary>
        static float Points(int points) => points / 100f + 0.0001f;

        /// <summary>
        /// Does nothing for a null item or when the feature is off; otherwise tunes every component
        /// of each handled action type.
        /// </summary>
        internal static void Prepare(Item item)
        {
            if (!On || item == null) return;
            foreach (Action_SuperJumpAmulet amulet
                in item.GetComponents<Action_SuperJumpAmulet>()) TuneInitiative(amulet);
            foreach (Action_ApplyAffliction apply
                in item.GetComponents<Action_ApplyAffliction>()) TuneAmbition(apply);
            foreach (Action_ModifyStatus status
                in item.GetComponents<Action_ModifyStatus>()) TuneAmbitionCost(status);
            foreach (Action_HealingGem gem in item.GetComponents<Action_HealingGem>()) Tune(gem);
            foreach (Action_CloneSelectedItem clone
                in item.GetComponents<Action_CloneSelectedItem>()) TuneGenerosity(clone);
        }

        static void TuneInitiative(Action_SuperJumpAmulet amulet)
        {
            if (!On) return;
            Overrides.Set(amulet, "petrifyPerUse", Points(15));
            // The radius and low-gravity time are set only when the amulet's affliction is
            // Affliction_MassSuperJump; any other affliction is left as it is.
            if (amulet.affliction is Affliction_MassSuperJump affliction)
            {
                Overrides.Set(affliction, "radius", 6f);
                Overrides.Set(affliction, "lowGravTime", 2f);
            }
        }

        static void TuneAmbition(Action_ApplyAffliction apply)
        {
            if (!On) return;
            if (apply.affliction is Affliction_RadiateInfiniteStam ambition)
                Overrides.Set(ambition, "totalTime", 6f);
        }

        static void TuneAmbitionCost(Action_ModifyStatus status)
        {
            // Only positive InfiniteStamina changes on objects that also have an AmuletBase are
            // tuned. Their amount becomes Points(35), which is 0.3501.
            if (!On || status.statusType != CharacterAfflictions.STATUSTYPE.InfiniteStamina
                || status.changeAmount <= 0f
                || status.GetComponent<AmuletBase>() == null) return;
            Overrides.Set(status, "changeAmount", Points(35));
        }

        static void Tune(Action_HealingGem gem)
        {
            if (!On) return;
            // Each affliction is set only if present, but the gem's own three fields are always
            // written.
            if (gem.healingAffliction != null)
                Overrides.Set(gem.healingAffliction, "maxHealing", 0.4f);
            if (gem.invincibilityAffliction != null)
                Overrides.Set(gem.invincibilityAffliction, "totalTime", TenacitySeconds);
            Overrides.Set(gem, "healingToPetrifyRatio", 1.5f);
            // Gives a minimum of 0.2001 and a maximum of 0.6001.
            Overrides.Set(gem, "minPetrify", Points(20));
            Overrides.Set(gem, "maxPetrify", Points(60));
        }

        static void TuneGenerosity(Action_CloneSelectedItem clone)
        {
            if (!On) return;
            // These are plain integers, not passed through Points as the other petrify values are.
            Overrides.Set(clone, "petrify", 35);
            Overrides.Set(clone, "petrifyMystical", 60);
        }

        /// <summary>
        /// Runs before each use, so the values are in place even for items Prepare never saw.
        /// </summary>
        [HarmonyPatch(typeof(Action_SuperJumpAmulet), "RunAction")]
        static class Initiative { static void Prefix(Action_SuperJumpAmulet __instance) => TuneInitiative(__instance); }

        [HarmonyPatch(typeof(Action_ApplyAffliction), "RunAction")]
        static class Ambition { static void Prefix(Action_ApplyAffliction __instance) => TuneAmbition(__instance); }

        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        static class AmbitionCost { static void Prefix(Action_ModifyStatus __instance) => TuneAmbitionCost(__instance); }

        [HarmonyPatch(typeof(Action_HealingGem), "RunAction")]
        static class Tenacity { static void Prefix(Action_HealingGem __instance) => Tune(__instance); }

        /// <summary>
        /// The feeder path is tuned too, so the gem uses the same values however its action is
        /// triggered.
        /// </summary>
        [HarmonyPatch(typeof(Action_HealingGem), "FeederAction")]
        static class TenacityCost { static void Prefix(Action_HealingGem __instance) => Tune(__instance); }

        [HarmonyPatch(typeof(Action_CloneSelectedItem), "RunAction")]
        static class Generosity { static void Prefix(Action_CloneSelectedItem __instance) => TuneGenerosity(__instance); }
    }
}
