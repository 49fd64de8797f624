/*
 * Tests how the mod works with four other plug-ins: True Final Ascent, Effect Preview, ItemStats
 * and Players Info. Each test sets the ascent with Host.Climb, drives the game through the static
 * helpers below, and checks the mod's compatibility wrappers or the other plug-in's output. TFA's
 * state lives in global statics, so every TFA test resets it in a finally through Calm. ItemStats
 * counters are shared across tests, so the tests compare them to values read just before the
 * action instead of to fixed numbers.
 */
using System;
using System.Linq;
using EffectPreview.Preview;
using EffectPreview.Ui;
using Game.Content;
using Peak;
using Peak.Afflictions;
using Photon.Pun;
using PlayersInfo.Helpers;
using TMPro;
using TrueFinalAscent;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;
using Stats = UltimateAscent.Compat.ItemStats;
using Tfa = UltimateAscent.Compat.Tfa;

namespace UltimateAscent.Tests
{
    // The jobs of "9. Other plug-ins" (J268-J278), with the four stand-ins registered (Host.cs).
    public class OtherPluginsTests
    {
        static Character Me => Character.localCharacter;
        static float Status(S s) => Me.refs.afflictions.GetCurrentStatus(s);
        /// <summary>
        /// Zeroes every status slot, so each later assertion reads only what the step under test
        /// added.
        /// </summary>
        static void Clear() => Array.Clear(Me.refs.afflictions.currentStatuses, 0, Me.refs.afflictions.currentStatuses.Length);

        /// <summary>
        /// Instantiates the item over the network from the "0_Items/" resource folder, two units
        /// ahead along the look direction, so it lands near the scout but not inside them.
        /// </summary>
        static Item Spawn(string name) => PhotonNetwork.Instantiate("0_Items/" + name, Me.Center + Me.data.lookDirection * 2f, Quaternion.identity).GetComponent<Item>();

        static Item Held(string name)
        {
            // Held depends on SpawnItemInHand having already set currentItem when the next line
            // reads it.
            Me.refs.items.SpawnItemInHand(name);
            return Me.data.currentItem;
        }

        /// <summary>
        /// The null third argument means no callback; AFailingCardPutsTheItemsNumbersBack passes a
        /// throwing delegate in that slot.
        /// </summary>
        static ItemPreview Card(Item item) => ItemPreviewCalculator.Compute(item, Me, null, true, true, true, false);

        // TFA's state as the plug-in sets it, read from the next frame on.
        static void Finale(bool active, string place = "Shore", bool apocalypse = false, string weather = "", string api = "")
        {
            (FinalAscent.Active, FinalAscentPlace.Now, FinalAscentApocalypse.Active) = (active, place, apocalypse);
            (FinalAscentWeather.Applied, FinalAscentWeather.AppliedApi) = (weather, api);
            // Tests must set TFA state through Finale and not write the fields directly, or the
            // bridge still reports the previous frame's values.
            Host.Frames();
        }

        static void Calm()
        {
            // A null place means no run is in progress: with a null place, the bridge reports
            // empty weather even during an apocalypse.
            Finale(false, null);
            (FinalAscentRestPause.Paused, FinalAscentBuilder.ChainBuild, FinalAscentModBiomes.MildNights) = (false, false, false);
            FinalAscentRestPause.Resting.Clear();
            FinalAscentSegments.Stages.Clear();
            FinalAscentSegments.CurrentStage = null;
        }

        // The level's small suitcases, from the beach up.
        static Luggage Bag(int segment = 0) => Luggage.ALL_LUGGAGE.Where(l => l.name == "LuggageSmall").ElementAt(segment);

        // The scout walks up to the suitcase and holds interact on it until it opens.
        static void Open(Luggage bag)
        {
            // Puts the scout two units on the negative-z side of the suitcase, within reach.
            Me.transform.position = bag.transform.position - Vector3.forward * 2f;
            // Aims at the centre of the collider bounds so that interaction picks this suitcase
            // and not another one.
            Me.data.lookDirection = (bag.GetComponentInChildren<Collider>().bounds.center - Me.Center).normalized;
            Me.input.interactWasPressed = Me.input.interactIsPressed = true;
            // Holds interact for at most 20 frames of 0.1 s, which is two seconds of game time,
            // and stops early once the suitcase reports Opened.
            for (int i = 0; i < 20 && bag.state != Luggage.LuggageState.Opened; i++) EngineLoop.RunFrame(0.1f);
            Me.input.interactWasPressed = Me.input.interactIsPressed = false;
            // One extra frame lets the game process the release before the next action; the assert
            // then fails if two seconds were not enough.
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(Luggage.LuggageState.Opened, bag.state);
        }

