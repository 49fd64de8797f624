using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Compat;

// True Final Ascent (TFA). Everything read from it is found by name through reflection, so a
// missing part switches the matching feature off instead of breaking this mod.
internal static class Tfa
{
    // The mod's GUID, as TFA ships it.
    internal const string Guid = "com.CptPICHU.peak.truefinalascent";

    private const string Ns = "TrueFinalAscent.";

    private static bool? present;
    private static bool broken;

    private static Assembly assembly;
    private static PropertyInfo finalAscentActive;
    private static MethodInfo placeCurrent;
    private static MethodInfo placeInRun;
    private static PropertyInfo apocalypseActive;
    private static PropertyInfo weatherApplied;

    private static PropertyInfo modWeatherApplied;
    private static PropertyInfo iceFogDrawing;
    private static MethodInfo terrainComeBack;
    private static bool terrainFailed;
    private static MethodInfo coldNightReached;
    private static PropertyInfo mildNights;

    // TFA's second circuit. The stage members are needed all together; a miss in any of them
    // switches the stage reading off.
    private static PropertyInfo chainBuild;
    private static PropertyInfo currentStage;
    private static MethodInfo allStages;
    private static FieldInfo stageKind;

    private static FieldInfo stageRoot;
    private static FieldInfo stageTerrain;
    private static FieldInfo stageCampfire;
    private static FieldInfo stageOrdinal;
    private static PropertyInfo stageExit;

    private static PropertyInfo summitKeeper;

    private static PropertyInfo restPaused;
    private static MethodInfo restSpares;

    private static MethodInfo sunLineCheck;
    private static Func<Transform, bool> builderWall;
    private static Func<Character, float> sizeOf;

    internal static bool Present
    {
        get
        {
            // The result is stored on first read, false included, so Bind runs at most once; when
            // the GUID is not among the loaded plugins, Bind is never called.
            return present
                ?? (present = Chainloader.PluginInfos.ContainsKey(Guid) && Bind()).Value;
        }
    }

