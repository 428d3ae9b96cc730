using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace PeakRoguelike;

/// <summary>
/// What one crate item means in this run.
/// <para><see cref="Resolve"/> - what claiming the item means: a level-up, a fork to answer, or a spare;</para>
/// <para><see cref="ForCrate"/> - what the cards on the crates show once a tree is leveling.</para>
/// </summary>
internal static class Offers
{
    /// <summary>
    /// Levels a trade-up adds. Three stacked copies plus one more raise the tree two levels at
    /// once, capped at the path's end.
    /// </summary>
    public const int TradeLevels = 2;

    /// <summary>
    /// Time.time before which NotePickups does nothing, so it scans at most every half second.
    /// </summary>
    private static float nextPickupScan;

    /// <summary>What a crate item means in this run.</summary>
    public static Offer Resolve(Item item)
    {
        // The default is a plain item that grants itself. It stands when leveling is off or the
        // item belongs to no tree.
        Offer offer = new() { Kind = OfferKind.Plain, CrateItem = item, Grant = item };
        if (!ModConfig.Leveling.Value) return offer;

        TreeDef tree = Trees.Get(Trees.Classify(item));
        if (tree == null) return offer;
        offer.Tree = tree;

        int level  = RunState.Level(tree.Id);
        int branch = RunState.Branch(tree.Id);
        offer.Branch = branch;

        // At or past the path's last level there is nothing to level, so the crate is a spare of
        // the current level's item.
        if (level >= tree.MaxFor(branch))
        {
            offer.Level = level;
            offer.Kind  = OfferKind.TreeSpare;
            offer.Grant = Grant(tree.At(level, branch), item);
            return offer;
        }

        // Offer.Level is the level that claiming reaches, not the current one.
        int next    = level + 1;
        offer.Level = next;
        // A fork leaves Grant as the crate item, because what it grants depends on the path picked
        // on claim.
        if (tree.ForksAt(next, branch)) offer.Kind = OfferKind.Fork;
        else
        {
            offer.Kind  = OfferKind.TreeLevel;
            offer.Grant = Grant(tree.At(next, branch), item);
        }
        return offer;
    }

    /// <summary>The item a level grants, or the crate item when it grants none.</summary>
    public static Item Grant(LevelDef def, Item crateItem)
    {
        // With no grant, or a grant name that finds no item, this falls back to the crate item.
        if (def.Grants != null && Items.Find(def.Grants) is { } granted) return granted;
        return crateItem;
    }

    /// <summary>
    /// The crate cards' version of the same question: once a tree is leveling,
    /// its crate reads as a spare of the current level's item, together with how
    /// many of that item you already have stacked.
    /// </summary>
    public static Offer ForCrate(Item item)
    {
        Offer offer = Resolve(item);
        TreeDef tree = offer.Tree;
        // Plain items and maxed trees read the same on the crate as on claim.
        if (tree == null || offer.Kind == OfferKind.TreeSpare) return offer;

        int level  = RunState.Level(tree.Id);
        int branch = RunState.Branch(tree.Id);
        // A tree not yet started still shows its first level, or fork, rather than a spare.
        if (level == 0) return offer;
        Item next = Grant(tree.At(level, branch), item);
        int have = Stack(next.itemID, branch).Count;
        // When stacking is blocked, the stack counts as none held.
        if (Stacks.GreenBlocks(Player.localPlayer)) have = 0;
        return new Offer
        {
            Kind = OfferKind.TreeSpare,
            CrateItem = item,
            Grant = next,
            Tree = tree,
            Level = level,
            Branch = branch,
            Have = have,
        };
    }

    /// <summary>
    /// The crate as a trade-up: a full stack of your current level's item plus
    /// this crate, for <see cref="TradeLevels"/> more levels.
    /// </summary>
    public static Offer ForCrateTrade(Item item)
    {
        Offer offer = ForCrate(item);
        TreeDef tree = offer.Tree;
        // A trade needs stacking on and the crate reading as a spare of a leveling tree. Null
        // means there is no trade card.
        if (tree == null || offer.Kind != OfferKind.TreeSpare || !Stacks.On || Stacks.GreenBlocks(Player.localPlayer))
            return null;

        int level  = offer.Level;
        int branch = offer.Branch;
        // An unstarted tree has no current item to stack, and a maxed tree has no level to trade
        // into.
        if (level < 1 || level >= tree.MaxFor(branch)) return null;
        Item baseItem = Items.Find(Trees.BaseRole(tree.Id));
        if (baseItem == null) return null;

        (int have, byte slot) = Stack(offer.Grant.itemID, branch);
        // Only the single biggest stack counts. Copies spread over several slots are not summed.
        if (have < 3) return null;

        // Capped at the path's end, so level 4 of a 5-level path gives min(6, 5) = 5. Before a
        // path is chosen the cap is the full level list, so a trade can land on a fork.
        int next = Mathf.Min(level + TradeLevels,
                             branch == 0 ? tree.Levels.Length : tree.MaxFor(branch));
        Offer trade = new Offer
        {
            Tree = tree,
            Level = next,
            Branch = branch,
            CrateItem = offer.Grant,
            Merge = true,
            Slot = slot,
            Carried = offer.Grant.itemID,
            Have = have,
            Kind = branch == 0 && tree.Levels[next - 1].Length > 1 ? OfferKind.Fork : OfferKind.TreeLevel,
        };
        // Levels are 1-based, so Levels[next - 1] is the level reached. More than one option there
        // on branch 0 makes this a fork, which gets no grant until its path is picked. Otherwise
        // the grant falls back to the tree's base item, not the crate.
        if (trade.Kind == OfferKind.TreeLevel) trade.Grant = Grant(tree.At(next, branch), baseItem);
        return trade;
    }

