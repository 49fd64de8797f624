/*
 * Drives the plug-in through whole climbs and checks each ascent-17 change by its numbers. A test
 * starts a climb at an ascent, often on a picked map and segment, moves the local scout into place
 * and runs engine frames. It then reads statuses, component fields, static counters and the log.
 * The static helpers share one state, the local character and the current climb, so each test sets
 * up its own climb after the constructor has started the host. Tests that change a static switch
 * or setting save it first and put it back in a finally block, so a failed assertion does not
 * carry the change into later tests.
 */
using System.Linq;
using Game.Content;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;

namespace UltimateAscent.Tests
{
    // The jobs of "4. Ascent 17" (J94-J118), Core.Overrides through a rule's path, and A17_Hazards.
    public class Ascent17Tests
    {
        // The plug-in is started before a test reads its settings.
        public Ascent17Tests() => Host.Start();

        static Character Me => Character.localCharacter;
        /// <summary>
        /// Reads the current value of one of the scout's afflictions. Most tests take it before and
        /// after some frames and compare the difference, so statuses left from earlier steps do not
        /// matter.
        /// </summary>
        static float Status(S s) => Me.refs.afflictions.GetCurrentStatus(s);

        /// <summary>
        /// Finds the named method on the object's runtime type through Harmony's AccessTools, which
        /// also reaches non-public methods such as trigger handlers, and invokes it with the given
        /// arguments. A name that matches nothing gives a null method, and the call throws.
        /// </summary>
        static object Call(object target, string method, params object[] args) => AccessTools.Method(target.GetType(), method).Invoke(target, args);

        /// <summary>
        /// Creates the item through PhotonNetwork.Instantiate from the 0_Items resource path, one
        /// metre along +z from the scout's centre so it is within reach.
        /// </summary>
        static GameObject Spawn(string item) => PhotonNetwork.Instantiate("0_Items/" + item, Me.Center + Vector3.forward, Quaternion.identity);

        static Item Hold(string item)
        {
            // Equips the spawned item into slot 0 by its photon view ID, so the scout is holding
            // it when the caller starts to use it.
            var held = Spawn(item).GetComponent<Item>();
            Me.refs.items.EquipSlotRpc(0, held.photonView.ViewID);
            return held;
        }

        // The scout walks up to the middle of a face of the level and climbs it.
        static void ClimbOn(Collider face)
        {
            // Places the scout level with the face's centre in x, at its lowest point in y and 1.2
            // m short of its near side in z, then starts a wall climb toward +z. The assert fails
            // the test right here if no climb began, rather than later with a confusing number.
            Bounds b = face.bounds;
            Me.transform.position = new Vector3(b.center.x, b.min.y, b.min.z - 1.2f);
            Me.refs.climbing.TryToStartWallClimb(true, Vector3.forward, false, 3f);
            Assert.True(Me.data.isClimbing);
        }

        // A climb at 17 on that map, and the scouts come to that segment (its spawners spawn).
        static void Enter(int map, int segment)
        {
            ClimbMap(17, map);
            StandInGame.EnterSegment(segment);
        }

        /// <summary>
        /// Single throws when no component or more than one has that name. A renamed or duplicated
        /// level object therefore fails the test here rather than giving the wrong one.
        /// </summary>
        static T Found<T>(string name) where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(c => c.name == name);

        static Collider MyCollider => Me.GetComponentInChildren<Collider>();

        // A climb on a map picked on the pass as a player would: map 0 is Shore, Tropics, Alpine, Caldera.
        static void ClimbMap(int ascent, int map)
        {
            Host.Start();
            // The picked map goes back to today's in finally, so a climb that throws still leaves
            // later tests on the usual map.
            try { MapPicker.Picked = map; Host.Climb(ascent); }
            finally { MapPicker.Picked = MapPicker.Today; }
        }

        static void ClimbCaldera(int ascent)
        {
            ClimbMap(ascent, 0);
            StandInGame.EnterSegment(3);
            // The eruption tests treat this point, at height 300.5 and z 1100 in segment 3, as on
            // the caldera's last stretch; callers may move the scout off it afterward.
            Me.transform.position = new Vector3(0f, 300.5f, 1100f);
        }

        static int Eruptions(int frames)
        {
            // Counts only the eruptions spawned during these frames by taking the difference of
            // the static total, which keeps running across tests. Each frame is 0.1 s, so
            // Eruptions(25) covers 2.5 s of play.
            int before = CalderaPathEruptions.Spawned;
            UnityEngine.EngineLoop.RunFrames(frames, 0.1f);
            return CalderaPathEruptions.Spawned - before;
        }

        // ---- Core.Overrides through A17's saws ----

