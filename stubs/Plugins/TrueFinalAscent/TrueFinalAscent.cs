// Stand-in for the True Final Ascent plug-in: only what src/Compat/Tfa.cs and src/Features/A25_AllWeather.cs reach by name,
// and the rest islands its builder puts beside the lava rivers (src/Features/CalderaTide.cs finds them by name).
// Its state is plain static properties that a run sets as the plug-in would; Plugin.Register() installs it.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace TrueFinalAscent
{
    [BepInPlugin("com.CptPICHU.peak.truefinalascent", "True Final Ascent", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Register() => Chainloader.Load<Plugin>();

        // While its builder chains, each lava river gets its rest island beside it: a rock out of its
        // channel at the river's place, level with the ground round it.
        private void Update()
        {
            if (!FinalAscentBuilder.ChainBuild) return;
            foreach (Lava river in Object.FindObjectsByType<Lava>(FindObjectsSortMode.None))
            {
                Transform beside = river.transform.parent;
                if (river.name != "River" || beside == null || beside.Find("TFA_CalderaRest") != null) continue;
                var rest = new GameObject("TFA_CalderaRest") { layer = LayerMask.NameToLayer("Terrain") };
                rest.transform.SetParent(beside, false);
                rest.transform.localPosition = new Vector3(river.transform.localPosition.x, -1f, river.transform.localPosition.z);
                rest.AddComponent<BoxCollider>().size = new Vector3(6f, 2f, 6f);
            }
        }
    }

    // Whether the final ascent runs the rest of the way.
    public static class FinalAscent
    {
        public static bool Active { get; set; }
    }

    // Which of the run's places the expedition is in, by name ("Shore", "Tropics", ...); null outside them.
    public static class FinalAscentPlace
    {
        public static string Now { get; set; }

        public static string Current() => Now;

        public static bool InRun() => FinalAscent.Active && Now != null;
    }

    public static class FinalAscentApocalypse
    {
        public static bool Active { get; set; }
    }

    public static class FinalAscentWeather
    {
        // The weather of its own running now, "" for none; and the one it hands out to other mods.
        public static string Applied { get; set; } = "";

        public static string AppliedApi { get; set; } = "";

        // The weather acting on a scout, through the game's own status call.
        public static void Strike(Character character, CharacterAfflictions.STATUSTYPE type, float amount)
            => character.refs.afflictions.AddStatus(type, amount);
    }

    public static class FinalAscentIceFog
    {
        public static bool Drawing { get; set; }
    }

    // Whether the TerrainRandomiser mod is lent out; ComeBack takes it back.
    public static class FinalAscentTerrainRandomiser
    {
        public static bool Lent { get; set; }

        public static void ComeBack() => Lent = false;
    }

    // The cold night counts the stages of its own circuit as the progress points reached.
    public static class FinalAscentColdNight
    {
        public static int Reached(MountainProgressHandler progress)
            => FinalAscentSegments.CurrentStage != null ? FinalAscentSegments.CurrentStage.Ordinal : progress.maxProgressPointReached;
    }

    public static class FinalAscentModBiomes
    {
        public static bool MildNights { get; set; }
    }

    // The stages of its second circuit.
    public static class FinalAscentSegments
    {
        public static readonly List<FinalAscentStage> Stages = new List<FinalAscentStage>();

        public static FinalAscentStage CurrentStage { get; set; }

        public static IEnumerable<FinalAscentStage> AllStages() => Stages;
    }

    public class FinalAscentStage
    {
        public string Kind;
        public GameObject Root;
        public GameObject Terrain;
        public GameObject Campfire;
        public int Ordinal;

        public GameObject Exit { get; set; }
    }

    public static class FinalAscentBuilder
    {
        public static bool ChainBuild { get; set; }

        public static Component SummitKeeper { get; set; }

        public static readonly List<Transform> FogWalls = new List<Transform>();

        public static bool IsFogWall(Transform part) => FogWalls.Exists(wall => wall != null && part.IsChildOf(wall));
    }

    // While paused, the scouts resting at a fire are spared.
    public static class FinalAscentRestPause
    {
        public static bool Paused { get; set; }

        public static readonly List<Character> Resting = new List<Character>();

        public static bool Spares(Character character) => Paused && Resting.Contains(character);
    }

    // The sun probe; its shelters are colliders in the scene, which the game's probe finds.
    public static class FinalAscentSunShelter
    {
        public static RaycastHit LineCheck(Vector3 from, Vector3 to, HelperFunctions.LayerType layer, float radius, QueryTriggerInteraction triggerInteraction)
            => HelperFunctions.LineCheck(from, to, layer, radius, triggerInteraction);
    }

    // A scout's size is its body's scale.
    public static class FinalAscentSizeRange
    {
        public static float Of(Character character) => character.transform.localScale.y;
    }

    public class FinalAscentMandrakeLine : MonoBehaviour
    {
    }

    // Its storm hushes the game's own wind zones.
    public static class FinalAscentWindStorm
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HushVanilla()
        {
            foreach (WindChillZone zone in Object.FindObjectsByType<WindChillZone>(FindObjectsSortMode.None))
            {
                zone.enabled = false;
            }
        }
    }

    // The quiet storm is hushed in the apocalypse's breaks, when none of its weathers runs.
    public static class FinalAscentWindStormQuiet
    {
        public static bool Hushed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => FinalAscentApocalypse.Active && string.IsNullOrEmpty(FinalAscentWeather.Applied);
        }
    }
}
