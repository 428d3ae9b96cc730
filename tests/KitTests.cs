/*
 * Checks that a scout's kit comes back: relics, tree levels and badges. The first test wipes the
 * local run state and rejoins through Photon, and the kit must come back from the lobby. The
 * second drops to the Title scene and rejoins the game still running. The third saves at a
 * campfire, plays another run and continues, and the kit must come from the campfire save.
 * Kit.From names the source that was used.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class KitTests
{
    private readonly GameFixture game;
    public KitTests(GameFixture game) { this.game = game; }

    [Fact]
    public void AScoutWhoRejoinsTheRunGetsTheirRelicsLevelsAndBadgesBackFromTheLobby()
    {
        game.NewRun();
        RunState.SetRelic(RelicGem.Tenacity, RelicTrigger.Healing);
        RunState.SetLevel(TreeId.Rope, 2, 0);
        Badges.Take(BadgeId.BundledUp, "");
        // The wait comes before the wipe so that the kit is already held apart from this machine's
        // run state.
        Engine.Run(1.5f);

        // The game restarted: nothing of the run is left on this machine.
        RunState.Reset(false);
        Assert.Empty(RunState.Relics);
        PhotonNetwork.ReconnectAndRejoin();
        Engine.Frame();
        // Kit.Returning is read one frame after the rejoin.
        Assert.True(Kit.Returning);
        Assert.Equal(RelicTrigger.Healing, RunState.Relics[RelicGem.Tenacity]);
        Assert.Equal(2, RunState.Level(TreeId.Rope));
        Assert.True(Badges.Has(BadgeId.BundledUp));
    }

    [Fact]
    public void AScoutWhoDropsToTheTitleAndRejoinsTheRunningGameGetsTheirKitBack()
    {
        game.NewRun();
        RunState.SetRelic(RelicGem.Tenacity, RelicTrigger.Healing);
        Engine.Run(1.5f);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Title");
        Engine.Run(0.5f);
        Game.Rejoin();
        Engine.Run(0.5f);
        Assert.Equal("the lobby", Kit.From);
        Assert.Equal(RelicTrigger.Healing, RunState.Relics[RelicGem.Tenacity]);
    }

    [Fact]
    public void ASavedRunContinuedLaterBringsTheScoutsKitBackFromTheCampfireSave()
    {
        var me = game.NewRun();
        RunState.SetRelic(RelicGem.Initiative, RelicTrigger.Movement);
        // Finishing a cast at the campfire writes the kits; the log line counts the scouts saved.
        Object.FindFirstObjectByType<Campfire>().Interact_CastFinished(me);
        Assert.Contains(game.Log, l => l.StartsWith("Campfire kits saved beside the game's save: 1 scout(s)"));

        // Another run in between leaves nothing of it.
        game.NewRun();
        // The run in between must have emptied the relics, so whatever comes back below can only
        // come from the save.
        Assert.Empty(RunState.Relics);
        Game.Continue();
        Engine.Frame();
        Assert.Equal(RelicTrigger.Movement, RunState.Relics[RelicGem.Initiative]);
        Assert.Equal("the campfire save", Kit.From);
    }
}
