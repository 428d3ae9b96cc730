/*
 * Holds every evolution tree as data and answers questions about those trees. The static
 * constructor registers each tree once through Add, and Get looks a tree up by id. LevelColor and
 * PathName give the display tint and path label for a rung. Classify maps a live item to its tree,
 * and BaseRole and IsBase build on it. Each level definition names the item it grants by its role,
 * so display code can match a rung to an item through Items.Find.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakRoguelike;

// ---------------------------------------------------------------------------
//  Trees and levels: data + display.
//
//  Every evolution has its own tree. Only the Bandage's tree forks: its last
//  three levels hold one rung per path.
// ---------------------------------------------------------------------------

public static class Trees
{
    /// <summary>
    /// The static constructor fills this before any member is first used. An id never passed to
    /// Add, such as TreeId.None, has no entry.
    /// </summary>
    public static readonly Dictionary<TreeId, TreeDef> All = new();

    // Metallic tints.
    public static readonly Color Worn = new Color32(0xA8, 0x8E, 0x74, 0xFF);
    /// <summary>
    /// Plain is also the colour for level 0 and for an id with no registered tree.
    /// </summary>
    public static readonly Color Plain = new Color32(0xF1, 0xE6, 0xCC, 0xFF);
    public static readonly Color Steel = new Color32(0x8F, 0xD0, 0xFF, 0xFF);
    public static readonly Color Gold = new Color32(0xFF, 0xC8, 0x4F, 0xFF);
    /// <summary>
    /// Saint and Dark are given only to Bandage levels 4 and up.
    /// </summary>
    public static readonly Color Saint = new Color32(0xFF, 0xF2, 0xB0, 0xFF);
    public static readonly Color Dark = new Color32(0xB4, 0x6B, 0xFF, 0xFF);

    /// <summary>
    /// Branch defaults to 0, the value shared by every path. The grants argument is the item role
    /// that carries the rung's name.
    /// </summary>
    static LevelDef L(string name, string desc, string grants, int branch = 0)
        => new() { Name = name, Desc = desc, Branch = branch, Grants = grants };

    static Trees()
    {
        // Six levels: the spool grants the first three and the shooter the last three, so Max is 6
        // and only level 6 shows Gold.
        Add(TreeId.Rope, "Rope", PerkTheme.Climber,
            new[] {
                L("Frayed Cord", "A short length of rope.\nSnaps after 2s of climbing.", "RopeSpool"),
            },
            new[] {
                L("Knotted Line", "A longer length of rope.\nSnaps after 4s of climbing.", "RopeSpool"),
            },
            new[] {
                L("Rope Spool", "A full spool.\nHolds for good. Fusion-ready.", "RopeSpool"),
            },
            new[] {
                L("Rope Cannon", "Evolves! Fires an anchored\nrope at full range.", "RopeShooter"),
            },
            new[] {
                L("Extended Rope Cannon", "Fires an anchored rope\nfurther.", "RopeShooter"),
            },
            new[] {
                L("Long-Range Rope Cannon", "Fires the furthest.\nFusion-ready.", "RopeShooter"),
            });

        // Three single-option levels, so level 3 is the top and shows Gold; the Glider, Lantern
        // and Antidote trees work the same way.
        Add(TreeId.Piton, "Piton", PerkTheme.Climber,
            new[] {
                L("Brittle Piton", "Cracks after 2s\nof hanging.", "Piton"),
            },
            new[] {
                L("Worn Piton", "Cracks after 4s\nof hanging.", "Piton"),
            },
            new[] {
                L("Piton", "Holds for good.\nFusion-ready.", "Piton"),
            });

        Add(TreeId.Glider, "Glider", PerkTheme.Climber,
            new[] {
                L("Fractured Wing", "Weak lift.\nDrains stamina fast.", "Glider"),
            },
            new[] {
                L("Patched Airfoil", "Steady lift.\nDrains stamina quicker.", "Glider"),
            },
            new[] {
                L("Glider", "Full lift and stamina use.\nFusion-ready.", "Glider"),
            });

        // Level 3 grants plain Balloons and the bunch starts at level 4. Because the tree has six
        // levels, level 3 is tinted Steel rather than Gold.
        Add(TreeId.Balloons, "Balloons", PerkTheme.Climber,
            new[] {
                L("Leaky Balloon", "Weak lift.\nPops early.", "Balloons"),
            },
            new[] {
                L("Patched Balloon", "Steady lift.\nPops a little early.", "Balloons"),
            },
            new[] {
                L("Balloon", "Full lift and float time.", "Balloons"),
            },
            new[] {
                L("Leaky Balloon Bunch", "Evolves! A whole bunch.\nPops early.", "BalloonBunch"),
            },
            new[] {
                L("Patched Balloon Bunch", "Pops a little early.", "BalloonBunch"),
            },
            new[] {
                L("Balloon Bunch", "Full float time.\nFusion-ready.", "BalloonBunch"),
            });

        // The Bandage is the one tree that forks: its first three levels are
        // shared, its last three hold one rung per path (1 holy, 2 dark).
        Add(TreeId.Bandage, "Bandage", PerkTheme.Mountaineer,
            new[] {
                L("Frayed Gauze", "Heals a little.", "Bandage", 0),
            },
            new[] {
                L("Field Gauze", "Heals some.", "Bandage", 0),
            },
            new[] {
                L("Bandages", "Full healing.\nThe path forks next.", "Bandage", 0),
            },
            new[] {
                L("Blessed Health Pack", "Evolves! Heals 50% of\neverything wrong with you.", "FirstAidKit", 1),
                L("Murky Medkit", "Evolves! Half your wounds\nand glass turn to poison.", "FirstAidKit", 2),
            },
            new[] {
                L("Holy Health Pack", "Heals everything\nwrong with you.", "FirstAidKit", 1),
                L("Dark Medkit", "Your wounds and glass\nturn to poison.", "FirstAidKit", 2),
            },
            new[] {
                L("Radiant Health Pack", "Heals everything, and more.\nFusion-ready.", "FirstAidKit", 1),
                L("Abyssal Medkit", "Your wounds turn to sleep.\nGlass shatters. Fusion-ready.", "FirstAidKit", 2),
            });

        Add(TreeId.SportsDrink, "Sports Drink", PerkTheme.Mountaineer,
            new[] {
                L("Flat Sports Drink", "A little stamina\nand cooling.", "SportsDrink"),
            },
            new[] {
                L("Watered Sports Drink", "Some stamina\nand cooling.", "SportsDrink"),
            },
            new[] {
                L("Sports Drink", "Full stamina\nand cooling.", "SportsDrink"),
            },
            new[] {
                L("Fizzled Energy Drink", "Evolves! A short speed boost,\na hard crash. + a sports drink.", "EnergyDrink"),
            },
            new[] {
                L("Energy Drink", "A longer speed boost.\n+ a sports drink.", "EnergyDrink"),
            },
            new[] {
                L("Charged Energy Drink", "Full speed boost,\n+ a sports drink. Fusion-ready.", "EnergyDrink"),
            });

        // Seven levels, one more than any other tree here. Airline Food at level 7 is therefore
        // the Gold rung, and Granola at level 6 is tinted Steel.
        Add(TreeId.Food, "Food", PerkTheme.Mountaineer,
            new[] {
                L("Crushed Trail Mix", "Half a handful of energy\nfor the climb ahead.", "TrailMix"),
            },
            new[] {
                L("Stale Trail Mix", "Most of a handful\nof energy.", "TrailMix"),
            },
            new[] {
                L("Trail Mix", "A full handful of energy\nfor the climb ahead.", "TrailMix"),
            },
            new[] {
                L("Crumbled Granola Bar", "Evolves! Half a granola bar,\na full trail mix, and it mends.", "Granola"),
            },
            new[] {
                L("Stale Granola Bar", "Most of a granola bar,\na full trail mix, and it mends.", "Granola"),
            },
            new[] {
                L("Granola Bar", "A full granola bar,\na full trail mix, and it mends.", "Granola"),
            },
            new[] {
                L("Airline Food", "Evolves! A full meal that heals\nand mends glass. Fusion-ready.", "AirlineFood"),
            });

        Add(TreeId.Light, "Lantern", PerkTheme.Explorer,
            new[] {
                L("Faltering Flame", "Dim light.\nBurns out fast.", "Lantern"),
            },
            new[] {
                L("Guttering Flame", "Fair light.\nBurns a while.", "Lantern"),
            },
            new[] {
                L("Lantern", "Full brightness and burn time.\nFusion-ready.", "Lantern"),
            });

        Add(TreeId.Antidote, "Antidote", PerkTheme.Mountaineer,
            new[] {
                L("Diluted Antidote", "Eases your worst ailments.", "Antidote"),
            },
            new[] {
                L("Antidote", "Eases your ailments\nand injury.", "Antidote"),
            },
            new[] {
                L("Potent Antidote", "Eases your ailments, injury\nand hunger. Fusion-ready.", "Antidote"),
            });
    }

    /// <summary>
    /// A second call with the same id replaces the earlier tree. Each params argument holds one
    /// level's options, so the argument count becomes Max.
    /// </summary>
    static void Add(TreeId id, string name, PerkTheme theme, params LevelDef[][] levels)
        => All[id] = new TreeDef { Id = id, Name = name, Theme = theme, Levels = levels };

    /// <summary>
    /// Returns null for ids that were never registered; LevelColor checks for this.
    /// </summary>
    public static TreeDef Get(TreeId id) => All.TryGetValue(id, out var t) ? t : null;

    /// <summary>The tint for one rung: worn, plain and steel in turn, gold at
    /// the top. The Bandage's forks end in saintly light or cool violet.
    /// The colour is plain at level 0.</summary>
    public static Color LevelColor(TreeId id, int level, int branch)
    {
        var t = Get(id);
        if (t == null || level <= 0) return Plain;
        // This runs before the top-rung test so the Bandage's evolved levels keep a path tint even
        // at the top. Any branch other than 2, including 0, gets Saint.
        if (id == TreeId.Bandage && level >= 4) return branch == 2 ? Dark : Saint;
        // MaxFor gives the number of levels the branch can reach. A level at or above it is Gold,
        // so a level past the range is Gold too.
        if (level >= t.MaxFor(branch)) return Gold;
        // Below the top rung the tint cycles every three levels; on the six-level Rope tree,
        // levels 1 to 5 run Worn, Plain, Steel, Worn, Plain.
        return ((level - 1) % 3) switch { 0 => Worn, 1 => Plain, _ => Steel };
    }

    /// <summary>The name of the path a rung belongs to.</summary>
    public static string PathName(TreeId id, int branch)
        => id == TreeId.Bandage && branch == 1 ? "Holy path"
         : id == TreeId.Bandage && branch == 2 ? "Dark path"
         : $"Path {branch}";

    /// <summary>
    /// The evolution tree an item belongs to. Anti-rope items, Faeries and
    /// cure-alls don't belong to any tree.
    /// </summary>
    public static TreeId Classify(Item item)
    {
        if (item == null) return TreeId.None;
        // Computed once for the name checks below; the component checks do not use it.
        var name = Items.Key(item);

        var spool = item.GetComponent<RopeSpool>();
        // This must come before the component checks, because an anti-rope spool also has a
        // RopeSpool and would otherwise be classed as Rope.
        if ((spool != null && spool.isAntiRope) || Items.IsAntiRopeShooter(item))
            return TreeId.None;

        // Component checks run before the name checks, so an item with one of these components is
        // never classed by its name.
        if (item.GetComponent<RopeSpool>() || item.GetComponent<RopeShooter>())
            return TreeId.Rope;
        if (item.GetComponent<ClimbingSpikeComponent>())
            return TreeId.Piton;
        // The true argument makes the search include inactive children.
        if (item.GetComponentInChildren<Glider>(true))
            return TreeId.Glider;
        if (item.GetComponent<Balloon>())
            return TreeId.Balloons;

        // string.Contains compares case-sensitively here, so these fragments match only when the
        // key uses the same lower case.
        if (name.Contains("bandage") || Items.IsMedKit(item)) return TreeId.Bandage;
        if (name.Contains("sports") || Items.IsEnergyDrink(item)) return TreeId.SportsDrink;
        if (name.Contains("trailmix") || name.Contains("trail mix")
            || name.Contains("granola") || name.Contains("airplane food")
            || name.Contains("airline food")) return TreeId.Food;
        // Faerie items are left out even when they carry a Lantern component.
        if (item.GetComponent<Lantern>() && !Items.IsFaerie(item)) return TreeId.Light;
        // Cure-alls that pass the antidote check are excluded.
        if (Items.IsAntidote(item) && !Items.IsCureAll(item)) return TreeId.Antidote;

        // Items that match none of the checks belong to no tree.
        return TreeId.None;
    }

    /// <summary>The tree's base item.</summary>
    public static string BaseRole(TreeId id) => id switch
    {
        TreeId.Rope => "RopeSpool",
        TreeId.Piton => "Piton",
        TreeId.Glider => "Glider",
        TreeId.Balloons => "Balloons",
        TreeId.Bandage => "Bandage",
        TreeId.SportsDrink => "SportsDrink",
        TreeId.Food => "TrailMix",
        TreeId.Antidote => "Antidote",
        _ => "Lantern",
    };

    /// <summary>
    /// True when the item is the same prefab as its tree's base item.
    /// </summary>
    public static bool IsBase(Item item)
    {
        // Higher rungs share a tree with the base item but not its itemID. A Granola classifies as
        // Food, whose base role is TrailMix, so it is not the base.
        var tree = Classify(item);
        // When the base prefab cannot be found, the null-conditional yields null, which never
        // equals an itemID, so the result is false. The None check also keeps BaseRole's Lantern
        // fallback from applying to items outside every tree.
        return tree != TreeId.None && Items.Find(BaseRole(tree))?.itemID == item.itemID;
    }
}
