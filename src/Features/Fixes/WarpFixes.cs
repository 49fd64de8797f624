using HarmonyLib;
using Peak;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace UltimateAscent.Features.Fixes
{
    internal static class WarpFixes
    {
        // The body the game places by: a sphere over its middle and a
        // smaller one for its head above it.
        private const float BodyRadius = 0.3f;
        /// <summary>
        /// 0.3 + 0.22 is more than 0.45, so the two spheres overlap by 0.07 and leave no gap
        /// between body and head.
        /// </summary>
        private const float HeadAbove = 0.45f;
        private const float HeadRadius = 0.22f;
        // How far out to look for somewhere to be, and in what steps.
        private const float RoomReach = 1.5f;
        /// <summary>
        /// Distances tried: 0.25, 0.5 and on up to 1.5, six in all.
        /// </summary>
        private const float RoomStep = 0.25f;

        // The void walls, found again every two seconds at most.
        private static readonly List<VoidInvisWall> walls = new List<VoidInvisWall>();
        /// <summary>
        /// Negative infinity makes the first lookup always scan.
        /// </summary>
        private static float wallsFound = float.NegativeInfinity;

        /// <summary>Warps that were moved to where the body had room.</summary>
        internal static int WarpsMoved;
        /// <summary>Warps that had no room or crossed a void wall, and were thrown away.</summary>
        internal static int WarpsFizzled;
        /// <summary>Blast pushes on warp items that were eased.</summary>
        internal static int BlastsEased;
        /// <summary>Where the last warp was put, for whatever minded.</summary>
        internal static UnityEngine.Vector3 LastWarp;

        internal static void Reset()
        {
            // Also forces the next wall check to scan again.
            walls.Clear();
            wallsFound = float.NegativeInfinity;
        }

        // Can a body stand here without its body or head in the terrain?
        private static bool Room(UnityEngine.Vector3 middle)
        {
            // Only terrain layers count. Triggers are ignored.
            return !UnityEngine.Physics.CheckSphere(middle, BodyRadius, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                && !UnityEngine.Physics.CheckSphere(middle + UnityEngine.Vector3.up * HeadAbove, HeadRadius, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        }

        // The spot itself, if it is free; otherwise step by step outward
        // along the summed contact normals, then each normal, then up,
        // until there is room. Tells whether any room was found.
        internal static bool FindRoom(ref UnityEngine.Vector3 spot, IEnumerable<UnityEngine.Vector3> normals)
        {
            if (Room(spot))
            {
                return true;
            }

            // Opposite normals cancel. A sum shorter than 0.01 (squared 0.0001) is dropped as
            // having no direction.
            Vector3 away = normals.Aggregate(Vector3.zero, (sum, n) => sum + n);
            List<Vector3> toward = new List<Vector3>();
            if (away.sqrMagnitude > 0.0001f)
            {
                toward.Add(away.normalized);
            }
            // A normal that matches the sum is tried twice. That costs a check but changes
            // nothing.
            toward.AddRange(normals.Where(n => n.sqrMagnitude > 0.0001f).Select(n => n.normalized));
            // Straight up is always the last direction tried.
            toward.Add(Vector3.up);

            // The 0.001 slack keeps the 1.5 step in reach when adding 0.25 six times drifts in
            // floating point.
            for (float distance = RoomStep; distance <= RoomReach + 0.001f; distance += RoomStep)
            {
                // Every direction is tried at one distance before going farther, so the nearest
                // free spot wins.
                foreach (Vector3 to in toward)
                {
                    Vector3 at = spot + to * distance;
                    if (Room(at))
                    {
                        // Spot changes only on success. On failure the caller's value is left as
                        // it was.
                        spot = at;
                        return true;
                    }
                }
            }
            return false;
        }

        // Whether the way between two points crosses an active void wall,
        // looked for from both ends.
        internal static bool ThroughVoidWall(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            // Walls destroyed between scans show up as null and are skipped below.
            if (Time.time - wallsFound > 2f)
            {
                wallsFound = Time.time;
                walls.Clear();
                walls.AddRange(UnityEngine.Object.FindObjectsByType<VoidInvisWall>(FindObjectsSortMode.None));
            }

            Vector3 move = to - from;
            float far = move.magnitude;
            // Nothing can be crossed over no distance, and move / far would divide by zero.
            if (far < 0.0001f)
            {
                return false;
            }

            foreach (VoidInvisWall voidWall in walls)
            {
                if (voidWall == null || voidWall.wall == null || !voidWall.wall.activeInHierarchy) continue;
                foreach (Collider c in voidWall.wall.GetComponentsInChildren<Collider>())
                {
                    if (!c.enabled) continue;
                    // A ray starting inside a collider does not hit it. Casting back from the
                    // other end catches the case where one point lies inside the wall.
                    if (c.Raycast(new Ray(from, move / far), out _, far) || c.Raycast(new Ray(to, -move / far), out _, far))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // When a warp turns collision back on, the player counts as just
        // grounded, so the arrival is not taken for a fall.
        [HarmonyPatch(typeof(CharacterRagdoll), nameof(CharacterRagdoll.ToggleCollision))]
        private static class ArriveStill
        {
            private static void Prefix(bool enableCollision, Character ___character)
            {
                // Only when collision is being turned on for a player mid-warp.
                if (enableCollision && ___character != null && ___character.warping && ___character.data != null)
                {
                    ___character.data.sinceGrounded = 0f;
                }
            }
        }

        // The warp is put where the body has room. Where there is none in
        // reach, or the way from the thrower crosses a void wall, the throw
        // is used up without a warp.
        [HarmonyPatch(typeof(WarpOnThrow), "OnCollisionEnter")]
        private static class RoomToLand
        {
            private static bool Prefix(WarpOnThrow __instance, Collision collision, ref bool ___warped)
            {
                Item item = __instance.item;
                // In each of these cases the game's own handler runs.
                if (___warped || item == null || collision == null || item.itemState != ItemState.Ground || !__instance.photonView.IsMine || !item.lastThrownCharacter) return true;
                // Layer bit test: a layer of 8 needs bit 256 set in the terrain mask.
                if ((HelperFunctions.terrainMapMask & (1 << collision.gameObject.layer)) == 0 || collision.relativeVelocity.magnitude <= __instance.minVelocity) return true;

                float sinceThrown = Time.time - item.lastThrownTime;
                // The time since the throw must lie strictly between minTime and maxTime, and
                // there must be at least one contact.
                if (!(sinceThrown > __instance.minTime && sinceThrown < __instance.maxTime && collision.contactCount != 0)) return true;

                Character player = item.lastThrownCharacter;
                ContactPoint first = collision.GetContact(0);
                // The first contact pushed out along its normal. goalSpot keeps this first guess
                // so a move can be counted.
                Vector3 standingSpot = first.point + first.normal * __instance.moveAwayFromWallDistance;
                Vector3 goalSpot = standingSpot;
                List<Vector3> normals = Enumerable.Range(0, collision.contactCount).Select(i=>collision.GetContact(i).normal).ToList();

                // The void wall is checked from the thrower to the first guess. When it is
                // crossed, FindRoom never runs.
                if (ThroughVoidWall(player.Center, standingSpot) || !FindRoom(ref standingSpot, normals))
                {
                    WarpsFizzled++;
                    // Marked as warped, so later contacts do nothing here. The item is not
                    // destroyed on this path.
                    ___warped = true;
                    return false;
                }

                if (standingSpot != goalSpot) WarpsMoved++;
                LastWarp = standingSpot;
                // RpcTarget.All includes this client.
                player.photonView.RPC("WarpPlayerRPC", RpcTarget.All, standingSpot, true);
                // Only reached on the owning client, since IsMine was required above.
                PhotonNetwork.Destroy(__instance.gameObject);
                ___warped = true;
                return false;
            }
        }

        // A blast pushes each warp item only once, with the item knockback
        // multiplier taken out again, as a change of velocity.
        [HarmonyPatch(typeof(AOE), nameof(AOE.Explode))]
        private static class BlastThrowsFungusAsAScout
        {
            /// <summary>
            /// Kept per thread and saved in __state, so a blast that sets off another explosion
            /// gets its own set and gets the outer one back afterwards.
            /// </summary>
            [ThreadStatic] private static AOE blast;
            [ThreadStatic] private static HashSet<Rigidbody> thrown;

            private static void Prefix(AOE __instance, out (AOE aoe, HashSet<Rigidbody> thrown) __state)
            {
                __state = (blast, thrown);
                blast = __instance;
                // A new set for each blast, so a warp item is pushed at most once per blast.
                thrown = new HashSet<Rigidbody>();
            }

            private static Exception Finalizer((AOE aoe, HashSet<Rigidbody> thrown) __state, Exception __exception)
            {
                (blast, thrown) = __state;
                return __exception;
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo add = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.AddForce), new[] { typeof(Vector3), typeof(ForceMode) });
                MethodInfo push = AccessTools.Method(typeof(BlastThrowsFungusAsAScout), nameof(Push));
                foreach (CodeInstruction step in code)
                {
                    // Every AddForce(Vector3, ForceMode) call in Explode goes to Push. The stack
                    // already holds the rigidbody, the force and the mode in Push's order. Labels
                    // and blocks move across so branches and exception regions still land on the
                    // call.
                    yield return step.Calls(add) ? new CodeInstruction(OpCodes.Call, push).MoveLabelsFrom(step).MoveBlocksFrom(step) : step;
                }
            }

            private static void Push(Rigidbody rig, Vector3 force, ForceMode mode)
            {
                if (rig == null) return;

                if (rig.GetComponent<WarpOnThrow>() == null)
                {
                    rig.AddForce(force, mode);
                    return;
                }

                // Outside a blast the set is null, and each push is applied.
                if (thrown != null && !thrown.Add(rig)) return;
                BlastsEased++;
                // The 0.001 floor keeps a zero or negative multiplier from dividing by zero or
                // flipping the push.
                float multiplier = blast != null ? Mathf.Max(blast.itemKnockbackMultiplier, 0.001f) : 1f;
                // Example: force (0, 100, 0), multiplier 5, fixed step 0.02 gives a velocity
                // change of (0, 0.4, 0), whatever the mass.
                rig.AddForce(force / multiplier * Time.fixedDeltaTime, ForceMode.VelocityChange);
            }
        }
    }
}
