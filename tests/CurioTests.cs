using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class CurioTests
{
    private readonly GameFixture game;
    public CurioTests(GameFixture game) { this.game = game; }

    [Fact]
    public void ACompassPickedOnTheShoreBindsAsTheStartingRelicAndMarksTheNearestCrate()
    {
        var me = game.NewRun();
        var compass = PhotonNetwork.InstantiateItemRoom("Compass", me.Center + Vector3.forward, Quaternion.identity).GetComponent<Item>();
        Engine.Frame();
        compass.Interact(me);
        Engine.Frame();
        Assert.Contains("STARTING RELIC", Hands.Texts());
        GameFixture.Tap(Key.Enter);
        Engine.Run(1.5f);
        Assert.Equal(Curio.Compass, CurioRelics.Mine);
        Assert.Contains(Hands.Texts(), t => t.StartsWith("Crate ") && t.EndsWith("m"));
    }
}
