using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// The Ascent display counts the runs played on an ascent, and the ones won: both are on the Ascent
    /// roundel, and both are kept per ascent so a stuck player can see how often a climb gets finished.
    /// </summary>
    ///
    /// <remarks>
    /// A run is counted only once, when its id has not been counted already.
    /// </remarks>
    internal static class RunCounts
    {
        /// <summary>
        /// Counts are stored under these prefixes plus the ascent number, e.g. "runs.started.3".
        /// The id-list keys end in "ids", never a number, so they cannot clash with a count key.
        /// </summary>
        const string StartedKey = "runs.started.";
        const string WonKey = "runs.won.";

        // Which runs were already counted; only the newest are kept.
        const string StartedRunsKey = "runs.started.ids";
        const string WonRunsKey = "runs.won.ids";
        /// <summary>
        /// A run older than the newest thirty ids is no longer recognised and could be counted
        /// again.
        /// </summary>
        const int RunsRemembered = 30;

        /// <summary>How far apart the columns of the Ascent roundel are, and the margin kept clear of the dotted line.</summary>
        const float ColumnGap = 28f, LineMargin = 14f;

        /// <summary>How far left of the gate heading's letters the Ascent roundel's columns begin.</summary>
        const float MovedLeft = 40f;

        /// <summary>The gap kept between the player's name and the Ascent roundel's columns.</summary>
        const float NameGap = 24f;

        /// <summary>The smallest the columns and the name let the words shrink to.</summary>
        const float SmallestHeading = 0.7f, SmallestName = 0.7f;

        /// <summary>The run last looked at by <see cref="Tick"/>.</summary>
        static Guid lookedAt = Guid.Empty;

        /// <summary>The Ascent roundel the columns last took their size for, and the sizes that were first theirs.</summary>
        static BoardingPass setOut;
        /// <summary>
        /// Taken once per pass, so each later set-out scales from the original sizes and not from
        /// sizes it already shrank.
        /// </summary>
        static float headingSize, nameSize, gateLeft;

        /// <summary>
        /// The player's name, and its shortened form: taken back from a name already shortened this view.
        /// </summary>
        static string fullName, shortName;

        static bool Russian => LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian;

        /// <summary>
        /// A missing or unparsable value reads as 0.
        /// </summary>
        internal static int Started(int ascent) =>
            ModSave.Get(StartedKey + ascent) is string s && int.TryParse(s, out var v) ? v : 0;

        internal static int Won(int ascent) =>
            ModSave.Get(WonKey + ascent) is string s && int.TryParse(s, out var v) ? v : 0;

        /// <summary>An ascent that is counted: custom runs are not.</summary>
        static bool Counts(int ascent) => ascent >= -1 && ascent <= 25 && !RunSettings.IsCustomRun;

        /// <summary>
        /// Whether this climb may be counted: not while achievements are blocked.
        /// </summary>
        static bool EarnsAchievements => !RunSettings.blockingAchievements;

        /// <summary>The next run counted afresh, and for a new scene.</summary>
        internal static void Reset() => lookedAt = Guid.Empty;

        /// <summary>
        /// Count the run a climb has begun, once, and not while the character is in the airport.
        /// </summary>
        internal static void Tick()
        {
            var manager = RunManager.Instance;
            // This returns before lookedAt is set, so a run first seen in the airport is looked at
            // again once the character leaves it.
            if (manager == null || manager.RunId == Guid.Empty || manager.RunId == lookedAt ||
                Character.localCharacter == null || Character.localCharacter.inAirport)
                return;
            // Set before the checks below, so a run that does not count is not re-checked on every
            // tick.
            lookedAt = manager.RunId;

            int ascent = Ascents.currentAscent;
            // FirstTime records the id, so it goes last: ids are stored only for runs that are
            // actually counted.
            if (Counts(ascent) && EarnsAchievements && FirstTime(StartedRunsKey, manager.RunId))
            {
                ModSave.Set(StartedKey + ascent, (Started(ascent) + 1).ToString());
                Plugin.Log.LogInfo($"Run started on ascent {ascent}: attempt {Started(ascent)} there.");
            }
        }

        /// <summary>
        /// Count the win of the ascent last climbed, once per run; a win with no run id is always counted.
        /// </summary>
        internal static void CountWin()
        {
            int ascent = Ascents.currentAscent;
            // With no manager the run id is empty, and the win is counted without any id check.
            var run = RunManager.Instance != null ? RunManager.Instance.RunId : Guid.Empty;
            // An empty run id short-circuits past FirstTime, so an empty id is never stored in the
            // list.
            if (Counts(ascent) && EarnsAchievements && (run == Guid.Empty || FirstTime(WonRunsKey, run)))
            {
                ModSave.Set(WonKey + ascent, (Won(ascent) + 1).ToString());
                Plugin.Log.LogInfo($"Run won on ascent {ascent}: completion {Won(ascent)} there.");
            }
        }

        /// <summary>True the first time the run is asked about, keeping at most <see cref="RunsRemembered"/>.</summary>
        static bool FirstTime(string key, Guid run)
        {
            var runs = ModSave.Get(key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The "N" format is 32 hex digits with no separators, so no id contains the comma used
            // to join the list.
            string id = run.ToString("N");
            if (runs.Contains(id))
                return false;

            runs.Add(id);
            // Keeps only the newest entries. With 31 ids, Skip(1) drops the oldest.
            ModSave.Set(key, string.Join(",", runs.Skip(Math.Max(0, runs.Count - RunsRemembered))));
            return true;
        }

        /// <summary>
        /// The ascent, attempts and completions columns of the Ascent roundel, named and translated for here.
        /// The ascent column keeps the game's heading.
        /// </summary>
        static void Show(BoardingPass pass)
        {
            var panel = pass.ascentDesc != null && pass.ascentDesc.transform.parent != null
                ? pass.ascentDesc.transform.parent.parent
                : null;
            var level = Text(panel, "Gate (1)");
            var startedHeading = Text(panel, "From");
            var startedCount = Text(panel, "From (1)");
            var wonHeading = Text(panel, "To");
            var wonCount = Text(panel, "To (1)");
            var gateHeading = Text(panel, "Gate");
            // If the game built any of these children differently, the pass is left exactly as the
            // game set it.
            if (level == null || startedHeading == null || startedCount == null ||
                wonHeading == null || wonCount == null || gateHeading == null)
                return;

            int ascent = pass.ascentIndex;
            bool counted = Counts(ascent);

            // The game's localizer would otherwise write its own heading back over these.
            foreach (var heading in new[] { startedHeading, wonHeading })
                foreach (var localizer in heading.GetComponents<LocalizedText>())
                    localizer.enabled = false;
            startedHeading.text = Russian ? "ПОПЫТКИ:" : "ATTEMPTS:";
            wonHeading.text = Russian ? "ПРОЙДЕНО:" : "COMPLETIONS:";

            // The counts, or '-' where the ascent is not counted; the columns are then set out together.
            level.text = counted ? Mathf.Max(0, ascent).ToString() : "-";
            startedCount.text = counted ? Started(ascent).ToString() : "-";
            wonCount.text = counted ? Won(ascent).ToString() : "-";

            SetOut(pass, (RectTransform)panel,
                (gateHeading, level), (startedHeading, startedCount), (wonHeading, wonCount));
        }

        /// <summary>The text of a child of the Ascent roundel, or null where the game has built no such child.</summary>
        static TMP_Text Text(Transform panel, string name) =>
            panel != null ? panel.Find(name)?.GetComponent<TMP_Text>() : null;

        /// <summary>
        /// The Ascent roundel set out in three columns, from left of the gate heading up to the dotted line,
        /// the counts under their headings, and all of it shrunk only as far as needed; the player's name is
        /// then fitted clear of them.
        /// </summary>
        static void SetOut(BoardingPass pass, RectTransform panel,
            params (TMP_Text heading, TMP_Text count)[] columns)
        {
            var name = pass.playerName;
            // A new pass is measured afresh. The same pass keeps its first sizes and gate
            // position.
            if (setOut != pass)
            {
                setOut = pass;
                headingSize = columns[0].heading.fontSize;
                // With auto-sizing on, the largest auto size is the size the name would take at
                // most.
                nameSize = name == null ? 0f : name.enableAutoSizing ? name.fontSizeMax : name.fontSize;

                // The gate heading's letters, not its rectangle, mark where the columns are measured from.
                gateLeft = Letters(columns[0].heading, panel).xMin;
            }

            // The columns run from left of the gate heading to the end of the panel, or short of the dotted line.
            float start = gateLeft - MovedLeft;
            // The columns may run up to the right edge of the ascent description's parent.
            float end = Area((RectTransform)pass.ascentDesc.transform.parent, panel).xMax;
            if (panel.Find("DottedLine") is RectTransform line)
                end = Mathf.Min(end, Area(line, panel).xMin - LineMargin);

            foreach (var (heading, count) in columns)
            {
                // No auto-sizing, wrapping or cutting, so the words are measured at their set size.
                foreach (var text in new[] { heading, count })
                {
                    // Auto-sizing or wrapping would change the letters' extent between measuring
                    // them and placing them.
                    text.enableAutoSizing = false;
                    text.enableWordWrapping = false;
                    text.overflowMode = TextOverflowModes.Overflow;
                }
                // Restores the original size, so the widths summed below are unscaled.
                heading.fontSize = headingSize;
            }

            float width((TMP_Text heading, TMP_Text count) e) =>
                Mathf.Max(Letters(e.heading, panel).width, Letters(e.count, panel).width);
            // Only headings scale, and each column is as wide as its heading or count, whichever
            // is wider. Example: 300 units of room, minus 2×28 for gaps, leaves 244. Widths
            // summing to 305 give 0.8. The result never goes below 0.7, so very long words can
            // still pass the end.
            float scale = Mathf.Clamp(
                (end - start - ColumnGap * (columns.Length - 1)) / columns.Sum(width),
                SmallestHeading, 1f);
            float left = start;
            foreach (var entry in columns)
            {
                // Measured after scaling, so the column advance uses the shrunk heading.
                entry.heading.fontSize = headingSize * scale;
                float widest = width(entry);
                foreach (var part in new[] { entry.heading, entry.count })
                {
                    var box = part.rectTransform;
                    var at = box.anchoredPosition;
                    // Moves the box by the gap between the wanted left and the letters' left edge.
                    // Text alignment and pivot then do not matter.
                    box.anchoredPosition =
                        at + new Vector2(left - Letters(part, panel).xMin, 0f);
                }
                left += widest + ColumnGap;
            }

            // The name must end NameGap short of the columns' start.
            FitName(name, panel, start - NameGap);
        }

        /// <summary>
        /// The player's name kept clear of the roundel's columns: shrunk only as far as it must be, and last of
        /// all cut from the right with '...'.
        /// </summary>
        static void FitName(TMP_Text name, RectTransform panel, float until)
        {
            // nameSize stays 0 when the pass had no name at its first set-out.
            if (name == null || nameSize <= 0f)
                return;

            // The name shortened at the last view is taken back before this one's length is asked.
            if (name.text != shortName)
                fullName = name.text;
            name.text = fullName;
            name.enableAutoSizing = false;
            name.enableWordWrapping = false;
            name.overflowMode = TextOverflowModes.Overflow;
            name.fontSize = nameSize;

            var letters = Letters(name, panel);
            if (letters.xMax <= until)
                return;

            // Example: 180 units to the limit for a name 200 wide gives 0.9 × 0.99 ≈ 0.891. The
            // 0.99 leaves a small margin, and the size never drops below 0.7 of the original.
            name.fontSize = nameSize * Mathf.Max(SmallestName, (until - letters.xMin) / letters.width * 0.99f);
            // One character is dropped per pass until the name fits. At least the first character
            // is always kept, followed by "...".
            for (int end = fullName.Length - 1; end > 0 && Letters(name, panel).xMax > until; end--)
                name.text = fullName.Substring(0, end).TrimEnd() + "...";
            shortName = name.text;
        }

        /// <summary>The panel-space rectangle of the words the text shows, its empty corners left out.</summary>
        static Rect Letters(TMP_Text text, RectTransform within)
        {
            // Without this, textBounds would still reflect the text and size from before the
            // changes just made.
            text.ForceMeshUpdate(true);
            var bounds = text.textBounds;
            // Empty text has no bounds, so the box's left edge is used with zero width.
            if (bounds.size.x <= 0f)
            {
                var box = Area(text.rectTransform, within);
                return new Rect(box.xMin, box.yMin, 0f, box.height);
            }

            // Bounds are in the text's local space, so they are converted through world space into
            // panel space.
            var a = within.InverseTransformPoint(text.transform.TransformPoint(bounds.min));
            var b = within.InverseTransformPoint(text.transform.TransformPoint(bounds.max));
            // Min and max are taken per axis, so a flipped or rotated transform still gives a
            // positive rectangle.
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>The panel-space rectangle of a panel part, whichever way its anchors lie.</summary>
        static Rect Area(RectTransform part, RectTransform within)
        {
            var corners = new Vector3[4];
            // Corner 0 is bottom-left and corner 2 is top-right.
            part.GetWorldCorners(corners);
            var a = within.InverseTransformPoint(corners[0]);
            var b = within.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>The win on the peak, counted once.</summary>
        [HarmonyPatch(typeof(GlobalEvents), nameof(GlobalEvents.TriggerSomeoneWonRun))]
        static class RunWon
        {
            static void Postfix() => CountWin();
        }

        /// <summary>The Ascent roundel shows the ascent's own counts where its numbers are set.</summary>
        [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.UpdateAscent))]
        static class OnThePass
        {
            static void Postfix(BoardingPass __instance) => Show(__instance);
        }
    }
}
