// Stand-in for the game's item actions (ItemAction and the Action_* components an item runs when used): only what src/ uses.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// Something an item does when used; the item sets character to its user before RunAction.
public class ItemAction : MonoBehaviour
{
    public Item item;
    public Character character;
    // Run when the use's cast finishes (rather than when it starts).
    public bool OnCastFinished;

    protected virtual void Awake()
    {
        if (item == null) item = GetComponent<Item>();
    }

    public virtual void RunAction()
    {
    }
}

public class Action_RestoreHunger : ItemAction
{
    public float restorationAmount;

    public override void RunAction()
    {
        if (character != null) character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount, false, false);
    }
}

public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;

    public override void RunAction()
    {
        if (character == null) return;
        if (changeAmount >= 0f) character.refs.afflictions.AddStatus(statusType, changeAmount);
        else character.refs.afflictions.SubtractStatus(statusType, -changeAmount, false, false);
    }
}

public class Action_GiveExtraStamina : ItemAction
{
    public float amount;

    public override void RunAction()
    {
        if (character != null) character.AddExtraStamina(amount);
    }
}

// Clears every status except the excluded ones.
public class Action_ClearAllStatus : ItemAction
{
    public bool excludeCurse = true;
    public List<CharacterAfflictions.STATUSTYPE> defaultExclusions = new List<CharacterAfflictions.STATUSTYPE>();
    public List<CharacterAfflictions.STATUSTYPE> otherExclusions = new List<CharacterAfflictions.STATUSTYPE>();

    public override void RunAction()
    {
        if (character == null) return;
        CharacterAfflictions afflictions = character.refs.afflictions;
        foreach (CharacterAfflictions.STATUSTYPE type in System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            if (defaultExclusions.Contains(type) || otherExclusions.Contains(type)) continue;
            if (excludeCurse && type == CharacterAfflictions.STATUSTYPE.Curse) continue;
            afflictions.SubtractStatus(type, afflictions.GetCurrentStatus(type), false, false);
        }
    }
}

// Poison given over inflictionTime seconds, after a delay.
public class Action_InflictPoison : ItemAction
{
    public float delay;
    public float inflictionTime;
    public float poisonPerSecond;

    public override void RunAction()
    {
        if (character != null) character.StartCoroutine(Inflict(character));
    }

    private IEnumerator Inflict(Character target)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        float given = 0f;
        while (target != null && given < inflictionTime)
        {
            float step = Mathf.Min(Time.deltaTime, inflictionTime - given);
            target.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, poisonPerSecond * step);
            given += step;
            yield return null;
        }
    }
}

public class Action_ApplyAffliction : ItemAction
{
    public Affliction affliction;
    public Affliction[] extraAfflictions = new Affliction[0];

    public override void RunAction()
    {
        if (character == null) return;
        if (affliction != null) character.refs.afflictions.AddAffliction(affliction.Copy());
        if (extraAfflictions != null)
            foreach (Affliction extra in extraAfflictions)
                if (extra != null) character.refs.afflictions.AddAffliction(extra.Copy());
    }
}

// Gives the affliction to every character near the item; each client applies it to its own.
public class Action_ApplyMassAffliction : ItemAction
{
    public Affliction affliction;
    public float radius = 10f;

    public override void RunAction()
    {
        TryAddAfflictionToLocalCharacter();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TryAddAfflictionToLocalCharacter()
    {
        Character local = Character.localCharacter;
        if (local == null || affliction == null) return;
        if (Vector3.Distance(local.Center, transform.position) <= radius) local.refs.afflictions.AddAffliction(affliction);
    }
}

// The bugle: every Scoutmaster chases the user for a while.
public class Action_CallScoutmaster : ItemAction
{
    public float forcedChaseTime = 10f;

    public override void RunAction()
    {
        if (character == null) return;
        foreach (Scoutmaster scoutmaster in FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None))
            scoutmaster.SetCurrentTarget(character, forcedChaseTime);
    }
}

