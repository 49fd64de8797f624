/*
 * Adds the Toxic Drink, a copy of the Energy Drink, and turns the cookies' spare vanilla prefab
 * into Vanilla Wafers. Build clones the Energy Drink, tints its can, replaces its two speed
 * boosts, adds a delayed poison action that cooking turns off, and registers the result as the
 * template. When the drink is used, Harmony patches on Action_ApplyAffliction.RunAction note which
 * drink is running, set the boost for the current rules, and queue a Dose that Tick pays out over
 * PoisonSeconds; cures and death empty that queue. Under the harder rule a shared drowsyFloor
 * limits how far the drink wakes the player, set on first use and cleared when the boost ends.
 * VanillaWafers retunes the vanilla prefab and swaps it into spawn lists at a share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;
using UltimateAscent.Core;
namespace UltimateAscent.Features
{
    // The Toxic Drink, a copy of the Energy Drink: the same can and the same noise, a far
    // stronger boost for a few seconds, and poison afterwards, over five seconds.
    internal static class ToxicDrink
    {
        /// <summary>
        /// Build looks this prefab up in the item database and uses it as the source to copy.
        /// </summary>
        internal const string EnergyDrinkPrefab = "Energy Drink";
        internal const string PrefabName = "UA_ToxicDrink";
        internal const string ItemName = "Toxic Drink";
        internal const string NameKey = "NAME_TOXIC DRINK";
        /// <summary>
        /// Passed to ModItems.Register; template is stored only when that call returns true.
        /// </summary>
        internal const ushort ItemId = 9005;
        internal const SpawnPool Pools = (SpawnPool)196608;
        internal const Rarity SpawnRarity = (Rarity)4;
        /// <summary>
        /// The affliction fields take multiplier minus one: Speed 4 gives mods of 3, SpeedWorse 3
        /// gives 2, ClimbSpeedWorse 3.5 gives a climb mod of 2.5.
        /// </summary>
        internal const float Speed = 4f;
        internal const float Seconds = 10f;
        internal const float SpeedWorse = 3f;
        internal const float ClimbSpeedWorse = 3.5f;
        internal const float SecondsWorse = 7f;
        /// <summary>
        /// PoisonNow multiplies the rate by PoisonSeconds: 0.04 × 5 = 0.2 in total normally; under
        /// the harder rule it is 5 × FromAscent15(Poison, 0.08).
        /// </summary>
        internal const float PoisonPerSecond = 0.04f;
        internal const float PoisonPerSecondWorse = 0.08f;
        internal const float PoisonSeconds = 5f;
        /// <summary>
        /// Replaces the Energy Drink's negative Hot change, so the drink lowers Hot by 0.6.
        /// </summary>
        internal const float Cooling = 0.6f;
        /// <summary>
        /// The wake floor is max(0, drowsy − 0.8): drowsy 1.1 gives a floor of 0.3, while drowsy
        /// 0.5 gives 0.
        /// </summary>
        internal const float WakesWorse = 0.8f;
        /// <summary>
        /// Multiplies the copied sip sound's pitch.
        /// </summary>
        internal const float SoundSpeed = 1.5f;
        internal const string BurstName = "VFX_ToxicDrinkBurst";
        private const string TextureResource = "UltimateAscent.ToxicDrink.png";
        private const string IconResource = "UltimateAscent.ToxicDrink_icon.png";
        private const string CanMaterial = "M_EnergyDrink";
        /// <summary>
        /// Build fills this material slot with a plain white texture.
        /// </summary>
        internal const string CheckerLayer = "_Texture1";
        private const string PoisonSource = "toxic drink";
        /// <summary>
        /// Null until Build registers the drink, so IsToxic returns false before then.
        /// </summary>
        private static Item template;
        /// <summary>
        /// drinking holds the drink whose RunAction is running right now, and None otherwise.
        /// </summary>
        private enum SpeedDrink { None, Energy, Toxic }
        private static SpeedDrink drinking;
        internal static Item Template { get { return template; } }
        private static bool Worse { get { return Rules.Enabled(15); } }
        internal static float SpeedNow { get { return Worse ? SpeedWorse : Speed; } }
        internal static float ClimbSpeedNow { get { return Worse ? ClimbSpeedWorse : Speed; } }
        internal static float SecondsNow { get { return Worse ? SecondsWorse : Seconds; } }
        /// <summary>
        /// Read when the drink is used and stored in Dose.total, so later rule changes leave queued
        /// doses as they are.
        /// </summary>
        internal static float PoisonNow { get { return PoisonSeconds * (Worse ? A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Poison, PoisonPerSecondWorse) : PoisonPerSecond); } }
        internal static int DosesPending { get { return doses.Count; } }
        private static bool Allowed { get { return NewItems.Available; } }
        internal static bool IsToxic(Item item)
        {
            // Matches by itemID against the registered template, so every spawned instance of the
            // drink counts.
            return item != null && template != null && item.itemID == template.itemID;
        }
        internal static bool ShowsPoison(MonoBehaviour script)
        {
            return script is Action_InflictPoison && IsToxic(script.GetComponent<Item>());
        }
        internal static bool IsBurst(Component component)
        {
            // A prefix match, so instances whose names carry a suffix, such as Unity's "(Clone)",
            // still match.
            return component != null && component.gameObject.name.StartsWith(BurstName, StringComparison.Ordinal);
        }
        // The boost the Toxic Drink gives itself, and nothing else's.
        internal static bool IsBoost(Affliction_FasterBoi boost)
        {
            // The Toxic boost is recognised by strength alone. Its mod is Speed - 1 = 3, or
            // SpeedWorse - 1 = 2 at ascent 15, both at least 1.5. Any other speed boost of 1.5
            // or more counts as the Toxic Drink's.
            return boost != null && boost.moveSpeedMod >= 1.5f;
        }

        /// <summary>
        /// Empties queued doses, the drowsy floor and boost ownership; drinking is left alone
        /// because each RunAction restores it.
        /// </summary>
        internal static void Reset()
        {
            doses.Clear();
            drowsyFloor = -1f;
            boostFrom.Clear();
        }

        /// <summary>
        /// Used when an Energy boost replaces a Toxic one: doses still waiting for their boost to
        /// end start now. Doses already paying out keep their start time.
        /// </summary>
        private static void PoisonFromNow()
        {
            foreach (Dose dose in doses)
            {
                if (dose.startsAt > Time.time)
                {
                    dose.startsAt = Time.time;
                }
            }
        }

        // Without the Energy Drink in the item database there is nothing to copy and nothing is added.
        internal static void Build()
        {
            Item energyDrink;
            if (!ItemDatabase.TryGetItem(EnergyDrinkPrefab, out energyDrink) || energyDrink == null)
            {
                Plugin.Log.LogWarning("The Energy Drink is missing from the item database; the Toxic Drink is not added.");
                return;
            }
            Texture2D texture = ModItems.LoadTexture(TextureResource, "ToxicDrink", TextureWrapMode.Repeat);
            // With no texture the drink is neither copied nor added.
            if (texture == null) return;
            Item drink = ModItems.Copy(energyDrink, PrefabName);
            // Only negative Hot changes are rewritten; any other status change copied from the
            // Energy Drink stays as it is.
            foreach (Action_ModifyStatus cooling in drink.GetComponents<Action_ModifyStatus>())
            {
                if (cooling.statusType == CharacterAfflictions.STATUSTYPE.Hot && cooling.changeAmount < 0f)
                {
                    cooling.changeAmount = -Cooling;
                }
            }
            Action_ApplyAffliction[] boosts = drink.GetComponents<Action_ApplyAffliction>();
            ItemCooking cooking = drink.GetComponent<ItemCooking>();
            // The can is found by its material name, inactive children included.
            Renderer canRenderer = drink.GetComponentsInChildren<Renderer>(true)
                .FirstOrDefault(r => r.sharedMaterial != null && r.sharedMaterial.name.StartsWith(CanMaterial, StringComparison.Ordinal));
            // Any mismatch destroys the copy so that no half-built item is left behind.
            if (boosts.Length != 2 || boosts.Any(b => !(b.affliction is Affliction_FasterBoi)) || cooking == null || canRenderer == null)
            {
                Plugin.Log.LogWarning("The Energy Drink is not built as expected (two boosts, cooking, its can); the Toxic Drink is not added.");
                UnityEngine.Object.Destroy(drink.gameObject);
                return;
            }
            // A new material, so the Energy Drink's own can keeps its material.
            Material colouring = new Material(canRenderer.sharedMaterial){ name = "M_ToxicDrink" };
            colouring.SetTexture("_BaseTexture", texture);
            colouring.SetTexture(CheckerLayer, Texture2D.whiteTexture);
            // Multiplying by the cooked colour would also scale alpha, so the next line puts the
            // original alpha back.
            Color tint = colouring.GetColor("_Tint") * ItemCooking.GetCookColor(1);
            tint.a = colouring.GetColor("_Tint").a;
            colouring.SetColor("_Tint", tint);
            canRenderer.sharedMaterial = colouring;
            foreach (Action_ApplyAffliction boost in boosts)
            {
                // These are base values only; the Boost patch sets strength and span again each
                // time the drink is used.
                Affliction_FasterBoi speed = new Affliction_FasterBoi
                {
                    totalTime = Seconds,
                    moveSpeedMod = Speed - 1f,
                    climbSpeedMod = Speed - 1f,
                    drowsyOnEnd = 0f,
                    climbDelay = 0f
                };
                boost.affliction = speed;
                // Drops whatever extra afflictions the Energy Drink's boosts carried.
                boost.extraAfflictions = new Affliction[0];
            }
            // This must come before the lookup below: OwnParts makes new enable and disable
            // behaviours, so appending to finishing changes only the copy.
            cooking.additionalCookingBehaviors = cooking.additionalCookingBehaviors.Select(behavior => OwnParts(drink, behavior)).ToArray();
            // Poison after the boost, over five seconds; cooking disables it.
            Action_InflictPoison inflict = drink.gameObject.AddComponent<Action_InflictPoison>();
            inflict.inflictionTime = PoisonSeconds;
            inflict.poisonPerSecond = PoisonPerSecond;
            // The poison waits Seconds (10), the normal boost length, before running for
            // PoisonSeconds.
            inflict.delay = Seconds;
            // If no disable behaviour exists, a new one with cookedAmountToTrigger 1 is added, so
            // a single cooking turns the poison off.
            CookingBehavior_DisableScripts finishing = cooking.additionalCookingBehaviors.OfType<CookingBehavior_DisableScripts>().FirstOrDefault();
            if (finishing != null)
            {
                finishing.scriptsToDisable = (finishing.scriptsToDisable ?? new MonoBehaviour[0]).Concat(new MonoBehaviour[]{ inflict }).ToArray();
            }
            else
            {
                cooking.additionalCookingBehaviors = cooking.additionalCookingBehaviors
                    .Concat(new AdditionalCookingBehavior[]{ new CookingBehavior_DisableScripts{ scriptsToDisable = new MonoBehaviour[]{ inflict }, cookedAmountToTrigger = 1 } })
                    .ToArray();
            }
            Action_Spawn burst = drink.GetComponent<Action_Spawn>();
            if (burst != null && burst.objectToSpawn != null)
            {
                // The spawned burst gets BurstName, which IsBurst uses to recognise it.
                burst.objectToSpawn = ModItems.Keep(burst.objectToSpawn, BurstName);
            }
            ItemUseFeedback feedback;
            if (drink.TryGetComponent(out feedback) && feedback.sfxUsed != null)
            {
                // The sound asset is instantiated so the pitch change does not reach the Energy
                // Drink; HideAndDontSave keeps the copy out of the scene and unsaved.
                SFX_Instance sip = UnityEngine.Object.Instantiate(feedback.sfxUsed);
                sip.name = feedback.sfxUsed.name + " (Toxic Drink)";
                sip.hideFlags = HideFlags.HideAndDontSave;
                sip.settings.pitch *= SoundSpeed;
                feedback.sfxUsed = sip;
            }
            drink.UIData.itemName = ItemName;
            // The icon is optional; without the resource the copied Energy Drink icon stays.
            Texture2D icon = ModItems.HasResource(IconResource) ? ModItems.LoadTexture(IconResource, "ToxicDrink_icon", TextureWrapMode.Clamp) : null;
            if (icon != null)
            {
                drink.UIData.icon = icon;
            }
            LootData loot;
            if (drink.TryGetComponent(out loot))
            {
                loot.spawnLocations = Pools;
                loot.Rarity = SpawnRarity;
            }
            if (ModItems.Register(drink, ItemId))
            {
                // template is set only after successful registration, so IsToxic stays false if
                // registration fails.
                template = drink;
            }
        }

        // A cooking behaviour copied from the Energy Drink points at the copy's own scripts.
        private static AdditionalCookingBehavior OwnParts(Item drink, AdditionalCookingBehavior behavior)
        {
            // Enable and disable behaviours are rebuilt with their trigger amount and onlyOnce;
            // any other behaviour is shared with the Energy Drink as it is.
            CookingBehavior_EnableScripts enable = behavior as CookingBehavior_EnableScripts;
            if (enable != null)
            {
                return new CookingBehavior_EnableScripts { scriptsToEnable = Own(drink, enable.scriptsToEnable), cookedAmountToTrigger = enable.cookedAmountToTrigger, onlyOnce = enable.onlyOnce };
            }
            CookingBehavior_DisableScripts disable = behavior as CookingBehavior_DisableScripts;
            if (disable != null)
            {
                return new CookingBehavior_DisableScripts { scriptsToDisable = Own(drink, disable.scriptsToDisable), cookedAmountToTrigger = disable.cookedAmountToTrigger, onlyOnce = disable.onlyOnce };
            }
            return behavior;
        }
        private static MonoBehaviour[] Own(Item drink, MonoBehaviour[] scripts)
        {
            // Finds each script's index among same-typed components on its own object and takes
            // the component at that index on the copy. For example, the second Action_ModifyStatus
            // maps to the copy's second. Null, or a script already on the copy, passes through
            // unchanged; an index with no counterpart gives null.
            return (scripts ?? new MonoBehaviour[0]).Select(script =>
            {
                if (script == null || script.gameObject == drink.gameObject) return script;
                int i = Array.IndexOf(script.GetComponents(script.GetType()), script);
                Component[] replacements = drink.GetComponents(script.GetType());
                return i >= 0 && i < replacements.Length ? (MonoBehaviour)replacements[i] : null;
            }).ToArray();
        }

        // Gives each pending dose its share of poison as its five seconds pass.
        internal static void Tick()
        {
            // Each call pays what is due since the last one, so payment happens only as often as
            // Tick is called.
            if (doses.Count == 0) return;
            Character character = Character.localCharacter;
            if (character == null || character.data.dead)
            {
                // With no living local character, every pending dose is dropped.
                doses.Clear();
                return;
            }
            float now = Time.time;
            // Walks backwards so that RemoveAt does not skip the next dose.
            for (int i = doses.Count - 1; i >= 0; i--)
            {
                Dose dose = doses[i];
                float elapsed = now - dose.startsAt;
                // A dose whose boost is still running has not started yet.
                if (elapsed <= 0f) continue;
                // Pays out evenly: with total 0.2, at 2.5 seconds due is 0.1 and that much is
                // added; at 5 seconds or more due is 0.2, the other 0.1 is added and the dose is
                // removed.
                float due = dose.total * Mathf.Clamp01(elapsed / PoisonSeconds);
                if (due > dose.given)
                {
                    ExactStatus.Add(character.refs.afflictions, CharacterAfflictions.STATUSTYPE.Poison, due - dose.given, PoisonSource);
                    dose.given = due;
                }
                if (elapsed >= PoisonSeconds) doses.RemoveAt(i);
            }
        }

        /// <summary>
        /// −1 means no floor is in force.
        /// </summary>
        private static float drowsyFloor = -1f;
        private static readonly List<Dose> doses = new List<Dose>();
        /// <summary>
        /// Maps each live boost instance to the drink that applied it, so Stack can tell the drinks
        /// apart.
        /// </summary>
        private static readonly Dictionary<Affliction_FasterBoi, SpeedDrink> boostFrom = new Dictionary<Affliction_FasterBoi, SpeedDrink>();
        private sealed class Dose { internal float startsAt, total, given; }

        // Which drink the boost being applied comes from.
        [HarmonyPatch(typeof(Action_ApplyAffliction), "RunAction")]
        private static class Drinking
        {
            /// <summary>
            /// The outer value is kept in __state and put back by the Finalizer, even when
            /// RunAction throws, so a nested RunAction cannot leave drinking wrong.
            /// </summary>
            private static void Prefix(Action_ApplyAffliction __instance, out SpeedDrink __state)
            {
                __state = drinking;
                drinking = IsToxic(__instance.item) ? SpeedDrink.Toxic : A14_Items.NameOf(__instance.item) == A14_Items.EnergyDrinkName ? SpeedDrink.Energy : SpeedDrink.None;
            }
            /// <summary>
            /// Returns the exception unchanged so it is still thrown.
            /// </summary>
            private static Exception Finalizer(SpeedDrink __state, Exception __exception) { drinking = __state; return __exception; }
        }
        [HarmonyPatch(typeof(Affliction_FasterBoi), nameof(Affliction_FasterBoi.OnApplied))]
        private static class BoostFrom
        {
            /// <summary>
            /// Records only while a drink's RunAction is running; boosts from elsewhere stay
            /// untracked and stack as usual.
            /// </summary>
            private static void Prefix(Affliction_FasterBoi __instance) { if (drinking != SpeedDrink.None) boostFrom[__instance] = drinking; }
        }
        [HarmonyPatch(typeof(Affliction_FasterBoi), nameof(Affliction_FasterBoi.OnRemoved))]
        private static class BoostGone
        {
            /// <summary>
            /// Stops the map from holding boosts that have ended.
            /// </summary>
            private static void Postfix(Affliction_FasterBoi __instance) { boostFrom.Remove(__instance); }
        }
        // A boost from the other drink replaces the one that is on instead of stacking with it.
        [HarmonyPatch(typeof(Affliction_FasterBoi), nameof(Affliction_FasterBoi.Stack))]
        private static class OneDrinkAtATime
        {
            /// <summary>
            /// Only when the current boost is tracked and came from the other drink is the vanilla
            /// Stack skipped: the old boost is removed and the incoming one is added and applied
            /// directly, and its OnApplied lets BoostFrom record it. The same drink, or an
            /// untracked boost, stacks as usual. A removed Toxic boost also starts its waiting
            /// poison now.
            /// </summary>
            private static bool Prefix(Affliction_FasterBoi __instance, Affliction incomingAffliction)
            {
                Character character = __instance.character;
                if (drinking != SpeedDrink.None && incomingAffliction is Affliction_FasterBoi incoming && character != null && character.IsLocal
                    && boostFrom.TryGetValue(__instance, out SpeedDrink present) && present != drinking)
                {
                    CharacterAfflictions afflictions = character.refs.afflictions;
                    afflictions.RemoveAffliction(__instance, false, false);
                    if (present == SpeedDrink.Toxic) PoisonFromNow();
                    incoming.character = character;
                    afflictions.afflictionList.Add(incoming);
                    incoming.OnApplied();
                    return false;
                }
                return true;
            }
        }

        // At ascent 15 the Toxic Drink wakes by at most 0.8, down to a floor kept while its boost lasts.
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        private static class WakesAtMost80
        {
            /// <summary>
            /// Runs after other prefixes on this method; returning false skips the original, so the
            /// drink's usual waking does not happen.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(Action_ModifyStatus __instance)
            {
                Character character = __instance.item != null ? __instance.item.holderCharacter : null;
                if (Worse && __instance.statusType == CharacterAfflictions.STATUSTYPE.Drowsy && __instance.changeAmount < 0f && IsToxic(__instance.item) && character != null && character.IsLocal)
                {
                    CharacterAfflictions afflictions = character.refs.afflictions;
                    float drowsy = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy);
                    // The floor is set only by the first sip: drowsy 1.0 gives a floor of 0.2, and
                    // a second sip during the boost keeps 0.2 instead of waking another 0.8.
                    if (drowsyFloor < 0f) drowsyFloor = Mathf.Max(0f, drowsy - WakesWorse);
                    // Only lowers drowsiness; when it is already at or below the floor nothing
                    // changes.
                    if (drowsy > drowsyFloor) afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Drowsy, drowsyFloor, true);
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Affliction_FasterBoi), nameof(Affliction_FasterBoi.OnApplied))]
        private static class BoostWakesToTheFloor
        {
            /// <summary>
            /// The prefix captures the floor (−1 when not in force) and the postfix raises
            /// drowsiness back to it if the vanilla OnApplied took it lower.
            /// </summary>
            private static void Prefix(Affliction_FasterBoi __instance, out float __state)
            {
                __state = -1f;
                Character character = __instance.character;
                if (Worse && IsBoost(__instance) && character != null && character.IsLocal)
                {
                    float drowsy = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy);
                    if (drowsyFloor < 0f) drowsyFloor = Mathf.Max(0f, drowsy - WakesWorse);
                    __state = drowsyFloor;
                }
            }
            private static void Postfix(Affliction_FasterBoi __instance, float __state)
            {
                if (__state >= 0f && __instance.character != null && __instance.character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) < __state)
                    __instance.character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Drowsy, __state, true);
            }
        }

        // While the boost lasts, drowsiness drains down to the floor rather than below it.
        [HarmonyPatch(typeof(Affliction_FasterBoi), "UpdateEffect")]
        private static class BoostDrainsToTheFloor
        {
            /// <summary>
            /// Replaces UpdateEffect while a floor is set: drowsiness drains at one unit per second
            /// toward the floor. For example, 0.9 with floor 0.2 and a 0.02 s frame becomes 0.88.
            /// While climbing, climbDelay and bonusTime are zeroed.
            /// </summary>
            private static bool Prefix(Affliction_FasterBoi __instance)
            {
                Character character = __instance.character;
                if (Worse && drowsyFloor >= 0f && IsBoost(__instance) && character != null && character.IsLocal)
                {
                    if (character.data.isClimbing) { __instance.climbDelay = 0f; __instance.bonusTime = 0f; }
                    CharacterAfflictions afflictions = character.refs.afflictions;
                    float drowsy = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy);
                    if (drowsy > drowsyFloor) afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Drowsy, Mathf.Max(drowsyFloor, drowsy - Time.deltaTime), true);
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Affliction_FasterBoi), nameof(Affliction_FasterBoi.OnRemoved))]
        private static class FloorGoes
        {
            /// <summary>
            /// Any local boost that passes IsBoost clears the floor when it ends, so the next drink
            /// sets a fresh one.
            /// </summary>
            private static void Postfix(Affliction_FasterBoi __instance) { if (IsBoost(__instance) && __instance.character != null && __instance.character.IsLocal) drowsyFloor = -1f; }
        }

        // The Toxic Drink appears only with the New Items section on.
        [HarmonyPatch(typeof(Item), nameof(Item.IsValidToSpawn))]
        private static class OnlyWithNewItems
        {
            /// <summary>
            /// Only ever turns true into false.
            /// </summary>
            private static void Postfix(Item __instance, ref bool __result) { if (__result && !Allowed && IsToxic(__instance)) __result = false; }
        }

        // The boost's strength and span are set for this drinking only, and a dose of poison is queued.
        [HarmonyPatch(typeof(Action_ApplyAffliction), "RunAction")]
        private static class Boost
        {
            /// <summary>
            /// The template's values are saved in __state and changed only for this call. Each
            /// toxic boost action that runs queues its own dose for the local character, starting
            /// when the boost ends, unless the drink is cooked, which matches the poison action
            /// that cooking disables.
            /// </summary>
            private static void Prefix(Action_ApplyAffliction __instance, out float[] __state)
            {
                __state = null;
                if (!IsToxic(__instance.item) || !(__instance.affliction is Affliction_FasterBoi boost)) return;
                __state = new float[]{ boost.totalTime, boost.moveSpeedMod, boost.climbSpeedMod };
                boost.totalTime = SecondsNow;
                boost.moveSpeedMod = SpeedNow - 1f;
                boost.climbSpeedMod = ClimbSpeedNow - 1f;
                Character character = __instance.character;
                bool cooked = __instance.item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value > 0;
                if (character != null && character.IsLocal && !cooked) doses.Add(new Dose{ startsAt = Time.time + SecondsNow, total = PoisonNow });
            }
            /// <summary>
            /// Puts the saved values back, even if RunAction threw, so the item keeps its base
            /// values.
            /// </summary>
            private static Exception Finalizer(Action_ApplyAffliction __instance, float[] __state, Exception __exception)
            {
                if (__state != null && __instance.affliction is Affliction_FasterBoi boost)
                {
                    boost.totalTime = __state[0];
                    boost.moveSpeedMod = __state[1];
                    boost.climbSpeedMod = __state[2];
                }
                return __exception;
            }
        }

        // A cure ends the poisoning still to come.
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.ClearPoisonAfflictions))]
        private static class Cured
        {
            /// <summary>
            /// Cures empty the queue unless A15_FoodPoison.Recovering is set.
            /// </summary>
            private static void Postfix(CharacterAfflictions __instance) { if (!A15_FoodPoison.Recovering && __instance.character != null && __instance.character.IsLocal) doses.Clear(); }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.ClearAllAfflictions))]
        private static class AllCleared
        {
            private static void Postfix(CharacterAfflictions __instance) { if (__instance.character != null && __instance.character.IsLocal) doses.Clear(); }
        }
    }

    // The unused vanilla look of the Scout Cookies, as Vanilla Wafers, taking the place of half
    // of the cookies that spawn.
    internal static class VanillaWafers
    {
        internal const string CookiesPrefab = "ScoutCookies";
        internal const string VanillaPrefab = "ScoutCookies_Vanilla";
        internal const string ItemName = "Vanilla Wafers";
        internal const string NameKey = "NAME_VANILLA WAFERS";
        /// <summary>
        /// Build writes these into the vanilla prefab itself, to every hunger and extra-stamina
        /// action on it.
        /// </summary>
        internal const float Hunger = 0.05f;
        internal const float ExtraStamina = 0.2f;
        internal const float Share = 0.5f;
        private static bool On { get { return NewItems.Available; } }
        /// <summary>
        /// Nothing changes unless both prefabs are found; the vanilla prefab is edited in place,
        /// not copied.
        /// </summary>
        internal static void Build()
        {
            Item cookies, vanilla;
            if (!ItemDatabase.TryGetItem(CookiesPrefab, out cookies) || !ItemDatabase.TryGetItem(VanillaPrefab, out vanilla))
            {
                Plugin.Log.LogWarning("The Scout Cookies or their unused vanilla look are missing from the item database; the Vanilla Wafers do not spawn.");
                return;
            }
            vanilla.UIData.itemName = ItemName;
            foreach (Action_RestoreHunger eat in vanilla.GetComponents<Action_RestoreHunger>())
            {
                eat.restorationAmount = Hunger;
            }
            foreach (Action_GiveExtraStamina energy in vanilla.GetComponents<Action_GiveExtraStamina>())
            {
                energy.amount = ExtraStamina;
            }

            // Without cooking of their own, the wafers cook like the cookies.
            if (vanilla.GetComponent<ItemCooking>() != null || !cookies.TryGetComponent(out ItemCooking cooking))
            {
                // Cooking is added only when the wafers have none and the cookies have one to
                // copy.
                return;
            }
            ItemCooking waferCooking = vanilla.gameObject.AddComponent<ItemCooking>();
            // Copies every instance field declared on ItemCooking itself; reference-type fields
            // end up pointing at the same objects as the cookies'.
            foreach (System.Reflection.FieldInfo field in typeof(ItemCooking).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            {
                field.SetValue(waferCooking, field.GetValue(cooking));
            }
        }
        [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
        private static class HalfVanilla
        {
            private static void Postfix(System.Collections.Generic.List<UnityEngine.GameObject> __result)
            {
                Item other;
                if (__result == null || !On || !ItemDatabase.TryGetItem(VanillaPrefab, out other) || other == null)
                {
                    return;
                }
                // CustomRunItems.VariantShare is given the two prefab names and Share (0.5) and
                // returns the replacement chance.
                float share = CustomRunItems.VariantShare(CookiesPrefab, VanillaPrefab, Share);
                for (int i = 0; i < __result.Count; i++)
                {
                    // Each cookie slot is replaced independently with probability share. The name
                    // must equal CookiesPrefab exactly.
                    if (__result[i] != null && __result[i].name == CookiesPrefab && UnityEngine.Random.value < share)
                    {
                        // Each matching slot is replaced with the vanilla prefab on its own roll;
                        // with share 0.5, four cookie slots give two wafers on average.
                        __result[i] = other.gameObject;
                    }
                }
            }
        }
    }
}