        // Frames of a second each (one physics step each), for the once-a-second steps.
        static void Seconds(int count)
        {
            // fixedDeltaTime is global, so it is restored in the finally even when a frame throws.
            float step = Time.fixedDeltaTime;
            Time.fixedDeltaTime = 1f;
            // With a 1 s fixed step, each 1.05 s frame runs exactly one physics step.
            try { EngineLoop.RunFrames(count, 1.05f); }
            finally { Time.fixedDeltaTime = step; }
        }

        /// <summary>
        /// The row that holds the fuel bar; the stat entries such as HungerStat are looked up as
        /// its children.
        /// </summary>
        static Transform Line => GUIManager.instance.temporaryItem.fuelBar.transform.parent;

        /// <summary>
        /// Reads the text of the stat's first child. A missing stat makes Find return null, and the
        /// test then fails with a NullReferenceException.
        /// </summary>
        static TextMeshProUGUI Number(string stat) => Line.Find(stat).GetChild(0).GetComponent<TextMeshProUGUI>();

        /// <summary>
        /// Builds an entry with the same shape the lookups expect: a named object with an Image
        /// icon and a child "Number" holding the text.
        /// </summary>
        static TextMeshProUGUI AddStat(string name, string text)
        {
            var stat = new GameObject(name);
            stat.transform.SetParent(Line, false);
            stat.AddComponent<Image>();
            var number = new GameObject("Number");
            number.transform.SetParent(stat.transform, false);
            var tmp = number.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            return tmp;
        }

        // ---- True Final Ascent ----

        [Fact] // J268
        public void TfaBridgeBindsAndReadsTfaState()
        {
            Host.Climb(9);
            // This log line shows the bridge bound to TFA when the mod loaded.
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.EndsWith("True Final Ascent integration ready."));
            Vector3 scale = Me.transform.localScale;
            try
            {
                Finale(true, "Alpine", api: "rain");
                // With a scale of 25, SizeOf must report 10, so the size it reads does not follow
                // the raw scale past that value.
                Me.transform.localScale = Vector3.one * 25f;
                Assert.True(Tfa.FinalAscentActive);
                Assert.Equal(Place.Alpine, Map.CurrentPlace);
                Assert.Equal("rain", Tfa.Weather);
                Assert.Equal(10f, Tfa.SizeOf(Me));
            }
            finally { Calm(); Me.transform.localScale = scale; }
        }

        [Fact]
        public void TfaOwnWeatherCountsOnlyInItsApocalypseInsideARun()
        {
            Host.Climb(9);
            try
            {
                // Outside an apocalypse, the API weather ("rain") wins over TFA's own weather
                // ("storm"); inside one, "storm" is reported.
                Finale(true, weather: "storm", api: "rain");
                Assert.Equal("rain", Tfa.Weather);
                Finale(true, apocalypse: true, weather: "storm", api: "rain");
                Assert.Equal("storm", Tfa.Weather);
                Finale(true, null, apocalypse: true, weather: "storm");
                Assert.Equal("", Tfa.Weather);
                // After Boot, the same fields no longer count as a run: the finale reads inactive
                // and the weather reads empty.
                StandInGame.Boot();
                Finale(true, apocalypse: true, weather: "storm", api: "rain");
                Assert.False(Tfa.FinalAscentActive);
                Assert.Equal("", Tfa.Weather);
            }
            finally { Calm(); }
        }

        [Fact]
        public void TfaWeatherStrikesAreNotBoostedByStrongerAilments()
        {
            Host.Climb(15);
            try
            {
                // With API weather set, a 0.1 poison strike lands as exactly 0.1.
                Finale(false, null, api: "rain");
                Clear();
                FinalAscentWeather.Strike(Me, S.Poison, 0.1f);
                Assert.Equal(0.1f, Status(S.Poison), 4);
                Finale(false, null);
                Clear();
                FinalAscentWeather.Strike(Me, S.Poison, 0.1f);
                // Without API weather, the same strike at ascent 15 lands as 0.175, which is 1.75
                // times the base.
                Assert.Equal(0.175f, Status(S.Poison), 4);
            }
            finally { Calm(); }
        }