    private static bool Bind()
    {
        try
        {
            var finalAscent = AccessTools.TypeByName(Ns + "FinalAscent");
            var place = AccessTools.TypeByName(Ns + "FinalAscentPlace");
            var apocalypse = AccessTools.TypeByName(Ns + "FinalAscentApocalypse");
            var builder = AccessTools.TypeByName(Ns + "FinalAscentBuilder");
            var weather = AccessTools.TypeByName(Ns + "FinalAscentWeather");
            finalAscentActive = AccessTools.Property(finalAscent, "Active");
            placeCurrent = AccessTools.Method(place, "Current");
            placeInRun = AccessTools.Method(place, "InRun");
            apocalypseActive = AccessTools.Property(apocalypse, "Active");
            weatherApplied = AccessTools.Property(weather, "Applied");

            modWeatherApplied = weather == null ? null : AccessTools.Property(weather, "AppliedApi");
            iceFogDrawing = AccessTools.Property(
                AccessTools.TypeByName(Ns + "FinalAscentIceFog"), "Drawing");
            var terrain = AccessTools.TypeByName(Ns + "FinalAscentTerrainRandomiser");
            terrainComeBack = terrain == null ? null : AccessTools.Method(terrain, "ComeBack");
            var coldNight = AccessTools.TypeByName(Ns + "FinalAscentColdNight");
            coldNightReached = coldNight == null ? null : AccessTools.Method(coldNight, "Reached",
                new[] { typeof(MountainProgressHandler) });
            var modBiomes = AccessTools.TypeByName(Ns + "FinalAscentModBiomes");
            mildNights = modBiomes == null ? null : AccessTools.Property(modBiomes, "MildNights");

            var segments = AccessTools.TypeByName(Ns + "FinalAscentSegments");
            var stage = AccessTools.TypeByName(Ns + "FinalAscentStage");
            chainBuild = builder == null ? null : AccessTools.Property(builder, "ChainBuild");
            summitKeeper = builder == null ? null : AccessTools.Property(builder, "SummitKeeper");
            currentStage = segments == null ? null : AccessTools.Property(segments, "CurrentStage");
            allStages = segments == null ? null : AccessTools.Method(segments, "AllStages");
            if (stage != null)
            {
                stageKind = AccessTools.Field(stage, "Kind");
                stageRoot = AccessTools.Field(stage, "Root");
                stageTerrain = AccessTools.Field(stage, "Terrain");
                stageCampfire = AccessTools.Field(stage, "Campfire");
                stageOrdinal = AccessTools.Field(stage, "Ordinal");
                stageExit = AccessTools.Property(stage, "Exit");
            }

            // All of it or none: without every stage member the builder reads as inactive.
            if (chainBuild == null || currentStage == null || allStages == null
                || stageKind == null || stageRoot == null || stageTerrain == null
                || stageCampfire == null || stageOrdinal == null || stageExit == null)
            {
                // Only chainBuild is cleared, but BuilderActive tests it and every stage reader
                // goes through BuilderActive, so a null stage member is never touched.
                chainBuild = null;
            }

            var restPause = AccessTools.TypeByName(Ns + "FinalAscentRestPause");
            restPaused = restPause == null ? null : AccessTools.Property(restPause, "Paused");
            restSpares = restPause == null ? null : AccessTools.Method(restPause, "Spares", new[] { typeof(Character) });
            var sunShelter = AccessTools.TypeByName(Ns + "FinalAscentSunShelter");
            sunLineCheck = sunShelter == null ? null : AccessTools.Method(sunShelter, "LineCheck");
            var wall = builder == null ? null
                : AccessTools.Method(builder, "IsFogWall", new[] { typeof(Transform) });
            // With throwOnBindFailure false, a signature that does not match gives null instead of
            // an exception, and the wall check stays off.
            builderWall = wall == null ? null : Delegate.CreateDelegate(typeof(Func<Transform, bool>), wall, false) as Func<Transform, bool>;
            var size = AccessTools.Method(AccessTools.TypeByName(Ns + "FinalAscentSizeRange"), "Of",
                new[] { typeof(Character) });
            sizeOf = size == null ? null : Delegate.CreateDelegate(typeof(Func<Character, float>), size, false) as Func<Character, float>;

            // The optional parts above may be missing; these are required.
            if (finalAscent == null || finalAscentActive == null || placeCurrent == null
                || placeInRun == null || apocalypseActive == null || weatherApplied == null)
            {
                Plugin.Log.LogWarning(
                    "True Final Ascent was found, but not the parts Ultimate Ascent works with; TFA integration is off.");
                return false;
            }

            // The assembly is set only after a full bind, so Causing, Spawned and Tagged answer
            // false when TFA is absent or its required parts are missing.
            assembly = finalAscent.Assembly;
            Plugin.Log.LogInfo("True Final Ascent integration ready.");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("True Final Ascent integration is off: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// No frame count is negative, so the first read always refreshes.
    /// </summary>
    private static int flagsFrame = -1;
    private static bool finalAscentCached;
    private static bool apocalypseCached;
    private static string weatherCached = "";
    private static string modWeatherCached = "";

    // Once per GameObject: whether it was spawned by TFA. The table holds the key weakly.
    private static ConditionalWeakTable<GameObject, StrongBox<bool>> spawned = new();

    /// <summary>
    /// TFA components of these types do not count as a sign that TFA spawned the object.
    /// </summary>
    private static readonly string[] OnGameObjects =
    {
        Ns + "FinalAscentMandrakeLine",
    };

    private static int builderFrame = -1;
    private static int stagesFrame = -1;
    private static List<Stage> stagesCached = new() { };

    /// <summary>One of TFA's stages, as read from its own stage objects.</summary>
    internal sealed class Stage
    {
        /// <summary>The stage kind, as TFA writes it.</summary>
        internal string Kind;
        internal GameObject Root;

        internal GameObject Terrain;

        internal GameObject Campfire;

        internal GameObject Exit;

        /// <summary>The previous stage's campfire; null on the first.</summary>
        internal GameObject Before;

        internal bool First;
    }

    private static T Guard<T>(Func<T> call, T fallback)
    {
        // After the first error every guarded read returns its fallback without calling TFA;
        // nothing clears broken, Reset included.
        if (broken || !Present)
        {
            return fallback;
        }

        try
        {
            return call();
        }
        catch (Exception ex)
        {
            // The hooks call in often; one log line is the whole complaint.
            broken = true;
            // Exceptions from MethodInfo.Invoke arrive wrapped in TargetInvocationException;
            // GetBaseException gives the inner message.
            Plugin.Log.LogWarning(
                "True Final Ascent integration stopped after an error: " + ex.GetBaseException().Message);
            return fallback;
        }
    }

    /// <summary>
    /// Reads TFA's switches once per frame; the answers of one frame are one answer.
    /// </summary>
    private static void RefreshFlags()
    {
        var frame = Time.frameCount;
        if (frame == flagsFrame)
        {
            return;
        }

        flagsFrame = frame;

        // The && stops TFA being queried outside a run.
        finalAscentCached = Rules.InRun && Guard(() => (bool)finalAscentActive.GetValue(null), false);
        // The apocalypse counts only when it is active and the place also reports InRun.
        apocalypseCached = Rules.InRun && Guard(() => (bool)apocalypseActive.GetValue(null) && (bool)placeInRun.Invoke(null, null), false);

        // TFA's own weather is read only while the apocalypse runs; outside it the name is blank
        // even if TFA still reports one.
        weatherCached = apocalypseCached ? Guard(() => weatherApplied.GetValue(null) as string ?? "", "") : "";

        // The mod weather does not depend on the apocalypse, only on the run and on the optional
        // property being bound.
        modWeatherCached = Rules.InRun && modWeatherApplied != null
            ? Guard(() => modWeatherApplied.GetValue(null) as string ?? "", "")
            : "";
    }

    /// <summary>Whether True Final Ascent is running the rest of the way.</summary>
    internal static bool FinalAscentActive
    {
        get
        {
            if (!Present || broken)
            {
                return false;
            }

            RefreshFlags();
            return finalAscentCached;
        }
    }

    /// <summary>Whether its apocalypse is running inside the run.</summary>
    internal static bool ApocalypseActive
    {
        get
        {
            if (!Present || broken)
            {
                return false;
            }

            RefreshFlags();
            return apocalypseCached;
        }
    }

    /// <summary>What it is doing to the weather right now: "" when it is doing nothing, otherwise the name it reports, its own first, then the mod weather.</summary>
    internal static string Weather
    {
        get
        {
            if (!Present || broken)
            {
                return "";
            }

            RefreshFlags();
            // When both are set, TFA's own weather wins over the mod weather.
            return weatherCached.Length > 0 ? weatherCached : modWeatherCached;
        }
    }

    /// <summary>Whether any TFA weather is running.</summary>
    internal static bool WeatherRunning
    {
        get => Weather.Length > 0;
    }

    /// <summary>Whether the mod weather TFA hands out is what is running.</summary>
    internal static bool ModWeatherRunning
    {
        get
        {
            if (!Present || broken)
            {
                return false;
            }

            RefreshFlags();
            return modWeatherCached.Length > 0;
        }
    }

    /// <summary>Whether the running weather is "dark" or "watch".</summary>
    internal static bool ScoutmasterEvent
    {
        get
        {
            var weather = Weather;
            return weather == "dark" || weather == "watch";
        }
    }

    /// <summary>
    /// Whether a method of True Final Ascent's own assembly is on the calling stack, while one of
    /// its weathers is running.
    /// </summary>
    internal static bool Causing
    {
        get
        {
            if (assembly == null)
            {
                return false;
            }

            // Its weather only.
            if (!ApocalypseActive && !ModWeatherRunning)
            {
                return false;
            }

            // Skip 1 leaves out this getter; false skips file and line info.
            var frames = new System.Diagnostics.StackTrace(1, false).GetFrames();
            if (frames == null)
            {
                return false;
            }

            foreach (var frame in frames)
            {
                // A frame may have no method or no declaring type, so both are null-checked.
                var declared = frame.GetMethod()?.DeclaringType;
                if (declared != null && declared.Assembly == assembly)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Whether this object, or one of its parents below a character, was spawned by True Final Ascent. Judged once per object.</summary>
    internal static bool Spawned(Component component)
    {
        if (assembly == null || broken || component == null)
        {
            return false;
        }

        var owner = component.gameObject;
        // The answer is kept until Reset, so components added to the object later do not change
        // it.
        if (spawned.TryGetValue(owner, out var known))
        {
            return known.Value;
        }

        // Walk up the hierarchy, stopping at a character.
        var owned = false;
        // The walk starts at the object itself; if it carries a Character, the answer is false at
        // once, and parents above a character are never looked at.
        for (var step = owner.transform; step != null && !owned; step = step.parent)
        {
            if (step.GetComponent<Character>() != null)
            {
                break;
            }

            foreach (var piece in step.GetComponents<MonoBehaviour>())
            {
                if (piece == null)
                {
                    continue;
                }

                // A view tagged by TFA marks the object whatever assembly its components come
                // from.
                if (piece is PhotonView photonView && Tagged(photonView))
                {
                    owned = true;
                    break;
                }

                // Any other component from TFA's assembly marks it, except the types listed in
                // OnGameObjects.
                if (piece.GetType().Assembly == assembly
                    && Array.IndexOf(OnGameObjects, piece.GetType().FullName) < 0)
                {
                    owned = true;
                    break;
                }
            }
        }

        // Only the object asked about is cached, not the parents walked through.
        spawned.Add(owner, new StrongBox<bool>(owned));
        return owned;
    }

    /// <summary>
    /// Whether a view's instantiation data starts with TFA's spawn tag.
    /// </summary>
    internal static bool Tagged(PhotonView view)
    {
        // This does not go through Guard; the assembly being set stands in for Present.
        if (assembly != null
            && !broken
            && view != null
            && view.InstantiationData is { Length: > 0 } data
            && data[0] is string name)
        {
            // An ordinal compare keeps the match independent of the current culture.
            return name.StartsWith(SpawnTag, StringComparison.Ordinal);
        }

        return false;
    }

    private const string SpawnTag = "FA_";

    /// <summary>
    /// Hands the TerrainRandomiser mod back to True Final Ascent. After one failure it is not tried again.
    /// </summary>
    internal static void LeaveFinalAscent()
    {
        // terrainFailed is separate from broken: a failure here does not stop the other reads, and
        // broken does not stop this one.
        if (terrainFailed || terrainComeBack == null || !Present)
        {
            return;
        }

        try
        {
            terrainComeBack.Invoke(null, null);
        }
        catch (Exception ex)
        {
            terrainFailed = true;
            Plugin.Log.LogWarning(
                "Could not hand the TerrainRandomiser mod back to True Final Ascent: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Whether TFA's ice fog is drawing right now.</summary>
    internal static bool IceFogDrawing
    {
        get
        {
            return iceFogDrawing != null && Guard(() => (bool)iceFogDrawing.GetValue(null), false);
        }
    }

    /// <summary>
    /// Which of the run's places the expedition is in, as TFA reports it. False when TFA has
    /// nothing to say — not active, or a place it does not name in our set.
    /// </summary>
    internal static bool TryGetFinalAscentPlace(out Core.Place place)
    {
        // The out value is set before any return, so callers always get a defined place.
        place = Core.Place.Unknown;
        if (!FinalAscentActive)
        {
            return false;
        }

        // A failed call gives null, which falls to default and returns false. Two spellings of the
        // same place map to one value.
        switch (Guard(() => placeCurrent.Invoke(null, null)?.ToString(), null))
        {
            case "Shore":
            case "Kueste":
                place = Core.Place.Shore;
                break;
            case "Tropen":
            case "Tropics":
                place = Core.Place.Tropics;
                break;
            case "Roots":
            case "Wurzeln":
                place = Core.Place.Roots;
                break;
            case "Alpine":
            case "Schnee":
                place = Core.Place.Alpine;
                break;
            case "Mesa":
                place = Core.Place.Mesa;
                break;
            case "Caldera":
                place = Core.Place.Caldera;
                break;
            case "Kiln":
                place = Core.Place.Kiln;
                break;
            case "Gloom":
                place = Core.Place.Gloom;
                break;
            case "Citadel":
                place = Core.Place.Citadel;
                break;
            case "Peak":
                place = Core.Place.Peak;
                break;
            case "Nadir":
                place = Core.Place.Nadir;
                break;
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// The progress point the cold night reads: TFA's answer while it is active, the mountain's own otherwise.
    /// </summary>
    internal static int ColdNightReached(MountainProgressHandler progress)
    {
        // Read first so it can serve as the fallback.
        var own = progress.maxProgressPointReached;
        if (!FinalAscentActive || coldNightReached == null)
        {
            return own;
        }

        // Mild nights count as every point reached.
        if (mildNights != null && Guard(() => (bool)mildNights.GetValue(null), false))
        {
            // int.MaxValue is at least any progress point, so every "reached" comparison passes.
            return int.MaxValue;
        }

        // The unboxing cast throws if TFA returns anything but an int; Guard then turns the whole
        // integration off.
        return Guard(() => (int)coldNightReached.Invoke(null, new object[] { progress }), own);
    }

    internal static bool BuilderActive
    {
        get
        {
            if (chainBuild == null || !Present || broken)
            {
                return false;
            }

            // One read per frame; every caller in that frame gets the same answer.
            if (builderFrame != Time.frameCount)
            {
                builderFrame = Time.frameCount;
                builderCached = Guard(() => (bool)chainBuild.GetValue(null), false);
            }

            return builderCached;
        }
    }

    private static bool builderCached;

    /// <summary>True Final Ascent's stages, ordered by their ordinal, read once per frame.</summary>
    internal static List<Stage> Stages()
    {
        // Each inactive call gets its own empty list, but while active the list is shared for the
        // whole frame, so callers must not change it.
        if (!BuilderActive)
        {
            return new();
        }

        var frame = Time.frameCount;
        if (stagesFrame == frame)
        {
            return stagesCached;
        }

        stagesFrame = frame;

        // An error on any one stage drops all stages for the frame, and Guard turns the
        // integration off.
        stagesCached = Guard(() =>
        {
            var tagged = new List<(int order, Stage stage)>();
            foreach (var raw in (System.Collections.IEnumerable)allStages.Invoke(null, null))
            {
                if (raw == null)
                {
                    continue;
                }

                // The ordinal is used only to sort and is not kept in the Stage.
                tagged.Add(((int)stageOrdinal.GetValue(raw), Read(raw)));
            }

            // List.Sort is unstable; stages with equal ordinals may come out in either order.
            tagged.Sort((a, b) => a.order.CompareTo(b.order));
            var stages = tagged.Select(t => t.stage).ToList();

            // First and Before are set only here, after sorting. For ordinals 3, 1, 2 the order
            // becomes 1, 2, 3, and stage 2's Before is stage 1's campfire.
            for (var i = 0; i < stages.Count; i++)
            {
                stages[i].First = i == 0;
                stages[i].Before = i > 0 ? stages[i - 1].Campfire : null;
            }

            return stages;
        }, new List<Stage>());

        return stagesCached;
    }

    private static Stage Read(object raw)
    {
        // First and Before stay at their defaults here; a null kind becomes "".
        return new Stage
        {
            Kind = stageKind.GetValue(raw)?.ToString() ?? "",
            Root = stageRoot.GetValue(raw) as GameObject,
            Terrain = stageTerrain.GetValue(raw) as GameObject,
            Campfire = stageCampfire.GetValue(raw) as GameObject,
            Exit = stageExit.GetValue(raw) as GameObject,
        };
    }

    internal static Stage CurrentStage
    {
        get
        {
            if (!BuilderActive)
            {
                return null;
            }

            // TFA's current stage, matched to ours by its terrain.
            var raw = Guard(() => currentStage.GetValue(null), null);
            // The match uses object identity, so a terrain missing from this frame's list gives
            // null.
            var terrain = raw == null ? null : Guard(() => stageTerrain.GetValue(raw) as GameObject, null);
            if (terrain == null)
            {
                return null;
            }

            return Stages().FirstOrDefault(s => s.Terrain == terrain);
        }
    }

    /// <summary>TFA builder's summit keeper, as a transform; null when there is none.</summary>
    internal static Transform BuilderSummit
    {
        get
        {
            if (summitKeeper == null || !BuilderActive)
            {
                return null;
            }

            // A keeper that is not a Component reads as no keeper.
            var keeper = Guard(() => summitKeeper.GetValue(null) as UnityEngine.Component, null);
            return keeper == null ? null : keeper.transform;
        }
    }

    /// <summary>The stage a part of the mountain stands in, or null when it stands in none of them.</summary>
    internal static Stage StageOf(UnityEngine.Transform part)
    {
        if (part == null)
        {
            return null;
        }

        var stages = Stages();

        // The terrain's first, then the root's.
        return stages.FirstOrDefault(s => s.Terrain != null && part.IsChildOf(s.Terrain.transform))
            ?? stages.FirstOrDefault(s => s.Root != null && part.IsChildOf(s.Root.transform));
    }

    /// <summary>
    /// Whether TFA's rest pause is holding, while it is active.
    /// </summary>
    internal static bool RestPaused
    {
        get
        {
            // TFA is only queried when the property is bound and the final ascent is active.
            return restPaused != null && FinalAscentActive && Guard(() => (bool)restPaused.GetValue(null), false);
        }
    }

    /// <summary>Whether TFA's rest pause spares this character.</summary>
    internal static bool RestSpares(Character character)
    {
        return restSpares != null && character != null && FinalAscentActive
            && Guard(() => (bool)restSpares.Invoke(null, new object[] { character }), false);
    }

    /// <summary>
    /// The sun probe, as True Final Ascent answers it while active; HelperFunctions' otherwise.
    /// </summary>
    internal static RaycastHit SunLineCheck(Vector3 from, Vector3 to, HelperFunctions.LayerType layer)
    {
        if (sunLineCheck != null && FinalAscentActive)
        {
            // The 0f and QueryTriggerInteraction.Ignore match the fallback call, so both paths
            // probe alike.
            var answer = Guard(() => sunLineCheck.Invoke(null, new object[]
            {
                from, to, layer, 0f, QueryTriggerInteraction.Ignore,
            }), null);
            // A null result, a thrown error or a non-RaycastHit value all fall through to
            // HelperFunctions.
            if (answer is RaycastHit hit)
            {
                return hit;
            }
        }

        return HelperFunctions.LineCheck(from, to, layer, 0f, QueryTriggerInteraction.Ignore);
    }

    /// <summary>Whether this collider is one of the fog walls of True Final Ascent's builder.</summary>
    internal static bool BuilderWall(UnityEngine.Collider collider)
    {
        return builderWall != null && collider != null && BuilderActive
            && Guard(() => builderWall.Invoke(collider.transform), false);
    }

    /// <summary>TFA's size for one character, clamped to 0.1-10; 1 when the mod does not provide it.</summary>
    internal static float SizeOf(Character character)
    {
        if (sizeOf == null || character == null || !Present)
        {
            return 1;
        }

        // For example, a size of 0 becomes 0.1 and 25 becomes 10; the fallback of 1 is already
        // inside the range.
        return Mathf.Clamp(Guard(() => sizeOf.Invoke(character), 1f), 0.1f, 10f);
    }

    /// <summary>
    /// Forgets which objects were judged as spawned by TFA.
    /// </summary>
    internal static void Reset()
    {
        // The table is replaced, so the next Spawned call judges every object afresh.
        spawned = new ConditionalWeakTable<GameObject, StrongBox<bool>>();
    }
}