// A mushroom's random effect: an index into the MushroomManager's table.
public class Action_RandomMushroomEffect : ItemAction
{
    public int mushroomTypeIndex;
    public bool useDebugEffect;
    public int debugEffect;
    public float fartForce = 10f;
    public int lastEffect = -1;

    public override void RunAction()
    {
        if (character == null) return;
        if (useDebugEffect)
        {
            lastEffect = debugEffect;
            return;
        }
        MushroomManager manager = MushroomManager.instance;
        if (manager == null || manager.mushroomEffects.Length == 0) return;
        int index = mushroomTypeIndex % manager.mushroomEffects.Length;
        lastEffect = manager.mushroomEffects[index];
        character.AddExtraStamina(manager.mushroomStamAmt[index]);
    }
}

// The blowgun: a dart along the holder's look that gives its afflictions to the character hit.
public class Action_RaycastDart : ItemAction
{
    public float maxDistance = 30f;
    public Affliction[] afflictionsOnHit = new Affliction[0];

    public override void RunAction()
    {
        if (character == null) return;
        Vector3 origin = character.Center;
        if (!Physics.Raycast(origin, character.data.lookDirection, out RaycastHit hit, maxDistance)) return;
        Character target = hit.collider.GetComponentInParent<Character>();
        if (target != null) item.photonView.RPC("RPC_DartImpact", RpcTarget.All, target.photonView.ViewID, origin, hit.point);
    }

    [PunRPC]
    public void RPC_DartImpact(int characterID, Vector3 origin, Vector3 endpoint)
    {
        PhotonView view = PhotonView.Find(characterID);
        Character target = view != null ? view.GetComponent<Character>() : null;
        if (target == null || !target.IsLocal) return;
        foreach (Affliction affliction in afflictionsOnHit)
            if (affliction != null) target.refs.afflictions.AddAffliction(affliction);
    }
}

// Spends one use of the item; at none left it is used up.
public class Action_ReduceUses : ItemAction
{
    public bool consumeOnFullyUsed = true;

    public override void RunAction()
    {
        item.photonView.RPC("ReduceUsesRPC", RpcTarget.All);
    }

    [PunRPC]
    public void ReduceUsesRPC()
    {
        OptionableIntItemData uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData || uses.Value <= 0) return;
        uses.Value--;
        if (item.totalUses > 0) item.SetUseRemainingPercentage((float)uses.Value / item.totalUses);
        if (uses.Value == 0 && consumeOnFullyUsed && character != null && character.IsLocal)
            item.StartCoroutine(item.ConsumeDelayed(false));
    }
}

// The ritual dagger used on someone: the target dies.
public class Action_SacrificeFriend : ItemAction
{
    public override void RunAction()
    {
        if (character != null) character.refs.afflictions.DieToRitualDagger();
    }
}

// Warps the user next to a random other scout at least minimumDistance away.
public class Action_WarpToRandomPlayer : ItemAction
{
    public float minimumDistance = 10f;
    public SFX_Instance[] warpSFX = new SFX_Instance[0];

    public override void RunAction()
    {
        if (character == null) return;
        List<Character> candidates = new List<Character>();
        foreach (Character other in Character.AllCharacters)
            if (other != null && other != character && !other.data.dead && Vector3.Distance(other.Center, character.Center) >= minimumDistance)
                candidates.Add(other);
        if (candidates.Count == 0) return;
        foreach (SFX_Instance sfx in warpSFX) sfx.Play();
        Character chosen = candidates[Random.Range(0, candidates.Count)];
        character.photonView.RPC("WarpPlayerRPC", RpcTarget.All, chosen.Center, true);
    }
}

// Plays the item's use animation, locally or on every client.
public class Action_PlayItemAnimation : ItemAction
{
    public bool useRPC;
    public string animationName = "Use";

    public override void RunAction()
    {
        if (useRPC) item.photonView.RPC("PlayAnimationRPC", RpcTarget.All);
        else PlayAnimationRPC();
    }

