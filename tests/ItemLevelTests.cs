using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

/// <summary>Item levels: a carried item takes the run's level on its tree, shows it and works by it.</summary>
[Collection("Game")]
public class ItemLevelTests
{
    private readonly GameFixture game;
    public ItemLevelTests(GameFixture game) { this.game = game; }

    [Fact]
    public void ACarriedGliderRisesWithTheRunsLevelAndDrainsLessForIt()
    {
        var me = game.NewRun();
        float vanilla = Hands.Prefab("Glider").GetComponent<Glider>().stamUse;
        RunState.SetLevel(TreeId.Glider, 1, 0);
        var glider = Hands.Hold(me, "Glider");
        Engine.Run(0.3f);
        Assert.Equal("Fractured Wing · Lv 1", glider.GetItemName());
        Assert.True(glider.GetComponent<Glider>().stamUse > vanilla);

        RunState.SetLevel(TreeId.Glider, 3, 0);
        Engine.Frame();
        Assert.Equal("Glider · Lv 3", glider.GetItemName());
        Assert.Equal(vanilla, glider.GetComponent<Glider>().stamUse);
    }
}
