using System;
using System.Linq;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UltimateAscent.Core;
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
        static Character Me => Character.localCharacter;

        static T Make<T>(string name, Vector3 at, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        static BoxCollider Rock(Vector3 at, Vector3 size)
        {
            var rock = Make<BoxCollider>("Rock", at);
            rock.size = size;
            rock.gameObject.layer = LayerMask.NameToLayer("Terrain");
            return rock;
        }

        static object Call(object target, string method, params object[] args) => AccessTools.Method(target.GetType(), method).Invoke(target, args);

        // An online room hosted here with a friend's scout in it; `player` is the friend.
        static void Online(int ascent, Action<Character, Character, Photon.Realtime.Player> test)
        {
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.StartRoom(online: true);
            GameObject body = null;
            try
            {
                Host.Climb(ascent);
                var player = PhotonNetwork.AddRemotePlayer("Friend");
                body = PhotonNetwork.PrefabPool.Instantiate("Character", new Vector3(2f, 0.1f, 5f), Quaternion.identity);
                foreach (PhotonView view in body.GetComponentsInChildren<PhotonView>(true)) view.OwnerActorNr = view.CreatorActorNr = player.ActorNumber;
                body.SetActive(true);
                test(Me, body.GetComponent<Character>(), player);
            }
            finally
            {
                if (body != null) Object.Destroy(body);
                PhotonNetwork.LeaveRoom();
                PhotonNetwork.StartRoom();
            }
        }

        static ArrowShooter Trap(Vector3 at)
        {
            var trap = Make<ArrowShooter>("ArrowTrap", at);
            trap.lineRenderer = trap.gameObject.AddComponent<LineRenderer>();
            trap.DrawWarningLine();
            return trap;
        }

        [Fact] // J240
        public void J240_ATrapSetInAWallHoldsItsFireAndHidesItsLineUntilFree()
        {
            Host.Climb(9);
            var trap = Trap(Me.Center + Vector3.back * 5f);
            var wall = Rock(trap.pos, new Vector3(2f, 2f, 2f));
            EngineLoop.RunFrame(0.1f);
            Assert.False(trap.lineRenderer.enabled);
            Assert.False(trap.empty);
            wall.transform.position += Vector3.back * 3f;
            EngineLoop.RunFrame(1.1f);
            Assert.True(trap.lineRenderer.enabled);
            Assert.True(trap.empty);
        }

        [Fact] // J241
        public void J241_ATrapAimedAtASwingingAxeSkipsItsUpdate()
        {
            Host.Climb(9);
            var trap = Trap(Me.Center + Vector3.back * 5f);
            var axe = Make<SwingingAxe>("SwingingAxe", Me.Center + Vector3.back * 2f);
            axe.gameObject.AddComponent<Rigidbody>();
            axe.gameObject.AddComponent<SphereCollider>();
            EngineLoop.RunFrame(0.1f);
            Assert.False(trap.empty);
            Object.DestroyImmediate(axe.gameObject);
            EngineLoop.RunFrame(0.1f);
            Assert.True(trap.empty);
        }

        [Fact] // J242
        public void J242_ACampfireRefreshesItsSafeZoneWhenItWakesAndWhenItGoesOut()
        {
            Host.Climb(9);
            var stove = new GameObject("Stove");
            stove.SetActive(false);
            stove.AddComponent<PhotonView>();
            var fire = stove.AddComponent<Campfire>();
            fire.Lit = true;
            fire.safeZone = new GameObject("SafeZone");
            fire.safeZone.transform.SetParent(stove.transform, false);
            fire.safeZone.SetActive(false);
            stove.SetActive(true);
            Assert.True(fire.safeZone.activeSelf);
            fire.photonView.RPC("Extinguish_Rpc", RpcTarget.All);
            Assert.False(fire.safeZone.activeSelf);
        }

        [Fact] // J243
        public void J243_AStackedRushWithoutADrowsyPartnerGetsAnEmptyOne()
        {
            Host.Climb(9);
            var afflictions = Me.refs.afflictions;
            afflictions.AddAffliction(new Affliction_InfiniteStamina(5f) { drowsyAffliction = new Affliction_AdjustDrowsyOverTime(0.1f, 5f) });
            var bare = new Affliction_InfiniteStamina(3f);
            afflictions.AddAffliction(bare);
            var rush = (Affliction_InfiniteStamina)afflictions.afflictionList.Single(a => a is Affliction_InfiniteStamina);
            Assert.Equal(8f, rush.totalTime);
            Assert.Equal(5f, rush.drowsyAffliction.totalTime);
            Assert.Equal(0f, Assert.IsType<Affliction_AdjustDrowsyOverTime>(bare.drowsyAffliction).statusPerSecond);
        }

        [Theory] // J244: petrify -20 (-10 at 17), stamina +0.25 up to what petrify leaves, status 12 kept
        [InlineData(9, 35, 0.5f, 15, 0.75f)]
        [InlineData(17, 35, 0.5f, 25, 0.75f)]
        [InlineData(9, 60, 0.5f, 40, 0.6f)]
        [InlineData(9, 10, 0.9f, 0, 0.99f)]
        public void J244_ACampfireSaveKeepsStatus12AndSettlesPetrifyAndStamina(int ascent, int petrify, float stamina, int petrifyAfter, float staminaAfter)
        {
            Host.Climb(ascent);
            var statuses = new float[CharacterAfflictions.StatusCount];
            statuses[12] = 0.3f;
            statuses[(int)S.Injury] = 0.5f;
            ReconnectHandler.Record("T8", new ReconnectData { currentStatuses = statuses, petrify = petrify, extraStamina = stamina });
            Assert.True(Peak.Quicksave.PlayerRunData.TryCreateFromReconnectData("T8", true, out var run));
            var saved = run.GetReconnectData();
            Assert.Equal(0.3f, saved.currentStatuses[12]);
            Assert.Equal(0f, saved.currentStatuses[(int)S.Injury]);
            Assert.Equal(petrifyAfter, saved.petrify);
            Assert.Equal(staminaAfter, saved.extraStamina, 4);
        }

        [Fact] // J245
        public void J245_StuckCarriesAreRepaired()
        {
            Online(9, (me, friend, _) =>
            {
                int freed = CarryFixes.Freed, asked = CarryFixes.DropsAsked;
                me.data.isCarried = true;
                me.data.carrier = friend;
                EngineLoop.RunFrame(1.1f);
                Assert.False(me.data.isCarried);
                Assert.Equal(freed + 1, CarryFixes.Freed);
                friend.refs.carriying.RPCA_StartCarry(me.photonView);
                EngineLoop.RunFrame(2f);
                Assert.True(me.data.isCarried);
                EngineLoop.RunFrame(1.1f);
                Assert.False(me.data.isCarried);
                Assert.Null(friend.data.carriedPlayer);
                Assert.Equal(asked + 1, CarryFixes.DropsAsked);
            });
        }

        [Fact] // J246
        public void J246_TheFogWallIsNoGroundAndNoHold()
        {
            Host.Climb(9);
            var fog = MapHandler.Instance.segments[0].wallNext.GetComponent<Collider>();
            int ground = ClimbFixes.GroundRefused, grabs = ClimbFixes.GrabsRefused;
            Me.data.isGrounded = false;
            Call(Me.refs.movement, "OnCollision", new Collision(fog, Vector3.down));
            Assert.False(Me.data.isGrounded);
            Me.photonView.RPC("StartClimbRpc", RpcTarget.All, fog.transform.position + Vector3.forward * 2f, Vector3.back);
            Assert.False(Me.data.isClimbing);
            Me.transform.position = new Vector3(0f, 0.1f, 300f);
            Rock(new Vector3(0f, 1.5f, 301.5f), new Vector3(2f, 3f, 1f));
            Assert.Null(Me.refs.climbing.SampleWall(Vector3.forward).transform);
            Assert.Equal((ground + 1, grabs + 2), (ClimbFixes.GroundRefused, ClimbFixes.GrabsRefused));
        }

        [Fact] // J247
        public void J247_ALavaBounceGivesNoStaminaBack()
        {
            Host.Climb(9);
            var lava = Make<CollisionModifier>("LavaSurface", Me.Center);
            var rock = Make<CollisionModifier>("Rock", Me.Center);
            lava.staminaBackOnBounce = rock.staminaBackOnBounce = 0.2f;
            Me.data.currentStamina = 0.5f;
            lava.Collide(Me, Vector3.up);
            Assert.Equal(0.5f, Me.data.currentStamina, 4);
            rock.Collide(Me, Vector3.up);
            Assert.Equal(0.7f, Me.data.currentStamina, 4);
        }

        static JungleVine Vine(Vector3 at)
        {
            var vine = Make<JungleVine>("JungleVine", at);
            vine.gameObject.AddComponent<PhotonView>();
            for (int i = 0; i < 3; i++) Make<Transform>("Point", at + Vector3.down * i, vine.transform);
            return vine;
        }

        [Fact] // J248
        public void J248_AScoutCarriedByACondorLetsGoOfRopesAndVines()
        {
            Host.Climb(9);
            var segment = PhotonNetwork.Instantiate("Rope", Me.Center + Vector3.forward, Quaternion.identity).GetComponentInChildren<RopeSegment>();
            var vine = Vine(Me.Center + Vector3.back);
            segment.Interact(Me);
            Assert.True(Me.data.isRopeClimbing);
            int let = ClimbFixes.CondorLetGo;
            Me.data.carrierCondor = Make<Condor>("Condor", Me.Center + Vector3.up * 3f);
            Host.Frames(1);
            Assert.False(Me.data.isRopeClimbing);
            Assert.Equal(let + 1, ClimbFixes.CondorLetGo);
            segment.Interact(Me);
            vine.Interact(Me);
            Assert.False(Me.data.isRopeClimbing || Me.data.isVineClimbing);
        }

        [Fact] // J249
        public void J249_AStuckScoutRegeneratesOnlyGroundedOrWebbed()
        {
            Host.Climb(9);
            Me.data.isGrounded = false;
            Me.data.sinceGrounded = 1f;
            Me.data.sinceUseStamina = 5f;
            Me.data.currentStamina = 0.3f;
            EngineLoop.RunFrame(0.5f);
            Assert.Equal(0.3f, Me.data.currentStamina, 4);
            Me.refs.afflictions.AddStatus(S.Web, 0.1f);
            EngineLoop.RunFrame(0.5f);
            Assert.True(Me.data.currentStamina > 0.35f);
        }

        [Fact] // J250
        public void J250_AClientsWarpGoesThroughTheHostWhichWarpsOnlyTheSendersScout()
        {
            Online(9, (me, friend, player) =>
            {
                int passed = HostWarps.Passed, made = HostWarps.MadeForOthers;
                Vector3 to = me.transform.position + Vector3.forward * 10f;
                PhotonNetwork.ReceiveEvent(Net.EventCode, new object[] { "warp", friend.photonView.ViewID, to, true }, player.ActorNumber);
                Assert.Equal(to, friend.transform.position);
                PhotonNetwork.ReceiveEvent(Net.EventCode, new object[] { "warp", me.photonView.ViewID, to, true }, player.ActorNumber);
                Assert.NotEqual(to, me.transform.position);
                Assert.Equal(made + 1, HostWarps.MadeForOthers);
                PhotonNetwork.SetMasterClient(player);
                me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, to, true);
                Assert.NotEqual(to, me.transform.position);
                Assert.Equal(passed + 1, HostWarps.Passed);
                var (code, content, options) = PhotonNetwork.Raised.Last();
                Assert.Equal(new object[] { "warp", me.photonView.ViewID, to, true }, (object[])content);
                Assert.Equal(new[] { player.ActorNumber }, options.TargetActors);
            });
        }
    }
}
