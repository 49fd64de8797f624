using Photon.Pun;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace UltimateAscent.Features.Fixes
{
    /// <summary>
    /// Static holder for the Scoutmaster patches and their counters.
    /// </summary>
    internal static class ScoutmasterFixes
    {
        /// <summary>
        /// Horizontal distance, in world units, under which a look target counts as beneath his
        /// head.
        /// </summary>
        private const float UnderHead = 1f;

        /// <summary>Players it let go of, for whatever mind the goings-on.</summary>
        internal static int PulledOff;
        /// <summary>Throws that were ended where they were.</summary>
        internal static int ThrowsEnded;
        /// <summary>Holds that it looked the other way from.</summary>
        internal static int HoldsRefused;

        private static bool HeldByHim(Character scout)
        {
            Character grabber = scout != null ? scout.data.grabbingPlayer : null;
            // All four must hold, so a grabbingPlayer reference left behind after a grab has ended
            // does not block climbing.
            return grabber != null && grabber.data.isScoutmaster && grabber.data.grabbedPlayer == scout && grabber.data.grabJoint != null;
        }

        private static bool MayHold(Character scout)
        {
            if (!HeldByHim(scout)) return true;
            HoldsRefused++;
            return false;
        }

        // When he grabs the local player, they let go of any handle, rope
        // or vine they were on.
        [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.RPCA_GrabAttach))]
        private static class LetGoWhenGrabbed
        {
            private static void Postfix(Character ___character, PhotonView view)
            {
                Character target = view != null ? view.GetComponent<Character>() : null;
                // The grab RPC runs on every client. Only the client that owns the grabbed
                // character lets go, since these stops act on the local player.
                if (___character == null || !___character.data.isScoutmaster || target == null || !target.photonView.IsMine) return;

                bool letGo = false;
                if (target.data.currentClimbHandle != null)
                {
                    target.refs.climbing.CancelHandle(false);
                    letGo = true;
                }
                if (target.data.isRopeClimbing)
                {
                    target.refs.ropeHandling.Stop();
                    letGo = true;
                }
                if (target.data.isVineClimbing)
                {
                    target.refs.vineClimbing.Stop();
                    letGo = true;
                }
                // Counted once per grab, however many holds were let go.
                PulledOff += letGo ? 1 : 0;
            }
        }

        // While he holds a player, that player cannot take hold of a
        // handle, a rope or a vine.
        [HarmonyPatch(typeof(ClimbHandle), nameof(ClimbHandle.Interact))]
        private static class NoPitonInHisHand
        {
            private static bool Prefix(Character interactor)
            {
                // False skips Interact, so the grab on the handle never happens.
                return MayHold(interactor);
            }
        }

        [HarmonyPatch(typeof(RopeSegment), nameof(RopeSegment.Interact))]
        private static class NoRopeInHisHand
        {
            private static bool Prefix(Character interactor)
            {
                return MayHold(interactor);
            }
        }

        [HarmonyPatch(typeof(JungleVine), nameof(JungleVine.Interact))]
        private static class NoVineInHisHand
        {
            private static bool Prefix(Character interactor)
            {
                return MayHold(interactor);
            }
        }

        // His throw is ended cleanly once he has lost his target or the
        // player he held, or when the throw fails.
        [HarmonyPatch]
        private static class ThrowEndsCleanly
        {
            private static FieldInfo owner;

            private static MethodBase TargetMethod()
            {
                // IThrow is an iterator, so its body runs in the enumerator's MoveNext. The field
                // named <>4__this holds the Scoutmaster it belongs to.
                MethodInfo move = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Scoutmaster), "IThrow"));
                owner = move != null ? AccessTools.Field(move.DeclaringType, "<>4__this") : null;
                // Null when the field is missing, so the patch is never applied to a method it
                // cannot read the owner from.
                return owner != null ? move : null;
            }

            // If the iterator or its owner is not found, the patch is left out.
            private static bool Prepare()
            {
                // This call also fills owner. Harmony calls TargetMethod again when patching.
                return TargetMethod() != null;
            }

            private static void End(Scoutmaster scoutmaster)
            {
                scoutmaster.isThrowing = false;
                // He rests two seconds before acting again.
                scoutmaster.chillForSeconds = 2f;
                Character character = scoutmaster.character;
                // Unattaching is only called when he still holds someone.
                if (character != null && character.data.grabbedPlayer != null) character.refs.grabbing.RPCA_GrabUnattach();
                ThrowsEnded++;
            }

            private static bool Prefix(object __instance, ref bool __result)
            {
                if (owner.GetValue(__instance) is not Scoutmaster scoutmaster || scoutmaster == null) return true;

                // The throw goes on only while he has both a target and a held player. Otherwise
                // every step of it is ended before it runs.
                if (scoutmaster.currentTarget != null && scoutmaster.character.data.grabbedPlayer != null) return true;

                End(scoutmaster);
                // False from MoveNext ends the iteration, so the coroutine stops.
                __result = false;
                return false;
            }

            private static Exception Finalizer(object __instance, Exception __exception)
            {
                if (__exception == null) return null;

                if (owner.GetValue(__instance) is not Scoutmaster scoutmaster || scoutmaster == null) return __exception;

                End(scoutmaster);
                // Once the throw has been ended, null swallows the exception. If no Scoutmaster is
                // found, it is passed on.
                return null;
            }
        }

        // His turn stays continuous: the new facing is the old one plus the
        // shortest angle to it, and he does not turn at all toward a point
        // that is nearly under his head.
        [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.LookAt))]
        private static class SteadyFacing
        {
            private static void Prefix(Scoutmaster __instance, out float __state)
            {
                // The yaw before LookAt changes it.
                __state = __instance.character.data.lookValues.x;
            }

            private static void Postfix(Scoutmaster __instance, Vector3 lookAtPos, float __state)
            {
                CharacterData data = __instance.character.data;
                Vector2 look = data.lookValues;
                // Horizontal distance only. A point within one unit sideways of his head keeps the
                // old yaw.
                bool underHead = HelperFunctions.FlatDistance(__instance.character.Head, lookAtPos) < UnderHead;

                // Example: old yaw 350, new 10; DeltaAngle gives 20, so the yaw becomes 370 rather
                // than jumping back to 10. The yaw is never wrapped into 0 to 360.
                look.x = underHead ? __state : __state + Mathf.DeltaAngle(__state, look.x);
                data.lookValues = look;
            }
        }
    }
}