    /// <summary>Most-stacked item of this progression item here: count + slot.</summary>
    private static (int Count, byte Slot) Stack(ushort itemID, int br)
    {
        // Returns count 0 and slot 0 when there is no player or no matching stack, so callers
        // check the count before using the slot. Slots marked by SugarRush are ignored.
        int best = 0;
        byte slot = 0;
        Player player = Player.localPlayer;
        if (player != null)
            foreach (ItemSlot s in player.itemSlots.Append(player.tempFullSlot))
                if (s != null && !s.IsEmpty() && s.prefab != null && s.prefab.itemID == itemID
                    && !SugarRush.IsMarked(s.data)
                    // A both-path tree's second item counts only on its own path.
                    && !((ItemLevels.KindOf(s.prefab) is { BothPaths: true } k)
                         && (ItemLevels.IsSecondPath(s.data) != (br == 2)))
                    && Stacks.Count(s.data) is var c && c > best)
                { best = c; slot = s.itemSlotID; }
        return (best, slot);
    }

    /// <summary>
    /// A trade-up that's ready from what you carry: a tree you're leveling with
    /// a full stack of its current level's item, a further copy (or a bigger
    /// stack), and a next level to grant for it.
    /// </summary>
    public static Offer ForStack()
    {
        // Only the first ready tree in Trees.All order is offered.
        if (!Stacks.On || Stacks.GreenBlocks(Player.localPlayer)) return null;
        Player player = Player.localPlayer;
        if (player == null) return null;
        foreach (TreeDef tree in Trees.All.Values)
        {
            int level  = RunState.Level(tree.Id);
            int branch = RunState.Branch(tree.Id);
            if (level < 1 || level >= tree.MaxFor(branch)) continue;
            Item baseItem = Items.Find(Trees.BaseRole(tree.Id));
            if (baseItem == null) continue;
            Item crate = Grant(tree.At(level, branch), baseItem);

            (int have, byte slot) = Stack(crate.itemID, branch);
            if (have < 3) continue;

            // Another copy of the same item in a different slot, to serve as the fourth.
            byte? extraSlot = null;
            foreach (ItemSlot s in player.itemSlots.Append(player.tempFullSlot))
                if (s != null && s.itemSlotID != slot && !s.IsEmpty() && s.prefab != null
                    && s.prefab.itemID == crate.itemID && !SugarRush.IsMarked(s.data)
                    && !((ItemLevels.KindOf(s.prefab) is { BothPaths: true } k)
                         && (ItemLevels.IsSecondPath(s.data) != (branch == 2))))
                { extraSlot = s.itemSlotID; break; }
            // A trade needs four copies: a stack of three plus an extra copy, or one stack of four
            // or more.
            if (extraSlot == null && have <= 3) continue;

            int next = Mathf.Min(level + TradeLevels,
                                 branch == 0 ? tree.Levels.Length : tree.MaxFor(branch));
            Offer o = new Offer
            {
                Tree = tree,
                Level = next,
                Branch = branch,
                CrateItem = crate,
                Merge = true,
                Slot = slot,
                ExtraSlot = extraSlot,
                Carried = crate.itemID,
                Have = have,
                Kind = branch == 0 && tree.Levels[next - 1].Length > 1
                    ? OfferKind.Fork : OfferKind.TreeLevel,
            };
            // As in ForCrateTrade, a fork gets no grant until its path is chosen.
            if (o.Kind == OfferKind.TreeLevel) o.Grant = Grant(tree.At(next, branch), baseItem);
            return o;
        }
        return null;
    }

