/*
 * Adjusts the previews drawn by the separately loaded Effect Preview plugin so they show the
 * values the ascent rules produce. Each nested Harmony patch class finds its target by name
 * through Method, and is applied only when Present confirms that the plugin is loaded and that
 * Bind found the preview type's AddStatus method and three fields. The compute patches wrap the
 * plugin's calculation in ItemFigures.Begin and End, so the item's own numbers are rewritten only
 * while it is measured. Postfixes then add extra statuses or rewrite the returned preview. A
 * cure-all found on an item is recorded in partialCures and read back later by the status bar
 * patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Peak;
using Peak.Afflictions;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;

namespace UltimateAscent.Compat;

// Effect Preview: its cards are corrected to the numbers the ascents give.
internal static class EffectPreview
{
    internal const string Guid = "OnlyCook.EffectPreview";
    const string Ns = "EffectPreview.";

    static bool? present;

    /// <summary>
    /// The ??= stores the first answer, so the lookup and Bind run at most once. The &amp;&amp;
    /// skips Bind when the plugin isn't loaded. A failed Bind leaves this false, and since every
    /// Prepare below returns it, none of the patches is applied.
    /// </summary>
    internal static bool Present => present ??= Chainloader.PluginInfos.ContainsKey(Guid) && Bind();

    static bool Bind()
    {
        // Each lookup throws MissingMemberException on null, so one catch covers all four. A
        // failure part way can leave earlier fields set, but Present is then false and no patch
        // reads them.
        try
        {
            Type preview = AccessTools.TypeByName(Ns + "Preview.ItemPreview") ?? throw new MissingMemberException("ItemPreview");
            addStatus = AccessTools.Method(preview, "AddStatus",
                [typeof(CharacterAfflictions.STATUSTYPE), typeof(float)])
                ?? throw new MissingMemberException("ItemPreview.AddStatus");
            clearsCurable = AccessTools.Field(preview, "ClearsCurableStatusOnUse")
                ?? throw new MissingMemberException("ItemPreview.ClearsCurableStatusOnUse");
            petrifyReduction = AccessTools.Field(preview, "PetrifyReductionOnUse")
                ?? throw new MissingMemberException("ItemPreview.PetrifyReductionOnUse");
            removalCaps = AccessTools.Field(preview, "StatusRemovalCaps")
                ?? throw new MissingMemberException("ItemPreview.StatusRemovalCaps");
            return true;
        }
        catch (Exception error)
        {
            // Left unasked, the card shows the game's numbers: it alters nothing.
            Plugin.Log.LogWarning("Effect Preview changed; its previews show the game's numbers. " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// Looks up a type under the plugin's namespace prefix and returns null if it isn't found. With
    /// no parameter types the method is matched by name alone; otherwise it is matched by the exact
    /// signature.
    /// </summary>
    static MethodBase Method(string type, string name, params Type[] parameters)
    {
        Type found = AccessTools.TypeByName(Ns + type);
        return found == null ? null : parameters.Length == 0
            ? AccessTools.Method(found, name)
            : AccessTools.Method(found, name, parameters);
    }

    // The shared preview's fields: the status added on top, whether an existing one
    // is taken off, the petrify left beside it, and where each removal is held to.
    static MethodInfo addStatus;
    static FieldInfo clearsCurable;
    static FieldInfo petrifyReduction;
    static FieldInfo removalCaps;

    /// <summary>
    /// The game's own remedy cloud length in seconds, used by RemedyCloud as the divisor that turns
    /// this mod's cloud length into a share of each removal cap.
    /// </summary>
    const float GameRemedyCloudSeconds = 15f;

    /// <summary>
    /// Counts cooking previews in progress on this thread. While it is above zero, RuleExtras
    /// treats the item as cooked one level further than it is.
    /// </summary>
    [ThreadStatic]
    static int cookingDepth;

    /// <summary>
    /// Skips a null preview and a zero amount, so callers can pass a difference that may come to
    /// nothing. Otherwise the amount goes through the plugin's own AddStatus by reflection.
    /// </summary>
    static void Add(object preview, CharacterAfflictions.STATUSTYPE type, float amount)
    {
        if (preview != null && amount != 0f) addStatus.Invoke(preview, [type, amount]);
    }

    static void RuleExtras(Item item, object preview)
    {
        // Only an item with at least one enabled hunger-restoring action counts as food.
        // Everything else returns early, which includes skipping the scorpion check below.
        bool edible = false;
        foreach (Action_RestoreHunger restore in item.GetComponentsInChildren<Action_RestoreHunger>())
            edible |= restore.enabled;
        if (!edible) return;
        // Example: a raw egg (cooked level 0) outside cooking gives 0 and gets the raw-food
        // poison. The same egg inside a cooking preview gives 0 + 1 = 1 and gets none.
        bool uncooked = BurnedItems.CookedLevel(item) + (cookingDepth > 0 ? 1 : 0) == 0;
        string name = A14_Items.NameOf(item);
        if (uncooked && (name == A14_Items.EggName || A14_WorseItems.Ticks.IsTick(item)))
            Add(preview, CharacterAfflictions.STATUSTYPE.Poison, A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Poison, A14_Items.RawFoodPoison));
        else if (uncooked && name == A14_Items.MandrakeName)
            Add(preview, CharacterAfflictions.STATUSTYPE.Spores, A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Spores, A14_Items.MandrakeSpores));
        // Scorpion poison is added whatever the cooked level, on top of either raw case.
        if (item.GetComponent<Scorpion>() != null)
            Add(preview, CharacterAfflictions.STATUSTYPE.Poison, A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Poison, A14_WorseItems.ScorpionPoison));
    }

    /// <summary>
    /// Statuses that a partial cure-all may reduce in the status bar; any other type keeps the
    /// plugin's own figure.
    /// </summary>
    static readonly HashSet<CharacterAfflictions.STATUSTYPE> CurableStatuses = [
        CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Hunger,
        CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Poison,
        CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Hot,
        CharacterAfflictions.STATUSTYPE.Spores, CharacterAfflictions.STATUSTYPE.Web,
        CharacterAfflictions.STATUSTYPE.Petrify,
    ];

    // A cured-all affliction is skipped outright; the card records which here so the
    // gradual amount is still shown.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, PartialCure> partialCures = new();

    /// <summary>
    /// Holds the item's clear-all action so its exclusion lists can be read each time the status
    /// bar asks about a status.
    /// </summary>
    sealed class PartialCure
    {
        internal Action_ClearAllStatus action;
    }

    [HarmonyPatch]
    static class ItemNumbers
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.ItemPreviewCalculator", "Compute",
            [typeof(Item), typeof(Character), typeof(Func<ItemAction, bool>), typeof(bool), typeof(bool), typeof(bool), typeof(bool)]);

        /// <summary>
        /// Begin runs before Compute so the calculator reads the ascent-adjusted numbers; the
        /// Finalizer below undoes them.
        /// </summary>
        static void Prefix(Item item) => ItemFigures.Begin(item);

        static void Postfix(Item item, object __result)
        {
            // Applies only with ascent rule 15 on. The null checks cover a missing item and a
            // preview the calculator did not build.
            if (item == null || __result == null || !Rules.Enabled(15)) return;
            RuleExtras(item, __result);
            // Only when the plugin marks the item as clearing curable statuses is that flag turned
            // off and the first enabled clear-all action kept. The card then stops showing a full
            // clear, and PartialCureAll adds the capped amount instead.
            if (!(bool)clearsCurable.GetValue(__result)) return;
            foreach (Action_ClearAllStatus action in item.GetComponentsInChildren<Action_ClearAllStatus>())
                if (action.enabled)
                {
                    clearsCurable.SetValue(__result, false);
                    // ConditionalWeakTable.Add throws when the key is already present, so any
                    // earlier entry for this preview object is removed first.
                    partialCures.Remove(__result);
                    partialCures.Add(__result, new PartialCure { action = action });
                    break;
                }
        }

        /// <summary>
        /// A finalizer runs whether or not Compute threw, so End always pairs with the Begin in the
        /// Prefix. Returning the exception unchanged lets it propagate as before.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            ItemFigures.End();
            return __exception;
        }
    }

    [HarmonyPatch]
    static class PartialCureAll
    {
        static bool Prepare() => Present;

        static MethodBase TargetMethod() => Method("Ui.GhostBarOverlay", "GetStatusPreview");

        /// <summary>
        /// Harmony fills these arguments by matching the target's parameter names, so preview,
        /// type, live and decrease must keep those names.
        /// </summary>
        static void Postfix(object preview, CharacterAfflictions.STATUSTYPE type, ref float live, ref float decrease)
        {
            if (preview == null || !CurableStatuses.Contains(type) || !partialCures.TryGetValue(preview, out PartialCure cure)) return;
            Action_ClearAllStatus action = cure.action;
            // The action's own exclusion lists are honoured, so a status the cure-all would skip
            // gets no extra decrease.
            if (action == null || action.defaultExclusions.Contains(type)
                || (action.excludeCurse && type == CharacterAfflictions.STATUSTYPE.Curse)
                || action.otherExclusions.Contains(type)) return;
            // The added decrease is capped by what is live. With 0.3 live and a cure amount of
            // 0.5, 0.3 is added; with 0.8 live, 0.5 is added.
            decrease += Mathf.Min(live, A14_WorseItems.CureAllAmount(type));
        }
    }

    [HarmonyPatch]
    static class CookingNumbers
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.CookingPreviewCalculator", "Compute", [typeof(Item), typeof(Character)]);
        static void Prefix(Item item)
        {
            // The depth rises before Begin and falls only after End in the Finalizer, so nested
            // item calculations see it for the whole cooking calculation.
            ++cookingDepth;
            ItemFigures.Begin(item);
        }
        static Exception Finalizer(Exception __exception)
        {
            ItemFigures.End();
            --cookingDepth;
            return __exception;
        }
    }

    [HarmonyPatch]
    static class NoCookingStages
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.CookingPreviewCalculator", "CanPreviewNextStage", [typeof(Item)]);
        static void Postfix(ref bool __result)
        {
            if (__result && A17_HotCampfires.On) __result = false;
        }
    }

    [HarmonyPatch]
    static class CookingKeepsPoison
    {
        static bool Prepare() => Present;

        static MethodBase TargetMethod() => Method("Preview.CookingPreviewCalculator",
            "BuildNextStageActiveOverride", [typeof(ItemCooking), typeof(int)]);

        static void Postfix(ref Func<ItemAction, bool> __result)
        {
            // The result is copied to a local because a lambda cannot capture a ref parameter, and
            // the wrapper still has to call the plugin's predicate.
            Func<ItemAction, bool> next = __result;
            if (next == null || !Rules.Enabled(15)) return;
            // An action stays active in the next stage if the plugin says so, or if it is a
            // poisonous action that is enabled on an active object. The cooked stage's preview
            // therefore keeps its poison.
            __result = action => next(action)
                || (A14_WorseItems.Poisonous(action) && action.enabled && action.gameObject.activeInHierarchy);
        }
    }

    [HarmonyPatch]
    static class RemedyCloud
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.TimedUsagePreviewCalculator", "Compute");

        static void Postfix(Item item, object preview)
        {
            if (item == null || preview == null || !Rules.Enabled(15)) return;
            ShelfShroom shroom = item.GetComponentInChildren<ShelfShroom>(true);
            // Only a shelf shroom whose break spawns the remedy cloud, matched by an ordinal name
            // prefix, is changed.
            if (shroom == null || shroom.instantiateOnBreak == null || !shroom.instantiateOnBreak.name.StartsWith(A14_Items.RemedyCloudParent, StringComparison.Ordinal)) return;
            if (removalCaps.GetValue(preview) is Dictionary<CharacterAfflictions.STATUSTYPE, float> caps && caps.Count > 0)
            {
                // The share is this mod's cloud length over the game's, never above 1. A
                // 7.5-second cloud would give 0.5 and halve each cap, while a cloud of 15 seconds
                // or more leaves the caps as they are.
                float share = Mathf.Min(1f, A14_Items.RemedyCloudSeconds / GameRemedyCloudSeconds);
                // The keys are copied to a list first so the dictionary is written only after
                // enumerating its keys has finished.
                foreach (var status in new List<CharacterAfflictions.STATUSTYPE>(caps.Keys)) caps[status] *= share;
            }
        }
    }

    [HarmonyPatch]
    static class JetpackFuel
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.JetpackFuelPreviewCalculator", "ComputeAddedFuel", [typeof(Item)]);
        static void Postfix(ref int __result)
        {
            // Scales the added fuel and rounds to the nearest whole unit: 100 fuel with a share of
            // 0.4 becomes 40.
            if (Rules.Enabled(15)) __result = Mathf.RoundToInt(__result * A14_Items.JetpackFuelShare);
        }
    }

    [HarmonyPatch]
    static class CampfireNumbers
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.CampfirePreviewCalculator", "Compute", [typeof(Campfire)]);
        static void Postfix(object __result)
        {
            if (__result == null || !Rules.Enabled(17)) return;
            // With rule 17 on, the petrify taken off at a campfire is shown as at most 0.10; a
            // smaller value is kept.
            float petrify = (float)petrifyReduction.GetValue(__result);
            petrifyReduction.SetValue(__result, Mathf.Min(petrify, 0.10f));
        }
    }

    [HarmonyPatch]
    static class DaggerOnZombie
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.RitualDaggerPreviewCalculator", "IsUsable", [typeof(Item)]);
        static void Postfix(ref bool __result)
        {
            if (__result && ZombieDagger.AimedAtZombie) __result = false;
        }
    }

    [HarmonyPatch]
    static class MysticalClone
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.DynamicPetrifyPreview", "ComputeClone",
            [typeof(Action_CloneSelectedItem)]);

        static void Postfix(Action_CloneSelectedItem action, ref float __result)
        {
            // Only a clone that already costs petrify is looked at. The interaction raycast within
            // the action's range finds what is aimed at.
            if (__result <= 0f || action == null || Interaction.instance == null) return;
            Interaction.instance.DoInteractableRaycasts(out IInteractible target, action.range, false);
            // A mystical target uses the action's petrifyMystical, stored as a percentage, so 25
            // becomes 0.25.
            if (target is Item item && MysticalItems.CountsAsMystical(item))
                __result = action.petrifyMystical / 100f;
        }
    }

    [HarmonyPatch]
    static class CannibalismNumbers
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.CannibalismPreviewCalculator", "Compute");

        static void Postfix(object __result)
        {
            if (!Rules.Enabled(11)) return;
            // Only the difference between this mod's curse and the game's is added; Add skips it
            // when the two are equal.
            Add(__result, CharacterAfflictions.STATUSTYPE.Curse, A11_RuleZero.CannibalCurse - A11_RuleZero.GameCannibalCurse);
            Add(__result, CharacterAfflictions.STATUSTYPE.Poison, A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Poison, A11_RuleZero.CannibalPoison));
        }
    }

    [HarmonyPatch]
    static class LuggageNumbers
    {
        static bool Prepare() => Present;
        static MethodBase TargetMethod() => Method("Preview.LuggagePreviewCalculator", "Compute", [typeof(Luggage)]);

        static void Postfix(Luggage luggage, object __result)
        {
            // Only closed luggage is considered, and only when A21_PainfulLuggage.Pain reports a
            // cost; its injury and curse are then added.
            if (Rules.Enabled(21) && luggage != null && luggage.state == Luggage.LuggageState.Closed
                && A21_PainfulLuggage.Pain(luggage, out float injury, out float curse))
            {
                Add(__result, CharacterAfflictions.STATUSTYPE.Injury, injury);
                Add(__result, CharacterAfflictions.STATUSTYPE.Curse, curse);
            }
        }
    }
}
