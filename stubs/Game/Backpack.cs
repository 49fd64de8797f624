// Stand-in for the game's backpacks (the item, its stored contents, the worn slot, the models that show the contents, and the wheel that opens it): only what src/ uses.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core.Serizalization;

// A backpack item; it keeps its contents in a BackpackData entry.
public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType;
    public int slotCount = 4;
    public GameObject groundMesh;
    public GameObject heldMesh;

    public override void Start()
    {
        base.Start();
        GetData<BackpackData>(DataEntryKey.Backpack);
        ShowMesh();
    }

    // The ground model lies on the ground; the held model shows otherwise.
    public void ShowMesh()
    {
        if (groundMesh != null) groundMesh.SetActive(itemState == ItemState.Ground);
        if (heldMesh != null) heldMesh.SetActive(itemState != ItemState.Ground);
    }

    // Puts an item (by id) into one of the backpack's slots.
    [PunRPC]
    public void RPCAddItemToBackpack(ushort itemID, byte backpackSlotID)
    {
        BackpackData contents = GetData<BackpackData>(DataEntryKey.Backpack);
        if (backpackSlotID >= contents.itemSlots.Length) return;
        ItemDatabase.TryGetItem(itemID, out Item stored);
        contents.itemSlots[backpackSlotID].SetItem(stored, null);
        BackpackVisuals visuals = GetComponent<BackpackVisuals>();
        if (visuals != null) visuals.RefreshVisuals();
    }
}

// The contents of a backpack.
public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots;

    public override void Init()
    {
        if (itemSlots == null) itemSlots = new ItemSlot[4];
        for (byte i = 0; i < itemSlots.Length; i++)
            if (itemSlots[i] == null) itemSlots[i] = new ItemSlot(i);
    }

    public void DeserializeValue(BinaryDeserializer deserializer)
    {
        InventorySyncData sent = default(InventorySyncData);
        sent.Deserialize(deserializer);
        itemSlots = new ItemSlot[sent.slots.Length];
        for (byte i = 0; i < itemSlots.Length; i++)
        {
            itemSlots[i] = new ItemSlot(i);
            ItemDatabase.TryGetItem(sent.slots[i].ItemID, out Item stored);
            itemSlots[i].SetItem(stored, sent.slots[i].Data);
        }
    }
}

// The character's worn-backpack slot.
public class BackpackSlot : ItemSlot
{
    // The kinds of backpack; each name is its prefab's name under "0_Items/".
    public enum BackpackType
    {
        Backpack,
        Jetpack,
        BugVac
    }

    // The kind of the pack worn; back to a plain Backpack once the slot is emptied.
    public BackpackType backpackType => prefab is Backpack pack ? pack.backpackType : BackpackType.Backpack;

    public BackpackSlot(byte slotID) : base(slotID)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetPrefabName()
    {
        return backpackType.ToString();
    }
}

// Points at a backpack: one lying in the world, or one worn by a character.
public class BackpackReference
{
    public enum BackpackType
    {
        Nothing,
        World,
        Worn
    }

    public BackpackType type;
    public PhotonView view;

    public BackpackReference(BackpackType type, PhotonView view)
    {
        this.type = type;
        this.view = view;
    }

    public bool exists
    {
        get { return type != BackpackType.Nothing && view != null; }
    }

    public BackpackData GetData()
    {
        if (!exists) return null;
        if (type == BackpackType.World)
        {
            Item item = view.GetComponent<Item>();
            return item != null ? item.GetData<BackpackData>(DataEntryKey.Backpack) : null;
        }
        Character wearer = view.GetComponent<Character>();
        BackpackSlot slot = wearer != null && wearer.player != null ? wearer.player.backpackSlot : null;
        if (slot == null || slot.IsEmpty()) return null;
        if (!slot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData contents))
            contents = slot.data.RegisterNewEntry<BackpackData>(DataEntryKey.Backpack);
        return contents;
    }
}

// Shows a backpack's contents at its slot anchors.
public abstract class BackpackVisuals : MonoBehaviour
{
    public Transform[] backpackSlots = new Transform[0];
    public BackpackData backpackData;
    private readonly Dictionary<int, GameObject> shown = new Dictionary<int, GameObject>();

    protected abstract BackpackData GetBackpackData();

