using System.Linq;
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
        static Character Me => Character.localCharacter;
        static float Status(S s) => Me.refs.afflictions.GetCurrentStatus(s);

        static T Make<T>(string name, Vector3 at) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        static object Call(object target, string method, params object[] args) => AccessTools.Method(target.GetType(), method).Invoke(target, args);

        static GameObject Spawn(string item) => PhotonNetwork.Instantiate("0_Items/" + item, Me.Center + Vector3.forward, Quaternion.identity);

        static Item Hold(string item)
        {
            var held = Spawn(item).GetComponent<Item>();
            Me.refs.items.EquipSlotRpc(0, held.photonView.ViewID);
            return held;
        }

        // A wall in front of the scout, and the scout climbing it.
        static Collider ClimbWall(System.Action<GameObject> dress = null)
        {
            var wall = Make<BoxCollider>("Wall", Me.Center + Vector3.forward * 1.2f);
            wall.size = new Vector3(6f, 20f, 0.4f);
            dress?.Invoke(wall.gameObject);
            Me.refs.climbing.TryToStartWallClimb(true, Vector3.forward, false, 3f);
            Assert.True(Me.data.isClimbing);
            return wall;
        }

        static GameObject Child(Transform parent, string name, Vector3 local = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go;
        }

        static void Look(GameObject go)
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name + "_Mesh" };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "M_" + go.name };
        }

        // The game's mimic: a chest whose lid sits under Lid/Mesh, and its gas, let out when opened.
        static Luggage Mimic(Vector3 at, Transform parent = null)
        {
            var chest = new GameObject("LuggageMimic");
            chest.transform.SetParent(parent, false);
            chest.transform.position = at;
            chest.AddComponent<PhotonView>();
            var luggage = chest.AddComponent<Luggage>();
            luggage.spawnOnStart = false;
            var body = Child(chest.transform, "luggage");
            Look(body);
            Look(Child(Child(body.transform, "Lid").transform, "Mesh"));
            var gas = Child(chest.transform, "MimicGas");
            var field = gas.AddComponent<StatusField>();
            field.tickBased = true;
            field.statusType = S.Injury;
            gas.AddComponent<TrickLuggage>().statusField = field;
            gas.SetActive(false);
            luggage.activateOnOpen = gas;
            return luggage;
        }

        static Collider MyCollider => Me.GetComponentInChildren<Collider>();

        // A climb on a map picked on the pass as a player would: map 0 is Shore, Tropics, Alpine, Caldera.
        static void ClimbMap(int ascent, int map)
        {
            Host.Start();
            try { MapPicker.Picked = map; Host.Climb(ascent); }
            finally { MapPicker.Picked = MapPicker.Today; }
        }

        // The scouts are on that segment (its spawners left alone: their spawning is not what these jobs look at).
        static void Reach(int segment) => MapHandler.Instance.currentSegment = segment;

        static void ClimbCaldera(int ascent)
        {
            ClimbMap(ascent, 0);
            Reach(3);
            Me.transform.position = new Vector3(0f, 300.5f, 1100f);
        }

        static int Eruptions(int frames)
        {
            int before = CalderaPathEruptions.Spawned;
            UnityEngine.EngineLoop.RunFrames(frames, 0.1f);
            return CalderaPathEruptions.Spawned - before;
        }

        // ---- Core.Overrides through A17's saws (issue 5) ----

        [Fact] // J107
        public void SawHitsHarderAndRunsFasterWithoutCompoundingUntilTheSceneChanges()
        {
            Host.Climb(17);
            var saw = Make<MovingSawBlade>("Saw", Me.Center);
            saw.initialInjury = 0.1f;
            Object.DontDestroyOnLoad(saw.gameObject);
            try
            {
                Host.Frames(5);
                Call(saw, "OnTriggerStay", MyCollider);
                Assert.Equal(0.3f, saw.initialInjury, 4);
                Assert.Equal(0.3f, Status(S.Injury), 3);
                Assert.Equal(15f, saw.pathLength, 3);
                Assert.Equal(1.5f, saw.sawOscillateSpeed, 3);
                Host.Climb(0);
                Assert.Equal(0.1f, saw.initialInjury, 4);
                Assert.Equal(10f, saw.pathLength, 3);
                Assert.Equal(1f, saw.sawOscillateSpeed, 3);
            }
            finally { Object.DestroyImmediate(saw.gameObject); }
        }

        [Fact] // J107: a tower saw (no first blow, no cooldown) hits per timeout
        public void TowerSawHitsByItsTimeout()
        {
            Host.Climb(17);
            var saw = Make<MovingSawBlade>("Saw", Me.Center);
            saw.timeout = 2f;
            Call(saw, "OnTriggerStay", MyCollider);
            Assert.Equal(0.15f, saw.initialInjury, 4);
        }

        [Fact] // issue 5: a target destroyed before the reset is skipped, the rest still put back
        public void DestroyedTargetIsSkippedAndTheOthersRestored()
        {
            Host.Climb(17);
            var lost = Make<MovingSawBlade>("Lost", Me.Center);
            var kept = Make<MovingSawBlade>("Kept", Me.Center);
            Object.DontDestroyOnLoad(kept.gameObject);
            try
            {
                Host.Frames(2);
                Assert.Equal(15f, lost.pathLength, 3);
                int mark = Host.Mark();
                Host.Climb(0);
                Assert.True(lost == null);
                Assert.Equal(10f, kept.pathLength, 3);
                Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("Resetting"));
            }
            finally { Object.DestroyImmediate(kept.gameObject); }
        }

        // ---- A17_Hazards (issue 8) ----

        [Fact] // J116
        public void ClimberOnTheCaldera_sLastStretchSeesEruptions()
        {
            ClimbCaldera(17);
            Assert.InRange(Eruptions(25), 1, 3);
            Assert.Contains(Object.FindObjectsByType<AOE>(FindObjectsSortMode.None), a => a.name.StartsWith("Eruption") && a.transform.position.z > 900f);
        }

        [Theory] // J116: none below 17, none off the stretch
        [InlineData(16, 1100f)]
        [InlineData(17, 880f)]
        public void NoEruptionsBelow17OrOffTheStretch(int ascent, float z)
        {
            ClimbCaldera(ascent);
            Me.transform.position = new Vector3(0f, 300.5f, z);
            Assert.Equal(0, Eruptions(25));
        }

        [Fact] // J116: the custom run's Eruptions threat off
        public void NoEruptionsWithTheCustomRunsEruptionsOff()
        {
            bool unlock = Plugin.UnlockAll.Value;
            try
            {
                Plugin.UnlockAll.Value = true;
                RunSettings._isCustomRun = true;
                RunSettings.SetValue(CustomRunAscent.Setting, CustomRunAscent.ValueOf(17));
                RunSettings.SetValue(CustomRunThreats.Eruptions, 0);
                ClimbCaldera(17);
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
            var sound = Make<AudioSource>("Sound", Me.Center);
            var screen = PhotonNetwork.Instantiate("Character_Scoutmaster", Me.Center + Vector3.right * 300f, Quaternion.identity).GetComponent<Scoutmaster>();
            Hold("Berrynana Yellow").StartUsePrimary();
            UnityEngine.EngineLoop.RunFrames(25, 0.2f);
            Assert.Equal(1f, A17_BananaDarkness.Strength);
            Assert.Equal(1f, screen.mat.GetFloat(screen.STRENGTHID));
            SettingsHandler.OriginalMixer.GetFloat("SFXVolume", out float sfx);
            SettingsHandler.OriginalMixer.GetFloat("MusicVolume", out float music);
            Assert.Equal(-8f, sfx, 2);
            Assert.Equal(-80f, music, 2);
            Assert.Equal(900f, sound.GetComponent<AudioLowPassFilter>().cutoffFrequency, 0);
            UnityEngine.EngineLoop.RunFrames(95, 0.2f);
            Assert.False(A17_BananaDarkness.Active);
            SettingsHandler.OriginalMixer.GetFloat("SFXVolume", out sfx);
            Assert.Equal(0f, sfx);
        }

        [Fact] // J94: another food, or the fruit below 17, brings none
        public void OtherFoodOrBelow17BringsNoDarkness()
        {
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
            Me.refs.afflictions.AddStatus(S.Poison, 0.2f);
            float poison = Status(S.Poison);
            try
            {
                A17_Hazards.PoisonHealingBlocked = true;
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
                A17_BeeAmbush.Chance = 1f;
                ClimbMap(17, 0);
                Reach(1);
                Me.transform.position = new Vector3(0f, 100.5f, 450f);
                Assert.True(A17_BeeAmbush.MomentOf(Me, out float moment));
                DayNightManager.instance.timeOfDay = moment + 0.001f;
                Host.Frames(2);
                BeeSwarm swarm = Object.FindObjectsByType<BeeSwarm>(FindObjectsSortMode.None).Single(A17_BeeAmbush.IsAmbush);
                Assert.Same(Me, swarm.currentAggroCharacter);
                Assert.InRange(Vector3.Distance(swarm.transform.position, Me.Center), 3.1f, 3.7f);
                Assert.True(swarm.angryFor > 45f);
                Reach(2);
                Host.Frames(2);
                Assert.True(swarm.dispersing);
            }
            finally { A17_BeeAmbush.Chance = chance; }
        }

        [Fact] // J96
        public void HotWallsBurnClimbers()
        {
            Host.Climb(17);
            ClimbWall(w => { var m = w.AddComponent<CollisionModifier>(); m.statusType = S.Hot; m.damage = 0.1f; });
            Host.Frames(2);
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
            Host.Climb(17);
            ClimbWall();
            Host.Frames(20);
            Assert.Equal(0f, Status(S.Hot));
        }

        [Fact] // J97
        public void GloomGhostsComeEveryThirtySecondsLiveLongerAndDoNotBurn()
        {
            Host.Climb(17);
            var spawner = Make<GhostBallSpawner>("GhostBallSpawner", Me.Center + new Vector3(0f, 5f, 40f));
            spawner.maxHeightTransform = spawner.transform;
            spawner.spawnMaxDepthTransform = spawner.transform;
            var ghost = Make<Peak.GhostBall>("GhostBall", Vector3.zero);
            ghost.gameObject.SetActive(false);
            spawner.ghostPrefab = ghost;
            Host.Frames(2);
            Peak.GhostBall made = Object.FindObjectsByType<Peak.GhostBall>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(g => g.target == Me);
            Assert.Equal(new Vector2(30f, 30f), spawner.timeBetweenSpawns);
            Assert.InRange(spawner.currentSpawnTime, 29f, 30f);
            made.gameObject.SetActive(true);
            made.burnTick = 1f;
            Host.Frames(10);
            Assert.Equal(50f, made.lifetime);
            Assert.Equal(1.5f, made.timeBeforeExplosion);
            Assert.Equal(1f, made.burnHealth);
        }

        [Fact] // J98
        public void HotCampfiresWreckHeldFood()
        {
            Host.Climb(17);
            Campfire fire = MapHandler.GetCampfireRoot(0).GetComponentInChildren<Campfire>();
            fire.Light_Rpc();
            Me.transform.position = fire.transform.position + Vector3.right * 3f;
            ItemCooking food = Hold("Apple Berry Red").GetComponent<ItemCooking>();
            food.FinishCooking();
            Assert.True(food.wreckWhenCooked);
            Assert.Equal(0f, food.GetComponent<Action_RestoreHunger>().restorationAmount);
        }

        [Theory] // J98: a fire out, far, or the setting off leaves the food
        [InlineData(true, 3f, true)]
        [InlineData(false, 6.5f, true)]
        [InlineData(false, 3f, false)]
        public void FoodNotWreckedUnlessHeldNearALitFireWithTheSettingOn(bool unlit, float away, bool setting)
        {
            bool was = Plugin.HotCampfires.Value;
            try
            {
                Plugin.HotCampfires.Value = setting;
                Host.Climb(17);
                Campfire fire = MapHandler.GetCampfireRoot(0).GetComponentInChildren<Campfire>();
                if (!unlit) fire.Light_Rpc();
                Me.transform.position = fire.transform.position + Vector3.right * away;
                ItemCooking food = Hold("Apple Berry Red").GetComponent<ItemCooking>();
                food.FinishCooking();
                Assert.False(food.wreckWhenCooked);
            }
            finally { Plugin.HotCampfires.Value = was; }
        }

        [Fact] // J99
        public void BlastsWreckTheFoodTheyCook()
        {
            Host.Climb(17);
            ItemCooking food = Spawn("Apple Berry Red").GetComponent<ItemCooking>();
            Make<AOE>("Blast", food.transform.position + Vector3.up);
            Host.Frames(2);
            Assert.True(food.wreckWhenCooked);
            Assert.Equal(1, food.timesCookedLocal);
            Assert.Equal(0f, food.GetComponent<Action_RestoreHunger>().restorationAmount);
        }

        [Fact] // J99: lava too; below 17 it only cooks
        public void LavaWrecksFoodAt17AndOnlyCooksBelow()
        {
            foreach (int ascent in new[] { 16, 17 })
            {
                ClimbMap(ascent, 0);
                Lava river = Object.FindObjectsByType<Lava>(FindObjectsSortMode.None).Single(l => l.name == "River");
                ItemCooking food = Spawn("Apple Berry Red").GetComponent<ItemCooking>();
                food.transform.position = river.transform.position + Vector3.down * 0.2f;
                Host.Frames(2);
                Assert.Equal(1, food.timesCookedLocal);
                Assert.Equal(ascent == 17, food.wreckWhenCooked);
            }
        }

        [Fact] // J108
        public void RollersSpinFasterAndHurtLess()
        {
            Host.Climb(17);
            var roller = Make<SpikeRoller>("Roller", Me.Center + Vector3.forward * 5f);
            roller.rb = roller.gameObject.AddComponent<Rigidbody>();
            Host.Frames(30);
            float t = RunManager.Instance.TimeSinceRunStarted;
            Assert.Equal(t * 1.5f * roller.spinnerSpeed % 360f, roller.transform.eulerAngles.y, 0.5f);
            Call(roller, "OnCollisionEnter", new Collision(MyCollider, Vector3.zero));
            Assert.Equal(0.1f, roller.injury);
            Assert.Equal(0.1f, Status(S.Injury), 3);
        }

        [Fact] // J109
        public void SpikeBallsSwingFasterForTheCallAndHitHarder()
        {
            Host.Climb(17);
            var axe = Make<SwingingAxe>("SpikeBall", Me.Center + Vector3.forward * 5f);
            Host.Frames(2);
            Assert.Equal(Mathf.Sin(Time.time * 1.5f) * 60f, Mathf.DeltaAngle(0f, axe.transform.localEulerAngles.z), 1);
            Assert.Equal(1f, axe.swingSpeed);
            Call(axe, "OnCollisionEnter", new Collision(MyCollider, Vector3.zero));
            Assert.Equal(0.6f, axe.maxInjury);
            Assert.Equal(0.6f, Status(S.Injury), 3);
        }

        [Fact] // J110
        public void LaddersAreClimbedFasterForMoreStaminaAndKeepTheirValues()
        {
            Host.Climb(17);
            (float moved, float used) Climb(float stamina)
            {
                Collider wall = ClimbWall();
                var surface = wall.gameObject.AddComponent<ClimbModifierSurface>();
                surface.staminaUsageMultiplier = stamina;
                Me.data.climbMod = surface;
                Me.data.currentStamina = 1f;
                Me.input.movementInput = new Vector2(0f, 1f);
                Vector3 from = Me.data.climbPos;
                Host.Frames(6);
                Assert.Equal(1f, surface.speedMultiplier);
                Assert.Equal(stamina, surface.staminaUsageMultiplier);
                float moved = Vector3.Distance(from, Me.data.climbPos), used = 1f - Me.data.currentStamina;
                Me.refs.climbing.StopClimbing();
                Object.DestroyImmediate(wall.gameObject);
                return (moved, used);
            }
            var plain = Climb(1f);
            var ladder = Climb(0.3f);
            Assert.Equal(1.5f, ladder.moved / plain.moved, 2);
            Assert.Equal(0.75f, ladder.used / plain.used, 0.03f);
        }

        [Fact] // J111
        public void SpikePlatesWaitLessAndSleepyOrbsPulseFaster()
        {
            Host.Climb(17);
            var plate = Make<SpikeTrap>("SpikeTrap", Me.Center + Vector3.forward * 5f);
            var orb = Make<OrbThatMakesYouSleepy>("Orb", Me.Center + Vector3.forward * 8f);
            plate.gameObject.AddComponent<PhotonView>();
            plate.photonView.RPC("SpikeTrapRPC", RpcTarget.All);
            plate.photonView.RPC("SpikeTrapRPC", RpcTarget.All);
            Host.Frames(1);
            Assert.Equal(2f, plate.spikeWaitTime, 4);
            Assert.Equal(1f / 1.5f, plate.readyTweenTime, 4);
            Assert.Equal(1.5f, orb.animSpeed);
        }

        [Fact] // J117
        public void BurnedItemsStayHotForTenSeconds()
        {
            Host.Climb(17);
            ItemCooking food = Hold("Apple Berry Red").GetComponent<ItemCooking>();
            for (int i = 0; i < 3; i++) food.FinishCooking();
            Assert.True(BurnedItems.IsBurned(food.item));
            Host.Frames(32);
            float hot = Status(S.Hot);
            Assert.InRange(hot, 0.05f, 0.08f);
            Host.Frames(600);
            float late = Status(S.Hot);
            Host.Frames(60);
            Assert.True(Status(S.Hot) < late);
        }

        static Looker Looker(Transform spot, bool watching)
        {
            var go = Child(spot, "Looker");
            go.AddComponent<PhotonView>();
            var looker = go.AddComponent<Looker>();
            looker.hasChecked = true;
            if (!watching) return looker;
            looker.pivot = Child(go.transform, "Pivot").transform;
            looker.guy = Child(looker.pivot, "Guy");
            Look(Child(looker.guy.transform, "Eye Card"));
            looker.anim = go.AddComponent<Animator>();
            looker.anim.SetBool("IsActive", true);
            return looker;
        }

        static Transform InSight(float ahead)
        {
            Transform eye = MainCamera.instance.transform;
            var spot = new GameObject("LookerSpot").transform;
            spot.position = eye.position + eye.forward * ahead;
            return spot;
        }

        [Fact] // J100
        public void FewerLookersStayAndStaringCurses()
        {
            Host.Climb(17);
            Transform spot = InSight(30f);
            spot.position += Vector3.right * 20f;
            Looker first = Looker(spot, true);
            first.hasChecked = false;
            for (int i = 0; i < 199; i++) Looker(spot, false);
            Looker(InSight(10f), true);
            Host.Frames(70);
            Assert.InRange(spot.GetComponentsInChildren<Looker>().Length, 115, 165);
            Assert.InRange(Status(S.Curse), 0.024f, 0.026f);
            Assert.True(Me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _));
        }

        [Fact] // J101
        public void StaringLongCallsTheScoutmasterOnTheStarer()
        {
            Host.Climb(17);
            var scoutmaster = PhotonNetwork.Instantiate("Character_Scoutmaster", Me.Center + Vector3.right * 300f, Quaternion.identity).GetComponent<Scoutmaster>();
            Looker looker = Looker(InSight(10f), true);
            looker.isActive = true;
            looker.untilSwitch = 60f;
            int mark = Host.Mark();
            UnityEngine.EngineLoop.RunFrames(110, 0.05f);
            Assert.True(looker.neverReturn);
            Assert.Same(Me, scoutmaster.currentTarget);
            Assert.True(scoutmaster.targetForced);
            Assert.InRange(Traverse.Create(scoutmaster).Field<float>("forcedFor").Value, 69f, 70f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("the Scoutmaster comes for 70 s"));
        }

        [Fact] // J103
        public void ArrowTrapWarningLinesAreCutExceptThreeSecondsInTwenty()
        {
            Host.Climb(17);
            var trap = Make<ArrowShooter>("ArrowTrap", Me.Center + Vector3.right * 10f);
            trap.lineRenderer = trap.gameObject.AddComponent<LineRenderer>();
            trap.DrawWarningLine();
            float Length() => Vector3.Distance(trap.pos, trap.lineRenderer.GetPosition(1));
            for (int i = 0; i < 2; i++)
            {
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
            Luggage mimic = Mimic(Me.Center + Vector3.right * 4f);
            Luggage plain = Luggage.ALL_LUGGAGE.First(l => l.name == "LuggageSmall");
            Host.Frames(130);
            MeshFilter Part(Luggage chest, string path) => chest.transform.Find(path).GetComponent<MeshFilter>();
            Assert.Same(Part(plain, "luggage").sharedMesh, Part(mimic, "luggage").sharedMesh);
            Assert.Same(Part(plain, "luggage/Lid").sharedMesh, Part(mimic, "luggage/Lid/Mesh").sharedMesh);
            Assert.Equal(Part(plain, "luggage").GetComponent<MeshRenderer>().sharedMaterials, Part(mimic, "luggage").GetComponent<MeshRenderer>().sharedMaterials);
        }

        [Fact] // J105
        public void CitadelChestsRolledAsMimicsLetOutGasWhenFirstOpened()
        {
            ClimbMap(17, 1);
            Mimic(Vector3.down * 50f);
            Transform temple = MapHandler.Instance.segments[4].segmentParent.transform;
            var chests = Enumerable.Range(0, 12).Select(i =>
            {
                var chest = Child(temple, "LuggageBig", new Vector3(i * 3f, 0f, 100f));
                chest.AddComponent<PhotonView>();
                var luggage = chest.AddComponent<Luggage>();
                luggage.spawnOnStart = false;
                return luggage;
            }).ToList();
            Host.Frames(1);
            foreach (Luggage chest in chests) chest.OpenLuggageRPC(true);
            Host.Frames(1);
            var puffs = Object.FindObjectsByType<TrickLuggage>(FindObjectsSortMode.None).Where(t => t.transform.parent == null).ToList();
            Assert.NotEmpty(puffs);
            Assert.Equal(chests.Count(A17_Traps.IsMimicChest), puffs.Count);
            foreach (Luggage chest in chests) chest.OpenLuggageRPC(true);
            Host.Frames(1);
            Assert.Equal(puffs.Count, Object.FindObjectsByType<TrickLuggage>(FindObjectsSortMode.None).Count(t => t.transform.parent == null));
            UnityEngine.EngineLoop.RunFrame(20.5f);
            Assert.DoesNotContain(Object.FindObjectsByType<TrickLuggage>(FindObjectsSortMode.None), t => t.transform.parent == null);
        }

        [Fact] // J106
        public void MimicGasMakesDrowsyPoisonedAndSporedEachTick()
        {
            Host.Climb(17);
            Luggage mimic = Mimic(Me.Center + Vector3.right * 2f);
            mimic.OpenLuggageRPC(true);
            Host.Frames(62);
            Assert.Equal(0.05f, Status(S.Drowsy), 0.002f);
            Assert.Equal(0.025f, Status(S.Poison), 0.002f);
            Assert.Equal(0.025f, Status(S.Spores), 0.002f);
            Assert.Equal(0f, Status(S.Injury));
        }

        // The summit's hill: rocks, a raised top with the flare spawner and the sequence, and the statue.
        static Vector3 Summit()
        {
            Reach(5);
            Transform peak = MapHandler.Instance.segments[5].segmentParent.transform;
            var hill = Child(peak, "Peak", new Vector3(0f, 0f, 150f));
            foreach ((string name, Vector3 at, Vector3 size) in new[] { ("Rock_Hill", new Vector3(0f, 10f, 0f), new Vector3(60f, 20f, 60f)), ("Rock_Top", new Vector3(0f, 25f, 0f), new Vector3(14f, 10f, 14f)) })
            {
                var rock = Child(hill.transform, name, at);
                rock.layer = LayerMask.NameToLayer("Terrain");
                rock.AddComponent<BoxCollider>().size = size;
            }
            Child(hill.transform, "EndgameFlareSpawner", new Vector3(0f, 30f, 0f)).AddComponent<Peak.EndgameFlareSpawner>();
            Child(hill.transform, "PeakSequence", new Vector3(0f, 30f, 0f)).AddComponent<PeakSequence>();
            Child(hill.transform, "ScoutStatue", new Vector3(15f, 20f, 15f)).AddComponent<Peak.ScoutStatue>();
            return hill.transform.position + Vector3.up * 30f;
        }

        [Fact] // J112, J113, J114
        public void ZombiesInOutfitsAndWaitingSwarmsOnTheSummit()
        {
            Host.Climb(17);
            Vector3 top = Summit();
            Me.transform.position = top + new Vector3(0f, 0.1f, -200f);
            int dressed = PeakZombies.Dressed;
            Host.Frames(40);
            Assert.Equal(PeakZombies.Count, PeakZombies.Places.Count);
            Assert.Equal(ScatteredBees.Count, ScatteredBees.Placed.Count);
            Assert.Equal(ScatteredBees.Count, Object.FindObjectsByType<BeeSwarm>(FindObjectsSortMode.None).Count(ScatteredBees.IsWaiting));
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
            Host.Climb(17);
            Me.transform.position = Summit() + new Vector3(0f, 0.1f, -200f);
            Host.Frames(40);
            BeeSwarm swarm = Object.FindObjectsByType<BeeSwarm>(FindObjectsSortMode.None).First(ScatteredBees.IsWaiting);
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
                GloomCrows.AlwaysForTests = true;
                ClimbMap(17, 1);
                Reach(3);
                Transform eye = MainCamera.instance.transform;
                var perch = Make<Peak.Island.RavenPerch>("RavenPerch", eye.position + Vector3.up * 10f);
                var raven = Child(perch.transform, "Raven");
                Child(raven.transform, "View");
                perch.voiceThiefPrefab = raven.AddComponent<Peak.Island.VoiceThief>();
                raven.SetActive(false);
                GameObject worm = Spawn("Apple Berry Red");
                worm.transform.position = eye.position + eye.forward * 6f;
                worm.AddComponent<Peak.EarlyWorm>();
                worm.GetComponent<Item>().SetState(ItemState.Ground);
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
        public void StuckUnderAShelfTheScoutmasterTakesTheVineUp()
        {
            Host.Climb(17);
            Vector3 at = new Vector3(10f, 0f, 40f);
            var shelf = Make<BoxCollider>("Shelf", at + Vector3.up * 4f);
            shelf.size = new Vector3(6f, 0.5f, 6f);
            shelf.gameObject.layer = LayerMask.NameToLayer("Terrain");
            Me.transform.position = at + Vector3.up * 4.3f;
            var vine = Make<JungleVine>("Vine", at);
            vine.gameObject.AddComponent<PhotonView>();
            for (int i = 0; i < 6; i++) Child(vine.transform, "Point" + i).transform.position = at + new Vector3(0.5f, 1f + i, 0f);
            var scoutmaster = PhotonNetwork.Instantiate("Character_Scoutmaster", at + new Vector3(0f, 0f, -3f), Quaternion.identity).GetComponent<Scoutmaster>();
            int vines = A17_ScoutmasterRoutes.Taken[(int)A17_ScoutmasterRoutes.Way.Vine];
            scoutmaster.SetCurrentTarget(Me, 60f);
            UnityEngine.EngineLoop.RunFrames(60, 0.1f);
            Assert.Equal(vines, A17_ScoutmasterRoutes.Taken[(int)A17_ScoutmasterRoutes.Way.Vine]);
            for (int i = 0; i < 30 && A17_ScoutmasterRoutes.Taken[(int)A17_ScoutmasterRoutes.Way.Vine] == vines; i++) UnityEngine.EngineLoop.RunFrame(0.1f);
            Assert.Equal(A17_ScoutmasterRoutes.Way.Vine, A17_ScoutmasterRoutes.LastWay);
            Assert.True(scoutmaster.character.data.isVineClimbing);
            Assert.Same(vine, scoutmaster.character.data.heldVine);
            float from = scoutmaster.character.data.vinePercent;
            UnityEngine.EngineLoop.RunFrames(5, 0.1f);
            Assert.True(scoutmaster.character.data.vinePercent > from);
        }
    }
}
