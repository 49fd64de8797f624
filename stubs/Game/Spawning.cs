// Stand-ins for the game's loot spawning (Spawner and its kinds, spawn pools, loot tables, spawn
// points): only what src/ uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

// Anything that spawns its things once the map is set up.
public interface ISpawner
{
    /// <summary>
    /// A spawner tries once: it rolls its spawn chance, picks its spots (by weight if asked), and
    /// fills them with prefabs chosen by its mode. The mode is one prefab, a weighted SpawnList, or
    /// a LootData draw from a pool. LootData builds per-pool tables of item id to rarity weight on
    /// the first draw. A draw subtracts weights from a roll below the total, so with Common 100 and
    /// Uncommon 50, a roll of 120 picks the Uncommon item. Draws without repeats share a set of
    /// taken ids, which is cleared when the batch ends. Luggage opens once before spawning, and
    /// BerryBush cuts its spots to a random berry count.
    /// </summary>
    List<PhotonView> TrySpawnItems();
}

// Where an item may spawn; an item's LootData may name several.
[Flags]
public enum SpawnPool
{
    None = 0,
    Backpack = 1 << 0,
    Backpack_Port = 1 << 1,
    Overworld = 1 << 2,
    BerryBushBeach = 1 << 3,
    BerryBushJungle = 1 << 4,
    BirdNest = 1 << 5,
    JungleVine = 1 << 6,
    Coast = 1 << 7,
    Crate = 1 << 8,
    Medic = 1 << 9,
    ShopItemData = 1 << 10,
    Luggage_01 = 1 << 11,
    Luggage_02 = 1 << 12,
    Luggage_03 = 1 << 13,
    Luggage_04 = 1 << 14,
    Luggage_05 = 1 << 15,
    Luggage_Mystical = 1 << 16,
    Luggage_Ancient = 1 << 17,
}

public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
}

// How a scout comes into the world.
public enum SpawnFlavor
{
    Start,
    Respawn,
}

// The loot data on an item: where it spawns and how rare it is; the static tables of all items.
public class LootData : MonoBehaviour
{
    // Per pool: item id to weight.
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;
    public static Dictionary<Rarity, int> RarityWeights = new Dictionary<Rarity, int>
    {
        { Rarity.Common, 100 },
        { Rarity.Uncommon, 50 },
        { Rarity.Rare, 20 },
        { Rarity.Epic, 8 },
        { Rarity.Legendary, 2 },
    };

    public SpawnPool spawnLocations;
    public Rarity Rarity;
    public bool banInSolo;
    public bool excludeFromCustomRunSelection;

    public bool IsValidToSpawn()
    {
        return spawnLocations != SpawnPool.None;
    }

    // Builds the weight tables from every item in the database.
    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        ItemDatabase database = ItemDatabase.Instance;
        if (database == null)
        {
            return;
        }
        foreach (KeyValuePair<ushort, Item> entry in database.itemLookup)
        {
            LootData loot = entry.Value != null ? entry.Value.GetComponent<LootData>() : null;
            if (loot == null)
            {
                continue;
            }
            foreach (SpawnPool pool in Enum.GetValues(typeof(SpawnPool)))
            {
                if (pool == SpawnPool.None || !loot.spawnLocations.HasFlag(pool))
                {
                    continue;
                }
                if (!AllSpawnWeightData.TryGetValue(pool, out Dictionary<ushort, int> table))
                {
                    AllSpawnWeightData[pool] = table = new Dictionary<ushort, int>();
                }
                table[entry.Key] = RarityWeights[loot.Rarity];
            }
        }
    }

    // Items a draw without repeats has already taken, left out of the pool's table.
    private static readonly HashSet<ushort> drawn = new HashSet<ushort>();

    // One item drawn from the pool's table by weight, among those that may spawn in this run.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static GameObject GetRandomItem(SpawnPool spawnPool)
    {
        if (AllSpawnWeightData == null)
        {
            PopulateLootData();
        }
        if (!AllSpawnWeightData.TryGetValue(spawnPool, out Dictionary<ushort, int> stock))
        {
            return null;
        }
        Dictionary<ushort, int> table = new Dictionary<ushort, int>();
        foreach (KeyValuePair<ushort, int> entry in stock)
        {
            if (!drawn.Contains(entry.Key) && ItemDatabase.TryGetItem(entry.Key, out Item valid) && valid != null && valid.IsValidToSpawn())
            {
                table[entry.Key] = entry.Value;
            }
        }
        return table.Count > 0 && ItemDatabase.TryGetItem(Draw(table), out Item item) && item != null ? item.gameObject : null;
    }

    // Each item is one draw of the pool; without repeats, an item drawn is not drawn again.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static List<GameObject> GetRandomItems(SpawnPool spawnPool, int count, bool canRepeat = true)
    {
        List<GameObject> result = new List<GameObject>();
        try
        {
            for (int i = 0; i < count; i++)
            {
                GameObject picked = GetRandomItem(spawnPool);
                if (picked == null)
                {
                    break;
                }
                result.Add(picked);
                if (!canRepeat)
                {
                    drawn.Add(picked.GetComponent<Item>().itemID);
                }
            }
        }
        finally
        {
            drawn.Clear();
        }
        return result;
    }

    private static ushort Draw(Dictionary<ushort, int> table)
    {
        int total = 0;
        foreach (int weight in table.Values)
        {
            total += Mathf.Max(0, weight);
        }
        int roll = Random.Range(0, Mathf.Max(total, 1));
        ushort last = 0;
        foreach (KeyValuePair<ushort, int> entry in table)
        {
            last = entry.Key;
            roll -= Mathf.Max(0, entry.Value);
            if (roll < 0)
            {
                break;
            }
        }
        return last;
    }
}

