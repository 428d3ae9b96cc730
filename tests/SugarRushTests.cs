/*
 * Follows the fused drink from offer to crash. With the sports-drink tree at its top level,
 * holding an energy drink and a lollipop offers exactly one fusion card, and taking it leaves a
 * single marked item. Drinking that item starts a rush with invincibility, which ends after
 * SugarRushSeconds and leaves poison behind.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zorro.Core;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class SugarRushTests
{
    private readonly GameFixture game;
    public SugarRushTests(GameFixture game) { this.game = game; }

    [Fact]
    public void TheFusedCocktailGivesARushThatEndsInACrash()
    {
        var me = game.NewRun();
        RunState.SetLevel(TreeId.SportsDrink, Trees.Get(TreeId.SportsDrink).Max, 0);
        me.player.AddItem(Hands.Prefab("EnergyDrink").itemID, null, out _);
        me.player.AddItem(Hands.Prefab("Lollipop").itemID, null, out _);
        Engine.Run(1f);
        Assert.Equal(new[] { "Sugar-Rush Cocktail" }, Hands.Cards());
        Hands.Take(Key.Digit1);
        var drink = Assert.Single(me.player.itemSlots, s => !s.IsEmpty());
        Assert.True(SugarRush.IsMarked(drink.data));

        me.refs.items.EquipSlot(Optionable<byte>.Some(drink.itemSlotID));
        me.data.currentItem.FinishCastPrimary();
        // The short wait lets the drink's effect apply before Active and invincibility are
        // checked.
        Engine.Run(0.2f);
        Assert.True(SugarRush.Active);
        Assert.True(me.data.isInvincible);
        Engine.Run(ModConfig.SugarRushSeconds.Value);
        Assert.False(SugarRush.Active);
        Assert.True(me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison) > 0f);
    }
}
