// Stand-in for the game's tool items and their parts (parachute, glider, parasol, ropes and rope launchers, vines, jetpack, dynamite, magic bean, sticky items, balloons, pitons, rescue claw, climbing spike, lantern): only what src/ uses.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// The parachute canopy over a character: opens, and folds away when closed.
public class Parachute : MonoBehaviour
{
    public bool _closing;
    public float foldSeconds = 2f;

    public void Open()
    {
        _closing = false;
        gameObject.SetActive(true);
    }

    public void Close()
    {
        if (_closing || !gameObject.activeInHierarchy) return;
        _closing = true;
        Animator animator = GetComponent<Animator>();
        if (animator != null) animator.SetTrigger("Die");
        StartCoroutine(Fold());
    }

    private IEnumerator Fold()
    {
        yield return new WaitForSeconds(foldSeconds);
        gameObject.SetActive(false);
        _closing = false;
    }
}

// A held glider costs its holder stamUse stamina per second in the air.
public class Glider : MonoBehaviour
{
    public float stamUse = 0.05f;
    private Item item;

    private void FixedUpdate()
    {
        if (item == null) item = GetComponent<Item>();
        Character holder = item != null ? item.holderCharacter : null;
        if (holder != null && !holder.data.isGrounded) holder.UseStamina(stamUse * Time.fixedDeltaTime, true, true);
    }
}

// A parasol is open while its holder uses it.
public class Parasol : MonoBehaviour
{
    public Item item;
    public bool isOpen;

    private void FixedUpdate()
    {
        if (item == null) item = GetComponent<Item>();
        isOpen = item != null && item.itemState == ItemState.Held && item.isUsingPrimary;
    }
}

// A rope: a chain of RopeSegment children, climbable once it hangs.
public class Rope : MonoBehaviourPunCallbacks
{
    public enum ATTACHMENT
    {
        UnAttached,
        Anchored,
        IN
    }

    public ATTACHMENT attachmenState;
    public bool isClimbable = true;
    public bool creatorLeft;
    public RopeAnchor attachedToAnchor;
    public RopeClimbingAPI climbingAPI;
    // The rope's length, in segments.
    public float Segments;
    // The segments as the owner last sent them, for clients that do not simulate the rope.
    private List<Transform> remoteColliderSegments = new List<Transform>();

    private void Awake()
    {
        if (climbingAPI == null) climbingAPI = new RopeClimbingAPI(this);
    }

    public int SegmentCount
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get { return GetRopeSegments().Count; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<Transform> GetRopeSegments()
    {
        if (photonView != null && !photonView.IsMine) return remoteColliderSegments;
        List<Transform> segments = new List<Transform>();
        foreach (RopeSegment segment in GetComponentsInChildren<RopeSegment>()) segments.Add(segment.transform);
        return segments;
    }

    // The new host takes the rope over as if its maker had gone.
    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        if (newMasterClient != null && newMasterClient.IsLocal) creatorLeft = true;
    }
}

// Positions along a rope by fraction of its length (0 at the top, 1 at the end).
public class RopeClimbingAPI
{
    private readonly Rope rope;

    public RopeClimbingAPI(Rope rope)
    {
        this.rope = rope;
    }

    public Vector3 GetPosition(float percent)
    {
        List<Transform> segments = rope.GetRopeSegments();
        if (segments.Count == 0) return rope.transform.position;
        if (segments.Count == 1) return segments[0].position;
        float at = Mathf.Clamp01(percent) * (segments.Count - 1);
        int index = Mathf.Min(Mathf.FloorToInt(at), segments.Count - 2);
        return Vector3.Lerp(segments[index].position, segments[index + 1].position, at - index);
    }

    public float GetPercentFromSegmentIndex(int index)
    {
        int count = rope.GetRopeSegments().Count;
        return count <= 1 ? 0f : Mathf.Clamp01(index / (float)(count - 1));
    }

