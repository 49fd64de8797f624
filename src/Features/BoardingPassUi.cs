using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UltimateAscent.Compat;
using UltimateAscent.Core;

namespace UltimateAscent.Features
{
    /// <summary>
    /// The boarding pass and everything around the choice of an ascent:
    ///  - while the pass is updated, the highest selectable ascent includes the mod's own;
    ///  - the configured default ascent is chosen the first time the pass opens;
    ///  - optionally the arrows wrap around from the last ascent to the first and opposite;
    ///  - the reward of a regular ascent is shown, scaled and placed under the ascent's text;
    ///  - the gap before the modifiers line is made tighter;
    ///  - the start is held back while a player lacks the same version, and a notice
    ///    under the ascent names those players
    /// </summary>
    static internal class BoardingPassUi
    {
        // -- Above the last ------------------------------------------------------

        // The index True Final Ascent gives its own final ascent on the boarding pass
        internal const int FinalAscentIndex = 1337;

        // -- Everyone must have the same version ---------------------------------

        // The player property under which every player announces which version of
        // Ultimate Ascent they run
        internal const string VersionKey = "UA.v";

        /// <summary>
        /// Set by the first open of the pass in each scene and cleared by OnSceneChanged, so the
        /// default is chosen again after every scene change.
        /// </summary>
        static bool defaultApplied;
        // While the start is held back: the button's own state before that, so that
        // it can be restored afterwards
        static bool startBlocked;
        static bool startWasInteractable;
        /// <summary>
        /// The list that was last acted on; Tick compares against it so that the pass is rebuilt
        /// only when the list has changed.
        /// </summary>
        static string lastMissing;
        /// <summary>
        /// Compared with unscaled time, so the half-second tick keeps running while the game's time
        /// scale is zero.
        /// </summary>
        static float nextRefresh;
        /// <summary>
        /// A destroyed notice compares equal to null in Unity, so one lost with its scene is built
        /// again on the next hold.
        /// </summary>
        static TextMeshProUGUI notice;

        // The scene changes are enough for the verdict to be made anew
        internal static void OnSceneChanged()
        {
            defaultApplied = false;
            startBlocked = false;
            lastMissing = null;
        }

        /// <summary>
        /// From -1 to 25 inclusive; the final ascent's index of 1337 is never regular.
        /// </summary>
        static bool IsRegular(int index) => index >= -1 && index <= 25;

        // -- The ascent's text ----------------------------------------------------

        const float RewardGap = 5f;
        const float NoticeGap = 12f;
        const float RewardWordsGap = 10f;
        const float RewardMargin = 6f;
        /// <summary>
        /// The reward is never shrunk below 70% of its own scale, even when it then reaches past
        /// the room.
        /// </summary>
        const float RewardSmallest = 0.7f;
        // The reward's scale before any fitting, so that the rescaling does not pile up
        // when the ascent is turned
        static Vector3? rewardScale;
        // Inside the text's area rather than the corner
        const float NoticeIndent = 48f;

        // The gap between the objective text and the modifiers line under it: about
        // two lines, what make the game's paragraphs of its ascents
        const string GameGap = "\n\n<alpha=#CC><size=70%>";
        // About a line
        const string TightGap = "\n<size=45%>\n</size><alpha=#CC><size=70%>";

        // The modifiers line follows the objective with a smaller gap than the game's
        static void TightenModifiersLine(BoardingPass pass)
        {
            TMP_Text text = pass.ascentDesc;
            // After the swap the text no longer contains GameGap, so a second pass over the same
            // text changes nothing.
            if (text != null && text.text != null && text.text.Contains(GameGap))
                text.text = text.text.Replace(GameGap, TightGap);
        }

        /// <summary>
        /// When set, this string is used as the list of missing players, even offline, but only for
        /// ascents nine to twenty-five.
        /// </summary>
        internal static string MissingForTest;

        // -- Everyone must have the same version ---------------------------------