// A list of prefabs with weights, drawn from by some spawners.
public class SpawnList : MonoBehaviour
{
    [Serializable]
    public class SpawnEntry
    {
        public GameObject prefab;
        public int weight = 1;
    }

    public List<SpawnEntry> items = new List<SpawnEntry>();

    public List<GameObject> GetSpawns(int count, bool canRepeat = true)
    {
        List<SpawnEntry> left = new List<SpawnEntry>(items);
        List<GameObject> result = new List<GameObject>();
        for (int i = 0; i < count && left.Count > 0; i++)
        {
            int total = 0;
            foreach (SpawnEntry entry in left)
            {
                total += Mathf.Max(0, entry.weight);
            }
            int roll = Random.Range(0, Mathf.Max(total, 1));
            SpawnEntry picked = left[left.Count - 1];
            foreach (SpawnEntry entry in left)
            {
                roll -= Mathf.Max(0, entry.weight);
                if (roll < 0)
                {
                    picked = entry;
                    break;
                }
            }
            result.Add(picked.prefab);
            if (!canRepeat)
            {
                left.Remove(picked);
            }
        }
        return result;
    }
}

// Spawns items at its spawn spots, from a pool or a spawn list.
public class Spawner : MonoBehaviourPun, ISpawner
{
    public enum SpawnMode
    {
        None,
        SingleItem,
        ItemsFromPool,
        SpawnList,
    }

    public enum SpawnPointMode
    {
        Normal,
        Weighted,
    }

    [Serializable]
    public class WeightedSpawnPointEntry
    {
        public List<Transform> spawnSpots = new List<Transform>();
        public int weight = 1;
    }

    public SpawnMode spawnMode = SpawnMode.ItemsFromPool;
    public SpawnPointMode spawnPointMode;
    public SpawnPool spawnPool;
    public SpawnList spawns;
    public GameObject prefab;
    public List<Transform> spawnSpots = new List<Transform>();
    public List<WeightedSpawnPointEntry> weightedSpawnSpots = new List<WeightedSpawnPointEntry>();
    public bool spawnOnStart = true;
    public bool canRepeatSpawns = true;
    public int belowAscentRequirement = -1;
    public float baseSpawnChance = 1f;
    public bool _hasTriedToSpawn;
    public bool _hasSuccessfullySpawned;

    public SpawnPool GetSpawnPool()
    {
        return spawnPool;
    }

    // Once only: rolls the spawn chance, then spawns at the spots.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual List<PhotonView> TrySpawnItems()
    {
        if (_hasTriedToSpawn || spawnMode == SpawnMode.None)
        {
            return new List<PhotonView>();
        }
        _hasTriedToSpawn = true;
        if (Random.value > baseSpawnChance)
        {
            return new List<PhotonView>();
        }
        List<PhotonView> spawned = SpawnItems(SpotsToUse());
        _hasSuccessfullySpawned = spawned.Count > 0;
        return spawned;
    }

    private List<Transform> SpotsToUse()
    {
        if (spawnPointMode != SpawnPointMode.Weighted || weightedSpawnSpots.Count == 0)
        {
            return spawnSpots;
        }
        int total = 0;
        foreach (WeightedSpawnPointEntry entry in weightedSpawnSpots)
        {
            total += Mathf.Max(0, entry.weight);
        }
        int roll = Random.Range(0, Mathf.Max(total, 1));
        foreach (WeightedSpawnPointEntry entry in weightedSpawnSpots)
        {
            roll -= Mathf.Max(0, entry.weight);
            if (roll < 0)
            {
                return entry.spawnSpots;
            }
        }
        return weightedSpawnSpots[weightedSpawnSpots.Count - 1].spawnSpots;
    }

