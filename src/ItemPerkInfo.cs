/*
 * Builds the data for one item's perk card by inspecting the item's components and display name.
 * From fills every field: title, theme, rarity tier and colour, a description of at most four
 * lines, and a footer with uses and weight. ToCard then copies those fields into a CardSpec. The
 * static helpers share no state; the lowercased title is computed once in From and passed to
 * ClassifyTheme for keyword matching.
 */
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// Reads an item to produce its perk card: a title from the item's display name, the theme it
/// falls under, its rarity tier, and a plain-English description of what the item does.
/// </summary>
public class ItemPerkInfo
{
    public Item Item;
    public PerkTheme Theme;
    /// <summary>
    /// String fields start empty and the colour starts white, so an instance created without From
    /// still has no null text.
    /// </summary>
    public string Title = "";
    public string Tier = "";
    public Color TierColor = Color.white;
    public string Description = "";
    public string Footer = "";

    public static ItemPerkInfo From(Item item)
    {
        ItemPerkInfo info = new ItemPerkInfo { Item = item };
        info.Title = SafeName(item);
        // The word fragments below are all lowercase, so lowercasing here lets Contains match
        // names in any casing.
        string name = info.Title.ToLowerInvariant();
        info.Theme = ClassifyTheme(item, name);

        // An item with no LootData is treated as Common.
        Rarity rarity = item.GetComponent<LootData>()?.Rarity ?? Rarity.Common;
        // Only Ultra gets a custom label; every other rarity shows its enum name as written.
        info.Tier = rarity == Rarity.Ultra ? "Ultra Rare" : rarity.ToString();
        // Any rarity not listed, Ultra included, falls to the orange default.
        info.TierColor = rarity switch
        {
            Rarity.Common => new Color32(228, 220, 200, 255),
            Rarity.Uncommon => new Color32(155, 224, 122, 255),
            Rarity.Rare => new Color32(124, 196, 255, 255),
            Rarity.Epic => new Color32(203, 156, 255, 255),
            Rarity.Legendary => new Color32(255, 200, 79, 255),
            Rarity.Mythic => new Color32(255, 122, 150, 255),
            _ => new Color32(255, 158, 61, 255)
        };

        info.Description = Describe(item);
        List<string> footer = new List<string>();
        // Single-use items get no uses entry; totalUses 3 adds "3 uses".
        if (item.totalUses > 1) footer.Add($"{item.totalUses} uses");
        // A negative carry weight is shown as 0.
        footer.Add($"Weight {Mathf.Max(0, item.CarryWeight)}");
        // Two entries give "3 uses   •   Weight 2"; with one use only the weight part appears.
        info.Footer = string.Join("   •   ", footer);
        return info;
    }

    /// <summary>
    /// The icon is looked up each time a card is built, not stored on this object.
    /// </summary>
    public CardSpec ToCard()
    {
        return new CardSpec
        {
            Style = CardStyle.Perk,
            Theme = Theme,
            Title = Title,
            Tag = Tier,
            TagColor = TierColor,
            Body = Description,
            Footer = Footer,
            Icon = Items.Icon(Item)
        };
    }

    private static string SafeName(Item item) => Items.DisplayName(item);

    // Name fragments of building and travel items, which go to Climber.
    private static readonly string[] ClimberWords =
        { "rope", "piton", "spike", "chalk", "cannon", "grappl", "chain", "ladder", "bean", "shelf", "climb", "anchor", "balloon", "glider", "jetpack" };

    // Name fragments of recovery, light and rescue items, which go to Mountaineer.
    private static readonly string[] MountaineerWords =
        { "bandage", "aid", "cure", "remedy", "antidote", "heat", "lantern", "torch", "flare", "parasol", "sunscreen", "blanket", "medic", "salve", "elixir" };

    /// <summary>
    /// The Climber test runs first, so an item that matches both lists, by component or by name
    /// fragment, is Climber. Explorer is whatever matches neither.
    /// </summary>
    private static PerkTheme ClassifyTheme(Item item, string name)
    {
        // These checks rely on Unity's object-to-bool conversion, which is true only when the
        // component exists.
        if (item.GetComponent<RopeSpool>() || item.GetComponent<RopeShooter>() || item.GetComponent<ClimbingSpikeComponent>() ||
            item.GetComponent<MagicBean>() || item.GetComponent<ShelfShroom>() || item.GetComponent<Balloon>() ||
            item.GetComponent<JetpackItem>() || item.GetComponent<Antigrav>() || item.GetComponent<Action_ApplySuperJump>() ||
            item.GetComponent<Action_GiveExtraStamina>() || item.GetComponent<Action_ApplyInfiniteStamina>() ||
            ClimberWords.Any(name.Contains))
            return PerkTheme.Climber;
        // A negative changeAmount lowers a status bar, which is read here as restoring the player.
        bool consumesRestore = item.GetComponents<Action_ModifyStatus>().Any(a => a.changeAmount < 0f);
        bool recovery = consumesRestore || item.GetComponent<Action_ClearAllStatus>() != null ||
                        item.GetComponent<Lantern>() || item.GetComponent<ItemTorch>() || item.GetComponent<Flare>() ||
                        item.GetComponent<Parasol>() || MountaineerWords.Any(name.Contains);
        return recovery ? PerkTheme.Mountaineer : PerkTheme.Explorer;
    }

