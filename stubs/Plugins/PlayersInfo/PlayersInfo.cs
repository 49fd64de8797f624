// Stand-in for the Players Info plug-in: only what src/Compat/PlayersInfo.cs reaches by name (its time formatter).
// Plugin.Register() installs it.

using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;

namespace PlayersInfo
{
    [BepInPlugin("com.players.info", "Players Info", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Register() => Chainloader.Load<Plugin>();
    }
}

namespace PlayersInfo.Helpers
{
    public static class AfflictionTimeHelper
    {
        // An affliction's time left: "m:ss", or "h:mm:ss" from an hour. Times past what a TimeSpan
        // holds, and NaN, throw.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string FormatTime(float seconds)
        {
            TimeSpan time = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            return time.TotalHours >= 1
                ? (int)time.TotalHours + ":" + time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00")
                : time.Minutes + ":" + time.Seconds.ToString("00");
        }
    }
}
