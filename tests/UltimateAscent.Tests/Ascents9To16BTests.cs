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
        private static Character Me => Character.localCharacter;
        private static CharacterAfflictions Aff => Me.refs.afflictions;
        private static float Of(S status) => Aff.GetCurrentStatus(status);

        private static void Climb(int ascent)
        {
            Host.Climb(ascent);
            Array.Clear(Aff.currentStatuses);
        }

        private static void Near(float expected, float actual, float tolerance = 0.002f)
            => Assert.InRange(actual, expected - tolerance, expected + tolerance);

        private static Item Spawn(string prefab)
            => PhotonNetwork.InstantiateItemRoom(prefab, Me.Center, Quaternion.identity).GetComponent<Item>();

        private static T Use<T>(Item item) where T : ItemAction
        {
            T action = item.GetComponent<T>();
            action.character = Me;
            action.RunAction();
            return action;
        }

        private static T Make<T>(string name) where T : Component
        {
            var made = new GameObject(name);
            made.AddComponent<PhotonView>();
            return made.AddComponent<T>();
        }

        // The item from the database in the local scout's hand, used as a player uses it.
        private static Item Eat(string prefab)
        {
            Me.refs.items.SpawnItemInHand(prefab);
            Item item = Me.data.currentItem;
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
            Near(perSecond, Spawn(lamp).GetComponentInChildren<StatusField>(true).statusAmountPerSecond, 1e-5f);
        }

        [Fact] // J71
        public void J71_LessJetpackFuel()
        {
            Climb(15);
            Item jetpack = Spawn("Jetpack");
            jetpack.GetComponent<JetpackItem>().AddFuel(0.4f);
            Near(0.26f, jetpack.GetData<FloatItemData>(DataEntryKey.Fuel).Value, 1e-4f);
            var worn = Me.GetComponent<CharacterBackpackHandler>();
            worn.AddFuelToJetpack(0.4f);
            Near(0.26f, worn.jetpackFuel, 1e-4f);
        }

        [Fact] // J72
        public void J72_BouncePadGivesLittleStamina()
        {
            MapPicker.Picked = 1; // the Roots
            try { Climb(15); }
            finally { MapPicker.Picked = MapPicker.Today; }
            StandInGame.EnterSegment(1);
            var pad = UnityEngine.Object.FindObjectsByType<CollisionModifier>(FindObjectsSortMode.None).Single(m => m.name == "Bounce");
            pad.Collide(Me, Vector3.up);
            Near(0.025f, pad.staminaBackOnBounce, 1e-5f);
        }

        [Fact] // J73
        public void J73_CheckpointCurses()
        {
            Climb(15);
            var flag = new GameObject("Flag").AddComponent<CheckpointFlag>();
            flag.owner = Me;
            flag.statuses = new float[CharacterAfflictions.StatusCount];
            Me.PassOutInstantly();
            Assert.False(Me.data.passedOut);
            Near(0.1f, Of(S.Curse));
        }

        [Fact] // J74
        public void J74_ShorterLivedHelpers()
        {
            Climb(15);
            // The stove set down and the anti-zooka fired, then the remedy fungus thrown to burst on the ground.
            foreach (string used in new[] { "PortableStovetopItem", "AntiZooka" })
            {
                Item item = Spawn(used);
                Me.refs.items.EquipSlotRpc(0, item.photonView.ViewID);
                item.StartUsePrimary();
                Host.Frames(1);
            }
            Me.player.tempFullSlot.SetItem(Resources.Load<GameObject>("0_Items/HealingPuffShroom").GetComponent<Item>(), null);
            Me.refs.items.SpawnItemInHand("HealingPuffShroom");
            Me.refs.items.DropItemRpc(1f, Player.HandSlotID, Me.Center, Vector3.forward, Quaternion.identity, null, false);
            EngineLoop.SendCollision(Me.refs.items.droppedItems.Last().gameObject, new Collision(null, Vector3.forward * 10f));
            Host.Frames(1);
            var cloud = UnityEngine.Object.FindObjectsByType<RemoveAfterSeconds>(FindObjectsSortMode.None).Single(r => r.transform.parent?.name == "HealingPuffShroomSpawn(Clone)");
            var sphere = UnityEngine.Object.FindAnyObjectByType<Peak.AntiSphere>();
            Campfire fire = Campfire.ALL_CAMPFIRES.Single(c => c.nameOverride == "NAME_PORTABLE STOVE");
            Near(8f, cloud.seconds, 1e-5f);
            Near(8f, sphere.GetComponent<GrowOverTime>().endScale, 1e-5f);
            Assert.InRange(sphere.lifetime, 39.9f, 40f);
            Assert.InRange(fire.burnsFor, 29.9f, 30f);
        }

        [Fact] // J75
        public void J75_RevivedSkeletonKeepsCurse()
        {
            Climb(15);
            Me.data.isSkeleton = true;
            Me.data.dead = true;
            Me.ReviveCharacter();
            Near(0.2f, Of(S.Curse));
        }

        [Fact] // J76
        public void J76_CrabFromSkullCureAllAndPandora()
        {
            Climb(15);
            Aff.SetStatus(S.Crab, 0.5f);
            Item skull = Spawn("Cursed Skull");
            var mass = skull.gameObject.AddComponent<Action_ApplyMassAffliction>();
            mass.affliction = new Affliction_ClearAllStatus();
            mass.TryAddAfflictionToLocalCharacter();
            Near(0.05f, Of(S.Crab));
            var cure = Use<Action_ClearAllStatus>(Spawn("Cure-All"));
            Near(0.05f, Of(S.Crab));
            Assert.DoesNotContain(S.Crab, cure.otherExclusions);
            Aff.AddAffliction(new Affliction_Chaos { statusAmount = 20f });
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
            Me.player.itemSlots[0].SetItem(Resources.Load<GameObject>("0_Items/Stone").GetComponent<Item>(), null);
            Aff.DieToRitualDagger();
            Assert.Equal(zombified, Me.data.zombified);
            Assert.Equal(zombified, !Me.player.itemSlots[0].IsEmpty());
            Assert.True(Me.data.dead);
        }

        [Fact] // J78
        public void J78_OwnMushroomEffectAfterThreeSeconds()
        {
            Climb(15);
            Me.data.extraStamina = 0f;
            Assert.Equal(-1, Eat("Shroomberry_Red").GetComponent<Action_RandomMushroomEffect>().lastEffect);
            Near(0.1f, Me.data.extraStamina, 1e-4f);
            EngineLoop.RunFrames(2, 1.4f);
            Assert.False(Aff.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _));
            EngineLoop.RunFrames(1, 0.3f);
            Assert.True(Aff.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _));
        }

        [Fact] // J78: the table's effect for the kind, wrapped to the table's length; invincibility at once
        public void J78_ManagerTablePicksEffect()
        {
            Climb(15);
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
            Host.Frames(1);
            Near(4f, Me.data.fallSeconds, 0.05f);
        }

        [Fact] // J80
        public void J80_FoodFillsLess()
        {
            Climb(15);
            Aff.SetStatus(S.Hunger, 0.5f);
            Use<Action_RestoreHunger>(Spawn("Apple Berry Red"));
            Near(0.45f, Of(S.Hunger), 1e-4f);
            Use<Action_RestoreHunger>(Spawn("Bugfix"));
            Near(0.45f, Of(S.Hunger), 1e-4f);
            Me.data.extraStamina = 0f;
            Use<Action_GiveExtraStamina>(Spawn("ScoutCookies"));
            Near(0.05f, Me.data.extraStamina, 1e-4f);
        }

        [Fact] // J80: hunger in 0.025 steps, the rest carried to the next meal
        public void J80_FoodPaidInStepsWithCarry()
        {
            Climb(15);
            Aff.SetStatus(S.Hunger, 0.5f);
            Item berry = Spawn("Apple Berry Red");
            berry.GetComponent<Action_RestoreHunger>().restorationAmount = 0.03f;
            Use<Action_RestoreHunger>(berry);
            Near(0.5f, Of(S.Hunger), 1e-4f);
            Use<Action_RestoreHunger>(berry);
            Near(0.475f, Of(S.Hunger), 1e-4f);
        }

        [Fact] // J81
        public void J81_WeakerCures()
        {
            Climb(15);
            Aff.SetStatus(S.Injury, 0.8f);
            Aff.SetStatus(S.Poison, 0.8f);
            var kit = Use<Action_ModifyStatus>(Spawn("FirstAidKit"));
            Near(0.5f, Of(S.Injury), 1e-4f);
            Near(-0.5f, kit.changeAmount, 1e-6f);
            Use<Action_ClearAllStatus>(Spawn("Cure-All"));
            Near(0.3f, Of(S.Poison), 1e-4f);
            Near(0f, Of(S.Injury), 1e-4f);
        }

        [Theory] // J81: the shares of the other cures
        [InlineData("Apple Berry Red", true, S.Drowsy, -0.4f, 0.2f)]
        [InlineData("Clusterberry_UNUSED", false, S.Poison, -0.5f, 0.15f)]
        [InlineData("Apple Berry Red", false, S.Hunger, -0.2f, 0.1f)]
        [InlineData("Apple Berry Red", false, S.Petrify, -0.2f, 0.2f)]
        public void J81_CureShares(string prefab, bool earlyWorm, S status, float change, float cured)
        {
            Climb(15);
            Item item = Spawn(prefab);
            if (earlyWorm) item.gameObject.AddComponent<Peak.EarlyWorm>();
            var cure = item.gameObject.AddComponent<Action_ModifyStatus>();
            cure.statusType = status;
            cure.changeAmount = change;
            Aff.SetStatus(status, 0.5f);
            cure.character = Me;
            cure.RunAction();
            Near(0.5f - cured, Of(status), 1e-4f);
        }

        [Fact] // J82
        public void J82_MorePoison()
        {
            Climb(15);
            Use<Action_RestoreHunger>(Spawn("Scorpion"));
            Near(0.15f, Of(S.Poison));
            Item berry = Spawn("Kingberry Green");
            var poison = berry.GetComponent<Action_ModifyStatus>();
            var food = berry.GetComponent<Action_RestoreHunger>();
            berry.cooking.additionalCookingBehaviors = new AdditionalCookingBehavior[]
                { new CookingBehavior_DisableScripts { scriptsToDisable = new MonoBehaviour[] { poison, food } } };
            berry.cooking.FinishCooking();
            Assert.True(poison.enabled);
            Assert.False(food.enabled);
        }

        [Fact] // J82: drowsiness over time lands exactly, not boosted
        public void J82_DrowsyOverTimeExact()
        {
            Climb(15);
            Aff.AddAffliction(new Affliction_AdjustDrowsyOverTime(0.6f, 10f));
            Host.Frames(60);
            Near(0.6f, Of(S.Drowsy), 0.04f);
        }

        [Fact] // J83
        public void J83_SlowerSpeedBoosts()
        {
            Climb(15);
            var boost = new Affliction_FasterBoi { totalTime = 5f, moveSpeedMod = 1f, climbSpeedMod = 1.5f };
            Aff.AddAffliction(boost);
            Near(0.6f, boost.moveSpeedMod, 1e-5f);
            Near(0.7f, boost.climbSpeedMod, 1e-5f);
            Aff.RemoveAffliction(boost, false, false);
            Use<Action_ApplyAffliction>(Spawn("Energy Drink"));
            var energy = (Affliction_FasterBoi)Aff.afflictionList.Single(a => a is Affliction_FasterBoi);
            Near(0.5f, energy.moveSpeedMod, 1e-5f);
            Near(1.5f, energy.climbSpeedMod, 1e-5f);
            Near(0.5f, energy.drowsyOnEnd * A15_StrongerAilments.Factor(S.Drowsy));
        }

        [Fact] // J84
        public void J84_WeakerTools()
        {
            Climb(15);
            var balloon = Make<TiedBalloon>("Balloon");
            var vine = Make<VineShooter>("VineShooter");
            var rope = Make<RopeShooter>("RopeShooter");
            var claw = Make<RescueHook>("RescueClaw");
            Host.Frames(2);
            claw.GetHit();
            Near(5f, balloon.floatForce, 1e-5f);
            Near(30f, balloon.popTime, 1e-5f);
            Near(30f, vine.maxLength, 1e-5f);
            Near(25f, rope.maxLength, 1e-5f);
            Near(20f, claw.range, 1e-5f);
            Near(30f, claw.rangeDownward, 1e-5f);
        }

        [Fact] // J84: the rope cannon hangs three quarters of its rope, and keeps its length
        public void J84_RopeCannonRopeShorter()
        {
            Climb(15);
            Item cannon = Spawn("Stone");
            var shooter = cannon.gameObject.AddComponent<RopeShooter>();
            cannon.SetState(ItemState.Held, Me);
            var wall = Make<BoxCollider>("Wall");
            wall.size = new Vector3(10f, 10f, 1f);
            wall.gameObject.layer = LayerMask.NameToLayer("Terrain");
            wall.transform.position = Me.Center + Me.data.lookDirection * 10f;
            Host.Frames(1);
            shooter.OnPrimaryFinishedCast();
            Rope rope = UnityEngine.Object.FindObjectsByType<RopeAnchorWithRope>(FindObjectsSortMode.None).Single(a => a.rope != null && a.transform.position.z > Me.Center.z).rope;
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
            data.HasData = true;
            data.Value = uses;
            reduce.ReduceUsesRPC();
            Assert.Equal(left, data.Value);
            Near(left / (float)uses, kit.useRemainingPercentage, 1e-5f);
        }

        [Fact] // J84: letting go of the claw knocks the rescued down
        public void J84_ClawLetGoKnocksDown()
        {
            Climb(15);
            var claw = Make<RescueHook>("RescueClaw");
            claw.targetPlayer = Me;
            claw.photonView.RPC("RPCA_LetGo", RpcTarget.All);
            Near(2f, Me.data.fallSeconds, 1e-5f);
        }

        [Fact] // J85: in the air, the parasol held open for a second, then the glider held for one
        public void J85_GliderAndParasolWeaker()
        {
            Climb(15);
            Me.refs.items.SpawnItemInHand("Parasol");
            Item parasol = Me.data.currentItem;
            Me.input.usePrimaryIsPressed = Me.input.usePrimaryWasPressed = true;
            Host.Frames(1);
            EngineLoop.RunFrames(1, 1f);
            Near(0.95f, parasol.useRemainingPercentage, 0.005f);
            Me.refs.items.SpawnItemInHand("Glider");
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
            void Fire(bool stone)
            {
                Me.transform.position = cannon.transform.position;
                if (stone) Spawn("Stone");
                cannon.Interact(Me);
                EngineLoop.RunFrames(31, 0.1f);
            }
            Fire(false);
            Near(0.5f * A15_StrongerAilments.Factor(S.Hot), Of(S.Hot), 0.005f);
            Fire(true);
            Near(200f, Of(S.Crab), 0.01f);
            Near(0f, Of(S.Hot), 1e-6f);
            Assert.True(Me.data.passedOut);
        }

        [Fact] // J86: a cannon scroll thrown at half force, a cactus ball at two thirds
        public void J86_ScrollAndCactusThrownWeaker()
        {
            Climb(15);
            ItemDatabase.TryGetItem("ScoutCannonItem", out Item scroll);
            Me.player.tempFullSlot.SetItem(scroll, null);
            CharacterItems items = Me.refs.items;
            items.SpawnItemInHand("ScoutCannonItem");
            items.DropItemRpc(1f, Player.HandSlotID, Me.Center, Vector3.forward, Quaternion.identity, null, false);
            Near(items.maxThrowForce * 0.5f, items.droppedItems.Last().GetComponent<Rigidbody>().linearVelocity.z, 1e-4f);
            Near(1f / 1.5f, Spawn("CactusBall").throwForceMultiplier, 1e-5f);
        }

        [Fact] // J87
        public void J87_ReviveLeavesResidue()
        {
            Climb(15);
            Aff.SetStatus(S.Poison, 0.8f);
            Me.data.dead = true;
            Me.ReviveCharacter();
            Near(0.2f, Of(S.Poison), 1e-4f);
        }

        [Fact] // J87: at a statue the clear is full
        public void J87_StatueReviveClearsFully()
        {
            Climb(15);
            var statue = new GameObject("Statue");
            statue.AddComponent<PhotonView>();
            statue.AddComponent<RespawnChest>();
            statue.transform.position = Me.Center;
            Aff.SetStatus(S.Poison, 0.8f);
            Me.data.SetPetrify(30);
            Me.data.dead = true;
            Me.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, Me.Center + Vector3.right, true, 0);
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
            Assert.Equal(30, Me.data.petrifyAmount);
        }

        [Fact] // J87: a revive without the game's statuses costs curse and hunger
        public void J87_RevivePenalty()
        {
            Climb(15);
            Me.data.passedOut = true;
            Me.ReviveCharacter(false);
            Near(0.1f, Of(S.Curse), 1e-4f);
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
            Me.data.isInvincible = invincible;
            Aff.AddStatus(status, amount);
            Near(got, Of(status), 1e-4f);
        }

        [Fact] // J89
        public void J89_SkeletonCountsAsInTheFog()
        {
            Climb(15);
            Me.data.isSkeleton = true;
            var fog = new GameObject("FogSphere").AddComponent<FogSphere>();
            fog.fogPoint = Me.transform.position + Vector3.up * 1000f;
            fog.currentSize = 10f;
            fog.coldPerSecond = 6f;
            fog.injuryPerSecond = 0.6f;
            Host.Frames(1);
            Near(0.1f * A15_StrongerAilments.Factor(S.Cold), Of(S.Cold), 0.003f);
            Near(0.01f, Of(S.Injury), 0.003f);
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
            if (how == "cured") Aff.ClearPoisonAfflictions();
            if (how == "recovered") Aff.SetStatus(S.Poison, 0.001f);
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
            Use<Action_ModifyStatus>(Spawn(prefab));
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
            Near(0.1f * factor, Of(status), 1e-5f);
        }

        [Fact] // J92: the night's cold and the sun's heat are not boosted
        public void J92_NightColdAndSunUnboosted()
        {
            Climb(14);
            DayNightManager.instance.timeOfDay = 23f;
            DayNightManager.instance.isDay = 0f;
            var sun = new GameObject("HotSun").AddComponent<HotSun>();
            sun.bounds = new Bounds(Me.transform.position, Vector3.one * 50f);
            sun.rate = 0f;
            sun.heatPerSecond = 0.2f;
            EngineLoop.RunFrames(1, 1f);
            Near(0.01f, Of(S.Cold), 0.001f);
            Near(0.19f, Of(S.Hot), 0.015f);
        }

        [Theory] // J93: the host's pick (Level_0 has the volcano, Level_1 the Gloom); the scouts walk into segment 3
        [InlineData("Level_0", 16, 0.005f, 0.03f)]
        [InlineData("Level_1", 16, 0.02f, 0.01f)]
        [InlineData("Level_0", 15, 0.02f, 0.03f)]
        public void J93_SlowerRecoveryByBiome(string level, int ascent, float heat, float drowsy)
        {
            Host.Start();
            StandInGame.Boot();
            UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>().photonView
                .RPC("BeginIslandLoadRPC", RpcTarget.All, level, ascent, RunSettings.Serialize());
            Aff.drowsyReductionPerSecond = 0.03f;
            Host.Frames(3);
            MapHandler.Instance.currentSegment = 3;
            Host.Frames(1);
            Near(heat, Aff.hotReductionPerSecond, 1e-6f);
            Near(drowsy, Aff.drowsyReductionPerSecond, 1e-6f);
        }
    }
}