        [Fact] // J107
        public void CitadelSawHitsHarderAndRunsFasterWithoutCompounding()
        {
            // Map 1 at segment 4 holds the saws. Five frames run before the readings, so a
            // multiplier applied again on each frame would show as more than the single 0.3
            // injury, 15 m path and 1.5 speed checked here.
            Enter(1, 4);
            var saw = Found<MovingSawBlade>("MovingSawBlade");
            Host.Frames(5);
            float before = Status(S.Injury);
            // One trigger call from the scout's collider must add exactly the saw's new initial
            // injury, 0.3, to his Injury status.
            Call(saw, "OnTriggerStay", MyCollider);
            Assert.Equal(0.3f, saw.initialInjury, 4);
            Assert.Equal(0.3f, Status(S.Injury) - before, 3);
            Assert.Equal(15f, saw.pathLength, 3);
            Assert.Equal(1.5f, saw.sawOscillateSpeed, 3);
        }

        [Fact] // J107: a tower saw (no first blow, no cooldown) hits per timeout
        public void TowerSawHitsByItsTimeout()
        {
            Enter(1, 4);
            var saw = Found<MovingSawBlade>("TowerSaw");
            // No frames run before the trigger call, so the tower saw's 0.15 must already be set
            // once the segment is entered.
            Call(saw, "OnTriggerStay", MyCollider);
            Assert.Equal(0.15f, saw.initialInjury, 4);
        }

        [Fact] // a target destroyed before the reset is skipped, the rest still put back
        public void DestroyedTargetIsSkippedAndTheOthersRestored()
        {
            Enter(1, 4);
            var lost = Found<MovingSawBlade>("MovingSawBlade");
            var kept = Found<MovingSawBlade>("TowerSaw");
            // Detached to the scene root and marked DontDestroyOnLoad, the tower saw outlives the
            // next climb, while the other saw goes with its scene. The reset then meets one live
            // target and one destroyed target.
            kept.transform.SetParent(null);
            Object.DontDestroyOnLoad(kept.gameObject);
            try
            {
                Host.Frames(2);
                // 15 m is the raised length. After a climb at ascent 0 the kept saw must be back
                // at 10 m, which is a ratio of 1.5.
                Assert.Equal(15f, lost.pathLength, 3);
                int mark = Host.Mark();
                Host.Climb(0);
                // Comparing with null uses Unity's overloaded equality, which is true for a
                // destroyed object.
                Assert.True(lost == null);
                Assert.Equal(10f, kept.pathLength, 3);
                Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("Resetting"));
            }
            finally { Object.DestroyImmediate(kept.gameObject); }
        }

        // ---- A17_Hazards ----

        [Fact] // J116
        public void ClimberOnTheCaldera_sLastStretchSeesEruptions()
        {
            ClimbCaldera(17);
            // Between one and three eruptions in 2.5 s bounds the rate from both sides. The AOE
            // check then ties them to the stretch by requiring one named Eruption beyond z 900.
            Assert.InRange(Eruptions(25), 1, 3);
            Assert.Contains(Object.FindObjectsByType<AOE>(FindObjectsSortMode.None), a => a.name.StartsWith("Eruption") && a.transform.position.z > 900f);
        }

        [Theory] // J116: none below 17, none off the stretch
        [InlineData(16, 1100f)]
        [InlineData(17, 880f)]
        public void NoEruptionsBelow17OrOffTheStretch(int ascent, float z)
        {
            ClimbCaldera(ascent);
            // Each case changes one condition. Ascent 16 keeps the scout at z 1100 on the stretch,
            // while ascent 17 moves him to z 880, off it.
            Me.transform.position = new Vector3(0f, 300.5f, z);
            Assert.Equal(0, Eruptions(25));
        }

        [Fact] // J116: the custom run's Eruptions threat off
        public void NoEruptionsWithTheCustomRunsEruptionsOff()
        {
            // The custom-run settings and UnlockAll are static and shared with later tests, so
            // each one flipped here is put back in finally.
            bool unlock = Plugin.UnlockAll.Value;
            try
            {
                Plugin.UnlockAll.Value = true;
                RunSettings._isCustomRun = true;
                RunSettings.SetValue(CustomRunAscent.Setting, CustomRunAscent.ValueOf(17));
                RunSettings.SetValue(CustomRunThreats.Eruptions, 0);
                ClimbCaldera(17);
                // Rules.Enabled(17) still holds in this custom run. No eruptions must then come
                // from the Eruptions threat set to 0, not from the ascent being off.
                Assert.True(Rules.Enabled(17));
                Assert.Equal(0, Eruptions(25));
            }
            finally
            {
                RunSettings._isCustomRun = false;
                RunSettings.SetValue(CustomRunAscent.Setting, 0);
                RunSettings.SetValue(CustomRunThreats.Eruptions, 1);
                Plugin.UnlockAll.Value = unlock;
            }
        }

