using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// The zombies share the live scouts out among themselves instead of each
/// picking its own.
/// </summary>
/// <remarks>
/// Only live scouts are chased, one distinct scout per zombie where there are
/// enough, and within <see cref="Reach"/>. A zombie given a scout keeps it for
/// <see cref="AtLeast"/> seconds, and the distance to the scout it already
/// chases counts less (<see cref="Keep"/>), so choices settle instead of
/// flipping.
/// </remarks>
internal static class ZombieTargets
{
    private const float Every = 1f;

    /// <summary>
    /// How soon the share is redone when a zombie with nothing to chase asks.
    /// </summary>
    private const float Urgent = 0.25f;

    /// <summary>
    /// A zombie farther than this from a scout is not given that scout.
    /// </summary>
    internal const float Reach = 100f;

    /// <summary>
    /// The distance to the scout a zombie already chases is weighed by this,
    /// so the choice does not flip from scout to scout.
    /// </summary>
    internal const float Keep = 0.8f;

    /// <summary>
    /// A zombie keeps the scout it was given for at least this many seconds.
    /// </summary>
    internal const float AtLeast = 10f;

    private static readonly Dictionary<MushroomZombie, float> givenAt = new();
    private static float nextAt;
    /// <summary>
    /// Starting far in the past lets the first urgent request share at once.
    /// </summary>
    private static float lastAt = -100f;

    internal static int Shares;

    private static bool On => Rules.Enabled(Rule.GlobalNetwork);

    /// <remarks>
    /// Forgets the timers and every zombie's given scout.
    /// </remarks>
    internal static void Reset()
    {
        // Zero makes the next target search share immediately.
        nextAt = 0f;
        lastAt = -100f;
        givenAt.Clear();
    }

    /// <summary>
    /// Per zombie, the scout index it chases, or -1 for none. Held zombies
    /// keep the scout they chase; the rest take the nearest scout nobody has
    /// within <see cref="Reach"/>, and where none is left, the least chased
    /// one, nearest on a tie.
    /// </summary>
    internal static int[] Share(
        IList<Vector3> zombies, IList<int> chasing,
        IList<Vector3> scouts, IList<bool> held = null)
    {
        var pick = Enumerable.Repeat(-1, zombies.Count).ToArray();
        var chasers = new int[scouts.Count];

        // Held zombies keep the scout they are chasing.
        for (var z = 0; z < zombies.Count; z++)
        {
            if (held != null && z < held.Count && held[z]
                && chasing != null && z < chasing.Count
                && chasing[z] >= 0 && chasing[z] < scouts.Count)
            {
                pick[z] = chasing[z];
                // Held zombies count as chasers, so the greedy pass will not give their scouts to
                // anyone else.
                chasers[chasing[z]]++;
            }
        }

        // Nearest pairs first, each scout to one zombie; then every zombie
        // still without one takes the least chased scout in reach, nearest on
        // a tie.
        float Distance(int z, int s)
        {
            var apart = Vector3.Distance(zombies[z], scouts[s]);
            // A scout already chased at 20 m weighs as 16 m, so another scout at 17 m does not
            // take its place.
            return chasing != null && z < chasing.Count && chasing[z] == s
                ? apart * Keep
                : apart;
        }
        // Reach uses the raw distance, so Keep never extends it.
        bool Reaches(int z, int s) => Vector3.Distance(zombies[z], scouts[s]) <= Reach;
        var pairs = Enumerable.Range(0, zombies.Count)
            .SelectMany(z => Enumerable.Range(0, scouts.Count)
                .Where(s => Reaches(z, s))
                .Select(s => (z, s, Distance(z, s))))
            .OrderBy(p => p.Item3);
        foreach (var (z, s, _) in pairs)
        {
            // In this pass each scout goes to at most one zombie, nearest pair first.
            if (pick[z] >= 0 || chasers[s] > 0) continue;
            pick[z] = s;
            chasers[s] = 1;
        }

        // A zombie with no scout in reach stays at -1. With no scouts at all, every zombie does.
        var unserved = Enumerable.Range(0, zombies.Count)
            .Where(z => pick[z] < 0 && Enumerable.Range(0, scouts.Count).Any(s => Reaches(z, s)))
            .OrderBy(z => Enumerable.Range(0, scouts.Count)
                .Where(s => Reaches(z, s))
                .Min(s => Distance(z, s)))
            .ToList();
        foreach (var z in unserved)
        {
            // First cannot fail here, because unserved only holds zombies with at least one scout
            // in reach.
            var scout = Enumerable.Range(0, scouts.Count)
                .Where(s => Reaches(z, s))
                .OrderBy(s => chasers[s])
                .ThenBy(s => Distance(z, s))
                .First();
            pick[z] = scout;
            chasers[scout]++;
        }
        return pick;
    }

    /// <remarks>
    /// Owned, living zombies that are neither stunned nor exploding.
    /// </remarks>
    private static bool Hunting(MushroomZombie zombie) =>
        zombie != null && zombie.view != null && zombie.view.IsMine
        && zombie.character != null && !zombie.character.data.dead
        && zombie.currentState != MushroomZombie.State.Stunned
        && zombie.currentState != MushroomZombie.State.Exploding;

    private static bool Prey(Character scout) =>
        scout != null && !scout.isBot
        && !scout.data.dead && !scout.data.fullyPassedOut;

    // Replaces the zombie's own target search with the shared one.
    [HarmonyPatch(typeof(MushroomZombie), nameof(MushroomZombie.TryLookForTarget))]
    private static class SharedOut
    {
        private static bool Prefix(MushroomZombie __instance)
        {
            if (!On) return true;
            // && binds tighter than ||. The share runs every second, or after 0.25 s when this
            // zombie has no target. The game's own search never runs while the mod is on.
            if (Time.time >= nextAt || __instance.currentTarget == null && Time.time >= lastAt + Urgent)
            {
                ShareOut();
            }
            return false;
        }
    }

    private static void ShareOut()
    {
        // The timers are set before the manager check, so a missing manager is not retried on
        // every frame.
        lastAt = Time.time;
        nextAt = Time.time + Every;
        var manager = ZombieManager.Instance;
        if (manager == null) return;

        // Each client only shares out the zombies it owns.
        var owned = manager.zombies.Where(Hunting).ToList();
        var scouts = Character.AllCharacters.Where(Prey).ToList();
        if (owned.Count == 0) return;

        // A target that is not a live scout gives -1.
        var chasing = owned
            .Select(z => scouts.IndexOf(z.currentTarget))
            .ToList();
        // One given its scout less than AtLeast ago keeps it.
        var held = owned
            .Select((z, i) => chasing[i] >= 0 && givenAt.TryGetValue(z, out var when)
                && Time.time - when < AtLeast)
            .ToList();
        var pick = Share(
            owned.Select(z => z.character.Center).ToList(),
            chasing,
            scouts.Select(s => s.Center).ToList(),
            held);
        Shares++;
        for (var z = 0; z < owned.Count; z++)
        {
            var scout = pick[z] >= 0 ? scouts[pick[z]] : null;
            // An unchanged target does not reset givenAt, so AtLeast counts from when the scout
            // was first given.
            if (scout == owned[z].currentTarget) continue;
            owned[z].SetCurrentTarget(scout, 0f);
            if (scout != null) givenAt[owned[z]] = Time.time;
        }

        // Drop destroyed zombies, so the map does not hold every one ever met.
        foreach (var gone in givenAt.Keys.Where(z => z == null).ToList())
        {
            givenAt.Remove(gone);
        }
    }
}
