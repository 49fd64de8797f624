// Stand-in for the game's per-item instance data (keyed entries such as uses, fuel, cooked level, backpack contents) and inventory slots: only what src/ uses.
using System;
using System.Collections.Generic;
using Zorro.Core.Serizalization;

public enum DataEntryKey : byte
{
    None = 0,
    CookedAmount = 1,
    ItemUses = 2,
    Uses = 3,
    Fuel = 4,
    TimeHeld = 5,
    ShelfLife = 6,
    // One entry holds a backpack's contents; src/ names it three ways.
    Backpack = 7,
    BackpackItems = Backpack,
    BackpackData = Backpack
}

// Base of every value an item keeps under a DataEntryKey.
public abstract class DataEntryValue
{
    // Called once when the entry is made.
    public virtual void Init()
    {
    }
}

public class IntItemData : DataEntryValue
{
    public int Value;
}

public class FloatItemData : DataEntryValue
{
    public float Value;
}

public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
}

public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        if (data.TryGetValue(key, out DataEntryValue entry) && entry is T typed)
        {
            value = typed;
            return true;
        }
        value = null;
        return false;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        T entry = new T();
        entry.Init();
        data[key] = entry;
        return entry;
    }
}

// One inventory place: the item's prefab and its instance data.
public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID)
    {
        itemSlotID = slotID;
    }

    public bool IsEmpty()
    {
        return prefab == null;
    }

    public void SetItem(Item itemPrefab, ItemInstanceData itemData)
    {
        prefab = itemPrefab;
        data = itemPrefab == null ? null : itemData ?? new ItemInstanceData(Guid.NewGuid());
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }
}

// The slots of an inventory as they travel over the network.
public struct InventorySyncData
{
    public struct SlotData
    {
        public ushort ItemID;
        public ItemInstanceData Data;
    }

    public SlotData[] slots;

    public void Deserialize(BinaryDeserializer deserializer)
    {
        slots = new SlotData[deserializer.ReadByte()];
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i].ItemID = deserializer.ReadUShort();
            slots[i].Data = new ItemInstanceData(new Guid(deserializer.ReadBytes(16)));
        }
    }
}