        [Fact]
        public void LuggageTfaSpawnedHurtsNoOneOnAscent21()
        {
            Host.Climb(21);
            // TFA's tag on a suitcase it spawned, and its mandrake line on another.
            Luggage tagged = Bag(0), lined = Bag(1);
            // The "FA_luggage" instantiation tag exempts a suitcase from the ascent-21 injury, but
            // the mandrake line component does not: that suitcase still deals 0.06 injury.
            tagged.photonView.InstantiationData = new object[] { "FA_luggage" };
            lined.gameObject.AddComponent<FinalAscentMandrakeLine>();
            Clear();
            Open(tagged);
            Assert.Equal(0f, Status(S.Injury));
            Open(lined);
            Assert.Equal(0.06f, Status(S.Injury), 4);
        }

        [Fact]
        public void TfaStagesAreReadInOrderWithTheCampfireBeforeEach()
        {
            Host.Climb(9);
            // Stages are created with ordinals 3, 1 and 2, so the reader must sort them. made[2]
            // is ordinal 2, which after sorting is stages[1].
            var made = new[] { 3, 1, 2 }.Select(n => new FinalAscentStage
            {
                Kind = "Mesa", Ordinal = n, Root = new GameObject("R" + n), Terrain = new GameObject("T" + n), Campfire = new GameObject("C" + n),
            }).ToList();
            try
            {
                FinalAscentSegments.Stages.AddRange(made);
                FinalAscentSegments.CurrentStage = made[2];
                Finale(true);
                // Nothing is returned until ChainBuild is on and a frame has passed.
                Assert.Empty(Tfa.Stages());
                FinalAscentBuilder.ChainBuild = true;
                Host.Frames();
                var stages = Tfa.Stages();
                Assert.Equal(new[] { "T1", "T2", "T3" }, stages.Select(s => s.Terrain.name));
                Assert.Equal((true, false), (stages[0].First, stages[1].First));
                // Each stage's Before is the previous stage's campfire; the first stage has none.
                Assert.Equal((null, "C1"), (stages[0].Before?.name, stages[1].Before.name));
                Assert.Same(stages[1], Tfa.CurrentStage);
            }
            finally { Calm(); }
        }

        [Fact]
        public void ColdNightsCountTfaStagesAndMildNights()
        {
            Host.Climb(9);
            try
            {
                Finale(true);
                // Day and night apply during a finale with no current stage. Both a stage with
                // ordinal 3 and MildNights turn them off, and ending the finale turns them on
                // again even with MildNights still set.
                Assert.True(Map.DayNightApplies);
                FinalAscentSegments.CurrentStage = new FinalAscentStage { Ordinal = 3 };
                Assert.False(Map.DayNightApplies);
                FinalAscentSegments.CurrentStage = null;
                FinalAscentModBiomes.MildNights = true;
                Assert.False(Map.DayNightApplies);
                Finale(false);
                Assert.True(Map.DayNightApplies);
            }
            finally { Calm(); }
        }

        [Fact]
        public void TfaRestPauseAndSunProbeSteerTheHotSun()
        {
            Host.Climb(23);
            var roof = new GameObject("Shelter");
            try
            {
                Finale(true);
                Clear();
                // In open sun, 60 ticks add 0.02 heat.
                for (int i = 0; i < 60; i++) A23_HotSun.Tick();
                Assert.Equal(0.02f, Status(S.Hot), 4);
                FinalAscentRestPause.Paused = true;
                FinalAscentRestPause.Resting.Add(Me);
                Clear();
                for (int i = 0; i < 60; i++) A23_HotSun.Tick();
                Assert.Equal(0f, Status(S.Hot));
                FinalAscentRestPause.Paused = false;
                // The box is placed five units from the scout toward the sun, opposite the sun's
                // forward direction, so it lies between the two as a roof.
                roof.transform.position = Me.Center - DayNightManager.instance.sun.transform.forward * 5f;
                roof.AddComponent<BoxCollider>().size = Vector3.one * 4f;
                for (int i = 0; i < 60; i++) A23_HotSun.Tick();
                Assert.Equal(0f, Status(S.Hot));
            }
            finally { Calm(); UnityEngine.Object.Destroy(roof); }
        }

