/*
 * Drives a backpack through the game's own interaction and input. Strapping one on turns it into
 * extra pockets, tips its contents onto the ground with their item data intact, and dying drops
 * the pack again. The wheel test checks the slot order the pockets add. Both tests wait 1.5 s
 * after confirming with Enter so the strap-on can finish.
 */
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
        // The pack holds a First Aid Kit with one of its three uses left.
        var used = new ItemInstanceData(System.Guid.NewGuid());
        // Uses are registered by hand on a fresh instance so the later check can tell this kit
        // from a newly spawned one, which would have all three uses.
        var uses = used.RegisterNewEntry<OptionableIntItemData>(DataEntryKey.ItemUses);
        uses.HasData = true;
        uses.Value = 1;
        pack.GetData<BackpackData>(DataEntryKey.BackpackData).itemSlots[0].SetItem(Hands.Prefab("FirstAidKit"), used);
        pack.Interact(me);
        Engine.Frame();
        Assert.Contains("BACKPACK FOUND", Hands.Texts());
        GameFixture.Tap(UnityEngine.InputSystem.Key.Enter);
        Engine.Run(1.5f);
        // The three base slots plus the configured pockets: with 2 pockets the scout would have 5
        // slots.
        Assert.Equal(3 + ModConfig.BackpackPockets.Value, me.player.itemSlots.Length);
        Assert.True(me.player.backpackSlot.IsEmpty());
        // What was inside comes out in front of the scout as it was, not as a fresh item.
        var kit = Item.ALL_ACTIVE_ITEMS.Single(i => i.itemID == Hands.Prefab("FirstAidKit").itemID && i.itemState == ItemState.Ground);
        Assert.Equal(1, kit.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);

        me.RPCA_Die(me.Center);
        Engine.Run(1f);
        Assert.Equal(3, me.player.itemSlots.Length);
        Assert.Contains(Object.FindObjectsByType<Backpack>(FindObjectsSortMode.None), b => b.itemState == ItemState.Ground);
    }

    [Fact]
    public void TheMouseWheelStepsThroughEveryPocketThenTheBackSlot()
    {
        var me = game.NewRun();
        PhotonNetwork.InstantiateItemRoom("Backpack", me.Center + Vector3.forward, Quaternion.identity).GetComponent<Backpack>().Interact(me);
        Engine.Frame();
        GameFixture.Tap(UnityEngine.InputSystem.Key.Enter);
        Engine.Run(1.5f);
        me.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(0));
        var seen = new System.Collections.Generic.List<byte>();
        for (int i = 0; i < 6; i++)
        {
            // Setting the scroll back to zero with a frame in between makes each pass count as a
            // single notch.
            UnityEngine.InputSystem.Mouse.current.scroll.Set(Vector2.down);
            Engine.Frame();
            UnityEngine.InputSystem.Mouse.current.scroll.Set(Vector2.zero);
            Engine.Frame();
            seen.Add(me.refs.items.lastSelectedSlot.Value);
        }
        // Six notches down from slot 0 visit hand slots 1 and 2, then pocket ids 4 and 5, then id
        // 3, then wrap to 0. So the back slot comes after every pocket.
        Assert.Equal(new byte[] { 1, 2, 4, 5, 3, 0 }, seen);
    }
}
