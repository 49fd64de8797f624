/*
 * Harmony patches that, while Core.Rules.Enabled(15) holds, weaken food, cures, stamina and tools,
 * make cannons, revives and status clears harsher, and change how skeletons and invincible
 * characters take statuses. Some prefixes return false and replace the original method outright.
 * Prefix/Finalizer pairs scale a field only for the length of one call and put the saved value
 * back even when the call throws. State is shared across calls: the foodOwed remainder (cleared by
 * Reset), a per-cannon CannonShot table that RPCA_Light resets and the launch patches read, and
 * thread-static depth counters that tell one patch it is running inside another patched call.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Peak.Afflictions;
using UnityEngine;
using HarmonyLib;

namespace UltimateAscent.Features
{
    // Item changes of the harder ascents: less from food, stamina and cures,
    // shorter and costlier tools, and harsher cannons, revives and skeletons.
    internal static class A14_WorseItems
    {
        // Every change here applies from Ascent 15.
        static bool On => Core.Rules.Enabled(15);

        /// <summary>
        /// Share of restoration that food keeps, used by LessFood and by CureScale for hunger
        /// reductions; for example a restorationAmount of 0.3 becomes 0.15.
        /// </summary>
        internal const float FoodShare = 0.5f;
        /// <summary>
        /// Share of extra stamina granted; an amount of 0.4 becomes 0.2.
        /// </summary>
        internal const float ExtraStaminaShare = 0.5f;
        /// <summary>
        /// Default factor CureScale applies to a status reduction that no earlier case in CureScale
        /// matches.
        /// </summary>
        internal const float CureShare = 0.6f;
        /// <summary>
        /// Drowsiness cure factor for items that carry Peak.EarlyWorm, except in the sleep fog.
        /// </summary>
        internal const float EarlyWormShare = 0.5f;

        // How much of each status a cure-all removes.
        internal const float CureAllCap = 0.5f;

        /// <summary>
        /// Statuses whose enum value is past Web lose 5; every status up to Web loses CureAllCap.
        /// So a cure-all takes 0.5 off poison and 5 off a later status.
        /// </summary>
        internal static float CureAllAmount(CharacterAfflictions.STATUSTYPE type)
        {
            // statuses past the ordinary meters go five at a time
            if (type > CharacterAfflictions.STATUSTYPE.Web) return 5f;
            return CureAllCap;
        }

        /// <summary>
        /// LessFood and PoisonousScorpion both patch this same method: this prefix replaces it, and
        /// the postfix still runs after it.
        /// </summary>
        [HarmonyPatch(typeof(Action_RestoreHunger), "RunAction")]
        static class LessFood
        {
            /// <summary>
            /// When an earlier prefix has already cancelled the original, this one also returns
            /// false without feeding, so hunger is never restored twice. With the rule off the
            /// original runs; with it on the original never runs and Feed does the restoring.
            /// </summary>
            static bool Prefix(Action_RestoreHunger __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (!On) return true;
                // an eaten tick restores no hunger
                if (Ticks.IsTick(__instance.item)) return false;
                // With no character nothing is restored, but the original is still skipped.
                if (__instance.character != null)
                    Feed(__instance.character, __instance.restorationAmount * FoodShare);
                return false;
            }
        }

        // Hunger owed to the local character, paid in whole steps
        static float foodOwed;

        /// <summary>
        /// The remainder below one step that is still waiting to be subtracted from hunger.
        /// </summary>
        internal static float FoodOwed => foodOwed;

        /// <summary>
        /// Drops the carried remainder so fractions from earlier food never add to later eating.
        /// </summary>
        internal static void Reset()
        {
            foodOwed = 0f;
        }

        /// <summary>
        /// Adds the amount to the remainder, subtracts only whole multiples of Step from hunger,
        /// and keeps the rest. Example: a remainder of 0.01 plus 0.05 is 0.06, 0.06/0.025 = 2.4, so
        /// whole is 2; 0.05 is subtracted and 0.01 carries over.
        /// </summary>
        static void Feed(Character character, float amount)
        {
            // Only the local character is fed, so food eaten by remote characters never reaches
            // the local remainder.
            if (!character.IsLocal) return;
            const float Step = 0.025f;
            float owed = foodOwed + amount;
            // The 0.0001 nudge lets a sum meant to be an exact multiple, such as 0.05, count as 2
            // steps even when float rounding leaves it just under.
            int whole = Mathf.FloorToInt(owed / Step + 0.0001f);
            if (whole > 0) character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, whole * Step, false, false);
            // Clamped at zero so the nudge, or a negative amount, never leaves a negative
            // remainder.
            foodOwed = Mathf.Max(0f, owed - whole * Step);
        }

        // The tick item is identified by the item id of the BugfixOnYou asset.
        internal static class Ticks
        {
            /// <summary>
            /// Set on the first call, so the resource is looked up at most once.
            /// </summary>
            static bool looked;
            /// <summary>
            /// False when the lookup failed; from then on every item is reported as not a tick.
            /// </summary>
            static bool found;
            static ushort tickItemId;

            /// <summary>
            /// Null items are never ticks. The first non-null call loads the asset and stores the
            /// tick item id, or logs one warning when the asset or its bugItem is missing. Later
            /// calls only compare ids.
            /// </summary>
            internal static bool IsTick(Item item)
            {
                if (item == null) return false;
                if (!looked)
                {
                    looked = true;
                    var bugfix = Resources.Load<GameObject>("BugfixOnYou")?.GetComponent<Bugfix>();
                    if (bugfix != null && bugfix.bugItem != null)
                    {
                        tickItemId = bugfix.bugItem.itemID;
                        found = true;
                    }
                    else Plugin.Log.LogWarning("Ascent 14: the tick item was not found; eaten ticks keep restoring hunger.");
                }
                return found && item.itemID == tickItemId;
            }
        }

        /// <summary>
        /// Patches the same method as WeakerMedicine and runs first. It cancels the original only
        /// when a tick item would lower hunger.
        /// </summary>
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        static class NoHungerFromTicks
        {
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Action_ModifyStatus __instance)
            {
                // Returns true, so the original runs, unless all four hold at once: the rule is
                // on, the status is hunger, the change is negative (hunger goes down), and the
                // item is a tick.
                return !On
                    || __instance.statusType != CharacterAfflictions.STATUSTYPE.Hunger
                    || !(__instance.changeAmount < 0f)
                    || !Ticks.IsTick(__instance.item);
            }
        }

        [HarmonyPatch(typeof(Action_GiveExtraStamina), "RunAction")]
        static class LessExtraStamina
        {
            /// <summary>
            /// With the rule on the original is replaced, and the character gets ExtraStaminaShare
            /// of the amount.
            /// </summary>
            static bool Prefix(Action_GiveExtraStamina __instance)
            {
                if (!On) return true;
                __instance.character.AddExtraStamina(__instance.amount * ExtraStaminaShare);
                return false;
            }
        }

        // Cures through Action_ModifyStatus are scaled by CureScale for the call
        // and restored afterwards.
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        static class WeakerMedicine
        {
            /// <summary>
            /// Saves changeAmount only when CureScale gives a factor other than 1, then scales it
            /// for this call. Example: a poison cure of -0.4 at CureShare runs as -0.24. Restoring
            /// the field afterwards matters because CureScale reads changeAmount on each use;
            /// without that, repeated uses would compound to 0.36, 0.216 and so on.
            /// </summary>
            static void Prefix(Action_ModifyStatus __instance, out float? __state)
            {
                __state = null;
                float scale = CureScale(__instance);
                if (scale != 1f)
                {
                    __state = __instance.changeAmount;
                    __instance.changeAmount *= scale;
                }
            }

            /// <summary>
            /// Restores the saved amount whether or not the original threw, and returns the
            /// exception unchanged so it still propagates.
            /// </summary>
            static Exception Finalizer(Action_ModifyStatus __instance, float? __state, Exception __exception)
            {
                if (__state != null) __instance.changeAmount = __state.Value;
                return __exception;
            }
        }

        /// <summary>
        /// Gives the factor for a status change. It is 1 when the rule is off, the action is null,
        /// the change is zero or positive (adding a status, not curing it), or the status is
        /// Petrify. The cases are checked in order: the early worm in the sleep fog, then the green
        /// clusterberry's poison cap, then hunger, then the early worm and general shares.
        /// </summary>
        internal static float CureScale(Action_ModifyStatus action)
        {
            if (!On || action == null || action.changeAmount >= 0f || action.statusType == CharacterAfflictions.STATUSTYPE.Petrify) return 1f;
            // the early worm's drowsiness cure has a share of its own
            bool earlyWorm = action.statusType == CharacterAfflictions.STATUSTYPE.Drowsy && action.item != null && action.item.GetComponent<Peak.EarlyWorm>() != null;
            // in the sleep fog it cures in full
            if (earlyWorm && Compat.Tfa.Weather == "sleepfog") return 1f;
            // a green clusterberry cures no more poison than a scorpion gives
            if (action.statusType == CharacterAfflictions.STATUSTYPE.Poison && WildFoods.IsGreenClusterberry(action.item)) return Mathf.Min(1f, ScorpionPoison / -action.changeAmount);
            // Hunger reductions made through status actions are cut like food.
            if (action.statusType == CharacterAfflictions.STATUSTYPE.Hunger) return FoodShare;
            return earlyWorm ? EarlyWormShare : CureShare;
        }

        // A cure-all removes only part of each status.
        [HarmonyPatch(typeof(Action_ClearAllStatus), "RunAction")]
        static class PartialCureAll
        {
            /// <summary>
            /// Replaces the cure-all. It walks indices 0 to count-1, cast to the status type, which
            /// covers every status when the enum values run up from 0 without gaps. It skips the
            /// action's exclusions, and curse when excludeCurse is set, and subtracts CureAllAmount
            /// from each remaining status. The original never runs while the rule is on.
            /// </summary>
            static bool Prefix(Action_ClearAllStatus __instance)
            {
                if (!On) return true;
                int count = Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE)).Length;
                for (int i = 0; i < count; i++)
                {
                    var type = (CharacterAfflictions.STATUSTYPE)i;
                    if (__instance.defaultExclusions.Contains(type)) continue;
                    if (__instance.excludeCurse && type == CharacterAfflictions.STATUSTYPE.Curse) continue;
                    if (__instance.otherExclusions.Contains(type)) continue;
                    __instance.character.refs.afflictions.SubtractStatus(type, CureAllAmount(type), false, false);
                }
                return false;
            }
        }

        // -------- Ailments at source ---------------------------------------

        // Poison a scorpion gives its eater.
        internal const float ScorpionPoison = 0.15f;

        [HarmonyPatch(typeof(Action_RestoreHunger), "RunAction")]
        static class PoisonousScorpion
        {
            /// <summary>
            /// Runs even when LessFood cancelled the original, because postfixes still run. A local
            /// character eating a Scorpion item gets ScorpionPoison, widened through
            /// A15_StrongerAilments.FromAscent15 and added through ExactStatus.Add.
            /// </summary>
            internal static void Postfix(Action_RestoreHunger __instance)
            {
                var character = __instance.character;
                if (On && character != null && character.IsLocal && __instance.item != null
                    && __instance.item.GetComponent<Scorpion>() != null)
                    ExactStatus.Add(character.refs.afflictions, CharacterAfflictions.STATUSTYPE.Poison, A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Poison, ScorpionPoison), "scorpion");
            }
        }

        // Cooking does not disable the scripts that poison.
        [HarmonyPatch(typeof(CookingBehavior_DisableScripts), "TriggerBehaviour")]
        static class CookingKeepsPoison
        {
            /// <summary>
            /// After cooking has disabled its listed scripts, this turns back on any script that
            /// Poisonous accepts. Null entries and a null list are skipped.
            /// </summary>
            static void Postfix(CookingBehavior_DisableScripts __instance)
            {
                if (!On || __instance.scriptsToDisable == null) return;
                foreach (var script in __instance.scriptsToDisable)
                    if (script != null && Poisonous(script)) script.enabled = true;
            }
        }

        /// <summary>
        /// Accepts Action_InflictPoison unless ToxicDrink.ShowsPoison says otherwise, and
        /// Action_ModifyStatus when it adds a positive amount of Poison or Spores. Cures, meaning
        /// negative amounts, stay disabled.
        /// </summary>
        internal static bool Poisonous(MonoBehaviour script)
        {
            return (script is Action_InflictPoison && !ToxicDrink.ShowsPoison(script)) || script is Action_ModifyStatus { statusType: CharacterAfflictions.STATUSTYPE.Poison, changeAmount: > 0f }
                || script is Action_ModifyStatus { statusType: CharacterAfflictions.STATUSTYPE.Spores, changeAmount: > 0f };
        }

        // Drowsiness over time is added exactly, widened as in Ascent 15.
        [HarmonyPatch(typeof(Affliction_AdjustDrowsyOverTime), "UpdateEffect")]
        static class SleepierLollipop
        {
            /// <summary>
            /// Replaces the effect update entirely while the rule is on. Only a local character
            /// with a positive rate gains statusPerSecond × deltaTime each frame, widened through
            /// FromAscent15; for example 0.02 per second at 60 frames gives about 0.00033 per frame
            /// before widening. In every other case nothing is added, and the original still does
            /// not run.
            /// </summary>
            static bool Prefix(Affliction_AdjustDrowsyOverTime __instance)
            {
                if (!On) return true;
                if (__instance.character != null && __instance.character.IsLocal && __instance.statusPerSecond > 0f)
                {
                    const CharacterAfflictions.STATUSTYPE sleepiness = CharacterAfflictions.STATUSTYPE.Drowsy;
                    ExactStatus.Add(__instance.character.refs.afflictions, sleepiness, A15_StrongerAilments.FromAscent15(sleepiness, __instance.statusPerSecond * Time.deltaTime), "lollipop");
                }
                return false;
            }
        }

        // Speed boosts walk and climb slower
        [HarmonyPatch(typeof(Affliction_FasterBoi), "OnApplied")]
        static class SlowerEnergyDrink
        {
            /// <summary>
            /// Boosts that ToxicDrink.IsBoost reports are left as they are. Walk and climb start
            /// from the values Core.Overrides.Original returns under the keys "walk" and "climb",
            /// not from the current fields.
            /// </summary>
            static void Prefix(Affliction_FasterBoi __instance)
            {
                if (!On || ToxicDrink.IsBoost(__instance)) return;
                bool energyDrink = A14_Items.InEnergyDrink;
                bool cherryLollipop = A14_Items.InCherryLollipop;
                float walk = Core.Overrides.Original(__instance, "walk", __instance.moveSpeedMod);
                float climb = Core.Overrides.Original(__instance, "climb", __instance.climbSpeedMod);
                // The energy drink keeps its own walk and climb values. The cherry lollipop walks
                // at 0.3. Any other boost is capped at 0.6 walk and 0.7 climb, so a walk of 1.0
                // becomes 0.6, while a walk of 0.5 stays 0.5.
                Core.Overrides.Set(__instance, "moveSpeedMod", energyDrink ? walk : cherryLollipop ? 0.3f : Mathf.Min(walk, 0.6f));
                Core.Overrides.Set(__instance, "climbSpeedMod", energyDrink ? climb : Mathf.Min(climb, 0.7f));
                // the energy drink leaves drowsiness when it wears off
                if (A14_Items.InEnergyDrink && Core.Rules.Enabled(Core.Flag.Overheat))
                    Core.Overrides.Set(__instance, "drowsyOnEnd", A15_StrongerAilments.Raw(CharacterAfflictions.STATUSTYPE.Drowsy, A14_Items.EnergyDrinkCrash));
            }
        }

        // -------- Tools ----------------------------------------------------

        internal const float BalloonSeconds = 30f;

        [HarmonyPatch(typeof(TiedBalloon), "FixedUpdate")]
        static class WeakerBalloon
        {
            /// <summary>
            /// Set before every physics step: a lift of 5, no height-based pop because the height
            /// is infinite, and a pop after BalloonSeconds.
            /// </summary>
            static void Prefix(TiedBalloon __instance)
            {
                if (On)
                {
                    Core.Overrides.Set(__instance, "floatForce", 5f);
                    Core.Overrides.Set(__instance, "popHeight", float.PositiveInfinity);
                    Core.Overrides.Set(__instance, "popTime", BalloonSeconds);
                }
            }
        }

        [HarmonyPatch(typeof(VineShooter), "Update")]
        static class ShorterChain
        {
            /// <summary>
            /// Caps the vine shooter's length at 30 before each Update while the rule is on.
            /// </summary>
            static void Prefix(VineShooter __instance)
            {
                if (On) Core.Overrides.Set(__instance, "maxLength", 30f);
            }
        }

        // Rope cannon reach
        internal const float RopeCannonReach = 25f;

        [HarmonyPatch(typeof(RopeShooter), "Update")]
        static class ShorterRopeCannonReach
        {
            /// <summary>
            /// Reads the stored original first, so turning the rule off sets the reach back to the
            /// original instead of leaving 25.
            /// </summary>
            static void Prefix(RopeShooter __instance)
            {
                float original = Core.Overrides.Original(__instance, nameof(RopeShooter.maxLength), __instance.maxLength);
                Core.Overrides.Set(__instance, nameof(RopeShooter.maxLength), On ? RopeCannonReach : original);
            }
        }

        // Rescue Claw reach, upward and downward
        internal const float RescueClawReach = 20f;
        internal const float RescueClawReachDown = 30f;

        [HarmonyPatch(typeof(RescueHook), "GetHit")]
        static class ShorterRescueClaw
        {
            /// <summary>
            /// Same pattern as the rope cannon: reach is set before each hit test, to the fixed
            /// values when on and to the stored originals when off.
            /// </summary>
            static void Prefix(RescueHook __instance)
            {
                float upward = Core.Overrides.Original(__instance, nameof(RescueHook.range), __instance.range);
                float downward = Core.Overrides.Original(__instance, nameof(RescueHook.rangeDownward), __instance.rangeDownward);
                Core.Overrides.Set(__instance, nameof(RescueHook.range), On ? RescueClawReach : upward);
                Core.Overrides.Set(__instance, nameof(RescueHook.rangeDownward), On ? RescueClawReachDown : downward);
            }
        }

        [HarmonyPatch(typeof(RopeShooter), "OnPrimaryFinishedCast")]
        static class ShorterRope
        {
            /// <summary>
            /// Cuts the rope to three quarters for this cast only, so 20 becomes 15; the finalizer
            /// puts the saved length back even if the cast throws.
            /// </summary>
            static void Prefix(RopeShooter __instance, out float? __state)
            {
                __state = null;
                if (On) { __state = __instance.length; __instance.length *= 0.75f; }
            }

            static Exception Finalizer(RopeShooter __instance, float? __state, Exception __exception)
            {
                if (__state != null) __instance.length = __state.Value;
                return __exception;
            }
        }

        // Items with uses spend two per use while two are left.
        // Base logic: Action_ReduceUses.ReduceUsesRPC subtracts once and destroys the
        // item at 0 (when consumeOnFullyUsed).
        [HarmonyPatch(typeof(Action_ReduceUses), "ReduceUsesRPC")]
        static class DoubleUseCost
        {
            /// <summary>
            /// Replaces the base use reduction. Items without use data are left untouched, and an
            /// item already at 0 loses nothing.
            /// </summary>
            static bool Prefix(Action_ReduceUses __instance)
            {
                if (!On) return true;
                var item = __instance.item;
                var remaining = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
                if (!remaining.HasData) return false;
                if (remaining.Value > 0)
                {
                    // Two uses are spent while at least two remain, otherwise one. So 3 uses go 3
                    // to 1 to 0, which gives two uses in place of three.
                    if (remaining.Value >= 2) remaining.Value--;
                    remaining.Value--;
                    // keep charge bars in step with the spent uses
                    if (item.totalUses > 0) item.SetUseRemainingPercentage((float)remaining.Value / item.totalUses);
                    var character = __instance.character;
                    // Only the local holder with this item in hand starts the delayed consume, so
                    // the item is not consumed once for every client.
                    if (remaining.Value == 0 && __instance.consumeOnFullyUsed && character != null
                        && character.IsLocal && character.data.currentItem == item)
                        item.StartCoroutine(item.ConsumeDelayed(false));
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Glider), "FixedUpdate")]
        static class HungryGlider
        {
            /// <summary>
            /// Raises stamina use by half for one physics step, so 0.1 becomes 0.15; the finalizer
            /// restores it.
            /// </summary>
            static void Prefix(Glider __instance, out float? __state)
            {
                __state = null;
                if (On) { __state = __instance.stamUse; __instance.stamUse *= 1.5f; }
            }

            static Exception Finalizer(Glider __instance, float? __state, Exception __exception)
            {
                if (__state != null) __instance.stamUse = __state.Value;
                return __exception;
            }
        }

        // Seconds of flight an open parasol lasts
        internal const float ParasolSeconds = 20f;

        [HarmonyPatch(typeof(Parasol), "FixedUpdate")]
        static class WearingParasol
        {
            /// <summary>
            /// Only the owner of the item's photon view acts, and not while the item is already
            /// being consumed or when it is the lightweight parasol.
            /// </summary>
            static void Postfix(Parasol __instance)
            {
                var item = __instance.item;
                // the lightweight parasol is left alone
                if (!On || item == null || item.photonView == null || !item.photonView.IsMine || item.consuming || A14_Items.IsLightweightParasol(item))
                    return;
                // The remaining flight time is kept under the TimeHeld key and starts at
                // ParasolSeconds when the item has no entry yet.
                var data = item.GetData<FloatItemData>(DataEntryKey.TimeHeld, () =>
                    new FloatItemData { Value = ParasolSeconds });
                var holder = item.holderCharacter;
                if (holder != null && holder.IsLocal && __instance.isOpen && !holder.data.isGrounded && data.Value > 0f)
                {
                    // one second of use per second open in the air; used up, it is consumed
                    data.Value = Mathf.Max(0f, data.Value - Time.fixedDeltaTime);
                    if (data.Value <= 0f)
                        item.StartCoroutine(item.ConsumeDelayed(true));
                }
                // The bar is refreshed on every step the owner runs, even when closed or grounded.
                item.SetUseRemainingPercentage(data.Value / ParasolSeconds);
            }
        }

        // Letting go of the rescue claw knocks the rescued character down for 2 s.
        [HarmonyPatch(typeof(RescueHook), "RPCA_LetGo")]
        static class RoughRescueHook
        {
            static void Prefix(RescueHook __instance)
            {
                if (!On) return;
                Character victim = null;
                // The rescued target is knocked down when owned here. With no target, the owned
                // holder falls in its place. Otherwise nobody falls.
                if (Core.Rules.Owns(__instance.targetPlayer)) victim = __instance.targetPlayer;
                else if (__instance.targetPlayer == null && Core.Rules.Owns(__instance.playerHoldingItem)) victim = __instance.playerHoldingItem;
                if (victim != null) victim.Fall(2f, 0f);
            }
        }

        // -------- Item use and throw ---------------------------------------

        /// <summary>State of one cannon shot: the characters launched and whether
        /// the shot was punished.</summary>
        internal sealed class CannonShot
        {
            /// <summary>
            /// Photon view ids of characters launched in this shot; Add returns false for a
            /// repeated id.
            /// </summary>
            internal readonly HashSet<int> launched = new HashSet<int>();
            /// <summary>
            /// Set once CannonGlitch has fired for this shot.
            /// </summary>
            internal bool punished;
        }

        /// <summary>
        /// One CannonShot per cannon, created on first use and released along with the cannon.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScoutCannon, CannonShot> shots =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ScoutCannon, CannonShot>();

        [HarmonyPatch(typeof(ScoutCannon), "RPCA_Light")]
        static class CannonLit
        {
            /// <summary>
            /// Runs whether or not the rule is on, so every lighting starts a shot with no launches
            /// and no punishment recorded.
            /// </summary>
            static void Prefix(ScoutCannon __instance)
            {
                // every lit cannon starts its own shot
                var shot = shots.GetOrCreateValue(__instance);
                shot.launched.Clear();
                shot.punished = false;
            }
        }

        // A launched character heats up, once per shot.
        [HarmonyPatch(typeof(ScoutCannon), "RPCA_LaunchTarget")]
        static class HotCannon
        {
            static void Postfix(ScoutCannon __instance, int targetID)
            {
                if (!On) return;
                var target = PhotonView.Find(targetID)?.GetComponent<Character>();
                // The id is recorded before the ownership check, so launches of characters owned
                // elsewhere still count for CannonGlitch, while only owned targets heat up. A
                // repeated launch of the same target in one shot adds no heat.
                if (target != null && shots.GetOrCreateValue(__instance).launched.Add(targetID) && Core.Rules.Owns(target))
                    target.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, 0.5f);
            }
        }

        // Share of the throw force left for a cannon scroll
        internal const float CannonThrowShare = 0.5f;

        [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
        static class HalfCannonThrow
        {
            /// <summary>
            /// Only when the held item carries the cannon scroll action: both throw forces are
            /// halved for this drop, and the Vector2 keeps the minimum in x and the maximum in y
            /// for the finalizer.
            /// </summary>
            static void Prefix(CharacterItems __instance, out Vector2? __state)
            {
                __state = null;
                var item = __instance.character != null ? __instance.character.data.currentItem : null;
                if (!On || item == null || item.GetComponent<Action_ConstructableScoutCannonScroll>() == null) return;
                __state = new Vector2(__instance.minThrowForce, __instance.maxThrowForce);
                __instance.minThrowForce *= CannonThrowShare;
                __instance.maxThrowForce *= CannonThrowShare;
            }

            static Exception Finalizer(CharacterItems __instance, Vector2? __state, Exception __exception)
            {
                if (__state != null)
                {
                    __instance.minThrowForce = __state.Value.x;
                    __instance.maxThrowForce = __state.Value.y;
                }
                return __exception;
            }
        }

        // Cactus balls are thrown weaker; gliders drain stamina by the same factor
        internal const float CactusThrowWeaker = 1.5f;

        [HarmonyPatch(typeof(StickyItemComponent), "Awake")]
        static class WeakerCactusThrow
        {
            /// <summary>
            /// Cactus balls get their original multiplier divided by 1.5 when they wake, so 1.2
            /// becomes 0.8.
            /// </summary>
            static void Postfix(StickyItemComponent __instance)
            {
                if (On && __instance is CactusBall && __instance.TryGetComponent(out Item item))
                    Core.Overrides.Set(item, "throwForceMultiplier", Core.Overrides.Original(item, "throw", item.throwForceMultiplier) / CactusThrowWeaker);
            }
        }

        // An item fired after a character in the same shot knocks the local
        // character out, once per shot.
        [HarmonyPatch(typeof(ScoutCannon), "RPCA_LaunchItem")]
        static class CannonGlitch
        {
            /// <summary>
            /// Needs a character launched earlier in the same shot and a real item, and acts only
            /// once per shot. On each client that runs the RPC it acts on that client's own living
            /// character: it clears heat, adds 200 Crab and passes the character out at once.
            /// </summary>
            static void Postfix(ScoutCannon __instance, int targetID)
            {
                if (!On) return;
                var shot = shots.GetOrCreateValue(__instance);
                var item = PhotonView.Find(targetID)?.GetComponent<Item>();
                if (shot.punished || shot.launched.Count == 0 || item == null) return;
                shot.punished = true;
                var local = Character.localCharacter;
                if (local != null && !local.data.dead)
                {
                    local.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hot, 0f, true);
                    local.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Crab, 200f, false, true, true);
                    local.PassOutInstantly();
                }
            }
        }
        // -------- Resets and revives ---------------------------------------

        // Clearing all statuses leaves a share of each curable one behind
        // (a tenth with the cursed skull, a quarter otherwise), except at a
        // checkpoint or a statue revive.
        [HarmonyPatch(typeof(CharacterAfflictions), "ClearAllStatus")]
        static class ClearLeavesResidue
        {
            internal static void Prefix(CharacterAfflictions __instance, bool excludeCurse, bool excludePetrify, out float[] __state)
            {
                __state = null;
                // No residue during a checkpoint or a statue revive, for characters not owned
                // here, or while Compat.Tfa.Causing is set.
                if (!On || CheckpointScope.Depth > 0 || StatueRevive.Depth > 0 || !Core.Rules.Owns(__instance.character) || Compat.Tfa.Causing) return;
                float share = A14_Items.InCursedSkull ? A14_Items.CursedSkullResidue : 0.25f;
                // The array covers statuses from index 0 through Web; later statuses get no
                // residue.
                __state = new float[(int)CharacterAfflictions.STATUSTYPE.Web + 1];
                for (int i = 0; i < __state.Length; i++)
                {
                    var type = (CharacterAfflictions.STATUSTYPE)i;
                    if (__instance.StatusIsCurable(type, !excludeCurse, !excludePetrify))
                        __state[i] = __instance.GetCurrentStatus(type) * share;
                }
            }

            /// <summary>
            /// Puts each positive residue back after the clear and pushes statuses once, and only
            /// if something was set. Zero entries stay cleared.
            /// </summary>
            internal static void Postfix(CharacterAfflictions __instance, float[] __state)
            {
                if (__state == null) return;
                bool set = false;
                for (int i = 0; i < __state.Length; i++)
                    if (__state[i] > 0f) { __instance.SetStatus((CharacterAfflictions.STATUSTYPE)i, __state[i], false); set = true; }
                if (set) __instance.PushStatuses();
            }
        }

        // Distance within which a revive counts as at a statue
        const float StatueReach = 20f;

        // A revive at a statue keeps the character's petrification.
        [HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
        internal static class StatueRevive
        {
            /// <summary>
            /// Above zero while a statue revive is in progress, so ClearLeavesResidue leaves no
            /// residue.
            /// </summary>
            [ThreadStatic] internal static int Depth;

            static void Prefix(Character __instance, Vector3 position, int statueSegment, out int __state)
            {
                // Petrification is saved only for a revive with a segment above -1 near a
                // RespawnChest; otherwise the state is -1. Depth is raised and lowered under the
                // same test, so it stays balanced even when the revive throws.
                __state = statueSegment > -1 && NearAStatue(position) ? __instance.data.petrifyAmount : -1;
                if (__state >= 0) Depth++;
            }

            /// <summary>
            /// A state of -1 does nothing, because KeepPetrification needs a positive value.
            /// </summary>
            static void Postfix(Character __instance, int __state) => A14_WorseItems.KeepPetrification(__instance, __state);
            static Exception Finalizer(int __state, Exception __exception)
            {
                if (__state >= 0) Depth--;
                return __exception;
            }

            /// <summary>
            /// Searches every RespawnChest on each call and accepts the first one closer than
            /// StatueReach.
            /// </summary>
            static bool NearAStatue(Vector3 position)
            {
                foreach (var respawn in UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsSortMode.None))
                    if (respawn != null && Vector3.Distance(respawn.transform.position, position) < StatueReach)
                        return true;
                return false;
            }
        }

        // A checkpoint keeps what the player had: no residue is cleared into it,
        // and its petrification is kept.
        [HarmonyPatch(typeof(Character), "TryCheckpoint")]
        internal static class CheckpointScope
        {
            [ThreadStatic] internal static int Depth;

            /// <summary>
            /// Depth rises on every attempt and the finalizer always lowers it, so a clear done
            /// during TryCheckpoint leaves no residue.
            /// </summary>
            static void Prefix(Character __instance, out int __state)
            {
                Depth++;
                __state = __instance.data.petrifyAmount;
            }

            static void Postfix(Character __instance, bool __result, int __state)
            {
                // Petrification is put back only when the checkpoint succeeded.
                if (__result) A14_WorseItems.KeepPetrification(__instance, __state);
            }

            static Exception Finalizer(Exception __exception)
            {
                Depth--;
                return __exception;
            }
        }

        // Restores the petrification a local character had before a revive.
        internal static void KeepPetrification(Character character, int petrify)
        {
            // Only raises petrification back to the saved value and never lowers it; zero or -1
            // are ignored.
            if (On && petrify > 0 && character.IsLocal && character.data.petrifyAmount < petrify)
                character.data.SetPetrify(petrify);
        }

        // Revival penalties: a revive from death or passing out adds curse (before
        // Ascent 19) and hunger.
        [HarmonyPatch(typeof(Character), "ReviveCharacter")]
        static class RevivalPenalty
        {
            /// <summary>
            /// Read before the original runs, so the check sees whether the owned character was
            /// dead or passed out before the revive.
            /// </summary>
            static void Prefix(Character __instance, out bool __state) =>
                __state = On && Core.Rules.Owns(__instance) && (__instance.data.dead || __instance.data.passedOut || __instance.data.fullyPassedOut);

            /// <summary>
            /// The penalty applies only to revives called with applyStatus false: 0.1 curse while
            /// Ascent 19 is off, and 0.2 hunger in every case.
            /// </summary>
            static void Postfix(Character __instance, bool applyStatus, bool __state)
            {
                if (__state && !applyStatus)
                {
                    if (!Core.Rules.Enabled(19)) __instance.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, 0.1f);
                    __instance.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.2f);
                }
            }
        }

        // -------- Skeletons and invincibility ------------------------------

        // Skeletons take statuses they would not feel at a quarter, and outside
        // the fog injury 99 times over. Invincible characters take a quarter of
        // each status other than curse, through their invincibility.
        [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
        internal static class FragileSkeletonsAndInvincibility
        {
            /// <summary>
            /// Counts skeleton AddStatus calls in progress on this thread; SkeletonFeelsEverything
            /// reads it.
            /// </summary>
            [ThreadStatic] private static int skeletonScope;
            internal static bool InSkeletonScope => skeletonScope > 0;

            static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType,
                ref float amount, ref bool ignoreInvincibility, out bool __state)
            {
                __state = false;
                // Replicated updates, characters not owned here, statuses past Web and
                // non-positive amounts pass through unchanged.
                if (!On || StatusReplication.Active || !Core.Rules.Owns(__instance.character) || statusType > CharacterAfflictions.STATUSTYPE.Web || amount <= 0f) return;
                var character = __instance.character;
                bool throughInvincibility = !ignoreInvincibility && character.data.isInvincible && !(statusType == CharacterAfflictions.STATUSTYPE.Curse);
                // While Compat.Tfa.Causing is set nothing changes, even for skeletons.
                if ((!character.data.isSkeleton && !throughInvincibility) || Compat.Tfa.Causing) return;
                if (character.data.isSkeleton)
                {
                    // StatusAffectsSkeleton is checked before the scope is raised, so it gives its
                    // true answer here. Inside the scope, the original then treats every status as
                    // felt. Example: 0.1 injury on an unaffected skeleton outside the fog is 0.025
                    // after the quarter and 2.475 after ×99.
                    if (!__instance.StatusAffectsSkeleton(statusType)) amount *= 0.25f;
                    if (statusType == CharacterAfflictions.STATUSTYPE.Injury && !character.data.isInFog) amount *= 99f;
                    skeletonScope++;
                    __state = true;
                }
                if (throughInvincibility)
                {
                    // Invincible characters take a quarter of the amount, and ignoreInvincibility
                    // is switched on so the original applies it anyway. A character that is both a
                    // skeleton and invincible gets both factors.
                    amount *= 0.25f;
                    ignoreInvincibility = true;
                }
            }

            /// <summary>
            /// Lowers the scope only when this call raised it.
            /// </summary>
            static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state) skeletonScope--;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), "StatusAffectsSkeleton")]
        static class SkeletonFeelsEverything
        {
            /// <summary>
            /// Only inside a skeleton AddStatus, and only for statuses up to Web, is the result
            /// forced to true.
            /// </summary>
            static void Postfix(CharacterAfflictions.STATUSTYPE type, ref bool __result)
            {
                if (FragileSkeletonsAndInvincibility.InSkeletonScope && type <= CharacterAfflictions.STATUSTYPE.Web) __result = true;
            }
        }
    }
}
