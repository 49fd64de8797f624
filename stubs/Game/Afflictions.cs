// Stand-in for the game's Affliction (a timed effect on a scout) and the Peak.Afflictions kinds src/ uses: only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

public abstract class Affliction
{
    public enum AfflictionType
    {
        InfiniteStamina, FasterBoi, AdjustDrowsyOverTime, AdjustColdOverTime, Chaos, Glowing, Blind, ClearAllStatus,
        Invincibility, LowGravity, MassSuperJump, Numb, RadiateInfiniteStam, PoisonOverTime, HealOverTime, Sunscreen
    }

    public float totalTime;
    public float timeElapsed;
    public Character character;

    public abstract AfflictionType GetAfflictionType();

    // What a character is given: a copy of an item's affliction, so the item's own stays as built.
    internal virtual Affliction Copy() => (Affliction)MemberwiseClone();

    public virtual void OnApplied() { }

    public virtual void OnRemoved() { }

    public virtual void UpdateEffect() { }

    // Another of the same kind arriving adds its time.
    public virtual void Stack(Affliction incomingAffliction)
    {
        totalTime += incomingAffliction.totalTime;
    }

    // One frame; true once the time is up.
    public bool Tick()
    {
        timeElapsed += Time.deltaTime;
        UpdateEffect();
        return timeElapsed >= totalTime;
    }
}

namespace Peak.Afflictions
{
    // Stamina stays full; the drowsy partner comes when it ends.
    public class Affliction_InfiniteStamina : Affliction
    {
        public float climbDelay;
        public Affliction drowsyAffliction;

        public Affliction_InfiniteStamina() { }

        public Affliction_InfiniteStamina(float totalTime)
        {
            this.totalTime = totalTime;
        }

        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;

        public override void UpdateEffect()
        {
            if (character.data.isClimbing && timeElapsed < climbDelay) return;
            character.data.currentStamina = character.GetMaxStamina();
        }

        // The drowsy partner is copied along, as it is at the time.
        internal override Affliction Copy()
        {
            var copy = (Affliction_InfiniteStamina)base.Copy();
            copy.drowsyAffliction = drowsyAffliction?.Copy();
            return copy;
        }

        public override void Stack(Affliction incomingAffliction)
        {
            base.Stack(incomingAffliction);
            if (drowsyAffliction != null)
                drowsyAffliction.Stack(((Affliction_InfiniteStamina)incomingAffliction).drowsyAffliction);
        }

        public override void OnRemoved()
        {
            if (drowsyAffliction != null) character.refs.afflictions.AddAffliction(drowsyAffliction);
        }
    }

    public class Affliction_AdjustDrowsyOverTime : Affliction
    {
        public float statusPerSecond;

        public Affliction_AdjustDrowsyOverTime() { }

        public Affliction_AdjustDrowsyOverTime(float statusPerSecond, float totalTime)
        {
            this.statusPerSecond = statusPerSecond;
            this.totalTime = totalTime;
        }

        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustDrowsyOverTime;

