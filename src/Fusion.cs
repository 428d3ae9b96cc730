/*
 * Lets the player combine two inventory items into a crafted item, driven by a hidden persistent
 * component created by Install. Update rescans about twice a second, or at once when the fusion
 * key is pressed. Each scan Available matches every unlocked, not-yet-fused recipe's ingredients
 * to distinct slots, sets the static Ready, Prompt and Waiting flags, and may open the choice
 * screen. Confirming runs Fuse, which re-matches the slots, consumes them, records the recipe in
 * RunState.Fused and hands over the result through Give. An inventory fingerprint from PocketKey,
 * compared with the stored snoozed and skipped strings, decides whether the screen opens on its
 * own and whether the banner shows.
 */
namespace PeakRoguelike;

#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

/// <summary>
/// Fusion: combine two items into one.
///
/// - Open with the fusion key
/// - Opens automatically when a recipe is ready and you're standing on the ground
/// - Skip hides the fusion banner until the inventory changes
/// </summary>
internal class Fusion : MonoBehaviour
{
    /// <summary>
    /// Recipes need their ingredient trees maxed - Glider for Jetpack, Food
    /// for Big Lollipop - while leveling is on.
    /// </summary>
    public static readonly List<Recipe> Recipes = new()
    {
        new Recipe
        {
            // Ingredient order matters: Available fills ingredients in list order, and each one
            // claims the first matching slot not yet used, so an earlier ingredient can take a
            // slot that a later one could also have used.
            Id = "jetpack", Name = "Jetpack",
            Result = "Jetpack",
            Craft = CraftId.Jetpack,
            Desc = "Strap the cannon to your wings.\nFused: 150% fuel.",
            Ingredients = new[]
            {
                Tree(TreeId.Glider, "Glider (max)", i => Trees.Classify(i) == TreeId.Glider),
                Any("Scout Cannon", Items.IsScoutCannon, "ScoutCannon"),
            },
            Trees = new[] { TreeId.Glider },
        },
        new Recipe
        {
            Id = "lollipop", Name = "Big Lollipop",
            Result = "Lollipop",
            Desc = "Infinite stamina - and the milk makes\nyou invincible for as long. Then sleepy.",
            Ingredients = new[]
            {
                Tree(TreeId.Food, "Airline Food (max)", i => Trees.Classify(i) == TreeId.Food && Items.Key(i).Contains("air")),
                Any("Fortified Milk", Items.IsMilk, "Milk"),
            },
            Trees = new[] { TreeId.Food },
        },
        new Recipe
        {
            Id = "sugarrush", Name = "Sugar-Rush Cocktail",
            Result = "EnergyDrink",
            Craft = CraftId.SugarRush,
            Desc = "A full energy drink and Big Lollipop.\nThe crash is a healing sleep.",
            Ingredients = new[]
            {
                Tree(TreeId.SportsDrink, "Energy Drink (max)", Items.IsEnergyDrink),
                Any("Big Lollipop", Items.IsLollipop),
            },
            Trees = new[] { TreeId.SportsDrink, TreeId.Food },
        },
        new Recipe
        {
            Id = "faerie", Name = "Faerie Lantern",
            Result = "FaerieLantern",
            Craft = CraftId.FaerieLantern,
            Desc = "Heals and warms scouts around you.\nFused: 150% range and burn time.",
            Ingredients = new[]
            {
                Light(),
                Kit(1, "Radiant Health Pack (max)"),
            },
            Trees = new[] { TreeId.Light, TreeId.Bandage },
        },
        new Recipe
        {
            Id = "chain", Name = "Chain Launcher",
            Result = "ChainShooter",
            Desc = "Fire a climbable chain up the wall.\nFused: 2 uses.",
            Ingredients = new[]
            {
                Tree(TreeId.Piton, "Piton (max)", i => Trees.Classify(i) == TreeId.Piton),
                Cannon(),
            },
            Trees = new[] { TreeId.Piton, TreeId.Rope },
        },
        new Recipe
        {
            Id = "rescue", Name = "Rescue Claw",
            Result = "RescueHook",
            Desc = "Grab a scout - or a wall - and pull.\nFused: 6 uses.",
            Ingredients = new[]{Any("Chain Launcher", Items.IsChainLauncher), Cannon()},
            Trees = new[] { TreeId.Piton, TreeId.Rope },
        },
        new Recipe
        {
            Id = "antigrav", Name = "Anti-Grav Bazooka",
            Result = "AntiZooka",
            Desc = "Blast scouts into low gravity.\nFused: 6 uses.",
            Ingredients = new[]
            {
                Tree(TreeId.Balloons, "Balloon Bunch (max)", Items.IsBalloonBunch),
                Any("Scout Cannon", Items.IsScoutCannon, "ScoutCannon"),
            },
            Trees = new[] { TreeId.Balloons },
        },
        new Recipe
        {
            Id = "effigy", Name = "Scout Effigy",
            Result = "ScoutEffigy",
            Desc = "Cleanse both dark artifacts into\na totem of the scouts.",
            Ingredients = new[]
            {
                Any("Cursed Skull", Items.IsSkull),
                Any("Ritual Dagger", Items.IsDagger),
            },
        },
        new Recipe
        {
            Id = "antirope", Name = "Anti-Rope Spool",
            Result = "AntiRopeSpool",
            Desc = "Tie the balloons into the rope.\nIt floats up.",
            Ingredients = new[]
            {
                FullSpool(),
                Tree(TreeId.Balloons, "Balloon Bunch (max)", Items.IsBalloonBunch),
            },
            Trees = new[] { TreeId.Rope, TreeId.Balloons },
        },
        new Recipe
        {
            Id = "anticannon", Name = "Anti-Rope Cannon",
            Result = "AntiRopeShooter",
            Desc = "Load the balloons into the cannon.\nIts rope floats up.",
            Ingredients = new[]
            {
                Cannon(floatingToo: false),
                Tree(TreeId.Balloons, "Balloon Bunch (max)", Items.IsBalloonBunch),
            },
            Trees = new[] { TreeId.Rope, TreeId.Balloons },
        },
        new Recipe
        {
            Id = "cureall", Name = "Cure-All",
            Result = "CureAll",
            Desc = "Everything a Cure-All does,\nand the light of a Radiant pack.",
            Ingredients = new[]
            {
                Kit(1, "Radiant Health Pack (max)"),
                Tree(TreeId.Antidote, "Antidote (max)", i => Trees.Classify(i) == TreeId.Antidote),
            },
            Trees = new[] { TreeId.Bandage, TreeId.Antidote },
        },
        new Recipe
        {
            Id = "pandora", Name = "Pandora's Lunchbox",
            Result = "Pandora",
            Desc = "Seal the dark medicine in.\nWhat comes out, everyone shares.",
            Ingredients = new[]
            {
                Kit(2, "Abyssal Medkit (max)"),
                Any("Skull or Dagger", i => Items.IsSkull(i) || Items.IsDagger(i)),
            },
            Trees = new[] { TreeId.Bandage },
        },
    };