    // Puts a marker object named after each stored item on its slot's anchor.
    public void RefreshVisuals()
    {
        backpackData = GetBackpackData();
        for (int i = 0; i < 4; i++)
        {
            if (shown.TryGetValue(i, out GameObject old))
            {
                if (old != null) Destroy(old);
                shown.Remove(i);
            }
            ItemSlot slot = backpackData != null && backpackData.itemSlots != null && i < backpackData.itemSlots.Length ? backpackData.itemSlots[i] : null;
            Transform anchor = i < backpackSlots.Length ? backpackSlots[i] : null;
            if (slot == null || slot.IsEmpty() || anchor == null) continue;
            GameObject marker = new GameObject(slot.prefab.gameObject.name);
            marker.transform.SetParent(anchor, false);
            shown[i] = marker;
        }
    }
}

// The contents shown on a backpack item.
public class ItemBackpackVisuals : BackpackVisuals
{
    protected override BackpackData GetBackpackData()
    {
        Item item = GetComponent<Item>();
        return item != null ? item.GetData<BackpackData>(DataEntryKey.Backpack) : null;
    }
}

// The backpack model on a character's back.
public class BackpackOnBackVisuals : BackpackVisuals
{
    public Character character;
    public BackpackSlot.BackpackType backpackType;
    public int slotCount = 4;
    public GameObject view;
    public Renderer[] renderers = new Renderer[0];

    protected override BackpackData GetBackpackData()
    {
        BackpackSlot slot = character != null && character.player != null ? character.player.backpackSlot : null;
        if (slot == null || slot.IsEmpty() || slot.data == null) return null;
        slot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData contents);
        return contents;
    }

    public void InitRenderers()
    {
        renderers = view != null ? view.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
    }

    public void SetViewActive(bool active)
    {
        if (view != null) view.SetActive(active);
    }

    // "<name>'s <backpack>", shown when looking at someone's back.
    public string GetName()
    {
        return LocalizedText.GetText("SOMEONESPACK", true)
            .Replace("@", LocalizedText.GetText("NAME_" + backpackType.ToString().ToUpperInvariant(), true))
            .Replace("#", character != null ? character.characterName : "");
    }
}

// The radial menu that opens a backpack: slice 0 wears it, the others are its slots.
public class BackpackWheel : MonoBehaviour
{
    public BackpackWheelSlice[] slices = new BackpackWheelSlice[0];
    public BackpackSlot.BackpackType backpackType;
    public BackpackReference backpackReference;
    public TextMeshProUGUI chosenItemText;

    public void InitWheel(BackpackReference backpackReference, int slotCount, BackpackSlot.BackpackType backpackType)
    {
        this.backpackReference = backpackReference;
        this.backpackType = backpackType;
        for (int i = 0; i < slices.Length; i++)
        {
            if (slices[i] == null) continue;
            bool used = i <= slotCount;
            slices[i].gameObject.SetActive(used);
            if (used) slices[i].SharedInit(this, new BackpackWheelSlice.SliceData { isBackpackWear = i == 0, slotID = (byte)(i - 1), backpackReference = backpackReference });
        }
    }

    public void Hover(BackpackWheelSlice.SliceData sliceData)
    {
        if (chosenItemText == null) return;
        if (sliceData.isBackpackWear)
        {
            chosenItemText.text = LocalizedText.GetText("WEAR", true).Replace("#", LocalizedText.GetText("NAME_" + backpackType.ToString().ToUpperInvariant(), true));
            return;
        }
        BackpackData contents = sliceData.backpackReference != null ? sliceData.backpackReference.GetData() : null;
        ItemSlot slot = contents != null && sliceData.slotID < contents.itemSlots.Length ? contents.itemSlots[sliceData.slotID] : null;
        chosenItemText.text = slot == null || slot.IsEmpty() ? "" : slot.prefab.GetName();
    }
}

public class BackpackWheelSlice : MonoBehaviour
{
    public struct SliceData
    {
        public bool isBackpackWear;
        public byte slotID;
        public BackpackReference backpackReference;
    }

    public RawImage image;
    public SliceData data;

    // Shows the icon of what the slice offers: the worn kind of backpack, or the stored item.
    public void SharedInit(BackpackWheel wheel, SliceData sliceData)
    {
        data = sliceData;
        Item shownItem = null;
        if (sliceData.isBackpackWear)
        {
            GameObject prefab = Resources.Load<GameObject>("0_Items/" + wheel.backpackType);
            shownItem = prefab != null ? prefab.GetComponent<Item>() : null;
        }
        else
        {
            BackpackData contents = sliceData.backpackReference != null ? sliceData.backpackReference.GetData() : null;
            if (contents != null && sliceData.slotID < contents.itemSlots.Length) shownItem = contents.itemSlots[sliceData.slotID].prefab;
        }
        if (image == null) return;
        image.enabled = shownItem != null;
        if (shownItem != null) image.texture = shownItem.UIData.GetIcon();
    }
}
