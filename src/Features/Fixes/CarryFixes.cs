using HarmonyLib;
using UnityEngine;

namespace UltimateAscent.Features.Fixes;

// Two stuck carry states are repaired: a player still marked as carried whose
// carrier no longer holds him is released, and a local player who is carried
// while awake and alive is dropped by his carrier.
internal static class CarryFixes
{
    // How long a carried player may stay marked as carried by someone who no
    // longer holds him before he is released. This window distinguishes
    // "there for a few frames" from "stuck there".
    //
    // An awake carried player is dropped after three seconds, and again every
    // three seconds while he is still carried, in case a drop was lost.
    internal const float OrphanSeconds = 1.0f;
    internal const float AwakeSeconds = 3.0f;

    /// <summary>
    /// Running totals; Reset leaves them as they are.
    /// </summary>
    internal static int Freed;
    internal static int DropsAsked;

    internal static void Reset()
    {
        // Clears the per-character timers so entries from an earlier run do not carry over.
        orphanSince.Clear();
        awakeSince.Clear();
    }

    // Keyed on the carried player: the time at which each anomaly was first seen.
    private static readonly System.Collections.Generic.Dictionary<Character, float> orphanSince = new();
    private static readonly System.Collections.Generic.Dictionary<Character, float> awakeSince = new();

    [HarmonyPatch(typeof(CharacterCarrying), "FixedUpdate")]
    private static class LooseCarry
    {
        /// <summary>
        /// Runs on every player's carrying component; ___character is that player, treated here as
        /// the one who may be carried.
        /// </summary>
        private static void Prefix(CharacterCarrying __instance, Character ___character)
        {
            Character carried = ___character;
            CharacterData data = carried != null ? carried.data : null;
            if (data == null)
                return;

            Character carrier = data.carrier;

            // Not carried and carried by nobody: nothing to watch.
            if (!data.isCarried && carrier == null)
            {
                orphanSince.Remove(carried);
                awakeSince.Remove(carried);
                return;
            }

            float now = Time.time;

            // Marked as carried, but the carrier is gone or no longer holds him.
            if (carrier == null || carrier.data == null || carrier.data.carriedPlayer != carried)
            {
                // Restarts the awake timer, so a carry that resumes waits the full three seconds
                // again.
                awakeSince.Remove(carried); // no longer there for a few frames

                if (!orphanSince.TryGetValue(carried, out float seen))
                {
                    // The first sighting only records the time; a release needs a later
                    // FixedUpdate at least OrphanSeconds afterwards.
                    orphanSince[carried] = now;
                    return;
                }
                if (now - seen < OrphanSeconds)
                    return; // mid-release, give it its frames

                orphanSince.Remove(carried);
                // Carry flags, carry physics and carried weight are all reset together, so no part
                // of the carry is left behind.
                data.isCarried = false;
                data.carrier = null;
                __instance.ToggleCarryPhysics(false);
                carried.refs.afflictions.UpdateWeight();
                Freed++;
                return;
            }

            orphanSince.Remove(carried);

            // Only a local player who is alive and awake is dropped; dead and
            // passed-out players are carried as usual.
            if (!carried.IsLocal || data.dead || data.fullyPassedOut)
            {
                awakeSince.Remove(carried);
                return;
            }

            if (!awakeSince.TryGetValue(carried, out float noticed))
            {
                awakeSince[carried] = now;
                return;
            }
            if (now - noticed < AwakeSeconds)
                return;

            // Re-arms the timer, so the drop is asked again every three seconds rather than every
            // FixedUpdate.
            awakeSince[carried] = now;
            DropsAsked++;
            // The drop is requested on the carrier's component, but from the carried local
            // player's side.
            carrier.refs.carriying.Drop(carried);
        }
    }
}