    // 1 when climbing towards the start of the rope goes upward, -1 when it goes down.
    public float UpMult(float percent)
    {
        Vector3 towardStart = GetPosition(percent - 0.01f) - GetPosition(percent + 0.01f);
        return towardStart.y >= 0f ? 1f : -1f;
    }
}

// One link of a rope; interacting grabs the rope there.
public class RopeSegment : MonoBehaviour
{
    // Degrees between the link and straight up: 0 or 180 when it hangs plumb.
    public float GetAngle()
    {
        return Vector3.Angle(transform.up, Vector3.up);
    }

    public void Interact(Character interactor)
    {
        Rope rope = GetComponentInParent<Rope>();
        if (interactor == null || rope == null) return;
        int index = rope.GetRopeSegments().IndexOf(transform);
        interactor.photonView.RPC("GrabRopeRpc", RpcTarget.All, rope.GetComponentInParent<PhotonView>(), Mathf.Max(0, index));
    }
}

// The point a rope hangs from.
public class RopeAnchor : MonoBehaviour
{
}

// An anchor that comes with its rope.
public class RopeAnchorWithRope : MonoBehaviourPun
{
    public RopeAnchor anchor;
    public Rope rope;
    public GameObject ropePrefab;
    public float ropeSegmentLength = 20f;

    // An anchor placed in the scene: the master hangs its rope once the scene runs.
    private void Start()
    {
        if (rope == null && PhotonNetwork.IsMasterClient) SpawnRope();
    }

    public Rope SpawnRope()
    {
        if (ropePrefab == null || anchor == null) return null;
        GameObject made = PhotonNetwork.Instantiate(ropePrefab.name, anchor.transform.position, anchor.transform.rotation, 0, null);
        rope = made != null ? made.GetComponent<Rope>() : null;
        if (rope == null) return null;
        rope.attachedToAnchor = anchor;
        rope.attachmenState = Rope.ATTACHMENT.Anchored;
        rope.Segments = ropeSegmentLength;
        return rope;
    }
}

// The rope cannon: fires an anchor with a rope of the given length at what its holder aims at within maxLength.
public class RopeShooter : MonoBehaviour
{
    public float maxLength = 40f;
    public float length = 40f;
    public string ropeAnchorPrefab = "RopeAnchorForRopeShooter";
    public bool inRange;
    private Item item;

    private void Update()
    {
        if (item == null) item = GetComponent<Item>();
        Character holder = item != null ? item.holderCharacter : null;
        inRange = holder != null && Physics.Raycast(holder.Center, holder.data.lookDirection, out RaycastHit _, maxLength, HelperFunctions.terrainMapMask);
    }

    // It fires when its use's cast finishes.
    private void Start()
    {
        if (item == null) item = GetComponent<Item>();
        if (item != null) item.OnPrimaryFinishedCast += OnPrimaryFinishedCast;
    }

    public void OnPrimaryFinishedCast()
    {
        Character holder = item != null ? item.holderCharacter : null;
        if (holder == null || !Physics.Raycast(holder.Center, holder.data.lookDirection, out RaycastHit hit, maxLength, HelperFunctions.terrainMapMask)) return;
        GameObject made = PhotonNetwork.Instantiate(ropeAnchorPrefab, hit.point, Quaternion.LookRotation(hit.normal), 0, null);
        RopeAnchorWithRope anchor = made != null ? made.GetComponent<RopeAnchorWithRope>() : null;
        if (anchor != null)
        {
            anchor.ropeSegmentLength = length;
            anchor.SpawnRope();
        }
    }
}

// A rope spool: while used, the rope grows, up to the spool's fuel.
public class RopeSpool : MonoBehaviourPun
{
    public float ropeStartFuel = 60f;
    public float ropeFuel;
    public float minSegments = 2f;
    public float Segments;
    public float segmentsPerSecond = 4f;
    public Rope rope;
    private Item item;

