/*
 * Drives a simulated game host through xUnit facts and theories that check the new items and the
 * rule changes around them. Each case starts a climb at an ascent, sometimes on a fixed map. It
 * then holds, uses or draws items, advances time through Host and EngineLoop, and asserts on item
 * data, afflictions, loot weights, room data and log lines. Shared helpers place a second scout,
 * put a prefab in the local scout's hand, use it, and fake ground contact. Counters such as
 * TorchItem.Burns are static, so cases compare against values read before acting. Global switches
 * such as Plugin.NewItems are restored in finally blocks because they outlive a single case.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;
using Xunit;
using STATUS = CharacterAfflictions.STATUSTYPE;

namespace UltimateAscent.Tests
{
    // "6. New items", J189-J217.
    public class NewItemsBTests
    {
        // A second scout beside the local one; offline every scout is this machine's, so the local one is kept.
        static Character Mate(Vector3 at)
        {
            // Read before spawning so that both localCharacter and observedCharacter can be set
            // back to it afterwards; Hold and Use after this call then still act on the original
            // scout.
            Character me = Character.localCharacter;
            Character mate = CharacterSpawner.CreateScout("Mate", at);
            Character.localCharacter = Character.observedCharacter = me;
            return mate;
        }

        /// <summary>
        /// Returns whatever the local scout reports as its current item after the spawn, not a
        /// reference handed back by the spawn itself.
        /// </summary>
        static Item Hold(string prefab)
        {
            Character.localCharacter.refs.items.SpawnItemInHand(prefab);
            return Character.localCharacter.data.currentItem;
        }

        // The held item used by the local scout: its actions run as the use's cast finishes.
        static void Use(Item item)
        {
            item.StartUsePrimary();
            // Callers assert straight after this, so these two frames are all the time the cast
            // gets to finish.
            Host.Frames(2);
        }

        // The engine reports the scout on the ground a while.
        static void Stand(Character scout)
        {
            // Fakes contact between the hip and the shore segment's terrain collider, then runs
            // ten 0.2-second frames, two seconds of ground time.
            // WarpCompassKeepsItsUseWhenNoMateHasStood sends the same collision without running
            // any frames.
            EngineLoop.SendCollision(scout.GetBodypart(BodypartType.Hip).gameObject, new Collision(Segment(0).Find("Terrain").GetComponent<Collider>(), Vector3.zero));
            EngineLoop.RunFrames(10, 0.2f);
        }

        /// <summary>
        /// Yields null for an unknown name, so a misspelled prefab shows up as a
        /// NullReferenceException where the caller reads a member.
        /// </summary>
        static Item Prefab(string name) => ItemDatabase.TryGetItem(name, out Item item) ? item : null;

        // A climb on a picked map: 0 shore/tropics/alpine/volcano, 1 shore/roots/alpine/gloom.
        static void ClimbOn(int map, int ascent)
        {
            // The finally block resets the pick to MapPicker.Today even when Climb throws, so a
            // failing case does not leave a fixed map for the next one.
            try { MapPicker.Picked = map; Host.Climb(ascent); }
            finally { MapPicker.Picked = MapPicker.Today; }
        }

        /// <summary>
        /// Segment 0 is the shore on both maps. Segment 3 is the fourth biome, which is the volcano
        /// (Caldera) on map 0 and the gloom on map 1.
        /// </summary>
        static Transform Segment(int i) => MapHandler.Instance.segments[i].segmentParent.transform;

        /// <summary>
        /// Fires a non-public instance callback by reflection, with the collider as its only
        /// argument, so trigger messages run without a real physics overlap. If no such method
        /// exists, GetMethod gives null and Invoke throws.
        /// </summary>
        static void Message(Component to, string message, Collider other) =>
            to.GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(to, new object[] { other });

        [Fact] // J189
        public void LitTorchSwingBurnsTheStruckScoutAndCostsFuel()
        {
            Host.Climb(9);
            // Puts the mate 1.5 units ahead of the local scout and 1.2 below its center, close
            // enough for the swing to reach.
            Character mate = Mate(Character.localCharacter.Center + Vector3.forward * 1.5f - Vector3.up * 1.2f);
            Item torch = Hold("Torch");
            Lantern lamp = torch.GetComponent<Lantern>();
            // On an unlit torch the secondary use is refused, so isUsingSecondary stays false
            // until the primary use has lit it.
            torch.StartUseSecondary();
            Assert.False(torch.isUsingSecondary);
            Use(torch);
            // Fuel and the burn count are read after lighting, so only the swing's own cost is
            // measured.
            float fuel = lamp.fuel;
            int burns = TorchItem.Burns;
            torch.StartUseSecondary();
            Host.Frames(40);
            Assert.Equal(burns + 1, TorchItem.Burns);
            // The last argument rounds both values to one decimal place, so Hot must equal
            // TorchItem.Heat to 0.1.
            Assert.Equal(TorchItem.Heat, mate.refs.afflictions.GetCurrentStatus(STATUS.Hot), 1);
            // A "less than or equal" check allows the lit torch to burn extra fuel during the 40
            // frames on top of SwingFuel.
            Assert.True(lamp.fuel <= fuel - TorchItem.SwingFuel);
        }
            [Fact] // J190
        public void LitTorchPushesAGhostAway()
        {
            ClimbOn(1, 9);
            Character me = Character.localCharacter;
            Game.Content.StandInGame.EnterSegment(3);
            GhostBallSpawner ghosts = Segment(3).GetComponentInChildren<GhostBallSpawner>();
            // One long frame covers most of the time left before the spawner's next spawn, and the
            // 60 frames below cover the rest.
            EngineLoop.RunFrame(ghosts.currentSpawnTime - 0.5f);
            me.transform.position = ghosts.transform.position + new Vector3(0f, -9.9f, -50f);
            Host.Frames(60);
            Peak.GhostBall ghost = Object.FindAnyObjectByType<Peak.GhostBall>();
            Assert.Same(me, ghost.target);
            Use(Hold("Torch"));
            // Polls for at most 300 frames of 0.05 s, 15 seconds, and stops as soon as burnTick
            // rises above zero.
            for (int i = 0; i < 300 && ghost.burnTick <= 0f; i++) EngineLoop.RunFrame(0.05f);
            Assert.True(ghost.burnTick > 0f);
            Assert.True(ghost.rig.linearVelocity.z < 0f);
        }

        [Fact] // J191
        public void TorchSpawnsWhereTheLanternDoesOnlyWithNewItems()
        {
            Host.Climb(0);
            Item torch = TorchItem.Template;
            // Re-evaluated after each Climb, so each count reflects the Medic pool at the ascent
            // then in force, here 2000 draws.
            int Torches() => LootData.GetRandomItems(SpawnPool.Medic, 2000).Count(o => o == torch.gameObject);
            // At ascent 0 the torch must never be drawn; at ascent 9 it must appear at least once.
            Assert.Equal(0, Torches());
            Host.Climb(9);
            Assert.True(Torches() > 0);
            LootData lantern = Prefab("Lantern").GetComponent<LootData>(), loot = torch.GetComponent<LootData>();
            // The torch copies both where the lantern may spawn and how rare it is.
            Assert.Equal(lantern.spawnLocations, loot.spawnLocations);
            Assert.Equal(lantern.Rarity, loot.Rarity);
        }

        [Fact] // J192
        public void ToxicDrinkIsACooledHigherPitchedCopyOfTheEnergyDrink()
        {
            Host.Start();
            // The new items are registered in the airport's first frame.
            Host.Frames();
            Assert.True(ItemDatabase.TryGetItem(ToxicDrink.ItemId, out Item drink));
            Item energy = Prefab("Energy Drink");
            Assert.Equal("UA_ToxicDrink", drink.name);
            // The drink's Hot change is -0.6 against the energy drink's -0.1, six times the
            // cooling.
            Assert.Equal(-0.6f, drink.GetComponents<Action_ModifyStatus>().Single(a => a.statusType == STATUS.Hot).changeAmount);
            Assert.Equal(-0.1f, energy.GetComponents<Action_ModifyStatus>().Single(a => a.statusType == STATUS.Hot).changeAmount);
            // The sound pitch is 1.5 times the energy drink's, compared to three decimal places.
            Assert.Equal(energy.GetComponent<ItemUseFeedback>().sfxUsed.settings.pitch * 1.5f, drink.GetComponent<ItemUseFeedback>().sfxUsed.settings.pitch, 3);
            // StartsWith lets the spawned object's name carry a suffix after BurstName.
            Assert.StartsWith(ToxicDrink.BurstName, drink.GetComponent<Action_Spawn>().objectToSpawn.name);
            // Passing true also searches inactive children, so a disabled renderer holding the
            // material still counts.
            Assert.Contains(drink.GetComponentsInChildren<Renderer>(true), r => r.sharedMaterial.name == "M_ToxicDrink");
        }

        [Theory] // J193
        [InlineData(9, 3f, 3f, 10f)]
        [InlineData(15, 2f, 2.5f, 7f)]
        public void ToxicDrinkBoostsThenPoisonsAfterIt(int ascent, float move, float climb, float seconds)
        {
            Host.Climb(ascent);
            CharacterAfflictions afflictions = Character.localCharacter.refs.afflictions;
            Use(Hold(ToxicDrink.PrefabName));
            var boost = afflictions.afflictionList.OfType<Peak.Afflictions.Affliction_FasterBoi>().Single();
            // At ascent 9 the boost is move 3, climb 3 for 10 s; at ascent 15 it is move 2, climb
            // 2.5 for 7 s.
            Assert.Equal((move, climb, seconds), (boost.moveSpeedMod, boost.climbSpeedMod, boost.totalTime));
            Assert.Equal(1, ToxicDrink.DosesPending);
            // The poison amount is read before waiting, and the later check compares against this
            // figure.
            float poison = ToxicDrink.PoisonNow;
            // Stops one quarter-second frame short of the boost's end. For 10 s that is 39 frames,
            // 9.75 s, and no poison may have landed yet.
            EngineLoop.RunFrames((int)(seconds * 4) - 1, 0.25f);
            Assert.Equal(0f, afflictions.GetCurrentStatus(STATUS.Poison));
            // Another 24 quarter-second frames, six seconds, must apply the queued dose.
            EngineLoop.RunFrames(24, 0.25f);
            Assert.Equal(0, ToxicDrink.DosesPending);
            // The range allows the applied poison to sit up to 0.04 below PoisonNow but never
            // above it.
            Assert.InRange(afflictions.GetCurrentStatus(STATUS.Poison), poison - 0.04f, poison);
        }

        [Fact] // J194
        public void OneDrinksBoostReplacesTheOthersAndACureDropsTheDoses()
        {
            Host.Climb(9);
            CharacterAfflictions afflictions = Character.localCharacter.refs.afflictions;
            Use(Hold("Energy Drink"));
            Use(Hold(ToxicDrink.PrefabName));
            var boost = afflictions.afflictionList.OfType<Peak.Afflictions.Affliction_FasterBoi>().Single();
            // Move 3 over 10 s are the Toxic Drink's ascent-9 values, so the single boost left is
            // the second drink's and the energy drink's boost is gone.
            Assert.Equal((3f, 10f), (boost.moveSpeedMod, boost.totalTime));
            Assert.Equal(1, ToxicDrink.DosesPending);
            // Clearing poison afflictions must also drop the dose still waiting to land.
            afflictions.ClearPoisonAfflictions();
            Assert.Equal(0, ToxicDrink.DosesPending);
        }

        [Fact] // J195
        public void VanillaWafersTakeHalfTheCookies()
        {
            Host.Climb(9);
            Item wafers = Prefab(VanillaWafers.VanillaPrefab);
            // Wafers restore 0.05 hunger and give 0.2 extra stamina.
            Assert.Equal(0.05f, wafers.GetComponent<Action_RestoreHunger>().restorationAmount);
            Assert.Equal(0.2f, wafers.GetComponent<Action_GiveExtraStamina>().amount);
            // Keeps only objects whose name starts with CookiesPrefab out of 2000 draws from the
            // small luggage. The wafers can only reach the 0.4 to 0.6 share if their own object
            // name also starts with that prefix.
            var cookies = Luggage.ALL_LUGGAGE.First(l => l.name == "LuggageSmall").GetObjectsToSpawn(2000, true).Where(o => o.name.StartsWith(VanillaWafers.CookiesPrefab)).ToList();
            Assert.InRange(cookies.Count(o => o == wafers.gameObject) / (float)cookies.Count, 0.4f, 0.6f);
        }

        [Fact] // J196
        public void WarpCompassStartsWithOneUseThatItsOwnUseDoesNotSpend()
        {
            Host.Climb(9);
            Item compass = Hold(WarpCompass.PrefabName);
            // One frame lets the uses entry be set up before it is read.
            Host.Frames(1);
            var uses = compass.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            Assert.Equal((true, 1), (uses.HasData, uses.Value));
            // With no mate to warp to, its own use must leave the single charge at 1.
            Use(compass);
            Assert.Equal(1, uses.Value);
            // The compass must turn up within only 20 Overworld draws.
            Assert.Contains(WarpCompass.Template.gameObject, LootData.GetRandomItems(SpawnPool.Overworld, 20));
        }

        [Fact] // J197
        public void WarpCompassLandsBesideAGroundedMateOrKeepsItsUse()
        {
            Host.Climb(9);
            Character me = Character.localCharacter;
            Item compass = Hold(WarpCompass.PrefabName);
            Host.Frames(1);
            int kept = WarpCompass.Kept, warps = WarpCompass.Warps;
            Use(compass);
            // A use with no mate counts as kept, and the notice under the gloomRises parent shows
            // the NoOne text in English.
            Assert.Equal(kept + 1, WarpCompass.Kept);
            Assert.Equal(WarpCompass.NoOne.English, GUIManager.instance.gloomRises.transform.parent.Find("UltimateAscent Notice").GetComponent<TMPro.TextMeshProUGUI>().text);
            Character mate = Mate(me.transform.position + Vector3.forward * 15f);
            // The mate, 15 units ahead, is given two seconds of ground contact before the compass
            // is used.
            Stand(mate);
            Use(compass);
            Assert.Equal(warps + 1, WarpCompass.Warps);
            // The scout must land between 1 and 3.5 units from the mate on the flat plane, and the
            // warp spends the charge, leaving 0.
            Assert.InRange(HelperFunctions.FlatDistance(me.Center, mate.Center), 1f, 3.5f);
            Assert.Equal(0, compass.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);
        }
            [Theory] // J198
        [InlineData(9, 10f)]
        [InlineData(15, 5f)]
        public void WonderberryGivesItsRushAndTheWildFoodsAreBuilt(int ascent, float rush)
        {
            Host.Climb(ascent);
            Assert.True(ItemDatabase.TryGetItem(WildFoods.WonderberryId, out Item berry));
            Use(Hold(berry.name));
            // The rush applied is 10 s at ascent 9 and 5 s at ascent 15.
            Assert.Equal(rush, Character.localCharacter.refs.afflictions.afflictionList.OfType<Peak.Afflictions.Affliction_InfiniteStamina>().Single().totalTime);
            // The prefab's affliction keeps WonderberryRush in both rows while the applied time
            // differs, so the ascent scaling happens at use, not in the prefab.
            Assert.Equal(WildFoods.WonderberryRush, berry.GetComponent<Action_ApplyAffliction>().affliction.totalTime);
            Assert.Equal(WildFoods.WeirdShroomHunger, Prefab(WildFoods.WeirdShroomPrefab).GetComponent<Action_RestoreHunger>().restorationAmount);
        }

        [Fact] // J199
        public void WildFoodsGrowAmongTheGamesOnlyWithNewItems()
        {
            Host.Climb(9);
            SpawnList patch = Object.FindObjectsByType<SpawnList>(FindObjectsSortMode.None).First();
            Spawner bush = Object.FindObjectsByType<BerryBush>(FindObjectsSortMode.None).First(b => b.spawnPool == SpawnPool.BerryBushBeach);
            Spawner vine = Object.FindObjectsByType<BerryVine>(FindObjectsSortMode.None).First(v => v.spawnPool == SpawnPool.JungleVine);
            // Adds wonderberries from 3000 beach-bush draws, green clusterberries from 300
            // jungle-vine draws and weird shrooms from 300 patch spawns.
            int Wild() => bush.GetObjectsToSpawn(3000, true).Count(o => o.name == WildFoods.WonderberryPrefab)
                + vine.GetObjectsToSpawn(300, true).Count(o => o.name == WildFoods.GreenClusterberryPrefab)
                + patch.GetSpawns(300).Count(o => o.name == WildFoods.WeirdShroomPrefab);
            // Each bound is a per-source sum: from 1 + 70 + 130 = 201 up to 12 + 130 + 200 = 342.
            Assert.InRange(Wild(), 1 + 70 + 130, 12 + 130 + 200);
            Plugin.NewItems.Value = false;
            // With New Items off the same draws must give only 20 to 80 of these foods.
            try { Assert.InRange(Wild(), 20, 80); }
            finally { Plugin.NewItems.Value = true; }
        }

        [Theory] // J200
        [InlineData(9, 5)]
        [InlineData(17, 8)]
        public void RitualDaggerKillsAZombieInItsStabsWithoutReward(int ascent, int stabs)
        {
            Host.Climb(ascent);
            Character me = Character.localCharacter;
            Item dagger = Hold("RitualDagger");
            Character zombie = Photon.Pun.PhotonNetwork.InstantiateRoomObject("MushroomZombie", me.Center + Vector3.forward, Quaternion.identity).GetComponent<Character>();
            Host.Frames(1);
            var target = zombie.GetComponent<CharacterInteractible>();
            // A fresh mushroom zombie must be interactible by the local scout and named
            // ZombieDagger.ZombieName.
            Assert.True(target.IsInteractible(me));
            Assert.Equal(ZombieDagger.ZombieName, target.GetName());
            var feed = dagger.GetComponent<RitualDaggerFeedBehavior>();
            // A reward is set on purpose; feeding the zombie must still grant no infinite stamina.
            feed.reward = new Peak.Afflictions.Affliction_InfiniteStamina(5f);
            feed.FeederAction(zombie);
            Assert.Empty(me.refs.afflictions.afflictionList.OfType<Peak.Afflictions.Affliction_InfiniteStamina>());
            int kills = ZombieDagger.Kills;
            var stab = dagger.GetComponent<Action_SacrificeFriend>();
            stab.character = zombie;
            // Runs stabs - 1 stabs, 4 at ascent 9, without a kill; the last stab brings the kill.
            for (int i = 1; i < stabs; i++) stab.RunAction();
            Assert.Equal(kills, ZombieDagger.Kills);
            stab.RunAction();
            Assert.Equal(kills + 1, ZombieDagger.Kills);
            // The killed zombie is not flagged dead, yet it is no longer interactible.
            Assert.False(zombie.data.dead);
            Assert.False(target.IsInteractible(me));
        }

        [Fact] // J201
        public void DaggerHitIsHeardAndAKillCuresCrab()
        {
            Host.Climb(9);
            CharacterAfflictions afflictions = Character.localCharacter.refs.afflictions;
            int heard = ZombieDagger.HitsHeard;
            // A "dagger-hit" broadcast must be counted as heard once.
            Net.SendAll("dagger-hit", Vector3.zero, -1);
            Assert.Equal(heard + 1, ZombieDagger.HitsHeard);
            afflictions.SetStatus(STATUS.Crab, 0.4f);
            Net.SendTo(Photon.Pun.PhotonNetwork.LocalPlayer, "dagger-kill");
            // A "dagger-kill" sent to the local player lowers Crab from 0.4 to 0.25, compared to
            // three decimals.
            Assert.Equal(0.25f, afflictions.GetCurrentStatus(STATUS.Crab), 3);
        }

        static CharacterCustomizationData Dress(System.Action<CharacterCustomizationData> change)
        {
            // Reads the local player's customization, lets the caller change it, writes it back
            // and returns the same object.
            CharacterCustomizationData data = CharacterCustomization.GetCustomizationData(Photon.Pun.PhotonNetwork.LocalPlayer);
            change(data);
            CharacterCustomization.SetCustomizationData(data, Photon.Pun.PhotonNetwork.LocalPlayer);
            return data;
        }

        [Fact] // J202
        public void PainSashIsMadeOfTheSpottedAndGalaxySashes()
        {
            Host.Climb(9);
            Material pain = Character.localCharacter.refs.customization.refs.sashAscentMaterials[ModCosmetics.IndexOf("painsash")];
            Assert.Equal(PainSash.MaterialName, pain.name);
            // The pain sash takes spots, wisps and bar textures in slots 1, 2 and 4.
            Assert.Equal(("T_Sash_Spots", "T_Sash_Wisps", "T_Sash_Bar"), (pain.GetTexture("_Texture1").name, pain.GetTexture("_Texture2").name, pain.GetTexture("_Texture4").name));
        }

        [Fact] // J203
        public void PainSashLeavesAtMostFortyPrintsThatFadeAfterTenSeconds()
        {
            Host.Climb(9);
            Character me = Character.localCharacter;
            me.data.isGrounded = true;
            var feet = me.GetComponentInChildren<FootStepPlayer>();
            var step = typeof(FootStepPlayer).GetMethod("PlayStep", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // One step before the sash is worn must leave no print.
            step.Invoke(feet, null);
            Assert.Equal(0, PainSash.PrintsShown);
            Dress(d => d.currentSash = ModCosmetics.IndexOf("painsash"));
            try
            {
                // 45 steps, each followed by a 0.21 s frame, must still show only 40 prints.
                for (int i = 0; i < 45; i++) { step.Invoke(feet, null); EngineLoop.RunFrame(0.21f); }
                Assert.Equal(40, PainSash.PrintsShown);
                // 41 frames of 0.25 s, 10.25 s, pass the ten-second fade even for the newest
                // print, so none remain.
                EngineLoop.RunFrames(41, 0.25f);
                Assert.Equal(0, PainSash.PrintsShown);
            }
            finally { Dress(d => d.currentSash = 0); }
        }

        [Fact] // J204
        public void BurntSkinPaintsCharAndEmbersOnTheScoutAndInThePassport()
        {
            Host.Start();
            Game.Content.StandInGame.Boot();
            int burnt = ModCosmetics.IndexOf("burntskin");
            var dummy = Object.FindAnyObjectByType<PlayerCustomizationDummy>(FindObjectsInactive.Include);
            dummy.SetPlayerColor(burnt);
            // The passport dummy wearing the burnt skin switches triplanar layer 4 on.
            Assert.Equal(1f, dummy.refs.mainRenderer.material.GetFloat("_Triplanar4On"));
            Host.Climb(9);
            // The material is read before Dress, so the checks below pass only if the skin change
            // writes into this same material instance.
            Material skin = Character.localCharacter.refs.customization.refs.mainRenderer.material;
            Dress(d => d.currentSkin = burnt);
            try
            {
                Assert.Equal(("T_Sash_Wisps", "T_Sash_Bar", 1f), (skin.GetTexture("_Texture3").name, skin.GetTexture("_Texture4").name, skin.GetFloat("_Triplanar3On")));
            }
            finally { Dress(d => d.currentSkin = 0); }
            // After the skin is reset, layer 3's colour is clear again.
            Assert.Equal(Color.clear, skin.GetColor("_Color3"));
        }
        [Fact] // J205
        public void AlpineSuitcasesDrawFromTheirOwnTablesUnlessItemsAreRandomized()
        {
            ClimbOn(0, 9);
            string[] explorers = { AlpineLoot.StovePrefab, AlpineLoot.HeatPackPrefab, AlpineLoot.MilkPrefab };
            // Draws two objects 100 times from the segment's big luggage and counts explorer
            // items, so the result is between 0 and 200.
            int Drawn(int segment) => Enumerable.Range(0, 100).Sum(_ => Segment(segment).Find("LuggageBig").GetComponent<Luggage>()
                .GetObjectsToSpawn(2, true).Count(o => explorers.Contains(o.name)));
            // The shore's luggage must draw none of the explorer items; the alpine segment, index
            // 2 on map 0, must draw some.
            Assert.Equal(0, Drawn(0));
            Assert.InRange(Drawn(2), 1, 200);
            foreach (var (prefab, count) in AlpineLoot.Targets.Where(t => explorers.Contains(t.prefab)))
                Assert.InRange(AlpineLoot.Expected[prefab], count - 0.05f, count + 0.05f);
            Dictionary<ushort, int> stock = LootData.AllSpawnWeightData[SpawnPool.Luggage_03], ancient = AlpineLoot.Tables()[SpawnPool.Luggage_03];
            float Share(Dictionary<ushort, int> table, string prefab) => (float)table[Prefab(prefab).itemID] / table.Values.Sum();
            // In the ancient table, the faerie lantern's and cure-all's shares are the stock
            // shares scaled by AncientFactor, to four decimals.
            foreach (string prefab in new[] { AlpineLoot.FaerieLanternPrefab, AlpineLoot.CureAllPrefab })
                Assert.Equal(AlpineLoot.AncientFactor * Share(stock, prefab), Share(ancient, prefab), 4);
            RunSettings.SetValue(Cast.Randomize, 1);
            // With items randomized, the alpine luggage draws no explorer items.
            try { Assert.Equal(0, Drawn(2)); }
            finally { RunSettings.SetValue(Cast.Randomize, 0); }
        }

        [Fact] // J206
        public void LanternsAndTorchesTakeTheirSharesOfFivePools()
        {
            Host.Climb(9);
            // A single draw, whose result is discarded, comes before the weight tables are read.
            LootData.GetRandomItem(SpawnPool.Coast);
            Item lantern = Prefab("Lantern");
            ushort torch = TorchItem.Template.itemID, kit = Prefab("FirstAidKit").itemID;
            var w = LootData.AllSpawnWeightData;
            Assert.Equal(MoreLanterns.Places, lantern.GetComponent<LootData>().spawnLocations);
            // In Medic the lantern weighs 50 and the torch 30 against the first aid kit's 150; in
            // the shop 50 and 10; on the coast 25 and 10.
            Assert.Equal((50, 30, 150), (w[SpawnPool.Medic][lantern.itemID], w[SpawnPool.Medic][torch], w[SpawnPool.Medic][kit]));
            Assert.Equal((50, 10), (w[SpawnPool.ShopItemData][lantern.itemID], w[SpawnPool.ShopItemData][torch]));
            Assert.Equal((25, 10), (w[SpawnPool.Coast][lantern.itemID], w[SpawnPool.Coast][torch]));
        }

        [Theory] // J207
        [InlineData(0, "Caldera")]
        [InlineData(1, "Gloom")]
        public void CalderaAndGloomGetMoreNestsForEveryClient(int map, string biome)
        {
            ClimbOn(map, 9);
            int mark = Host.Mark();
            Game.Content.StandInGame.EnterSegment(3);
            Host.Frames(2);
            MoreNests.Report report = MoreNests.Reports.Single();
            int added = report.added.Count;
            // On the Caldera the total must end up between two and three times the original. For
            // example, 10 nests before allows 10 to 20 new ones.
            if (map == 0) Assert.InRange(report.before + added, 2 * report.before, 3 * report.before);
            else Assert.InRange(added, MoreNests.GloomLeast, MoreNests.GloomMost);
            Assert.Contains(Host.LogSince(mark), l => l.Contains($"More nests: the {biome} has {report.before} nests; {report.wanted} wanted, {added} new ones"));
            // The room value holds one ';' per new nest, so splitting it gives added + 1 pieces.
            Assert.Equal(added, ((string)Net.GetRoom(MoreNests.RoomKey)).Split(';').Length - 1);
        }

        [Fact] // J208
        public void GloomBananaVinesSpawnAtLeastFortyPercent()
        {
            ClimbOn(1, 9);
            BerryVine vine = Segment(3).GetComponentsInChildren<BerryVine>().Single();
            Game.Content.StandInGame.EnterSegment(3);
            Assert.Equal(GloomFood.BananaVineChance, vine.baseSpawnChance);
            // Raising the chance and letting the vine try again must leave 0.7 untouched: the vine
            // chance is a floor, not a fixed value.
            vine.baseSpawnChance = 0.7f;
            // Clearing the flag lets TrySpawnItems run a second time.
            vine._hasTriedToSpawn = false;
            vine.TrySpawnItems();
            Assert.Equal(0.7f, vine.baseSpawnChance);
        }

        [Fact] // J209
        public void GloomHotDogsAreToppedUpToTen()
        {
            ClimbOn(1, 9);
            int mark = Host.Mark();
            Game.Content.StandInGame.EnterSegment(3);
            Host.Frames(2);
            Assert.Equal(GloomFood.HotDogs, Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Count(i => i.name.StartsWith("Glizzy_CattailVariant")));
            // The last "Gloom food" line must report the game's single cattail hot dog and the 9
            // added to reach ten.
            Assert.Contains("Gloom food: 1 cattail Hot Dogs from the game, 9 added (9 missing).", Host.LogSince(mark).Last(l => l.Contains("Gloom food")));
        }

        [Fact] // J210
        public void StonesAndSticksLieInTheFirstTwoSegmentsSpruceInTheRoots()
        {
            ClimbOn(1, 9);
            Game.Content.StandInGame.EnterSegment(1);
            // Placed is keyed by segment object name; the shore and roots segments each get 20
            // stones, plus 20 sticks on the shore and 20 spruce branches in the roots.
            var beach = GroundItems.Placed["Beach_Segment"];
            var roots = GroundItems.Placed["Jungle_Segment"];
            Assert.Equal((20, 20), (beach.Count(StoneItem.IsStone), beach.Count(StickItem.IsStick)));
            Assert.Equal((20, 20), (roots.Count(StoneItem.IsStone), roots.Count(i => i.itemID == SpruceBranch.Template.itemID)));
        }

        [Theory] // J211
        [InlineData(BlindnessCures.FirstAidKitPrefab, true)]
        [InlineData(BlindnessCures.CureAllPrefab, true)]
        [InlineData("FortifiedMilk", false)]
        public void MedkitsCureBlindness(string prefab, bool cures)
        {
            Host.Climb(9);
            CharacterAfflictions afflictions = Character.localCharacter.refs.afflictions;
            // A 60-second blindness is applied first, so only the item used can remove it within
            // the two frames.
            afflictions.AddAffliction(new Peak.Afflictions.Affliction_Blind { totalTime = 60f });
            Hold(prefab).StartUsePrimary();
            Host.Frames(2);
            Assert.Equal(cures, !afflictions.HasAfflictionType(Affliction.AfflictionType.Blind, out _));
        }

        [Fact] // J212
        public void ColdNightsSwitchOffTheNightsCold()
        {
            Host.Climb(9);
            Assert.True(Ascents.isNightCold);
            Plugin.ColdNights.Value = false;
            // The value is read again without a new climb, so the setting takes effect
            // immediately.
            try { Assert.False(Ascents.isNightCold); }
            finally { Plugin.ColdNights.Value = true; }
        }

        [Fact] // J213
        public void LateJoinerArrivesAliveOnceTheShoreIsLeft()
        {
            Host.Climb(9);
            Character first = Character.localCharacter;
            Game.Content.StandInGame.EnterSegment(1);
            int mark = Host.Mark();
            // Spawning a new player makes the joiner the local character, which is why it is read
            // from localCharacter right after.
            Object.FindAnyObjectByType<CharacterSpawner>().photonView.RPC("RPC_NewPlayerSpawn", Photon.Pun.RpcTarget.All, false);
            Character joiner = Character.localCharacter;
            try
            {
                Assert.NotEqual(first, joiner);
                Assert.False(joiner.data.dead);
                // After a revive the joiner carries no curse.
                joiner.ReviveCharacter();
                Assert.Equal(0f, joiner.refs.afflictions.GetCurrentStatus(STATUS.Curse));
                Assert.Contains(Host.LogSince(mark), l => l.EndsWith("Late joiner: arriving alive at the base camp."));
            }
            finally { typeof(Character).GetMethod("StartPassedOutOnTheBeach", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(joiner, null); }
        }

        [Fact] // J214
        public void StartingCurseIsMadeUp()
        {
            // The mark is taken before Climb so the log lines of the climb's start are captured.
            int mark = Host.Mark();
            Host.Climb(19);
            // At ascent 19 the curse is 0.2, which the log reports as 20 after having been 5.
            Assert.Equal(0.2f, Character.localCharacter.refs.afflictions.GetCurrentStatus(STATUS.Curse), 3);
            Assert.Contains(Host.LogSince(mark), l => l.EndsWith("Starting curse made up (Start): had 5, now 20."));
        }

        [Fact] // J215
        public void WaterfallStreamKnocksTheScoutDownAndPushesItOut()
        {
            Host.Climb(9);
            Character me = Character.localCharacter;
            var stream = Object.FindAnyObjectByType<WaterfallTrigger>();
            // The scout sits 0.5 units to +x of the stream and 5 below it; the push must point
            // along +x, out toward that side.
            me.transform.position = stream.transform.position + new Vector3(0.5f, -5f, 0f);
            int hits = FairWaterfalls.Hits;
            // Uses the first collider found among the scout's children as the one inside the
            // trigger.
            Message(stream, "OnTriggerStay", me.GetComponentInChildren<Collider>());
            Assert.Equal(hits + 1, FairWaterfalls.Hits);
            Assert.True(me.data.fallSeconds > 0f);
            Assert.True(me.GetBodypart(BodypartType.Torso).forcesToAdd.x > 0f);
        }

        [Fact] // J216
        public void WaterfallSplashThrowsAScoutOncePerCooldown()
        {
            Host.Climb(9);
            Character me = Character.localCharacter;
            var pusher = Object.FindAnyObjectByType<WaterfallPusher>();
            me.transform.position = pusher.transform.position + new Vector3(1f, -1f, 0f);
            Collider body = me.GetComponentInChildren<Collider>();
            int throws = FairWaterfalls.Throws;
            Message(pusher, "OnTriggerEnter", body);
            var splash = pusher.GetComponent<FairWaterfalls.SplashCore>();
            // Two stays in a row after one enter must throw only once, since the second falls
            // within the cooldown.
            Message(splash, "OnTriggerStay", body);
            Message(splash, "OnTriggerStay", body);
            Assert.Equal(throws + 1, FairWaterfalls.Throws);
            Assert.True(me.data.fallSeconds > 0f);
        }

        [Fact] // J217
        public void VerboseLoggingDescribesTheScoutAFrameAfterAnEquip()
        {
            Host.Climb(9);
            Item torch = Hold("Torch");
            Plugin.VerboseLogging.Value = true;
            try
            {
                int mark = Host.Mark();
                // Putting the held torch away must log nothing in the same frame; the described
                // line appears one frame later.
                Character.localCharacter.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
                Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("[hold]"));
                Host.Frames(1);
                string line = Host.LogSince(mark).Single(l => l.Contains("[hold]"));
                // The single line holds the action, the state before (still holding the torch) and
                // the stamina after.
                Assert.Contains("[hold] put away\n  before: ", line);
                Assert.Contains("holding Torch", line);
                Assert.Contains("after:  stamina", line);
            }
            finally { Plugin.VerboseLogging.Value = false; }
        }
            // The rules under the jobs.

        [Theory] // J191, J194, J196: no mod item spawns with New Items off
        [InlineData("Torch", SpawnPool.Medic)]
        [InlineData(ToxicDrink.PrefabName, SpawnPool.Luggage_Ancient)]
        [InlineData(WarpCompass.PrefabName, SpawnPool.Overworld)]
        public void ModItemsDoNotSpawnWithNewItemsOff(string prefab, SpawnPool pool)
        {
            Host.Climb(9);
            // Drawn by the level's luggage of that pool (the statues' ancient one), else from the pool itself.
            Luggage chest = Luggage.ALL_LUGGAGE.FirstOrDefault(l => l.spawnPool == pool);
            // Looks the prefab up again on every draw and counts matches in 2000 draws.
            int Drawn() => (chest != null ? chest.GetObjectsToSpawn(2000, true) : LootData.GetRandomItems(pool, 2000)).Count(o => o == Prefab(prefab).gameObject);
            Assert.True(Drawn() > 0);
            Plugin.NewItems.Value = false;
            try { Assert.Equal(0, Drawn()); }
            finally { Plugin.NewItems.Value = true; }
        }

        [Fact] // J193: a cooked Toxic Drink boosts without poison
        public void CookedToxicDrinkQueuesNoPoison()
        {
            Host.Climb(9);
            Character me = Character.localCharacter;
            Campfire fire = MapHandler.GetCampfireRoot(0).GetComponentInChildren<Campfire>();
            // Lights the first camp's fire, and the scout then stands two units to its right.
            fire.Interact_CastFinished(me);
            me.transform.position = fire.transform.position + Vector3.right * 2f;
            Item drink = Hold(ToxicDrink.PrefabName);
            // Eleven half-second frames, 5.5 s beside the fire, cook the held drink before it is
            // used.
            EngineLoop.RunFrames(11, 0.5f);
            Use(drink);
            Assert.Single(me.refs.afflictions.afflictionList.OfType<Peak.Afflictions.Affliction_FasterBoi>());
            // The cooked drink still boosts but leaves no dose queued.
            Assert.Equal(0, ToxicDrink.DosesPending);
        }

        [Fact] // J197: a mate not yet a second on the ground is no landing
        public void WarpCompassKeepsItsUseWhenNoMateHasStood()
        {
            Host.Climb(9);
            Character mate = Mate(Character.localCharacter.transform.position + Vector3.forward * 15f);
            Item compass = Hold(WarpCompass.PrefabName);
            Host.Frames(1);
            // Contact is sent but no frames are run, so the mate has not yet been on the ground
            // for the second a landing needs.
            EngineLoop.SendCollision(mate.GetBodypart(BodypartType.Hip).gameObject, new Collision(Segment(0).Find("Terrain").GetComponent<Collider>(), Vector3.zero));
            Use(compass);
            Assert.Equal(1, compass.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);
            // The notice shows the NotOnGround text, and the charge stays at 1.
            Assert.Equal(WarpCompass.NotOnGround.English, GUIManager.instance.gloomRises.transform.parent.Find("UltimateAscent Notice").GetComponent<TMPro.TextMeshProUGUI>().text);
        }

        [Theory] // J213: below ascent 9, or while the scouts are on the shore, a late joiner arrives dead
        [InlineData(8, true)]
        [InlineData(9, false)]
        public void LateJoinerArrivesDeadOutsideTheRule(int ascent, bool leftShore)
        {
            Host.Climb(ascent);
            // Ascent 8 leaves the shore yet is below the rule; ascent 9 stays on the shore. Both
            // must spawn a dead joiner.
            if (leftShore) Game.Content.StandInGame.EnterSegment(1);
            Object.FindAnyObjectByType<CharacterSpawner>().photonView.RPC("RPC_NewPlayerSpawn", Photon.Pun.RpcTarget.All, false);
            Assert.True(Character.localCharacter.data.dead);
        }
    }
}
