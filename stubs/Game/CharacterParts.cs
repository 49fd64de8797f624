// Stand-in for the game's character components (movement, climbing, ropes, vines, items, backpack, grabbing,
// carrying, balloons, ragdoll, voice, interaction, spawning): only what src/ uses.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class CharacterMovement : MonoBehaviour
{
    public Character character;
    public float movementForce = 10f;
    public float sprintMultiplier = 1.5f;
    // Added to 1: afflictions that speed the scout up raise it.
    public float movementModifier;
    public float jumpImpulse = 7f;
    public float jetpackForce = 25f;
    public float fallDamageSpeed = 15f;
    // The fastest the hip fell since leaving the ground.
    private float maxFallSpeed;
    private float extraDrag;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    public void Update()
    {
        if (!character.IsLocal) return;
        if (character.input.jumpWasPressed) TryToJump();
    }

    private void FixedUpdate()
    {
        Rigidbody hip = character.GetBodypartRig(BodypartType.Hip);
        if (hip == null) return;
        if (!character.data.isGrounded) maxFallSpeed = Mathf.Max(maxFallSpeed, -hip.linearVelocity.y);
        if (character.photonView.IsMine && !character.data.isClimbingAnything && character.data.fallSeconds <= 0f)
        {
            Vector2 move = character.input.movementInput;
            Vector3 flat = character.data.lookDirection_Flat;
            Vector3 wish = flat * move.y + Vector3.Cross(Vector3.up, flat) * move.x;
            character.AddForce(wish * GetMovementForce());
        }
        if (extraDrag > 0f) hip.linearVelocity *= Mathf.Clamp01(1f - extraDrag * Time.fixedDeltaTime);
        extraDrag = 0f;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private float GetMovementForce()
    {
        float force = movementForce * (1f + movementModifier);
        if (character.input.sprintIsPressed) force *= sprintMultiplier;
        return character.data.isGrounded ? force : force * 0.2f;
    }

    // Extra air drag for this physics step.
    public void ApplyExtraDrag(float drag)
    {
        extraDrag = Mathf.Max(extraDrag, drag);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TryToJump()
    {
        if (character.CheckJump() && character.data.sinceJump >= 0.3f) character.photonView.RPC("JumpRpc", RpcTarget.All, false);
        else if (!character.data.isGrounded) TryJetpack();
    }

    [PunRPC]
    private void JumpRpc(bool isPalJump)
    {
        character.data.sinceJump = 0f;
        character.data.isGrounded = false;
        character.AddForce(Vector3.up * jumpImpulse * (isPalJump ? 2f : 1f));
        if (character.data.extraJumps > 0) character.data.extraJumps--;
    }

    // A worn jetpack lifts a scout in the air.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool TryJetpack()
    {
        Player player = character.player;
        if (player == null || player.backpackSlot == null || player.backpackSlot.IsEmpty()
            || player.backpackSlot.prefab.GetComponent<JetpackItem>() == null) return false;
        character.photonView.RPC("JetpackRPC", RpcTarget.All);
        return true;
    }

    [PunRPC]
    public void JetpackRPC()
    {
        character.AddForce(Vector3.up * jetpackForce * Time.fixedDeltaTime);
    }

    // Touching something solid grounds the scout.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal void OnCollision(Collision collision)
    {
        if (collision.collider == null) return;
        character.data.isGrounded = true;
        character.data.hasClimbedSinceGrounded = false;
        CheckFallDamage();
    }

    // Landing faster than fallDamageSpeed hurts, a tenth per unit of speed past it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void CheckFallDamage()
    {
        float over = maxFallSpeed - fallDamageSpeed;
        maxFallSpeed = 0f;
        if (over > 0f && character.IsLocal)
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, over * 0.1f * Ascents.fallDamageMultiplier);
    }
}

public class CharacterClimbing : MonoBehaviour
{
    public Character character;
    public float climbSpeed = 2f;
    // Added to 1: afflictions raise it.
    public float climbSpeedMod = 1f;
    public float climbingStamUsage = 0.05f;
    public float climbingStamMinimumMultiplier = 0.5f;
    public float reach = 1f;
    private float fallSpeedAtGrab;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void Update()
    {
        if (character.data.isClimbing && character.IsLocal && character.input.jumpWasPressed) StopClimbing();
    }

    private void FixedUpdate()
    {
        if (!character.data.isClimbing) return;
        if (character.photonView.IsMine)
        {
            float multiplier = character.data.climbMod != null ? character.data.climbMod.staminaUsageMultiplier : 1f;
            float usage = climbingStamUsage * Mathf.Max(climbingStamMinimumMultiplier, character.input.movementInput.magnitude) * multiplier;
            if (!character.UseStamina(usage * Time.fixedDeltaTime)) { StopClimbing(); return; }
        }
        RaycastHit hit = SampleWall(-character.data.climbNormal);
        if (hit.transform == null) { StopClimbing(); return; }
        character.data.climbHit = hit;
        character.data.climbMod = hit.collider.GetComponent<ClimbModifierSurface>();
        character.data.climbPos = GetRequestedPostition();
        character.transform.position = character.data.climbPos + character.data.climbNormal * 0.5f;
    }

    // Where the hands go this physics step.
    public Vector3 GetRequestedPostition()
    {
        Vector2 move = character.input.movementInput;
        Vector3 up = Vector3.ProjectOnPlane(Vector3.up, character.data.climbNormal).normalized;
        Vector3 side = Vector3.Cross(character.data.climbNormal, up);
        float speed = climbSpeed * climbSpeedMod * (character.data.climbMod != null ? character.data.climbMod.speedMultiplier : 1f);
        return character.data.climbPos + (up * move.y + side * move.x) * speed * Time.fixedDeltaTime;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public RaycastHit SampleWall(Vector3 direction)
    {
        Physics.Raycast(character.Center, direction, out RaycastHit hit, reach * 1.5f);
        return hit;
    }

    public void TryToStartWallClimb(bool forceAttempt, Vector3 overide, bool botGrab, float raycastDistance)
    {
        if (character.data.isClimbing || (!forceAttempt && character.data.currentStamina <= 0f)) return;
        Vector3 direction = overide != Vector3.zero ? overide : character.data.lookDirection;
        if (!Physics.Raycast(character.Center, direction, out RaycastHit hit, raycastDistance)) return;
        Rigidbody hip = character.GetBodypartRig(BodypartType.Hip);
        fallSpeedAtGrab = hip != null ? -hip.linearVelocity.y : 0f;
        // A surface such as a ladder sets how the climb goes.
        character.data.climbMod = hit.collider.GetComponent<ClimbModifierSurface>();
        character.photonView.RPC("StartClimbRpc", RpcTarget.All, hit.point, hit.normal);
    }

    [PunRPC]
    public void StartClimbRpc(Vector3 climbPos, Vector3 climbNormal)
    {
        character.data.isClimbing = true;
        character.data.hasClimbedSinceGrounded = true;
        character.data.climbPos = climbPos;
        character.data.climbNormal = climbNormal;
        CheckFallDamage();
    }

    public void StopClimbing()
    {
        character.data.isClimbing = false;
        character.data.climbMod = null;
        CancelHandle(false);
    }

    public void CancelHandle(bool fromRPC)
    {
        character.data.currentClimbHandle = null;
    }

    // A grab that stops a fast fall hurts.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void CheckFallDamage()
    {
        float over = fallSpeedAtGrab - character.refs.movement.fallDamageSpeed;
        fallSpeedAtGrab = 0f;
        if (over > 0f && character.IsLocal)
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, over * 0.1f * Ascents.fallDamageMultiplier);
    }
}

public class CharacterVineClimbing : MonoBehaviour
{
    public Character character;
    public PhotonView view;
    public float climbSpeed = 2f;
    public float climbSpeedMod = 1f;
    public float _currentClimbInput;
    // The percent last synced, and the speed it was attached at.
    public float syncC;
    public float attachVel;

    private void Awake()
    {
        character = GetComponent<Character>();
        view = GetComponent<PhotonView>();
    }

    public void Update()
    {
        if (!character.data.isVineClimbing) return;
        if (character.IsLocal)
        {
            _currentClimbInput = character.input.movementInput.y;
            // Hanging on costs stamina, climbing more.
            character.UseStamina(0.05f * Mathf.Max(0.5f, Mathf.Abs(_currentClimbInput)) * Time.deltaTime);
            if (character.input.jumpWasPressed) Stop();
        }
    }

    public void FixedUpdate()
    {
        if (!character.data.isVineClimbing || character.data.heldVine == null) return;
        float speed = Sliding() ? -climbSpeed : _currentClimbInput * climbSpeed * climbSpeedMod;
        character.data.vinePercent = Mathf.Clamp01(character.data.vinePercent + speed * Time.fixedDeltaTime * 0.1f);
        if (character.IsLocal && Mathf.Abs(character.data.vinePercent - syncC) > 0.05f)
        {
            syncC = character.data.vinePercent;
            view.RPC("RPCA_SyncVineClimb", RpcTarget.Others, syncC, attachVel);
        }
    }

    // Without stamina the scout slides down.
    public bool Sliding()
    {
        return character.data.currentStamina <= 0f;
    }

    [PunRPC]
    public void GrabVineRpc(PhotonView vineView, int childIndex)
    {
        JungleVine vine = vineView != null ? vineView.GetComponent<JungleVine>() : null;
        if (vine == null) return;
        character.data.heldVine = vine;
        character.data.isVineClimbing = true;
        character.data.vinePercent = vine.transform.childCount > 1 ? childIndex / (float)(vine.transform.childCount - 1) : 0f;
    }

    [PunRPC]
    public void RPCA_SyncVineClimb(float percent, float velocity)
    {
        character.data.vinePercent = percent;
        attachVel = velocity;
    }

    public void Stop()
    {
        character.data.isVineClimbing = false;
        character.data.heldVine = null;
    }
}

public class CharacterRopeHandling : MonoBehaviour
{
    public Character character;
    public float maxRopeAngle = 60f;
    // The rope segment held.
    private Transform segment;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void Update()
    {
        if (!character.data.isRopeClimbing || segment == null) return;
        if (Vector3.Angle(Vector3.up, segment.up) > maxRopeAngle) Stop();
        else if (character.IsLocal && character.input.jumpWasPressed) Stop();
    }

    [PunRPC]
    public void GrabRopeRpc(PhotonView ropeView, int segmentIndex)
    {
        if (ropeView == null || segmentIndex < 0 || segmentIndex >= ropeView.transform.childCount) return;
        segment = ropeView.transform.GetChild(segmentIndex);
        character.data.isRopeClimbing = true;
        character.data.ropePercent = ropeView.transform.childCount > 1 ? segmentIndex / (float)(ropeView.transform.childCount - 1) : 0f;
    }

    public void Stop()
    {
        character.data.isRopeClimbing = false;
        segment = null;
    }
}

public class CharacterItems : MonoBehaviourPun
{
    public Character character;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public List<PhotonView> droppedItems = new List<PhotonView>();
    public float minThrowForce = 5f;
    public float maxThrowForce = 25f;
    public float throwChargeLevel;
    public ClimbingSpikeComponent currentClimbingSpikeComponent;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    public void EquipSlot(Optionable<byte> slot)
    {
        Item held = null;
        if (slot.IsSome && character.player != null)
        {
            ItemSlot itemSlot = character.player.GetItemSlot(slot.Value);
            if (itemSlot != null && !itemSlot.IsEmpty())
            {
                held = PhotonNetwork.InstantiateItemRoom(itemSlot.prefab.gameObject.name, character.Center, Quaternion.identity, true).GetComponent<Item>();
                // The item taken out carries its pocket's data.
                held.data = itemSlot.data;
            }
        }
        photonView.RPC("EquipSlotRpc", RpcTarget.All, slot.IsSome ? slot.Value : -1, held != null ? held.GetComponent<PhotonView>().ViewID : -1);
    }

    // A negative slot puts the held item away.
    [PunRPC]
    public void EquipSlotRpc(int slotID, int objectViewID)
    {
        if (character.data.currentItem != null && character.data.currentItem.GetComponent<PhotonView>().ViewID != objectViewID)
            Object.Destroy(character.data.currentItem.gameObject);
        currentSelectedSlot = slotID < 0 ? Optionable<byte>.None : Optionable<byte>.Some((byte)slotID);
        PhotonView view = objectViewID >= 0 ? PhotonView.Find(objectViewID) : null;
        character.data.currentItem = view != null ? view.GetComponent<Item>() : null;
        currentClimbingSpikeComponent = character.data.currentItem != null ? character.data.currentItem.GetComponent<ClimbingSpikeComponent>() : null;
        // The item taken out is held by this scout.
        if (character.data.currentItem != null) character.data.currentItem.SetState(ItemState.Held, character);
    }

    // The held item thrown: velocity is the throw direction, scaled between the throw forces by the charge.
    [PunRPC]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPos, Vector3 velocity, Quaternion rotation, ItemInstanceData itemInstanceData, bool playSfx)
    {
        ItemSlot slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        if (PhotonNetwork.IsMasterClient)
        {
            GameObject dropped = PhotonNetwork.InstantiateItemRoom(slot.prefab.gameObject.name, spawnPos, rotation, true);
            Rigidbody rig = dropped.GetComponent<Rigidbody>();
            if (rig != null) rig.linearVelocity = velocity * Mathf.Lerp(minThrowForce, maxThrowForce, throwCharge);
            // The item remembers who threw it, and when.
            Item thrown = dropped.GetComponent<Item>();
            (thrown.lastThrownCharacter, thrown.lastThrownTime) = (character, Time.time);
            droppedItems.Add(dropped.GetComponent<PhotonView>());
        }
        if (character.data.currentItem != null) Object.Destroy(character.data.currentItem.gameObject);
        character.data.currentItem = null;
        currentSelectedSlot = Optionable<byte>.None;
        slot.EmptyOut();
    }

    [PunRPC]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        ItemSlot slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        if (PhotonNetwork.IsMasterClient)
            droppedItems.Add(PhotonNetwork.InstantiateItemRoom(slot.prefab.gameObject.name, spawnPosition, Quaternion.identity, true).GetComponent<PhotonView>());
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) EquipSlotRpc(-1, -1);
        slot.EmptyOut();
    }

    // Every pocket, and the backpack when asked, falls around the scout.
    public void DropAllItems(bool includeBackpack)
    {
        Player player = character.player;
        if (player == null) return;
        for (byte i = 0; i < player.itemSlots.Length; i++)
            if (!player.itemSlots[i].IsEmpty())
                photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, i, character.Center + Random.insideUnitSphere);
        if (includeBackpack && !player.backpackSlot.IsEmpty())
            photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, Player.BackpackSlotID, character.Center + Random.insideUnitSphere);
    }

    public void SpawnItemInHand(string itemName)
    {
        GameObject made = PhotonNetwork.InstantiateItemRoom(itemName, character.Center, Quaternion.identity, true);
        // Held without a pocket for it: in the hand's own slot.
        if (ItemDatabase.TryGetItem(itemName, out Item prefab)) character.player.tempFullSlot.SetItem(prefab, made.GetComponent<Item>().data);
        photonView.RPC("EquipSlotRpc", RpcTarget.All, (int)Player.HandSlotID, made.GetComponent<PhotonView>().ViewID);
    }

    // Pressing use uses the held item; using a held climbing spike at a wall within reach hammers it in.
    private void Update()
    {
        if (character.IsLocal && character.input.usePrimaryWasPressed && character.data.currentItem != null) character.data.currentItem.StartUsePrimary();
        // Holding drop charges a throw over a second; letting go throws the item in hand along the look.
        if (character.IsLocal && character.data.currentItem != null && currentSelectedSlot.IsSome)
        {
            if (character.input.dropIsPressed) throwChargeLevel = Mathf.Min(1f, throwChargeLevel + Time.deltaTime);
            else if (throwChargeLevel > 0f)
            {
                photonView.RPC("DropItemRpc", RpcTarget.All, throwChargeLevel, currentSelectedSlot.Value, character.Center, character.data.lookDirection,
                    Quaternion.identity, character.data.currentItem.data, true);
                throwChargeLevel = 0f;
            }
        }
        if (character.IsLocal && currentClimbingSpikeComponent != null && character.input.usePrimaryWasPressed
            && Physics.Raycast(character.Center, character.data.lookDirection, out RaycastHit hit, 2f, HelperFunctions.terrainMapMask))
            HammerClimbingSpike(hit);
    }

    // The climbing spike held is driven into the wall that was hit, as its hammered version.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HammerClimbingSpike(RaycastHit hit)
    {
        if (currentClimbingSpikeComponent == null || currentClimbingSpikeComponent.hammeredVersionPrefab == null) return;
        Object.Instantiate(currentClimbingSpikeComponent.hammeredVersionPrefab, hit.point, Quaternion.LookRotation(-hit.normal));
    }
}

