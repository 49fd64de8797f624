using System.IO;
using System.Linq;
using Game.Content;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UltimateAscent.Features;
using UnityEngine;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;

namespace UltimateAscent.Tests
{
    public class MobsTests
    {
        static Character Me => Character.localCharacter;
        static void ClimbMap(int ascent, int map)
        {
            Host.Start();
            try { MapPicker.Picked = map; Host.Climb(ascent); }
            finally { MapPicker.Picked = MapPicker.Today; }
        }
        static void P(string s) => File.AppendAllText("/tmp/t7/probe.txt", s + "\n");

        [Fact]
        public void Probe()
        {
            File.WriteAllText("/tmp/t7/probe.txt", "");
            int mark = Host.Mark();
            ClimbMap(9, 0);
            P("crabs " + Object.FindObjectsByType<BeachCrab>(FindObjectsSortMode.None).Length + " template " + Crabs.Template);
            StandInGame.EnterSegment(1);
            P("snakes " + Snakes.All.Count(s => s != null));
            StandInGame.EnterSegment(2);
            P("goats " + Goats.All.Count(s => s != null));
            foreach (var l in Host.LogSince(mark)) P(l);
            var t0 = System.DateTime.Now;
            EngineLoop.RunFrames(10, 0.1f);
            P("10 frames " + (System.DateTime.Now - t0).TotalMilliseconds);
        }
    }
}
