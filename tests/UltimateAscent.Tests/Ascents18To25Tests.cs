/*
 * Checks ascents 18 to 25 and the weather of ascent 25 by driving the game loop directly. Each
 * case starts a climb through ClimbMap, puts the local scout somewhere with Place or a position,
 * runs play with Seconds, Fast, Until or Host.Frames, and then asserts on statuses, storm zones,
 * objects or log lines. All helpers read the same static local character and its afflictions
 * array, so Clear must run before any status is measured. Static switches a case changes are put
 * back in finally blocks, so the next case starts from the defaults. Reflection reaches private
 * fields and non-public methods where needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Game.Content;
using Photon.Pun;
using UltimateAscent.Features;
using UltimateAscent.Features.Weather;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace UltimateAscent.Tests
{
    // The jobs of "5. Ascents 18-25 and weather" (J119-J159), and the weather of ascent 25.
    public class Ascents18To25Tests
    {
        /// <summary>
        /// Read afresh on every use, so it always gives the character of the latest climb rather
        /// than one kept from an earlier case.
        /// </summary>
        static Character Me => Character.localCharacter;
        static CharacterAfflictions Aff => Me.refs.afflictions;
        static float Status(CharacterAfflictions.STATUSTYPE type) => Aff.GetCurrentStatus(type);

        // A climb started at the kiosk on the map picked on the pass (Level_0 STAV, 1 SRAS, 2 STMV, 3 SRMS); a client
        // loads the level the host's kiosk names.
        static void ClimbMap(int ascent, int map, int frames = 3)
        {
            // Host.Start runs before the pick, so the climb below starts on the host's fresh
            // state.
            Host.Start();
            // The pick lasts only for this climb. The finally returns it to MapPicker.Today even
            // when Climb throws, so a failing case cannot leave later climbs on the wrong map.
            try { MapPicker.Picked = map; Host.Climb(ascent, 0); }
            finally { MapPicker.Picked = MapPicker.Today; }
            // Only when this side is not the master client is the kiosk RPC sent to everyone. It
            // names the level as "Level_" plus the map, so map 2 gives "Level_2", and carries the
            // ascent and the serialized run settings.
            if (!PhotonNetwork.IsMasterClient) Object.FindAnyObjectByType<AirportCheckInKiosk>().photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, "Level_" + map, ascent, RunSettings.Serialize());
            // Three frames by default let the load settle before the caller looks at the level.
            Host.Frames(frames);
        }

        /// <summary>
        /// Runs ceil(seconds / step) frames of step seconds each, so the time played can overshoot
        /// by up to one step. For example, 1.1 s at 0.25 gives 4.4, which rounds up to 5 frames, or
        /// 1.25 s; Seconds(1f) is 2 frames of 0.5 s.
        /// </summary>
        static void Seconds(float seconds, float step = 0.5f) => EngineLoop.RunFrames(Mathf.CeilToInt(seconds / step), step);

        // Seconds of play in frames and physics steps of a second, for the long waits.
        static void Fast(float seconds)
        {
            // The physics step is saved first because it is global and every later case relies on
            // its usual value.
            float step = Time.fixedDeltaTime;
            // With the physics step at one second, each one-second frame is a single physics step,
            // so Fast(32f) is 32 frames and 32 steps instead of hundreds.
            Time.fixedDeltaTime = 1f;
            // The finally restores the step even if a frame throws.
            try { Seconds(seconds, 1f); }
            finally { Time.fixedDeltaTime = step; }
        }

        // A box of rock (on the terrain layer) at a point.
        static GameObject Rock(Vector3 at, Vector3 size)
        {
            // The layer is looked up by name. The object has no renderer, so only its box
            // collider, centred on the given point and sized by size, takes part in play.
            var rock = new GameObject("Rock") { layer = LayerMask.NameToLayer("Terrain") };
            rock.transform.position = at;
            rock.AddComponent<BoxCollider>().size = size;
            return rock;
        }

        /// <summary>
        /// The true flag includes inactive zones, so a zone that is switched off still counts in
        /// the name checks below.
        /// </summary>
        static WindChillZone[] Zones() => MapHandler.Instance.GetComponentsInChildren<WindChillZone>(true);

        /// <summary>
        /// First throws when no zone has the name, so a missing storm stops the case at this
        /// lookup.
        /// </summary>
        static WindChillZone Zone(string name) => Zones().First(z => z.name == name);

        /// <summary>
        /// Zeroes every status slot at once, the starting point for every "what did one frame add"
        /// measurement.
        /// </summary>
        static void Clear() => Array.Clear(Aff.currentStatuses, 0, Aff.currentStatuses.Length);

        /// <summary>
        /// Writes straight into the status array at the enum's index, without going through the
        /// afflictions' add path.
        /// </summary>
        static void Set(CharacterAfflictions.STATUSTYPE type, float value) => Aff.currentStatuses[(int)type] = value;

        static void Place(int segment, Vector3? at = null)
        {
            // The segment is entered before any position is set, so the given point is used within
            // the new segment. One frame then lets the change take effect.
            StandInGame.EnterSegment(segment);
            if (at != null) Me.transform.position = at.Value;
            Host.Frames();
        }

        static void Call(object target, string method, int times = 1)
        {
            // Both public and non-public instance methods are searched. A name that is not found
            // gives null, and the Invoke below then throws, so a typo fails at once.
            MethodInfo found = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Invokes the method times in a row with no arguments, standing in for that many of
            // its own calls.
            for (int i = 0; i < times; i++) found.Invoke(target, null);
        }

        static void Times(int count, Action action)
        {
            // Runs the action count times with nothing between calls; no frames pass.
            for (int i = 0; i < count; i++) action();
        }

        // Frames of a second each, until the condition holds (at most the count).
        static void Until(Func<bool> done, int most = 400)
        {
            // The condition is checked before each second of play, so it stops as soon as it
            // holds. With most = 30, at most 30 one-second frames run.
            for (int i = 0; i < most && !done(); i++) Fast(1f);
            // Checked once more after the loop, so running out of seconds fails here instead of
            // going on silently.
            Assert.True(done());
        }

        // ---- ascent 25: the weather ----

        [Theory] // J148
        [InlineData(0, "WindStorm")]
        [InlineData(1, "WindStorm")]
        [InlineData(2, "SnowStorm")]
        [InlineData(3, "SnowStorm")]
        public void AllWeatherEveryMapGetsRainWindAndSnowZones(int map, string missing)
        {
            // The mark is the log position before the climb, so only lines written by this climb
            // are searched.
            int mark = Host.Mark();
            ClimbMap(25, map);
            // Exactly one zone of each kind, compared after sorting the names alphabetically. A
            // doubled or missing kind fails here.
            Assert.Equal(new[] { "RainStorm", "SnowStorm", "WindStorm" }, Zones().Select(z => z.name).OrderBy(n => n));
            foreach (WindChillZone zone in Zones())
            {
                // Each zone, whether from the map or added, hangs directly under the MapHandler
                // and not under a segment.
                Assert.Same(MapHandler.Instance.transform, zone.transform.parent);
                Assert.True(zone.gameObject.activeInHierarchy && zone.setSlippy);
                // The bounds must reach at least 10000 units on x and y, so the zone is not
                // limited to one part of the map.
                Assert.True(zone.windZoneBounds.size.x >= 10000f && zone.windZoneBounds.size.y >= 10000f);
            }
            // The InlineData gives the storm each map lacks: WindStorm on maps 0 and 1, SnowStorm
            // on maps 2 and 3. The log line must name that one.
            Assert.Contains($"Ascent 25: this map has no {missing}, so one was added.", string.Join("\n", Host.LogSince(mark)));
        }

        [Fact] // J150
        public void StormFactoryBuildsTheMissingStormFromTheBundle()
        {
            // Map 0 has no WindStorm of its own, so the wind zone found next is the one built at
            // run time.
            ClimbMap(25, 0);
            WindChillZone wind = Zone("WindStorm");
            Assert.True(A25_AllWeather.IsCreated(wind));
            StormVisual visual = wind.GetComponentInChildren<StormVisual>(true);
            Assert.Equal(StormVisual.StormType.Wind, visual.stormType);
            // The first particle part must have been filled in from the loaded assets.
            Assert.NotNull(visual.part[0]);
            Assert.NotNull(wind.GetComponentInChildren<FogConfig>(true).windTexture);
            // The calm spell after wind is drawn from 30 to 90 seconds.
            Assert.Equal(new Vector2(30f, 90f), wind.windTimeRangeOff);
        }

        [Fact] // J150: no bundle, no storm added
        public void StormFactoryAddsNothingWithoutTheBundle()
        {
            // The private static flag is reached by reflection, as it has no public setter.
            FieldInfo failed = typeof(StormFactory).GetField("failed", BindingFlags.NonPublic | BindingFlags.Static);
            // Release comes before the flag is set, so nothing already loaded by the factory is on
            // hand for the climb.
            StormFactory.Release();
            // The finally below clears the flag again, so later ascent-25 climbs build their
            // storms as usual.
            failed.SetValue(null, true);
            try
            {
                int mark = Host.Mark();
                ClimbMap(25, 0);
                // With no storm built, map 0 keeps its own two zones only, and the "so one was
                // added" line must not be logged.
                Assert.DoesNotContain(Zones(), z => z.name == "WindStorm");
                Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("so one was added"));
            }
            finally { failed.SetValue(null, false); }
        }

        [Fact] // J151: nothing blows in the first 30 s of a run
        public void WeatherGraceKeepsEveryStormCalmForThirtySeconds()
        {
            int mark = Host.Mark();
            ClimbMap(25, 0);
            // The grace start must be logged by this climb.
            Assert.Contains(Host.LogSince(mark), l => l.Contains("the 30-second weather grace has started"));
            // The room property UA.grace holds the run key and the grace start time as an object
            // array. The client case below uses it to share the same start.
            Assert.Equal(new object[] { RunKey(), WeatherGrace.Start }, (object[])PhotonNetwork.CurrentRoom.CustomProperties["UA.grace"]);
            // Twenty-seven one-second waits, each made of two half-second frames, stay inside the
            // grace, and every zone must stay calm through all of them.
            for (int i = 0; i < 27; i++)
            {
                Seconds(1f);
                Assert.True(WeatherGrace.Blocking);
                Assert.All(Zones(), z => Assert.False(z.windActive));
            }
            // Four more seconds bring play to 31 s after the climb frames, past the 30-second
            // grace, so it must have ended.
            Seconds(4f);
            Assert.False(WeatherGrace.Blocking);
        }

        /// <summary>
        /// The run key of the current run, used to tie the grace property to this run.
        /// </summary>
        static string RunKey() => UltimateAscent.Core.Net.RunKey;

        // When each storm switched on or off, in seconds since the grace started.
        static List<(string zone, bool on, double at)> Switches(float seconds)
        {
            // Each entry is the zone name, its new state and the time of the change in seconds
            // since the grace started, taken from the shared network clock.
            var seen = new List<(string, bool, double)>();
            // ToDictionary throws on a repeated name, so this helper assumes one zone per kind.
            var last = Zones().ToDictionary(z => z.name, z => z.windActive);
            // The float bound runs one step per whole second, so Switches(95f) plays 95 one-second
            // steps.
            for (int i = 0; i < seconds; i++)
            {
                Fast(1f);
                foreach (WindChillZone zone in Zones())
                    if (zone.windActive != last[zone.name])
                        seen.Add((zone.name, last[zone.name] = zone.windActive, UltimateAscent.Core.Net.Clock - WeatherGrace.Start));
            }
            return seen;
        }

        [Fact] // J149: each storm comes and goes in phases, the same on host and client
        public void StormsComeAndGoInTheSamePhasesOnHostAndClient()
        {
            ClimbMap(25, 0);
            string run = RunKey();
            // 95 seconds covers the 30-second grace plus 65 seconds of phases.
            List<(string zone, bool on, double at)> host = Switches(95f);
            // Each storm kind must switch on at least once within that time.
            Assert.All(new[] { "RainStorm", "SnowStorm", "WindStorm" }, kind => Assert.Contains(host, s => s.zone == kind && s.on));
            // No switch may happen before the grace ends.
            Assert.All(host, s => Assert.True(s.at >= 30.0));
            try
            {
                // Leaving and starting an online room as non-master sends the next ClimbMap down
                // the client path, where the kiosk RPC loads the level.
                PhotonNetwork.LeaveRoom();
                PhotonNetwork.StartRoom(online: true, asMaster: false);
                ClimbMap(25, 0);
                // The client takes on the host's run id, parsed from the run key in the "N" format
                // of 32 hex digits without hyphens.
                RunManager.Instance.RunId = Guid.ParseExact(run, "N");
                // The grace property names this run and starts its grace at the current clock, so
                // the client times its phases from the same zero as the host.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["UA.grace"] = new object[] { run, UltimateAscent.Core.Net.Clock } });
                List<(string zone, bool on, double at)> client = Switches(95f);
                // Both sides must see the same order of zone switches.
                Assert.Equal(host.Select(s => (s.zone, s.on)), client.Select(s => (s.zone, s.on)));
                // Zip pairs the switches in order. With one-second sampling a switch can be seen
                // up to a step late on either side, which the 1.1 s band allows.
                Assert.All(host.Zip(client), p => Assert.InRange(p.Second.at - p.First.at, -1.1, 1.1));
            }
            finally
            {
                // The finally returns to the default room, whatever failed above.
                PhotonNetwork.LeaveRoom();
                PhotonNetwork.StartRoom();
            }
        }

        [Fact] // a scene change resets the phases
        public void SceneChangeResetsThePhases()
        {
            ClimbMap(25, 0);
            // 32 seconds takes play past the grace, so every storm has a timeline.
            Fast(32f);
            // The private static timelines map of WeatherPhases is read through the non-generic
            // IDictionary, as its type is not public.
            var timelines = (System.Collections.IDictionary)typeof(WeatherPhases).GetField("timelines", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // One timeline for each of the three storms.
            Assert.Equal(3, timelines.Count);
            // Booting again counts as a scene change, and it must empty the same dictionary object
            // that was read above.
            StandInGame.Boot();
            Assert.Empty(timelines);
        }

        [Fact] // J149: a second zone of a kind is held calm; the phases' zones ignore toggles
        public void StormTimingHoldsDoublesCalmAndIgnoresToggles()
        {
            ClimbMap(25, 0);
            Fast(32f);
            // A second RainStorm is placed under segment 1, switched on and given 50-unit bounds.
            GameObject copy = new GameObject("RainStorm");
            copy.transform.SetParent(MapHandler.Instance.segments[1].segmentParent.transform);
            WindChillZone twin = copy.AddComponent<WindChillZone>();
            twin.windZoneBounds = new Bounds(Vector3.zero, Vector3.one * 50f);
            twin.windActive = true;
            WindChillZone snow = Zone("SnowStorm");
            bool wasOn = snow.windActive;
            // The SnowStorm is asked to flip through its RPC. The phases must override that
            // request.
            snow.RPCA_ToggleWind(!wasOn, Vector3.right);
            Host.Frames(2);
            // The extra zone of a kind already driven is held calm.
            Assert.False(twin.windActive);
            // Its bounds are left as set, not enlarged like the weather's own zones.
            Assert.Equal(Vector3.one * 50f, twin.windZoneBounds.size);
            // The phase-driven zone keeps the state it had before the toggle.
            Assert.Equal(wasOn, snow.windActive);
        }

        [Fact] // J149, J152: the weather stands down in the Nadir and under TFA's weather
        public void AllWeatherStandsDownInTheNadirAndUnderTfaWeather()
        {
            ClimbMap(25, 0);
            Fast(32f);
            // Past the grace, ascent 25 drives the game's weather.
            Assert.True(A25_AllWeather.DrivesVanillaWeather);
            // Any applied weather from the final ascent makes ascent 25 stand down. The finally
            // empties the string again.
            TrueFinalAscent.FinalAscentWeather.AppliedApi = "rain";
            try
            {
                Host.Frames(2);
                Assert.False(A25_AllWeather.DrivesVanillaWeather);
                // Standing down leaves each zone off with no countdown to a switch.
                Assert.All(Zones(), z => Assert.False(z.windActive || z.untilSwitch != 0f));
            }
            finally { TrueFinalAscent.FinalAscentWeather.AppliedApi = ""; }
            // In the Nadir even a zone forced on must be turned off within two frames.
            MapHandler.Instance.inNadir = true;
            Zone("RainStorm").windActive = true;
            Host.Frames(2);
            Assert.True(A25_AllWeather.Excluded);
            Assert.All(Zones(), z => Assert.False(z.windActive));
        }

        [Fact] // J152
        public void ExtraTornadoesWanderAndLeaveInTheNadir()
        {
            // The fixed seed makes the extra tornado's wandering the same on every run.
            UnityEngine.Random.InitState(25);
            ClimbMap(25, 0);
            Fast(25f);
            // Single fails unless exactly one custom tornado exists after 25 seconds.
            Tornado tornado = Object.FindObjectsByType<Tornado>(FindObjectsSortMode.None).Single(ExtraTornadoes.IsCustom);
            Vector3 was = tornado.tornadoPos;
            Host.Frames(30);
            // With no target it wanders, so its position must change over 30 frames.
            Assert.Null(tornado.target);
            Assert.NotEqual(was, tornado.tornadoPos);
            MapHandler.Instance.inNadir = true;
            Host.Frames(2);
            // Unity's overloaded equality makes a destroyed object equal null, so this checks that
            // entering the Nadir destroyed the tornado.
            Assert.True(tornado == null);
        }

        [Theory] // J153: the game's own storm below 18 too
        [InlineData(18)]
        [InlineData(17)]
        public void RockUpwindSheltersFromTheSnowstorm(int ascent)
        {
            // Ascent 17 runs the game's own snowstorm, so the shelter is checked there as well as
            // on 18.
            ClimbMap(ascent, 0);
            Place(2, new Vector3(0f, 200.1f, 750f));
            WindChillZone snow = Zone("SnowStorm");
            // Waiting for more than 4 seconds left in the storm keeps it blowing through the two
            // seconds of checks that follow.
            Until(() => snow.windActive && snow.untilSwitch > 4f);
            float cold = Status(CharacterAfflictions.STATUSTYPE.Cold);
            Seconds(1f);
            Assert.Equal(1f, snow.windPlayerFactor);
            // Without cover the wind reaches him fully and Cold rises.
            Assert.True(Status(CharacterAfflictions.STATUSTYPE.Cold) > cold);
            // The wind direction is flattened to the ground and normalized, and the rock is
            // centred 30 m upwind of the head. For a wind along +x, its centre sits at head minus
            // 30 on x, and its near face is 15 m away.
            Rock(Me.Head - Vector3.ProjectOnPlane(snow.currentWindDirection, Vector3.up).normalized * 30f, new Vector3(30f, 80f, 30f));
            Seconds(1f);
            // No wind reaches him behind the rock, so the open fraction and the player factor both
            // fall to 0.
            Assert.Equal(0f, SnowstormShelter.LastOpen);
            Assert.Equal(0f, snow.windPlayerFactor);
        }

        [Fact] // J154: two stones on the Mesa's floor when its wind comes, one under a slab of rock
        public void ItemsUnderRockStayPutInTheWind()
        {
            // Ascent 18 on map 2, in segment as first placed, with stones dropped on the floor at
            // z 750.
            ClimbMap(18, 2);
            WindChillZone wind = Zone("WindStorm");
            // The stones are spawned through the network, as items in a room are, and each is 0.5
            // m above the floor height of 200.
            Item Stone(float x) => PhotonNetwork.Instantiate("0_Items/Stone", new Vector3(x, 200.5f, 750f), Quaternion.identity).GetComponent<Item>();
            Item open = Stone(10f), covered = Stone(-10f);
            // The slab is 4 by 1 by 4, centred at height 205 over the covered stone, so it hangs
            // about 4.5 m above it.
            Rock(new Vector3(-10f, 205f, 750f), new Vector3(4f, 1f, 4f));
            // The count is taken now, so only the shelters seen from here on count.
            int sheltered = SnowstormShelter.ItemsSheltered;
            Until(() => wind.windActive);
            Seconds(1f);
            // The open stone must move along the wind, a positive dot product with its direction.
            Assert.True(Vector3.Dot(open.rig.linearVelocity, wind.currentWindDirection) > 0f);
            // The covered stone must not move at all.
            Assert.Equal(Vector3.zero, covered.rig.linearVelocity);
            Assert.True(SnowstormShelter.ItemsSheltered > sheltered);
        }

        [Fact] // J155
        public void SnowFallsOverTheAlpineUnlessCovered()
        {
            // Ascent 0 on map 0. The position is set directly, without changing segment.
            ClimbMap(0, 0);
            Me.transform.position = new Vector3(0f, 201f, 750f);
            // Sixteen quarter-second frames, four seconds of snowfall.
            Seconds(4f, 0.25f);
            Assert.Equal(1f, AlpineSnowfall.Amount);
            Assert.True(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Single(p => p.name == "UltimateAscent Alpine Snow").isPlaying);
            // A 10 by 1 by 10 slab 10 m above the head must count as cover and stop the snow.
            Rock(Me.Head + Vector3.up * 10f, new Vector3(10f, 1f, 10f));
            Seconds(4f, 0.25f);
            Assert.True(AlpineSnowfall.Covered);
            Assert.Equal(0f, AlpineSnowfall.Amount);
        }
        // ---- ascent 18 ----

        [Fact] // J119
        public void AlpineNightsDrawTheSkyAtTheShiftedHourAndKeepTheClock()
        {
            ClimbMap(18, 0);
            Place(2);
            DayNightManager day = DayNightManager.instance;
            // The clock is set to 8 in the morning.
            day.timeOfDay = 8f;
            // 3.1 seconds of tenth-second frames move the clock by 0.05 to 0.07 hours, so the
            // clock runs at its own rate while the sky is shifted.
            Seconds(3.1f, 0.1f);
            Assert.InRange(day.timeOfDay, 8.05f, 8.07f);
            // The sun's rotation must match the shifted hour at 15 degrees per hour, less 90. The
            // drawn hour 6 gives 0 degrees and the drawn hour 12 gives 90.
            float drawn = A18_AlpineNights.SkyTime(day.timeOfDay, day.dayStart, day.dayEnd);
            Assert.InRange(Quaternion.Angle(Quaternion.Euler(drawn * 15f - 90f, 0f, 0f), day.sun.transform.rotation), 0f, 0.5f);
            Place(0);
            Seconds(3.1f, 0.1f);
            // Back in segment 0, the sun follows the real clock again.
            Assert.InRange(Quaternion.Angle(Quaternion.Euler(day.timeOfDay * 15f - 90f, 0f, 0f), day.sun.transform.rotation), 0f, 0.5f);
        }

        [Fact] // J120
        public void NightsCostMoreColdAndTheAlpineDarkQuartersToo()
        {
            ClimbMap(18, 0);
            DayNightManager day = DayNightManager.instance;
            // The expected Cold of one frame at night: the night rate times the frame time times
            // 1.5.
            float cold = Ascents.nightColdRate * Time.deltaTime * 1.5f;
            (day.timeOfDay, day.isDay) = (23f, 0f);
            Clear();
            Host.Frames();
            Assert.Equal(cold, Status(CharacterAfflictions.STATUSTYPE.Cold), 6);
            Place(2);
            (day.timeOfDay, day.isDay) = (7f, 1f);
            Clear();
            Host.Frames();
            Assert.Equal(cold, Status(CharacterAfflictions.STATUSTYPE.Cold), 6);
            // In segment 0 the same morning costs no Cold.
            Place(0);
            (day.timeOfDay, day.isDay) = (7f, 1f);
            Clear();
            Host.Frames();
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Cold));
        }

        [Theory] // J121
        [InlineData(0, CharacterAfflictions.STATUSTYPE.Hot, 1f)]
        [InlineData(2, CharacterAfflictions.STATUSTYPE.Cold, 1.2f)]
        [InlineData(3, CharacterAfflictions.STATUSTYPE.Hot, 0f)]
        public void TheBlizzardChillsOrBurnsByPlace(int segment, CharacterAfflictions.STATUSTYPE status, float factor)
        {
            // Ascent 18 on map 1, with each case in its own segment.
            ClimbMap(18, 1);
            Place(segment);
            WindChillZone snow = Zone("SnowStorm");
            // The storm is set to 5 seconds active before its status is applied.
            snow.hasBeenActiveFor = 5f;
            Clear();
            snow.ApplyStatus(Me);
            // Per frame: the zone's rate times the frame time, times the place factor, times
            // ascent 15's factor for the status. Segment 0 burns at 1, segment 2 chills at 1.2,
            // and segment 3 gets nothing, with a factor of 0.
            float expected = snow.statusApplicationPerSecond * Time.deltaTime * factor * A15_StrongerAilments.Factor(status);
            Assert.Equal(expected, Status(status), 6);
            // Hot plus Cold equals the expected value, so only the named one of the two was given
            // anything.
            Assert.Equal(expected, Status(CharacterAfflictions.STATUSTYPE.Hot) + Status(CharacterAfflictions.STATUSTYPE.Cold), 6);
        }

        [Fact] // J121
        public void TheWindstormBlowsHarderHardestInTheRoots()
        {
            // Ascent 18 on map 3: the force is 50 in segment 1 and 30 in segment 2.
            ClimbMap(18, 3);
            WindChillZone wind = Zone("WindStorm");
            Place(1);
            wind.ApplyStatus(Me);
            Assert.Equal(50f, wind.windForce);
            Place(2);
            wind.ApplyStatus(Me);
            Assert.Equal(30f, wind.windForce);
        }

        [Fact] // J121 with 25
        public void OnAscent25TheBlizzardBelongsToTheHighMountain()
        {
            ClimbMap(25, 0);
            // Past the grace, so the ascent-25 weather is in charge.
            Fast(32f);
            WindChillZone snow = Zone("SnowStorm");
            Place(2);
            snow.ApplyStatus(Me);
            // In segment 2 the snowstorm blows at 20 with a rate of 0.07.
            Assert.Equal((20f, 0.07f), (snow.windForce, snow.statusApplicationPerSecond));
            Place(4);
            snow.hasBeenActiveFor = 5f;
            Clear();
            snow.ApplyStatus(Me);
            // In segment 4 it drops to 12 and 0.01.
            Assert.Equal((12f, 0.01f), (snow.windForce, snow.statusApplicationPerSecond));
            // There it puts neither Hot nor Cold on him.
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Hot) + Status(CharacterAfflictions.STATUSTYPE.Cold));
        }

        // Before the face of the Caldera segment's first rock, five metres up it.
        static Vector3 BeforeARock()
        {
            // The first collider named Rock in segment 3.
            Bounds rock = MapHandler.Instance.segments[3].segmentParent.GetComponentsInChildren<Collider>().First(c => c.name == "Rock").bounds;
            // Centred on the rock's x, 5 m above its bottom and 1.2 m in front of its low-z face.
            // Bounds with centre x 10, min y 290 and min z 495 give the point (10, 295, 493.8).
            return new Vector3(rock.center.x, rock.min.y + 5f, rock.min.z - 1.2f);
        }

        [Fact] // J122: on a rock of the Caldera, in the rain the climber slides and a grab up is pulled to his hold; dry, he holds
        public void WetRockPullsTheClimberDown()
        {
            ClimbMap(25, 0);
            WindChillZone rain = Zone("RainStorm");
            Vector3 foot = BeforeARock();
            Place(3, foot);
            // Something is put in his hand before the climbing starts.
            Me.refs.items.SpawnItemInHand("BingBong");
            // Each grab starts from the same foot position, so wet and dry grabs begin alike. It
            // returns the height of the hold taken.
            float Grab()
            {
                Me.refs.climbing.StopClimbing();
                Me.transform.position = foot;
                Me.refs.climbing.TryToStartWallClimb(true, Vector3.forward, false, 3f);
                return Me.data.climbPos.y;
            }
            // The rain must be on with more than 5 seconds left, so it lasts through the wet
            // checks.
            Until(() => rain.windActive && rain.untilSwitch > 5f);
            float hold = Grab();
            Host.Frames(2);
            // Wet, he slides below the hold within two frames.
            Assert.True(Me.data.climbPos.y < hold);
            hold = Me.data.climbPos.y;
            // A grab upward while wet puts his hold back where it was.
            Me.refs.climbing.TryToStartWallClimb(true, Vector3.forward, false, 3f);
            Assert.Equal(hold, Me.data.climbPos.y, 4);
            // After the rain ends, one frame lets the dry state apply before the next grab.
            Until(() => !rain.windActive);
            Host.Frames();
            hold = Grab();
            Host.Frames(2);
            // Dry, the hold does not move.
            Assert.Equal(hold, Me.data.climbPos.y, 5);
        }

        [Fact] // J123: come out of the beach onto the Tropics' vine as a rain ends, wet he slides down it and spends twice the stamina he does dry
        public void WetVinesSlideAndCostDoubleStaminaInTheTropics()
        {
            ClimbMap(18, 0);
            JungleVine jungle = Object.FindAnyObjectByType<JungleVine>();
            WindChillZone rain = Zone("RainStorm");
            // The rain is caught with under 3 seconds left, so it ends soon after the wet step.
            Until(() => rain.windActive && rain.untilSwitch < 3f);
            // Fortified milk keeps the rain's cold, which would shrink his stamina too, off him.
            Me.refs.items.SpawnItemInHand("FortifiedMilk");
            // The milk is used at once, before he reaches the vine.
            Me.data.currentItem.StartUsePrimary();
            Place(1, jungle.Center());
            // Placed at the vine's centre in segment 1, he grabs it.
            jungle.Interact(Me);
            float held = Me.data.vinePercent;
            // The stamina a physics step on the vine costs.
            float Step()
            {
                // Returns the stamina lost over one physics step.
                float before = Me.data.currentStamina;
                EngineLoop.RunFrame(Time.fixedDeltaTime);
                return before - Me.data.currentStamina;
            }
            float wet = Step();
            // Wet, the vine position drops while he holds on.
            Assert.True(Me.data.vinePercent < held);
            Until(() => !rain.windActive);
            // The dry step runs only after the rain ends, and the wet cost must be twice it.
            Assert.Equal(2f, wet / Step(), 3);
        }

        [Fact] // J124
        public void TornadoesComeOftenAndPullHarderAndTireInTheMesa()
        {
            ClimbMap(18, 2);
            TornadoSpawner spawner = Object.FindAnyObjectByType<TornadoSpawner>();
            Tornado tornado = Object.FindAnyObjectByType<Tornado>();
            // One metre to the right of the tornado puts him inside it.
            Place(2, tornado.transform.position + Vector3.right);
            Host.Frames(2);
            // Tornadoes come every 20 to 120 seconds, and the countdown to the next one lies in
            // that window.
            Assert.Equal((20f, 120f), (spawner.minSpawnTime, spawner.maxSpawnTime));
            Assert.InRange(spawner.untilNext, 20f, 120f);
            Assert.Contains(Me, tornado.caughtCharacters);
            Clear();
            Bodypart hip = Me.GetBodypart(BodypartType.Hip);
            Vector3 before = hip.forcesToAdd;
            tornado.CapturedCharacter(Me);
            // The expected pull on the hip is the offset to the tornado plus 4 m up, times the
            // physics step, times 2.5. For a tornado 10 m away on level ground and a 0.02 s step,
            // that is 0.5 m sideways and 0.2 m up.
            Vector3 pull = (tornado.tornadoPos - Me.transform.position + Vector3.up * 4f) * Time.fixedDeltaTime * 2.5f;
            Assert.True(Vector3.Distance(pull, hip.forcesToAdd - before) < 1e-4f);
            // One capture adds Drowsy at 0.05 per second, times the frame time, times ascent 15's
            // factor for Drowsy.
            Assert.Equal(0.05f * Time.deltaTime * A15_StrongerAilments.Factor(CharacterAfflictions.STATUSTYPE.Drowsy), Status(CharacterAfflictions.STATUSTYPE.Drowsy), 6);
        }

        [Fact] // J125
        public void TheMesaSunHeatsSlowly()
        {
            ClimbMap(18, 2);
            Place(2, new Vector3(0f, 201f, 750f));
            // 13 o'clock, with the sun high.
            DayNightManager.instance.timeOfDay = 13f;
            Host.Frames();
            Clear();
            // The sun's Update is called 240 times directly, and the Hot it gives must land
            // between 0.17 and 0.23.
            Call(Object.FindAnyObjectByType<HotSun>(), "Update", 240);
            Assert.InRange(Status(CharacterAfflictions.STATUSTYPE.Hot), 0.17f, 0.23f);
        }

        [Fact] // J126
        public void GloomFogMakesDrowsyTwiceInCalderaFire()
        {
            ClimbMap(18, 1);
            var fields = Object.FindObjectsByType<Peak.StatusFieldGloom>(FindObjectsSortMode.None);
            // The gloom field that is not part of the rising lava.
            Peak.StatusFieldGloom field = fields.Single(f => f.GetComponentInParent<LavaRising>() == null);
            Place(3, field.transform.position);
            Clear();
            // 240 ticks of that field give about 0.1 Drowsy.
            Call(field, "TickStatus", 240);
            Assert.InRange(Status(CharacterAfflictions.STATUSTYPE.Drowsy), 0.0999f, 0.101f);
            Clear();
            Call(fields.Single(f => f != field), "TickStatus", 240);
            // The same 240 ticks from the other field, the one in the rising lava, give about
            // twice as much.
            Assert.InRange(Status(CharacterAfflictions.STATUSTYPE.Drowsy), 0.1999f, 0.2015f);
        }

        [Fact] // J127
        public void TheCalderaRiverRisesAndFallsOnTheSharedTide()
        {
            ClimbMap(18, 0);
            Place(3);
            Host.Frames();
            Lava river = Object.FindObjectsByType<Lava>(FindObjectsSortMode.None).Single(l => l.name == "River");
            // The river's animator is off, so its height is not animated.
            Assert.False(river.GetComponent<Animator>().enabled);
            // The tide is shared through the room property UA.tide.
            Assert.NotNull(PhotonNetwork.CurrentRoom.CustomProperties["UA.tide"]);
            // The river starts at a local height of 779.
            Assert.Equal(779f, river.transform.localPosition.y, 1);
            var heights = new List<float>();
            // 61 one-second samples of the river's height.
            Times(61, () => { Fast(1f); heights.Add(river.transform.localPosition.y); });
            // The height stays within 779 to 793, allowing a hundredth for rounding.
            Assert.All(heights, y => Assert.InRange(y, 778.99f, 793.01f));
            // It reaches the top within the minute.
            Assert.True(heights.Max() > 792.9f);
            // After 61 seconds it is back near the bottom.
            Assert.InRange(heights[^1], 779f, 780f);
        }

        [Fact] // J128
        public void NoLavaHeatOnTheRestIsland()
        {
            ClimbMap(18, 0);
            Place(3);
            Lava river = Object.FindObjectsByType<Lava>(FindObjectsSortMode.None).Single(l => l.name == "River");
            // With the chain built, a rest island exists by the river. The finally switches it off
            // again.
            TrueFinalAscent.FinalAscentBuilder.ChainBuild = true;
            try
            {
                Host.Frames();
                Bounds rest = river.transform.parent.Find("TFA_CalderaRest").GetComponent<Collider>().bounds;
                // Standing 0.1 m above the top of the rest, over the river's centre.
                Me.transform.position = new Vector3(river.transform.position.x, rest.max.y + 0.1f, river.transform.position.z);
                Clear();
                Seconds(2f);
                // On the rest, two seconds bring no heat.
                Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Hot));
                // Without the chain, the same spot must heat him.
                TrueFinalAscent.FinalAscentBuilder.ChainBuild = false;
                Seconds(2f);
                Assert.True(Status(CharacterAfflictions.STATUSTYPE.Hot) > 0f);
            }
            finally { TrueFinalAscent.FinalAscentBuilder.ChainBuild = false; }
        }

        // The Kiln on map 0 with its lava rising, the scout in it.
        static LavaRising Kiln(bool wait = false)
        {
            ClimbMap(18, 0);
            // The one rising lava that rises in real time.
            LavaRising rising = LavaRising.ALL_LAVA.Single(l => l.risingFieldType == LavaRising.RisingFieldType.Realtime);
            // Unless asked to wait, the lava starts rising at once.
            if (!wait) rising.initialWaitTime = 0f;
            // Put in segment 4 at the Kiln point.
            Place(4, new Vector3(0f, 401f, 1350f));
            return rising;
        }

        [Fact] // J129: the Kiln's lava rising from the climb's start, its ash falling from 45 s in each minute
        public void KilnAshHeatsUnlessByAStoneOrAboveTheRiser()
        {
            LavaRising rising = Kiln(wait: true);
            // One second into the ash, which starts 45 seconds into each minute of rising.
            Until(() => rising.started && rising.timeTraveled % 60f >= 46f);
            float hot = Status(CharacterAfflictions.STATUSTYPE.Hot);
            Seconds(2f, 0.25f);
            // Two seconds of ash add 0.03 to 0.06 Hot.
            Assert.InRange(Status(CharacterAfflictions.STATUSTYPE.Hot) - hot, 0.03f, 0.06f);
            Assert.Equal(1f, KilnAsh.Drawn);
            // One metre left of the stone that petrifies, the one whose modifier has applyPetrify.
            Me.transform.position = Object.FindObjectsByType<CollisionModifier>(FindObjectsSortMode.None).Single(m => m.applyPetrify).transform.position - Vector3.right;
            Seconds(1f, 0.25f);
            Assert.True(KilnAsh.Sheltered);
            // Sheltered, no ash is drawn.
            Assert.Equal(0f, KilnAsh.Drawn);
            // One metre above the lava's top.
            Me.transform.position = rising.topTransform.position + Vector3.up;
            hot = Status(CharacterAfflictions.STATUSTYPE.Hot);
            Seconds(1f, 0.25f);
            // Above the top, Hot does not rise.
            Assert.True(Status(CharacterAfflictions.STATUSTYPE.Hot) <= hot);
        }

        [Fact] // J130
        public void KilnAshWarnsThenThickensAndClears()
        {
            LavaRising rising = Kiln();
            GamefeelHandler shake = GamefeelHandler.instance;
            float[] drawn = new[] { 39.9f, 40.1f, 42.5f, 50f, 61f, 63f }.Select(at =>
            {
                // The time is set and Tick is called directly, without a frame.
                rising.timeTraveled = at;
                float before = shake.perlinAmount;
                KilnAsh.Tick();
                // The shake rises only at 40.1, the warning.
                Assert.Equal(at == 40.1f, shake.perlinAmount > before);
                return KilnAsh.Drawn;
            }).ToArray();
            // The expected values fit a rise from 40 s to full at 45 s, with 40.1 giving 0.1 / 5 =
            // 0.02 and 42.5 giving 2.5 / 5 = 0.5, and a fall to nothing by 63 s.
            Assert.Equal(new[] { 0f, 0.02f, 0.5f, 1f, 0.5f, 0f }, drawn.Select(d => (float)Math.Round(d, 3)));
            ParticleSystem ash = Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Single(p => p.name == "UltimateAscent Kiln Ash");
            Assert.True(ash.isPlaying);
            // After the last tick the ash emits nothing, though the system still plays.
            Assert.Equal(0f, ash.emission.rateOverTimeMultiplier);
            Assert.Contains(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.name == "UltimateAscent Kiln Smoke");
        }

        [Fact] // J131
        public void KilnAshClearsAPocketInTheFogAndPutsItBack()
        {
            LavaRising rising = Kiln();
            FogSphere fog = Object.FindAnyObjectByType<FogSphere>();
            // The fog's state before the ash, to compare against after.
            var clear = (fog.currentSize, fog.ENABLE, fog.fogPoint);
            rising.timeTraveled = 50f;
            Host.Frames();
            // In full ash the fog shrinks to size 3 with ENABLE 0.999 and nothing revealed.
            Assert.Equal((3f, 0.999f, 0f), (fog.currentSize, fog.ENABLE, fog.REVEAL_AMOUNT));
            // The fog is centred on the camera.
            Assert.True(Vector3.Distance(MainCamera.instance.transform.position, fog.fogPoint) < 0.01f);
            rising.timeTraveled = 63f;
            Host.Frames();
            // After the ash the fog is exactly as before.
            Assert.Equal(clear, (fog.currentSize, fog.ENABLE, fog.fogPoint));
        }

        [Fact] // J132: the scouts gone on to the Alpine, the fog reaches the one left on the beach
        public void TheFogPoisonsAndHurtsThreefoldAndIsTinted()
        {
            ClimbMap(18, 0);
            FogSphere fog = Object.FindAnyObjectByType<FogSphere>();
            Place(2);
            Clear();
            Host.Frames();
            // The fog brings no Cold but does add Poison.
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Cold));
            Assert.True(Status(CharacterAfflictions.STATUSTYPE.Poison) > 0f);
            // Injury is three times the fog's rate for one frame.
            Assert.Equal(3f * fog.injuryPerSecond * Time.deltaTime, Status(CharacterAfflictions.STATUSTYPE.Injury), 6);
            // The block's private values map is read by shader property id.
            var values = (IDictionary<int, object>)typeof(MaterialPropertyBlock).GetField("values", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(fog.mpb);
            // The tint must be the purple colour with zero alpha.
            Assert.Equal(new Color(0.5f, 0.05f, 0.5f, 0f), values[Shader.PropertyToID("_FogtintColor")]);
        }

        // ---- ascents 19 to 24 ----

        [Fact] // J133
        public void ReviveStatuesAreHiddenAndGiveNothing()
        {
            ClimbMap(19, 0);
            Place(1);
            RespawnChest statue = MapHandler.Instance.segments[1].segmentParent.GetComponentInChildren<RespawnChest>();
            // Two metres behind the statue.
            Me.transform.position = statue.transform.position + Vector3.back * 2f;
            // Five quarter-second frames, 1.25 seconds, to let the statue be hidden.
            Seconds(1.1f, 0.25f);
            // No renderer and no collider of the statue is left on.
            Assert.False(statue.GetComponentsInChildren<Renderer>().Any(r => r.enabled) || statue.GetComponentsInChildren<Collider>().Any(c => c.enabled));
            Assert.False(statue.IsInteractible(Me));
            // Finishing the interaction anyway must leave it closed.
            statue.Interact_CastFinished(Me);
            Assert.Equal(Luggage.LuggageState.Closed, statue.state);
            // Nothing is dropped within 3 m.
            Assert.DoesNotContain(Object.FindObjectsByType<Item>(FindObjectsSortMode.None), i => Vector3.Distance(i.transform.position, statue.transform.position) < 3f);
        }

        [Fact] // J134
        public void CursesAreHarsherFromAscent19()
        {
            ClimbMap(19, 0);
            // On ascent 19 the climb starts at 0.2 Curse, and each revive costs 0.15.
            Assert.Equal((0.2f, 0.15f), (Status(CharacterAfflictions.STATUSTYPE.Curse), Ascents.revivalCurse));
            ClimbMap(18, 0);
            // On ascent 18 both values are 0.05.
            Assert.Equal((0.05f, 0.05f), (Status(CharacterAfflictions.STATUSTYPE.Curse), Ascents.revivalCurse));
        }

        [Fact] // J135
        public void RevivesKeepPetrifyAndCurse()
        {
            ClimbMap(19, 0);
            // Petrify is set to 30 before the revives.
            Me.data.SetPetrify(30);
            Clear();
            Me.ReviveCharacter(false);
            Assert.Equal(30, Me.data.petrifyAmount);
            // A revive keeps the petrify and adds 0.15 Curse to cleared statuses.
            Assert.Equal(0.15f, Status(CharacterAfflictions.STATUSTYPE.Curse), 5);
            Me.ReviveCharacter(true);
            Assert.Equal(30, Me.data.petrifyAmount);
            // A second revive adds 0.15 more, to 0.3.
            Assert.Equal(0.3f, Status(CharacterAfflictions.STATUSTYPE.Curse), 5);
        }

        [Fact] // J136
        public void NeglectedBingBongWarnsThenCrabsAndReddens()
        {
            ClimbMap(20, 0);
            // Zero keeps him from being counted as passed out on the beach.
            Me.data.passedOutOnTheBeach = 0f;
            Clear();
            Seconds(12f, 0.25f);
            // After 12 seconds without Bing Bong, lines are spoken but no Crab is given.
            Assert.True(A20_BingBong.LinesSpoken > 0);
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Crab));
            Seconds(5f, 0.25f);
            // After 5 more seconds Crab and redness begin.
            Assert.True(Status(CharacterAfflictions.STATUSTYPE.Crab) > 0f && A20_BingBong.Redness > 0f);
            Assert.Contains(Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None), c => c.name == "UltimateAscent Bing Bong Red" && c.gameObject.activeSelf);
            Me.refs.items.SpawnItemInHand("BingBong");
            Host.Frames();
            // Holding Bing Bong resets the neglect timer.
            Assert.Equal(0f, A20_BingBong.neglectedFor);
        }

        [Fact] // J137
        public void BingBongIsHandedToTheMiniRunHost()
        {
            // A mini run that starts from a switched start. The finally puts both settings back.
            RunSettings.isMiniRun = true;
            RunSettings.SetValue(RunSettings.SETTINGTYPE.SwitchMiniRunStart, 1);
            try
            {
                int mark = Host.Mark();
                ClimbMap(20, 0);
                Place(1);
                Me.data.passedOutOnTheBeach = 0f;
                Me.data.isGrounded = true;
                // 3.5 seconds grounded in segment 1 before the hand-over is checked.
                Seconds(3.5f, 0.25f);
                Assert.True(A20_BingBong.HandedOver);
                // The spawned clone's name without "(Clone)".
                Assert.Equal("BingBong", Me.data.currentItem.name.Replace("(Clone)", ""));
                Assert.Contains(Host.LogSince(mark), l => l.Contains("Bing Bong is in the host's hands"));
            }
            finally
            {
                RunSettings.isMiniRun = false;
                RunSettings.SetValue(RunSettings.SETTINGTYPE.SwitchMiniRunStart, 0);
            }
        }

        [Theory] // J138; the revive statue (with ascent 19 switched off) curses too
        [InlineData("LuggageSmall", 0.06f, 0f)]
        [InlineData("LuggageBig", 0.1f, 0f)]
        [InlineData("LuggageEpic", 0.16f, 0f)]
        [InlineData("scout statue", 0.2f, 0.06f)]
        public void LuggageHurtsByItsGrade(string name, float injury, float curse)
        {
            ClimbMap(21, 0);
            // With ascent 19 off, the scout statue opens as luggage. The finally turns it back on.
            Plugin.AscentSwitches[19].Value = false;
            try
            {
                Luggage luggage = Luggage.ALL_LUGGAGE.First(l => l.name == name);
                Clear();
                // Finishing the cast opens the luggage directly.
                luggage.Interact_CastFinished(Me);
                // Injury grows with the grade: small 0.06, big 0.1, epic 0.16, and the statue 0.2
                // with 0.06 Curse.
                Assert.Equal(injury, Status(CharacterAfflictions.STATUSTYPE.Injury), 5);
                Assert.Equal(curse, Status(CharacterAfflictions.STATUSTYPE.Curse), 5);
                Assert.Equal(Luggage.LuggageState.Opened, luggage.state);
            }
            finally { Plugin.AscentSwitches[19].Value = true; }
        }

        [Fact] // J138
        public void TheClownChestPlaysATrickInstead()
        {
            ClimbMap(21, 0);
            Luggage luggage = Luggage.ALL_LUGGAGE.First(l => l.name == "LuggageBig");
            // The tag turns the big luggage into a clown chest.
            luggage.gameObject.tag = "ClownLuggage";
            // Trick 0 is chosen for the next opening.
            A21_PainfulLuggage.NextTrick = 0;
            Clear();
            luggage.Interact_CastFinished(Me);
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Injury));
            // The trick gives 0.45 Drowsy instead of Injury.
            Assert.Equal(0.45f, Status(CharacterAfflictions.STATUSTYPE.Drowsy), 3);
        }

        // The episodes of ascent 22 come by chance: frames of a second until one has (the other statuses kept off, so the scout stays awake).
        static void Episode(CharacterAfflictions.STATUSTYPE ailment, Func<bool> started)
        {
            // The fixed seed makes the episode come at the same time on each run.
            UnityEngine.Random.InitState(22);
            // Each check clears statuses, sets only the ailment to 0.8 and keeps him off the
            // beach's passed-out count, then asks whether the episode began. Until plays one
            // second between checks.
            Until(() => { Clear(); Set(ailment, 0.8f); Me.data.passedOutOnTheBeach = 0f; return started(); });
        }

        [Fact] // J139
        public void SporesNumbThenBurst()
        {
            ClimbMap(22, 0);
            Clear();
            int bursts = A22_Episodes.Bursts;
            Episode(CharacterAfflictions.STATUSTYPE.Spores, () => Aff.HasAfflictionType(Affliction.AfflictionType.Numb, out _));
            // The spores are cleared once he is numb, and the burst must still come within 3.5
            // seconds.
            Set(CharacterAfflictions.STATUSTYPE.Spores, 0f);
            Seconds(3.5f, 0.25f);
            Assert.Equal(bursts + 1, A22_Episodes.Bursts);
            Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name.StartsWith("UltimateAscent Spore Burst"));
        }

        [Theory] // J139: a burst from another scout
        [InlineData(2f, 0.6f, 0.025f)]
        [InlineData(6f, 0f, 0f)]
        public void ABurstKnocksDownAndSporesThoseWithinFiveMetres(float away, float fall, float spores)
        {
            ClimbMap(22, 0);
            Clear();
            Me.data.fallSeconds = 0f;
            // A burst event arrives as network event 171 at the given distance to his right.
            PhotonNetwork.ReceiveEvent(171, new object[] { "a22-spore-burst", Me.Center + Vector3.right * away, 9999 }, 2);
            // At 2 m he falls for 0.6 seconds and gets 0.025 Spores; at 6 m, nothing.
            Assert.Equal(fall, Me.data.fallSeconds, 3);
            Assert.Equal(spores, Status(CharacterAfflictions.STATUSTYPE.Spores), 3);
        }

        [Fact] // J140
        public void HeavyColdKnocksDownAndShivers()
        {
            ClimbMap(22, 0);
            Clear();
            int knocked = A22_Episodes.ColdKnockdowns;
            Episode(CharacterAfflictions.STATUSTYPE.Cold, () => A22_Episodes.ColdKnockdowns > knocked);
            // The knockdown lasts over 3 seconds.
            Assert.True(Me.data.fallSeconds > 3f);
        }

        [Fact] // J141
        public void HeatDarkensSwaysAndHalvesRegain()
        {
            ClimbMap(22, 0);
            Clear();
            int dizzies = A22_Episodes.Dizzies;
            Episode(CharacterAfflictions.STATUSTYPE.Hot, () => A22_Episodes.Dizzies > dizzies);
            // Heat is removed once he is dizzy, and the darkness still shows for 1.5 seconds.
            Set(CharacterAfflictions.STATUSTYPE.Hot, 0f);
            Seconds(1.5f, 0.25f);
            Assert.Equal(0.6f, A22_Episodes.Darkness, 3);
            Assert.Contains(Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None), c => c.name == "UltimateAscent Dizzy Dark" && c.gameObject.activeSelf);
            // The camera turns 0.01 to 5 degrees from where he looks.
            Assert.InRange(Quaternion.Angle(Quaternion.LookRotation(Me.data.lookDirection), MainCamera.instance.transform.rotation), 0.01f, 5f);
            Clear();
            (Me.data.currentStamina, Me.data.sinceUseStamina, Me.data.isGrounded) = (0.2f, 5f, true);
            EngineLoop.RunFrame(Time.fixedDeltaTime);
            // One step regains half the usual rate. With a 0.02 s step, 0.2 + 0.2 × 0.02 × 0.5 =
            // 0.202.
            Assert.Equal(0.2f + 0.2f * Time.fixedDeltaTime * 0.5f, Me.data.currentStamina, 5);
        }

        [Fact] // J142
        public void PoisonMakesABiteFailWithNausea()
        {
            ClimbMap(22, 0);
            Clear();
            // Poison at 0.6 and Hunger at 0.5 before the bite.
            Set(CharacterAfflictions.STATUSTYPE.Poison, 0.6f);
            Set(CharacterAfflictions.STATUSTYPE.Hunger, 0.5f);
            (int nauseas, int heard) = (A22_Episodes.Nauseas, A22_Episodes.StomachsHeard);
            Me.refs.items.SpawnItemInHand("Apple Berry Red");
            Me.data.currentItem.StartUsePrimary();
            Host.Frames();
            // The failed bite leaves Hunger unchanged.
            Assert.Equal(0.5f, Status(CharacterAfflictions.STATUSTYPE.Hunger), 3);
            // Exactly one nausea and one stomach sound.
            Assert.Equal((nauseas + 1, heard + 1), (A22_Episodes.Nauseas, A22_Episodes.StomachsHeard));
            Assert.True(A22_Episodes.Nauseous && A22_Episodes.BentOver(Me));
            Me.input.movementInput = Vector2.one;
            Host.Frames();
            // While he is bent over, movement input is cleared.
            Assert.Equal(Vector2.zero, Me.input.movementInput);
        }

        [Fact] // J143: with half the Cold bar he walks on the beach and climbs a Caldera rock 17.5% slower
        public void ColdSlowsClimbingAndWalking()
        {
            ClimbMap(22, 0);
            Rigidbody hip = Me.GetBodypart(BodypartType.Hip).rig;
            // Walking forward throughout.
            Me.input.movementInput = new Vector2(0f, 1f);
            // Warm and then cold, what a physics step (after a first one) adds to his walk's speed or his hands' height.
            float Slowed(Func<float> of)
            {
                // Each pass runs one step, samples, runs one more and takes the difference, first
                // warm and then with half the Cold bar. The result is cold over warm.
                float[] steps = new float[2];
                for (int i = 0; i < 2; i++)
                {
                    Clear();
                    if (i == 1) Set(CharacterAfflictions.STATUSTYPE.Cold, 0.5f);
                    EngineLoop.RunFrame(Time.fixedDeltaTime);
                    float from = of();
                    EngineLoop.RunFrame(Time.fixedDeltaTime);
                    steps[i] = of() - from;
                }
                return steps[1] / steps[0];
            }
            // 0.825 is 17.5% slower walking with Cold at 0.5.
            Assert.Equal(0.825f, Slowed(() => hip.linearVelocity.magnitude), 3);
            Place(3, BeforeARock());
            Me.refs.climbing.TryToStartWallClimb(true, Vector3.forward, false, 3f);
            // The same slowing of the hands' height while climbing.
            Assert.Equal(0.825f, Slowed(() => Me.data.climbPos.y), 3);
            // The climb speed mod stays 1, so the slowing does not come through it.
            Assert.Equal(1f, Me.refs.climbing.climbSpeedMod);
        }

        [Fact] // J144
        public void NightsGiveNoRestInjuriesWorsenAndWeightPullsDown()
        {
            ClimbMap(22, 0);
            DayNightManager day = DayNightManager.instance;
            float dt = Time.deltaTime;
            Clear();
            Set(CharacterAfflictions.STATUSTYPE.Drowsy, 0.5f);
            Set(CharacterAfflictions.STATUSTYPE.Injury, 0.5f);
            Host.Frames();
            // By day, Drowsy still falls by 0.02 per second.
            Assert.Equal(0.5f - 0.02f * dt, Status(CharacterAfflictions.STATUSTYPE.Drowsy), 6);
            // Injury grows by 0.00033333 per second.
            Assert.Equal(0.5f + 0.00033333f * dt, Status(CharacterAfflictions.STATUSTYPE.Injury), 6);
            (day.timeOfDay, day.isDay) = (23f, 0f);
            Set(CharacterAfflictions.STATUSTYPE.Weight, 0.5f);
            (Me.data.isClimbing, Me.data.groundedFor) = (false, 0f);
            Rigidbody hip = Me.GetBodypart(BodypartType.Hip).rig;
            hip.linearVelocity = Vector3.zero;
            Host.Frames();
            Assert.Equal(0.5f - 0.02f * dt, Status(CharacterAfflictions.STATUSTYPE.Drowsy), 6);
            // With 0.5 Weight, off the wall and just off the ground, one frame adds 50 per second
            // downward. With a 0.02 s frame, that is -1.
            Assert.Equal(-50f * dt, hip.linearVelocity.y, 4);
        }

        [Fact] // J145
        public void TheSunHeatsBeforeTheVolcano()
        {
            ClimbMap(23, 0);
            Clear();
            // Sixty ticks add 0.02 Hot on the beach.
            Times(60, A23_HotSun.Tick);
            Assert.Equal(0.02f, Status(CharacterAfflictions.STATUSTYPE.Hot), 4);
            Place(2);
            Clear();
            // In segment 2 the sun adds nothing.
            Times(60, A23_HotSun.Tick);
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Hot));
        }

        [Fact] // J146
        public void HeldItemsSmokeBurnAndCrumbleInTheSun()
        {
            int mark = Host.Mark();
            ClimbMap(23, 0);
            Me.refs.items.SpawnItemInHand("Marshmallow");
            Item held = Me.data.currentItem;
            int crumbled = A23_HotSun.Crumbled;
            // 360 ticks make the held marshmallow smoke.
            Times(360, A23_HotSun.Tick);
            Assert.NotNull(held.cooking.transform.Find(A23_HotSun.SunSmokeName));
            // 900 more, 1260 in all, cook it to level 3.
            Times(900, A23_HotSun.Tick);
            Assert.Equal(3, BurnedItems.CookedLevel(held));
            // 320 more, 1580 in all, crumble it once, with a sound and an ash puff.
            Times(320, A23_HotSun.Tick);
            Assert.Equal(crumbled + 1, A23_HotSun.Crumbled);
            Assert.True(A23_HotSun.CrumbleSoundPlays > 0 && A23_HotSun.AshPuffs > 0);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("burned in the sun"));
        }

        [Theory] // J147: a scout who stays in the lava river until he passes out
        [InlineData(24, true)]
        [InlineData(23, false)]
        public void PassingOutKillsOnAscent24(int ascent, bool dies)
        {
            ClimbMap(ascent, 0);
            // In the lava river of segment 3.
            Place(3, new Vector3(33f, 289f, 1100f));
            // At most 30 seconds until he dies or passes out.
            Until(() => Me.data.dead || Me.data.passedOut, 30);
            // On 24 passing out kills; on 23 he only passes out.
            Assert.Equal(dies, Me.data.dead);
            Assert.Equal(!dies, Me.data.passedOut);
        }

        // ---- the status rules ----

        [Fact] // J156
        public void TheNadirHalvesRecovery()
        {
            ClimbMap(9, 0);
            (TrueFinalAscent.FinalAscent.Active, TrueFinalAscent.FinalAscentPlace.Now) = (true, "Nadir");
            try
            {
                Host.Frames();
                Clear();
                Set(CharacterAfflictions.STATUSTYPE.Hot, 0.5f);
                Set(CharacterAfflictions.STATUSTYPE.Spores, 0.5f);
                Host.Frames();
                // Recovery is halved: Hot falls by 0.5 × 0.02 per second.
                Assert.Equal(0.5f - 0.5f * 0.02f * Time.deltaTime, Status(CharacterAfflictions.STATUSTYPE.Hot), 6);
                // Spores fall by 0.5 × 0.005 per second.
                Assert.Equal(0.5f - 0.5f * 0.005f * Time.deltaTime, Status(CharacterAfflictions.STATUSTYPE.Spores), 7);
            }
            finally { (TrueFinalAscent.FinalAscent.Active, TrueFinalAscent.FinalAscentPlace.Now) = (false, null); }
        }

        [Theory] // J157
        [InlineData(17, true)]
        [InlineData(13, false)]
        public void SetAllWritesStatusesExactlyOnTheRewindingAscents(int ascent, bool exact)
        {
            ClimbMap(ascent, 0);
            Clear();
            float[] wanted = new float[Aff.currentStatuses.Length];
            (wanted[0], wanted[3], wanted[4]) = (0.3f, float.NaN, -1f);
            // Crab is preset and must keep its 0.2 through SetAll in both cases.
            Set(CharacterAfflictions.STATUSTYPE.Crab, 0.2f);
            Aff.SetAll(wanted);
            // On the rewinding ascents the value is written exactly; otherwise it is not.
            Assert.Equal(exact ? 0.3f : 0f, Status(CharacterAfflictions.STATUSTYPE.Injury));
            Assert.Equal(0.2f, Status(CharacterAfflictions.STATUSTYPE.Crab));
            // Otherwise the 0.3 goes to the incremental status at the same index.
            Assert.Equal(exact ? 0f : 0.3f, Aff.currentIncrementalStatuses[0]);
        }

        [Fact] // J158
        public void SpruceNeedlesStickInItemsAndReplaceSpines()
        {
            ClimbMap(9, 0);
            // A stone 3 m in front of him.
            Item stone = PhotonNetwork.Instantiate("0_Items/Stone", Me.Center + Vector3.forward * 3f, Quaternion.identity).GetComponent<Item>();
            // Forty-five needle events on the stone.
            Times(45, () => PhotonNetwork.ReceiveEvent(171, new object[] { "spruceneedleitem", stone.photonView.ViewID, Vector3.zero, Vector3.forward }, 2));
            // The needles stop at the most an item can hold.
            Assert.Equal(SpruceNeedles.MostInItem, SpruceNeedles.InItem(stone));
            Aff.AddThorn(Me.Center, 0);
            // The index of the thorn stuck in him.
            int at = Aff.physicalThorns.FindIndex(t => t.stuckIn);
            ThornOnMe thorn = Aff.physicalThorns[at];
            MeshRenderer spine = thorn.GetComponentInChildren<MeshRenderer>(true);
            PhotonNetwork.ReceiveEvent(171, new object[] { "spruceneedle", Me.photonView.ViewID, at }, 2);
            // A needle event on that thorn shows the needle and hides the spine.
            Assert.True(SpruceNeedles.Shows(thorn) && !spine.enabled);
            thorn.DisableThorn();
            // Disabling the thorn hides the needle and shows the spine again.
            Assert.False(SpruceNeedles.Shows(thorn) || !spine.enabled);
        }

        [Fact] // J159
        public void StatusEffectsAreSpacedOut()
        {
            ClimbMap(9, 0);
            // A second of play first, as a run has had since the game started.
            Seconds(1f, 0.25f);
            GUIManager gui = GUIManager.instance;
            // Effects are cleared after one second of play.
            gui.statusFX.Clear();
            // Two Poison, two Hot and three Injury effects are added at once.
            Times(2, () => gui.AddStatusFX(CharacterAfflictions.STATUSTYPE.Poison, 0.1f));
            Times(2, () => gui.AddStatusFX(CharacterAfflictions.STATUSTYPE.Hot, 0.1f));
            Times(3, () => gui.AddStatusFX(CharacterAfflictions.STATUSTYPE.Injury, 0.1f));
            Seconds(0.5f, 0.25f);
            // After half a second, one more Poison and one more Hot.
            gui.AddStatusFX(CharacterAfflictions.STATUSTYPE.Poison, 0.1f);
            gui.AddStatusFX(CharacterAfflictions.STATUSTYPE.Hot, 0.1f);
            // The expected counts are Hot 1, Poison 2 and Injury 3.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Injury }
                .Select(t => gui.statusFX.Count(fx => fx.type == t)));
        }
    }
}
