/*
 * Runs the Void with two-second suns and moons. Using the Scout's Honor wipes the curio bound just
 * before, then the sky alternates a sun with a tier-1 blood moon, and reaching the Peak clears it
 * all. Moons reads the hazard name from each blood-moon log line after a mark, so only this test's
 * moons count. Each test restores the 30 s lengths in finally.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class VoidTests
{
    private readonly GameFixture game;
    public VoidTests(GameFixture game) { this.game = game; }

    /// <summary>A run that uses the Scout's Honor, with short suns and moons.</summary>
    private Character Enter()
    {
        var me = game.NewRun();
        ModConfig.VoidSunSeconds.Value = 2f;
        ModConfig.VoidMoonSeconds.Value = 2f;
        // Binding a curio first gives the entry something to wipe, which the test checks as
        // Curio.None.
        CurioRelics.DevBind(Curio.Bugle);
        Hands.Hold(me, "ScoutsHonor").FinishCastPrimary();
        Engine.Frame();
        return me;
    }

    private string[] Moons(int mark) => game.Since(mark)
        .Select(l => Regex.Match(l, @"^The Void: blood moon \((\w+)\)")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void EnteringTheVoidWipesTheCurioAndRunsSunsThenASingleHazardMoon()
    {
        try
        {
            int mark = game.Mark;
            Enter();
            Assert.True(VoidRun.Active);
            Assert.Equal(Curio.None, CurioRelics.Mine);
            Assert.NotNull(VoidRun.Arrival);
            Assert.Equal(RelicGem.Ambition, VoidRun.Sun());

            // At 2.5 s the 2 s sun has ended and the first moon is up; 2 s later, at 4.5 s, the
            // next sun is Generosity.
            Engine.Run(2.5f);
            Assert.Null(VoidRun.Sun());
            Assert.True(BloodMoon.Active);
            Assert.Equal(1, BloodMoon.Tier);
            Assert.Single(Moons(mark));

            Engine.Run(2f);
            Assert.Equal(RelicGem.Generosity, VoidRun.Sun());
        }
        finally { ModConfig.VoidSunSeconds.Value = 30f; ModConfig.VoidMoonSeconds.Value = 30f; }
    }

    [Fact]
    public void VoidMoonsBringAllFourHazardsBeforeAnyRepeats()
    {
        try
        {
            int mark = game.Mark;
            Enter();
            // Four cycles of 4 s each plus half a second must show at least four moons, the first
            // four all different.
            Engine.Run(4 * 4f + 0.5f);
            var moons = Moons(mark);
            Assert.True(moons.Length >= 4);
            Assert.Equal(4, moons.Take(4).Distinct().Count());
        }
        finally { ModConfig.VoidSunSeconds.Value = 30f; ModConfig.VoidMoonSeconds.Value = 30f; }
    }

    [Fact]
    public void LeavingTheVoidEndsItsSky()
    {
        try
        {
            Enter();
            Game.Reach(Segment.Peak);
            Engine.Frame();
            Assert.False(VoidRun.Active);
            Assert.Null(VoidRun.Sun());
            Assert.Null(VoidRun.Arrival);
        }
        finally { ModConfig.VoidSunSeconds.Value = 30f; ModConfig.VoidMoonSeconds.Value = 30f; }
    }
}