    /// <summary>
    /// Set by Install; DevOpen does nothing while it is null.
    /// </summary>
    private static Fusion? instance;
    /// <summary>
    /// A leveled-tree ingredient; branch 0 accepts any branch. Available checks SlotReady instead
    /// of Ready whenever it is set, so the per-slot test decides here. With leveling on, the slot's
    /// item must itself be maxed, except for Food-tree items, which only need the tree-wide check
    /// in Ready.
    /// </summary>
    private static Ingredient Tree(TreeId id, string name, Func<Item, bool> match, int branch = 0) => new()
    {
        Name = name, Match = match,
        Ready = () => !ModConfig.Leveling.Value || RunState.IsMaxed(id) && (branch == 0 || RunState.Branch(id) == branch),
        FromTree = true,
        SlotReady = s => !ModConfig.Leveling.Value || id == TreeId.Food || ItemLevels.IsMaxed(s),
    };
    /// <summary>
    /// A plain ingredient matched by predicate only; it sets neither SlotReady nor Ready, so
    /// Available calls the Ingredient's own Ready for it.
    /// </summary>
    private static Ingredient Any(string name, Func<Item, bool> match, string? gift = null) => new()
    { Name = name, Match = match, Gift = gift };

    /// <summary>
    /// The rope cannon; with floatingToo off an anti-rope cannon doesn't count,
    /// so the Anti-Rope Cannon can't be made from itself.
    /// </summary>
    private static Ingredient Cannon(bool floatingToo = true) => new()
    {
        Name = "Rope Cannon (max)",
        Match = i => i.GetComponent<RopeShooter>() != null && (floatingToo || !Items.IsAntiRopeShooter(i)),
        Ready = () => !ModConfig.Leveling.Value || RunState.Level(TreeId.Rope) >= 6,
        FromTree = true,
        SlotReady = s => !ModConfig.Leveling.Value || Items.IsAntiRopeShooter(s.prefab) || ItemLevels.IsMaxed(s),
    };