        [Fact] // J94
        public void TheFruitBringsTheDarkness()
        {
            Host.Climb(17);
            var sound = Found<AudioSource>("WaterfallSplash");
            var screen = Object.FindAnyObjectByType<Scoutmaster>();
            // Starts eating the held Berrynana Yellow. 25 frames of 0.2 s give 5 s for the
            // darkness to reach full strength.
            Hold("Berrynana Yellow").StartUsePrimary();
            UnityEngine.EngineLoop.RunFrames(25, 0.2f);
            Assert.Equal(1f, A17_BananaDarkness.Strength);
            Assert.Equal(1f, screen.mat.GetFloat(screen.STRENGTHID));
            // Each channel the darkness uses is read where it lands: the Scoutmaster screen
            // material, the original mixer's two volumes and the low-pass filter on the
            // waterfall's sound.
            SettingsHandler.OriginalMixer.GetFloat("SFXVolume", out float sfx);
            SettingsHandler.OriginalMixer.GetFloat("MusicVolume", out float music);
            Assert.Equal(-8f, sfx, 2);
            Assert.Equal(-80f, music, 2);
            Assert.Equal(900f, sound.GetComponent<AudioLowPassFilter>().cutoffFrequency, 0);
            // 95 more frames of 0.2 s bring the total to 24 s. By then the darkness must be over
            // and SFX back at 0.
            UnityEngine.EngineLoop.RunFrames(95, 0.2f);
            Assert.False(A17_BananaDarkness.Active);
            SettingsHandler.OriginalMixer.GetFloat("SFXVolume", out sfx);
            Assert.Equal(0f, sfx);
        }

        [Fact] // J94: another food, or the fruit below 17, brings none
        public void OtherFoodOrBelow17BringsNoDarkness()
        {
            // Each case changes one thing from the darkness test: a different food at 17, or the
            // same fruit at 16. Each gets 20 frames of 0.2 s, which is 4 s of play.
            foreach ((int ascent, string food) in new[] { (17, "Apple Berry Red"), (16, "Berrynana Yellow") })
            {
                Host.Climb(ascent);
                Hold(food).StartUsePrimary();
                UnityEngine.EngineLoop.RunFrames(20, 0.2f);
                Assert.False(A17_BananaDarkness.Active);
            }
        }

        [Fact] // J118
        public void PoisonDoesNotHealWhileBlocked()
        {
            Host.Climb(17);
            // Eating the Kingberry Green poisons the scout. Five frames let it take hold before
            // its level is taken.
            Hold("Kingberry Green").StartUsePrimary();
            Host.Frames(5);
            float poison = Status(S.Poison);
            try
            {
                A17_Hazards.PoisonHealingBlocked = true;
                // With healing blocked, 60 frames must leave poison unchanged to five places while
                // the reduction rate field still reads 0.005. The block therefore holds without
                // zeroing that rate.
                Host.Frames(60);
                Assert.Equal(poison, Status(S.Poison), 5);
                Assert.Equal(0.005f, Me.refs.afflictions.poisonReductionPerSecond, 5);
                A17_Hazards.PoisonHealingBlocked = false;
                Host.Frames(60);
                Assert.True(Status(S.Poison) < poison - 0.004f);
            }
            finally { A17_Hazards.PoisonHealingBlocked = false; }
        }

        // ---- the jobs of ascent 17 ----

        [Fact] // J95
        public void BeesAmbushAScoutInTheTropicsAndGoHomePastThem()
        {
            float chance = A17_BeeAmbush.Chance;
            try
            {
                // Chance is forced to 1 so the ambush always rolls. It is restored in finally.
                A17_BeeAmbush.Chance = 1f;
                Enter(0, 1);
                Me.transform.position = new Vector3(0f, 100.5f, 450f);
                // At x 0, height 100.5 and z 450 in segment 1 of map 0, MomentOf must report an
                // ambush time. Setting the time of day 0.001 past it makes the next frames reach
                // that moment.
                Assert.True(A17_BeeAmbush.MomentOf(Me, out float moment));
                DayNightManager.instance.timeOfDay = moment + 0.001f;
                Host.Frames(2);
                // Exactly one swarm must pass IsAmbush. It targets the scout, sits 3.1 to 3.7 m
                // from his centre and stays angry for more than 45 s.
                BeeSwarm swarm = Object.FindObjectsByType<BeeSwarm>(FindObjectsSortMode.None).Single(A17_BeeAmbush.IsAmbush);
                Assert.Same(Me, swarm.currentAggroCharacter);
                Assert.InRange(Vector3.Distance(swarm.transform.position, Me.Center), 3.1f, 3.7f);
                Assert.True(swarm.angryFor > 45f);
                // Moving on to segment 2 must send the ambush swarm away.
                StandInGame.EnterSegment(2);
                Host.Frames(2);
                Assert.True(swarm.dispersing);
            }
            finally { A17_BeeAmbush.Chance = chance; }
        }

