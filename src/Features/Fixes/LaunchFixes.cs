/*
 * Patches launches and bounces. The jetpack is refused while falling and its force is scaled by
 * control, and bubbles keep scouts until they truly leave and hold each scout with only one bubble
 * per physics step. Limp scouts get a shortened bounce push and keep drag while rising, and a
 * cannon-fired backpack ignores nearby scouts. The lifted table is the only state shared across
 * calls, and Reset empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features.Fixes;

// Launches: the jetpack while knocked down, bounces while limp, one bubble at a time, and a backpack fired from the cannon.
internal static class LaunchFixes
{
    internal const float LimpBelow = 0.9f;

    internal static int JetpackHeld, LimpBouncesEased, BackpacksAlone;

    // How long after a bounce a limp scout's flight keeps its drag.
    const float BounceFlightSeconds = 2.5f;
    internal static int LimpFlightDragKept;

    /// <summary>
    /// Entries are keyed by Character and are not removed anywhere else, so Reset is where they are
    /// dropped.
    /// </summary>
    internal static void Reset() => lifted.Clear();

    static bool Limp(Character scout) =>
        scout.data.fallSeconds > 0f || scout.refs.afflictions.shouldPassOut || scout.data.currentRagdollControll < LimpBelow;

    static readonly Dictionary<Character, (float when, Peak.AntiSphere holder)> lifted = new();

    [HarmonyPatch(typeof(CharacterMovement), "TryJetpack")]
    static class NoJetpackKnockedDown
    {
        static bool Prefix(Character ___character, ref bool __result)
        {
            // Outside a fall the game's own TryJetpack runs; during one it reports false and is
            // skipped.
            if (___character == null || ___character.data.fallSeconds <= 0f) return true;
            JetpackHeld++;
            __result = false;
            return false;
        }
    }

    // The jetpack's push is scaled by ragdoll control and, for the local scout, by frame time against the physics step.
    [HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.JetpackRPC))]
    static class SteadyJetpack
    {
        static void Prefix(CharacterMovement __instance, Character ___character)
        {
            // Scaling starts from Overrides.Original rather than the live field. For example,
            // control 0.5 at 30 frames per second against a 50 Hz step gives pace 1.67 and about
            // 0.83 of the base force; pace is capped at 3.
            float force = Overrides.Original(__instance, "jetpackForce", __instance.jetpackForce);
            float ability = ___character != null ? Mathf.Clamp01(___character.data.currentRagdollControll) : 1f;
            float pace = ___character != null && ___character.IsLocal ? Mathf.Clamp(Time.deltaTime / Time.fixedDeltaTime, 0f, 3f) : 1f;
            Overrides.Set(__instance, "jetpackForce", force * ability * pace);
        }
    }

    // A scout still inside the bubble's sphere has not left it.
    [HarmonyPatch(typeof(Peak.AntiSphere), "OnTriggerExit")]
    static class LeaveBubbleWhenOut
    {
        static bool Prefix(Peak.AntiSphere __instance, Collider other, List<Character> ___ACTIVE_CHARACTERS)
        {
            if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out var c) || c == null || !___ACTIVE_CHARACTERS.Contains(c)) return true;
            // Returning false skips the game's exit handling while the centre lies within the
            // collider radius times the x scale; radius 2 at scale 1.5 keeps a scout up to 3 units
            // away inside.
            return Vector3.Distance(__instance.transform.position, c.Center) >= __instance.coll.radius * __instance.transform.lossyScale.x;
        }
    }

    // One bubble at a time: a scout already lifted by another bubble this physics step is left out for this one.
    [HarmonyPatch(typeof(Peak.AntiSphere), "FixedUpdate")]
    static class OneBubbleAtATime
    {
        static void Prefix(Peak.AntiSphere __instance, List<Character> ___ACTIVE_CHARACTERS, out List<Character> __state)
        {
            __state = null;
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (int i = ___ACTIVE_CHARACTERS.Count - 1; i >= 0; i--)
            {
                var c = ___ACTIVE_CHARACTERS[i];
                if (c == null) continue;
                // A scout is removed only when another live bubble claimed it at this same fixed
                // time; otherwise this bubble takes the claim.
                if (lifted.TryGetValue(c, out var rec) && rec.when == Time.fixedTime && rec.holder != null && rec.holder != __instance)
                {
                    (__state ??= new()).Add(c);
                    ___ACTIVE_CHARACTERS.RemoveAt(i);
                }
                else
                    lifted[c] = (Time.fixedTime, __instance);
            }
        }

        static Exception Finalizer(List<Character> ___ACTIVE_CHARACTERS, List<Character> __state, Exception __exception)
        {
            // Removed scouts go back after the game's FixedUpdate, even if it threw, and none is
            // added twice.
            if (__state != null) foreach (var s in __state.Where(s => !___ACTIVE_CHARACTERS.Contains(s))) ___ACTIVE_CHARACTERS.Add(s);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CollisionModifier), nameof(CollisionModifier.Collide))]
    static class LimpLanding
    {
        static void Prefix(CollisionModifier __instance, Character character)
        {
            // Falling and passing out are excluded here, so only low ragdoll control triggers the
            // cap; with sinceGroundedOffset 0.3, sinceGrounded becomes at most 0.7.
            if (character != null && __instance.knockback > 0f && Limp(character) && character.data.fallSeconds <= 0f && !character.refs.afflictions.shouldPassOut)
                character.data.sinceGrounded = Mathf.Min(character.data.sinceGrounded, 1f - __instance.sinceGroundedOffset);
        }
    }

    // A limp scout's bounce push is cut to unit length, and what it already put into the body is taken back in the same share.
    [HarmonyPatch]
    static class LimpMidBounce
    {
        static System.Reflection.FieldInfo push, closure, bounced;
        /// <summary>
        /// If the nested bounce routine or any of its three fields is not found, Prepare returns
        /// false and the patch is not applied.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;
        static System.Reflection.MethodBase TargetMethod()
        {
            var outer = AccessTools.FirstInner(typeof(CollisionModifier), t => t.GetNestedTypes(AccessTools.all).Any(n => n.Name.Contains("BounceRoutine")));
            var iter = outer?.GetNestedTypes(AccessTools.all).FirstOrDefault(n => n.Name.Contains("BounceRoutine"));
            push = iter != null ? AccessTools.Field(iter, "kb") : null;
            closure = iter != null ? AccessTools.Field(iter, "<>4__this") : null;
            bounced = outer != null ? AccessTools.Field(outer, "character") : null;
            return push != null && closure != null && bounced != null ? AccessTools.Method(iter, "MoveNext") : null;
        }

        static void Prefix(object __instance)
        {
            if (!(bounced.GetValue(closure.GetValue(__instance)) is Character c) || c == null || !Limp(c)) return;
            var v = (Vector3)push.GetValue(__instance);
            // Once kb is unit length its squared size stays near 1, under the 1.02 limit, so later
            // MoveNext calls leave it alone.
            if (v.sqrMagnitude > 1.02f)
            {
                // share is the fraction kept: a push of length 4 gives 0.25.
                TakeBack(c, v.normalized, (1f / v.magnitude));
                push.SetValue(__instance, v.normalized);
                LimpBouncesEased++;
            }
        }

        static void TakeBack(Character c, Vector3 along, float share)
        {
            foreach (var bp in c.refs.ragdoll.partList)
            {
                var rb = bp != null ? bp.Rig : null;
                if (rb == null || rb.isKinematic) continue;
                float into = Vector3.Dot(rb.linearVelocity, along);
                // Only motion and queued force already heading along the push are cut to share of
                // their size; a part moving 8 along it with share 0.25 is left at 2, and parts
                // moving against it are untouched.
                if (into > 0f) rb.linearVelocity -= along * (into * (1f - share));
                float queued = Vector3.Dot(bp.forcesToAdd, along);
                if (queued > 0f) bp.forcesToAdd -= along * (queued * (1f - share));
            }
        }
    }

    // A limp scout rising shortly after a bounce keeps the drag of a scout in control.
    [HarmonyPatch(typeof(Bodypart), nameof(Bodypart.Drag))]
    static class LimpFlightKeepsDrag
    {
        static void Prefix(Bodypart __instance, ref bool ignoreRagdoll, Character ___character)
        {
            // Setting ignoreRagdoll applies the drag of a scout in control, only while it rises
            // within BounceFlightSeconds of lastBouncedTime with control below 1.
            if (!ignoreRagdoll && ___character != null && ___character.data.currentRagdollControll < 1f && Time.time - ___character.data.lastBouncedTime < BounceFlightSeconds && __instance.Rig != null && __instance.Rig.linearVelocity.y > 0f)
            {
                ignoreRagdoll = true;
                LimpFlightDragKept++;
            }
        }
    }

    // A backpack fired from the cannon ignores the scouts standing at its tube for a moment.
    [HarmonyPatch(typeof(ScoutCannon), "RPCA_LaunchItem")]
    static class BackpackFliesAlone
    {
        static void Prefix(int targetID, Transform ___tube)
        {
            var pv = PhotonNetwork.GetPhotonView(targetID);
            var item = pv != null ? pv.GetComponent<Item>() : null;
            if (!(item is Backpack) || ___tube == null || GameUtils.instance == null) return;
            // Every scout within 3 units of the tube's position gets IgnoreCollisions with the
            // backpack, with 2 as the length argument; other items are left alone.
            foreach (var c in Character.AllCharacters.Where(c => c != null && Vector3.Distance(c.Center, ___tube.position) < 3f))
                GameUtils.instance.IgnoreCollisions(c, item, 2f);
            BackpacksAlone++;
        }
    }
}
