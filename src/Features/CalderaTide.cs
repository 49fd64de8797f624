/*
 * Moves the Volcano's "River" lava up and down on a phase clock that the host anchors and shares
 * through a room property. On each new run the host's Tick makes an anchor at phase 0, and it
 * replaces the anchor, keeping the phase, whenever the tide stops or restarts. Publish writes each
 * anchor to the room, and guests read it back through Receive inside TryPhase. Apply turns each
 * river's Animator off and sets its height from the anchor's phase at the current clock.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using Photon.Pun;
using Zorro.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UltimateAscent.Features
{
    // Ascent 18. The Volcano's rivers rise and fall on a clock the host
    // shares with the room.
    internal static class CalderaTide
    {
        private static readonly double MinPhase = -0.35;
        private static readonly double SecondsPerPhase = 17.8;
        private static readonly double SlowStart = 1.75;
        private static readonly double SlowEnd = 1.85;
        private static readonly double SlowSpeed = 0.15;
        /// <summary>
        /// A phase of 0 or sqrt(2π) gives cos(phase²) = 1, the river's low. A phase of sqrt(π),
        /// about 1.772, gives cos = -1, the high, and that lies inside the slow band from 1.75 to
        /// 1.85, so the river lingers near its top.
        /// </summary>
        private static readonly double MaxPhase = Math.Sqrt(2d * Math.PI);
        private static double Period => PhaseTime(MaxPhase);
        /// <summary>
        /// Seconds from MinPhase to a phase: 17.8 per unit of phase, plus 1/0.15 - 1 extra units
        /// for each unit inside the slow band. For MaxPhase that is 17.8 × (2.857 + 0.1 × 5.667) ≈
        /// 60.9 s, the Period; about 11.9 s of it is the slow band.
        /// </summary>
        private static double PhaseTime(double phase) =>
            SecondsPerPhase
            * (phase - MinPhase
               + Math.Max(0d, Math.Min(phase, SlowEnd) - SlowStart)
               * (1d / SlowSpeed - 1d));

        private static bool ValidPhase(double phase) =>
            Net.Finite(phase) && phase >= MinPhase && phase <= MaxPhase;

        private static double Advance(double phase, double elapsed)
        {
            // The phase is turned into seconds, the elapsed time is added and the result wraps at
            // the Period. PhaseTime is then inverted piece by piece: before the band, inside it at
            // 0.15 of the speed, and after it. On wrapping, the phase goes back to MinPhase, where
            // the height is about 0.05 above the low.
            double time = (PhaseTime(phase) + elapsed) % Period;
            double slowStart = PhaseTime(SlowStart);
            double slowEnd = PhaseTime(SlowEnd);
            return time < slowStart ? MinPhase + time / SecondsPerPhase
                : time < slowEnd
                    ? SlowStart
                      + (time - slowStart) * SlowSpeed / SecondsPerPhase
                    : SlowEnd + (time - slowEnd) / SecondsPerPhase;
        }

        private const string RoomKey = "UA.tide";
        internal const float RegularCenter = 786f;
        private const float Amplitude = 7f;
        private const float LowLevel = 779f;

        private static readonly List<Lava> rivers = new List<Lava>();
        private static bool riversFound;

        /// <summary>
        /// The shared reference point: the phase at the clock time it was taken, and whether the
        /// tide has been running since then. While it is not running, At returns the phase
        /// unchanged.
        /// </summary>
        private sealed class Anchor
        {
            internal string run;
            internal double phase;
            internal double clock;
            internal bool running;
            internal double At(double now) => running
                ? Advance(phase, Net.Elapsed(now, clock))
                : phase;
        }

        private static Anchor anchor;
        /// <summary>
        /// The room value last published or read, compared by reference, so an unchanged value is
        /// parsed only once, even an invalid one.
        /// </summary>
        private static object received;

        /// <summary>
        /// Callers pass center = low + Amplitude, so the height runs from the low (cos = 1) up to
        /// low + 14 (cos = -1).
        /// </summary>
        private static float Height(double phase, float center) =>
            center + (float)(-Amplitude * Math.Cos(phase * phase));

        internal static void Reset()
        {
            anchor = null;
            received = null;
            rivers.Clear();
            riversFound = false;
            islands.Clear();
        }

        internal static void Follow()
        {
            if (!Rules.Enabled(18) || !Map.InVolcano) return;

            // The rivers are looked up once, and again whenever one of them
            // has been destroyed.
            if (!riversFound || rivers.Exists(l => l == null))
            {
                riversFound = true;
                rivers.Clear();
                rivers.AddRange(UnityEngine.Object.FindObjectsByType<Lava>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None
                ).Where(l => l.name == "River"));
            }

            // Follow runs at the start of every Tick. A river whose Lava component is disabled but
            // whose object is still active gets moved from here.
            foreach (Lava lava in rivers)
                if (!lava.enabled && lava.gameObject.activeInHierarchy) Apply(lava);
        }

        internal static void Tick()
        {
            Follow();

            if (!Rules.Enabled(18) || !Rules.IsHost) return;

            string run = Net.RunKey;
            if (run == null) return;

            // The tide stops while loading, while the time scale is 0, and outside the Volcano.
            bool running = !LoadingScreenHandler.loading && Time.timeScale > 0f
                           && Map.InVolcano;
            double now = Net.Clock;

            if (anchor == null || anchor.run != run)
            {
                // A new run starts at phase 0, the river's low.
                anchor = new Anchor { run = run, phase = 0d, clock = now,
                                      running = running };
                Publish();
                return;
            }

            if (anchor.running != running)
            {
                // On a stop or a start, the phase reached so far becomes the new anchor, so the
                // river resumes where it froze instead of jumping.
                anchor = new Anchor { run = run, phase = anchor.At(now),
                                      clock = now, running = running };
                Publish();
            }
        }

        private static void Publish()
        {
            object[] stored = { anchor.run, anchor.phase, anchor.clock, anchor.running };

            // Marking the published array as received means a later Receive on this client treats
            // it as already read.
            received = stored;
            Net.SetRoom(RoomKey, stored);
        }

        private static void Receive()
        {
            object stored = Net.GetRoom(RoomKey);
            if (ReferenceEquals(stored, received)) return;

            received = stored;
            if (!(stored is object[] values) || values.Length != 4) return;
            if (!(values[0] is string run && values[1] is double phase
                  && values[2] is double clock && values[3] is bool flowing)) return;
            // A malformed or out-of-range value leaves the previous anchor in place.
            if (!ValidPhase(phase) || !Net.Finite(clock)) return;

            anchor = new Anchor { run = run, phase = phase, clock = clock,
                                  running = flowing };
        }

        private static bool TryPhase(out double phase)
        {
            phase = 0d;
            // Guests take the host's anchor. An anchor from another run gives no phase.
            if (!Rules.IsHost) Receive();

            string run = Net.RunKey;
            if (anchor == null || run == null || anchor.run != run) return false;

            phase = anchor.At(Net.Clock);
            return true;
        }

        // Only the Volcano's rivers are moved; their own animation is turned
        // off.
        internal static bool Apply(Lava lava)
        {
            if (!Rules.Enabled(18) || lava.name != "River" || !Map.InVolcano)
                return true;

            Animator animator = lava.GetComponent<Animator>();
            if (animator == null) return true;

            if (animator.enabled)
                Overrides.Set(animator, "enabled", false);

            // No shared clock for this run yet: the river is left where it is.
            if (!TryPhase(out double phase)) return false;

            Vector3 place = lava.transform.position;
            // The low level depends on the parent's transform, so the tide follows a moved parent.
            place.y = Height(phase, Low(lava.transform) + Amplitude);
            lava.transform.position = place;
            return true;
        }

        // The colliders of the rest island beside each river.
        private static readonly Dictionary<Lava, Collider[]> islands =
            new Dictionary<Lava, Collider[]>();

        private const string RestIsland = "TFA_CalderaRest";

        // The river's low level, taken in its parent's space.
        private static float Low(Transform river)
        {
            Transform parent = river.parent;
            Vector3 local = river.localPosition;
            // Without a parent, 779 is used as a world height. Otherwise the point at local height
            // 779 under the river's x and z is taken through the parent's transform.
            return parent == null
                ? LowLevel
                : parent.TransformPoint(new Vector3(local.x, LowLevel, local.z)).y;
        }

        internal static bool OnRestIsland(Lava lava)
        {
            if (!Rules.Enabled(18) || lava == null
                || !Tfa.BuilderActive || Character.localCharacter == null)
                return false;

            // A missing piece is 'not on one', and is looked up only once.
            if (!islands.TryGetValue(lava, out Collider[] pieces))
            {
                // The island is found by name among the river's siblings. When it is absent, an
                // empty array is cached.
                Transform rest = lava.transform.parent != null
                    ? lava.transform.parent.Find(RestIsland) : null;
                pieces = rest != null
                    ? rest.GetComponentsInChildren<Collider>(true)
                    : Array.Empty<Collider>();
                islands[lava] = pieces;
            }

            if (pieces.Length == 0) return false;

            Vector3 at = Character.localCharacter.Center;

            // The top face, not the volume.
            foreach (Collider collider in pieces)
            {
                if (collider == null) continue;
                Bounds bounds = collider.bounds;

                // The character must be inside the island's x–z footprint and no more than 2 below
                // its top. There is no upper limit, so standing anywhere above the island also
                // counts.
                if (at.x >= bounds.min.x && at.x <= bounds.max.x
                    && at.z >= bounds.min.z && at.z <= bounds.max.z
                    && at.y >= bounds.max.y - 2f)
                    return true;
            }

            return false;
        }
    }
}
