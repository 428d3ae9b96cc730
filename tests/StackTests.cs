/*
 * Checks pocket stacks. Full lists the non-empty slots. Two Bandages added must share one slot
 * with a count of 2, and using one must take that count to 1 in the same slot. Four rope spools at
 * level 1 fill two slots and bring up the trade-up screen. Declining it leaves a "STACK READY"
 * prompt, and StackKey reopens the screen. Taking the trade-up raises Rope by two levels and
 * leaves one spool carried.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zorro.Core;

namespace PeakRoguelike.Tests;

/// <summary>Stacks in one pocket, and the trade-up of a full stack.</summary>
[Collection("Game")]
public class StackTests
{
    private readonly GameFixture game;
    public StackTests(GameFixture game) { this.game = game; }

    private static ItemSlot[] Full(Character me) => me.player.itemSlots.Where(s => !s.IsEmpty()).ToArray();

    [Fact]
    public void TheSameItemJoinsItsPocketAndUsingOneTakesOneOff()
    {
        var me = game.NewRun();
        for (int i = 0; i < 2; i++) me.player.AddItem(Hands.Prefab("Bandage").itemID, null, out _);
        var slot = Assert.Single(Full(me));
        Assert.Equal(2, Stacks.Count(slot.data));

        // The stacked slot is equipped by its id so that the item used comes from that slot.
        me.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
        me.data.currentItem.FinishCastPrimary();
        Engine.Run(0.2f);
        // Assert.Same shows the stack stayed in its original slot rather than moving.
        Assert.Same(slot, Assert.Single(Full(me)));
        Assert.Equal(1, Stacks.Count(slot.data));
    }

    [Fact]
    public void AFullStackAndACopyTradeUpTwoLevelsAndTheLaterPromptReopensIt()
    {
        var me = game.NewRun();
        RunState.SetLevel(TreeId.Rope, 1, 0);
        for (int i = 0; i < 4; i++) me.player.AddItem(Hands.Prefab("RopeSpool").itemID, null, out _);
        Assert.Equal(2, Full(me).Length);
        // The second of waiting lets the trade-up screen open.
        Engine.Run(1f);
        Assert.Contains("TRADE UP YOUR STACK", Hands.Texts());

        // Later: the screen closes and the prompt names the key that brings it back.
        GameFixture.Tap(Key.Backspace);
        Engine.Run(0.6f);
        Assert.False(ChoiceScreen.IsOpen);
        Assert.Contains(Hands.Texts(), t => t.StartsWith("STACK READY"));
        GameFixture.Tap(ModConfig.StackKey.Value);
        Assert.True(ChoiceScreen.IsOpen);

        Hands.Take(Key.Digit1);
        // Taking the trade-up raises Rope from 1 to 3, and the spools collapse into a single
        // carried spool.
        Assert.Equal(3, RunState.Level(TreeId.Rope));
        Assert.Equal("RopeSpool", Assert.Single(Full(me)).prefab.gameObject.name);
    }
}