        [Fact] // J96
        public void TheKilnsHotRockBurnsClimbers()
        {
            Enter(0, 4);
            ClimbOn(Found<Collider>("HotRock"));
            Host.Frames(2);
            // Heat comes in steps: about 0.025 within two frames of the climb, no rise over the
            // next ten frames, then another 0.025 or so ten frames after that.
            float first = Status(S.Hot);
            Host.Frames(10);
            float held = Status(S.Hot);
            Host.Frames(10);
            Assert.Equal(0.025f, first, 0.002f);
            Assert.True(held <= first);
            Assert.Equal(0.025f, Status(S.Hot) - held, 0.004f);
        }

        [Fact] // J96: a plain wall does not burn
        public void PlainWallsDoNotBurn()
        {
            Enter(1, 4);
            ClimbOn(Found<Collider>("Wall"));
            Host.Frames(20);
            Assert.Equal(0f, Status(S.Hot));
        }

        [Fact] // J97: the ghost sent at the scout in the Gloom's safe spot is pushed off it, burning, and keeps its health
        public void GloomGhostsComeEveryThirtySecondsLiveLongerAndDoNotBurn()
        {
            Enter(1, 3);
            var spawner = Object.FindAnyObjectByType<GhostBallSpawner>();
            // The scout stands on the Gloom's safe spot in map 1 segment 3, so the ghost aimed at
            // him is the one that must be pushed off.
            Me.transform.position = Object.FindAnyObjectByType<GloomSafeZone>().transform.position;
            Peak.GhostBall made = null;
            // At most 31 one-second frames run, so a spawner on a 30 s interval must produce a
            // ghost aimed at the scout within that span. The loop stops at the first one.
            for (int s = 0; s < 31 && made == null; s++)
            {
                UnityEngine.EngineLoop.RunFrame(1f);
                made = Object.FindObjectsByType<Peak.GhostBall>(FindObjectsSortMode.None).SingleOrDefault(g => g.target == Me);
            }
            Assert.NotNull(made);
            Assert.Equal(new Vector2(30f, 30f), spawner.timeBetweenSpawns);
            Assert.Equal(30f, spawner.currentSpawnTime);
            Host.Frames(10);
            // Ten frames later the ghost must be burning and moving toward -z, out of the safe
            // spot, while its burnHealth still reads 1.
            Assert.True(made.burnTick > 0f && made.rig.linearVelocity.z < 0f);
            Assert.Equal(50f, made.lifetime);
            Assert.Equal(1.5f, made.timeBeforeExplosion);
            Assert.Equal(1f, made.burnHealth);
        }

        // A climb at 17, the scout two metres from the beach's campfire, which he lights if asked.
        static void ByTheFire(bool light = true)
        {
            Host.Climb(17);
            // The campfire under the first campfire root is lit by the same cast-finished call
            // that ends a scout's interaction. The scout then stands 2 m along +x from it.
            Campfire fire = MapHandler.GetCampfireRoot(0).GetComponentInChildren<Campfire>();
            if (light) fire.Interact_CastFinished(Me);
            Me.transform.position = fire.transform.position + Vector3.right * 2f;
        }

        // Seconds of play in frames of half a second.
        static void Seconds(float seconds) => UnityEngine.EngineLoop.RunFrames(Mathf.CeilToInt(seconds * 2f), 0.5f);

