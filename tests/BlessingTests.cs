/*
 * Tests of blessings: the cards the revive statue and Ancient Luggage deal, and what the BundledUp
 * and FirstAid badges do to harm. Each test starts from a fresh run from the shared GameFixture.
 * Crates are opened through Hands, and cards are taken with number keys.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Status = CharacterAfflictions.STATUSTYPE;

namespace PeakRoguelike.Tests;

/// <summary>Blessings at the revive statue and Ancient Luggage, and the badges they give.</summary>
[Collection("Game")]
public class BlessingTests
{
    private readonly GameFixture game;
    public BlessingTests(GameFixture game) { this.game = game; }

    /// <summary>
    /// Opens the first crate whose display name matches. First throws if the level has no such
    /// crate, which fails the test.
    /// </summary>
    private static Luggage Crate(Character me, string name) => Hands.Open(me, Luggage.ALL_LUGGAGE.First(l => l.displayName == name));

    [Fact]
    public void TheReviveStatueWithNobodyDownBlessesWithAPickOfThreeBadges()
    {
        var me = game.NewRun();
        Crate(me, "Revive Statue");
        Engine.Run(2f);
        Assert.Equal(3, Hands.Cards().Length);
        Hands.Take(Key.Digit1);
        // Taking one of the three cards must leave exactly one owned badge.
        Assert.Single(Badges.Owned);
    }

    [Fact]
    public void AncientLuggageOpensOnlyOnceABlessingIsTaken()
    {
        var me = game.NewRun();
        var crate = Crate(me, "Ancient Luggage");
        Assert.Contains("CHOOSE YOUR BLESSING", Hands.Texts());
        // Backing out with Backspace and waiting must leave Ancient Luggage shut, because no
        // blessing was taken.
        GameFixture.Tap(Key.Backspace);
        Engine.Run(0.6f);
        Assert.False(crate.IsOpen);

        // Casting the interaction again brings the blessing cards back. Taking the second card is
        // what finally opens the crate.
        crate.Interact_CastFinished(me);
        Engine.Frame();
        Hands.Take(Key.Digit2);
        Assert.True(crate.IsOpen);
    }

    [Fact]
    public void BundledUpTakesAQuarterOffTheColdAndNothingOffOtherHarm()
    {
        var me = game.NewRun();
        Badges.Take(BadgeId.BundledUp, "");
        var aff = me.refs.afflictions;
        // Returns how much one addition of 0.2 actually raised the status, so that any reduction
        // from the badge shows up as a smaller increase.
        float Added(Status s)
        {
            float before = aff.GetCurrentStatus(s);
            aff.AddStatus(s, 0.2f);
            return aff.GetCurrentStatus(s) - before;
        }
        // A quarter off 0.2 is 0.05, so cold rises by only 0.15, checked to four decimals.
        Assert.Equal(0.15f, Added(Status.Cold), 4);
        // Injury is a different harm, so the full 0.2 must land.
        Assert.Equal(0.2f, Added(Status.Injury), 4);
    }

    [Fact]
    public void WithFirstAidAFallHurtsLessWhenAnotherScoutIsWithinTheCardsRange()
    {
        var me = game.NewRun();
        Badges.Take(BadgeId.FirstAid, "");
        var aff = me.refs.afflictions;
        float Fall()
        {
            float before = aff.GetCurrentStatus(Status.Injury);
            me.WarpPlayerRPC(me.Center + Vector3.up * 40f, false);
            Engine.Run(4f);
            return aff.GetCurrentStatus(Status.Injury) - before;
        }
        float alone = Fall();
        // The card promises company within 24m; Ana stands 20m off.
        Game.AddScout("Ana", me.transform.position + Vector3.right * 20f);
        // With Ana in range, the same fall must cost the solo injury times BadgeFoodPatches.Less.
        Assert.Equal(alone * BadgeFoodPatches.Less, Fall(), 3);
    }
}
