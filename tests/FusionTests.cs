/*
 * Checks fusion: a maxed Glider tree, a Glider and a Scout Cannon together offer a single Jetpack
 * card. Taking that card swaps both items for one Jetpack and records the recipe in
 * RunState.Fused, so the same pair does not fuse again in that run. The second test flies the
 * Jetpack with the left mouse button and checks the fuel it burns against the vanilla decay
 * divided by the JetpackFuel setting.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class FusionTests
{
    private readonly GameFixture game;
    public FusionTests(GameFixture game) { this.game = game; }

    [Fact]
    public void AMaxedGliderAndAScoutCannonFuseIntoAJetpackOncePerRun()
    {
        var me = game.NewRun();
        RunState.SetLevel(TreeId.Glider, 3, 0);
        me.player.AddItem(Hands.Prefab("Glider").itemID, null, out _);
        me.player.AddItem(Hands.Prefab("ScoutCannonItem").itemID, null, out _);
        // The second of waiting lets the fusion notice both items and offer its card.
        Engine.Run(1f);
        Assert.Equal(new[] { "Jetpack" }, Hands.Cards());

        // Digit1 takes the first card. The items carried afterwards must be exactly the one
        // Jetpack.
        Hands.Take(Key.Digit1);
        Assert.Equal("Jetpack", Assert.Single(me.player.itemSlots, s => !s.IsEmpty()).prefab.gameObject.name);
        Assert.Contains("jetpack", RunState.Fused);

        // The recipe is spent: the same two again make nothing.
        me.player.AddItem(Hands.Prefab("Glider").itemID, null, out _);
        me.player.AddItem(Hands.Prefab("ScoutCannonItem").itemID, null, out _);
        Engine.Run(1f);
        // Ready stays false because "jetpack" is already in RunState.Fused.
        Assert.False(Fusion.Ready);
    }

    [Fact]
    public void AJetpackFliesWhileTheMouseIsHeldAndBurnsItsTankAtTheFusedRate()
    {
        var me = game.NewRun();
        var jetpack = Hands.Hold(me, "Jetpack");
        Engine.Frame();
        var fuel = jetpack.GetData<FloatItemData>(DataEntryKey.Fuel);
        Assert.Equal(jetpack.GetComponent<JetpackItem>().startingFuel, fuel.Value);
        Mouse.current.leftButton.Press();
        Engine.Run(1f);
        Mouse.current.leftButton.Release();
        Assert.True(me.Center.y > 1f);
        // Over one held second, a decay of 10 with JetpackFuel at 2 leaves startingFuel minus 5,
        // within half a unit.
        Assert.Equal(jetpack.GetComponent<JetpackItem>().startingFuel - CraftPatches.VanillaJetpackDecay / ModConfig.JetpackFuel.Value, fuel.Value, 0.5);
    }
}
