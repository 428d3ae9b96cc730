using System.Linq;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>Each item tree's small effects — a longer rope, a stronger glider, brighter lantern, etc.
///    Each step from the Common item to Branch +3 adds ⅓ of the designed gain.</summary>
internal static class Stats
{
    /// <summary>An item's level and branch. The level stamped onto the item wins; otherwise the level of
    ///    whoever feeds, holds or plays, clamped to the item's kind.</summary>
    public static (int Level, int Branch) For(Item item, TreeId id)
    {
        // A stamped level is returned as is, without the clamp to the item's kind applied below.
        if (ItemLevels.Of(item) is var stamped && stamped != null)
            return stamped.Value;

        // Whoever feeds the item counts first, then its holder, then the local character.
        Character feeder = null;
        // Any exception from the feeder lookup is swallowed, so the holder or the local character
        // still decides the level.
        try { if (item.TryGetFeeder(out Character caught)) feeder = caught; }
        catch { }
        var carrier = feeder ?? item.holderCharacter ?? Character.localCharacter;
        var (lv, br) = RunState.LevelOf(carrier, id);
        var kind = ItemLevels.KindOf(item);
        if (kind != null)
            return (ItemLevels.Clamp(kind, lv, br), kind.Branch == 0 || kind.BothPaths ? br : kind.Branch);
        // With no kind known, only the level is floored at 1; the branch passes through unchecked.
        return (Mathf.Max(1, lv), br);
    }

    /// <summary>An item in a slot: its stored level and branch. An empty slot or an item without a level
    ///    falls back to the run's level.</summary>
    public static (int Level, int Branch) For(ItemSlot slot, TreeId id)
    {
        if (slot?.prefab == null)
            return (Mathf.Max(1, RunState.Level(id)), RunState.Branch(id));
        var kind = ItemLevels.KindOf(slot.prefab);
        var lv = ItemLevels.LevelOf(slot);
        // A stored level of 0 or less counts as no level at all.
        if (lv <= 0 || kind == null)
            return (Mathf.Max(1, RunState.Level(id)), RunState.Branch(id));
        return (lv, ItemLevels.BranchOf(kind, slot.data));
    }

    /// <summary>
    /// The setting string that flightTable was last parsed from.
    /// </summary>
    private static string flightKey = "";

    private static float[] flightTable = new float[0];

    public static bool On => ModConfig.ItemTrees.Value;

    /// Ease everything toward its designed value (TreePower 0 → none apply, 1 → designed).
    private static float Ease(float designed) => Mathf.Lerp(1f, designed, ModConfig.TreePower.Value);

    /// <summary>The step's share of the designed value: a third, two thirds, then whole, eased by TreePower.</summary>
    public static float Third(int step) =>
        Ease(step <= 1 ? 1f / 3f : step == 2 ? 2f / 3f : 1f);

    /// <summary>Drag factor by step: 2×, 1.5×, then 1×, eased by TreePower.</summary>
    public static float Drag(int step) =>
        Ease(step <= 1 ? 2f : step == 2 ? 1.5f : 1f);

    /// <summary>A level folded into a step: below level 4, or off the needed branch when one is asked for,
    ///    it is step 1; above that, the level minus 3.</summary>
    static int Evolved(int lv, int br, int needBranch = 0) =>
        lv < 4 || (needBranch != 0 && br != needBranch) ? 1 : lv - 3;

    /// <summary>Game units to metres.</summary>
    public static float Metres(float units) => units * CharacterStats.unitsToMeters;

    /// <summary>Metres to game units.</summary>
    public static float Units(float metres) => metres / CharacterStats.unitsToMeters;

    /// <summary>Rope length in segments: the vanilla length scaled by the level's third and rounded to whole
    ///    metres. `null` leaves the rope as it is (Anti ropes, or a full step).</summary>
    public static float? RopeSegments(bool anti, int lv, int br, float vanillaFuel, float spacing)
    {
        if (anti) return null;
        var factor = Third(lv);
        // A factor this close to 1 (level 3 or above at full TreePower, or any level at TreePower
        // 0) leaves the rope untouched.
        if (factor >= 0.999f) return null;
        // Fuel is capped at Rope.MaxSegments before scaling, so a larger fuel value cannot
        // lengthen the rope past the cap.
        float startingLength = Mathf.Min(vanillaFuel, Rope.MaxSegments) * spacing,
            target = Mathf.Max(1f, Mathf.Round(Metres(startingLength * factor))); // this tree reads in metres
        // The result is converted back to a segment count, which may be fractional.
        return Units(target) / spacing;
    }

