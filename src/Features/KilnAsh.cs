/*
 * Runs a periodic ash storm in the volcano kiln, timed by the rising lava's travelled time. Each
 * 60-second cycle has a 5-second warning and then 15 seconds of burning, during which a local
 * character inside the kiln gains Hot status unless near a petrifying stone or at the lava's top
 * marker. Tick works out phase, shelter and the drawn thickness, then uses that shared state to
 * drive the fog sphere and two particle clouds that follow the camera. The fog sphere's own values
 * are snapshotted before use and restored when the ash clears, and Reset drops every cached scene
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UltimateAscent.Core;
using UltimateAscent.Compat;
using UnityEngine;
using Object = UnityEngine.Object;
namespace UltimateAscent.Features
{
    internal static class KilnAsh
    {
        /// <summary>
        /// Length of one ash cycle in seconds of lava travel time; ClockPhase is that time modulo
        /// this.
        /// </summary>
        internal const float Period = 60f;
        /// <summary>
        /// Burning covers the last 15 seconds of each cycle, phases 45 to 60.
        /// </summary>
        internal const float Seconds = 15f;
        /// <summary>
        /// Thickness ramps up over the 5 seconds before burning, phases 40 to 45, and the rumble
        /// fires on crossing 40.
        /// </summary>
        internal const float WarningSeconds = 5f;
        /// <summary>
        /// After the cycle wraps, thickness fades from 1 to 0 over the first 2 seconds of the next
        /// cycle.
        /// </summary>
        internal const float ClearingSeconds = 2f;
        /// <summary>
        /// Base Hot status per second, passed through A15_StrongerAilments.FromAscent15 and scaled
        /// by frame time before it is added.
        /// </summary>
        internal const float Heat = 0.03f;
        internal static readonly Color AshColour = new Color(0.36f, 0.33f, 0.31f, 0f);
        /// <summary>
        /// Radius of clear air the fog sphere keeps around the camera while the ash is drawn.
        /// </summary>
        private const float ClearAir = 3f;
        /// <summary>
        /// Emission per second at full thickness; Cloud multiplies this and FlakeRate by the drawn
        /// level.
        /// </summary>
        private const float SmokeRate = 90f;
        private const float FlakeRate = 300f;
        private static ParticleSystem smoke;
        private static ParticleSystem flakes;
        /// <summary>
        /// Source label passed with every Hot status this hazard adds.
        /// </summary>
        private const string HeatSource = "kiln ash";
        /// <summary>
        /// Default reach for NearStone: the capsule radius, and part of the coarse prefilter
        /// radius.
        /// </summary>
        internal const float StoneShelter = 3f;
        /// <summary>
        /// Time shelterFade takes to move fully between 0 and 1.
        /// </summary>
        private const float ShelterFadeSeconds = 0.5f;
        /// <summary>
        /// Cached non-trigger colliders under petrifying surfaces; stoneSet mirrors them for fast
        /// lookup and stoneLayers holds their layers as one mask.
        /// </summary>
        private static Collider[] stones;
        private static readonly HashSet<Collider> stoneSet = new HashSet<Collider>();
        /// <summary>
        /// Time of the last stone search, so re-searching happens at most once per 5 seconds.
        /// </summary>
        private static float stonesSearched = float.NegativeInfinity;
        private static int stoneLayers;
        /// <summary>
        /// Fixed buffer for the capsule overlap; a full buffer makes NearStone repeat the query
        /// with an allocating call.
        /// </summary>
        private static readonly Collider[] nearby = new Collider[128];
        /// <summary>
        /// Moves toward 1 while sheltered and toward 0 otherwise, so Drawn eases in and out instead
        /// of jumping.
        /// </summary>
        private static float shelterFade;
        /// <summary>
        /// Reused particle buffer for Fade, grown to a system's maxParticles when too small.
        /// </summary>
        private static ParticleSystem.Particle[] fading;
        private static LavaRising lava;
        /// <summary>
        /// Bounds of the chosen lava's first renderer; only valid while kilnKnown is true.
        /// </summary>
        private static Bounds kiln;
        private static bool kilnKnown;
        /// <summary>
        /// Time of the last lava search; KilnLava searches again once a second has passed.
        /// </summary>
        private static float lavaLooked = float.NegativeInfinity;
        private static FogSphere sphere;
        private static bool weActivated;
        /// <summary>
        /// Fog sphere values from before the ash took it over; non-null means the sphere is
        /// currently borrowed.
        /// </summary>
        private static Saved saved;
        /// <summary>
        /// Phase from the previous tick, or -1 when there was none, so the rumble fires only on a
        /// real crossing.
        /// </summary>
        private static float lastPhase = -1f;
        internal static bool Sheltered { get; private set; }
        /// <summary>
        /// Ash thickness from 0 to 1 after shelter fading; it drives the fog sphere and the
        /// particle emission.
        /// </summary>
        internal static float Drawn { get; private set; }
        internal static bool Drawing => Drawn > 0f && sphere != null && !Tfa.IceFogDrawing;
        private static bool On => Rules.Enabled(18) && Map.InVolcanoKiln;
        internal const float FlakeSizeMin = 0.08f;
        internal const float FlakeSizeMax = 0.2f;
        internal static readonly Color SmokeDark = new Color(0.5f, 0.48f, 0.46f, 0.6f);
        internal static readonly Color SmokeLight = new Color(0.66f, 0.63f, 0.6f, 0.85f);
        internal static readonly Color FlakeDark = new Color(0.82f, 0.8f, 0.77f, 1f);
        internal static readonly Color FlakeLight = new Color(0.96f, 0.94f, 0.9f, 1f);
        /// <summary>Every particle in the cloud.</summary>
        internal static int SmokeParticles => (smoke != null ? smoke.particleCount : 0) + (flakes != null ? flakes.particleCount : 0);
        /// <summary>
        /// Clears all cached scene references and per-run state, so the next Tick and property
        /// reads search the scene afresh.
        /// </summary>
        internal static void Reset()
        {
            smoke = null;
            flakes = null;
            lava = null;
            lavaLooked = float.NegativeInfinity;
            kilnKnown = false;
            sphere = null;
            weActivated = false;
            lastPhase = -1f;
            saved = null;
            Drawn = 0f;
            stones = null;
            stoneSet.Clear();
            stonesSearched = float.NegativeInfinity;
            shelterFade = 0f;
            Sheltered = false;
        }
        /// <summary>
        /// Picks the realtime rising lava for the current segment, searching again if none is
        /// cached, the segment changed, or a second has passed. With several candidates it prefers
        /// the one whose footprint lies under the local character, then one that is running, then
        /// the first. A new pick invalidates the cached kiln bounds, which are then read from that
        /// lava's first renderer.
        /// </summary>
        private static LavaRising KilnLava()
        {
            if (lava == null || lava.requiredSegment != Map.CurrentSegment || Time.time - lavaLooked >= 1f)
            {
                lavaLooked = Time.time;
                var here = Map.CurrentSegment;
                var risers = LavaRising.ALL_LAVA.Where(l =>
                    l != null && l.lava != null && l.requiredSegment == here
                    && l.risingFieldType == LavaRising.RisingFieldType.Realtime).ToList();
                var me = Character.localCharacter;
                var pick = risers.Count <= 1 || me == null
                    ? null
                    : risers.FirstOrDefault(l => Over(l, me.Center)) ?? risers.FirstOrDefault(l => l.started && !l.ended);
                pick = pick ?? risers.FirstOrDefault();
                if (pick != lava) { lava = pick; kilnKnown = false; }
            }
            if (lava != null && !kilnKnown && lava.lava != null)
            {
                var renderer = lava.lava.GetComponentsInChildren<Renderer>(true).FirstOrDefault();
                if (renderer != null) { kiln = renderer.bounds; kilnKnown = true; }
            }
            return lava;
        }
        internal static LavaRising Lava => KilnLava();
        /// <summary>
        /// Checks only x and z against the first renderer's bounds, so height is ignored.
        /// </summary>
        private static bool Over(LavaRising rising, Vector3 point)
        {
            var renderer = rising.lava.GetComponentsInChildren<Renderer>(true).FirstOrDefault();
            if (renderer == null) return false;
            var b = renderer.bounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z;
        }
        /// <summary>
        /// Inside the kiln means within the lava footprint horizontally and no more than 5 units
        /// below the lava surface; with the surface at y 100, a point at y 96 counts and one at y
        /// 94 does not.
        /// </summary>
        internal static bool InKiln(Vector3 position)
        {
            var rising = KilnLava();
            if (rising == null || !kilnKnown || rising.lava == null) return false;
            return position.x >= kiln.min.x && position.x <= kiln.max.x
                && position.z >= kiln.min.z && position.z <= kiln.max.z
                && position.y >= rising.lava.position.y - 5f;
        }
        /// <summary>
        /// Being at or above the lava's top marker exempts the character from burning.
        /// </summary>
        internal static bool AtTop(Vector3 position)
        {
            var rising = KilnLava();
            return rising != null && rising.topTransform != null && position.y >= rising.topTransform.position.y;
        }
        internal static IReadOnlyList<Collider> Stones
        {
            get
            {
                // Rebuilt when the cache is empty or its first collider was destroyed, but at most
                // every 5 seconds, so a scene with no stones is not scanned every frame.
                if (stones == null || stones.Length == 0 || stones[0] == null)
                {
                    if (Time.time - stonesSearched >= 5f)
                    {
                        stonesSearched = Time.time;
                        // Gathers the non-trigger colliders under every collision or climb
                        // modifier that petrifies, with duplicates removed.
                        stones = Object.FindObjectsByType<CollisionModifier>(FindObjectsSortMode.None)
                            .Where(m => m.applyPetrify).Cast<Component>()
                            .Concat(Object.FindObjectsByType<ClimbModifierSurface>(FindObjectsSortMode.None)
                                .Where(m => m.applyPetrify).Cast<Component>())
                            .SelectMany(part => part.GetComponentsInChildren<Collider>()).Where(c => !c.isTrigger)
                            .Distinct().ToArray();
                        stoneSet.Clear();
                        stoneSet.UnionWith(stones);
                        // Layer mask for the physics query; colliders on layers 0 and 9 give 1 |
                        // 512 = 513.
                        stoneLayers = stones.Aggregate(0, (mask, c) => mask | (1 << c.gameObject.layer));
                    }
                }
                return stones ?? Array.Empty<Collider>();
            }
        }
        /// <summary>
        /// Tests whether any stone lies within reach of a capsule running from the lower hand to
        /// the head. A cheap bounds check against the core first rules out frames with no stone
        /// nearby, then a layer-filtered physics overlap confirms that a hit is a known stone.
        /// </summary>
        internal static bool NearStone(Character character, float reach = StoneShelter)
        {
            var all = Stones;
            if (all.Count == 0) return false;
            var head = character.Head;
            var core = character.Center;
            var leftHand = character.GetBodypartRig(BodypartType.Hand_L);
            var rightHand = character.GetBodypartRig(BodypartType.Hand_R);
            // Without both hand rigs, the lower end is the head mirrored through the core.
            var hand = leftHand != null && rightHand != null
                ? (leftHand.position.y < rightHand.position.y ? leftHand.position : rightHand.position)
                : core - (head - core);
            // The prefilter radius is reach plus the longer of core-to-head and core-to-hand, so
            // any collider the capsule could touch passes; reach 3 with head 0.8 and hand 0.6 from
            // the core gives 3.8.
            var screenRadius = reach + Mathf.Max(Vector3.Distance(core, head), Vector3.Distance(core, hand));
            bool near = false;
            foreach (var candidate in all)
            {
                if (candidate != null && candidate.enabled && candidate.gameObject.activeInHierarchy
                    && candidate.bounds.SqrDistance(core) <= screenRadius * screenRadius) { near = true; break; }
            }
            if (!near) return false;
            // The mask keeps the query to stone layers, but other colliders on those layers can
            // still come back, hence the stoneSet check below.
            int found = Physics.OverlapCapsuleNonAlloc(hand, head, reach, nearby, stoneLayers, QueryTriggerInteraction.Ignore);
            var candidates = nearby;
            if (found >= nearby.Length) { candidates = Physics.OverlapCapsule(hand, head, reach, stoneLayers, QueryTriggerInteraction.Ignore); found = candidates.Length; }
            for (int i = 0; i < found; i++)
                if (stoneSet.Contains(candidates[i])) return true;
            return false;
        }
        /// <summary>
        /// Returns the kiln lava only while it has started and not ended, so the clock reads -1
        /// outside that window.
        /// </summary>
        private static LavaRising Rising()
        {
            var rising = Map.InVolcanoKiln ? KilnLava() : null;
            return rising != null && rising.started && !rising.ended ? rising : null;
        }
        /// <summary>
        /// 130 seconds travelled gives phase 10 and minute 2.
        /// </summary>
        internal static float ClockPhase => Rising() is LavaRising rising ? rising.timeTraveled % Period : -1f;
        internal static int ClockMinute => Rising() is LavaRising rising ? (int)(rising.timeTraveled / Period) : -1;
        /// <summary>
        /// Negative when the rule is off, outside the kiln map, or with no running lava; Burning,
        /// Thickness and Tick all treat negative as no storm.
        /// </summary>
        internal static float Phase => On ? ClockPhase : -1f;
        internal static bool Burning => Phase >= Period - Seconds;
        /// <summary>
        /// Maps phase to thickness: 40 to 45 ramps up, 45 to 60 is full, 0 to 2 fades out, the rest
        /// is clear. Phase 42 gives 0.4, phase 50 gives 1, and phase 1 gives 0.5 as the previous
        /// storm clears.
        /// </summary>
        private static float Thickness(float phase)
        {
            if (phase < 0f) return 0f;
            const float begins = Period - Seconds - WarningSeconds;
            if (phase >= Period - Seconds) return 1f;
            if (phase >= begins) return (phase - begins) / WarningSeconds;
            if (phase < ClearingSeconds) return 1f - phase / ClearingSeconds;
            return 0f;
        }
        /// <summary>
        /// Order matters: Sheltered and shelterFade are updated before Drawn, and Drawn before
        /// Sphere and Cloud read it.
        /// </summary>
        internal static void Tick()
        {
            var me = Character.localCharacter;
            float phase = Phase;
            // Dead characters and those outside the kiln get no ash drawn and take no heat.
            bool in_ = me != null && !me.data.dead && phase >= 0f && InKiln(me.Center);
            Sheltered = in_ && NearStone(me);
            // With ShelterFadeSeconds at 0.5 the fade moves 2 per second, about 0.033 per frame at
            // 60 fps.
            shelterFade = Mathf.MoveTowards(shelterFade, Sheltered ? 1f : 0f, Time.deltaTime / ShelterFadeSeconds);
            Drawn = in_ ? Thickness(phase) * (1f - shelterFade) : 0f;
            const float warned = Period - Seconds - WarningSeconds;
            // Requiring a valid previous phase stops a rumble on the first tick after the clock
            // starts or the map is entered mid-warning.
            if (in_ && lastPhase >= 0f && lastPhase < warned && phase >= warned) Rumble(me);
            lastPhase = phase;
            // Heat is scaled by deltaTime each frame, so the rate per second does not depend on
            // frame rate.
            if (in_ && phase >= Period - Seconds && !Sheltered && !AtTop(me.Center))
                ExactStatus.Add(me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot,
                    A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Hot, Heat) * Time.deltaTime, HeatSource);
            Sphere();
            Cloud();
        }
        /// <summary>
        /// Creates the particle clouds on the first frame with ash, then keeps them at the camera.
        /// Shelter zeroes emission and fades live particles; otherwise emission follows Drawn, and
        /// at 0 the looping systems stop spawning.
        /// </summary>
        private static void Cloud()
        {
            // With nothing to draw and nothing made yet, creation is skipped.
            if (Drawn <= 0f && smoke == null) return;
            // If the template is missing, creation is tried again on the next tick.
            if (smoke == null && !MakeCloud()) return;
            var camera = MainCamera.instance != null ? MainCamera.instance.transform : null;
            if (camera != null)
            {
                smoke.transform.position = camera.position;
                // Flakes spawn 3 units above the camera so they fall into view.
                flakes.transform.position = camera.position + Vector3.up * 3f;
            }
            float level = Sheltered ? 0f : Drawn;
            var emission = smoke.emission; emission.rateOverTimeMultiplier = SmokeRate * level;
            var flakeEmission = flakes.emission; flakeEmission.rateOverTimeMultiplier = FlakeRate * level;
            if (Sheltered) { Fade(smoke); Fade(flakes); }
            if (Drawn > 0f && !smoke.isPlaying) { smoke.Play(true); flakes.Play(true); }
        }
        /// <summary>
        /// Multiplies each live particle's start alpha by exp(-dt/0.2); at 60 fps keep is about
        /// 0.92, so 255 becomes 234. Truncation to a byte drives alpha to 0, and at 0 the
        /// particle's lifetime is ended.
        /// </summary>
        private static void Fade(ParticleSystem system)
        {
            if (system.particleCount == 0) return;
            int most = system.main.maxParticles;
            if (fading == null || fading.Length < most) fading = new ParticleSystem.Particle[most];
            int n = system.GetParticles(fading);
            float keep = Mathf.Exp(-Time.deltaTime / 0.2f);
            for (int i = 0; i < n; i++)
            {
                var colour = fading[i].startColor;
                colour.a = (byte)(colour.a * keep);
                fading[i].startColor = colour;
                if (colour.a == 0) fading[i].remainingLifetime = 0f;
            }
            system.SetParticles(fading, n);
        }
        private static bool MakeCloud()
        {
            // Both clouds are cloned from one smoke template: the smoke is a larger, sparser box
            // of big slow puffs that drift up, the flakes a denser box of small particles that
            // fall.
            var template = A23_HotSun.SmokeTemplate();
            if (template == null) return false;
            smoke = Particles(template, "UltimateAscent Kiln Smoke", new Vector3(18f, 9f, 18f),
                700, 6f, 9f, 3f, 7f, 0.2f, 0.8f, SmokeDark, SmokeLight, -0.01f);
            flakes = Particles(template, "UltimateAscent Kiln Ash", new Vector3(16f, 8f, 16f),
                2400, 5f, 8f, FlakeSizeMin, FlakeSizeMax, 0.1f, 0.5f, FlakeDark, FlakeLight, 0.03f);
            return true;
        }
        /// <summary>
        /// Clones a template into a standalone, world-space, looping box emitter. Children and any
        /// extra components are destroyed, so only the particle system and its renderer remain.
        /// Emission starts at zero so the caller sets the rate, and each particle fades in over the
        /// first 20% of its life and out after 70%.
        /// </summary>
        internal static ParticleSystem Particles(ParticleSystem template, string name, Vector3 box,
            int most, float minLife, float maxLife, float minSize, float maxSize,
            float minSpeed, float maxSpeed, Color dark, Color light, float gravity)
        {
            var made = Object.Instantiate(template);
            made.name = name;
            // Detached from any parent so it can be placed at the camera freely.
            made.transform.SetParent(null, false);
            made.transform.rotation = Quaternion.identity;
            made.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var child in made.transform.Cast<Transform>().ToArray()) Object.DestroyImmediate(child.gameObject);
            foreach (var component in made.GetComponents<Component>())
                if (!(component is Transform) && !(component is ParticleSystem) && !(component is ParticleSystemRenderer))
                    Object.DestroyImmediate(component);
            var main = made.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = most;
            main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
            main.startColor = new ParticleSystem.MinMaxGradient(dark, light);
            main.gravityModifier = gravity;
            var shape = made.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            var emission = made.emission;
            emission.enabled = true;
            emission.rateOverTimeMultiplier = 0f;
            emission.burstCount = 0;
            var over = made.colorOverLifetime;
            over.enabled = true;
            var solid = new Gradient();
            solid.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            over.color = new ParticleSystem.MinMaxGradient(solid);
            return made;
        }
        /// <summary>
        /// Shakes the camera and plays one random sound from the eruption effect at the local head;
        /// each part is skipped if its object is absent.
        /// </summary>
        private static void Rumble(Character local)
        {
            if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(4f, 5f, 10f);
            var spawner = Object.FindAnyObjectByType<EruptionSpawner>(FindObjectsInactive.Include);
            var part = spawner != null && spawner.eruption != null
                ? spawner.eruption.GetComponentInChildren<SFX_PlayOneShot>(true) : null;
            var blast = part != null && part.sfxs != null && part.sfxs.Length > 0
                ? part.sfxs[UnityEngine.Random.Range(0, part.sfxs.Length)] : null;
            if (blast != null) blast.Play(local.Head);
        }
        /// <summary>
        /// Snapshot of the fog sphere fields the ash overrides.
        /// </summary>
        private sealed class Saved { internal float enable, size, reveal; internal Vector3 point; }
        [HarmonyPatch(typeof(FogSphere), "SetSharderVars")]
        private static class AroundTheView
        {
            /// <summary>
            /// Before the borrowed sphere pushes its shader values, it is moved to the camera each
            /// frame with a small clear radius, so the fog surrounds the viewer; ENABLE stays just
            /// below 1 at full thickness. Other spheres, and this one when not drawing, are left as
            /// they are.
            /// </summary>
            private static void Prefix(FogSphere __instance)
            {
                if (!Drawing || __instance != sphere || MainCamera.instance == null) return;
                __instance.fogPoint = MainCamera.instance.transform.position;
                __instance.currentSize = ClearAir;
                __instance.ENABLE = 0.999f * Drawn;
                __instance.REVEAL_AMOUNT = 0f;
            }
        }
        /// <summary>
        /// Borrows the scene's fog sphere while ash is drawn, snapshotting its fields once and
        /// activating it if it was inactive. When the ash stops, or the ice fog draws, the snapshot
        /// is written back and the object is deactivated only if this code activated it.
        /// </summary>
        private static void Sphere()
        {
            if (Drawn > 0f && !Tfa.IceFogDrawing)
            {
                if (sphere == null) sphere = Object.FindAnyObjectByType<FogSphere>(FindObjectsInactive.Include);
                if (sphere != null && saved == null)
                {
                    saved = new Saved { enable = sphere.ENABLE, size = sphere.currentSize, reveal = sphere.REVEAL_AMOUNT, point = sphere.fogPoint };
                    if (!sphere.gameObject.activeSelf) { sphere.gameObject.SetActive(true); weActivated = true; }
                }
                return;
            }
            if (sphere != null && saved != null)
            {
                sphere.ENABLE = saved.enable;
                sphere.currentSize = saved.size;
                sphere.REVEAL_AMOUNT = saved.reveal;
                sphere.fogPoint = saved.point;
                if (weActivated) sphere.gameObject.SetActive(false);
            }
            saved = null;
            weActivated = false;
        }
    }
}
