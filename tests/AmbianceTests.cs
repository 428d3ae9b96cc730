/*
 * Tests of the title screen's look. One test checks that the Ambiance sky tint is painted over a
 * colour left behind by an earlier scene, and that the menu filter image fades in to the
 * configured alpha. The other checks that the logo halo is rebuilt when the title is reached again
 * from the airport. Each test changes a static ModConfig entry and puts it back in a finally
 * block, because the value would otherwise carry into later tests.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class AmbianceTests
{
    [Fact]
    public void TheTitleScreensSkyGoesBloodRedAndItsFilterFadesInWhenSet()
    {
        SceneManager.LoadScene("Title");
        // Whatever sky the last scene left, the title's own tint paints it over.
        Shader.SetGlobalColor("SkyTopColor", Color.black);
        // One frame is enough for the title to reapply its colour over the black set just before.
        Engine.Frame();
        Assert.Equal(Ambiance.SkyTop, Shader.GetGlobalColor("SkyTopColor"));

        // The filter strength becomes the tint image's alpha. The tint image is found by its name,
        // Tint.
        ModConfig.MenuFilter.Value = 0.3f;
        try
        {
            // Two seconds give the fade time to reach its full alpha; the check allows a
            // difference of up to three decimals.
            Engine.Run(2f);
            var tint = Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None).Single(i => i.name == "Tint");
            Assert.True(tint.enabled);
            Assert.Equal(0.3f, tint.color.a, 3);
        }
        finally { ModConfig.MenuFilter.Value = 0f; }
    }

    [Fact]
    public void TheTitlesLogoGetsARedHaloBehindItWhenSet()
    {
        ModConfig.MenuLogoGlow.Value = 0.5f;
        try
        {
            // A new visit to the title, from the airport.
            SceneManager.LoadScene("Airport");
            // The airport is left running briefly so that the later title load counts as a fresh
            // visit.
            Engine.Run(0.6f);
            SceneManager.LoadScene("Title");
            Engine.Run(1f);
            var halo = GameObject.Find("PEAK Roguelike - Logo Glow");
            // The halo must sit at the sibling index just before the logo, so that the UI draws it
            // behind the logo. For example, with the logo at index 4 the halo must be at 3.
            Assert.Equal(GameObject.Find("Logo").transform.GetSiblingIndex() - 1, halo.transform.GetSiblingIndex());
            Assert.NotNull(halo.GetComponent<UnityEngine.UI.Image>().sprite);
        }
        finally { ModConfig.MenuLogoGlow.Value = (float)ModConfig.MenuLogoGlow.DefaultValue; }
    }
}
