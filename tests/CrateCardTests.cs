/*
 * Tests of crate cards. Opening a crate deals cards on the ChoiceScreen, and claiming a card gives
 * its item. Shared crates and first-come crates handle a taken card differently. Empty hands and
 * the Generosity relic each earn a second card. A crate that another scout is choosing from stays
 * locked, and a carried flare rerolls the cards. Tests that change CratesFirstCome reset it in
 * finally. Tests that leave a choice open back out with Backspace and wait, so that the next test
 * starts with the screen closed.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class CrateCardTests
{
    private readonly GameFixture game;
    public CrateCardTests(GameFixture game) { this.game = game; }

    /// <summary>The local scout walks up to the Shore's plain crate and opens it.</summary>
    private static Luggage Open(Character me) =>
        Hands.Open(me, Luggage.ALL_LUGGAGE.First(l => l.displayName == "Luggage" && l.transform.position.z < Game.SectionLength));

    [Fact]
    public void OpeningACrateDealsCardsAndClaimingOneGivesTheItemAndOpensTheCrate()
    {
        var me = game.NewRun();
        var crate = Open(me);
        Assert.True(ChoiceScreen.IsOpen);
        // A plain crate deals three cards.
        Assert.Equal(3, Hands.Cards().Length);
        Hands.Take(Key.Digit1);
        Assert.False(ChoiceScreen.IsOpen);
        // Claiming one card must fill exactly one item slot.
        Assert.Single(me.player.itemSlots, s => !s.IsEmpty());
        Assert.Equal(Luggage.LuggageState.Opened, crate.state);
        // Once opened, the crate leaves ALL_LUGGAGE, so helpers that search that list no longer
        // find it.
        Assert.DoesNotContain(crate, Luggage.ALL_LUGGAGE);
    }

    [Fact]
    public void SharedCratesRerollATakenCardWhileFirstComeCratesLoseIt()
    {
        var me = game.NewRun();
        // A second scout in the room makes the crate's cards matter to someone else, which is what
        // separates the shared and first-come rules.
        Game.AddScout("Ana");
        var crate = Open(me);
        var perk = crate.GetComponent<PerkLuggage>();
        Hands.Take(Key.Digit1);
        // Shared: the card is dealt again for Ana, and our pick is spent.
        Assert.Equal(3, perk.CardsBesides(-1).Count);
        Assert.False(perk.CanPick);
        Assert.Equal(Luggage.LuggageState.Opened, crate.state);

        // A fresh run gives a new, unopened crate for the first-come half of the test.
        me = game.NewRun();
        Game.AddScout("Ana");
        ModConfig.CratesFirstCome.Value = true;
        try
        {
            crate = Open(me);
            perk = crate.GetComponent<PerkLuggage>();
            Hands.Take(Key.Digit1);
            // First-come: the taken card is gone and two remain.
            Assert.Equal(2, perk.CardsBesides(-1).Count);
            Assert.True(perk.CanPick);
            // The crate stays closed and CanPick stays true, so a scout can still take from it.
            Assert.Equal(Luggage.LuggageState.CLOSED, crate.state);
            // Reopening shows only the two cards left, and one more is taken from them.
            crate.Interact_CastFinished(me);
            Engine.Frame();
            Assert.Equal(2, Hands.Cards().Length);
            Hands.Take(Key.Digit1);
        }
        finally { ModConfig.CratesFirstCome.Value = false; }
    }

    [Fact]
    public void OnASharedCrateEmptyHandsAndGenerosityEachGiveASecondCardThatStaysOpenAndGivesItsItem()
    {
        var me = game.NewRun();
        // The flare is lit and dropped, so the scout's hands are empty before the crate.
        Hands.Hold(me, "Flare").GetComponent<Flare>().LightFlare();
        me.refs.items.DropItemFromSlotRPC(0, me.Center + Vector3.forward);
        Engine.Run(13f);
        Random.InitState(1);   // a draw whose first two cards are plain items
        // After thirteen seconds exactly one SkyDrop must exist, otherwise Single throws. The test
        // opens that drop's crate.
        var drop = Hands.Open(me, Object.FindObjectsByType<SkyDrop>(FindObjectsSortMode.None).Single().GetComponent<Luggage>());
        // The dealt cards are copied before the pick, so that they can be compared with the items
        // gained afterwards.
        var dealt = drop.GetComponent<PerkLuggage>().CardsBesides(-1).ToList();
        Hands.Take(Key.Digit1);
        Assert.True(ChoiceScreen.IsOpen);
        // The second screen shows one card fewer than were dealt, and it stays open for the second
        // card.
        Assert.Equal(dealt.Count - 1, Hands.Cards().Length);
        Hands.Take(Key.Digit1);
        Assert.False(ChoiceScreen.IsOpen);
        // The second card is the one shown beside the first, not the card dealt again in its place.
        Assert.Equal(dealt.Take(2).Order(), me.player.itemSlots.Where(s => !s.IsEmpty()).Select(s => s.prefab.itemID).Order());

        // Generosity bound to food: a food card earns a second card from the Shore's plain crate.
        me = game.NewRun();
        // Picking up the Generosity amulet offers a binding. Taking the first card binds it to
        // food, as the next assert checks.
        me.player.AddItem(Hands.Prefab("AmuletGenerosity").itemID, null, out _);
        Engine.Run(2f);
        Hands.Take(Key.Digit1);
        Assert.Equal(RelicTrigger.Food, RunState.Relics[RelicGem.Generosity]);
        Random.InitState(3);   // a draw with a food card in it
        var crate = Open(me);
        // The index of the first food card among those dealt. Seed 3 is relied on to include one.
        // For example, food at index 2 is taken with Digit1 + 2, that is Digit3.
        int food = crate.GetComponent<PerkLuggage>().CardsBesides(-1).ToList().FindIndex(id => Items.TryGet(id, out var i) && Relics.IsFood(i));
        Hands.Take(Key.Digit1 + food);
        Assert.True(ChoiceScreen.IsOpen);
        Hands.Take(Key.Digit1);
        Assert.Equal(2, me.player.itemSlots.Count(s => !s.IsEmpty()));
        // Besides the two items, the test expects the scout to carry some petrification after this
        // second card.
        Assert.True(me.data.petrifyAmount > 0f);
    }

    [Fact]
    public void ACrateAnotherScoutIsChoosingFromStaysShutUntilTheyLeave()
    {
        var me = game.NewRun();
        var ana = Game.AddScout("Ana");
        var crate = Luggage.ALL_LUGGAGE.First(l => l.displayName == "Luggage");
        // The lock is set to Ana's actor number, which marks her as the scout choosing from this
        // crate.
        crate.GetComponent<PerkLuggage>().RPC_SetLock(ana.photonView.OwnerActorNr);
        Open(me);
        Assert.False(ChoiceScreen.IsOpen);
        Assert.Contains("ANA IS CHOOSING FROM THIS CRATE", Hands.Texts());

        // Removing Ana from the room must release her lock, so the crate then opens for the local
        // scout.
        PhotonNetwork.CurrentRoom.RemovePlayer(PhotonNetwork.CurrentRoom.GetPlayer(ana.photonView.OwnerActorNr));
        Open(me);
        Assert.True(ChoiceScreen.IsOpen);
        GameFixture.Tap(Key.Backspace);
        Engine.Run(0.6f);
    }

    [Fact]
    public void ACarriedFlareRerollsTheCrate()
    {
        var me = game.NewRun();
        // A flare in the inventory is the cost of a reroll with R.
        me.player.AddItem(Hands.Prefab("Flare").itemID, null, out _);
        var crate = Open(me);
        var before = crate.GetComponent<PerkLuggage>().CardsBesides(-1);
        int mark = game.Mark;
        GameFixture.Tap(Key.R);
        Engine.Run(0.6f);
        Assert.True(ChoiceScreen.IsOpen);
        Assert.Contains(game.Since(mark), l => l.Contains("rerolled with a flare"));
        // The reroll spends the flare, so every slot must be empty.
        Assert.DoesNotContain(me.player.itemSlots, s => !s.IsEmpty());
        // A reroll deals the same number of cards as before.
        Assert.Equal(before.Count, crate.GetComponent<PerkLuggage>().CardsBesides(-1).Count);
        GameFixture.Tap(Key.Backspace);
        Engine.Run(0.6f);
    }
}
