using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateAscent.Features;

/// <summary>
/// Needles that a storm's wind tears off the laid-out spruce branches and carries downwind into the
/// scouts and items out in it. The host decides each needle, so every client sees the same ones.
/// </summary>
internal static class WindDebris
{
    private const string Message = "winddebris";
    private const float Every = 1f;      // SnowstormShelter looks at an item's exposure afresh each second
    private const float Reach = 60f;     // as far upwind as SnowstormShelter looks for shelter
    private const float Spread = 20f;    // and its widest bearing either side of the wind

    private static float next;

    internal static void Reset() => next = 0f;

    internal static void Listen() => Net.Handle(Message, args =>
    {
        // Sent by the host to the scout's owner, whose StickIn adds the thorn and tells everyone.
        if (args.Length > 1 && args[0] is int view && args[1] is Vector3 at &&
            PhotonView.Find(view)?.GetComponent<Character>() is { } scout) SpruceNeedles.StickIn(scout, at);
    });

    internal static void Tick()
    {
        if (!Rules.IsHost || Time.time < next) return;
        next = Time.time + Every;
        var branches = GroundItems.Placed.Values.SelectMany(laid => laid).Where(SpruceBranch.IsBranch).ToList();
        if (branches.Count == 0) return;
        foreach (var zone in Object.FindObjectsByType<WindChillZone>(FindObjectsSortMode.None))
        {
            // Only a wind that moves items carries needles, and only while it pushes them: with the
            // intensity curve, SnowstormShelter's push is nothing at 0.5 or less.
            if (!zone.windActive || !zone.windMovesItems || (zone.useIntensityCurve && zone.windIntensity <= 0.5f)) continue;
            var blowing = branches.Where(b => zone.windZoneBounds.Contains(b.transform.position)
                                              && SnowstormShelter.ItemExposure(zone, b) > 0f).ToList();
            if (blowing.Count == 0) continue;
            foreach (var scout in Character.AllCharacters)
            {
                // The scout's exposure as the storm measures it, SnowstormShelter's shelter included.
                if (scout != null && Reaches(zone, blowing, scout, scout.Center, out var hit, out _)
                    && Mathf.Min(WindChillZone.GetWindIntensityAtPoint(scout.Center, zone.lightVolumeSampleThreshold_lower,
                        zone.lightVolumeSampleThreshold_margin), SnowstormShelter.Openness(scout.Head, zone.currentWindDirection)) > 0f)
                    Net.SendTo(scout.photonView.Owner, Message, scout.photonView.ViewID, hit.point);
            }
            foreach (var item in Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
            {
                if (item != null && Reaches(zone, blowing, item, item.Center(), out var hit, out var way)
                    && SnowstormShelter.ItemExposure(zone, item) > 0f)
                    SpruceNeedles.StickInItem(item, hit.point, way);
            }
        }
    }

    // A needle from the first branch upwind within reach flies straight at the target and sticks
    // where it meets it; terrain, a scout or an item in between catches it instead.
    private static bool Reaches(WindChillZone zone, List<Item> blowing, Component target, Vector3 to, out RaycastHit hit, out Vector3 way)
    {
        Vector3 downwind = Vector3.ProjectOnPlane(zone.currentWindDirection, Vector3.up);
        foreach (var branch in blowing)
        {
            Vector3 from = branch.Center();
            way = to - from;
            if (branch == target || way.magnitude > Reach
                || Vector3.Angle(Vector3.ProjectOnPlane(way, Vector3.up), downwind) > Spread) continue;
            hit = Physics.RaycastAll(from, way, way.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider.GetComponentInParent<Item>() != branch).OrderBy(h => h.distance).FirstOrDefault();
            if (hit.collider != null && (hit.collider.GetComponentInParent<Character>() == target
                                         || hit.collider.GetComponentInParent<Item>() == target)) return true;
        }
        hit = default;
        way = default;
        return false;
    }
}
