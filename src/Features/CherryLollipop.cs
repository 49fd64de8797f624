using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Peak.Afflictions;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// A pink twin of THE BIG LOLLIPOP: a short spell of infinite stamina with an energy drink's
/// speed boost. Some of the lollipops the game spawns are swapped for it.
/// </summary>
internal static class CherryLollipop
{
    internal const string LollipopPrefab = "Lollipop";
    internal const string PrefabName = "UA_PinkLollipop";
    internal const string ItemName = "Cherry Lollipop";
    internal const string NameKey = "NAME_CHERRY LOLLIPOP";
    /// <summary>
    /// The id under which the copy is registered; IsCherry compares items by it.
    /// </summary>
    internal const ushort ItemId = 9004;

    /// <summary>The default share of spawned lollipops that are pink.</summary>
    internal const float Share = 0.5f;

    private const string EnergyDrinkPrefab = "Energy Drink";
    private const string TextureResource = "UltimateAscent.PinkLollipop.png";
    private const string IconResource = "UltimateAscent.PinkLollipop_icon.png";
    private const string LollipopMaterial = "M_Lollipop";

    /// <summary>How long both effects last; shorter when rule 15 is on.</summary>
    internal const float Seconds = 6f;
    internal const float SecondsWorse = 4f;

    /// <summary>The drowsiness added over the stamina effect's drowsy spell.</summary>
    internal const float ExtraDrowsiness = 0.2f;

    private static Item template;

    /// <summary>The item the other modules clone and compare against. Null when the mod is off.</summary>
    internal static Item Template => template;

    private static bool On => NewItems.Available;

    /// <summary>True for the pink lollipop.</summary>
    internal static bool IsCherry(Item item) => item != null && template != null && item.itemID == template.itemID;

    /// <summary>The effect length now: six seconds, four when rule 15 is on.</summary>
    internal static float SecondsNow => Rules.Enabled(15) ? SecondsWorse : Seconds;

    internal static void Build()
    {
        if(!ItemDatabase.TryGetItem(LollipopPrefab, out var original) || original == null)
        {
            Plugin.Log.LogWarning(
                $"The Big Lollipop is missing from the item database; the {ItemName} is not added.");
            return;
        }
        // The pink candy texture.
        var texture = ModItems.LoadTexture(TextureResource, "PinkLollipop", TextureWrapMode.Repeat);
        // Without the texture there is no item, and template stays null, so the swap and the
        // timing patch do nothing.
        if(texture == null) return;

        var item = ModItems.Copy(original, PrefabName);
        item.UIData.itemName = ItemName;
        // Re-dye the candy's material on this copy.
        var dyed = 0;
        foreach(var renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            var m = renderer.sharedMaterial;
            // A prefix match, so instance copies named after the material also qualify.
            if(m == null || !m.name.StartsWith(LollipopMaterial, StringComparison.Ordinal)) continue;
            // A new material, so the game's own lollipop keeps its look.
            var pink = new Material(m) { name = "M_CherryLollipop" };
            pink.SetTexture("_BaseTexture", texture);
            renderer.sharedMaterial = pink;
            dyed++;
        }
        // No candy was recoloured, so the copy is removed rather than registered unchanged.
        if(dyed == 0)
        {
            Plugin.Log.LogWarning($"The Big Lollipop's candy material was not found; the {ItemName} is not added.");
            UnityEngine.Object.Destroy(item.gameObject);
            return;
        }
        // Its own inventory icon, when the resource is there.
        var icon = ModItems.HasResource(IconResource)
            ? ModItems.LoadTexture(IconResource, "PinkLollipop_icon", TextureWrapMode.Clamp) : null;
        if(icon != null) item.UIData.icon = icon;

        // The energy drink's speed boost, copied onto the pink item's stamina effect.
        var energy = ItemDatabase.TryGetItem(EnergyDrinkPrefab, out var d) && d != null
            ? d.GetComponents<Action_ApplyAffliction>()
                .Select(a => a.affliction)
                .OfType<Affliction_FasterBoi>()
                .FirstOrDefault()
            : null;

        foreach(var apply in item.GetComponents<Action_ApplyAffliction>())
        {
            if(apply.affliction is Affliction_InfiniteStamina stamina)
            {
                // Zero climb delay, so the effect starts at once; the drowsy spell keeps only the
                // original's rate and length.
                apply.affliction = new Affliction_InfiniteStamina
                {
                    totalTime = Seconds,
                    climbDelay = 0f,
                    drowsyAffliction = stamina.drowsyAffliction is Affliction_AdjustDrowsyOverTime drowsy
                        ? new Affliction_AdjustDrowsyOverTime { statusPerSecond = drowsy.statusPerSecond, totalTime = drowsy.totalTime }
                        : null,
                };
                apply.extraAfflictions = new Affliction[]
                {
                    new Affliction_FasterBoi
                    {
                        // These values are used only when the energy drink or its boost is not
                        // found.
                        moveSpeedMod = energy != null ? energy.moveSpeedMod : 0.5f,
                        climbSpeedMod = energy != null ? energy.climbSpeedMod : 1.5f,
                        totalTime = Seconds, drowsyOnEnd = 0f, climbDelay = 0f,
                    },
                };
            }
        }
        // Kept out of the game's own spawn pools; it only appears by being swapped in.
        if(item.TryGetComponent(out LootData data))
            data.spawnLocations = 0;
        // The template is set only on successful registration.
        if(ModItems.Register(item, ItemId))
            template = item;
    }

