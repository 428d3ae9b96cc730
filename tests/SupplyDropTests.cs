/*
 * Checks supply drops, called either by a flare or by a timer. The crate spawns as a SkyDrop
 * carrying a Luggage, refuses to open while falling, opens a choice screen once it is down near
 * the scout, and loses its smoke after its card is claimed. The timed drop uses a 20 s interval
 * and runs 22 s first on the Shore, then in the Tropics.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class SupplyDropTests
{
    private readonly GameFixture game;
    public SupplyDropTests(GameFixture game) { this.game = game; }

    [Fact]
    public void ALitFlareCallsACrateThatOpensOnlyOnceItHasLanded()
    {
        var me = game.NewRun();
        Hands.Hold(me, "Flare").GetComponent<Flare>().LightFlare();
        Engine.Frame();
        // Single also proves that one flare calls exactly one crate.
        var drop = Object.FindObjectsByType<SkyDrop>(FindObjectsSortMode.None).Single().GetComponent<Luggage>();
        Assert.Equal("Supply Drop", drop.GetName());

        drop.Interact_CastFinished(me);
        Engine.Frame();
        Assert.False(ChoiceScreen.IsOpen);

        // Thirteen seconds is long enough for the crate to land; landing within 12 of the scout
        // shows it came down where the flare was lit.
        Engine.Run(13f);
        Assert.True(Vector3.Distance(drop.transform.position, me.Center) < 12f);
        drop.Interact_CastFinished(me);
        Engine.Frame();
        Assert.True(ChoiceScreen.IsOpen);
        // Backspace leaves the screen, and the 0.6 s wait lets it close before the next test.
        GameFixture.Tap(UnityEngine.InputSystem.Key.Backspace);
        Engine.Run(0.6f);
    }

    [Fact]
    public void TheDropsSmokeStopsOnceItsCardIsClaimed()
    {
        var me = game.NewRun();
        Hands.Hold(me, "Flare").GetComponent<Flare>().LightFlare();
        Engine.Run(13f);
        var drop = Object.FindObjectsByType<SkyDrop>(FindObjectsSortMode.None).Single().GetComponent<Luggage>();
        Assert.NotEmpty(drop.GetComponentsInChildren<ParticleSystem>());
        drop.Interact_CastFinished(me);
        Engine.Frame();
        Hands.Take(UnityEngine.InputSystem.Key.Digit1);
        // The smoke already emitted fades for 8 s before the marker goes.
        Engine.Run(9f);
        Assert.Empty(drop.GetComponentsInChildren<ParticleSystem>());
    }

    [Fact]
    public void TheTimedDropComesAfterItsIntervalOutOnTheMountainButNotOnTheShore()
    {
        var me = game.NewRun();
        ModConfig.DropSolo.Value = "20";
        try
        {
            me.WarpPlayerRPC(new Vector3(0f, 0f, 100f), false);
            Engine.Run(22f);
            // On the Shore, 22 s is past the interval, yet no crate falls.
            Assert.Empty(Object.FindObjectsByType<SkyDrop>(FindObjectsSortMode.None));

            Game.Reach(Segment.Tropics);
            me.WarpPlayerRPC(new Vector3(0f, 0f, Game.SectionLength + 100f), false);
            Engine.Run(22f);
            Assert.Single(Object.FindObjectsByType<SkyDrop>(FindObjectsSortMode.None));
        }
        finally { ModConfig.DropSolo.Value = (string)ModConfig.DropSolo.DefaultValue; }
    }
}
