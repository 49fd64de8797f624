/*
 * Drives climbs at chosen ascents through the Host, StandInGame and EngineLoop helpers, sets up a
 * scene state, advances simulated time and asserts the resulting statuses, timings and item
 * numbers. Small helpers act as a player would: eating, throwing, picking up, placing the
 * Scoutmaster, or standing in the sun in sunscreen. The Online helper wraps a test in a hosted
 * online room with a remote friend's scout and always restores the offline room afterwards. Many
 * tests trace the same setups as the main checks but change one input, showing which branch of a
 * rule they reach.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateAscent.Core;
using UnityEngine;
using Xunit;
using Game.Content;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Features;
using Peak;
using Peak.Afflictions;
using S = CharacterAfflictions.STATUSTYPE;

namespace UltimateAscent.Tests
{
    // Jobs J45-J69 of "3. Ascents 9-16", then the rules, branches and error paths they rest on.
    public class Ascents9To16ATests
    {
        /// <summary>
        /// Set by Online for each call and read by a test that removes this player mid-test; xUnit
        /// runs tests of one class one after another, so the static value is not shared between
        /// concurrent runs.
        /// </summary>
        private static Photon.Realtime.Player friendPlayer;

        // A climb in an online room hosted here, with a friend's scout (aged so its arrival is over).
        private static void Online(int ascent, System.Action<Character, Character> test, float age = 0f)
        {
            // Any earlier room is left first, so the online room starts with only the host and the
            // one friend added below.
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.StartRoom(online: true);
            GameObject body = null;
            try
            {
                Host.Climb(ascent);
                // The remote player must exist before the body is spawned, because its actor
                // number is stamped on the body's views next.
                friendPlayer = PhotonNetwork.AddRemotePlayer("Friend");
                body = PhotonNetwork.PrefabPool.Instantiate("Character", new Vector3(2f, 0.1f, 5f), Quaternion.identity);
                // The true argument includes inactive children, so every view on the
                // still-inactive body is owned by the friend before it is switched on.
                foreach (PhotonView view in body.GetComponentsInChildren<PhotonView>(true)) view.OwnerActorNr = friendPlayer.ActorNumber;
                body.SetActive(true);
                // With age 11 the friend's scout is 11 s old when the test begins; with the
                // default 0 no frame runs and the test sees a scout that has just arrived.
                if (age > 0f) EngineLoop.RunFrame(age);
                test(Character.localCharacter, body.GetComponent<Character>());
            }
            finally
            {
                // Only the friend's body is destroyed here; anything else a test spawns, such as a
                // Scoutmaster, must be cleaned up by the test.
                if (body != null) Object.Destroy(body);
                PhotonNetwork.LeaveRoom();
                // Called without arguments, so later tests get the default room rather than an
                // online one.
                PhotonNetwork.StartRoom();
            }
        }

        private static bool Ignored(Collider a, Collider b)
            => Traverse.Create(typeof(Physics)).Field<HashSet<(Collider, Collider)>>("ignoredPairs").Value.Contains((a, b));

        /// <summary>
        /// Current value of one status on that scout, read straight from its afflictions.
        /// </summary>
        private static float Status(Character c, CharacterAfflictions.STATUSTYPE type) => c.refs.afflictions.GetCurrentStatus(type);

        // The item from the database in the local scout's hand, used as a player uses it; its cast runs a frame.
        private static Item Eat(Character me, string prefab, float seconds = 0.02f)
        {
            me.refs.items.SpawnItemInHand(prefab);
            Item item = me.data.currentItem;
            item.StartUsePrimary();
            // One frame of the given length, 0.02 s by default, is all the cast gets; the returned
            // item may already be used up.
            EngineLoop.RunFrame(seconds);
            return item;
        }

        // The item in hand thrown as a player throws: drop held a second charges the throw, then let go.
        private static void Throw(Character me)
        {
            me.input.dropIsPressed = true;
            // A single 1 s frame with drop held is the charge time; the release frame that follows
            // lets the throw go.
            EngineLoop.RunFrame(1f);
            me.input.dropIsPressed = false;
            Host.Frames(1);
        }

        // The item from the database, lying at the scout, picked up into his first empty pocket.
        private static void PickUp(Character me, string prefab)
            => PhotonNetwork.InstantiateItemRoom(prefab, me.Center, Quaternion.identity).GetComponent<Item>().Interact(me);

        // The level's Scoutmaster, come to that place.
        private static Scoutmaster Scoutmaster(Vector3 at)
        {
            // Takes whichever Scoutmaster the scene holds; with none, the position assignment
            // throws a NullReferenceException.
            Scoutmaster sm = Object.FindAnyObjectByType<Scoutmaster>();
            sm.transform.position = at;
            return sm;
        }

        [Fact] // J45
        public void FogWaitsTwentySecondsThenMovesTwiceAsFast()
        {
            Host.Climb(9);
            OrbFogHandler fog = Object.FindAnyObjectByType<OrbFogHandler>();
            float size = fog.sphere.currentSize;
            // Nineteen 1 s frames, up to the 19 s mark, must leave the fog's size untouched.
            EngineLoop.RunFrames(19, 1f);
            Assert.Equal(size, fog.sphere.currentSize);
            EngineLoop.RunFrame(1f);
            // During the 20th second the sphere must shrink by 0.6 while the speed field reads
            // 0.3.
            Assert.Equal(size - 0.6f, fog.sphere.currentSize, 3);
            Assert.Equal(0.3f, fog.speed);
        }

        [Fact] // J46
        public void KilnLavaRisesInSevenTwelfthsOfItsTime()
        {
            Host.Climb(9);
            // Segment 4 is entered so the Kiln's segment-bound lava is the one under test.
            StandInGame.EnterSegment(4);
            // Single throws unless exactly one non-realtime Kiln lava exists, so this also checks
            // the scene has one.
            LavaRising lava = Object.FindObjectsByType<LavaRising>(FindObjectsSortMode.None).Single(l => l.requiredSegment == Segment.TheKiln && l.risingFieldType != LavaRising.RisingFieldType.Realtime);
            Host.Frames(2);
            // Two frames give the lava time to take its ascent settings; going by the test name,
            // 350 is 7/12 of a 600 s base.
            Assert.Equal(350f, lava.travelTime, 3);
            Assert.Equal(30f, lava.initialWaitTime);
        }

        [Fact] // J47
        public void BigLuggageSpawnsAtItsFirstSpotHalfTheTime()
        {
            Host.Climb(10);
            // A fixed seed makes the spawn choices repeatable, so both outcomes asserted below are
            // seen on every run.
            Random.InitState(47);
            var counts = new List<int>();
            // Bags already tried and the small bags are skipped; the list is copied first so the
            // loop does not walk ALL_LUGGAGE itself while bags are opened.
            foreach (Luggage bag in Luggage.ALL_LUGGAGE.Where(l => !l._hasTriedToSpawn && l.name != "LuggageSmall").ToList())
            {
                // Opened by the scout; what came out lies on its spots.
                bag.Interact_CastFinished(Character.localCharacter);
                // Counts items lying exactly on one of this bag's spots; Unity's Vector3 equality
                // allows a tiny tolerance.
                int n = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Count(i => bag.spawnSpots.Any(s => i.transform.position == s.position));
                // Each bag gives either a single item or fills every spot; a bag with one spot
                // passes either way.
                Assert.True(n == 1 || n == bag.spawnSpots.Count, bag.name + " " + n);
                counts.Add(n);
            }
            // Across the bags at least one single spawn and at least one full spawn must occur.
            Assert.Contains(1, counts);
            Assert.Contains(counts, n => n > 1);
        }
        [Fact] // J48
        public void ScoutmasterHuntsALoneLeaderUntilItHasCompany()
        {
            Online(11, (me, friend) =>
            {
                // The local scout is placed 100 m ahead of the Scoutmaster and far from the
                // friend, so he is alone.
                me.transform.position = new Vector3(0f, 100f, 300f);
                Scoutmaster sm = Scoutmaster(new Vector3(0f, 100f, 200f));
                // Waits up to six 1 s frames for a target, stopping as soon as one is set.
                for (int i = 0; i < 6 && sm.currentTarget == null; i++) EngineLoop.RunFrame(1f);
                Assert.Same(me, sm.currentTarget);
                // Up to a second may pass after the target is taken, so the forced time is read as
                // 28.9 to 30 s of a 30 s hold.
                Assert.InRange(Traverse.Create(sm).Field<float>("forcedFor").Value, 28.9f, 30f);
                // The friend is set 3 m beside the scout; within six more seconds the Scoutmaster
                // must drop the target.
                friend.transform.position = me.transform.position + Vector3.right * 3f;
                EngineLoop.RunFrames(6, 1f);
                Assert.Null(sm.currentTarget);
                // Online does not remove the Scoutmaster, so the test destroys it here.
                Object.Destroy(sm.gameObject);
            });
        }

        [Fact] // J49
        public void ScoutmasterGivesUpOnlyPast35Metres()
        {
            Host.Climb(11);
            Character me = Character.localCharacter;
            // At 30 m behind, inside the give-up range, the target must be kept after a frame.
            Scoutmaster sm = Scoutmaster(me.transform.position + Vector3.back * 30f);
            sm.SetCurrentTarget(me);
            Host.Frames(1);
            Assert.Same(me, sm.currentTarget);
            // Moved to 36 m, past the range, the next frame must clear the target.
            sm.transform.position = me.transform.position + Vector3.back * 36f;
            Host.Frames(1);
            Assert.Null(sm.currentTarget);
        }

        [Fact] // J50
        public void AFriendsDeathCursesTheLocalScoutAfterTheGrace()
        {
            Online(11, (me, friend) =>
            {
                float before = Status(me, S.Curse);
                friend.DieInstantly();
                // The first second after the death is within the grace, so the curse must not have
                // changed yet.
                EngineLoop.RunFrame(1f);
                Assert.Equal(before, Status(me, S.Curse));
                EngineLoop.RunFrame(1f);
                // By the end of the second second the curse rises by exactly 0.12.
                Assert.Equal(before + 0.12f, Status(me, S.Curse), 4);
            }, age: 11f);
        }

        [Fact] // J51
        public void EatingAScoutPoisonsAndCursesTheEater()
        {
            Online(15, (me, friend) =>
            {
                float poison = Status(me, S.Poison), curse = Status(me, S.Curse);
                friend.DieInstantly();
                // No frame is run, so eating must add 0.5 poison and 0.15 curse at once.
                friend.GetComponent<CharacterInteractible>().GetEaten(me);
                Assert.Equal(poison + 0.5f, Status(me, S.Poison), 3);
                Assert.Equal(curse + 0.15f, Status(me, S.Curse), 4);
            });
        }

        [Fact] // J52
        public void TheScoutmastersThrowCursesItsTarget()
        {
            Host.Climb(11);
            Character me = Character.localCharacter;
            // The Scoutmaster is placed 1 m behind the scout before the bugle is used.
            Scoutmaster(me.transform.position + Vector3.back);
            float before = Status(me, S.Curse);
            Eat(me, "Bugle");
            Host.Frames(1);
            // One frame after the bugle, the curse rises by 0.04.
            Assert.Equal(before + 0.04f, Status(me, S.Curse), 4);
        }

        [Fact] // J53
        public void HelpingAScoutUpMakesTheHelperDrowsy()
        {
            Online(12, (me, friend) =>
            {
                friend.PassOutInstantly();
                // The passed-out friend lies 2 m straight ahead, where the local scout reaches.
                friend.transform.position = me.transform.position + Vector3.forward * 2f;
                float before = Status(me, S.Drowsy);
                me.input.usePrimaryIsPressed = true;
                try { Host.Frames(2); }
                finally { me.input.usePrimaryIsPressed = false; }
                // Two frames of reaching must raise the helper's drowsiness by 0.075; age 1.1 s
                // lets the friend's arrival pass first.
                Assert.Equal(before + 0.075f, Status(me, S.Drowsy), 3);
            }, 1.1f);
        }

        // A scout falling at 17 m/s grabs a jungle tree: 0.3 injury.
        private static void GrabTreeFalling(Character me)
        {
            // Just before the jungle's middle tree, so the wall climb started below has something
            // to grab.
            me.transform.position = new Vector3(-2.5f, 100.1f, 450f);
            me.GetBodypartRig(BodypartType.Hip).linearVelocity = Vector3.down * 17f;
            // The grab happens at once, without running a frame, while the hip still carries the
            // fall speed.
            me.refs.climbing.TryToStartWallClimb(true, Vector3.right, false, 2f);
        }

        [Fact] // J54: a scout landing from a fall at 18 m/s, the engine reporting the ground under his hip
        public void AFallInjuryMakesTheScoutDrowsy()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            float injury = Status(me, S.Injury), drowsy = Status(me, S.Drowsy);
            Rigidbody hip = me.GetBodypartRig(BodypartType.Hip);
            hip.linearVelocity = Vector3.down * 18f;
            // A 0.05 s frame lets the fall speed act before the landing is reported.
            EngineLoop.RunFrame(0.05f);
            // The raycast result is not checked; the test relies on terrain within 5 m below the
            // scout's centre.
            Physics.Raycast(me.Center, Vector3.down, out RaycastHit ground, 5f, HelperFunctions.terrainMapMask);
            // The landing is sent as a collision on the hip with an 18 m/s upward relative
            // velocity.
            EngineLoop.SendCollision(hip.gameObject, new Collision(ground.collider, Vector3.up * 18f));
            Assert.True(me.data.isGrounded);
            Assert.True(Status(me, S.Injury) > injury);
            // Besides some injury, the landing must add exactly 0.6 drowsiness.
            Assert.Equal(drowsy + 0.6f, Status(me, S.Drowsy), 3);
        }

        [Fact] // J55
        public void PassingOutKeepsTheRagdollsVelocity()
        {
            Host.Climb(12);
            Character me = Character.localCharacter;
            Rigidbody hip = me.GetBodypartRig(BodypartType.Hip);
            hip.linearVelocity = new Vector3(1f, -5f, 2f);
            me.PassOutInstantly();
            Assert.True(me.data.passedOut);
            // The hip's velocity must be the same vector after passing out, with no damping.
            Assert.Equal(new Vector3(1f, -5f, 2f), hip.linearVelocity);
        }

        [Fact] // J56
        public void AFallInjuryDropsEverything()
        {
            Host.Climb(13);
            Character me = Character.localCharacter;
            PickUp(me, "Lollipop");
            GrabTreeFalling(me);
            // The lollipop picked up lands in the first slot, so an empty first slot shows it was
            // dropped.
            Assert.True(me.player.itemSlots[0].IsEmpty());
            // Exactly one dropped item is recorded, the lollipop.
            Assert.Single(me.refs.items.droppedItems);
        }

        [Fact] // J57
        public void DroppedItemsIgnoreTheDropperUntilClear()
        {
            Host.Climb(13);
            Character me = Character.localCharacter;
            PickUp(me, "Lollipop");
            GrabTreeFalling(me);
            Collider item = me.refs.items.droppedItems[0].GetComponentInChildren<Collider>();
            Collider body = me.refs.ragdoll.colliderList[0];
            // Just after the drop, the item's collider and the first ragdoll collider are an
            // ignored pair.
            Assert.True(Ignored(item, body));
            // Lifted 20 m clear of the body, the item no longer overlaps its dropper.
            item.transform.position += Vector3.up * 20f;
            EngineLoop.RunFrame(0.5f);
            // After 0.5 s the pair is still being cleared, so the count stays at one.
            Assert.Equal(1, A13_ButterFingers.Clearing);
            EngineLoop.RunFrame(0.6f);
            // By 1.1 s the clearing is done: the count is back to zero and the two colliders
            // collide again.
            Assert.Equal(0, A13_ButterFingers.Clearing);
            Assert.False(Ignored(item, body));
        }
        [Fact] // J58
        public void GemsAndAmuletsAreWeaker()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            float petrify = Status(me, S.Petrify);
            Eat(me, "Gem_Initiative");
            // Initiative adds 0.1501 petrification; the values are compared to four places.
            Assert.Equal(petrify + 0.1501f, Status(me, S.Petrify), 4);
            // A stone is placed 2 m ahead along the look direction before the generosity gem is
            // used.
            PhotonNetwork.InstantiateItemRoom("Stone", me.Center + me.data.lookDirection * 2f, Quaternion.identity);
            Eat(me, "Gem_Generosity");
            // The expected total is cumulative, so generosity adds 0.35 on top of initiative's
            // 0.1501.
            Assert.Equal(petrify + 0.5001f, Status(me, S.Petrify), 4);
            Eat(me, "Amulet_Ambition");
            Assert.Equal(0.3501f, Status(me, S.InfiniteStamina), 4);
            Assert.True(me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out Affliction stamina));
            // Ambition's infinite stamina lasts 6 s.
            Assert.Equal(6f, stamina.totalTime);
            // A fresh climb resets the scout, so the tenacity cost below is worked out from a new
            // status sum.
            Host.Climb(15);
            me = Character.localCharacter;
            // Cost is 1.5 times the status sum, held between 0.2001 and 0.6001: a sum of 0 gives
            // 0.2001, 0.3 gives 0.45, and 0.5 gives 0.75, clamped to 0.6001.
            float cost = Mathf.Clamp(me.refs.afflictions.statusSum * 1.5f, 0.2001f, 0.6001f);
            Eat(me, "Gem_Tenacity");
            // No earlier petrification is added, so this expects the re-climbed scout to start
            // with none.
            Assert.Equal(cost, Status(me, S.Petrify), 4);
            var healing = (Affliction_HealOverTime)me.refs.afflictions.afflictionList.Single(a => a is Affliction_HealOverTime);
            // Single also checks that exactly one heal-over-time affliction exists; it heals at
            // most 0.4.
            Assert.Equal(0.4f, healing.maxHealing);
            Assert.True(me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.Invincibility, out Affliction tenacity));
            // The invincibility lasts as long as A14_Gems.TenacitySeconds says, so the test
            // follows that value rather than a literal.
            Assert.Equal(A14_Gems.TenacitySeconds, tenacity.totalTime);
        }

        [Fact] // J59
        public void ARawEggPoisons()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            float poison = Status(me, S.Poison);
            Eat(me, "Egg");
            // A raw egg adds 0.05 poison.
            Assert.Equal(poison + 0.05f, Status(me, S.Poison), 3);
        }

        // A scout on the Mesa map (Level_2) at 15 puts on sunscreen, then holds the item named with its use held, in the sun.
        private static Character InTheSunInSunscreen(string held = null)
        {
            Host.Start();
            StandInGame.Boot();
            Host.Frames();
            // The RPC loads Level_2 at ascent 15 with the current run settings for every client,
            // as the kiosk does.
            Object.FindAnyObjectByType<AirportCheckInKiosk>().photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, "Level_2", 15, RunSettings.Serialize());
            Host.Frames(3);
            Character me = Character.localCharacter;
            // Sunscreen is always used first; the held item, if given, is used after it.
            foreach (string item in new[] { "Sunscreen", held }.Where(i => i != null))
            {
                me.refs.items.SpawnItemInHand(item);
                // Both pressed flags are set so the item sees a fresh press, and two frames let
                // its use start.
                me.input.usePrimaryIsPressed = me.input.usePrimaryWasPressed = true;
                Host.Frames(2);
                // Sunscreen is released after use, but the held item keeps its use held, keeping a
                // parasol open or a glider held.
                me.input.usePrimaryIsPressed = me.input.usePrimaryWasPressed = item != "Sunscreen";
            }
            // Moved into the sun only after both items are in use, so no heat is taken before the
            // sunscreen is on.
            me.transform.position = new Vector3(0f, 200.1f, 750f);
            return me;
        }

        [Fact] // J60
        public void SunscreenLetsAQuarterOfTheSunsHeatThrough()
        {
            Character me = InTheSunInSunscreen();
            HotSun sun = Object.FindAnyObjectByType<HotSun>();
            // Waits at most 40 frames for the first heat.
            for (int i = 0; i < 40 && Status(me, S.Hot) == 0f; i++) Host.Frames(1);
            // A quarter of the sun's heat with slack: if heatPerSecond times rate were 1, the heat
            // must lie between 0.2 and 0.27.
            Assert.InRange(Status(me, S.Hot), 0.2f * sun.heatPerSecond * sun.rate, 0.27f * sun.heatPerSecond * sun.rate);
        }

        [Fact] // J61
        public void EnergyDrinkHeatPackAndMilkAreShorter()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            Eat(me, "Energy Drink");
            // Single throws unless exactly one such affliction exists, so each lookup here also
            // checks the count.
            var boost = (Affliction_FasterBoi)me.refs.afflictions.afflictionList.Single(a => a is Affliction_FasterBoi);
            // The energy drink's speed boost lasts 6 s and has no climb delay.
            Assert.Equal((6f, 0f), (boost.totalTime, boost.climbDelay));
            Eat(me, "Heat Pack");
            // The heat pack's warming lasts 20 s.
            Assert.Equal(20f, me.refs.afflictions.afflictionList.Single(a => a is Affliction_AdjustColdOverTime).totalTime);
            Eat(me, "FortifiedMilk");
            // Fortified milk's invincibility lasts 12 s.
            Assert.Equal(12f, me.refs.afflictions.afflictionList.Single(a => a is Affliction_Invincibility).totalTime);
        }

        [Fact] // J62
        public void ASpoolHoldsLessRopeAndARopeAtMostTwentySegments()
        {
            Host.Climb(15);
            RopeSpool spool = Eat(Character.localCharacter, "RopeSpool").GetComponent<RopeSpool>();
            // The spool starts with 25 fuel and still has 25 just after use.
            Assert.Equal((25f, 25f), (spool.ropeStartFuel, spool.ropeFuel));
            // Six seconds give the rope time to grow to its limit.
            EngineLoop.RunFrames(6, 1f);
            // Both the spool and its rope stop at 20 segments.
            Assert.Equal((20f, 20f), (spool.Segments, spool.rope.Segments));
        }

        [Fact] // J63
        public void AShelfShroomIsThrownWithLessForce()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            me.refs.items.SpawnItemInHand("ShelfShroom");
            Throw(me);
            Rigidbody thrown = me.refs.items.droppedItems.Last().GetComponent<Rigidbody>();
            // The thrown shroom's forward speed is the full force cut by 1.5: 25 / 1.5, about
            // 16.667.
            Assert.Equal(25f / 1.5f, thrown.linearVelocity.z, 3);
            // The scout's own maximum throw force stays 25, so the cut applies to the shroom only.
            Assert.Equal(25f, me.refs.items.maxThrowForce);
        }

        // A magic bean thrown and landed on the beach; the scout climbs onto the top of its vine and stands there.
        private static BoxCollider StandOnBeanVine(Character me)
        {
            me.refs.items.SpawnItemInHand("MagicBean");
            Throw(me);
            // The ground under the scout is found so the landing can be reported against it; the
            // hit is not checked.
            Physics.Raycast(me.Center, Vector3.down, out RaycastHit ground, 5f, HelperFunctions.terrainMapMask);
            // Reporting the thrown bean hitting the ground makes it land and grow its vine.
            EngineLoop.SendCollision(me.refs.items.droppedItems.Last().gameObject, new Collision(ground.collider, Vector3.down));
            BoxCollider vine = Object.FindAnyObjectByType<MagicBeanVine>().GetComponent<BoxCollider>();
            // Centre plus half the height puts the scout on top of the vine's box.
            me.transform.position = vine.bounds.center + Vector3.up * vine.bounds.extents.y;
            // A hip collision with the vine reports the scout standing on it.
            EngineLoop.SendCollision(me.GetBodypartRig(BodypartType.Hip).gameObject, new Collision(vine, Vector3.down));
            return vine;
        }

        [Fact] // J64
        public void StandingOnABeanVineGrowsThornsAndVinesAreShorter()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            // The vine's box is 30 high.
            Assert.Equal(30f, StandOnBeanVine(me).size.y);
            EngineLoop.RunFrames(4, 1f);
            // Four seconds on the vine add 0.025 thorns.
            Assert.Equal(0.025f, Status(me, S.Thorns), 4);
        }

        [Fact] // J65
        public void AHeldSnowballChillsAndMeltsInTwentySeconds()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            me.refs.items.SpawnItemInHand("Snowball");
            Item ball = me.data.currentItem;
            float cold = Status(me, S.Cold);
            // Ten seconds of holding: the snowball chills and half of it is used up.
            EngineLoop.RunFrames(10, 1f);
            // Ten seconds add 0.25 cold, compared to two places.
            Assert.Equal(cold + 0.25f, Status(me, S.Cold), 2);
            Assert.Equal(0.5f, ball.useRemainingPercentage, 1);
            EngineLoop.RunFrames(11, 1f);
            // By 21 s it is gone, either destroyed, which Unity's == reports as null, or being
            // consumed.
            Assert.True(ball == null || ball.consuming);
        }

        [Fact] // J66
        public void ASnowballHitKnocksDownAndChills()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            // The snowball starts 1 m behind the scout's centre.
            Item ball = PhotonNetwork.InstantiateItemRoom("Snowball", me.Center + Vector3.back, Quaternion.identity).GetComponent<Item>();
            float cold = Status(me, S.Cold);
            // The hit is the first ragdoll collider struck at 20 m/s forward.
            var hit = new Collision(me.refs.ragdoll.colliderList[0], Vector3.forward * 20f);
            EngineLoop.SendCollision(ball.gameObject, hit);
            // The hit knocks the scout down for exactly 2 s, adds 0.3 cold, and the snowball's own
            // ragdoll time reads 1 s.
            Assert.Equal(2f, me.data.fallSeconds);
            Assert.Equal(cold + 0.3f, Status(me, S.Cold), 3);
            Assert.Equal(1f, ball.GetComponent<Bonkable>().ragdollTime);
        }

        [Fact] // J67
        public void AHammeredPitonCracksButHangsLonger()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            CharacterItems items = me.refs.items;
            items.SpawnItemInHand("ClimbingSpike");
            // The hammered prefab is held before use so the swap can be checked afterwards.
            GameObject hammered = items.currentClimbingSpikeComponent.hammeredVersionPrefab;
            // Before the jungle's middle tree, facing it.
            me.transform.position = new Vector3(-2.5f, 100.1f, 450f);
            // Facing the tree makes the spike go into it.
            me.data.lookDirection = Vector3.right;
            me.input.usePrimaryIsPressed = me.input.usePrimaryWasPressed = true;
            // One frame with use held places the piton; the input is always released in finally.
            try { Host.Frames(1); }
            finally { me.input.usePrimaryIsPressed = me.input.usePrimaryWasPressed = false; }
            // A further frame lets the placed piton take its settings.
            Host.Frames(1);
            // Single throws unless exactly one cracking piton lies within 2 m of the scout's
            // centre.
            ShittyPiton piton = Object.FindObjectsByType<ShittyPiton>(FindObjectsSortMode.None).Single(p => Vector3.Distance(p.transform.position, me.Center) < 2f);
            // The hammered piton hangs 13 s and breaks after 5 cracks.
            Assert.Equal((13f, 5), (piton.totalSecondsOfHang, piton.cracksToBreak));
            // After use the spike still points to the same hammered prefab as before.
            Assert.Same(hammered, items.currentClimbingSpikeComponent.hammeredVersionPrefab);
        }

        [Fact] // J68
        public void TheBugleCallsTheScoutmasterForThreeMinutes()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            // At 50 m behind, the bugle must still call the Scoutmaster.
            Scoutmaster sm = Scoutmaster(me.transform.position + Vector3.back * 50f);
            Eat(me, "Bugle");
            Assert.Same(me, sm.currentTarget);
            // Right after the bugle's single frame, the forced time reads exactly 180 s, three
            // minutes.
            Assert.Equal(180f, Traverse.Create(sm).Field<float>("forcedFor").Value);
        }

        [Fact] // J69
        public void TheIdolIsHeavyAndBalloonsLift()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            foreach (string item in new[] { "AncientIdol", "Balloon", "BalloonBunch" }) PickUp(me, item);
            // Each listed item is picked up in turn: 20 × 0.025 − 0.02 − 0.08 = 0.5 − 0.1 = 0.4
            // weight.
            Assert.Equal(20 * 0.025f - 0.02f - 0.08f, Status(me, S.Weight), 4);
        }

        // ---- the rules, branches and error paths these jobs rest on ----

        [Fact] // J45: from the caldera's fog origin on, in the volcano, the fog is the game's
        public void FogKeepsTheGamesPaceInTheVolcano()
        {
            Host.Climb(9);
            // Segment 3 is the caldera, where the fog's pace is not changed.
            StandInGame.EnterSegment(3);
            OrbFogHandler fog = Object.FindAnyObjectByType<OrbFogHandler>();
            float size = fog.sphere.currentSize;
            EngineLoop.RunFrames(25, 1f);
            // After 25 s the fog is still on point 3 and has not shrunk.
            Assert.Equal((3, size), (fog.currentID, fog.sphere.currentSize));
        }

        [Fact] // J46: the Nadir's lava rises in 1/2.5 of its time and keeps its wait
        public void NadirLavaRisesInTwoFifthsOfItsTime()
        {
            Host.Climb(9);
            // Set before the lava component is added, so the new lava is set up as in the Nadir.
            MapHandler.Instance.inNadir = true;
            LavaRising lava = new GameObject("NadirLava").AddComponent<LavaRising>();
            lava.risingFieldType = LavaRising.RisingFieldType.Nadir;
            lava.requiredSegment = Segment.Beach;
            lava.initialWaitTime = 45f;
            // Two frames let the lava take its ascent settings.
            Host.Frames(2);
            // The travel time is 240, which is 600 / 2.5 by the test name's ratio, and the 45 s
            // wait is kept.
            Assert.Equal((240f, 45f), (lava.travelTime, lava.initialWaitTime));
        }

        [Fact] // J49: a VerifyTarget without exactly one 15 m literal stays the game's, with a warning
        public void TheGiveUpDistanceIsLeftAloneWhenNotFoundOnce()
        {
            Host.Start();
            // The mark lets only log lines written after it be searched.
            int mark = Host.Mark();
            // Two 15 m literals stand where exactly one is expected.
            var codes = new[] { new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_R4, 15f), new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_R4, 15f) };
            var transpiler = AccessTools.Method(AccessTools.Inner(typeof(A11_RuleZero), "GivesUpNearOthers"), "Transpiler");
            // The transpiler is static, so it is invoked with a null target and the instruction
            // list as its argument.
            var result = ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { codes })).ToList();
            // Neither literal is changed.
            Assert.All(result, c => Assert.Equal(15f, c.operand));
            // The warning reports the literal count, 2.
            Assert.Contains(Host.LogSince(mark), l => l.Contains("give-up distance was found 2 times"));
        }

        [Fact] // J50: a player who leaves during the grace curses nobody
        public void NoCurseWhenTheDeadPlayerLeftDuringTheGrace()
        {
            Online(11, (me, friend) =>
            {
                float before = Status(me, S.Curse);
                friend.DieInstantly();
                // The friend leaves the room while still in the grace after dying.
                PhotonNetwork.RemovePlayer(friendPlayer);
                EngineLoop.RunFrames(2, 1f);
                // Two seconds pass with no curse, because the player is gone.
                Assert.Equal(before, Status(me, S.Curse));
            }, age: 11f);
        }

        [Fact] // J50: a zombification curses, and the death of one already dead does not again
        public void AZombifiedFriendCursesOnce()
        {
            Online(11, (me, friend) =>
            {
                float before = Status(me, S.Curse);
                // The zombify RPC goes out first, then the same scout dies.
                friend.photonView.RPC("RPCA_Zombify", RpcTarget.All);
                friend.DieInstantly();
                EngineLoop.RunFrames(2, 1f);
                // Only one 0.12 curse results, not 0.24.
                Assert.Equal(before + 0.12f, Status(me, S.Curse), 4);
            }, age: 11f);
        }

        [Fact] // J50: a friend who has just arrived curses nobody
        public void AFriendWhoJustArrivedCursesNobody()
        {
            Online(11, (me, friend) =>
            {
                float before = Status(me, S.Curse);
                // Without aging, the friend's arrival is still under way when he dies.
                friend.DieInstantly();
                EngineLoop.RunFrames(2, 1f);
                // After two seconds there is no curse.
                Assert.Equal(before, Status(me, S.Curse));
            });
        }

        [Fact] // J51: only the eater's own machine poisons and curses it
        public void ARemoteEaterIsNotPoisonedHere()
        {
            Online(15, (me, friend) =>
            {
                // Here the roles swap: the local scout dies and the friend's scout eats him.
                me.DieInstantly();
                float poison = Status(friend, S.Poison), curse = Status(friend, S.Curse);
                me.GetComponent<CharacterInteractible>().GetEaten(friend);
                // The friend's scout is owned elsewhere, so its poison and curse stay the same on
                // this machine.
                Assert.Equal((poison, curse), (Status(friend, S.Poison), Status(friend, S.Curse)));
            });
        }

        [Fact] // J53: reaching at nobody helpable in front costs nothing and starts no cooldown
        public void ReachingAtNobodyInFrontCostsNothing()
        {
            Online(12, (me, friend) =>
            {
                friend.PassOutInstantly();
                // The passed-out friend lies 2 m behind, out of the reach in front.
                friend.transform.position = me.transform.position + Vector3.back * 2f;
                float before = Status(me, S.Drowsy);
                me.input.usePrimaryIsPressed = true;
                try
                {
                    Host.Frames(1);
                    // A frame of reaching at nothing adds no drowsiness.
                    Assert.Equal(before, Status(me, S.Drowsy));
                    // Turning to face the friend, the very next frame helps; that the help works
                    // at once shows the empty reach started no cooldown.
                    me.data.lookDirection = Vector3.back;
                    Host.Frames(1);
                }
                finally { me.input.usePrimaryIsPressed = false; me.data.lookDirection = Vector3.forward; }
                Assert.True(Status(me, S.Drowsy) > before);
            }, 1.1f);
        }

        [Theory] // J54, J56: a fall injury puts to sleep from 12 and drops everything from 13; a soft grab does neither
        [InlineData(11, 17f, false, false)]
        [InlineData(12, 17f, true, false)]
        [InlineData(13, 17f, true, true)]
        [InlineData(13, 14f, false, false)]
        public void AFallInjuryAnswersByAscent(int ascent, float fallSpeed, bool drowsy, bool drops)
        {
            Host.Climb(ascent);
            Character me = Character.localCharacter;
            PickUp(me, "Lollipop");
            float before = Status(me, S.Drowsy);
            me.transform.position = new Vector3(-2.5f, 100.1f, 450f);
            me.GetBodypartRig(BodypartType.Hip).linearVelocity = Vector3.down * fallSpeed;
            me.refs.climbing.TryToStartWallClimb(true, Vector3.right, false, 2f);
            // The grab must succeed in every case, so any difference comes from the injury rules.
            Assert.True(me.data.isClimbing);
            Assert.Equal(drowsy, Status(me, S.Drowsy) > before);
            // Slot 0 holds the lollipop picked up above.
            Assert.Equal(drops, me.player.itemSlots[0].IsEmpty());
        }

        [Fact] // J57: an item still inside its dropper is ignored for 60 s at most
        public void AnItemStuckInItsDropperIsIgnoredForAMinuteAtMost()
        {
            Host.Climb(13);
            Character me = Character.localCharacter;
            PickUp(me, "Lollipop");
            GrabTreeFalling(me);
            Item dropped = me.refs.items.droppedItems[0].GetComponent<Item>();
            // It lies stuck in the scout's middle.
            dropped.rig.isKinematic = true;
            dropped.transform.position = me.Center;
            EngineLoop.RunFrame(30f);
            // After 30 s, still inside, it is still being cleared.
            Assert.Equal(1, A13_ButterFingers.Clearing);
            EngineLoop.RunFrame(31f);
            // At 61 s the clearing has stopped although the item is still inside, so the limit is
            // 60 s.
            Assert.Equal(0, A13_ButterFingers.Clearing);
        }

        [Fact] // J59: cooked food is safe; a raw mandrake gives spores
        public void CookedEggsAreSafeAndRawMandrakesGiveSpores()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            Campfire fire = MapHandler.GetCampfireRoot(0).GetComponentInChildren<Campfire>();
            // Lights the level's first campfire, and the scout stands 2 m beside it.
            fire.Interact_CastFinished(me);
            me.transform.position = fire.transform.position + Vector3.right * 2f;
            me.refs.items.SpawnItemInHand("Egg");
            // The egg is held by the fire for 11 × 0.5 = 5.5 s to cook.
            EngineLoop.RunFrames(11, 0.5f);
            // The baselines are taken after cooking, just before eating.
            float poison = Status(me, S.Poison), spores = Status(me, S.Spores);
            me.data.currentItem.StartUsePrimary();
            // The cooked egg is eaten in a single 0.02 s frame.
            EngineLoop.RunFrame(0.02f);
            Eat(me, "Mandrake");
            Assert.Equal(poison, Status(me, S.Poison));
            // The cooked egg adds no poison; a raw mandrake adds 0.3 spores.
            Assert.Equal(spores + 0.3f, Status(me, S.Spores), 3);
        }

        [Theory] // J60: an open parasol or a held glider shades the sunscreen completely
        [InlineData("Parasol")]
        [InlineData("Glider")]
        public void ShadeStopsTheLeak(string held)
        {
            Character me = InTheSunInSunscreen(held);
            Host.Frames(40);
            // Sunscreen is still on, yet 40 frames in the sun add no heat at all.
            Assert.True(me.data.wearingSunscreen);
            Assert.Equal(0f, Status(me, S.Hot));
        }

        [Fact] // J61: the big lollipop's drowsiness comes as 0.85 over 12 s
        public void TheBigLollipopsDrowsinessIsSpreadOverTwelveSeconds()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            Eat(me, "Lollipop");
            var stamina = (Affliction_InfiniteStamina)me.refs.afflictions.afflictionList.Single(a => a is Affliction_InfiniteStamina);
            // The drowsiness is held by the infinite-stamina affliction from the lollipop.
            var drowsy = (Affliction_AdjustDrowsyOverTime)stamina.drowsyAffliction;
            // 0.85 spread over 12 s is about 0.0708 drowsiness per second.
            Assert.Equal((12f, 0.85f / 12f), (drowsy.totalTime, drowsy.statusPerSecond));
        }

        [Fact] // J64: a checkpoint pulls the bean thorns out
        public void ACheckpointClearsTheBeanThorns()
        {
            Host.Climb(15);
            Character me = Character.localCharacter;
            StandOnBeanVine(me);
            // Four seconds on the vine so thorns build up first.
            EngineLoop.RunFrames(4, 1f);
            Assert.True(Status(me, S.Thorns) > 0f);
            // A flag owned by the scout is placed before he passes out.
            new GameObject("Flag").AddComponent<CheckpointFlag>().owner = me;
            me.PassOutInstantly();
            // With the flag, passing out does not take hold.
            Assert.False(me.data.passedOut);
            // The weight update is run to bring the thorns into line with the checkpoint.
            me.refs.afflictions.UpdateWeight();
            Assert.Equal(0f, Status(me, S.Thorns));
        }

        [Fact] // J66: the snowball's mark is turned into a plain 2 s fall even where the rule is off
        public void TheSnowballMarkNeverReachesAFall()
        {
            Host.Climb(0);
            Character me = Character.localCharacter;
            float cold = Status(me, S.Cold);
            // Ascent 0 has the snowball rule off; a fall of 2.0004 s carries the value the test
            // name calls the mark.
            me.Fall(2.0004f);
            // The mark is stripped to a plain 2 s fall and adds no cold.
            Assert.Equal((2f, cold), (me.data.fallSeconds, Status(me, S.Cold)));
        }

        [Fact] // J67: a cracking piton not hammered in just now keeps the game's numbers
        public void TheAlpsCrackingPitonsStayTheGames()
        {
            Host.Climb(15);
            // Made straight from the prefab, not hammered in by a scout.
            GameObject made = Object.Instantiate(Resources.Load<GameObject>("0_Items/ClimbingSpikeHammered_Shitty"), new Vector3(1f, 2f, 3f), Quaternion.identity);
            Host.Frames(1);
            ShittyPiton piton = made.GetComponent<ShittyPiton>();
            // Such a piton keeps 10 s of hang and breaks after 3 cracks.
            Assert.Equal((10f, 3), (piton.totalSecondsOfHang, piton.cracksToBreak));
        }
    }
}
