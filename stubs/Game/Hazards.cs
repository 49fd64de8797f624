// Stand-ins for the game's hazards: AOE (blasts), traps (arrows, axes, rollers, spikes, saws), lava (with
// rising lava, lava rivers and eruptions), bounce surfaces (CollisionModifier, CollisionMod), the scout
// cannon, the fly trap, the void wall, the anti-gravity sphere and the sleepy orb: only what src/ uses.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// An area effect: a blast that knocks back what is in range.
public class AOE : MonoBehaviour
{
    public float range = 5f;
    public float knockback = 10f;
    public float fallTime;
    public float itemKnockbackMultiplier = 1f;
    public bool explodeOnStart = true;

    private void Start()
    {
        if (explodeOnStart)
        {
            Explode();
        }
    }

    // Pushes every rigidbody within range away from the centre, harder the nearer it is.
    public void Explode()
    {
        Vector3 centre = transform.position;
        foreach (Rigidbody body in FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(body.position, centre) > range)
            {
                continue;
            }
            Vector3 away = body.position - centre;
            float share = 1f - Mathf.Clamp01(away.magnitude / range);
            float push = knockback * share;
            if (body.GetComponentInParent<Item>() != null)
            {
                push *= itemKnockbackMultiplier;
            }
            body.AddForce(away.normalized * push, ForceMode.Impulse);
        }
        // The blast cooks what it reaches.
        foreach (ItemCooking cooking in FindObjectsByType<ItemCooking>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(cooking.transform.position, centre) <= range)
            {
                cooking.FinishCooking();
            }
        }
        // It knocks down the local scout in range for fallTime.
        foreach (Character character in Character.AllCharacters)
        {
            if (fallTime > 0f && character.IsLocal && Vector3.Distance(character.Center, centre) <= range)
            {
                character.Fall(fallTime);
            }
        }
    }
}

// A trap that fires arrows along its line.
public class ArrowShooter : MonoBehaviourPun
{
    public bool empty;
    public bool reloading;
    public float range = 30f;
    public LineRenderer lineRenderer;
    public float reloadTime = 3f;
    private float reloadLeft;

    public Vector3 pos => transform.position;

    public Vector3 forward => transform.forward;

    // A loaded trap shows its line.
    private void Start()
    {
        DrawWarningLine();
    }

    private void OnEnable()
    {
        if (lineRenderer != null)
        {
            lineRenderer.enabled = !empty;
        }
    }

    // Shows the line along which it fires.
    public void DrawWarningLine()
    {
        if (lineRenderer == null)
        {
            return;
        }
        lineRenderer.useWorldSpace = true;
        lineRenderer.positionCount = 2;
        lineRenderer.SetPosition(0, pos);
        lineRenderer.SetPosition(1, pos + forward * range);
        lineRenderer.enabled = !empty;
    }

    // Fires when a body (a scout, a thrown thing, a swinging spike ball) crosses its line, then reloads.
    private void FixedUpdate()
    {
        if (reloading)
        {
            reloadLeft -= Time.fixedDeltaTime;
            if (reloadLeft <= 0f)
            {
                reloading = false;
                empty = false;
            }
            return;
        }
        if (!empty && Physics.Raycast(pos, forward, out RaycastHit hit, range) && hit.rigidbody != null)
        {
            empty = true;
            reloading = true;
            reloadLeft = reloadTime;
        }
    }
}

// A swinging spike ball.
public class SwingingAxe : MonoBehaviour
{
    public float swingSpeed = 1f;
    public float spikeHeadRotateSpeed = 1f;
    public float maxAngle = 60f;
    public float maxInjury = 0.3f;
    public Transform spikeHead;

    private void Update()
    {
        SetAxeRotation();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SetAxeRotation()
    {
        transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * swingSpeed) * maxAngle);
        if (spikeHead != null)
        {
            spikeHead.localRotation = spikeHead.localRotation * Quaternion.Euler(0f, spikeHeadRotateSpeed * Time.deltaTime, 0f);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        Hurt.Local(collision.collider, maxInjury);
    }
}

