/*
 * Checks start-up through the shared fixture's log and the config file the plugin writes, then
 * shows that a value edited in a config file reaches ModConfig once ModConfig is bound to that
 * file. The second test binds back to the real file afterwards, because every test in the "Game"
 * collection shares one ModConfig.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class StartTests
{
    private readonly GameFixture game;
    public StartTests(GameFixture game) { this.game = game; }

    [Fact]
    public void PluginLoadsEveryHookAndWritesItsConfig()
    {
        // Single fails if the load line is missing or appears twice, so a double start also fails
        // the check.
        var loaded = game.Log.Single(l => l.StartsWith("Rogue Climb 1.1.5 loaded"));
        Assert.EndsWith(", 0 failed.", loaded);
        Assert.DoesNotContain(game.Log, l => l.StartsWith("Couldn't start") || l.StartsWith("Couldn't hook"));
        var cfg = File.ReadAllText(Plugin.ConfigPath);
        Assert.Contains("[BloodMoon]", cfg);
        Assert.Contains("Relay = true", cfg);
        Assert.Contains("OpenFusionKey = J", cfg);
    }

    [Fact]
    public void ValueEditedInTheFileIsTheValueModConfigReads()
    {
        var copy = Path.Combine(game.Root, "edited.cfg");
        // Replace only works if the written file holds exactly "MaxPockets = 6"; otherwise the
        // copy is unchanged and the check for 9 fails.
        File.WriteAllText(copy, File.ReadAllText(Plugin.ConfigPath).Replace("MaxPockets = 6", "MaxPockets = 9"));
        try
        {
            ModConfig.Bind(new ConfigFile(copy, true));
            Assert.Equal(9, ModConfig.MaxPockets.Value);
        }
        finally { ModConfig.Bind(new ConfigFile(Plugin.ConfigPath, true)); }
        Assert.Equal(6, ModConfig.MaxPockets.Value);
    }
}
