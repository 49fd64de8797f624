using System;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// The First Aid Kit and the Cure-All also clear blindness.
/// </summary>
internal static class BlindnessCures
{
    // Matched by the start of the object's name, so instantiated copies with Unity's clone suffix count too.
    internal const string FirstAidKitPrefab = "FirstAidKit";

    internal const string CureAllPrefab = "Cure-All";

    private const string BlindScreen = "BLIND";

    internal static bool Cures(Item item)
    {
        if (item == null) return false;
        // Prefix match on the object's name, so "FirstAidKit(Clone)" counts.
        string prefab = item.gameObject.name;
        return prefab.StartsWith(FirstAidKitPrefab, StringComparison.Ordinal)
               || prefab.StartsWith(CureAllPrefab, StringComparison.Ordinal);
    }

    /// <summary>
    /// After a curing item applies its status changes, every Blind affliction on the local holder is removed and the blind status cleared.
    /// </summary>
    [HarmonyPatch(typeof(Action_ModifyStatus), nameof(Action_ModifyStatus.RunAction))]
    private static class CuresBlindness
    {
        private static void Postfix(Action_ModifyStatus __instance)
        {
            Character character = __instance.item != null ? __instance.item.holderCharacter : null;
            // Runs only on the holder's own client.
            if (character == null || !character.IsLocal || !Cures(__instance.item)) return;

            CharacterAfflictions afflictions = character.refs.afflictions;

            // Repeats while any Blind affliction is found, since there may be more than one.
            while (afflictions.HasAfflictionType(Affliction.AfflictionType.Blind, out Affliction blind))
                afflictions.RemoveAffliction(blind, false, true);

            character.AddIllegalStatus(BlindScreen, 0f);
        }
    }
}
