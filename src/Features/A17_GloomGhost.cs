using Peak;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

// Gloom's ghosts at ascent 17: one every 30 s that lives 50 s, any conscious
// scout below the spawner is a target, and they do not burn out. The values
// live on the ghost and spawner instances, so they are set through Overrides.
static class A17_GloomGhost {

    private const float SpawnSeconds = 30f;
    private const float Lifetime = 50f;
    private const float ArmSeconds = 1.5f;
    private const float GameArmSeconds = 2.1f;
    private const float GameNoGoingBackSeconds = 1.5f;
    private const float BlastRange = 10f;

    private static bool On => Core.Rules.Enabled(17);

    // Any conscious scout below the spawner's height and depth is a target.
    [HarmonyLib.HarmonyPatch(typeof(GhostBallSpawner), nameof(GhostBallSpawner.IsValidTarget))]
    static class NotOnlyLoners {
        static bool Prefix(GhostBallSpawner __instance, Character c, ref bool __result) {
            if (!On) return true;
            // Returning false replaces the game's check. A scout must be at least spawnOffset plus
            // spawnOffsetRandomization short of the depth mark.
            __result = c != null && c.data.fullyConscious
                && c.Center.y <= __instance.maxHeightTransform.position.y
                && c.Center.z <= __instance.spawnMaxDepthTransform.position.z
                    - __instance.spawnOffset - __instance.spawnOffsetRandomization;
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GhostBallSpawner), nameof(GhostBallSpawner.UpdateSpawning))]
    static class EveryThirtySeconds {
        static void Prefix(GhostBallSpawner __instance) {
            if (!On) return;
            // Set on every update, since the value lives on each spawner; equal bounds fix the
            // interval at 30 s.
            Overrides.Set(__instance, "timeBetweenSpawns", new Vector2(SpawnSeconds, SpawnSeconds));
            // A currentSpawnTime above SpawnSeconds is cut down to it.
            if (__instance.currentSpawnTime > SpawnSeconds) __instance.currentSpawnTime = SpawnSeconds;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GhostBall), nameof(GhostBall.Update))]
    static class Timing {
        static void Prefix(GhostBall __instance) {
            if (!On) return;
            Overrides.Set(__instance, "lifetime", Lifetime);
            Overrides.Set(__instance, "timeBeforeExplosion", ArmSeconds);
            // Keeps the game's ratio of no-going-back to arming: 1.5 * 1.5 / 2.1 ≈ 1.07 s.
            Overrides.Set(__instance, "timeBeforeNoGoingBackImGonnaExplode",
                ArmSeconds * GameNoGoingBackSeconds / GameArmSeconds);
        }
    }

    // A ghost whose target is protected by a safe zone, and which is between
    // the zone's widened reach and the blast's range beyond it, is pushed away.
    [HarmonyLib.HarmonyPatch(typeof(GhostBall), nameof(GhostBall.UpdateMovement))]
    static class RepelOutOfReach {
        static void Postfix(GhostBall __instance) {
            if (!On || __instance.risingFromSpawn || __instance.target == null
                || !GloomSafeZone.CharacterProtectedFromStatus(__instance.target,
                    out GloomSafeZone mark, out _) || mark == null) return;
            Vector3 push = __instance.transform.position - mark.transform.position;
            float distance = push.magnitude;
            // With a protection radius of 5, a ghost is pushed only between 8 and 15 units from
            // the zone; nearer or farther it is left alone.
            if (distance <= mark.statusProtectionRadius * 1.6f
                || distance >= mark.statusProtectionRadius + BlastRange) return;
            __instance.burnTick = 0.5f;
            // Scaled by deltaTime so the push does not depend on frame rate.
            __instance.rig.AddForce(push.normalized * __instance.repelForce * UnityEngine.Time.deltaTime);
        }
    }

    // The ghost keeps its burn health, and its flame stops emitting.
    [HarmonyLib.HarmonyPatch(typeof(GhostBall), nameof(GhostBall.UpdateLifetime))]
    static class NoBurning {
        /// <summary>
        /// burnHealth is read before UpdateLifetime and put back after it, undoing any burn loss. A
        /// null state leaves the Postfix doing nothing.
        /// </summary>
        static void Prefix(GhostBall __instance, out float? __state) =>
            __state = On ? __instance.burnHealth : null;

        static void Postfix(GhostBall __instance, float? __state) {
            if (__state == null) return;
            __instance.burnHealth = __state.Value;
            if (__instance.flame != null && __instance.flame.isPlaying)
                __instance.flame.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GhostBall), nameof(GhostBall.UpdateAnimations))]
    static class NoBurningLook {
        static void Postfix(GhostBall __instance) {
            if (On && __instance.anim != null) __instance.anim.SetBool(__instance.AN_BURNING, __instance._playedBurnDeath);
        }
    }
}
