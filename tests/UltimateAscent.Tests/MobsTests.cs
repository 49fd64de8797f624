/*
 * Drives the mod's new creatures through EngineLoop frames and checks how they behave: crabs on
 * the shore, snakes in the Tropics, goats in the Alps, zombie targeting, the clown chest's fly
 * trap and the shared placement routine. Most tests first call Climb to start the host and load an
 * ascent. They then spawn or single out one mob, move the scout with Stand, advance time with
 * Frames and read the features' static counters. Those counters keep counting across tests, so
 * each one is read before the action and compared after it. Custom and Set change run or config
 * values and return an Undo that puts them back when the using scope ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Content;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using S = CharacterAfflictions.STATUSTYPE;

namespace UltimateAscent.Tests
{
    // The jobs of "7. Mobs" (J218-J239), NewMobs's switches and placement and the snake.
    public class MobsTests : IDisposable
    {
        // No venom, paralysis or forced roll outlives a test.
        public void Dispose() { Snakes.Venom.EndAll(); Goats.NextRoll = null; }

        /// <summary>
        /// Runs the given action on Dispose, so a changed setting can be restored with a using
        /// statement even when an assertion throws.
        /// </summary>
        sealed class Undo(Action undo) : IDisposable { public void Dispose() => undo(); }

        /// <summary>
        /// The local scout, reread on every use because each Climb reloads the scene and brings a
        /// new Character.
        /// </summary>
        static Character Me => Character.localCharacter;
        static float Status(S s) => Me.refs.afflictions.GetCurrentStatus(s);
        /// <summary>
        /// Advances n frames of dt seconds each, so Frames(5, 1f) moves game time on by five
        /// seconds.
        /// </summary>
        static void Frames(int n, float dt) => EngineLoop.RunFrames(n, dt);
        /// <summary>
        /// Reads a field by name through reflection on the runtime type, whether or not it is
        /// public; the snake tests use it to read a Snake's state, kind and home.
        /// </summary>
        static object Field(object o, string name) => AccessTools.Field(o.GetType(), name).GetValue(o);

        // Today's map or map 0 (Shore, Tropics, Alpine, Volcano), the scout's statuses cleared.
        static void Climb(int ascent, int? map = null)
        {
            // Starting the host first means Climb can be called on its own from any test.
            Host.Start();
            try { if (map.HasValue) MapPicker.Picked = map.Value; Host.Climb(ascent); }
            finally { MapPicker.Picked = MapPicker.Today; }
            // Anything the scout picked up during the load is wiped, so later exact checks such as
            // Injury == 0.05 measure only what the mob did.
            Array.Clear(Me.refs.afflictions.currentStatuses);
        }

        // A custom run at that ascent with those threat settings.
        static IDisposable Custom(int ascent, params (RunSettings.SETTINGTYPE Threat, int Value)[] threats)
        {
            // Each threat's value is saved before it is overwritten, so the Undo can restore
            // exactly these settings and no others.
            var was = threats.Select(t => (t.Threat, RunSettings.GetValue(t.Threat, false))).ToList();
            RunSettings._isCustomRun = true;
            // The custom-run ascent is a setting in its own right, which is why the custom cases
            // call Climb(0) and let the run choose its ascent from here.
            RunSettings.SetValue(CustomRunAscent.Setting, CustomRunAscent.ValueOf(ascent));
            foreach (var t in threats) RunSettings.SetValue(t.Threat, t.Value);
            return new Undo(() =>
            {
                RunSettings._isCustomRun = false;
                // The Undo writes 0 to the ascent setting whatever it held before, and then saves
                // every setting to disk.
                RunSettings.SetValue(CustomRunAscent.Setting, 0);
                foreach (var t in was) RunSettings.SetValue(t.Item1, t.Item2);
                RunSettings.SaveToDisk();
            });
        }

        static IDisposable Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            // The old value is captured when Set is called, not when the Undo runs, so nested Set
            // calls unwind in reverse order.
            T was = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = was);
        }

        static void Stand(Vector3 feet) => Me.transform.position = feet;

        static Item Hold(string name)
        {
            Me.refs.items.SpawnItemInHand(name);
            return Me.data.currentItem;
        }

        /// <summary>
        /// Compares every pair once (i &lt; j), so n points take n(n-1)/2 checks; the 0.01
        /// allowance keeps float rounding from failing two points that sit exactly the minimum
        /// distance apart.
        /// </summary>
        static void Apart(float apart, IEnumerable<Vector3> points)
        {
            var list = points.ToList();
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count; j++)
                    Assert.True(Vector3.Distance(list[i], list[j]) >= apart - 0.01f);
        }

        // ---- crabs ----

        static BeachCrab[] AllCrabs => Object.FindObjectsByType<BeachCrab>(FindObjectsSortMode.None);

        // A crab alone on the shore, far from the others, with the scout away from it.
        static BeachCrab Crab()
        {
            // The first crab is kept and every other one destroyed, so no second crab can take the
            // target, pinch or sound while the test watches this one.
            BeachCrab crab = AllCrabs.First();
            foreach (BeachCrab other in AllCrabs.Where(c => c != crab)) Object.Destroy(other.gameObject);
            // Standing 30 m east puts the scout well beyond notice range, so the crab starts with
            // no target.
            Stand(crab.transform.position + new Vector3(30f, 0f, 0f));
            // Unity destroys objects at the end of the frame, so one frame has to pass before the
            // other crabs are really gone.
            Frames(1, 0.1f);
            return crab;
        }

        [Fact] // J218
        public void TheCrabIsTheScorpionItemRegisteredAs9007()
        {
            Host.Start();
            // The item lookup is read only after this frame because the new items are registered
            // during it.
            Host.Frames(); // the airport's first frame registers the new items
            Item crab = ItemDatabase.Instance.itemLookup[9007];
            Assert.Equal(("UA_Crab", "Crab"), (crab.gameObject.name, crab.UIData.itemName));
            Assert.Same(Crabs.Template, crab);
            Assert.Null(crab.GetComponent<Scorpion>());
            Assert.Equal(Crabs.NoticeDistance, crab.GetComponent<BeachCrab>().aggroDistance);
            Assert.Contains(crab.GetComponent<BeachCrab>(), crab.GetComponent<PhotonView>().ObservedComponents);
        }

        [Fact] // J219: placement keeps the crabs 5 m apart
        public void CrabsSpawnOnTheShoreFiveMetresApart()
        {
            int mark = Host.Mark(), spawned = Crabs.Spawned;
            Climb(9);
            // The spawner is a child of segment 0, so its presence shows the crabs were placed on
            // the beach segment and not elsewhere.
            Assert.NotNull(MapHandler.Instance.segments[0].segmentParent.transform.Find("UltimateAscent Crab Spawner"));
            Assert.Contains(Host.LogSince(mark), l => l.Contains("New mobs: 25 crabs on the beach"));
            // The delta on Crabs.Spawned is checked against 25 and not the raw count, because the
            // counter keeps crabs from earlier tests.
            Assert.Equal(spawned + 25, Crabs.Spawned);
            Assert.Equal(25, AllCrabs.Length);
            // Every crab's start point lies between z = 0 and z = 300, the strip the beach is
            // expected to cover.
            Assert.All(AllCrabs, c => Assert.InRange(c.startPos.z, 0f, 300f));
            Apart(5f, AllCrabs.Select(c => c.startPos));
        }

        [Theory] // New Mobs in a regular run, the crabs' own threat switch in a custom run
        [InlineData(false, true, 0, true)]
        [InlineData(false, false, 1, false)]
        [InlineData(true, false, 1, true)]
        [InlineData(true, true, 0, false)]
        public void CrabsAppearAsTheSwitchesSay(bool custom, bool newMobs, int threat, bool crabs)
        {
            Host.Start();
            using var host = Set(Plugin.NewMobs, newMobs);
            // A null resource is fine in a using declaration: nothing is disposed, so the
            // regular-run rows change no run settings.
            using var run = custom ? Custom(9, (NewMobs.CrabsThreat, threat)) : null;
            // A custom run takes its ascent from the setting written by Custom, so it climbs with
            // 0; a regular run climbs to 9.
            Host.Climb(custom ? 0 : 9);
            Assert.Equal(custom, RunSettings.IsCustomRun);
            Assert.Equal(crabs, AllCrabs.Length > 0);
        }

        [Fact] // snakes and goats follow their own threat switches in a custom run
        public void SnakesAndGoatsFollowTheirOwnThreatSwitches()
        {
            Host.Start();
            // Crabs are switched on and snakes and goats off, so the run must show crabs while the
            // other two stay absent even after their segments are entered.
            using var run = Custom(9, (NewMobs.CrabsThreat, 1), (NewMobs.SnakesThreat, 0), (NewMobs.GoatsThreat, 0));
            Climb(0, 0);
            StandInGame.EnterSegment(1);
            StandInGame.EnterSegment(2);
            Assert.NotEmpty(AllCrabs);
            // Snakes.All and Goats.All can hold destroyed entries, which is why the check asks
            // only that no live one is present.
            Assert.DoesNotContain(Snakes.All, s => s != null);
            Assert.DoesNotContain(Goats.All, g => g != null);
        }

        [Theory] // J220: beach players within 2 m on the flat and 1.5 m up are targeted
        [InlineData(1.5f, 0f, true)]
        [InlineData(3f, 0f, false)]
        [InlineData(0.5f, 2f, false)]
        public void CrabsTargetScoutsRightBesideThem(float away, float up, bool targeted)
        {
            Climb(9);
            BeachCrab crab = Crab();
            // Holding the crab still keeps it from walking off, so the offsets below stay measured
            // from where it stands.
            crab.Still = true;
            // Rows: 1.5 m on the flat is inside the 2 m reach; 3 m is outside it; 0.5 m across but
            // 2 m up fails the 1.5 m height limit.
            Stand(crab.transform.position + new Vector3(away, up, 0f));
            Frames(1, 0.1f);
            Assert.Equal(targeted, crab.Target == Me);
            if (!targeted) return;
            // Once the scout walks 30 m off, the crab still holds the target after 5 s and has
            // dropped it by 7 s, so it lets go somewhere between five and seven seconds.
            Stand(crab.transform.position + new Vector3(30f, 0f, 0f));
            Frames(5, 1f);
            Assert.Same(Me, crab.Target);
            Frames(2, 1f);
            Assert.Null(crab.Target);
        }

        [Fact] // J220: it rests 0.4-1.6 s at a waypoint, then patrols on
        public void ACrabRestsAtItsWaypoint()
        {
            Climb(9);
            BeachCrab crab = Crab();
            // Putting the waypoint where the crab already stands makes it arrive at once and start
            // resting.
            crab.patrolPos = crab.transform.position;
            // The long timer keeps the crab from choosing a new waypoint by time alone, so only
            // the end of the rest makes it move.
            crab.untilNextPatrolPos = 10f;
            int resting = 0;
            for (int i = 0; i < 20; i++) { Frames(1, 0.1f); if (crab.Resting) resting++; }
            // Twenty 0.1 s frames cover 2 s; a rest of 0.4 to 1.6 s is 4 to 16 resting frames, and
            // the bound of 17 allows for the frame on which the rest ends.
            Assert.InRange(resting, 4, 17);
            Assert.NotEqual(crab.transform.position, crab.patrolPos);
        }

        [Fact] // J221
        public void ACrabUnderTheMapIsPutBack()
        {
            Climb(9);
            BeachCrab crab = Crab();
            int mark = Host.Mark(), back = NewMobs.PutBack;
            // Dropping the crab 1.2 m below its start point puts it under the ground it spawned
            // on.
            crab.transform.position = crab.startPos + Vector3.down * 1.2f;
            // One long 2.5 s frame gives the crab's check time to notice it is under the map.
            Frames(1, 2.5f);
            Assert.Equal(back + 1, NewMobs.PutBack);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("New mobs: a crab was under the map"));
            // After the put-back the crab is within half a metre of its start height or above it.
            Assert.True(crab.transform.position.y > crab.startPos.y - 0.5f);
        }

        // The scout stands beside the crab until it pinches (or a while, if it does not).
        static void Pinched(BeachCrab crab)
        {
            Stand(crab.transform.position + Vector3.right * 1.5f);
            int pinches = Crabs.PinchSounds;
            // At most 40 frames of 0.1 s, so the scout waits up to four seconds and stops as soon
            // as the pinch sound count moves.
            for (int i = 0; i < 40 && Crabs.PinchSounds == pinches; i++) Frames(1, 0.1f);
        }

        [Theory] // J222: Strength 0.5 below ascent 17 and in custom runs, 1 from 17
        [InlineData(9, false, 0.05f)]
        [InlineData(17, false, 0.1f)]
        [InlineData(17, true, 0.05f)]
        public void APinchInjuresAndKnocksTheItemOutOfHand(int ascent, bool custom, float injury)
        {
            // In the custom row the ascent comes from the run setting and the crab threat is
            // switched on, so the pinch there uses the custom-run strength.
            using var run = custom ? Custom(ascent, (NewMobs.CrabsThreat, 1)) : null;
            Climb(custom ? 0 : ascent);
            BeachCrab crab = Crab();
            // The item is placed in the scout's hand so the pinch has something to knock out.
            Hold("FortifiedMilk");
            int pinches = Crabs.PinchesTaken, out_ = Crabs.ItemsKnockedOut;
            Pinched(crab);
            // Two more frames let the pinch's injury and item drop land after its sound.
            Frames(2, 0.1f);
            Assert.Equal((pinches + 1, out_ + 1), (Crabs.PinchesTaken, Crabs.ItemsKnockedOut));
            // Injury is 0.1 times Strength: 0.5 gives 0.05 at ascent 9 and in the custom run, and
            // 1 gives 0.1 at ascent 17 in a regular run.
            Assert.Equal(injury, Status(S.Injury), 3);
            Assert.Null(Me.data.currentItem);
        }

        [Fact] // J222: a scout not yet back on their feet is not pinched
        public void AFallenScoutIsNotPinched()
        {
            Climb(9);
            BeachCrab crab = Crab();
            // Fall(3) keeps the scout down for three seconds, longer than the 2.5 s of frames
            // below, so the crab has no moment to pinch.
            Me.Fall(3f);
            int pinches = Crabs.PinchesTaken, sounds = Crabs.PinchSounds;
            Stand(crab.transform.position + Vector3.right * 1.5f);
            Frames(25, 0.1f);
            Assert.Equal((pinches, sounds), (Crabs.PinchesTaken, Crabs.PinchSounds));
            Assert.Equal(0f, Status(S.Injury));
        }

        [Fact] // J223
        public void ACrabHasItsOwnBodyAndFacesWhomItChases()
        {
            Climb(9);
            BeachCrab crab = Crab();
            CrabLook look = crab.GetComponent<CrabLook>();
            // The crab's look is built under its mesh at this path, with eight legs and two arms
            // that each carry a claw.
            Transform body = crab.mesh.Find("UA_CrabLook/Crab/Body");
            Assert.Equal(8, Enumerable.Range(0, 8).Count(i => body.Find("Leg " + i) != null));
            Assert.Equal(2, Enumerable.Range(0, 2).Count(i => body.Find("Arm " + i + "/Claw " + i) != null));
            // A waypoint 8 m ahead makes the crab walk, which is when it should move sideways.
            crab.patrolPos = crab.transform.position + Vector3.forward * 8f;
            crab.untilNextPatrolPos = 10f;
            Frames(5, 0.1f);
            Assert.True(look.Sideways);
            // Stopping the crab with a scout 1.5 m beside it turns it to face its target with the
            // claws opened to 28.
            crab.Still = true;
            Stand(crab.transform.position + Vector3.right * 1.5f);
            Frames(5, 0.1f);
            Assert.True(look.Facing);
            Assert.Equal(28f, look.ClawOpen);
            int flashes = Crabs.Flashes;
            // Playing the mesh's attack effect counts as one flash of the crab's own look.
            crab.mesh.GetComponent<AnimationVFX>().PlayVFX();
            Assert.Equal(flashes + 1, Crabs.Flashes);
        }

        [Fact] // J224: held by the lit campfire at ascent 17, which wrecks other food
        public void ACookedCrabIsAnUnwreckedLeg()
        {
            Climb(17);
            // The lit campfire of the first segment; standing 2 m from it lets the held item cook.
            Campfire fire = MapHandler.GetCampfireRoot(0).GetComponentInChildren<Campfire>();
            fire.Interact_CastFinished(Me);
            Stand(fire.transform.position + Vector3.right * 2f);
            // Picked up into a pocket, then taken out of it.
            PhotonNetwork.InstantiateItemRoom(Crabs.PrefabName, Me.Center, Quaternion.identity).GetComponent<Item>().Interact(Me);
            ItemSlot pocket = Me.player.itemSlots.First(s => !s.IsEmpty());
            // Equipping the pocket slot puts the crab into the hand, which is where cooking takes
            // effect.
            Me.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(pocket.itemSlotID));
            Item item = Me.data.currentItem;
            // Eleven half-second frames are 5.5 s beside the fire, enough for exactly one cook.
            Frames(11, 0.5f);
            Assert.Equal(1, item.cooking.timesCookedLocal);
            Assert.False(item.cooking.wreckWhenCooked);
            // Cooking leaves the hunger value at the raw crab's amount.
            Assert.Equal(Crabs.RawHunger, item.GetComponent<Action_RestoreHunger>().restorationAmount);
            Assert.True(item.GetComponent<CrabLook>().ShowsLeg);
            Assert.Equal("CRAB LEG", item.GetItemName(item.data));
            // Showing the pocket slot in the temporary item box checks that the cooked crab takes
            // the leg icon there too.
            GUIManager.instance.temporaryItem.SetItem(pocket);
            Assert.Same(Crabs.LegIcon, GUIManager.instance.temporaryItem.icon.texture);
        }

        [Fact] // J225
        public void CrabsScuttleClickAndSnap()
        {
            Climb(9);
            BeachCrab crab = Crab();
            CrabLook look = crab.GetComponent<CrabLook>();
            crab.patrolPos = crab.transform.position + Vector3.forward * 8f;
            crab.untilNextPatrolPos = 10f;
            Frames(5, 0.1f);
            Assert.True(look.ScuttleLoudness > 0f);
            // Six metres away is out of pinch reach but close enough to hear the claws click
            // during one 8.1 s frame.
            Stand(crab.transform.position + Vector3.right * 6f);
            int clicks = look.ClicksHeard;
            Frames(1, 8.1f);
            Assert.True(look.ClicksHeard > clicks);
            int snaps = Crabs.PinchSounds;
            // The dagger's hit sounds are taken before the pinch so their lastPlayed times can be
            // compared with the snap.
            SFX_Instance[] hits = ZombieDagger.HitSfx();
            Frames(1, 0.5f);
            Pinched(crab);
            float at = Time.time;
            Assert.Equal(snaps + 1, Crabs.PinchSounds);
            Assert.NotNull(CrabLook.LastSnap);
            Frames(1, 0.1f);
            // One frame after the snap no hit sound has played yet, and on the next frame one
            // plays, so the hit follows the snap a frame late.
            Assert.True(hits.Max(h => h.lastPlayed) < at);
            Frames(1, 0.1f);
            Assert.Equal(Time.time, hits.Max(h => h.lastPlayed), 3);
        }

        // ---- snakes ----

        static readonly Vector3 Jungle = new Vector3(-10f, 100f, 380f), Alps = new Vector3(10f, 200f, 700f);

        static Snake MakeSnake(Snakes.Kind kind, Vector3 at)
            => PhotonNetwork.InstantiateRoomObject(Snakes.PrefabName, at, Quaternion.identity, 0, new object[] { (byte)kind, at }).GetComponent<Snake>();

        static string State(object mob) => Field(mob, "state").ToString();

        [Fact] // J226: snakes spawn in the Tropics, 4 m apart
        public void SnakesLiveInTheTropicsTreesAndGrass()
        {
            Climb(9, 0);
            int mark = Host.Mark();
            StandInGame.EnterSegment(1);
            Assert.NotNull(MapHandler.Instance.segments[1].segmentParent.transform.Find("UltimateAscent Snake Spawner"));
            // The 34 are the sum of 9 tree snakes and 25 ground snakes, as the count of Tree
            // snakes below also checks.
            Assert.Contains(Host.LogSince(mark), l => l.Contains("New mobs: 34 snakes in Jungle_Segment (9 in trees, 25 on the ground"));
            var snakes = Snakes.All.Where(s => s != null).ToList();
            Assert.Equal(9, snakes.Count(s => Field(s, "kind").ToString() == "Tree"));
            Assert.All(snakes, s => Assert.Equal(Snakes.PrefabName + "(Clone)", s.name));
            // Only ground snakes are held 4 m apart, measured between their homes.
            Apart(4f, snakes.Where(s => Field(s, "kind").ToString() == "Ground").Select(s => (Vector3)Field(s, "home")));
        }

        [Fact] // J227
        public void TheSnakeTemplateIsInThePool()
        {
            Host.Start();
            Host.Frames();
            GameObject snake = ModItems.GamePool().ResourceCache[Snakes.PrefabName];
            // The pooled template stays inactive so it never acts in the scene; only its instances
            // do.
            Assert.False(snake.activeInHierarchy);
            Assert.Contains(snake.GetComponent<Snake>(), snake.GetComponent<PhotonView>().ObservedComponents);
            Assert.True(snake.GetComponent<SphereCollider>().isTrigger);
            Assert.True(snake.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact] // J228: a ground snake chases a scout who comes near, bites, and poisons over ten seconds
        public void AGroundSnakeChasesBitesAndPoisons()
        {
            Climb(9, 0);
            Snake snake = MakeSnake(Snakes.Kind.Ground, Jungle);
            // Standing 6 m off is close enough for a ground snake to start its chase on the first
            // frame.
            Stand(Jungle + Vector3.forward * 6f);
            int bites = Snakes.BitesTaken;
            Frames(1, 0.1f);
            Assert.Equal("Chasing", State(snake));
            Vector3 head = snake.Head;
            Frames(1, 0.1f);
            // Over one 0.1 s frame the head moves two thirds of GroundChaseSpeed times 0.1,
            // checked to two decimals.
            Assert.Equal(Snakes.GroundChaseSpeed * 2f / 3f * 0.1f, Vector3.Distance(head, snake.Head), 2);
            for (int i = 0; i < 40 && Snakes.BitesTaken == bites; i++) Frames(1, 0.1f);
            Assert.Equal(bites + 1, Snakes.BitesTaken);
            Assert.Equal(0.05f, Status(S.Injury), 3);
            // The bite happens more than 2 m from home, so the snake really moved to reach the
            // scout.
            Assert.True(Vector3.Distance(snake.Head, Jungle) > 2f);
            // Moving the scout far off stops further bites while the poison from the one bite
            // plays out.
            Stand(new Vector3(0f, 0.1f, 5f));
            Frames(11, 1f);
            // A ground bite's poison totals 0.2, given out over the eleven seconds that follow.
            Assert.Equal(0.2f, Snakes.PoisonByBite[^1], 3);
            Assert.True(Status(S.Poison) > 0.1f);
        }

        [Fact] // J228, J230: a tree snake wakes, hisses, rears and bites: injury and paralysis
        public void ATreeSnakeWakesAndBitesAndParalyses()
        {
            Climb(9, 0);
            Snake snake = MakeSnake(Snakes.Kind.Tree, Jungle);
            // One metre from a tree snake is enough to wake it into hissing.
            Stand(Jungle + Vector3.right);
            int bites = Snakes.BitesTaken;
            Frames(1, 0.1f);
            Assert.Equal("Hissing", State(snake));
            // Six seconds of half-second frames cover hissing, rearing and exactly one bite.
            Frames(12, 0.5f);
            Assert.Equal(bites + 1, Snakes.BitesTaken);
            // A tree bite injures by 0.15 and gives paralysis instead of poison, for 50 to 60
            // seconds.
            Assert.Equal(0.15f, Status(S.Injury), 3);
            Assert.Equal(0f, Status(S.Poison));
            Assert.InRange(SnakeParalysis.Left(Me), 50f, 60f);
        }

        static Snake SnakeAhead()
        {
            Climb(9, 0);
            Stand(Jungle);
            // The scout stands at the same point, looking along +z at the tree snake spawned 1.5 m
            // ahead, so the kick, the swing and the thrown stone all meet it.
            Me.data.lookDirection = Vector3.forward;
            Snake snake = MakeSnake(Snakes.Kind.Tree, Jungle + Vector3.forward * 1.5f);
            // One second lets the snake notice the scout before it is struck.
            Frames(4, 0.25f);
            return snake;
        }

        [Fact] // J229: a kick
        public void AKickStunsASnake()
        {
            Snake snake = SnakeAhead();
            int sounds = Snakes.HitSounds;
            Me.refs.grabbing.KickCast();
            Frames(3, 0.1f);
            Assert.Equal("Stunned", State(snake));
            Assert.Equal(sounds + 1, Snakes.HitSounds);
        }

        [Fact] // J229: a swing of the stick
        public void ASwingStunsASnake()
        {
            Snake snake = SnakeAhead();
            Item stick = Hold(StickItem.PrefabName);
            // A second passes before the swing so the stick is ready to use.
            Frames(2, 0.5f);
            stick.StartUsePrimary();
            Frames(6, 0.1f);
            Assert.Equal("Stunned", State(snake));
        }

        [Fact] // J229: a thrown stone hits it and breaks
        public void AThrownStoneStunsASnake()
        {
            Snake snake = SnakeAhead();
            // The stone starts half a metre to the snake's left and 0.3 m above its head, and it
            // is marked as thrown by the scout.
            Item stone = PhotonNetwork.InstantiateItemRoom(StoneItem.PrefabName, snake.Head + Vector3.up * 0.3f - Vector3.right * 0.5f, Quaternion.identity, true).GetComponent<Item>();
            stone.lastThrownCharacter = Me;
            int breaks = StoneItem.Breaks;
            // At 25 m/s one 0.02 s step carries the stone 0.5 m to the right, across the head.
            stone.rig.linearVelocity = Vector3.right * 25f;
            EngineLoop.RunFrame(0.02f);
            Frames(1, 0.1f);
            Assert.Equal("Stunned", State(snake));
            Assert.Equal(breaks + 1, StoneItem.Breaks);
        }

        [Fact] // a scene change ends the venom and the paralysis
        public void ASceneChangeEndsTheVenom()
        {
            Climb(9);
            Snakes.Bitten(Me, Snakes.Kind.Ground);
            Snakes.Bitten(Me, Snakes.Kind.Tree);
            Frames(2, 1f);
            // Two seconds after a tree bite a collapse is already scheduled.
            Assert.True(SnakeParalysis.NextCollapseIn > 0f);
            float given = Snakes.PoisonGiven;
            // Reloading the scene must end both effects: the poison given stops rising and no
            // further collapse is due.
            Climb(9);
            Frames(3, 1f);
            Assert.Equal(given, Snakes.PoisonGiven);
            Assert.Equal(0f, SnakeParalysis.NextCollapseIn);
        }

        [Fact] // J230: Fall(4 x Strength) now and then, for 120 x Strength s
        public void ParalysisCollapsesNowAndThenUntilItWearsOff()
        {
            Climb(9);
            // fixedDeltaTime is global engine state, so it is saved here and restored in the
            // finally for the tests that follow.
            float step = Time.fixedDeltaTime;
            try
            {
                Time.fixedDeltaTime = 0.5f;
                Snakes.Bitten(Me, Snakes.Kind.Tree);
                Frames(1, 0.5f);
                // Paralysis lasts 120 times Strength; at ascent 9 that is 60 s, and after the
                // first half-second frame 59 to 60 s remain.
                Assert.InRange(SnakeParalysis.Left(Me), 59f, 60f);
                int collapses = 0;
                // Each collapse is Fall(4 × 0.5) = 2 s, so a fall time above 1.5 s marks one; the
                // 16 s window must see one or two.
                for (int i = 0; i < 16; i++) { Frames(1, 1f); if (Me.data.fallSeconds > 1.5f) collapses++; }
                Assert.InRange(collapses, 1, 2);
                // Nine 5 s frames bring the total to 61.5 s, past the 60 s the paralysis lasts, so
                // it must be over and nothing left scheduled.
                Frames(9, 5f);
                Assert.Equal(0f, SnakeParalysis.Left(Me));
                Assert.Equal(0f, SnakeParalysis.NextCollapseIn);
            }
            finally { Time.fixedDeltaTime = step; }
        }

        [Theory] // J231: medkit and Cure-All end it, other items don't
        [InlineData("FirstAidKit", true)]
        [InlineData("Cure-All", true)]
        [InlineData("FortifiedMilk", false)]
        public void ParalysisIsCuredByMedicine(string name, bool cures)
        {
            Climb(9);
            Snakes.Bitten(Me, Snakes.Kind.Tree);
            // Each item is held and used straight away; only the cures record their item name as
            // LastCure.
            Hold(name).StartUsePrimary();
            Frames(2, 0.1f);
            Assert.Equal(cures, SnakeParalysis.Left(Me) == 0f);
            if (cures) Assert.Equal(name, SnakeParalysis.LastCure);
        }

        [Fact] // J231: the Remedy Fungus's healing puff
        public void ParalysisIsCuredByAHealingPuff()
        {
            Climb(9);
            Snakes.Bitten(Me, Snakes.Kind.Tree);
            // A Remedy Fungus lands beside the scout and bursts.
            Item fungus = PhotonNetwork.InstantiateItemRoom("HealingPuffShroom", Me.transform.position + Vector3.forward, Quaternion.identity, true).GetComponent<Item>();
            Collider ground = MapHandler.Instance.segments[0].segmentParent.transform.Find("Terrain").GetComponent<Collider>();
            // A 5 m/s landing on the beach terrain makes the fungus burst into its cloud next to
            // the paralysed scout.
            EngineLoop.SendCollision(fungus.gameObject, new Collision(ground, Vector3.down * 5f));
            Frames(2, 0.1f);
            Assert.Equal(0f, SnakeParalysis.Left(Me));
            Assert.Equal("Remedy Fungus cloud", SnakeParalysis.LastCure);
        }

        [Fact] // J231: a healing dart that hits the scout
        public void ParalysisIsCuredByAHealingDart()
        {
            Climb(9);
            Snakes.Bitten(Me, Snakes.Kind.Tree);
            // A mate three metres off shoots the scout with the healing blowgun.
            Character me = Me, mate = CharacterSpawner.CreateScout("Mate", me.transform.position + Vector3.forward * 3f);
            // The local and observed character are set back to the first scout, so Me still names
            // the one who was bitten.
            Character.localCharacter = Character.observedCharacter = me;
            // The mate aims straight at the scout's centre, so the dart hits without any aiming
            // code.
            mate.data.lookDirection = (me.Center - mate.Center).normalized;
            mate.refs.items.SpawnItemInHand("HealingDart");
            mate.data.currentItem.StartUsePrimary();
            Frames(2, 0.1f);
            Assert.Equal(0f, SnakeParalysis.Left(Me));
            Assert.Equal("HealingDart", SnakeParalysis.LastCure);
        }

        [Fact] // J232
        public void ParalysisShowsItsTimeBesideTheStaminaBar()
        {
            Climb(9);
            Snakes.Bitten(Me, Snakes.Kind.Tree);
            Frames(1, 0.1f);
            Assert.True(SnakeParalysis.IconShowing);
            // Sixty seconds of paralysis are shown as minutes and seconds, 1:00.
            Assert.Equal("1:00", SnakeParalysis.IconText);
            // The paralysis icon sits where the Climbing Chalk puts its status icon.
            Assert.Equal(ClimbingChalkItem.StatusIconPosition, SnakeParalysis.IconPosition);
            using (Set(Plugin.EffectIcons, false))
            {
                Frames(1, 0.1f);
                Assert.False(SnakeParalysis.IconShowing);
            }
        }

        // ---- goats ----

        static Goat MakeGoat(Vector3 at)
            => PhotonNetwork.InstantiateRoomObject(Goats.PrefabName, at, Quaternion.identity, 0, new object[] { at, 0, false }).GetComponent<Goat>();

        [Fact] // J233
        public void TheGoatTemplateIsInThePool()
        {
            Host.Start();
            Host.Frames();
            GameObject goat = ModItems.GamePool().ResourceCache[Goats.PrefabName];
            Assert.False(goat.activeInHierarchy);
            Assert.Contains(goat.GetComponent<Goat>(), goat.GetComponent<PhotonView>().ObservedComponents);
            Assert.True(goat.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact] // J234: the groups 25 m apart
        public void GoatsLiveInTheAlpsAloneOrInPairs()
        {
            Climb(9, 0);
            int mark = Host.Mark();
            StandInGame.EnterSegment(2);
            Assert.NotNull(MapHandler.Instance.segments[2].segmentParent.transform.Find("UltimateAscent Goat Spawner"));
            Assert.Contains(Host.LogSince(mark), l => l.Contains("New mobs: 15 mountain goats in Snow_Segment"));
            var goats = Goats.All.Where(g => g != null).ToList();
            Assert.Equal(15, goats.Count);
            // Goats with PairKey 0 each get their own negative key, so they form groups of one;
            // paired goats share their key, and no group may hold more than two.
            Assert.All(goats.GroupBy(g => g.PairKey == 0 ? -goats.IndexOf(g) - 1 : g.PairKey), g => Assert.InRange(g.Count(), 1, 2));
            // Only group leaders (not followers) are held 25 m apart, measured between their
            // homes.
            Apart(25f, goats.Where(g => !g.Follower).Select(g => g.Home));
        }

        [Theory] // J235: a scout seen within 20 m is charged on a roll under 0.25
        [InlineData(0.1f, true)]
        [InlineData(0.3f, false)]
        public void AGoatChargesAQuarterOfTheTime(float roll, bool charges)
        {
            Climb(9, 0);
            // Twelve metres is inside the 20 m at which a goat sees a scout.
            Stand(Alps + Vector3.forward * 12f);
            int charged = Goats.Charges, bleats = Goats.ChargeBleats, decided = Goats.DecidedAt.Count;
            // The next roll is forced so the charge decision is known in advance: 0.1 is under
            // 0.25 and charges, 0.3 is not and does not.
            Goats.NextRoll = roll;
            Goat goat = MakeGoat(Alps);
            Frames(12, 0.1f);
            // The goat decides once in the 1.2 s, whatever the roll.
            Assert.Equal(decided + 1, Goats.DecidedAt.Count);
            Assert.Equal(charges ? (charged + 1, bleats + 1) : (charged, bleats), (Goats.Charges, Goats.ChargeBleats));
        }

        [Fact] // J235: it roams on its hooves, leaps and lands, and bleats
        public void AGoatRoamsLeapsAndBleats()
        {
            Climb(9, 0);
            Stand(Alps + Vector3.right * 30f);
            Goat goat = MakeGoat(Alps);
            // An unaware goat does not react to the scout 30 m off, so its movement comes only
            // from the calls below.
            goat.Unaware = true;
            Frames(1, 0.1f);
            goat.RoamTo(Alps + Vector3.forward * 10f);
            Frames(10, 0.1f);
            // Over one second of roaming the feet must have moved more than 0.5 m toward the point
            // 10 m ahead.
            Assert.True(goat.Feet.z > Alps.z + 0.5f);
            Assert.True(goat.HoofLoudness > 0f);
            int landings = Goats.Landings, heard = Goats.BleatsHeard;
            // The leap is sent as an RPC to all clients, from the goat's feet to 2 m ahead; one
            // landing is expected within the second that follows.
            goat.photonView.RPC("RPC_Leap", RpcTarget.All, goat.Feet, goat.Feet + Vector3.forward * 2f, 0.6f, 0.4f);
            goat.BleatSoon();
            Frames(10, 0.1f);
            Assert.Equal(landings + 1, Goats.Landings);
            Assert.Equal(heard + 1, Goats.BleatsHeard);
        }

        [Fact] // J236
        public void AGoatsRamKnocksDownInjuresAndThrows()
        {
            Climb(9, 0);
            Stand(Alps + Vector3.forward * 6f);
            // A forced roll of 0 is below every threshold, so this goat always charges.
            Goats.NextRoll = 0f;
            int rams = Goats.RamsTaken;
            Goat goat = MakeGoat(Alps);
            for (int i = 0; i < 40 && Goats.RamsTaken == rams; i++) Frames(1, 0.1f);
            Assert.Equal(rams + 1, Goats.RamsTaken);
            // The ram knocks the scout down for 0.8 to 1 s and injures by 0.1.
            Assert.InRange(Me.data.fallSeconds, 0.8f, 1f);
            Assert.Equal(0.1f, Status(S.Injury), 3);
            Assert.Equal("rammed", goat.LastStop);
        }

        [Fact] // J237
        public void AGoatHasAProceduralBody()
        {
            Climb(9, 0);
            Goat goat = MakeGoat(Alps);
            string[] parts = { "Body", "Body/Neck/Head", "Body/Tail" };
            // Checks the body, head, tail and, for each of the four legs, the path down through
            // shin to hoof; every part must carry a mesh with vertices.
            Assert.All(parts.Concat(Enumerable.Range(0, 4).Select(i => $"Body/Leg {i}/Shin {i}/Hoof {i}")),
                p => Assert.True(goat.transform.Find(p).GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
            // The body renderer holds one material for each kind in GoatBody.Kinds.
            Assert.Equal(GoatBody.Kinds, goat.transform.Find("Body").GetComponent<MeshRenderer>().sharedMaterials.Length);
        }

        // ---- zombies and the clown fly trap ----

        [Theory] // J238: from ascent 17 the zombies share the live scouts, within 100 m
        [InlineData(17, 10f, true)]
        [InlineData(17, 150f, false)]
        [InlineData(9, 10f, false)]
        public void ZombiesShareTheScouts(int ascent, float away, bool chaseMe)
        {
            Climb(ascent);
            Vector3 at = Me.Center + Vector3.right * away;
            // Two zombies, a metre apart, spawned the given distance to the scout's right.
            var zombies = new[] { at, at + Vector3.forward }.Select(p => PhotonNetwork.Instantiate("MushroomZombie", p, Quaternion.identity).GetComponent<MushroomZombie>()).ToList();
            int shares = ZombieTargets.Shares;
            Frames(2, 0.5f);
            // At ascent 17 both zombies choose the scout within 100 m; at 150 m, or at ascent 9,
            // neither does.
            Assert.All(zombies, z => Assert.Equal(chaseMe, z.currentTarget == Me));
            // The share counter moves only when sharing is active, from ascent 17 on.
            Assert.Equal(ascent >= 17, ZombieTargets.Shares > shares);
        }

        // The scout walks up to the beach's clown chest and holds interact on it until it opens.
        static void ClownChest()
        {
            // The beach's clown chest is found by its tag among all luggage.
            Luggage chest = Luggage.ALL_LUGGAGE.First(l => l.CompareTag("ClownLuggage"));
            // The chest's next trick is fixed in advance so opening it always does the same thing.
            A21_PainfulLuggage.NextTrick = 4;
            Stand(chest.transform.position - Vector3.forward * 2f);
            // The scout faces the centre of the chest's collider, so the interaction lands on the
            // chest.
            Me.data.lookDirection = (chest.GetComponentInChildren<Collider>().bounds.center - Me.Center).normalized;
            Me.input.interactWasPressed = Me.input.interactIsPressed = true;
            // Interact is held for up to two seconds and stops as soon as the chest is open; it is
            // released afterwards so the press does not leak into the next step.
            for (int i = 0; i < 20 && chest.state != Luggage.LuggageState.Opened; i++) Frames(1, 0.1f);
            Me.input.interactWasPressed = Me.input.interactIsPressed = false;
        }

        [Fact] // J239
        public void TheClownChestGrowsAFlyTrapThatHoldsTheScout()
        {
            Climb(21, 0);
            int shown = ClownFlyTrap.Shown;
            ClownChest();
            Assert.Equal(shown + 1, ClownFlyTrap.Shown);
            Assert.True(Status(S.Web) > 0.025f);
            // Exactly one plant grows, and it is bound to this scout.
            ClownFlyTrapPlant plant = ClownFlyTrap.Plants.Single();
            Assert.Same(Me, plant.Scout);
            Frames(3, 0.1f);
            Assert.True(plant.Holding);
            // Removing the web frees the scout, and within 1.5 s the plant is gone from the list.
            Me.refs.afflictions.SubtractStatus(S.Web, 1f);
            Frames(15, 0.1f);
            Assert.Empty(ClownFlyTrap.Plants);
        }

        [Fact] // J239: no fly trap in the level (the Roots have none)
        public void WithoutAFlyTrapTheClownChestKnocksTheScoutDown()
        {
            Climb(21, 1);
            int paralyses = ClownFlyTrap.Paralyses;
            ClownChest();
            Assert.Equal(paralyses + 1, ClownFlyTrap.Paralyses);
            // With no plant to grow, the chest knocks the scout down for 12 seconds.
            Assert.Equal(12f, Me.data.fallSeconds, 1);
        }

        // ---- placement ----

        [Fact] // half on the climb, the rest on the way to it, what the way has no room for back on the climb
        public void PlacementSplitsTheClimbFromTheWayAndKeepsApart()
        {
            var found = new List<(Vector3 At, float Share)>();
            // Ten found points run up the climb at 10 m apart, with shares from 0.5 to 0.95.
            for (int i = 0; i < 10; i++) found.Add((new Vector3(0f, 30f + i, 10f * i), 0.5f + i * 0.05f));
            found.Add((new Vector3(0f, 0f, 0f), 0f));
            // Two more points on the way, with shares 0 and 0.05, lie only 1 m apart.
            found.Add((new Vector3(0f, 0f, 1f), 0.05f));
            // Six are wanted: half (3) go on the climb and 3 on the way, but the way's two points
            // are closer than 5 m, so only one fits there and the two left over go back to the
            // climb, which gives 5 on the climb.
            List<Vector3> placed = NewMobs.Place(found, 6, 5f, out int onClimb);
            Assert.Equal(10f, NewMobs.LastClimb.Item1);
            Assert.Equal((6, 5), (placed.Count, onClimb));
            Apart(5f, placed);
            // The first three placed are the climb's half, before the points on the way.
            Assert.Equal(3, placed.TakeWhile(NewMobs.OnTheClimb).Count());
        }
    }
}
