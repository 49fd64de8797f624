using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Ascent 18 — Extreme Weather: every hazard tuned to its nastiest. Nights cost more body heat;
/// storms blow harder and chill or burn depending on the place; rain makes walls and vines
/// slippery; tornadoes come often and pull harder; the sun on the Mesa is slow fire; gloom
/// fog makes you drowsy.
/// </summary>
internal static class A18_ExtremeWeather
{
    /// <summary>
    /// Cold added inside the owner's normal status update is scaled by this. For example, 0.02
    /// becomes 0.03.
    /// </summary>
    private const float NightColdMultiplier = 1.5f;
    /// <summary>
    /// Wet walls use only GameWetSlide minus OutsideTropicsSlide, an extra 0.1 per unit of slip.
    /// </summary>
    internal const float GameWetSlide = 0.5f;
    internal const float OutsideTropicsSlide = 0.4f;
    internal const float VineSlide = 0.6f;
    internal const float VineSlideElsewhere = 0.3f;
    internal const float WetVineStamina = 2f;
    internal const float WetVineStaminaElsewhere = 1.5f;
    internal const float TornadoPull = 2.5f;
    internal const float MesaSunHeat = 0.06f;
    internal const float GloomFogDrowsiness = 0.025f;
    internal const float CitadelGloomDrowsiness = 0.05f;
    private static float mesaSunTime;
    /// <summary>
    /// Starting at -10 keeps SnowstormHidesSun false until a blizzard has ticked at least once.
    /// </summary>
    private static int snowstormFrame = -10;

    private static bool On => Core.Rules.Enabled(18);

    /// <summary>
    /// This is true only in the frame a blizzard applied status and the one after, so the sun
    /// returns as soon as the storm stops ticking.
    /// </summary>
    internal static bool SnowstormHidesSun => On && Time.frameCount - snowstormFrame <= 1;

    /// <summary>Nights cost extra body heat: cold gained during the owner's normal status update
    /// is multiplied, and in the dark quarter of the day more cold is added on top.</summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateNormalStatuses")]
    private static class NightColdScope
    {
        /// <summary>
        /// This is a nesting count, not a flag, so re-entrant calls balance. It is per thread, so
        /// other threads never see it.
        /// </summary>
        [System.ThreadStatic]
        internal static int Depth;

        [HarmonyPriority(Priority.Last)]
        private static void Prefix(CharacterAfflictions __instance, out bool __state)
        {
            // __state records whether this call raised Depth, so only that call lowers it again.
            __state = On && Core.Rules.Owns(__instance.character);
            if (__state) Depth++;
        }

        private static void Postfix(CharacterAfflictions __instance, bool __state)
        {
            var sun = DayNightManager.instance;
            // The Postfix runs before the Finalizer, so Depth is still raised and HarsherNights
            // scales this extra cold by 1.5 too. At a rate of 0.01 per second, one second adds
            // 0.015.
            if (__state && Ascents.isNightCold && sun != null && sun.isDay >= 0.5f &&
                A18_AlpineNights.DarkQuarterNow(sun))
            {
                __instance.AddStatus(CharacterAfflictions.STATUSTYPE.Cold,
                    Time.deltaTime * Ascents.nightColdRate, fromRPC: false, playEffects: true,
                    notify: true, ignoreInvincibility: false, ignoreSkeleton: false);
            }
        }

