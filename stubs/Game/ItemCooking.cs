// Stand-in for the game's item cooking (ItemCooking and the extra behaviours a cooked level can trigger): only what src/ uses.
using Photon.Pun;
using UnityEngine;

// Cooking raises an item's cooked level (kept in its data under CookedAmount) one step at a time.
public class ItemCooking : MonoBehaviourPun
{
    // Cooking events sent to every client.
    public enum NetworkedCooking : byte
    {
        Cooked = 0,
        Exploded = 1
    }

    public Item item;
    public bool wreckWhenCooked;
    public GameObject explosionPrefab;
    public Renderer[] renderers;
    public AdditionalCookingBehavior[] additionalCookingBehaviors = new AdditionalCookingBehavior[0];
    public int timesCookedLocal;

    private void Awake()
    {
        if (item == null) item = GetComponent<Item>();
        if (renderers == null) renderers = GetComponentsInChildren<Renderer>();
    }

    // Darker with each cooked level: white raw, near black at four.
    public static Color GetCookColor(int cookedAmount)
    {
        return Color.Lerp(Color.white, new Color(0.15f, 0.1f, 0.05f, 1f), Mathf.Clamp01(cookedAmount / 4f));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void FinishCooking()
    {
        Send(NetworkedCooking.Cooked);
    }

    public void Explode()
    {
        Send(NetworkedCooking.Exploded);
    }

    private void Send(NetworkedCooking state)
    {
        if (photonView != null) photonView.RPC("SyncCookingStateRPC", RpcTarget.All, state);
        else SyncCookingStateRPC(state);
    }

    [PunRPC]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SyncCookingStateRPC(NetworkedCooking newState)
    {
        if (newState == NetworkedCooking.Cooked) FinishCookingImpl();
        else if (newState == NetworkedCooking.Exploded) CookingExplodeImpl();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void FinishCookingImpl()
    {
        IntItemData cooked = item.GetData<IntItemData>(DataEntryKey.CookedAmount);
        cooked.Value++;
        timesCookedLocal = cooked.Value;
        ChangeStatsCooked(cooked.Value);
        CookVisually(cooked.Value);
        foreach (AdditionalCookingBehavior behaviour in additionalCookingBehaviors)
            if (behaviour != null) behaviour.Cook(this, cooked.Value);
    }

    // Wrecked food feeds nothing once cooked.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ChangeStatsCooked(int cookedAmount)
    {
        if (!wreckWhenCooked) return;
        foreach (Action_RestoreHunger food in GetComponents<Action_RestoreHunger>()) food.restorationAmount = 0f;
        foreach (Action_GiveExtraStamina extra in GetComponents<Action_GiveExtraStamina>()) extra.amount = 0f;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CookVisually(int cookedAmount)
    {
        if (renderers == null) return;
        foreach (Renderer renderer in renderers)
            if (renderer != null)
                foreach (Material material in renderer.materials) material.SetColor("_Color", GetCookColor(cookedAmount));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CookingExplodeImpl()
    {
        if (explosionPrefab != null) Instantiate(explosionPrefab, transform.position, transform.rotation);
        if (photonView != null && photonView.IsMine) PhotonNetwork.Destroy(gameObject);
    }
}

// Something extra a cooked level does to the item.
[System.Serializable]
public abstract class AdditionalCookingBehavior
{
    public int cookedAmountToTrigger = 1;
    public bool onlyOnce;
    private bool triggered;

    public void Cook(ItemCooking cooking, int cookedAmount)
    {
        if (cookedAmount < cookedAmountToTrigger || (onlyOnce && triggered)) return;
        triggered = true;
        TriggerBehaviour(cooking, cookedAmount);
    }

    protected abstract void TriggerBehaviour(ItemCooking cooking, int cookedAmount);
}

public class CookingBehavior_DisableScripts : AdditionalCookingBehavior
{
    public MonoBehaviour[] scriptsToDisable = new MonoBehaviour[0];

    protected override void TriggerBehaviour(ItemCooking cooking, int cookedAmount)
    {
        foreach (MonoBehaviour script in scriptsToDisable)
            if (script != null) script.enabled = false;
    }
}

public class CookingBehavior_EnableScripts : AdditionalCookingBehavior
{
    public MonoBehaviour[] scriptsToEnable = new MonoBehaviour[0];

    protected override void TriggerBehaviour(ItemCooking cooking, int cookedAmount)
    {
        foreach (MonoBehaviour script in scriptsToEnable)
            if (script != null) script.enabled = true;
    }
}

// Lets the cooked item go in pockets and in the backpack.
public class CookingBehavior_ModifyEtcStats : AdditionalCookingBehavior
{
    public bool canPocket;
    public bool canBackpack;

    protected override void TriggerBehaviour(ItemCooking cooking, int cookedAmount)
    {
        if (canPocket) cooking.item.itemTags |= Item.ItemTags.Pocketable;
        if (canBackpack) cooking.item.UIData.canBackpack = true;
    }
}

// Lowers a sound's pitch and volume with each cooked level up to max.
public class CookingBehavior_MessUpAudio : AdditionalCookingBehavior
{
    public AudioSource source;
    public int max = 3;
    public float pitchReductionPerCooking;
    public float volumeReductionPerCooking;

    protected override void TriggerBehaviour(ItemCooking cooking, int cookedAmount)
    {
        if (source == null || cookedAmount > max) return;
        source.pitch -= pitchReductionPerCooking;
        source.volume = Mathf.Clamp01(source.volume - volumeReductionPerCooking);
    }
}

public class CookingBehavior_ModifyAudioSourcePitch : AdditionalCookingBehavior
{
    public AudioSource source;
    public float changePerCooking;

    protected override void TriggerBehaviour(ItemCooking cooking, int cookedAmount)
    {
        if (source != null) source.pitch += changePerCooking * cookedAmount;
    }
}

// The cooked item blows up (not when out of fuel, if so set).
public class CookingBehavior_Explode : AdditionalCookingBehavior
{
    public bool dontRunIfOutOfFuel;

    protected override void TriggerBehaviour(ItemCooking cooking, int cookedAmount)
    {
        if (dontRunIfOutOfFuel && cooking.item.GetData<FloatItemData>(DataEntryKey.Fuel).Value <= 0f) return;
        cooking.Explode();
    }
}
