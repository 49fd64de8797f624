/*
 * Logs a snapshot of the local character when verbose logging is on, taken just before and one
 * frame after it equips a slot. A Harmony prefix on the equip RPC builds the "before" text and
 * hands it to the postfix as state. The postfix starts a coroutine that waits a frame and logs
 * that text beside a fresh snapshot. Describe reports stamina, statuses, the held item and carry
 * weight summed from slots, backpack, hand slot, a carried scout and stuck items.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace UltimateAscent.Features;

internal static class HoldDiagnostics
{
    /// <summary>
    /// Stays off when the config entry is missing as well as when it is false.
    /// </summary>
    private static bool On => Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value;

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.EquipSlotRpc))]
    private static class Held
    {
        // Describe the local character before and after it equips a slot.
        private static void Prefix(CharacterItems __instance, int slotID, out string __state)
        {
            // A null state tells the postfix to log nothing: logging is off, there is no
            // character, or the character is remote.
            __state = null;
            var character = __instance.character;
            if (!On || character == null || !character.IsLocal) return;
            __state = Describe(character);
        }

        private static void Postfix(CharacterItems __instance, int slotID, string __state)
        {
            // The coroutine runs on this CharacterItems component, so it ends if that object is
            // destroyed first.
            if (__state != null)
                __instance.StartCoroutine(After(__instance.character, slotID, __state));
        }
    }

    // One frame later, so the equip has been applied.
    private static IEnumerator After(Character character, int slotID, string before)
    {
        yield return null;
        // The character can be destroyed during the frame waited; Unity's null check catches that.
        if (character == null) yield break;
        Plugin.Log.LogInfo($"[hold] {(slotID < 0 ? "put away" : $"took out slot {slotID}")}" +
                           $"\n  before: {before}\n  after:  {Describe(character)}");
    }

    internal static string Describe(Character character)
    {
        var afflictions = character.refs.afflictions;
        var player = character.player;
        // Each status type whose index fits the array and whose value is above 0.0001 prints as a
        // percentage, so 0.253 reads "25.3".
        string status = string.Join(", ", ((CharacterAfflictions.STATUSTYPE[])System.Enum
            .GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
            .Where(t => (int)t < afflictions.currentStatuses.Length && afflictions.currentStatuses[(int)t] > 0.0001f)
            .Select(t => $"{t} {afflictions.currentStatuses[(int)t] * 100f:0.#}"));

        // Carry weight by source: item slots, backpack, hand slot, a carried scout and stuck items.
        var weight = new System.Collections.Generic.List<string>();
        // Counts weight units; the summary prints steps times 2.5, so a carried scout's 8 shows as
        // 20.
        int steps = 0;
        if (player != null)
        {
            foreach (var slot in player.itemSlots)
                Add($"slot {slot.itemSlotID}", slot.prefab);

            var backpack = player.backpackSlot;
            // Items inside the backpack count only when it carries backpack data, and the pack's
            // own weight comes from looking up its prefab name.
            if (!backpack.IsEmpty() && backpack.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData data))
            {
                foreach (var slot in data.itemSlots)
                    if (!slot.IsEmpty()) Add($"in the backpack", slot.prefab);
                if (ItemDatabase.TryGetItem(backpack.GetPrefabName(), out var pack)) Add("backpack", pack);
            }

            var hand = player.GetItemSlot(250);
            if (hand != null && !hand.IsEmpty()) Add("hand slot 250", hand.prefab);
        }

        if (character.data.carriedPlayer != null) { weight.Add("carrying a scout 8"); steps += 8; }
        foreach (var sticky in StickyItemComponent.ALL_STUCK_ITEMS)
            if (sticky != null && sticky.stuckToCharacter == character)
            {
                weight.Add($"stuck {sticky.name} {sticky.addWeightToStuckPlayer}");
                steps += sticky.addWeightToStuckPlayer;
            }

        var item = character.data.currentItem;
        // The ascent item weight modifier is only shown, and only when nonzero; it is not added to
        // steps.
        return $"stamina {character.data.currentStamina * 100f:0.#} (+{character.data.extraStamina * 100f:0.#} extra), " +
               $"most {character.GetMaxStamina() * 100f:0.#}; " +
               $"statuses [{status}] sum {afflictions.statusSum * 100f:0.#}; " +
               $"weight {steps * 2.5f:0.#} from [{string.Join(", ", weight)}]" +
               $"{(Ascents.itemWeightModifier != 0 ? $" (ascent item weight {Ascents.itemWeightModifier:+0;-0} each)" : "")}; " +
               $"holding {(item != null ? item.name : "nothing")} (slot {character.refs.items.currentSelectedSlot.ValueOr(255)}), " +
               $"sticky {(character.data.currentStickyItem != null ? character.data.currentStickyItem.name : "none")}, " +
               $"throw charge {character.refs.items.throwChargeLevel:0.##}";

        // Shares weight and steps with Describe, and skips null prefabs.
        void Add(string where, Item prefab)
        {
            if (prefab == null) return;
            weight.Add($"{where} {prefab.name} {prefab.CarryWeight}");
            steps += prefab.CarryWeight;
        }
    }
}
