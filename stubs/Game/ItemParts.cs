// Stand-in for the game's smaller item parts (bonking, breaking, snowballs, the ritual dagger, mob items, the inventory slot view, thorns, warp-on-throw, timed removal, growth, effects and sounds): only what src/ uses.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A thrown item that knocks down the character it hits fast enough.
public class Bonkable : MonoBehaviour
{
    public float ragdollTime = 1f;
    public float minBonkVelocity = 10f;
    // A recently thrown item bonks from this lower speed, if so set.
    public bool decreaseMinVelocityIfRecentlyThrown = true;
    public float minBonkVelocityThrown = 5f;
    public float thrownSeconds = 1f;
    public bool thrown;
    public SFX_Instance[] bonk = new SFX_Instance[0];
    private Item item;

    private void Awake()
    {
        item = GetComponent<Item>();
    }

    private void Update()
    {
        thrown = item != null && item.itemState == ItemState.Ground && item.lastThrownCharacter != null && Time.time - item.lastThrownTime < thrownSeconds;
    }

    private void OnCollisionEnter(Collision coll)
    {
        if (VelocityAboveThreshold(coll)) Bonk(coll);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool VelocityAboveThreshold(Collision coll)
    {
        float least = decreaseMinVelocityIfRecentlyThrown && thrown ? minBonkVelocityThrown : minBonkVelocity;
        return coll.relativeVelocity.magnitude >= least;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Bonk(Collision coll)
    {
        Character hit = coll.gameObject.GetComponentInParent<Character>();
        if (hit == null) return;
        if (bonk.Length > 0) bonk[Random.Range(0, bonk.Length)].Play(transform.position);
        hit.Fall(ragdollTime, 0f);
    }
}

// An item that breaks on a hard enough landing; the break is sent to every client, which plays its
// sounds, and the owner spawns what it breaks into.
public class Breakable : MonoBehaviourPun
{
    public bool breakOnCollision = true;
    public float minBreakVelocity = 10f;
    public Vector3 lastVelocity;
    public List<GameObject> instantiateOnBreak = new List<GameObject>();
    public List<Transform> instantiatePoints = new List<Transform>();
    // The share of breaks that spawn the alternate list instead.
    public float alternateChance;
    public List<GameObject> alternateInstantiateOnBreak = new List<GameObject>();
    public List<GameObject> instantiateNonItemOnBreak = new List<GameObject>();
    public List<SFX_Instance> breakSFX = new List<SFX_Instance>();
    public bool ragdollCharacterOnBreak;
    private Item item;

    private void Start()
    {
        item = GetComponent<Item>();
    }

    private void FixedUpdate()
    {
        if (item != null && item.rig != null) lastVelocity = item.rig.linearVelocity;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (breakOnCollision && photonView.IsMine && item != null && item.itemState == ItemState.Ground && lastVelocity.magnitude > minBreakVelocity)
            Break(collision);
    }

    public void Break(Collision collision)
    {
        if (ragdollCharacterOnBreak && collision != null)
        {
            Character hit = collision.gameObject.GetComponentInParent<Character>();
            if (hit != null) hit.Fall(1f, 0f);
        }
        List<GameObject> spawn = Random.value < alternateChance ? alternateInstantiateOnBreak : instantiateOnBreak;
        for (int i = 0; i < spawn.Count; i++)
        {
            Transform at = i < instantiatePoints.Count && instantiatePoints[i] != null ? instantiatePoints[i] : transform;
            if (spawn[i] != null) PhotonNetwork.InstantiateItemRoom(spawn[i].name, at.position, at.rotation, true);
        }
        photonView.RPC("RPC_BroadcastBreak", RpcTarget.All);
    }

    [PunRPC]
    private void RPC_BroadcastBreak()
    {
        foreach (SFX_Instance sound in breakSFX)
            if (sound != null) sound.Play(transform.position);
        foreach (GameObject piece in instantiateNonItemOnBreak)
            if (piece != null) Instantiate(piece, transform.position, transform.rotation);
        if (photonView.IsMine) PhotonNetwork.Destroy(gameObject);
    }
}

namespace Peak
{
    // Points a part of an item at the item's Breakable.
    public class BreakableHelper : MonoBehaviour
    {
        public Breakable breakable;
    }
}

public class Snowball : MonoBehaviour
{
    public Item item;

    private void Update()
    {
        if (item == null) item = GetComponent<Item>();
    }
}

// Feeding the ritual dagger to someone: its user gets the reward.
public class RitualDaggerFeedBehavior : MonoBehaviour
{
    public Affliction reward;

    public void FeederAction(Character fedCharacter)
    {
        Item item = GetComponent<Item>();
        Character feeder = item != null ? item.holderCharacter : null;
        if (fedCharacter != null && feeder != null && reward != null) feeder.refs.afflictions.AddAffliction(reward);
    }
}

// A creature that can be picked up and carried as an item.
public class MobItem : Item
{
}

// One inventory slot on screen: the stored item's icon, name and fuel bar.
public class InventoryItemUI : MonoBehaviour
{
    public Item _itemPrefab;
    public RawImage icon;
    public TextMeshProUGUI nameText;
    public Image fuelBar;

    public void SetItem(ItemSlot slot)
    {
        _itemPrefab = slot != null && !slot.IsEmpty() ? slot.prefab : null;
        if (icon != null)
        {
            icon.enabled = _itemPrefab != null;
            icon.texture = _itemPrefab != null ? _itemPrefab.UIData.GetIcon() : null;
        }
        if (nameText != null) nameText.text = _itemPrefab != null ? _itemPrefab.GetItemName(slot.data) : "";
        if (fuelBar != null)
        {
            bool fuel = _itemPrefab != null && !_itemPrefab.UIData.hideFuel && slot.data != null && slot.data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData _);
            fuelBar.gameObject.SetActive(fuel);
        }
    }
}

// A thorn of a character, stuck in or not; type tells the kind of thorn.
public class ThornOnMe : MonoBehaviour
{
    public Character character;
    public int type;
    public bool stuckIn;

