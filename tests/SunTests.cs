/*
 * Tests how a section's statue gem becomes the sun and what that sun changes. The yellow sun
 * raises stamina cost, tints the names of items it affects, turns sprinting on empty into
 * drowsiness and caps infinite-stamina time; the green sun costs a kit an extra use. Used turns a
 * stamina spend into a plain number, so each check compares it with 0.1 or with 0.1 times
 * SunYellowDrain. Tests that change ModConfig restore the default in finally, because the fixture
 * is shared.
 */
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class SunTests
{
    private readonly GameFixture game;
    public SunTests(GameFixture game) { this.game = game; }

    /// <summary>A new run, the scout out on the Shore under its yellow sun.</summary>
    private Character OnTheShoreOffSafeGround()
    {
        var me = game.NewRun();
        // A position of z = 100 puts the scout past the starting safe ground, where the sun
        // applies.
        me.WarpPlayerRPC(new Vector3(0f, 0f, 100f), false);
        Engine.Frame();
        return me;
    }

    /// <summary>The stamina a 0.1 spend really takes.</summary>
    private static float Used(Character me)
    {
        // Starting from full stamina makes the drop equal to the real cost. For example, a
        // SunYellowDrain of 1.5 would turn the 0.1 spend into 0.15.
        me.data.currentStamina = 1f;
        me.UseStamina(0.1f);
        return 1f - me.data.currentStamina;
    }

    [Fact]
    public void TheShoreStatuesGemBurnsAsTheSunAndItsYellowDrainEndsOnceTheSquadHoldsIt()
    {
        var me = OnTheShoreOffSafeGround();
        Assert.Equal(RelicGem.Ambition, Suns.Current);
        Assert.Equal(0.1f * ModConfig.SunYellowDrain.Value, Used(me), 4);
        // An item of the sun's shade (infinite stamina) wears its name in red.
        var lollipop = Hands.Hold(me, "Lollipop");
        Assert.StartsWith("<color=#FF4A3A>", lollipop.GetItemName());

        // Once the squad holds the gem, set here with the Food trigger, the sun goes out, so the
        // cost and the item names return to normal.
        RunState.SetRelic(RelicGem.Ambition, RelicTrigger.Food);
        Engine.Run(1f);
        Assert.Null(Suns.Current);
        Assert.Equal(0.1f, Used(me), 4);
        Assert.DoesNotContain("<color", lollipop.GetItemName());
    }

    [Fact]
    public void UnderTheYellowSunTheEnergyDrinksInfiniteStaminaMarksItsName()
    {
        var me = OnTheShoreOffSafeGround();
        Assert.StartsWith("<color=#FF4A3A>", Hands.Hold(me, "EnergyDrink").GetItemName());
    }

    [Fact]
    public void OnTheYellowShoreSprintingWithNoStaminaLeftMakesTheScoutDrowsy()
    {
        var me = OnTheShoreOffSafeGround();
        me.data.currentStamina = 0.05f;
        GameFixture.Keyboard.Press(UnityEngine.InputSystem.Key.W);
        GameFixture.Keyboard.Press(UnityEngine.InputSystem.Key.LeftShift);
        Engine.Run(1.5f);
        GameFixture.Keyboard.ReleaseAll();
        Assert.True(me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) > 0f);
    }

    [Fact]
    public void AnOpenParasolSparesItsHolderFromTheSunUntilItsShadeBurnsAndSunscreenSparesTheWearer()
    {
        var me = OnTheShoreOffSafeGround();
        ModConfig.ParasolShieldSeconds.Value = 2f;
        try
        {
            var parasol = Hands.Hold(me, "Parasol");
            parasol.FinishCastPrimary();
            Engine.Run(0.5f);
            Assert.Equal(0.1f, Used(me), 4);
            // By now 2.5 s have passed against a 2 s shield, so the shade has burned out, as
            // CookedAmount 3 shows, and the yellow drain applies again.
            Engine.Run(2f);
            Assert.Equal(3, parasol.GetData<IntItemData>(DataEntryKey.CookedAmount).Value);
            Assert.Equal(0.1f * ModConfig.SunYellowDrain.Value, Used(me), 4);
        }
        finally { ModConfig.ParasolShieldSeconds.Value = (float)ModConfig.ParasolShieldSeconds.DefaultValue; }

        Hands.Hold(me, "Sunscreen").FinishCastPrimary();
        Engine.Run(0.5f);
        Assert.Equal(0.1f, Used(me), 4);
    }

    [Fact]
    public void UnderTheGreenSunAKitWithUsesToSpareLosesOneMorePerUse()
    {
        var me = game.NewRun();
        Game.Reach(Segment.Tropics);
        // SectionLength + 100 puts the scout 100 into the second section.
        me.WarpPlayerRPC(new Vector3(0f, 0f, Game.SectionLength + 100f), false);
        // A section's statue is looked for again every few seconds.
        Engine.Run(6f);
        Assert.Equal(RelicGem.Generosity, Suns.Current);
        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
        var kit = Hands.Hold(me, "FirstAidKit");
        Engine.Frame();
        kit.FinishCastPrimary();
        Engine.Run(0.1f);
        // The kit starts with three uses and a single use takes two of them, leaving 1 with the
        // kit still in slot 0.
        Assert.Equal(1, kit.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);
        Assert.False(me.player.itemSlots[0].IsEmpty());
    }

    [Fact]
    public void UnderTheYellowSunAnItemsInfiniteStaminaLastsItsShareExceptOnSafeGround()
    {
        var me = game.NewRun();
        var aff = me.refs.afflictions;
        float Rush(Vector3 at)
        {
            me.WarpPlayerRPC(at, false);
            // Safe ground is looked for every 3 seconds.
            Engine.Run(3f);
            Hands.Hold(me, "Lollipop").FinishCastPrimary();
            aff.HasAfflictionType(Peak.Afflictions.Affliction.AfflictionType.InfiniteStamina, out var a);
            // Clearing the list means the next call reads only the lollipop eaten in that call.
            aff.afflictionList.Clear();
            return a.totalTime;
        }
        // Off safe ground the lollipop's 15 s is scaled by SunYellowRushCap; a cap of 0.5 would
        // give 7.5 s.
        Assert.Equal(15f * ModConfig.SunYellowRushCap.Value, Rush(new Vector3(0f, 0f, 100f)), 3);
        // The crash site is safe ground: the sun has no say there.
        Assert.Equal(15f, Rush(MapHandler.Instance.segments[0].reconnectSpawnPos.position), 3);
    }
}
