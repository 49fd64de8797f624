/*
 * Each frame, Tick checks whether the local climber stands in sunlight under Ascent 23, the mesa
 * rule (18) or the hot-roast challenge. If so, Sunbathe raises the climber's Hot status and roasts
 * whatever they hold. Roasting progress for each item lives in the exposures dictionary. An item
 * smokes from a quarter of the way, is pushed through its cooking levels at full, and an item that
 * is already burnt crumbles away instead; items out of the sun cool off and are dropped once cold.
 * Smoke and crumbling reach every client as extra NetworkedCooking values sent through
 * SyncCookingStateRPC, which the nested Harmony prefix intercepts to play smoke, sound and ash
 * locally.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UltimateAscent.Compat;
using UnityEngine;
using Zorro.Core;

namespace UltimateAscent.Features
{
    /// Ascent 23: before the volcano the sun heats the climber and burns what they hold.
    internal static class A23_HotSun
    {
        /// <summary>
        /// Hot status added per second of direct sun, so an unscreened climber gains 1.0 of Hot in
        /// 50 seconds.
        /// </summary>
        internal const float HeatPerSecond = 0.02f;
        internal const float BurnSeconds = 20f;
        private const float SmokeFrom = 0.25f;
        internal const float CrumbleSeconds = 5f;
        private const float ParasolSlowdown = 1.5f;
        private const float MesaSpeedup = 2f;
        /// <summary>
        /// Cooling runs at a third of the heating speed, so cooling from a given progress takes
        /// three times as long as reaching it did.
        /// </summary>
        private const float CoolingRate = 0.33333334f;
        internal const float MesaSunIntensity = 5f;
        private const float RoastHeatPerSecond = 0.0032499998f;
        /// <summary>
        /// Extra NetworkedCooking values cast from ints; they travel through SyncCookingStateRPC
        /// and are handled entirely by the SunSmoke prefix.
        /// </summary>
        private const ItemCooking.NetworkedCooking SunSmokeOn = (ItemCooking.NetworkedCooking)86;
        private const ItemCooking.NetworkedCooking SunSmokeOff = (ItemCooking.NetworkedCooking)87;
        private const ItemCooking.NetworkedCooking SunCrumbles = (ItemCooking.NetworkedCooking)88;
        /// <summary>
        /// The flake count scales with the item's bounding volume and is clamped between
        /// FewestFlakes and MostFlakes.
        /// </summary>
        private const float FlakesPerCubicMetre = 900f;
        private const int FewestFlakes = 60;
        private const int MostFlakes = 400;
        private const int AshPuffsEach = 6;
        /// <summary>
        /// Roasting or cooling state per item; an entry is removed when its progress cools to zero,
        /// when the item is destroyed, or when it burns.
        /// </summary>
        private static readonly Dictionary<Item, Exposure> exposures = new();
        /// <summary>
        /// Scratch copy of the dictionary keys, so entries can be removed while Tick loops over
        /// them.
        /// </summary>
        private static readonly List<Item> warmItems = new();
        private static readonly string[] BurnSoundNames = ["SFXI Dmg Fire 1", "SFXI Torch Impact 2"];
        private static SFX_Instance[] burnSounds;
        internal const string SunSmokeName = "UltimateAscent Sun Smoke";
        private static ParticleSystem ashFlakes;
        private static ParticleSystem ashSmoke;
        /// <summary>
        /// Running totals that only ever grow here, counted as items crumble and ash is shown.
        /// </summary>
        internal static int Crumbled;
        internal static int CrumbleSoundPlays;
        internal static int AshPuffs;
        internal static int AshFlakes;
        private static ParticleSystem smokeTemplate;

        private sealed class Exposure
        {
            /// <summary>
            /// Fraction of burnSeconds spent in the sun, 0 when cold; smoke starts at 0.25, and the
            /// item burns or crumbles at 1.
            /// </summary>
            internal float progress;
            /// <summary>
            /// Set only by Crumble, so an exposure left over from roasting is replaced and
            /// crumbling starts from zero progress.
            /// </summary>
            internal bool crumbling;
            internal bool crumbled;
            internal bool smoking;
            /// <summary>
            /// The last timescale used for heating, kept so that Cool works on the same scale.
            /// </summary>
            internal float burnSeconds = BurnSeconds;
        }

        /// <summary>
        /// True when Ascent 23 is enabled and the climber is still below the volcano.
        /// </summary>
        internal static bool ScorchingHere => Rules.Enabled(23) && A09_FogAndKiln.BeforeTheVolcano;
        internal static void Reset() => exposures.Clear();

        /// <summary>
        /// Heats the held item if it is in the sun, then cools every other tracked item; call it
        /// once per frame, because every step scales by Time.deltaTime.
        /// </summary>
        internal static void Tick()
        {
            var local = Character.localCharacter;
            Item sunbathing = null;
            // Heating needs a living local climber outside the airport and alpine zone, with a sun
            // that weather or snowstorms do not hide; if any condition fails, everything cools.
            if (local != null && local.data != null && !local.data.dead && !local.inAirport && Map.Ready
                && !Map.InAlpine && DayNightManager.instance != null && DayNightManager.instance.sun != null && !Tfa.WeatherRunning
                && !A18_ExtremeWeather.SnowstormHidesSun && !Tfa.RestSpares(local))
            {
                float bright = DayNightManager.instance.sun.intensity;
                // The sun only scorches when its intensity is above 1, or at least
                // MesaSunIntensity in the mesa.
                bool scorching = ScorchingHere && bright > 1f;
                bool mesa = Rules.Enabled(18) && Map.InMesa && bright >= MesaSunIntensity;
                bool hotRoast = ChallengeModes.HotRoasts && A09_FogAndKiln.BeforeTheVolcano && bright > 1f;
                // Ascent 23 heat takes priority over the smaller hot-roast heat; mesa sun alone
                // passes 0, which roasts items but never heats the climber.
                if (scorching || mesa || hotRoast)
                    sunbathing = Sunbathe(local, scorching ? HeatPerSecond : hotRoast ? RoastHeatPerSecond : 0f);
            }

            if (exposures.Count == 0)
                return;
            // Iterates over a copy, because Cool and the null check remove entries from the
            // dictionary.
            warmItems.Clear();
            warmItems.AddRange(exposures.Keys);
            foreach (var item in warmItems)
            {
                // A destroyed Unity item compares equal to null, so its entry is dropped here.
                if (item == null) { exposures.Remove(item); continue; }
                // The item roasting this frame is skipped, so it does not cool in the same tick.
                if (item != sunbathing && Cool(item, exposures[item]))
                    exposures.Remove(item);
            }
        }

        /// Returns the item that is in the sun, so that it may stop cooling off.
        private static Item Sunbathe(Character local, float heat)
        {
            // The ray starts 1000 units back along the sun's direction and ends at the climber's
            // centre; the first thing it hits decides whether there is shade.
            var sun = DayNightManager.instance.sun.transform;
            var held = local.data.currentItem;
            var hit = Tfa.SunLineCheck(local.Center + sun.forward * -1000f, local.Center, HelperFunctions.LayerType.Default);
            // The held item counts as in the sun when the ray first hits that item itself.
            var inTheSun = hit.transform != null && held != null && hit.transform.GetComponentInParent<Item>() == held;
            // Anything hit that lies outside the climber's own hierarchy casts shade, unless it is
            // the held item.
            if ((hit.transform != null && hit.transform.root != local.transform.root) && !inTheSun)
                return null;

            Parasol parasol = null;
            bool usingParasol = held != null && held.TryGetComponent(out parasol);
            // A held glider, an open parasol, or an item in the ray all catch the light, even when
            // the ray does not reach them.
            var heldTakesLight = held != null && (inTheSun || held.gliderHold || (usingParasol && parasol.isOpen));
            Item roasting = null;
            if (heldTakesLight)
            {
                // A parasol lasts 30 seconds instead of 20, and the mesa halves both times, giving
                // 15 and 10.
                float burnSeconds = usingParasol ? BurnSeconds * ParasolSlowdown : BurnSeconds;
                Roast(held, Map.InMesa ? burnSeconds / MesaSpeedup : burnSeconds);
                roasting = held;
            }
            // The climber gets no Hot status when the held item shades them, in the mesa, under
            // sunscreen that does not leak, or in a custom run whose NoSunscreen setting reads 0.
            if (heat <= 0f || heldTakesLight || Map.InMesa || (local.data.wearingSunscreen && !A14_Items.SunscreenLeaks) || (RunSettings.IsCustomRun && RunSettings.GetValue(RunSettings.SETTINGTYPE.NoSunscreen, false) == 0))
                return roasting;
            // With leaky sunscreen, only the SunscreenLeak fraction of the heat gets through.
            float share = local.data.wearingSunscreen ? A14_Items.SunscreenLeak : 1f;
            A15_StrongerAilments.AddUnboosted(local.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, heat * share * Time.deltaTime);
            return roasting;
        }

        private static void Roast(Item item, float burnSeconds)
        {
            // The exposure may be missing here, and may be replaced below.
            exposures.TryGetValue(item, out var exposure);
            // Items without a cooking component are never tracked.
            if (item.cooking == null)
                return;
            if (BurnedItems.CookedLevel(item) >= BurnedItems.BurntCookLevel)
            {
                // Crumbling takes a quarter of the burn time: 5 seconds normally, 7.5 under a
                // parasol, 2.5 in the mesa.
                Crumble(item, exposure, burnSeconds * CrumbleSeconds / BurnSeconds);
                return;
            }

            exposure ??= exposures[item] = new Exposure();
            exposure.burnSeconds = burnSeconds;
            exposure.progress += Time.deltaTime / burnSeconds;
            // Smoke appears after 25% progress, which is 5 seconds at a 20-second burn time.
            SetSmoke(item, exposure, exposure.progress >= SmokeFrom);
            if (exposure.progress < 1f)
                return;
            SetSmoke(item, exposure, false);
            BurnNow(item);
        }

        private static void Crumble(Item item, Exposure exposure, float crumbleSeconds)
        {
            // A fresh crumbling exposure resets progress, so roasting time does not count towards
            // crumbling.
            if (exposure == null || !exposure.crumbling)
                exposures[item] = exposure = new Exposure { crumbling = true };
            // A crumbled item keeps its entry until it cools, so this stops a second consume.
            if (exposure.crumbled)
                return;
            exposure.burnSeconds = crumbleSeconds;

            exposure.progress += Time.deltaTime / crumbleSeconds;
            SetSmoke(item, exposure, true);
            // Only the owner finishes crumbling; other clients keep their smoke until the owner's
            // RPC arrives. An item that is already being consumed is left alone.
            if (exposure.progress < 1f || item.consuming || item.photonView == null || !item.photonView.IsMine)
                return;
            SetSmoke(item, exposure, false);
            exposure.crumbled = true;
            Crumbled++;
            // Every client plays sound and ash through the SunSmoke prefix; ConsumeDelayed then
            // removes the item.
            item.photonView.RPC("SyncCookingStateRPC", RpcTarget.All, SunCrumbles);
            item.StartCoroutine(item.ConsumeDelayed(true));
            Plugin.Log.LogInfo("Ascent 23: " + NameOf(item) + " crumbled away in the sun.");
        }

        /// <summary>
        /// Runs on each client when the SunCrumbles state arrives; ash is skipped if no smoke
        /// template can be found, but the sounds still play.
        /// </summary>
        private static void ShowCrumbling(ItemCooking cooking)
        {
            var bounds = BoundsOf(cooking);
            var sounds = BurnSounds();
            foreach (var sound in sounds)
                sound.Play(bounds.center);
            if (sounds.Length > 0)
                CrumbleSoundPlays++;

            if (!MakeAsh())
                return;
            // Each side is at least 0.15 m. A 0.5 m cube gives 0.125 × 900 ≈ 112 flakes; a 0.15 m
            // cube gives 3, which is raised to 60; a 1 m cube gives 900, which is capped at 400.
            var size = Vector3.Max(bounds.size, Vector3.one * 0.15f);
            int flakes = Mathf.Clamp(Mathf.RoundToInt(size.x * size.y * size.z * FlakesPerCubicMetre), FewestFlakes, MostFlakes);
            Emit(ashFlakes, bounds.center, size, flakes);
            Emit(ashSmoke, bounds.center, size, AshPuffsEach);
            AshPuffs++;
            AshFlakes += flakes;
        }

        private static Bounds BoundsOf(ItemCooking cooking)
        {
            // Particle renderers are left out, so the sun-smoke child placed under the same
            // transform does not enlarge the bounds.
            var bounds = new Bounds(cooking.item != null ? cooking.item.Center() : cooking.transform.position, Vector3.zero);
            foreach (var renderer in cooking.GetComponentsInChildren<Renderer>())
                if (renderer.enabled && renderer is not ParticleSystemRenderer)
                    bounds.Encapsulate(renderer.bounds);
            return bounds;
        }

        private static void Emit(ParticleSystem particles, Vector3 at, Vector3 size, int count)
        {
            // The two ash systems are shared, so the shape is resized to each item before it
            // emits.
            var shape = particles.shape;
            shape.scale = size;

            particles.Emit(new ParticleSystem.EmitParams { position = at, applyShapeToPosition = true }, count);
        }

        private static SFX_Instance[] BurnSounds()
        {
            // The cache is rebuilt when it is empty, short or holds destroyed sounds; a name that
            // is never found leaves it short, so the search repeats on the next call.
            if (burnSounds == null || burnSounds.Length < BurnSoundNames.Length || burnSounds.Any(s => s == null))
            {
                var loaded = Resources.FindObjectsOfTypeAll<SFX_Instance>();
                burnSounds = BurnSoundNames.Select(name => loaded.FirstOrDefault(s => s != null && s.name == name)).Where(s => s != null).ToArray();
            }
            return burnSounds;
        }

        private static bool MakeAsh()
        {
            // The ash systems are built once and survive scene loads through DontDestroyOnLoad.
            if (ashFlakes != null && ashSmoke != null)
                return true;
            var smoke = SmokeTemplate();
            if (smoke == null)
                return false;
            ashFlakes = KilnAsh.Particles(smoke, "UltimateAscent Crumbled Ash", Vector3.one, 2000, 2.5f, 4.5f, KilnAsh.FlakeSizeMin, KilnAsh.FlakeSizeMax, 0.1f, 0.6f, KilnAsh.FlakeDark, KilnAsh.FlakeLight, 0.12f);
            ashSmoke = KilnAsh.Particles(smoke, "UltimateAscent Crumbled Ash Smoke", Vector3.one, 300, 1.2f, 2.2f, 0.12f, 0.3f, 0.15f, 0.45f, KilnAsh.SmokeDark, KilnAsh.SmokeLight, -0.02f);
            foreach (var particles in new[] { ashFlakes, ashSmoke })
            {
                Object.DontDestroyOnLoad(particles.gameObject);
                var colourOverLife = particles.colorOverLifetime;
                var fading = new Gradient();
                // Alpha stays full for the first 60% of a particle's life, then fades to zero.
                fading.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
                colourOverLife.color = new ParticleSystem.MinMaxGradient(fading);
                particles.Play(true);
            }
            return true;
        }

        private static void SetSmoke(Item item, Exposure exposure, bool on)
        {
            // Only changes are sent, so calling this every frame sends no repeated RPCs.
            if (exposure.smoking == on || item.photonView == null)
                return;
            exposure.smoking = on;
            item.photonView.RPC("SyncCookingStateRPC", RpcTarget.All, on ? SunSmokeOn : SunSmokeOff);
        }

        private static bool Cool(Item item, Exposure exposure)
        {
            SetSmoke(item, exposure, false);
            // Example: a 20-second item at 0.9 progress loses about 0.0167 per second and is cold
            // after about 54 seconds.
            exposure.progress = Mathf.Max(0f, exposure.progress - Time.deltaTime * CoolingRate / exposure.burnSeconds);
            return exposure.progress <= 0f;
        }

        private static void BurnNow(Item item)
        {
            exposures.Remove(item);
            // Only the controller advances cooking, so the burn happens once for everyone.
            if (item.photonView == null || !item.photonView.AmController)
                return;

            // Each pass adds one cooked level and stops early if that level sets off an explosion.
            for (int cooked = BurnedItems.CookedLevel(item); cooked < BurnedItems.BurntCookLevel; cooked++)
            {
                item.cooking.FinishCooking();
                if (ExplodesWhenCooked(item.cooking, cooked + 1))
                {
                    Plugin.Log.LogInfo($"Ascent 23: {NameOf(item)} exploded in the sun.");
                    return;
                }
            }
            Plugin.Log.LogInfo($"Ascent 23: {NameOf(item)} burned in the sun.");
        }

        /// Cooking adds its "cooked" level before it goes off.
        private static bool ExplodesWhenCooked(ItemCooking cooking, int cooked)
        {
            foreach (var behaviour in cooking.additionalCookingBehaviors)
                if (behaviour is CookingBehavior_Explode explode
                    && cooked >= explode.cookedAmountToTrigger
                    && (!explode.dontRunIfOutOfFuel || cooking.item.GetData<FloatItemData>(DataEntryKey.Fuel).Value > 0f))
                    return true;
            return false;
        }

        /// <summary>
        /// Finds the plume by name under the item, or builds it when makeIfMissing is set; stopping
        /// smoke never creates a plume.
        /// </summary>
        private static ParticleSystem SmokeOf(ItemCooking cooking, bool makeIfMissing)
        {
            var child = cooking.transform.Find(SunSmokeName);
            if (child != null || !makeIfMissing)
                return child != null ? child.GetComponent<ParticleSystem>() : null;
            var itemParticles = cooking.item != null ? cooking.item.particles : null;
            var template = itemParticles != null && itemParticles.smoke != null ? itemParticles.smoke : SmokeTemplate();
            if (template == null)
                return null;
            var smoke = Object.Instantiate(template, cooking.transform);
            smoke.name = SunSmokeName;
            // The item's own smoke keeps its world pose, while a borrowed template brings its
            // local offsets relative to its own prefab.
            if (template.transform.IsChildOf(cooking.transform))
                smoke.transform.SetPositionAndRotation(template.transform.position, template.transform.rotation);
            else
            {
                smoke.transform.localPosition = template.transform.localPosition;
                smoke.transform.localRotation = template.transform.localRotation;
            }
            // The clone starts silent until SunSmokeOn plays it.
            smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Thicken(smoke);
            return smoke;
        }

        /// A bigger and more numerous plume, so that it is noticeable.
        private static void Thicken(ParticleSystem smoke)
        {
            var main = smoke.main;
            main.startSizeMultiplier *= 1.6f;
            main.startLifetimeMultiplier *= 1.3f;
            main.maxParticles = Mathf.Max(main.maxParticles, 2000);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.32f, 0.3f, 0.3f, 1f), new Color(0.48f, 0.47f, 0.47f, 1f));

            var emission = smoke.emission;
            emission.rateOverTimeMultiplier *= 3f;
        }

        /// Another item's smoke, borrowed as a template; a backpack's is preferred.
        internal static ParticleSystem SmokeTemplate()
        {
            // When nothing is found, the cached null makes the database scan run again on every
            // call.
            if (smokeTemplate != null)
                return smokeTemplate;
            ParticleSystem fallback = null;
            foreach (var item in SingletonAsset<ItemDatabase>.Instance.itemLookup.Values)
            {
                var particles = item != null ? item.GetComponent<ItemParticles>() : null;
                if (particles == null || particles.smoke == null)
                    continue;
                if (item is Backpack)
                    return smokeTemplate = particles.smoke;
                fallback ??= particles.smoke;
            }
            return smokeTemplate = fallback;
        }

        private static string NameOf(Item item) => item.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName) ? item.UIData.itemName : item.name;

        [HarmonyPatch(typeof(ItemCooking), "SyncCookingStateRPC")]
        private static class SunSmoke
        {
            /// <summary>
            /// Returning false keeps the original handler from ever receiving the extra states; all
            /// other states pass through unchanged.
            /// </summary>
            private static bool Prefix(ItemCooking __instance, ItemCooking.NetworkedCooking newState)
            {
                if (newState == SunCrumbles)
                {
                    ShowCrumbling(__instance);
                    return false;
                }
                if (newState != SunSmokeOn && newState != SunSmokeOff)
                    return true;
                var smoke = SmokeOf(__instance, newState == SunSmokeOn);
                if (smoke != null)
                {
                    if (newState == SunSmokeOn)
                        smoke.Play(true);
                    else
                        smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                return false;
            }
        }
    }

}
