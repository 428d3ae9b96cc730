/*
 * Builds the CardSpec a crate, trade-up or level-up card shows. It starts from the item's perk
 * card and overwrites theme, title, tag, colours, body, footer and icon from an offer's tree and
 * level. ForItem asks Offers.ForCrate and branches on the offer kind, while the other entry points
 * take offers built elsewhere. The private Level helper fills any card that shows a single level
 * step.
 */
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace PeakRoguelike;

/// <summary>What a crate (or a crate-like card) shows about this item in this run.</summary>
internal static class CrateCards
{
    private const string Dot = " · ";
    private const string Arrow = " → ";

    public static CardSpec ForItem(Item item)
    {
        // Flare items skip the tree lookup entirely and take their card from FindCards.FlareCard.
        if (item.GetComponent<Flare>() != null) return FindCards.FlareCard(item);

        // The perk card is the base, so any offer kind not handled below returns it unchanged.
        CardSpec card = ItemPerkInfo.From(item).ToCard();

        Offer offer = Offers.ForCrate(item);
        TreeDef tree = offer.Tree;
        switch (offer.Kind)
        {
            case OfferKind.TreeSpare:
                // Below the branch's max, the crate reads as a spare of the current level's item.
                // The footer counts toward a stack of three: with stacks on and not blocked, Have
                // 1 gives "x2 / 3" and Have 3 or more gives "a 4th copy". Otherwise it shows the
                // plain level.
                if (offer.Level < tree.MaxFor(offer.Branch))
                {
                    LevelDef def = tree.At(offer.Level, offer.Branch);
                    card.Theme = tree.Theme;
                    card.Title = def.Name;
                    card.Tag = $"Lv {offer.Level}";
                    card.TagColor = Trees.LevelColor(tree.Id, offer.Level, offer.Branch);
                    card.Body = CardStats.Tree(tree, def, offer.Level, offer.Branch);
                    card.Footer =
                        Stacks.On && !Stacks.GreenBlocks(Player.localPlayer) && offer.Have < 3
                        ? $"{tree.Name}{Dot}x{offer.Have + 1} / 3"
                        : Stacks.On && !Stacks.GreenBlocks(Player.localPlayer) && offer.Have >= 3
                        ? $"{tree.Name} · a 4th copy"
                        : $"{tree.Name}{Dot}level {offer.Level}";
                    card.Icon = Items.Icon(offer.Grant);
                    return card;
                }
                // At or past the branch's max, the card shows the top level as "Maxed" in gold.
                LevelDef last = tree.At(offer.Level, offer.Branch);
                card.Theme = tree.Theme;
                card.Title = last.Name;
                card.Tag = "Maxed";
                card.TagColor = Trees.Gold;
                card.Body = $"Your {tree.Name.ToLowerInvariant()} is fully upgraded.\nTake a spare.";
                card.Footer = $"{tree.Name}{Dot}level {offer.Level} / {tree.MaxFor(offer.Branch)}";
                card.Icon = Items.Icon(offer.Grant);
                return card;

            case OfferKind.Fork:
                card.Theme = tree.Theme;
                // Level 1 reads "New"; otherwise the tag shows the step, so level 3 gives "Lv 2 →
                // 3".
                card.Tag = offer.Level == 1 ? "New" : $"Lv {offer.Level - 1}{Arrow}{offer.Level}";
                card.Title = $"{tree.Name}: Fork";
                card.TagColor = Trees.Steel;
                // The body joins the names of every option stored for that level, read from
                // tree.Levels[level - 1].
                card.Body = string.Join("  or  ", Offers.Paths(tree, offer.Level).Select(x => x.Name)) + "\nChoose your path on claim.";
                card.Footer = $"{tree.Name}{Dot}level {offer.Level}";
                return card;

            case OfferKind.TreeLevel:
                return Level(card, offer);

            default:
                return card;
        }
    }

    /// <summary>The stack trade's card: the level the stack trades up to.</summary>
    public static CardSpec ForStack(Offer o)
    {
        CardSpec card = Level(ItemPerkInfo.From(o.CrateItem).ToCard(), o);
        // Level's tag is replaced to start from the tree's current run level, because a trade can
        // jump up to Offers.TradeLevels levels. For example, level 2 trading to 4 reads "Lv 2 →
        // 4", not "Lv 3 → 4". Evolution cards keep "NEW ITEM".
        if (card.Tag != "NEW ITEM") card.Tag = $"Lv {RunState.Level(o.Tree.Id)}{Arrow}{o.Level}";
        card.Footer = $"{o.Tree.Name}{Dot}x4{Arrow}level {o.Level}";
        return card;
    }

