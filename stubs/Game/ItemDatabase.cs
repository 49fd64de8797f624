// Stand-in for the game's item database (every item prefab, by id and by name): only what src/ uses.
using System.Collections.Generic;
using Zorro.Core;

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new List<Item>();
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = null;
        ItemDatabase database = Instance;
        return database != null && database.itemLookup.TryGetValue(itemID, out item);
    }

    // By the prefab's object name.
    public static bool TryGetItem(string prefabName, out Item item)
    {
        item = null;
        ItemDatabase database = Instance;
        if (database == null) return false;
        foreach (Item candidate in database.itemLookup.Values)
            if (candidate != null && candidate.gameObject.name == prefabName)
            {
                item = candidate;
                return true;
            }
        return false;
    }
}