    /// <summary>A rope shooter's reach factor: 1×, 1.25×, 1.5× by evolved step; the Anti shooter keeps vanilla.</summary>
    public static float RopeShooterRange(Item shooter, int lv, int br) =>
        Items.IsAntiRopeShooter(shooter) ? 1f : Evolved(lv, br, 0) switch { 1 => 1f, 2 => 1.25f, _ => 1.5f };

    /// <summary>Scale for a rope gun's shot: both the thrown hook's reach and the anchor's length cap, which must
    ///    agree or the grip is cut short of the hook.</summary>
    public static float ShooterScale(Item shooter, int lv, int br, float baseUnits)
    {
        float f = RopeShooterRange(shooter, lv, br);
        // A non-positive base returns 1 here, which also keeps the division below from failing.
        if (Mathf.Abs(f - 1f) < 0.001f || baseUnits <= 0f) return 1f;
        // For example, a 20 m base at 1.25× gives 25 m. Returning the ratio keeps the rounded
        // metre length exact for both reach and cap.
        float target = Mathf.Max(1f, Mathf.Round(Metres(baseUnits * f)));
        return Units(target) / baseUnits;
    }

    /// <summary>Seconds before a rope snaps: 2s at level 1, 4s at level 2, no limit above;
    ///    none while TreePower is 0.</summary>
    public static float? RopeSnapSeconds(int lv) =>
        ModConfig.TreePower.Value <= 0f ? (float?)null
        : lv switch { <= 1 => 2f, 2 => 4f, _ => null };

    /// <summary>Whether ropes snap under the sun's break rule.</summary>
    public static bool BlueRopeSnaps => GreenBreaks;

    /// <summary>Seconds a held piton holds: 2s at level 1, 4s at level 2, then 8–12s under the sun's break rule,
    ///    otherwise no limit.</summary>
    public static float? PitonHoldSeconds(int lv) =>
        ModConfig.TreePower.Value <= 0f && !GreenBreaks ? (float?)null
        : lv switch { <= 1 => 2f, 2 => 4f, _ => GreenBreaks ? Random.Range(8f, 12f) : null };

    /// <summary>Seconds a piton holds: 2s at level 1, 4s at level 2, no limit above; none while TreePower is 0.</summary>
    public static float? PitonSeconds(int lv) =>
        ModConfig.TreePower.Value <= 0f ? (float?)null : lv switch { <= 1 => 2f, 2 => 4f, _ => null };

    /// <summary>The green sun with its break rule switched on.</summary>
    static bool GreenBreaks => Suns.Green && ModConfig.SunBlueBreaks.Value;

    /// <summary>Glider stamina use factor by level.</summary>
    public static float GliderStamina(int lv) => Drag(lv);

    /// <summary>Glider lift factor by level.</summary>
    public static float GliderLift(int lv) => Third(lv);

    /// <summary>Flight seconds from the configured table: single balloons read entries 0–2 by level, a bunch
    ///    reads from entry 3 by evolved step. 0 when the trees are off or the table is too short.</summary>
    public static float BalloonFlight(bool bunch, int lv)
    {
        var table = BalloonFlightTable;
        // Single balloons clamp the level to 1–3 and read entries 0–2. A bunch reads entry 3 at
        // evolved step 1, so a level 5 bunch (step 2) reads entry 4.
        int step = bunch ? 2 + Evolved(lv, 0, 0) : Mathf.Clamp(lv, 1, 3) - 1;
        // Both trees being off and an index past the table's end yield 0 seconds, not an error.
        return !On || step >= table.Length ? 0f : table[step];
    }

    /// <summary>One tie below level 3 or with the trees off, two otherwise.</summary>
    public static int BalloonTies(int lv) =>
        !On || lv < 3 ? 1 : 2;

    /// <summary>Rise speed from the configured metres per second (at least 0.1), in game units.</summary>
    public static float BalloonRiseSpeed => Mathf.Max(0.1f, ModConfig.BalloonRiseSpeed.Value) / CharacterStats.unitsToMeters;