        /// <summary>
        /// Finalizers run even when the original throws, so Depth can never stay raised and scale
        /// all later cold. The exception is passed on unchanged.
        /// </summary>
        private static Exception? Finalizer(Exception? __exception, bool __state)
        {
            if (__state) Depth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    private static class HarsherNights
    {
        private static void Prefix(CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            // Only cold being gained is scaled. Negative amounts, which remove cold, pass through
            // unchanged.
            if (NightColdScope.Depth > 0 && statusType == CharacterAfflictions.STATUSTYPE.Cold && amount > 0f)
            {
                amount *= NightColdMultiplier;
            }
        }
    }

    /// <summary>
    /// This matches on the exact object name, so a zone named any other way, such as
    /// "SnowStorm(Clone)", is not treated as a storm.
    /// </summary>
    internal static bool IsStorm(WindChillZone zone) =>
        zone.name is "WindStorm" or "SnowStorm" or "RainStorm";

    /// <summary>Storms: the blizzard chills on the Alpine and the Mesa or at night and burns
    /// elsewhere (but not in the Caldera or the Gloom); the windstorm blows harder; the rain is
    /// remembered for slippery walls and vines.</summary>
    [HarmonyPatch(typeof(WindChillZone), nameof(WindChillZone.ApplyStatus))]
    private static class Storms
    {
        private static bool Prefix(WindChillZone __instance, Character character)
        {
            // An Ascent 25 suppressed zone skips the original, so it applies nothing at all.
            if (A25_AllWeather.SuppressZone(__instance)) return false;
            if (character == null || !Core.Map.Ready || DayNightManager.instance == null || !IsStorm(__instance)) return true;
            // A spared character gets zero wind factor, and the storm's status is skipped.
            if (Compat.Tfa.RestSpares(character)) { __instance.windPlayerFactor = 0f; return false; }
            var place = Core.Map.CurrentPlace;
            bool alpineOrMesa = place == Core.Place.Alpine || place == Core.Place.Mesa;
            bool calderaOrGloom = place == Core.Place.Caldera || place == Core.Place.Gloom;
            string name = __instance.name;

            // The frame is recorded before the Ascent 25 branch below can return, so the sun is
            // hidden on every blizzard tick that gets this far.
            if (name == "SnowStorm") snowstormFrame = Time.frameCount;
            // Ascent 25 first: the blizzard belongs to the high mountain, not to the whole island.
            if (name == "SnowStorm" && Core.Rules.Enabled(25))
            {
                bool inAlpineHighMountain = place == Core.Place.Alpine;
                // These overrides are set on every tick: force 20 and 0.07 status per second on
                // the Alpine, 12 and 0.01 elsewhere.
                Core.Overrides.Set(__instance, "windForce", inAlpineHighMountain ? 20f : 12f);
                Core.Overrides.Set(__instance, "statusApplicationPerSecond", inAlpineHighMountain ? 0.07f : 0.01f);
            }
            bool a25Weather = Core.Rules.Enabled(25) && A25_AllWeather.UpperMountain(place);
            // With Ascent 18 off, this repeats the wind factor, grab cost and slip, but leaves out
            // Cold and Hot.
            if (!On)
            {
                // Ascent 25 alone: vanilla storms off its mountain; on it, no temperature status.
                if (!a25Weather) return true;
                __instance.windPlayerFactor = WindChillZone.GetWindIntensityAtPoint(
                    character.Center, __instance.lightVolumeSampleThreshold_lower, __instance.lightVolumeSampleThreshold_margin);
                // The floor of 1 means wind only ever makes holds cost more stamina, never less.
                character.refs.climbing.climbingStamMinimumMultiplier = Mathf.Max(
                    __instance.grabStaminaMultiplierDuringWind * __instance.windPlayerFactor * __instance.currentForceMult, 1f);
                if (__instance.statusApplicationPerSecond > 0f && !Temperature(__instance.statusType))
                {
                    character.refs.afflictions.AddStatus(__instance.statusType,
                        amount: __instance.windPlayerFactor * __instance.statusApplicationPerSecond *
                            Time.deltaTime * Mathf.Clamp01(__instance.hasBeenActiveFor * 0.2f),
                        fromRPC: false, playEffects: true, notify: true, ignoreInvincibility: false, ignoreSkeleton: false);
                }
                if (__instance.setSlippy) character.data.slippy = Mathf.Clamp01(Mathf.Max(character.data.slippy, __instance.windPlayerFactor * 10f));
                return false;
            }
            // The windstorm blows harder, hardest in the Roots. Temperature still depends on
            // where you are (below).
            if (name == "WindStorm")
            {
                float gale = place == Core.Place.Roots ? 50f : 30f;
                Core.Overrides.Set(__instance, "windForce", gale);
            }
            __instance.windPlayerFactor = WindChillZone.GetWindIntensityAtPoint(
                character.Center, __instance.lightVolumeSampleThreshold_lower, __instance.lightVolumeSampleThreshold_margin);
            float factor = __instance.windPlayerFactor;
            character.refs.climbing.climbingStamMinimumMultiplier = Mathf.Max(
                __instance.grabStaminaMultiplierDuringWind * factor * __instance.currentForceMult, 1f);
            // Status fades in over the zone's first 5 seconds: 0.4 after 2 seconds, and full from
            // 5 seconds on.
            float ramp = Mathf.Clamp01(__instance.hasBeenActiveFor * 0.2f);
            // For example, factor 0.5 × 0.1 per second × 0.02 s × ramp 1 gives 0.001 this frame.
            float delta = factor * __instance.statusApplicationPerSecond * Time.deltaTime * ramp;
            if (name == "SnowStorm")
            {
                if (!a25Weather)
                {
                    // Ordered checks: no temperature on Ascent 25's mountain; cold at 1.2× on the
                    // Alpine or Mesa or at night; otherwise heat, except in the Caldera or Gloom.
                    if (alpineOrMesa || Core.Map.IsNight)
                    {
                        character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, delta * 1.2f,
                            fromRPC: false, playEffects: true, notify: true, ignoreInvincibility: false, ignoreSkeleton: false);
                    }
                    else if (!calderaOrGloom)
                    {
                        if (!character.data.wearingSunscreen)
                        {
                            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, delta,
                                fromRPC: false, playEffects: true, notify: true, ignoreInvincibility: false, ignoreSkeleton: false);
                        }
                        else if (A14_Items.SunscreenLeaks)
                        {
                            // Leaking sunscreen lets a quarter of the heat through.
                            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, delta * A14_Items.SunscreenLeak,
                                fromRPC: false, playEffects: true, notify: true, ignoreInvincibility: false, ignoreSkeleton: false);
                        }
                    }
                }
            }
            else if (__instance.statusApplicationPerSecond > 0f)
            {
                // A25: no temperature status on its mountain.
                if (!a25Weather || !Temperature(__instance.statusType))
                    character.refs.afflictions.AddStatus(__instance.statusType, delta,
                        fromRPC: false, playEffects: true, notify: true, ignoreInvincibility: false, ignoreSkeleton: false);
            }
            // Slip takes the higher of the existing value and factor × 10, capped at 1. A factor
            // of 0.05 gives 0.5, and 0.1 or more gives full slip.
            if (__instance.setSlippy) character.data.slippy = Mathf.Clamp01(Mathf.Max(character.data.slippy, factor * 10f));
            if (name == "RainStorm")
            {
                // Remember how hard it is falling for the wet grip (freshest this frame only).
                rainFrame = Time.frameCount;
                // This uses the same scale as slip, so wet grip and slipperiness agree.
                rainWetness = Mathf.Clamp01(factor * 10f);
                // This stays set after the rain ends. Wetness goes to 0 a frame later, so the
                // readers below never act on a stale place.
                rainInTropics = place == Core.Place.Tropics;
            }
            return false;
        }
    }

    /// <summary>
    /// Starting at -10 keeps Wetness at 0 until the first rain tick.
    /// </summary>
    private static int rainFrame = -10;
    private static float rainWetness = 0f;
    private static bool rainInTropics;

    private static bool Temperature(CharacterAfflictions.STATUSTYPE status) =>
        status == CharacterAfflictions.STATUSTYPE.Cold || status == CharacterAfflictions.STATUSTYPE.Hot;

    /// <summary>The owner's current wetness while a rainstorm is actually on them (the zone
    /// ticks every frame it's in, so freshness is a frame old at most).</summary>
    internal static float Wetness(Character? character) =>
        On && Core.Rules.Owns(character) && Time.frameCount - rainFrame <= 1 ? rainWetness : 0f;

    /// <summary>Wet rocks outside the tropics (with Ascent 25): the wall pulls you down by the
    /// rain's slip. Applied to the requested climb position; climbs on a handle are untouched.</summary>
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.GetRequestedPostition))]
    private static class WetWalls
    {
        private static void Postfix(CharacterClimbing __instance, ref Vector3 __result)
        {
            var character = __instance.character;
            float wet = Wetness(character);
            // This needs Ascent 25 as well. It leaves tropical rain and climbs on a handle
            // unchanged.
            if (wet <= 0f || rainInTropics || !Core.Rules.Enabled(25) || character.data.currentClimbHandle != null) return;
            // The lesser of slip and wetness is used, so dry hands in rain or slip without rain
            // add nothing.
            float amount = Mathf.Min(Mathf.Clamp01(character.data.slippy), wet);
            // On a flat surface whose normal is straight up, the projection is zero and normalized
            // stays zero, so nothing is added.
            Vector3 along = Vector3.ProjectOnPlane(Vector3.up, character.data.climbNormal).normalized;
            __result -= along * ((GameWetSlide - OutsideTropicsSlide) * amount * __instance.climbSpeed * Time.fixedDeltaTime * __instance.climbSpeedMod);
        }
    }

    /// <summary>Wet rocks slip on a new grab too: once you have climbed since touching ground,
    /// a grab higher than your current hold is moved down the wall.</summary>
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.StartClimbRpc))]
    private static class WetGrab
    {
        private static void Prefix(CharacterClimbing __instance, ref Vector3 climbPos, Vector3 climbNormal)
        {
            var character = __instance.character;
            float rise = climbPos.y - character.data.climbPos.y;
            // Only grabs that rise are moved. A first grab after touching ground is left alone.
            if (rise <= 0f || !character.data.hasClimbedSinceGrounded || Wetness(character) <= 0f) return;
            Vector3 downhill = -Vector3.ProjectOnPlane(Vector3.up, climbNormal).normalized;
            // The grab moves along the wall until it cancels the rise. A rise of 0.5 with
            // downhill.y of -0.5 moves it 1 unit, back to the current hold's height. The 0.1 floor
            // caps the move at 10 × rise on near-flat surfaces.
            climbPos += downhill * (rise / Mathf.Max(-downhill.y, 0.1f));
        }
    }

    /// <summary>Wet vines: while you aren't climbing up, the vine slides you downhill, harder
    /// in the tropics.</summary>
    [HarmonyPatch(typeof(CharacterVineClimbing), nameof(CharacterVineClimbing.FixedUpdate))]
    private static class WetVines
    {
        private static void Postfix(CharacterVineClimbing __instance)
        {
            var character = __instance.character;
            var vine = character != null ? character.data.heldVine : null;
            float wet = Wetness(character);
            if (vine == null || wet <= 0f || !character.data.isVineClimbing || __instance.Sliding()) return;
            float pct = character.data.vinePercent;
            Vector3 slope = vine.GetPosition(pct + 0.02f) - vine.GetPosition(pct - 0.02f);
            // A near-zero sample would divide by zero below.
            if (slope.sqrMagnitude < 0.0001f) return;
            // This is +1 where the vine rises toward higher percent, -1 where it falls, and 0 when
            // flat.
            float uphill = slope.y / slope.magnitude;
            // Input toward the higher end cancels the slide.
            if (__instance._currentClimbInput * uphill > 0.01f) return;

            // The sign of uphill makes pct - slide always move toward the lower end, whichever end
            // is higher.
            float slide = (rainInTropics ? VineSlide : VineSlideElsewhere) * wet * uphill * vine.LengthFactor() *
                __instance.climbSpeed * __instance.climbSpeedMod * Time.fixedDeltaTime;
            // The clamp keeps the climber off both ends of the vine.
            character.data.vinePercent = Mathf.Clamp(pct - slide, 0.01f, 0.99f);
        }
    }

    [HarmonyPatch(typeof(CharacterVineClimbing), nameof(CharacterVineClimbing.Update))]
    private static class WetVineScope
    {
        [System.ThreadStatic]
        internal static int Depth;

        private static void Prefix(CharacterVineClimbing __instance, out bool __state)
        {
            // Wetness already checks the rule and ownership, so it is only tested here.
            __state = Wetness(__instance.character) > 0f;
            if (__state) Depth++;
        }

        private static Exception? Finalizer(Exception? __exception, bool __state)
        {
            if (__state) Depth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
    private static class WetVineStaminaUse
    {
        private static void Prefix(ref float usage)
        {
            // The tropics are read when stamina is used: ×2 there, ×1.5 elsewhere.
            if (WetVineScope.Depth > 0) usage *= rainInTropics ? WetVineStamina : WetVineStaminaElsewhere;
        }
    }

    /// <summary>Tornadoes spawn often: the spawn window is pinned to 20–120 s every frame, and a
    /// longer wait already running is cut short.</summary>
    [HarmonyPatch(typeof(TornadoSpawner), nameof(TornadoSpawner.Update))]
    private static class TornadoFrequency
    {
        private static void Prefix(TornadoSpawner __instance)
        {
            if (!On) return;
            Core.Overrides.Set(__instance, "minSpawnTime", 20f);
            Core.Overrides.Set(__instance, "maxSpawnTime", 120f);
            // A wait longer than the new maximum ends at once.
            if (__instance.untilNext > 120f) __instance.untilNext = 0f;
        }
    }

    [HarmonyPatch(typeof(Tornado), nameof(Tornado.CapturedCharacter))]
    private static class TornadoGrip
    {
        [System.ThreadStatic]
        internal static int Depth;

        private static void Prefix(out bool __state)
        {
            // Every AddForce on any character is scaled while this counter is raised, not just on
            // the caught ones.
            __state = On;
            if (__state) Depth++;
        }

        private static void Postfix(Tornado __instance, bool __state)
        {
            // On the Mesa a caught local character grows drowsy while whirled around.
            if (!__state || !Core.Map.InMesa) return;
            var character = Character.localCharacter;
            // Only the local character is affected, so each client adds drowsiness to its own
            // player at 0.05 per second.
            if (character != null && __instance.caughtCharacters.Contains(character) && !__instance.ignoredCharacters.Contains(character))
            {
                character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy,
                    CitadelGloomDrowsiness * Time.deltaTime, fromRPC: false, playEffects: true, notify: true, ignoreInvincibility: false, ignoreSkeleton: false);
            }
        }

        private static Exception? Finalizer(Exception? __exception, bool __state)
        {
            if (__state) Depth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddForce), new[] { typeof(Vector3), typeof(float), typeof(float) })]
    private static class TornadoForce
    {
        private static void Prefix(ref Vector3 move)
        {
            // With a pull of 2.5, a push of (0, 4, 0) becomes (0, 10, 0).
            if (TornadoGrip.Depth > 0) move *= TornadoPull;
        }
    }

    /// <summary>Mesa sun instead of heat damage: slow passive heat in the sun's box and line of
    /// sight; an open parasol or a glider shades you, sunscreen spares you unless it leaks.
    /// Reuses the base game's box and rate.</summary>
    [HarmonyPatch(typeof(HotSun), nameof(HotSun.Update))]
    private static class MesaSun
    {
        private static bool Prefix(HotSun __instance)
        {
            // The original sun runs whenever the rule, the sun hazard or play mode is off, or the
            // other weather mod is running.
            if (!On || !Application.isPlaying || Compat.Tfa.WeatherRunning || !Core.Rules.Hazard(RunSettings.SETTINGTYPE.Sun)) return true;
            // The original is skipped even in these cases, so a blizzard or rest leaves no sun at
            // all.
            if (SnowstormHidesSun || Compat.Tfa.RestSpares(Character.localCharacter)) return false;
            // The box is rebuilt from the transform each tick, with scale used as its size.
            __instance.bounds.center = __instance.transform.position;
            __instance.bounds.size = __instance.transform.localScale;
            var character = Character.localCharacter;
            var sun = DayNightManager.instance;
            if (character == null || sun == null || sun.sun == null ||
                !__instance.bounds.Contains(character.Center) || sun.sun.intensity < A23_HotSun.MesaSunIntensity) return false;
            var sunHit = Compat.Tfa.SunLineCheck(character.Center + sun.sun.transform.forward * -1000f, character.Center, HelperFunctions.LayerType.Default);
            // A ray from 1000 units toward the sun that first hits the character's own body does
            // not count as shade.
            if (sunHit.transform != null && sunHit.transform.root != character.transform.root) return false;
            mesaSunTime += Time.deltaTime;
            // Time accumulates only while exposed and is spent in chunks longer than rate. With
            // rate 0.5 at 60 fps, about 31 frames add 0.06 × 0.517, roughly 0.031.
            if (mesaSunTime <= __instance.rate) return false;
            float mesaDelta = mesaSunTime;
            mesaSunTime = 0f;
            var carried = character.data.currentItem;
            // The chunk was already cleared, so shade throws away the exposure it held.
            if (carried != null && ((carried.TryGetComponent<Parasol>(out var parasol) && parasol.isOpen) || carried.gliderHold)) return false;
            float amount = MesaSunHeat * mesaDelta;
            if (character.data.wearingSunscreen)
            {
                if (!A14_Items.SunscreenLeaks) return false;
                amount *= A14_Items.SunscreenLeak;
            }
            ExactStatus.Add(character.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, amount, "mesa sun");
            return false;
        }
    }

    /// <summary>Gloom fog makes you drowsy; the Caldera's rising field does so at double the
    /// rate. Other rising fields stay vanilla.</summary>
    [HarmonyPatch(typeof(Peak.StatusFieldGloom), "TickStatus")]
    private static class GloomFog
    {
        private static bool Prefix(Peak.StatusFieldGloom __instance)
        {
            var character = Character.localCharacter;
            if (!On || character == null) return true;
            var rise = __instance.GetComponentInParent<LavaRising>();
            bool caldera = rise != null && rise.risingFieldType == LavaRising.RisingFieldType.CalderaFire;
            // A rising field with no Caldera fire behind it runs the original. A field with no
            // LavaRising at all counts as gloom fog.
            if (rise != null && !caldera) return true;
            // With the setting at 0, neither drowsiness nor the extra statuses apply.
            if (RunSettings.GetValue(RunSettings.SETTINGTYPE.GloomDrowsiness, false) == 0) return false;
            ExactStatus.Add(character.refs.afflictions, CharacterAfflictions.STATUSTYPE.Drowsy,
                (caldera ? CitadelGloomDrowsiness : GloomFogDrowsiness) * Time.deltaTime, caldera ? "citadel gloom" : "gloom fog");
            if (__instance.additionalStatuses != null)
            {
                foreach (var extra in __instance.additionalStatuses)
                {
                    // Extra statuses use the field's own rate and ignore resistance.
                    character.refs.afflictions.AdjustStatus(extra.statusType, __instance.statusAmountPerSecond * Time.deltaTime, resistanceAffected: false);
                }
            }
            return false;
        }
    }

    /// <summary>The Caldera tide's lava heat is handled by CalderaTide.</summary>
    [HarmonyPatch(typeof(Lava), "Update")]
    private static class TideHeat
    {
        private static bool Prefix(Lava __instance) => CalderaTide.Apply(__instance);
    }

    /// <summary>The same for the lava's physics tick.</summary>
    [HarmonyPatch(typeof(Lava), "FixedUpdate")]
    private static class TideEffects
    {
        private static bool Prefix(Lava __instance) => CalderaTide.Apply(__instance);
    }

    /// <summary>Lava on the rest island gives no heat.</summary>
    [HarmonyPatch(typeof(Lava), nameof(Lava.Heat))]
    private static class TideSparesRestIsland
    {
        private static bool Prefix(Lava __instance) => !CalderaTide.OnRestIsland(__instance);
    }
}
