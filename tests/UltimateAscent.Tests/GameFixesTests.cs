/*
 * Tests the UltimateAscent game-behaviour features (numbered J240 to J267) against a simulated
 * engine and network. Each test starts a climb with Host, or an online room with Online, and
 * places scenery with the small helpers below. It then drives time with EngineLoop frames or
 * Host.Frames and checks both game state and static counters on the feature classes. The counters
 * are shared static state and are never reset here. Tests therefore read a counter before acting
 * and assert on its difference, so they do not depend on the order the tests run in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Content;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UltimateAscent.Features.Fixes;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using S = CharacterAfflictions.STATUSTYPE;

namespace UltimateAscent.Tests
{
    // The jobs of "8. Game fixes" (J240-J267) and the rules they rest on.
    public class GameFixesTests
    {
        /// <summary>
        /// The local scout of whatever climb or room is current. Helpers such as Use, Jump and
        /// WearJetpack act on it, so a climb must already be running when they are called.
        /// </summary>
        static Character Me => Character.localCharacter;

        static T Make<T>(string name, Vector3 at, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            // Parenting with worldPositionStays false comes before the position is set, so `at` is
            // always a world position even when a parent is given.
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        static BoxCollider Rock(Vector3 at, Vector3 size)
        {
            var rock = Make<BoxCollider>("Rock", at);
            rock.size = size;
            // The Terrain layer makes the box count as ground and rock to the raycasts and
            // climbing checks. A default-layer box might be ignored by them.
            rock.gameObject.layer = LayerMask.NameToLayer("Terrain");
            return rock;
        }

        /// <summary>
        /// AccessTools.Method also finds non-public methods, which lets tests call engine callbacks
        /// such as OnTriggerEnter that nothing else invokes on the object.
        /// </summary>
        static object Call(object target, string method, params object[] args) => AccessTools.Method(target.GetType(), method).Invoke(target, args);

        /// <summary>
        /// Single throws unless exactly one live component of that type carries the name, so a test
        /// fails at once if the loaded map lacks the object or holds two of them.
        /// </summary>
        static T Found<T>(string name) where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(c => c.name == name);

        // A climb on that map: 0 has the volcano's lava river and the Kiln's lava, 1 the Roots' bounce pad and the Citadel.
        static void ClimbMap(int ascent, int map)
        {
            // Host.Start comes before the map is forced, so the next Climb builds the picked map.
            Host.Start();
            // The finally block restores the day's map even when Climb throws, so a later test
            // never inherits the forced map.
            try { MapPicker.Picked = map; Host.Climb(ascent); }
            finally { MapPicker.Picked = MapPicker.Today; }
        }

        // The item from the database in the scout's hand, used as a player uses it.
        static void Use(string prefab)
        {
            Me.refs.items.SpawnItemInHand(prefab);
            // The primary use starts in the same step as the spawn. The 0.02 s frame then lets the
            // item's effect (placing a stove, building a cannon, firing a bubble) happen before
            // the caller looks for it.
            Me.data.currentItem.StartUsePrimary();
            EngineLoop.RunFrame(0.02f);
        }

        // The player presses jump for a frame: off the ground, a worn jetpack fires.
        static void Jump(float frame = 1f / 60f)
        {
            // Both flags are raised because the movement code may check either the press edge or
            // the held state.
            Me.input.jumpWasPressed = Me.input.jumpIsPressed = true;
            // Clearing the flags in finally stops a thrown frame from leaving jump held for the
            // next test.
            try { EngineLoop.RunFrame(frame); }
            finally { Me.input.jumpWasPressed = Me.input.jumpIsPressed = false; }
        }

        // The engine reports the scout's body touching the surface.
        static void Touch(Component surface) => EngineLoop.SendCollision(surface.gameObject, new Collision(Me.refs.ragdoll.colliderList[0], Vector3.down * 5f));

        // An online room hosted here with a friend's scout in it; `player` is the friend.
        static void Online(int ascent, Action<Character, Character, Photon.Realtime.Player> test)
        {
            // Any earlier room is left first, so the online room starts empty apart from the local
            // scout.
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.StartRoom(online: true);
            GameObject body = null;
            try
            {
                Host.Climb(ascent);
                var player = PhotonNetwork.AddRemotePlayer("Friend");
                // The friend's body is spawned 2 m to the side and 5 m ahead as that remote
                // player's object, so its photonView is owned by `player` rather than by the host.
                body = PhotonNetwork.InstantiateAs(player, "Character", new Vector3(2f, 0.1f, 5f), Quaternion.identity);
                test(Me, body.GetComponent<Character>(), player);
            }
            finally
            {
                // The body is destroyed before the room is left. The friend's scout is then
                // already gone when the default room restarts for the next test.
                if (body != null) Object.Destroy(body);
                PhotonNetwork.LeaveRoom();
                PhotonNetwork.StartRoom();
            }
        }

        // The Citadel's arrow trap, whose line the spike ball swings across.
        static ArrowShooter CitadelTrap()
        {
            // Map 1 is forced at ascent 9, the level the behaviours under test need.
            ClimbMap(9, 1);
            return Found<ArrowShooter>("ArrowTrap");
        }

        // The scout steps into the trap's line, 5 m before it.
        static void IntoLine(ArrowShooter trap) => Me.transform.position += trap.pos + trap.forward * 5f - Me.Center;

        [Fact] // J240
        public void J240_ATrapSetInAWallHoldsItsFireAndHidesItsLineUntilFree()
        {
            var trap = CitadelTrap();
            // A 2 m cube centred on the trap's muzzle buries it, so anything it shoots starts
            // inside rock.
            var wall = Rock(trap.pos, new Vector3(2f, 2f, 2f));
            // 1.1 s lets the trap run at least one firing cycle before the scout arrives, so a
            // held fire is not just a fresh reload.
            EngineLoop.RunFrame(1.1f);
            IntoLine(trap);
            EngineLoop.RunFrame(0.1f);
            // While buried, the aim line stays hidden and empty stays false even with the scout in
            // line.
            Assert.False(trap.lineRenderer.enabled);
            Assert.False(trap.empty);
            // Moving the cube 3 m back leaves its near face 2 m behind the muzzle, which frees the
            // barrel.
            wall.transform.position += Vector3.back * 3f;
            EngineLoop.RunFrame(1.1f);
            Assert.True(trap.lineRenderer.enabled);
            Assert.True(trap.empty);
        }

        [Fact] // J241
        public void J241_ATrapAimedAtASwingingAxeSkipsItsUpdate()
        {
            var trap = CitadelTrap();
            var ball = Found<SwingingAxe>("SpikeBall");
            // The loop waits until the ball's z angle is within 10° of upright, the point where it
            // hangs across the trap's line. One more 0.05 s frame keeps it there for the raycast.
            do EngineLoop.RunFrame(0.05f); while (Mathf.Abs(Mathf.DeltaAngle(0f, ball.transform.localEulerAngles.z)) > 10f);
            EngineLoop.RunFrame(0.05f);
            // The ray from the muzzle must end on the ball's rigidbody. Otherwise the test would
            // not be checking a trap aimed at the axe.
            Assert.True(Physics.Raycast(trap.pos, trap.forward, out var hit, trap.range) && hit.rigidbody.GetComponent<SwingingAxe>() == ball);
            // With only the swinging ball in its line, the trap's state is left as it was; empty
            // is still false.
            Assert.False(trap.empty);
            IntoLine(trap);
            EngineLoop.RunFrame(0.1f);
            // Once the scout stands in the line, the trap updates again and empty turns true.
            Assert.True(trap.empty);
        }

        // The portable stove the scout sets down, lit.
        static Campfire Stove()
        {
            Use("PortableStovetopItem");
            // Only one campfire can carry the portable-stove name, so Single fails if the stove
            // did not appear or two of them did.
            return Campfire.ALL_CAMPFIRES.Single(c => c.nameOverride == "NAME_PORTABLE STOVE");
        }

        [Fact] // J242
        public void J242_ACampfireRefreshesItsSafeZoneWhenItWakesAndWhenItGoesOut()
        {
            Host.Climb(9);
            var fire = Stove();
            Assert.True(fire.safeZone.activeSelf);
            // One second past burnsFor, the stove has burned out. The safe zone must have been
            // refreshed on going out, not only on waking.
            EngineLoop.RunFrame(fire.burnsFor + 1f);
            Assert.False(fire.Lit || fire.safeZone.activeSelf);
        }

        [Fact] // J243
        public void J243_AStackedRushWithoutADrowsyPartnerGetsAnEmptyOne()
        {
            Host.Climb(9);
            Use("Lollipop");
            // Single requires the lollipop to have added exactly one infinite-stamina affliction;
            // the amulet must extend that one rather than add a second.
            var rush = Me.refs.afflictions.afflictionList.OfType<Affliction_InfiniteStamina>().Single();
            (float time, float crash) = (rush.totalTime, rush.drowsyAffliction.totalTime);
            // The amulet radiates a rush without a crash; its use runs through to its status.
            Use("Amulet_Ambition");
            // The rush grows by 10 s while the crash partner keeps its time, so the amulet's rush
            // was merged into the lollipop's and carried no drowsiness of its own.
            Assert.Equal((time + 10f, crash), (rush.totalTime, rush.drowsyAffliction.totalTime));
            // The tolerance works to 3 decimal places, so the status must come out at 0.25 almost
            // exactly.
            Assert.Equal(0.25f, Me.refs.afflictions.GetCurrentStatus(S.InfiniteStamina), 3);
        }

        /// <summary>
        /// Tracing the rows: 35 petrify loses 20 at ascent 9 (leaving 15) and 10 at ascent 17
        /// (leaving 25). Stamina 0.5 gains 0.25 to reach 0.75. At 60 petrify, 40 remains, and
        /// stamina is capped at 1 − 0.40 = 0.6. At 10 petrify the drop stops at 0, and 0.9 + 0.25
        /// is capped at 1.
        /// </summary>
        [Theory] // J244: petrify -20 (-10 at 17), stamina +0.25 up to what petrify leaves, status 12 kept
        [InlineData(9, 35, 0.5f, 15, 0.75f)]
        [InlineData(17, 35, 0.5f, 25, 0.75f)]
        [InlineData(9, 60, 0.5f, 40, 0.6f)]
        [InlineData(9, 10, 0.9f, 0, 1f)]
        public void J244_ACampfireSaveKeepsStatus12AndSettlesPetrifyAndStamina(int ascent, int petrify, float stamina, int petrifyAfter, float staminaAfter)
        {
            Host.Climb(ascent);
            // The array is sized from StatusCount so index 12 and the Injury index both exist,
            // whatever the enum order.
            var statuses = new float[CharacterAfflictions.StatusCount];
            statuses[12] = 0.3f;
            statuses[(int)S.Injury] = 0.5f;
            // Recording under the name "T8" and then reading back through
            // TryCreateFromReconnectData runs the data through the game's save conversion in both
            // directions.
            ReconnectHandler.Record("T8", new ReconnectData { currentStatuses = statuses, petrify = petrify, extraStamina = stamina });
            Assert.True(Peak.Quicksave.PlayerRunData.TryCreateFromReconnectData("T8", true, out var run));
            var saved = run.GetReconnectData();
            Assert.Equal(0.3f, saved.currentStatuses[12]);
            // Injury comes back as 0 while status 12 keeps its 0.3. The save clears the one and
            // keeps the other.
            Assert.Equal(0f, saved.currentStatuses[(int)S.Injury]);
            Assert.Equal(petrifyAfter, saved.petrify);
            Assert.Equal(staminaAfter, saved.extraStamina, 4);
        }

        // The local scout's injury fills his bar: he passes out, and the friend picks him up.
        static void CarriedOff(Character me, Character friend)
        {
            // A full injury bar passes the scout out. The one frame lets that take effect before
            // the friend's interaction, which needs a passed-out scout to carry.
            me.refs.afflictions.AddStatus(S.Injury, 1f);
            Host.Frames(1);
            me.GetComponent<CharacterInteractible>().Interact(friend);
            Assert.True(me.data.isCarried);
        }

        [Fact] // J245
        public void J245_StuckCarriesAreRepaired()
        {
            Online(9, (me, friend, player) =>
            {
                // Both counters are read before anything happens, since the stuck-carry case and
                // the leaver case each add to a different one.
                int freed = CarryFixes.Freed, asked = CarryFixes.DropsAsked;
                // A carry of an awake scout (no player's doing: a carry the game left behind) is dropped.
                friend.photonView.RPC("RPCA_StartCarry", RpcTarget.All, me.photonView);
                EngineLoop.RunFrame(2f);
                // After 2 s the carry still holds: the drop is not immediate. One more 1.1 s frame
                // (3.1 s in all) is enough for it.
                Assert.True(me.data.isCarried);
                EngineLoop.RunFrame(1.1f);
                Assert.False(me.data.isCarried);
                Assert.Null(friend.data.carriedPlayer);
                Assert.Equal(asked + 1, CarryFixes.DropsAsked);
                // The friend carrying him leaves the game: the carry is let go.
                CarriedOff(me, friend);
                // Removing the friend as a player leaves his carry with no one on the other end.
                // Two frames of 1.1 s give the watcher time to notice and let the scout go.
                PhotonNetwork.RemovePlayer(player);
                EngineLoop.RunFrames(2, 1.1f);
                Assert.False(me.data.isCarried);
                Assert.Equal(freed + 1, CarryFixes.Freed);
            });
        }

        [Fact] // J246
        public void J246_TheFogWallIsNoGroundAndNoHold()
        {
            Host.Climb(9);
            // The collider of the first segment's next wall is the fog wall at the scout's way out
            // of the first area.
            var fog = MapHandler.Instance.segments[0].wallNext.GetComponent<Collider>();
            int ground = ClimbFixes.GroundRefused, grabs = ClimbFixes.GrabsRefused;
            // The scout walks into the fog wall: it does not ground him, nor can he take hold of a rock behind it.
            Me.transform.position = new Vector3(0f, 0.1f, 300f);
            // The collision is sent to the hip bone with the fog collider as the other body, the
            // way a walk into the wall would arrive.
            EngineLoop.SendCollision(Me.GetBodypartRig(BodypartType.Hip).gameObject, new Collision(fog, Vector3.down));
            Assert.False(Me.data.isGrounded);
            Rock(new Vector3(0f, 1.5f, 301.5f), new Vector3(2f, 3f, 1f));
            // The grab reaches 3 m forward to a rock behind the fog, at z 301.5 against the wall
            // plane near z 300, and the grab is refused.
            Me.refs.climbing.TryToStartWallClimb(true, Vector3.forward, false, 3f);
            Assert.False(Me.data.isClimbing);
            // He climbs a rock round the wall's end, then along it into the wall: there the rock is out of reach.
            Me.transform.position = new Vector3(62.5f, 2f, 300.3f);
            // This 10 m wide rock runs from x 56 to 66, so the scout at x 62.5 starts his climb
            // beside the wall's end.
            Rock(new Vector3(61f, 5f, 301.3f), new Vector3(10f, 10f, 1f));
            Me.refs.climbing.TryToStartWallClimb(true, Vector3.forward, false, 3f);
            Assert.True(Me.data.isClimbing);
            Me.input.movementInput = new Vector2(-1f, 0f);
            // Moving left for a 2 s frame carries him along the rock into the fog wall, and the
            // hold is lost there. The input is cleared in finally so it does not leak into later
            // frames.
            try { EngineLoop.RunFrame(2f); }
            finally { Me.input.movementInput = Vector2.zero; }
            Assert.False(Me.data.isClimbing);
            // The ground was refused once. Grabs were refused twice: the direct grab behind the
            // fog and the hold lost while moving along the rock.
            Assert.Equal((ground + 1, grabs + 2), (ClimbFixes.GroundRefused, ClimbFixes.GrabsRefused));
        }

        [Fact] // J247: lava known by its river (the volcano's) and by its name (the Kiln's)
        public void J247_ALavaBounceGivesNoStaminaBack()
        {
            ClimbMap(9, 0);
            // Using 0.5 stamina first leaves room for any stamina given back by a bounce to show
            // as a rise.
            Me.UseStamina(0.5f);
            float stamina = Me.data.currentStamina;
            foreach (var lava in new[] { Found<CollisionModifier>("River"), Found<CollisionModifier>("Lava") })
            {
                Touch(lava);
                // The modifier's staminaBackOnBounce is read after the touch, so the touch itself
                // must have set it to zero for both kinds of lava.
                Assert.Equal(0f, lava.staminaBackOnBounce);
            }
            Assert.Equal(stamina, Me.data.currentStamina, 4);
        }

        [Fact] // J248
        public void J248_AScoutCarriedByACondorLetsGoOfRopesAndVines()
        {
            Host.Climb(9);
            // The rope is placed 1 m ahead of the scout's centre, within reach. Its first
            // RopeSegment child is the piece he takes hold of.
            var segment = PhotonNetwork.Instantiate("Rope", Me.Center + Vector3.forward, Quaternion.identity).GetComponentInChildren<RopeSegment>();
            var vine = Object.FindAnyObjectByType<JungleVine>();
            segment.Interact(Me);
            Assert.True(Me.data.isRopeClimbing);
            int let = ClimbFixes.CondorLetGo;
            // Setting carrierCondor marks the scout as carried, with the condor placed 3 m above
            // him. One frame later the rope hold is released.
            Me.data.carrierCondor = Make<Condor>("Condor", Me.Center + Vector3.up * 3f);
            Host.Frames(1);
            Assert.False(Me.data.isRopeClimbing);
            Assert.Equal(let + 1, ClimbFixes.CondorLetGo);
            // Both new grabs must fail while the condor still holds him. The CondorLetGo counter
            // only records the release, not these refusals.
            segment.Interact(Me);
            vine.Interact(Me);
            Assert.False(Me.data.isRopeClimbing || Me.data.isVineClimbing);
        }

        [Fact] // J249
        public void J249_AStuckScoutRegeneratesOnlyGroundedOrWebbed()
        {
            Host.Climb(9);
            // He jumps and sticks in the air (stand-in bodies do not fall), tired.
            Jump();
            // The stamina is used after the jump, so the airborne state is already set when
            // regeneration would start.
            Me.UseStamina(0.7f);
            float stamina = Me.data.currentStamina;
            EngineLoop.RunFrame(1.5f);
            // 1.5 s in the air without ground or web changes stamina by less than 0.0001.
            Assert.Equal(stamina, Me.data.currentStamina, 4);
            Me.refs.afflictions.AddStatus(S.Web, 0.1f);
            EngineLoop.RunFrame(0.5f);
            // Webbed, he regains more than 0.05 within half a second.
            Assert.True(Me.data.currentStamina > stamina + 0.05f);
        }

        [Fact] // J250
        public void J250_AClientsWarpGoesThroughTheHostWhichWarpsOnlyTheSendersScout()
        {
            Online(9, (me, friend, player) =>
            {
                int passed = HostWarps.Passed, made = HostWarps.MadeForOthers;
                Vector3 to = me.transform.position + Vector3.forward * 10f;
                // The event arrives from the friend's actor number and asks to warp the friend's
                // own view to `to`, so the host carries it out.
                PhotonNetwork.ReceiveEvent(Net.EventCode, new object[] { "warp", friend.photonView.ViewID, to, true }, player.ActorNumber);
                Assert.Equal(to, friend.transform.position);
                // The same sender now names the host's scout. The warp is refused, and only the
                // MadeForOthers count goes up.
                PhotonNetwork.ReceiveEvent(Net.EventCode, new object[] { "warp", me.photonView.ViewID, to, true }, player.ActorNumber);
                Assert.NotEqual(to, me.transform.position);
                Assert.Equal(made + 1, HostWarps.MadeForOthers);
                // A client now (the stand-in's client spawns no items to warp with: the game's call is made here).
                PhotonNetwork.SetMasterClient(player);
                me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, to, true);
                Assert.NotEqual(to, me.transform.position);
                Assert.Equal(passed + 1, HostWarps.Passed);
                var (code, content, options) = PhotonNetwork.Raised.Last();
                // The raised event carries the same four values as a client's request: tag, view
                // ID, target and flag. It goes only to the new master's actor number.
                Assert.Equal(new object[] { "warp", me.photonView.ViewID, to, true }, (object[])content);
                Assert.Equal(new[] { player.ActorNumber }, options.TargetActors);
            });
        }
        [Fact] // J251
        public void J251_DropsStopShortOfAWallAndApartFromEachOther()
        {
            Host.Climb(9);
            // A 4×4 m slab 0.2 m thick sits 1.5 m ahead, so its near face is at 1.4 m, between the
            // scout and the 3 m drop point.
            Rock(Me.Center + Vector3.forward * 1.5f, new Vector3(4f, 4f, 0.2f));
            var stone = Resources.Load<GameObject>("0_Items/Stone").GetComponent<Item>();
            int moved = ItemFixes.DropsMoved;
            for (byte i = 0; i < 2; i++)
            {
                // The same stone prefab is put into slots 0 and 1 in turn, and each is dropped
                // toward the same spot beyond the wall.
                Me.player.itemSlots[i].SetItem(stone, null);
                Me.refs.items.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, i, Me.Center + Vector3.forward * 3f);
            }
            // Each landing is measured as its z distance ahead of the scout's centre, oldest
            // first.
            var landed = Me.refs.items.droppedItems.TakeLast(2).Select(v => v.transform.position.z - Me.Center.z).ToArray();
            // 1.23 m stops the first stone short of the face at 1.4 m. The second lands at least
            // 0.25 m nearer to the scout, so the two drops are kept apart.
            Assert.Equal(1.23f, landed[0], 3);
            Assert.True(landed[0] - landed[1] >= 0.25f);
            Assert.Equal(moved + 2, ItemFixes.DropsMoved);
        }

        static T Made<T>(string name, Vector3 at, params Type[] before) where T : Component
        {
            var go = new GameObject(name);
            // The object stays inactive while components are added. Unity defers Awake until
            // activation, so the types in `before` already exist when T's Awake and OnEnable run.
            go.SetActive(false);
            go.transform.position = at;
            foreach (var type in before) go.AddComponent(type);
            var made = go.AddComponent<T>();
            go.SetActive(true);
            return made;
        }

        [Fact] // J252
        public void J252_DynamiteBlowsOnlyOnce()
        {
            Host.Climb(9);
            var dynamite = PhotonNetwork.Instantiate("0_Items/Dynamite", Me.Center + Vector3.forward * 3f, Quaternion.identity).GetComponent<Dynamite>();
            GameObject blast = dynamite.explosionPrefab;
            // Blasts are counted by clones of the explosion prefab's name, including inactive
            // ones, since FindObjectsOfTypeAll also returns those.
            int Blasts() => Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == blast.name + "(Clone)");
            int repeats = ItemFixes.RepeatBlasts, blasts = Blasts();
            // Three ways of exploding are tried in a row: the networked RPC, the cooking path and
            // a direct call. Only the first may make a blast, and the other two each add one to
            // RepeatBlasts.
            dynamite.photonView.RPC("RPC_Explode", RpcTarget.All);
            dynamite.GetComponent<ItemCooking>().CookingExplodeImpl();
            dynamite.RPC_Explode();
            Assert.Equal(blasts + 1, Blasts());
            // The cooking component's explosion prefab is still the dynamite's own, so blocking
            // the repeats did not work by clearing it.
            Assert.Same(blast, dynamite.GetComponent<ItemCooking>().explosionPrefab);
            Assert.False(dynamite.gameObject.activeSelf);
            Assert.Equal(repeats + 2, ItemFixes.RepeatBlasts);
        }

        [Fact] // J253
        public void J253_ACheckpointFlagCatchesAnInvincibleScout()
        {
            Host.Climb(9);
            var flag = Make<CheckpointFlag>("Flag", Me.transform.position + Vector3.forward * 20f);
            // The flag is owned by the local scout and given an empty status array, as the
            // checkpoint needs one to restore from.
            flag.owner = Me;
            flag.statuses = new float[CharacterAfflictions.StatusCount];
            Use("FortifiedMilk");
            Assert.True(Me.data.isInvincible);
            int flags = ItemFixes.FlagsPastInvincibility;
            // Passing out while invincible goes to the flag instead. He ends at the flag's
            // position, 20 m ahead, and is not passed out.
            Me.PassOutInstantly();
            Assert.False(Me.data.passedOut);
            Assert.Equal(flag.transform.position, Me.transform.position);
            Assert.Equal(flags + 1, ItemFixes.FlagsPastInvincibility);
        }

        static TiedBalloon Balloon(Vector3 at, Character owner = null)
        {
            // Made adds the PhotonView and Rigidbody before TiedBalloon, so its Awake finds both.
            // rb is then assigned by hand.
            var balloon = Made<TiedBalloon>("Balloon", at, typeof(PhotonView), typeof(Rigidbody));
            balloon.rb = balloon.GetComponent<Rigidbody>();
            (owner ?? Me).refs.balloons.tiedBalloons.Add(balloon);
            return balloon;
        }

        static Lava Pool(Vector3 at)
        {
            var go = new GameObject("LavaPool");
            go.transform.position = at;
            // A 4×1×4 scale makes a flat pool about 4 m wide, so a balloon 0.2 m below the centre
            // is inside it.
            go.transform.localScale = new Vector3(4f, 1f, 4f);
            return go.AddComponent<Lava>();
        }

        static AOE Blast(Vector3 at, float itemKnockback = 1f, float knockback = 10f)
        {
            var aoe = Make<AOE>("Blast", at);
            // Turning off explodeOnStart before Explode means the blast happens once, at the
            // moment of this call, with the knockback values set here.
            aoe.explodeOnStart = false;
            aoe.knockback = knockback;
            aoe.itemKnockbackMultiplier = itemKnockback;
            aoe.Explode();
            return aoe;
        }

        [Fact] // J254
        public void J254_BalloonsPopInLavaAndInBlasts()
        {
            Host.Climb(9);
            var pool = Pool(Me.Center + Vector3.right * 10f);
            int popped = ItemFixes.BalloonsPopped;
            var blasted = Balloon(Me.Center + Vector3.up);
            // A blast at the scout's centre reaches the balloon 1 m above him.
            Blast(Me.Center);
            Assert.Equal("blast", ItemFixes.LastPop);
            var touched = Balloon(Me.Center + Vector3.up * 20f);
            // The balloon skin is a child of the second balloon, 20 m up, and points back to it
            // through tiedBalloon, so a collision on the skin reaches that balloon.
            var skin = Make<TiedBalloonCollision>("BalloonSkin", touched.transform.position, touched.transform);
            skin.tiedBalloon = touched;
            // A collider on an object named "Lava" with a CollisionModifier 1 m above the balloon
            // serves as the lava it touches.
            var lava = Make<CollisionModifier>("Lava", Me.Center + Vector3.up * 21f).gameObject.AddComponent<BoxCollider>();
            EngineLoop.SendCollision(skin.gameObject, new Collision(lava, Vector3.zero));
            // The third balloon hangs inside the pool, and one frame passes for the pool to act on
            // it.
            var dipped = Balloon(pool.transform.position + Vector3.down * 0.2f);
            EngineLoop.RunFrame(0.02f);
            Assert.Equal("lava", ItemFixes.LastPop);
            Assert.Equal(popped + 3, ItemFixes.BalloonsPopped);
            // Unity's overloaded == reports destroyed objects as null, so all three balloons were
            // destroyed.
            Assert.True(blasted == null && touched == null && dipped == null);
        }

        [Fact] // J255
        public void J255_NoJetpackWhileKnockedDownAndAPushScaledByControlAndFrameTime()
        {
            Host.Climb(9);
            WearJetpack();
            var movement = Me.refs.movement;
            int held = LaunchFixes.JetpackHeld;
            // Knocked down, he fires the jetpack in vain; a moment after he is up, with half his control back, it pushes.
            Me.Fall(0.5f);
            Jump();
            Assert.Equal(held + 1, LaunchFixes.JetpackHeld);
            // After one second he is up with half his control, and the next jump uses a 1/30 s
            // frame.
            EngineLoop.RunFrame(1f);
            Jump(1f / 30f);
            // The expected push is 25 × current control × frame time ÷ fixed step. At half control
            // that is 12.5 × (1/30) ÷ fixedDeltaTime.
            float pushed = 25f * Me.data.currentRagdollControll * (1f / 30f) / Time.fixedDeltaTime;
            Assert.Equal(pushed, movement.jetpackForce, 3);
            // The torso receives the push times one fixed step, so the per-frame force on its y
            // axis is 25 × control × (1/30).
            Assert.Equal(pushed * Time.fixedDeltaTime, Me.GetBodypart(BodypartType.Torso).forcesToAdd.y, 3);
        }

        /// <summary>
        /// Putting the jetpack in the backpack slot is what wearing it means here. The item is set
        /// with no data.
        /// </summary>
        static void WearJetpack() => Me.player.backpackSlot.SetItem(Resources.Load<GameObject>("0_Items/Jetpack").GetComponent<Item>(), null);

        // The scout fires the anti-zooka where he stands; its bubble takes him in (a trigger: no engine entry, told by hand).
        static Peak.AntiSphere Bubble()
        {
            // The bubbles present before firing are recorded, so Except finds only the new one.
            var before = Object.FindObjectsByType<Peak.AntiSphere>(FindObjectsSortMode.None);
            Use("AntiZooka");
            var bubble = Object.FindObjectsByType<Peak.AntiSphere>(FindObjectsSortMode.None).Except(before).Single();
            // The trigger entry is called by hand with the scout's first ragdoll collider, since
            // triggers get no collision from the engine.
            Call(bubble, "OnTriggerEnter", Me.refs.ragdoll.colliderList[0]);
            return bubble;
        }

        [Fact] // J256
        public void J256_OneAntiZookaBubbleLiftsAScoutAndOnlyOnceOutOfItsSphere()
        {
            Host.Climb(9);
            // Two bubbles take in the scout, one after the other, at the same spot.
            var bubbles = new[] { Bubble(), Bubble() };
            // Exit is sent from every bubble. The lift shown next must come from one bubble alone,
            // even with both having had him.
            void Exit() { foreach (var bubble in bubbles) Call(bubble, "OnTriggerExit", Me.refs.ragdoll.colliderList[0]); }
            var torso = Me.GetBodypart(BodypartType.Torso);
            Exit();
            EngineLoop.RunFrame(0.1f);
            // After 0.1 s the torso carries the lift of one bubble, not the sum of two.
            Assert.Equal(bubbles[0].lift, torso.forcesToAdd.y, 3);
            // 20 m forward takes him outside both spheres. A second round of exits then leaves no
            // lift at all.
            Me.transform.position += Vector3.forward * 20f;
            Exit();
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(0f, torso.forcesToAdd.y, 3);
        }

        // The Roots' bounce pad.
        static CollisionModifier RootsPad()
        {
            ClimbMap(9, 1);
            return Found<CollisionModifier>("Bounce");
        }

        [Fact] // J257
        public void J257_ALimpBounceIsCutToUnitLengthAndKeepsItsDrag()
        {
            var pad = RootsPad();
            // Knocked down, up again and not yet back in control, he lands on the pad.
            Me.Fall(1f);
            // 1.3 s after a 1 s fall he is standing but not fully back in control, the limp case.
            EngineLoop.RunFrame(1.3f);
            int eased = LaunchFixes.LimpBouncesEased, kept = LaunchFixes.LimpFlightDragKept;
            Touch(pad);
            // The bounce sets sinceGrounded to exactly 1, so he counts as having just left the
            // ground.
            Assert.Equal(1f, Me.data.sinceGrounded);
            EngineLoop.RunFrame(0.02f);
            var torso = Me.GetBodypart(BodypartType.Torso);
            // The bounce force is cut to length 1 on the y axis, where a scout in control gets the
            // pad's full knockback.
            Assert.Equal(1f, torso.forcesToAdd.y, 4);
            // Drag has no caller in the stand-in (no air): the part's flight is given, and the drag called, by hand.
            torso.Rig.linearVelocity = Vector3.up * 2f;
            // An upward speed of 2 is given before one second of drag is applied by hand.
            torso.Drag(1f);
            // The drag keeps its usual effect on the flight: the speed shrinks to 2 × (1 −
            // fixedDeltaTime).
            Assert.Equal(2f * (1f - Time.fixedDeltaTime), torso.Rig.linearVelocity.y, 4);
            Assert.Equal((eased + 1, kept + 1), (LaunchFixes.LimpBouncesEased, LaunchFixes.LimpFlightDragKept));
        }

        [Fact] // J258
        public void J258_ABackpackFiredFromTheCannonIgnoresTheCrewAtItsTube()
        {
            Host.Climb(9);
            // The scroll builds the cannon 2 m ahead; a backpack and a stone are put in its tube, and the scout lights it.
            Use("ScoutCannonItem");
            var cannon = Object.FindAnyObjectByType<ScoutCannon>();
            // The backpack and the stone are spawned as room items right at the cannon's position,
            // inside its tube.
            var pack = PhotonNetwork.InstantiateItemRoom("Backpack", cannon.transform.position, Quaternion.identity).GetComponent<Item>();
            var stone = PhotonNetwork.InstantiateItemRoom("Stone", cannon.transform.position, Quaternion.identity).GetComponent<Item>();
            int alone = LaunchFixes.BackpacksAlone;
            // The engine's list of ignored collider pairs is read once; it is assumed to be the
            // live list, so it shows pairs added later.
            var ignored = GameUtils.instance.ignoredCollidersCache;
            cannon.Interact(Me);
            // 31 frames of 0.1 s (3.1 s) cover lighting the fuse and the firing.
            EngineLoop.RunFrames(31, 0.1f);
            Assert.Equal(alone + 1, LaunchFixes.BackpacksAlone);
            // One ignored pair joins the scout's collider with the backpack's, so the pack flies
            // past the crew at the tube.
            Assert.Contains(ignored, p => p.colliderA.GetComponentInParent<Character>() == Me && p.colliderB.GetComponentInParent<Item>() == pack);
            // The stone gets no such pair. Only the backpack fired alone is treated this way.
            Assert.DoesNotContain(ignored, p => p.colliderB.GetComponentInParent<Item>() == stone);
        }

        static RopeAnchorWithRope AirportAnchor()
        {
            Host.Start();
            // Booting the game's start level, rather than climbing, gives the airport scene with
            // its anchored rope. One frame lets it spawn.
            StandInGame.Boot();
            EngineLoop.RunFrame();
            return Object.FindAnyObjectByType<RopeAnchorWithRope>();
        }

        [Fact] // J259
        public void J259_TheHostPutsBackAnAirportRopeThatWentMissing()
        {
            var anchor = AirportAnchor();
            Assert.NotNull(anchor.rope);
            int put = RopeFixes.PutUpAgain;
            // The rope is destroyed through the network, as if it were lost in play. Three frames
            // of 1.1 s give the host time to see the gap and hang a new one.
            PhotonNetwork.Destroy(anchor.rope.gameObject);
            EngineLoop.RunFrames(3, 1.1f);
            Assert.NotNull(anchor.rope);
            Assert.Equal(put + 1, RopeFixes.PutUpAgain);
        }

        [Fact] // J260
        public void J260_RopesOutliveAHostChangeAndTheirMakersLeaving()
        {
            Online(9, (me, friend, player) =>
            {
                var rope = PhotonNetwork.Instantiate("Rope", me.Center + Vector3.forward, Quaternion.identity).GetComponent<Rope>();
                // Both the owner and the creator are set to the friend, and the rope is marked
                // anchored. That is the case kept across host changes and after its maker leaves.
                rope.photonView.OwnerActorNr = rope.photonView.CreatorActorNr = player.ActorNumber;
                rope.attachmenState = Rope.ATTACHMENT.Anchored;
                int kept = RopeFixes.KeptAtHostChange, left = RopeFixes.KeptAfterLeaving;
                PhotonNetwork.SetMasterClient(player);
                // Mastership passes to the friend and back again. Each change counts once, for 2
                // in all, and neither marks the creator as gone.
                PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
                Assert.False(rope.creatorLeft);
                Assert.Equal(kept + 2, RopeFixes.KeptAtHostChange);
                PhotonNetwork.RemovePlayer(player);
                EngineLoop.RunFrame();
                // After the friend leaves, the anchored rope survives and is flagged creatorLeft.
                Assert.True(rope != null && rope.creatorLeft);
                Assert.Equal(left + 1, RopeFixes.KeptAfterLeaving);
                var sent = new List<Transform> { Make<Transform>("Sent", rope.transform.position), Make<Transform>("Sent", rope.transform.position) };
                // The private remoteColliderSegments field gets two transforms. A rope whose maker
                // has left must report those as its segments and give their count.
                Traverse.Create(rope).Field("remoteColliderSegments").SetValue(sent);
                Assert.Same(sent, rope.GetRopeSegments());
                Assert.Equal(2, rope.SegmentCount);
            });
        }

        [Fact] // J261
        public void J261_AnAnchorWithARopeGivesThatOneBack()
        {
            var anchor = AirportAnchor();
            var rope = anchor.rope;
            // SpawnRope on an anchor that already holds a rope returns that same rope.
            Assert.Same(rope, anchor.SpawnRope());
            EngineLoop.RunFrame();
            // After one frame a single Rope exists, so no second rope was made as a side effect.
            Assert.Single(Object.FindObjectsByType<Rope>(FindObjectsSortMode.None));
        }

        // The level's Scoutmaster, come to that place.
        static Scoutmaster Scoutmaster(Vector3 at)
        {
            var sm = Object.FindAnyObjectByType<Scoutmaster>();
            // The level's one Scoutmaster is moved, not spawned. FindAnyObjectByType picks up
            // whichever instance the level has.
            sm.transform.position = at;
            return sm;
        }

        // The scout hammers a piton into a rock before him: a handle to hold.
        static ClimbHandle Piton()
        {
            // The slab 1.5 m ahead is where the spike is driven in.
            Rock(Me.Center + Vector3.forward * 1.5f, new Vector3(4f, 4f, 0.2f));
            Me.refs.items.SpawnItemInHand("ClimbingSpike");
            Me.input.usePrimaryIsPressed = Me.input.usePrimaryWasPressed = true;
            // Primary use is held for one frame. The flags are cleared in finally so they do not
            // stay pressed.
            try { Host.Frames(1); }
            finally { Me.input.usePrimaryIsPressed = Me.input.usePrimaryWasPressed = false; }
            return Object.FindAnyObjectByType<ClimbHandle>();
        }

        [Fact] // J262
        public void J262_TheScoutmastersGrabPullsYouOffHoldsAndKeepsYouOff()
        {
            Host.Climb(9);
            var handle = Piton();
            var segment = PhotonNetwork.Instantiate("Rope", Me.Center + Vector3.back, Quaternion.identity).GetComponentInChildren<RopeSegment>();
            // He takes the piton and then the rope segment 1 m behind. The assertions after the
            // bugle cover either hold.
            handle.Interact(Me);
            segment.Interact(Me);
            // The Scoutmaster stands 1 m behind the scout, close enough to grab him at once when
            // the bugle calls.
            var sm = Scoutmaster(Me.transform.position + Vector3.back);
            int pulled = ScoutmasterFixes.PulledOff, refused = ScoutmasterFixes.HoldsRefused;
            // The bugle calls him; he is at hand and takes hold of the bugler.
            Use("Bugle");
            Host.Frames(1);
            // After one frame the grab has pulled him off both kinds of hold.
            Assert.False(Me.data.currentClimbHandle != null || Me.data.isRopeClimbing);
            handle.Interact(Me);
            segment.Interact(Me);
            Assert.False(Me.data.currentClimbHandle != null || Me.data.isRopeClimbing);
            // One pull-off, and both new grabs refused while held: 2 refusals in all.
            Assert.Equal((pulled + 1, refused + 2), (ScoutmasterFixes.PulledOff, ScoutmasterFixes.HoldsRefused));
        }

        [Fact] // J263
        public void J263_AThrowWhoseHeldScoutIsLostEndsCleanly()
        {
            Online(9, (me, friend, player) =>
            {
                // He comes for the friend (his own choice of straggler) and takes hold of him; the friend leaves the game.
                var sm = Scoutmaster(friend.transform.position + Vector3.back);
                // The friend is named as the target directly. One frame later the Scoutmaster is
                // throwing him and is the friend's grabber.
                sm.SetCurrentTarget(friend);
                Host.Frames(1);
                Assert.True(sm.isThrowing);
                Assert.Same(sm.character, friend.data.grabbingPlayer);
                int ended = ScoutmasterFixes.ThrowsEnded;
                PhotonNetwork.RemovePlayer(player);
                // Two frames of 0.6 s after the friend leaves, the throw has ended and the
                // Scoutmaster rests for 2 s.
                EngineLoop.RunFrames(2, 0.6f);
                Assert.False(sm.isThrowing);
                Assert.Equal(2f, sm.chillForSeconds);
                Assert.Equal(ended + 1, ScoutmasterFixes.ThrowsEnded);
            });
        }

        [Fact] // J264
        public void J264_TheScoutmasterTurnsTheShortWayAndNotToPointsUnderHisHead()
        {
            Host.Climb(9);
            var sm = Scoutmaster(Me.transform.position + Vector3.back * 10f);
            // Called by the bugle he chases the scout, who goes round behind him and then under his head.
            Use("Bugle");
            float Chased(Vector3 at)
            {
                Me.transform.position = at;
                Host.Frames(1);
                // lookValues.x is the Scoutmaster's yaw after chasing the scout for one frame.
                return sm.character.data.lookValues.x;
            }
            Vector3 Behind(float yaw) => sm.transform.position + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 10f;
            // The first chase, at −170° around him, sets a yaw near −170. The move to +170° is
            // then 20° further the same way.
            Chased(Behind(-170f));
            // Turning the short way from about −170 toward 170 reads −190, not +170: the yaw runs
            // on past −180 instead of swinging 340° back.
            Assert.Equal(-190f, Chased(Behind(170f)), 0);
            // A point 3 m below the head and only 0.5 m and 0.2 m to the sides is ignored as a
            // look target, so the yaw stays at −190.
            Assert.Equal(-190f, Chased(sm.character.Head + new Vector3(0.5f, -3f, 0.2f)), 0);
        }

        [Fact] // J265
        public void J265_AWarpArrivalCountsAsJustGrounded()
        {
            Host.Climb(9);
            // Long off the ground, the scout throws a warp fungus at a cliff and arrives before it.
            EngineLoop.RunFrame(5f);
            // Collision is switched back on after the long wait, so the later landing tests see a
            // solid body.
            Me.refs.ragdoll.ToggleCollision(true);
            Assert.True(Me.data.sinceGrounded >= 5f);
            Vector3 at = Me.Center + Vector3.forward * 15f;
            // The cliff is 1 m thick and centred 1.5 m to the right, so its face is at +1. The
            // fungus hits there with the face looking left.
            Hit(WarpItem(), Rock(at + Vector3.right * 1.5f, new Vector3(1f, 6f, 6f)), at + Vector3.right, -Vector3.right);
            // The arrival is exactly `at`, 1 m out from the face along its normal, and
            // sinceGrounded reads 0 at once.
            Assert.Equal(at, Me.transform.position);
            Assert.Equal(0f, Me.data.sinceGrounded);
        }

        // A warp fungus the scout throws, half a second in flight.
        static WarpOnThrow WarpItem()
        {
            // The same fungus is put in the temporary full slot, as throwing from the hand
            // expects.
            ItemDatabase.TryGetItem("WarpFungus", out Item fungus);
            Me.player.tempFullSlot.SetItem(fungus, null);
            Me.refs.items.SpawnItemInHand("WarpFungus");
            // Strength 1 from the hand slot, forward from the centre, then half a second of flight
            // before the thrown item is found as the newest drop.
            Me.refs.items.DropItemRpc(1f, Player.HandSlotID, Me.Center, Vector3.forward, Quaternion.identity, null, false);
            EngineLoop.RunFrame(0.5f);
            return Me.refs.items.droppedItems.Last().GetComponent<WarpOnThrow>();
        }

        // The thrown item hits a wall at the point, whose face looks along the normal.
        static void Hit(WarpOnThrow warp, Collider wall, Vector3 point, Vector3 normal)
            => EngineLoop.SendCollision(warp.gameObject, new Collision(wall, normal * -10f, new ContactPoint(point, normal, null, wall)));

        [Fact] // J266
        public void J266_AWarpLandsWhereTheBodyFitsOrFizzlesAcrossAVoidWall()
        {
            Host.Climb(9);
            Vector3 at = Me.Center;
            // A void wall 10 m to the left, half a metre thick and 10 m tall and deep, stands
            // between the scout and anything beyond it.
            var voidWall = Make<VoidInvisWall>("VoidInvisWall", at + -Vector3.right * 10f);
            voidWall.wall = Make<BoxCollider>("Wall", voidWall.transform.position, voidWall.transform).gameObject;
            voidWall.wall.GetComponent<BoxCollider>().size = new Vector3(0.5f, 10f, 10f);
            int moved = WarpFixes.WarpsMoved, fizzled = WarpFixes.WarpsFizzled;
            var far = Rock(at + new Vector3(-15.5f, 0f, 0f), new Vector3(1f, 6f, 6f));
            var across = WarpItem();
            // A hit on the far rock at −15 would land beyond the void wall. The warp fizzles, and
            // the scout stays put.
            Hit(across, far, at + new Vector3(-15f, 0f, 0f), Vector3.right);
            Assert.Equal(at, Me.Center);
            Assert.Equal(fizzled + 1, WarpFixes.WarpsFizzled);
            var cliff = Rock(at + new Vector3(5.5f, 0f, 15f), new Vector3(1f, 6f, 6f));
            // A 1 m cube at x +4 fills the spot in front of the cliff face at +5, 15 m ahead.
            Rock(at + new Vector3(4f, 0f, 15f), Vector3.one);
            Hit(WarpItem(), cliff, at + new Vector3(5f, 0f, 15f), -Vector3.right);
            // The 1 m offset along the normal would be x 4, inside the cube. The landing is moved
            // back along the normal to x 3, where the body fits.
            Assert.Equal(at + new Vector3(3f, 0f, 15f), WarpFixes.LastWarp);
            Assert.Equal(WarpFixes.LastWarp, Me.transform.position);
            Assert.Equal(moved + 1, WarpFixes.WarpsMoved);
            Host.Frames(1);
            // The fungus thrown across the void wall is still present a frame later, so a fizzle
            // leaves the item in place.
            Assert.True(across != null);
        }

        [Fact] // J267
        public void J267_ABlastPushesAWarpItemOnceAsAVelocityChange()
        {
            Host.Climb(9);
            Vector3 at = Me.Center + Vector3.forward * 20f;
            // A warp fungus sits 2.5 m right of the blast point and a stone 2.5 m left, at equal
            // distance.
            var warp = PhotonNetwork.InstantiateItemRoom("WarpFungus", at + Vector3.right * 2.5f, Quaternion.identity).GetComponent<Rigidbody>();
            var stone = PhotonNetwork.InstantiateItemRoom("Stone", at + -Vector3.right * 2.5f, Quaternion.identity).GetComponent<Rigidbody>();
            int eased = WarpFixes.BlastsEased;
            // Knockback 10 with an item multiplier of 5, at the point between them.
            Blast(at, 5f);
            // The warp item moves by 10 × 0.5 × fixedDeltaTime: the same 0.5 factor at 2.5 m,
            // without the ×5 multiplier, and applied once as a change in velocity.
            Assert.Equal(10f * 0.5f * Time.fixedDeltaTime, warp.linearVelocity.x, 4);
            // The stone takes the ordinary push: −10 × 0.5 × 5 = −25 on x.
            Assert.Equal(-10f * 0.5f * 5f, stone.linearVelocity.x, 3);
            Assert.Equal(eased + 1, WarpFixes.BlastsEased);
        }
        // ---- the rules the jobs rest on ----

        [Fact] // J240 (and A17_Traps' cut lines): a trap's own body ahead of it is its bore, not a wall
        public void ATrapsOwnBodyIsItsBoreNotAWall()
        {
            var trap = CitadelTrap();
            var housing = Make<BoxCollider>("Housing", trap.pos, trap.transform);
            // The housing is centred 0.95 m ahead and 2.1 m long, so it spans from 0.1 m behind
            // the muzzle to 2.0 m ahead, matching the bore of 2.
            housing.center = new Vector3(0f, 0f, 0.95f);
            housing.size = new Vector3(0.4f, 0.4f, 2.1f);
            housing.gameObject.layer = LayerMask.NameToLayer("Terrain");
            EngineLoop.RunFrame(1.1f);
            // Bore returns the length of the trap's own body ahead of it and whether the trap is
            // set in a wall. Here that is 2 m and not set.
            var (bore, set) = GameFixes.Bore(trap);
            Assert.Equal(2f, bore, 3);
            Assert.False(set);
            EngineLoop.RunFrame(0.1f);
            Assert.True(trap.lineRenderer.enabled);
        }

        [Fact] // J242: the safe zone fix is for ascents 9 and up
        public void BelowAscent9ACampfireWakesAsTheGameLeavesIt()
        {
            Host.Climb(5);
            // At ascent 5 the stove's safe zone is still off when it wakes, as the game leaves it.
            Assert.False(Stove().safeZone.activeSelf);
        }

        [Fact] // J245: a carried scout who has passed out is carried as usual
        public void APassedOutScoutIsNotDroppedFromACarry()
        {
            Online(9, (me, friend, _) =>
            {
                int asked = CarryFixes.DropsAsked;
                CarriedOff(me, friend);
                // 3.5 s passes the 3.1 s at which a stuck carry of an awake scout was dropped. A
                // passed-out scout stays carried, and no drop is asked for.
                EngineLoop.RunFrame(3.5f);
                Assert.True(me.data.isCarried);
                Assert.Equal(asked, CarryFixes.DropsAsked);
            });
        }

        /// <summary>
        /// Rows: using 0.5 leaves stamina, so the wait is 1 s and 1.5 s regenerates. Using 1 leaves
        /// none, so the wait is 2 s: nothing at 1.5 s, regeneration by 2.5 s.
        /// </summary>
        [Theory] // J249: off a hold, a stuck (webbed) scout waits 1 s since he used stamina, 2 s when he has none
        [InlineData(0.5f, 1.5f, true)]
        [InlineData(1f, 1.5f, false)]
        [InlineData(1f, 2.5f, true)]
        public void AStuckScoutWaitsLongerWithNoStamina(float used, float seconds, bool regenerates)
        {
            Host.Climb(9);
            Jump();
            Me.UseStamina(used);
            Me.refs.afflictions.AddStatus(S.Web, 0.1f);
            float stamina = Me.data.currentStamina;
            EngineLoop.RunFrame(seconds);
            Assert.Equal(regenerates, Me.data.currentStamina > stamina);
        }

        [Fact] // J251: the dropper's own held item does not block its drop
        public void ADropPassesTheItemInTheDroppersHand()
        {
            Host.Climb(9);
            // A stone 0.6 m ahead is equipped into slot 0 as the held item, lying on the drop's
            // path.
            var held = PhotonNetwork.InstantiateItemRoom("Stone", Me.Center + Vector3.forward * 0.6f, Quaternion.identity);
            Me.refs.items.EquipSlotRpc(0, held.GetComponent<PhotonView>().ViewID);
            Me.player.itemSlots[1].SetItem(Resources.Load<GameObject>("0_Items/Stone").GetComponent<Item>(), null);
            int moved = ItemFixes.DropsMoved;
            Vector3 spot = Me.Center + Vector3.forward * 3f;
            // Slot 1 is dropped at a point 3 m ahead. The held stone does not move the drop, and
            // DropsMoved stays the same.
            Me.refs.items.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, (byte)1, spot);
            Assert.Equal(spot, Me.refs.items.droppedItems.Last().transform.position);
            Assert.Equal(moved, ItemFixes.DropsMoved);
        }

        [Fact] // J253: invincibility is dropped only for a checkpoint that happens, then recalculated
        public void OnlyARealCheckpointDropsInvincibilityAndWhatStillAppliesComesBack()
        {
            Host.Climb(9);
            Use("FortifiedMilk");
            int flags = ItemFixes.FlagsPastInvincibility;
            // With no flag out, the checkpoint fails and the milk's invincibility is left alone.
            Assert.False(Me.TryCheckpoint());
            Assert.True(Me.data.isInvincible);
            Assert.Equal(flags, ItemFixes.FlagsPastInvincibility);
            // Once a flag owned by him exists, the checkpoint happens. Invincibility still reads
            // true afterwards because the milk's effect is recalculated and still applies.
            Make<CheckpointFlag>("Flag", Me.transform.position + Vector3.forward * 20f).owner = Me;
            Assert.True(Me.TryCheckpoint());
            Assert.True(Me.data.isInvincible);
        }

        [Fact] // J254: only the owner pops a balloon, and only a blast with knockback does
        public void OnlyTheOwnersBalloonsPopAndOnlyInBlasts()
        {
            Online(9, (me, friend, player) =>
            {
                int popped = ItemFixes.BalloonsPopped;
                var theirs = Balloon(me.Center + Vector3.up, friend);
                // The friend's balloon is owned by his actor, so only the host's own balloon is
                // under local control.
                theirs.photonView.OwnerActorNr = player.ActorNumber;
                var mine = Balloon(me.Center + Vector3.up);
                // A blast with zero knockback pops nothing, though both balloons are within reach.
                Blast(me.Center, knockback: 0f);
                Assert.Equal(popped, ItemFixes.BalloonsPopped);
                Blast(me.Center);
                // After a full blast and one frame, the host's balloon is gone and the friend's
                // remains.
                EngineLoop.RunFrame();
                Assert.True(mine == null && theirs != null);
                Assert.Equal(popped + 1, ItemFixes.BalloonsPopped);
            });
        }

        [Fact] // J255: the jetpack's frame pace is capped at 3, and a remote scout's push is not paced
        public void AJetpackPushIsPacedOnlyForTheLocalScoutAndAtMostThreefold()
        {
            Online(9, (me, friend, _) =>
            {
                // The scout fires his jetpack in a long frame; the friend's push arrives from his client.
                WearJetpack();
                // A 0.2 s frame gives a frame-time ratio far above 3 for any usual fixed step. The
                // cap leaves 25 × 3 = 75.
                Jump(0.2f);
                // The friend's push arrives by RPC, not from a local frame, and stays at the base
                // 25.
                friend.photonView.RPC("JetpackRPC", RpcTarget.All);
                Assert.Equal(75f, me.refs.movement.jetpackForce, 3);
                Assert.Equal(25f, friend.refs.movement.jetpackForce, 3);
            });
        }

        [Fact] // J257: a scout in control lands and bounces as the game has it
        public void AScoutInControlBouncesAtFullPush()
        {
            var pad = RootsPad();
            // 1.3 s after landing with no fall before it, the scout is fully in control.
            EngineLoop.RunFrame(1.3f);
            float since = Me.data.sinceGrounded;
            Touch(pad);
            // sinceGrounded is untouched by this bounce, and the torso takes the pad's full
            // knockback on y.
            Assert.Equal(since, Me.data.sinceGrounded);
            EngineLoop.RunFrame(0.02f);
            Assert.Equal(pad.knockback, Me.GetBodypart(BodypartType.Torso).forcesToAdd.y, 4);
        }

        [Fact] // J259: an anchor whose rope still hangs from it, though it lost hold of it, gets no second
        public void AnAirportAnchorWhoseRopeStillHangsGetsNoSecond()
        {
            var anchor = AirportAnchor();
            int put = RopeFixes.PutUpAgain;
            // Clearing the anchor's reference leaves the rope object hanging in the scene. The
            // watcher must see that rope and not hang another.
            anchor.rope = null;
            EngineLoop.RunFrames(2, 1.1f);
            Assert.Single(Object.FindObjectsByType<Rope>(FindObjectsSortMode.None));
            Assert.Equal(put, RopeFixes.PutUpAgain);
        }

        [Fact] // J260: a leaver's rope that was never anchored goes with them
        public void ALeaversUnanchoredRopeGoesWithThem()
        {
            Online(9, (me, friend, player) =>
            {
                var rope = PhotonNetwork.Instantiate("Rope", me.Center + Vector3.forward, Quaternion.identity).GetComponent<Rope>();
                // Only the owner is set to the friend, and the rope is never anchored, so it
                // leaves with him.
                rope.photonView.OwnerActorNr = player.ActorNumber;
                int left = RopeFixes.KeptAfterLeaving;
                PhotonNetwork.RemovePlayer(player);
                EngineLoop.RunFrame();
                // Unity's == reports the rope as destroyed after one frame, and KeptAfterLeaving
                // stays the same.
                Assert.True(rope == null);
                Assert.Equal(left, RopeFixes.KeptAfterLeaving);
            });
        }

        [Fact] // J262: only the Scoutmaster's hold pulls a scout off holds and keeps it off
        public void AnOrdinaryGrabNeitherPullsOffNorBlocksHolds()
        {
            Host.Climb(9);
            var handle = Piton();
            handle.Interact(Me);
            // A mushroom zombie is spawned as a room object 2 m behind and grabs the scout by RPC.
            // This is an ordinary grab, not the Scoutmaster's.
            var zombie = PhotonNetwork.InstantiateRoomObject("MushroomZombie", Me.Center + Vector3.back * 2f, Quaternion.identity).GetComponent<Character>();
            zombie.photonView.RPC("RPCA_GrabAttach", RpcTarget.All, Me.photonView);
            Assert.Same(handle, Me.data.currentClimbHandle);
            // He lets go of the handle by his own choice and can take it again while still
            // grabbed.
            Me.refs.climbing.CancelHandle(false);
            handle.Interact(Me);
            Assert.Same(handle, Me.data.currentClimbHandle);
        }

        [Fact] // J266: a spot with room is kept as it is; with no room in reach the warp fizzles
        public void AWarpKeepsAFreeSpotAndFizzlesWithNoRoomInReach()
        {
            Host.Climb(9);
            Vector3 at = Me.Center + Vector3.forward * 15f;
            int moved = WarpFixes.WarpsMoved, fizzled = WarpFixes.WarpsFizzled;
            var cliff = Rock(at + Vector3.right * 1.5f, new Vector3(1f, 6f, 6f));
            // With nothing in front of the face, the landing stays exactly 1 m out along the
            // normal, and WarpsMoved is unchanged.
            Hit(WarpItem(), cliff, at + Vector3.right, -Vector3.right);
            Assert.Equal(at, Me.transform.position);
            Assert.Equal(moved, WarpFixes.WarpsMoved);
            var mass = Rock(at + Vector3.forward * 20f, Vector3.one * 8f);
            // The hit lands on the centre of an 8 m cube. No spot within reach leaves room for the
            // body, so the warp fizzles and he stays at `at`.
            Hit(WarpItem(), mass, mass.transform.position, Vector3.up);
            Assert.Equal(at, Me.transform.position);
            Assert.Equal(fizzled + 1, WarpFixes.WarpsFizzled);
        }
    }
}
