/*
 * Tests that pressing the bug report key writes a folder for the local scout, holding the log, a
 * state dump, a copy of the config and a screenshot. A note box then opens, and pressing Enter
 * saves what was typed into the box beside the report.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class BugReportTests
{
    private readonly GameFixture game;
    public BugReportTests(GameFixture game) { this.game = game; }

    [Fact]
    public void TheReportKeySavesTheScoutsOwnLogStateAndConfigAndTheirNote()
    {
        game.NewRun();
        // A known line is logged first so that the saved log can be checked for it.
        Plugin.Log.LogInfo("a line for the report");
        GameFixture.Tap(ModConfig.BugReportKey.Value);
        Engine.Run(0.2f);
        // Report folders sit two levels below Root. The last scout folder found must be named
        // after the scout who pressed the key.
        var dir = Directory.GetDirectories(BugReports.Root).SelectMany(Directory.GetDirectories).Last();
        Assert.Equal("Scout", Path.GetFileName(dir));
        Assert.Contains("a line for the report", File.ReadAllText(Path.Combine(dir, "log.txt")));
        Assert.Contains("pressed by Scout", File.ReadAllText(Path.Combine(dir, "state.txt")));
        // The saved config must match the live config file exactly.
        Assert.Equal(File.ReadAllText(Plugin.ConfigPath), File.ReadAllText(Path.Combine(dir, "config.cfg")));
        Assert.True(File.Exists(Path.Combine(dir, "screenshot.jpg")));

        // The note box that follows: what is typed is saved beside the report with Enter.
        Assert.True(BugReports.Typing);
        // One frame lets the note box show before text is typed into it, and a second frame lets
        // the box read the text.
        Engine.Frame();
        GUI.Typed = "fell through the crate";
        Engine.Frame();
        GameFixture.Tap(UnityEngine.InputSystem.Key.Enter);
        Assert.False(BugReports.Typing);
        // The note is saved with a trailing newline.
        Assert.Equal("fell through the crate\n", File.ReadAllText(Path.Combine(dir, "note.txt")));
    }
}
