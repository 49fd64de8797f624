/*
 * Makes food wreck itself when it finishes cooking in the hands of a character standing within 6
 * units of any lit campfire. A prefix sets the item's wreck flag, so the flag is already set when
 * the cooking finishes.
 */
using HarmonyLib;
using UltimateAscent.Core;

namespace UltimateAscent.Features;

/// <summary>
/// Ascent 17: food that finishes cooking while held within reach of a lit Campfire is wrecked.
/// </summary>
[HarmonyPatch(typeof(ItemCooking), "FinishCookingImpl")]
static class A17_HotCampfires
{
    const float CampfireReach = 6f;
    internal static bool On => Rules.Enabled(Rules.Id.BurnedItems) && HostOptions.HotCampfiresOn;

    static void Prefix(ItemCooking __instance)
    {
        // An item already flagged to wreck needs no campfire scan.
        if (!On || __instance.wreckWhenCooked)
        {
            return;
        }
        Item item = __instance.item;
        Character holder = item != null ? item.holderCharacter : null;
        // Loose items have no holder and are left alone. Distance is measured from the holder's
        // centre, not from the item.
        if (holder == null || !NearLitCampfire(holder.Center))
        {
            return;
        }
        __instance.wreckWhenCooked = true;
    }

    static bool NearLitCampfire(UnityEngine.Vector3 position)
    {
        foreach (Campfire campfire in Campfire.ALL_CAMPFIRES)
        {
            if (campfire != null && campfire.Lit
                && UnityEngine.Vector3.Distance(campfire.transform.position, position) <= CampfireReach)
            {
                return true;
            }
        }
        return false;
    }
}
