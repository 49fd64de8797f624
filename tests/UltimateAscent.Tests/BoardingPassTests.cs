/*
 * These xUnit tests cover the airport's boarding pass, the map picker, the Blind and Hot challenge
 * modes, the run counters, the Custom Run screen's rows and item lists, and the added cosmetics.
 * Each test changes config entries, save keys, the Photon room or the custom-run setting through
 * helpers that return an Undo. The `using` declarations run those undos when the test's scope
 * ends, in reverse order, so a change does not carry into the next test. Airport and Open bring up
 * the pass, Host.Climb and StandInGame.Escape play a run, and the assertions read UI text, ModSave
 * values and the log lines written since Host.Mark.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Game.Content;
using Photon.Pun;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace UltimateAscent.Tests
{
    // Heading 2 of shared/JOBS.md: the boarding pass, the Custom Run screen and the cosmetics.
    public class BoardingPassTests
    {
        // The plug-in is started before a test reads its settings.
        public BoardingPassTests() => Host.Start();

        /// <summary>
        /// Dispose runs the given action once per call. Tests pair it with `using` so that each
        /// restore runs even when an assertion throws.
        /// </summary>
        sealed class Undo(Action undo) : IDisposable { public void Dispose() => undo(); }

        static Undo Set<T>(ConfigEntry<T> entry, T value)
        {
            // The old value is captured before the write, so the restore puts back whatever the
            // entry held, even a value set by an earlier helper.
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        static Undo Save(params string[] pairs)
        {
            // The arguments must alternate key and value, with an even count. The old value for
            // the key at i is kept at i + 1, so the arrays line up index for index. For example,
            // ("map.pick", "", "map.day", "") stores the two old values at indices 1 and 3.
            var old = new string[pairs.Length];
            for (int i = 0; i < pairs.Length; i += 2) { old[i + 1] = ModSave.Get(pairs[i]); ModSave.Set(pairs[i], pairs[i + 1]); }
            // The restore writes back the old values and does not delete keys. A key that did not
            // exist before is restored to whatever ModSave.Get returned for it.
            return new Undo(() => { for (int i = 0; i < pairs.Length; i += 2) ModSave.Set(pairs[i], old[i + 1]); });
        }

        // An online room (this client the host, or a guest of a remote host) with these others in it.
        static Undo Room(bool asMaster, params string[] others)
        {
            // The current room is left before a new one starts, so players added by an earlier
            // test do not remain. The undo returns to a fresh room started with no arguments.
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.StartRoom(true, asMaster);
            foreach (string name in others) PhotonNetwork.AddRemotePlayer(name);
            return new Undo(() => { PhotonNetwork.LeaveRoom(); PhotonNetwork.StartRoom(); });
        }

        // A custom run, with the Custom Run screen's Ascent row at that ascent (null: Off).
        static Undo Custom(int? ascent)
        {
            RunSettings._isCustomRun = true;
            // Null stores 0, which shows Off on the row. Any ascent goes through
            // CustomRunAscent.ValueOf, so the stored number is not the ascent itself.
            RunSettings.SetValue(CustomRunAscent.Setting, ascent.HasValue ? CustomRunAscent.ValueOf(ascent.Value) : 0);
            // The undo turns the custom run off, resets the row, and saves to disk so the reset
            // also holds for settings read back from disk.
            return new Undo(() => { RunSettings._isCustomRun = false; RunSettings.SetValue(CustomRunAscent.Setting, 0); RunSettings.SaveToDisk(); });
        }

        // The airport, its first frame run, and its boarding pass.
        static BoardingPass Airport()
        {
            Host.Start();
            StandInGame.Boot();
            // One frame lets the airport build its interface before the boarding pass is taken
            // from GUIManager.
            Host.Frames(1);
            return GUIManager.instance.boardingPass;
        }

        static BoardingPass Open(int ascent, BoardingPass pass = null)
        {
            // Open boots a fresh airport only when no pass is passed in. Passing an existing pass
            // lets a test reopen it without loading the scene again.
            pass ??= Airport();
            pass.ascentIndex = ascent;
            pass.OnOpen();
            return pass;
        }

        /// <summary>
        /// The map picker's buttons are found by name under its line, and clicking invokes the same
        /// onClick a player's click would.
        /// </summary>
        static void Click(string name) => MapPicker.Line.transform.Find("UltimateAscent Map " + name).GetComponent<Button>().onClick.Invoke();

        static void Seconds(float seconds) => EngineLoop.RunFrame(seconds);

        /// <summary>
        /// The attempts and completions labels are found by name two parents above the ascent
        /// description.
        /// </summary>
        static string Roundel(BoardingPass pass, string name) => pass.ascentDesc.transform.parent.parent.Find(name).GetComponent<TMPro.TMP_Text>().text;

        /// <summary>
        /// A private static field is set to null by name. GetField returns null for a name that
        /// does not exist, and the call then throws. The tests use it on found, present and ready
        /// around changes to the map folder and the plug-in list.
        /// </summary>
        static void Forget(Type type, string field) => type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        // ---- the pass ----

        [Fact] // J15
        public void VersionCheckHoldsTheStartUntilEveryoneHasTheMod()
        {
            using var unlock = Set(Plugin.UnlockAll, true);
            // The room has one remote player who has not published a version, so the check has
            // someone to report missing.
            using var room = Room(true, "Bob");
            BoardingPass pass = Open(12);
            // Each check gets 0.6 s of game time before the button and the notice are read.
            Seconds(0.6f);
            Assert.False(pass.startGameButton.interactable);
            Assert.Equal("Everyone needs Ultimate Ascent 1.6.8 for this ascent. Missing: Bob", BoardingPassUi.NoticeShown?.text);
            // Publishing the version as that player's custom property must clear the block on the
            // next check.
            PhotonNetwork.PlayerList.Single(p => p.NickName == "Bob").SetCustomProperties(new Hashtable { ["UA.v"] = "1.6.8" });
            Seconds(0.6f);
            Assert.True(pass.startGameButton.interactable);
            Assert.Null(BoardingPassUi.NoticeShown);
        }

        [Fact] // J15: only the mod's own ascents need it
        public void VersionCheckLeavesTheGamesAscentsAlone()
        {
            using var room = Room(true, "Bob");
            // At ascent 0 the same remote player without the mod must not hold the start.
            BoardingPass pass = Open(0);
            Seconds(0.6f);
            Assert.True(pass.startGameButton.interactable);
            Assert.Null(BoardingPassUi.NoticeShown);
        }

        [Fact] // J16
        public void PassOffersTheAscentsWonOrAllWhenUnlocked()
        {
            using var kept = Host.KeepProgress();
            using var progress = Set(Plugin.ExtendedProgress, 0);
            using var unlock = Set(Plugin.UnlockAll, false);
            // Winning ascents 8 and 9 through the nadir leaves ascent 10 as the highest one
            // offered. Of the 11 clicks from ascent 0, only 10 can move the pass, so the eleventh
            // must be refused. Once UnlockAll is on, one more click reaches 11.
            Host.Climb(8);
            StandInGame.Escape(viaNadir: true);
            Host.Climb(9);
            StandInGame.Escape(viaNadir: true);
            BoardingPass pass = Open(0);
            for (int i = 0; i < 11; i++) pass.incrementAscentButton.onClick.Invoke();
            Assert.Equal("ASCENT 10", pass.ascentTitle.text);
            Plugin.UnlockAll.Value = true;
            pass.incrementAscentButton.onClick.Invoke();
            Assert.Equal(11, pass.ascentIndex);
        }

        [Theory] // J17
        [InlineData(true, 12)]
        [InlineData(false, 0)]
        public void PassOpensAtTheDefaultAscentOncePerScene(bool all, int shown)
        {
            using var unlock = Set(Plugin.UnlockAll, all);
            using var wanted = Set(Plugin.DefaultAscent, 12);
            // The pass opens at -1 and must jump to the default of 12 only when everything is
            // unlocked. Otherwise it must show 0.
            BoardingPass pass = Open(-1);
            Assert.Equal(shown, pass.ascentIndex);
            // A second OnOpen in the same scene must leave -1 alone, so the default applies only
            // once per scene.
            pass.ascentIndex = -1;
            pass.OnOpen();
            Assert.Equal(-1, pass.ascentIndex);
        }

        [Fact] // J17: a custom run keeps its own choice
        public void DefaultAscentLeavesACustomRunAlone()
        {
            using var wanted = Set(Plugin.DefaultAscent, -1);
            using var custom = Custom(null);
            // Even with a default of -1, a custom run opened at ascent 0 must stay at 0.
            Assert.Equal(0, Open(0).ascentIndex);
        }

        [Theory] // J18
        [InlineData(true)]
        [InlineData(false)]
        public void ArrowsWrapBetweenTenderfootAndTheFinalAscent(bool wrap)
        {
            using var wrapping = Set(Plugin.WrapAround, wrap);
            BoardingPass pass = Open(-1);
            // At -1 the down arrow can be used only when wrapping is on. Stepping down then lands
            // on the final ascent, or stays at -1 when wrapping is off.
            Assert.Equal(wrap, pass.decrementAscentButton.interactable);
            pass.DecrementAscent();
            Assert.Equal(wrap ? BoardingPassUi.FinalAscentIndex : -1, pass.ascentIndex);
            // Lent is set first, so the next step up shows whether leaving the final ascent clears
            // it. With wrapping, the step goes to -1 and Lent must be false. Without wrapping, the
            // step goes to 0 and Lent must stay true.
            TrueFinalAscent.FinalAscentTerrainRandomiser.Lent = true;
            pass.IncrementAscent();
            Assert.Equal(wrap ? -1 : 0, pass.ascentIndex);
            Assert.Equal(!wrap, TrueFinalAscent.FinalAscentTerrainRandomiser.Lent);
            TrueFinalAscent.FinalAscentTerrainRandomiser.Lent = false;
        }

        [Theory] // J19
        [InlineData(25, "", true)]
        [InlineData(24, "", false)]
        [InlineData(25, "painsash", false)]
        public void PainSashRewardShowsUnderTheTextWhileLocked(int ascent, string unlocked, bool shown)
        {
            using var unlock = Set(Plugin.UnlockAll, true);
            using var save = Save("unlocked", unlocked);
            BoardingPass pass = Open(ascent);
            // The reward shows at ascent 25 only while painsash is not in the unlocked list.
            // Ascent 24 never shows it.
            Assert.Equal(shown, pass.reward.activeSelf);
            // The spacing markup is in the description in every case, whether or not the reward
            // shows.
            Assert.Contains("\n<size=45%>\n</size><alpha=#CC><size=70%>", pass.ascentDesc.text);
            if (!shown) return;
            Assert.Equal("PAIN SASH", pass.rewardText.text);
            var corners = new Vector3[4];
            ((RectTransform)pass.reward.transform).GetWorldCorners(corners);
            // The forced mesh update refreshes textBounds, so the reward's top can be compared
            // with the text's current bottom. The top must lie below the text.
            pass.ascentDesc.ForceMeshUpdate(true);
            Assert.True(corners[1].y < pass.ascentDesc.transform.TransformPoint(pass.ascentDesc.textBounds.min).y);
        }

        // ---- the map picker ----

        [Fact] // J20
        public void MapPickerStepsToAnotherMapAndKeepsThePickForToday()
        {
            using var save = Save("map.pick", "", "map.day", "");
            Open(0);
            Assert.True(MapPicker.Line.activeSelf);
            Assert.Equal($"TODAY'S MAP ({MapPicker.Today})", MapPicker.Label.text);
            Click("Next");
            // The step moves forward modulo Count. Split(" (") removes any part in brackets,
            // leaving the plain label. When the step wraps to index 0 the label starts with
            // TODAY'S MAP, otherwise it reads MAP n.
            int next = (MapPicker.Today + 1) % MapPicker.Count;
            Assert.Equal(next == 0 ? "TODAY'S MAP" : "MAP " + next, MapPicker.Label.text.Split(" (")[0]);
            Assert.Equal(next.ToString(), ModSave.Get("map.pick"));
            // The day is saved next to the pick, so the pick counts only for that day.
            Assert.Equal(MapPicker.Day.ToString(), ModSave.Get("map.day"));
        }

        [Fact] // J20: a pick counts only on its own day
        public void PickFromAnotherDayFallsBackToTodaysMap()
        {
            // The stored day is "1" and does not match MapPicker.Day, so the saved pick is ignored
            // and today's map is shown.
            using var save = Save("map.pick", ((MapPicker.Today + 1) % 4).ToString(), "map.day", "1");
            Open(0);
            Assert.StartsWith("TODAY'S MAP", MapPicker.Label.text);
        }

        [Theory] // J20, J24, J26: the extras off, or a guest in a room
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void PickerAndModesAreTheHostsAndOnlyWithTheExtras(bool extras, bool host)
        {
            using var on = Set(Plugin.BoardingPassExtras, extras);
            using var save = Save("blindmode", "1");
            using var room = Room(host);
            // As a guest, the room's value of 2 must turn Hot on, with its box ticked and locked,
            // while Blind stays off.
            if (!host) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["UA.modes"] = 2 });
            Open(0);
            Assert.False(MapPicker.Line.activeSelf);
            // Blind is saved as "1" on this machine, yet it must not apply in either case. The
            // saved value must also stay "1" afterwards.
            Assert.False(ChallengeModes.Blind);
            Assert.Equal(!extras, !ChallengeModesUi.Shown);
            Assert.Equal(!host, ChallengeModes.Hot && ChallengeModesUi.HotBox.isOn && !ChallengeModesUi.HotBox.interactable);
            Assert.Equal("1", ModSave.Get("blindmode"));
        }

        [Fact] // J21
        public void PickedMapIsLoadedInsteadOfTodays()
        {
            // Pick is two steps away from today modulo 4, so it always differs from today's map.
            int pick = (MapPicker.Today + 2) % 4;
            using var save = Save("map.pick", pick.ToString(), "map.day", MapPicker.Day.ToString());
            int mark = Host.Mark();
            // The climb must load the picked scene, and the log since the mark must say so.
            Host.Climb(3, 1);
            Assert.Equal("Level_" + pick, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Contains($"[Info   :Ultimate Ascent] Map picker: loading MAP {pick} (Level_{pick}) instead of today's.", Host.LogSince(mark));
        }

        [Theory] // J21: today's map, and TFA's own final ascent, load as the game loads them
        [InlineData(0)]
        [InlineData(1337)]
        public void TodaysMapAndTheFinalAscentLoadAsTheGameDoes(int today)
        {
            // Ascent 3 with no saved pick loads today's scene. The other row saves a pick of
            // another map and climbs at the given ascent, and today's scene must load all the
            // same.
            using var save = Save("map.pick", today == 0 ? "" : ((MapPicker.Today + 1) % 4).ToString(), "map.day", MapPicker.Day.ToString());
            Host.Climb(today == 0 ? 3 : today, 1);
            Assert.Equal("Level_" + MapPicker.Today, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        [Theory] // J22
        [InlineData(false)]
        [InlineData(true)]
        public void MapBiomesNameTheBiomesOfOtherMapsOnly(bool biomes)
        {
            // The picked map is 2, or 3 when today is 2, so the pick is never today's map.
            int pick = MapPicker.Today == 2 ? 3 : 2;
            using var save = Save("map.pick", pick.ToString(), "map.day", MapPicker.Day.ToString());
            using var letters = Set(Plugin.MapBiomes, biomes);
            Open(0);
            // Biome letters are added to another map's label only when MapBiomes is on. Today's
            // name never gets them.
            Assert.Equal("MAP " + pick + (biomes ? pick == 2 ? " (STMC)" : " (SRMG)" : ""), MapPicker.Label.text);
            Assert.Equal($"TODAY'S MAP ({MapPicker.Today})", MapPicker.Name(MapPicker.Today));
        }

        // A Builder map, and two files that are not maps, in a folder BuilderMaps reads.
        static Undo BuilderFolder()
        {
            string root = Path.Combine(BepInEx.Paths.PluginPath, "SomeMaps");
            string folder = Path.Combine(root, "BuilderMaps");
            Directory.CreateDirectory(folder);
            // Only the first file has both a numbered name and the header line, so exactly one
            // Builder map must be found. The second has a number but no header, and the third has
            // a header but no number.
            File.WriteAllText(Path.Combine(folder, "7_cliffs.map"), "TFAMap 1\nkey=a\tb|ch=S1,R2,M3,G4|c\n");
            File.WriteAllText(Path.Combine(folder, "8_notes.map"), "notes\nkey=a\n");
            File.WriteAllText(Path.Combine(folder, "cliffs.map"), "TFAMap 1\nkey=a\n");
            // Found is cleared after the files are written, so the next look at BuilderMaps reads
            // the folder again.
            Forget(typeof(BuilderMaps), "found");
            // The undo deletes the whole root folder and clears found again, so the next test sees
            // no Builder maps.
            return new Undo(() => { Directory.Delete(root, true); Forget(typeof(BuilderMaps), "found"); });
        }

        [Fact] // J23, J20, J21
        public void BuilderMapIsOfferedAndStartsThroughTrueFinalAscent()
        {
            using var save = Save("map.pick", "", "map.day", "");
            using var folder = BuilderFolder();
            int mark = Host.Mark();
            Open(0);
            Assert.Contains("[Info   :Ultimate Ascent] Builder maps: 1 found.", Host.LogSince(mark));
            // The loop is bounded by Total, so it stops even if no Builder label ever appears.
            for (int i = 0; i < MapPicker.Total && !MapPicker.Label.text.StartsWith("Builder"); i++) Click("Next");
            Assert.Equal("Builder: MAP 7", MapPicker.Label.text);
            Assert.Equal("b7", ModSave.Get("map.pick"));
            Host.Climb(5, 1);
            // A Builder map is played by loading Level_0 at the chosen ascent.
            Assert.Equal(("Level_0", 5), (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, Ascents.currentAscent));
            Assert.Contains("[Info   :Ultimate Ascent] Map picker: loading Builder: MAP 7 (7_cliffs.map) as TFA's FINAL ASCENT on ascent 5.", Host.LogSince(mark));
        }

        [Fact] // J23: without True Final Ascent
        public void BuilderMapsNeedTrueFinalAscent()
        {
            var tfa = BepInEx.Bootstrap.Chainloader.PluginInfos[Tfa.Guid];
            // The plug-in entry is removed and the cached flags are cleared, so the mod checks
            // again and finds the plug-in missing.
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(Tfa.Guid);
            Forget(typeof(Tfa), "present");
            Forget(typeof(TfaMaps), "ready");
            try
            {
                using var save = Save("map.pick", "b7", "map.day", MapPicker.Day.ToString());
                using var folder = BuilderFolder();
                int mark = Host.Mark();
                Open(0);
                Assert.Contains("[Info   :Ultimate Ascent] Builder maps: 1 found (True Final Ascent is needed to play them).", Host.LogSince(mark));
                // The map file is still counted in the log, but BuilderMaps.Count must be 0 and
                // Total must equal the built-in count. The saved pick "b7" then falls back to
                // today's map.
                Assert.Equal((0, MapPicker.Count), (BuilderMaps.Count, MapPicker.Total));
                Assert.StartsWith("TODAY'S MAP", MapPicker.Label.text);
            }
            finally
            {
                // The finally block puts the plug-in back and clears the flags again, so later
                // tests find it. The usings inside the try have already been disposed by this
                // point.
                BepInEx.Bootstrap.Chainloader.PluginInfos[Tfa.Guid] = tfa;
                Forget(typeof(Tfa), "present");
                Forget(typeof(TfaMaps), "ready");
            }
        }

        // ---- Blind and Hot ----

        [Fact] // J24
        public void ChallengeTogglesAreSavedAndSharedWithTheRoom()
        {
            using var save = Save("blindmode", "", "hotmode", "");
            using var room = Room(true);
            Open(0);
            ChallengeModesUi.BlindBox.isOn = true;
            ChallengeModesUi.HotBox.isOn = true;
            // One frame lets the toggle changes be saved and sent to the room.
            Host.Frames(1);
            Assert.Equal(("1", "1"), (ModSave.Get("blindmode"), ModSave.Get("hotmode")));
            // With both boxes on, the room's value is 3.
            Assert.Equal(3, PhotonNetwork.CurrentRoom.CustomProperties["UA.modes"]);
            Assert.True(ChallengeModes.Hot);
        }

        [Fact] // J24: Hot Mode roasts below ascent 23 only
        public void HotModeRoastsInTheClimbBelowTheSunAscents()
        {
            using var save = Save("hotmode", "1");
            Host.Climb(12, 1);
            // Hot Mode must roast at ascent 12 but not at 23.
            Assert.True(ChallengeModes.HotRoasts);
            Host.Climb(23, 1);
            Assert.False(ChallengeModes.HotRoasts);
        }

        [Fact] // J25
        public void BlindModeDarkensTheScreenDuringTheClimb()
        {
            using var save = Save("blindmode", "1");
            Host.Climb(3, 2);
            Scoutmaster scoutmaster = UnityEngine.Object.FindAnyObjectByType<Scoutmaster>();
            Assert.Equal(1f, scoutmaster.mat.GetFloat("_Strength"));
            // The strength is set to 0 and the scoutmaster's own visuals are run, and Blind Mode
            // must put the strength back to 1. After Blind is turned off, one frame must leave it
            // at 0.
            scoutmaster.mat.SetFloat("_Strength", 0f);
            scoutmaster.DoVisuals();
            Assert.Equal(1f, scoutmaster.mat.GetFloat("_Strength"));
            ModSave.SetBool("blindmode", false);
            Host.Frames(1);
            Assert.Equal(0f, scoutmaster.mat.GetFloat("_Strength"));
        }

        [Fact] // J26
        public void ChallengeTogglesOnThePassWithHotForcedFrom23()
        {
            using var unlock = Set(Plugin.UnlockAll, true);
            using var save = Save("hotmode", "");
            Open(23);
            Assert.True(ChallengeModesUi.Shown);
            Assert.Equal(new[] { "BLIND MODE", "HOT MODE" }, new[] { ChallengeModesUi.BlindBox, ChallengeModesUi.HotBox }
                .Select(t => t.GetComponentInChildren<TMPro.TMP_Text>().text));
            Assert.True(ChallengeModesUi.BlindBox.interactable);
            // At 23 the Hot box shows ticked and locked, yet ChallengeModes.Hot stays false,
            // because only the box reflects the forced state here.
            Assert.True(ChallengeModesUi.HotBox.isOn && !ChallengeModesUi.HotBox.interactable);
            Assert.False(ChallengeModes.Hot);
        }

        // ---- the modifiers line and the counts ----

        [Theory] // J27
        [InlineData(12, "MODIFIERS OFF: 8, COLD NIGHTS")]
        [InlineData(4, "")]
        public void ModifiersLineNamesWhatIsOff(int ascent, string line)
        {
            // Ascent 8 and Cold Nights are both turned off, so the line at ascent 12 must name
            // both. At ascent 4 it must be empty.
            using var eight = Set(Plugin.Ascent8, false);
            using var nights = Set(Plugin.ColdNights, false);
            Host.Climb(ascent, 2);
            Assert.Equal(line, UnityEngine.Object.FindAnyObjectByType<ModifiersLine>().Shown);
        }

        [Fact] // J28
        public void RunsStartedAndWonAreCountedOncePerRun()
        {
            using var kept = Host.KeepProgress();
            using var save = Save("runs.started.3", "", "runs.won.3", "", "runs.started.ids", "", "runs.won.ids", "");
            Host.Climb(3, 2);
            Assert.Equal("1", ModSave.Get("runs.started.3"));
            // The run ID is written in the "N" format, which is 32 hex digits with no hyphens, and
            // the counter must count each ID once.
            Assert.Equal(RunManager.Instance.RunId.ToString("N"), ModSave.Get("runs.started.ids"));
            Assert.True(StandInGame.Escape());
            Assert.Equal(("1", RunManager.Instance.RunId.ToString("N")), (ModSave.Get("runs.won.3"), ModSave.Get("runs.won.ids")));
        }

        [Fact] // J28, J10: a custom run is not counted and unlocks nothing
        public void CustomRunsAreNotCountedAndUnlockNothing()
        {
            using var kept = Host.KeepProgress();
            using var progress = Set(Plugin.ExtendedProgress, 0);
            using var save = Save("runs.started.12", "", "runs.won.12", "");
            using var custom = Custom(null);
            Host.Climb(12, 2);
            Assert.True(StandInGame.Escape());
            // A custom win must leave both counters empty and ExtendedProgress at 0.
            Assert.Equal(("", "", 0), (ModSave.Get("runs.started.12"), ModSave.Get("runs.won.12"), Plugin.ExtendedProgress.Value));
        }

        [Fact] // J29
        public void PassShowsAttemptsAndCompletionsAndShortensTheName()
        {
            using var kept = Host.KeepProgress();
            using var save = Save("runs.started.3", "", "runs.won.3", "");
            string name = PhotonNetwork.LocalPlayer.NickName;
            PhotonNetwork.LocalPlayer.NickName = "A VERY LONG NAME FOR A SCOUT, LONGER THAN THE CARD HAS ROOM FOR";
            try
            {
                Host.Climb(3, 2);
                StandInGame.Escape();
                BoardingPass pass = Open(3);
                // The attempt and completion labels are named From, From (1), To and To (1).
                Assert.Equal(("ATTEMPTS:", "1", "COMPLETIONS:", "1"), (Roundel(pass, "From"), Roundel(pass, "From (1)"), Roundel(pass, "To"), Roundel(pass, "To (1)")));
                // The name is cut to its first 13 characters, "A VERY LONG N", followed by "...".
                Assert.Equal("A VERY LONG N...", pass.playerName.text);
            }
            finally { PhotonNetwork.LocalPlayer.NickName = name; }
        }

        // ---- the Custom Run screen ----

        [Fact] // J30
        public void CustomRunAscentRowStepsThroughTheAscents()
        {
            using var unlock = Set(Plugin.UnlockAll, true);
            using var custom = Custom(null);
            AscentOption row = Airport().customOptionsWindow.GetComponentInChildren<AscentOption>(true);
            Assert.Equal(CustomRunAscent.RowName, row.name);
            Assert.Equal("OFF", row.Shown);
            // The stored values read 0 for Off, 1 for Tenderfoot and 27 for ascent 25, so the
            // setting is the ascent plus two. Stepping back twice from Tenderfoot passes Off and
            // wraps to ascent 25.
            row.Button.onClick.Invoke();
            Assert.Equal(("TENDERFOOT", 1), (row.Shown, RunSettings.GetValue(CustomRunAscent.Setting)));
            row.Back();
            row.Back();
            Assert.Equal(("ASCENT 25", 27), (row.Shown, RunSettings.GetValue(CustomRunAscent.Setting)));
            // The row must not touch the other gameplay settings. The climbing stamina setting
            // stays at 0.
            Assert.Equal(0, RunSettings.GetValue(RunSettings.SETTINGTYPE.ClimbingStamina));
        }

        [Fact] // J31
        public void CustomRunStartsOnTheChosenAscentWithItsModifiers()
        {
            using var unlock = Set(Plugin.UnlockAll, true);
            using var custom = Custom(12);
            int mark = Host.Mark();
            // The climb is started at ascent 0, and the custom run's 12 must replace it, along
            // with that ascent's stamina multiplier.
            Host.Climb(0, 1);
            Assert.Equal(12, Ascents.currentAscent);
            Assert.Equal(0.5f, Ascents.climbStaminaMultiplier);
            Assert.True(RunSettings.IsCustomRun);
            Assert.Contains("[Info   :Ultimate Ascent] Custom run on ascent 12: its modifiers replace the gameplay settings.", Host.LogSince(mark));
        }

        [Fact] // J31: no Scoutmaster on a custom run below ascent 0
        public void NoScoutmasterOnACustomTenderfoot()
        {
            using var custom = Custom(-1);
            Host.Climb(0, 1);
            // The check reads the Resources prefab, so the flag is set on the asset and not on a
            // spawned scoutmaster.
            Assert.True(Resources.Load<GameObject>("Character_Scoutmaster").GetComponent<Scoutmaster>().preventSpawning);
        }

        [Fact] // J32
        public void CustomRunAscentIsNamedOnThePassAndInTheClimb()
        {
            using var unlock = Set(Plugin.UnlockAll, true);
            using var custom = Custom(12);
            // The pass is opened at 0, yet its description and the in-climb label must both end
            // with the custom ascent.
            Assert.EndsWith("<alpha=#CC><size=70%>ASCENT 12", Open(0).ascentDesc.text);
            Host.Climb(0, 1);
            Assert.EndsWith("\nASCENT 12", UnityEngine.Object.FindAnyObjectByType<AscentUI>().text.text);
        }

        [Fact] // J32: the version check and the Hot box read the custom run's ascent
        public void CustomRunAscentCountsOnThePass()
        {
            using var unlock = Set(Plugin.UnlockAll, true);
            using var custom = Custom(23);
            using var room = Room(true, "Bob");
            // Opened at 0 with a remote player who does not have the mod, the pass must still
            // block the start and force Hot, because both read the custom ascent of 23.
            BoardingPass pass = Open(0);
            Assert.False(pass.startGameButton.interactable);
            Assert.True(ChallengeModesUi.HotBox.isOn && !ChallengeModesUi.HotBox.interactable);
        }

        [Fact] // J33
        public void ModItemsAreListedAfterTheirAnchors()
        {
            Airport();
            RunSettings.InitModifiableItemNames();
            var names = RunSettings.ModifiableItemPrefabs.Select(i => i.gameObject.name).ToList();
            foreach ((string item, string after) in new[] { ("ClimbingChalk", "Energy Drink"), ("Parasol_Roots Variant", "Parasol"),
                ("UA_PinkLollipop", "Lollipop"), ("ScoutCookies_Vanilla", "ScoutCookies"), (ToxicDrink.Template.name, "Warp Compass"),
                (TorchItem.Template.name, "Lantern"), (AutoParachute.Template.name, "Glider") })
                Assert.Equal((item, names.IndexOf(after) + 1), (item, names.IndexOf(item)));
        }

        [Fact] // J34, J35
        public void MysticalModItemsAndTheLightweightParasolOnTheScreen()
        {
            CustomOptionsWindow window = Airport().customOptionsWindow;
            var toggles = window.GetComponentsInChildren<CustomOptionItemToggle>(true);
            foreach (Item item in MysticalItems.Templates())
            {
                Assert.Equal(window.mysticalSpawnPoolList, toggles.Single(t => t.item == item).transform.parent);
                // Each mystical template's toggle must sit in the mystical pool while the item's
                // tags lack the Mystical flag.
                Assert.Equal(0, (int)(item.itemTags & Item.ItemTags.Mystical));
            }
            Assert.Equal("NAME_LIGHTWEIGHT PARASOL", toggles.Single(t => t.item.name == "Parasol_Roots Variant").text.index);
            // These layout bounds check that the spawn grid's cells were shortened and the
            // mystical list was moved down.
            Assert.True(window.spawnPoolList.GetComponent<GridLayoutGroup>().cellSize.y < 40f);
            Assert.True(((RectTransform)window.mysticalSpawnPoolList).anchoredPosition.y < -125f);
        }

        [Theory] // J36
        [InlineData("Lollipop", 0, "UA_PinkLollipop", 1, true)]
        [InlineData("Lollipop", 0, "UA_PinkLollipop", 0, false)]
        [InlineData("ScoutCookies", 0, "ScoutCookies_Vanilla", 1, true)]
        public void VariantsSpawnAsTheirSwitchesAllow(string item, int itemOn, string variant, int variantOn, bool valid)
        {
            using var custom = Custom(null);
            Host.Climb(0, 1);
            var values = new[] { ("Item_" + item, itemOn), ("Item_" + variant, variantOn) };
            try
            {
                // The values are applied through SetItem as the host would send them. The finally
                // block turns both items back on for later tests.
                foreach (var (key, value) in values) SetItem(key, value);
                // A variant on with its base off must still spawn. With both off, neither may
                // appear in 2000 draws.
                Assert.Equal(valid, Suitcase().Any(o => o.name == item || o.name == variant));
            }
            finally { foreach (var (key, _) in values) SetItem(key, 1); }
        }

        [Theory] // J36: the cherry takes the Big Lollipop's spawns as its switch and share allow
        [InlineData(1, 0, "UA_PinkLollipop")]
        [InlineData(0, 1, "Lollipop")]
        public void CherryTakesTheLollipopsSpawnsAsItsSwitchAllows(int cherryOn, int lollipopOn, string spawned)
        {
            using var custom = Custom(null);
            Host.Climb(0, 1);
            try
            {
                SetItem("Item_UA_PinkLollipop", cherryOn);
                SetItem("Item_Lollipop", lollipopOn);
                // EndsWith("Lollipop") matches both the plain and the pink lollipop. Every one
                // drawn must be the single kind whose switch is on.
                var lollipops = Suitcase().Where(o => o.name.EndsWith("Lollipop")).ToList();
                Assert.NotEmpty(lollipops);
                Assert.All(lollipops, made => Assert.Equal(spawned, made.name));
            }
            finally { SetItem("Item_UA_PinkLollipop", 1); SetItem("Item_Lollipop", 1); }
        }

        // What the beach's small suitcase would hold, drawn many times.
        static System.Collections.Generic.List<GameObject> Suitcase() => Luggage.ALL_LUGGAGE.First(l => l.name == "LuggageSmall").GetObjectsToSpawn(2000, true);

        // An item's switch as the host's run settings bring it.
        static void SetItem(string key, int value)
        {
            var writer = new Zorro.Core.Serizalization.BinarySerializer();
            writer.WriteBool(true);
            writer.WriteInt(1);
            writer.WriteString(key);
            writer.WriteInt(value);
            // One keyed item value is written in the writer's order and read back through
            // RunSettings.Deserialize.
            RunSettings.Deserialize(writer.GetBytes());
        }

        [Fact] // J37
        public void ThreatSwitchesFollowTheirThreatsAndStartOn()
        {
            var toggles = Airport().customOptionsWindow.GetComponentsInChildren<CustomOptionToggle>(true).ToList();
            foreach (var threat in CustomRunThreats.Threats)
            {
                int at = toggles.FindIndex(t => t.settingType == threat.Setting);
                // Each threat's toggle must carry its key as its name, come right after the toggle
                // for threat.After, and show its English text. An index of 0 or -1 would throw
                // when the previous toggle is read.
                Assert.Equal((threat.Key, threat.After, threat.En), (toggles[at].name, toggles[at - 1].settingType, toggles[at].GetComponentInChildren<TMPro.TMP_Text>(true).text));
                // Every threat switch must start at 1, which is on.
                Assert.Equal(1, RunSettings.GetValue(threat.Setting));
            }
        }

        // ---- the cosmetics ----

        [Fact] // J38
        public void FiveNewCosmeticsAreAddedToTheGamesLists()
        {
            Host.Start();
            int mark = Host.Mark();
            Airport();
            Assert.Contains("[Info   :Ultimate Ascent] Cosmetics: Orange Helmet and VR Headset are hats 3 and 4, the Orange Spacesuit is outfit 3, "
                + "the Pain Sash is sash 3, the Burnt Skin is skin 2.", Host.LogSince(mark));
            Customization all = Singleton<Customization>.Instance;
            // The first new hat fills slot 3, the second fills slot 4, and the new outfit fills
            // slot 3, matching the log line.
            Assert.Equal(("UA_Hat_orangehelmet", "UA_Hat_vrheadset", "UA_Fit_OrangeSpacesuit"), (all.hats[3].name, all.hats[4].name, all.fits[3].name));
        }

        [Fact] // J39
        public void ScoutWearsTheNewHatModelsAndThePainSash()
        {
            Airport();
            CustomizationRefs refs = Character.localCharacter.GetComponentInChildren<CustomizationRefs>(true);
            Assert.Equal(("SpaceHelmet Orange", "VRHeadset"), (refs.playerHats[3].name, refs.playerHats[4].name));
            // MaterialFrom must pick slot 3 of the sash materials, and that slot must be filled.
            Assert.Equal(PainSash.MaterialFrom(refs.sashAscentMaterials), refs.sashAscentMaterials[3]);
            Assert.NotNull(refs.sashAscentMaterials[3]);
        }

        [Theory] // J40
        [InlineData("", true)]
        [InlineData("painsash,vrheadset", false)]
        public void NewCosmeticsAreLockedUntilEarned(string unlocked, bool locked)
        {
            using var save = Save("unlocked", unlocked);
            Airport();
            // The slot is taken from IndexOf, so the check follows wherever the headset is placed.
            Assert.Equal(locked, Singleton<Customization>.Instance.hats[ModCosmetics.IndexOf("vrheadset")].IsLocked);
        }

        [Fact] // J41
        public void ChosenCosmeticIsSavedAndPutBackOn()
        {
            using var save = Save("unlocked", "vrheadset", "hat", "");
            Airport();
            int headset = ModCosmetics.IndexOf("vrheadset");
            CharacterCustomizationData data = CharacterCustomization.GetCustomizationData(PhotonNetwork.LocalPlayer);
            try
            {
                CharacterCustomization.SetCharacterHat(headset);
                // Wearing the headset must record both the game's hat index and the mod's saved
                // key.
                Assert.Equal((headset, "vrheadset"), (data.currentHat, ModSave.Get("hat")));
                data.currentHat = 0;
                // The hat is reset to 0 and the airport is loaded again, and the saved key must
                // put the headset back on.
                Airport();
                Assert.Equal(headset, CharacterCustomization.GetCustomizationData(PhotonNetwork.LocalPlayer).currentHat);
                CharacterCustomization.SetCharacterHat(1);
                // Choosing one of the game's hats must clear the saved key to "".
                Assert.Equal("", ModSave.Get("hat"));
            }
            finally { CharacterCustomization.GetCustomizationData(PhotonNetwork.LocalPlayer).currentHat = 0; }
        }

        [Fact] // J42
        public void LockedCosmeticShowsHowToUnlockItForSixSeconds()
        {
            using var save = Save("unlocked", "");
            Airport();
            PassportManager passport = UnityEngine.Object.FindAnyObjectByType<PassportManager>(FindObjectsInactive.Include);
            passport.gameObject.SetActive(true);
            passport.OpenTab(Customization.Type.Hat);
            passport.buttons[ModCosmetics.IndexOf("vrheadset")].Click();
            // Clicking a locked piece shows its requirement and does not put it on.
            Assert.Equal("<color=#4A8FE7>ULTIMATE ASCENT:</color> Reach the peak with Blind Mode on for the whole climb.", ModCosmetics.Requirement.Shown);
            Assert.NotEqual(ModCosmetics.IndexOf("vrheadset"), CharacterCustomization.GetCustomizationData(PhotonNetwork.LocalPlayer).currentHat);
            // The text must still show after 5 s and be gone by 6.5 s.
            Seconds(5f);
            Assert.NotNull(ModCosmetics.Requirement.Shown);
            Seconds(1.5f);
            Assert.Null(ModCosmetics.Requirement.Shown);
        }

        [Theory] // J43
        [InlineData(3, false, "blind", "vrheadset")]
        [InlineData(3, false, "hot", "orangespacesuit")]
        [InlineData(25, true, "", "painsash,burntskin")]
        [InlineData(24, true, "", "burntskin")]
        [InlineData(25, false, "", "")]
        public void WinningUnlocksWhatTheClimbEarned(int ascent, bool viaNadir, string mode, string unlocked)
        {
            using var kept = Host.KeepProgress();
            using var save = Save("unlocked", "", "blindmode", "", "hotmode", "");
            Open(0);
            if (mode == "blind") ChallengeModesUi.BlindBox.isOn = true;
            if (mode == "hot")
            {
                ChallengeModesUi.HotBox.isOn = true;
                PassportManager passport = UnityEngine.Object.FindAnyObjectByType<PassportManager>(FindObjectsInactive.Include);
                passport.gameObject.SetActive(true);
                passport.OpenTab(Customization.Type.Fit);
                // Hot Mode wins the orange spacesuit only when the astronaut fit is worn, so that
                // fit is chosen in the passport first.
                passport.buttons[Array.FindIndex(Singleton<Customization>.Instance.fits, f => f.name == "Fit_Astronaut")].Click();
            }
            try
            {
                Host.Frames(1);
                Host.Climb(ascent, 2);
                int mark = Host.Mark();
                // Escape succeeds below ascent 8, or through the nadir. Ascent 25 without the
                // nadir fails and unlocks nothing.
                Assert.Equal(ascent < 8 || viaNadir, StandInGame.Escape(viaNadir));
                Assert.Equal(unlocked, ModSave.Get("unlocked"));
                // There must be one log line per unlocked piece, in the saved order. An empty list
                // expects no lines.
                Assert.Equal(unlocked.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(u => $"[Info   :Ultimate Ascent] Cosmetics unlocked: {u}."),
                    Host.LogSince(mark).Where(l => l.Contains("Cosmetics unlocked")));
            }
            finally { CharacterCustomization.GetCustomizationData(PhotonNetwork.LocalPlayer).currentOutfit = 0; }
        }

        [Fact] // J41: a saved piece that is locked now is not put back on
        public void LockedSavedCosmeticIsNotPutBackOn()
        {
            using var save = Save("unlocked", "", "hat", "vrheadset");
            Airport();
            // The saved hat is locked, so the hat must stay at 0.
            Assert.Equal(0, CharacterCustomization.GetCustomizationData(PhotonNetwork.LocalPlayer).currentHat);
        }

        [Fact] // J44
        public void EndScreenShowsTheNewSashAfterTheBadges()
        {
            using var kept = Host.KeepProgress();
            using var save = Save("unlocked", "");
            Host.Climb(25, 2);
            StandInGame.Escape(viaNadir: true);
            EndScreen end = UnityEngine.Object.FindAnyObjectByType<EndScreen>();
            // The title is polled every 0.25 s for up to 40 steps (10 s) until it reads NEW SASH.
            for (int i = 0; i < 40 && end.cosmeticUnlockTitle.text != "NEW SASH"; i++) Seconds(0.25f);
            Assert.Equal("NEW SASH", end.cosmeticUnlockTitle.text);
            // Of the badges kept, the Badge 9 entry must come before the sash entry.
            Assert.Equal(new[] { "Badge 9", "UltimateAscentCosmetic UA_Sash_PainSash" }, end.badgeParentTF.Cast<Transform>().Select(t => t.name).Where(n => n == "Badge 9" || n.StartsWith("UltimateAscentCosmetic")));
        }
    }
}
