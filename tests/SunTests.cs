using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class SunTests
{
    private readonly GameFixture game;
    public SunTests(GameFixture game) { this.game = game; }

    [Fact]
    public void TheShoreStatuesGemBurnsAsTheSunAndItsYellowDrainEndsOnceTheSquadHoldsIt()
    {
        var me = game.NewRun();
        float Used()
        {
            me.data.currentStamina = 1f;
            me.UseStamina(0.1f);
            return 1f - me.data.currentStamina;
        }
        Assert.Equal(RelicGem.Ambition, Suns.Current);
        Assert.Equal(0.1f * ModConfig.SunYellowDrain.Value, Used(), 4);

        RunState.SetRelic(RelicGem.Ambition, RelicTrigger.Food);
        Engine.Run(1f);
        Assert.Null(Suns.Current);
        Assert.Equal(0.1f, Used(), 4);
    }
}
