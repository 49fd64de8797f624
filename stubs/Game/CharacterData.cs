// Stand-in for the game's CharacterData, CharacterInput and CharacterStats (a scout's state, input and run stats): only what src/ uses.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterData : MonoBehaviour
{
    public Character character;

    // Life
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool fullyConscious = true;
    public bool zombified;
    public bool isSkeleton;
    public bool isScoutmaster;
    public float passedOutOnTheBeach;
    public float fallSeconds;
    public float currentRagdollControll = 1f;
    public bool isInvincible;
    public bool isInvincibleMilk;
    public bool isInFog;
    public bool isInWater;
    public bool wearingSunscreen;
    public int petrifyAmount;

    // Stamina
    public float currentStamina = 1f;
    public float extraStamina;
    public float sinceUseStamina;

    // Movement
    public bool isGrounded;
    public float sinceGrounded;
    public float groundedFor;
    public float sinceJump = 10f;
    public bool chargingJump;
    public int extraJumps;
    public float slippy;
    public float lastBouncedTime = -10f;
    public Vector3 avarageVelocity;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector2 lookValues;
    public float targetHeadHeight;
    public Character lastStoodOnPlayer;
    public float sinceStandOnPlayer;
    public bool hasParachute;

    // Climbing
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool hasClimbedSinceGrounded;
    public Vector3 climbPos;
    public Vector3 climbNormal;
    public RaycastHit climbHit;
    public ClimbModifierSurface climbMod;
    public ClimbHandle currentClimbHandle;
    public JungleVine heldVine;
    public float vinePercent;
    public float ropePercent;

    // Holding and carrying
    public Item currentItem;
    public Item currentStickyItem;
    public Character carrier;
    public Character carriedPlayer;
    public bool isCarried;
    public Condor carrierCondor;
    public Character grabbedPlayer;
    public Character grabbingPlayer;
    public Component grabJoint;

    public bool isClimbingAnything => isClimbing || isRopeClimbing || isVineClimbing;

    private void Awake()
    {
        if (character == null) character = GetComponent<Character>();
    }

    // Petrify is counted in points (0 to 100).
    public void SetPetrify(int amount)
    {
        petrifyAmount = Mathf.Clamp(amount, 0, 100);
    }

    // Invincibility from the afflictions the scout has now.
    public void RecalculateInvincibility()
    {
        isInvincible = false;
        isInvincibleMilk = false;
        foreach (Affliction affliction in character.refs.afflictions.afflictionList)
        {
            if (affliction is Peak.Afflictions.Affliction_Invincibility invincible)
            {
                isInvincible = true;
                isInvincibleMilk |= invincible.isFromMilk;
            }
        }
    }

    // A parachute in the scout's pockets.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateHasParachute()
    {
        hasParachute = false;
        if (character.player == null) return;
        foreach (ItemSlot slot in character.player.itemSlots)
            if (slot != null && !slot.IsEmpty() && slot.prefab != null && slot.prefab.GetComponent<Parachute>() != null)
                hasParachute = true;
    }
}

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public bool sprintIsPressed;
    public bool sprintWasPressed;
    public bool jumpIsPressed;
    public bool jumpWasPressed;
    public bool usePrimaryIsPressed;
    public bool usePrimaryWasPressed;
    public bool interactIsPressed;
    public bool interactWasPressed;
    // Held to charge a throw of the item in hand, let go to throw it.
    public bool dropIsPressed;

    // What the player presses this frame; the stand-in has no device, so a run sets the fields.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Sample()
    {
        jumpWasPressed &= jumpIsPressed;
        sprintWasPressed &= sprintIsPressed;
        usePrimaryWasPressed &= usePrimaryIsPressed;
        interactWasPressed &= interactIsPressed;
    }

    private void Update()
    {
        Sample();
    }
}

public class CharacterStats : MonoBehaviour
{
    public Character character;
    public bool won;
    public bool wonViaNadir;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    // The scout has won the run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Win(bool viaNadir)
    {
        won = true;
        wonViaNadir = viaNadir;
    }
}
