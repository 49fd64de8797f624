using System.Collections.Generic;
using System.Linq;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// The switches and strength of the mod's creatures (crabs, snakes and mountain goats), and the
/// placement they share: spots on a segment's way are split into the climb itself and the way to
/// it, and the creatures are spread over both, kept apart.
/// </summary>
internal static class NewMobs
{
    internal static RunSettings.SETTINGTYPE CrabsThreat => CustomRunThreats.Threats[0].Setting;
    internal static RunSettings.SETTINGTYPE SnakesThreat => CustomRunThreats.Threats[1].Setting;
    internal static RunSettings.SETTINGTYPE GoatsThreat => CustomRunThreats.Threats[2].Setting;

    /// <summary>In a custom run the threat's own switch, otherwise the host's New Mobs.</summary>
    internal static bool Allowed(RunSettings.SETTINGTYPE threat)
        => RunSettings.IsCustomRun ? RunSettings.GetValue(threat, false) != 0 : HostOptions.NewMobsOn;

    /// <summary>
    /// What the creatures do to a scout is scaled by this: in full from ascent 17, where hazards
    /// are more dangerous, and by half below it and in custom runs.
    /// </summary>
    internal static float Strength => !RunSettings.IsCustomRun && Rules.Enabled(Rules.InjuryHazards) ? 1f : 0.5f;

    /// <summary>Snakes chase a third slower wherever the creatures are half as strong.</summary>
    internal static float SnakeChase => Strength < 1f ? 2f / 3f : 1f;

    /// <summary>How many creatures were found under the map and put back at their spots.</summary>
    internal static int PutBack;

    /// <summary>How far above and below a point the map is looked for.</summary>
    private const float MapReach = 1000f;
    /// <summary>A spot lies on the surface a ray found, so it is looked at from this far above it.</summary>
    private const float SpotLift = 0.1f;
    /// <summary>How far a body may sink into the ground it stands on before it counts as under the map.</summary>
    private const float BodySink = 0.3f;

    /// <summary>Whether a spot on a surface lies under the map.</summary>
    internal static bool UnderTheMap(Vector3 at) => UnderTheMap(at, Vector3.up, false);

    /// <summary>
    /// Whether a point lies under the map: the map's ground is above it, and looking up from it
    /// nothing is seen, so it is inside the ground rather than in a cave or under a ledge, where
    /// the ceiling would be seen. A body (true) is the position of a creature, which may sit a
    /// little into the ground it stands on; a spot lies on a surface.
    /// </summary>
    internal static bool UnderTheMap(Vector3 at, Vector3 up, bool body)
    {
        Vector3 from = at + up * (body ? BodySink : SpotLift);
        // Casts never report a surface seen from behind, nor a collider they start in.
        return Physics.Raycast(from + up * MapReach, -up, MapReach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
            && !Physics.Raycast(from, up, MapReach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// The share of the way whose spots give the height the way starts at, and how much higher
    /// than that the climb begins (more than the ground around the start rises and falls).
    /// </summary>
    private const float StartShare = 0.1f;
    private const float ClimbRise = 10f;

    /// <summary>The climb of the last Split: the height it begins at and the highest spot found.</summary>
    internal static (float, float) LastClimb;
    /// <summary>The last Split's spots on the climb, for the log.</summary>
    internal static string LastClimbSpots = "";
    /// <summary>The heights of the creatures the last Place put on the climb.</summary>
    internal static List<float> LastClimbPlaced = new List<float>();

    /// <summary>Whether a point is on the climb itself of the last Split, rather than on the way to it.</summary>
    internal static bool OnTheClimb(Vector3 at) => at.y >= LastClimb.Item1;

    /// <summary>
    /// Splits the spots found along a way (each with its share of the way, 0 at its start and 1
    /// at its end) into those on the climb and those on the way to it. The climb begins
    /// ClimbRise above the ground where the way starts, the middle height of the spots in its
    /// first tenth (or the lowest spot when none lies there).
    /// </summary>
    internal static void Split(List<(Vector3 At, float Share)> found, out List<(Vector3 At, float Share)> climb,
        out List<(Vector3 At, float Share)> way)
    {
        var heights = found.Where(f => f.Share <= StartShare).Select(f => f.At.y).OrderBy(y => y).ToList();
        if (heights.Count == 0) heights = found.Select(f => f.At.y).OrderBy(y => y).Take(1).ToList();
        float start = heights.Count > 0 ? heights[heights.Count / 2] : 0f;
        LastClimb = (start + ClimbRise, found.Count > 0 ? found.Max(f => f.At.y) : start);
        climb = found.Where(f => OnTheClimb(f.At)).ToList();
        way = found.Where(f => !OnTheClimb(f.At)).ToList();
        LastClimbSpots = $"{climb.Count} of {found.Count} spots from {LastClimb.Item1:F1} up to {LastClimb.Item2:F1} (the way starts at {start:F1})";
    }

    /// <summary>How many of this many creatures go on the climb itself: half of them.</summary>
    internal static int OnClimb(int total) => total / 2;

    /// <summary>
    /// Up to count of the spots, taken in their order, each at least apart from every spot in
    /// taken, which the chosen ones join.
    /// </summary>
    internal static List<Vector3> Spread(List<(Vector3 At, float Share)> found, int count, float apart, List<Vector3> taken)
    {
        var spots = new List<Vector3>();
        foreach (var spot in found)
        {
            if (spots.Count >= count) break;
            if (taken.Any(t => Vector3.Distance(t, spot.At) < apart)) continue;
            spots.Add(spot.At);
            taken.Add(spot.At);
        }
        return spots;
    }

    /// <summary>
    /// Up to max creatures, at least apart: the climb's share on the climb first, then the rest
    /// on the way to it, then whatever the way had no room for back on the climb. onClimb counts
    /// those that ended up on the climb.
    /// </summary>
    internal static List<Vector3> Place(List<(Vector3 At, float Share)> found, int max, float apart, out int onClimb)
    {
        Split(found, out var climb, out var way);
        var taken = new List<Vector3>();
        var placed = Spread(climb, OnClimb(max), apart, taken);
        placed.AddRange(Spread(way, max - placed.Count, apart, taken));
        placed.AddRange(Spread(climb, max - placed.Count, apart, taken));
        LastClimbPlaced = placed.Where(OnTheClimb).Select(p => p.y).ToList();
        onClimb = LastClimbPlaced.Count;
        return placed;
    }
}
