using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using UltimateAscent.Features.Weather;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Gives every map all three storms. A storm zone the map already has is
    /// woken and placed under the <c>MapHandler</c>; a missing one is created
    /// there. Each zone is then widened to cover the whole mountain.
    /// </summary>
    internal static class A25_AllWeather
    {
        /// One copy of each, whatever the map had.
        private static readonly StormKind[] Kinds = { StormKind.Rain, StormKind.Wind, StormKind.Snow };

        /// Every zone this feature has already widened, so the same one is
        /// never widened twice.
        private static System.Runtime.CompilerServices.ConditionalWeakTable<WindChillZone, Marker> covered = new();

        /// Tags only, for <see cref="covered"/>.
        private sealed class Marker { }

        /// <summary>
        /// Every zone this feature moved under the <c>MapHandler</c>, with its
        /// old parent and state, so each can go back.
        /// </summary>
        private static readonly System.Collections.Generic.List<Detached> detached = new();

        /// <summary>
        /// Zones this feature made. Reset destroys them, they skip Start, and their timing is held
        /// calm unless the weather phases handle them.
        /// </summary>
        private static readonly System.Collections.Generic.List<WindChillZone> created = new();

        /// <summary>
        /// The zones standing in this map: the one it came with where there is
        /// one, a new one where there is not.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<WindChillZone> chosen = new();

        private sealed class Detached
        {
            internal WindChillZone zone;
            internal Transform parent;
            internal bool wasActive;
        }

        /// <summary>
        /// A different handler instance means a new map, and Tick resets for it.
        /// </summary>
        private static MapHandler inspectedMap;
        private static float nextEnsure;

        private static bool On => Rules.Enabled(25);

        /// <summary>Where this feature stands down.</summary>
        internal static bool Excluded => On && Map.Ready && Map.InNadir;

        /// <summary>Whether the place is on the upper mountain.</summary>
        internal static bool UpperMountain(Place place) => place is Place.Caldera or Place.Gloom or Place.Kiln or Place.Citadel or Place.Peak;

        /// <summary>
        /// The feature is on, not excluded here, and no TFA weather is running.
        /// </summary>
        internal static bool DrivesVanillaWeather
            => On && !Excluded && !TfaWeather;

        /// <summary>True while TFA is running this map's weather.</summary>
        private static bool TfaWeather => Tfa.WeatherRunning;

        /// <summary>
        /// The feature drives the weather while TFA's Apocalypse break is active.
        /// </summary>
        internal static bool RunsInApocalypseBreak
            => DrivesVanillaWeather && Tfa.ApocalypseActive;

        /// <summary>True for a zone this feature put there.</summary>
        internal static bool IsCreated(WindChillZone zone) => zone != null && created.Contains(zone);

        /// <summary>
        /// A second zone: one the weather phases handle that is not among the
        /// zones chosen for this map.
        /// </summary>
        private static bool Double(WindChillZone zone)
            => inspectedMap != null && WeatherPhases.Handles(zone) && !chosen.Contains(zone);

        /// <summary>
        /// Stands a zone down, calming it where needed. True when the zone's
        /// own method should be skipped.
        /// </summary>
        internal static bool SuppressZone(WindChillZone zone)
        {
            if (zone == null || !On)
                return false;

            // While TFA runs the weather, only storms are calmed, and not during the Apocalypse
            // break. Other zones keep their own code.
            if (TfaWeather)
            {
                if (Tfa.ApocalypseActive || !A18_ExtremeWeather.IsStorm(zone))
                    return false;
                WeatherGrace.Calm(zone);
                return true;
            }

            // The grace check comes before Double, so a zone WeatherGrace holds is stood down
            // whether or not it is a second zone.
            if (WeatherGrace.Suppress(zone))
                return true;

            // Only one zone of each kind may run. Extra copies are held calm.
            if (Double(zone))
            {
                WeatherGrace.Calm(zone);
                return true;
            }

            if (!Excluded)
                return false;
            WeatherGrace.Calm(zone);
            return true;
        }

        /// <summary>
        /// Widens a zone once so it covers the whole mountain, makes it
        /// slippery, and caps the wind and snow storms' off times.
        /// </summary>
        private static void Cover(WindChillZone zone)
        {
            // A Double zone is never widened. The covered check keeps the per-frame calls from
            // Update cheap after the first.
            if (!DrivesVanillaWeather || zone == null || Double(zone) || covered.TryGetValue(zone, out _))
                return;

            covered.Add(zone, new Marker());
            var bounds = zone.windZoneBounds;
            // Each axis grows by 3000 and is at least 10000. A size of (200, 100, 200) becomes
            // (3200, 3100, 3200), then (10000, 10000, 10000).
            bounds.size = Vector3.Max(
                bounds.size + Vector3.one * 3000f,
                Vector3.one * 10000f);
            Overrides.Set(zone, "windZoneBounds", bounds);

            Overrides.Set(zone, "setSlippy", true);

            if (zone.name is "WindStorm" or "SnowStorm")
            {
                // How long the storm stays off between gusts, in seconds.
                var range = zone.windTimeRangeOff;
                // Both ends can only shrink. An off range of (20, 120) becomes (20, 90).
                Overrides.Set(zone, "windTimeRangeOff", new Vector2(
                    Mathf.Min(range.x, 30f),
                    Mathf.Min(range.y, 90f)));
            }
            Plugin.Log.LogInfo($"Ascent 25: {zone.name} now covers the whole mountain.");
        }

        /// <summary>
        /// Destroys the zones this feature created, puts moved zones back
        /// under their old parents and forgets the current map.
        /// </summary>
        internal static void Reset()
        {
            foreach (var zone in created)
            {
                if (zone != null)
                {
                    // Object.Destroy waits until the end of the frame. Switching the zone off
                    // first stops it acting in the meantime.
                    zone.gameObject.SetActive(false);
                    Object.Destroy(zone.gameObject);
                }
            }
            created.Clear();
            foreach (var move in detached)
            {
                if (move.zone != null && move.parent != null)
                {
                    // World position is kept, so the zone stays where it was on screen.
                    move.zone.transform.SetParent(move.parent, true);
                    move.zone.gameObject.SetActive(move.wasActive);
                }
            }
            detached.Clear();

            chosen.Clear();
            inspectedMap = null;
            nextEnsure = 0f;
            // A fresh table lets zones on the next map be widened again.
            covered = new();
        }

        /// <summary>
        /// Once a second: on the same map, keeps the moved zones awake; on a
        /// new map, resets and sets up one zone of each kind.
        /// </summary>
        internal static void Tick()
        {
            // Unscaled time keeps the one-second check running when the time scale changes or is
            // zero.
            if (!DrivesVanillaWeather || Time.unscaledTime < nextEnsure || !MapHandler.ExistsAndInitialized)
                return;
            nextEnsure = Time.unscaledTime + 1f;

            var map = Zorro.Core.Singleton<MapHandler>.Instance;
            if (inspectedMap == map)
            {
                foreach (var move in detached)
                {
                    // Something else may switch a moved zone off again. It is switched back on
                    // each second.
                    if (move.zone != null && !move.zone.gameObject.activeInHierarchy)
                        move.zone.gameObject.SetActive(true);
                }
                return;
            }

            // New handler: everything made for the last one is gone.
            Reset();

            inspectedMap = map;
            // Reset set nextEnsure to zero, so the next check has to be pushed a second ahead
            // again.
            nextEnsure = Time.unscaledTime + 1f;

            // Passing true includes inactive children, so a switched-off authored zone is still
            // found and woken.
            var existing = map.GetComponentsInChildren<WindChillZone>(true);
            foreach (var kind in Kinds)
            {
                var zoneName = StormFactory.ZoneName(kind);
                // Only the first zone with the name is chosen. Any other with that name counts as
                // a Double.
                var vanilla = System.Array.Find(existing, z => z != null && z.name == zoneName);
                if (vanilla != null)
                {
                    chosen.Add(vanilla);
                    Wake(map, vanilla);
                    continue;
                }
                // A failure for one kind is logged and the other kinds are still set up.
                try
                {
                    var zone = StormFactory.Create(kind, map.transform);
                    if (zone != null)
                    {
                        created.Add(zone);
                        chosen.Add(zone);
                        // Cover runs again now that the zone is in chosen. Before that, Double
                        // could have made Cover skip it.
                        zone.gameObject.SetActive(true);
                        Cover(zone);
                        Plugin.Log.LogInfo($"Ascent 25: this map has no {zoneName}, so one was added.");
                    }
                }
                catch (System.Exception error)
                {
                    Plugin.Log.LogError($"Ascent 25: could not add the {zoneName}: {error}");
                }
            }
        }

        /// <summary>
        /// Wakes a zone the map authored: moves it under the handler, switches
        /// it on and covers the mountain with it.
        /// </summary>
        private static void Wake(MapHandler map, WindChillZone zone)
        {
            // Only a zone that actually moves is recorded, so Reset only reparents zones this
            // feature moved.
            if (zone.transform.parent != map.transform)
            {
                // The old active state is taken before Wake switches the zone on, so Reset can
                // restore it.
                detached.Add(new Detached { zone = zone, parent = zone.transform.parent, wasActive = zone.gameObject.activeSelf });
                zone.transform.SetParent(map.transform, true);
            }
            if (!zone.gameObject.activeSelf)
                zone.gameObject.SetActive(true);
            Cover(zone);
        }

        [HarmonyPatch(typeof(WindChillZone), "Awake")]
        private static class ZoneAwake
        {
            private static void Postfix(WindChillZone __instance)
                => Cover(__instance);
        }

        /// <summary>A zone this feature created skips its own Start.</summary>
        [HarmonyPatch(typeof(WindChillZone), "Start")]
        private static class ZoneStart
        {
            /// <summary>
            /// Returning false skips the zone's own Start for created zones.
            /// </summary>
            private static bool Prefix(WindChillZone __instance)
                => !IsCreated(__instance);
        }

        [HarmonyPatch(typeof(WindChillZone), "Update")]
        private static class ZoneUpdate
        {
            private static bool Prefix(WindChillZone __instance)
            {
                Cover(__instance);
                return !SuppressZone(__instance);
            }
        }

        /// <summary>
        /// Answers the time path by hand for suppressed zones, zones the
        /// weather phases handle and zones this feature created.
        /// </summary>
        [HarmonyPatch(typeof(WindChillZone), "HandleTime")]
        private static class ZoneTiming
        {
            private static bool Prefix(WindChillZone __instance)
            {
                if (SuppressZone(__instance))
                    return false;
                if (WeatherPhases.Handles(__instance))
                {
                    // The weather phases set this zone's timing in place of its own timer.
                    WeatherPhases.Apply(__instance);
                    return false;
                }
                if (IsCreated(__instance))
                {
                    // A created zone the phases do not handle stays calm.
                    WeatherGrace.Calm(__instance);
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(WindChillZone), "FixedUpdate")]
        private static class ZonePhysics
        {
            private static bool Prefix(WindChillZone __instance)
            {
                if (SuppressZone(__instance))
                    return false;
                // Unlike HandleTime, FixedUpdate still runs after the phases are applied.
                if (WeatherPhases.Handles(__instance))
                    WeatherPhases.Apply(__instance);
                return true;
            }
        }

        /// <summary>
        /// Keeps TFA's quiet storm from reporting itself hushed while this
        /// feature runs in the Apocalypse break.
        /// </summary>
        [HarmonyPatch]
        private static class TfaHush
        {
            private static MethodBase TargetMethod()
            {
                // When TFA is missing, no lookup is made and the patch target stays null.
                var type = Tfa.Present ? AccessTools.TypeByName("TrueFinalAscent.FinalAscentWindStormQuiet") : null;
                if (type == null)
                    return null;
                return AccessTools.PropertyGetter(type, "Hushed");
            }

            /// <summary>
            /// A null target makes Prepare false, so Harmony skips this patch when TFA or the type
            /// is absent.
            /// </summary>
            private static bool Prepare() => TargetMethod() != null;

            private static void Postfix(ref bool __result)
            {
                // A true result is only ever turned to false, and only in the Apocalypse break.
                if (__result && RunsInApocalypseBreak)
                    __result = false;
            }
        }

        /// <summary>
        /// Stops TFA's storm from hushing the vanilla weather while this
        /// feature runs in the Apocalypse break.
        /// </summary>
        [HarmonyPatch]
        private static class TfaSweep
        {
            private static MethodBase TargetMethod()
            {
                var type = Tfa.Present ? AccessTools.TypeByName("TrueFinalAscent.FinalAscentWindStorm") : null;
                if (type == null)
                    return null;
                return AccessTools.Method(type, "HushVanilla");
            }

            private static bool Prepare() => TargetMethod() != null;

            private static bool Prefix() => !RunsInApocalypseBreak;
        }

        [HarmonyPatch(typeof(WindChillZone), nameof(WindChillZone.RPCA_ToggleWind))]
        private static class ZoneToggle
        {
            /// <summary>
            /// A suppressed or phase-handled zone ignores toggle calls, so a remote toggle cannot
            /// switch it.
            /// </summary>
            private static bool Prefix(WindChillZone __instance)
                => !SuppressZone(__instance)
                    && !WeatherPhases.Handles(__instance);
        }
    }
}
