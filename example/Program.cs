// The start: does the host's part and no more. The stand-in game boots into its "Airport" scene,
// the loader adds the plug-in's component to a GameObject (its Awake runs as in the engine), the
// kiosk loads a level at the ascent given, and frames run through the stand-in engine loop. The log
// is printed as it is written.
//
//     dotnet run --project example -- <ascent> <frames> [--with-plugins]
//
// --with-plugins registers the other plug-ins' stand-ins first, as when they are installed.
using System;
using System.Linq;
using Game.Content;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        string[] numbers = args.Where(arg => !arg.StartsWith("--")).ToArray();
        int ascent = numbers.Length > 0 ? int.Parse(numbers[0]) : 0;
        int frames = numbers.Length > 1 ? int.Parse(numbers[1]) : 120;
        if (args.Contains("--with-plugins"))
        {
            TrueFinalAscent.Plugin.Register();
            EffectPreview.Plugin.Register();
            ItemStats.Plugin.Register();
            PlayersInfo.Plugin.Register();
        }

        StandInGame.Boot();
        StandInGame.LoadPlugin<UltimateAscent.Plugin>();
        StandInGame.Climb(ascent);
        EngineLoop.RunFrames(frames);
        return 0;
    }
}