    public virtual List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        List<PhotonView> spawned = new List<PhotonView>();
        List<GameObject> picked = GetObjectsToSpawn(spawnSpots.Count, canRepeatSpawns);
        for (int i = 0; i < picked.Count && i < spawnSpots.Count; i++)
        {
            if (picked[i] == null || spawnSpots[i] == null)
            {
                continue;
            }
            // The game spawns items as room objects from the item folder, by the prefab's name.
            GameObject made = PhotonNetwork.InstantiateItemRoom(picked[i].name, spawnSpots[i].position, spawnSpots[i].rotation);
            if (made == null)
            {
                continue;
            }
            made.name = picked[i].name;
            PhotonView view = made.GetComponent<PhotonView>();
            if (view != null)
            {
                spawned.Add(view);
            }
        }
        return spawned;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<GameObject> GetObjectsToSpawn(int spawnCount, bool canRepeat)
    {
        switch (spawnMode)
        {
            case SpawnMode.SingleItem:
                List<GameObject> single = new List<GameObject>();
                for (int i = 0; i < spawnCount; i++)
                {
                    single.Add(prefab);
                }
                return single;
            case SpawnMode.SpawnList:
                return spawns != null ? spawns.GetSpawns(spawnCount, canRepeat) : new List<GameObject>();
            case SpawnMode.ItemsFromPool:
                return LootData.GetRandomItems(spawnPool, spawnCount, canRepeat);
            default:
                return new List<GameObject>();
        }
    }
}

// Spawns one given prefab at its own place.
public class SingleItemSpawner : MonoBehaviour, ISpawner
{
    public GameObject prefab;
    public float baseSpawnChance = 1f;
    public bool isKinematic;
    private bool tried;

    public List<PhotonView> TrySpawnItems()
    {
        List<PhotonView> spawned = new List<PhotonView>();
        if (tried || prefab == null)
        {
            return spawned;
        }
        tried = true;
        if (Random.value <= baseSpawnChance)
        {
            GameObject made = PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation);
            if (made == null)
            {
                return spawned;
            }
            made.name = prefab.name;
            PhotonView view = made.GetComponent<PhotonView>();
            if (view != null)
            {
                spawned.Add(view);
            }
        }
        return spawned;
    }
}

// A suitcase that opens into items.
public class Luggage : Spawner, IInteractibleConstant
{
    public enum LuggageState
    {
        Closed,
        Opening,
        Opened,
    }

    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();

    public LuggageState state;
    public GameObject activateOnOpen;
    // How long interact is held to open it.
    public float openTime = 1f;

    private void Awake()
    {
        ALL_LUGGAGE.Add(this);
    }

    private void OnDestroy()
    {
        ALL_LUGGAGE.Remove(this);
    }

    public void Interact(Character interactor)
    {
    }

    public float GetInteractTime(Character interactor)
    {
        return openTime;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual bool IsConstantlyInteractable(Character interactor)
    {
        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void Interact_CastFinished(Character interactor)
    {
        if (state == LuggageState.Closed)
        {
            OpenLuggageRPC(true);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenLuggageRPC(bool spawnItems)
    {
        if (state == LuggageState.Opened)
        {
            return;
        }
        state = LuggageState.Opened;
        if (activateOnOpen != null)
        {
            activateOnOpen.SetActive(true);
        }
        if (spawnItems)
        {
            TrySpawnItems();
        }
    }
}

// The revive statue: a luggage that brings back the dead.
public class RespawnChest : Luggage
{
    public bool IsInteractible(Character interactor)
    {
        return state == LuggageState.Closed;
    }

    public override bool IsConstantlyInteractable(Character interactor)
    {
        return base.IsConstantlyInteractable(interactor);
    }

    public override void Interact_CastFinished(Character interactor)
    {
        base.Interact_CastFinished(interactor);
    }

    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        return base.SpawnItems(spawnSpots);
    }
}

// A bush (or nest) that grows berries at its spots.
public class BerryBush : Spawner
{
    public Vector2 possibleBerries = new Vector2(1f, 3f);

    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        int count = Mathf.Min(spawnSpots.Count, Random.Range((int)possibleBerries.x, (int)possibleBerries.y + 1));
        return base.SpawnItems(spawnSpots.GetRange(0, count));
    }
}

// A vine that grows berries.
public class BerryVine : Spawner
{
}

// A spawner that places things on the ground around it.
public class GroundPlaceSpawner : Spawner
{
}

// Marks an item spawned by a spawner.
public class SpawnedItemTracker : MonoBehaviour
{
}

// A place where scouts start or respawn.
public class SpawnPoint : MonoBehaviour
{
    public static List<SpawnPoint> allSpawnPoints = new List<SpawnPoint>();

    private void Awake()
    {
        allSpawnPoints.Add(this);
    }

    private void OnDestroy()
    {
        allSpawnPoints.Remove(this);
    }
}

// The trick a clown luggage plays when opened.
public class TrickLuggage : MonoBehaviour
{
    public StatusField statusField;
}

// Turns its object off when a run setting says so.
public class DisableBasedOnRunSettings : MonoBehaviour
{
}
