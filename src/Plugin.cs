/*
 * Loads the mod under BepInEx. Awake binds every setting, makes sure the ascent catalog can be
 * added, then applies each Harmony patch class in this assembly on its own, so a failing class
 * switches off only its rule. After that it creates a hidden runtime object that survives scene
 * loads, starts the feature listeners and hooks scene changes, which go to Rules and RunLifecycle.
 * The static config entries are read across the mod. Several of them invalidate HostOptions or
 * refresh an open boarding pass when changed. Ready becomes true only at the end of a successful
 * Awake.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UltimateAscent.Core;

namespace UltimateAscent;

/// <summary>
/// Soft dependencies only order loading after those plugins when they are installed. The
/// incompatibility entries make BepInEx refuse to load this plugin next to the listed ones.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.CptPICHU.peak.truefinalascent", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.github.boxofbiscuits97.ItemStats", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("OnlyCook.EffectPreview", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.players.info", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("MoreAscents")]
[BepInIncompatibility("13dastardlyascents")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance ID, so all patches here share that owner.
    /// </summary>
    public const string Guid = "UltimateAscent";
    public const string Name = "Ultimate Ascent";
    public const string Version = "1.6.8";

    /// <summary>
    /// Null until Awake assigns it; code that logs before Awake would fail.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;
    internal static Plugin Instance = null!;
    /// <summary>
    /// Stays false if the ascent catalog could not be added, because Awake returns before this is
    /// set.
    /// </summary>
    internal static bool Ready;

    internal static ConfigEntry<bool> UnlockAll = null!;
    internal static ConfigEntry<int> ExtendedProgress = null!;
    internal static ConfigEntry<int> DefaultAscent = null!;
    internal static ConfigEntry<bool> WrapAround = null!;
    internal static ConfigEntry<bool> BoardingPassExtras = null!;
    internal static ConfigEntry<bool> VerboseLogging = null!;
    internal static ConfigEntry<bool> MapBiomes = null!;
    /// <summary>
    /// Indexed by ascent number. Only entries 9 to 25 are bound, and 0 to 8 stay null.
    /// </summary>
    internal static ConfigEntry<bool>[] AscentSwitches = null!;
    internal static ConfigEntry<bool> HotCampfires = null!;
    internal static ConfigEntry<bool> ColdNights = null!;
    internal static ConfigEntry<bool> NewItems = null!;
    internal static ConfigEntry<bool> SixSlotBackpack = null!;
    internal static ConfigEntry<bool> SixSlotBackpackMultiplayer = null!;
    internal static ConfigEntry<bool> Ascent8 = null!;
    internal static ConfigEntry<bool> MoreWildFood = null!;
    internal static ConfigEntry<bool> NewMobs = null!;
    internal static ConfigEntry<bool> EffectIcons = null!;

    private Harmony harmony = null!;

    private void Awake()
    {
        Log             = Logger;
        Instance        = this;
        BindConfig();

        // On failure nothing else starts: no patches, no runtime object, no listeners, and Ready
        // stays false.
        if (!AscentCatalog.EnsureDefault())
        {
            Log.LogError(Name + " is disabled because its ascents could not be added to the game.");
            return;
        }

        harmony = new Harmony(Guid);
        int patched = 0;
        int failed  = 0;

        // Every type in this assembly is scanned, nested patch classes included. Only types with
        // their own HarmonyPatch attribute are processed, since inherited attributes are not
        // looked up.
        foreach (var type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
        {
            if (!(type.GetCustomAttributes(typeof(HarmonyPatch), false).Any()))
            {
                continue;
            }

            try
            {
                // Each class is patched inside its own try, so one exception skips that class
                // alone; patched counts classes, not methods.
                harmony.CreateClassProcessor(type).Patch();
                patched++;
            }
            catch (Exception ex)
            {
                failed++;
                Log.LogError("Patch " + type.FullName + " could not be applied; that rule is off. "
                                 + ex.GetBaseException().Message);
            }
        }

        // DontDestroyOnLoad keeps the Runtime component alive across scene loads, and
        // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
        var runner = new GameObject("UltimateAscentRuntime");
        DontDestroyOnLoad(runner);
        runner.hideFlags = HideFlags.HideAndDontSave;
        runner.AddComponent<Core.Runtime>();

        UltimateAscent.Features.ZombieDagger.Listen();
        UltimateAscent.Features.GloomCrows.Listen();
        UltimateAscent.Features.A22_Episodes.Listen();
        UltimateAscent.Features.SnakeParalysis.Listen();
        UltimateAscent.Features.A17_Hazards.Listen();
        UltimateAscent.Features.ClownFlyTrap.Listen();
        UltimateAscent.Features.WindDebris.Listen();
        UltimateAscent.Features.SpruceNeedles.Listen();
        UltimateAscent.Features.Fixes.HostWarps.Listen();
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
        // The event fires only on later changes, so the scene active at load time is passed to
        // Rules once by hand.
        Rules.OnActiveSceneChanged(SceneManager.GetActiveScene());

        // Set last, after patches, runtime and listeners are in place.
        Ready = true;
        Log.LogInfo(Name + " " + Version + " loaded: ascents 9-25"
                    + " added, " + patched + " patch classes applied"
                    + (failed > 0 ? ", " + failed + " failed." : ".")
                    + (Compat.Tfa.Present ? " True Final Ascent detected." : ""));
    }

    /// <summary>
    /// Redraws the boarding pass only while it is open. An exception is logged as a warning so that
    /// changing a setting never throws out of the config event.
    /// </summary>
    private static void RefreshOpenPass(string setting)
    {
        try
        {
            var pass = GUIManager.instance != null ? GUIManager.instance.boardingPass : null;
            if (pass != null && pass.isOpen)
            {
                pass.UpdateAscent();
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning(setting + ": the open boarding pass could not be refreshed: " + ex.Message);
        }
    }

    /// <summary>
    /// Must run before anything reads the static entries, since they are null until bound. Sections
    /// and keys name the entries in the BepInEx config file, and AcceptableValueRange keeps numeric
    /// values within their bounds.
    /// </summary>
    private void BindConfig()
    {
        // The range −1 to 25 covers Tenderfoot, the game's normal choice of 0 and every ascent.
        DefaultAscent = Config.Bind("Boarding Pass", "Default Ascent", 0,
            new ConfigDescription("The ascent the boarding pass shows when you first open it after arriving "
                                  + "at the airport. -1 = Tenderfoot, 0 = Peak (the game's normal choice, also "
                                  + "leaves True Final Ascent's own start option alone), 1-25 = that ascent. "
                                  + "Values above your highest unlocked ascent pick the highest unlocked one.",
                                  new AcceptableValueRange<int>(-1, 25)));
        WrapAround = Config.Bind("Boarding Pass", "Wrap Around", true,
            "The ascent arrows wrap around: left from Tenderfoot jumps to the end of the list (True Final "
            + "Ascent's FINAL ASCENT if installed, otherwise your highest unlocked ascent), right from the "
            + "end of the list goes back to Tenderfoot.");
        BoardingPassExtras = Config.Bind("Boarding Pass", "Boarding Pass Extras", true,
            "The mod's additions to the boarding pass: the Blind Mode and Hot Mode boxes in its header "
            + "and the map picker on its ascent card. Off: none of them shows, Blind Mode and Hot Mode "
            + "stay off (your ticks are kept for when this is on again) and every climb is on today's "
            + "map. Each player's own; in multiplayer the host's Blind Mode and Hot Mode count for everyone.");
        // Settings that affect only the local display refresh the open pass instead of touching
        // host options.
        BoardingPassExtras.SettingChanged += (_, _) => RefreshOpenPass("Boarding Pass Extras");
        MapBiomes = Config.Bind("Boarding Pass", "Map Biomes", false,
            "The map picker shows each map's biomes after its number, by the first letters of their names: "
            + "MAP 90 (STMC) is Shore, Tropics, Mesa and Caldera (R: Roots, A: Alpine, G: the Gloom). "
            + "Today's map shows its number only. Each player's own.");
        MapBiomes.SettingChanged += (_, _) => RefreshOpenPass("Map Biomes");

        UnlockAll = Config.Bind("Unlocks", "Unlock All Ascents", false,
            "Makes ascents 9-25 selectable on the boarding pass without beating them in order. "
            + "Turning it off again brings back your normal progress.");
        // Goes up to 26 so that beating ascent 25 can be stored as N + 1.
        ExtendedProgress = Config.Bind("Unlocks", "Highest Unlocked Ascent", 0,
            new ConfigDescription("Progress through ascents 9-25, saved by the mod (the game's own Steam stat "
                                  + "stops at ascent 8). Beating ascent N unlocks N+1. 0 means only the "
                                  + "vanilla progress counts.",
                                  new AcceptableValueRange<int>(0, 26)));
        HotCampfires = Config.Bind("Ascents", "Hot Campfires", true,
            "From ascent 17 campfires are extremely hot: anything cooked on a campfire, over lava or by an "
            + "explosion is charred to ruin on the very first cooking cycle. Off: cooking goes as in the "
            + "game on every ascent; the rest of ascent 17 stays (lighting a campfire still takes off only "
            + "10 petrification). Only the host's settings count.");
        // Gameplay settings that the host decides mark HostOptions stale whenever they change.
        HotCampfires.SettingChanged += (_, _) => HostOptions.Invalidate();
        ColdNights = Config.Bind("Ascents", "Cold Nights", true,
            "Nights make you cold: the game's rule from ascent 5, until the third part of the climb "
            + "(harsher from ascent 18, and longer in the Alpine). Off: the night itself no longer makes "
            + "you cold, on every ascent; cold from anything else (storms, snow, water, the Alpine) stays. "
            + "Custom runs keep their own Cold Night setting. Only the host's settings count.");
        ColdNights.SettingChanged += (_, _) => HostOptions.Invalidate();
        Ascent8 = Config.Bind("Ascents", "Ascent 8", true,
            "The game's own ascent 8: from it the flares at the peak no longer call the rescue helicopter, "
            + "and a climb is won only in the Nadir. Off: on every ascent from 8 the flares at the peak "
            + "call the helicopter again, as below ascent 8 (the Nadir can still be visited). "
            + "The other ascents keep their rules. Only the host's settings count.");
        Ascent8.SettingChanged += (_, _) => HostOptions.Invalidate();
        // Length 26 so that an ascent's number is its index.
        AscentSwitches = new ConfigEntry<bool>[26];
        for (int id = 9; id <= 25; id++)
        {
            // Each switch's description starts with the catalog's description of that ascent,
            // followed by the shared note about turning it off.
            AscentSwitches[id] = Config.Bind("Ascents", "Ascent " + id, true,
                AscentCatalog.Description(id) + " Off: this ascent's own rule is left out; "
                + "the other ascents keep theirs (ascent 25 with Ascent 20 off plays without Bing Bong's rule). "
                + "Only the host's settings count.");
            AscentSwitches[id].SettingChanged += (_, _) => HostOptions.Invalidate();
        }
        NewItems = Config.Bind("Items", "New Items", true,
            "The mod's new items spawn in regular runs from ascent 9: the Climbing Chalk, the Lightweight "
            + "Parasol (the Roots parasol), the Auto-Parachute, the Warp Compass, the Toxic Drink, the "
            + "Vanilla Wafers (half of the Scout Cookies), the Cherry Lollipop (half of the Big Lollipops), "
            + "the Torch in suitcases (half as often as the Lantern), the wild Wonderberry, Green "
            + "Clusterberry and Weird Shroom, and the Stones and Sticks on the ground. Off: none of them "
            + "spawns in regular runs; the regular Parasol spawns wherever the Lightweight Parasol would, "
            + "the Scout Cookies and the Big Lollipop keep all their spawns, and Torches hang only in the "
            + "Mesa's Tomb. Custom runs keep their own switches for the items on the Custom Run screen "
            + "(the Cherry Lollipop and the Vanilla Wafers have their own there); the wild foods, Stones "
            + "and Sticks (not on that screen) follow this switch there too. Only the host's settings count.");
        NewItems.SettingChanged += (_, _) => HostOptions.Invalidate();
        SixSlotBackpack = Config.Bind("Items", "Six-Slot Backpack", true,
            "Single-player only, on every ascent: the Backpack holds six items instead of four, with "
            + "four pouches on its sides and its own icon. Off: the game's four-slot Backpack, as in "
            + "multiplayer (where it always is). A change applies to backpacks that appear after it; "
            + "one already in your hands or on your back stays as it is until the next run.");
        SixSlotBackpackMultiplayer = Config.Bind("Items", "Six-Slot Backpack in Multiplayer", false,
            "Multiplayer only, on every ascent: the Backpack lying by the crashed plane at the start of the "
            + "beach is a Six-Slot Backpack (six items, four pouches on its sides, its own icon); every other "
            + "backpack stays the game's four-slot one. Scout's Generosity clones it only for 100 "
            + "petrification, which is death. Only the host's settings count.");
        MoreWildFood = Config.Bind("Items", "More Wild Food in Multiplayer", false,
            "Only in a run that starts with more than one player in the lobby, on every ascent: every "
            + "berry bush, palm, vine and mushroom patch grows half as much food again as the game gives "
            + "it (the extra food lies beside the game's own). It is decided as the run starts: players "
            + "joining later do not bring it, players leaving do not end it; alone in your lobby, or "
            + "solo, the game's amounts. Off: the game's amounts. Only the host's settings count.");
        NewMobs = Config.Bind("Mobs", "New Mobs", true,
            "The mod's new creatures live in regular runs on every ascent: crabs on the beach, snakes in "
            + "the Tropics and mountain goats in the Alps. Below ascent 17 all they do to you is half as "
            + "strong (half the injury, poison and knockback; knocked down or paralysed half as long) and "
            + "snakes chase a third slower. Off: none of them appears (a change mid-climb leaves those "
            + "already out). Custom runs have a switch for each among the Custom Run screen's threats "
            + "instead (on by default), and there they are half as strong. Only the host's settings count.");
        NewMobs.SettingChanged += (_, _) => HostOptions.Invalidate();
        EffectIcons = Config.Bind("Interface", "Effect Icons", true,
            "The icons above the stamina bar for the mod's new effects: the Climbing Chalk's chalked hand "
            + "and a tree snake's paralysis drop (with its time left). Off: neither shows; the effects "
            + "still work. Each player's own.");
        VerboseLogging = Config.Bind("Debug", "Verbose Logging", false,
            "Writes extra diagnostic lines to the BepInEx log.");
    }

    /// <summary>
    /// Rules sees the new scene before RunLifecycle does.
    /// </summary>
    private static void OnActiveSceneChanged(Scene previous, Scene next)
    {
        Rules.OnActiveSceneChanged(next);
        RunLifecycle.OnSceneChanged(next);
    }

    private void OnDestroy()
    {
        // Unhooks the static scene event so it no longer calls into this plugin after it is
        // destroyed.
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
    }

    internal static void Debug(string message)
    {
        // The null check lets calls made before BindConfig be dropped instead of throwing.
        if (VerboseLogging != null && VerboseLogging.Value)
        {
            Log.LogInfo(message);
        }
    }
}
