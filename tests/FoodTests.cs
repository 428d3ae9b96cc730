/*
 * Checks the food that heals glass (petrify): food cooked on a placed Portable Stove, and Scout
 * Cookies. A stove is placed by using its item, and then found as the only Campfire whose name
 * contains "Stove". Cooking is done by holding the food and running the stove's Interact and then
 * Interact_CastFinished. Eating it is the food's FinishCastPrimary. Expected amounts come from
 * ModConfig, so the tests follow whatever values are configured.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

/// <summary>Glass-healing food: what is cooked on a Portable Stove, and Scout Cookies.</summary>
[Collection("Game")]
public class FoodTests
{
    private readonly GameFixture game;
    public FoodTests(GameFixture game) { this.game = game; }

    [Fact]
    public void FoodCookedOnASetUpStoveHealsGlassWhenEatenAndUncookedFoodDoesNot()
    {
        var me = game.NewRun();
        me.refs.afflictions.AddPetrify(30);
        Hands.Hold(me, "PortableStove").FinishCastPrimary();
        Engine.Frame();
        // Single throws if no stove, or more than one, was placed, which would also fail the test.
        var stove = Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None).Single(f => f.name.Contains("Stove"));

        Hands.Hold(me, "RedBerry").FinishCastPrimary();
        Engine.Run(0.1f);
        // A raw berry must leave the 30 glass untouched; it sets the baseline for the cooked one.
        Assert.Equal(30, me.data.petrifyAmount);

        var berry = Hands.Hold(me, "RedBerry");
        stove.Interact(me);
        stove.Interact_CastFinished(me);
        berry.FinishCastPrimary();
        Engine.Run(0.1f);
        // With StoveGlass at 10, for example, the cooked berry must take 30 down to 20.
        Assert.Equal(30 - ModConfig.StoveGlass.Value, me.data.petrifyAmount);
    }

    [Fact]
    public void WithTheCookingBadgeFoodCookedOverTheFireFillsMoreThanRawFood()
    {
        var me = game.NewRun();
        Badges.Take(BadgeId.Cooking, "");
        Hands.Hold(me, "PortableStove").FinishCastPrimary();
        Engine.Frame();
        var stove = Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None).Single(f => f.name.Contains("Stove"));
        var aff = me.refs.afflictions;
        // Each call tops hunger up first so the food has something to fill, then returns how far
        // hunger fell. Arguments run left to right, so the raw bite happens before the cooked one.
        float Eat(bool cook)
        {
            aff.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 1f);
            float before = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
            var food = Hands.Hold(me, "RedBerry");
            if (cook) { stove.Interact(me); stove.Interact_CastFinished(me); }
            food.FinishCastPrimary();
            Engine.Frame();
            return before - aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
        }
        // The cooked fill must be the raw fill times BadgeFoodPatches.More, to two decimal places.
        Assert.Equal(Eat(false) * BadgeFoodPatches.More, Eat(true), 2);
    }

    [Fact]
    public void EachBiteOfScoutCookiesHealsGlassAndInjury()
    {
        var me = game.NewRun();
        var aff = me.refs.afflictions;
        aff.AddPetrify(30);
        aff.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.5f);
        var cookies = Hands.Hold(me, "ScoutCookies");
        // The cookies get one frame in the hand before the bite.
        Engine.Frame();
        cookies.FinishCastPrimary();
        Engine.Run(0.1f);
        Assert.Equal(30 - ModConfig.CookieGlass.Value, me.data.petrifyAmount);
        // CookieInjury is scaled by 0.01: a value of 10 must take injury from 0.5 to 0.4, to three
        // decimals.
        Assert.Equal(0.5f - ModConfig.CookieInjury.Value * 0.01f, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
    }
}
