/*
 * Rewrites an item's action and affliction values to the ascent-adjusted ones while a preview
 * measures it, then puts them back. Begin and End share a depth count, so only the outermost Begin
 * changes anything and only the matching End restores. Each change goes through Set, which records
 * an undo step in the shared list before writing. Apply walks the ItemActions on the item and its
 * children and dispatches by type, with Landed handling status changes and Affliction handling
 * afflictions. Weight mode also rewrites the carry weight and fills in a missing drowsy
 * affliction.
 */
using System;
using System.Collections.Generic;
using Peak;
using Peak.Afflictions;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;

namespace UltimateAscent.Compat;

// Sets an item's numbers to what the ascents make of them while it is measured,
// and puts every changed value back once the outermost measurement ends.
internal static class ItemFigures
{
    /// <summary>
    /// Nesting count shared by all callers; a non-zero value means a measurement is under way and
    /// the undo list belongs to it.
    /// </summary>
    static int depth;

    /// <summary>
    /// Undo steps kept in the order the changes were made; Restore runs them backwards.
    /// </summary>
    static readonly List<Action> undo = new();

    internal static void Begin(Item item, bool weight = false)
    {
        // The count rises even when nothing is applied, so every End can still lower it.
        ++depth;
        bool rules = Rules.InExtraAscent;
        // Nested calls, a null item, and a call with neither ascent rules nor weight change
        // nothing.
        if (depth > 1 || item == null || (!rules && !weight)) return;
        try
        {
            Apply(item, weight, rules);
            if (weight) CrashForItemStats(item);
        }
        catch (Exception error)
        {
            // A failure part way immediately restores what was already changed. The depth stays
            // raised until End, whose Restore then finds an empty list.
            Restore();
            Plugin.Log.LogWarning("Could not show " + item.gameObject.name + "'s numbers for this ascent: " + error.Message);
        }
    }

    internal static void End()
    {
        // An End with no matching Begin is ignored, so the depth never goes below zero.
        if (depth == 0) return;
        --depth;
        if (depth == 0) Restore();
    }

    static void Restore()
    {
        // Running backwards means that if one value was set twice, its first original value is
        // written last.
        for (int i = undo.Count - 1; i >= 0; i--)
        {
            // Each step is caught on its own so that one failing restore does not stop the rest.
            try { undo[i](); }
            catch (Exception error) { Plugin.Log.LogWarning("Could not put an item's own number back: " + error.Message); }
        }
        undo.Clear();
    }

    static void Set(float current, float value, Action<float> set)
    {
        // An unchanged value records no undo step, so Restore touches only what really changed.
        if (current == value) return;
        undo.Add(() => set(current));
        set(value);
    }

    static void CrashForItemStats(Item item)
    {
        // Only components on the item itself are searched here, unlike Apply, which also includes
        // children.
        foreach (Action_ApplyAffliction applied in item.GetComponents<Action_ApplyAffliction>())
        {
            Affliction affliction = applied.affliction;
            // A rush with no drowsy affliction gets one with zero rate and zero time for the
            // measurement; the undo step sets it back to null.
            if (affliction is Affliction_InfiniteStamina rush && rush.drowsyAffliction == null)
            {
                undo.Add(() => rush.drowsyAffliction = null);
                rush.drowsyAffliction = new Affliction_AdjustDrowsyOverTime(0f, 0f);
            }
        }
    }

    static void Apply(Item item, bool weight, bool rules)
    {
        if (weight)
        {
            int real = item.carryWeight;
            // Example: a carryWeight of 2, a CarryWeight of 5 and a modifier of 1 give 4, which is
            // written to the field and later undone back to 2. When the two are equal, nothing is
            // recorded.
            int carried = item.CarryWeight - Ascents.itemWeightModifier;
            if (real != carried) undo.Add(() => item.carryWeight = real);
            if (real != carried) item.carryWeight = carried;
        }
        // Weight-only measurement stops here, before any ascent rule is applied.
        if (!rules) return;

        bool worse = Rules.Enabled(15);
        bool stronger = Rules.Enabled(Flag.Overheat);
        string name = A14_Items.NameOf(item);
        A14_Gems.Prepare(item);
        // The true argument includes inactive children.
        foreach (ItemAction action in item.GetComponentsInChildren<ItemAction>(true))
        {
            switch (action)
            {
                case Action_RestoreHunger food:
                    if (!worse) break;
                    // Ticks restore no hunger at all; other food restores FoodShare of its amount.
                    Set(food.restorationAmount, A14_WorseItems.Ticks.IsTick(item) ? 0f : food.restorationAmount * A14_WorseItems.FoodShare, v => food.restorationAmount = v);
                    break;
                case Action_ModifyStatus status:
                    // Status changes are rewritten without the rule-15 check; Landed decides by
                    // sign and type.
                    Set(status.changeAmount, Landed(status, item), v => status.changeAmount = v);
                    break;
                case Action_GiveExtraStamina extra:
                    if (!worse) break;
                    Set(extra.amount, extra.amount * A14_WorseItems.ExtraStaminaShare, v => extra.amount = v);
                    break;
                case Action_InflictPoison poison:
                    if (ToxicDrink.ShowsPoison(poison))
                    {
                        // The toxic drink's rate is its current total spread over its duration,
                        // and the stronger-ailment branch below is skipped.
                        Set(poison.poisonPerSecond, ToxicDrink.PoisonNow / ToxicDrink.PoisonSeconds, v => poison.poisonPerSecond = v);
                        break;
                    }
                    // A zero or negative infliction time is skipped, which also keeps the
                    // divisions below from using it.
                    if (!stronger || poison.inflictionTime <= 0f) break;
                    float total = A15_FoodPoison.TryTotal(item, out float foodTotal)
                        ? foodTotal
                        : poison.poisonPerSecond * poison.inflictionTime * A15_StrongerAilments.Factor(CharacterAfflictions.STATUSTYPE.Poison);
                    // Example: 0.02 per second over 10 seconds with a factor of 1.5 totals 0.3,
                    // which is written back as 0.03 per second.
                    Set(poison.poisonPerSecond, total / poison.inflictionTime, v => poison.poisonPerSecond = v);
                    break;
                case Action_ApplyAffliction given:
                    Affliction(given.affliction, name, worse, stronger, item);
                    if (given.extraAfflictions != null)
                        foreach (Affliction extra in given.extraAfflictions)
                            Affliction(extra, name, worse, stronger, item);
                    break;
            }
        }
    }