    /// <summary>The configured flight seconds, parsed once per setting value; unreadable entries are 0.</summary>
    static float[] BalloonFlightTable
    {
        get
        {
            string spec = ModConfig.BalloonFlightSeconds.Value;
            // Parsing only happens again when the setting string changes.
            if (spec == flightKey) return flightTable;
            flightKey = spec;
            // An empty or unreadable entry still fills its slot with 0, so later entries keep
            // their positions. Negative values become 0. The invariant culture makes "1.5" read
            // the same in every locale.
            flightTable = spec.Split(',')
                .Select(p => float.TryParse(p.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float v) ? Mathf.Max(0, v) : 0)
                .ToArray();
            return flightTable;
        }
    }

    /// <summary>The glider's stamina drain per second after the level's scale, snapped to whole glide steps.</summary>
    public static float GliderStamUse(int lv, float baseStam, float opening)
    {
        float factor = GliderStamina(lv);
        // An unchanged factor or a zero drain keeps the base rate, which also avoids dividing by
        // zero below.
        if (Mathf.Abs(factor - 1f) < 0.001f || baseStam <= 0f) return baseStam;
        // Glide seconds equal the stamina left after opening divided by the drain. For example, an
        // opening cost of 0.1, a base drain of 0.09 and a 2× factor give 0.9 / 0.18 = 5 s before
        // snapping.
        float opens = Amount.SnapSeconds((1f - opening) / (baseStam * factor));
        // The snapped duration is turned back into a drain rate, so the glide lasts exactly that
        // many seconds.
        return (1f - opening) / opens;
    }

    /// <summary>Glide time in seconds at a level.</summary>
    public static float GlideSeconds(int lv, float baseStam, float opening) =>
        (1f - opening) / Mathf.Max(0.0001f, GliderStamUse(lv, baseStam, opening));

    /// <summary>Lantern burn time factor by level.</summary>
    public static float BurnTime(int lv) => Third(lv);

    /// <summary>Radius scale for a light source, rounded to whole metres.</summary>
    public static float GlowScale(int lv, float baseUnits)
    {
        // With the trees off, the factor is 1, so every light keeps its vanilla radius.
        float f = On ? Third(lv) : 1f;
        if (f >= 0.999f || baseUnits <= 0f) return 1f;
        // For example, a 6 m radius at step 1 becomes 2 m.
        float target = Mathf.Max(1f, Mathf.Round(Metres(baseUnits * f)));
        return Units(target) / baseUnits;
    }

    /// <summary>Lantern fuel in seconds scaled by level, rounded to whole seconds and at least 1.</summary>
    public static float LanternSeconds(int lv, float startingFuel)
    {
        float f = BurnTime(lv);
        // For example, 600 s of fuel at step 1 becomes 200 s.
        return f >= 0.999f ? startingFuel : Mathf.Max(1f, Mathf.Round(startingFuel * f));
    }

    /// <summary>A status amount scaled and snapped; an unscaled one stays vanilla.</summary>
    public static float SnapStatus(float vanilla, float scale) =>
        Mathf.Abs(scale - 1f) < 0.001f ? vanilla : Amount.Snap(vanilla * scale);

    /// <summary>Derived stamina factor representing vanilla discretization of scaled item stamina.</summary>
    public static float StaminaFactor(Item item, float scale)
    {
        if (Mathf.Abs(scale - 1f) < 0.001f) return scale;
        // Every extra-stamina action on the item is added up. An item with none keeps the raw
        // scale.
        float baseAmount = item.GetComponents<Action_GiveExtraStamina>().Sum(a => a.amount);
        return baseAmount <= 0f ? scale : Amount.Snap(baseAmount * scale) / baseAmount;
    }

    /// <summary>A time scaled and snapped to seconds steps; an unscaled one stays vanilla.</summary>
    public static float SnapTime(float vanilla, float scale) =>
        Mathf.Abs(scale - 1f) < 0.001f ? vanilla : Amount.SnapSeconds(vanilla * scale);

    /// <summary>A crash amount scaled and snapped; an unscaled one stays vanilla.</summary>
    public static float SnapCrash(float vanilla, float scale) =>
        Mathf.Abs(scale - 1f) < 0.001f ? vanilla : Amount.Snap(vanilla * scale);

