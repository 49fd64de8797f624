using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UltimateAscent.Core;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Burned items stay hot for a while: an item that has just been cooked to the
    /// burned level warms the local player who holds it in hand or carries it in the
    /// backpack slot, at the rate of a campfire's own heat, for each such item.
    /// </summary>
    static internal class BurnedItems
    {
        // The guid of an item which was burned, and when - for the seconds it stays hot
        static readonly Dictionary<Guid, float> burnedAt = new Dictionary<Guid, float>();

        /// <summary>
        /// -1 means no campfire's heat has been found yet.
        /// </summary>
        static float heatPerSecond = -1f;

        // Used until a campfire's own heat has been found
        const float FallbackHeatPerSecond = 0.1f;

        // The cooked level at which an item counts as burned, and how long it stays hot
        // after reaching it
        internal const int BurntCookLevel = 3;
        /// <summary>
        /// Measured in Time.time, so the seconds stand still while the game's time scale is zero.
        /// </summary>
        internal const float HotSeconds = 10f;

        const float TickSeconds = 0.5f;
        static float nextLookup;
        static float sinceTick;

        // Everything is forgotten, the campfire's heat too
        internal static void Reset()
        {
            // The campfire's heat is forgotten too, so it is looked up again.
            heatPerSecond = -1f;
            nextLookup = 0f;
            sinceTick = 0f;
            burnedAt.Clear();
        }

        // -- Burned and hot ------------------------------------------------------

        internal static bool IsBurned(Item item) => item != null && IsBurned(item.data);
        internal static bool IsBurned(ItemInstanceData data) => CookedLevel(data) >= BurntCookLevel;

        // Hot: burned, and burned within the last HotSeconds
        internal static bool IsHot(ItemInstanceData data)
            => IsBurned(data) && burnedAt.TryGetValue(data.guid, out float at) && UnityEngine.Time.time - at < HotSeconds;

        internal static int CookedLevel(Item item) => item == null ? 0 : CookedLevel(item.data);
        internal static int CookedLevel(ItemInstanceData data)
            => data != null && data.TryGetDataEntry(DataEntryKey.CookedAmount, out IntItemData cooked) ? cooked.Value : 0;

        // -- Noting a burn and heating the one holding it ------------------------

        /// <summary>
        /// FinishCookingImpl is where an item's cooked level goes up: an item whose level
        /// crosses into burned there is noted with the time.
        /// </summary>
        [HarmonyPatch(typeof(ItemCooking), nameof(ItemCooking.FinishCookingImpl))]
        static class NoteBurning
        {
            /// <summary>
            /// The level before cooking, so the postfix notes only the step that crosses into
            /// burned.
            /// </summary>
            static void Prefix(ItemCooking __instance, out int __state)
                => __state = __instance.item != null ? CookedLevel(__instance.item.data) : 0;

            static void Postfix(ItemCooking __instance, int __state)
            {
                ItemInstanceData data = __instance.item != null ? __instance.item.data : null;
                // Further cooking of an item that is already burned never restarts its clock.
                if (data != null && __state < BurntCookLevel && IsBurned(data))
                    burnedAt[data.guid] = UnityEngine.Time.time;
            }
        }

        // A hot item in hand or in the backpack slot warms the local player every
        // TickSeconds, at the campfire's heat per second for each such item
        internal static void Tick()
        {
            Character who = Character.localCharacter;
            if (!Rules.Enabled(Rules.Id.BurnedItems) || who == null || who.data == null || who.data.dead || who.inAirport)
            {
                // The count starts over, so heat first comes a full TickSeconds after the
                // conditions hold again.
                sinceTick = 0f;
                return;
            }
            int burning = 0;
            Item held = who.data.currentItem;
            if (held != null && IsHot(held.data))
                burning++;
            BackpackSlot sack = who.player != null ? who.player.backpackSlot : null;
            // At most two items count: the one in hand and the backpack slot.
            if (sack != null && !sack.IsEmpty() && IsHot(sack.data))
                burning++;
            if (burning == 0)
            {
                sinceTick = 0f;
                return;
            }
            sinceTick += Time.deltaTime;
            if (sinceTick < TickSeconds)
                return;
            // Any time past TickSeconds is dropped, not carried over.
            sinceTick = 0f;

            FindCampfireFlames();
            float per = heatPerSecond > 0f ? heatPerSecond : FallbackHeatPerSecond;

            // For example, 0.1 per second times 0.5 seconds times 2 items adds 0.1.
            who.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, per * TickSeconds * burning, false, true, true, false, false);
        }

        // The heat per second of a campfire's own StatusEmitter, where there is one
        static void FindCampfireFlames()
        {
            // The search stops once a heat has been found.
            if (heatPerSecond > 0f || Time.unscaledTime < nextLookup)
                return;
            // Looked for again at most every five seconds until one is found
            nextLookup = Time.unscaledTime + 5f;
            foreach (Campfire fire in Campfire.ALL_CAMPFIRES)
            {
                if (fire == null)
                    continue;
                foreach (StatusEmitter emitter in fire.GetComponentsInChildren<StatusEmitter>(true))
                    if (emitter.statusType == CharacterAfflictions.STATUSTYPE.Hot && emitter.amount > 0f)
                    {
                        // The emitter's original amount, before any override
                        heatPerSecond = Overrides.Original(emitter, "amount", emitter.amount);
                        Plugin.Log.LogInfo($"Burned items burn like campfire flames: {heatPerSecond:0.###} heat per second.");
                        return;
                    }
            }
        }
    }
}
