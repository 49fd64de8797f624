using System.Collections.Generic;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features.Weather;

// Weather phases: while ascent 25 drives the weather, each storm blows on and
// off on a timeline of its own instead of its timer.
//
// The timeline starts at the run's grace start, off first, and each phase
// lasts a time drawn from the zone's own on or off range. The draws come from
// the run's key and the zone's name, and the time from the shared clock, so
// every client sees the same storm at the same moment without a message.
internal static class WeatherPhases
{
    private sealed class Timeline
    {
        internal System.Random dice;
        internal bool on = true;
        internal double begin;
        internal double end;
        internal Vector3 direction = Vector3.forward;
    }

    /// <summary>
    /// One timeline a storm name; only one zone of each name is ever applied, the others are held
    /// calm as doubles.
    /// </summary>
    private static readonly Dictionary<string, Timeline> timelines = new();

    internal static void Reset() => timelines.Clear();

    /// <summary>
    /// The three storms, by their exact names, while ascent 25 drives the weather.
    /// </summary>
    internal static bool Handles(WindChillZone zone)
        => A25_AllWeather.DrivesVanillaWeather && A18_ExtremeWeather.IsStorm(zone);

    // Only reached once the grace has passed, so the grace start is this run's.
    internal static void Apply(WindChillZone zone)
    {
        if (!timelines.TryGetValue(zone.name, out Timeline line))
        {
            // string.GetHashCode differs between processes, so the seed is built by hand.
            int seed = 17;
            foreach (char c in Net.RunKey + zone.name)
                seed = seed * 31 + c;
            line = new Timeline { dice = new System.Random(seed) };
            timelines[zone.name] = line;
        }

        double now = Net.Elapsed(Net.Clock, WeatherGrace.Start);
        while (now >= line.end)
        {
            line.on = !line.on;
            Vector2 range = line.on ? zone.windTimeRangeOn : zone.windTimeRangeOff;
            line.begin = line.end;
            line.end += range.x + line.dice.NextDouble() * (range.y - range.x);
            // Each gust blows its own way, as the zone's own toggle would pick.
            if (line.on)
                line.direction = Quaternion.Euler(0f, (float)(line.dice.NextDouble() * 360.0), 0f) * Vector3.forward;
        }

        zone.windActive = line.on;
        zone.currentWindDirection = line.direction;
        zone.untilSwitch = (float)(line.end - now);
        // A scout who joins mid-gust sees the gust as far along as everyone else.
        zone.hasBeenActiveFor = line.on ? (float)(now - line.begin) : 0f;
    }
}
