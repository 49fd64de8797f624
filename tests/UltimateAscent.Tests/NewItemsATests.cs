/*
 * Puts the mod's new items through full climbs and checks the switches that make them appear. The
 * items are the Climbing Chalk and its WAV reader, the Auto Parachute, the Cherry Lollipop, the
 * Lightweight Parasol, the Six-Slot Backpack, the stick and the Spruce Branch, the stone, and
 * jumping free while held back. A new instance starts the host for every test, and each test then
 * calls Host.Climb to load an ascent. Helpers put items in hand or on the back, press input for a
 * frame, or fake collisions through EngineLoop. Settings writes run settings in the form the host
 * sends them, and WithSetting and Online change a switch or the room and restore it in a finally
 * block. Results are read from item state, statuses and the features' static counters, which keep
 * counting across tests and are compared before and after each action.
 */
using System;
using System.IO;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace UltimateAscent.Tests
{
    // "6. New items", J160-J188, with the Climbing Chalk and the NewItems switches.
    public class NewItemsATests
    {
        // The plug-in is started before a test reads its settings.
        public NewItemsATests() => Host.Start();

        static Character Me => Character.localCharacter;

        /// <summary>
        /// Returns null when the database has no item of that name, so a misspelt name fails at the
        /// assertion that uses it.
        /// </summary>
        static Item Prefab(string name) => ItemDatabase.TryGetItem(name, out Item item) ? item : null;

        /// <summary>
        /// Spawns the item as a room object at the given point, facing the world axes.
        /// </summary>
        static Item Spawn(string name, Vector3 at) => PhotonNetwork.InstantiateItemRoom(name, at, Quaternion.identity, true).GetComponent<Item>();

        static Item Hold(string name)
        {
            Me.refs.items.SpawnItemInHand(name);
            return Me.data.currentItem;
        }

        // The scout looks at the item lying before him and presses interact: he picks it up (a pack onto his back).
        static void PickUp(Item item)
        {
            // The look direction points at the centre of the item's collider, so the interaction
            // finds that item rather than whatever lies ahead.
            Me.data.lookDirection = (item.GetComponentInChildren<Collider>().bounds.center - Me.Center).normalized;
            Me.input.interactWasPressed = Me.input.interactIsPressed = true;
            // Interact is held for exactly one frame and then released, with one more frame for
            // the pickup to finish.
            Host.Frames(1);
            Me.input.interactWasPressed = Me.input.interactIsPressed = false;
            Host.Frames(1);
        }

        /// <summary>
        /// The item is spawned two metres in front of the scout's centre, within reach.
        /// </summary>
        static void Wear(string name) => PickUp(Spawn(name, Me.Center + Vector3.forward * 2f));

        // The run settings as the host sends them with the island load.
        static void Settings(bool custom, params (string key, int value)[] values)
        {
            // Written in order: the custom flag, the number of pairs, then each key and its value;
            // Deserialize reads them back as the island load would.
            var writer = new Zorro.Core.Serizalization.BinarySerializer();
            writer.WriteBool(custom);
            writer.WriteInt(values.Length);
            foreach (var (key, value) in values) { writer.WriteString(key); writer.WriteInt(value); }
            RunSettings.Deserialize(writer.GetBytes());
        }

        static void WithSetting(BepInEx.Configuration.ConfigEntry<bool> entry, bool value, Action body)
        {
            Host.Start();
            // The setting's value is saved before the body runs and restored in the finally, even
            // when an assertion in the body throws.
            bool was = entry.Value;
            entry.Value = value;
            try { body(); } finally { entry.Value = was; }
        }

        // ---- the switches ----

        [Theory] // RegularRun
        [InlineData(8, true, false)]
        [InlineData(9, true, true)]
        [InlineData(9, false, false)]
        public void RegularRunNeedsAscentNineAndTheHostsNewItems(int ascent, bool newItems, bool expected)
        {
            WithSetting(Plugin.NewItems, newItems, () =>
            {
                Host.Climb(ascent);
                // The chalk may spawn only when the ascent is 9 or more and the host's New Items
                // is on: 8 with it on and 9 with it off both give false.
                Assert.Equal(expected, Prefab("ClimbingChalk").IsValidToSpawn());
            });
        }

        [Theory] // Available in a custom run follows the run's own item switch
        [InlineData(1)]
        [InlineData(0)]
        public void CustomRunItemsFollowTheirOwnSwitch(int chalkSwitch)
        {
            // Only the chalk's switch is written, so the custom run must follow it for the chalk
            // while the parachute, which the settings do not name, stays spawnable.
            Settings(true, ("Item_ClimbingChalk", chalkSwitch));
            try
            {
                Host.Climb(0);
                Assert.Equal(chalkSwitch == 1, Prefab("ClimbingChalk").IsValidToSpawn());
                Assert.True(Prefab(AutoParachute.PrefabName).IsValidToSpawn());
            }
            finally { Settings(false, ("Item_ClimbingChalk", 1)); }
        }

        [Theory] // WildOn in a custom run follows the host's New Items
        [InlineData(true)]
        [InlineData(false)]
        public void WildItemsInACustomRunFollowTheHostsNewItems(bool newItems)
        {
            Settings(true);
            try
            {
                WithSetting(Plugin.NewItems, newItems, () =>
                {
                    Host.Climb(0, 5);
                    // Stones found lying in the world follow the host's New Items in a custom run
                    // too, even though no run setting names them.
                    Assert.Equal(newItems, Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Any(StoneItem.IsStone));
                });
            }
            finally { Settings(false); }
        }

        // ---- the Climbing Chalk ----

        static void Chalk()
        {
            Item chalk = Hold("ClimbingChalk");
            // Using the held chalk chalks the hands; two frames let the effect and its icon
            // appear.
            chalk.StartUsePrimary();
            Host.Frames(2);
        }

        [Fact]
        public void ChalkIsFoundAndListed()
        {
            Host.Climb(9);
            Item chalk = Prefab("ClimbingChalk");
            Assert.True(ClimbingChalkItem.IsChalk(chalk));
            Assert.Equal("Climbing Chalk", chalk.UIData.itemName);
            // The chalk is among the items a custom run lets the player switch.
            Assert.Contains(chalk, RunSettings.ModifiableItemPrefabs);
            // A game item must not pass the chalk check, so IsChalk cannot be true for every item.
            Assert.False(ClimbingChalkItem.IsChalk(Prefab("Lollipop")));
        }

        [Fact]
        public void UsingTheChalkChalksTheHandsAndShowsTheIconUntilItRunsOut()
        {
            Host.Climb(9);
            Chalk();
            Assert.True(ClimbingChalkItem.Chalked(Me));
            Assert.NotNull(Me.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == "UltimateAscent Chalked Hands"));
            Assert.True(ClimbingChalkItem.StatusIconShowing);
            // Turning icons off hides only the icon; the chalk itself stays on.
            WithSetting(Plugin.EffectIcons, false, () =>
            {
                Host.Frames(1);
                Assert.False(ClimbingChalkItem.StatusIconShowing);
                Assert.True(ClimbingChalkItem.Chalked(Me));
            });
            // One frame as long as the chalk's whole duration makes it run out; the next frame
            // removes it.
            EngineLoop.RunFrame(ClimbingChalkItem.Seconds);
            Host.Frames(1);
            Assert.False(ClimbingChalkItem.Chalked(Me));
            Assert.False(ClimbingChalkItem.StatusIconShowing);
        }

        [Fact] // a use on another client chalks that climber here too; a malformed message is dropped
        public void AnotherClientsChalkMessageChalksTheClimberHere()
        {
            Host.Climb(9);
            int view = Me.photonView.ViewID;
            // A time sent as text cannot be read, so the message is dropped and the climber stays
            // unchalked.
            PhotonNetwork.ReceiveEvent(Net.EventCode, new object[] { "chalk", view, "soon" }, 2);
            Host.Frames(1);
            Assert.False(ClimbingChalkItem.Chalked(Me));
            // A message with a clock time one second ahead chalks this climber until that time.
            PhotonNetwork.ReceiveEvent(Net.EventCode, new object[] { "chalk", view, Net.Clock + 1.0 }, 2);
            Host.Frames(1);
            Assert.True(ClimbingChalkItem.Chalked(Me));
            Assert.NotNull(Me.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == "UltimateAscent Chalked Hands"));
            // One frame of a second reaches that time, and the chalk ends.
            EngineLoop.RunFrame(1f);
            Assert.False(ClimbingChalkItem.Chalked(Me));
        }

        [Fact]
        public void ASceneChangeClearsTheChalk()
        {
            Host.Climb(9);
            Chalk();
            Assert.True(ClimbingChalkItem.Chalked(Me));
            // A second climb reloads the scene, and the chalk must not carry over into it.
            Host.Climb(9);
            Assert.False(ClimbingChalkItem.Chalked(Me));
        }

        [Fact] // the placeholders are read in CoreTests' resource test
        public void ReadWavRefusesAFileThatIsNoRiff()
        {
            // A PNG resource has no RIFF header, so the reader refuses it with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource("UltimateAscent.Crab_icon.png"), "png"));
        }

        /// <summary>
        /// Builds a small WAV with one channel at 8000 Hz, a zero RIFF size and the chunks in the
        /// chosen order; byte rate and block align are written as zero.
        /// </summary>
        static byte[] Wav(short format, short bits, bool fmtFirst, int samples)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // A RIFF file opens with the RIFF tag, a size and WAVE, after which chunks follow,
            // each a tag and a length.
            w.Write("RIFF"u8.ToArray()); w.Write(0); w.Write("WAVE"u8.ToArray());
            void Data() { w.Write("data"u8.ToArray()); w.Write(samples); w.Write(new byte[samples]); }
            if (!fmtFirst) Data();
            // The fmt chunk is 16 bytes: format, channels, sample rate, byte rate, block align,
            // bits per sample.
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write(format); w.Write((short)1); w.Write(8000); w.Write(0); w.Write((short)0); w.Write(bits);
            if (fmtFirst) Data();
            return stream.ToArray();
        }

        [Theory] // ReadWav refuses what it can't read
        [InlineData(3, 32, true, 8)]
        [InlineData(1, 16, false, 8)]
        [InlineData(1, 12, true, 8)]
        [InlineData(1, 16, true, 1)]
        public void ReadWavRefusesFilesItCannotRead(short format, short bits, bool fmtFirst, int samples)
        {
            Assert.Throws<InvalidDataException>(() => ClimbingChalkItem.ReadWav(Wav(format, bits, fmtFirst, samples), "bad"));
        }

        [Theory] // ReadWav's formats
        [InlineData(16, new byte[] { 0x00, 0x40, 0x00, 0x80 }, 0.5f, -1f)]
        [InlineData(8, new byte[] { 192, 0 }, 0.5f, -1f)]
        public void ReadWavScalesSamplesOfEachWidth(short bits, byte[] samples, float first, float second)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write("RIFF"u8.ToArray()); w.Write(0); w.Write("WAVE"u8.ToArray());
            // A LIST chunk of odd length 3 is followed by a pad byte, as RIFF pads odd chunks to
            // even, so the reader must skip four bytes to reach fmt.
            w.Write("LIST"u8.ToArray()); w.Write(3); w.Write(new byte[4]);
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(0); w.Write((short)0); w.Write(bits);
            w.Write("data"u8.ToArray()); w.Write(samples.Length); w.Write(samples);
            AudioClip clip = ClimbingChalkItem.ReadWav(stream.ToArray(), "t");
            float[] read = new float[2];
            // The first two samples of the clip are read back as floats.
            clip.GetData(read, 0);
            Assert.Equal(new[] { first, second }, read);
        }

        // ---- the Auto Parachute ----

        [Fact] // J160
        public void AutoParachuteIsAnEightChargeBugVacWithoutSlots()
        {
            Host.Climb(9);
            // Item 9001 is cast to Backpack, so the Auto Parachute has to be a backpack of the
            // BugVac type.
            Backpack pack = (Backpack)ItemDatabase.Instance.itemLookup[9001];
            Assert.Equal("AutoParachute", pack.gameObject.name);
            Assert.Equal(BackpackSlot.BackpackType.BugVac, pack.backpackType);
            Assert.Equal(0, pack.slotCount);
            Assert.Equal(8, pack.totalUses);
            // The ground mesh is the same shared mesh as the game parachute's PChute part, not a
            // copy.
            Assert.Same(Prefab("Parachute").transform.Find("PChute").GetComponent<MeshFilter>().sharedMesh, pack.groundMesh.GetComponent<MeshFilter>().sharedMesh);
        }

        // The engine reports the scout on the beach's ground; the player presses jump.
        static void Land() => EngineLoop.SendCollision(Me.GetBodypart(BodypartType.Hip).gameObject,
            new Collision(MapHandler.Instance.segments[0].segmentParent.transform.Find("Terrain").GetComponent<Collider>(), Vector3.zero));

        static void PressJump()
        {
            // Jump is held for exactly one frame, then released.
            Me.input.jumpWasPressed = Me.input.jumpIsPressed = true;
            Host.Frames(1);
            Me.input.jumpWasPressed = Me.input.jumpIsPressed = false;
        }

        // The scout stands a moment, then jumps, or steps off (the ground no longer reported).
        static void Leave(bool jump)
        {
            Land();
            // Twenty frames of standing make sure the scout counts as grounded before leaving.
            Host.Frames(20);
            if (jump) PressJump();
            else Me.data.isGrounded = false;
        }

        // A jump and a drop of 21 m, which opens the pack at once.
        static void JumpAndDrop()
        {
            Leave(true);
            Host.Frames(2);
            // Moving the scout 21 m straight down is more than the 20 m drop that opens the pack
            // at once.
            Me.transform.position += Vector3.down * 21f;
            Host.Frames(2);
        }

        [Theory] // J161
        [InlineData(true, 1.5f, 1.7f)]
        [InlineData(false, 1.3f, 1.5f)]
        public void WornParachuteOpensByItselfAfterAJumpOrAStepOff(bool jumped, float before, float after)
        {
            Host.Climb(9);
            Wear(AutoParachute.PrefabName);
            Leave(jumped);
            // Frames of 0.02 s up to the earlier bound, e.g. 1.5 / 0.02 = 75; the chute must still
            // be shut here.
            EngineLoop.RunFrames((int)(before / 0.02f), 0.02f);
            Assert.True(Me.data.hasParachute);
            Assert.False(Me.refs.balloons._isParachuteOpen);
            // The frames up to the later bound plus one extra, so the truncating cast cannot stop
            // short of it; by then the chute must be open.
            EngineLoop.RunFrames((int)((after - before) / 0.02f) + 1, 0.02f);
            Assert.True(Me.refs.balloons._isParachuteOpen);
        }

        [Theory] // J161: a long drop opens it at once, a carried game parachute keeps it shut
        [InlineData(false)]
        [InlineData(true)]
        public void ADropOfTwentyOpensItUnlessAGameParachuteIsCarried(bool carried)
        {
            Host.Climb(9);
            Wear(AutoParachute.PrefabName);
            // A game parachute picked up as an item counts as carried and keeps the pack from
            // opening.
            if (carried) PickUp(Spawn("Parachute", Me.Center + Vector3.forward * 2f));
            JumpAndDrop();
            Assert.Equal(!carried, Me.refs.balloons._isParachuteOpen);
        }

        [Theory] // J162
        [InlineData(9, 7)]
        [InlineData(15, 6)]
        public void EachOpeningSpendsChargesAndTheLastEmptiesTheSlot(int ascent, int left)
        {
            Host.Climb(ascent);
            Wear(AutoParachute.PrefabName);
            ItemInstanceData data = Me.player.backpackSlot.data;
            int mark = Host.Mark();
            WithSetting(Plugin.VerboseLogging, true, JumpAndDrop);
            // Each opening costs one charge at ascent 9 (7 of 8 left) and two from ascent 15 (6 of
            // 8 left).
            Assert.Contains(Host.LogSince(mark), l => l.EndsWith($"Auto-Parachute opened: {left} of 8 charges left."));
            Assert.Equal(left, AutoParachute.ChargesLeft(data));
            Assert.True(data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel));
            // The fuel bar shows the charges left over eight, e.g. 7 / 8 = 0.875.
            Assert.Equal(left / 8f, fuel.Value);
            Host.Frames(5);
            // Five frames later the count is the same, so one opening is charged only once.
            Assert.Equal(left, AutoParachute.ChargesLeft(data));
            // Eight more drops use up every charge whatever the ascent, and the last one empties
            // the back slot.
            for (int i = 0; i < 8; i++) JumpAndDrop();
            Assert.True(Me.player.backpackSlot.IsEmpty());
            Host.Frames(1);
            Assert.False(Me.data.hasParachute);
        }

        [Fact] // J163
        public void ThePackIsCalledTheParachuteInTheBackpackUi()
        {
            Host.Climb(9);
            Wear(AutoParachute.PrefabName);
            // Worn, the pack keeps its prefab name AutoParachute.
            Assert.Equal("AutoParachute", Me.player.backpackSlot.GetPrefabName());
            string name = LocalizedText.GetText("NAME_" + AutoParachute.Template.UIData.itemName, true);
            BackpackOnBackVisuals back = Me.GetComponentsInChildren<BackpackOnBackVisuals>(true).First(v => v.name == "OnBack_AutoParachute");
            // The on-back name fills the game's SOMEONESPACK text: @ becomes the pack's localized
            // name and # the scout's name.
            Assert.Equal(LocalizedText.GetText("SOMEONESPACK").Replace("@", name).Replace("#", Me.characterName), back.GetName());
            BackpackWheel wheel = GUIManager.instance.GetComponentInChildren<BackpackWheel>(true);
            var reference = new BackpackReference(BackpackReference.BackpackType.Worn, Me.photonView);
            GUIManager.instance.OpenBackpackWheel(reference, 0, BackpackSlot.BackpackType.BugVac);
            // Hovering the wear slice of the worn pack must show WEAR with that name and the
            // pack's icon.
            wheel.Hover(new BackpackWheelSlice.SliceData { isBackpackWear = true, backpackReference = reference });
            Assert.Equal(LocalizedText.GetText("WEAR").Replace("#", name), wheel.chosenItemText.text);
            Assert.Same(AutoParachute.Template.UIData.GetIcon(), wheel.slices[0].image.texture);
        }

        [Fact] // J164
        public void ThePackShowsOnTheBackWhileWornAndNotInHand()
        {
            Host.Climb(9);
            CharacterBackpackHandler handler = Me.GetComponent<CharacterBackpackHandler>();
            BackpackOnBackVisuals mine = Me.GetComponentsInChildren<BackpackOnBackVisuals>(true).First(v => v.name == "OnBack_AutoParachute");
            // Own-back display is forced on so the local scout's worn pack can be seen, and it is
            // switched off again in the finally.
            AutoParachute.ShowOwnBackModel = true;
            try
            {
                Wear(AutoParachute.PrefabName);
                Host.Frames(1);
                Assert.Same(mine, handler.activeBackpackVisuals);
                Assert.True(mine.view.activeSelf);
                // Taking the pack off the back into the hand hides the on-back model.
                Me.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(Player.BackpackSlotID));
                Host.Frames(1);
                Assert.False(mine.view.activeSelf);
            }
            finally { AutoParachute.ShowOwnBackModel = false; }
        }

        [Fact] // J165
        public void TheChuteFoldsThreeTimesFasterAndOpensAtNormalSpeed()
        {
            Host.Climb(9);
            Parachute chute = Spawn("Parachute", Me.Center).GetComponent<Parachute>();
            Animator animator = chute.GetComponent<Animator>();
            // Closing sets the animator's Die flag and plays it at three times normal speed.
            chute.Close();
            Assert.True(animator.GetBool("Die"));
            Assert.Equal(3f, animator.speed);
            // After 35 frames the chute still exists; by 41 it has gone and the speed is back at
            // 1.
            Host.Frames(35);
            Assert.True(chute.gameObject.activeSelf);
            Host.Frames(6);
            Assert.False(chute.gameObject.activeSelf);
            Assert.Equal(1f, animator.speed);
            // Speed is set to 3 by hand to show that Open puts it back to 1 and not only a closed
            // chute.
            animator.speed = 3f;
            chute.Open();
            Assert.Equal(1f, animator.speed);
        }

        [Theory] // J166
        [InlineData(8, false)]
        [InlineData(9, true)]
        public void TheParachuteSpawnsOnlyWithNewItems(int ascent, bool spawns)
        {
            Host.Climb(ascent);
            // 500 draws from the Mystical luggage pool: the parachute appears only from ascent 9,
            // while the game's Jetpack always does.
            var drawn = LootData.GetRandomItems(SpawnPool.Luggage_Mystical, 500);
            Assert.Equal(spawns, drawn.Contains(AutoParachute.Template.gameObject));
            Assert.Contains(Prefab("Jetpack").gameObject, drawn);
        }

        // ---- the Cherry Lollipop ----

        [Fact] // J167
        public void CherryLollipopGivesSixSecondsOfStaminaAndSpeed()
        {
            Host.Climb(9);
            Item cherry = CherryLollipop.Template;
            Assert.Same(cherry, ItemDatabase.Instance.itemLookup[9004]);
            Assert.Equal("UA_PinkLollipop", cherry.gameObject.name);
            Assert.Equal("PinkLollipop_icon", cherry.UIData.icon.name);
            // The cherry has no spawn pool of its own; it enters loot only where lollipops turn
            // into cherries.
            Assert.Equal((SpawnPool)0, cherry.GetComponent<LootData>().spawnLocations);
            Assert.Contains(cherry.GetComponentsInChildren<Renderer>(true), r => r.sharedMaterial.name == "M_CherryLollipop");
            float speed = Me.refs.movement.movementModifier;
            Hold(CherryLollipop.PrefabName).StartUsePrimary();
            Host.Frames(2);
            Assert.True(Me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out Affliction stamina));
            Assert.Equal(6f, stamina.totalTime);
            Assert.True(Me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.FasterBoi, out Affliction faster));
            Assert.Equal(6f, faster.totalTime);
            // The speed boost adds 0.5 to the movement modifier, checked to four decimals.
            Assert.Equal(speed + 0.5f, Me.refs.movement.movementModifier, 4);
        }

        // What the beach's small suitcase would hold, drawn that many times.
        static System.Collections.Generic.List<GameObject> Suitcase(int draws) => Luggage.ALL_LUGGAGE.First(l => l.name == "LuggageSmall").GetObjectsToSpawn(draws, true);

        [Fact] // J168
        public void SomeLollipopSpawnsBecomeCherryOnes()
        {
            Host.Climb(9);
            // 400 draws are enough that both kinds of lollipop show up.
            var made = Suitcase(400);
            Assert.Contains(made, o => o == CherryLollipop.Template.gameObject);
            Assert.Contains(made, o => o == Prefab("Lollipop").gameObject);
        }

        [Theory] // J168: in a custom run the cherry's share follows the two switches
        [InlineData(1, 1, true, true)]
        [InlineData(1, 0, false, true)]
        [InlineData(0, 1, true, false)]
        public void ACustomRunsSwitchesDecideTheCherrysShare(int lollipop, int cherry, bool cherries, bool lollipops)
        {
            Settings(true, ("Item_Lollipop", lollipop), ("Item_" + CherryLollipop.PrefabName, cherry));
            try
            {
                Host.Climb(0);
                var made = Suitcase(400);
                Assert.Equal(cherries, made.Contains(CherryLollipop.Template.gameObject));
                Assert.Equal(lollipops, made.Contains(Prefab("Lollipop").gameObject));
            }
            finally { Settings(false, ("Item_Lollipop", 1), ("Item_" + CherryLollipop.PrefabName, 1)); }
        }

        [Fact] // J169
        public void AtAscentFifteenTheCherryLastsFourSecondsAndMakesDrowsier()
        {
            Host.Climb(15);
            // The template's stamina action is taken first, to show below that the ascent change
            // is not written into the prefab.
            Action_ApplyAffliction apply = CherryLollipop.Template.GetComponents<Action_ApplyAffliction>().First(a => a.affliction is Affliction_InfiniteStamina);
            Hold(CherryLollipop.PrefabName).StartUsePrimary();
            Host.Frames(2);
            Me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out Affliction stamina);
            Assert.Equal(4f, stamina.totalTime);
            var given = (Affliction_AdjustDrowsyOverTime)((Affliction_InfiniteStamina)stamina).drowsyAffliction;
            // The drowsiness given is the stamina affliction's rate times its time, and must come
            // to LollipopDrowsiness plus 0.2 times the Drowsy factor, to four decimals.
            Assert.Equal(A14_Items.LollipopDrowsiness + 0.2f * A15_StrongerAilments.FullFactor(CharacterAfflictions.STATUSTYPE.Drowsy), given.statusPerSecond * given.totalTime, 4);
            // The template still says 6 s, so the 4 s applies only to what is given.
            Assert.Equal(6f, apply.affliction.totalTime);
        }

        // ---- the Climbing Chalk's model and hands ----

        [Fact] // J170
        public void TheChalkBagGetsItsModelAndShrinksInTheBackpack()
        {
            Host.Climb(9);
            Item chalk = Spawn("ClimbingChalk", Me.Center + Vector3.forward);
            Transform cube = chalk.transform.Find("Cube");
            Mesh mesh = cube.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("ClimbingChalk", mesh.name);
            Assert.Equal("ClimbingChalk", cube.GetComponent<MeshRenderer>().sharedMaterial.name);
            // The box collider is sized to the new mesh's bounds.
            Assert.Equal(mesh.bounds.size, cube.GetComponent<BoxCollider>().size);
            Assert.Equal(new Vector3(0.124f, -0.09f, -0.09f), chalk.transform.Find("Hand_R").localPosition);
            Assert.Equal(ClimbingChalkModel.HeldAt, chalk.defaultPos);
            chalk.forceScale = true;
            // With forceScale set, a chalk bag in the backpack shrinks to 0.8 while a lollipop
            // keeps full size.
            chalk.SetState(ItemState.InBackpack);
            Assert.Equal(Vector3.one * 0.8f, chalk.transform.localScale);
            Item lollipop = Spawn("Lollipop", Me.Center);
            lollipop.forceScale = true;
            lollipop.SetState(ItemState.InBackpack);
            Assert.Equal(Vector3.one, lollipop.transform.localScale);
        }

        [Fact] // J171
        public void ChalkedHandsWhitenInAFifthOfTheTimeTheyTakeToFade()
        {
            Host.Climb(9);
            // The chalked-hands renderer is found by name among inactive children too, and is null
            // once removed.
            SkinnedMeshRenderer Hands() => Me.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(t => t.name == "UltimateAscent Chalked Hands");
            float Opacity() => Hands() != null ? Hands().sharedMaterial.GetFloat("_Opacity") : 0f;
            Hold("ClimbingChalk").StartUsePrimary();
            float whitening = 0f, fading = 0f;
            // Counts chalked time in 0.02 s steps until the hands are fully white, stopping at 1
            // s; whitening takes about 0.4 s (0.39 to 0.43).
            do { EngineLoop.RunFrame(0.02f); if (ClimbingChalkItem.Chalked(Me)) whitening += 0.02f; } while (Opacity() < 1f && whitening < 1f);
            Assert.InRange(whitening, 0.39f, 0.43f);
            Assert.Equal(3, Hands().sharedMesh.vertexCount);
            Assert.Equal(new Color(0.95f, 0.95f, 0.92f, 1f), Hands().sharedMaterial.GetColor("_SkinColor"));
            // A single frame jumps to a second before the chalk runs out.
            EngineLoop.RunFrame(ClimbingChalkItem.Seconds - 1f);
            // Counts unchalked time in 0.05 s steps until the hands renderer is gone, stopping at
            // 3 s; fading takes about 1.5 s.
            do { EngineLoop.RunFrame(0.05f); if (!ClimbingChalkItem.Chalked(Me)) fading += 0.05f; } while (Hands() != null && fading < 3f);
            Assert.InRange(fading, 1.45f, 1.55f);
        }

        // ---- the Lightweight Parasol ----

        [Theory] // J172
        [InlineData(8, "Parasol", 1)]
        [InlineData(9, "NAME_LIGHTWEIGHT PARASOL", 0)]
        [InlineData(15, "NAME_LIGHTWEIGHT PARASOL", 2)]
        public void TheRootsParasolIsTheLightweightParasolFromAscentNine(int ascent, string key, int weight)
        {
            Host.Climb(ascent);
            Item parasol = Prefab(A14_Items.RootsParasolPrefab);
            Assert.Equal(LocalizedText.GetText(key), parasol.GetName());
            // At ascent 8 the game's parasol keeps its name and its weight includes
            // Ascents.itemWeightModifier; from 9 it is the Lightweight Parasol, weighing 0, and at
            // 15 it weighs 2.
            Assert.Equal(weight + (ascent == 8 ? Ascents.itemWeightModifier : 0), parasol.CarryWeight);
        }

        [Theory] // J173
        [InlineData(9, true)]
        [InlineData(8, false)]
        public void TheLightweightParasolGetsItsCanopy(int ascent, bool swapped)
        {
            Host.Climb(ascent);
            Item parasol = Spawn(A14_Items.RootsParasolPrefab, Me.Center + Vector3.forward);
            MeshFilter canopy = parasol.GetComponentsInChildren<MeshFilter>(true).First(f => f.name == "Canopy");
            Assert.Equal(swapped ? "Canopy (Lightweight Parasol)" : "Canopy", canopy.sharedMesh.name);
            Material material = canopy.GetComponent<MeshRenderer>().sharedMaterial;
            // The swapped material is a renamed copy with its own grey tint.
            Assert.Equal(swapped, material.name.EndsWith(" (Lightweight Parasol)"));
            if (swapped) Assert.Equal(new Color(0.485f, 0.507f, 0.543f, 1f), material.GetColor("_Tint"));
        }

        [Fact] // J174
        public void ACookedCanopyKeepsItsTintUnderTheCookColour()
        {
            Host.Climb(9);
            Campfire fire = MapHandler.GetCampfireRoot(0).GetComponentInChildren<Campfire>();
            fire.Interact_CastFinished(Me);
            Me.transform.position = fire.transform.position + Vector3.right * 2f;
            Item parasol = Hold(A14_Items.RootsParasolPrefab);
            Renderer canopy = parasol.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "Canopy");
            Material shared = canopy.sharedMaterial;
            // 21 half-second frames are 10.5 s by the lit fire, enough to cook the parasol twice.
            EngineLoop.RunFrames(21, 0.5f);
            // The instance's material tint is the canopy tint times the cook colour for two cooks.
            Assert.Equal(new Color(0.485f, 0.507f, 0.543f, 1f) * ItemCooking.GetCookColor(2), canopy.materials[0].GetColor("_Tint"));
            // The shared material keeps its plain tint, so cooking one parasol does not tint the
            // others.
            Assert.Equal(new Color(0.485f, 0.507f, 0.543f, 1f), shared.GetColor("_Tint"));
        }

        [Theory] // J175
        [InlineData(9, true)]
        [InlineData(8, false)]
        public void TheLightweightParasolHasItsOwnIcon(int ascent, bool own)
        {
            Host.Climb(ascent);
            Texture2D icon = Prefab(A14_Items.RootsParasolPrefab).UIData.GetIcon();
            Assert.Equal(own, icon.name == "LightweightParasol_icon");
            // The game's regular parasol never takes the new icon.
            Assert.NotEqual("LightweightParasol_icon", Prefab("Parasol").UIData.GetIcon().name);
        }

        // ---- the Six-Slot Backpack ----

        [Fact] // J176
        public void OfflineBackpacksHaveSixSlotsAndSevenSlices()
        {
            Host.Climb(9);
            Item pack = Spawn("Backpack", Me.Center + Vector3.forward);
            Assert.Equal(6, pack.GetData<BackpackData>(DataEntryKey.Backpack).itemSlots.Length);
            var reference = new BackpackReference(BackpackReference.BackpackType.World, pack.photonView);
            // The wheel opens for a backpack lying in the world; its six slots show as seven
            // active slices.
            GUIManager.instance.OpenBackpackWheel(reference, 4, BackpackSlot.BackpackType.Backpack);
            Assert.Equal(6, GUIManager.instance.wheelSlotCount);
            BackpackWheel wheel = GUIManager.instance.GetComponentInChildren<BackpackWheel>(true);
            Assert.Equal(7, wheel.slices.Count(s => s.gameObject.activeSelf));
            // Slot index 5 is the sixth slot, which only exists with the setting on.
            pack.GetComponent<Backpack>().RPCAddItemToBackpack(Prefab("Lollipop").itemID, 5);
            Assert.NotNull(pack.GetComponent<BackpackVisuals>().backpackSlots[5].Find("Lollipop"));
        }

        [Theory] // J176: a backpack arriving from another client keeps what was sent, never fewer than six offline
        [InlineData(4, 6)]
        [InlineData(7, 7)]
        public void ArrivingBackpackContentsAreResizedToWhatWasSent(int sent, int slots)
        {
            Host.Climb(9);
            // The sync data as it travels: a count, then each slot's item id and instance id.
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)sent);
            for (int i = 0; i < sent; i++) { writer.Write(Prefab("Lollipop").itemID); writer.Write(Guid.NewGuid().ToByteArray()); }
            // The receiving data starts with six slots and an Egg in the last one.
            var data = new BackpackData { itemSlots = new ItemSlot[6] };
            data.Init();
            data.itemSlots[5].SetItem(Prefab("Egg"), null);
            data.DeserializeValue(new Zorro.Core.Serizalization.BinaryDeserializer(stream.ToArray()));
            // Four sent still gives six slots, with slots 4 and 5 emptied (the Egg too); seven
            // sent gives seven.
            Assert.Equal(slots, data.itemSlots.Length);
            Assert.All(data.itemSlots.Take(sent), slot => Assert.Same(Prefab("Lollipop"), slot.prefab));
            Assert.All(data.itemSlots.Skip(sent), slot => Assert.True(slot.IsEmpty()));
        }

        [Fact] // J176: with the setting off, the game's four slots
        public void WithTheSettingOffBackpacksKeepFourSlots()
        {
            WithSetting(Plugin.SixSlotBackpack, false, () =>
            {
                Host.Climb(9);
                Item pack = Spawn("Backpack", Me.Center + Vector3.forward);
                Assert.Equal(4, pack.GetData<BackpackData>(DataEntryKey.Backpack).itemSlots.Length);
                // With the setting off the wheel shows the game's four slots too.
                GUIManager.instance.OpenBackpackWheel(new BackpackReference(BackpackReference.BackpackType.World, pack.photonView), 4, BackpackSlot.BackpackType.Backpack);
                Assert.Equal(4, GUIManager.instance.wheelSlotCount);
            });
        }

        static void Online(Action body)
        {
            // The offline room is left and an online one started; the finally goes back to offline
            // for the next test.
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.StartRoom(online: true);
            try { body(); }
            finally { PhotonNetwork.LeaveRoom(); PhotonNetwork.StartRoom(); }
        }

        [Fact] // J177
        public void InMultiplayerTheCrashedPlaneHandsOutTheSixSlotBackpack()
        {
            WithSetting(Plugin.SixSlotBackpackMultiplayer, true, () => Online(() =>
            {
                int before = SixSlotBackpack.SpawnedAtStart;
                Host.Climb(9);
                // The crashed plane hands out exactly one six-slot backpack at the start of the
                // climb.
                Assert.Equal(before + 1, SixSlotBackpack.SpawnedAtStart);
                Item pack = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(i => i.gameObject.name == SixSlotBackpack.PrefabName);
                Assert.Equal(6, new BackpackReference(BackpackReference.BackpackType.World, pack.photonView).GetData().itemSlots.Length);
                // The scout is put two metres behind the pack so PickUp can reach it.
                Me.transform.position = pack.transform.position - Vector3.forward * 2f;
                PickUp(pack);
                Assert.Equal(SixSlotBackpack.PrefabName, Me.player.backpackSlot.GetPrefabName());
            }));
        }

        [Fact] // J178
        public void CloningTheSixSlotBackpackPetrifiesTheCloner()
        {
            Host.Climb(9);
            // The pack lies 1.5 m along the scout's gaze, where the gem takes it as the item to
            // clone.
            Item pack = Spawn(SixSlotBackpack.PrefabName, Me.Center + Me.data.lookDirection * 1.5f);
            Item gem = Hold("Gem_Generosity");
            gem.StartUsePrimary();
            Host.Frames(2);
            // After the clone two items share the pack's id, and the cloner is fully petrified.
            Assert.Equal(2, Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Count(i => i.itemID == pack.itemID));
            Assert.Equal(1f, Me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Petrify), 3);
            Assert.Equal(20, gem.GetComponent<Peak.Action_CloneSelectedItem>().petrify);
        }

        [Fact] // J179
        public void TheSixSlotLookSwapsMeshesAndIcon()
        {
            Host.Climb(9);
            Item pack = Spawn("Backpack", Me.Center + Vector3.forward);
            Host.Frames(1);
            // A spawned backpack swaps its ground mesh for the six-slot mesh after one frame.
            Assert.EndsWith("(six slots)", ((Backpack)pack).groundMesh.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("SixSlotBackpack_icon", Prefab("Backpack").UIData.icon.name);
            PickUp(pack);
            Host.Frames(1);
            // Worn, the back visuals show the six-slot cube mesh.
            Assert.Contains(Me.GetComponent<CharacterBackpackHandler>().backpackVisuals.GetComponentsInChildren<MeshFilter>(true), f => f.sharedMesh.name == "Cube (six slots)");
            WithSetting(Plugin.SixSlotBackpack, false, () =>
            {
                // With the setting off the backpack's icon goes back after a frame.
                Host.Frames(1);
                Assert.NotEqual("SixSlotBackpack_icon", Prefab("Backpack").UIData.icon.name);
            });
        }

        // ---- the Spruce Branch and the stick ----

        [Fact] // J180
        public void TheSpruceBranchIsAStickWithABranchForALook()
        {
            Host.Climb(9);
            Item branch = ItemDatabase.Instance.itemLookup[9008];
            Assert.Equal("UA_SpruceBranch", branch.gameObject.name);
            // The stick's own renderer is hidden so only the branch look shows.
            Assert.False(branch.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "ShitStick").enabled);
            Assert.NotNull(SpruceBranch.Look());
            // The branch does not spawn from any pool on its own.
            Assert.Equal(SpawnPool.None, branch.GetComponent<LootData>().spawnLocations);
            Assert.True(StickItem.IsStick(branch));
        }

        static Character Zombie(Vector3 at)
        {
            Character zombie = PhotonNetwork.Instantiate("MushroomZombie", at, Quaternion.identity).GetComponent<Character>();
            // One frame lets the zombie finish spawning before it is used.
            Host.Frames(1);
            return zombie;
        }

        [Fact] // J181
        public void ASwingCostsStaminaAndKnocksDownWhatIsInReach()
        {
            Host.Climb(9);
            Item stick = Hold(StickItem.PrefabName);
            Assert.Equal("SWING", stick.UIData.mainInteractPrompt);
            // One zombie within reach at 1.5 m along the gaze and one out of reach at 6 m.
            Character near = Zombie(Me.Center + Me.data.lookDirection * 1.5f);
            Character far = Zombie(Me.Center + Me.data.lookDirection * 6f);
            // Sixty frames pass before the first swing so the stick is ready.
            Host.Frames(60);
            int swings = StickItem.Swings;
            float stamina = Me.data.currentStamina;
            stick.StartUsePrimary();
            Assert.Equal(swings + 1, StickItem.Swings);
            // A swing costs 0.33 stamina, taken at once.
            Assert.Equal(stamina - 0.33f, Me.data.currentStamina, 3);
            Host.Frames(32);
            // Only the near zombie is hit, and it stays down for more than 3.9 s; the far one
            // never falls.
            Assert.Equal(new[] { near }, StickItem.LastHits);
            Assert.True(near.data.fallSeconds > 3.9f);
            Assert.Equal(0f, far.data.fallSeconds);
            // A second press at this point does not swing again, as the count shows.
            stick.StartUsePrimary();
            Assert.Equal(swings + 1, StickItem.Swings);
        }

        [Fact] // J182
        public void ASwingPlaysItsPosesAndSound()
        {
            Host.Climb(9);
            Item stick = Hold(StickItem.PrefabName);
            Vector3 rest = stick.defaultPos;
            SFX_Instance sound = StickItem.SwingSound();
            Host.Frames(60);
            stick.StartUsePrimary();
            // The swing sound plays on the frame the swing starts.
            Assert.Equal(Time.time, sound.lastPlayed);
            Host.Frames(30);
            Assert.NotEqual(rest, stick.defaultPos);
            // At the strike the hand stands at the chop pose's offset from its rest.
            Assert.True(stick.defaultPos - rest == StickItem.Swing[StickItem.ChopStep].hold);
            Host.Frames(32);
            // Thirty-two frames later the stick is back at rest.
            Assert.Equal(rest, stick.defaultPos);
        }

        [Fact] // J183
        public void ASwingKeepsAZombieDownLongerThanAFall()
        {
            Host.Climb(9);
            Item stick = Hold(StickItem.PrefabName);
            Character zombie = Zombie(Me.Center + Me.data.lookDirection * 1.5f);
            MushroomZombie mob = zombie.GetComponent<MushroomZombie>();
            zombie.Fall(1f);
            // A plain one-second fall keeps the zombie stunned for 3 s.
            Assert.Equal(3f, mob.stunnedFor);
            Host.Frames(60);
            stick.StartUsePrimary();
            Host.Frames(31);
            // A stick hit raises the stun to 4 s, checked to one decimal.
            Assert.Equal(4f, mob.stunnedFor, 1);
        }

        // ---- stones ----

        [Fact] // J184
        public void TheStoneIsACoconutCarryingTheCutRock()
        {
            Host.Climb(9);
            Item stone = ItemDatabase.Instance.itemLookup[9003];
            Assert.Equal("UA_Stone", stone.gameObject.name);
            // The coconut's model is removed and the Stone child is the item's main renderer.
            Assert.Null(stone.transform.Find("Coconut"));
            Assert.Same(stone.transform.Find("Stone").GetComponent<MeshRenderer>(), stone.mainRenderer);
            // The stone weighs the same as the game's Stone item.
            Assert.Equal(Prefab("Stone").carryWeight, stone.carryWeight);
            Assert.NotNull(stone.GetComponent<StoneFlight>());
        }

        static Item Thrown(Vector3 velocity)
        {
            // The stone is spawned a metre ahead and given a frame to settle before its velocity
            // is set and one 0.02 s physics step runs.
            Item stone = Spawn(StoneItem.PrefabName, Me.Center + Vector3.forward);
            Host.Frames(1);
            stone.rig.linearVelocity = velocity;
            EngineLoop.RunFrame(0.02f);
            return stone;
        }

        [Theory] // J185
        [InlineData(12f, 0, 0f)]
        [InlineData(20f, 1, 0.1f)]
        public void AStoneHitKnocksDownAndABreakingHitInjures(float speed, int injuring, float injury)
        {
            Host.Climb(9);
            Item stone = Thrown(Vector3.forward * speed);
            stone.lastThrownCharacter = Me;
            stone.GetComponent<Bonkable>().thrown = true;
            int hits = StoneItem.Hits, injurings = StoneItem.Injuring;
            // Injury is zeroed so the value checked afterwards is only the stone's.
            Me.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0f);
            EngineLoop.SendCollision(stone.gameObject, new Collision(Me.GetComponentInChildren<Collider>(), Vector3.forward * speed));
            Assert.Equal(hits + 1, StoneItem.Hits);
            Assert.Equal(injurings + injuring, StoneItem.Injuring);
            // Either hit knocks the scout down for about 2 s.
            Assert.Equal(2f, Me.data.fallSeconds, 1);
            Host.Frames(20);
            Assert.Equal(injury, Me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
        }

        [Fact] // J185: another scout is hit only above the break speed, and not again within two seconds
        public void AStoneHitsOthersOnlyAboveTheBreakSpeedAndNotTwiceInTwoSeconds()
        {
            Host.Climb(9);
            Character zombie = Zombie(Me.Center + Vector3.forward * 2f);
            Collider body = zombie.GetComponentInChildren<Collider>();
            int hits = StoneItem.Hits;
            Item slow = Thrown(Vector3.forward * 15f);
            // At 15 m/s the stone is below the break speed and does not hit another scout.
            EngineLoop.SendCollision(slow.gameObject, new Collision(body, Vector3.forward * 15f));
            Assert.Equal(hits, StoneItem.Hits);
            Item fast = Thrown(Vector3.forward * 19f);
            EngineLoop.SendCollision(fast.gameObject, new Collision(body, Vector3.forward * 19f));
            // The same stone hits again at once, inside two seconds, so it counts only once.
            EngineLoop.SendCollision(fast.gameObject, new Collision(body, Vector3.forward * 19f));
            Assert.Equal(hits + 1, StoneItem.Hits);
        }

        [Theory] // J186
        [InlineData(17f, false)]
        [InlineData(19f, true)]
        public void StonesBreakAboveEighteenWithSoundAndDust(float speed, bool breaks)
        {
            Host.Climb(9);
            Item stone = Thrown(Vector3.down * speed);
            Assert.NotNull(stone.GetComponent<Peak.BreakableHelper>());
            int broken = StoneItem.Breaks, clouds = StoneItem.DustClouds;
            // The first box collider named Terrain serves as the ground.
            Collider ground = Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).First(c => c.name == "Terrain");
            EngineLoop.SendCollision(stone.gameObject, new Collision(ground, Vector3.down * speed));
            Assert.Equal(broken + (breaks ? 1 : 0), StoneItem.Breaks);
            Assert.Equal(clouds + (breaks ? 1 : 0), StoneItem.DustClouds);
            // A broken stone leaves its dust cloud object in the scene, named with or without the
            // clone suffix.
            Assert.Equal(breaks, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Any(t => t.name == "UltimateAscent Stone Dust(Clone)" || t.name.StartsWith("UltimateAscent Stone Dust")));
        }

        [Fact] // J187
        public void AFastStoneStrikesASnakeItPasses()
        {
            Host.Climb(9);
            Vector3 at = Me.Center + Vector3.forward * 3f;
            Snake snake = PhotonNetwork.InstantiateRoomObject(Snakes.PrefabName, at, Quaternion.identity, 0, new object[] { (byte)Snakes.Kind.Ground, at }).GetComponent<Snake>();
            Host.Frames(1);
            int breaks = StoneItem.Breaks;
            // The stone starts 0.3 m behind the head along +z.
            Item stone = Spawn(StoneItem.PrefabName, snake.Head - Vector3.forward * 0.3f);
            Host.Frames(1);
            stone.rig.linearVelocity = Vector3.forward * 25f;
            // It is moved to 0.2 m past the head before the physics step, so it can only strike
            // the snake through the path it travelled past it.
            stone.transform.position = snake.Head + Vector3.forward * 0.2f;
            EngineLoop.RunFrame(0.02f);
            Assert.Equal(breaks + 1, StoneItem.Breaks);
            // The private state field is read through reflection.
            Assert.Equal("Stunned", typeof(Snake).GetField("state", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(snake).ToString());
        }

        // ---- struggling ----

        [Fact] // J188
        public void AHeldBackScoutMayJumpFreeAtNoStaminaCost()
        {
            Host.Climb(9);
            // The scout is grounded and given 20 frames before being held back by web.
            Land();
            Host.Frames(20);
            Me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Web, 0.3f);
            int jumps = Struggling.Jumps;
            PressJump();
            Assert.Equal(jumps + 1, Struggling.Jumps);
            // The jump happened, not merely counted: less than 0.1 s has passed since it.
            Assert.True(Me.data.sinceJump < 0.1f);
            float stamina = Me.data.currentStamina;
            // While struggling, using stamina succeeds and costs nothing.
            Assert.True(Me.UseStamina(0.5f));
            Assert.Equal(stamina, Me.data.currentStamina);
        }

        [Fact] // J188: a press that comes too early is kept half a second
        public void ATooEarlyPressIsKeptForHalfASecond()
        {
            Host.Climb(9);
            Land();
            Host.Frames(20);
            Me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Web, 0.3f);
            int jumps = Struggling.Jumps;
            PressJump();
            // Landing and pressing again at once is too early, so that second press is not counted
            // yet.
            Land();
            PressJump();
            Assert.Equal(jumps + 1, Struggling.Jumps);
            // Within 20 frames of 0.02 s (0.4 s) the kept press fires, inside its half second.
            EngineLoop.RunFrames(20, 0.02f);
            Assert.Equal(jumps + 2, Struggling.Jumps);
            // Pressed in the air, it is forgotten before the landing.
            EngineLoop.RunFrames(20, 0.02f);
            // This press comes while in the air and is followed by 30 frames, 0.6 s, before the
            // landing, which is longer than the half second it is kept.
            PressJump();
            EngineLoop.RunFrames(30, 0.02f);
            Land();
            EngineLoop.RunFrames(5, 0.02f);
            // Five frames after landing no jump has come from the old press.
            Assert.Equal(jumps + 2, Struggling.Jumps);
        }
    }
}
