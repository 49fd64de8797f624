// Stand-ins for the game's mountain layout: MapHandler (segments of the map), Segment, Biome,
// MountainProgressHandler, DayNightManager: only what src/ uses.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

// The map's segments in climbing order.
public enum Segment
{
    Beach,
    Tropics,
    Alpine,
    Caldera,
    TheKiln,
    Peak,
    TheAfterlife,
}

// Marks the part of the map that belongs to one biome.
public class Biome : MonoBehaviour
{
    public enum BiomeType
    {
        Shore,
        Tropics,
        Alpine,
        Volcano,
        Peak,
        Mesa,
        Roots,
        Caldera,
        Kiln,
        Gloom,
    }

    public BiomeType biomeType;
}

// The mountain: its segments in climbing order and which one the players are on. InitializeMap
// marks it ready; SpawnCurrentSegment lets the current segment's spawners spawn.
public class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public class MapSegment
    {
        public Biome.BiomeType biome;
        public GameObject segmentParent;
        public GameObject segmentCampfire;
        public GameObject wallNext;
        public GameObject wallPrevious;
    }

    public MapSegment[] segments = new MapSegment[0];
    public int currentSegment;
    public bool inNadir;
    public List<PhotonView> viewsToDestoryIfNotAlreadyWhenSwitchingSegments = new List<PhotonView>();
    private bool initialized;

    public static bool LastSeenCampfireIsSafe;

    public static bool Exists => Instance != null;

    public static bool ExistsAndInitialized => Instance != null && Instance.initialized;

    private void Start()
    {
        InitializeMap();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InitializeMap()
    {
        initialized = true;
    }

    // Spawns what the current segment's spawners hold (the game does this once the segment is reached).
    public List<PhotonView> SpawnCurrentSegment()
    {
        List<PhotonView> spawned = new List<PhotonView>();
        GameObject part = currentSegment < segments.Length ? segments[currentSegment].segmentParent : null;
        if (part == null)
        {
            return spawned;
        }
        foreach (ISpawner spawner in part.GetComponentsInChildren<ISpawner>(true))
        {
            spawned.AddRange(spawner.TrySpawnItems());
        }
        return spawned;
    }

    public Segment GetCurrentSegment()
    {
        return (Segment)currentSegment;
    }

    public Biome.BiomeType GetCurrentBiome()
    {
        return segments[currentSegment].biome;
    }

    public static GameObject GetCampfireRoot(int segment)
    {
        MapHandler map = Instance;
        if (map == null || segment < 0 || segment >= map.segments.Length)
        {
            return null;
        }
        return map.segments[segment].segmentCampfire;
    }
}

// Tracks how far up the mountain the run has come.
public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public int maxProgressPointReached;
}

// The sky's clock: timeOfDay runs from 0 to 24 over dayLengthInMinutes.
public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;

    public float timeOfDay = 9f;
    public float dayStart = 5f;
    public float dayEnd = 21f;
    public float dayLengthInMinutes = 20f;
    public float isDay = 1f;
    public Light sun;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        timeOfDay = Mathf.Repeat(timeOfDay + Time.deltaTime / (dayLengthInMinutes * 60f) * 24f, 24f);
        isDay = timeOfDay >= dayStart && timeOfDay < dayEnd ? 1f : 0f;
        UpdateCycle();
    }

    // Draws the sky at timeOfDay: the sun turns with the hour (overhead at noon) and shines by day,
    // brightest at midday.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateCycle()
    {
        if (sun == null) return;
        sun.transform.rotation = Quaternion.Euler(timeOfDay * 15f - 90f, 0f, 0f);
        bool day = timeOfDay >= dayStart && timeOfDay < dayEnd;
        sun.intensity = day ? 6f * Mathf.Sin(Mathf.InverseLerp(dayStart, dayEnd, timeOfDay) * Mathf.PI) : 0f;
    }

    public string FloatToTimeString(float time)
    {
        int hours = Mathf.FloorToInt(time);
        int minutes = Mathf.FloorToInt((time - hours) * 60f);
        return hours.ToString("00") + ":" + minutes.ToString("00");
    }
}
