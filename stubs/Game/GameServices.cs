// Stand-in for the game's services and shared helpers: GameHandler (service lookup and where
// the run is), NextLevelService (today's level), MapBaker (the list of level scenes) and
// GameUtils (networked spawns and timed collision ignores). Only what src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class GameHandler : MonoBehaviour
{
    private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    // Whether scouts have left the beach of the current run.
    public static bool PlayersHaveLeftShore;

    // On an island when a run is under way.
    public static bool IsOnIsland => RunManager.Instance != null;

    // The service of that type, made on first use.
    public static T GetService<T>() where T : class, new()
    {
        if (!services.TryGetValue(typeof(T), out object service))
        {
            service = new T();
            services[typeof(T)] = service;
        }
        return (T)service;
    }
}

public class NextLevelService
{
    // One level a day: the days since 2025-01-01 (UTC), to be taken modulo the level count.
    public int NextLevelIndexOrFallback => (int)(DateTime.UtcNow - new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays;
}

// The level scenes, and the biomes of each as one letter per slot.
public class MapBaker : SingletonAsset<MapBaker>
{
    public string[] ScenePaths =
    {
        "Assets/Scenes/Levels/Level_0.unity",
        "Assets/Scenes/Levels/Level_1.unity",
        "Assets/Scenes/Levels/Level_2.unity",
        "Assets/Scenes/Levels/Level_3.unity",
    };

    public List<string> BiomeIDs = new List<string> { "STAV", "SRAS", "STMV", "SRMS" };

    // The scene name of a level, or empty when there is none.
    public string GetLevel(int levelIndex)
    {
        return ScenePaths != null && levelIndex >= 0 && levelIndex < ScenePaths.Length
            ? Path.GetFileNameWithoutExtension(ScenePaths[levelIndex]) : string.Empty;
    }
}

public class GameUtils : MonoBehaviourPun
{
    public struct IgnoredColliders
    {
        public Collider colliderA;
        public Collider colliderB;
        public float until;
    }

    public static GameUtils instance;

    // Collider pairs set to ignore each other, until their time is up.
    public List<IgnoredColliders> ignoredCollidersCache = new List<IgnoredColliders>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        for (int i = ignoredCollidersCache.Count - 1; i >= 0; i--)
        {
            IgnoredColliders pair = ignoredCollidersCache[i];
            if (Time.time < pair.until)
            {
                continue;
            }
            if (pair.colliderA != null && pair.colliderB != null)
            {
                Physics.IgnoreCollision(pair.colliderA, pair.colliderB, false);
            }
            ignoredCollidersCache.RemoveAt(i);
        }
    }

    // The scout and the item pass through each other for that long.
    public void IgnoreCollisions(Character character, Item item, float time)
    {
        foreach (Collider a in character.GetComponentsInChildren<Collider>())
        {
            foreach (Collider b in item.GetComponentsInChildren<Collider>())
            {
                Physics.IgnoreCollision(a, b, true);
                ignoredCollidersCache.Add(new IgnoredColliders { colliderA = a, colliderB = b, until = Time.time + time });
            }
        }
    }

    public void SpawnResourceAtPositionNetworked(string resourcePath, Vector3 position, RpcTarget target)
    {
        photonView.RPC(nameof(RPC_SpawnResourceAtPosition), target, resourcePath, position);
    }

    [PunRPC]
    public void RPC_SpawnResourceAtPosition(string resourcePath, Vector3 position)
    {
        GameObject prefab = Resources.Load<GameObject>(resourcePath);
        if (prefab != null)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(prefab);
            spawned.transform.position = position;
        }
    }
}