// A rolling log of spikes.
public class SpikeRoller : MonoBehaviour
{
    public Rigidbody rb;
    public Transform[] roller = new Transform[0];
    public float spinnerSpeed = 10f;
    public float _finalRollerSpeed = 10f;
    public float injury = 0.2f;
    private float angle;

    private void FixedUpdate()
    {
        UpdateSpin();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateSpin()
    {
        angle += spinnerSpeed * Time.fixedDeltaTime;
        transform.rotation = Quaternion.Euler(0f, angle, 0f);
    }

    private void OnCollisionEnter(Collision collision)
    {
        Hurt.Local(collision.collider, injury);
    }
}

// A plate of spikes that springs up.
public class SpikeTrap : MonoBehaviourPun
{
    public float spikeWaitTime = 3f;
    public float readyTweenTime = 1f;
    public bool sprung;

    [PunRPC]
    private void SpikeTrapRPC()
    {
        sprung = true;
    }

    // A scout stepping on the plate springs it for everyone.
    private void OnTriggerEnter(Collider other)
    {
        if (other.GetComponentInParent<Character>() != null) photonView.RPC("SpikeTrapRPC", RpcTarget.All);
    }
}

// A saw moving to and fro along a path.
public class MovingSawBlade : MonoBehaviour
{
    public float initialInjury;
    public float initialInjuryCooldown;
    public float timeout;
    public float pathLength = 10f;
    public float sawOscillateSpeed = 1f;
    private Vector3 start;
    private bool started;
    private float nextHit;

    private void Update()
    {
        if (!started)
        {
            start = transform.localPosition;
            started = true;
        }
        transform.localPosition = start + Vector3.right * (Mathf.Sin(Time.time * sawOscillateSpeed) * pathLength * 0.5f);
    }

    // The first touch hurts by initialInjury, then again once the cooldown has passed.
    private void OnTriggerStay(Collider other)
    {
        if (Time.time < nextHit)
        {
            return;
        }
        if (Hurt.Local(other, initialInjury))
        {
            nextHit = Time.time + Mathf.Max(initialInjuryCooldown, timeout);
        }
    }
}

// Adds injury to the local character a collider belongs to.
internal static class Hurt
{
    public static bool Local(Collider collider, float injury)
    {
        Character character = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (character == null || !character.IsLocal || injury <= 0f)
        {
            return false;
        }
        character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, injury);
        return true;
    }
}

// Lava that heats those in it: its box is bounds (set from its collider, or its transform without one, when empty).
public class Lava : MonoBehaviour
{
    public float heatPerSecond = 0.1f;
    private Bounds bounds;
    private readonly HashSet<ItemCooking> cooked = new HashSet<ItemCooking>();

    public bool OutsideBounds(Vector3 point)
    {
        return point.x < bounds.min.x || point.x > bounds.max.x || point.z < bounds.min.z || point.z > bounds.max.z;
    }

    private void Awake()
    {
        if (bounds.size == Vector3.zero)
        {
            Collider box = GetComponent<Collider>();
            bounds = box != null ? box.bounds : new Bounds(transform.position, transform.localScale);
        }
    }

    private void Update()
    {
        Heat();
    }

    private void FixedUpdate()
    {
        TryCookItems();
    }

    // Heats the local character while in the box, below the surface.
    public void Heat()
    {
        Character local = Character.localCharacter;
        if (local == null)
        {
            return;
        }
        Vector3 at = local.transform.position;
        if (bounds.Contains(new Vector3(at.x, bounds.center.y, at.z)) && at.y < transform.position.y)
        {
            local.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, heatPerSecond * Time.deltaTime);
        }
    }

    // Cooks the items that fall in, once each.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TryCookItems()
    {
        foreach (ItemCooking cooking in FindObjectsByType<ItemCooking>(FindObjectsSortMode.None))
        {
            Vector3 at = cooking.transform.position;
            if (!cooked.Contains(cooking) && !OutsideBounds(at) && at.y < transform.position.y)
            {
                cooked.Add(cooking);
                cooking.FinishCooking();
            }
        }
    }
}