        [Theory] // J98; a fire out cooks nothing, and with the setting off the food cooks unwrecked
        [InlineData(true, true)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void HotCampfiresWreckTheFoodHeldOverThem(bool lit, bool setting)
        {
            // The setting is static, so it is saved and put back in finally.
            bool was = Plugin.HotCampfires.Value;
            try
            {
                Plugin.HotCampfires.Value = setting;
                ByTheFire(lit);
                ItemCooking food = Hold("Apple Berry Red").GetComponent<ItemCooking>();
                // Seconds(6) runs CeilToInt(12) = 12 frames of 0.5 s.
                Seconds(6f);
                // An unlit fire cooks nothing. A lit one cooks the held food once in 6 s, and only
                // with the setting on is that food wrecked, its hunger restored dropping from 0.1
                // to 0.
                Assert.Equal(lit ? 1 : 0, food.timesCookedLocal);
                Assert.Equal(lit && setting, food.wreckWhenCooked);
                Assert.Equal(lit && setting ? 0f : 0.1f, food.GetComponent<Action_RestoreHunger>().restorationAmount);
            }
            finally { Plugin.HotCampfires.Value = was; }
        }

        [Fact] // J99: the dynamite held over the fire blows up by the food lying there
        public void BlastsWreckTheFoodTheyCook()
        {
            ByTheFire();
            // The food is spawned, not held, so it lies by the fire while the scout holds the
            // dynamite over it for 12 half-second frames.
            ItemCooking food = Spawn("Apple Berry Red").GetComponent<ItemCooking>();
            Hold("Dynamite");
            Seconds(6f);
            Assert.True(food.wreckWhenCooked);
            Assert.Equal(1, food.timesCookedLocal);
            Assert.Equal(0f, food.GetComponent<Action_RestoreHunger>().restorationAmount);
        }

        [Fact] // J99: lava too, food let go of by a scout wading in the river well off its middle; below 17 it only cooks
        public void LavaWrecksFoodAt17AndOnlyCooksBelow()
        {
            // Each pass starts a fresh climb on map 0, so the ascent is the only difference
            // between the two foods.
            foreach (int ascent in new[] { 16, 17 })
            {
                ClimbMap(ascent, 0);
                // The food is spawned one metre ahead of the scout at this river spot, away from
                // its middle. Two frames must be enough for it to be cooked once.
                Me.transform.position = new Vector3(33f, 288.5f, 1120f);
                ItemCooking food = Spawn("Apple Berry Red").GetComponent<ItemCooking>();
                Host.Frames(2);
                Assert.Equal(1, food.timesCookedLocal);
                Assert.Equal(ascent == 17, food.wreckWhenCooked);
            }
        }

        [Fact] // J108
        public void RollersSpinFasterAndHurtLess()
        {
            Enter(1, 4);
            var roller = Found<SpikeRoller>("SpikeRoller");
            Host.Frames(30);
            float t = RunManager.Instance.TimeSinceRunStarted;
            // The roller's yaw must follow the time since the run started, times 1.5, times its
            // own spinnerSpeed, modulo 360, within half a degree. For example, at t = 2 s and a
            // spinnerSpeed of 100 the expected yaw is 300 degrees.
            Assert.Equal(t * 1.5f * roller.spinnerSpeed % 360f, roller.transform.eulerAngles.y, 0.5f);
            float before = Status(S.Injury);
            // A collision sent from the scout's collider must add exactly the roller's injury of
            // 0.1.
            UnityEngine.EngineLoop.SendCollision(roller.gameObject, new Collision(MyCollider, Vector3.zero));
            Assert.Equal(0.1f, roller.injury);
            Assert.Equal(0.1f, Status(S.Injury) - before, 3);
        }

        [Fact] // J109
        public void SpikeBallsSwingFasterForTheCallAndHitHarder()
        {
            Enter(1, 4);
            var axe = Found<SwingingAxe>("SpikeBall");
            Host.Frames(2);
            // DeltaAngle maps the local z angle into -180 to 180 before it is compared with
            // sin(1.5 t) times 60 within a degree. A swing of -10 degrees that reads as 350
            // therefore still matches, while the swingSpeed field stays at 1.
            Assert.Equal(Mathf.Sin(Time.time * 1.5f) * 60f, Mathf.DeltaAngle(0f, axe.transform.localEulerAngles.z), 1);
            Assert.Equal(1f, axe.swingSpeed);
            UnityEngine.EngineLoop.SendCollision(axe.gameObject, new Collision(MyCollider, Vector3.zero));
            Assert.Equal(0.6f, axe.maxInjury);
            // No baseline is taken: the scout must have had no injury before, so the status must
            // equal the 0.6 maximum.
            Assert.Equal(0.6f, Status(S.Injury), 3);
        }

        [Fact] // J110
        public void LaddersAreClimbedFasterForMoreStaminaAndKeepTheirValues()
        {
            Enter(1, 4);
            (float moved, float used) Climb(string face)
            {
                // Climbs a face for six frames with full upward input and returns the distance
                // along the climb and the stamina spent. StopClimbing ends the climb so the next
                // call starts fresh.
                ClimbOn(Found<Collider>(face));
                Me.input.movementInput = new Vector2(0f, 1f);
                Vector3 from = Me.data.climbPos;
                // He climbs at half his bar, so a status that grows meanwhile cuts nothing off its top.
                float stamina = Me.data.currentStamina = Me.GetMaxStamina() / 2f;
                Host.Frames(6);
                float moved = Vector3.Distance(from, Me.data.climbPos), used = stamina - Me.data.currentStamina;
                Me.refs.climbing.StopClimbing();
                return (moved, used);
            }
            var plain = Climb("Wall");
            var ladder = Climb("Ladder");
            var surface = Found<ClimbModifierSurface>("Ladder");
            // The ladder surface's own multipliers stay at 1 and 0.3. Against a plain wall,
            // though, the ladder must be climbed 1.5 times as far in the same frames for 0.75 of
            // the stamina, within 0.03.
            Assert.Equal((1f, 0.3f), (surface.speedMultiplier, surface.staminaUsageMultiplier));
            Assert.Equal(1.5f, ladder.moved / plain.moved, 2);
            Assert.Equal(0.75f, ladder.used / plain.used, 0.03f);
        }

        [Fact] // J111
        public void SpikePlatesWaitLessAndSleepyOrbsPulseFaster()
        {
            Enter(1, 4);
            var plate = Found<SpikeTrap>("SpikeTrap");
            var orb = Object.FindAnyObjectByType<OrbThatMakesYouSleepy>();
            for (int i = 0; i < 2; i++) Call(plate, "OnTriggerEnter", MyCollider);
            Host.Frames(1);
            Assert.Equal(2f, plate.spikeWaitTime, 4);
            // 1/1.5 is about 0.667 s.
            Assert.Equal(1f / 1.5f, plate.readyTweenTime, 4);
            Assert.Equal(1.5f, orb.animSpeed);
        }

        [Fact] // J117: at the heat of the level's campfire flames
        public void BurnedItemsStayHotForTenSeconds()
        {
            // The mark is taken before the climb so that the burn log line written during it can
            // be found.
            int mark = Host.Mark();
            ByTheFire();
            ItemCooking food = Hold("Apple Berry Red").GetComponent<ItemCooking>();
            // 15 s over the lit fire, 30 half-second frames, must burn the held food.
            Seconds(15f);
            Assert.True(BurnedItems.IsBurned(food.item));
            float hot = Status(S.Hot);
            Host.Frames(32);
            // The burned item is held throughout. After 600 more frames pass its ten seconds, Hot
            // must fall over the next 60 frames.
            Assert.InRange(Status(S.Hot) - hot, 0.03f, 0.04f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("burn like campfire flames: 0.05 heat per second"));
            Host.Frames(600);
            float late = Status(S.Hot);
            Host.Frames(60);
            Assert.True(Status(S.Hot) < late);
        }

        // The scout on the Roots ten metres before a Looker that stayed, looking it in the eyes until it shows.
        static Looker FaceALooker()
        {
            ClimbMap(17, 1);
            StandInGame.EnterSegment(1);
            // Uses the first Looker found. The scout stands 10 m toward -z of it and looks from
            // his head at its pivot, and up to 150 frames of 0.1 s (15 s) run until its animator's
            // IsActive flag turns on. The Looker is returned even if it never showed, and the
            // caller's asserts then fail.
            Looker looker = Object.FindObjectsByType<Looker>(FindObjectsSortMode.None).First();
            Me.transform.position = looker.transform.position + Vector3.back * 10f;
            Me.data.lookDirection = (looker.pivot.position - Me.Head).normalized;
            for (int i = 0; i < 150 && !looker.anim.GetBool("IsActive"); i++) UnityEngine.EngineLoop.RunFrame(0.1f);
            return looker;
        }

        [Fact] // J100
        public void FewerLookersStayAndStaringCurses()
        {
            Looker looker = FaceALooker();
            // Fewer stay, but not just one: the Looker's parent must still hold more than one of
            // them.
            Assert.True(looker.transform.parent.GetComponentsInChildren<Looker>().Length > 1);
            float curse = Status(S.Curse);
            Host.Frames(60);
            Assert.InRange(Status(S.Curse) - curse, 0.024f, 0.026f);
            Assert.True(Me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _));
        }

