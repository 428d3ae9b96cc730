/*
 * Checks the run report opened from the results screen. The first test opens one crate, sets the
 * glider level and dies. The report must show the place reached, the crate count and the glider
 * entry, and the button must now read "TIMELINE". The page must use the results paper's sprite and
 * sit after the paper among its siblings, so it draws on top. The second test reaches the Peak and
 * expects a win banner, the Peak named and the badge listed. Report clicks the single
 * "RunReportButton" and joins every visible text into one string.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class RunReportTests
{
    private readonly GameFixture game;
    public RunReportTests(GameFixture game) { this.game = game; }

    [Fact]
    public void TheEndScreensRunReportButtonShowsTheScoutsPageWithTheRunsCounts()
    {
        var me = game.NewRun();
        Hands.Open(me, Luggage.ALL_LUGGAGE.First(l => l.displayName == "Luggage"));
        // Digit1 takes the first card from the opened luggage, which the report counts as one
        // crate opened.
        Hands.Take(Key.Digit1);
        RunState.SetLevel(TreeId.Glider, 2, 0);

        me.RPCA_Die(me.Center);
        // Dying brings up the results screen; the short run lets it appear.
        Engine.Run(0.2f);
        var texts = Report(out var button);
        Assert.Contains("RUN REPORT", texts);
        Assert.Contains("Reached the Shore", texts);
        Assert.Contains("Crates opened  1", texts);
        // "Patched Airfoil" is the name expected for the glider tree at the level 2 set above.
        Assert.Contains("Patched Airfoil", texts);
        Assert.Equal("TIMELINE", button.GetComponentInChildren<TMPro.TMP_Text>().text);
        // Written on the results screen's own paper, drawn over it.
        var paper = Object.FindFirstObjectByType<EndScreen>().transform.Find("Paper");
        var page = paper.parent.Find("RunReport");
        Assert.Same(paper.GetComponent<Image>().sprite, page.GetComponent<Image>().sprite);
        // A UI element later among its siblings is drawn over earlier ones.
        Assert.True(page.GetSiblingIndex() > paper.GetSiblingIndex());
    }

    [Fact]
    public void ReachingThePeakEndsTheRunAsAWinWhoseReportNamesThePeakAndShowsTheBadges()
    {
        var me = game.NewRun();
        Badges.Take(BadgeId.BundledUp, "");
        Game.Reach(Segment.Peak);
        // Warping onto the PeakSequence's position triggers the win.
        me.WarpPlayerRPC(Object.FindFirstObjectByType<PeakSequence>().transform.position, false);
        Engine.Run(0.2f);
        Assert.NotNull(Object.FindFirstObjectByType<EndScreen>().peakBanner);
        var texts = Report(out _);
        Assert.Contains("Reached the Peak", texts);
        Assert.Contains("BUNDLED UP", texts);
    }

    /// <summary>The results screen's run report, as its button opens it.</summary>
    private static string Report(out Button button)
    {
        // Single throws unless the results screen has exactly one report button.
        button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "RunReportButton");
        Hands.Click(button);
        return string.Join("\n", Hands.Texts());
    }
}
