using UnityEngine;

namespace PeakRoguelike;

/// <summary>Per-item adjustments by level: glider, rope, rope shooter, light source, use time and tint.</summary>
public class LeveledItem : MonoBehaviour
{
    /// <summary>The item this component is on.</summary>
    public Item Item;

    /// <summary>The tree these adjustments follow — classified once, at Awake.</summary>
    public TreeId Tree;

    public float VanillaMinSegments;

    /// <summary>The rope's vanilla fuel, recorded by whoever builds the rope. `-1` → nothing recorded.</summary>
    public float VanillaRopeFuel = -1f;

    /// <summary>The level and branch the item was last tinted for.</summary>
    (int Level, int Branch) shownLevel = (-1, -1);

    /// <summary>The components adjusted by level, if the item has them.</summary>
    Glider glider;
    RopeTier ropeTier;
    RopeShooter shooter;
    Lantern lantern;
    StatusField warmth;

    /// <summary>The item's tint.</summary>
    readonly ItemTint tint = new();

    Peak.GloomSafeZone glow;
    bool sugar;
    float nextSugarCheck;

    /// <summary>Vanilla values captured once at Awake.</summary>
    float baseStam, baseYDrag, baseSoar, baseCast, baseShotMax, baseShotLen,
          baseUseTime, baseWarmth, baseGlow, baseGlowVisual, baseReach;

    /// <summary>The item's level and branch (see `Stats.For`).</summary>
    public (int Level, int Branch) Level => Stats.For(Item, Tree);

    void Awake()
    {
        Item = GetComponent<Item>();
        Tree = Trees.Classify(Item);
        glider = GetComponentInChildren<Glider>(true);
        ropeTier = GetComponent<RopeTier>();
        shooter = GetComponent<RopeShooter>();
        lantern = GetComponent<Lantern>();
        // Vanilla values are read only once here. Update always writes from these bases, so
        // scaling never compounds from frame to frame.
        if (glider)
        {
            baseStam = glider.stamUse;
            baseYDrag = glider.extraYDrag;
            baseSoar = glider.soarForwardForce;
        }
        if (ropeTier) baseCast = ropeTier.castTime;
        if (shooter)
        {
            baseShotMax = shooter.maxLength;
            baseShotLen = shooter.length;
        }
        // Faerie lanterns never capture their warmth, glow or light range, so Update leaves their
        // radii alone.
        if (lantern && !Items.IsFaerie(Item))
        {
            warmth = GetComponent<StatusField>();
            glow = GetComponent<Peak.GloomSafeZone>();
            if (warmth) baseWarmth = warmth.radius;
            if (glow)
            {
                baseGlow = glow.statusProtectionRadius;
                baseGlowVisual = glow.visualRadius;
            }
            if (lantern.lanternLight) baseReach = lantern.lanternLight.range;
        }
        baseUseTime = Item.usingTimePrimary;
    }

    void Update()
    {
        if (Tree == TreeId.None) return;
        var (level, branch) = Level;
        bool on = Stats.On; // levels off: the same bendings written at their vanilla factors
        if (glider)
        {
            // The opening cost is passed in so the snapped glide time already accounts for the
            // stamina spent on opening.
            glider.stamUse = on ? Stats.GliderStamUse(level, baseStam, glider.extraOpeningCost) : baseStam;
            glider.extraYDrag = baseYDrag * (on ? Stats.GliderLift(level) : 1f);
            glider.soarForwardForce = baseSoar * (on ? Stats.GliderLift(level) : 1f);
        }
        if (ropeTier) ropeTier.castTime = baseCast;
        if (shooter)
        {
            // the thrown hook's reach and the anchor's length cap, both scaled by the same factor
            float factor = on ? Stats.ShooterScale(Item, level, branch, baseShotMax) : 1f;
            shooter.maxLength = baseShotMax * factor;
            shooter.length = baseShotLen * factor;
        }
        if (glow || warmth)
        {
            // A single scale, taken from the glow radius when present and otherwise from warmth,
            // keeps warmth, glow and light range in proportion.
            float scale = Stats.GlowScale(level, glow ? baseGlow : baseWarmth);
            if (warmth) warmth.radius = baseWarmth * scale;
            if (glow)
            {
                glow.statusProtectionRadius = baseGlow * scale;
                glow.visualRadius = baseGlowVisual * scale;
            }
            // baseReach is above 0 only when the lantern had a light at Awake.
            if (baseReach > 0) lantern.lanternLight.range = baseReach * scale;
        }
        // Bandages: the use time follows the level.
        if (Tree == TreeId.Bandage)
            Item.usingTimePrimary = on ? Stats.UseSeconds(Item, level, branch, baseUseTime) : baseUseTime;
        // A sports drink marked for a sugar rush switches to its own look, checked twice a second.
        if (Tree == TreeId.SportsDrink && !sugar && Time.time >= nextSugarCheck)
        {
            // The next check is scheduled before testing, so an unmarked bottle is looked at again
            // every half second; a marked one is never checked again.
            nextSugarCheck = Time.time + 0.5f;
            if (SugarRush.IsMarked(Item))
            {
                sugar = true;
                tint.Apply(gameObject, Color.white);
                gameObject.AddComponent<SugarRushLook>();
            }
        }
        if (sugar) return; // the marked bottle keeps its own look
        // Re-tint only when the level or branch changes.
        if ((level, branch) != shownLevel)
        {
            // shownLevel starts at (-1, -1), so the first Update always applies a tint.
            shownLevel = (level, branch);
            // Levels off → this item keeps its stamped level and branch, but its look is vanilla's.
            tint.Apply(gameObject, ItemTint.Multiplier(on && ModConfig.TintItems.Value ? Trees.LevelColor(Tree, level, branch) : Trees.Plain));
        }
    }
}