        [Fact] // J101
        public void StaringLongCallsTheScoutmasterOnTheStarer()
        {
            Looker looker = FaceALooker();
            var scoutmaster = Object.FindAnyObjectByType<Scoutmaster>();
            int mark = Host.Mark();
            // Up to 600 frames of 0.1 s, a minute of staring, run until the Looker is set never to
            // return. The forced-time field read through Traverse must then be between 69 and 70
            // s, at most one second under the 70 s in the log.
            for (int i = 0; i < 600 && !looker.neverReturn; i++) UnityEngine.EngineLoop.RunFrame(0.1f);
            Assert.True(looker.neverReturn);
            Assert.Same(Me, scoutmaster.currentTarget);
            Assert.True(scoutmaster.targetForced);
            Assert.InRange(Traverse.Create(scoutmaster).Field<float>("forcedFor").Value, 69f, 70f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("the Scoutmaster comes for 70 s"));
        }

        [Fact] // J103
        public void ArrowTrapWarningLinesAreCutExceptThreeSecondsInTwenty()
        {
            Enter(1, 4);
            var trap = Found<ArrowShooter>("ArrowTrap");
            float Length() => Vector3.Distance(trap.pos, trap.lineRenderer.GetPosition(1));
            for (int i = 0; i < 2; i++)
            {
                // Each pass waits for FullLineNow to flip from its current value, so the two
                // passes see one full and one cut line in whichever order they come. Two frames
                // later, the line from the trap must be 30 m long when full and 5 m when cut.
                bool full = !A17_Traps.FullLineNow;
                while (A17_Traps.FullLineNow != full) UnityEngine.EngineLoop.RunFrame(0.1f);
                Host.Frames(2);
                Assert.Equal(full ? 30f : 5f, Length(), 0.01f);
            }
        }

