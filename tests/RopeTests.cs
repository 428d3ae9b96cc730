/*
 * Checks rope strength by level. Placed sets the Rope tree level, lays a rope from a held spool
 * and puts the scout on it. A level-1 rope must snap within 2.5 seconds, dropping the climber and
 * then vanishing. A level-3 rope must hold for eight seconds.
 */
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class RopeTests
{
    private readonly GameFixture game;
    public RopeTests(GameFixture game) { this.game = game; }

    private static Rope Placed(Character me, int level)
    {
        RunState.SetLevel(TreeId.Rope, level, 0);
        var rope = Hands.Hold(me, "RopeSpool").GetComponent<RopeSpool>().Lay();
        rope.Climb(me);
        return rope;
    }

    [Fact]
    public void AFrayedCordSnapsUnderItsClimberAfterTwoSecondsWhileAFullSpoolsRopeHolds()
    {
        var me = game.NewRun();
        var rope = Placed(me, 1);
        Engine.Run(2.5f);
        // A RopeSnapFx component on the rope shows that it snapped.
        Assert.NotNull(rope.GetComponent<RopeSnapFx>());
        Assert.False(me.data.isRopeClimbing);
        Engine.Run(6f);
        // Unity's == is true for a destroyed rope.
        Assert.True(rope == null);

        rope = Placed(me, 3);
        Engine.Run(8f);
        Assert.Null(rope.GetComponent<RopeSnapFx>());
        Assert.True(me.data.isRopeClimbing);
    }
}