        // Twice a second: announces this player's version, and refreshes an open pass
        // when the list of players who lack it has changed
        internal static void Tick()
        {
            // The tick also waits until the game's GUI exists.
            if (Time.unscaledTime < nextRefresh || GUIManager.instance == null)
                return;
            nextRefresh = Time.unscaledTime + 0.5f;
            // The version is announced on every tick, whether or not the pass is open.
            Net.SetLocalPlayer(VersionKey, Plugin.Version);

            BoardingPass pass = GUIManager.instance.boardingPass;
            if (pass == null || !pass.isOpen)
                return;
            // Strings compare by content here. The refresh runs RefreshStart through the postfix
            // on UpdateAscent, and that stores the new list, so this fires once for each change.
            if (MissingPlayers(pass) != lastMissing)
                pass.UpdateAscent();
        }

        // The names of the players who will not be allowed in, or null when everyone has
        // the same version; only where the ascent is chosen, so that nothing here touches
        // a run that is alive
        static string MissingPlayers(BoardingPass pass)
        {
            // Only the ascents from nine to twenty-five need everyone to have the mod
            int id = CustomRunAscent.OnPass(pass);
            if (id < 9 || id > 25)
                return null;
            if (MissingForTest != null)
                return MissingForTest;
            // Offline or outside a room there is nobody else to check.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
                return null;

            List<string> missing = null;
            // A player without the property reads as null and so counts as missing.
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            {
                // Every other player whose announced version differs, or who announced none
                if (!player.IsLocal && !((player.CustomProperties[VersionKey] as string) == Plugin.Version))
                {
                    missing ??= new List<string>();
                    // A player without a name shows as "#" and the actor number, such as "#3".
                    missing.Add(string.IsNullOrEmpty(player.NickName) ? "#" + player.ActorNumber : player.NickName);
                }
            }
            // For example "#2, #3", or null when the list stays empty.
            return missing != null ? string.Join(", ", missing) : null;
        }

        // The start button and the notice under the dropdown of the ascents, and the two
        // must always say the same thing
        static void RefreshStart(BoardingPass pass)
        {
            string missing = MissingPlayers(pass);
            // Stored before anything else, so Tick's comparison matches what the button and notice
            // now show.
            lastMissing = missing;

            // The button's own state is remembered once, when the hold begins, and
            // given back when it ends
            if (missing != null)
            {
                // Captured only at the start of a hold; later refreshes would otherwise record the
                // false that the hold itself set.
                if (!startBlocked)
                {
                    startWasInteractable = pass.startGameButton.interactable;
                    startBlocked = true;
                }
                // Set again on every refresh for as long as the hold lasts.
                pass.startGameButton.interactable = false;
            }
            else if (startBlocked)
            {
                pass.startGameButton.interactable = startWasInteractable;
                startBlocked = false;
            }
            Notice(pass, missing);
        }

        // Nothing to close, only an answer under the dropdown of the ascents
        static void Notice(BoardingPass pass, string missing)
        {
            if (notice == null)
            {
                // No object is built while there is nothing to say.
                if (missing == null)
                    return;
                // The notice goes into the panel that holds the ascent's text, along
                // its bottom edge
                Transform panel = pass.ascentDesc != null && pass.ascentDesc.transform.parent != null
                    ? pass.ascentDesc.transform.parent.parent : null;
                RectTransform panelParent = panel != null ? panel.parent as RectTransform : null;
                if (panelParent == null)
                {
                    // No known place for it, so it goes into the ascent's own text
                    Plugin.Log.LogWarning("Boarding pass: no place for the version notice; it is put in the ascent's text.");
                    // In this case notice stays null, so the next hold tries to find a place
                    // again.
                    pass.ascentDesc.text += "\n\n<color=#FF9A7A><size=70%>" + NoticeText(missing) + "</size></color>";
                    return;
                }
                GameObject gameObject = new GameObject("UltimateAscent Version Notice", typeof(RectTransform));
                RectTransform rect = (RectTransform)gameObject.transform;
                rect.SetParent(panelParent, false);
                // Anchored to the parent's top left with a bottom-left pivot: the notice's bottom
                // line sits NoticeGap above the parent's top edge and NoticeIndent in from its
                // left.
                rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
                rect.pivot = Vector2.zero;
                rect.anchoredPosition = new Vector2(NoticeIndent, NoticeGap);
                // Indented on both sides; a parent 600 wide gives 504.
                rect.sizeDelta = new Vector2(panelParent.rect.width - NoticeIndent * 2f, 0f);

                notice = gameObject.AddComponent<TextMeshProUGUI>();
                notice.font = pass.ascentDesc.font;
                // Uses the font's own material, not whatever material the ascent's text draws
                // with.
                notice.fontSharedMaterial = pass.ascentDesc.font.material;
                // At zero height, bottom alignment and overflow let the text grow upward from that
                // line, however many lines it wraps to.
                notice.fontSize = pass.ascentDesc.fontSize * 0.7f;
                notice.color = new Color32(0xFF, 0x9A, 0x7A, 0xFF);
                notice.alignment = TextAlignmentOptions.BottomLeft;
                notice.enableWordWrapping = true;
                notice.overflowMode = TextOverflowModes.Overflow;
                // Keeps the notice from catching clicks meant for the controls under it.
                notice.raycastTarget = false;
            }
            // Hidden rather than destroyed when everyone matches, and reused on the next hold.
            notice.gameObject.SetActive(missing != null);
            if (missing != null)
                notice.text = NoticeText(missing);
        }

