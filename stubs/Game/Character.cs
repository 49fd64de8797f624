// Stand-in for the game's Character (a scout's body, its parts and its data): only what src/ uses.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;
    public static Character observedCharacter;

    // The scout's other components, filled in Awake from this GameObject.
    public class CharacterRefs
    {
        public CharacterAfflictions afflictions;
        public CharacterMovement movement;
        public CharacterClimbing climbing;
        public CharacterVineClimbing vineClimbing;
        public CharacterRopeHandling ropeHandling;
        public CharacterItems items;
        public CharacterGrabbing grabbing;
        public CharacterCarrying carriying;
        public CharacterBalloons balloons;
        public CharacterRagdoll ragdoll;
        public CharacterCustomization customization;
        public PhotonView view;
        public Transform rigCreator;
    }

    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data;
    public CharacterInput input;
    public Player player;
    public bool isBot;
    public bool isScoutmaster;
    public bool isZombie;
    public bool inAirport;
    public bool warping;
    public bool statusesLocked;

    // Screen statuses shown outside the status bar, by name, with the seconds they last.
    private readonly Dictionary<string, float> illegalStatuses = new Dictionary<string, float>();

    // A bot this client owns is not its local character.
    public bool IsLocal => photonView != null && photonView.IsMine && !isBot;

    public string characterName => photonView != null && photonView.Owner != null ? photonView.Owner.NickName : name;

    public Vector3 Center
    {
        get
        {
            Bodypart torso = GetBodypart(BodypartType.Torso);
            return torso != null ? torso.transform.position : transform.position;
        }
    }

    public Vector3 Head
    {
        get
        {
            Bodypart head = GetBodypart(BodypartType.Head);
            return head != null ? head.transform.position : Center + Vector3.up * 0.5f;
        }
    }

    private void Awake()
    {
        data = GetComponent<CharacterData>();
        input = GetComponent<CharacterInput>();
        player = GetComponent<Player>();
        refs.afflictions = GetComponent<CharacterAfflictions>();
        refs.movement = GetComponent<CharacterMovement>();
        refs.climbing = GetComponent<CharacterClimbing>();
        refs.vineClimbing = GetComponent<CharacterVineClimbing>();
        refs.ropeHandling = GetComponent<CharacterRopeHandling>();
        refs.items = GetComponent<CharacterItems>();
        refs.grabbing = GetComponent<CharacterGrabbing>();
        refs.carriying = GetComponent<CharacterCarrying>();
        refs.balloons = GetComponent<CharacterBalloons>();
        refs.ragdoll = GetComponentInChildren<CharacterRagdoll>();
        refs.customization = GetComponentInChildren<CharacterCustomization>();
        refs.view = GetComponent<PhotonView>();
        refs.rigCreator = refs.ragdoll != null ? refs.ragdoll.transform : transform;
        AllCharacters.Add(this);
        if (IsLocal && !isBot && !isScoutmaster && !isZombie)
        {
            localCharacter = this;
            observedCharacter = this;
        }
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
        if (observedCharacter == this) observedCharacter = null;
    }

    // A scout whose statuses fill the bar passes out.
    private void Update()
    {
        if (IsLocal && data != null && !data.dead && !data.passedOut && refs.afflictions.shouldPassOut) PassOutInstantly();
    }

    private void FixedUpdate()
    {
        if (data != null) UpdateVariablesFixed();
    }

    // Timers and stamina regeneration, once a physics step.
    public void UpdateVariablesFixed()
    {
        float dt = Time.fixedDeltaTime;
        data.sinceGrounded = data.isGrounded ? 0f : data.sinceGrounded + dt;
        data.groundedFor = data.isGrounded ? data.groundedFor + dt : 0f;
        data.sinceJump += dt;
        data.sinceUseStamina += dt;
        data.sinceStandOnPlayer += dt;
        if (data.fallSeconds > 0f) data.fallSeconds = Mathf.Max(0f, data.fallSeconds - dt);
        if (data.passedOutOnTheBeach > 0f) data.passedOutOnTheBeach = Mathf.Max(0f, data.passedOutOnTheBeach - dt);
        data.currentRagdollControll = data.fallSeconds > 0f || data.passedOut || data.dead ? 0f : Mathf.MoveTowards(data.currentRagdollControll, 1f, dt);
        if (CanRegenStamina()) AddStamina(0.2f * dt);
        data.UpdateHasParachute();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool CanRegenStamina()
    {
        return !data.dead && !data.isClimbingAnything && data.sinceUseStamina >= 1f;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AddStamina(float add)
    {
        data.currentStamina = Mathf.Clamp(data.currentStamina + add, 0f, GetMaxStamina());
    }

    // Extra stamina goes first when useBonusStamina; stopRegen restarts the wait before regenerating.
    public bool UseStamina(float usage, bool useBonusStamina = false, bool stopRegen = true)
    {
        if (stopRegen) data.sinceUseStamina = 0f;
        float fromExtra = useBonusStamina ? Mathf.Min(data.extraStamina, usage) : 0f;
        data.extraStamina -= fromExtra;
        data.currentStamina -= usage - fromExtra;
        bool enough = data.currentStamina >= 0f;
        data.currentStamina = Mathf.Max(0f, data.currentStamina);
        return enough;
    }

    public bool OutOfRegularStamina()
    {
        return data.currentStamina <= 0.005f;
    }

    public void AddExtraStamina(float add)
    {
        data.extraStamina = Mathf.Clamp01(data.extraStamina + add);
    }

    // Statuses take room from the stamina bar.
    public float GetMaxStamina()
    {
        return Mathf.Max(0f, 1f - refs.afflictions.statusSum);
    }

    public void ClampStamina()
    {
        data.currentStamina = Mathf.Min(data.currentStamina, GetMaxStamina());
    }

    public bool CheckJump()
    {
        return !data.dead && !data.passedOut && data.fallSeconds <= 0f && (data.isGrounded || data.sinceGrounded < 0.2f);
    }

    // Hanging in the air without moving.
    public bool IsStuck()
    {
        return !data.isGrounded && !data.isClimbingAnything && data.avarageVelocity.magnitude < 0.1f;
    }

    public void AddIllegalStatus(string status, float seconds)
    {
        illegalStatuses[status] = seconds;
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        if (refs.ragdoll == null) return null;
        foreach (Bodypart part in refs.ragdoll.partList)
            if (part != null && part.partType == type) return part;
        return null;
    }

    public Rigidbody GetBodypartRig(BodypartType type)
    {
        Bodypart part = GetBodypart(type);
        return part != null ? part.Rig : null;
    }

    // Queued on every part for its next physics step.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddForce(Vector3 move, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        if (refs.ragdoll == null) return;
        foreach (Bodypart part in refs.ragdoll.partList)
            if (part != null) part.forcesToAdd += move * Random.Range(minRandomMultiplier, maxRandomMultiplier);
    }

    // Parts within radius of the position are pushed, the nearer the harder.
    public void AddForceAtPosition(Vector3 force, Vector3 position, float radius)
    {
        if (refs.ragdoll == null) return;
        foreach (Bodypart part in refs.ragdoll.partList)
        {
            if (part == null || part.Rig == null) continue;
            float distance = Vector3.Distance(part.Rig.position, position);
            if (distance < radius) part.forcesToAdd += force * (1f - distance / radius);
        }
    }

    public void AddForceToBodyPart(Rigidbody rig, Vector3 forceToBody, Vector3 forceToPart)
    {
        AddForce(forceToBody);
        Bodypart part = rig != null ? rig.GetComponent<Bodypart>() : null;
        if (part != null) part.forcesToAdd += forceToPart;
    }

    public void Fall(float seconds, float screenShake = 0f)
    {
        photonView.RPC("RPCA_Fall", RpcTarget.All, seconds);
    }

    // Told of every fall, with its length.
    internal static event System.Action<Character, float> Fell;

    [PunRPC]
    public void RPCA_Fall(float seconds)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        data.currentRagdollControll = 0f;
        Fell?.Invoke(this, seconds);
    }

    [PunRPC]
    public void RPCA_PassOut()
    {
        if (data.dead) return;
        if (IsLocal && TryCheckpoint()) return;
        data.passedOut = data.fullyPassedOut = true;
        // Falling asleep puts the body back in its animated pose.
        if (refs.ragdoll != null) foreach (Bodypart part in refs.ragdoll.partList) part.SnapToAnim();
    }

    public void PassOutInstantly()
    {
        photonView.RPC("RPCA_PassOut", RpcTarget.All);
    }

    public void DieInstantly()
    {
        photonView.RPC("RPCA_Die", RpcTarget.All, Center);
    }

    [PunRPC]
    public void RPCA_Die(Vector3 itemSpawnPoint)
    {
        data.dead = true;
        data.passedOut = false;
        data.fullyPassedOut = false;
        if (refs.items != null) refs.items.DropAllItems(true);
    }

    // A kick's hit lands at the point: the observed scout's view shakes, less the farther off it is.
    [PunRPC]
    public void RPCA_KickImpact(Vector3 point)
    {
        if (GamefeelHandler.instance != null && observedCharacter != null)
            GamefeelHandler.instance.AddPerlinShake(Mathf.Max(0f, 10f - Vector3.Distance(observedCharacter.Center, point)) / 5f, 0.3f, 15f);
    }

    [PunRPC]
    public void RPCA_Zombify()
    {
        photonView.RPC("FinishZombifying", RpcTarget.All);
    }

    [PunRPC]
    public void FinishZombifying()
    {
        data.zombified = true;
        data.dead = true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReviveCharacter(bool applyStatus = true)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.zombified = false;
        // A scout comes back flesh, not stone.
        data.SetPetrify(0);
        data.currentStamina = GetMaxStamina();
        if (applyStatus) ApplyPostReviveStatus(refs.afflictions);
    }

    [PunRPC]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int statueSegment)
    {
        transform.position = position;
        ReviveCharacter(applyStatus);
    }

    // A revived scout starts over with the revival curse.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ApplyPostReviveStatus(CharacterAfflictions afflictions)
    {
        afflictions.ClearAllStatus(true, true);
        afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, Ascents.revivalCurse);
    }

    private void StartPassedOutOnTheBeach()
    {
        data.passedOutOnTheBeach = 3f;
    }

    // A checkpoint flag planted by this scout catches a pass-out.
    public bool WillDoCheckpoint(out CheckpointFlag flag)
    {
        flag = null;
        foreach (CheckpointFlag placed in Object.FindObjectsByType<CheckpointFlag>(FindObjectsSortMode.None))
            if (placed != null && placed.owner == this) flag = placed;
        return flag != null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TryCheckpoint()
    {
        if (data.isInvincible || !WillDoCheckpoint(out CheckpointFlag flag)) return false;
        transform.position = flag.transform.position;
        // Back at the flag the scout is flesh again, as after a revive.
        data.SetPetrify(0);
        refs.afflictions.ApplyStatusesFromFloatArray(flag.statuses ?? new float[refs.afflictions.currentStatuses.Length]);
        Object.Destroy(flag.gameObject);
        return true;
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        warping = true;
        transform.position = position;
        if (refs.ragdoll != null) refs.ragdoll.ToggleCollision(true);
        warping = false;
    }
}

