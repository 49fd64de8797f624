// Stand-in for the game's Player (a scout's inventory), the persistent player data, the reconnect
// records and the campfire quicksave (Peak.Quicksave): only what src/ uses.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Zorro.Core;

public class Player : MonoBehaviour
{
    public const byte BackpackSlotID = 3;
    public const byte HandSlotID = 250;

    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(BackpackSlotID);
    // The slot of an item held without a pocket for it.
    public ItemSlot tempFullSlot = new ItemSlot(HandSlotID);

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID < itemSlots.Length) return itemSlots[slotID];
        if (slotID == BackpackSlotID) return backpackSlot;
        if (slotID == HandSlotID) return tempFullSlot;
        return null;
    }

    // An item taken: a backpack onto the back, anything else into the first empty pocket.
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        ItemDatabase.TryGetItem(itemID, out Item prefab);
        slot = prefab is Backpack ? backpackSlot : System.Array.Find(itemSlots, s => s.IsEmpty());
        if (prefab == null || slot == null || !slot.IsEmpty()) return false;
        slot.SetItem(prefab, instanceData);
        return true;
    }

    public void EmptySlot(Optionable<byte> slot, bool sync)
    {
        if (!slot.IsSome) return;
        ItemSlot itemSlot = GetItemSlot(slot.Value);
        if (itemSlot != null) itemSlot.EmptyOut();
    }
}

public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new CharacterCustomizationData();
}

// Each room player's persistent data, by actor number.
public class PersistentPlayerDataService
{
    private readonly Dictionary<int, PersistentPlayerData> data = new Dictionary<int, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player player)
    {
        if (!data.TryGetValue(player.ActorNumber, out PersistentPlayerData found))
        {
            found = new PersistentPlayerData();
            data[player.ActorNumber] = found;
        }
        return found;
    }
}

// What a scout had when its player left, to give back on reconnecting.
public class ReconnectData
{
    public float[] currentStatuses;
    public int petrify;
    public float extraStamina;
}

public static class ReconnectHandler
{
    private static readonly Dictionary<string, ReconnectData> records = new Dictionary<string, ReconnectData>();
    private static readonly Dictionary<string, float> recordedAt = new Dictionary<string, float>();

    public static void Record(string playerId, ReconnectData data)
    {
        records[playerId] = data;
        recordedAt[playerId] = Time.time;
    }

    public static bool TryGetReconnectData(string playerId, out ReconnectData data, out float savedTime)
    {
        savedTime = recordedAt.TryGetValue(playerId, out float at) ? at : 0f;
        return records.TryGetValue(playerId, out data);
    }
}

public static class CustomTypeRPCSerialization
{
    public static byte[] SerializeReconnectData(ReconnectData data)
    {
        using MemoryStream stream = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            float[] statuses = data.currentStatuses ?? new float[0];
            writer.Write(statuses.Length);
            foreach (float value in statuses) writer.Write(value);
            writer.Write(data.petrify);
            writer.Write(data.extraStamina);
        }
        return stream.ToArray();
    }

    public static ReconnectData DeserializeReconnectData(byte[] bytes)
    {
        using BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
        ReconnectData data = new ReconnectData { currentStatuses = new float[reader.ReadInt32()] };
        for (int i = 0; i < data.currentStatuses.Length; i++) data.currentStatuses[i] = reader.ReadSingle();
        data.petrify = reader.ReadInt32();
        data.extraStamina = reader.ReadSingle();
        return data;
    }
}

namespace Peak
{
    // The campfire quicksave.
    public static class Quicksave
    {
        // True while a run is being loaded from a quicksave rather than started fresh.
        public static bool ShouldUseSaveData;

        public class PlayerRunData
        {
            public byte[] reconnectData;

            public ReconnectData GetReconnectData()
            {
                return CustomTypeRPCSerialization.DeserializeReconnectData(reconnectData);
            }

            // A save of a player's reconnect record; at a campfire the rest heals every status
            // but the curse, in the record itself.
            public static bool TryCreateFromReconnectData(string playerId, bool applyCampfireEffect, out PlayerRunData runData)
            {
                runData = null;
                if (!ReconnectHandler.TryGetReconnectData(playerId, out ReconnectData data, out _)) return false;
                if (applyCampfireEffect && data.currentStatuses != null)
                    for (int i = 0; i < data.currentStatuses.Length; i++)
                        if (i != (int)CharacterAfflictions.STATUSTYPE.Curse) data.currentStatuses[i] = 0f;
                runData = new PlayerRunData { reconnectData = CustomTypeRPCSerialization.SerializeReconnectData(data) };
                return true;
            }
        }
    }
}
