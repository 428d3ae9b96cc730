/*
 * Checks the one-per-run offer for a found Lantern. Found spawns a room-networked Lantern just
 * ahead of the scout and interacts with it, which opens the "SOMETHING FOUND" choice. Backspace
 * declines and leaves the item on the ground, so it can ask again. Enter takes it, which starts
 * the Light tree and leaves one item carried. Once the offer is spent, a second Lantern opens no
 * screen and is gone.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class FindCardTests
{
    private readonly GameFixture game;
    public FindCardTests(GameFixture game) { this.game = game; }

    private static Item Found(Character me)
    {
        var item = PhotonNetwork.InstantiateItemRoom("Lantern", me.Center + Vector3.forward, Quaternion.identity).GetComponent<Item>();
        // The first frame lets the spawned item register before it is touched, and the second lets
        // the interaction open its screen.
        Engine.Frame();
        item.Interact(me);
        Engine.Frame();
        return item;
    }

    [Fact]
    public void AFoundLanternAsksOnceARunAndTakingItStartsItsTree()
    {
        var me = game.NewRun();
        var lantern = Found(me);
        Assert.Contains("SOMETHING FOUND", Hands.Texts());
        // Left on the ground, it asks again next time.
        GameFixture.Tap(Key.Backspace);
        // The wait gives the screen time to close before the item's state is read.
        Engine.Run(0.6f);
        Assert.Equal(ItemState.Ground, lantern.itemState);
        lantern.Interact(me);
        Engine.Frame();
        Assert.Contains("SOMETHING FOUND", Hands.Texts());
        GameFixture.Tap(Key.Enter);
        Engine.Run(0.6f);
        Assert.Equal(1, RunState.Level(TreeId.Light));
        Assert.Single(me.player.itemSlots, s => !s.IsEmpty());

        var second = Found(me);
        Assert.False(ChoiceScreen.IsOpen);
        // Unity's overloaded == is true for a destroyed object, which Assert.Null would not see,
        // so this checks that the second Lantern was consumed.
        Assert.True(second == null);
    }
}
