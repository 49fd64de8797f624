/*
 * Adds a smaller second line under the run's ascent text that names the ascents and modifiers
 * switched off in host options. After AscentUI.Start, a ModifiersLine component is attached to
 * that text. The component polls ModifiersLabel.Text a few times a second and creates its own
 * child label the first time it refreshes. It copies the main text's font and colour, and
 * repositions under it whenever either string changes.
 */
using BepInEx;
using HarmonyLib;
using TMPro;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateAscent.Features
{
    // The modifiers toggled off, shown on the run's own text
    [HarmonyPatch(typeof(AscentUI), nameof(AscentUI.Start))]
    internal static class ModifiersLabel
    {
        /// <summary>
        /// Nothing is shown below ascent 5, and from ascent 5 up cold nights can be listed.
        /// </summary>
        const int FromAscent = 5;

        static bool Russian => LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian;

        /// <summary>
        /// The component check stops a second Start on the same text from stacking a second line.
        /// </summary>
        static void Postfix(AscentUI __instance)
        {
            if (__instance == null || __instance.text == null) return;
            if (__instance.text.GetComponent<ModifiersLine>() != null) return;

            __instance.text.gameObject.AddComponent<ModifiersLine>().main = __instance.text;
        }

        //the ascents and the ones we turned off, each switch is its own setting
        internal static System.Collections.Generic.List<string> Off()
        {
            var off = new System.Collections.Generic.List<string>();
            // Capped at 25, so switches above 25 are never listed. For example, ascent 10 with 8
            // on and 9 off gives just "9".
            int ascent = Mathf.Min(Ascents._currentAscent, 25);

            if (ascent >= 8 && !HostOptions.Ascent8On) off.Add(8.ToString());

            for (int a = 9; a <= ascent; a++)
                if (!HostOptions.AscentOn(a)) off.Add(a.ToString());

            if (ascent >= FromAscent && !HostOptions.ColdNightsOn)
                off.Add(Russian ? "ХОЛОДНЫЕ НОЧИ" : "COLD NIGHTS");

            // Hot campfires is listed only while ascent 17 itself is on, so with 17 off the list
            // reads "17" alone.
            if (ascent >= 17 && HostOptions.AscentOn(17) && !HostOptions.HotCampfiresOn)
                off.Add(Russian ? "ГОРЯЧИЕ КОСТРЫ" : "HOT CAMPFIRES");

            return off;
        }

        internal static string Text()
        {
            if (!Rules.InRun || !Rules.ByAscent || Ascents._currentAscent < FromAscent) return "";
            var off = Off();
            if (off.Count == 0) return "";

            return (Russian ? "ВЫКЛЮЧЕНЫ: " : "MODIFIERS OFF: ") +
                string.Join(", ", off);
        }
    }

    //the values are untouched, it only draws a smaller line under the other panel
    internal sealed class ModifiersLine : MonoBehaviour
    {
        /// <summary>
        /// The extra line uses half the main font size, sits Gap units below the main text's
        /// bounds, and refreshes every Every seconds.
        /// </summary>
        const float Size = 0.5f;
        const float Gap = 2f;
        const float Every = 0.25f;

        internal TMP_Text main;
        TextMeshProUGUI line;
        string shownMain;
        float next;

        internal string Shown => line != null && line.gameObject.activeSelf ? line.text : "";

        void LateUpdate()
        {
            // Unscaled time keeps the refresh running while the game's timeScale is zero.
            if (main == null || Time.unscaledTime < next) return;
            next = Time.unscaledTime + Every;

            var text = ModifiersLabel.Text();

            // Created lazily here rather than in Postfix, because Make copies font and material
            // from main, which is set just after AddComponent.
            if (line == null) line = Make();

            // Hidden whenever nothing is off or the run's own text is empty.
            bool show = text.Length > 0 && main.text.Length > 0;
            if (line.gameObject.activeSelf != show) line.gameObject.SetActive(show);
            if (!show) return;

            line.color = main.color;

            // Repositions only when one of the strings changed, since Place forces a mesh rebuild
            // of main.
            if (line.text != text || shownMain != main.text)
            {
                line.text = text;
                shownMain = main.text;
                Place();
            }
        }

        TextMeshProUGUI Make()
        {
            var go = new GameObject("UltimateAscent Modifiers", typeof(RectTransform));
            go.transform.SetParent(main.transform, false);

            var txt = go.AddComponent<TextMeshProUGUI>();
            txt.font = main.font;
            txt.fontSharedMaterial = main.fontSharedMaterial;
            txt.fontSize = main.fontSize * Size;
            txt.enableWordWrapping = false;
            txt.overflowMode = TextOverflowModes.Overflow;
            txt.raycastTarget = false;

            return txt;
        }

        void Place()
        {
            // Forces the mesh rebuild so textBounds describes main's current text, not the text
            // from the last render.
            main.ForceMeshUpdate(false, false);
            var bounds = main.textBounds;

            var align = main.horizontalAlignment;
            // Right maps to 1 and Left to 0; every other alignment, such as Center or Justified,
            // maps to 0.5.
            float side = align == HorizontalAlignmentOptions.Right ? 1f
                       : align == HorizontalAlignmentOptions.Left ? 0f : 0.5f;

            line.alignment = side > 0.75f ? TextAlignmentOptions.TopRight
                           : side < 0.25f ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Top;

            //a box as wide as what it can hold, but never narrower than the panel
            var rt = line.rectTransform;
            // Anchoring at main's pivot measures anchoredPosition from main's local origin, the
            // same space textBounds uses.
            rt.anchorMin = rt.anchorMax = main.rectTransform.pivot;
            rt.pivot = new Vector2(side, 1f);
            // For example, a main font size of 36 gives an 18 line and a box 25.2 tall.
            rt.sizeDelta = new Vector2(Mathf.Max(main.rectTransform.rect.width, 600f),
                                       line.fontSize * 1.4f);

            float x = side > 0.75f ? bounds.max.x
                    : side < 0.25f ? bounds.min.x : bounds.center.x;

            rt.anchoredPosition = new Vector2(x, bounds.min.y - Gap);
        }
    }
}
