using System.Collections;
using TMPro;
using UnityEngine;

namespace UltimateAscent.Core
{
    /// <summary>
    /// A short line for the player on the game's HUD, in the game's language: the Russian text when
    /// the game is in Russian, the English one otherwise.
    /// </summary>
    internal static class Notice
    {
        /// <summary>Counted in real time, so a paused time scale does not hold the line.</summary>
        private const float Seconds = 3f;
        private static TextMeshProUGUI label;
        private static float shownAt;

        internal static void Show(string english, string russian)
        {
            // Made again when the HUD it sat on has gone; without a HUD nothing is shown.
            if (label == null && (label = Make()) == null) return;
            label.text = LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian ? russian : english;
            label.gameObject.SetActive(true);
            shownAt = Time.unscaledTime;
            label.StartCoroutine(HideLater(shownAt));
        }

        private static IEnumerator HideLater(float since)
        {
            yield return new WaitForSecondsRealtime(Seconds);
            // A later Show has restamped shownAt and keeps its own line up for its full time.
            if (shownAt == since) label.gameObject.SetActive(false);
        }

        // Beside the game's gloom banner, in its font, low in the middle of the screen.
        private static TextMeshProUGUI Make()
        {
            TMP_Text model = GUIManager.instance != null && GUIManager.instance.gloomRises != null
                ? GUIManager.instance.gloomRises.GetComponentInChildren<TMP_Text>(true)
                : null;
            if (model == null) return null;
            var part = new GameObject("UltimateAscent Notice", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)) { layer = model.gameObject.layer };
            var rect = (RectTransform)part.transform;
            rect.SetParent(GUIManager.instance.gloomRises.transform.parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.3f);
            rect.sizeDelta = new Vector2(1200f, 60f);
            var text = part.GetComponent<TextMeshProUGUI>();
            text.font = model.font;
            text.fontSharedMaterial = model.fontSharedMaterial;
            text.fontSize = 36f;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            return text;
        }
    }
}
