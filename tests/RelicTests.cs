using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakRoguelike.Tests;

/// <summary>Relics: binding one from a statue amulet, firing it, shared offers, and the moon it raises.</summary>
[Collection("Game")]
public class RelicTests
{
    private readonly GameFixture game;
    public RelicTests(GameFixture game) { this.game = game; }

    [Fact]
    public void APickedUpAmuletOffersItsCardsAndBindingOneRaisesTheMoonThatEndsWithTheRun()
    {
        var me = game.NewRun();
        var statue = Object.FindObjectsByType<FakeItem>(FindObjectsSortMode.None).OrderBy(f => f.transform.position.z).First();
        me.WarpPlayerRPC(statue.transform.position + Vector3.back, false);
        statue.Interact(me);
        me.WarpPlayerRPC(MapHandler.Instance.segments[0].reconnectSpawnPos.position, false);
        Engine.Run(2f);
        Assert.True(ChoiceScreen.IsOpen);
        Assert.Equal(new[] { "Glucose Engine", "Adrenaline Rush", "Momentum Flow" }, Hands.Cards());
        Hands.Take(Key.Digit1);
        Assert.Equal(RelicTrigger.Food, RunState.Relics[RelicGem.Ambition]);
        Assert.DoesNotContain(me.player.itemSlots, s => !s.IsEmpty());
        // It waits while the squad is on safe ground, and rises once someone leaves it.
        Engine.Run(2f);
        Assert.False(BloodMoon.Active);
        me.WarpPlayerRPC(new Vector3(0f, 0f, 100f), false);
        Engine.Run(1f);
        Assert.True(BloodMoon.Active);

        // The next run opens without it.
        game.NewRun();
        Engine.Run(1f);
        Assert.False(BloodMoon.Active);
    }

    [Fact]
    public void EatingFoodFiresAFoodRelicAndCostsGlass()
    {
        var me = game.NewRun();
        RunState.SetRelic(RelicGem.Ambition, RelicTrigger.Food);
        Hands.Hold(me, "RedBerry").FinishCastPrimary();
        Engine.Run(0.2f);
        Assert.Contains(me.refs.afflictions.afflictionList, a => a is Peak.Afflictions.Affliction_RadiateInfiniteStam);
        Assert.Equal(ModConfig.GlassPerTrigger.Value, me.data.petrifyAmount);

        // Healing does not fire a Food card.
        me.refs.afflictions.afflictionList.Clear();
        Hands.Hold(me, "Bandage").FinishCastPrimary();
        Engine.Run(0.2f);
        Assert.DoesNotContain(me.refs.afflictions.afflictionList, a => a is Peak.Afflictions.Affliction_RadiateInfiniteStam);
    }

    [Fact]
    public void ARelicAnotherScoutBindsIsOfferedHereAsASharedCopy()
    {
        game.NewRun();
        var ana = Game.AddScout("Ana");
        // Ana binds a relic on her machine, whose plug-in tells the room (its relic-taken event).
        int actor = ana.photonView.OwnerActorNr;
        PhotonNetwork.ReceiveEvent(actor, 179, new object[] { 0f, "Ana", (int)RelicGem.Tenacity, actor, true, false });
        Engine.Run(1.6f);
        Assert.True(ChoiceScreen.IsOpen);
        Hands.Take(Key.Digit2);
        Assert.Equal(RelicTrigger.Healing, RunState.Relics[RelicGem.Tenacity]);
        Assert.True(RunState.IsShared(RelicGem.Tenacity));
    }
}
