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
        Assert.Equal(3, Hands.Cards().Length);
        Hands.Take(Key.Digit1);
        Assert.False(ChoiceScreen.IsOpen);
        Assert.Single(me.player.itemSlots, s => !s.IsEmpty());
        Assert.Equal(Luggage.LuggageState.Opened, crate.state);
        Assert.DoesNotContain(crate, Luggage.ALL_LUGGAGE);
    }

    [Fact]
    public void SharedCratesRerollATakenCardWhileFirstComeCratesLoseIt()
    {
        var me = game.NewRun();
        Game.AddScout("Ana");
        var crate = Open(me);
        var perk = crate.GetComponent<PerkLuggage>();
        Hands.Take(Key.Digit1);
        // Shared: the card is dealt again for Ana, and our pick is spent.
        Assert.Equal(3, perk.CardsBesides(-1).Count);
        Assert.False(perk.CanPick);
        Assert.Equal(Luggage.LuggageState.Opened, crate.state);

        me = game.NewRun();
        Game.AddScout("Ana");
        ModConfig.CratesFirstCome.Value = true;
        try
        {
            crate = Open(me);
            perk = crate.GetComponent<PerkLuggage>();
            Hands.Take(Key.Digit1);
            Assert.Equal(2, perk.CardsBesides(-1).Count);
            Assert.True(perk.CanPick);
            Assert.Equal(Luggage.LuggageState.CLOSED, crate.state);
            crate.Interact_CastFinished(me);
            Engine.Frame();
            Assert.Equal(2, Hands.Cards().Length);
            Hands.Take(Key.Digit1);
        }
        finally { ModConfig.CratesFirstCome.Value = false; }
    }

    [Fact]
    public void ACrateAnotherScoutIsChoosingFromStaysShutUntilTheyLeave()
    {
        var me = game.NewRun();
        var ana = Game.AddScout("Ana");
        var crate = Luggage.ALL_LUGGAGE.First(l => l.displayName == "Luggage");
        crate.GetComponent<PerkLuggage>().RPC_SetLock(ana.photonView.OwnerActorNr);
        Open(me);
        Assert.False(ChoiceScreen.IsOpen);
        Assert.Contains("ANA IS CHOOSING FROM THIS CRATE", Hands.Texts());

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
        me.player.AddItem(Hands.Prefab("Flare").itemID, null, out _);
        var crate = Open(me);
        var before = crate.GetComponent<PerkLuggage>().CardsBesides(-1);
        int mark = game.Mark;
        GameFixture.Tap(Key.R);
        Engine.Run(0.6f);
        Assert.True(ChoiceScreen.IsOpen);
        Assert.Contains(game.Since(mark), l => l.Contains("rerolled with a flare"));
        Assert.DoesNotContain(me.player.itemSlots, s => !s.IsEmpty());
        Assert.Equal(before.Count, crate.GetComponent<PerkLuggage>().CardsBesides(-1).Count);
        GameFixture.Tap(Key.Backspace);
        Engine.Run(0.6f);
    }
}