    private void Awake()
    {
        item = GetComponent<Item>();
        ropeFuel = ropeStartFuel;
        Segments = minSegments;
    }

    private void FixedUpdate()
    {
        if (!photonView.IsMine || item == null || !item.isUsingPrimary) return;
        // The rope comes off the spool as its use starts.
        if (rope == null) rope = PhotonNetwork.Instantiate("Rope", transform.position, transform.rotation).GetComponent<Rope>();
        Segments = Mathf.Min(Segments + segmentsPerSecond * Time.fixedDeltaTime, Mathf.Max(minSegments, ropeFuel));
        rope.Segments = Segments;
    }
}

// The chain launcher: finds whether its holder aims at something within maxLength.
public class VineShooter : MonoBehaviour
{
    public float maxLength = 60f;
    public bool inRange;
    private Item item;

    private void Update()
    {
        if (item == null) item = GetComponent<Item>();
        Character holder = item != null ? item.holderCharacter : null;
        inRange = holder != null && Physics.Raycast(holder.Center, holder.data.lookDirection, out RaycastHit _, maxLength);
    }
}

// A held jetpack's fuel, kept in the item's data.
public class JetpackItem : MonoBehaviour
{
    public float maxFuel = 1f;

    public void AddFuel(float addedFuel)
    {
        Item item = GetComponent<Item>();
        if (item == null) return;
        FloatItemData fuel = item.GetData<FloatItemData>(DataEntryKey.Fuel);
        fuel.Value = Mathf.Clamp(fuel.Value + addedFuel, 0f, maxFuel);
    }
}

// The jetpack on a character's back.
public class Jetpack : MonoBehaviour
{
}

public class Dynamite : MonoBehaviourPun
{
    public Item item;
    public GameObject explosionPrefab;

    private void Awake()
    {
        if (item == null) item = GetComponent<Item>();
    }

    [PunRPC]
    public void RPC_Explode()
    {
        if (explosionPrefab != null) Instantiate(explosionPrefab, transform.position, transform.rotation);
        if (photonView.IsMine) PhotonNetwork.Destroy(gameObject);
    }
}

// The magic bean grows a vine upward, as far as there is room up to the vine's length.
public class MagicBean : MonoBehaviour
{
    public MagicBeanVine plantPrefab;

    public float GetVineDistance()
    {
        float longest = plantPrefab != null ? plantPrefab.maxLength : 0f;
        return Physics.Raycast(transform.position, Vector3.up, out RaycastHit hit, longest) ? hit.distance : longest;
    }

    // Landed on the ground, the bean plants its vine there, its stalk as tall as it grows.
    private void OnCollisionEnter(Collision collision)
    {
        Item item = GetComponent<Item>();
        if (plantPrefab == null || item == null || item.itemState != ItemState.Ground) return;
        BoxCollider stalk = Instantiate(plantPrefab, transform.position, Quaternion.identity).GetComponent<BoxCollider>();
        float length = GetVineDistance();
        (stalk.size, stalk.center) = (new Vector3(0.5f, length, 0.5f), Vector3.up * length / 2f);
        Destroy(gameObject);
    }
}

public class MagicBeanVine : MonoBehaviour
{
    public float maxLength = 40f;
}

// An item that sticks to the character it hits, adding its weight.
public class StickyItemComponent : MonoBehaviour
{
    public static List<StickyItemComponent> ALL_STUCK_ITEMS = new List<StickyItemComponent>();

    public Character stuckToCharacter;
    public int addWeightToStuckPlayer = 1;
    private Item item;

    private void Awake()
    {
        item = GetComponent<Item>();
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (stuckToCharacter != null || item == null || item.itemState != ItemState.Ground) return;
        Character hit = collision.gameObject.GetComponentInParent<Character>();
        if (hit == null) return;
        stuckToCharacter = hit;
        ALL_STUCK_ITEMS.Add(this);
    }