public class CharacterBackpackHandler : MonoBehaviour
{
    public Character character;
    public CharacterItems characterItems;
    public BackpackOnBackVisuals backpackVisuals;
    public BackpackOnBackVisuals jetpackVisuals;
    // Fuel of a worn jetpack.
    public float jetpackFuel;

    // The model on the back: the jetpack's for anything but a backpack.
    public BackpackOnBackVisuals activeBackpackVisuals
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get
        {
            BackpackSlot slot = character.player != null ? character.player.backpackSlot : null;
            return slot != null && !slot.IsEmpty() && slot.backpackType != BackpackSlot.BackpackType.Backpack ? jetpackVisuals : backpackVisuals;
        }
    }

    public void Awake()
    {
        character = GetComponent<Character>();
        characterItems = GetComponent<CharacterItems>();
    }

    // Shows the worn pack's model on the back unless it is in hand.
    public void LateUpdate()
    {
        BackpackSlot slot = character.player != null ? character.player.backpackSlot : null;
        bool worn = slot != null && !slot.IsEmpty()
            && !(characterItems.currentSelectedSlot.IsSome && characterItems.currentSelectedSlot.Value == Player.BackpackSlotID);
        BackpackOnBackVisuals active = activeBackpackVisuals;
        if (backpackVisuals != null) backpackVisuals.SetViewActive(worn && active == backpackVisuals);
        if (jetpackVisuals != null) jetpackVisuals.SetViewActive(worn && active == jetpackVisuals);
    }

    // An item put into the worn backpack.
    [PunRPC]
    public void RPCAddItemToCharacterBackpack(int itemViewID, byte backpackSlotID)
    {
        PhotonView view = PhotonView.Find(itemViewID);
        Item item = view != null ? view.GetComponent<Item>() : null;
        BackpackSlot slot = character.player.backpackSlot;
        if (item == null || slot.IsEmpty() || !slot.data.TryGetDataEntry(DataEntryKey.BackpackItems, out BackpackData bag)) return;
        if (backpackSlotID >= bag.itemSlots.Length) return;
        bag.itemSlots[backpackSlotID].SetItem(item, item.data);
        if (PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(item.gameObject);
    }

    public void AddFuelToJetpack(float addedFuel)
    {
        jetpackFuel = Mathf.Clamp01(jetpackFuel + addedFuel);
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    public Character character;
    public float reachDistance = 4f;
    public float kickDistance = 2f;
    public float kickAngle = 45f;
    public float kickDelay = 0.2f;
    public float kickRagdollTime = 1.5f;
    public float kickForce = 200f;
    public float kickRange = 1f;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    // A scout down or hanging from a wall can be pulled up by another.
    public static bool TargetCanBeHelped(Character target, Character helper)
    {
        return target != null && helper != null && target != helper && !target.data.dead
            && (target.data.isClimbing || target.data.fullyPassedOut || target.data.passedOut);
    }

    // A scout with empty hands reaches out while the use button is held.
    private void Update()
    {
        if (character.IsLocal && character.data.currentItem == null && character.input.usePrimaryIsPressed) Reach();
    }

    // Reaching out grabs the first helpable scout in front.
    private void Reach()
    {
        foreach (Character other in Character.AllCharacters)
        {
            if (!TargetCanBeHelped(other, character) || Vector3.Distance(character.Center, other.Center) > reachDistance) continue;
            character.photonView.RPC("RPCA_GrabAttach", RpcTarget.All, other.photonView);
            return;
        }
    }

    [PunRPC]
    public void RPCA_GrabAttach(PhotonView view)
    {
        Character target = view != null ? view.GetComponent<Character>() : null;
        if (target == null) return;
        character.data.grabbedPlayer = target;
        target.data.grabbingPlayer = character;
        // The hold: a joint on the grabber.
        character.data.grabJoint = gameObject.AddComponent<FixedJoint>();
    }

    [PunRPC]
    public void RPCA_GrabUnattach()
    {
        if (character.data.grabbedPlayer != null) character.data.grabbedPlayer.data.grabbingPlayer = null;
        character.data.grabbedPlayer = null;
        if (character.data.grabJoint != null) Object.Destroy(character.data.grabJoint);
        character.data.grabJoint = null;
    }

    // Scouts within kickDistance and kickAngle of the look direction are knocked down and pushed.
    public void KickCast()
    {
        foreach (Character other in Character.AllCharacters)
        {
            if (other == null || other == character) continue;
            Vector3 to = other.Center - character.Center;
            if (to.magnitude > kickDistance * kickRange || Vector3.Angle(character.data.lookDirection, to) > kickAngle) continue;
            other.Fall(kickRagdollTime);
            other.AddForce(to.normalized * kickForce);
        }
    }
}

public class CharacterCarrying : MonoBehaviour
{
    public Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    // A carried scout rides on the carrier's back.
    private void FixedUpdate()
    {
        Character carrier = character.data.carrier;
        if (character.data.isCarried && carrier != null) character.transform.position = carrier.Center + Vector3.up * 0.5f;
    }

    // The carried scout's backpack falls off: the master drops it as an item.
    [PunRPC]
    public void RPCA_StartCarry(PhotonView targetView)
    {
        Character target = targetView != null ? targetView.GetComponent<Character>() : null;
        if (target == null) return;
        if (target.player != null && !target.player.backpackSlot.IsEmpty())
            target.refs.items.DropItemFromSlotRPC(Player.BackpackSlotID, target.Center);
        character.data.carriedPlayer = target;
        target.data.isCarried = true;
        target.data.carrier = character;
        target.refs.carriying.ToggleCarryPhysics(true);
        character.refs.afflictions.UpdateWeight();
    }

    public void Drop(Character target)
    {
        character.photonView.RPC("RPCA_Drop", RpcTarget.All, target.photonView);
    }

    [PunRPC]
    public void RPCA_Drop(PhotonView targetView)
    {
        Character target = targetView != null ? targetView.GetComponent<Character>() : null;
        if (character.data.carriedPlayer == target) character.data.carriedPlayer = null;
        if (target != null)
        {
            target.data.isCarried = false;
            target.data.carrier = null;
            target.refs.carriying.ToggleCarryPhysics(false);
        }
        character.refs.afflictions.UpdateWeight();
    }

    // A carried body does not move by itself.
    public void ToggleCarryPhysics(bool carried)
    {
        foreach (Bodypart part in character.refs.ragdoll.partList)
            if (part != null && part.Rig != null) part.Rig.isKinematic = carried;
    }
}

public class CharacterBalloons : MonoBehaviour
{
    public Character character;
    public List<TiedBalloon> tiedBalloons = new List<TiedBalloon>();
    public bool _isParachuteOpen;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    // An open parachute caps the fall speed.
    private void FixedUpdate()
    {
        if (!_isParachuteOpen) return;
        if (character.data.isGrounded || character.data.isClimbingAnything) { _isParachuteOpen = false; return; }
        foreach (Bodypart part in character.refs.ragdoll.partList)
            if (part != null && part.Rig != null && part.Rig.linearVelocity.y < -3f)
                part.Rig.linearVelocity = new Vector3(part.Rig.linearVelocity.x, -3f, part.Rig.linearVelocity.z);
    }

    public void SetParachute(bool open)
    {
        character.photonView.RPC("RPC_SetParachute", RpcTarget.All, open);
    }

    [PunRPC]
    public void RPC_SetParachute(bool open)
    {
        _isParachuteOpen = open;
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public Character character;
    public List<Bodypart> partList = new List<Bodypart>();
    public List<Collider> colliderList = new List<Collider>();

    private void Awake()
    {
        character = GetComponentInParent<Character>();
        partList.AddRange(GetComponentsInChildren<Bodypart>());
        foreach (Bodypart part in partList) colliderList.AddRange(part.GetComponents<Collider>());
    }

    private void LateUpdate()
    {
        SaveAdditionalTransformPositions();
    }

    // Where the head should stand above the hip, for the animation.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SaveAdditionalTransformPositions()
    {
        Bodypart hip = character.GetBodypart(BodypartType.Hip), head = character.GetBodypart(BodypartType.Head);
        if (hip != null && head != null) character.data.targetHeadHeight = head.transform.position.y - hip.transform.position.y;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ToggleCollision(bool enableCollision)
    {
        foreach (Collider collider in colliderList) if (collider != null) collider.enabled = enableCollision;
    }

    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider != null ? collider.GetComponentInParent<Character>() : null;
        return character != null;
    }
}

public class CharacterVoiceHandler : MonoBehaviour
{
    public Character m_character;
    public AudioSource m_source;
    public float volume = 1f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_source = GetComponent<AudioSource>();
    }

    // The voice is silent while its scout is dead.
    private void Update()
    {
        if (m_source != null && m_character != null) m_source.volume = m_character.data.dead ? 0f : volume;
    }
}

public class CharacterInteractible : MonoBehaviour
{
    public Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    // A scout down can be carried or eaten.
    public bool IsInteractible(Character interactor)
    {
        return interactor != null && interactor != character && (character.data.passedOut || character.data.fullyPassedOut || character.data.dead);
    }

    // A scout down is picked up and carried by whoever interacts with him.
    public void Interact(Character interactor)
    {
        if (IsInteractible(interactor)) interactor.photonView.RPC("RPCA_StartCarry", RpcTarget.All, character.photonView);
    }

    // Someone holding an item may use it on a scout (feed them, or the dagger).
    public bool IsSecondaryInteractible(Character interactor)
    {
        return interactor != null && interactor != character && interactor.data.currentItem != null;
    }

    public string GetName()
    {
        return character.characterName;
    }

    // The eaten scout dies; the eater's hunger goes.
    public void GetEaten(Character eater)
    {
        eater.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, 1f);
        if (character.IsLocal) character.DieInstantly();
    }
}

// Makes scouts: a GameObject with the character components and a ragdoll of Bodyparts.
public class CharacterSpawner : MonoBehaviourPun
{
    public Vector3 spawnPoint;

    // A scout made by the network from the "Character" prefab, under the given name.
    public static Character CreateScout(string scoutName, Vector3 position)
    {
        GameObject scout = PhotonNetwork.Instantiate("Character", position, Quaternion.identity);
        scout.name = scoutName;
        return scout.GetComponent<Character>();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal Character SpawnMyPlayerCharacter(SpawnFlavor spawnFlavor, bool initializeNewScout)
    {
        Character scout = CreateScout("Character [" + PhotonNetwork.LocalPlayer.NickName + "]", spawnPoint);
        if (initializeNewScout) scout.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, Ascents.startingCurse);
        return scout;
    }

    // A player who joins mid-run: alive at the spawn if canRevive, otherwise dead.
    [PunRPC]
    private void RPC_NewPlayerSpawn(bool canRevive)
    {
        Character scout = SpawnMyPlayerCharacter(default(SpawnFlavor), false);
        if (!canRevive) scout.DieInstantly();
    }
}