    /// <summary>
    /// The crate card when the crate completes a stack: same grant as the
    /// trade would make, plus what it trades.
    /// </summary>
    public static CardSpec ForCrateTrade(Offer o)
    {
        // A fork trade has no Grant set, so it cannot go through Level. The body lists the paths
        // to choose between on claim instead.
        if (o.Kind == OfferKind.Fork)
        {
            TreeDef tree = o.Tree;
            CardSpec card = ItemPerkInfo.From(o.CrateItem).ToCard();
            card.Theme = tree.Theme;
            card.Title = $"Trade up: {tree.Name}";
            card.Tag = $"Lv {RunState.Level(tree.Id)}{Arrow}{o.Level}";
            card.TagColor = Trees.Steel;
            card.Body = $"Your 3 {tree.Name.ToLowerInvariant()}s and this one become one, level {o.Level}.\n"
                      + string.Join("  or  ", Offers.Paths(tree, o.Level).Select(x => x.Name)) + " - choose on claim.";
            card.Footer = $"{tree.Name}{Dot}trade up{Arrow}level {o.Level}";
            card.TradeUp = true;
            return card;
        }
        // A non-fork trade reuses ForStack's card, then prefixes the title, rewrites the footer
        // and sets TradeUp.
        CardSpec spare = ForStack(o);
        spare.Title = "Trade up: " + spare.Title;
        spare.Footer = $"{o.Tree.Name}{Dot}your 3 + this{Arrow}level {o.Level}";
        spare.TradeUp = true;
        return spare;
    }

    /// <summary>
    /// Tag precedence is fixed here. An evolution level shows "NEW ITEM" before the level-1 "New"
    /// or "Lv n-1 → n" forms are considered.
    /// </summary>
    private static CardSpec Level(CardSpec card, Offer o)
    {
        TreeDef tree = o.Tree;
        LevelDef def = tree.At(o.Level, o.Branch);
        card.Theme = tree.Theme;
        card.Tag = CardStats.IsEvolution(def) ? "NEW ITEM" : o.Level == 1 ? "New" : $"Lv {o.Level - 1}{Arrow}{o.Level}";
        card.Title = def.Name;
        card.TagColor = Trees.LevelColor(tree.Id, o.Level, o.Branch);
        card.Body = CardStats.Tree(tree, def, o.Level, o.Branch);
        card.Footer = $"{tree.Name}{Dot}level {o.Level} / {tree.MaxFor(o.Branch)}";
        card.Icon = Items.Icon(o.Grant);
        return card;
    }

    /// <summary>A level-up card for what you're carrying or a tree you've started.</summary>
    public static CardSpec ForCarried(Offer o)
    {
        TreeDef tree = o.Tree;
        if (o.Kind == OfferKind.Fork)
        {
            CardSpec card = ItemPerkInfo.From(o.CrateItem).ToCard();
            card.Theme = tree.Theme;
            card.Tag = $"Lv {o.Level - 1}{Arrow}{o.Level}";
            card.Title = $"{tree.Name}: Fork";
            card.TagColor = Trees.Steel;
            card.Body = string.Join("  or  ", Offers.Paths(tree, o.Level).Select(x => x.Name)) + "\nChoose your path on claim.";
            // Fresh marks a tree already started but not carried. Claiming it hands over an item,
            // hence the "+1 item" note here and in the plain case below.
            card.Footer = $"{tree.Name}{Dot}level {o.Level}" + (o.Fresh ? " · +1 item" : "");
            return card;
        }
        CardSpec card2 = Level(ItemPerkInfo.From(o.CrateItem).ToCard(), o);
        if (o.Fresh) card2.Footer += " · +1 item";
        return card2;
    }

    public static CardSpec ForPath(TreeDef tree, int level, LevelDef option, Item crateItem)
    {
        // The icon shows the item this option grants, or the crate item when the option grants
        // none.
        Item item = Offers.Grant(option, crateItem);
        return new CardSpec
        {
            Style = CardStyle.Perk,
            Theme = tree.Theme,
            Title = option.Name,
            Tag = (CardStats.IsEvolution(option) ? "NEW ITEM · " : "") + Trees.PathName(tree.Id, option.Branch),
            TagColor = Trees.LevelColor(tree.Id, level, option.Branch),
            Body = CardStats.Tree(tree, option, level, option.Branch),
            Footer = $"{tree.Name}{Dot}level {level} / {tree.MaxFor(option.Branch)}",
            Icon = Items.Icon(item),
        };
    }
}