    public void DisableThorn()
    {
        stuckIn = false;
    }
}

// A thrown item that warps its thrower to where it lands.
public class WarpOnThrow : MonoBehaviourPun
{
    public Item item;
    public float minVelocity = 5f;
    public float minTime = 0.2f;
    public float maxTime = 5f;
    public float moveAwayFromWallDistance = 1f;
    private bool warped;

    private void Awake()
    {
        if (item == null) item = GetComponent<Item>();
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (warped || item == null || item.itemState != ItemState.Ground || !photonView.IsMine || item.lastThrownCharacter == null) return;
        float since = Time.time - item.lastThrownTime;
        if (collision.relativeVelocity.magnitude <= minVelocity || since <= minTime || since >= maxTime || collision.contactCount == 0) return;
        ContactPoint first = collision.GetContact(0);
        item.lastThrownCharacter.photonView.RPC("WarpPlayerRPC", RpcTarget.All, first.point + first.normal * moveAwayFromWallDistance, true);
        warped = true;
        PhotonNetwork.Destroy(gameObject);
    }
}

public class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 5f;

    private void Start()
    {
        StartCoroutine(RemoveLater());
    }

    private IEnumerator RemoveLater()
    {
        yield return new WaitForSeconds(seconds);
        Destroy(gameObject);
    }
}

// Grows the object from its scale to endScale over growTime seconds.
public class GrowOverTime : MonoBehaviour
{
    public float endScale = 1f;
    public float growTime = 1f;
    private Vector3 startScale;
    private float grown;

    private void Awake()
    {
        startScale = transform.localScale;
    }

    private void Update()
    {
        grown = Mathf.Min(growTime, grown + Time.deltaTime);
        transform.localScale = Vector3.Lerp(startScale, Vector3.one * endScale, growTime > 0f ? grown / growTime : 1f);
    }
}

// Particle effects an animation event plays.
public class AnimationVFX : MonoBehaviour
{
    public ParticleSystem[] vfx = new ParticleSystem[0];

    public void PlayVFX()
    {
        foreach (ParticleSystem particles in vfx)
            if (particles != null) particles.Play();
    }
}

public class ItemImpactSFX : MonoBehaviour
{
}

// An item's particle effects.
public class ItemParticles : MonoBehaviour
{
    public ParticleSystem smoke;
}

// The sound an item makes when used.
public class ItemUseFeedback : MonoBehaviour
{
    public SFX_Instance sfxUsed;
}

// Marks an item as an amulet.
public class AmuletBase : MonoBehaviour
{
}

// The colour-blind look of an item (a berry's alternative colours).
public class ColorblindVariant : MonoBehaviour
{
}