        static string NoticeText(string missing)
            => "Everyone needs Ultimate Ascent " + Plugin.Version + " for this ascent. Missing: " + missing;

        // The visible notice, or null when there is nothing for a player to read
        internal static TMP_Text NoticeShown
            => notice != null && notice.gameObject.activeInHierarchy ? notice : null;

        // -- A reward that does not reach the plane's edge -----------------------

        // The reward is scaled down to fit under the ascent's text, with its words moved
        // to its left, and then placed where the text begins
        static void RewardUnderText(BoardingPass pass)
        {
            RectTransform rewards = pass.reward != null ? pass.reward.transform as RectTransform : null;
            RectTransform area = rewards != null ? rewards.parent as RectTransform : null;
            // Returns when there is no reward, when it is hidden, or when there is no text to
            // place it under.
            if (area == null || !pass.reward.activeSelf || pass.ascentDesc == null)
                return;
            Rect text = TextArea(pass.ascentDesc, area);
            // A text with nothing drawn gives a zero rect, and there is nothing to place under it.
            if (text.width <= 0f)
                return;

            // The words other than the reward's name go to the left of the picture,
            // centred on it, and count into the width that must fit
            rewardScale ??= rewards.localScale;
            // The rect is in the reward's own units, which is why the fit below multiplies it by
            // rewardScale.
            Rect measured = rewards.rect;
            float biggest = measured.width;
            // Inactive children count here, but the placement below counts only the active labels.
            TMP_Text word = pass.reward.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t != pass.rewardText);
            if (word != null)
            {
                Rect label = TextArea(word, rewards);
                // The shift is measured from where the words are now, so once they are in place a
                // later call moves them by about nothing.
                word.rectTransform.anchoredPosition += new Vector2(measured.xMin - RewardWordsGap - label.xMax,
                    measured.center.y - label.center.y);
                // For example, a picture 100 wide with words 60 wide needs 170.
                biggest += label.width + RewardWordsGap;
            }

            // Right up to the map picker's line, when it is shown beside it
            float space = area.rect.xMax - RewardMargin;
            // Only a line in the same area is measured, so its box is in the same space as the
            // room.
            if (MapPicker.Line != null && MapPicker.Line.activeSelf && MapPicker.Line.transform.parent == area)
            {
                RectTransform line = (RectTransform)MapPicker.Line.transform;
                // Rebuilt first so the line's width reflects its current content.
                LayoutRebuilder.ForceRebuildLayoutImmediate(line);
                space = Mathf.Min(space, Area(line, area).xMin - RewardMargin);
            }
            // Below the ascent's text, never covering it
            Rect room = Rect.MinMaxRect(text.xMin, area.rect.yMin, space, text.yMin - RewardGap);
            // The fit never goes above 1, so the reward is only ever shrunk. For example, a room
            // 200 wide, a reward 170 wide and a scale of 1.5 give 200 / 255 = 0.78.
            float fit = Mathf.Min(1f, room.width / (biggest * rewardScale.Value.x),
                room.height / (measured.height * rewardScale.Value.y));
            rewards.localScale = rewardScale.Value * Mathf.Max(fit, RewardSmallest);

