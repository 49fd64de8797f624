/*
 * Tests for the UltimateAscent plugin, written with xUnit. Each test boots the plugin through
 * Host.Start or Host.Climb, drives game, Photon and config state directly, and then checks the
 * published room properties, the log lines, the game tables and the item registrations. Config
 * entries, Photon rooms, the log and the runtime's private static step arrays are shared by every
 * test. So each change is wrapped in an Undo disposable or a finally block, and the next test
 * starts from the same state. Set, Room and Load are the helpers for this, and Static reads
 * private arrays by reflection so a failing step can be swapped in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Game.Content;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace UltimateAscent.Tests
{
    // 1. Start and core: J1-J14, J279-J281, and the embedded resources.
    public class CoreTests
    {
        /// <summary>
        /// Runs the given action on Dispose, so a using block restores state even when an assertion
        /// inside it throws.
        /// </summary>
        private sealed class Undo(Action undo) : IDisposable { public void Dispose() => undo(); }

        /// <summary>
        /// Reads the old value before writing the new one, and the returned disposable writes that
        /// old value back. If the entry clamps values, as ExtendedProgress does, the restore still
        /// writes the earlier in-range value.
        /// </summary>
        private static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        // An online room with this player as host (or as a client of a remote host), and others in it.
        private static IDisposable Room(int others = 1, bool host = true)
        {
            // Leaves any room first, so each call starts from a fresh room instead of adding
            // players to one left open.
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.StartRoom(true, host);
            // Remote players are named "Other 0", "Other 1" and so on; with others = 0 the room
            // holds only the local player.
            for (int i = 0; i < others; i++) PhotonNetwork.AddRemotePlayer("Other " + i);
            // On dispose the room is left and StartRoom is called without arguments, returning
            // Photon to the state the other tests expect.
            return new Undo(() => { PhotonNetwork.LeaveRoom(); PhotonNetwork.StartRoom(); });
        }

        // A climb at that ascent on the map picked on the boarding pass.
        private static void Load(int map, int ascent)
        {
            Host.Start();
            // The picked map is restored to today's map in finally, even if Climb throws, so later
            // climbs do not land on this map.
            try { MapPicker.Picked = map; Host.Climb(ascent); }
            finally { MapPicker.Picked = MapPicker.Today; }
        }

        /// <summary>
        /// Reads a private static field by name. If the field is missing, GetField returns null and
        /// the GetValue call throws instead of returning a silent default.
        /// </summary>
        private static T Static<T>(Type type, string name)
            => (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

        /// <summary>
        /// Counts calls to Boom, so a test can check that a failing step ran exactly once before it
        /// was switched off.
        /// </summary>
        private static int booms;
        /// <summary>
        /// Increments before throwing, so the count also covers the call that fails.
        /// </summary>
        private static void Boom() { booms++; throw new InvalidOperationException("boom"); }

        /// <summary>
        /// Value starts at 1. J5 sets it to 7 through Overrides and expects the climb reset to
        /// bring it back to 1.
        /// </summary>
        private sealed class Holder { public int Value = 1; }

        [Fact] // J1
        public void J1_SettingsAreBoundAndAChangeRepublishesOrRedraws()
        {
            // Climbing first makes the config file exist with its sections and keys written.
            Host.Climb(9);
            string file = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            Assert.Contains("[Ascents]", file);
            Assert.Contains("Ascent 25 = ", file);
            Assert.Contains("More Wild Food in Multiplayer = ", file);
            Assert.True(HostOptions.ColdNightsOn);
            using (Set(Plugin.ColdNights, false))
            {
                Assert.False(HostOptions.ColdNightsOn);
                // The room value is checked only after one frame, so the republish is expected on
                // a frame, not at the moment the setting changes.
                Host.Frames(1);
                // Because << binds tighter than &, this tests bit 17 of the published value. J7
                // shows that bit is set while cold nights are off.
                Assert.NotEqual(0, (int)Net.GetRoom("UA.asc") & 1 << 17);
            }
            Assert.True(HostOptions.ColdNightsOn);
            StandInGame.Boot();
            BoardingPass pass = GUIManager.instance.boardingPass;
            pass.OnOpen();
            try
            {
                // A known wrong title proves that flipping MapBiomes redraws the open boarding
                // pass. The pass is closed in finally so later tests see it shut.
                pass.ascentTitle.text = "stale";
                using (Set(Plugin.MapBiomes, !Plugin.MapBiomes.Value)) Assert.NotEqual("stale", pass.ascentTitle.text);
            }
            finally { pass.Close(); }
        }

        [Fact] // J1
        public void J1_ProgressSettingIsKeptInItsRange()
        {
            Host.Start();
            // Out-of-range writes are clamped: 40 becomes 26 and -5 becomes -1, the range limits
            // these assertions pin down.
            using (Set(Plugin.ExtendedProgress, 40)) Assert.Equal(26, Plugin.ExtendedProgress.Value);
            using (Set(Plugin.DefaultAscent, -5)) Assert.Equal(-1, Plugin.DefaultAscent.Value);
        }

        [Fact] // J2
        public void J2_StartAppliesEveryPatchClassAndRunsTheRuntime()
        {
            Host.Start();
            // Counts only classes that carry HarmonyPatch directly (inherit false). The start-up
            // log line must report the same number.
            int classes = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any());
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.EndsWith($"loaded: ascents 9-25 added, {classes} patch classes applied. True Final Ascent detected."));
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.Contains("could not be applied"));
            Assert.True(Plugin.Ready);
            // The patch on TryCompleteAscent must be owned by the plugin's Harmony id.
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(AchievementManager), nameof(AchievementManager.TryCompleteAscent))).Owners);
            // Exactly one Runtime object must exist, hidden and kept out of saves.
            Runtime runtime = Assert.Single(Resources.FindObjectsOfTypeAll<Runtime>());
            Assert.Equal(HideFlags.HideAndDontSave, runtime.gameObject.hideFlags);
            Host.Climb(9);
            // After a climb, Rules.ActiveScene must follow the active scene's name.
            Assert.Equal(SceneManager.GetActiveScene().name, Rules.ActiveScene);
        }

        [Fact] // J3
        public void J3_AStepThatThrowsIsSwitchedOffAndTheOthersGoOn()
        {
            Host.Climb(9);
            // Ticks is the runtime's static list of per-frame steps. The last two entries are
            // replaced here and put back in finally, because every later test shares the array.
            Action[] ticks = Static<Action[]>(typeof(Runtime), "Ticks");
            Action thrower = ticks[^2], last = ticks[^1];
            int after = 0;
            Runtime original = Resources.FindObjectsOfTypeAll<Runtime>().Single();
            // The existing runtime is disabled and a new one added, so only one component runs the
            // ticks during the three frames and the counts stay exact.
            original.enabled = false;
            Runtime fresh = new GameObject("Fresh runtime").AddComponent<Runtime>();
            ticks[^2] = Boom;
            // Wraps the last step to count its calls while still running it.
            ticks[^1] = () => { after++; last(); };
            booms = 0;
            try
            {
                int mark = Host.Mark();
                Host.Frames(3);
                Assert.Single(Host.LogSince(mark), l => l.Contains("CoreTests.Boom failed and was switched off for this session"));
                // Boom ran once in three frames, so it was switched off after its first failure,
                // while the last step ran all three times. The log message is built from the
                // failing method's class and name, here CoreTests.Boom.
                Assert.Equal(1, booms);
                Assert.Equal(3, after);
            }
            finally
            {
                ticks[^2] = thrower;
                ticks[^1] = last;
                Object.DestroyImmediate(fresh.gameObject);
                original.enabled = true;
            }
        }

        [Fact] // J4
        public void J4_JoiningARoomAndBecomingItsHostPublish()
        {
            Host.Climb(9);
            using (Room(0, host: false))
            {
                // A client publishes the plugin version in its player properties but does not
                // publish the room's ascent value.
                Assert.Equal("1.6.8", PhotonNetwork.LocalPlayer.CustomProperties["UA.v"]);
                Assert.Null(Net.GetRoom("UA.asc"));
                // Becoming master client is enough to publish an int ascent value.
                PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
                Assert.IsType<int>(Net.GetRoom("UA.asc"));
                object got = null;
                Net.Handle("ua.test.j4", a => got = a[0]);
                // Event content is the message name followed by its arguments. The handler
                // receives only the arguments (so a[0] is 5), and Net.Sender is set to the sending
                // actor, 2.
                PhotonNetwork.ReceiveEvent(Net.EventCode, new object[] { "ua.test.j4", 5 }, 2);
                Assert.Equal(5, got);
                Assert.Equal(2, Net.Sender);
            }
            // As host with one other player, the value is published as well.
            using (Room(1)) Assert.IsType<int>(Net.GetRoom("UA.asc"));
        }

        [Fact] // J5
        public void J5_ASceneChangeResetsAndLogsTheClimbFromNine()
        {
            int mark = Host.Mark();
            Host.Climb(8);
            // Climb logging begins at ascent 9, so a climb at 8 writes no "Climb started" line.
            Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("Climb started"));
            var holder = new Holder();
            Overrides.Set(holder, nameof(Holder.Value), 7);
            mark = Host.Mark();
            Host.Climb(12);
            Assert.Equal(1, holder.Value);
            // Each log line carries a bracketed prefix. Skipping to two characters past the first
            // ']' drops it together with the following space.
            Assert.Contains("Climb started on ascent 12 (True Final Ascent installed).", Host.LogSince(mark).Select(l => l.Substring(l.IndexOf(']') + 2)));
        }

        [Fact] // J5
        public void J5_AResetThatThrowsIsLoggedAndTheRestStillRun()
        {
            // Resets are run on each scene change. Entry 1 is made to throw and the last is
            // wrapped to count, and both are restored in finally.
            Action[] resets = Static<Action[]>(typeof(RunLifecycle), "Resets");
            Action second = resets[1], last = resets[^1];
            int after = 0;
            resets[1] = Boom;
            resets[^1] = () => { after++; last(); };
            try
            {
                int mark = Host.Mark();
                Host.Climb(10);
                List<string> log = Host.LogSince(mark);
                Assert.Contains(log, l => l.Contains("Resetting CoreTests failed: boom"));
                Assert.Contains(log, l => l.Contains("Climb started on ascent 10"));
                // The last reset still ran twice during this one climb, so a throwing reset
                // neither stops the others nor stops the climb being logged.
                Assert.Equal(2, after);
            }
            finally
            {
                resets[1] = second;
                resets[^1] = last;
            }
        }

        [Fact] // J6
        public void J6_RulesCountOnlyInARunFromTheirAscentWhileSwitchedOn()
        {
            Host.Climb(12);
            Assert.True(Rules.InRun);
            Assert.Equal(12, Rules.Level);
            // Rules.Enabled(n) is true for every ascent from 9 up to the current level while its
            // switch is on. Here that is 9 to 12, but not 13.
            Assert.True(Rules.Enabled(9) && Rules.Enabled(12));
            Assert.False(Rules.Enabled(13));
            using (Set(Plugin.AscentSwitches[12], false)) Assert.False(Rules.Enabled(12));
            // A custom run reports level 0, so no ascent rule applies. The flag is reset in
            // finally.
            RunSettings._isCustomRun = true;
            try
            {
                Assert.Equal(0, Rules.Level);
                Assert.False(Rules.Enabled(9));
            }
            finally { RunSettings._isCustomRun = false; }
            // Booting back to the main scene leaves the run, and then even ascent 1 is not
            // enabled.
            StandInGame.Boot();
            Assert.False(Rules.InRun);
            Assert.False(Rules.Enabled(1));
        }

        [Fact] // J7
        public void J7_TheHostPublishesItsSwitchesAndAClientReadsThem()
        {
            Host.Climb(9);
            using (Room())
            {
                using (Set(Plugin.AscentSwitches[10], false))
                using (Set(Plugin.ColdNights, false))
                using (Set(Plugin.NewItems, false))
                using (Set(Plugin.Ascent8, false))
                using (Set(Plugin.NewMobs, false))
                using (Set(Plugin.HotCampfires, false))
                {
                    Host.Frames(1);
                    // The low 17 bits are ascents 9 to 25, one bit each, and clearing bit 1 turns
                    // off ascent 10. Bits 17 to 21 are set for the five options turned off here.
                    // Worked value: 0x1FFFF with bit 1 cleared is 0x1FFFD; ORed with 0x1F << 17
                    // (0x3E0000) it gives 0x3FFFFD.
                    Assert.Equal(0x1FFFF & ~(1 << 1) | 0x1F << 17, (int)Net.GetRoom("UA.asc"));
                }
                // Writes a host value with bit 3 cleared (ascent 12 off) and bit 17 set (cold
                // nights off), then makes the remote player master, so the local player reads it
                // as a client.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["UA.asc"] = 0x1FFFF & ~(1 << 3) | 1 << 17 });
                PhotonNetwork.SetMasterClient(PhotonNetwork.PlayerList[1]);
                Host.Frames(1);
                Assert.False(HostOptions.AscentOn(12));
                Assert.False(HostOptions.ColdNightsOn);
                // The other bits are left as they were, so ascents 11 and 8 stay on.
                Assert.True(HostOptions.AscentOn(11) && HostOptions.AscentOn(8));
            }
        }

        [Fact] // J8
        public void J8_AscentsNineToTwentyFiveFollowTheGamesList()
        {
            Host.Start();
            List<AscentData.AscentInstanceData> list = SingletonAsset<AscentData>.Instance.ascents;
            // The list holds 28 entries, and ascent n sits at index n + 2, so ascent 9 is at 11
            // and ascent 25 at 27.
            Assert.Equal(28, list.Count);
            for (int level = 9; level <= 25; level++)
            {
                Assert.Equal("Ascent " + level, list[level + 2].title);
                Assert.Equal(AscentCatalog.Description(level), list[level + 2].description);
                // Every added ascent reuses the sash sprite at index 10.
                Assert.Same(list[10].sashSprite, list[level + 2].sashSprite);
            }
            // Each of the 17 added ascents has its own colour.
            Assert.Equal(17, list.Skip(11).Select(a => a.color).Distinct().Count());
            // Ensure returns true when the entries are already present and adds nothing a second
            // time.
            Assert.True(AscentCatalog.Ensure(SingletonAsset<AscentData>.Instance));
            Assert.Equal(28, list.Count);
        }

        [Fact] // J8
        public void J8_AnOccupiedSlotOrAShortListAddsNothing()
        {
            Host.Start();
            var taken = ScriptableObject.CreateInstance<AscentData>();
            // A new asset starts with 11 entries. Adding one puts a foreign title at index 11, the
            // slot for ascent 9, so Ensure must refuse.
            taken.ascents.Add(new AscentData.AscentInstanceData { title = "Other 9" });
            var shorter = ScriptableObject.CreateInstance<AscentData>();
            // Removing one entry leaves 10, too short for the slots, so Ensure refuses and logs
            // the length instead.
            shorter.ascents.RemoveAt(10);
            int mark = Host.Mark();
            Assert.False(AscentCatalog.Ensure(taken));
            Assert.False(AscentCatalog.Ensure(shorter));
            Assert.Equal(12, taken.ascents.Count);
            Assert.Equal(10, shorter.ascents.Count);
            List<string> log = Host.LogSince(mark);
            Assert.Contains(log, l => l.Contains("Ascent slot 9 is already used by \"Other 9\""));
            Assert.Contains(log, l => l.Contains("shorter than expected (10 entries)"));
        }

        [Fact] // J9
        public void J9_TheTextsComeBackWhenTheGameReloadsItsTable()
        {
            Host.Start();
            // Reloading the game's table must bring the plugin's texts back.
            LocalizedText.LoadMainTable();
            Dictionary<string, List<string>> table = LocalizedText.mainTable;
            // Column 0 is English, and other languages are read at their enum value as a column
            // index.
            int russian = (int)LocalizedText.Language.Russian;
            Assert.Equal("ASCENT 25", table["ASCENT 25"][0]);
            Assert.Equal(AscentCatalog.Description(17).ToUpperInvariant(), table[LocalizedText.GetDescriptionIndex("ASCENT 17")][0]);
            Assert.Equal(10, AscentCatalog.ItemNames.Keys.Count(table.ContainsKey));
            Assert.Equal(("CRAB", "КРАБ"), (table["NAME_CRAB"][0], table["NAME_CRAB"][russian]));
            Assert.Equal(("swing", "ударить"), (table["SWING"][0], table["SWING"][russian]));
            Assert.Equal("Ascent", table["UA_CUSTOM_ASCENT"][0]);
            // Each threat's second element, upper-cased, is its key, and its third element is the
            // English text.
            Assert.All(CustomRunThreats.Threats, t => Assert.Equal(t.Item3, table[t.Item2.ToUpperInvariant()][0]));
        }

        [Fact] // J10
        public void J10_WinningAnAscentFromNineUnlocksTheNextAndAReplayedLowerOneNothing()
        {
            using var kept = Host.KeepProgress();
            // Progress starts at 0. A win at ascent 8 changes nothing, and a win at 12 unlocks 13.
            using var progress = Set(Plugin.ExtendedProgress, 0);
            Host.Climb(8);
            StandInGame.Escape(viaNadir: true);
            Host.Climb(12);
            int mark = Host.Mark();
            StandInGame.Escape(viaNadir: true);
            Assert.Equal(13, Plugin.ExtendedProgress.Value);
            Assert.Contains("Ascent 12 beaten; ascent 13 is unlocked.", string.Join("\n", Host.LogSince(mark)));
            // The game's own badges top out at 9 even after a higher ascent is beaten.
            Assert.Equal(9, AchievementManager.ascentBadges.Max());
            Host.Climb(11);
            StandInGame.Escape(viaNadir: true);
            // Beating 11 afterwards does not lower the unlock from 13.
            Assert.Equal(13, Plugin.ExtendedProgress.Value);
        }

        [Fact] // J11
        public void J11_TheAscentStatIsSentAsNineAtMost()
        {
            using var kept = Host.KeepProgress();
            Host.Climb(9);
            var achievements = Singleton<AchievementManager>.Instance;
            // The ascent stat is capped at 9 when written, so 14 is stored as 9. Any other stat
            // keeps 14.
            achievements.SetSteamStat(STEAMSTATTYPE.ASCENTS_BEAT, 14);
            achievements.SetSteamStat(STEAMSTATTYPE.INVALID, 14);
            Assert.True(achievements.GetSteamStatInt(STEAMSTATTYPE.ASCENTS_BEAT, out int beaten));
            Assert.Equal(9, beaten);
            Assert.True(achievements.GetSteamStatInt(STEAMSTATTYPE.INVALID, out int other));
            Assert.Equal(14, other);
        }

        [Fact] // J12
        public void J12_TheNewItemsAreRegisteredWithTheGameOnce()
        {
            Host.Climb(9);
            ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
            // The plugin's items are recognised by their root object's name.
            List<Item> ours = database.itemLookup.Values.Where(i => i.transform.root.name == "UltimateAscentItems").ToList();
            // The names are compared after an ordinal sort, so upper-case letters come before
            // lower-case ones.
            Assert.Equal(new[] { "AutoParachute", "UA_Crab", "UA_PinkLollipop", "UA_SixSlotBackpack", "UA_SpruceBranch", "UA_Stone", "UA_ToxicDrink", "Wonderberry" },
                ours.Select(i => i.gameObject.name).OrderBy(n => n, StringComparer.Ordinal));
            foreach (Item item in ours)
            {
                // Each item must be in Photon's prefab cache under "0_Items/" plus its object
                // name, have its RunSettings switch at 1, and be found in the lookup under its own
                // id.
                Assert.Same(item.gameObject, ModItems.GamePool().ResourceCache["0_Items/" + item.gameObject.name]);
                Assert.Equal(1, RunSettings.GetValue("Item_" + item.gameObject.name, false));
                Assert.Same(item, database.itemLookup[item.itemID]);
            }
            // Running RunSettings.Init again must not register the items a second time or log a
            // failure.
            RunSettings.Init();
            Assert.Equal(ours.Count, database.itemLookup.Values.Count(i => i.transform.root.name == "UltimateAscentItems"));
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.Contains("could not add its items"));
        }

        // Another plug-in's pool wrapped around the game's, which it shows as DefaultPool.
        private sealed class WrappingPool(DefaultPool inner) : IPunPrefabPool
        {
            /// <summary>
            /// Registration reaches the game's pool through this property when the active prefab
            /// pool is not a DefaultPool itself.
            /// </summary>
            public DefaultPool DefaultPool => inner;
            public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation) => inner.Instantiate(prefabId, position, rotation);
            public void Destroy(GameObject gameObject) => inner.Destroy(gameObject);
        }

        [Fact] // J12
        public void J12_AnItemIsRegisteredThroughAPoolThatWrapsTheGames()
        {
            Host.Climb(9);
            DefaultPool game = ModItems.GamePool();
            Item stone = SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.First(i => i.gameObject.name == "UA_Stone");
            // The cache entry is removed first, so a successful Register must add it back through
            // the wrapper. The finally block restores both the pool and the entry.
            game.ResourceCache.Remove("0_Items/UA_Stone");
            PhotonNetwork.PrefabPool = new WrappingPool(game);
            try
            {
                Assert.True(ModItems.Register(stone, stone.itemID));
                Assert.Same(stone.gameObject, game.ResourceCache["0_Items/UA_Stone"]);
            }
            finally
            {
                PhotonNetwork.PrefabPool = game;
                game.ResourceCache["0_Items/UA_Stone"] = stone.gameObject;
            }
        }

        [Fact] // J12
        public void J12_AnIdAlreadyTakenIsNotGivenTwice()
        {
            Host.Start();
            ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
            Item game = database.itemLookup.Values.First(i => i.gameObject.name == "Stone");
            Item copy = ModItems.Copy(game, "UA_Test_Copy");
            int mark = Host.Mark();
            // An id already held by a game item is refused. The lookup keeps the game's item and
            // no pool entry is made for the copy.
            Assert.False(ModItems.Register(copy, game.itemID));
            Assert.Same(game, database.itemLookup[game.itemID]);
            Assert.False(ModItems.GamePool().ResourceCache.ContainsKey("0_Items/UA_Test_Copy"));
            Assert.Contains(Host.LogSince(mark), l => l.Contains($"Item id {game.itemID} already belongs to Stone"));
            // The copy is destroyed by hand, since it was never registered anywhere.
            Object.DestroyImmediate(copy.gameObject);
        }

        [Fact] // J13
        public void J13_TheSaveKeepsKeyValueLinesInTheGamesDataFolder()
        {
            Host.Start();
            Assert.StartsWith(Application.persistentDataPath, ModSave.FilePath);
            try
            {
                // Only the first '=' splits key from value, so the value "a=b" stays whole and the
                // file holds "UA.Test.Key=a=b".
                ModSave.Set("UA.Test.Key", "a=b");
                ModSave.SetBool("UA.Test.Flag", true);
                Assert.Contains("UA.Test.Key=a=b", File.ReadAllLines(ModSave.FilePath));
                // A line padded with spaces and a line with an empty key are appended to test what
                // Reload keeps.
                File.AppendAllLines(ModSave.FilePath, new[] { "  UA.Test.Spaced  =  v  ", "=no key" });
                ModSave.Reload();
                // Keys are matched without regard to case, and spaces around the key and the value
                // are trimmed.
                Assert.Equal("a=b", ModSave.Get("ua.test.key"));
                Assert.Equal("v", ModSave.Get("UA.Test.Spaced"));
                Assert.True(ModSave.GetBool("UA.Test.Flag"));
                ModSave.SetBool("UA.Test.Flag", false);
                // After the flag is set to false and the file is rewritten, neither the flag line
                // nor the empty-key line remains.
                Assert.DoesNotContain(File.ReadAllLines(ModSave.FilePath), l => l.StartsWith("UA.Test.Flag") || l.StartsWith("="));
            }
            finally
            {
                // The test keys are set back to empty so later runs start the same way.
                ModSave.Set("UA.Test.Key", "");
                ModSave.Set("UA.Test.Spaced", "");
            }
        }

        [Fact] // J14
        public void J14_MessagesRunOnTheirReceiversAndLocallyWhenOfflineOrToSelf()
        {
            Host.Climb(9);
            var got = new List<object>();
            Net.Handle("ua.test.j14", a => got.Add(a[0]));
            Net.Handle("ua.test.bad", a => throw new InvalidOperationException("bad"));
            int raised = PhotonNetwork.Raised.Count;
            Net.SendAll("ua.test.j14", 1);
            // Offline, SendAll raises no event but still runs the handler locally, which puts 1 in
            // got.
            Assert.Equal(raised, PhotonNetwork.Raised.Count);
            using (Room())
            {
                Photon.Realtime.Player other = PhotonNetwork.PlayerList[1];
                Net.SendAll("ua.test.j14", 2);
                Net.SendTo(other, "ua.test.j14", 3);
                Net.SendTo(PhotonNetwork.LocalPlayer, "ua.test.j14", 4);
                // SendAll raises to the other players and also runs locally (2). SendTo another
                // player raises an event aimed at its actor number only. SendTo self runs locally
                // without raising (4). So two events are raised.
                var sent = PhotonNetwork.Raised.Skip(raised).ToList();
                Assert.Equal(2, sent.Count);
                Assert.All(sent, e => Assert.Equal(171, e.Code));
                Assert.Equal(new object[] { "ua.test.j14", 2 }, (object[])sent[0].Content);
                Assert.Equal(Photon.Realtime.ReceiverGroup.Others, sent[0].Options.Receivers);
                Assert.Equal(new[] { other.ActorNumber }, sent[1].Options.TargetActors);
                // Only events with the plugin's code are handled, so this code-170 event never
                // puts 5 in got.
                PhotonNetwork.ReceiveEvent(170, new object[] { "ua.test.j14", 5 }, other.ActorNumber);
                int mark = Host.Mark();
                // A handler that throws is logged by name and does not escape ReceiveEvent.
                PhotonNetwork.ReceiveEvent(171, new object[] { "ua.test.bad" }, other.ActorNumber);
                Assert.Contains(Host.LogSince(mark), l => l.Contains("The message 'ua.test.bad' could not be handled"));
            }
            Assert.Equal(new object[] { 1, 2, 4 }, got);
        }

        [Fact]
        public void EveryResourceTheCodeLoadsIsEmbeddedAndReads()
        {
            Host.Start();
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.Contains("could not be loaded"));
            // Gathers every resource name the code mentions and checks that it matches the
            // embedded set exactly, both ways.
            Assembly src = typeof(Plugin).Assembly;
            // The footprint name is added up front rather than found by the scan.
            var names = new HashSet<string> { "UltimateAscent.PainSash_footprint.png" };
            // Matches bare or "UltimateAscent."-prefixed file names made of word characters and
            // hyphens with one of the listed extensions.
            var file = new Regex(@"^(UltimateAscent\.)?[\w-]+\.(png|wav|obj|bin|bundle)$");
            void Take(object value)
            {
                // Bare names get the "UltimateAscent." prefix. String arrays are checked item by
                // item. Objects of the plugin's own non-enum types are searched field by field, so
                // names held inside records are found too.
                if (value is string s && file.IsMatch(s)) names.Add(s.StartsWith("UltimateAscent.") ? s : "UltimateAscent." + s);
                else if (value is string[] all) foreach (string one in all) Take(one);
                else if (value != null && value.GetType().Assembly == src && !value.GetType().IsEnum)
                    foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) Take(f.GetValue(value));
            }
            // Open generic types are skipped because reading their static fields through
            // reflection throws. Constants are read through their raw value.
            foreach (Type type in src.GetTypes().Where(t => !t.ContainsGenericParameters))
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                    Take(field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null));
            Assert.Equal(src.GetManifestResourceNames().OrderBy(n => n), names.OrderBy(n => n));
            object Call(Type type, string method, params object[] args)
                => type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
            foreach (string name in names)
            {
                byte[] data = ClimbingChalkModel.Resource(name);
                // Each embedded file must decode with its own reader. .bin files have no case here
                // and are read by the specific calls below.
                switch (Path.GetExtension(name))
                {
                    case ".png": Assert.True(ImageConversion.LoadImage(new Texture2D(2, 2), data), name); break;
                    case ".wav": Assert.NotNull(ClimbingChalkItem.ReadWav(data, name)); break;
                    case ".obj": Assert.NotEmpty(((Mesh)Call(typeof(ClimbingChalkModel), "ReadObj", data)).vertices); break;
                    case ".bundle": Assert.True((bool)Call(typeof(Features.Weather.StormFactory), "EnsureLoaded")); break;
                }
            }
            // Also checks the hand model load and the two binary data files, which are read by
            // their own methods.
            Assert.True((bool)Call(typeof(ClimbingChalkHands), "Load"));
            Assert.NotEmpty((System.Collections.IDictionary)Call(typeof(LightweightParasolLook), "ReadCanopies", ClimbingChalkModel.Resource("UltimateAscent.LightweightParasol_canopy.bin")));
            Call(typeof(SixSlotBackpack), "Read", ClimbingChalkModel.Resource("UltimateAscent.SixSlotBackpack.bin"));
        }

        // The food each spawner of the next segment grows: (the game's pieces, the extra pieces).
        private static List<(Spawner spawner, int game, int extra)> GrowNextSegment()
        {
            var grown = new List<(Spawner, int, int)>();
            foreach (Type kind in new[] { typeof(BerryBush), typeof(BerryVine), typeof(GroundPlaceSpawner) })
            {
                // Takes the first spawner of exactly each of the three kinds in segment 1,
                // matching the exact type so subclasses are not taken.
                Spawner spawner = MapHandler.Instance.segments[1].segmentParent.GetComponentsInChildren<Spawner>().First(s => s.GetType() == kind);
                List<PhotonView> made = spawner.TrySpawnItems();
                // Pieces within 0.01 units of a spawn spot (squared distance below 1e-4) count as
                // the game's own. Any others count as extra.
                int game = made.Count(v => spawner.spawnSpots.Any(s => (s.position - v.transform.position).sqrMagnitude < 1e-4f));
                grown.Add((spawner, game, made.Count - game));
            }
            return grown;
        }

        [Fact] // J279
        public void J279_AsHostWithOthersEveryFoodSpawnerGrowsHalfAgain()
        {
            Host.Start();
            using (Room())
            using (Set(Plugin.MoreWildFood, true))
            {
                Host.Climb(2);
                Assert.True(MoreWildFood.On);
                foreach (var (spawner, game, extra) in GrowNextSegment())
                {
                    Assert.True(game > 0, spawner.GetType().Name);
                    // Extra food is half the game's amount, rounded either way. For example, 5
                    // game pieces allow 2 or 3 extra.
                    Assert.InRange(extra, game / 2, (game + 1) / 2);
                }
            }
        }

        [Theory] // J279
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void J279_OffOrAloneTheGamesAmounts(bool setting, int others)
        {
            Host.Start();
            using (Room(others))
            using (Set(Plugin.MoreWildFood, setting))
            {
                Host.Climb(2);
                Assert.False(MoreWildFood.On);
                // With the setting off, or with no other players in the room, no spawner adds any
                // extra.
                Assert.All(GrowNextSegment(), g => Assert.Equal(0, g.extra));
            }
        }

        [Theory] // J280
        [InlineData(8, false, true)]
        [InlineData(8, true, false)]
        [InlineData(14, false, true)]
        public void J280_WithAscent8OffTheFlaresCallTheHelicopter(int ascent, bool setting, bool flares)
        {
            Host.Start();
            using (Set(Plugin.Ascent8, setting))
            {
                Host.Climb(ascent);
                // Cases: at ascent 8 with the setting off, flares spawn; with it on, they do not;
                // at ascent 14 with it off, they spawn.
                Assert.Equal(flares, Ascents.shouldSpawnFlare);
            }
        }

        [Fact] // J281
        public void J281_TheWindBlowsSpruceNeedlesIntoExposedScoutsAndItems()
        {
            // Climbs ascent 25 on map 1 and enters segment 1, which has the wind zone that moves
            // items.
            Load(1, 25);
            StandInGame.EnterSegment(1);
            WindChillZone wind = Object.FindObjectsByType<WindChillZone>(FindObjectsSortMode.None).Single(z => z.windMovesItems);
            float fixedStep = Time.fixedDeltaTime;
            // A 2-second fixed step lets the long frames below advance the wind quickly. It is
            // restored in finally.
            Time.fixedDeltaTime = 2f;
            try
            {
                // Long frames until a gust blows hard with some seconds of it still ahead.
                for (int i = 0; i < 100 && !(wind.windActive && wind.windIntensity > 0.5f && wind.untilSwitch > 4f); i++)
                    EngineLoop.RunFrame(!wind.windActive ? (wind.untilSwitch > 1f ? Mathf.Min(wind.untilSwitch - 0.5f, 10f) : 3f) : wind.untilSwitch > 4f ? 1f : wind.untilSwitch + 0.5f);
                Assert.True(wind.windActive && wind.untilSwitch > 4f);
                Vector3 downwind = Vector3.ProjectOnPlane(wind.currentWindDirection, Vector3.up).normalized;
                // A branch with a clear way downwind to a spot under the open sky (not under a tree's bough).
                Item branch = GroundItems.Placed["Jungle_Segment"].Where(SpruceBranch.IsBranch)
                    .First(b => Physics.RaycastAll(b.Center(), downwind, 4f).All(h => h.collider.GetComponentInParent<Item>() == b)
                                && !Physics.Raycast(b.Center() + downwind * 3f, Vector3.up));
                Character scout = Character.localCharacter;
                // The scout stands 3 units downwind and half a unit lower, then a 2 by 2 Terrain
                // box is put 2 units above the head as a roof.
                scout.transform.position = branch.transform.position + downwind * 3f + Vector3.down * 0.5f;
                var roof = new GameObject("Overhang") { layer = LayerMask.NameToLayer("Terrain") };
                roof.transform.position = scout.Head + Vector3.up * 2f;
                roof.AddComponent<BoxCollider>().size = new Vector3(2f, 0.5f, 2f);
                List<ThornOnMe> thorns = scout.refs.afflictions.physicalThorns;
                EngineLoop.RunFrame(1.05f);
                // Under the roof, one frame of gust sticks no needles in the scout, though nearby
                // items do collect them.
                Assert.DoesNotContain(thorns, t => t.stuckIn);
                List<Item> items = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => SpruceNeedles.InItem(i) > 0).ToList();
                Assert.NotEmpty(items);
                Object.DestroyImmediate(roof);
                // A second or two of the gust still ahead.
                for (int i = 0; i < 2 && !thorns.Any(t => t.stuckIn); i++) EngineLoop.RunFrame(1.05f);
                ThornOnMe stuck = Assert.Single(thorns, t => t.stuckIn);
                Assert.True(SpruceNeedles.Shows(stuck));
                // Exactly one needle sticks. It is shown as a spruce needle, and the thorn's own
                // mesh is hidden.
                Assert.False(stuck.GetComponentInChildren<MeshRenderer>().enabled);
            }
            finally { Time.fixedDeltaTime = fixedStep; }
            StandInGame.Boot();
            // Booting back to the main scene empties both private needle records.
            Assert.Empty(Static<System.Collections.IDictionary>(typeof(SpruceNeedles), "needles"));
            Assert.Empty(Static<System.Collections.IDictionary>(typeof(SpruceNeedles), "inItems"));
        }

        [Fact] // J281
        public void J281_AnItemKeepsAtMostFortyOfTheHostsNeedles()
        {
            Host.Climb(9);
            using (Room(0, host: false))
            {
                Item item = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).First(i => i.photonView != null && i.photonView.ViewID != 0);
                for (int i = 0; i < 45; i++)
                    PhotonNetwork.ReceiveEvent(Net.EventCode, new object[] { "spruceneedleitem", item.photonView.ViewID, Vector3.zero, Vector3.forward }, 2);
                Host.Frames(1);
                // The count stops at MostInItem, and exactly 40 needle objects exist under the
                // item, so the extra 5 were dropped.
                Assert.Equal(SpruceNeedles.MostInItem, SpruceNeedles.InItem(item));
                Assert.Equal(40, item.GetComponentsInChildren<Transform>().Count(t => t.name == "UltimateAscent Spruce Needle"));
            }
        }
    }
}
