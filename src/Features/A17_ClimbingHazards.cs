using UnityEngine;

namespace UltimateAscent.Features;

// Climbing on a surface that burns heats the climber.
static class A17_ClimbingHazards {

    // How often, and by how much, a hot hold heats the climber.
    private const float TickSeconds = 0.3f;
    /// <summary>
    /// 0.025 every 0.3 s is about 0.083 a second of climbing, before it passes through
    /// A15_StrongerAilments.Raw.
    /// </summary>
    private const float HeatPerTick = 0.025f;

    /// <summary>
    /// -10 lets the first hot hold heat at once.
    /// </summary>
    private static float lastTick = -10f;

    internal static void Reset() { lastTick = -10f; }

    // Whether a collider burns, read once per collider.
    private sealed class Heat { internal bool hot; }
    /// <summary>
    /// Read once per collider and kept for the collider's life; a modifier changed later is not
    /// read again.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Collider, Heat> rocks = new();

    // A surface whose modifier applies heat itself or through its mods
    // (petrifying ones and climbing surfaces with their own modifier are left out).
    private static bool IsHotRock(Collider collider) {
        if (!rocks.TryGetValue(collider, out Heat heat)) {
            heat = new Heat();
            CollisionModifier applied = collider.GetComponent<CollisionModifier>();
            if (applied != null && applied.applyEffects && !applied.applyPetrify
                && collider.GetComponent<ClimbModifierSurface>() == null) {
                heat.hot = applied.statusType == CharacterAfflictions.STATUSTYPE.Hot
                    && applied.damage > 0f;
                if (!heat.hot && applied.additionalMods != null)
                    foreach (CollisionMod mod in applied.additionalMods)
                        if (mod is { statusType: CharacterAfflictions.STATUSTYPE.Hot, amount: > 0f }) {
                            heat.hot = true;
                            break;
                        }
            }
            rocks.Add(collider, heat);
        }
        return heat.hot;
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.SampleWall))]
    static class HotRockClimbing {
        static void Postfix(CharacterClimbing __instance, RaycastHit __result) {
            if (!Core.Rules.Enabled(17) || __result.collider == null
                || Time.time < lastTick + TickSeconds) return;
            Character character = __instance.character;
            // Only the local climber is heated, so each client adds the status to its own
            // character alone, and lastTick paces that one climber.
            if (character == null || !character.IsLocal || !character.data.isClimbing
                || !IsHotRock(__result.collider)) return;

            lastTick = Time.time;
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot,
                A15_StrongerAilments.Raw(CharacterAfflictions.STATUSTYPE.Hot, HeatPerTick));
        }
    }
}