    /// <summary>A rope spool that isn't already an anti-rope one; needs Rope level 3.</summary>
    private static Ingredient FullSpool() => new()
    {
        Name = "Rope Spool (full)",
        Match = i => i.GetComponent<RopeSpool>() is { isAntiRope: false },
        Ready = () => !ModConfig.Leveling.Value || RunState.Level(TreeId.Rope) >= 3,
        FromTree = true, SlotReady = s => !ModConfig.Leveling.Value || ItemLevels.IsMaxed(s),
    };

    /// <summary>A maxed medkit on the given Bandage branch (2 = second path).</summary>
    private static Ingredient Kit(int branch, string name) => new()
    {
        Name = name, Match = Items.IsMedKit,
        Ready = () => !ModConfig.Leveling.Value || RunState.IsMaxed(TreeId.Bandage) && RunState.Branch(TreeId.Bandage) == branch,
        FromTree = true, SlotReady = s => !ModConfig.Leveling.Value || ItemLevels.IsMaxed(s) && ItemLevels.IsSecondPath(s.data) == (branch == 2),
    };
    /// <summary>Faerie Lantern: a maxed Lantern, or the free Candle.</summary>
    private static Ingredient Light() => new()
    {
        Name = "Lantern (max) or Candle", Match = i => Items.IsCandle(i) || Trees.Classify(i) == TreeId.Light,
        Gift = "Candle",
        SlotReady = s => Items.IsCandle(s.prefab) || !ModConfig.Leveling.Value || ItemLevels.IsMaxed(s),
        Prefer = s => Items.IsCandle(s.prefab),
    };

    /// <summary>Some recipe can be fused right now.</summary>
    public static bool Ready { get; private set; }
    /// <summary>Ready, and not skipped for this inventory.</summary>
    public static bool Prompt { get; private set; }
    /// <summary>Ready, and not snoozed for this inventory.</summary>
    public static bool Waiting { get; private set; }

    /// <summary>
    /// Must run once before Update can fire. The object survives scene loads and is kept out of the
    /// hierarchy and out of saves. A second call would add another ticking Fusion and replace
    /// instance.
    /// </summary>
    internal static void Install()
    {
        var bus = new GameObject("PEAK Roguelike - Fusion");
        DontDestroyOnLoad(bus);
        bus.hideFlags = HideFlags.HideAndDontSave;
        instance = bus.AddComponent<Fusion>();
    }