// A river of lava.
public class LavaRiver : MonoBehaviour
{
}

// Lava (or another field) that rises through a segment over its travel time.
public class LavaRising : MonoBehaviour
{
    public enum RisingFieldType
    {
        Volcano,
        Realtime,
        CalderaFire,
        CITADEL,
        Nadir,
    }

    public static List<LavaRising> ALL_LAVA = new List<LavaRising>();

    public RisingFieldType risingFieldType;
    public Segment requiredSegment;
    public Transform lava;
    public Transform topTransform;
    public float initialWaitTime = 30f;
    public float travelTime = 600f;
    public float timeTraveled;
    public bool started;
    public bool ended;
    private float waited;
    private Vector3 startPosition;

    private void Awake()
    {
        ALL_LAVA.Add(this);
    }

    private void OnDestroy()
    {
        ALL_LAVA.Remove(this);
    }

    public void Update()
    {
        if (ended || lava == null || topTransform == null)
        {
            return;
        }
        if (!started)
        {
            waited += Time.deltaTime;
            if (waited < initialWaitTime)
            {
                return;
            }
            started = true;
            startPosition = lava.position;
        }
        timeTraveled += Time.deltaTime;
        float share = Mathf.Clamp01(timeTraveled / travelTime);
        lava.position = Vector3.Lerp(startPosition, new Vector3(startPosition.x, topTransform.position.y, startPosition.z), share);
        ended = share >= 1f;
    }
}

// Spawns the Kiln's eruptions.
public class EruptionSpawner : MonoBehaviour
{
    public GameObject eruption;
}

// One extra status a collision modifier adds.
[System.Serializable]
public class CollisionMod
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount;
}

// A surface that bounces what touches it, and may hurt or add statuses.
public class CollisionModifier : MonoBehaviour
{
    public bool applyEffects = true;
    public bool applyPetrify;
    public CharacterAfflictions.STATUSTYPE statusType;
    public float damage;
    public CollisionMod[] additionalMods = new CollisionMod[0];
    public float knockback = 10f;
    public float sinceGroundedOffset;
    public bool useBounceCoroutine;
    public float staminaBackOnBounce;

    // The engine reports a scout's body touching the surface: he collides with it, along the contact's normal.
    private void OnCollisionEnter(Collision collision)
    {
        Character character = collision.collider != null ? collision.collider.GetComponentInParent<Character>() : null;
        if (character != null) Collide(character, collision.contactCount > 0 ? collision.GetContact(0).normal : transform.up);
    }

    // A character touching the surface is bounced off along the normal, and gets staminaBackOnBounce back.
    public void Collide(Character character, Vector3 normal)
    {
        if (character == null)
        {
            return;
        }
        character.data.lastBouncedTime = Time.time;
        if (character.IsLocal && staminaBackOnBounce > 0f)
        {
            character.data.currentStamina = Mathf.Min(character.data.currentStamina + staminaBackOnBounce, character.GetMaxStamina());
        }
        if (applyEffects && character.IsLocal)
        {
            CharacterAfflictions afflictions = character.refs.afflictions;
            if (damage > 0f)
            {
                afflictions.AddStatus(statusType, damage);
            }
            foreach (CollisionMod mod in additionalMods)
            {
                afflictions.AddStatus(mod.statusType, mod.amount);
            }
        }
        if (useBounceCoroutine)
        {
            StartCoroutine(BounceRoutine(normal * knockback));
        }
        else
        {
            Push(character, normal * knockback);
        }

        IEnumerator BounceRoutine(Vector3 kb)
        {
            yield return new WaitForFixedUpdate();
            Push(character, kb);
        }
    }

    // The push goes into the scout's body parts.
    private void Push(Character character, Vector3 kb)
    {
        character.AddForce(kb);
    }
}

