/*
 * Shows that Loc.T returns English unchanged. With the game set to French, it translates text
 * inside markup, keeps numbers in place within patterns, and falls back to the game's own wording
 * for lines missing from the mod's table. It then checks the crate screen's button and key hint as
 * drawn. The language is static game state, so finally sets it back to English.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class TranslationTests
{
    private readonly GameFixture game;
    public TranslationTests(GameFixture game) { this.game = game; }

    [Fact]
    public void TheGamesLanguageTranslatesLinesMarkupAndPatternsAndLeavesEnglishAlone()
    {
        Assert.Equal("Leave it", Loc.T("Leave it"));
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.French;
        try
        {
            Assert.Equal("<b>Laisser</b>", Loc.T("<b>Leave it</b>"));
            Assert.Equal("Poches 3 → 5", Loc.T("Pockets 3 → 5"));
            // A line the mod's table lacks comes in the game's own wording.
            Assert.Equal("Bobine de corde", Loc.T("Rope Spool"));

            // The crate screen's button and key hint, as drawn.
            var me = game.NewRun();
            var crate = Luggage.ALL_LUGGAGE.First(l => l.displayName == "Luggage");
            me.WarpPlayerRPC(crate.transform.position + Vector3.back, false);
            crate.Interact_CastFinished(me);
            Engine.Frame();
            Assert.Contains("PRENDRE", Hands.Texts());
            // The hint keeps its color tags and spacing; only the words and the key names change.
            Assert.Contains("<color=#FBEBC4>1-3</color>  Choisir        <color=#FBEBC4>ENTRÉE</color>  Prendre        <color=#FBEBC4>ÉCHAP</color>  Laisser", Hands.Texts());
            GameFixture.Tap(Key.Backspace);
            Engine.Run(0.6f);
        }
        finally { LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English; }
    }
}
