/*
 * Checks how medicine heals. An antidote sip spends a fixed budget on ailments, largest first. A
 * Cure-All heals both when thrown as a splash and when drunk, and each also makes the scout
 * invincible for HolyShieldSeconds.
 */
using UnityEngine;
using Xunit;
using Status = CharacterAfflictions.STATUSTYPE;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class MedicineTests
{
    private readonly GameFixture game;
    public MedicineTests(GameFixture game) { this.game = game; }

    [Fact]
    public void AnAntidoteSipSpendsItsBudgetOnTheWorstAilmentFirstAndLeavesInjuryAtLevelOne()
    {
        var me = game.NewRun();
        var aff = me.refs.afflictions;
        aff.AddStatus(Status.Cold, 0.08f);
        aff.AddStatus(Status.Poison, 0.05f);
        aff.AddStatus(Status.Injury, 0.2f);
        Hands.Hold(me, "Antidote").FinishCastPrimary();
        Engine.Run(0.1f);
        // Cold at 0.08 is cleared first, and poison drops from 0.05 to 0.03. That puts the budget
        // at 0.10, while injury at 0.2 is not touched at level one.
        Assert.Equal(0f, aff.GetCurrentStatus(Status.Cold), 3);
        Assert.Equal(0.03f, aff.GetCurrentStatus(Status.Poison), 3);
        Assert.Equal(0.2f, aff.GetCurrentStatus(Status.Injury), 3);
    }

    [Fact]
    public void AThrownCureAllShattersIntoASplashThatHealsTheScoutsNearAndADrunkOneShieldsItsDrinker()
    {
        var me = game.NewRun();
        var aff = me.refs.afflictions;
        aff.AddStatus(Status.Injury, 0.5f);
        var thrown = Hands.Hold(me, "CureAll");
        thrown.Throw(me, new Vector3(0f, 3f, 2f));
        Engine.Run(1f);
        // Unity's == is true once the thrown bottle has been destroyed, as it is when it shatters.
        Assert.True(thrown == null);
        Assert.Equal(0f, aff.GetCurrentStatus(Status.Injury));
        Assert.True(me.data.isInvincible);

        // One second past the shield's length it must have worn off, which shows that the drink
        // below shields on its own.
        Engine.Run(ModConfig.HolyShieldSeconds.Value + 1f);
        Assert.False(me.data.isInvincible);
        aff.AddStatus(Status.Injury, 0.5f);
        Hands.Hold(me, "CureAll").FinishCastPrimary();
        Engine.Run(0.1f);
        Assert.Equal(0f, aff.GetCurrentStatus(Status.Injury));
        Assert.True(me.data.isInvincible);
    }
}