    /// <summary>
    /// The trade's side effect, at pick time only: the stack (and the extra
    /// copy, if any) leaves your pouch. Either gone and the trade's over.
    /// </summary>
    public static bool ConsumeMerge(Offer o)
    {
        // Offers that are not trades have nothing to consume.
        if (!o.Merge) return true;
        Player player = Player.localPlayer;
        Character character = Character.localCharacter;
        ItemSlot s = player?.GetItemSlot(o.Slot);
        // The pouch may have changed since the offer was built, so the stack is checked again.
        // Returning false lets the caller hand out a spare instead.
        if (player == null || character == null || s == null || s.IsEmpty()
            || s.prefab == null || s.prefab.itemID != o.Carried || Stacks.Count(s.data) < 3)
        {
            Plugin.Log.LogInfo("Merge: the stack is gone - a spare instead.");
            return false;
        }
        int stacked = Stacks.Count(s.data);
        string item = s.prefab.gameObject.name;
        // A missing extra copy is skipped, and the trade still goes through.
        if (o.ExtraSlot is byte extra)
        {
            ItemSlot e = player.GetItemSlot(extra);
            if (e != null && !e.IsEmpty() && e.prefab != null && e.prefab.itemID == o.Carried)
            {
                // If TakeOne fails, the extra slot is emptied outright and the hand is cleared if
                // it held that slot.
                if (!Stacks.TakeOne(player, extra))
                {
                    bool heldE = character.refs.items.currentSelectedSlot.IsSome
                              && character.refs.items.currentSelectedSlot.Value == extra;
                    player.EmptySlot(Optionable<byte>.Some(extra), true);
                    if (heldE) character.refs.items.EquipSlot(Optionable<byte>.None);
                }
                // Counts the extra copy, for the log only.
                stacked++;
            }
        }
        // The whole slot goes whatever its count, and the hand is cleared if it held that slot.
        bool held = character.refs.items.currentSelectedSlot.IsSome
                 && character.refs.items.currentSelectedSlot.Value == o.Slot;
        player.EmptySlot(Optionable<byte>.Some(o.Slot), true);
        if (held) character.refs.items.EquipSlot(Optionable<byte>.None);
        Xp.Merged();
        Plugin.Log.LogInfo($"Trade-up: {item} x{stacked} -> {o.Tree?.Name} level {o.Level}.");
        return true;
    }

    /// <summary>Any tree item you carry starts its tree at level 1.</summary>
    internal static void NotePickups()
    {
        // Runs at most twice a second, and never in the airport.
        if (!ModConfig.Leveling.Value || !ModConfig.XpPickupsCount.Value || Time.time < nextPickupScan)
            return;
        nextPickupScan = Time.time + 0.5f;
        Player player = Player.localPlayer;
        if (player == null || GameUtils.instance == null || GameUtils.instance.m_inAirport)
            return;
        foreach (ItemSlot s in player.itemSlots.Append(player.tempFullSlot))
        {
            if (s == null || s.IsEmpty() || s.prefab == null || SugarRush.IsMarked(s.data)) continue;
            TreeDef tree = Trees.Get(Trees.Classify(s.prefab));
            // Only unstarted trees are touched, and each one starts on branch 0 at level 1.
            if (tree != null && RunState.Level(tree.Id) < 1)
            {
                RunState.SetLevel(tree.Id, 1, 0);
                Plugin.Log.LogInfo($"Found {tree.Name} ({s.prefab.gameObject.name}): its tree starts at level 1.");
            }
        }
    }