    /// <summary>
    /// Where the game spawns THE BIG LOLLIPOP, each one is swapped for the pink one
    /// at the variant's share.
    /// </summary>
    [HarmonyPatch(typeof(Spawner), nameof(Spawner.GetObjectsToSpawn))]
    private static class HalfCherry
    {
        private static void Postfix(List<GameObject> __result)
        {
            if(__result == null || template == null || !On) return;
            var share = CustomRunItems.VariantShare(LollipopPrefab, PrefabName, Share);
            for(var i = 0; i < __result.Count; i++)
                if(__result[i] != null && __result[i].name == LollipopPrefab
                    && UnityEngine.Random.value < share)
                    __result[i] = template.gameObject;
        }
    }

    /// <summary>
    /// While a pink lollipop is used, its effects last <see cref="SecondsNow"/> and its drowsy
    /// spell adds <see cref="ExtraDrowsiness"/> more, scaled up when rule 15 is on.
    /// The original values are restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Action_ApplyAffliction), nameof(Action_ApplyAffliction.RunAction))]
    [HarmonyPriority(Priority.Low)]
    private static class ShorterWithAscent14
    {
        private static void Prefix(Action_ApplyAffliction __instance, out float[] __state)
        {
            // A null state tells the finalizer that nothing was changed.
            __state = null;
            if(!IsCherry(__instance.item)
                || __instance.affliction is not Affliction_InfiniteStamina stamina) return;
            var drowsy = stamina.drowsyAffliction as Affliction_AdjustDrowsyOverTime;
            __state = new[] { stamina.totalTime, drowsy != null ? drowsy.statusPerSecond : 0f };
            SetTime(__instance, SecondsNow);
            // Positive rate and length only, which also keeps the division below from dividing by
            // zero.
            if(drowsy != null && drowsy.statusPerSecond > 0f && drowsy.totalTime > 0f)
            {
                var extra = Rules.Enabled(15)
                    ? ExtraDrowsiness * A15_StrongerAilments.FullFactor(CharacterAfflictions.STATUSTYPE.Drowsy)
                    : ExtraDrowsiness;
                // The extra amount is spread over the spell. For example, 0.2 over a 5-second
                // spell adds 0.04 a second.
                drowsy.statusPerSecond += extra / drowsy.totalTime;
            }
        }

        /// <summary>
        /// Runs even if RunAction throws, so the template's values are always put back; the
        /// exception is passed on unchanged.
        /// </summary>
        private static Exception Finalizer(Action_ApplyAffliction __instance, float[] __state, Exception __exception)
        {
            if(__state != null)
            {
                SetTime(__instance, __state[0]);
                if(((Affliction_InfiniteStamina)__instance.affliction).drowsyAffliction is Affliction_AdjustDrowsyOverTime drowsy)
                    drowsy.statusPerSecond = __state[1];
            }
            return __exception;
        }

        private static void SetTime(Action_ApplyAffliction apply, float seconds)
        {
            apply.affliction.totalTime = seconds;
            // Handles a missing extras array.
            foreach(var extra in apply.extraAfflictions ?? Array.Empty<Affliction>())
                if(extra is Affliction_FasterBoi faster) faster.totalTime = seconds;
        }
    }
}
