// Stand-in for the game's CharacterAfflictions (a scout's statuses and timed afflictions): only what src/ uses.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class CharacterAfflictions : MonoBehaviour
{
    // Ordered as src/ reads them: Curse is 5, the carry weight 7, the kept arrows (Thorns) 12,
    // Web the last of the statuses a cure-all lowers in part.
    public enum STATUSTYPE
    {
        Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Spores, Web, PoisonIvy, Thorns,
        InfiniteStamina, Petrify
    }

    public static readonly int StatusCount = System.Enum.GetNames(typeof(STATUSTYPE)).Length;

    public Character character;
    public float[] currentStatuses = new float[StatusCount];
    // Changes SetAll asks for, applied by the next UpdateNormalStatuses.
    public float[] currentIncrementalStatuses = new float[StatusCount];
    public float[] currentDecrementalStatuses = new float[StatusCount];
    public List<Affliction> afflictionList = new List<Affliction>();
    // Thorns on the body; AddThorn sticks the first free one of a type in.
    public List<ThornOnMe> physicalThorns = new List<ThornOnMe>();
    public bool m_inAirport;

    public float hungerPerSecond = 0.0005f;
    public float drowsyReductionPerSecond = 0.01f;
    public float hotReductionPerSecond = 0.02f;
    public float poisonReductionPerSecond = 0.005f;
    public float sporesReductionPerSecond = 0.005f;

    public bool isWebbed => GetCurrentStatus(STATUSTYPE.Web) > 0f;
    public bool isStruggling => isWebbed;
    public bool shouldPassOut => statusSum >= 1f;

    public float statusSum
    {
        get
        {
            float sum = 0f;
            foreach (float value in currentStatuses) sum += value;
            return sum;
        }
    }

    private void Awake()
    {
        if (character == null) character = GetComponent<Character>();
    }

    private void Update()
    {
        if (character == null || !character.IsLocal || character.data.dead) return;
        UpdateNormalStatuses();
        for (int i = afflictionList.Count - 1; i >= 0; i--)
        {
            if (i >= afflictionList.Count) continue;
            Affliction affliction = afflictionList[i];
            if (affliction.Tick()) RemoveAffliction(affliction, false, true);
        }
    }

    // The owner's natural changes each frame: requested changes, hunger, night cold and recovery.
    public void UpdateNormalStatuses()
    {
        float dt = Time.deltaTime;
        for (int i = 0; i < currentStatuses.Length; i++)
        {
            currentStatuses[i] = Mathf.Max(0f, currentStatuses[i] + currentIncrementalStatuses[i] - currentDecrementalStatuses[i]);
            currentIncrementalStatuses[i] = 0f;
            currentDecrementalStatuses[i] = 0f;
        }
        AddStatus(STATUSTYPE.Hunger, hungerPerSecond * Ascents.hungerRateMultiplier * dt, false, false, false);
        if (Ascents.isNightCold && DayNightManager.instance != null && DayNightManager.instance.isDay < 0.5f)
            AddStatus(STATUSTYPE.Cold, Ascents.nightColdRate * dt, false, false, false);
        SubtractStatus(STATUSTYPE.Drowsy, drowsyReductionPerSecond * dt, false, true);
        SubtractStatus(STATUSTYPE.Hot, hotReductionPerSecond * dt, false, true);
        SubtractStatus(STATUSTYPE.Spores, sporesReductionPerSecond * dt, false, true);
        if (GetCurrentStatus(STATUSTYPE.Poison) > 0f)
        {
            SubtractStatus(STATUSTYPE.Poison, poisonReductionPerSecond * dt, false, true);
            if (GetCurrentStatus(STATUSTYPE.Poison) <= 0f) ClearPoisonAfflictions();
        }
    }

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        int i = (int)statusType;
        return i >= 0 && i < currentStatuses.Length ? currentStatuses[i] : 0f;
    }

    // Adds to a status at once. False when nothing was added (an invincible scout, or a status a
    // skeleton does not feel).
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true,
        bool notify = true, bool ignoreInvincibility = false, bool ignoreSkeleton = false)
    {
        if (amount <= 0f || character.statusesLocked) return false;
        if (!ignoreInvincibility && character.data.isInvincible && statusType != STATUSTYPE.Curse) return false;
        if (!ignoreSkeleton && character.data.isSkeleton && !StatusAffectsSkeleton(statusType)) return false;
        int i = (int)statusType;
        currentStatuses[i] += amount;
        if (playEffects)
        {
            StatusSFX(statusType, amount);
            if (character == Character.observedCharacter && GUIManager.instance != null) GUIManager.instance.AddStatusFX(statusType, amount);
            PlayParticle(statusType);
        }
        character.ClampStamina();
        if (notify && !fromRPC) PushStatuses();
        return true;
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        int i = (int)statusType;
        if (amount <= 0f || i >= currentStatuses.Length) return;
        currentStatuses[i] = Mathf.Max(0f, currentStatuses[i] - amount);
        if (!fromRPC && !decreasedNaturally) PushStatuses();
    }

    // Status resistance (an affliction that halves a status) is not modelled; the flag is kept.
    public void AdjustStatus(STATUSTYPE statusType, float amount, bool resistanceAffected = true)
    {
        if (amount > 0f) AddStatus(statusType, amount);
        else SubtractStatus(statusType, -amount);
    }

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatuses = true)
    {
        currentStatuses[(int)statusType] = Mathf.Max(0f, amount);
        if (pushStatuses) PushStatuses();
    }

    // Asks for the given statuses: the next UpdateNormalStatuses moves there.
    public void SetAll(float[] statuses, bool pushStatuses = true)
    {
        for (int i = 0; i < statuses.Length && i < currentStatuses.Length; i++)
        {
            float change = statuses[i] - currentStatuses[i];
            currentIncrementalStatuses[i] = Mathf.Max(0f, change);
            currentDecrementalStatuses[i] = Mathf.Max(0f, -change);
        }
        if (pushStatuses) PushStatuses();
    }

    // The statuses the owner sent.
    [PunRPC]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ApplyStatusesFromFloatArray(float[] statuses)
    {
        for (int i = 0; i < statuses.Length && i < currentStatuses.Length; i++) currentStatuses[i] = statuses[i];
    }

    public void PushStatuses()
    {
        if (character != null && character.IsLocal && PhotonNetwork.InRoom)
            character.photonView.RPC("ApplyStatusesFromFloatArray", RpcTarget.Others, (object)currentStatuses.Clone());
    }

    public bool StatusIsCurable(STATUSTYPE statusType, bool includeCurse, bool includePetrify)
    {
        if (statusType == STATUSTYPE.Weight) return false;
        if (statusType == STATUSTYPE.Curse) return includeCurse;
        if (statusType == STATUSTYPE.Petrify) return includePetrify;
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ClearAllStatus(bool excludeCurse = true, bool excludePetrify = true)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
            if (StatusIsCurable((STATUSTYPE)i, !excludeCurse, !excludePetrify)) currentStatuses[i] = 0f;
        PushStatuses();
    }

    // A skeleton has no flesh to starve, tire, burn or poison; the fog still chills its bones.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool StatusAffectsSkeleton(STATUSTYPE type)
    {
        switch (type)
        {
            case STATUSTYPE.Injury:
            case STATUSTYPE.Crab:
            case STATUSTYPE.Curse:
            case STATUSTYPE.Weight:
            case STATUSTYPE.Web:
            case STATUSTYPE.Thorns:
            case STATUSTYPE.Petrify:
                return true;
            case STATUSTYPE.Cold:
                return character.data.isInFog;
            default:
                return false;
        }
    }

    // The sun's heat, kept off by sunscreen.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddSunHeat(float amount)
    {
        if (!character.data.wearingSunscreen) AddStatus(STATUSTYPE.Hot, amount);
    }

    public void AddPetrify(int amount)
    {
        character.data.SetPetrify(character.data.petrifyAmount + amount);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DieToRitualDagger()
    {
        character.DieInstantly();
    }

    // Weight from what the scout carries (2.5 points a carry step) and thorns stuck in him.
    public void UpdateWeight()
    {
        int steps = 0;
        Player player = character.player;
        if (player != null)
        {
            foreach (ItemSlot slot in player.itemSlots)
                if (slot != null && !slot.IsEmpty() && slot.prefab != null) steps += slot.prefab.CarryWeight;
            if (player.backpackSlot != null && !player.backpackSlot.IsEmpty()) steps += 1;
        }
        if (character.data.carriedPlayer != null) steps += 8;
        int thorns = 0;
        foreach (ThornOnMe thorn in physicalThorns)
            if (thorn != null && thorn.stuckIn) thorns++;
        currentStatuses[(int)STATUSTYPE.Weight] = 0.025f * steps;
        currentStatuses[(int)STATUSTYPE.Thorns] = 0.025f * thorns;
        character.ClampStamina();
    }

    public void AddThorn(Vector3 position, int thornType)
    {
        foreach (ThornOnMe thorn in physicalThorns)
        {
            if (thorn == null || thorn.stuckIn || thorn.type != thornType) continue;
            thorn.stuckIn = true;
            thorn.transform.position = position;
            UpdateWeight();
            return;
        }
    }

    // A status's sound, from an AudioSource on a child named after the status.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StatusSFX(STATUSTYPE sT, float amount)
    {
        Transform child = transform.Find(sT.ToString());
        AudioSource source = child != null ? child.GetComponent<AudioSource>() : null;
        if (source != null && amount > 0f) source.Play();
    }

    // A status's particles, from a ParticleSystem on a child named after the status.
    public void PlayParticle(STATUSTYPE statusType)
    {
        Transform child = transform.Find(statusType.ToString());
        ParticleSystem particles = child != null ? child.GetComponent<ParticleSystem>() : null;
        if (particles != null) particles.Play();
    }

    // Another of the same type stacks onto the one already on; a new one is applied.
    public void AddAffliction(Affliction affliction, bool fromRPC = false)
    {
        if (HasAfflictionType(affliction.GetAfflictionType(), out Affliction present))
        {
            present.Stack(affliction);
            return;
        }
        affliction.character = character;
        afflictionList.Add(affliction);
        affliction.OnApplied();
    }

    public void RemoveAffliction(Affliction affliction, bool fromRPC, bool triggerEffects)
    {
        if (!afflictionList.Remove(affliction)) return;
        if (triggerEffects) affliction.OnRemoved();
    }

    public bool HasAfflictionType(Affliction.AfflictionType afflictionType, out Affliction affliction)
    {
        affliction = afflictionList.Find(a => a.GetAfflictionType() == afflictionType);
        return affliction != null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ClearPoisonAfflictions()
    {
        foreach (Affliction affliction in afflictionList.ToArray())
            if (affliction.GetAfflictionType() == Affliction.AfflictionType.PoisonOverTime) RemoveAffliction(affliction, false, true);
    }

    public void ClearAllAfflictions()
    {
        foreach (Affliction affliction in afflictionList.ToArray()) RemoveAffliction(affliction, false, true);
    }
}
