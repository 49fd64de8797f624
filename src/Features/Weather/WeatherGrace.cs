using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features.Weather;

// Weather grace: when a run starts, the first 30 seconds are weather-free,
// for everyone.
//
// The host only takes the start time once the local scout is really on the
// mountain with the run under way, or, when nobody gets there, after a minute
// and a half of run. The start time is shared through the room, so a client
// who joins mid-grace inherits the host's start time, and neither waits out a
// grace the room is already past nor is weathered on sooner.
internal static class WeatherGrace
{
    /// <summary>
    /// The host writes { run, start } under this key and clients read it back; both sides must use
    /// the same key.
    /// </summary>
    private const string RoomKey = "UA.grace";
    private const double Seconds = 30.0;

    private static string run;
    private static double start;
    private static bool known;

    /// <summary>The clock at which the grace started; this run's once Blocking is false.</summary>
    internal static double Start => start;

    /// <summary>
    /// start is left as it is; clearing known is enough, because Blocking and Tick check known
    /// before using start.
    /// </summary>
    internal static void Reset()
    {
        run = null;
        known = false;
    }

    // Clients take the host's start time from the room; until a start time is
    // known for the current run, the weather stays calm.
    internal static bool Blocking
    {
        get
        {
            // With the rule off, the weather is never held back.
            if (!Rules.Enabled(25))
                return false;
            string runKey = Net.RunKey;
            if (!Rules.IsHost)
                Receive();
            // No start time yet, no run key, or a start time from another run all keep the weather
            // calm.
            if (!known || runKey == null || run != runKey)
                return true;

            // For example, a start time at clock 100 blocks until the clock passes 130.
            return Net.Elapsed(Net.Clock, start) < Seconds;
        }
    }

    // Host only: keep an eye on the arriving player until both the mountain and
    // the run are under way, then record the start time.
    internal static void Tick()
    {
        if (!Rules.Enabled(25) || !Rules.IsHost)
            return;
        string runKey = Net.RunKey;
        // The grace is already running for this room, or not yet.
        if (runKey == null || known && run == runKey || !ScoutsAreAwake())
            return;

        run = runKey;
        start = Net.Clock;
        known = true;
        // Local state is set first, so the host never needs to read the room back.
        Net.SetRoom(RoomKey, new object[] { run, start });
        Plugin.Log.LogInfo("Ascent 25: the 30-second weather grace has started.");
    }

    private static void Receive()
    {
        // Everything from the message is checked before it is believed.
        if (Net.GetRoom(RoomKey) is not object[] value || value.Length != 2
            || value[0] is not string runKey || value[1] is not double clock || !Net.Finite(clock))
            return;

        run = runKey;
        start = clock;
        known = true;
    }

    // The mountain, and the run under way: a loading screen, the airport and
    // a fresh spawn all hold the grace back. Once a minute and a half of run has
    // passed the timer counts anyway.
    private static bool ScoutsAreAwake()
    {
        if (LoadingScreenHandler.loading || RunManager.Instance == null
            || !RunManager.Instance.runStarted || !MapHandler.ExistsAndInitialized)
            return false;

        Character player = Character.localCharacter;
        if (player != null && player.data != null && !player.inAirport && !player.warping
            && player.data.passedOutOnTheBeach <= 0f)
            return true;

        // Fallback so that a run where the local player never settles still starts its grace after
        // 90 seconds.
        return RunManager.Instance.TimeSinceRunStarted > 90f;
    }

    // Called in place of a storm zone's own work. A calm zone is skipped
    // outright, as if it were standing outside its own bounds.
    internal static bool Suppress(WindChillZone zone)
    {
        if (zone == null || !Blocking)
            return false;

        Calm(zone);
        return true;
    }

    internal static void Calm(WindChillZone zone)
    {
        zone.windActive = false;
        zone.localCharacterInsideBounds = false;
        zone.observedCharacterInsideBounds = false;
        zone.windPlayerFactor = 0f;
        zone.windIntensity = 0f;
        zone.hasBeenActiveFor = 0f;
        zone.currentForceMult = 0f;
        zone.StormProgress = 0f;
        zone.timeUntilStorm = 0f;
        zone.untilSwitch = 0f;
        zone.timeUntilNextWind = 1f;

        // Logs only on frames whose count is a multiple of 600, to keep the log quiet.
        if (Time.frameCount % 600 == 0)
            Plugin.Debug($"Ascent 25: keeping {zone.name} calm.");
    }
}