        [Fact] // J269
        public void A25StormsKeepRunningInTfaApocalypseBreak()
        {
            try
            {
                Host.Climb(24);
                Finale(true, apocalypse: true);
                // At ascent 24 a TFA apocalypse quiets the storms; at 25 it does not.
                Assert.True(FinalAscentWindStormQuiet.Hushed);
                Host.Climb(25);
                Finale(true, apocalypse: true);
                Assert.False(FinalAscentWindStormQuiet.Hushed);
                FinalAscentWindStorm.HushVanilla();
                // Even after TFA's HushVanilla call, all three wind chill zones stay enabled.
                Assert.Equal(3, MapHandler.Instance.GetComponentsInChildren<WindChillZone>().Count(z => z.enabled));
            }
            finally { Calm(); }
        }

        // ---- Effect Preview ----

        [Fact] // J270
        public void EffectPreviewCardsShowAscent15Numbers()
        {
            Host.Climb(15);
            Item egg = Spawn("Egg");
            ItemPreview card = Card(egg);
            // At ascent 15 an egg's card shows -0.05 hunger and 0.05 poison. The component's own
            // restorationAmount stays 0.1, so the card must not leave the item changed.
            Assert.Equal(-0.05f, card.Statuses[S.Hunger], 4);
            Assert.Equal(0.05f, card.Statuses[S.Poison], 4);
            Assert.Equal(0.1f, egg.GetComponent<Action_RestoreHunger>().restorationAmount);
            Assert.False(Card(Spawn("Cure-All")).ClearsCurableStatusOnUse);
        }

        [Theory] // J270: a raw tick and a raw mandrake, and a scorpion cooked or not, show their extra status
        [InlineData("Bugfix", 0, S.Poison, 0.05f)]
        [InlineData("Mandrake", 0, S.Spores, 0.3f)]
        [InlineData("Scorpion", 1, S.Poison, 0.15f)]
        public void EffectPreviewCardsShowTheRawExtras(string name, int cooked, S status, float extra)
        {
            Host.Climb(15);
            Item item = Spawn(name);
            // CookedAmount is set before computing the card; the scorpion row uses 1 to show the
            // extra survives cooking.
            item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value = cooked;
            Assert.Equal(extra, Card(item).Statuses[status], 4);
        }

        [Fact]
        public void EffectPreviewCardsBelowAscent15KeepTheGameNumbers()
        {
            Host.Climb(9);
            ItemPreview card = Card(Spawn("Egg"));
            // Below ascent 15 an egg shows the game's -0.1 hunger and no poison, and Cure-All
            // clears curable statuses.
            Assert.Equal(-0.1f, card.Statuses[S.Hunger], 4);
            Assert.False(card.Statuses.ContainsKey(S.Poison));
            Assert.True(Card(Spawn("Cure-All")).ClearsCurableStatusOnUse);
        }

        [Fact]
        public void AFailingCardPutsTheItemsNumbersBack()
        {
            Host.Climb(15);
            Item egg = Spawn("Egg");
            // The throwing callback makes Compute fail. Afterwards the item must still hold 0.1
            // and a new card must still show -0.05, so the item's numbers are put back even on an
            // exception.
            Assert.Throws<InvalidOperationException>(() => ItemPreviewCalculator.Compute(egg, Me, _ => throw new InvalidOperationException(), true, true, true, false));
            Assert.Equal(0.1f, egg.GetComponent<Action_RestoreHunger>().restorationAmount);
            Assert.Equal(-0.05f, Card(egg).Statuses[S.Hunger], 4);
        }

        [Fact] // J271
        public void PartialCureAllBarTakesOffPartOfEachCurableStatus()
        {
            Host.Climb(15);
            Item cure = Spawn("Cure-All");
            cure.GetComponent<Action_ClearAllStatus>().otherExclusions.Add(S.Hot);
            ItemPreview card = Card(cure);
            GhostBarOverlay.GetStatusPreview(card, S.Poison, 0.8f, out float most);
            GhostBarOverlay.GetStatusPreview(card, S.Cold, 0.2f, out float little);
            GhostBarOverlay.GetStatusPreview(card, S.Hot, 0.8f, out float excluded);
            GhostBarOverlay.GetStatusPreview(card, S.Curse, 0.8f, out float curse);
            // A partial Cure-All takes at most 0.5 of each curable status: 0.8 poison gives 0.5,
            // and 0.2 cold gives all 0.2. Excluded Hot and Curse give 0.
            Assert.Equal((0.5f, 0.2f, 0f, 0f), (most, little, excluded, curse));
        }

