using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class RunReportTests
{
    private readonly GameFixture game;
    public RunReportTests(GameFixture game) { this.game = game; }

    [Fact]
    public void TheEndScreensRunReportButtonShowsTheScoutsPageWithTheRunsCounts()
    {
        var me = game.NewRun();
        Hands.Open(me, Luggage.ALL_LUGGAGE.First(l => l.displayName == "Luggage"));
        Hands.Take(Key.Digit1);
        RunState.SetLevel(TreeId.Glider, 2, 0);

        me.RPCA_Die(me.Center);
        Engine.Run(0.2f);
        var button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "RunReportButton");
        Hands.Click(button);
        var texts = string.Join("\n", Hands.Texts());
        Assert.Contains("RUN REPORT", texts);
        Assert.Contains("Reached the Shore", texts);
        Assert.Contains("Crates opened  1", texts);
        Assert.Contains("Patched Airfoil", texts);
        Assert.Equal("TIMELINE", button.GetComponentInChildren<TMPro.TMP_Text>().text);
    }
}