// A checkpoint flag a scout planted: it holds the statuses the scout comes back with.
public class CheckpointFlag : MonoBehaviour
{
    public Character owner;
    public float[] statuses;
}

public enum BodypartType
{
    Hip, Mid, Torso, Head, Arm_L, Arm_R, Elbow_L, Elbow_R, Hand_L, Hand_R, Foot_L, Foot_R
}

// A ragdoll part of a scout.
public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Character character;
    public Rigidbody rig;
    public Rigidbody Rig => rig;
    // Forces queued by the character, applied on the next physics step.
    public Vector3 forcesToAdd;
    // The pose the animation wants, saved each frame and snapped to.
    private Vector3 animationPosition;
    private Quaternion animationRotation;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
        if (character == null) character = GetComponentInParent<Character>();
    }

    private void FixedUpdate()
    {
        if (rig != null && !rig.isKinematic && forcesToAdd != Vector3.zero) rig.AddForce(forcesToAdd, ForceMode.Acceleration);
        forcesToAdd = Vector3.zero;
    }

    private void LateUpdate()
    {
        SaveAnimationData();
    }

    // The part touching something: the scout's movement hears of it (a landing).
    private void OnCollisionEnter(Collision collision)
    {
        if (character != null && character.refs.movement != null) character.refs.movement.OnCollision(collision);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SaveAnimationData()
    {
        animationPosition = transform.position;
        animationRotation = transform.rotation;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal void SnapToAnim()
    {
        transform.position = animationPosition;
        transform.rotation = animationRotation;
        if (rig != null && !rig.isKinematic)
        {
            rig.linearVelocity = Vector3.zero;
            rig.angularVelocity = Vector3.zero;
        }
    }

    // Air drag: a ragdolled part is left alone unless ignoreRagdoll.
    public void Drag(float drag, bool ignoreRagdoll = false)
    {
        if (rig == null || (!ignoreRagdoll && character != null && character.data.currentRagdollControll < 1f)) return;
        rig.linearVelocity *= Mathf.Clamp01(1f - drag * Time.fixedDeltaTime);
    }
}