        [Fact] // J104
        public void MimicsLookLikeSmallLuggage()
        {
            Host.Climb(17);
            // IsGameMimic picks the game's own mimic. 130 frames pass before its meshes are
            // compared with those of the LuggageSmall chest.
            Luggage mimic = Luggage.ALL_LUGGAGE.First(A17_Traps.IsGameMimic);
            Luggage plain = Luggage.ALL_LUGGAGE.First(l => l.name == "LuggageSmall");
            Host.Frames(130);
            MeshFilter Part(Luggage chest, string path) => chest.transform.Find(path).GetComponent<MeshFilter>();
            Assert.Same(Part(plain, "luggage").sharedMesh, Part(mimic, "luggage").sharedMesh);
            // The small chest's lid mesh is on luggage/Lid, while the mimic's is one level lower
            // on luggage/Lid/Mesh. The meshes must be the same objects and the material arrays
            // equal item by item.
            Assert.Same(Part(plain, "luggage/Lid").sharedMesh, Part(mimic, "luggage/Lid/Mesh").sharedMesh);
            Assert.Equal(Part(plain, "luggage").GetComponent<MeshRenderer>().sharedMaterials, Part(mimic, "luggage").GetComponent<MeshRenderer>().sharedMaterials);
        }

        [Fact] // J105
        public void CitadelChestsRolledAsMimicsLetOutGasWhenFirstOpened()
        {
            ClimbMap(17, 1);
            StandInGame.EnterSegment(4);
            var chests = Luggage.ALL_LUGGAGE.Where(A17_Traps.IsCitadelChest).ToList();
            foreach (Luggage chest in chests)
            {
                // The scout opens every Citadel chest in map 1 segment 4, standing one metre
                // toward -z of each.
                Me.transform.position = chest.transform.position + Vector3.back;
                chest.Interact_CastFinished(Me);
            }
            Host.Frames(1);
            // Gas puffs are TrickLuggage objects at the scene root. There must be one for each
            // chest rolled as a mimic, and after one 20.5 s frame none may remain.
            var puffs = Object.FindObjectsByType<TrickLuggage>(FindObjectsSortMode.None).Where(t => t.transform.parent == null).ToList();
            Assert.NotEmpty(puffs);
            Assert.Equal(chests.Count(A17_Traps.IsMimicChest), puffs.Count);
            UnityEngine.EngineLoop.RunFrame(20.5f);
            Assert.DoesNotContain(Object.FindObjectsByType<TrickLuggage>(FindObjectsSortMode.None), t => t.transform.parent == null);
        }

        [Fact] // J106
        public void MimicGasMakesDrowsyPoisonedAndSporedEachTick()
        {
            Host.Climb(17);
            StandInGame.EnterSegment(1);
            Luggage mimic = Luggage.ALL_LUGGAGE.First(A17_Traps.IsGameMimic);
            Me.transform.position = mimic.transform.position + Vector3.back;
            mimic.Interact_CastFinished(Me);
            Host.Frames(62);
            // The statuses are read as totals, not differences, so the scout must have had none of
            // the three before the gas.
            Assert.Equal(0.05f, Status(S.Drowsy), 0.002f);
            Assert.Equal(0.025f, Status(S.Poison), 0.002f);
            Assert.Equal(0.025f, Status(S.Spores), 0.002f);
        }

        // The summit's top, the scout on the ground a hundred metres before its hill.
        static Vector3 Summit()
        {
            Host.Climb(17);
            StandInGame.EnterSegment(5);
            Vector3 top = Object.FindAnyObjectByType<Peak.EndgameFlareSpawner>().transform.position;
            Me.transform.position = top + new Vector3(0f, -29.9f, -100f);
            return top;
        }

