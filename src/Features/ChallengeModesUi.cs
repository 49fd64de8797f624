using System;
using System.Linq;
using HarmonyLib;
using UltimateAscent.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace UltimateAscent.Features;

/// <summary>The boarding pass offers a blind and a hot toggle in the gap under its title.</summary>
internal static class ChallengeModesUi
{
    /// <summary>
    /// Plays the pass's hover sound only while the row's toggle can be changed, so locked boxes
    /// stay silent.
    /// </summary>
    private sealed class HoverSound : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler
    {
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            var selectable = GetComponent<Selectable>();
            if(selectable != null && selectable.interactable)
                Play(hoverSound, transform);
        }
    }
    private const float LabelSize = 25f, BoxSize = 28f;
    private static readonly Vector2 HeaderMin = new(0.400f, 0.800f), HeaderMax = new(0.665f, 0.965f);

    /// <summary>The two boxes, with their toggles and titles, once built.</summary>
    private static GameObject boxes;
    private static Toggle blind, hot;
    private static TMP_Text blindLabel, hotLabel;
    private static Image blindBox, hotBox;
    /// <summary>The pass the boxes were last shown for.</summary>
    private static BoardingPass shownOn;
    private static float nextFollow;

    /// <summary>The click and hover sounds of the pass's own option toggles.</summary>
    private static SFX_Instance clickSound, hoverSound;

    /// <summary>
    /// False until Make has succeeded, and while the pass or its card is hidden.
    /// </summary>
    internal static bool Shown => boxes != null && boxes.activeInHierarchy;
    internal static Toggle BlindBox => blind;
    internal static Toggle HotBox => hot;

    private static bool Russian => LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian;

    private static void Show(BoardingPass pass)
    {
        // Make returned null, so there is nothing to refresh yet.
        if(boxes == null) return;
        shownOn = pass;
        // Hidden when not offered, though the toggle states below are still kept current.
        boxes.SetActive(ChallengeModes.Offered);
        var locked = ChallengeModes.FromHost;
        blind.interactable = !locked;
        // Without notify, so a refresh never plays the click or writes back into ChallengeModes.
        blind.SetIsOnWithoutNotify(ChallengeModes.Blind);
        Dim(blindLabel, blindBox, locked);
        // When the pass's ascent forces the sun, the hot box shows ticked and fixed whatever the
        // player chose; ChallengeModes.Hot itself is left as it is.
        var forced = ChallengeModes.SunByAscent(CustomRunAscent.OnPass(pass));
        hot.interactable = !forced && !locked;
        hot.SetIsOnWithoutNotify(forced || ChallengeModes.Hot);
        Dim(hotLabel, hotBox, forced || locked);
    }

    /// <summary>Darkens a toggle the player cannot change.</summary>
    private static void Dim(TMP_Text label, Image box, bool fixedBox)
    {
        label.alpha = fixedBox ? 0.55f : 1f;
        box.color = new Color(1f, 1f, 1f, fixedBox ? 0.7f : 1f);
    }

    /// <summary>Refreshes the shown boxes, at most four times a second.</summary>
    internal static void Follow()
    {
        // Unscaled time, so the refresh keeps running while the time scale is zero.
        if(!Shown || shownOn == null || Time.unscaledTime < nextFollow) return;
        nextFollow = Time.unscaledTime + 0.25f;
        Show(shownOn);
    }

    /// <summary>The two boxes, stacked in a column on the pass card.</summary>
    private static GameObject Make(BoardingPass pass)
    {
        // The pass's own option toggle and ASCENT button, so the boxes match the game's look.
        CustomOptionToggle option = pass.customOptionsWindow == null ? null
            : pass.customOptionsWindow.GetComponentsInChildren<CustomOptionToggle>(true)
                .FirstOrDefault(t => t.toggle != null);
        var passCard = Card(pass);
        var button = pass.incrementAscentButton != null ? pass.incrementAscentButton.image : null;
        var tick = option != null ? option.toggle.graphic as Image : null;
        var title = HeaderTitle(pass, passCard);
        // All four are required; on failure boxes stays null, so the next UpdateAscent tries
        // again.
        if(passCard == null || button == null || tick == null || title == null)
        {
            Plugin.Log.LogWarning($"Challenge modes: the boarding pass has no place for their boxes "
                + $"(card {passCard != null}, button {button != null}, tick {tick != null}, "
                + $"title {title != null}).");
            return null;
        }
        // Reached only when tick was found, so option is not null here.
        clickSound = option.sfxClick;
        hoverSound = option.sfxHover;

        // On the pass card itself, anchored in the area beside its header.
        const string ObjectName = "UltimateAscentChallenges";
        var group = new GameObject(ObjectName, typeof(RectTransform));
        var host = (RectTransform)group.transform;
        host.SetParent(passCard, false);
        host.anchorMin = HeaderMin;
        host.anchorMax = HeaderMax;
        // Zero offsets make the group fill exactly its anchors: 40% to 66.5% of the card's width
        // and 80% to 96.5% of its height.
        host.offsetMin = host.offsetMax = Vector2.zero;
        var column = group.AddComponent<VerticalLayoutGroup>();
        column.childAlignment = TextAnchor.MiddleLeft;
        column.spacing = 4f;
        column.childControlWidth = true;
        column.childControlHeight = true;
        column.childForceExpandWidth = false;
        // The two rows split the column's height evenly.
        column.childForceExpandHeight = true;

        blind = Box(group.transform, button, tick, title, pass.ascentTitle.color,
            Russian ? "СЛЕПОЙ РЕЖИМ" : "BLIND MODE", on => ChallengeModes.Blind = on,
            out blindLabel, out blindBox);
        hot = Box(group.transform, button, tick, title, pass.ascentTitle.color,
            Russian ? "ЖАРКИЙ РЕЖИМ" : "HOT MODE", on => ChallengeModes.Hot = on,
            out hotLabel, out hotBox);
        return group;
    }

    /// <summary>The pass's own title card, which its ASCENT title belongs to.</summary>
    private static RectTransform Card(BoardingPass pass)
    {
        var tr = pass.ascentTitle != null ? pass.ascentTitle.transform : null;
        while(tr != null && tr.parent != null && tr.parent != pass.transform) tr = tr.parent;
        return tr as RectTransform;
    }

    /// <summary>
    /// The highest white title on the pass card other than the ASCENT title; its font is used
    /// for the boxes' labels.
    /// </summary>
    private static TMP_Text HeaderTitle(BoardingPass pass, RectTransform passCard)
    {
        if(passCard == null) return null;
        // White means every channel is above 0.9; hidden titles count too, and the one highest in
        // world space wins.
        return passCard.GetComponentsInChildren<TMP_Text>(true)
            .Where(t => t.color.r > 0.9f && t.color.g > 0.9f && t.color.b > 0.9f
                        && t != pass.ascentTitle)
            .OrderByDescending(t => t.rectTransform.position.y)
            .FirstOrDefault();
    }

    /// <summary>A box, filled when its challenge is on, with its title beside it.</summary>
    private static Toggle Box(Transform parent, Image buttonLook, Image tickLook,
        TMP_Text title, Color blue, string text, Action<bool> changed,
        out TMP_Text label, out Image box)
    {
        var row = new GameObject("UltimateAscent " + text, typeof(RectTransform));
        row.transform.SetParent(parent, false);
        // A clear image makes the whole row, label included, catch clicks and hovers for the
        // toggle.
        row.AddComponent<Image>().color = Color.clear;
        var layout = row.AddComponent<HorizontalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.spacing = 12f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;

        var backdrop = new GameObject("Box", typeof(RectTransform));
        backdrop.transform.SetParent(row.transform, false);
        // Drawn with the ASCENT button's sprite.
        box = backdrop.AddComponent<Image>();
        box.sprite = buttonLook.sprite;
        box.type = buttonLook.type;
        box.pixelsPerUnitMultiplier = buttonLook.pixelsPerUnitMultiplier;
        box.color = Color.white;
        var boxSize = backdrop.AddComponent<LayoutElement>();
        // Minimum and preferred are both set, so the layout never shrinks the box below 28.
        boxSize.preferredWidth = boxSize.minWidth = BoxSize;
        boxSize.preferredHeight = boxSize.minHeight = BoxSize;

        // The option toggle's tick, drawn in the blue of the ASCENT title.
        var tick = new GameObject("Tick", typeof(RectTransform));
        tick.transform.SetParent(backdrop.transform, false);
        var glyph = tick.AddComponent<Image>();
        glyph.sprite = tickLook.sprite;
        glyph.preserveAspect = true;
        glyph.color = blue;
        // Clicks pass through the tick to the row.
        glyph.raycastTarget = false;
        var glyphRect = (RectTransform)tick.transform;
        glyphRect.anchorMin = Vector2.zero;
        glyphRect.anchorMax = Vector2.one;
        // A 4-pixel inset on every side leaves the tick a 20 by 20 area inside the 28 by 28 box.
        glyphRect.offsetMin = new Vector2(4f, 4f);
        glyphRect.offsetMax = new Vector2(-4f, -4f);

        var caption = new GameObject("Label", typeof(RectTransform));
        caption.transform.SetParent(row.transform, false);
        var labelText = caption.AddComponent<TextMeshProUGUI>();
        labelText.font = title.font;
        // The pass title's own material, so its outline and glow match.
        labelText.fontSharedMaterial = title.fontSharedMaterial;
        labelText.color = Color.white;
        labelText.fontSize = LabelSize;
        labelText.text = text;
        labelText.enableWordWrapping = false;
        labelText.alignment = TextAlignmentOptions.MidlineLeft;
        labelText.raycastTarget = false;
        label = labelText;

        var toggle = row.AddComponent<Toggle>();
        toggle.targetGraphic = box;
        toggle.graphic = glyph;
        var look = toggle.colors;
        look.normalColor = Color.white;
        look.highlightedColor = new Color(0.86f, 0.9f, 1f, 1f);
        look.pressedColor = new Color(0.70f, 0.78f, 1f, 1f);
        look.selectedColor = Color.white;
        // Locked toggles get no extra tint; Dim does the dimming instead.
        look.disabledColor = Color.white;
        toggle.colors = look;
        toggle.onValueChanged.AddListener(on =>
        {
            // Fires only on a player's change, since Show sets the value without notify.
            Play(clickSound, row.transform);
            changed(on);
        });
        row.AddComponent<HoverSound>();
        return toggle;
    }

    /// <summary>Plays one of the pass's own option sounds at the given place.</summary>
    private static void Play(SFX_Instance sound, Transform at)
    {
        // Silent when the pass had no such sound or there is no sound player.
        if(sound != null && SFX_Player.instance != null)
            SFX_Player.instance.PlaySFX(sound, at.position, null, null);
    }

    /// <summary>Builds the boxes once and refreshes them whenever the pass updates its ascent.</summary>
    [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.UpdateAscent))]
    private static class Refresh
    {
        private static void Postfix(BoardingPass __instance)
        {
            // Built once, on the first pass that has room for the boxes; later calls only refresh
            // them.
            if(boxes == null) boxes = Make(__instance);
            Show(__instance);
        }
    }
}