    private void OnDestroy()
    {
        ALL_STUCK_ITEMS.Remove(this);
    }
}

public class CactusBall : StickyItemComponent
{
}

// A balloon tied to something: it lifts, and pops after popTime seconds or popHeight of rise.
public class TiedBalloon : MonoBehaviourPun
{
    public float floatForce = 10f;
    public float popHeight = 50f;
    public float popTime = 60f;
    public Rigidbody rb;
    private float age;
    private float startHeight;

    private void Start()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        startHeight = transform.position.y;
    }

    private void FixedUpdate()
    {
        if (rb != null) rb.AddForce(Vector3.up * floatForce, ForceMode.Acceleration);
        age += Time.fixedDeltaTime;
        if (photonView.IsMine && (age >= popTime || transform.position.y - startHeight >= popHeight)) Pop();
    }

    public void Pop()
    {
        if (photonView.IsMine) PhotonNetwork.Destroy(gameObject);
    }
}

// The balloon's collider: a hard enough hit pops it.
public class TiedBalloonCollision : MonoBehaviour
{
    public TiedBalloon tiedBalloon;
    public float popSpeed = 15f;

    private void OnCollisionEnter(Collision collision)
    {
        if (tiedBalloon != null && tiedBalloon.photonView.IsMine && collision.relativeVelocity.magnitude >= popSpeed) tiedBalloon.Pop();
    }
}

// A piton that cracks while hung on and breaks at cracksToBreak cracks.
public class ShittyPiton : MonoBehaviour
{
    public float totalSecondsOfHang = 10f;
    public int cracksToBreak = 3;
    public int cracks;
    private float secondsPerCrack;
    private float hung;

    private void Start()
    {
        secondsPerCrack = totalSecondsOfHang / Mathf.Max(1, cracksToBreak);
    }

    // Called for each second share a scout hangs on it.
    public void Hang(float seconds)
    {
        hung += seconds;
        while (hung >= secondsPerCrack && cracks < cracksToBreak)
        {
            hung -= secondsPerCrack;
            cracks++;
        }
        if (cracks >= cracksToBreak) Destroy(gameObject);
    }
}

// The rescue claw: reaches range up (rangeDownward down) along its holder's look and pulls a scout.
public class RescueHook : MonoBehaviourPun
{
    public float range = 30f;
    public float rangeDownward = 40f;
    public Character playerHoldingItem;
    public Character targetPlayer;

    // Held, it aims along its holder's look every frame.
    private void Update()
    {
        Item item = GetComponent<Item>();
        playerHoldingItem = item != null ? item.holderCharacter : null;
        if (playerHoldingItem != null) GetHit();
    }

    public RaycastHit GetHit()
    {
        RaycastHit hit = default(RaycastHit);
        if (playerHoldingItem == null) return hit;
        Vector3 look = playerHoldingItem.data.lookDirection;
        Physics.Raycast(playerHoldingItem.Center, look, out hit, look.y < 0f ? rangeDownward : range);
        return hit;
    }

    [PunRPC]
    public void RPCA_LetGo()
    {
        targetPlayer = null;
    }
}

// The piton item: hammered in, it leaves hammeredVersionPrefab.
public class ClimbingSpikeComponent : MonoBehaviour
{
    public GameObject hammeredVersionPrefab;
}

// A lit lantern burns its fuel. A use of the one held lights it while it has fuel, the next puts it out.
public class Lantern : MonoBehaviour
{
    public bool lit;
    public float fuel = 60f;
    private bool wasUsed;

    private void Update()
    {
        bool used = GetComponent<Item>().isUsingPrimary;
        if (used && !wasUsed) lit = !lit && fuel > 0f;
        wasUsed = used;
        if (!lit) return;
        fuel = Mathf.Max(0f, fuel - Time.deltaTime);
        if (fuel <= 0f) lit = false;
    }
}
