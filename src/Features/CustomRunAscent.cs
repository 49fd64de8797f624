using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;

namespace UltimateAscent.Features
{
    /// <summary>
    /// An ascent picked on a custom run: its modifiers replace the custom gameplay settings, and the Custom Run
    /// screen gets a row to pick it.
    /// </summary>
    internal static class CustomRunAscent
    {
        /// <summary>Our setting on Custom Run.</summary>
        internal static readonly RunSettings.SETTINGTYPE Setting =
            (RunSettings.SETTINGTYPE)91100;
        /// <summary>
        /// The setting's number as text, for example "91100", under which its value is read.
        /// </summary>
        private static readonly string Key = ((int)Setting).ToString();
        internal const string LabelKey = "UA_CUSTOM_ASCENT";
        internal const string RowName = "Option_UltimateAscentAscent";

        /// <summary>The row's values: Off, then the ascents from -1 up to 25.</summary>
        internal const int Most = 27;

        /// <summary>Ascent from the row's value.</summary>
        internal static int AscentOf(int value) => value - 2;
        /// <summary>
        /// Value 0 is Off, value 1 is ascent -1 and value 27 is ascent 25. The ascents list uses
        /// the same indexing.
        /// </summary>
        internal static int ValueOf(int ascent) => ascent + 2;

        /// <summary>The highest ascent that may be picked.</summary>
        internal static int Highest => Mathf.Clamp(Progress.MaxSelectable, -1, 25);

        /// <summary>The row's value, kept within what may be picked; 0 is Off.</summary>
        internal static int Chosen => GameUtils.instance == null
            ? 0
            : Mathf.Clamp(RunSettings.GetValue(Key, true), 0, ValueOf(Highest));

        /// <summary>On a custom run, ours wins outright.</summary>
        internal static int OnPass(BoardingPass pass)
        {
            // Ours wins outright on a custom run. With Off, int.MinValue is returned instead of
            // the pass's index.
            if (!RunSettings.IsCustomRun) return pass.ascentIndex;
            int chosen = Chosen;
            return chosen <= 0 ? int.MinValue : AscentOf(chosen);
        }

        /// <summary>
        /// This reads the stored value unclamped. Any value above 0 counts as picked, just as with
        /// Chosen, since ValueOf(Highest) is at least 1.
        /// </summary>
        private static bool Picked => RunSettings.IsCustomRun
            && GameUtils.instance != null && RunSettings.GetValue(Key, false) > 0;
        /// <summary>
        /// Needs Rules.InRun too, so the modifier getters are only redirected during a run.
        /// </summary>
        internal static bool On => Rules.InRun && Picked;

        /// <summary>The ascent's localized title, or empty when there is none.</summary>
        internal static string Title(int ascent)
        {
            var list = SingletonAsset<AscentData>.Instance?.ascents;
            int index = ValueOf(ascent);
            // Anything missing or out of range gives an empty title rather than throwing.
            if (list == null || index < 0 || index >= list.Count || list[index] == null) return "";
            return list[index].localizedTitle;
        }

        /// <summary>Places the row one step below the climbing stamina row when no layout group does it.</summary>
        private static void PlaceUnder(RectTransform row, CustomOptionMulti climbing)
        {
            Transform parent = climbing.transform.parent;
            // A layout group places the row by the sibling index that Row gives it.
            if (parent.GetComponent<LayoutGroup>() != null) return;
            var source = (RectTransform)climbing.transform;
            int index = source.GetSiblingIndex();
            RectTransform previous = index > 0 ? parent.GetChild(index - 1) as RectTransform : null;
            // The step is the spacing between the climbing row and the row above it. For example,
            // y -120 under -80 puts ours at -160. With no row above, it drops by one row height.
            float step = previous != null ? source.anchoredPosition.y - previous.anchoredPosition.y : -source.rect.height;
            row.anchoredPosition = source.anchoredPosition + new Vector2(0f, step);
        }

        [HarmonyPatch(typeof(RunSettings), "InitializeDefaultValues")]
        private static class SettingAdded
        {
            /// <summary>
            /// Registers ours with the stock settings whenever their defaults are set up, with 0
            /// (Off) and Most.
            /// </summary>
            private static void Postfix() => RunSettings.AddDefaultSetting(Setting, 0, Most);
        }

