/*
 * Blood moon tests. They cover zombies rising near the relic holder and crumbling on safe ground,
 * the game's own moon moving normally again afterwards, the cursed skull starting an eclipse, and
 * glass meteors on a gloom level. DevFirst forces which hazard comes first, and DevStart starts or
 * stops the event. Each test ends with DevStart(0), clears DevFirst and lets a few seconds run, so
 * that the next test begins without an active blood moon. game.Mark and game.Since read the log
 * lines written after a point in the test.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class BloodMoonTests
{
    private readonly GameFixture game;
    public BloodMoonTests(GameFixture game) { this.game = game; }

    [Fact]
    public void ZombiesRiseAheadOfTheRelicHolderAndOneThatReachesSafeGroundCrumblesAndRisesBesideThem()
    {
        var me = game.NewRun();
        // Binding a relic makes the local scout the relic holder that the zombies are placed
        // relative to.
        RunState.SetRelic(RelicGem.Ambition, RelicTrigger.Food);
        me.WarpPlayerRPC(new Vector3(0f, 0f, 100f), false);
        BloodMoon.DevFirst = BloodMoon.Hazard.Zombies;
        BloodMoon.DevStart(1);
        try
        {
            Engine.Run(1f);
            var zombies = Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None);
            Assert.NotEmpty(zombies);
            // Every zombie must stand at a larger z than the scout, that is, ahead of them along
            // the route.
            Assert.All(zombies, z => Assert.True(z.transform.position.z > me.Center.z));

            int mark = game.Mark;
            // Warping a zombie to ten metres short of the section's length puts it on the ground
            // the test treats as safe.
            zombies[0].character.WarpPlayerRPC(new Vector3(0f, 0f, Game.SectionLength - 10f), false);
            Engine.Run(1.5f);
            Assert.Contains(game.Since(mark), l => l == "Blood moon zombie crumbled on safe ground.");
            // Crumbling must be paired with a replacement rising beside the relic holder, as the
            // log line reports.
            Assert.Contains(game.Since(mark), l => l.Contains("1 rose beside them"));
        }
        finally
        {
            BloodMoon.DevStart(0);
            BloodMoon.DevFirst = null;
            Engine.Run(3f);
        }
    }

    [Fact]
    public void OnceABloodMoonHasSetTheGamesMoonCrossesTheSkyAgain()
    {
        game.NewRun();
        BloodMoon.DevStart(1);
        Engine.Run(2f);
        BloodMoon.DevStart(0);
        // Six seconds after the stop leaves time for the blood moon to end before the real moon is
        // measured.
        Engine.Run(6f);
        var dnm = DayNightManager.instance;
        // Gives the moon's height in degrees above the horizon from its forward vector. For
        // example, a forward.y of -0.5 gives asin(0.5), which is 30 degrees.
        float Height() => Mathf.Asin(-dnm.moon.transform.forward.y) * Mathf.Rad2Deg;
        float dusk = Height();
        // A time of day of 0 is midnight, as the failure message reads. The moon must then stand
        // over 30 degrees higher than at dusk, which shows it is moving across the sky again.
        dnm.setTimeOfDay(0f);
        Engine.Frame();
        Assert.True(Height() > dusk + 30f, $"moon at {Height():0.0} degrees at midnight, {dusk:0.0} at dusk");
    }

    [Fact]
    public void UsingTheCursedSkullRaisesABloodEclipseByDay()
    {
        var me = game.NewRun();
        me.WarpPlayerRPC(new Vector3(0f, 0f, 100f), false);
        int mark = game.Mark;
        // FinishCastPrimary completes the use directly, so the test does not hold the button
        // through the cast.
        Hands.Hold(me, "CursedSkull").FinishCastPrimary();
        Engine.Run(1f);
        try
        {
            Assert.True(BloodMoon.Active);
            Assert.Contains(game.Since(mark), l => l == "Scout performed a dark rite - blood eclipse at tier 1.");
            // The run must record that the skull was used, besides starting the eclipse.
            Assert.True(RunState.UsedSkull);
        }
        finally { BloodMoon.DevStart(0); Engine.Run(3f); }
    }

    [Fact]
    public void OnALevelWithTheGloomTheMeteorsAreGlassAndAHitAddsGlass()
    {
        // Level_1 is a level where GloomRun is set, which the assert on the next line requires.
        var me = game.NewRun("Level_1");
        Assert.True(BloodMoon.GloomRun);
        me.WarpPlayerRPC(new Vector3(0f, 0f, 100f), false);
        BloodMoon.DevFirst = BloodMoon.Hazard.Meteors;
        BloodMoon.DevStart(1);
        int mark = game.Mark;
        try
        {
            // Ten seconds are allowed for a meteor to strike. Only the glass kind may be logged.
            Engine.Run(10f);
            Assert.Contains(game.Since(mark), l => l == "Hit by a glass meteor.");
            Assert.DoesNotContain(game.Since(mark), l => l == "Hit by a meteor.");
            // A glass hit must leave some petrification on the scout.
            Assert.True(me.data.petrifyAmount > 0);
        }
        finally
        {
            BloodMoon.DevStart(0);
            BloodMoon.DevFirst = null;
            Engine.Run(3f);
        }
    }
}