    /// <summary>An item's use time at a level, snapped to seconds steps.</summary>
    public static float UseSeconds(Item item, int lv, int br, float baseTime)
    {
        float f = UseTime(item, lv, br);
        return Mathf.Abs(f - 1f) < 0.001f ? baseTime : Amount.SnapSeconds(baseTime * f);
    }

    /// <summary>A food, drink or kit's effect scales by its tree: (overall, hunger, stamina).</summary>
    public static (float Vanilla, float Hunger, float Stamina) Potency(Item item, int lv, int br)
    {
        // Branch 2 kits always act at full strength. Other kits get the reduced first-step value
        // up to level 4, and full strength after that.
        if (Items.IsMedKit(item))
            return (br == 2 ? 1f : Evolved(lv, br, 0) <= 1
                    ? HolyFirstStep
                    : 1f, 1f, 1f);
        // At full TreePower, a level 5 drink (evolved step 2) gives a hunger factor of 2/3 and a
        // stamina factor of 1.5.
        if (Items.IsEnergyDrink(item))
            return (1f, Third(Evolved(lv, br, 0)), Drag(Evolved(lv, br, 0)));
        switch (Trees.Classify(item))
        {
            case TreeId.Bandage:
            // Bandages and sports drinks scale by the raw level, not the evolved step.
            case TreeId.SportsDrink: return (Third(lv), 1f, 1f);
            case TreeId.Food: return (FoodShare(item, lv), 1f, 1f);
        }
        return (1f, 1f, 1f);
    }
    /// <summary>Whether the item is the airline meal.</summary>
    public static bool IsAirlineFood(Item item)
    {
        var m = Items.Find("AirlineFood");
        // Matching by itemID lets any instance of the item match its registered prefab.
        return m != null && m.itemID == item.itemID;
    }
    /// <summary>Whether the item is a granola bar.</summary>
    public static bool IsGranola(Item item)
    {
        var m = Items.Find("Granola");
        return m != null && m.itemID == item.itemID;
    }
    /// <summary>A meal's step: the airline meal is always step 3; granola steps up from level 4;
    ///    everything else from level 1. Steps run 1–3.</summary>
    public static int FoodStep(Item item, int lv)
    {
        if (IsAirlineFood(item)) return 3;
        // Granola is step 1 through level 4, step 2 at level 5, and step 3 from level 6 on.
        if (IsGranola(item)) return Mathf.Clamp(lv - 3, 1, 3);
        return Mathf.Clamp(lv, 1, 3);
    }

    /// <summary>A meal's share of its effect — half, three quarters, then whole, eased by TreePower.</summary>
    public static float FoodShare(Item item, int lv) =>
        Ease(FoodStep(item, lv) switch { <= 1 => 1f / 2f, 2 => 3f / 4f, _ => 1f });

    /// <summary>Extra heal and glass from meals: the airline meal gives its configured amounts; granola its own
    ///    configured amounts scaled by its step. Nothing for other items or with the trees off.</summary>
    public static (float Heal, int Glass) FoodMend(Item item, int lv)
    {
        // This check runs before the airline meal's, so turning the trees off removes its extras
        // as well.
        if (!On) return (0f, 0);
        if (IsAirlineFood(item))
            return (Mathf.Max(0f, ModConfig.AirlineHeal.Value), Mathf.Max(0, ModConfig.AirlineGlass.Value));
        if (!IsGranola(item)) return (0f, 0);
        int step = FoodStep(item, lv);
        float share = (step + 2) / 5f; // step 1 → 3/5, 2 → 4/5, 3 → whole
        // Glass is rounded after sharing. For example, 3 glass at step 1 gives 1.8, which rounds
        // to 2.
        return (Mathf.Max(0f, ModConfig.GranolaHeal.Value) * share,
            Mathf.RoundToInt(Mathf.Max(0, ModConfig.GranolaGlass.Value) * share));
    }

    /// <summary>An item's use time factor at a level: always vanilla.</summary>
    public static float UseTime(Item item, int lv, int br) =>
        1f;

    /// <summary>Half the designed value at the kit's first step, eased by TreePower.</summary>
    public static float HolyFirstStep => Ease(0.5f);

    /// <summary>A kit's evolved step.</summary>
    public static int KitStep(int lv, int br) => Evolved(lv, br, 0);
}