// The cannon that shoots scouts and items up the mountain: lit by a scout, after its fuse it fires
// the scouts, then the items lying in its tube.
public class ScoutCannon : MonoBehaviourPun, IInteractible
{
    public float launchForce = 50f;
    public float fuseTime = 3f;
    public float tubeRadius = 1.5f;
    public bool lit;
    private float litFor;
    private Transform tube;

    private void Awake()
    {
        tube = transform;
    }

    public void Interact(Character interactor)
    {
        if (!lit) photonView.RPC("RPCA_Light", RpcTarget.All);
    }

    [PunRPC]
    private void RPCA_Light()
    {
        lit = true;
        litFor = 0f;
    }

    private void Update()
    {
        if (!lit || !photonView.IsMine || (litFor += Time.deltaTime) < fuseTime) return;
        var targets = new List<PhotonView>();
        foreach (Character character in Character.AllCharacters)
            if (character != null && Vector3.Distance(character.Center, tube.position) < tubeRadius) targets.Add(character.photonView);
        int scouts = targets.Count;
        foreach (Item item in FindObjectsByType<Item>(FindObjectsSortMode.None))
            if (item.itemState == ItemState.Ground && Vector3.Distance(item.transform.position, tube.position) < tubeRadius) targets.Add(item.photonView);
        for (int i = 0; i < targets.Count; i++)
            photonView.RPC(i < scouts ? "RPCA_LaunchTarget" : "RPCA_LaunchItem", RpcTarget.All, targets[i].ViewID);
        lit = false;
    }

    [PunRPC]
    private void RPCA_LaunchTarget(int targetID)
    {
        Launch(targetID);
    }

    [PunRPC]
    private void RPCA_LaunchItem(int targetID)
    {
        Launch(targetID);
    }

    private void Launch(int targetID)
    {
        PhotonView target = PhotonView.Find(targetID);
        Rigidbody body = target != null ? target.GetComponent<Rigidbody>() : null;
        if (body != null)
        {
            body.position = tube.position;
            body.AddForce(tube.forward * launchForce, ForceMode.VelocityChange);
        }
        lit = false;
    }
}

// An orb that makes those near it drowsy; its glow pulses at animSpeed.
public class OrbThatMakesYouSleepy : MonoBehaviour
{
    public float animSpeed = 1f;
    private float phase;

    private void LateUpdate()
    {
        phase += Time.deltaTime * animSpeed;
    }
}

// A trap plant that snaps shut and drags a character in.
public class VenusFlyTrap : MonoBehaviourPun
{
    public Transform trapRoot;
    public Transform dragToPoint;
    public float extraDrag;
    public float dragForce = 10f;
    public AnimationCurve forceCurve;
}

// The wall that keeps the players off the void.
public class VoidInvisWall : MonoBehaviour
{
    public GameObject wall;
}

namespace Peak
{
    // A bubble that lifts the characters inside it for its lifetime.
    public class AntiSphere : MonoBehaviour
    {
        public SphereCollider coll;
        public float lifetime = 20f;
        public float lift = 10f;
        private List<Character> ACTIVE_CHARACTERS = new List<Character>();

        private void Awake()
        {
            coll = GetComponent<SphereCollider>();
        }

        private void OnTriggerEnter(Collider other)
        {
            Character character = other.GetComponentInParent<Character>();
            if (character != null && !ACTIVE_CHARACTERS.Contains(character))
            {
                ACTIVE_CHARACTERS.Add(character);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            Character character = other.GetComponentInParent<Character>();
            if (character != null)
            {
                ACTIVE_CHARACTERS.Remove(character);
            }
        }

        private void FixedUpdate()
        {
            lifetime -= Time.fixedDeltaTime;
            if (lifetime <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            foreach (Character character in ACTIVE_CHARACTERS)
            {
                if (character != null)
                {
                    character.AddForce(Vector3.up * lift);
                }
            }
        }
    }
}
