/*
 * When rule 15 is on, eating a random mushroom no longer runs the game's own action. The Effects
 * prefix picks an effect number, grants any table stamina, starts Run as a coroutine on the eater
 * and skips the original. Run then applies one of ten effects, most of them after a 3 s delay. A
 * second prefix on AOE.Explode retunes spore bursts just before they explode.
 */
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using System;
using System.Collections;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Ascent 14 - Shroomberries: runs the berry effects itself, with spores and numbness among them.
    /// The spore burst reaches 12.5 m and knocks players down for 4 s.
    /// </summary>
    internal static class A14_Shroomberries
    {
        /// <summary>
        /// The knockback-free name begins with this one, so a plain prefix test on SporeBurst would
        /// also match it. IsSporeBurst therefore rejects it explicitly.
        /// </summary>
        private const string SporeBurst = "VFX_SporeExploExploEdibleSpawn";
        private const string SporeBurstNoKnockback = "VFX_SporeExploExploEdibleSpawn_NoKnockback";

        private const float LowGravitySeconds = 8f;
        private const float InvincibleSeconds = 5f;
        private const float Healing = 0.0751f;
        private const float ExtraSpores = 0.3f;
        private const float GameExtraSpores = 0.25f;
        private const float BlindSeconds = 120f;
        private const float KnockdownSeconds = 12f;
        private const float NumbSeconds = 120f;
        private const float BurstRange = 12.5f;
        private const float BurstKnockdownSeconds = 4f;

        /// <summary>
        /// Read on every call, so switching the rule affects the next mushroom or explosion.
        /// </summary>
        private static bool On => Rules.Enabled(15);

        internal static bool IsSporeBurst(AOE aoe)
        {
            // A prefix match rather than equality, so spawned instances whose names carry a suffix
            // still count.
            return aoe != null && aoe.name.StartsWith(SporeBurst, StringComparison.Ordinal) && !aoe.name.StartsWith(SporeBurstNoKnockback, StringComparison.Ordinal);
        }

        /// <summary>
        /// Effect numbers outside 0–9 match no case, and the coroutine ends without doing anything.
        /// Delayed effects belong to the character's coroutine, so they are lost if that coroutine
        /// stops during the wait.
        /// </summary>
        private static IEnumerator Run(Character character, int effect, float fartForce)
        {
            switch (effect)
            {
                case 0:
                    yield return new WaitForSeconds(3f);
                    character.refs.afflictions.AddAffliction(new Affliction_InfiniteStamina(4f));
                    break;
                case 1:
                    yield return new WaitForSeconds(3f);
                    character.refs.afflictions.AddAffliction(new Affliction_FasterBoi
                    {
                        totalTime = 5f,
                        moveSpeedMod = 0.5f,
                        climbSpeedMod = 1.5f,
                        climbDelay = 1f
                    });
                    break;
                case 2:
                    yield return new WaitForSeconds(3f);
                    character.refs.afflictions.AddAffliction(new Affliction_LowGravity(3, LowGravitySeconds));
                    break;
                case 3:
                    character.refs.afflictions.AddAffliction(new Affliction_Invincibility { totalTime = InvincibleSeconds });
                    break;
                case 4:
                    // Lowers three statuses at once, with no wait, and clears poison afflictions
                    // as well.
                    character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Hunger, -Healing);
                    character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, -Healing);
                    character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Poison, -Healing);
                    character.refs.afflictions.ClearPoisonAfflictions();
                    break;
                case 5:
                    yield return new WaitForSeconds(3f);
                    // The knockback burst goes only to other clients, while the eater spawns the
                    // knockback-free version locally. The eater sees the cloud and is not knocked
                    // down, then the hip is pushed straight up by fartForce.
                    GameUtils.instance.SpawnResourceAtPositionNetworked(SporeBurst, character.Center, RpcTarget.Others);
                    GameUtils.instance.RPC_SpawnResourceAtPosition(SporeBurstNoKnockback, character.Center);
                    character.AddForceToBodyPart(character.GetBodypartRig(BodypartType.Hip), Vector3.zero, Vector3.up * fartForce);
                    break;
                case 6:
                    yield return new WaitForSeconds(3f);
                    character.refs.afflictions.AddAffliction(new Affliction_Blind { totalTime = BlindSeconds });
                    break;
                case 7:
                    yield return new WaitForSeconds(3f);
                    character.Fall(KnockdownSeconds);
                    break;
                case 8:
                    CharacterAfflictions.STATUSTYPE spores = CharacterAfflictions.STATUSTYPE.Spores;
                    // The dose is never below 0.25. For example, if FromAscent15 returns 0.3
                    // unchanged, the dose is max(0.25, 0.3) = 0.3.
                    float dose = Mathf.Max(GameExtraSpores, A15_StrongerAilments.FromAscent15(spores, ExtraSpores));
                    ExactStatus.Add(character.refs.afflictions, spores, dose, "shroomberry");
                    break;
                case 9:
                    yield return new WaitForSeconds(3f);
                    character.refs.afflictions.AddAffliction(new Affliction_Numb { totalTime = NumbSeconds });
                    break;
            }
        }

        [HarmonyPatch(typeof(Action_RandomMushroomEffect), nameof(Action_RandomMushroomEffect.RunAction))]
        private static class Effects
        {
            private static bool Prefix(Action_RandomMushroomEffect __instance)
            {
                Character character = __instance.character;
                // Returning true lets the game's own action run when the rule is off or there is
                // no eater.
                if (!On || character == null)
                {
                    return true;
                }

                int effect;
                if (__instance.useDebugEffect)
                {
                    effect = __instance.debugEffect;
                }
                else
                {
                    MushroomManager manager = MushroomManager.instance;
                    if (manager == null)
                    {
                        // Returning false here skips the original, so the mushroom has no effect
                        // at all.
                        return false;
                    }

                    // Modulo wraps the type index into the table. With ten effects, index 12 maps
                    // to entry 2.
                    int index = __instance.mushroomTypeIndex % manager.mushroomEffects.Length;
                    effect = manager.mushroomEffects[index];
                    // Only table-chosen effects grant stamina, at 5% of the table amount. Debug
                    // effects get none.
                    character.AddExtraStamina(manager.mushroomStamAmt[index] * 0.05f);
                }

                character.StartCoroutine(Run(character, effect, __instance.fartForce));
                return false;
            }
        }

        [HarmonyPatch(typeof(AOE), nameof(AOE.Explode))]
        private static class Burst
        {
            /// <summary>
            /// Running as a prefix means Explode reads the changed range and fall time. Bursts that
            /// are not spore bursts, or any burst while the rule is off, keep their own values.
            /// </summary>
            private static void Prefix(AOE __instance)
            {
                if (On && IsSporeBurst(__instance))
                {
                    __instance.range = BurstRange;
                    __instance.fallTime = BurstKnockdownSeconds;
                }
            }
        }
    }
}