        public override void UpdateEffect()
        {
            character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Drowsy, statusPerSecond * Time.deltaTime);
        }
    }

    public class Affliction_AdjustColdOverTime : Affliction
    {
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustColdOverTime;

        public override void UpdateEffect()
        {
            character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Cold, statusPerSecond * Time.deltaTime);
        }
    }

    // Faster walking and climbing; drowsiness when it ends. Climbing holds the clock for climbDelay
    // seconds, counted in bonusTime.
    public class Affliction_FasterBoi : Affliction
    {
        public float moveSpeedMod;
        public float climbSpeedMod;
        public float drowsyOnEnd;
        public float climbDelay;
        public float bonusTime;

        public override AfflictionType GetAfflictionType() => AfflictionType.FasterBoi;

        public override void OnApplied()
        {
            character.refs.movement.movementModifier += moveSpeedMod;
            character.refs.climbing.climbSpeedMod += climbSpeedMod;
        }

        public override void UpdateEffect()
        {
            if (character.data.isClimbing && bonusTime < climbDelay)
            {
                bonusTime += Time.deltaTime;
                timeElapsed -= Time.deltaTime;
            }
        }

        public override void Stack(Affliction incomingAffliction)
        {
            base.Stack(incomingAffliction);
        }

        public override void OnRemoved()
        {
            character.refs.movement.movementModifier -= moveSpeedMod;
            character.refs.climbing.climbSpeedMod -= climbSpeedMod;
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, drowsyOnEnd);
        }
    }

    // Spreads statusAmount over random statuses, a step at a time; the curse counts half.
    public class Affliction_Chaos : Affliction
    {
        public float statusAmount = 0.5f;
        public float step = 0.1f;

        public override AfflictionType GetAfflictionType() => AfflictionType.Chaos;

        public override void OnApplied()
        {
            List<CharacterAfflictions.STATUSTYPE> statuses = new List<CharacterAfflictions.STATUSTYPE>();
            statuses.Add(CharacterAfflictions.STATUSTYPE.Injury);
            statuses.Add(CharacterAfflictions.STATUSTYPE.Hunger);
            statuses.Add(CharacterAfflictions.STATUSTYPE.Cold);
            statuses.Add(CharacterAfflictions.STATUSTYPE.Poison);
            statuses.Add(CharacterAfflictions.STATUSTYPE.Curse);
            statuses.Add(CharacterAfflictions.STATUSTYPE.Drowsy);
            statuses.Add(CharacterAfflictions.STATUSTYPE.Hot);
            statuses.Add(CharacterAfflictions.STATUSTYPE.Spores);
            CharacterAfflictions afflictions = character.refs.afflictions;
            float left = statusAmount;
            while (left > 0f)
            {
                CharacterAfflictions.STATUSTYPE type = statuses[Random.Range(0, statuses.Count)];
                float amount = Mathf.Min(step, left);
                left -= amount;
                if (type == CharacterAfflictions.STATUSTYPE.Curse) amount *= 0.5f;
                afflictions.AddStatus(type, amount);
            }
        }
    }

    // A light on the scout while it lasts.
    public class Affliction_Glowing : Affliction
    {
        public GameObject pointLightPref;
        private GameObject light;

        public override AfflictionType GetAfflictionType() => AfflictionType.Glowing;

        public override void OnApplied()
        {
            if (pointLightPref == null) return;
            light = Object.Instantiate(pointLightPref, character.Center, Quaternion.identity);
            light.transform.SetParent(character.transform, true);
        }

        public override void OnRemoved()
        {
            if (light != null) Object.Destroy(light);
        }
    }

    public class Affliction_Blind : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Blind;

        public override void OnApplied()
        {
            character.AddIllegalStatus("BLIND", totalTime);
        }
    }

    public class Affliction_ClearAllStatus : Affliction
    {
        public bool excludeCurse = true;

        public override AfflictionType GetAfflictionType() => AfflictionType.ClearAllStatus;

        public override void OnApplied()
        {
            character.refs.afflictions.ClearAllStatus(excludeCurse);
        }
    }

    // Sunscreen on the scout while it lasts.
    public class Affliction_Sunscreen : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Sunscreen;

        public override void OnApplied() => character.data.wearingSunscreen = true;

        public override void OnRemoved() => character.data.wearingSunscreen = false;
    }

    public class Affliction_Invincibility : Affliction
    {
        public bool isFromMilk;

        public override AfflictionType GetAfflictionType() => AfflictionType.Invincibility;

        public override void OnApplied() => character.data.RecalculateInvincibility();

        public override void OnRemoved() => character.data.RecalculateInvincibility();
    }

    // Gravity lowered by a tenth a step of lowGravAmount.
    public class Affliction_LowGravity : Affliction
    {
        public int lowGravAmount;

        public Affliction_LowGravity(int lowGravAmount, float totalTime)
        {
            this.lowGravAmount = lowGravAmount;
            this.totalTime = totalTime;
        }

        public override AfflictionType GetAfflictionType() => AfflictionType.LowGravity;

        public override void UpdateEffect()
        {
            character.AddForce(Vector3.up * 0.981f * lowGravAmount);
        }
    }

    // Everyone within radius jumps and floats for lowGravTime.
    public class Affliction_MassSuperJump : Affliction
    {
        public float radius = 4f;
        public float lowGravTime = 1f;
        public float jumpForce = 20f;

        public override AfflictionType GetAfflictionType() => AfflictionType.MassSuperJump;

        public override void OnApplied()
        {
            foreach (Character other in Character.AllCharacters)
            {
                if (other == null || Vector3.Distance(other.Center, character.Center) > radius) continue;
                other.AddForce(Vector3.up * jumpForce);
                other.refs.afflictions.AddAffliction(new Affliction_LowGravity(1, lowGravTime));
            }
        }
    }

    // Heals injury evenly over its time, maxHealing in all.
    public class Affliction_HealOverTime : Affliction
    {
        public float maxHealing;

        public override AfflictionType GetAfflictionType() => AfflictionType.HealOverTime;

        public override void UpdateEffect()
        {
            character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, maxHealing * Time.deltaTime / totalTime);
        }
    }

    // Statuses are not felt while it lasts; the stand-in has no effect beyond its time.
    public class Affliction_Numb : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Numb;
    }

    // Scouts within radius get infinite stamina for as long as this lasts.
    public class Affliction_RadiateInfiniteStam : Affliction
    {
        public float radius = 5f;

        public override AfflictionType GetAfflictionType() => AfflictionType.RadiateInfiniteStam;

        public override void OnApplied()
        {
            foreach (Character other in Character.AllCharacters)
                if (other != null && Vector3.Distance(other.Center, character.Center) <= radius)
                    other.refs.afflictions.AddAffliction(new Affliction_InfiniteStamina(totalTime));
        }
    }
}
