using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    // A character held back may still jump free. Everything here is decided on the
    // character's own machine.
    internal static class Struggling
    {
        /// <summary>
        /// A press that came too early is kept this long, then dropped.
        /// </summary>
        private const float PressKeptSeconds = 0.5f;
        /// <summary>
        /// The stamina-free time after a jump made while caught.
        /// </summary>
        private const float JumpStaminaSeconds = 0.3f;

        private static bool On { get { return Plugin.Ready && Rules.InRun; } }

        // Jumps made while held back.
        internal static int Jumps { get; private set; }

        // The character is being held back — `isStruggling`.
        private static bool Caught(Character character)
        {
            return character.refs.afflictions.isStruggling;
        }

        // The character's own jump, were the character not held.
        private static bool CanJump(Character character)
        {
            CharacterData data = character.data;
            // A repeat within 0.1 s never passes; between 0.1 s and 0.3 s it passes only with
            // extra jumps left.
            return character.CheckJump()
                && !data.chargingJump
                && data.sinceJump >= 0.1f
                && (data.sinceJump >= 0.3f || data.extraJumps > 0);
        }

        private static void Jump(Character character)
        {
            // Clearing the kept press makes one press give at most one jump.
            pressedAt = -10f;
            Jumps++;
            // Sent to every machine so all see the jump; FreeJump then opens the free window on
            // this one.
            character.refs.view.RPC("JumpRpc", RpcTarget.All, false);
        }

        // A press that could not jump yet: answered by the first frame the character may
        // jump, and forgotten after half a second.
        private static float pressedAt = -10f;

        // The jump just made: no stamina for it while it lasts.
        private static float freeUntil = -10f;

        [HarmonyPatch(typeof(CharacterMovement), "TryToJump")]
        private static class PressWhileCaught
        {
            /// <summary>
            /// Returning false skips the game's own jump attempt, but only for the local character
            /// while caught; everyone else goes through unchanged.
            /// </summary>
            private static bool Prefix(CharacterMovement __instance)
            {
                Character character = __instance.character;
                if (!On || character == null || !character.IsLocal || !Caught(character))
                {
                    return true;
                }

                if (CanJump(character))
                {
                    Jump(character);
                }
                else
                {
                    // Kept for a moment, until the character may jump.
                    pressedAt = Time.time;
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(CharacterMovement), "Update")]
        private static class KeptPress
        {
            private static void Postfix(CharacterMovement __instance)
            {
                Character character = __instance.character;
                // A negative time means no press is kept, since a real press time is never
                // negative.
                if (pressedAt < 0f || character == null || !character.IsLocal)
                {
                    return;
                }

                // The kept press ends once the rules stop applying, the character gets free, or
                // half a second passes.
                if (!On || !Caught(character) || Time.time - pressedAt > PressKeptSeconds)
                {
                    pressedAt = -10f;
                    return;
                }

                if (CanJump(character))
                {
                    Jump(character);
                }
            }
        }

        [HarmonyPatch(typeof(CharacterMovement), "JumpRpc")]
        private static class FreeJump
        {
            private static void Prefix(CharacterMovement __instance)
            {
                Character character = __instance.character;
                // JumpRpc runs on every machine; only the caught character's own machine opens the
                // window.
                if (!On || character == null || !character.IsLocal || !Caught(character))
                {
                    return;
                }
                // A jump at 12.0 s leaves stamina free until 12.3 s.
                freeUntil = Time.time + JumpStaminaSeconds;
            }
        }

        [HarmonyPatch(typeof(Character), "UseStamina")]
        private static class NoStaminaWhileCaught
        {
            private static bool Prefix(Character __instance, ref bool __result)
            {
                if (!On || !__instance.IsLocal)
                {
                    return true;
                }
                // The window outlasts the hold: a character freed right after jumping still pays
                // nothing until it closes.
                if (!Caught(__instance) && Time.time >= freeUntil)
                {
                    return true;
                }
                // The original is skipped, so no stamina is taken, and the caller is answered
                // true.
                __result = true;
                return false;
            }
        }
    }

    // The Torch: a lit torch swings like the stick, costs fuel per hit, knocks the target
    // down and leaves it burning, and keeps ghosts away from its holder.
    internal static class TorchItem
    {
        internal const string PrefabName = "Torch";
        internal const string ItemName = "Torch";

        // The knockdown of a hit, the marked knockdown that carries the burning, and the heat.
        internal const float Knockdown = 2f;
        /// <summary>
        /// Only a fall within 0.0001 of this length counts as a torch hit, so no ordinary knockdown
        /// may come that close.
        /// </summary>
        internal const float KnockdownMarked = 2.0031f;
        internal const float Heat = 0.10f;

        // The heat at Ascent 15.
        internal const float HeatWorse = 0.20f;

        // The fuel one swing costs.
        internal const float SwingFuel = 4f;

        private const string HeatSource = "torch";

        private static Item template;

        // What the lit torch does: the swings that hit, and the characters left burning.
        internal static int Swings;
        internal static int Burns;

        internal static Item Template { get { return template; } }

        /// <summary>
        /// False until Build succeeds, so every torch patch stays inert when the torch is missing.
        /// </summary>
        internal static bool IsTorch(Item item) { return item != null && template != null && item.itemID == template.itemID; }

        internal const float GhostReach = 4.5f;     // in metres
        internal const float GhostBlastRange = 10.0f;

        internal static bool Works
        {
            get { return NewItems.RegularRun || CustomRunItems.InCustomRun; }
        }

        private static bool Allowed
        {
            get { return NewItems.Available; }
        }

        internal static float HeatNow
        {
            get { return Rules.Enabled(15) ? A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Hot, HeatWorse) : Heat; }
        }

        // The torch gets a second interact, the swing, and the lantern's loot placement.
        internal static void Build()
        {
            Item item;
            LootData loot;
            Item lantern;
            LootData lanternLoot;
            Lantern lamp;

            if (!ItemDatabase.TryGetItem(PrefabName, out item) || item == null || !item.TryGetComponent<Lantern>(out lamp))
            {
                Plugin.Log.LogWarning("The Torch is missing from the item database, or no longer burns like a lantern; it stays the game's.");
                return;
            }

            item.UIData.hasSecondInteract = true;
            item.UIData.secondaryInteractPrompt = StickItem.SwingPrompt;

            // The swing's animation, shown to everyone.
            if (item.GetComponent<Action_PlayItemAnimation>() == null)
            {
                (item.gameObject.AddComponent<Action_PlayItemAnimation>()).useRPC = true;
            }

            if (item.TryGetComponent<LootData>(out loot)
                && ItemDatabase.TryGetItem(MoreLanterns.LanternPrefab, out lantern) && lantern != null
                && lantern.TryGetComponent<LootData>(out lanternLoot))
            {
                // The torch then spawns in the lantern's places, with the lantern's rarity.
                loot.spawnLocations = lanternLoot.spawnLocations;
                loot.Rarity = lanternLoot.Rarity;
            }

            // Set last, so IsTorch matches only once the swing is fully set up.
            template = item;
        }

        // The nearest lit torch held by a living character within reach of the point. An
        // equal distance takes the later candidate.
        internal static Item LitTorchNear(Vector3 point)
        {
            Item best = null;
            // Starting at GhostReach ignores torches more than 4.5 metres from the point.
            float bestDistance = GhostReach;
            foreach (Character character in Character.AllCharacters)
            {
                Item item = character != null && !character.data.dead ? character.data.currentItem : null;
                Lantern lamp;
                if (!IsTorch(item) || !item.TryGetComponent<Lantern>(out lamp) || !lamp.lit)
                {
                    continue;
                }
                float distance = Vector3.Distance(item.transform.position, point);

                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = item;
                }
            }
            return best;
        }

        [HarmonyPatch(typeof(Item), "IsValidToSpawn")]
        private static class SuitcasesFromAscent9
        {
            private static void Postfix(Item __instance, ref bool __result)
            {
                // While new items are unavailable, the torch never spawns.
                if (__result && !Allowed && IsTorch(__instance))
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(Item), "CanUseSecondary")]
        private static class SwingOnlyLit
        {
            // Lit lantern needed.
            private static void Postfix(Item __instance, ref bool __result)
            {
                if (!__result || !IsTorch(__instance))
                {
                    return;
                }
                Lantern lamp;
                if (!Works || !__instance.TryGetComponent<Lantern>(out lamp) || !lamp.lit)
                {
                    __result = false;
                }
            }
        }

        // The swing, made by the holder's machine when the second use starts; a hit costs fuel.
        [HarmonyPatch(typeof(Item), "StartUseSecondary")]
        private static class SwingOnSecondUse
        {
            private static void Prefix(Item __instance, out bool __state)
            {
                // Records whether the second use was already running, so a swing comes only when
                // it starts.
                __state = __instance.isUsingSecondary;
            }

            private static void Postfix(Item __instance, bool __state)
            {
                if (__state || !__instance.isUsingSecondary || !IsTorch(__instance) || !Works)
                {
                    return;
                }
                Lantern lamp;
                if (!__instance.TryGetComponent<Lantern>(out lamp) || !lamp.lit)
                {
                    return;
                }
                Character wielder = __instance.holderCharacter;
                if (wielder == null || !wielder.IsLocal)
                {
                    return;
                }
                if (StickItem.TrySwing(__instance, delegate (Character target, bool zombie)
                {
                    // Zombies get the plain knockdown and so are never set burning.
                    return zombie ? Knockdown : KnockdownMarked;
                }))
                {
                    Swings++;
                    // Fuel never drops below zero: 3 left becomes 0, not -1.
                    lamp.fuel = Mathf.Max(0f, lamp.fuel - SwingFuel);
                }
            }
        }

        // The burning the swing leaves, applied where the marked knockdown lands: the fall
        // becomes an ordinary knockdown, and the struck character's own machine adds the heat.
        [HarmonyPatch(typeof(Character), "RPCA_Fall")]
        private static class BurningHit
        {
            private static void Prefix(Character __instance, ref float seconds)
            {
                if (Mathf.Abs(seconds - KnockdownMarked) > 0.0001f)
                {
                    return;
                }

                // Every machine sets the plain 2-second fall, whoever adds the heat.
                seconds = Knockdown;
                // Dead characters, bots and zombies take the fall but no heat.
                if (__instance.IsLocal && !__instance.data.dead && !__instance.isBot && !__instance.isZombie)
                {
                    Burns++;
                    ExactStatus.Add(__instance.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, HeatNow, HeatSource);
                }
            }
        }

        [HarmonyPatch(typeof(Peak.GhostBall), "UpdateMovement")]
        private static class KeepsGhostsAway
        {
            // A lit torch near the ghost's target pushes the ghost away from the torch.
            private static void Postfix(Peak.GhostBall __instance)
            {
                if (!Works || template == null || __instance.risingFromSpawn || __instance.target == null)
                {
                    return;
                }
                Item torch = LitTorchNear(__instance.target.Center);
                if (torch == null)
                {
                    return;
                }
                Vector3 away = __instance.transform.position - torch.transform.position;
                // A ghost 14.5 or more from the torch is left alone.
                if (away.magnitude >= GhostReach + GhostBlastRange)
                {
                    return;
                }
                __instance.burnTick = 0.5f;
                // Scaled by deltaTime, the push stays steady per second whatever the frame rate.
                __instance.rig.AddForce(away.normalized * __instance.repelForce * Time.deltaTime);
            }
        }
    }
}
