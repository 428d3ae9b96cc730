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
        me.WarpPlayerRPC(new Vector3(0f, 0f, 100f), false);
        Engine.Frame();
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
            aff.afflictionList.Clear();
            return a.totalTime;
        }
        Assert.Equal(15f * ModConfig.SunYellowRushCap.Value, Rush(new Vector3(0f, 0f, 100f)), 3);
        // The crash site is safe ground: the sun has no say there.
        Assert.Equal(15f, Rush(MapHandler.Instance.segments[0].reconnectSpawnPos.position), 3);
    }
}
