// The one fixture: the plug-in started as the start starts it (example/Program.cs), once per test
// process, with the other plug-ins' stand-ins registered first so that their jobs can run too.
// Tests run one at a time: the plug-in's state is static.
using System.Collections.Generic;
using System.Linq;
using Game.Content;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltimateAscent.Tests
{
    internal static class Host
    {
        private static bool started;

        /// <summary>The plug-in loaded into the stand-in game, in its airport.</summary>
        internal static void Start()
        {
            // Each test draws the same random numbers, whatever ran before it.
            Random.InitState(1);
            if (started) return;
            started = true;
            TrueFinalAscent.Plugin.Register();
            EffectPreview.Plugin.Register();
            ItemStats.Plugin.Register();
            PlayersInfo.Plugin.Register();
            StandInGame.Boot();
            StandInGame.LoadPlugin<Plugin>();
        }

        /// <summary>Back to the airport, then a climb at that ascent started at the kiosk, and a few frames.</summary>
        internal static void Climb(int ascent, int frames = 3)
        {
            Start();
            StandInGame.Boot();
            StandInGame.Climb(ascent);
            Frames(frames);
        }

        internal static void Frames(int count = 1) => EngineLoop.RunFrames(count);

        private sealed class Undo(System.Action undo) : System.IDisposable { public void Dispose() => undo(); }

        /// <summary>What won climbs keep (the game's ascent stat and badges, the plug-in's highest ascent), put back once disposed.</summary>
        internal static System.IDisposable KeepProgress()
        {
            Start();
            Zorro.Core.Singleton<AchievementManager>.Instance.GetSteamStatInt(STEAMSTATTYPE.ASCENTS_BEAT, out int stat);
            int[] badges = AchievementManager.ascentBadges.ToArray();
            int saved = Plugin.ExtendedProgress.Value;
            return new Undo(() =>
            {
                Zorro.Core.Singleton<AchievementManager>.Instance.SetSteamStat(STEAMSTATTYPE.ASCENTS_BEAT, stat);
                AchievementManager.ascentBadges.Clear();
                AchievementManager.ascentBadges.UnionWith(badges);
                Plugin.ExtendedProgress.Value = saved;
            });
        }

        /// <summary>The log lines written since the mark.</summary>
        internal static int Mark() => BepInEx.Logging.Logger.Lines.Count;

        internal static List<string> LogSince(int mark) => BepInEx.Logging.Logger.Lines.Skip(mark).ToList();
    }
}
