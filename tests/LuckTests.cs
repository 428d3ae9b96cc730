/*
 * Checks the luck rule: a squad with no fusion once past the Caldera is given one. The scout is
 * warped 11 units short of four section lengths. The test then waits up to twelve seconds, taking
 * the first card of any other choice screen that comes first. Taking the "THE MOUNTAIN PROVIDES"
 * card must add one carried item and log a guaranteed first fusion.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class LuckTests
{
    private readonly GameFixture game;
    public LuckTests(GameFixture game) { this.game = game; }

    [Fact]
    public void ASquadWithoutAFusionPastTheCalderaIsGivenOne()
    {
        var me = game.NewRun();
        Game.Reach(Segment.Caldera);
        Engine.Frame();
        me.WarpPlayerRPC(new Vector3(0f, 0f, 4 * Game.SectionLength - 11f), false);
        // The campfire's level-up picks and the late starting relic come first; the mountain's gift waits its turn.
        for (int i = 0; i < 12 && !System.Array.Exists(Hands.Texts(), t => t == "THE MOUNTAIN PROVIDES"); i++)
        {
            Engine.Run(1f);
            // Digit1 clears campfire picks and other offers so that the mountain's screen can
            // open. If it never opens, the assert after the loop fails.
            if (ChoiceScreen.IsOpen && !System.Array.Exists(Hands.Texts(), t => t == "THE MOUNTAIN PROVIDES")) Hands.Take(Key.Digit1);
        }
        Assert.Contains("THE MOUNTAIN PROVIDES", Hands.Texts());
        // Filled slots are counted before the pick, so exactly one must be added.
        int held = me.player.itemSlots.Count(s => !s.IsEmpty());
        Hands.Take(Key.Digit1);
        Assert.Equal(held + 1, me.player.itemSlots.Count(s => !s.IsEmpty()));
        Assert.Contains(game.Log, l => l.StartsWith("Luck: the squad has its first fusion (guaranteed)"));
    }
}