        /// <summary>On a custom run, the game starts on the picked ascent.</summary>
        [HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.StartGame))]
        private static class StartsOnIt
        {
            /// <summary>
            /// Rewrites the argument before StartGame runs. With Off, the kiosk's own ascent
            /// stands.
            /// </summary>
            private static void Prefix(ref int ascent)
            {
                if (!RunSettings.IsCustomRun) return;
                int chosen = Chosen;
                if (chosen <= 0) return;
                ascent = AscentOf(chosen);
                Plugin.Log.LogInfo($"Custom run on ascent {ascent}: its modifiers replace the gameplay settings.");
            }
        }

        /// <summary>
        /// While ours is on, these modifiers are read as on a normal run, so they come from the ascent.
        /// </summary>
        [HarmonyPatch]
        private static class GameplayByAscent
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.fogEnabled));
                yield return AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.fallDamageMultiplier));
                yield return AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.etcDamageMultiplier));
                yield return AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.hungerRateMultiplier));
                yield return AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.itemWeightModifier));
                yield return AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.shouldSpawnFlare));
                yield return AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.isNightCold));
                yield return AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.canReviveDead));
            }

            /// <summary>
            /// Runs first so that later prefixes and the getter see a normal run. The flag is
            /// cleared only when ours is on, which implies a custom run, so restoring true matches
            /// what was there.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(out bool __state)
            {
                __state = On;
                if (__state) RunSettings._isCustomRun = false;
            }

            /// <summary>
            /// The Finalizer restores the flag even if the getter throws. Returning the exception
            /// keeps it thrown.
            /// </summary>
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state) RunSettings._isCustomRun = true;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Ascents), nameof(Ascents.climbStaminaMultiplier), MethodType.Getter)]
        private static class ClimbingByAscent
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(out int __state)
            {
                // 0 means untouched, 1 means the ascent's value is used, and 2 means the same but
                // with the stamina setting at 1, which is then multiplied by 4. For example, 0.5
                // becomes 2.
                __state = !On ? 0
                    : RunSettings.GetValue(RunSettings.SETTINGTYPE.ClimbingStaminaMultiplier, false) == 1 ? 2 : 1;
                if (__state > 0) RunSettings._isCustomRun = false;
            }

            private static void Postfix(ref float __result, int __state)
            {
                if (__state == 2) __result *= 4f;
            }

            private static Exception Finalizer(Exception __exception, int __state)
            {
                if (__state > 0) RunSettings._isCustomRun = true;
                return __exception;
            }
        }

        /// <summary>No Scoutmaster while ours is on below ascent 0.</summary>
        [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.preventSpawning), MethodType.Getter)]
        private static class NoScoutmasterOnTenderfoot
        {
            private static void Postfix(ref bool __result)
            {
                // Only turns spawning off. A prevention already in place is never undone.
                if (!__result && On && Ascents.currentAscent < 0) __result = true;
            }
        }

        /// <summary>Named on the boarding pass.</summary>
        [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.UpdateAscent))]
        private static class NamedOnThePass
        {
            private static void Postfix(BoardingPass __instance)
            {
                int chosen = RunSettings.IsCustomRun ? Chosen : 0;
                if (chosen <= 0 || __instance.ascentDesc == null) return;
                // 0xCC is about 80% opacity, so the title sits under the stock text, dimmer and
                // smaller.
                __instance.ascentDesc.text += "\n\n<alpha=#CC><size=70%>"
                    + CustomRunAscent.Title(CustomRunAscent.AscentOf(chosen));
            }
        }

        /// <summary>Named under the ascent line during the climb.</summary>
        [HarmonyPatch(typeof(AscentUI), "Start")]
        private static class NamedInTheClimb
        {
            private static void Postfix(AscentUI __instance)
            {
                // The current ascent is the one StartsOnIt started the run on.
                if (Picked && __instance.text != null)
                    __instance.text.text += "\n" + Title(Ascents._currentAscent);
            }
        }

        /// <summary>
        /// Adds our row to the Custom Run screen, copied from the climbing stamina row and placed under it.
        /// </summary>
        [HarmonyPatch(typeof(CustomOptionsWindow), nameof(CustomOptionsWindow.Initialize))]
        private static class Row
        {
            private static void Postfix(CustomOptionsWindow __instance)
            {
                // Initialize can run more than once, and the row is added only the first time.
                if (__instance.GetComponentInChildren<AscentOption>(true) != null) return;
                var rows = __instance.GetComponentsInChildren<CustomOptionMulti>(true);
                //matched by the option, not the index
                CustomOptionMulti climbing = rows.FirstOrDefault(r => r.settingType == RunSettings.SETTINGTYPE.ClimbingStamina);
                if (climbing == null || climbing.button == null || climbing.buttonText == null)
                {
                    Plugin.Log.LogWarning("Custom run ascent: the Custom Run screen has no climbing stamina row to copy; "
                        + "the Ascent setting is not on it (custom runs keep their gameplay settings).");
                    return;
                }
                //the stock Off's word, taken from the first label of another row
                CustomOptionMulti airport = rows.FirstOrDefault(r => r.settingType == RunSettings.SETTINGTYPE.AirportCheck);
                // "OFF" is used when the airport row is absent or has no labels.
                string off = airport != null && airport.labels != null && airport.labels.Length > 0 ? airport.labels[0] : "OFF";
                var go = UnityEngine.Object.Instantiate(climbing.gameObject, climbing.transform.parent);
                go.name = CustomRunAscent.RowName;
                // Right after the climbing row, so a layout group places it under that row.
                go.transform.SetSiblingIndex(climbing.transform.GetSiblingIndex() + 1);
                CustomRunAscent.PlaceUnder((RectTransform)go.transform, climbing);
                var multi = go.GetComponent<CustomOptionMulti>();
                // Take reads the copied multi's fields, so it must run before the multi is
                // destroyed. DestroyImmediate means the row never holds two option components.
                go.AddComponent<AscentOption>().Take(multi, off);
                UnityEngine.Object.DestroyImmediate(multi);
            }
        }
    }

    internal sealed class AscentOption : CustomOptionBase
    {
        private const float FadedAlpha = 0.55f;
        private Button button;
        private LocalizedText buttonText;
        private Image buttonImage;
        private Color defaultColor, adjustedColor;
        private string offKey;

        internal string Shown => buttonText != null && buttonText.tmp != null ? buttonText.tmp.text : "";
        internal Button Button => button;

        internal void Take(CustomOptionMulti from, string off)
        {
            sfxClick = from.sfxClick;
            sfxHover = from.sfxHover;
            button = from.button;
            buttonText = from.buttonText;
            buttonImage = from.buttonImage;
            defaultColor = from.defaultColor;
            adjustedColor = from.adjustedColor;
            offKey = off;
            //the climbing stamina row's label and tooltip describe the stamina — both are wrong here
            if (from.label != null)
                from.label.SetIndex(CustomRunAscent.LabelKey);
            if (from.tooltip != null)
                UnityEngine.Object.Destroy(from.tooltip);
            // The copied stock handlers are muted, so a click only steps our value.
            for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                button.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
            button.onClick.AddListener(OnClick);
            button.gameObject.AddComponent<AscentOptionBack>().option = this;
            // The helpers copied with the row still point at the destroyed multi.
            foreach (var helper in GetComponentsInChildren<CustomOptionButtonHelper>(true))
                helper.option = this;
            if (buttonText != null && buttonText.tmp != null)
            {
                // Long ascent titles shrink to fit, down to 60%. For example, size 36 ranges from
                // 21.6 to 36.
                buttonText.tmp.enableAutoSizing = true;
                buttonText.tmp.fontSizeMax = buttonText.tmp.fontSize;
                buttonText.tmp.fontSizeMin = buttonText.tmp.fontSize * 0.6f;
            }
            Refresh();
        }

        /// <summary>
        /// Shows the stored value each time the screen opens.
        /// </summary>
        private void OnEnable() => Refresh();

        public override void OnClick()
        {
            base.OnClick();
            Step(1);
        }

        /// <summary>Right click steps back.</summary>
        internal void Back()
        {
            base.OnClick();
            Step(-1);
        }

        private void Step(int by)
        {
            int count = CustomRunAscent.ValueOf(CustomRunAscent.Highest) + 1;
            // Wraps both ways over values 0 to ValueOf(Highest), and the second modulo keeps
            // negatives in range. For example, with Highest 3 the count is 6, so stepping back
            // from Off lands on 5, which is ascent 3.
            int now = ((CustomRunAscent.Chosen + by) % count + count) % count;
            RunSettings.SetValue(CustomRunAscent.Setting, now);
            RunSettings.SaveToDisk();
            Refresh();
        }

        public override void RestoreDefault() => Refresh();

        internal void Refresh()
        {
            if (button == null) return;
            int chosen = CustomRunAscent.Chosen;
            var list = SingletonAsset<AscentData>.Instance?.ascents;
            // Falls back to the Off word when the list is missing or shorter than the value.
            string shown = chosen > 0 && list != null && chosen < list.Count ? list[chosen].title : offKey;
            if (buttonText != null) buttonText.SetIndex(shown);
            //normal colour at Off, the selected-option colour otherwise
            if (buttonImage != null) buttonImage.color = chosen == 0 ? defaultColor : adjustedColor;
            Fade(chosen != 0);
        }

        /// <summary>
        /// The other rows on the screen are faded while an ascent is picked, since its modifiers replace theirs.
        /// </summary>
        private void Fade(bool aside)
        {
            foreach (Transform row in transform.parent)
            {
                // Skips this row and any child that is not an option.
                if (row == transform || row.GetComponent<CustomOptionBase>() == null) continue;
                //a row with no group of its own only gets one when it has to be faded
                var group = row.GetComponent<CanvasGroup>();
                // Avoids adding a group just to set alpha 1.
                if (group == null && !aside) continue;
                if (group == null) group = row.gameObject.AddComponent<CanvasGroup>();
                group.alpha = aside ? FadedAlpha : 1f;
            }
        }
    }

    /// <summary>Right click on the option's button.</summary>
    internal sealed class AscentOptionBack : MonoBehaviour, IPointerClickHandler
    {
        internal AscentOption option;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Left clicks already reach OnClick through the button, so only the right button is
            // handled here.
            if (eventData.button == PointerEventData.InputButton.Right && option != null)
                option.Back();
        }
    }
}
