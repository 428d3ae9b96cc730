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
        var drop = Object.FindObjectsByType<SkyDrop>(FindObjectsSortMode.None).Single().GetComponent<Luggage>();
        Assert.Equal("Supply Drop", drop.GetName());

        drop.Interact_CastFinished(me);
        Engine.Frame();
        Assert.False(ChoiceScreen.IsOpen);

        Engine.Run(13f);
        Assert.True(Vector3.Distance(drop.transform.position, me.Center) < 12f);
        drop.Interact_CastFinished(me);
        Engine.Frame();
        Assert.True(ChoiceScreen.IsOpen);
        GameFixture.Tap(UnityEngine.InputSystem.Key.Backspace);
        Engine.Run(0.6f);
    }
}
