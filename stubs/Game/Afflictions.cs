// Stand-in for the game's statuses and afflictions (global namespace, Peak.Afflictions): each status
// adds and clamps to 0..1, glass (petrify) counts as curse, and timed afflictions tick, apply their
// effect and run out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using UnityEngine;

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web, Wet, Petrify }

    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public List<Affliction> afflictionList = new List<Affliction>();
    public float hungerPerSecond = 0.0005f;
    public SFX_Instance fullPetrifySFX, injuryPetrify;

    /// <summary>What the statuses take off the stamina bar; glass is already in the curse.</summary>
    public float statusSum => currentStatuses.Where((v, i) => i != (int)STATUSTYPE.Petrify).Sum();

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public bool StatusAffectedByDifficultyMod(STATUSTYPE statusType) =>
        statusType == STATUSTYPE.Injury || statusType == STATUSTYPE.Hunger || statusType == STATUSTYPE.Cold || statusType == STATUSTYPE.Hot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true,
        bool notify = true, bool multiplied = true, bool fromItem = false)
    {
        if (amount <= 0f || character == null || character.data.dead) return false;
        if (character.data.isInvincible && statusType == STATUSTYPE.Injury) return false;
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Clamp(currentStatuses[i] + amount, 0f, 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        if (amount <= 0f) return;
        int i = (int)statusType;
        if (statusType == STATUSTYPE.Petrify)
        {
            int glass = Mathf.Min(character.data.petrifyAmount, Mathf.RoundToInt(amount * 100f));
            AddPetrify(-glass);
            return;
        }
        currentStatuses[i] = Mathf.Clamp(currentStatuses[i] - amount, 0f, 1f);
        if (statusType == STATUSTYPE.Curse && character.data.petrifyAmount > Mathf.CeilToInt(currentStatuses[i] * 100f - 0.001f))
            SetPetrify(Mathf.CeilToInt(currentStatuses[i] * 100f - 0.001f));
    }

    /// <summary>Glass: counted in whole points, and carried in the curse status.</summary>
    public void AddPetrify(int amount)
    {
        int before = character.data.petrifyAmount;
        SetPetrify(Mathf.Clamp(before + amount, 0, 100));
        int i = (int)STATUSTYPE.Curse;
        currentStatuses[i] = Mathf.Clamp(currentStatuses[i] + (character.data.petrifyAmount - before) * 0.01f, 0f, 1f);
    }

    private void SetPetrify(int amount)
    {
        character.data.petrifyAmount = Mathf.Max(0, amount);
        currentStatuses[(int)STATUSTYPE.Petrify] = character.data.petrifyAmount * 0.01f;
    }

    public void ClearAllStatus(bool excludeCurse = true, bool excludeGlass = false)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
        {
            if (excludeCurse && i == (int)STATUSTYPE.Curse) continue;
            if (excludeGlass && i == (int)STATUSTYPE.Petrify) continue;
            currentStatuses[i] = 0f;
        }
        if (!excludeGlass && !excludeCurse) character.data.petrifyAmount = 0;
    }

    public void PlayParticle(STATUSTYPE statusType) { }

    public void RemoveRandomThornLinq(int index) => SubtractStatus(STATUSTYPE.Thorns, 0.05f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAffliction(Affliction affliction, bool fromRPC = false)
    {
        if (affliction == null) return;
        affliction.character = character;
        var same = afflictionList.FirstOrDefault(a => a.GetAfflictionType() == affliction.GetAfflictionType());
        if (same != null) { same.OnRemoved(); afflictionList.Remove(same); }
        afflictionList.Add(affliction);
        affliction.OnApplied();
    }

    public bool HasAfflictionType(Affliction.AfflictionType type, out Affliction affliction)
    {
        affliction = afflictionList.FirstOrDefault(a => a.GetAfflictionType() == type);
        return affliction != null;
    }

    /// <summary>The weight status: what the scout carries, and the scout carried on the back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeight()
    {
        int weight = 0;
        var player = character.player;
        if (player != null)
            foreach (var slot in player.itemSlots) if (!slot.IsEmpty() && slot.prefab != null) weight += slot.prefab.CarryWeight;
        if (character.data.carriedPlayer != null) weight += 8;
        currentStatuses[(int)STATUSTYPE.Weight] = Mathf.Clamp01(weight * 0.025f);
    }

    private void Update()
    {
        if (character == null || character.data.dead) return;
        float dt = Time.deltaTime;
        foreach (var a in afflictionList.ToList())
        {
            a.timeElapsed += dt;
            a.UpdateEffect();
            if (a.totalTime > 0f && a.timeElapsed >= a.totalTime) { afflictionList.Remove(a); a.OnRemoved(); }
        }
        UpdateWeight();
        if (hungerPerSecond > 0f && !HasAfflictionType(Affliction.AfflictionType.NoHunger, out _))
            AddStatus(STATUSTYPE.Hunger, hungerPerSecond * dt);
    }
}

namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public enum AfflictionType { InfiniteStamina, Invincibility, HealAll, Chaos, FasterBoi, AdjustStatusOverTime, RadiateInfiniteStam, NoHunger, Sunscreen }
        public float totalTime;
        public float timeElapsed;
        public Character character;
        public abstract AfflictionType GetAfflictionType();
        public virtual void OnApplied() { }
        public virtual void UpdateEffect() { }
        public virtual void OnRemoved() { }
    }

    public class Affliction_InfiniteStamina : Affliction
    {
        public Affliction drowsyAffliction;
        public Affliction_InfiniteStamina() { }
        public Affliction_InfiniteStamina(float totalTime) { this.totalTime = totalTime; }
        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;
        public override void UpdateEffect() => character.data.currentStamina = Mathf.Max(character.data.currentStamina, character.GetMaxStamina());
    }

    public class Affliction_Invincibility : Affliction
    {
        public bool isFromMilk, isFromAmulet;
        public override AfflictionType GetAfflictionType() => AfflictionType.Invincibility;
        public override void OnApplied() => character.data.isInvincible = true;
        public override void OnRemoved() => character.data.isInvincible = false;
    }

    public class Affliction_HealAll : Affliction
    {
        public float maxHealing = 1f;
        public override AfflictionType GetAfflictionType() => AfflictionType.HealAll;
        public override void UpdateEffect()
        {
            if (maxHealing <= 0f || totalTime <= 0f) return;
            float step = maxHealing * Time.deltaTime / totalTime;
            character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, step);
        }
    }

    public class Affliction_AdjustStatusOverTime : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusPerSecond;
        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustStatusOverTime;
        public override void UpdateEffect()
        {
            var a = character.refs.afflictions;
            if (statusPerSecond > 0f) a.AddStatus(statusType, statusPerSecond * Time.deltaTime);
            else a.SubtractStatus(statusType, -statusPerSecond * Time.deltaTime);
        }
    }

    /// <summary>The scout wears sunscreen for its time.</summary>
    public class Affliction_Sunscreen : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Sunscreen;
        public override void OnApplied() => character.data.wearingSunscreen = true;
        public override void OnRemoved() => character.data.wearingSunscreen = false;
    }

    public class Affliction_FasterBoi : Affliction
    {
        public float moveSpeedMod = 1.5f, drowsyOnEnd = 0.2f;
        public override AfflictionType GetAfflictionType() => AfflictionType.FasterBoi;
        public override void OnApplied() => character.refs.movement.movementModifier += moveSpeedMod - 1f;
        public override void OnRemoved()
        {
            character.refs.movement.movementModifier -= moveSpeedMod - 1f;
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, drowsyOnEnd);
        }
    }

    public class Affliction_RadiateInfiniteStam : Affliction
    {
        public float radius = 10f, stamTime = 5f;
        public override AfflictionType GetAfflictionType() => AfflictionType.RadiateInfiniteStam;
        public override void OnApplied()
        {
            foreach (var c in Character.AllCharacters.Where(c => Vector3.Distance(c.Center, character.Center) <= radius))
                c.refs.afflictions.AddAffliction(new Affliction_InfiniteStamina(stamTime));
        }
    }

    /// <summary>Pandora's box: every status and the bonus stamina are rolled anew.</summary>
    public class Affliction_Chaos : Affliction
    {
        public float statusAmountAverage, statusAmountStandardDeviation, averageBonusStamina, standardDeviationBonusStamina;
        public Affliction_Chaos() { }
        public Affliction_Chaos(float statusAmountAverage, float statusAmountStandardDeviation, float averageBonusStamina, float standardDeviationBonusStamina)
        {
            this.statusAmountAverage = statusAmountAverage; this.statusAmountStandardDeviation = statusAmountStandardDeviation;
            this.averageBonusStamina = averageBonusStamina; this.standardDeviationBonusStamina = standardDeviationBonusStamina;
        }
        public override AfflictionType GetAfflictionType() => AfflictionType.Chaos;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnApplied()
        {
            var a = character.refs.afflictions;
            a.ClearAllStatus(true);
            float total = Mathf.Clamp(Normal(statusAmountAverage, statusAmountStandardDeviation), 0f, 0.9f);
            var kinds = new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Hunger, CharacterAfflictions.STATUSTYPE.Cold,
                CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Hot };
            var weights = kinds.Select(_ => UnityEngine.Random.value).ToArray();
            float sum = weights.Sum();
            for (int i = 0; i < kinds.Length; i++) a.AddStatus(kinds[i], total * weights[i] / sum);
            character.SetExtraStamina(Mathf.Clamp01(Normal(averageBonusStamina, standardDeviationBonusStamina)));
        }

        private static float Normal(float mean, float sd)
        {
            float u1 = 1f - UnityEngine.Random.value, u2 = UnityEngine.Random.value;
            return mean + sd * Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Sin(2f * Mathf.PI * u2);
        }
    }
}
