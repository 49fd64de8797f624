/*
 * Stops dropped items from colliding with the dropper's own ragdoll until they have moved clear of
 * it. Prefix and postfix pairs on both drop RPCs record how long droppedItems was before the call.
 * Track then takes each item appended since, turns off collisions between its colliders and the
 * dropper's body, and stores a Clear entry. This only happens on the master client, with feature
 * 13 on and KeepClear set. Tick must be called regularly: it turns collisions back on once an item
 * is at least one second old and no longer overlaps the body, or once it reaches 60 seconds.
 * DropEverything drops all items of an owned, living character.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>Dropped things no longer remember being held.</summary>
    static class A13_ButterFingers
    {
        /// <summary>
        /// Read only in Track; turning it off stops new items from being tracked, but Tick still
        /// finishes the existing entries.
        /// </summary>
        internal static bool KeepClear = true;
        const float ClearSeconds = 1f;
        const float MaxClearSeconds = 60f;
        static readonly List<Clear> clears = new List<Clear>();
        /// <summary>
        /// Number of items whose collisions with their dropper are still turned off.
        /// </summary>
        internal static int Clearing => clears.Count;

        internal static void DropEverything(Character character)
        {
            // Returns for characters owned by another client, for characters without an items
            // reference, and for dead characters.
            if (!Rules.Owns(character) || character.refs?.items == null
                || character.data.dead) return;
            character.refs.items.DropAllItems(true);
        }

        /// <summary>
        /// Empties the list without turning collisions back on, so any pairs still ignored stay
        /// ignored.
        /// </summary>
        internal static void Reset() => clears.Clear();

        internal static void Tick()
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = clears.Count - 1; i >= 0; i--)
            {
                Clear clear = clears[i];
                var body = clear.character != null
                    ? clear.character.refs.ragdoll.colliderList : null;
                // If the item or the character is gone, the entry is dropped without restoring
                // collisions.
                if (clear.item == null || body == null)
                {
                    clears.RemoveAt(i);
                    continue;
                }
                // Example: an item dropped at time 10.0 stays ignored at 10.5. At 11.2 collisions
                // come back only if the bounds no longer overlap, and at 70.0 they come back
                // regardless.
                float age = Time.time - clear.since;
                if (age >= MaxClearSeconds
                    || (age >= ClearSeconds && !Overlap(clear.itemColliders, body)))
                {
                    Ignore(clear.itemColliders, body, false);
                    clears.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Applies the ignore flag to every pair of body collider and item collider, skipping null
        /// entries on both sides.
        /// </summary>
        static void Ignore(Collider[] item, List<Collider> body, bool ignore)
        {
            foreach (var a in body)
            {
                if (a == null) continue;
                foreach (var b in item)
                {
                    if (b != null) Physics.IgnoreCollision(a, b, ignore);
                }
            }
        }

        /// <summary>
        /// Compares axis-aligned bounds and skips disabled colliders. Each item box is grown by
        /// 0.1, so colliders that are nearly touching still count as overlapping.
        /// </summary>
        static bool Overlap(Collider[] item, List<Collider> body)
        {
            foreach (var a in item)
            {
                if (a == null || !a.enabled) continue;
                var ab = a.bounds;
                ab.Expand(0.1f);
                foreach (var b in body)
                {
                    if (b != null && b.enabled && ab.Intersects(b.bounds)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the entries at index before and later are new, because the prefix captured the
        /// count before the drop RPC ran.
        /// </summary>
        static void Track(CharacterItems items, int before)
        {
            if (!KeepClear || !PhotonNetwork.IsMasterClient || !Rules.Enabled(13)
                || items == null || items.character == null) return;
            for (int i = before; i < items.droppedItems.Count; i++)
            {
                PhotonView view = items.droppedItems[i];
                if (view == null) continue;
                Clear clear = new Clear
                {
                    character = items.character,
                    item = view,
                    itemColliders = view.GetComponentsInChildren<Collider>(true),
                    since = Time.time
                };
                Ignore(clear.itemColliders, items.character.refs.ragdoll.colliderList, true);
                // Removes any entry in GameUtils.ignoredCollidersCache that names one of this
                // item's colliders as either of its two colliders.
                if (GameUtils.instance != null)
                    GameUtils.instance.ignoredCollidersCache.RemoveAll(
                        entry => System.Array.IndexOf(clear.itemColliders, entry.colliderA) >= 0
                            || System.Array.IndexOf(clear.itemColliders, entry.colliderB) >= 0);
                clears.Add(clear);
            }
        }

        /// <summary>
        /// One tracked drop: who dropped it, the item, its colliders including inactive children,
        /// and the time it was tracked.
        /// </summary>
        sealed class Clear
        {
            internal Character character;
            internal PhotonView item;
            internal Collider[] itemColliders;
            internal float since;
        }

        [HarmonyPatch(typeof(CharacterItems), "DropItemFromSlotRPC")]
        static class SlotDrop
        {
            /// <summary>
            /// The count passes from prefix to postfix through Harmony's __state.
            /// </summary>
            static void Prefix(CharacterItems __instance, out int __state)
            {
                __state = __instance.droppedItems.Count;
            }

            static void Postfix(CharacterItems __instance, int __state)
            {
                Track(__instance, __state);
            }
        }

        [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
        static class HandDrop
        {
            /// <summary>
            /// Same count capture as SlotDrop, for drops from the hand.
            /// </summary>
            static void Prefix(CharacterItems __instance, out int __state)
            {
                __state = __instance.droppedItems.Count;
            }

            static void Postfix(CharacterItems __instance, int __state)
            {
                Track(__instance, __state);
            }
        }
    }
}