            // The reward's box together with the drawn words in it, so that the whole
            // of it is placed at the room's top left
            Rect content = Area(rewards, area);
            // Labels with nothing drawn are skipped by the width check below.
            foreach (TMP_Text label in pass.reward.GetComponentsInChildren<TMP_Text>())
            {
                Rect box = TextArea(label, area);
                content = box.width > 0f ? Rect.MinMaxRect(Mathf.Min(content.xMin, box.xMin), Mathf.Min(content.yMin, box.yMin),
                    Mathf.Max(content.xMax, box.xMax), Mathf.Max(content.yMax, box.yMax)) : content;
            }

            // Computed from the current position, so repeated updates do not drift the reward.
            rewards.anchoredPosition += new Vector2(room.xMin - content.xMin, room.yMax - content.yMax);
        }

        // Where a text begins and ends in a parent's own space, as it is drawn
        static Rect TextArea(TMP_Text text, RectTransform within)
        {
            // Rebuilds the mesh so textBounds reflects a text that was set this same frame.
            text.ForceMeshUpdate(true);
            Bounds b = text.textBounds;
            if (b.size.x <= 0f)
                return Rect.zero;
            Vector3 a = within.InverseTransformPoint(text.transform.TransformPoint(b.min));
            Vector3 c = within.InverseTransformPoint(text.transform.TransformPoint(b.max));
            // Min and max because a flipped or rotated transform can swap the corners.
            return Rect.MinMaxRect(Mathf.Min(a.x, c.x), Mathf.Min(a.y, c.y), Mathf.Max(a.x, c.x), Mathf.Max(a.y, c.y));
        }

        // A box in its parent's own space, as it has been laid out
        static Rect Area(RectTransform part, RectTransform within)
        {
            Vector3[] c = new Vector3[4];
            part.GetWorldCorners(c);
            // Unity gives the corners as bottom-left, top-left, top-right, bottom-right, so 0 and
            // 2 are opposite.
            Vector3 a = within.InverseTransformPoint(c[0]);
            Vector3 d = within.InverseTransformPoint(c[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, d.x), Mathf.Min(a.y, d.y), Mathf.Max(a.x, d.x), Mathf.Max(a.y, d.y));
        }

        // -- Patches -------------------------------------------------------------

        // Whether the pass's own methods are running, so that the patches below change
        // only what they ask
        static class Scope
        {
            /// <summary>
            /// Each thread keeps its own count.
            /// </summary>
            [System.ThreadStatic]
            internal static int Depth;
        }

