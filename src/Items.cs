/*
 * Maps role names used by the rest of the mod to vanilla items in the game's ItemDatabase,
 * identifying items by components and by a lowercase key built from the prefab name and UI name.
 * Find is the hub: each role runs a predicate over Database and the outcome, null included, is
 * stored in a cache. IsEarnedOnly lazily builds a set of item ids from fusion results, tree level
 * grants and craft roles, minus each tree's base role, plus upgraded forms, then applies the
 * use-count twists once. BaseIngredient maps such an item back to the role it grows from. Until
 * the database asset is loaded, Database is empty, lookups return null and nothing is cached for
 * good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakRoguelike;

/// <summary>Finds vanilla items in the ItemDatabase using the untranslated prefab names (never the localized Item.name).</summary>
internal static class Items
{
    /// <summary>
    /// Role name to item; a null result is stored too, and it is only served from here once the
    /// database is non-empty.
    /// </summary>
    private static readonly Dictionary<string, Item> found = new();

    /// <summary>
    /// Re-evaluated on every access and skips null entries; yields an empty sequence while the
    /// singleton asset is missing, which the lazy builders below use as their "not ready yet"
    /// signal.
    /// </summary>
    public static IEnumerable<Item> Database =>
        SingletonAsset<ItemDatabase>.Instance is var db && db != null ? db.itemLookup.Values.Where(i => i != null) : Enumerable.Empty<Item>();

    /// <summary>
    /// The prefab name without "(Clone)", a pipe, then the UI item name, all lowercased:
    /// "Lollipop(Clone)" with UI name "Big Lollipop" gives "lollipop|big lollipop". With no UIData
    /// the result ends in a bare pipe. The name-based predicates below are substring tests on this
    /// key.
    /// </summary>
    public static string Key(Item item)
        => (item.gameObject.name.Replace("(Clone)", "").Trim() + "|" + item.UIData?.itemName).ToLowerInvariant();

    /// <summary>The item's current display name — honours localisation through Item.GetName().</summary>
    public static string DisplayName(Item item)
    {
        // If GetName throws, falls back to the raw UI name, then to the GameObject name.
        try { return item.GetName(); }
        catch { return item.UIData?.itemName ?? item.gameObject.name; }
    }

    /// <summary>The item's icon, the way the game draws it through Item.UIData.GetIcon().</summary>
    public static Texture2D? Icon(Item? item)
    {
        if (item == null) return null;
        // If GetIcon throws, the stored icon field is used instead; with no UIData, that fallback
        // yields null.
        try { return item.UIData.GetIcon(); } catch { return item.UIData?.icon; }
    }

    public static bool IsFaerie(Item item) { var k = Key(item); return k.Contains("faerie") || k.Contains("fairy"); }
    /// <summary>
    /// Also counts an inactive CursedSkullVFX child (the true argument); the Book of Bones is
    /// excluded explicitly.
    /// </summary>
    public static bool IsSkull(Item item)
        => item.GetComponentInChildren<CursedSkullVFX>(true) && !IsBookOfBones(item);

    public static bool IsBookOfBones(Item item)
        => item.gameObject.name.Replace("(Clone)", "").Trim() == "BookOfBones" || Key(item).Contains("book of bones");

    /// <summary>
    /// Relies on Unity's implicit bool conversion: true when the component exists.
    /// </summary>
    public static bool IsCandle(Item item) => item.GetComponent<Candle>();
    public static bool IsEnergyDrink(Item item) => Key(item).Contains("energy drink");
    /// <summary>
    /// Spaces are removed first so both "first aid" and "firstaid" match.
    /// </summary>
    public static bool IsMedKit(Item item) => Key(item).Replace(" ", "").Contains("firstaid");
    /// <summary>"Pandora's Lunchbox".</summary>
    public static bool IsLunchbox(Item item) { var k = Key(item); return k.Contains("pandora") || k.Contains("lunchbox"); }
    public static bool IsAntidote(Item item) => Key(item).Contains("antidote");
    /// <summary>
    /// Spaces and hyphens are stripped so "cure-all", "cure all" and "cureall" all match.
    /// </summary>
    public static bool IsCureAll(Item item) => Key(item).Replace(" ", "").Replace("-", "").Contains("cureall");
    public static bool IsDagger(Item item) => item.GetComponent<Peak.RitualDaggerFeedBehavior>() || Key(item).Contains("dagger");
    /// <summary>
    /// Keys that also contain "prop" are rejected even when "lollipop" matches.
    /// </summary>
    public static bool IsLollipop(Item item) => Key(item).Contains("lollipop") && !Key(item).Contains("prop");
    public static bool IsMilk(Item item) => Key(item).Contains("fortified") || Key(item).Contains("milk");
    /// <summary>
    /// The only predicate here that tolerates a null item.
    /// </summary>
    public static bool IsSunscreen(Item item) => item != null && Key(item).Contains("sunscreen");

    /// <summary>
    /// The property pattern is false both when there is no Balloon component and when it is a
    /// single balloon.
    /// </summary>
    public static bool IsBalloonBunch(Item item) => item.GetComponent<Balloon>() is { isBunch: true };
    public static bool IsChainLauncher(Item item) => item.GetComponent<VineShooter>() != null;
    /// <summary>
    /// Rescue hooks whose key mentions "infinite" do not count.
    /// </summary>
    public static bool IsRescueClaw(Item item) => item.GetComponent<RescueHook>() != null && !Key(item).Contains("infinite");
    public static bool IsScoutCannon(Item item) => item.GetComponent<Action_ConstructableScoutCannonScroll>() != null || Key(item).Replace(" ", "").Contains("scoutcannon");

    /// <summary>The anti-rope shooter — a RopeShooter whose name or anchor prefab name spells "anti".</summary>
    public static bool IsAntiRopeShooter(Item item)
    {
        var shooter = item.GetComponent<RopeShooter>();
        // Only items with a RopeShooter are considered; the "anti" test then checks the key first
        // and the anchor prefab name second.
        if (shooter == null) return false;
        return Key(item).Contains("anti")
            || (shooter.ropeAnchorWithRopePref != null && shooter.ropeAnchorWithRopePref.name.ToLowerInvariant().Contains("anti"));
    }

    /// <summary>The item that plays the given role; results are cached.</summary>
    public static Item Find(string role)
    {
        // A cached item is returned directly; a cached null is returned only once the database has
        // entries, so a miss recorded before loading is retried later.
        if (found.TryGetValue(role, out var cached) && (cached != null || Database.Any())) return cached;

        // Each role takes the first match in database enumeration order; unknown roles give null.
        // AntiRopeShooter falls back to a recursive Find of AntiRopeSpool, which caches that role
        // as well, and Milk prefers a "fortified" key before any milk.
        Item? result = role switch
        {
            "RopeSpool" => Database.FirstOrDefault(i => i.GetComponent<RopeSpool>() is { isAntiRope: false }),
            "AntiRopeSpool" => Database.FirstOrDefault(i => i.GetComponent<RopeSpool>() is { isAntiRope: true }),
            "RopeShooter" => Database.FirstOrDefault(i => i.GetComponent<RopeShooter>() != null && !IsAntiRopeShooter(i)),
            "AntiRopeShooter" => Database.FirstOrDefault(IsAntiRopeShooter) ?? Find("AntiRopeSpool"),
            "Jetpack" => Database.FirstOrDefault(i => i.GetComponent<JetpackItem>() != null),
            "FaerieLantern" => Database.FirstOrDefault(i => i.GetComponent<Lantern>() != null && IsFaerie(i)),
            "ScoutEffigy" => Database.FirstOrDefault(i => i.GetComponent<ScoutEffigy>() != null || Key(i).Contains("effigy")),
            "Pandora" => Database.FirstOrDefault(IsLunchbox),
            "SportsDrink" => Database.FirstOrDefault(i => Trees.Classify(i) == TreeId.SportsDrink && Key(i).Contains("sports")),
            "EnergyDrink" => Database.FirstOrDefault(IsEnergyDrink),
            "Piton" => Database.FirstOrDefault(i => i.GetComponent<ClimbingSpikeComponent>() != null),
            "Balloons" => Database.FirstOrDefault(i => i.GetComponent<Balloon>() is { isBunch: false }),
            "BalloonBunch" => Database.FirstOrDefault(IsBalloonBunch),
            "Lollipop" => Database.FirstOrDefault(IsLollipop),
            "Milk" => Database.FirstOrDefault(i => Key(i).Contains("fortified")) ?? Database.FirstOrDefault(IsMilk),
            "ChainShooter" => Database.FirstOrDefault(IsChainLauncher),
            "RescueHook" => Database.FirstOrDefault(IsRescueClaw),
            "AntiZooka" => Database.FirstOrDefault(i => i.GetComponent<Peak.Action_Antizooka>() != null),
            "Candle" => Database.FirstOrDefault(IsCandle),
            "ScoutCannon" => Database.FirstOrDefault(IsScoutCannon),
            "TrailMix" => Database.FirstOrDefault(i => Key(i).Contains("trailmix") || Key(i).Contains("trail mix")),
            "Granola" => Database.FirstOrDefault(i => Key(i).Contains("granola")),
            "AirlineFood" => Database.FirstOrDefault(i => Key(i).Contains("airplane food") || Key(i).Contains("airline food")),
            "FirstAidKit" => Database.FirstOrDefault(IsMedKit),
            "BookOfBones" => Database.FirstOrDefault(IsBookOfBones),
            "Antidote" => Database.FirstOrDefault(IsAntidote),
            "CureAll" => Database.FirstOrDefault(IsCureAll),
            "Bandage" => Database.FirstOrDefault(i => Trees.Classify(i) == TreeId.Bandage),
            "Glider" => Database.FirstOrDefault(i => Trees.Classify(i) == TreeId.Glider),
            "Lantern" => Database.FirstOrDefault(i => Trees.Classify(i) == TreeId.Light),
            "CursedSkull" => Database.FirstOrDefault(IsSkull),
            "RitualDagger" => Database.FirstOrDefault(i => i.GetComponent<Peak.RitualDaggerFeedBehavior>() != null),
            "Napberry" => Database.FirstOrDefault(i => Key(i).Contains("napberry")),
            _ => null,
        };
        // Because nulls are cached, this warning normally repeats for a role only while the
        // database is empty.
        if (result == null) Plugin.Log.LogWarning($"Couldn't find an item for '{role}'.");
        // The null-forgiving store means callers still get null despite the non-nullable return
        // type and must check it.
        return found[role] = result!;
    }

    /// <summary>
    /// True only when the id resolves and the resolved item is non-null.
    /// </summary>
    public static bool TryGet(ushort id, out Item item) => ItemDatabase.TryGetItem(id, out item) && item != null;

    /// <summary>
    /// Built once on first use with a loaded database and never rebuilt afterwards.
    /// </summary>
    private static HashSet<ushort>? earned;

    /// <summary>True for items that can only be earned through a fusion, a tree level, or a field craft.</summary>
    public static bool IsEarnedOnly(Item item)
    {
        if (item == null) return false;
        if (earned == null)
        {
            // Returns false without building, so the set is not frozen empty before the database
            // loads.
            if (!Database.Any()) return false;
            earned = BuildEarned();
            // The twists run right after the first build.
            ApplyFusionTwists();
        }
        return earned.Contains(item.itemID);
    }

    /// <summary>Fusion twists: the Chain Launcher, Rescue Claw and Anti-Grav Zooka get their use counts from the config.</summary>
    private static bool twisted;
    public static void ApplyFusionTwists()
    {
        // Skipped when the ItemTrees option is off or the database is empty; the flag is set only
        // past this check, so a skipped call can be repeated later.
        if (twisted || !ModConfig.ItemTrees.Value || !Database.Any()) return;
        twisted = true;
        void Uses(string role, int uses)
        {
            var item = Find(role);
            // Missing items and items whose totalUses is zero or below are left untouched.
            if (item == null || item.totalUses <= 0) return;
            Plugin.Log.LogInfo($"Fusion twist: {item.gameObject.name} {item.totalUses} -> {uses} uses.");
            // Writes onto the item object held by the database, which is why the twisted flag
            // keeps this to one pass.
            item.totalUses = uses;
        }
        Uses("ChainShooter", ModConfig.ChainLauncherUses.Value);
        Uses("RescueHook", ModConfig.RescueClawUses.Value);
        Uses("AntiZooka", ModConfig.AntiGravUses.Value);
    }

    /// <summary>True for items the trees classify as food.</summary>
    public static bool IsCrateOnly(Item item) => item != null && Trees.Classify(item) == TreeId.Food;

    /// <summary>The set of ItemDatabase ids that only exist as fusion results, level grants, or craft targets.</summary>
    private static HashSet<ushort> BuildEarned()
    {
        // Role names are collected from fusion results, every tree level's grant and every craft
        // definition; the set removes duplicates.
        var roles = new HashSet<string>();
        foreach (var r in Fusion.Recipes)
        {
            if (r.Result != null) roles.Add(r.Result);
        }
        foreach (var tree in Trees.All.Values)
            foreach (var tier in tree.Levels)
                foreach (var lv in tier)
                    if (lv.Grants != null) roles.Add(lv.Grants);
        foreach (var def in Crafts.All.Values) roles.Add(def.Role);
        // each tree's base role stays spawnable
        foreach (var treeId in Trees.All.Keys) roles.Remove(Trees.BaseRole(treeId));

        var ids = new HashSet<ushort>();
        foreach (var r in roles)
        {
            // Roles that Find cannot resolve are dropped here beyond Find's warning.
            var item = Find(r);
            if (item != null) ids.Add(item.itemID);
        }

        // upgraded forms of the ingredients never spawn either
        foreach (var item in Database)
        {
            // Marks upgraded forms by component or name; note that any RopeShooter counts, anti or
            // not, and food counts only when it is not a tree's base item.
            bool petTier = item.GetComponent<VineShooter>() || item.GetComponent<RescueHook>()
                || item.GetComponent<Peak.Action_Antizooka>() || IsEnergyDrink(item)
                || item.GetComponent<RopeShooter>()
                || (item.GetComponent<RopeSpool>() is { isAntiRope: true }) || IsLollipop(item) || IsBalloonBunch(item)
                || IsMedKit(item) || IsLunchbox(item) || (Trees.Classify(item) == TreeId.Food && !Trees.IsBase(item));
            if (petTier) ids.Add(item.itemID);
        }

        Plugin.Log.LogInfo($"Earned-only (never spawn, swapped for their base ingredient): "
            + string.Join(", ", ids.Select(id => TryGet(id, out var it) ? it.gameObject.name : id.ToString()).OrderBy(n => n)));
        return ids;
    }

    /// <summary>Relic amulets — Scout's Honor excluded.</summary>
    public static bool IsAmulet(Item item)
        => item.itemTags.HasFlag(Item.ItemTags.Amulet) && !item.GetComponent<Peak.ScoutsHonor>() && AmuletGem(item) != null;

    /// <summary>Which of the four relic gems an amulet carries.</summary>
    public static RelicGem? AmuletGem(Item item)
    {
        // Component checks come before the name fallbacks and the first match wins, in the order
        // Tenacity, Generosity, Initiative, Ambition.
        if (item.GetComponent<Peak.Action_HealingGem>()) return RelicGem.Tenacity;
        if (item.GetComponent<Peak.Action_CloneSelectedItem>()) return RelicGem.Generosity;
        if (item.GetComponent<Peak.Action_SuperJumpAmulet>()) return RelicGem.Initiative;
        if (item.GetComponents<Action_ApplyAffliction>().Any(a => a.affliction is Peak.Afflictions.Affliction_RadiateInfiniteStam))
            return RelicGem.Ambition;
        // Key substrings are the fallback when no gem component is present.
        var key = Key(item);
        if (key.Contains("tenacity")) return RelicGem.Tenacity;
        if (key.Contains("generosity")) return RelicGem.Generosity;
        if (key.Contains("initiative")) return RelicGem.Initiative;
        if (key.Contains("ambition")) return RelicGem.Ambition;
        return null;
    }

    /// <summary>The vanilla ingredient a fusion result grows out of.</summary>
    public static Item? BaseIngredient(Item earned)
    {
        // Checks run in order and the first hit decides; every shooter, spool or rescue hook maps
        // to the RopeSpool role, so a plain spool maps to itself.
        if (earned.GetComponent<RopeShooter>() || earned.GetComponent<RopeSpool>() || earned.GetComponent<RescueHook>()) return Find("RopeSpool");
        if (earned.GetComponent<VineShooter>()) return Find("Piton");
        if (earned.GetComponent<Peak.Action_Antizooka>() || IsBalloonBunch(earned)) return Find("Balloons");
        // Any food, base food included, maps to the TrailMix role.
        if (IsLollipop(earned) || Trees.Classify(earned) == TreeId.Food) return Find("TrailMix");
        if (IsEnergyDrink(earned)) return Find("SportsDrink");
        if (IsMedKit(earned) || IsLunchbox(earned)) return Find("Bandage");
        if (IsCureAll(earned)) return Find("Antidote");
        if (earned.GetComponent<JetpackItem>()) return Find("Glider");
        if (IsFaerie(earned)) return Find("Lantern");
        if (earned.GetComponent<ScoutEffigy>() || Key(earned).Contains("effigy")) return Find("CursedSkull");
        // Null when the item matches none of the families above.
        return null;
    }
}