    /// <summary>
    /// Is this an item outside the upgrade trees that some recipe uses as an
    /// ingredient? Any failure counts as no.
    /// </summary>
    internal static bool IsPlainIngredient(Item item)
    {
        // Items from an upgrade tree never count, even when some ingredient matches them. An
        // exception from Classify or from any Match predicate gives false.
        try
        {
            return Trees.Classify(item) == TreeId.None &&
                Recipes.Any(r => r.Ingredients.Any(i => i.Match(item)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns, for each fusable recipe, the slot ids chosen for its ingredients in ingredient
    /// order. Matching is greedy with no backtracking. Example: with a maxed Lantern in slot 0 and
    /// a Candle in slot 3, the Faerie Lantern's Prefer sorts slot 3 first, so the Candle is used
    /// and the Lantern stays.
    /// </summary>
    internal static List<(Recipe recipe, byte[] slots)> Available()
    {
        var result = new List<(Recipe, byte[])>();
        var player = Player.localPlayer;
        // No local player means nothing can fuse, so the list is empty.
        if (player == null) return result;
        // The temp slot is included. Empty slots, slots with no prefab, and items marked by
        // SugarRush are left out, so marked items are never offered as ingredients.
        var slots = Slots(player).Where(s => s is not null && !s.IsEmpty() && s.prefab != null && !SugarRush.IsMarked(s.data)).ToList();
        foreach (var recipe in Recipes)
        {
            // A recipe whose id is in RunState.Fused is not offered again while that set keeps the
            // id.
            if (!recipe.Unlocked() || RunState.Fused.Contains(recipe.Id)) continue;
            // Reset for each recipe, so one ingredient can't claim a slot another ingredient of
            // the same recipe already took. Different recipes may still list the same slot.
            var used = new List<byte>();
            var ok = true;
            foreach (var ing in recipe.Ingredients)
            {
                // Preferred slots (the Candle) come first, otherwise slot order
                var slot = slots.OrderByDescending(s => ing.Prefer is not null && ing.Prefer(s))
                    .FirstOrDefault(s => !used.Contains(s.itemSlotID) && ing.Match(s.prefab)
                        && (ing.SlotReady is not null ? ing.SlotReady(s) : ing.Ready()));
                // One unmatched ingredient drops the whole recipe.
                if (slot is null) { ok = false; break; }
                used.Add(slot.itemSlotID);
            }
            // The slot ids follow ingredient order, which Card relies on to draw the icons.
            if (ok) result.Add((recipe, used.ToArray()));
        }
        return result;
    }

    /// <summary>
    /// The temp slot goes last, so regular slots are searched before it.
    /// </summary>
    private static IEnumerable<ItemSlot> Slots(Player p) => p.tempFullSlot is null
        ? p.itemSlots : p.itemSlots.Append(p.tempFullSlot);

    /// <summary>
    /// Builds a fingerprint of the inventory and the unlock state. Each slot becomes "guid:level",
    /// or "itemID:level" when it has no data, or "-" when empty; then comes "|" and a 1 or 0 for
    /// each recipe's unlock. Example: a level-2 item and an empty slot with three recipes, only the
    /// first unlocked, give "guid:2,-|1,0,0". Any change to items, levels or unlocks changes the
    /// string, which clears a snooze or skip.
    /// </summary>
    private static string PocketKey()
    {
        var player = Player.localPlayer;
        return player == null ? "" : string.Join(",", Slots(player).Select(s => s is not null && !s.IsEmpty() ? (s.data?.guid.ToString() ?? s.prefab.itemID.ToString()) + ":" + ItemLevels.LevelOf(s) : "-")) + "|" + string.Join(",", Recipes.Select(r => r.Unlocked() ? "1" : "0"));
    }

    /// <summary>
    /// Set by Back and by Skip; while PocketKey still equals it, Waiting is false and the screen
    /// won't open by itself.
    /// </summary>
    private string snoozed = "";   // dismissed for this inventory
    /// <summary>
    /// Set only by Skip; while PocketKey still equals it, Prompt is false as well.
    /// </summary>
    private string skipped = "";   // hide the banner entirely until inventory changes
    /// <summary>
    /// Time.time before which Update skips its scan unless the key is pressed.
    /// </summary>
    private float nextScan;


    /// <summary>
    /// Runs every frame but does its real work only when the throttle allows. It clears all three
    /// flags when fusion is turned off, when there is no local character, or when the character is
    /// dead or passed out.
    /// </summary>
    private void Update()
    {
        if (!ModConfig.Fusion.Value) { Waiting = Prompt = Ready = false; return; }
        var ch = Character.localCharacter;
        if (ch == null || ch.data.dead || ch.data.passedOut) { Waiting = Prompt = Ready = false; return; }

        // Read before the throttle check, so a key press forces a scan on the same frame.
        var key = Keyboard.current != null && Keyboard.current[ModConfig.FusionKey.Value].wasPressedThisFrame;
        // Rescan twice a second, or at once when the key is pressed
        if (!key && Time.time < nextScan) return;
        nextScan = Time.time + 0.5f;
        // Runs on every scan, before the recipes are matched.
        Items.ApplyFusionTwists();

        var available = Available();
        Ready = available.Count > 0;
        // Clears the banner flags when nothing is ready, so a stale Prompt doesn't linger.
        if (!Ready) Waiting = Prompt = false;
        // While the choice screen is open, Ready keeps updating but Prompt and Waiting hold their
        // last values and nothing reopens.
        if (!Ready || ChoiceScreen.IsOpen) return;
        var key2 = PocketKey();
        Prompt = key2 != skipped;
        Waiting = key2 != snoozed;

        var grounded = ch.data.isGrounded && !ch.data.isClimbing && !ch.data.isRopeClimbing;
        // The key opens the screen regardless of snooze, footing or relics. Opening on its own
        // needs an unsnoozed inventory, solid ground with no wall or rope climbing, and no pending
        // relic choice.
        if (key || (Waiting && grounded && !Relics.Waiting)) Show(available, key2);
    }


    /// <summary>Dev: open the fusion screen with whatever can fuse right now.</summary>
    internal static void DevOpen()
    {
        // Uses the same matching as Update but ignores the throttle, snooze, skip and footing.
        var available = Available();
        if (available.Count == 0) { Hud.Toast("Nothing to fuse", ChoiceScreen.Cream); return; }
        // Needs Install to have run, and won't stack a second screen.
        if (instance != null && !ChoiceScreen.IsOpen) instance.Show(available, PocketKey());
    }

    /// <summary>
    /// OnConfirm uses the card index to look up the same list the cards were built from, so the two
    /// lists must stay in the same order. Back only snoozes this inventory; Skip snoozes it and
    /// also hides the banner.
    /// </summary>
    private void Show(List<(Recipe recipe, byte[] slots)> available, string key)
    {
        var p = Player.localPlayer;
        ChoiceScreen.Show(new ScreenSpec
        {
            Title = "FUSION", TitleColor = ChoiceScreen.FusionGlow,
            Subtitle = available.Count == 1 ? "A recipe is ready" : $"{available.Count} recipes are ready",
            Confirm = "FUSE",
            Cards = available.Select(a => Card(a.recipe, a.slots)).ToList(),
            OnConfirm = i => Fuse(available[i].recipe, available[i].slots),
            OnBack = () => snoozed = key,
            OnSkip = () => snoozed = skipped = key,    // hide the banner until inventory changes
            SkipFree = true,
        });
    }

    /// <summary>
    /// Heading joins every ingredient name with " + ". The icons come from the chosen slots'
    /// current prefabs, and the result icon falls back to ResultIconRole when Result is null.
    /// </summary>
    internal static CardSpec Card(Recipe recipe, byte[] slots)
    {
        var p = Player.localPlayer;
        return new CardSpec
        {
            Style = CardStyle.Fusion, Title = recipe.Name,
            Heading = string.Join("  +  ", recipe.Ingredients.Select(i => i.Name)),
            Body = CardStats.Fusion(recipe), Icon = Items.Icon(Items.Find(recipe.Result ?? recipe.ResultIconRole)),
            Ingredients = slots.Select(s => Items.Icon(p?.GetItemSlot(s)?.prefab)).ToArray(),
        };
    }

    /// <summary>
    /// The slots passed in are ignored in favour of a fresh match. It stops with a toast if the
    /// recipe no longer matches or its result prefab can't be found, and in both cases nothing is
    /// consumed.
    /// </summary>
    internal static void Fuse(Recipe recipe, byte[] slots)
    {
        var me = Character.localCharacter;
        var player = Player.localPlayer;
        if (me == null || player == null) return;
        // Re-resolve at confirm time: the inventory may have changed since
        // the screen opened.
        var live = Available().FirstOrDefault(a => a.recipe == recipe);
        if (live.recipe is null) { Hud.Toast("The ingredients are gone", Color.white); return; }
        // Using the fresh slots keeps a changed inventory from consuming the wrong items.
        slots = live.slots;
        // Resolve before consuming, so a missing prefab doesn't eat the ingredients.
        var made = recipe.Result is not null ? Items.Find(recipe.Result) : null;
        if (recipe.Result is not null && made == null) { Hud.Toast(recipe.Name + " isn't in this version of the game", Color.white); return; }
        var usedActive = false;
        foreach (var slot in slots)
        {
            // When TakeOne returns false the slot is emptied entirely. If that was the selected
            // slot, the hand is cleared once after the loop.
            if (!Stacks.TakeOne(player, slot))
            {
                player.EmptySlot(Optionable<byte>.Some(slot), true);
                if (me.refs.items.currentSelectedSlot.IsSome && me.refs.items.currentSelectedSlot.Value == slot) usedActive = true;
            }
        }
        if (usedActive) me.refs.items.EquipSlot(Optionable<byte>.None);
        // Recorded before the grant, so the next Available call no longer offers this recipe.
        RunState.Fused.Add(recipe.Id);
        Give(recipe);
        Hud.Banner("FUSION", recipe.Name, ChoiceScreen.FusionGlow, "");
        Plugin.Log.LogInfo($"Fused {recipe.Name}.");
    }

    /// <summary>Grant a recipe's crafted item (ingredients already consumed).</summary>
    internal static void Give(Recipe recipe)
    {
        // Returns quietly if there is no character or the result prefab can't be found. Sugar-Rush
        // calls SugarRush.ExpectGrant first and passes a different value to InstantiateAndGrab;
        // every other recipe passes 0.
        var me = Character.localCharacter;
        if (me == null || recipe.Result is null || Items.Find(recipe.Result) is not {} made) return;
        if (recipe.Craft == CraftId.SugarRush) SugarRush.ExpectGrant();
        Luck.MarkFused(recipe.Name);
        Xp.ExpectCrateItem(made);
        GameUtils.instance.InstantiateAndGrab(made, me, recipe.Craft == CraftId.SugarRush ? -7717 : 0);
    }

    /// <summary>Lookup by id.</summary>
    public static Recipe? Get(string id) => Recipes.FirstOrDefault(r => r.Id == id);

    /// <summary>Card for an already fused item: its own name and art, no ingredients.</summary>
    internal static CardSpec ItemCard(Recipe recipe, string tag) => new()
    {
        Style = CardStyle.Fusion, Title = recipe.Name, Heading = tag,
        Body = CardStats.Fusion(recipe), Icon = Items.Icon(Items.Find(recipe.Result ?? recipe.ResultIconRole)),
        Ingredients = Array.Empty<UnityEngine.Texture>(),
    };
}
