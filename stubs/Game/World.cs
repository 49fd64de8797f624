// Stand-ins for other world objects of the game: Campfire, the peak's handler and sequence, the
// scout statue, the flare spawner, perches, grass, shelf mushrooms, the worm and the optimizer: only what src/ uses.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

// A campfire: the checkpoint of a segment; lit, it burns for burnsFor seconds.
public class Campfire : MonoBehaviourPun
{
    public static List<Campfire> ALL_CAMPFIRES = new List<Campfire>();

    public string nameOverride;
    public float burnsFor = 180f;
    public bool Lit;
    public GameObject safeZone;
    // What a scout holds within cookingRange of the burning fire cooks a level every cookingTime seconds; held on, it burns.
    public float cookingRange = 3f;
    public float cookingTime = 5f;
    private readonly Dictionary<ItemCooking, float> cookedFor = new Dictionary<ItemCooking, float>();

    // Waking and going out leave the safe zone as it was; only lighting refreshes it.
    private void Awake()
    {
        ALL_CAMPFIRES.Add(this);
    }

    private void OnDestroy()
    {
        ALL_CAMPFIRES.Remove(this);
    }

    private void Update()
    {
        if (!Lit)
        {
            return;
        }
        CookHeldItems();
        burnsFor -= Time.deltaTime;
        if (burnsFor <= 0f)
        {
            Extinguish_Rpc();
        }
    }

    // Each scout's machine cooks what he holds.
    private void CookHeldItems()
    {
        foreach (Character scout in Character.AllCharacters)
        {
            ItemCooking held = scout.IsLocal && scout.data.currentItem != null ? scout.data.currentItem.cooking : null;
            if (held == null || Vector3.Distance(scout.Center, transform.position) > cookingRange) continue;
            cookedFor.TryGetValue(held, out float seconds);
            seconds += Time.deltaTime;
            cookedFor[held] = seconds >= cookingTime ? 0f : seconds;
            if (seconds >= cookingTime) held.FinishCooking();
        }
    }

    // A scout's interaction lights the fire for everyone.
    public void Interact_CastFinished(Character interactor)
    {
        if (!Lit) photonView.RPC("Light_Rpc", RpcTarget.All);
    }

    [PunRPC]
    public void Light_Rpc()
    {
        Lit = true;
        UpdateSafeZone();
    }

    [PunRPC]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Extinguish_Rpc()
    {
        Lit = false;
    }

    // The safe zone is on while the fire burns.
    public void UpdateSafeZone()
    {
        if (safeZone != null)
        {
            safeZone.SetActive(Lit);
        }
    }
}

// The peak's final stretch handler.
public class PeakHandler : Singleton<PeakHandler>
{
}

// The sequence played at the peak.
public class PeakSequence : MonoBehaviour
{
}


// A chunk of grass on the map: where its blades stand.
public class GrassChunk : MonoBehaviour
{
    [System.Serializable]
    public struct GrassPoint
    {
        public Vector3 worldPos;
    }

    public List<GrassPoint> GrassPoints = new List<GrassPoint>();
}

// A fungus that bursts when thrown at something, leaving instantiateOnBreak there on every client.
public class ShelfShroom : MonoBehaviourPun
{
    public GameObject instantiateOnBreak;

    private void OnCollisionEnter(Collision collision)
    {
        Item item = GetComponent<Item>();
        if (item != null && item.itemState == ItemState.Ground && photonView.IsMine) photonView.RPC("RPC_Break", RpcTarget.All);
    }

    [PunRPC]
    private void RPC_Break()
    {
        if (instantiateOnBreak != null) Instantiate(instantiateOnBreak, transform.position, Quaternion.identity);
        if (photonView.IsMine) PhotonNetwork.Destroy(gameObject);
    }
}

namespace Peak.Island
{
    // A raven that steals voices; it sits on a perch until sent off.
    public class VoiceThief : MonoBehaviourPun
    {
        public bool IsAssigned;
        public bool IsLeaving;
    }

    // A perch the Gloom's ravens sit on.
    public class RavenPerch : MonoBehaviour
    {
        public VoiceThief PerchedRaven;
        public VoiceThief voiceThiefPrefab;
    }
}

namespace Peak
{
    // The statue at the peak.
    public class ScoutStatue : MonoBehaviour
    {
    }

    // Spawns the rescue flares at the summit.
    public class EndgameFlareSpawner : MonoBehaviour
    {
    }

    // The worm that comes out early: an item the crows go for.
    public class EarlyWorm : MonoBehaviour
    {
        public Item item;

        private void Awake()
        {
            item = GetComponent<Item>();
        }
    }

    // Turns far-off things off.
    public class GenericOptimizer : MonoBehaviour
    {
    }
}