    [PunRPC]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlayAnimationRPC()
    {
        Animator animator = GetComponentInChildren<Animator>();
        if (animator != null) animator.SetTrigger(animationName);
    }
}

// Spawns an object where the item is.
public class Action_Spawn : ItemAction
{
    public GameObject objectToSpawn;

    public override void RunAction()
    {
        if (objectToSpawn != null) Instantiate(objectToSpawn, transform.position, transform.rotation);
    }
}

// The talking doll: plays one of its responses.
public class Action_AskBingBong : ItemAction
{
    [System.Serializable]
    public class BingBongResponse
    {
        public SFX_Instance sfx;
    }

    public BingBongResponse[] responses = new BingBongResponse[0];
    public AudioSource source;

    public override void RunAction()
    {
        if (responses.Length == 0 || source == null) return;
        BingBongResponse response = responses[Random.Range(0, responses.Length)];
        if (response != null && response.sfx != null && response.sfx.clips.Length > 0)
        {
            source.clip = response.sfx.clips[0];
            source.Play();
        }
    }
}

// The scout cannon scroll: its use builds the cannon on the ground before its user.
public class Action_ConstructableScoutCannonScroll : ItemAction
{
    public GameObject constructedPrefab;

    public override void RunAction()
    {
        if (character == null || constructedPrefab == null) return;
        Vector3 ahead = Vector3.ProjectOnPlane(character.data.lookDirection, Vector3.up).normalized;
        PhotonNetwork.Instantiate(constructedPrefab.name, character.transform.position + ahead * 2f, Quaternion.LookRotation(ahead + Vector3.up));
    }
}

namespace Peak
{
    // Clones the item the holder looks at, petrifying the holder by petrify percent (petrifyMystical for mystical items).
    public class Action_CloneSelectedItem : ItemAction
    {
        public float range = 4f;
        public int petrify = 20;
        public int petrifyMystical = 50;

        public override void RunAction()
        {
            if (character == null || Interaction.instance == null) return;
            Interaction.instance.DoInteractableRaycasts(out IInteractible target, range, false);
            if (!(target is Item selected) || !ItemDatabase.TryGetItem(selected.itemID, out Item prefab)) return;
            PhotonNetwork.InstantiateItemRoom(prefab.gameObject.name, selected.transform.position + Vector3.up * 0.5f, selected.transform.rotation, true);
            int cost = (selected.itemTags & Item.ItemTags.Mystical) != 0 ? petrifyMystical : petrify;
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Petrify, cost / 100f);
        }
    }

    // Heals over time, grants invincibility, and petrifies the user in proportion to the healing.
    public class Action_HealingGem : ItemAction
    {
        public Affliction healingAffliction;
        public Peak.Afflictions.Affliction_Invincibility invincibilityAffliction;
        public float healingToPetrifyRatio = 1f;
        public float minPetrify = 0.1f;
        public float maxPetrify = 0.5f;

        public override void RunAction()
        {
            Heal(character);
        }

        // Used on another scout: that scout is healed.
        public void FeederAction(Character fedCharacter)
        {
            Heal(fedCharacter);
        }

        private void Heal(Character target)
        {
            if (target == null) return;
            CharacterAfflictions afflictions = target.refs.afflictions;
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Petrify, Mathf.Clamp(afflictions.statusSum * healingToPetrifyRatio, minPetrify, maxPetrify));
            if (healingAffliction != null) afflictions.AddAffliction(healingAffliction);
            if (invincibilityAffliction != null) afflictions.AddAffliction(invincibilityAffliction);
        }
    }

    // A super jump for the user, paid in petrification.
    public class Action_SuperJumpAmulet : ItemAction
    {
        public Affliction affliction;
        public float petrifyPerUse = 0.1f;

        public override void RunAction()
        {
            if (character == null) return;
            if (affliction != null) character.refs.afflictions.AddAffliction(affliction);
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Petrify, petrifyPerUse);
        }
    }
}
