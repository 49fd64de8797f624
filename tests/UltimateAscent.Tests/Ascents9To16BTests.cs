/*
 * These xUnit tests check the rules that ascents 14 to 16 change for the local scout. Ascent 15
 * weakens items and tools, ascent 14 boosts ailments and fixes food gains, and ascent 16 slows
 * recovery per biome. Each test first reaches an ascent, either through Host.Climb or by sending
 * the airport kiosk's load RPC. It then acts as a player would through Spawn, Held, Eat and Throw,
 * and reads the results through Of or the components' own fields. Timing comes from EngineLoop
 * frames of a stated length, so the 0.02 s frame inside Eat counts toward any delay measured after
 * it.
 */
using System;
using System.Linq;
using Game.Content;
using Peak.Afflictions;
using Photon.Pun;
using UltimateAscent.Features;
using UnityEngine;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;

namespace UltimateAscent.Tests
{
    // Jobs J70-J93 of "3. Ascents 9-16" (ascent 15 items, 14 ailments, 16 recovery).
    public class Ascents9To16BTests
    {
        /// <summary>
        /// Every helper reads through the static local character, so all tests act on one shared
        /// scout.
        /// </summary>
        private static Character Me => Character.localCharacter;
        private static CharacterAfflictions Aff => Me.refs.afflictions;
        /// <summary>
        /// This is the current level of one status on the shared scout's afflictions, and the tests
        /// compare it with Near.
        /// </summary>
        private static float Of(S status) => Aff.GetCurrentStatus(status);

        private static void Climb(int ascent) => Host.Climb(ascent);

        /// <summary>
        /// The range is symmetric around the expected value, and the default width is 0.002. For
        /// example, Near(0.45f, x) passes for x from 0.448 to 0.452.
        /// </summary>
        private static void Near(float expected, float actual, float tolerance = 0.002f)
            => Assert.InRange(actual, expected - tolerance, expected + tolerance);

        /// <summary>
        /// The item is made as a room object at the scout's centre and is not put in hand. That
        /// lets a test read its fields or call it without it being held.
        /// </summary>
        private static Item Spawn(string prefab)
            => PhotonNetwork.InstantiateItemRoom(prefab, Me.Center, Quaternion.identity).GetComponent<Item>();

        // The item from the database in hand, a frame run; its part T.
        private static T Held<T>(string prefab) where T : Component
        {
            // Spawning into the hand replaces whatever was held. Tests such as J84 rely on this
            // when they call Held several times in a row.
            Me.refs.items.SpawnItemInHand(prefab);
            // One frame runs before the component is read, so the value read is the one the item
            // has after its first frame.
            Host.Frames(1);
            return Me.data.currentItem.GetComponent<T>();
        }

        // The item in hand thrown as a player throws: drop held a second, then let go.
        private static void Throw()
        {
            // Drop is held through a single frame that lasts one second and is then released. The
            // frame after the release lets the throw go through.
            Me.input.dropIsPressed = true;
            EngineLoop.RunFrame(1f);
            Me.input.dropIsPressed = false;
            Host.Frames(1);
        }

        // The host's pick at the kiosk: that level at that ascent.
        private static void Load(string level, int ascent)
        {
            Host.Start();
            StandInGame.Boot();
            // The RPC goes to all clients with the level, the ascent and the serialized run
            // settings, the same three arguments the kiosk sends. Host.Start and Boot have to come
            // first, because FindAnyObjectByType needs a kiosk in the scene.
            UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>().photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, level, ascent, RunSettings.Serialize());
        }

        // The item from the database in the local scout's hand, used as a player uses it.
        private static Item Eat(string prefab)
        {
            Me.refs.items.SpawnItemInHand(prefab);
            Item item = Me.data.currentItem;
            // Use starts and then a 0.02 s frame runs, so any delay a test measures after Eat
            // already includes those 0.02 s. The item is returned so that tests can read the
            // actions on it.
            item.StartUsePrimary();
            EngineLoop.RunFrame(0.02f);
            return item;
        }

