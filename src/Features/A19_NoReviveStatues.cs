using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Ascent 19 — No Revive Statues: the revive statues are hidden and can't be used, and they
/// give no items. The starting curse is 20%, and a revive adds 15% curse.
/// </summary>
internal static class A19_NoReviveStatues
{
    // Starting curse; curse a revive adds.
    internal const float StartingCurse = 0.2f;
    internal const float ReviveCurse = 0.15f;

    /// <summary>
    /// Unscaled time keeps the scan going while the time scale is 0.
    /// </summary>
    private static float nextScan;
    private sealed class Hidden { }
    /// <summary>
    /// Weak keys mark statues without keeping destroyed ones alive.
    /// </summary>
    private static System.Runtime.CompilerServices.ConditionalWeakTable<RespawnChest, Hidden> hidden = new();

    private static bool On => Core.Rules.Enabled(19);

    internal static void Reset()
    {
        // Hiding starts again for the new run, and the next Tick scans at once.
        hidden = new System.Runtime.CompilerServices.ConditionalWeakTable<RespawnChest, Hidden>();
        nextScan = 0f;
    }

    /// <summary>Once a second, hide every revive statue that isn't hidden yet.</summary>
    internal static void Tick()
    {
        if (!On || Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 1f;
        var all = Luggage.ALL_LUGGAGE;
        for (int i = 0; i < all.Count; i++)
        {
            // The second check uses Unity's null, which catches destroyed statues that the type
            // test lets through. TryGetValue keeps Add from throwing on a statue already hidden.
            if (all[i] is RespawnChest statue && statue != null && !hidden.TryGetValue(statue, out _)) Hide(statue);
        }
    }

    private static void Hide(RespawnChest statue)
    {
        hidden.Add(statue, new Hidden());
        // Passing true also reaches inactive children, so parts turned on later stay hidden.
        foreach (var renderer in statue.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (var collider in statue.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        Plugin.Debug("Ascent 19: hid a revive statue at " + statue.transform.position);
    }

    /// <summary>Statues aren't interactable at all.</summary>
    [HarmonyPatch(typeof(RespawnChest), nameof(RespawnChest.IsInteractible))]
    private static class NotInteractible
    {
        private static bool Prefix(ref bool __result)
        {
            if (!On) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// The method is on Luggage, so other luggage keeps its normal behaviour.
    /// </summary>
    [HarmonyPatch(typeof(Luggage), nameof(Luggage.IsConstantlyInteractable))]
    private static class NotConstantlyInteractible
    {
        private static bool Prefix(Luggage __instance, ref bool __result)
        {
            if (!On || __instance is not RespawnChest) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>A cast that still finishes on a statue grants nothing.</summary>
    [HarmonyPatch(typeof(RespawnChest), nameof(RespawnChest.Interact_CastFinished))]
    private static class NoTouch
    {
        private static bool Prefix() => !On;
    }

    /// <summary>Statues spawn no items.</summary>
    [HarmonyPatch(typeof(RespawnChest), nameof(RespawnChest.SpawnItems))]
    private static class NoReviveNoItems
    {
        private static bool Prefix(ref System.Collections.Generic.List<PhotonView> __result)
        {
            if (!On) return true;
            // An empty list, not null, keeps callers iterating safely.
            __result = new System.Collections.Generic.List<PhotonView>();
            return false;
        }
    }

    [HarmonyPatch(typeof(Ascents), nameof(Ascents.startingCurse), MethodType.Getter)]
    private static class Start
    {
        private static void Postfix(ref float __result)
        {
            if (On) __result = StartingCurse;
        }
    }

    [HarmonyPatch(typeof(Ascents), nameof(Ascents.revivalCurse), MethodType.Getter)]
    private static class Revival
    {
        private static void Postfix(ref float __result)
        {
            if (On) __result = ReviveCurse;
        }
    }

    /// <summary>A local revive keeps the petrify level it had before the revive, and a revive
    /// without status adds the revive curse.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ReviveCharacter))]
    private static class CursedRevives
    {
        /// <summary>
        /// Petrify is recorded before the revive even when the rule is off, and the Postfix
        /// decides.
        /// </summary>
        private static void Prefix(Character __instance, out int __state) => __state = __instance.data.petrifyAmount;

        private static void Postfix(Character __instance, bool applyStatus, int __state)
        {
            if (!On || !__instance.IsLocal) return;
            // Petrify can only be raised back to its earlier level, never lowered.
            if (__instance.data.petrifyAmount < __state) __instance.data.SetPetrify(__state);
            // A revive with status adds no curse here.
            if (!applyStatus) __instance.refs.afflictions.AddStatus(
                CharacterAfflictions.STATUSTYPE.Curse, ReviveCurse, fromRPC: false, playEffects: true, notify: true, ignoreInvincibility: false, ignoreSkeleton: false);
        }
    }
}