    /// <summary>
    /// The level-up cards: one per tree you carry an item of, plus any tree
    /// you've already started. The first card is the carried tree with the
    /// fewest steps left; the second, if there's room, the started tree with
    /// the highest level; the rest are rolled.
    /// </summary>
    public static List<Offer> Carried()
    {
        // Steps left, counting the one this card grants. A 5-level path with Level 3 gives 5 - 2 =
        // 3.
        static int Left(Offer o) => o.Tree.MaxFor(o.Branch) - (o.Level - 1);

        List<Offer> offers = new();
        Player player = Player.localPlayer;
        if (player == null || !ModConfig.Leveling.Value) return offers;

        HashSet<TreeId> carried = new();
        foreach (ItemSlot s in player.itemSlots.Append(player.tempFullSlot))
        {
            if (s == null || s.IsEmpty() || s.prefab == null || SugarRush.IsMarked(s.data)) continue;
            Offer o = Resolve(s.prefab);
            if (o.Tree == null || o.Kind is not (OfferKind.TreeLevel or OfferKind.Fork)) continue;
            // One card per tree. The first slot holding the tree's item wins and supplies the slot
            // and item ID.
            if (carried.Add(o.Tree.Id)) { o.Slot = s.itemSlotID; o.Carried = s.prefab.itemID; offers.Add(o); }
        }
        // Cards for carried items fill offers[0..fresh). Cards for started trees, marked Fresh,
        // follow them.
        int fresh = offers.Count;

        foreach (TreeDef tree in Trees.All.Values)
        {
            // A started tree with no carried item gets a card built from the tree's base item.
            if (carried.Contains(tree.Id) || RunState.Level(tree.Id) < 1) continue;
            Item baseItem = Items.Find(Trees.BaseRole(tree.Id));
            if (baseItem == null) continue;
            Offer o = Resolve(baseItem);
            if (o.Tree == null || o.Kind is not (OfferKind.TreeLevel or OfferKind.Fork)) continue;
            o.Fresh = true;
            offers.Add(o);
        }

        int cardCount = Mathf.Clamp(ModConfig.XpLevelCards.Value, 1, 6);
        // With one offer or none, there is nothing to choose between.
        if (offers.Count <= 1) return offers;

        // The first card comes from carried trees, or from started trees when nothing is carried.
        // Ties are broken at random.
        IEnumerable<Offer> pool = fresh <= 0 ? offers : offers.Take(fresh);
        Offer first = pool.OrderBy(Left).ThenBy(_ => Random.value).First();
        List<Offer> picked = new() { first };
        // The highest started tree is pinned second only when the first card is a carried one.
        if (cardCount >= 2 && !first.Fresh)
        {
            Offer started = offers.Where(o => o.Fresh).OrderByDescending(o => o.Level)
                                  .ThenBy(_ => Random.value).FirstOrDefault();
            if (started != null)
                picked.Add(started);
        }
        // Remaining places are filled at random from the offers not yet picked.
        picked.AddRange(offers.Where(o => !picked.Contains(o)).OrderBy(_ => Random.value).Take(cardCount - picked.Count));
        return picked;
    }

    /// <summary>
    /// Applies a claimed level-up card: levels the tree, and hands over a fresh
    /// item for a started tree, or the new item when the carried one evolves.
    /// </summary>
    public static void ApplyCarried(Offer o, int branch)
    {
        TreeDef tree = o.Tree;
        Player player = Player.localPlayer;
        Character character = Character.localCharacter;
        LevelDef def = tree.At(o.Level, branch);
        Item baseItem = Items.Find(Trees.BaseRole(tree.Id));
        // Without a base item, the carried item stands in as the grant.
        Item granted = baseItem != null ? Grant(def, baseItem) : Items.TryGet(o.Carried, out Item found) ? found : null;
        Items.TryGet(o.Carried, out Item carriedItem);
        bool evolves;
        if (carriedItem != null && granted != null)
        {
            ItemLevels.Kind kind = ItemLevels.KindOf(carriedItem);
            // A tiered item evolves once the level passes its Max, or when a single-path item is
            // claimed onto another path. An item without tiers evolves whenever the grant is a
            // different item.
            evolves = kind != null
                ? o.Level > kind.Max || (kind.Branch != 0 && !kind.BothPaths && branch != kind.Branch)
                : carriedItem.itemID != granted.itemID;
        }
        else evolves = false;

        // The tree levels up before any item is handed over.
        LuggagePatches.LevelUp(tree, o.Level, branch);
        // A started tree with nothing carried always gets a fresh item, whether or not it evolves.
        if (o.Fresh && character != null && granted != null)
        {
            Xp.ExpectCrateItem(granted);
            GameUtils.instance.InstantiateAndGrab(granted, character, 0);
            Plugin.Log.LogInfo($"Level-up: {tree.Name} {o.Level} - a fresh {granted.gameObject.name}.");
            return;
        }
        // Otherwise a new item comes only on evolution, and the carried one is kept.
        if (!evolves || player == null || character == null) return;
        Xp.ExpectCrateItem(granted);
        GameUtils.instance.InstantiateAndGrab(granted, character, 0);
        Plugin.Log.LogInfo($"Level-up: {tree.Name} {o.Level} evolved - a new {granted.gameObject.name} (your {carriedItem.gameObject.name} stays).");
    }

    /// <summary>The options a tree offers at a level.</summary>
    public static LevelDef[] Paths(TreeDef tree, int level) => tree.Levels[level - 1];

    /// <summary>Fusions already made this run whose recipe uses one of these crate items.</summary>
    public static List<Recipe> UnlockedFusions(IEnumerable<Item> crateItems)
    {
        List<Recipe> unlocked = new();
        // Empty when leveling or fusion cards are off, or when nothing has been fused yet.
        if (!ModConfig.Leveling.Value || !ModConfig.FusionCards.Value || (RunState.Fused.Count == 0)) return unlocked;

        List<Item> items = crateItems.ToList();
        foreach (Recipe recipe in Fusion.Recipes)
            if (RunState.Fused.Contains(recipe.Id) && items.Any(recipe.Uses))
                unlocked.Add(recipe);
        return unlocked;
    }
}
