/*
 * Checks the blood-moon Scoutmaster as he hunts the relic holder. Hunt starts a new run and gives
 * the scout a relic. It places the scout in the open looking forward, forces the first hazard to
 * be the Scoutmaster, notes the start time and starts the moon. End stops the moon, clears the
 * forced hazard and lets three seconds run, so the next test in the collection starts quiet. Tests
 * that change a config value or the Scoutmaster's movement put it back in finally, because the
 * fixture is shared.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class HuntTests
{
    private readonly GameFixture game;
    public HuntTests(GameFixture game) { this.game = game; }

    /// <summary>A relic holder out in the open, and a blood moon whose first hazard is the Scoutmaster.</summary>
    private float start;

    /// <summary>
    /// The caller gets the scout and the primary Scoutmaster after one second of the moon. start is
    /// read later to measure his grab grace.
    /// </summary>
    private (Character me, Scoutmaster sm) Hunt()
    {
        var me = game.NewRun();
        RunState.SetRelic(RelicGem.Ambition, RelicTrigger.Food);
        me.WarpPlayerRPC(new Vector3(0f, 0f, 100f), false);
        me.data.lookDirection = Vector3.forward;
        BloodMoon.DevFirst = BloodMoon.Hazard.Scoutmaster;
        start = Time.time;
        BloodMoon.DevStart(1);
        Engine.Run(1f);
        Scoutmaster.GetPrimaryScoutmaster(out var sm);
        return (me, sm);
    }

    private static void End()
    {
        BloodMoon.DevStart(0);
        BloodMoon.DevFirst = null;
        Engine.Run(3f);
    }

    [Fact]
    public void TheScoutmasterHuntsTheRelicHolderWaitsOutHisGraceThenGrabsAndThrows()
    {
        var (me, sm) = Hunt();
        try
        {
            Assert.Same(me, sm.currentTarget);
            float grabbed = -1f;
            // The loop gives up after 1000 frames. If it does, grabbed stays -1 and the next
            // assert fails.
            for (int i = 0; i < 1000 && grabbed < 0f; i++)
            {
                Engine.Frame();
                if (sm.character.data.grabbedPlayer == me) grabbed = Time.time;
            }
            Assert.True(grabbed > 0f);
            Assert.True(grabbed - start >= ModConfig.BmScoutmasterGrabGrace.Value);
            // game.Mark notes the current end of the log, so Since(mark) returns only the lines
            // written after it.
            int mark = game.Mark;
            // He holds his prey a second; the hunt looks in on him twice a second.
            Engine.Run(2f);
            Assert.Null(sm.character.data.grabbedPlayer);
            Assert.True(me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) > 0f);
            Assert.Contains(game.Since(mark), l => l.Contains("was thrown"));
        }
        finally { End(); }
    }

    [Fact]
    public void WatchedWithWatchedWalkOffHeFreezesAndNeverGrabs()
    {
        var (me, sm) = Hunt();
        // Watched walk is set to 0 after Hunt, so it applies from here on. The scout then looks
        // straight at him for 200 frames.
        ModConfig.BmWatchedWalk.Value = 0f;
        try
        {
            for (int i = 0; i < 200; i++)
            {
                me.data.lookDirection = (sm.character.Center - me.Head).normalized;
                Engine.Frame();
            }
            var at = sm.character.Center;
            Engine.Run(1f);
            // He must not move at all while watched, so the positions are compared for exact
            // equality.
            Assert.Equal(at, sm.character.Center);
            Assert.Null(sm.character.data.grabbedPlayer);
        }
        finally { ModConfig.BmWatchedWalk.Value = 1f; End(); }
    }

    [Fact]
    public void WithinHisSightGraceHeStandsOnHisPreyWithoutGrabbing()
    {
        // The grace is raised before Hunt so he cannot grab at any point during the ten seconds.
        ModConfig.BmScoutmasterGrabGrace.Value = 100f;
        try
        {
            var (me, sm) = Hunt();
            Engine.Run(10f);
            // He must close to within grabDistance, plus 0.1 slack, but still hold no one.
            Assert.True(Vector3.Distance(sm.character.Center, me.Center) <= sm.grabDistance + 0.1f);
            Assert.Null(sm.character.data.grabbedPlayer);
        }
        finally { ModConfig.BmScoutmasterGrabGrace.Value = 5f; End(); }
    }

    [Fact]
    public void StuckSprintingOutOfSightHeAppearsAgain()
    {
        var (me, sm) = Hunt();
        try
        {
            Engine.Frame();
            // A movement modifier of 0 keeps him from moving, which makes him stuck. The run lasts
            // one second past the stuck limit so the recovery log line has been written.
            sm.character.refs.movement.movementModifier = 0f;
            int mark = game.Mark;
            Engine.Run(ModConfig.BmScoutmasterStuck.Value + 1f);
            Assert.Contains(game.Since(mark), l => l.StartsWith("Scoutmaster stuck for"));
        }
        finally { sm.character.refs.movement.movementModifier = 1f; End(); }
    }
}
