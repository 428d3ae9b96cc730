using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class StorageTests
{
    private readonly GameFixture game;
    public StorageTests(GameFixture game) { this.game = game; }

    [Fact]
    public void AStrappedOnBackpackBecomesPocketsThatDropWhenTheScoutDies()
    {
        var me = game.NewRun();
        var pack = PhotonNetwork.InstantiateItemRoom("Backpack", me.Center + Vector3.forward, Quaternion.identity).GetComponent<Backpack>();
        pack.Interact(me);
        Engine.Frame();
        Assert.Contains("BACKPACK FOUND", Hands.Texts());
        GameFixture.Tap(UnityEngine.InputSystem.Key.Enter);
        Engine.Run(1.5f);
        Assert.Equal(3 + ModConfig.BackpackPockets.Value, me.player.itemSlots.Length);
        Assert.True(me.player.backpackSlot.IsEmpty());

        me.RPCA_Die(me.Center);
        Engine.Run(1f);
        Assert.Equal(3, me.player.itemSlots.Length);
        Assert.Contains(Object.FindObjectsByType<Backpack>(FindObjectsSortMode.None), b => b.itemState == ItemState.Ground);
    }
}
