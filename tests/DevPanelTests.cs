/*
 * Tests the developer panel, which a configured key toggles open and shut, and the cheats behind
 * it. Find and Press locate panel buttons by their "Button <label>" object name and click them,
 * with one frame between clicks. The first test turns DevTools on and runs the player and world
 * tools. The second leaves DevTools off and checks that only the build tab exists and that every
 * cheat entry point does nothing. The panel, the config and the cheats outlive a test, so each
 * test closes the panel again.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace PeakRoguelike.Tests;

/// <summary>
/// xUnit runs the classes of one collection one after another and gives them the same GameFixture,
/// so state one test leaves behind reaches the next.
/// </summary>
[Collection("Game")]
public class DevPanelTests
{
    private readonly GameFixture game;
    public DevPanelTests(GameFixture game) { this.game = game; }

    /// <summary>
    /// Returns null when no button has that label, which lets the DevTools-off test assert that a
    /// tab is absent.
    /// </summary>
    private static Button Find(string label) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
        .FirstOrDefault(b => b.name == "Button " + label);

    private static void Press(string label)
    {
        Hands.Click(Find(label));
        // The click's effects are only checked after this frame has run.
        Engine.Frame();
    }

    [Fact]
    public void ThePanelsPlayerAndWorldToolsWork()
    {
        var me = game.NewRun();
        ModConfig.DevTools.Value = true;
        try
        {
            GameFixture.Tap(ModConfig.DevPanelKey.Value);
            Assert.True(DevPanel.Interactive);
            Press("PLAYER");
            me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.5f);
            Press("Heal + clear ailments");
            Assert.Equal(0f, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury));
            // The label shows the current state, so pressing "OFF" turns god mode on; the check
            // waits one frame more than Press already ran.
            Press("God mode: OFF");
            Engine.Frame();
            Assert.True(me.data.isInvincible);

            Press("WORLD");
            Press("Night");
            Assert.Equal(0f, DayNightManager.instance.isDay);

            // A new level switches the cheats off.
            game.NewRun();
            Assert.False(DevCheats.God);
        }
        finally
        {
            // DevTools goes off even when an assert fails, because the next test shares this
            // fixture. The key toggles the panel, so it is tapped only if the panel is still open.
            ModConfig.DevTools.Value = false;
            if (DevPanel.Interactive) GameFixture.Tap(ModConfig.DevPanelKey.Value);
        }
    }

    [Fact]
    public void WithDevToolsOffThePlayerAndWorldToolsStayShut()
    {
        var me = game.NewRun();
        GameFixture.Tap(ModConfig.DevPanelKey.Value);
        Engine.Frame();
        Assert.NotNull(Find("BUILD"));
        Assert.Null(Find("PLAYER"));
        Assert.Null(Find("WORLD"));
        // With DevTools off, the fly key, SetGod and JumpTo must all be ignored: god stays off and
        // the map stays on segment 0.
        GameFixture.Tap(ModConfig.FlyKey.Value);
        Assert.False(DevCheats.Fly);
        DevCheats.SetGod(true);
        DevCheats.JumpTo(Segment.Peak);
        Assert.False(DevCheats.God);
        Assert.Equal(0, MapHandler.Instance.currentSegment);
        // This second tap closes the panel that the first tap opened.
        GameFixture.Tap(ModConfig.DevPanelKey.Value);
    }
}
