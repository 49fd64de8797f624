/*
 * Runs the local climber's snake paralysis timer, syncs it to other players and shows it as an
 * icon by the stamina bar. Bite sets the local end time and starts one coroutine that knocks the
 * character down at random intervals until the time runs out or the character dies. Every change
 * is broadcast as an absolute network-clock end time keyed by photon view ID, which Listen stores
 * and Left turns back into seconds remaining for any character. Harmony postfixes on item actions,
 * dart hits and remedy clouds end the local paralysis through Cure and Stop. A StaminaBar postfix
 * builds the icon lazily and refreshes it each frame from Left of the observed character.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Peak;
using TMPro;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateAscent.Features {
// Tree snake paralysis: a bitten climber collapses now and then until it wears off or is cured.
// The time left is sent to every player so the icon above the stamina bar shows it for whoever is watched.
internal static class SnakeParalysis {
    /// <summary>
    /// Send and the Listen handler both use this key, so the two must stay the same.
    /// </summary>
    private const string Message = "paralysis";
    private const string IconResource = "UltimateAscent.Paralysis_status.png";
    private const float IconSize = 40f;
    private const float IconStep = 44f;
    private const float ClockSize = 18f;

    /// <summary>
    /// CuresIt compares these by ordinal prefix, so an instance named "Napberry(Clone)" still
    /// matches "Napberry".
    /// </summary>
    private static readonly string[] CureItems = new string[] { BlindnessCures.FirstAidKitPrefab, BlindnessCures.CureAllPrefab, "HealingDart", "Napberry", "MedicinalRoot", "Mandrake_Hidden" };
    /// <summary>
    /// The faded full copy of the icon, drawn under the filling drop so the spent part still shows
    /// faintly.
    /// </summary>
    private static readonly Color Drained = new Color(1f, 1f, 1f, 0.35f);
    /// <summary>
    /// Net.Clock end times by view ID, taken from broadcasts. Entries are replaced but never
    /// removed, and an end time of 0 reads as no paralysis in Left.
    /// </summary>
    private static readonly Dictionary<int, double> endsAt = new Dictionary<int, double>();

    /// <summary>
    /// Time.time when the local paralysis ends; 0 or any past time means not paralysed.
    /// </summary>
    private static float until;
    private static float nextCollapse;
    /// <summary>
    /// Handle of the Collapses coroutine, non-null while one runs, so Bite never starts a second
    /// one.
    /// </summary>
    private static Coroutine running;
    private static GameObject icon;
    private static Image drop;
    private static TMP_Text clock;
    private static Sprite sprite;
    /// <summary>
    /// After one failed load, IconSprite returns null at once instead of retrying every frame.
    /// </summary>
    private static bool spriteFailed;

    private static bool Paralysed {
        get { return until > Time.time; }
    }

    internal static float NextCollapseIn {
        get { return Paralysed ? nextCollapse - Time.time : 0f; }
    }

    internal static int CuresSeen { get; private set; }

    internal static string LastCure { get; private set; } = "";

    internal static bool IconShowing {
        get { return icon != null && icon.activeInHierarchy; }
    }

    internal static string IconText {
        get { return clock != null ? clock.text : ""; }
    }

    internal static Vector2 IconPosition {
        get { return icon != null ? ((RectTransform)icon.transform).anchoredPosition : Vector2.zero; }
    }

    /// <summary>
    /// Malformed messages are ignored, and a newer message for the same view replaces the stored
    /// end time.
    /// </summary>
    internal static void Listen() {
        Net.Handle(Message, new Action<object[]>(args => {
            if (args.Length > 1 && args[0] is int viewId && args[1] is double endTime) {
                endsAt[viewId] = endTime;
            }
        }));
    }

    /// <summary>
    /// A bite while already paralysed restarts the full duration from now rather than adding to it;
    /// with ParalysisSeconds 60 and Strength 1.5 it would end 90 s after the latest bite.
    /// </summary>
    internal static void Bite(Character scout) {
        float now = Time.time;
        if (!Paralysed) {
            // The first collapse delay is only picked on a fresh bite, so repeated bites never
            // push back a pending collapse.
            nextCollapse = now + UnityEngine.Random.Range(Snakes.FirstCollapseMin, Snakes.FirstCollapseMax);
        }
        until = now + Snakes.ParalysisSeconds * NewMobs.Strength;
        if (running == null) {
            running = Snakes.Venom.Runner.StartCoroutine(Collapses(scout));
        }
        Send(scout);
    }

    /// <summary>
    /// The loop yields before each check, so the earliest collapse is one frame after the bite.
    /// </summary>
    private static IEnumerator Collapses(Character scout) {
        while (Paralysed) {
            yield return null;
            if (scout == null || scout.data.dead) {
                break;
            }
            float now = Time.time;
            // Time moves on during the yield, so a frame can pass the while check yet already be
            // past until; this guard stops a collapse at the very end.
            if (now >= nextCollapse && now < until) {
                scout.Fall(Snakes.CollapseSeconds * NewMobs.Strength, 0f);
                nextCollapse = now + UnityEngine.Random.Range(Snakes.CollapseEveryMin, Snakes.CollapseEveryMax);
            }
        }
        // Reached on expiry or death; clearing and broadcasting 0 lets other players hide the
        // icon.
        until = 0f;
        running = null;
        Send(scout);
    }

    private static void Send(Character scout) {
        if (scout == null || scout.photonView == null) {
            return;
        }
        // Remaining local seconds become an absolute network time, because each player's Time.time
        // differs; 30 s left at Net.Clock 1000 sends 1030.
        double endTime = Paralysed ? Net.Clock + (until - Time.time) : 0d;
        Net.SendAll(Message, new object[] { scout.photonView.ViewID, endTime });
    }

    private static void Cure(Character scout, string by) {
        // Only the local character can be cured, and only while paralysed; Stop zeroes until, so a
        // second trigger in the same frame is not counted again.
        if (scout == null || !scout.IsLocal || !Paralysed) {
            return;
        }
        Stop();
        LastCure = by;
        CuresSeen++;
        Plugin.Debug("Tree snake paralysis cured by " + by + ".");
    }

    /// <summary>
    /// The stopped coroutine never reaches its own cleanup, so this clears the state and broadcasts
    /// instead. It runs and sends even when nothing was active.
    /// </summary>
    internal static void Stop() {
        until = 0f;
        if (running != null) {
            Snakes.Venom.Runner.StopCoroutine(running);
            running = null;
        }
        Send(Character.localCharacter);
    }

    internal static float Left(Character scout) {
        double endTime;
        if (scout == null || scout.photonView == null || !endsAt.TryGetValue(scout.photonView.ViewID, out endTime)) {
            return 0f;
        }
        // Remaining time from the network clock, so it is the same for any character whose end
        // time came from another player.
        double left = endTime - Net.Clock;
        // Written as negations so a NaN also returns 0; anything above 121 s is treated as invalid
        // and hidden.
        if (!(left > 0d) || !(left <= 121d)) {
            return 0f;
        }
        return (float)left;
    }

    private static bool CuresIt(Item item) {
        if (item == null) {
            return false;
        }
        string name = item.gameObject.name;
        return CureItems.Any(cure => name.StartsWith(cure, StringComparison.Ordinal));
    }

    private static void UsedOn(Character scout, Item item) {
        if (Paralysed && CuresIt(item)) {
            // "(Clone)" is stripped so LastCure and the log show the plain item name.
            Cure(scout, item.gameObject.name.Replace("(Clone)", ""));
        }
    }

    private static bool InRemedyCloud(Transform part) {
        // Walks up through the parents, so a field nested anywhere under a remedy cloud object
        // counts.
        for (Transform current = part; current != null; current = current.parent) {
            if (current.name.StartsWith(A14_Items.RemedyCloudParent, StringComparison.Ordinal)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null when the sprite cannot be loaded. The icon is anchored to the bar's top-right
    /// corner and starts hidden until Drop activates it.
    /// </summary>
    private static GameObject MakeIcon(StaminaBar bar) {
        Sprite image = IconSprite();
        if (image == null) {
            return null;
        }
        GameObject root = new GameObject("UltimateAscent Paralysis Icon", typeof(RectTransform)) { layer = bar.gameObject.layer };
        RectTransform rect = (RectTransform)root.transform;
        rect.SetParent(bar.transform, false);
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(IconSize, IconSize);
        rect.anchoredPosition = ClimbingChalkItem.StatusIconPosition;
        Image drained = Part(root, "Drained");
        drained.sprite = image;
        drained.color = Drained;
        // Created after Drained, so it draws on top of the faded copy.
        drop = Part(root, "Drop");
        drop.sprite = image;
        drop.type = Image.Type.Filled;
        drop.fillMethod = Image.FillMethod.Vertical;
        // Fills from the bottom, so a fillAmount of 0.5 shows the lower half of the icon.
        drop.fillOrigin = (int)Image.OriginVertical.Bottom;
        clock = Clock(root);
        root.SetActive(false);
        return root;
    }

    private static Image Part(GameObject root, string name) {
        // Stretched over the whole root with zero offsets, so both layers line up exactly.
        GameObject part = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = root.layer };
        RectTransform rect = (RectTransform)part.transform;
        rect.SetParent(root.transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        Image image = part.GetComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    private static TMP_Text Clock(GameObject root) {
        // Font and material are copied from the gloomRises text; if none is found the icon has no
        // clock and Drop skips the text update.
        TMP_Text model = GUIManager.instance != null && GUIManager.instance.gloomRises != null
            ? GUIManager.instance.gloomRises.GetComponentInChildren<TMP_Text>(true)
            : null;
        if (model == null) {
            return null;
        }
        GameObject part = new GameObject("Time Left", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)) { layer = root.layer };
        RectTransform rect = (RectTransform)part.transform;
        rect.SetParent(root.transform, false);
        rect.anchorMin = new Vector2(1f, 0.5f);
        rect.anchorMax = new Vector2(1f, 0.5f);
        // Left pivot at the root's right middle puts the text just right of the icon, 2 units
        // away.
        rect.pivot = new Vector2(0f, 0.5f);
        rect.sizeDelta = new Vector2(64f, 24f);
        rect.anchoredPosition = new Vector2(2f, 0f);
        TextMeshProUGUI text = part.GetComponent<TextMeshProUGUI>();
        text.font = model.font;
        text.fontSharedMaterial = model.fontSharedMaterial;
        text.fontSize = ClockSize;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableWordWrapping = false;
        text.raycastTarget = false;
        return text;
    }

    private static Sprite IconSprite() {
        if (sprite != null || spriteFailed) {
            return sprite;
        }
        try {
            // The 2x2 size is only a placeholder that LoadImage replaces; mipmaps are on for
            // trilinear filtering.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Paralysis_status" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            // The last argument marks the texture non-readable once it is uploaded.
            if (!ImageConversion.LoadImage(texture, ClimbingChalkModel.Resource(IconResource), true)) {
                throw new InvalidDataException("the icon is not a readable image");
            }
            // The sprite covers the whole texture with a centre pivot at 100 pixels per unit.
            sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "Paralysis_status";
            sprite.hideFlags = HideFlags.HideAndDontSave;
        } catch (Exception e) {
            spriteFailed = true;
            Plugin.Log.LogError("The tree snake paralysis icon could not be loaded: " + e.Message);
        }
        return sprite;
    }

    [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
    private static class Healed {
        /// <summary>
        /// Uses the item's holder; Cure ignores anyone but the local character.
        /// </summary>
        private static void Postfix(Action_ModifyStatus __instance) {
            Item item = __instance.item;
            UsedOn(item != null ? item.holderCharacter : null, item);
        }
    }

    [HarmonyPatch(typeof(Action_ClearAllStatus), "RunAction")]
    private static class Cleared {
        private static void Postfix(Action_ClearAllStatus __instance) {
            Item item = __instance.item;
            UsedOn(item != null ? item.holderCharacter : null, item);
        }
    }

    [HarmonyPatch(typeof(Action_RaycastDart), "RPC_DartImpact")]
    private static class Darted {
        private static void Postfix(Action_RaycastDart __instance, int characterID) {
            // A characterID of -1 is treated as no character hit.
            PhotonView view = characterID != -1 ? PhotonNetwork.GetPhotonView(characterID) : null;
            Character target = view != null ? view.GetComponent<Character>() : null;
            // Only the player who owns the hit character reacts, so each cure runs on one machine.
            if (target != null && target.photonView.IsMine) {
                UsedOn(target, __instance.item);
            }
        }
    }

    [HarmonyPatch(typeof(Peak.StatusFieldBase), "Update")]
    private static class InTheCloud {
        private static void Postfix(Peak.StatusFieldBase __instance) {
            // Runs for every status field each frame; only fields the local character is in, under
            // a remedy cloud, cure it.
            if (Paralysed && __instance.characterInField && InRemedyCloud(__instance.transform)) {
                Cure(Character.localCharacter, "Remedy Fungus cloud");
            }
        }
    }

    [HarmonyPatch(typeof(AOE), "Explode")]
    private static class CloudBurst {
        private static void Postfix(AOE __instance) {
            Character local = Character.localCharacter;
            if (Paralysed && local != null && InRemedyCloud(__instance.transform)
                && Vector3.Distance(local.Center, __instance.transform.position) <= __instance.range) {
                Cure(local, "Remedy Fungus cloud");
            }
        }
    }

    [HarmonyPatch(typeof(StaminaBar), "Update")]
    private static class Drop {
        private static void Postfix(StaminaBar __instance) {
            // Reads the observed character, so the icon follows whoever is being watched, not only
            // the local player.
            float left = Plugin.EffectIcons.Value ? Left(Character.observedCharacter) : 0f;
            // The icon is rebuilt when the bar instance changes, but only once there is time to
            // show.
            if (icon == null || icon.transform.parent != __instance.transform) {
                if (left <= 0f) {
                    return;
                }
                icon = MakeIcon(__instance);
                if (icon == null) {
                    return;
                }
            }
            bool show = left > 0f;
            if (icon.activeSelf != show) {
                icon.SetActive(show);
            }
            if (!show) {
                return;
            }
            ((RectTransform)icon.transform).anchoredPosition = ClimbingChalkItem.StatusIconPosition
                + (ClimbingChalkItem.StatusIconShowing ? new Vector2(IconStep, 0f) : Vector2.zero);
            // Fraction of the full duration left; 45 s of a 90 s paralysis fills half. Clamped so
            // a longer remote duration cannot overfill it.
            drop.fillAmount = Mathf.Clamp01(left / (Snakes.ParalysisSeconds * NewMobs.Strength));
            if (clock != null) {
                // Rounded up so the last fraction of a second shows 0:01; 75.3 s becomes 76 and
                // prints "1:16".
                int seconds = Mathf.CeilToInt(left);
                clock.text = string.Format("{0}:{1:00}", seconds / 60, seconds % 60);
            }
        }
    }
}
}
