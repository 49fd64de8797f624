/*
 * Weakens the wind of zones named SnowStorm or WindStorm where terrain blocks the sky upwind, for
 * climbers and for loose items, but only while a run is active. For climbers, the ApplyStatus
 * prefix stores the zone and character in static fields. The GetWindIntensityAtPoint postfix then
 * caps its result at the openness around the character's head, and the finalizer clears the fields
 * so unrelated intensity calls are left alone. For items, the game's AddWindForceToItem is
 * replaced by a push scaled by the item's own exposure. Openness comes from a fan of rays cast
 * upwind and is reused briefly: climbers share one set of fields, and items have a dictionary.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateAscent.Features
{
    // In the snow and sand storms, terrain overhead and upwind shelters a
    // climber and loose items from the wind.
    internal static class SnowstormShelter
    {
        /// <summary>
        /// Ray elevations in degrees above the horizon, tried lowest first; a column stops at the
        /// first ray that reaches open sky.
        /// </summary>
        static readonly float[] Elevations = { 6f, 12f, 18f, 25f, 35f };
        /// <summary>
        /// Horizontal offsets in degrees from straight upwind; each gives one column of rays, and
        /// the five columns are averaged.
        /// </summary>
        static readonly float[] Sides = { -20f, -10f, 0f, 10f, 20f };
        /// <summary>
        /// Terrain further than this along a ray counts as open sky.
        /// </summary>
        const float Reach = 60f;
        /// <summary>
        /// A column blocked up to 12 degrees or less gives no shelter, and one blocked up to 25 or
        /// more gives full shelter, with a linear ramp between.
        /// </summary>
        const float ShelterFrom = 12f;
        const float FullShelterFrom = 25f;
        const float LookSeconds = 0.25f;

        // GetWindIntensityAtPoint gets no zone, so the one ApplyStatus is asking
        // for is held here while it runs.
        static WindChillZone storm;
        static Character exposed;

        // The last look is reused for a short while.
        static float lookedAt = float.NegativeInfinity;
        static Vector3 lookedFrom, lookedUpwind;
        static float lookedOpen = 1f;

        /// <summary>
        /// The openness and the game's own intensity from the last climber check; both start at 1.
        /// </summary>
        internal static float LastOpen { get; private set; } = 1f;
        internal static float LastGame { get; private set; } = 1f;

        /// <summary>
        /// The patches that change results do nothing unless the plugin is ready and a run is in
        /// progress.
        /// </summary>
        static bool On { get { return Plugin.Ready && Core.Rules.InRun; } }

        // How open the sky is upwind of a point, 0 fully sheltered, 1 open ground.
        internal static float Openness(Vector3 eye, Vector3 wind)
        {
            // Only the horizontal upwind direction is used; a near-vertical wind leaves nothing to
            // project, so the point counts as fully open.
            Vector3 upwindFlat = Vector3.ProjectOnPlane(-wind, Vector3.up);
            if (upwindFlat.sqrMagnitude < 1e-4f) return 1f;
            upwindFlat.Normalize();
            float shelter = 0f;
            foreach (float side in Sides)
            {
                Vector3 around = Quaternion.AngleAxis(side, Vector3.up) * upwindFlat;
                // blocked keeps the highest elevation in an unbroken run of hits from the lowest
                // ray, so an overhang above open ground doesn't count.
                float blocked = 0f;
                foreach (float elevation in Elevations)
                {
                    float angle = elevation * Mathf.Deg2Rad;
                    Vector3 look = around * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
                    if (!Physics.Raycast(eye, look, Reach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) break;
                    blocked = elevation;
                }
                // Example: a column blocked at 6, 12 and 18 degrees but open at 25 has blocked 18,
                // giving InverseLerp(12, 25, 18) ≈ 0.46 shelter.
                shelter += Mathf.InverseLerp(ShelterFrom, FullShelterFrom, blocked);
            }
            // Two fully blocked columns and three open ones give 1 - 2/5 = 0.6.
            return 1f - shelter / Sides.Length;
        }

        // Looked at again once the head moves, the wind turns or the last look is old.
        static float Look(Character character, Vector3 wind)
        {
            Vector3 eye = character.Head;
            Vector3 upwind = Vector3.ProjectOnPlane(-wind, Vector3.up).normalized;
            // The rays are cast again after 0.25 s, once the head moves more than 1 unit, or once
            // the upwind direction turns by more than about 2.6 degrees (dot 0.999).
            if (Time.time - lookedAt >= LookSeconds
                || (eye - lookedFrom).sqrMagnitude > 1f || Vector3.Dot(upwind, lookedUpwind) < 0.999f)
            {
                lookedAt = Time.time;
                lookedFrom = eye;
                lookedUpwind = upwind;
                lookedOpen = Openness(eye, wind);
            }
            return lookedOpen;
        }

        static bool Shelters(WindChillZone zone)
        {
            return zone != null && (zone.name == "SnowStorm" || zone.name == "WindStorm");
        }

        [HarmonyPatch(typeof(WindChillZone), nameof(WindChillZone.AddWindForceToItem))]
        static class ItemsInShelter
        {
            /// <summary>
            /// Returning false skips the game's push, so the force added here is the only one the
            /// item gets in sheltering zones. Other zones, null items and items without a rigidbody
            /// fall through to the original.
            /// </summary>
            static bool Prefix(WindChillZone __instance, Item item)
            {
                if (!On || !Shelters(__instance) || item == null || item.rig == null) return true;
                float exposure = ItemExposure(__instance, item);
                if (exposure < 0.999f) ItemsSheltered++;
                // Only the watched item has its push count and latest exposure recorded.
                if (item == Watched)
                {
                    WatchedPushes++;
                    WatchedOpen = exposure;
                }
                // Fully sheltered items get no force. With the intensity curve, strength is 0 at
                // windIntensity 0.5 or below and 1 at 1 or above; 0.8 gives (0.8 - 0.5) × 2 = 0.6.
                if (exposure > 0f)
                {
                    // Scaled like the game's own push.
                    float strength = __instance.useIntensityCurve
                        ? Mathf.Clamp01(__instance.windIntensity - 0.5f) * 2f : 1f;
                    // Acceleration mode ignores mass, so heavy and light items are pushed alike.
                    item.rig.AddForce(__instance.currentWindDirection *
                        (__instance.windForce * __instance.windItemFactor * strength * exposure), ForceMode.Acceleration);
                }
                return false;
            }
        }

        // Per item, reused like Look.
        static float ItemOpenness(Item item, Vector3 eye, Vector3 wind)
        {
            int id = item.GetInstanceID();
            Vector3 upwind = Vector3.ProjectOnPlane(-wind, Vector3.up).normalized;
            // Follows the same rule as Look, but each item has its own entry, which lives up to 1
            // s.
            if (itemLooks.TryGetValue(id, out ItemLook seen) && Time.time - seen.at < ItemLookSeconds
                && (eye - seen.from).sqrMagnitude <= 1f && Vector3.Dot(upwind, seen.upwind) >= 0.999f) return seen.open;
            // Past 2048 entries the whole cache is dropped at once, which bounds its size.
            if (itemLooks.Count > 2048) itemLooks.Clear();
            seen = itemLooks[id] = new ItemLook { at = Time.time, from = eye, upwind = upwind, open = Openness(eye, wind) };
            return seen.open;
        }

        /// <summary>
        /// Starts from the game's intensity at the item's centre and caps it by the upwind openness
        /// seen from just above the item. It then scales the result down for a near wall when the
        /// zone uses raycasts.
        /// </summary>
        internal static float ItemExposure(WindChillZone zone, Item item)
        {
            Vector3 center = item.Center();
            float exposure = WindChillZone.GetWindIntensityAtPoint(center, zone.lightVolumeSampleThreshold_lower,
                             zone.lightVolumeSampleThreshold_margin);
            // With no wind at the point the openness rays are skipped.
            if (exposure <= 0f) return 0f;
            exposure = Mathf.Min(exposure, ItemOpenness(item, center + Vector3.up * ItemEyeLift, zone.currentWindDirection));
            // A near wall facing the wind shelters the item.
            if (zone.useRaycast && Physics.Raycast(center, -zone.currentWindDirection, out RaycastHit hit,
                zone.maxRaycastDistance, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                // Distance share (0 at minRaycastDistance, 1 at max) plus how little the wall's
                // normal points downwind. Example: a wall at the min distance whose face points
                // straight downwind gives 0 and blocks the push entirely. A wall halfway along the
                // range, face turned 60 degrees, gives 0.5 + 0.5 = 1, so there is no shelter.
                float open = Mathf.InverseLerp(zone.minRaycastDistance, zone.maxRaycastDistance, hit.distance)
                    + 1f - Mathf.Clamp01(Vector3.Dot(hit.normal, zone.currentWindDirection));
                exposure *= Mathf.Clamp01(open);
            }
            return exposure;
        }

        /// <summary>
        /// One cached item look: when it was taken, from where, for which upwind direction, and the
        /// openness found.
        /// </summary>
        struct ItemLook
        {
            internal float at;
            internal Vector3 from, upwind;
            internal float open;
        }

        /// <summary>
        /// Push counters, and the watched item's last exposure; -1 means no push has been recorded
        /// yet.
        /// </summary>
        internal static int ItemsSheltered, WatchedPushes;
        internal static Item Watched;
        internal static float WatchedOpen = -1f;
        const float ItemLookSeconds = 1f;
        /// <summary>
        /// An item's rays start this far above its centre.
        /// </summary>
        const float ItemEyeLift = 0.3f;
        static readonly Dictionary<int, ItemLook> itemLooks = new Dictionary<int, ItemLook>();

        [HarmonyPatch(typeof(WindChillZone), nameof(WindChillZone.ApplyStatus))]
        static class Asking
        {
            /// <summary>
            /// Running first among prefixes means the fields are already set if a later prefix
            /// reaches GetWindIntensityAtPoint. Other zones clear both fields, so the postfix
            /// ignores them.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(WindChillZone __instance, Character character)
            {
                bool shelters = Shelters(__instance);
                storm = shelters ? __instance : null;
                exposed = shelters ? character : null;
            }

            /// <summary>
            /// Harmony runs this even when ApplyStatus throws, so the fields never leak into later
            /// intensity calls; returning the exception rethrows it unchanged.
            /// </summary>
            static System.Exception Finalizer(System.Exception __exception)
            {
                storm = null;
                exposed = null;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(WindChillZone), nameof(WindChillZone.GetWindIntensityAtPoint))]
        static class LandShelters
        {
            /// <summary>
            /// The cap applies only during a sheltering zone's ApplyStatus, and only when the game
            /// found some wind; game intensity 0.9 with openness 0.4 gives 0.4.
            /// </summary>
            static void Postfix(ref float __result)
            {
                if (storm == null || exposed == null || __result <= 0f || !On) return;
                LastGame = __result;
                LastOpen = Look(exposed, storm.currentWindDirection);
                __result = Mathf.Min(__result, LastOpen);
            }
        }
    }
}
