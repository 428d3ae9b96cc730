/*
 * Checks item levels: a carried item picks up the run's level on its tree, and its name and its
 * effect follow that level. The glider's stamina use is compared with the prefab's vanilla value.
 * Bandages and sports drinks are compared at levels 1 and 3 through one measuring helper. A
 * level-2 balloon must lift the scout.
 */
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

/// <summary>Item levels: a carried item takes the run's level on its tree, shows it and works by it.</summary>
[Collection("Game")]
public class ItemLevelTests
{
    private readonly GameFixture game;
    public ItemLevelTests(GameFixture game) { this.game = game; }

    [Fact]
    public void ACarriedGliderRisesWithTheRunsLevelAndDrainsLessForIt()
    {
        var me = game.NewRun();
        // The prefab's value is the vanilla baseline. Level 1 must drain more than it, and level 3
        // exactly the same.
        float vanilla = Hands.Prefab("Glider").GetComponent<Glider>().stamUse;
        RunState.SetLevel(TreeId.Glider, 1, 0);
        var glider = Hands.Hold(me, "Glider");
        Engine.Run(0.3f);
        Assert.Equal("Fractured Wing · Lv 1", glider.GetItemName());
        Assert.True(glider.GetComponent<Glider>().stamUse > vanilla);

        RunState.SetLevel(TreeId.Glider, 3, 0);
        // The level change takes hold on the item already in hand after one frame, with no
        // re-equip.
        Engine.Frame();
        Assert.Equal("Glider · Lv 3", glider.GetItemName());
        Assert.Equal(vanilla, glider.GetComponent<Glider>().stamUse);
    }

    [Fact]
    public void BandagesAndSportsDrinksGiveMoreAtAHigherLevel()
    {
        var me = game.NewRun();
        var aff = me.refs.afflictions;
        // Each call sets the level, then resets injury to 0.4 and extra stamina to 0, so both
        // levels start equal. It waits for the item to be ready, uses it and returns how far the
        // reading rose.
        float Gain(TreeId tree, string prefab, int level, System.Func<float> read)
        {
            RunState.SetLevel(tree, level, 0);
            aff.ClearAllStatus();
            aff.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.4f);
            me.data.extraStamina = 0f;
            float before = read();
            var item = Hands.Hold(me, prefab);
            Engine.Run(0.3f);
            item.FinishCastPrimary();
            Engine.Run(0.1f);
            return read() - before;
        }
        // Injury is negated so that healing counts as a gain: 0.4 falling to 0.1 gives -0.1 -
        // (-0.4) = 0.3.
        float Healed() => -aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
        Assert.True(Gain(TreeId.Bandage, "Bandage", 1, Healed) < Gain(TreeId.Bandage, "Bandage", 3, Healed));
        Assert.True(Gain(TreeId.SportsDrink, "SportsDrink", 1, () => me.data.extraStamina) < Gain(TreeId.SportsDrink, "SportsDrink", 3, () => me.data.extraStamina));
    }

    [Fact]
    public void ATiedBalloonLiftsTheScoutAsItsCardPromises()
    {
        var me = game.NewRun();
        RunState.SetLevel(TreeId.Balloons, 2, 0);
        Hands.Hold(me, "Balloon").FinishCastPrimary();
        Engine.Run(1.5f);
        // After 1.5 seconds, the scout tied to the balloon must be higher than 1.5 units.
        Assert.True(me.Center.y > 1.5f);
    }
}
