/*
 * Adds Harmony patches and a check that take effect only while Item Stats is loaded.
 * HeldItemNumbers wraps the game's InventoryItemUI.SetItem in an ItemFigures.Begin/End pair for
 * the held item and logs its failures. OnlyWhenChanged wraps Item Stats' own rebuild, found by
 * name at patch time, and keeps a per-slot snapshot to decide whether to skip it. After each
 * rebuild it runs, disabled numbers are re-enabled. Watch limits itself to one pass a second, so
 * it can be called every frame. The counters and the failed/reported key sets are shared static
 * state and are never cleared, so each distinct warning is logged once per session.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateAscent.Compat
{
    // Item Stats draws extra numbers on inventory slots. While it is loaded, slot drawing failures are
    // logged, its slot rebuild is skipped when nothing it draws from has changed, and numbers left
    // switched off on a rebuilt slot are switched back on.
    internal static class ItemStats
    {
        internal const string Guid = "com.github.boxofbiscuits97.ItemStats";

        private static bool? present;
        /// <summary>
        /// The result is cached on first read, and later reads never ask the chainloader again.
        /// </summary>
        internal static bool Present => present ?? (present = Chainloader.PluginInfos.ContainsKey(Guid)).Value;

        // Once a second, reports each stat on the temporary slot whose icon shows but whose number does not.
        internal static void Watch()
        {
            // nextWatch starts at 0, so the first call runs; after that the checks are at least a
            // second apart.
            if (!Present || Time.unscaledTime < nextWatch || GUIManager.instance == null) return;
            nextWatch = Time.unscaledTime + 1f;
            InventoryItemUI slot = GUIManager.instance.temporaryItem;
            // Stat rows sit beside the fuel bar under its parent, so a slot without a fuel bar or
            // parent has nothing to scan.
            if (slot == null || !slot.gameObject.activeInHierarchy || slot.fuelBar == null
                || slot.fuelBar.transform.parent == null) return;
            foreach (Transform child in slot.fuelBar.transform.parent)
            {
                // Only active children whose names end in "Stat" and that have a child are
                // checked; the first child is taken as the number's text.
                if (!child.name.EndsWith("Stat") || !child.gameObject.activeInHierarchy || child.childCount == 0) continue;
                TextMeshProUGUI number = child.GetChild(0).GetComponent<TextMeshProUGUI>();
                string why = Fault(number);
                // The key joins the stat name with the reason, so one stat is reported again only
                // when it fails for a different reason.
                if (why == null || !reported.Add(child.name + ":" + why)) continue;
                Faults += 1;
                Plugin.Log.LogWarning("Item Stats: the temporary slot's " + child.name
                    + " shows its icon but not its number (" + why + "). " + Describe(number, slot));
            }
        }

        /// <summary>
        /// Checks run in a fixed order and return the first reason found; null means none of them
        /// applies. Alpha below 0.05 and scale below 0.001 count as invisible.
        /// </summary>
        private static string Fault(TextMeshProUGUI number)
        {
            if (number == null) return "no text";
            if (!number.isActiveAndEnabled) return "its text is off";
            if (string.IsNullOrEmpty(number.text)) return "empty";
            if (number.font == null) return "no font";
            if (number.fontSharedMaterial == null) return "no material";
            if (number.color.a < 0.05f) return "transparent";
            if (number.canvasRenderer.GetAlpha() < 0.05f) return "faded out";
            if (number.canvasRenderer.cull) return "masked off";
            if (number.rectTransform.lossyScale.x < 0.001f) return "no size";
            // The text is known to be non-empty here, so zero characters in textInfo means nothing
            // was laid out.
            if (number.textInfo != null && number.textInfo.characterCount == 0) return "no letters drawn";
            // For example, text "12" with maxVisibleCharacters 1 gives "letters cut off (from 0,
            // at most 1)".
            if (number.maxVisibleCharacters < number.text.Length || number.firstVisibleCharacter > 0)
                return "letters cut off (from " + number.firstVisibleCharacter + ", at most "
                    + number.maxVisibleCharacters + ")";
            return null;
        }

        // What told the number from those that display (font, material, colour, mask, size, letters),
        // and which things sit above it and can cut it off; both read live, as does what the slot holds.
        private static string Describe(TextMeshProUGUI number, InventoryItemUI slot)
        {
            StringBuilder line = new StringBuilder();
            Item held = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;
            line.Append("Text '" + (number != null ? number.text : null) + "'");
            if (number != null)
            {
                Material material = number.fontSharedMaterial;
                line.Append(", font " + (number.font != null ? number.font.name : "none")
                    + " (atlas " + (number.font != null && number.font.atlasTexture != null ? number.font.atlasTexture.name : "none") + ")");
                line.Append(", material " + (material != null ? material.name + " / " + material.shader?.name : "none"));
                line.Append(string.Format(", the slot's name's material {0} (the same {1})",
                    slot.nameText != null && slot.nameText.fontSharedMaterial != null ? slot.nameText.fontSharedMaterial.name : "none",
                    slot.nameText != null && slot.nameText.fontSharedMaterial == material));
                line.Append(string.Format(", colour {0}, renderer alpha {1:0.##}, culled {2}, maskable {3}",
                    number.color, number.canvasRenderer.GetAlpha(), number.canvasRenderer.cull, number.maskable));
                line.Append(string.Format(", size {0}, letters drawn {1}, enabled {2}, active {3}",
                    number.fontSize, number.textInfo != null ? number.textInfo.characterCount : -1,
                    number.enabled, number.gameObject.activeInHierarchy));
                line.Append(string.Format(", rect {0}, at {1}, scale {2:0.###}",
                    number.rectTransform.rect.size, number.rectTransform.localPosition, number.rectTransform.lossyScale.x));
                List<string> over = new List<string>();
                // Walks every ancestor up to the root and lists those holding a Mask or
                // RectMask2D, nearest first, joined by "/".
                for (Transform up = number.transform.parent; up != null; up = up.parent)
                {
                    if (up.GetComponent<RectMask2D>() != null || up.GetComponent<Mask>() != null) over.Add(up.name);
                }
                line.Append(", masks above it: " + (over.Count > 0 ? string.Join("/", over) : "none"));
            }
            line.Append(string.Format("; holding {0}, the slot's name '{1}', place {2}",
                held != null ? held.gameObject.name : "nothing",
                slot.nameText != null ? slot.nameText.text : "", Map.CurrentPlace));
            return line.ToString();
        }

        /// <summary>
        /// Both switches are read on every patched call. RepairNumbers also decides whether rebuild
        /// exceptions are swallowed or passed on.
        /// </summary>
        internal static bool RepairNumbers = true;
        internal static bool SkipUnchanged = true;
        /// <summary>
        /// These counters are only ever increased and are never reset here.
        /// </summary>
        internal static int Repaired;
        internal static int Caught;
        internal static int Skipped;
        internal static int Rebuilt;
        internal static int Failures;
        internal static int Faults;

        /// <summary>
        /// Both patches share this set; rebuild keys start with "rebuild:" so they stay apart from
        /// SetItem keys.
        /// </summary>
        private static readonly HashSet<string> failed = new HashSet<string>();
        private static readonly HashSet<string> reported = new HashSet<string>();
        private static float nextWatch;

        [HarmonyPatch(typeof(InventoryItemUI), "SetItem")]
        private static class HeldItemNumbers
        {
            /// <summary>
            /// When Prepare returns false, Harmony leaves SetItem unpatched.
            /// </summary>
            private static bool Prepare() => Present;

            /// <summary>
            /// 800 equals Harmony's Priority.First, so Begin runs ahead of the other prefixes on
            /// SetItem.
            /// </summary>
            [HarmonyPriority(800)]
            private static void Prefix(out bool __state)
            {
                Character player = Character.localCharacter;
                ItemFigures.Begin(player != null ? player.data.currentItem : null, true);
                __state = true;
            }

            private static Exception Finalizer(bool __state, Exception __exception)
            {
                // Because a finalizer runs even when SetItem or another patch throws, End always
                // pairs with the Begin made in Prefix.
                if (__state) ItemFigures.End();
                if (__exception != null)
                {
                    Failures += 1;
                    Item held = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;
                    // The key is the held item's name plus the exception type, so a repeat of the
                    // same failure is counted but not logged again.
                    string key = (held != null ? held.gameObject.name : "nothing") + ":" + __exception.GetType().Name;
                    if (failed.Add(key))
                        Plugin.Log.LogWarning("Drawing an inventory slot failed (Item Stats is on), holding "
                            + (held != null ? held.gameObject.name : "nothing") + ": " + __exception);
                }
                // Returning the exception rethrows it, so this patch only counts and logs.
                return __exception;
            }
        }

        // Skips Item Stats' slot rebuild when nothing it draws from has changed, and after a rebuild
        // switches its numbers back on where they were left off.
        [HarmonyPatch]
        private static class OnlyWhenChanged
        {
            /// <summary>
            /// An unchanged snapshot older than this still triggers a rebuild.
            /// </summary>
            private const float RefreshSeconds = 0.5f;

            /// <summary>
            /// Instance IDs identify the prefab and held item, with 0 standing for none; at holds
            /// the time of the last rebuild.
            /// </summary>
            private struct Seen
            {
                internal int item;
                internal int held;
                internal int cooked;
                internal bool named;
                internal bool skeleton;
                internal int weight;
                internal float at;
            }

            /// <summary>
            /// Keyed by the slot's instance ID. An entry is removed only after a caught rebuild
            /// failure.
            /// </summary>
            private static readonly Dictionary<int, Seen> seen = new Dictionary<int, Seen>();

            // Resolved at patching: the plugin does not reference Item Stats.
            private static System.Reflection.MethodBase target;

            private static bool Prepare()
            {
                if (!Present) return false;
                // The resolved method is kept, so a later Prepare call does not look it up again.
                if (target == null)
                    target = AccessTools.Method(AccessTools.TypeByName("ItemStats.ItemStats"), "SetItemPatch");
                // target stays null when the type or method can't be found, and Prepare then
                // returns false so nothing is patched.
                if (target == null) Plugin.Log.LogWarning("Item Stats: its slot rebuild was not found; it keeps rebuilding every frame.");
                return target != null;
            }

            private static System.Reflection.MethodBase TargetMethod() => target;

            /// <summary>
            /// The first argument must be the slot. Any other argument shape runs the rebuild
            /// unchecked.
            /// </summary>
            private static bool Prefix(object[] __args, out bool __state)
            {
                // true tells the Finalizer to repair; it is set to false only when the rebuild is
                // skipped.
                __state = true;
                if (!SkipUnchanged || __args == null || __args.Length == 0
                    || !(__args[0] is InventoryItemUI slot) || slot == null) return true;
                Character player = Character.localCharacter;
                Item held = player != null && player.data != null ? player.data.currentItem : null;
                Seen now = new Seen
                {
                    item = slot._itemPrefab != null ? slot._itemPrefab.GetInstanceID() : 0,
                    held = held != null ? held.GetInstanceID() : 0,
                    cooked = held != null && held.cooking != null ? held.cooking.timesCookedLocal : 0,
                    named = slot.nameText != null && slot.nameText.enabled,
                    skeleton = player != null && player.data != null && player.data.isSkeleton,
                    weight = Ascents.itemWeightModifier,
                    at = Time.unscaledTime,
                };
                int key = slot.GetInstanceID();
                // Skips only when all fields match and less than 0.5 s has passed since the stored
                // rebuild. With before.at 10.0, a call at 10.3 is skipped, while one at 10.6
                // rebuilds and stores 10.6.
                if (seen.TryGetValue(key, out Seen before) && before.item == now.item && before.held == now.held
                    && before.cooked == now.cooked && before.named == now.named && before.skeleton == now.skeleton
                    && before.weight == now.weight && now.at - before.at < RefreshSeconds)
                {
                    Skipped += 1;
                    __state = false;
                    return false;
                }
                // at is stored only on a rebuild, so skipped calls never extend the window.
                seen[key] = now;
                Rebuilt += 1;
                return true;
            }

            /// <summary>
            /// Runs after both skipped and run rebuilds; __state separates the two cases.
            /// </summary>
            private static Exception Finalizer(Exception __exception, object[] __args, bool __state)
            {
                InventoryItemUI slot = __args != null && __args.Length > 0 ? __args[0] as InventoryItemUI : null;
                // Repair follows every rebuild that ran, including one that threw.
                if (__state && slot != null && RepairNumbers) Repair(slot);
                if (__exception == null) return null;
                if (!RepairNumbers) return __exception;
                Caught += 1;
                // Forgetting the snapshot makes the next call on this slot rebuild instead of
                // skipping.
                if (slot != null) seen.Remove(slot.GetInstanceID());
                Item held = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;
                // The warning is deduplicated by exception type and throwing method, not by slot
                // or held item.
                if (failed.Add("rebuild:" + __exception.GetType().Name + ":" + __exception.TargetSite?.Name))
                    Plugin.Log.LogWarning("Item Stats failed building its numbers on a slot (holding "
                        + (held != null ? held.gameObject.name : "nothing") + "); caught, and its numbers there switched on: "
                        + __exception.GetType().Name + " in " + __exception.TargetSite?.DeclaringType?.Name
                        + "." + __exception.TargetSite?.Name);
                // Returning null swallows the exception.
                return null;
            }

            // Switches on every disabled number under the slot's stats, right-aligned and coloured like
            // its stat's background.
            private static void Repair(InventoryItemUI slot)
            {
                Transform line = slot.fuelBar != null ? slot.fuelBar.transform.parent : null;
                if (line == null) return;
                foreach (Transform child in line)
                {
                    if (!child.name.EndsWith("Stat")) continue;
                    // true includes texts on inactive objects.
                    foreach (TextMeshProUGUI text in child.GetComponentsInChildren<TextMeshProUGUI>(true))
                    {
                        // Only disabled texts are changed, so Repaired counts each time a text was
                        // left off.
                        if (text.enabled) continue;
                        text.enabled = true;
                        text.alignment = TextAlignmentOptions.Right;
                        Image background = child.GetComponent<Image>();
                        // The number takes the colour of its stat row's Image, when there is one.
                        if (background != null) text.color = background.color;
                        // outlineWidth is set only on texts that are active and enabled, and any
                        // exception from it is ignored.
                        if (text.isActiveAndEnabled)
                            try { text.outlineWidth = 0.1f; } catch (Exception) { }
                        Repaired += 1;
                    }
                }
            }
        }
    }
}