        [Fact] // J272
        public void CookingCardShowsTheNextLevelKeepsPoisonAndStopsWithHotCampfires()
        {
            Host.Climb(15);
            Item button = Spawn("Mushroom Button");
            var poison = button.GetComponent<Action_InflictPoison>();
            float raw = poison.poisonPerSecond;
            ItemPreview card = CookingPreviewCalculator.Compute(button, Me);
            // The Mushroom Button's card shows the next cooking level's 1.5 poison, while the
            // component's poisonPerSecond keeps its raw value.
            Assert.Equal(1.5f, card.Statuses[S.Poison], 4);
            Assert.Equal(raw, poison.poisonPerSecond);
            Host.Climb(17);
            Item egg = Spawn("Egg");
            Assert.False(CookingPreviewCalculator.CanPreviewNextStage(egg));
            // The config entry is global, so it is set back in the finally; with HotCampfires on,
            // an egg at ascent 17 has no next stage to preview.
            Plugin.HotCampfires.Value = false;
            try { Assert.True(CookingPreviewCalculator.CanPreviewNextStage(egg)); }
            finally { Plugin.HotCampfires.Value = true; }
        }

        [Fact] // J273
        public void SmallerCardsShowAscentNumbers()
        {
            Host.Climb(21);
            var cloud = new ItemPreview();
            TimedUsagePreviewCalculator.Compute(Spawn("HealingPuffShroom"), cloud);
            // At ascent 21 the healing puff's injury cap is 0.5 × 8 / 15, about 0.267.
            Assert.Equal(0.5f * 8f / 15f, cloud.StatusRemovalCaps[S.Injury], 4);
            Item jetpack = Spawn("Jetpack");
            JetpackFuelPreviewCalculator.FuelByItem[jetpack.gameObject.name] = 40;
            // A jetpack listed with 40 fuel adds 26.
            Assert.Equal(26, JetpackFuelPreviewCalculator.ComputeAddedFuel(jetpack));
            Assert.Equal(0.1f, CampfirePreviewCalculator.Compute(UnityEngine.Object.FindAnyObjectByType<Campfire>()).PetrifyReductionOnUse, 4);
            Item dagger = Spawn("RitualDagger");
            Assert.True(RitualDaggerPreviewCalculator.IsUsable(dagger));
            Character zombie = PhotonNetwork.Instantiate("MushroomZombie", Me.Center + Vector3.right * 3f, Quaternion.identity).GetComponent<Character>();
            // With a mushroom zombie as the interaction target, the dagger reads as not usable;
            // clearing the target afterwards keeps it from affecting the later cards.
            Interaction.instance.bestCharacter = zombie.GetComponentInChildren<CharacterInteractible>();
            Assert.False(RitualDaggerPreviewCalculator.IsUsable(dagger));
            Interaction.instance.bestCharacter = null;
            ItemPreview eaten = CannibalismPreviewCalculator.Compute(Me);
            Assert.Equal((0.15f, 0.5f), (eaten.Statuses[S.Curse], eaten.Statuses[S.Poison]));
            // 0.06 matches the injury a suitcase dealt in LuggageTfaSpawnedHurtsNoOneOnAscent21.
            Assert.Equal(0.06f, LuggagePreviewCalculator.Compute(Bag()).Statuses[S.Injury], 4);
        }

        [Fact] // J274
        public void CloneCardShowsMysticalPetrifyForTheModsMysticalItems()
        {
            Host.Climb(9);
            var clone = Held("Gem_Generosity").GetComponent<Action_CloneSelectedItem>();
            Item compass = Spawn("Warp Compass");
            // While a Warp Compass exists, the clone card reads 0.5 petrify. DestroyImmediate
            // removes it at once, because Destroy would wait until the end of the frame, so the
            // next read gives the Stone's 0.2.
            Assert.Equal(0.5f, DynamicPetrifyPreview.ComputeClone(clone), 4);
            UnityEngine.Object.DestroyImmediate(compass.gameObject);
            Spawn("Stone");
            Assert.Equal(0.2f, DynamicPetrifyPreview.ComputeClone(clone), 4);
        }