        [Theory] // J70
        [InlineData(15, "Lantern", -0.02f)]
        [InlineData(15, "Lantern_Faerie", -0.025f)]
        [InlineData(14, "Lantern", -0.05f)]
        public void J70_LanternFieldsWeaker(int ascent, string lamp, float perSecond)
        {
            Climb(ascent);
            // The field is looked for in inactive children too, because the lamp has not been lit.
            // The ascent 14 row pins a different rate (-0.05), so the weaker -0.02 and -0.025
            // belong to ascent 15.
            Near(perSecond, Spawn(lamp).GetComponentInChildren<StatusField>(true).statusAmountPerSecond, 1e-5f);
        }

        [Fact] // J71
        public void J71_LessJetpackFuel()
        {
            Climb(15);
            Item jetpack = Spawn("Jetpack");
            // The fuel is added on two separate paths: the loose jetpack's item data and the worn
            // backpack handler. Adding 0.4 on each path must end at the same 0.26, so both follow
            // one rule.
            jetpack.GetComponent<JetpackItem>().AddFuel(0.4f);
            Near(0.26f, jetpack.GetData<FloatItemData>(DataEntryKey.Fuel).Value, 1e-4f);
            var worn = Me.GetComponent<CharacterBackpackHandler>();
            worn.AddFuelToJetpack(0.4f);
            Near(0.26f, worn.jetpackFuel, 1e-4f);
        }

        [Fact] // J72
        public void J72_BouncePadGivesLittleStamina()
        {
            // The Roots map is forced for this climb only. The finally block restores today's map
            // even if the climb throws, so later tests do not inherit the pick.
            MapPicker.Picked = 1; // the Roots
            try { Climb(15); }
            finally { MapPicker.Picked = MapPicker.Today; }
            StandInGame.EnterSegment(1);
            var pad = UnityEngine.Object.FindObjectsByType<CollisionModifier>(FindObjectsSortMode.None).Single(m => m.name == "Bounce");
            Me.transform.position = pad.transform.position + Vector3.up;
            // A downward hit at 5 m/s against the scout's first ragdoll collider acts as the
            // landing on the pad. The assertion then reads the pad's own stamina-back field.
            EngineLoop.SendCollision(pad.gameObject, new Collision(Me.refs.ragdoll.colliderList[0], Vector3.down * 5f));
            Near(0.025f, pad.staminaBackOnBounce, 1e-5f);
        }

        [Fact] // J73
        public void J73_CheckpointCurses()
        {
            Climb(15);
            var flag = new GameObject("Flag").AddComponent<CheckpointFlag>();
            flag.owner = Me;
            // The flag gets a status array of the full status count, all zeros. Passing out with
            // it present must leave the scout standing, with curse at 0.1.
            flag.statuses = new float[CharacterAfflictions.StatusCount];
            Me.PassOutInstantly();
            Assert.False(Me.data.passedOut);
            Near(0.1f, Of(S.Curse));
        }

        [Fact] // J74
        public void J74_ShorterLivedHelpers()
        {
            Climb(15);
            // The remedy fungus thrown to burst on the ground, then the stove set down and the anti-zooka fired.
            Me.refs.items.SpawnItemInHand("HealingPuffShroom");
            Throw();
            // The thrown fungus is the last dropped item. A 10 m/s hit with no collider makes it
            // burst without touching the scout.
            EngineLoop.SendCollision(Me.refs.items.droppedItems.Last().gameObject, new Collision(null, Vector3.forward * 10f));
            Host.Frames(1);
            foreach (string used in new[] { "PortableStovetopItem", "AntiZooka" }) Eat(used);
            // The matching cloud timer is the one whose parent is the fungus's spawned burst
            // (Unity adds "(Clone)" to the name). Single fails if there is none or more than one.
            var cloud = UnityEngine.Object.FindObjectsByType<RemoveAfterSeconds>(FindObjectsSortMode.None).Single(r => r.transform.parent?.name == "HealingPuffShroomSpawn(Clone)");
            var sphere = UnityEngine.Object.FindAnyObjectByType<Peak.AntiSphere>();
            Campfire fire = Campfire.ALL_CAMPFIRES.Single(c => c.nameOverride == "NAME_PORTABLE STOVE");
            Near(8f, cloud.seconds, 1e-5f);
            Near(8f, sphere.GetComponent<GrowOverTime>().endScale, 1e-5f);
            // These ranges reach only below the target. Frames have already run since the sphere
            // and the stove were made, so a value a little under 40 or 30 is accepted and any
            // value over it is not.
            Assert.InRange(sphere.lifetime, 39.9f, 40f);
            Assert.InRange(fire.burnsFor, 29.9f, 30f);
        }

