// Stand-in for the game's run settings (the custom run's options, kept by key and saved to
// disk), its RunManager (the run under way) and GlobalEvents.
// Only what src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public static class RunSettings
{
    public enum SETTINGTYPE
    {
        AirportCheck,
        Ascent_AscentsEnabled,
        ClimbingStamina,
        ClimbingStaminaMultiplier,
        SwitchMiniRunStart,
        ParasolRestrictions,
        NoSunscreen,
        GloomDrowsiness,
        Sun,
        StormRain,
        StormSnow,
        StormWind,
        Tornado,
        Lightningbolts,
        Bees,
        Bees_6,
        Scorps,
        Snake,
        MtnGoats,
        Treacherous,
        BigEruption,
        Traps,
        Hazard_Mimic,
        RandomizeItems,
    }

    public static bool _isCustomRun;
    public static bool isMiniRun;
    public static bool initialized;

    // The items the custom run lets a player switch off ("Item_<name>" settings).
    public static List<Item> ModifiableItemPrefabs = new List<Item>();

    // Value, default and highest value of every setting, by key: the setting's number as text
    // or "Item_<name>".
    private static readonly Dictionary<string, int> values = new Dictionary<string, int>();
    private static readonly Dictionary<string, (int value, int max)> defaults = new Dictionary<string, (int value, int max)>();

    public static bool IsCustomRun => _isCustomRun;

    // A custom run earns no achievements.
    public static bool blockingAchievements => _isCustomRun;

    private static string FilePath => Path.Combine(Application.persistentDataPath, "RunSettings.txt");

    private static string Key(SETTINGTYPE type) => ((int)type).ToString();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Init()
    {
        InitializeDefaultValues();
        InitModifiableItemNames();
        LoadFromDisk();
        initialized = true;
    }

    // Every game setting starts switched on (the item shuffle off), the stepped ones at their
    // first step.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeDefaultValues()
    {
        foreach (SETTINGTYPE type in Enum.GetValues(typeof(SETTINGTYPE)))
        {
            bool stepped = type == SETTINGTYPE.ClimbingStamina || type == SETTINGTYPE.ClimbingStaminaMultiplier
                || type == SETTINGTYPE.SwitchMiniRunStart;
            AddDefaultSetting(type, stepped || type == SETTINGTYPE.RandomizeItems ? 0 : 1, stepped ? 3 : 1);
        }
    }

    // The items of the database, each with its own switch, on by default; the list the Custom Run
    // screen shows holds those that the spawners bring.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitModifiableItemNames()
    {
        ModifiableItemPrefabs = new List<Item>();
        ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
        if (database == null || database.itemLookup == null)
        {
            return;
        }
        foreach (Item item in database.itemLookup.Values)
        {
            if (item != null)
            {
                if (item.TryGetComponent(out LootData loot) && loot.spawnLocations != SpawnPool.None)
                {
                    ModifiableItemPrefabs.Add(item);
                }
                AddDefaultSetting("Item_" + item.gameObject.name, 1, 1);
            }
        }
    }

    public static void AddDefaultSetting(SETTINGTYPE type, int defaultValue, int maxValue)
    {
        AddDefaultSetting(Key(type), defaultValue, maxValue);
    }

    public static void AddDefaultSetting(string key, int defaultValue, int maxValue)
    {
        defaults[key] = (defaultValue, maxValue);
    }

    public static int GetValue(SETTINGTYPE type, bool clampToRange = false)
    {
        return GetValue(Key(type), clampToRange);
    }

    // The stored value, else the default (0 for an unknown key); clamped to 0..max on request.
    public static int GetValue(string key, bool clampToRange)
    {
        defaults.TryGetValue(key, out (int value, int max) range);
        int value = values.TryGetValue(key, out int stored) ? stored : range.value;
        return clampToRange ? Mathf.Clamp(value, 0, range.max) : value;
    }

    public static void SetValue(SETTINGTYPE type, int value)
    {
        values[Key(type)] = value;
    }

    public static bool IsItemEnabled(string itemName)
    {
        return GetValue("Item_" + itemName, false) != 0;
    }

    // key=value lines under the game's data folder.
    public static void SaveToDisk()
    {
        var lines = new List<string>();
        foreach (KeyValuePair<string, int> pair in values)
        {
            lines.Add(pair.Key + "=" + pair.Value);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllLines(FilePath, lines);
    }

    private static void LoadFromDisk()
    {
        if (!File.Exists(FilePath))
        {
            return;
        }
        foreach (string line in File.ReadAllLines(FilePath))
        {
            int split = line.IndexOf('=');
            if (split > 0 && int.TryParse(line.Substring(split + 1), out int value))
            {
                values[line.Substring(0, split)] = value;
            }
        }
    }

    // What the host sends with the island load: the custom flag and every stored value.
    public static byte[] Serialize()
    {
        var writer = new BinarySerializer();
        writer.WriteBool(_isCustomRun);
        writer.WriteInt(values.Count);
        foreach (KeyValuePair<string, int> pair in values)
        {
            writer.WriteString(pair.Key);
            writer.WriteInt(pair.Value);
        }
        return writer.GetBytes();
    }

    public static void Deserialize(byte[] data)
    {
        if (data == null || data.Length == 0)
        {
            return;
        }
        var reader = new BinaryDeserializer(data);
        _isCustomRun = reader.ReadBool();
        int count = reader.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = reader.ReadString();
            values[key] = reader.ReadInt();
        }
    }
}

// The run under way in a level scene: its id and how long it has lasted.
public class RunManager : MonoBehaviour
{
    public static RunManager Instance;

    public Guid RunId = Guid.Empty;
    public bool runStarted;
    public int miniRunStartBiome;
    private float startedAt;

    public float TimeSinceRunStarted => runStarted ? Time.time - startedAt : 0f;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        RunId = Guid.NewGuid();
        runStarted = true;
        startedAt = Time.time;
        if (RunSettings.isMiniRun)
        {
            JumpToMiniRunBiomeWhenReady();
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // A mini run starts at the biome its setting names; the start of the run is moved there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void JumpToMiniRunBiomeWhenReady()
    {
        miniRunStartBiome = RunSettings.GetValue(RunSettings.SETTINGTYPE.SwitchMiniRunStart);
    }
}

public static class GlobalEvents
{
    public static event Action OnSomeoneWonRun;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerSomeoneWonRun()
    {
        OnSomeoneWonRun?.Invoke();
    }
}
