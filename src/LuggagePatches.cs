using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// Crate cards. Every crate but the revive chest opens on a card choice instead of spilling its
/// items: the first scout to open it draws the cards from the crate's own pool and shares the
/// draw, then each scout claims one (shared) or the cards go to whoever comes first (first come).
/// One scout chooses from a crate at a time. A claim grants the item, or the tree level it stands
/// for; a carried flare buys a reroll, and an empty-handed supply drop or a Generosity relic a
/// second pick.
/// </summary>
[HarmonyPatch]
internal static class LuggagePatches
{
    /// <summary>Set only around a vanilla open this class runs itself, so Modless lets it through.</summary>
    internal static bool OpeningVanilla { get; private set; }

    /// <summary>How far a scout may wander from where the crate screen opened.</summary>
    private const float Reach = 3.75f;

    private static Character Me => Character.localCharacter;
    private static int MyActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Luggage), "Awake")]
    private static void Attach(Luggage __instance)
    {
        if (__instance is RespawnChest || __instance.GetComponent<PerkLuggage>() != null) return;
        __instance.gameObject.AddComponent<PerkLuggage>();
    }

    // Runs after the other prefixes, so a supply drop still falling keeps its crate shut.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Low)]
    [HarmonyPatch(typeof(Luggage), "Interact_CastFinished")]
    private static bool Open(Luggage __instance, Character interactor, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        var perk = __instance.GetComponent<PerkLuggage>();
        if (perk == null || OpeningVanilla || interactor == null || !interactor.IsLocal) return true;
        try
        {
            if (__instance.state != Luggage.LuggageState.CLOSED || ChoiceScreen.IsOpen) return false;
            if (!perk.CanPick) { Hud.Toast("You've had your pick of this crate", ChoiceScreen.Muted); return false; }
            if (perk.LockedByOther(out var who)) { Hud.Toast(who + " is choosing from this crate", ChoiceScreen.Muted); return false; }
            perk.RequestLock(() => Deal(__instance, perk, interactor));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Crate cards failed, opening it the game's way: {e}");
            return true;
        }
        return false;
    }

    /// <summary>The lock is ours: Ancient Luggage blesses, any other crate deals its cards.</summary>
    private static void Deal(Luggage luggage, PerkLuggage perk, Character who)
    {
        if (luggage == null || who == null) return;
        if (Blessing.TryCrate(luggage, perk, who)) return;
        var items = Cards(luggage, perk);
        if (items.Count == 0)
        {
            // Nothing the cards can show: the crate opens the game's own way.
            perk.ReleaseLock();
            Vanilla(luggage);
            return;
        }
        Show(luggage, perk, who.Center, items, SkyDrop.EmptyHanded(luggage));
    }

    private static void Vanilla(Luggage luggage)
    {
        OpeningVanilla = true;
        try { luggage.photonView.RPC("OpenLuggageRPC", RpcTarget.All, true); }
        finally { OpeningVanilla = false; }
    }

    /// <summary>The crate's shared draw, drawn now by the first scout to open it.</summary>
    private static List<Item> Cards(Luggage luggage, PerkLuggage perk)
    {
        var known = perk.CardsBesides(-1);
        if (known.Count > 0) return known.Select(id => Items.TryGet(id, out var i) ? i : null).Where(i => i != null).ToList();
        var items = Draw(luggage, Mathf.Max(1, luggage.GetSpawnSpots()?.Count ?? 0));
        CurioRelics.Boost(luggage, items);
        var pickers = luggage.GetComponent<SkyDrop>()?.Pickers
            ?? (PhotonNetwork.InRoom ? PhotonNetwork.PlayerList.Select(p => p.ActorNumber).ToArray() : new[] { MyActor });
        var ids = items.Select(i => (int)i.itemID).ToArray();
        if (PhotonNetwork.InRoom) perk.photonView.RPC(nameof(PerkLuggage.RPC_SetRoll), RpcTarget.All, ids, pickers);
        else perk.RPC_SetRoll(ids, pickers);
        Plugin.Log.LogInfo($"{luggage.displayName}: dealt {string.Join(", ", items.Select(i => i.gameObject.name))}.");
        return items;
    }

    /// <summary>Distinct items from the crate's pool, earned-only items left out while leveling.</summary>
    private static List<Item> Draw(Luggage luggage, int count, ICollection<ushort> besides = null)
    {
        var picks = new List<Item>();
        for (int attempt = 0; attempt < 12 && picks.Count < count; attempt++)
        {
            foreach (var item in (luggage.GetObjectsToSpawn(count, true) ?? new List<GameObject>())
                         .Where(o => o != null).Select(o => o.GetComponent<Item>()))
            {
                if (item == null || picks.Count >= count || picks.Any(p => p.itemID == item.itemID)) continue;
                if (besides != null && besides.Contains(item.itemID)) continue;
                if (ModConfig.Leveling.Value && Items.IsEarnedOnly(item)) continue;
                picks.Add(item);
            }
        }
        return picks;
    }

    /// <summary>
    /// A follow-up pick on a shared crate passes <paramref name="taken"/>: the crate already counts
    /// this scout's pick and shows as opened to them, and its draft still holds the re-rolled card in
    /// the taken slot (-1 when none was), which the follow-up's cards leave out.
    /// </summary>
    private static void Show(Luggage luggage, PerkLuggage perk, Vector3 origin, List<Item> items, bool again, int? taken = null)
    {
        var trades = items.Select(Offers.ForCrateTrade).ToList();
        var cards = items.Select((it, i) => trades[i] != null ? CrateCards.ForCrateTrade(trades[i]) : CrateCards.ForItem(it)).ToList();
        if (Suns.WitheredCard(luggage, items) is int w) cards[w].Withered = true;
        var fusions = Offers.UnlockedFusions(items);
        cards.AddRange(fusions.Select(r => Fusion.ItemCard(r, "Fused before")));
        bool reroll = Flares.Carrying();
        bool shown = ChoiceScreen.Show(new ScreenSpec
        {
            Subtitle = luggage.GetName(),
            BackHint = "Leave it",
            Cards = cards,
            Extra = reroll ? "REROLL" : "",
            OnExtra = reroll ? () => Reroll(luggage, perk, origin, items.Count, again) : null,
            StillValid = () => luggage != null && (luggage.state == Luggage.LuggageState.CLOSED || taken != null) && StillHere(origin),
            OnConfirm = i =>
            {
                if (i >= items.Count)
                {
                    var recipe = fusions[i - items.Count];
                    Fusion.Give(recipe);
                    Claimed(luggage, perk, origin, -1, recipe.Result != null ? Items.Find(recipe.Result) : null, again);
                    return;
                }
                Claim(luggage, perk, origin, items[i], trades[i], taken >= 0 && i >= taken ? i + 1 : i, again);
            },
            OnBack = perk.ReleaseLock,
            OnCancelled = perk.ReleaseLock,
        });
        if (!shown) perk.ReleaseLock();
    }

    private static void Reroll(Luggage luggage, PerkLuggage perk, Vector3 origin, int count, bool again)
    {
        if (!Flares.Spend()) { perk.ReleaseLock(); return; }
        var items = Draw(luggage, count);
        CurioRelics.Boost(luggage, items);
        if (items.Count == 0) { perk.ReleaseLock(); return; }
        perk.Reroll(items);
        Show(luggage, perk, origin, items, again);
    }

    /// <summary>The card's grant: its item, or its tree level; a fork asks for the path first.</summary>
    private static void Claim(Luggage luggage, PerkLuggage perk, Vector3 origin, Item item, Offer trade, int slot, bool again)
    {
        var offer = trade ?? Offers.ForCrate(item);
        switch (offer.Kind)
        {
            case OfferKind.TreeLevel:
                if (!Offers.ConsumeMerge(offer)) { Claimed(luggage, perk, origin, slot, Grant(Spare(offer, item)), again); return; }
                LevelUp(offer.Tree, offer.Level, offer.Branch);
                Claimed(luggage, perk, origin, slot, Grant(offer.Grant), again);
                return;
            case OfferKind.Fork:
                var options = Offers.Paths(offer.Tree, offer.Level);
                bool shown = ChoiceScreen.Show(new ScreenSpec
                {
                    Title = "CHOOSE YOUR PATH",
                    Subtitle = $"{offer.Tree.Name} · level {offer.Level}",
                    Confirm = "CHOOSE",
                    Cards = options.Select(o => CrateCards.ForPath(offer.Tree, offer.Level, o, item)).ToList(),
                    OnConfirm = i =>
                    {
                        if (!Offers.ConsumeMerge(offer)) { Claimed(luggage, perk, origin, slot, Grant(Spare(offer, item)), again); return; }
                        LevelUp(offer.Tree, offer.Level, options[i].Branch);
                        Claimed(luggage, perk, origin, slot, Grant(Offers.Grant(options[i], item)), again);
                    },
                    OnBack = () => Show(luggage, perk, origin, Cards(luggage, perk), again),
                    OnCancelled = perk.ReleaseLock,
                });
                if (!shown) perk.ReleaseLock();
                return;
            case OfferKind.TreeSpare:
                Claimed(luggage, perk, origin, slot, Grant(offer.Grant), again);
                return;
            default:
                Claimed(luggage, perk, origin, slot, Grant(item), again);
                return;
        }
    }

    /// <summary>After a claim: the crate learns the pick, and a second pick follows when one is owed.</summary>
    private static void Claimed(Luggage luggage, PerkLuggage perk, Vector3 origin, int slot, Item granted, bool again)
    {
        // Shared crates deal the next scout a fresh card in place of the one taken.
        ushort reroll = 0;
        if (slot >= 0 && !PerkLuggage.FirstCome && Draw(luggage, 1, perk.CardsBesides(-1)).FirstOrDefault() is { } fresh)
            reroll = fresh.itemID;
        var rest = perk.CardsBesides(slot);
        perk.Taken(slot, reroll);
        SupplyDrop.TookItemCard();
        Xp.Crate(luggage.displayName);
        RunReport.Crate();
        GlobalEvents.TriggerLuggageOpened(luggage, Me);
        bool generous = granted != null && Relics.Generosity(granted);
        var left = rest.Select(id => Items.TryGet(id, out var i) ? i : null).Where(i => i != null).ToList();
        if ((again || generous) && left.Count > 0)
        {
            Hud.Toast(generous ? "Generosity: take another card" : "Empty-handed: take another card", Trees.Gold);
            Show(luggage, perk, origin, left, false, PerkLuggage.FirstCome ? null : reroll > 0 ? slot : -1);
            return;
        }
        perk.ReleaseLock();
    }

    private static Item Grant(Item item)
    {
        var me = Me;
        if (item == null || me == null) return item;
        Hud.PickChime();
        Xp.ExpectCrateItem(item);
        GameUtils.instance.InstantiateAndGrab(item, me, 0);
        return item;
    }

    /// <summary>A trade-up whose stack is gone leaves the spare the crate would otherwise have been.</summary>
    internal static Item Spare(Offer offer, Item item) => offer.Merge && offer.CrateItem != null ? offer.CrateItem : Offers.ForCrate(item).Grant ?? item;

    /// <summary>A tree reaches a level: the run remembers it and the pick banner says so.</summary>
    internal static void LevelUp(TreeDef tree, int level, int branch)
    {
        RunState.SetLevel(tree.Id, level, branch);
        Hud.LevelUpSound();
        Hud.PickBanner($"{tree.Name.ToUpperInvariant()} · LEVEL {level}", tree.At(level, branch).Name, Trees.LevelColor(tree.Id, level, branch));
        Plugin.Log.LogInfo($"Level up: {tree.Name} {level} ({tree.At(level, branch).Name}).");
    }

    /// <summary>The opener of a cursed crate takes its curse.</summary>
    internal static void TakeCurse(Luggage luggage, Character who)
    {
        if (luggage == null || who == null || luggage.curse <= 0f) return;
        who.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, luggage.curse);
        Plugin.Log.LogInfo($"{luggage.displayName}: {who.characterName} takes its curse ({luggage.curse:0.##}).");
    }

    /// <summary>The local scout still stands where a crate screen opened.</summary>
    internal static bool StillHere(Vector3 origin) => Me != null && Vector3.Distance(Me.Center, origin) <= Reach;
}
