// Stand-in for the Effect Preview plug-in (cards showing what an item would do): only what src/Compat/EffectPreview.cs reaches by name.
// The calculators read the item's own actions (and the cloud a broken shroom leaves); Plugin.Register() installs it.

using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using Peak;
using UnityEngine;
using Status = CharacterAfflictions.STATUSTYPE;

namespace EffectPreview
{
    [BepInPlugin("OnlyCook.EffectPreview", "Effect Preview", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Register() => Chainloader.Load<Plugin>();
    }
}

namespace EffectPreview.Preview
{
    // One card: the change to each status (below zero takes off), and what a use clears.
    public class ItemPreview
    {
        public readonly Dictionary<Status, float> Statuses = new Dictionary<Status, float>();
        public bool ClearsCurableStatusOnUse;
        public float PetrifyReductionOnUse;
        public Dictionary<Status, float> StatusRemovalCaps = new Dictionary<Status, float>();

        public void AddStatus(Status type, float amount)
        {
            Statuses.TryGetValue(type, out float before);
            Statuses[type] = before + amount;
        }
    }

    public static class ItemPreviewCalculator
    {
        public static ItemPreview Compute(Item item, Character character, Func<ItemAction, bool> isActive,
            bool includeStatuses, bool includeHunger, bool includeCures, bool includeInactive)
        {
            var preview = new ItemPreview();
            foreach (ItemAction action in item.GetComponentsInChildren<ItemAction>(includeInactive))
            {
                if (isActive != null ? !isActive(action) : !action.enabled)
                {
                    continue;
                }
                switch (action)
                {
                    case Action_ModifyStatus status when includeStatuses:
                        preview.AddStatus(status.statusType, status.changeAmount);
                        break;
                    case Action_InflictPoison poison when includeStatuses:
                        preview.AddStatus(Status.Poison, poison.poisonPerSecond * poison.inflictionTime);
                        break;
                    case Action_RestoreHunger food when includeHunger:
                        preview.AddStatus(Status.Hunger, -food.restorationAmount);
                        break;
                    case Action_ClearAllStatus when includeCures:
                        preview.ClearsCurableStatusOnUse = true;
                        break;
                }
            }
            return preview;
        }
    }

    // The card for the next cooking level: cooking takes raw poison away.
    public static class CookingPreviewCalculator
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool CanPreviewNextStage(Item item) => item != null && item.cooking != null;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Func<ItemAction, bool> BuildNextStageActiveOverride(ItemCooking cooking, int stage)
            => action => action.enabled && (stage == 0 || !(action is Action_InflictPoison));

        public static ItemPreview Compute(Item item, Character character)
        {
            if (!CanPreviewNextStage(item))
            {
                return null;
            }
            Func<ItemAction, bool> active = BuildNextStageActiveOverride(item.cooking, item.cooking.timesCookedLocal + 1);
            return ItemPreviewCalculator.Compute(item, character, active, true, true, true, false);
        }
    }

    // What an item goes on doing after use: each removal is held to its own amount.
    public static class TimedUsagePreviewCalculator
    {
        public static void Compute(Item item, ItemPreview preview)
        {
            foreach (Action_ModifyStatus status in item.GetComponentsInChildren<Action_ModifyStatus>(true))
            {
                if (status.changeAmount < 0f)
                {
                    preview.StatusRemovalCaps[status.statusType] = -status.changeAmount;
                }
            }
            // What the cloud a broken shroom leaves takes off over its life.
            ShelfShroom shroom = item.GetComponent<ShelfShroom>();
            GameObject cloud = shroom != null ? shroom.instantiateOnBreak : null;
            RemoveAfterSeconds life = cloud != null ? cloud.GetComponentInChildren<RemoveAfterSeconds>(true) : null;
            foreach (StatusField field in life != null ? cloud.GetComponentsInChildren<StatusField>(true) : new StatusField[0])
            {
                if (field.statusAmountPerSecond < 0f)
                {
                    preview.StatusRemovalCaps[field.statusType] = -field.statusAmountPerSecond * life.seconds;
                }
            }
        }
    }

    // The fuel each item gives a jetpack, by item name, as the plug-in's table holds it.
    public static class JetpackFuelPreviewCalculator
    {
        public static readonly Dictionary<string, int> FuelByItem = new Dictionary<string, int>();

        public static int ComputeAddedFuel(Item item)
            => item != null && FuelByItem.TryGetValue(item.gameObject.name, out int fuel) ? fuel : 0;
    }

    // Lighting an unlit fire takes off this much petrification.
    public static class CampfirePreviewCalculator
    {
        public static float LightingPetrify = 0.2f;

        public static ItemPreview Compute(Campfire campfire)
            => new ItemPreview { PetrifyReductionOnUse = campfire != null && !campfire.Lit ? LightingPetrify : 0f };
    }

    public static class RitualDaggerPreviewCalculator
    {
        public static bool IsUsable(Item item) => item != null && item.GetComponent<RitualDaggerFeedBehavior>() != null;
    }

    // A clone's petrification, given in whole percent.
    public static class DynamicPetrifyPreview
    {
        public static float ComputeClone(Action_CloneSelectedItem action) => action.petrify / 100f;
    }

    // Eating a scout fills the eater.
    public static class CannibalismPreviewCalculator
    {
        public static ItemPreview Compute(Character eaten)
        {
            var preview = new ItemPreview();
            preview.AddStatus(Status.Hunger, -1f);
            return preview;
        }
    }

    // Opening luggage does nothing to the opener by itself.
    public static class LuggagePreviewCalculator
    {
        public static ItemPreview Compute(Luggage luggage) => new ItemPreview();
    }
}

namespace EffectPreview.Ui
{
    using EffectPreview.Preview;

    // The ghost bar over a status: how much of what there is (live) the card's item takes off.
    public static class GhostBarOverlay
    {
        public static void GetStatusPreview(ItemPreview preview, Status type, float live, out float decrease)
        {
            decrease = 0f;
            if (preview == null)
            {
                return;
            }
            if (preview.ClearsCurableStatusOnUse)
            {
                decrease = live;
                return;
            }
            if (preview.Statuses.TryGetValue(type, out float change) && change < 0f)
            {
                decrease = -change;
            }
            if (preview.StatusRemovalCaps.TryGetValue(type, out float cap))
            {
                decrease = Mathf.Min(decrease, cap);
            }
            decrease = Mathf.Min(decrease, live);
        }
    }
}
