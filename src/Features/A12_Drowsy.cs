/*
 * Adds drowsiness to the local character in two cases: when FallAsleep is called from elsewhere,
 * and when a Reach finds another character nearby who can be helped. Both amounts go through
 * A15_StrongerAilments.FromAscent15 and are added with ExactStatus.Add under the tags "fall" and
 * "help". The static lastHelpTime limits help drowsiness to one addition per second on this
 * client. A prefix and postfix around Bodypart.SnapToAnim save a body part's rigidbody velocities
 * and write them back afterwards, so snapping to the animation leaves the part's motion unchanged.
 * AilmentSum totals six status values.
 */
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>The body lets go while the mind tries to stay awake.</summary>
    static class A12_Drowsy
    {
        /// <summary>
        /// Base amount for FallAsleep; FromAscent15 may change it before it is added.
        /// </summary>
        internal const float FallDrowsiness = 0.6f;
        /// <summary>
        /// Added once per qualifying Reach call, and the one-second throttle makes that at most
        /// once per second of continuous helping.
        /// </summary>
        internal const float HelpDrowsyPerSecond = 0.1f;

        internal static void FallAsleep(Character character)
        {
            // Only the client that owns the character adds the status; on every other client this
            // returns early.
            if (!Rules.Owns(character)) return;
            var type = CharacterAfflictions.STATUSTYPE.Drowsy;
            ExactStatus.Add(character.refs.afflictions, type,
                A15_StrongerAilments.FromAscent15(type, FallDrowsiness), "fall");
        }

        /// <summary>
        /// Example: Poison 0.1 and Drowsy 0.25 with the other four at zero gives 0.35. Status types
        /// other than these six are not counted.
        /// </summary>
        internal static float AilmentSum(CharacterAfflictions afflictions)
        {
            return afflictions
                .GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison)
                + afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy)
                + afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury)
                + afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger)
                + afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold)
                + afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot);
        }

        /// <summary>
        /// Starting at -10 lets the first Reach pass the one-second check at once. The field is
        /// static, so one throttle covers every character helped on this client.
        /// </summary>
        static float lastHelpTime = -10f;

        [HarmonyPatch(typeof(CharacterGrabbing), "Reach")]
        static class HelpingIsTiring
        {
            static void Postfix(CharacterGrabbing __instance)
            {
                Character helper = __instance.character;
                // Returns if feature 12 is off, if another client owns the helper, or if less than
                // one second has passed since the last help drowsiness.
                if (!Rules.Enabled(12) || !Rules.Owns(helper) || Time.time - lastHelpTime < 1f) return;
                foreach (Character other in Character.AllCharacters)
                {
                    // Targets must be other non-null characters whose centers are within 4 units
                    // of the helper's center.
                    if (other == null || other == helper
                        || Vector3.Distance(helper.Center, other.Center) > 4f) continue;
                    // Targets must also lie within 60 degrees of where the helper is looking.
                    if (Vector3.Angle(helper.data.lookDirection,
                        other.Center - helper.Center) > 60f) continue;
                    // The first target that passes every check stamps the time and adds
                    // drowsiness. The break stops a second target from adding more in the same
                    // call.
                    if (!CharacterGrabbing.TargetCanBeHelped(other, helper)) continue;
                    lastHelpTime = Time.time;
                    var type = CharacterAfflictions.STATUSTYPE.Drowsy;
                    ExactStatus.Add(helper.refs.afflictions, type,
                        A15_StrongerAilments.FromAscent15(type, HelpDrowsyPerSecond), "help");
                    break;
                }
            }
        }

        /// <summary>Falling asleep is not a reason to stop falling.</summary>
        [HarmonyPatch(typeof(Bodypart), "SnapToAnim")]
        static class NoFallCancel
        {
            internal struct Motion
            {
                internal Rigidbody rig;
                internal Vector3 linear;
                internal Vector3 angular;
            }

            /// <summary>
            /// The default state has a null rig, so the postfix does nothing whenever this prefix
            /// returns early.
            /// </summary>
            static void Prefix(Bodypart __instance, out Motion __state)
            {
                __state = default;
                if (!Rules.Enabled(12)) return;
                // Falls back to a parent Character when the body part's own reference is null.
                var character = __instance.character != null ? __instance.character
                    : __instance.GetComponentInParent<Character>();
                var rig = __instance.rig;
                // Skips kinematic rigidbodies and parts the local client does not own; only then
                // are the velocities captured.
                if (!Rules.Owns(character) || rig == null || rig.isKinematic) return;
                __state = new Motion { rig = rig, linear = rig.linearVelocity, angular = rig.angularVelocity };
            }

            static void Postfix(Motion __state)
            {
                // Checked again because the rig may have been destroyed or made kinematic during
                // SnapToAnim. Restoring writes the velocities from before the snap over whatever
                // SnapToAnim left behind.
                if (__state.rig != null && !__state.rig.isKinematic)
                {
                    __state.rig.linearVelocity = __state.linear;
                    __state.rig.angularVelocity = __state.angular;
                }
            }
        }
    }
}