    /// <summary>What the item does, in its own effect components, in plain English.</summary>
    private static string Describe(Item item)
    {
        List<string> lines = new List<string>();
        // Line skips empty strings and exact duplicates. Unknown afflictions, which describe as
        // "", add nothing, and two identical effects appear once.
        void Line(string s)
        {
            if (!string.IsNullOrEmpty(s) && !lines.Contains(s)) lines.Add(s);
        }

        // All hunger components are summed into a single line rather than one line each.
        float hunger = item.GetComponents<Action_RestoreHunger>().Sum(a => a.restorationAmount);
        if (hunger > 0f) Line("Fills " + Amount.Of(hunger, "your hunger"));

        foreach (Action_ModifyStatus a in item.GetComponents<Action_ModifyStatus>())
        {
            // Entries flagged ifSkeleton are left out of the description.
            if (a.ifSkeleton) continue;
            Line(DescribeStatus(a.statusType, a.changeAmount));
        }

        // Extra-stamina amounts are summed, like hunger, into one line.
        float stamina = item.GetComponents<Action_GiveExtraStamina>().Sum(a => a.amount);
        if (stamina > 0f) Line("+" + Amount.Bars(stamina, "bonus stamina"));
        foreach (Action_ApplyInfiniteStamina a in item.GetComponents<Action_ApplyInfiniteStamina>())
            Line("Infinite stamina for " + Amount.Seconds(a.buffTime));
        if (item.GetComponent<Action_ClearAllStatus>()) Line("Cures all ailments");

        // The main affliction and each extra one get their own line, subject to Line's duplicate
        // filter.
        foreach (Action_ApplyAffliction a in item.GetComponents<Action_ApplyAffliction>())
        {
            Line(DescribeAffliction(a.affliction));
            if (a.extraAfflictions != null)
                foreach (Affliction affliction in a.extraAfflictions) Line(DescribeAffliction(affliction));
        }
        if (item.GetComponent<Action_InflictPoison>()) Line("Poisonous - handle with care");
        if (item.GetComponent<Action_MoraleBoost>()) Line("Boosts the stamina of nearby scouts");
        if (item.GetComponent<Action_ApplySuperJump>()) Line("Grants a mighty super jump");
        if (item.GetComponent<Action_RandomMushroomEffect>()) Line("Random effect - feeling lucky?");
        if (item.GetComponent<Action_WarpRandomly>() || item.GetComponent<Action_WarpToBiome>() || item.GetComponent<Action_WarpToRandomPlayer>())
            Line("Teleports you somewhere else");
        if (item.GetComponent<Action_LaunchPlayer>()) Line("Launches you skyward");

        RopeSpool spool = item.GetComponent<RopeSpool>();
        if (spool) Line(spool.isAntiRope ? "Ties a rope that floats upward" : "Ties off a rope anyone can climb");
        if (item.GetComponent<RopeShooter>()) Line("Fires an anchored rope up a wall");
        if (item.GetComponent<ClimbingSpikeComponent>()) Line("Hammer a handhold into any wall");
        if (item.GetComponent<MagicBean>()) Line("Grows a climbable vine");
        if (item.GetComponent<ShelfShroom>()) Line("Sprouts a ledge to stand on");

        if (item.GetComponent<Lantern>()) Line("Light and warmth through the night");
        if (item.GetComponent<ItemTorch>()) Line("A warm, bright flame");
        if (item.GetComponent<Flare>()) Line("Lights the way for your team");
        if (item.GetComponent<CompassPointer>()) Line("Always points toward the peak");
        if (item.GetComponent<Actions_Binoculars>()) Line("Scout the route far ahead");
        if (item.GetComponent<Parasol>()) Line("Drift gently down and block the sun");
        if (item.GetComponent<Balloon>()) Line("Lifts you off your feet");
        if (item.GetComponent<JetpackItem>()) Line("Blast through the air");
        if (item.GetComponent<Antigrav>()) Line("Defies gravity");
        if (item.GetComponent<MagicBugle>()) Line("A tune that rallies the team");
        if (item.GetComponent<Frisbee>()) Line("Fun for the whole expedition");

        // The index Mathf.Min(1, count) is 0 when no lines exist yet and 1 otherwise. Config
        // values are percentages: a CookieGlass of 25 passes 0.25 to Amount.Of. The optional
        // injury part is joined with a newline, so it stays inside the same entry.
        if (ModConfig.ItemTrees.Value && Cookies.Is(item) && ModConfig.CookieGlass.Value > 0)
        {
            // Right after the first line where there is one, else at the front.
            lines.Insert(Mathf.Min(1, lines.Count),
                $"Each bite removes {Amount.Of(ModConfig.CookieGlass.Value * 0.01f, "your glass")}" +
                (ModConfig.CookieInjury.Value > 0f ? $"\nand heals {Amount.Of(ModConfig.CookieInjury.Value * 0.01f, "your injury")}" : ""));
        }
        // This insertion runs after the cookie insertion, so when both apply the stove line comes
        // first.
        if (Stove.IsStoveItem(item) && ModConfig.StoveGlass.Value > 0)
            lines.Insert(0, "Food cooked on it removes\n" + Amount.Of(ModConfig.StoveGlass.Value * 0.01f, "your glass"));
        // This fallback applies only when no component produced a line and neither config line was
        // inserted.
        if (lines.Count == 0) lines.Add("Trusty expedition gear");
        // Only the first three entries are kept, and the inserted cookie and stove lines count
        // toward that limit. With both present, only one effect line survives.
        List<string> shown = lines.Take(3).ToList();
        // The fusion note is added after truncation, so it can appear as a fourth line.
        if (Fusion.IsPlainIngredient(item)) shown.Add("Fusion-ready.");
        return string.Join("\n", shown);
    }

