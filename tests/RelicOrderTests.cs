/*
 * Checks the daily statue order. Statues lists every FakeItem from lowest to highest z, mapped to
 * its amulet gem; entries can be null because AmuletGem returns a nullable gem. The order is read
 * from the room's "prl.gems" property and compared against the statues dealt, their looks and the
 * current sun. A second run must deal the same gems.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class RelicOrderTests
{
    private readonly GameFixture game;
    public RelicOrderTests(GameFixture game) { this.game = game; }

    private static RelicGem?[] Statues() => Object.FindObjectsByType<FakeItem>(FindObjectsSortMode.None)
        .OrderBy(f => f.transform.position.z).Select(f => Items.AmuletGem(f.realItemPrefab)).ToArray();

    [Fact]
    public void TheDailyOrderDealsEachStatueTheGemTheRoomNamesTheSameEveryRunThatDay()
    {
        ModConfig.StatueOrder.Value = StatueOrder.Daily;
        try
        {
            game.NewRun();
            // The property holds '|'-separated fields; the third is the comma-separated list of
            // gem names.
            var order = ((string)PhotonNetwork.CurrentRoom.CustomProperties["prl.gems"]).Split('|')[2].Split(',');
            var dealt = Statues();
            // The statues were baked Ambition, Generosity, Initiative, Tenacity, then round again.
            for (int i = 0; i < dealt.Length; i++) Assert.Equal(order[i % 4], dealt[i].ToString());
            // Each statue's piece wears the look of the amulet it was dealt.
            Assert.All(Object.FindObjectsByType<FakeItem>(FindObjectsSortMode.None),
                f => Assert.Equal(f.realItemPrefab.gameObject.name, f.GetComponent<Renderer>().sharedMaterial.name));
            // The current sun must match the gem of the nearest statue.
            Assert.Equal(dealt[0], Suns.Current);

            game.NewRun();
            Assert.Equal(dealt, Statues());
        }
        finally { ModConfig.StatueOrder.Value = StatueOrder.Off; }
    }
}