        [Fact] // J112, J113, J114
        public void ZombiesInOutfitsAndWaitingSwarmsOnTheSummit()
        {
            Summit();
            // The Dressed counter is static and keeps growing across tests, so only its rise is
            // checked.
            int dressed = PeakZombies.Dressed;
            Host.Frames(40);
            Assert.Equal(PeakZombies.Count, PeakZombies.Places.Count);
            Assert.Equal(ScatteredBees.Count, ScatteredBees.Placed.Count);
            Assert.Equal(ScatteredBees.Count, Object.FindObjectsByType<BeeSwarm>(FindObjectsSortMode.None).Count(ScatteredBees.IsWaiting));
            // No MushroomZombie exists until the scout walks to the first place. 90 frames after
            // he arrives, peak zombies must be there, at least one of them wearing an enabled hat.
            Assert.Empty(Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None));
            Me.transform.position = PeakZombies.Places[0];
            Host.Frames(90);
            var zombies = Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None).Where(z => PeakZombies.IsPeakZombie(z, out _)).ToList();
            Assert.NotEmpty(zombies);
            Assert.True(PeakZombies.Dressed > dressed);
            Assert.Contains(zombies, z => z.character.refs.customization.refs.playerHats.Any(h => h.enabled));
        }

        [Fact] // J114: a waiting swarm stays until roused, then is angry
        public void WaitingSwarmsStayUntilRousedThenGetAngry()
        {
            Summit();
            Host.Frames(40);
            BeeSwarm swarm = Object.FindObjectsByType<BeeSwarm>(FindObjectsSortMode.None).First(ScatteredBees.IsWaiting);
            // Disperse still sends a waiting swarm off. Dispersing is then cleared and the scout
            // set as its target, which must make it angry for more than 45 s.
            swarm.Disperse();
            Host.Frames(2);
            Assert.True(swarm.dispersing);
            swarm.dispersing = false;
            swarm.currentAggroCharacter = Me;
            Host.Frames(2);
            Assert.True(swarm.angryFor > 45f);
        }

        [Fact] // J115
        public void CrowsComeForGloomWormsAndTheMaster_sCrowEatsThem()
        {
            bool always = GloomCrows.AlwaysForTests;
            try
            {
                // Forces the crows on for every worm. The saved switch is put back in finally.
                GloomCrows.AlwaysForTests = true;
                Enter(1, 3);
                Item worm = Object.FindAnyObjectByType<Peak.EarlyWorm>().item;
                // The scout stands 6 m toward -z of the Early Worm's item in map 1 segment 3.
                // Within 30 frames exactly one crow must be flying, and within 180 more it must
                // eat the worm, raising both static counters by one and destroying the item.
                Me.transform.position = worm.transform.position + Vector3.back * 6f;
                int eaten = GloomCrows.Eaten, heard = GloomCrows.EatingHeard;
                Host.Frames(30);
                Assert.Single(GloomCrows.Flying);
                Host.Frames(180);
                Assert.Equal(eaten + 1, GloomCrows.Eaten);
                Assert.Equal(heard + 1, GloomCrows.EatingHeard);
                Assert.True(worm == null);
            }
            finally { GloomCrows.AlwaysForTests = always; }
        }

        [Fact] // J102
        public void OnABoughTheScoutmasterTakesTheVineUp()
        {
            Host.Climb(17);
            StandInGame.EnterSegment(1);
            var vine = Object.FindAnyObjectByType<JungleVine>();
            Vector3 at = vine.transform.position;
            // The scout stands at the vine's far end, moved 0.7 m toward -x, and the Scoutmaster 3
            // m toward -z of the vine's base. The bugle then calls him.
            Me.transform.position = vine.GetPosition(1f) + Vector3.right * -0.7f;
            var scoutmaster = Object.FindAnyObjectByType<Scoutmaster>();
            scoutmaster.transform.position = at + new Vector3(0f, 0f, -3f);
            int vines = A17_ScoutmasterRoutes.Taken[(int)A17_ScoutmasterRoutes.Way.Vine];
            Hold("Bugle").StartUsePrimary();
            UnityEngine.EngineLoop.RunFrames(60, 0.1f);
            // For the first 6 s, 60 frames of 0.1 s, the vine count must not rise. Then up to 30
            // more frames run until he is vine climbing, and the count must be up by exactly one,
            // with Vine as the last way and this vine held.
            Assert.Equal(vines, A17_ScoutmasterRoutes.Taken[(int)A17_ScoutmasterRoutes.Way.Vine]);
            for (int i = 0; i < 30 && !scoutmaster.character.data.isVineClimbing; i++) UnityEngine.EngineLoop.RunFrame(0.1f);
            Assert.Equal(vines + 1, A17_ScoutmasterRoutes.Taken[(int)A17_ScoutmasterRoutes.Way.Vine]);
            Assert.Equal(A17_ScoutmasterRoutes.Way.Vine, A17_ScoutmasterRoutes.LastWay);
            Assert.Same(vine, scoutmaster.character.data.heldVine);
            float from = scoutmaster.character.data.vinePercent;
            UnityEngine.EngineLoop.RunFrames(5, 0.1f);
            // vinePercent must grow over five frames, so he is moving up the vine and not only
            // holding it.
            Assert.True(scoutmaster.character.data.vinePercent > from);
        }
    }
}