        // Counts the depth of the pass's own methods, entered before other prefixes
        [HarmonyPatch]
        static class BoardingPassScope
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(BoardingPass), "UpdateAscent");
                yield return AccessTools.Method(typeof(BoardingPass), "IncrementAscent");
                yield return AccessTools.Method(typeof(BoardingPass), "DecrementAscent");
                yield return AccessTools.Method(typeof(BoardingPass), "Initialize");
                yield return AccessTools.Method(typeof(BoardingPass), "OnOpen");
                yield return AccessTools.Method(typeof(BoardingPass), "StartGame");
            }

            /// <summary>
            /// Raised before the other prefixes, so GetMaxAscent called from inside them already
            /// sees the pass at work.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix() => Scope.Depth++;
            /// <summary>
            /// A finalizer runs even when the method throws or a prefix skips it, so the depth
            /// always comes back down. Returning the exception passes it on unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception)
            {
                Scope.Depth--;
                return __exception;
            }
        }

        // While the pass is being worked on, the highest ascent reached includes the
        // ascents unlocked with Ultimate Ascent.
        [HarmonyPatch(typeof(AchievementManager), nameof(AchievementManager.GetMaxAscent))]
        static class ExtendedMaxAscent
        {
            static void Postfix(ref int __result)
            {
                // The game's own value is capped at 8 and then raised to MaxSelectable. A game
                // value of 8 with MaxSelectable 14 gives 14; a game value of 10 with MaxSelectable
                // 5 gives 8.
                if (Scope.Depth > 0 && Plugin.Ready && AscentCatalog.Registered)
                    __result = Mathf.Max(Mathf.Min(__result, 8), Progress.MaxSelectable);
            }
        }

        [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.OnOpen))]
        static class DefaultAscent
        {
            static void Prefix(BoardingPass __instance)
            {
                // While the catalog is not registered the flag stays unset, so a later open tries
                // again.
                if (defaultApplied || !AscentCatalog.Registered)
                    return;
                defaultApplied = true;
                int wanted = Plugin.DefaultAscent.Value;
                // Zero means no default, and a custom run keeps its own choice. Either way the
                // flag is already set for this scene.
                if (wanted == 0 || RunSettings.IsCustomRun)
                    return;
                // Out-of-range values are clamped: 30 with a maximum of 20 gives 20, and -5 gives
                // -1.
                __instance.ascentIndex = Mathf.Clamp(wanted, -1, Progress.MaxSelectable);
            }
        }

        [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.IncrementAscent))]
        static class WrapForward
        {
            [HarmonyPriority(Priority.First)]
            static bool Prefix(BoardingPass __instance)
            {
                if (!(Plugin.WrapAround.Value && AscentCatalog.Registered && !RunSettings.IsCustomRun))
                    return true;
                // With True Final Ascent present, only its final ascent is the last; otherwise any
                // index at or above MaxSelectable is.
                bool last = Tfa.Present ? __instance.ascentIndex == FinalAscentIndex : __instance.ascentIndex >= Progress.MaxSelectable;
                if (!last)
                    return true;
                // Back to the first ascent
                if (__instance.ascentIndex == FinalAscentIndex)
                    Tfa.LeaveFinalAscent();
                // The final ascent is left before the index changes.
                __instance.ascentIndex = -1;
                __instance.UpdateAscent();
                // Skips the game's own increment; the pass is redrawn through UpdateAscent
                // instead.
                return false;
            }
        }

        [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.DecrementAscent))]
        static class WrapBackward
        {
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(BoardingPass __instance)
            {
                // Only the first ascent, -1, wraps backward.
                if (!(Plugin.WrapAround.Value && AscentCatalog.Registered && !RunSettings.IsCustomRun) || __instance.ascentIndex != -1)
                    return true;
                // Wraps to the final ascent when True Final Ascent is present, otherwise to the
                // highest selectable ascent.
                __instance.ascentIndex = Tfa.Present ? FinalAscentIndex : Progress.MaxSelectable;
                __instance.UpdateAscent();
                return false;
            }
        }

        // After the game has shown an ascent: the arrows, the reward of the regular
        // ascents from nine to twenty-five, the text's layout and the start.
        [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.UpdateAscent))]
        static class Refresh
        {
            static void Postfix(BoardingPass __instance)
            {
                if (!AscentCatalog.Registered)
                    return;
                AscentCatalog.Ensure(__instance.ascentData);
                int index = __instance.ascentIndex;
                bool free = RunSettings.IsCustomRun;

                // After the game's own rules for the arrows
                if (!free)
                {
                    // Forward stays open below the maximum, or when wrapping or the final ascent
                    // lies beyond it. On the final ascent the game's own state is kept unless
                    // wrapping is on.
                    if (index != FinalAscentIndex)
                        __instance.incrementAscentButton.interactable = index < Progress.MaxSelectable || Plugin.WrapAround.Value || Tfa.Present;
                    else if (Plugin.WrapAround.Value)
                        __instance.incrementAscentButton.interactable = true;
                    // With wrapping on, backward is open everywhere, including at -1.
                    if (Plugin.WrapAround.Value)
                        __instance.decrementAscentButton.interactable = true;
                }

                // The reward to a round, with its word and colour
                if (!free && IsRegular(index) && index >= 9)
                {
                    bool exists = CosmeticUnlocks.Reward(index, out string word, out Color colour);
                    // Hidden for a round that has no reward.
                    __instance.reward.gameObject.SetActive(exists);
                    if (exists)
                    {
                        __instance.rewardText.text = word;
                        __instance.rewardImage.color = colour;
                    }
                }

                // The text is finished first, because the reward is placed from the text's drawn
                // size.
                TightenModifiersLine(__instance);
                RewardUnderText(__instance);
                RefreshStart(__instance);
            }
        }
    }
}