        // ---- ItemStats ----

        [Fact] // J275
        public void ItemStatsShowsTheHeldItemsNumbersAtAscentValues()
        {
            Host.Climb(15);
            Item egg = Held("Egg");
            // SetItem(null) triggers the stat rebuild for the held item. At ascent 15 the egg
            // shows "5", while its component keeps 0.1.
            GUIManager.instance.temporaryItem.SetItem(null);
            Assert.Equal("5", Number("HungerStat").text);
            Assert.Equal(egg.CarryWeight.ToString(), Number("WeightStat").text);
            Assert.Equal(0.1f, egg.GetComponent<Action_RestoreHunger>().restorationAmount);
        }

        [Fact]
        public void ItemStatsGetsAStandInForAMissingDrowsiness()
        {
            Host.Climb(9);
            var rush = (Affliction_InfiniteStamina)Held(WildFoods.WonderberryPrefab).GetComponent<Action_ApplyAffliction>().affliction;
            int failures = Stats.Failures + Stats.Caught;
            GUIManager.instance.temporaryItem.SetItem(null);
            // For a Wonderberry whose rush has no drowsy affliction, the panel shows "0". The
            // affliction's field stays null and no failure is counted.
            Assert.Equal("0", Number("DrowsyStat").text);
            Assert.Null(rush.drowsyAffliction);
            Assert.Equal(failures, Stats.Failures + Stats.Caught);
        }

        [Fact] // J276
        public void ItemStatsRebuildsOnlyOnChangeRepairsNumbersAndSwallowsErrors()
        {
            Host.Climb(9);
            Item egg = Held("Egg");
            InventoryItemUI slot = GUIManager.instance.temporaryItem;
            slot.SetItem(null);
            TextMeshProUGUI off = AddStat("ColdStat", "3");
            int skipped = Stats.Skipped, repaired = Stats.Repaired;
            // A second SetItem in the same frame is skipped; the entry added by hand stays
            // enabled.
            slot.SetItem(null);
            Assert.Equal((skipped + 1, true), (Stats.Skipped, off.enabled));
            // After 0.6 s the call rebuilds and counts one repair.
            EngineLoop.RunFrame(0.6f);
            slot.SetItem(null);
            Assert.True(off.enabled);
            Assert.Equal(repaired + 1, Stats.Repaired);
            var child = new GameObject("Rush");
            child.transform.SetParent(egg.transform, false);
            // The extra affliction child makes the rebuild fail. The error is counted in Caught
            // and does not escape SetItem.
            child.AddComponent<Action_ApplyAffliction>().affliction = new Affliction_InfiniteStamina(5f);
            int caught = Stats.Caught;
            EngineLoop.RunFrame(0.6f);
            slot.SetItem(null);
            Assert.Equal(caught + 1, Stats.Caught);
        }

        [Fact] // J277
        public void ItemStatsWarnsOncePerStatShowingItsIconButNotItsNumber()
        {
            Host.Climb(9);
            AddStat("GhostStat", "");
            int mark = Host.Mark(), faults = Stats.Faults;
            // Three one-second checks of a stat with an icon but empty text give a single warning
            // and a single fault.
            Seconds(3);
            Assert.Single(Host.LogSince(mark), l => l.Contains("GhostStat shows its icon but not its number (empty)"));
            Assert.Equal(faults + 1, Stats.Faults);
        }

        // ---- Players Info ----

        [Fact] // J278
        public void PlayersInfoShowsEndlessTimes()
        {
            Host.Start();
            // 360000 s, which is 100 hours, and infinity both print "∞"; 359999 s prints
            // "99:59:59"; NaN throws.
            Assert.Equal("∞", AfflictionTimeHelper.FormatTime(360000f));
            Assert.Equal("∞", AfflictionTimeHelper.FormatTime(float.PositiveInfinity));
            Assert.Equal("99:59:59", AfflictionTimeHelper.FormatTime(359999f));
            Assert.ThrowsAny<Exception>(() => AfflictionTimeHelper.FormatTime(float.NaN));
        }
    }
}
