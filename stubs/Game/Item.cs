// Stand-in for the game's Item (a thing that can be picked up, held, used, thrown and stowed): only what src/ uses.
using System;
using System.Collections;
using Photon.Pun;
using UnityEngine;

public enum ItemState
{
    Ground,
    Held,
    InBackpack
}

public class Item : MonoBehaviourPun, IInteractible
{
    [Flags]
    public enum ItemTags
    {
        None = 0,
        Pocketable = 1,
        Mystical = 2
    }

    // What the inventory and the prompts show for an item.
    [Serializable]
    public class ItemUIData
    {
        public string itemName;
        public Texture2D icon;
        public Texture2D altIcon;
        public bool hasAltIcon;
        public bool hasColorBlindIcon;
        public bool hideFuel;
        public bool canDrop = true;
        public bool canBackpack = true;
        public bool hasMainInteract = true;
        public string mainInteractPrompt = "";
        public bool hasSecondInteract;
        public string secondaryInteractPrompt = "";
        public Vector3 iconPositionOffset;
        public Vector3 iconRotationOffset;
        public Vector3 iconScaleOffset = Vector3.one;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Texture2D GetIcon()
        {
            return hasAltIcon && altIcon != null ? altIcon : icon;
        }
    }

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemTags itemTags;
    public ItemState itemState;
    public ItemInstanceData data;
    public ItemCooking cooking;
    public ItemParticles particles;
    public Rigidbody rig;
    public Collider[] colliders = new Collider[0];
    public Renderer mainRenderer;
    public Renderer[] addtlRenderers = new Renderer[0];

    public Character holderCharacter;
    public Character trueHolderCharacter;
    public Character lastThrownCharacter;
    public float lastThrownTime;

    public int carryWeight = 1;
    public float mass = 1f;
    public float throwForceMultiplier = 1f;
    public int totalUses = -1;
    public float usingTimePrimary;
    public bool showUseProgress = true;
    public bool isUsingPrimary;
    public bool isUsingSecondary;
    public bool consuming;
    public bool gliderHold;
    public bool forceScale;
    public Vector3 defaultPos;
    public Vector3 defaultForward = Vector3.forward;

    // The remaining-use bar (0..1) the inventory shows.
    public float useRemainingPercentage = 1f;

    public int CarryWeight
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get { return carryWeight + Ascents.itemWeightModifier; }
    }

    private void Awake()
    {
        if (data == null) data = new ItemInstanceData(Guid.NewGuid());
        if (rig == null) rig = GetComponent<Rigidbody>();
        if (cooking == null) cooking = GetComponent<ItemCooking>();
        if (particles == null) particles = GetComponent<ItemParticles>();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        SetState(itemState);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetState(ItemState setState, Character setHolder = null)
    {
        itemState = setState;
        if (setState == ItemState.Held)
        {
            if (setHolder != null) holderCharacter = setHolder;
            trueHolderCharacter = holderCharacter;
        }
        else
        {
            holderCharacter = null;
            trueHolderCharacter = null;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetName()
    {
        return UIData.itemName;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetItemName(ItemInstanceData data = null)
    {
        return GetName();
    }

    // Whether the item may come out of a spawner in this run.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsValidToSpawn()
    {
        return RunSettings.IsItemEnabled(gameObject.name);
    }

    public bool CanUsePrimary()
    {
        return UIData.hasMainInteract && !consuming;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanUseSecondary()
    {
        return UIData.hasSecondInteract && !consuming;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartUsePrimary()
    {
        if (CanUsePrimary()) isUsingPrimary = true;
    }

    // A use under way: the cast fills over usingTimePrimary, then the item's cast-finished actions run for its holder;
    // the use then lasts while the holder holds the button (a parasol held open).
    private float castProgress;

    private void Update()
    {
        if (!isUsingPrimary || holderCharacter == null) return;
        if (castProgress >= 1f)
        {
            if (holderCharacter.input.usePrimaryIsPressed) return;
            isUsingPrimary = false;
            castProgress = 0f;
            return;
        }
        castProgress = usingTimePrimary > 0f ? castProgress + Time.deltaTime / usingTimePrimary : 1f;
        if (castProgress < 1f) return;
        foreach (ItemAction action in GetComponents<ItemAction>())
        {
            if (!action.OnCastFinished || !action.enabled) continue;
            action.character = holderCharacter;
            action.RunAction();
        }
        OnPrimaryFinishedCast?.Invoke();
    }

    // The item's parts told that a use's cast finished (a rope cannon fires).
    public Action OnPrimaryFinishedCast;

    // Picked up from the ground: into the picker's slot for it (a pack onto the back, else the first empty
    // pocket), gone from the world, and the pockets weighed again.
    public void Interact(Character interactor)
    {
        if (itemState != ItemState.Ground || !interactor.player.AddItem(itemID, data, out ItemSlot _)) return;
        interactor.refs.afflictions.UpdateWeight();
        PhotonNetwork.Destroy(gameObject);
    }

    public void StartUseSecondary()
    {
        if (CanUseSecondary()) isUsingSecondary = true;
    }

    // The entry under this key, made (by the factory if given, else plainly) when missing.
    public T GetData<T>(DataEntryKey key, Func<T> createDefault = null) where T : DataEntryValue, new()
    {
        if (data == null) data = new ItemInstanceData(Guid.NewGuid());
        if (data.TryGetDataEntry(key, out T found)) return found;
        if (createDefault == null) return data.RegisterNewEntry<T>(key);
        T made = createDefault();
        data.data[key] = made;
        return made;
    }

    public void SetUseRemainingPercentage(float percentage)
    {
        useRemainingPercentage = Mathf.Clamp01(percentage);
    }

    public IEnumerator ConsumeDelayed(bool ignoreActions = false)
    {
        consuming = true;
        yield return null;
        PhotonNetwork.Destroy(gameObject);
    }

    // Freezes or frees the item's body at a pose, on every client.
    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation)
    {
        photonView.RPC("SetKinematicRPC", RpcTarget.All, value, position, rotation);
    }

    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rig != null) rig.isKinematic = value;
    }

    public Vector3 Center()
    {
        return mainRenderer != null ? mainRenderer.bounds.center : transform.position;
    }
}