        [Fact] // J75
        public void J75_RevivedSkeletonKeepsCurse()
        {
            Climb(15);
            Me.data.isSkeleton = true;
            float start = Of(S.Curse);
            Me.DieInstantly();
            Me.ReviveCharacter();
            // Curse is read before dying, so the check is the rise of 0.2 over a skeleton's death
            // and revive, whatever curse the scout already had.
            Near(start + 0.2f, Of(S.Curse));
        }

        [Fact] // J76
        public void J76_CrabFromSkullCureAllAndPandora()
        {
            Climb(15);
            Aff.SetStatus(S.Crab, 0.5f);
            Eat("Cursed Skull");
            // The skull leaves crab at 0.05 after it was set to 0.5, and the Cure-All must not
            // lower it. Crab must also be missing from the cure's exclusion list, so crab survives
            // the cure by some other means.
            Near(0.05f, Of(S.Crab));
            var cure = Eat("Cure-All").GetComponent<Action_ClearAllStatus>();
            Near(0.05f, Of(S.Crab));
            Assert.DoesNotContain(S.Crab, cure.otherExclusions);
            Aff.AddAffliction(new Affliction_Chaos { statusAmount = 20f });
            // Chaos may only add crab in whole 0.05 steps above the 0.05 already there. For
            // example, crab at 0.15 gives (0.15 - 0.05) / 0.05 = 2, which is at least 1 and within
            // 0.01 of a whole number.
            float crabs = (Of(S.Crab) - 0.05f) / 0.05f;
            Assert.True(crabs >= 1f);
            Near((float)Math.Round(crabs), crabs, 0.01f);
        }

        [Theory] // J77
        [InlineData(15, true)]
        [InlineData(14, false)]
        public void J77_RitualDaggerZombifies(int ascent, bool zombified)
        {
            Climb(ascent);
            // Interacting with the stone puts an item in the scout's hands. Slot 0 is then
            // expected to hold something exactly when the dagger death zombifies, and the scout is
            // dead in both cases.
            Spawn("Stone").Interact(Me);
            Aff.DieToRitualDagger();
            Assert.Equal(zombified, Me.data.zombified);
            Assert.Equal(zombified, !Me.player.itemSlots[0].IsEmpty());
            Assert.True(Me.data.dead);
        }

