/*
 * Changes how items, tools and hazards behave through Harmony patches on game methods, and most
 * patches act only while the On property is true. Many patches pair a prefix with a finalizer. The
 * prefix changes a field or raises a thread-static counter and passes the old value on through
 * __state, and the finalizer puts it back even when the original throws. This lets InEnergyDrink,
 * InCherryLollipop and InCursedSkull report which item call is running. Tick runs per frame (it
 * scales by Time.deltaTime) and pushes bean thorns into a time-stamped queue, which the
 * UpdateWeight postfix turns into the Thorns status. The cracking piton is built by
 * BuildPlacedPiton, swapped in while a piton is hammered, and recognised by position when it
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using JetBrains.Annotations;
using Peak;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateAscent.Features;

/// <summary>
/// Holds the tuning constants and shared state. Each nested class carries a HarmonyPatch attribute
/// naming the game method it patches, and reads the constants and helpers of this class.
/// </summary>
internal static class A14_Items {
    /// <summary>
    /// Short aliases for the status types these patches read and write.
    /// </summary>
    private const CharacterAfflictions.STATUSTYPE Poison = CharacterAfflictions.STATUSTYPE.Poison;
    private const CharacterAfflictions.STATUSTYPE Crab = CharacterAfflictions.STATUSTYPE.Crab;
    private const CharacterAfflictions.STATUSTYPE Cold = CharacterAfflictions.STATUSTYPE.Cold;
    private const CharacterAfflictions.STATUSTYPE Curse = CharacterAfflictions.STATUSTYPE.Curse;
    private const CharacterAfflictions.STATUSTYPE Thorns = CharacterAfflictions.STATUSTYPE.Thorns;

    [UsedImplicitly]
    internal const float RawFoodPoison = 0.05f; // raw eggs and ticks
    internal const string EggName = "Egg";
    internal const float SunscreenLeak = 0.25f;
    internal const float HeatPackSeconds = 20f;
    internal const string HeatPackName = "Heat Pack";
    private const float BugleChaseSeconds = 180f;
    internal const string EnergyDrinkName = "Energy Drink";
    internal const string BigLollipopName = "Big Lollipop";
    internal const string FortifiedMilkName = "Fortified Milk";
    internal const float MilkSeconds = 12f;
    internal const float MilkSecondsCooked = 20f;
    internal const float EnergyDrinkWalking = 0.3f;
    internal const float EnergyDrinkCrash = 0.5f;
    internal const float EnergyDrinkSeconds = 6f;
    internal const float EnergyDrinkCookedSeconds = 8f;
    internal const float LollipopDrowsiness = 0.85f;
    internal const float LollipopDrowsySeconds = 12f;
    private const float SpoolRope = 25f;
    private const float LongestRope = 20f;
    private const float BeanVineLength = 0.75f;
    internal const float BeanThornEvery = 3f;
    private const float BeanThornSeconds = 30f;
    private const float SnowballCold = 0.3f;
    private const float SnowballKnockdown = 2f;
    private const float HeldSnowballCold = 0.025f;
    /// <summary>
    /// A ragdoll time just off the real 2 s knockdown, written by SnowballBonk so SnowballHit can
    /// spot a snowball fall. The two differ by 0.0004, more than the 1e-4 tolerance, so an ordinary
    /// 2 s fall is never taken for a snowball.
    /// </summary>
    private const float SnowballKnockdownMarked = 2.0004f;
    internal const string MandrakeName = "Mandrake";
    internal const float MandrakeSpores = 0.3f;
    internal const string RemedyCloudParent = "HealingPuffShroomSpawn";
    internal const float RemedyCloudSeconds = 8f;
    private const string AntiZookaBubble = "AntiSphere_Projectile";
    private const float AntiZookaBubbleDiameter = 8f;
    private const float AntiZookaBubbleSeconds = 40f;
    private const string StoveName = "NAME_PORTABLE STOVE";
    private const float StoveSeconds = 30f;
    private const float BookReviveCurse = 0.2f;
    private const string AncientIdolName = "Ancient Idol";
    private const string LanternName = "Lantern";
    private const string FaerieLanternName = "Faerie Lantern";
    internal const float LanternWarmth = 0.02f;
    internal const float FaerieLanternHealing = 0.025f;
    private const int AncientIdolWeight = 20;
    private const string BalloonName = "Balloon";
    private const string BalloonBunchName = "Balloon Bunch";
    private const float BalloonLift = 0.02f;
    private const float BalloonBunchLift = 0.08f;
    private const float CheckpointCurse = 0.1f;
    private const string CursedSkullName = "Cursed Skull";
    internal const float CursedSkullResidue = 0.1f;

    /// <summary>
    /// Each counter is raised by a prefix and lowered by its finalizer, so a value above zero means
    /// the matching original is running on this thread. Counting rather than a flag keeps nested
    /// calls correct.
    /// </summary>
    [ThreadStatic] private static int energyDrinkScope;
    [ThreadStatic] private static int cherryScope;
    [ThreadStatic] private static int cursedSkullScope;
    /// <summary>
    /// Seconds spent on a vine that have not yet grown a thorn; the remainder past each 3 s is
    /// carried into the next frame.
    /// </summary>
    private static float beanVineSeconds;

    //shelf, cloud and warp fungi are heavy: each is thrown with its share less force
    private static readonly (string Name, float ThrowLoss)[] HeavyFungus = { ("ShelfShroom", 1.5f), ("CloudFungus", 1.5f), ("WarpFungus", 1.35f) };

    //when each bean thorn grew; each lasts 30 s
    private static readonly Queue<float> beanThorns = new();

    /// <summary>
    /// Most patches below return early or leave the game's values alone when this is false.
    /// </summary>
    private static bool On => Rules.Enabled(15);

    /// <summary>
    /// The Cherry Lollipop counts as a big lollipop, so ItemAfflictions reshapes its drowsiness
    /// too.
    /// </summary>
    internal static bool IsBigLollipop(string name) => name == BigLollipopName || name == CherryLollipop.ItemName;

    /// <summary>
    /// Any cooked level above zero gives 8 s, and zero or below gives 6 s.
    /// </summary>
    internal static float EnergyDrinkTime(Item drink) => BurnedItems.CookedLevel(drink) <= 0 ? EnergyDrinkSeconds : EnergyDrinkCookedSeconds;

    internal static bool InEnergyDrink => energyDrinkScope > 0;

    internal static bool InCherryLollipop => cherryScope > 0;

    internal static bool InCursedSkull => cursedSkullScope > 0;

    internal static bool SunscreenLeaks => On;

    /// <summary>
    /// Gives null for a missing item or UI data, so the name comparisons below simply fail instead
    /// of throwing.
    /// </summary>
    internal static string NameOf(Item item) => item == null || item.UIData == null ? null : item.UIData.itemName;

    //each frame: the held snowball's cold, and the thorns of a bean vine you stand or climb on
    internal static void Tick() {
        Character character = Character.localCharacter;
        // Off, missing or dead: thorns and carried seconds are dropped. Null is passed, so no
        // weight update happens here.
        if (!On || character == null || character.data.dead) {
            ClearBeanThorns(null);
            return;
        }

        CharacterAfflictions afflictions = character.refs.afflictions;
        Item held = character.data.currentItem;
        // The cold is scaled by deltaTime, so it comes to 0.025 per second before FromAscent15. At
        // 60 fps each frame adds about 0.000417 before scaling.
        if (held != null && held.TryGetComponent(out Snowball _))
            ExactStatus.Add(afflictions, Cold, A15_StrongerAilments.FromAscent15(Cold, HeldSnowballCold * Time.deltaTime), "held snowball");

        bool expired = false;
        int grown = 0;
        float now = Time.time;
        // Every thorn is queued with the current Time.time, so the queue is ordered oldest first.
        // The loop drops expired thorns from the front and stops at the first one still younger
        // than 30 s.
        while (beanThorns.Count > 0 && now - beanThorns.Peek() >= BeanThornSeconds) {
            beanThorns.Dequeue();
            expired = true;
        }
        // Invincible characters and skeletons neither gather time nor grow thorns. Stepping off
        // the vine keeps the carried seconds, because beanVineSeconds is only reset by
        // ClearBeanThorns.
        if (!character.data.isInvincible && !character.data.isSkeleton && OnBeanVine(character)) {
            beanVineSeconds += Time.deltaTime;
            // One long frame can grow several thorns. For example, 2.5 s carried plus a 4 s frame
            // makes 6.5, which grows two thorns and leaves 0.5.
            while (beanVineSeconds >= BeanThornEvery) {
                beanVineSeconds -= BeanThornEvery;
                beanThorns.Enqueue(now);
                grown++;
            }
        }
        // UpdateWeight is rerun whenever the queue changed, and the BeanThornStatus postfix then
        // sets Thorns from the new count.
        if (expired || grown > 0) afflictions.UpdateWeight();
        if (grown > 0) {
            // Each new thorn is worth 0.025 of Thorns, the same share BeanThornStatus adds per
            // queued thorn. Here the amount only drives sound, HUD and particles.
            float amount = grown * 0.025f;
            afflictions.StatusSFX(Thorns, amount);
            // The HUD effect shows only when the local character is the one being watched.
            if (character == Character.observedCharacter) GUIManager.instance.AddStatusFX(Thorns, amount);
            afflictions.PlayParticle(Thorns);
        }
    }

    /// <summary>
    /// A climbing character counts when the climbed collider sits under a MagicBeanVine. A grounded
    /// one counts when something within 2 units below its centre does. Anyone airborne and not
    /// climbing is never on a vine.
    /// </summary>
    internal static bool OnBeanVine(Character character) {
        if (character.data.isClimbing) {
            Collider climbed = character.data.climbHit.collider;
            return climbed != null && climbed.GetComponentInParent<MagicBeanVine>() != null;
        }
        if (!character.data.isGrounded) return false;
        // RaycastAll with characters masked out and triggers ignored, so a vine below another
        // collider within 2 units still counts.
        foreach (RaycastHit hit in Physics.RaycastAll(character.Center, Vector3.down, 2f, ~HelperFunctions.CharacterMask.value, QueryTriggerInteraction.Ignore))
            if (hit.collider != null && hit.collider.GetComponentInParent<MagicBeanVine>() != null)
                return true;
        return false;
    }

    /// <summary>
    /// Zeroes the carried seconds and empties the queue. When afflictions is given and thorns were
    /// queued, the weight is recomputed so Thorns drops back at once.
    /// </summary>
    private static void ClearBeanThorns(CharacterAfflictions afflictions) {
        beanVineSeconds = 0f;
        if (beanThorns.Count == 0) return;
        beanThorns.Clear();
        if (afflictions != null) afflictions.UpdateWeight();
    }

    /// <summary>
    /// Forgets recent piton placements and all bean thorns.
    /// </summary>
    internal static void Reset() {
        placedPitons.Clear();
        ClearBeanThorns(null);
    }

    #region Raw food

    [HarmonyPatch(typeof(Action_RestoreHunger), "RunAction")]
    private static class RawFood {
        [UsedImplicitly]
        private static void Postfix(Action_RestoreHunger __instance) {
            Character character = __instance.character;
            Item item = __instance.item;
            // Only items the local character eats at cooked level exactly 0 can poison or spore.
            if (!On || character == null || !character.IsLocal || item == null || BurnedItems.CookedLevel(item) != 0) return; // cooked is safe

            if ((item.UIData != null && item.UIData.itemName == EggName) || A14_WorseItems.Ticks.IsTick(item))
                ExactStatus.Add(character.refs.afflictions, Poison,
                    A15_StrongerAilments.FromAscent15(Poison, RawFoodPoison), "raw food"); // raw eggs; or raw tick
            else if (NameOf(item) == MandrakeName)
                ExactStatus.Add(character.refs.afflictions, CharacterAfflictions.STATUSTYPE.Spores,
                    A15_StrongerAilments.FromAscent15(CharacterAfflictions.STATUSTYPE.Spores, MandrakeSpores), "raw mandrake");
        }
    }

    #endregion

    //sunscreen: 25% of the sun's heat leaks past it unless a parasol or a glider shades you
    [HarmonyPatch(typeof(CharacterAfflictions), "AddSunHeat")]
    private static class LeakySunscreen {
        [UsedImplicitly]
        private static bool Prefix(CharacterAfflictions __instance, float amount) { // bool: false skips the original
            Character character = __instance.character;
            if (!On || character == null || !character.data.wearingSunscreen || Tfa.WeatherRunning) return true;

            Item held = character.data.currentItem;
            // Shaded means holding an open parasol, holding something with gliderHold, or being in
            // a custom run whose ParasolRestrictions setting is 0. Because && binds tighter than
            // ||, the custom-run test stands on its own.
            bool shaded = (held != null && (held.TryGetComponent(out Parasol parasol) && parasol.isOpen || held.gliderHold)) || RunSettings.IsCustomRun && RunSettings.GetValue(RunSettings.SETTINGTYPE.ParasolRestrictions) == 0;
            if (!shaded)
                __instance.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, amount * SunscreenLeak);

            return false;
        }
    }

    //heat pack 20 s; fortified milk 12 s (20 s when cooked); energy drink 6 s (8 s when cooked); the big lollipops' drowsiness over 12 s
    [HarmonyPatch(typeof(Action_ApplyAffliction), "RunAction")]
    private static class ItemAfflictions {
        /// <summary>
        /// The item is chosen by its UI name. Durations are written through Overrides.Set by field
        /// name, except the milk's totalTime, which is set directly.
        /// </summary>
        private static void Prefix(Action_ApplyAffliction __instance, out int __state) { // 1: energy drink ticking, 2: Cherry Lollipop ticking
            __state = 0;
            if (!On) return;

            string name = NameOf(__instance.item);
            if (name == HeatPackName) {
                if (__instance.affliction is Affliction_AdjustColdOverTime) Overrides.Set(__instance.affliction, "totalTime", HeatPackSeconds);
            }
            else if (name == EnergyDrinkName) {
                // The counter rises for every affliction the energy drink applies, even though
                // only Affliction_FasterBoi has its timing changed.
                energyDrinkScope++;
                __state = 1;
                if (__instance.affliction is Affliction_FasterBoi) {
                    Overrides.Set(__instance.affliction, "totalTime", EnergyDrinkTime(__instance.item));
                    Overrides.Set(__instance.affliction, "climbDelay", 0f);
                }
            }
            else if (name == FortifiedMilkName) {
                if (__instance.affliction is Affliction_Invincibility invincible)
                    invincible.totalTime = BurnedItems.CookedLevel(__instance.item) > 0 ? MilkSecondsCooked : MilkSeconds;
            }
            else if (IsBigLollipop(name)) {
                if (name == CherryLollipop.ItemName) {
                    cherryScope++;
                    __state = 2;
                }
                // Example: 0.85 / 12 gives about 0.0708 per second, so the full 0.85 drowsiness
                // builds over the 12 s.
                if (__instance.affliction is Affliction_InfiniteStamina sugarRush && sugarRush.drowsyAffliction is Affliction_AdjustDrowsyOverTime drowsy && drowsy.statusPerSecond > 0f) { // only a drowsiness that builds up
                    Overrides.Set(drowsy, "totalTime", LollipopDrowsySeconds);
                    Overrides.Set(drowsy, "statusPerSecond", LollipopDrowsiness / LollipopDrowsySeconds);
                }
            }
        }

        [UsedImplicitly]
        private static Exception Finalizer(int __state, Exception __exception) {
            // Runs even when the original or another patch throws, so a counter can never stay
            // raised. Returning __exception rethrows it unchanged.
            if (__state == 1) energyDrinkScope--;
            else if (__state == 2) cherryScope--;
            return __exception;
        }
    }

    //a shorter spool: 25 units of rope
    [HarmonyPatch(typeof(RopeSpool), "Awake")]
    private static class ShortSpool {
        [UsedImplicitly]
        private static void Postfix(RopeSpool __instance) {
            if (!On) return;
            // The start fuel becomes 25. The current fuel is clamped, so a fuller spool drops to
            // 25 while one already holding less keeps its amount.
            Overrides.Set(__instance, "ropeStartFuel", SpoolRope);
            __instance.ropeFuel = Mathf.Min(__instance.ropeFuel, SpoolRope);
        }
    }

    //no rope longer than 20 segments, nor longer than the spool's fuel
    [HarmonyPatch(typeof(RopeSpool), "FixedUpdate")]
    private static class ShortRopes {
        [UsedImplicitly]
        private static void Postfix(RopeSpool __instance) {
            if (!On || __instance.rope == null || !__instance.photonView.IsMine) return;
            // The cap is max(minSegments, min(20, fuel)). With 12 fuel and a minimum of 3 it is
            // 12; with 30 fuel it is 20; with 1 fuel it is 3. Only the owning client trims, and
            // the spool and its rope get the same count.
            float cap = Mathf.Max(__instance.minSegments, Mathf.Min(LongestRope, __instance.ropeFuel));
            if (__instance.Segments > cap) {
                __instance.Segments = cap;
                __instance.rope.Segments = cap;
            }
        }
    }

    #region Heavy fungi

    [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")] //the throw force is lowered for the throw and restored after it
    private static class HeavyFungi {
        [UsedImplicitly]
        private static void Prefix(CharacterItems __instance, out (float Min, float Max)? __state) {
            __state = null;
            Item held = __instance.character != null ? __instance.character.data.currentItem : null;
            // Matches the start of the GameObject name with ordinal comparison, so names with
            // suffixes still match. The first matching entry wins.
            int entry = held == null ? -1 : Array.FindIndex(HeavyFungus, hit => held.gameObject.name.StartsWith(hit.Name, StringComparison.Ordinal));
            if (!On || entry < 0) return;

            // Saves both forces before dividing them. For example, a maximum of 100 becomes about
            // 66.7 for ShelfShroom and about 74.1 for WarpFungus.
            __state = (__instance.minThrowForce, __instance.maxThrowForce);
            __instance.minThrowForce /= HeavyFungus[entry].ThrowLoss;
            __instance.maxThrowForce /= HeavyFungus[entry].ThrowLoss;
        }

        [UsedImplicitly]
        private static Exception Finalizer(CharacterItems __instance, (float Min, float Max)? __state, Exception __exception) {
            // Puts the saved forces back after the drop, so the lower force applies to this one
            // throw only.
            if (__state != null) (__instance.minThrowForce, __instance.maxThrowForce) = __state.Value;
            return __exception;
        }
    }

    #endregion

    //the bean vine's thorns: each one grown in the last 30 seconds adds its share
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
    private static class BeanThornStatus {
        [UsedImplicitly]
        private static void Postfix(CharacterAfflictions __instance) {
            Character character = __instance.character;
            // Adds 0.025 per queued thorn on top of the value UpdateWeight just computed, so 4
            // thorns add 0.1. Only the local, non-skeleton character gets it.
            if (beanThorns.Count > 0 && character != null && character.IsLocal && !character.data.isSkeleton)
                __instance.SetStatus(Thorns, __instance.GetCurrentStatus(Thorns) + 0.025f * beanThorns.Count, true);
        }
    }

    //three quarters of the tallest vine at most
    [HarmonyPatch(typeof(MagicBean), "GetVineDistance")]
    private static class ShorterBeanVine {
        [UsedImplicitly]
        private static void Postfix(MagicBean __instance, ref float __result) {
            // Caps the vine distance at three quarters of the prefab's maxLength, so a maxLength
            // of 40 allows 30. Shorter results are left as they are.
            if (On && __instance.plantPrefab != null)
                __result = Mathf.Min(__result, __instance.plantPrefab.maxLength * BeanVineLength);
        }
    }

    #region Cracking pitons

    //a hammered piton that cracks: the Alps' cracking piton, dressed in the hammered piton's materials
    private static GameObject crackingPiton;

    /// <summary>
    /// Resources path of the prefab the cracking piton is built from.
    /// </summary>
    private const string CrackingPitonPrefab = "0_Items/ClimbingSpikeHammered_Shitty";
    /// <summary>
    /// The name given to the kept piton, also used after "0_Items/" as its pool key.
    /// </summary>
    private const string PlacedPitonName = "UA_PitonCracking";
    private const float PitonSturdiness = 1.3f;
    private const int PitonCracks = 5;

    internal static void BuildPlacedPiton() {
        // The hammered prefab is read from the ClimbingSpike item's ClimbingSpikeComponent, if the
        // item database has one.
        GameObject hammeredPiton = ItemDatabase.TryGetItem("ClimbingSpike", out Item spike) && spike != null && spike.TryGetComponent(out ClimbingSpikeComponent spikeComponent) ? spikeComponent.hammeredVersionPrefab : null;
        GameObject source = Resources.Load<GameObject>(CrackingPitonPrefab);
        DefaultPool pool = ModItems.GamePool();
        // With any piece missing, crackingPiton stays null, so CrackingPitons leaves every piton
        // as the game's.
        if (hammeredPiton == null || source == null || pool == null) {
            Plugin.Log.LogWarning("Ascent 15: the piton or the Alps' cracking piton was not found; placed pitons stay the game's.");
            return;
        }

        // The object ModItems.Keep returns for the source, under PlacedPitonName, is the one that
        // gets the materials and is registered.
        GameObject piton = ModItems.Keep(source, PlacedPitonName);
        //the hammered piton's materials on the cracking one
        foreach (string part in new[] { "ClimbingSpike/Ring", "ClimbingSpike/Spike" }) {
            Transform left = hammeredPiton.transform.Find(part), right = piton.transform.Find(part);
            if (left != null && right != null && left.TryGetComponent(out Renderer a) && right.TryGetComponent(out Renderer b))
                b.sharedMaterials = a.sharedMaterials;
        }
        // Photon's DefaultPool looks prefabs up in ResourceCache by name, so registering under
        // this key lets the cracking piton be instantiated over the network.
        pool.ResourceCache["0_Items/" + PlacedPitonName] = piton;
        crackingPiton = piton;
    }

    //where pitons were just hammered in, and when
    private static readonly List<(Vector3 Point, float When)> placedPitons = new();

    //a piton hammered in becomes the cracking piton
    [HarmonyPatch(typeof(CharacterItems), "HammerClimbingSpike")]
    private static class CrackingPitons {
        [UsedImplicitly]
        private static void Prefix(CharacterItems __instance, RaycastHit hit, out GameObject __state) {
            // Swaps in the cracking prefab only for this call, keeping the original in __state for
            // the finalizer. It also records the hit point and time so the new piton can be found
            // when it starts.
            __state = null;
            ClimbingSpikeComponent spike = __instance.currentClimbingSpikeComponent;
            if (!On || spike == null) return;

            if (crackingPiton == null) return; //not built
            __state = spike.hammeredVersionPrefab;
            spike.hammeredVersionPrefab = crackingPiton;

            placedPitons.RemoveAll(p => Time.time - p.When > 10f);
            placedPitons.Add((hit.point, Time.time));
        }
        [UsedImplicitly]
        private static Exception Finalizer(CharacterItems __instance, GameObject __state, Exception __exception) {
            // Restores the original prefab only if the component is still there and a swap took
            // place.
            if (__state != null && __instance.currentClimbingSpikeComponent != null)
                __instance.currentClimbingSpikeComponent.hammeredVersionPrefab = __state;
            return __exception;
        }
    }

    //a piton hammered in just now hangs 30% longer and breaks at five cracks
    [HarmonyPatch(typeof(ShittyPiton), "Start")]
    private static class SturdierPitons {
        [UsedImplicitly]
        private static void Postfix(ShittyPiton __instance) {
            // A piton within 0.1 units of a recorded point (squared distance below 0.01) is taken
            // as just hammered. The record is removed, so each placement upgrades one piton only.
            int placed = placedPitons.FindIndex(p => (p.Point - __instance.transform.position).sqrMagnitude < 0.01f);
            if (placed < 0) return; //not one hammered in just now
            placedPitons.RemoveAt(placed);

            // The hang time grows by 30%, so 10 s becomes 13 s.
            __instance.totalSecondsOfHang *= PitonSturdiness;
            __instance.cracksToBreak = PitonCracks;
        }
    }

    #endregion

    //the bugle's forced chase lasts 180 seconds
    [HarmonyPatch(typeof(Action_CallScoutmaster), "RunAction")]
    private static class LongerBugleHunt {
        [UsedImplicitly]
        private static void Prefix(Action_CallScoutmaster __instance) {
            // Written before every bugle call, so the chase time is always 180 s while On.
            if (On) Overrides.Set(__instance, "forcedChaseTime", BugleChaseSeconds);
        }
    }

    #region Parasols


    /// <summary>
    /// Matched by the start of the GameObject name, with ordinal comparison.
    /// </summary>
    internal static bool IsRootsParasol(Item item) => item != null && item.gameObject.name.StartsWith(RootsParasolPrefab, StringComparison.Ordinal);

    /// <summary>
    /// A roots parasol counts as the lightweight parasol only when that item exists in this run.
    /// </summary>
    internal static bool IsLightweightParasol(Item item) => LightweightParasolExists && IsRootsParasol(item);

    internal static bool LightweightParasolExists => NewItems.RegularRun || CustomRunItems.InCustomRun;

    internal const string RootsParasolPrefab = "Parasol_Roots Variant";
    internal const string LightweightParasolKey = "NAME_LIGHTWEIGHT PARASOL";

    #endregion

    [HarmonyPatch(typeof(Item), "GetName")]
    private static class LightweightParasolName {
        [UsedImplicitly]
        private static void Postfix(Item __instance, ref string __result) {
            // Renames it through its localization key whether or not On is set.
            if (IsLightweightParasol(__instance)) __result = LocalizedText.GetText(LightweightParasolKey);
        }
    }

    //the lightweight parasol, the ancient idol and the balloons get their own weights
    [HarmonyPatch(typeof(Item), "get_CarryWeight")]
    private static class ItemWeights {
        [UsedImplicitly]
        private static void Postfix(Item __instance, ref int __result) {
            // The lightweight parasol weighs 2 while On and 0 otherwise. While On, the idol weighs
            // 20 and balloons weigh nothing, and every other item keeps its own weight.
            if (IsLightweightParasol(__instance)) __result = On ? WorseLightweightParasolWeight : 0;
            else if (!On) return;
            else {
                string name = NameOf(__instance);
                if (name == AncientIdolName) __result = AncientIdolWeight;
                else if (name == BalloonName || name == BalloonBunchName) __result = 0;
            }
        }
    }
    /// <summary>
    /// Carry weight the lightweight parasol is given while On.
    /// </summary>
    [UsedImplicitly] internal const int WorseLightweightParasolWeight = 2;

    //lanterns, torches and faerie lanterns: weaker fields
    [HarmonyPatch(typeof(Item), "Awake")]
    private static class WeakerLanterns {
        [UsedImplicitly]
        private static void Postfix(Item __instance) {
            if (!On) return;
            string name = NameOf(__instance);
            // Lanterns and torches get 0.02 per second and faerie lanterns 0.025; any other item
            // returns early.
            float fieldStrength = name == LanternName || name == TorchItem.ItemName ? LanternWarmth : name == FaerieLanternName ? FaerieLanternHealing : 0f;
            if (fieldStrength <= 0f) return;
            foreach (StatusField field in __instance.GetComponentsInChildren<StatusField>(true))
                if (field.statusAmountPerSecond < 0f) field.statusAmountPerSecond = -fieldStrength;
        }
    }

    #region Balloons

    //each balloon you carry takes 2% off your weight, each bunch 8%
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
    private static class BalloonWeight {
        [UsedImplicitly]
        private static void Postfix(CharacterAfflictions __instance) {
            Character character = __instance.character;
            // Only the local character with a player has its slots counted.
            if (!On || character == null || !character.IsLocal || character.player == null) return;

            float lift = 0f;
            // Each balloon subtracts 0.02 and each bunch 0.08, read from the slot's prefab name,
            // so two balloons and one bunch give 0.12.
            foreach (ItemSlot slot in CountedSlots(character.player)) {
                string name = slot != null && !slot.IsEmpty() && slot.prefab != null ? NameOf(slot.prefab) : null;
                if (name == BalloonName) lift += BalloonLift;
                else if (name == BalloonBunchName) lift += BalloonBunchLift;
            }
            if (lift <= 0f) return;

            const int carryWeightSlot = 7;
            // Lowers the carry-weight entry by the lift, floored at zero, so 0.1 of weight minus
            // 0.12 of lift leaves 0.
            __instance.currentStatuses[carryWeightSlot] = Mathf.Max(0f, __instance.currentStatuses[carryWeightSlot] - lift);
            // After the direct write, stamina is clamped, the bar is redrawn and the statuses are
            // pushed, in that order.
            character.ClampStamina();
            GUIManager.instance.bar.ChangeBar();
            __instance.PushStatuses();
        }

        //your pockets, your backpack's contents and the extra slot
        private static IEnumerable<ItemSlot> CountedSlots(Player player) {
            // Pocket slots come first, then the backpack's slots when a backpack with
            // BackpackItems data is carried, then the slot GetItemSlot returns for UiSlot.
            foreach (ItemSlot slot in player.itemSlots) yield return slot;
            BackpackSlot pack = player.backpackSlot;
            if (!pack.IsEmpty() && pack.data.TryGetDataEntry(DataEntryKey.BackpackItems, out BackpackData bag))
                foreach (ItemSlot slot in bag.itemSlots) yield return slot;
            yield return player.GetItemSlot(UiSlot);
        }

        /// <summary>
        /// Slot number passed to GetItemSlot for the last counted slot.
        /// </summary>
        private const byte UiSlot = 250;
    }

    #endregion

    //65% of the fuel added to a jetpack, held or worn
    [UsedImplicitly]
    internal const float JetpackFuelShare = 0.65f;
    /// <summary>
    /// Fuel added to a held jetpack is cut to 65%, so 10 fuel adds 6.5.
    /// </summary>
    [HarmonyPatch(typeof(JetpackItem), "AddFuel")]
    private static class LessJetpackFuel {
        [UsedImplicitly]
        private static void Prefix(ref float addedFuel) {
            if (On) addedFuel *= JetpackFuelShare;
        }
    }

    /// <summary>
    /// The same cut for fuel added to a worn jetpack through the backpack handler.
    /// </summary>
    [HarmonyPatch(typeof(CharacterBackpackHandler), "AddFuelToJetpack")]
    private static class LessWornJetpackFuel {
        [UsedImplicitly]
        private static void Prefix(ref float addedFuel) {
            if (On) addedFuel *= JetpackFuelShare;
        }
    }

    //the bounce pad gives back only 0.025 stamina on a bounce
    [HarmonyPatch(typeof(CollisionModifier), "Collide")]
    private static class TiringBouncePad {
        [UsedImplicitly]
        private static void Prefix(CollisionModifier __instance) {
            // Only colliders named "Bounce" that use the bounce coroutine are changed, and the
            // value is set before each collision.
            if (On && __instance.useBounceCoroutine && __instance.name == "Bounce")
                Overrides.Set(__instance, "staminaBackOnBounce", BouncePadStamina);
        }
    }
    /// <summary>
    /// Stamina given back per bounce, written into staminaBackOnBounce.
    /// </summary>
    private const float BouncePadStamina = 0.025f;

    //the checkpoint's restored statuses come with 10% curse
    [HarmonyPatch(typeof(CharacterAfflictions), "ApplyStatusesFromFloatArray")]
    private static class CursedCheckpoint {
        [UsedImplicitly]
        private static void Postfix(CharacterAfflictions __instance) {
            // Adds curse only while A14_WorseItems.CheckpointScope is open, that is, while a
            // checkpoint restores statuses, and only for characters Rules.Owns accepts. The amount
            // goes through A15_StrongerAilments.Raw.
            if (A14_WorseItems.CheckpointScope.Depth > 0 && On && Rules.Owns(__instance.character))
                __instance.AddStatus(Curse, A15_StrongerAilments.Raw(Curse, CheckpointCurse));
        }
    }

    //a checkpoint clears the bean thorns
    [HarmonyPatch(typeof(Character), "TryCheckpoint")]
    private static class CheckpointPullsBeanThorns {
        [UsedImplicitly]
        private static void Postfix(Character __instance, bool __result) {
            // Clears the thorns only when TryCheckpoint succeeded.
            if (__result && On && Rules.Owns(__instance))
                ClearBeanThorns(__instance.refs.afflictions);
        }
    }

    //the snowball melts in your hand over 20 seconds
    [HarmonyPatch(typeof(Snowball), "Update")]
    private static class MeltingSnowball {
        [UsedImplicitly]
        private static void Postfix(Snowball __instance) {
            Item item = __instance.item;
            // Runs only on the client that owns the snowball, and not once it is being consumed.
            if (!On || item == null || item.photonView == null || !item.photonView.IsMine || item.consuming) return;

            // The remaining time lives in the item's ShelfLife data and starts at 20 s the first
            // time it is read.
            FloatItemData remaining = item.GetData(DataEntryKey.ShelfLife, () => new FloatItemData { Value = SnowballSeconds });
            Character holder = item.holderCharacter;
            // Counts down only while the local holder has it in hand. Reaching zero starts
            // ConsumeDelayed once, because the positive-value check blocks later frames.
            if (item.itemState == ItemState.Held && holder != null && holder.IsLocal && remaining.Value > 0f) {
                remaining.Value = Mathf.Max(0f, remaining.Value - Time.deltaTime);
                if (remaining.Value <= 0f) item.StartCoroutine(item.ConsumeDelayed(true)); // melted
            }
            // Updated every frame, held or not, so 5 s left shows as 0.25.
            item.SetUseRemainingPercentage(remaining.Value / SnowballSeconds);
        }
    }

    //a snowball's knockdown is marked, so the fall can tell it apart
    [HarmonyPatch(typeof(Bonkable), "Bonk")]
    private static class SnowballBonk {
        [UsedImplicitly]
        private static void Prefix(Bonkable __instance, out float? __state) {
            __state = null;
            if (!On || !__instance.gameObject.TryGetComponent(out Snowball _)) return;

            // Keeps the real ragdoll time and writes the marker for the Bonk call; the finalizer
            // restores it.
            __state = __instance.ragdollTime;
            __instance.ragdollTime = SnowballKnockdownMarked;
        }
        [UsedImplicitly]
        private static Exception Finalizer(Bonkable __instance, float? __state, Exception __exception) {
            if (__state.HasValue) __instance.ragdollTime = __state.Value;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), "RPCA_Fall")]
    private static class SnowballHit {
        //each hit: 2 s down and 30% cold
        [UsedImplicitly]
        private static void Prefix(Character __instance, ref float seconds) {
            // Any fall not carrying the marker passes untouched. A marked fall is set back to 2 s
            // on every client. Cold is added only for the local character who is alive, and only
            // while On.
            if (Mathf.Abs(seconds - SnowballKnockdownMarked) > 1e-4f) return;

            seconds = SnowballKnockdown;
            if (On && __instance.IsLocal && !__instance.data.dead)
                ExactStatus.Add(__instance.refs.afflictions, Cold,
                    A15_StrongerAilments.FromAscent15(Cold, SnowballCold), "snowball");
        }
    }

    //the remedy cloud lasts 8 seconds at most
    [HarmonyPatch(typeof(RemoveAfterSeconds), "Start")]
    private static class ShortRemedyCloud {
        [UsedImplicitly]
        private static void Postfix(RemoveAfterSeconds __instance) {
            Transform parent = __instance.transform.parent;
            // Only timers whose parent name starts with the remedy cloud's spawn name are cut, and
            // a shorter timer is kept.
            if (On && parent != null && parent.name.StartsWith(RemedyCloudParent, StringComparison.Ordinal))
                __instance.seconds = Mathf.Min(__instance.seconds, RemedyCloudSeconds);
        }
    }

    //the anti-zooka's bubble: 8 across, 40 seconds
    [HarmonyPatch(typeof(GrowOverTime), "Awake")]
    private static class SmallerAntiZookaBubble {
        [UsedImplicitly]
        private static void Postfix(GrowOverTime __instance) {
            // Needs both the bubble's name prefix and an AntiSphere component. The grow target
            // scale and the bubble's lifetime are then set.
            if (On && __instance.name.StartsWith(AntiZookaBubble, StringComparison.Ordinal) && __instance.TryGetComponent(out AntiSphere sphere)) {
                __instance.endScale = AntiZookaBubbleDiameter;
                sphere.lifetime = AntiZookaBubbleSeconds;
            }
        }
    }

    //the portable stove burns 30 seconds at most
    [HarmonyPatch(typeof(Campfire), "Awake")]
    private static class ShortStove {
        [UsedImplicitly]
        private static void Postfix(Campfire __instance) {
            // Matched by nameOverride; a stove already burning shorter keeps its time.
            if (On && __instance.nameOverride == StoveName)
                __instance.burnsFor = Mathf.Min(__instance.burnsFor, StoveSeconds);
        }
    }

    //a skeleton revived tops its curse up to 20%
    [HarmonyPatch(typeof(Character), "ApplyPostReviveStatus")]
    private static class BookRevive {
        [UsedImplicitly]
        private static void Postfix(CharacterAfflictions afflictions) {
            Character character = afflictions != null ? afflictions.character : null;
            // Tops the curse up by the gap between 0.2 and Ascents.revivalCurse, so a revival
            // curse of 0.05 adds 0.1501. A revival curse of 0.2 or more adds nothing.
            float extra = BookReviveCurse - Ascents.revivalCurse;
            if (On && character != null && character.data.isSkeleton && extra > 0f)
                afflictions.AddStatus(Curse, extra + 0.0001f, true);
        }
    }

    //while the cursed skull clears everyone's statuses
    [HarmonyPatch(typeof(Action_ApplyMassAffliction), "TryAddAfflictionToLocalCharacter")]
    private static class CursedSkullScope {
        [UsedImplicitly]
        private static void Prefix(Action_ApplyMassAffliction __instance, out bool __state) {
            // The scope opens only for the Cursed Skull's Affliction_ClearAllStatus, and __state
            // tells the finalizer whether to close it.
            __state = On && __instance.affliction is Affliction_ClearAllStatus && NameOf(__instance.item) == CursedSkullName;
            if (__state) cursedSkullScope++;
        }
        [UsedImplicitly]
        private static Exception Finalizer(bool __state, Exception __exception) {
            if (__state) cursedSkullScope--;
            return __exception;
        }
    }

    //the cursed skull leaves 10% of the crab
    [HarmonyPatch(typeof(CharacterAfflictions), "ClearAllStatus")]
    private static class SkullCuresCrab {
        [UsedImplicitly]
        private static void Postfix(CharacterAfflictions __instance) {
            // While the skull clears statuses, an owned character's crab is cut to a tenth, so 0.5
            // becomes 0.05. No crab means nothing is set.
            if (!InCursedSkull || !Rules.Owns(__instance.character)) return;
            float crab = __instance.GetCurrentStatus(Crab);
            if (crab > 0f) __instance.SetStatus(Crab, crab * CursedSkullResidue, true);
        }
    }

    //clearing all statuses leaves the crab
    [HarmonyPatch(typeof(Action_ClearAllStatus), "RunAction")]
    private static class CrabStays {
        [UsedImplicitly]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Action_ClearAllStatus __instance, out bool __state) {
            // Runs first among prefixes. It adds the crab to the exclusions only when it is not
            // already there, and __state makes sure the finalizer removes only what this prefix
            // added.
            __state = On && !__instance.otherExclusions.Contains(Crab);
            if (__state) __instance.otherExclusions.Add(Crab);
        }
        [UsedImplicitly]
        private static Exception Finalizer(Action_ClearAllStatus __instance, bool __state, Exception __exception) {
            if (__state) __instance.otherExclusions.Remove(Crab);
            return __exception;
        }
    }

    //the ritual dagger zombifies you instead of killing you, unless a checkpoint would take you
    [HarmonyPatch(typeof(CharacterAfflictions), "DieToRitualDagger")]
    private static class ZombifyingDagger {
        [UsedImplicitly]
        private static bool Prefix(CharacterAfflictions __instance) {
            Character character = __instance.character;
            // The game's death runs when off, when not local, when already zombified, or when a
            // checkpoint would take the character.
            if (!On || character == null || !character.IsLocal || character.data.zombified || character.WillDoCheckpoint(out CheckpointFlag _)) return true;

            // Asks the master client to zombify; returning false skips the death.
            character.photonView.RPC("RPCA_Zombify", RpcTarget.MasterClient);
            return false;
        }
    }

    #region Curses

    //Pandora's Lunchbox can give the crab, and gives it the way it gives the curse
    [HarmonyPatch(typeof(Affliction_Chaos), "OnApplied")]
    private static class PandoraCrab {
        /// <summary>
        /// Every opcode that stores into a local, so the list's store is found whichever form it
        /// takes.
        /// </summary>
        private static readonly OpCode[] Stores = { OpCodes.Stloc, OpCodes.Stloc_S, OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3 };

        // the crab is added to the list of statuses as it is stored
        [UsedImplicitly]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = new(instructions);
            // Finds the first construction of a List of status types, then the first local store
            // at or after it.
            int creation = code.FindIndex(instruction => instruction.opcode == OpCodes.Newobj && instruction.operand is ConstructorInfo { DeclaringType: not null } ctor && ctor.DeclaringType == typeof(List<CharacterAfflictions.STATUSTYPE>));
            int store = creation < 0 ? -1 : code.FindIndex(creation, instruction => Array.IndexOf(Stores, instruction.opcode) >= 0);
            if (store < 0) throw new InvalidOperationException("Pandora's list of statuses was not found; Pandora's Lunchbox gives no crab.");

            // Dup before the store leaves two references to the new list. AddCrab takes one, the
            // store keeps the other, so the local holds the list with the crab appended.
            code.InsertRange(store, new[] {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(A14_Items), nameof(AddCrab)))
            });

            //the status loaded from a local and compared with the curse (5): the crab is read as the curse there
            int halvings = 0;
            // Looks for a local load followed by the constant 5 and a conditional branch. The
            // HalvedLikeCurse call goes between the load and the constant, so a crab status
            // compares equal to the curse.
            for (int i = 1; i + 1 < code.Count; i++) {
                OpCode fed = code[i - 1].opcode;
                bool loadsLocal = fed == OpCodes.Ldloc || fed == OpCodes.Ldloc_S || fed == OpCodes.Ldloc_0 || fed == OpCodes.Ldloc_1 || fed == OpCodes.Ldloc_2 || fed == OpCodes.Ldloc_3;
                if (code[i].opcode == OpCodes.Ldc_I4_5 && loadsLocal && code[i + 1].opcode.FlowControl == FlowControl.Cond_Branch) {
                    code.Insert(i, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(A14_Items), nameof(HalvedLikeCurse))));
                    halvings++;
                    i++; //the search moves on past the inserted call
                }
            }
            // Exactly one match is required; none or several throw rather than patch the wrong
            // comparison.
            if (halvings != 1) throw new InvalidOperationException($"Pandora's curse halving was not found ({halvings} matches); Pandora's Lunchbox gives no crab.");
            return code;
        }
    }

    [UsedImplicitly] //called from Pandora's Lunchbox with its list of statuses
    private static void AddCrab(List<CharacterAfflictions.STATUSTYPE> statuses) {
        // The transpiled call is always present, so On is checked here on every call.
        if (On) statuses.Add(Crab);
    }

    //the crab is treated as the curse
    [UsedImplicitly]
    private static CharacterAfflictions.STATUSTYPE HalvedLikeCurse(CharacterAfflictions.STATUSTYPE status) =>
        status == Crab ? Curse : status;

    #endregion

    /// <summary>
    /// Both the starting shelf life and the divisor for the snowball's use bar.
    /// </summary>
    internal const float SnowballSeconds = 20f;
}
