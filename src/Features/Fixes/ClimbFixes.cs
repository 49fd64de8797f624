using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features.Fixes;

// Fog wall: you pass through, and you can't hang on it. Lava gives no stamina back, and a carried scout lets go of ropes and vines.
internal static class ClimbFixes
{
    internal static int GrabsRefused;
    internal static int GroundRefused;
    internal static int CondorLetGo;

    /// <summary>
    /// Keys are held weakly, so a destroyed modifier's entry can be collected. The bool is boxed
    /// because the table needs a reference type as its value.
    /// </summary>
    static readonly ConditionalWeakTable<CollisionModifier, StrongBox<bool>> lava = new();

    // A hold is through the fog when the line from the scout to it crosses a fog wall.
    static bool HeldThroughFog(Character scout, Vector3 spot) =>
        scout != null && Map.ThroughFogWall(scout.Center, spot);

    // Lava by name anywhere up the hierarchy, or under a lava river; the answer is remembered per modifier.
    internal static bool IsLava(CollisionModifier touched)
    {
        if (touched == null) return false;
        if (!lava.TryGetValue(touched, out var memo))
        {
            bool found = false;
            // The name test sits in the iterator clause, so the modifier's own transform is tested
            // first and the walk stops at the first match or past the root.
            for (var t = touched.transform; t != null && !found; found = t.name.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) >= 0, t = t.parent) { }
            // The answer is fixed on first sight, so renaming or reparenting the modifier later
            // does not change it.
            lava.Add(touched, memo = new(found || touched.GetComponentInParent<LavaRiver>() != null));
        }
        return memo.Value;
    }

    [HarmonyPatch(typeof(CharacterMovement), "OnCollision")]
    static class FogWallNoGround
    {
        static bool Prefix(Collision collision)
        {
            // Returning false skips the game's handler for this collision only.
            if (collision == null || !Map.IsFogWall(collision.collider)) return true;
            GroundRefused++;
            return false;                           // The fog wall never puts you on the ground.
        }
    }

    // The grab itself carries its site, so a site through the fog is refused here.
    [HarmonyPatch(typeof(CharacterClimbing), "StartClimbRpc")]
    static class NoGrabThroughFog
    {
        static bool Prefix(Character ___character, Vector3 climbPos)
        {
            if (!HeldThroughFog(___character, climbPos)) return true;
            GrabsRefused++;
            return false;
        }
    }

    // A wall sampled through the fog comes back as no hit at all.
    [HarmonyPatch(typeof(CharacterClimbing), "SampleWall")]
    static class NoClimbThroughFog
    {
        static void Postfix(Character ___character, ref RaycastHit __result)
        {
            // A default hit has a null transform, which is what a miss looks like to the caller.
            if (__result.transform != null && HeldThroughFog(___character, __result.point))
            {
                GrabsRefused++;
                __result = default;
            }
        }
    }

    // Lava gives no stamina back on a bounce.
    [HarmonyPatch(typeof(CollisionModifier), "Collide")]
    static class NoStaminaFromLava
    {
        static void Prefix(CollisionModifier __instance)
        {
            // It is written only while non-zero, so later bounces on the same lava leave it alone.
            if (IsLava(__instance) && __instance.staminaBackOnBounce != 0f)
                Overrides.Set(__instance, "staminaBackOnBounce", 0f);
        }
    }

    // A scout carried by a condor cannot take hold of a rope or a vine, and lets go of one already held.
    [HarmonyPatch(typeof(RopeSegment), "Interact")]
    static class NoRopeInACondor
    {
        static bool Prefix(Character interactor) => interactor == null || interactor.data.carrierCondor == null;
    }

    [HarmonyPatch(typeof(JungleVine), "Interact")]
    static class NoVineInACondor
    {
        static bool Prefix(Character interactor) => interactor == null || interactor.data.carrierCondor == null;
    }

    [HarmonyPatch(typeof(CharacterRopeHandling), "Update")]
    static class LetGoOfRopeInACondor
    {
        static void Prefix(CharacterRopeHandling __instance, Character ___character)
        {
            // Only the owning client lets go. This runs every frame, so a hold taken while carried
            // is dropped on the next update.
            if (___character != null && ___character.photonView.IsMine && ___character.data.isRopeClimbing && ___character.data.carrierCondor != null)
            {
                CondorLetGo++;
                __instance.Stop();
            }
        }
    }

    [HarmonyPatch(typeof(CharacterVineClimbing), "Update")]
    static class LetGoOfVineInACondor
    {
        static void Prefix(CharacterVineClimbing __instance, Character ___character)
        {
            if (___character != null && ___character.photonView.IsMine && ___character.data.isVineClimbing && ___character.data.carrierCondor != null)
            {
                CondorLetGo++;
                __instance.Stop();
            }
        }
    }

    // A stuck scout off any hold regenerates only when grounded (or webbed) and after the usual wait since stamina was last used.
    [HarmonyPatch(typeof(Character), "CanRegenStamina")]
    static class NoStaminaStuck
    {
        static void Postfix(Character __instance, ref bool __result)
        {
            var data = __instance.data;
            // This only narrows: a false result is never turned true, and a scout on a hold or not
            // stuck keeps the game's answer.
            if (!__result || data == null || data.currentClimbHandle != null || !__instance.IsStuck()) return;
            float wait = data.currentStamina > 0f ? 1f : 2f;
            // With stamina at zero the wait is 2, so a sinceUseStamina of 1.5 still refuses. Both
            // tests are negations, so a NaN timer does not block regeneration.
            __result = (!(data.sinceGrounded > 0.2f) || __instance.refs.afflictions.isWebbed) && !(data.sinceUseStamina < wait);
        }
    }
}