        [Fact] // J78
        public void J78_OwnMushroomEffectAfterThreeSeconds()
        {
            Climb(15);
            // A lastEffect of -1 right after eating shows that no effect has been chosen yet. The
            // extra stamina of 0.1 has already been given.
            Assert.Equal(-1, Eat("Shroomberry_Red").GetComponent<Action_RandomMushroomEffect>().lastEffect);
            Near(0.1f, Me.data.extraStamina, 1e-4f);
            // With Eat's 0.02 s, two 1.4 s frames bring the time to 2.82 s, still short of three
            // seconds, so the effect is absent. One more 0.3 s frame brings it to 3.12 s, and the
            // effect must now be there.
            EngineLoop.RunFrames(2, 1.4f);
            Assert.False(Aff.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _));
            EngineLoop.RunFrames(1, 0.3f);
            Assert.True(Aff.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _));
        }

        [Fact] // J78: the table's effect for the kind, wrapped to the table's length; invincibility at once
        public void J78_ManagerTablePicksEffect()
        {
            Climb(15);
            // A table with one entry makes any berry kind's index wrap to entry 0, so effect 3 is
            // used whatever the kind. The check runs straight after Eat, with no three-second
            // wait.
            MushroomManager.instance.mushroomEffects = new[] { 3 };
            Eat("Shroomberry_Red");
            Assert.True(Aff.HasAfflictionType(Affliction.AfflictionType.Invincibility, out Affliction invincible));
            Assert.Equal(5f, invincible.totalTime);
        }

        [Fact] // J79: a friend's shroomberry bursts 12 m off (its burst as the network brings it): 4 s down
        public void J79_StrongerSporeBurst()
        {
            Climb(15);
            GameUtils.instance.photonView.RPC("RPC_SpawnResourceAtPosition", RpcTarget.All, "VFX_SporeExploExploEdibleSpawn", Me.Center + Vector3.forward * 12f);
            // One frame lets the spawned burst reach the scout 12 m away before the fall time is
            // read.
            Host.Frames(1);
            Near(4f, Me.data.fallSeconds, 0.05f);
        }

        [Fact] // J80
        public void J80_FoodFillsLess()
        {
            Climb(15);
            // Hunger starts at 0.5, so the apple berry's reduction reads as 0.05. Bugfix must then
            // leave hunger unchanged.
            Aff.SetStatus(S.Hunger, 0.5f);
            Eat("Apple Berry Red");
            Near(0.45f, Of(S.Hunger), 1e-4f);
            Eat("Bugfix");
            Near(0.45f, Of(S.Hunger), 1e-4f);
            Eat("ScoutCookies");
            Near(0.05f, Me.data.extraStamina, 1e-4f);
        }

        [Fact] // J80: hunger in 0.025 steps, the rest carried to the next meal (an energy drink's 0.01 each)
        public void J80_FoodPaidInStepsWithCarry()
        {
            Climb(15);
            Aff.SetStatus(S.Hunger, 0.5f);
            // Each drink adds 0.01 to the carry. After two drinks the carry is 0.02, which is
            // under one 0.025 step, so hunger stays at 0.5. The third drink makes 0.03, one step
            // of 0.025 is paid, hunger drops to 0.475, and 0.005 is carried forward.
            Eat("Energy Drink");
            Eat("Energy Drink");
            Near(0.5f, Of(S.Hunger), 1e-4f);
            Eat("Energy Drink");
            Near(0.475f, Of(S.Hunger), 1e-4f);
        }

        [Fact] // J81
        public void J81_WeakerCures()
        {
            Climb(15);
            Aff.SetStatus(S.Injury, 0.8f);
            Aff.SetStatus(S.Poison, 0.8f);
            // The kit lowers injury from 0.8 to 0.5, a drop of 0.3, while its action's
            // changeAmount reads -0.5. Both numbers are pinned.
            var kit = Eat("FirstAidKit").GetComponent<Action_ModifyStatus>();
            Near(0.5f, Of(S.Injury), 1e-4f);
            Near(-0.5f, kit.changeAmount, 1e-6f);
            Eat("Cure-All");
            // The Cure-All takes poison from 0.8 down to 0.3, a drop of 0.5, and clears injury
            // completely.
            Near(0.3f, Of(S.Poison), 1e-3f);
            Near(0f, Of(S.Injury), 1e-4f);
        }

        [Theory] // J81: the shares of the other cures: the early worm's half, the green clusterberry's scorpion's worth
        [InlineData("EarlyWorm", S.Drowsy, 0.2f)]
        [InlineData("Clusterberry_UNUSED", S.Poison, 0.15f)]
        public void J81_CureShares(string prefab, S status, float cured)
        {
            Climb(15);
            Aff.SetStatus(status, 0.5f);
            Eat(prefab);
            // Each status starts at 0.5, so the worm must leave drowsy at 0.3 and the clusterberry
            // must leave poison at 0.35.
            Near(0.5f - cured, Of(status), 1e-3f);
        }

        [Fact] // J82
        public void J82_MorePoison()
        {
            Climb(15);
            Eat("Scorpion");
            Near(0.15f, Of(S.Poison));
            Campfire fire = MapHandler.GetCampfireRoot(0).GetComponentInChildren<Campfire>();
            // The first campfire is lit, and the scout stands 2 m away so the held berry cooks
            // over 11 frames of 0.5 s.
            fire.Interact_CastFinished(Me);
            Me.transform.position = fire.transform.position + Vector3.right * 2f;
            var poison = Held<Action_ModifyStatus>("Kingberry Green");
            var food = poison.GetComponent<Action_RestoreHunger>();
            // The cooking step tries to switch off both the poison action and the food action.
            // Cooking may disable the food action but must leave the poison action running.
            poison.item.cooking.additionalCookingBehaviors = new AdditionalCookingBehavior[]
                { new CookingBehavior_DisableScripts { scriptsToDisable = new MonoBehaviour[] { poison, food } } };
            EngineLoop.RunFrames(11, 0.5f);
            Assert.True(poison.enabled);
            Assert.False(food.enabled);
        }

        [Fact] // J82: drowsiness over time lands exactly, not boosted
        public void J82_DrowsyOverTimeExact()
        {
            Climb(15);
            Aff.AddAffliction(new Affliction_AdjustDrowsyOverTime(0.6f, 10f));
            Host.Frames(60);
            // The affliction is to add 0.6 over 10 s. After 60 frames the status must sit within
            // 0.04 of 0.6, so no ailment factor has been applied on top.
            Near(0.6f, Of(S.Drowsy), 0.04f);
        }

        [Fact] // J83
        public void J83_SlowerSpeedBoosts()
        {
            Climb(15);
            var boost = new Affliction_FasterBoi { totalTime = 5f, moveSpeedMod = 1f, climbSpeedMod = 1.5f };
            // Adding the affliction rewrites its own fields in place. A move bonus of 1 becomes
            // 0.6 and a climb bonus of 1.5 becomes 0.7.
            Aff.AddAffliction(boost);
            Near(0.6f, boost.moveSpeedMod, 1e-5f);
            Near(0.7f, boost.climbSpeedMod, 1e-5f);
            Aff.RemoveAffliction(boost, false, false);
            Eat("Energy Drink");
            var energy = (Affliction_FasterBoi)Aff.afflictionList.Single(a => a is Affliction_FasterBoi);
            Near(0.5f, energy.moveSpeedMod, 1e-5f);
            Near(1.5f, energy.climbSpeedMod, 1e-5f);
            // The energy drink's stored drowsiness times the drowsy factor must come to 0.5. This
            // means the stored amount is already divided down, so the boosted result lands on 0.5.
            Near(0.5f, energy.drowsyOnEnd * A15_StrongerAilments.Factor(S.Drowsy));
        }

        [Fact] // J84
        public void J84_WeakerTools()
        {
            Climb(15);
            Eat("Balloon");
            // Two frames let the balloon be tied and spawned before FindAnyObjectByType looks for
            // it.
            Host.Frames(2);
            var balloon = UnityEngine.Object.FindAnyObjectByType<TiedBalloon>();
            Near(5f, balloon.floatForce, 1e-5f);
            Near(30f, balloon.popTime, 1e-5f);
            // Each Held call swaps the item in hand, so the chain shooter, the rope shooter and
            // the claw are each read fresh.
            Near(30f, Held<VineShooter>("ChainShooter").maxLength, 1e-5f);
            Near(25f, Held<RopeShooter>("RopeShooter").maxLength, 1e-5f);
            var claw = Held<RescueHook>("RescueHook");
            Near(20f, claw.range, 1e-5f);
            Near(30f, claw.rangeDownward, 1e-5f);
        }

        [Fact] // J84: the rope cannon hangs three quarters of its rope, and keeps its length
        public void J84_RopeCannonRopeShorter()
        {
            Climb(15);
            // Ten metres before the jungle's middle tree, aiming at it.
            Me.transform.position = new Vector3(-11.5f, 100.1f, 450f);
            Me.data.lookDirection = Vector3.right;
            var shooter = Held<RopeShooter>("RopeShooter");
            Me.data.currentItem.StartUsePrimary();
            Host.Frames(1);
            Rope rope = UnityEngine.Object.FindObjectsByType<RopeAnchorWithRope>(FindObjectsSortMode.None).Single(a => a.rope != null && Vector3.Distance(a.transform.position, Me.Center) < 12f).rope;
            // The rope hangs 30 segments while the shooter's length stays at 40, which is three
            // quarters: 40 × 0.75 = 30.
            Near(30f, rope.Segments, 1e-4f);
            Near(40f, shooter.length, 1e-5f);
        }

        [Theory] // J84: two uses spent while two are left
        [InlineData(4, 2)]
        [InlineData(1, 0)]
        public void J84_TwoUsesPerUse(int uses, int left)
        {
            Climb(15);
            Item kit = Spawn("FirstAidKit");
            var reduce = kit.gameObject.AddComponent<Action_ReduceUses>();
            kit.totalUses = uses;
            var data = kit.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            // The uses entry is filled by hand so that the reduction works on a known count.
            data.HasData = true;
            data.Value = uses;
            // Four uses drop to two, and the remaining share is 2/4 = 0.5. One use drops to zero,
            // not below, and the share is 0.
            reduce.ReduceUsesRPC();
            Assert.Equal(left, data.Value);
            Near(left / (float)uses, kit.useRemainingPercentage, 1e-5f);
        }

        [Fact] // J84: letting go of the claw with nobody on it knocks its holder down
        public void J84_ClawLetGoKnocksDown()
        {
            Climb(15);
            // The let-go RPC is sent while nobody is hooked, and the holder's fall time must be
            // set to 2 s.
            Held<RescueHook>("RescueHook").photonView.RPC("RPCA_LetGo", RpcTarget.All);
            Near(2f, Me.data.fallSeconds, 1e-5f);
        }

        [Fact] // J85: in the air, the parasol held open for a second, then the glider held for one
        public void J85_GliderAndParasolWeaker()
        {
            Climb(15);
            Me.refs.items.SpawnItemInHand("Parasol");
            Item parasol = Me.data.currentItem;
            // Both the pressed flag and the was-pressed flag are set, so the parasol opens as if
            // the button had just been pressed and is still held.
            Me.input.usePrimaryIsPressed = Me.input.usePrimaryWasPressed = true;
            Host.Frames(1);
            EngineLoop.RunFrames(1, 1f);
            // One second open must cost 5% of the parasol's uses, within 0.005.
            Near(0.95f, parasol.useRemainingPercentage, 0.005f);
            Me.refs.items.SpawnItemInHand("Glider");
            // Stamina is read after the glider is in hand, so the check is only the 0.075 spent
            // during the next one-second frame.
            float stamina = Me.data.currentStamina;
            EngineLoop.RunFrames(1, 1f);
            Near(stamina - 0.075f, Me.data.currentStamina, 0.005f);
        }

        [Fact] // J86
        public void J86_CannonHeatsThenKnocksOut()
        {
            Climb(15);
            Eat("ScoutCannonItem");
            ScoutCannon cannon = UnityEngine.Object.FindAnyObjectByType<ScoutCannon>();
            // Each shot puts the scout at the cannon, can drop a stone beside it, uses the cannon,
            // and then runs 31 frames of 0.1 s (3.1 s) so the shot has time to finish.
            void Fire(bool stone)
            {
                Me.transform.position = cannon.transform.position;
                if (stone) Spawn("Stone");
                cannon.Interact(Me);
                EngineLoop.RunFrames(31, 0.1f);
            }
            Fire(false);
            // An empty shot must add heat of 0.5 before the hot factor is applied, times that
            // factor.
            Near(0.5f * A15_StrongerAilments.Factor(S.Hot), Of(S.Hot), 0.005f);
            Fire(true);
            // A shot with a stone must set crab to 200, clear the heat, and knock the scout out.
            Near(200f, Of(S.Crab), 0.01f);
            Near(0f, Of(S.Hot), 1e-6f);
            Assert.True(Me.data.passedOut);
        }

        [Fact] // J86: a cannon scroll thrown at half force, a cactus ball at two thirds
        public void J86_ScrollAndCactusThrownWeaker()
        {
            Climb(15);
            CharacterItems items = Me.refs.items;
            items.SpawnItemInHand("ScoutCannonItem");
            Throw();
            // The thrown scroll's forward velocity must be half the maximum throw force.
            Near(items.maxThrowForce * 0.5f, items.droppedItems.Last().GetComponent<Rigidbody>().linearVelocity.z, 1e-4f);
            // The cactus ball's multiplier must be 1/1.5, about 0.667, which is two thirds.
            Near(1f / 1.5f, Spawn("CactusBall").throwForceMultiplier, 1e-5f);
        }

        [Fact] // J87
        public void J87_ReviveLeavesResidue()
        {
            Climb(15);
            Aff.SetStatus(S.Poison, 0.8f);
            Me.DieInstantly();
            Me.ReviveCharacter();
            // Poison at 0.8 must come back as 0.2 after dying and being revived.
            Near(0.2f, Of(S.Poison), 1e-4f);
        }

        [Fact] // J87: at a statue the clear is full
        public void J87_StatueReviveClearsFully()
        {
            Climb(15);
            // Dead, brought back at the Tropics' revive statue (its revive as the network brings it).
            RespawnChest statue = MapHandler.Instance.segments[1].segmentParent.GetComponentInChildren<RespawnChest>();
            Aff.SetStatus(S.Poison, 0.8f);
            Me.data.SetPetrify(30);
            Me.DieInstantly();
            // A revive at the statue must clear poison completely but keep a petrify amount of 30.
            Me.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, statue.transform.position + Vector3.right, true, 1);
            Near(0f, Of(S.Poison), 1e-6f);
            Assert.Equal(30, Me.data.petrifyAmount);
        }

        [Fact] // J87: a checkpoint taken keeps petrify
        public void J87_CheckpointKeepsPetrify()
        {
            Climb(15);
            var flag = new GameObject("Flag").AddComponent<CheckpointFlag>();
            flag.owner = Me;
            Me.data.SetPetrify(30);
            Me.PassOutInstantly();
            Assert.False(Me.data.passedOut);
            // The checkpoint must stop the faint and leave petrify at 30.
            Assert.Equal(30, Me.data.petrifyAmount);
        }

        [Fact] // J87: a revive without the game's statuses costs curse and hunger
        public void J87_RevivePenalty()
        {
            Climb(15);
            float start = Of(S.Curse);
            Me.PassOutInstantly();
            // The revive is called with false, and it must raise curse by 0.1 from its value
            // before and set hunger to 0.2.
            Me.ReviveCharacter(false);
            Near(start + 0.1f, Of(S.Curse), 1e-4f);
            Near(0.2f, Of(S.Hunger), 1e-4f);
        }

        [Theory] // J88
        [InlineData(true, false, S.Hunger, 0.1f, 0.025f)]
        [InlineData(true, false, S.Injury, 0.01f, 0.99f)]
        [InlineData(false, true, S.Injury, 0.4f, 0.1f)]
        [InlineData(false, true, S.Curse, 0.4f, 0.4f)]
        public void J88_SkeletonAndInvincibleScaling(bool skeleton, bool invincible, S status, float amount, float got)
        {
            Climb(15);
            Me.data.isSkeleton = skeleton;
            if (invincible) Eat("FortifiedMilk");
            float before = Of(status);
            Aff.AddStatus(status, amount);
            // The gain is measured as after minus before. A skeleton gets 0.025 of 0.1 hunger, a
            // quarter, and 0.99 of 0.01 injury. An invincible scout gets 0.1 of 0.4 injury, a
            // quarter, and the full 0.4 of curse.
            Near(got, Of(status) - before, 1e-4f);
        }

        [Fact] // J89
        public void J89_SkeletonCountsAsInTheFog()
        {
            Climb(15);
            Me.data.isSkeleton = true;
            // The scouts reach the caldera; the level's fog closes over this one left on the beach for a second.
            StandInGame.EnterSegment(3);
            Host.Frames(1);
            var fog = UnityEngine.Object.FindAnyObjectByType<FogSphere>();
            float cold = Of(S.Cold), injury = Of(S.Injury);
            EngineLoop.RunFrame(1f);
            // Over one second, cold must rise by the fog's rate times the cold factor and injury
            // by the fog's rate with no factor. isInFog stays false all the same.
            Near(cold + fog.coldPerSecond * A15_StrongerAilments.Factor(S.Cold), Of(S.Cold), 0.003f);
            Near(injury + fog.injuryPerSecond, Of(S.Injury), 0.003f);
            Assert.False(Me.data.isInFog);
        }

        [Theory] // J90
        [InlineData("eaten", 0.75f)]
        [InlineData("cured", 0f)]
        [InlineData("recovered", 0.75f)]
        public void J90_GradualExactFoodPoison(string how, float poison)
        {
            Climb(14);
            Eat("Mushroom Button");
            // The cured case clears poison afflictions straight after eating. The recovered case
            // only lowers the status to 0.001.
            if (how == "cured") Aff.ClearPoisonAfflictions();
            if (how == "recovered") Aff.SetStatus(S.Poison, 0.001f);
            // After Eat's 0.02 s plus 1.5 s, poison must still be no more than 0.25. After another
            // 2.5 s, the eaten and recovered cases must reach 0.75, so lowering the status does
            // not shrink the dose, while the cured case stays at 0.
            EngineLoop.RunFrames(2, 0.75f);
            Assert.InRange(Of(S.Poison), 0f, 0.25f);
            EngineLoop.RunFrames(2, 1.25f);
            Near(poison, Of(S.Poison), 0.03f);
        }

        [Theory] // J91
        [InlineData("Kingberry Green", S.Poison, 0.35f)]
        [InlineData("Shroomberry_Red", S.Spores, 0.15f)]
        [InlineData("Napberry", S.Drowsy, 2f)]
        [InlineData("Scorchberry", S.Hot, 0.8f)]
        public void J91_PinnedFoodGains(string prefab, S status, float gain)
        {
            Climb(14);
            Eat(prefab);
            // These are exact readings at ascent 14, within 1e-3, so no ailment factor is applied
            // to these foods.
            Near(gain, Of(status), 1e-3f);
        }

        [Theory] // J92
        [InlineData(S.Cold, 1.3f)]
        [InlineData(S.Drowsy, 1.3f)]
        [InlineData(S.Hot, 1.5f)]
        [InlineData(S.Spores, 1.65f)]
        [InlineData(S.Poison, 1.75f)]
        [InlineData(S.Injury, 1f)]
        public void J92_StrongerAilments(S status, float factor)
        {
            Climb(14);
            Aff.AddStatus(status, 0.1f);
            // Adding 0.1 must show 0.1 times the factor. For example, poison at 1.75 reads 0.175,
            // and injury at 1 is not boosted.
            Near(0.1f * factor, Of(status), 1e-5f);
        }

        [Fact] // J92: the night's cold and the sun's heat are not boosted
        public void J92_NightColdAndSunUnboosted()
        {
            // On the Mesa map, in its sun's box, at night.
            Load("Level_2", 14);
            Host.Frames(3);
            // The position puts the scout inside the sun's heat box on the Mesa map. Setting the
            // time to 23 with isDay at 0 makes it night.
            Me.transform.position = new Vector3(0f, 200.1f, 750f);
            DayNightManager.instance.timeOfDay = 23f;
            DayNightManager.instance.isDay = 0f;
            float cold = Of(S.Cold), hot = Of(S.Hot);
            EngineLoop.RunFrames(1, 1f);
            // At ascent 14 the cold factor is 1.3, which would give 0.013 and fall outside the
            // 0.001 tolerance. The heat factor is 1.5, which would give 0.06 and fall outside
            // 0.011. The plain 0.01 and 0.04 show that neither source is boosted.
            Near(cold + 0.01f, Of(S.Cold), 0.001f);
            Near(hot + 0.04f, Of(S.Hot), 0.011f);
        }

        [Theory] // J93: the host's pick (Level_0 has the volcano, Level_1 the Gloom); the scouts walk into segment 3
        [InlineData("Level_0", 16, 0.005f, 0.03f)]
        [InlineData("Level_1", 16, 0.02f, 0.01f)]
        [InlineData("Level_0", 15, 0.02f, 0.03f)]
        public void J93_SlowerRecoveryByBiome(string level, int ascent, float heat, float drowsy)
        {
            Load(level, ascent);
            // The drowsy reduction is set to 0.03 before the segment change, so every row starts
            // from the same baseline. Level_0 at ascent 16 must keep 0.03 while cutting heat
            // recovery to 0.005, Level_1 must cut drowsy recovery to 0.01, and ascent 15 must
            // change nothing.
            Aff.drowsyReductionPerSecond = 0.03f;
            Host.Frames(3);
            StandInGame.EnterSegment(3);
            Host.Frames(1);
            Near(heat, Aff.hotReductionPerSecond, 1e-6f);
            Near(drowsy, Aff.drowsyReductionPerSecond, 1e-6f);
        }
    }
}