    static float Landed(Action_ModifyStatus status, Item item)
    {
        CharacterAfflictions.STATUSTYPE type = status.statusType;
        float amount = status.changeAmount;
        // A positive amount adds a status. An exact food-poison value replaces it when one is
        // found, then the stronger-ailment factor scales it, so 0.1 with a factor of 1.5 shows
        // 0.15.
        if (amount > 0f)
        {
            float exact;
            if (A15_FoodPoison.TryExact(status, out exact)) amount = exact;
            return amount * A15_StrongerAilments.Factor(type);
        }
        // A tick's hunger cure is removed entirely under rule 15. Every other negative or zero
        // amount is scaled by CureScale.
        if (amount < 0f && type == CharacterAfflictions.STATUSTYPE.Hunger
            && Rules.Enabled(15) && A14_WorseItems.Ticks.IsTick(item)) return 0f;
        return amount * A14_WorseItems.CureScale(status);
    }

    static void Affliction(Affliction affliction, string name, bool worse, bool stronger, Item item)
    {
        // With rule 15 on, lollipop rushes and speed boosts, and an energy drink's speed boost,
        // get fixed durations.
        if (worse && name == CherryLollipop.ItemName && affliction is Affliction_InfiniteStamina or Affliction_FasterBoi)
            Set(affliction.totalTime, CherryLollipop.SecondsWorse, v => affliction.totalTime = v);
        if (worse && name == A14_Items.EnergyDrinkName && affliction is Affliction_FasterBoi)
            Set(affliction.totalTime, A14_Items.EnergyDrinkTime(item), v => affliction.totalTime = v);
        switch (affliction)
        {
            case Affliction_Invincibility invincible:
                if (worse && invincible.isFromMilk)
                    Set(invincible.totalTime, BurnedItems.CookedLevel(item) > 0 ? A14_Items.MilkSecondsCooked : A14_Items.MilkSeconds, v => invincible.totalTime = v);
                break;
            case Affliction_FasterBoi vigor:
                // The toxic drink's boost takes fixed time and speed values and breaks out before
                // the drowsiness scaling below.
                if (worse && name == ToxicDrink.ItemName)
                {
                    Set(vigor.totalTime, ToxicDrink.SecondsWorse, v => vigor.totalTime = v);
                    Set(vigor.moveSpeedMod, 2f, v => vigor.moveSpeedMod = v);
                    Set(vigor.climbSpeedMod, 2.5f, v => vigor.climbSpeedMod = v);
                    break;
                }
                if (!stronger) break;
                // The energy drink's crash is a fixed value; any other speed boost's drowsiness on
                // end is scaled by the stronger-ailment factor.
                float drowsyCost = name == A14_Items.EnergyDrinkName ? A14_Items.EnergyDrinkCrash
                    : vigor.drowsyOnEnd * A15_StrongerAilments.Factor(CharacterAfflictions.STATUSTYPE.Drowsy);
                Set(vigor.drowsyOnEnd, drowsyCost, v => vigor.drowsyOnEnd = v);
                break;
            case Affliction_InfiniteStamina stamina:
                // A big lollipop's follow-up drowsiness gets a fixed length and a rate that
                // spreads its total over that length. Any other rising follow-up is passed back
                // into this method and handled by the drowsy case.
                if (worse && stamina.drowsyAffliction is Affliction_AdjustDrowsyOverTime sugar && sugar.statusPerSecond > 0f)
                    if (A14_Items.IsBigLollipop(name))
                    {
                        Set(sugar.totalTime, A14_Items.LollipopDrowsySeconds, v => sugar.totalTime = v);
                        Set(sugar.statusPerSecond, A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Drowsy, A14_Items.LollipopDrowsiness) / A14_Items.LollipopDrowsySeconds,
                            v => sugar.statusPerSecond = v);
                    }
                    else Affliction(sugar, name, worse, stronger, item);
                else if (worse && name == WildFoods.WonderberryName && stamina.drowsyAffliction == null)
                    Set(((Affliction)stamina).totalTime, WildFoods.WonderberryRushWorse, v => ((Affliction)stamina).totalTime = v);
                break;
            case Affliction_AdjustDrowsyOverTime drowsy:
                // Only a rising drowsiness is scaled; a zero or falling rate is left alone.
                if (worse && drowsy.statusPerSecond > 0f)
                    Set(drowsy.statusPerSecond, A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Drowsy, drowsy.statusPerSecond), v => drowsy.statusPerSecond = v);
                break;
            case Affliction_AdjustColdOverTime cold:
                // Only the heat pack's warming time is changed.
                if (worse && name == A14_Items.HeatPackName)
                    Set(((Affliction)cold).totalTime, A14_Items.HeatPackSeconds, v => ((Affliction)cold).totalTime = v);
                break;
        }
    }
}