    /// <summary>
    /// A negative change takes a status-specific verb and a positive or zero change takes "Adds".
    /// For example, Cold with -0.2 gives "Warms " plus Amount.Of(-0.2, "your cold"). Statuses
    /// outside the two renamed cases use their lowercased enum name.
    /// </summary>
    private static string DescribeStatus(CharacterAfflictions.STATUSTYPE status, float change)
    {
        string name = status switch
        {
            CharacterAfflictions.STATUSTYPE.Drowsy => "drowsiness",
            CharacterAfflictions.STATUSTYPE.Hot => "heat",
            _ => status.ToString().ToLowerInvariant()
        };
        if (change < 0f)
        {
            string verb = status switch
            {
                CharacterAfflictions.STATUSTYPE.Hunger => "Fills",
                CharacterAfflictions.STATUSTYPE.Cold => "Warms",
                CharacterAfflictions.STATUSTYPE.Hot => "Cools",
                CharacterAfflictions.STATUSTYPE.Drowsy => "Clears",
                CharacterAfflictions.STATUSTYPE.Curse => "Lifts",
                _ => "Heals"
            };
            return $"{verb} {Amount.Of(change, "your " + name)}";
        }
        return "Adds " + Amount.Bars(change, name);
    }

    /// <summary>
    /// Affliction types are matched by runtime type name. A type with any other name, or a null
    /// affliction, returns "", which Line then drops.
    /// </summary>
    private static string DescribeAffliction(Affliction a)
    {
        if (a == null) return "";
        // A totalTime of zero or less reads "for a while". Only some of the cases below append
        // this duration.
        string dur = a.totalTime > 0f ? " for " + Amount.Seconds(a.totalTime) : " for a while";
        switch (a.GetType().Name)
        {
            case "Affliction_FasterBoi": return "Run faster" + dur;
            case "Affliction_InfiniteStamina": return "Infinite stamina" + dur;
            case "Affliction_ClimbingChalk": return "Better grip while climbing";
            case "Affliction_LowGravity": return "Low gravity" + dur;
            case "Affliction_HealAll": return "Heals all ailments over time";
            case "Affliction_AddBonusStamina": return "Grants bonus stamina";
            case "Affliction_Sunscreen": return "Protects you from the scorching sun";
            case "Affliction_NoHunger": return "No hunger" + dur;
            case "Affliction_Invincibility": return "Invincible" + dur;
            case "Affliction_Glowing": return "You glow in the dark";
            case "Affliction_Numb": return "Numbs the pain";
            case "Affliction_AdjustColdOverTime": return "Keeps the cold at bay";
            case "Affliction_AdjustStatusOverTime": return "Heals over time";
            case "Affliction_PoisonOverTime": return "Poisons you over time";
            case "Affliction_Blind": return "Blinds you" + dur;
            case "Affliction_Chaos": return "Unpredictable effects";
            case "Affliction_Exhaustion": return "Leaves you exhausted";
            case "Affliction_DoubleJumpAmulet": return "Grants a double jump";
            case "Affliction_BingBongShield": return "Shields you from harm";
            case "Affliction_MassSuperJump": return "Super jump for the whole team";
            default: return "";
        }
    }
}
