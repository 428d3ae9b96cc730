using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeakRoguelike;

// Picking up a wanted item: a full screen to take it or leave it.
[HarmonyPatch]
internal static class FindCards
{
    // Per run: kinds already carried or taken.
    private static readonly HashSet<string> seen = new();
    /// <summary>
    /// Keyed by instance ID, so the set holds ints rather than the items themselves.
    /// </summary>
    private static readonly HashSet<int> started = new HashSet<int>();
    /// <summary>
    /// Handle of the scene in which seen was last cleared; -1 until the first check.
    /// </summary>
    private static int scene = -1;
    /// <summary>
    /// True while a kept item's own Interact runs, so this prefix lets that call through instead of
    /// opening another card.
    /// </summary>
    private static bool picking;

    internal static string KindOf(Item item)
    {
        if (item == null) return null;
        if (item.GetComponent<Flare>() != null) return "Flare";
        // A Lantern that is only earned is not a find.
        if (item.GetComponent<Lantern>() != null && !Items.IsEarnedOnly(item)) return "Lantern";
        return null;
    }

    // New run, no leftovers: a card for a found item is for this run only.
    private static void NewRunCheck()
    {
        // A change of the active scene's handle counts as a new run and forgets every kind seen.
        int now = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        if (now == scene) return;
        scene = now;
        seen.Clear();
    }

    // Items that have run Start; only those get a card.
    [HarmonyPatch(typeof(Item), "Start")] [HarmonyPostfix]
    private static void Started(Item __instance) => started.Add(__instance.GetInstanceID());

    // The card holds up the press and carries it through when kept.
    [HarmonyPatch(typeof(Item), nameof(Item.Interact))] [HarmonyPrefix]
    private static bool Card(Item __instance, Character interactor)
    {
        try
        {
            if (picking || interactor == null || !interactor.IsLocal) return true;
            // Only an item lying on the ground that has run Start.
            if (__instance.itemState != ItemState.Ground || !started.Contains(__instance.GetInstanceID())) return true;
            // Another screen is open: hold the press.
            if (ChoiceScreen.IsOpen) return false;
            // Runs before seen is read, so a new run starts with an empty set.
            NewRunCheck();

            // Curios first.
            Curio ck = CurioRelics.KindOf(__instance);
            if (ck != Curio.None && ModConfig.CurioRelics.Value && !VoidRun.Active)
            {
                if (!CurioRelics.OnShore) return true; // Not on the shore: the press goes through.
                // Already holding one and done choosing: the press goes through.
                if (CurioRelics.Mine != Curio.None && !CurioRelics.StillChoosing) return true;
                CurioRelics.ShowCard(__instance, interactor, ck);
                return false;
            }

            string kind = KindOf(__instance);
            // Each kind gets at most one card per run; once seen, its presses go straight to the
            // game.
            if (kind == null || !ModConfig.FindCards.Value || seen.Contains(kind)) return true;

            if (kind == "Lantern")
            {
                // Its tree already has a level: nothing to offer.
                TreeDef owner = Trees.Get(Trees.Classify(__instance));
                // Marking it seen skips this check for every later Lantern this run.
                if (owner != null && RunState.Level(owner.Id) > 0) { seen.Add(kind); return true; }
            }
            // No free slot: the game handles the press.
            if (!interactor.player.HasEmptySlot(__instance.itemID)) return true;

            Show(__instance, interactor, kind);
            // False blocks the game's pickup; OnConfirm calls Interact again if the card is kept.
            return false;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Find card failed: " + e.Message);
            // Any error lets the press through, so a failing card does not block a pickup.
            return true;
        }
    }

    // What the player already carries counts as found.
    internal static void NoteHeld(Player p)
    {
        NewRunCheck();
        // The temporary full slot counts too, not just the regular slots.
        foreach (ItemSlot s in p.itemSlots.Append(p.tempFullSlot))
            if (s != null && !s.IsEmpty())
            {
                string kind = KindOf(s.prefab);
                // Add is false for a kind already noted, so each kind is logged once per run.
                if (kind != null && seen.Add(kind))
                    Plugin.Log.LogInfo("Find card: carrying a " + kind + " - no find card for it this run.");
            }
    }

    // The card for a found Flare.
    internal static CardSpec FlareCard(Item item, string name = null) => new()
    {
        Style = CardStyle.Perk,
        Theme = PerkTheme.Explorer,
        Title = string.IsNullOrEmpty(name) ? item.GetItemName() : name,
        Tag = "Flare",
        TagColor = ChoiceScreen.ThemeGlow(PerkTheme.Explorer),
        Body = "Good for one reroll\nor one emergency drop.",
        Footer = "Flare",
        Icon = Items.Icon(item),
    };

    private static void Show(Item item, Character who, string kind)
    {
        string name = item.GetItemName();
        if (string.IsNullOrEmpty(name)) name = kind;
        // A Lantern's offer is the one its crate would give.
        Offer offer = kind == "Lantern" ? Offers.ForCrate(item) : null;

        ChoiceScreen.Show(new ScreenSpec
        {
            Title = "SOMETHING FOUND",
            Subtitle = name,
            Confirm = "TAKE",
            BackHint = "Leave it",
            Cards = new List<CardSpec> { offer != null ? CrateCards.ForItem(item) : FlareCard(item, name) },
            // Item still on the ground and close: someone else may have taken it while the card was open.
            StillValid = () => item != null && item.itemState == ItemState.Ground
                              && Vector3.Distance(who.Center, item.Center()) < 3.75f,
            OnConfirm = _ =>
            {
                if (item == null || who == null) return;
                // Seen only on TAKE; leaving it keeps the kind unseen, so the next find shows the
                // card again.
                seen.Add(kind);
                // The tree level is granted before the item is picked up.
                if (offer != null && offer.Kind == OfferKind.TreeLevel && offer.Tree is TreeDef g)
                    LuggagePatches.LevelUp(g, offer.Level, offer.Branch);
                // The flag lets this Interact pass the prefix; finally clears it even if Interact
                // throws.
                picking = true;
                try { item.Interact(who); }
                finally { picking = false; }
                Plugin.Log.LogInfo("Find card: took the " + kind + ".");
            },
            OnBack = () => { },
            OnCancelled = () => { },
        });
    }
}
