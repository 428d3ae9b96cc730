/*
 * Warps the scout 11 short of the first section's end, by its campfire. It checks that clearing
 * biome 0 is logged, pays at least XpClimbLevels levels, and opens a pick screen whose first card
 * puts an item in a slot.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class XpTests
{
    private readonly GameFixture game;
    public XpTests(GameFixture game) { this.game = game; }

    [Fact]
    public void ReachingTheBiomesCampfirePaysItsClimbAndALevelUpPickOpensOnFlatGround()
    {
        var me = game.NewRun();
        int mark = game.Mark;
        me.WarpPlayerRPC(new Vector3(0f, 0f, Game.SectionLength - 11f), false);
        Engine.Run(1.5f);
        Assert.Contains(game.Since(mark), l => l.StartsWith("XP: cleared biome 0"));
        Assert.True(Xp.Level >= ModConfig.XpClimbLevels.Value);
        Assert.True(ChoiceScreen.IsOpen);
        Assert.NotEmpty(Hands.Cards());

        Hands.Take(Key.Digit1);
        Assert.Contains("1 picked", Xp.Summary);
        Assert.Contains(me.player.itemSlots, s => !s.IsEmpty());
    }
}
