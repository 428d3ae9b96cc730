/*
 * Checks the host's warning about scouts who joined without the mod. A scout counts as having the
 * mod when it publishes a "prl.build" custom property in Photon. Ana publishes none and is named
 * in the popup; Bo publishes one and is not. Enter closes the popup.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class ModlessTests
{
    private readonly GameFixture game;
    public ModlessTests(GameFixture game) { this.game = game; }

    [Fact]
    public void TheHostIsToldWhichScoutsJoinedWithoutTheModAndOkClosesIt()
    {
        game.NewRun();
        var room = PhotonNetwork.CurrentRoom;
        Game.AddScout("Ana");
        var bo = room.GetPlayer(Game.AddScout("Bo").photonView.OwnerActorNr);
        bo.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["prl.build"] = "1.1.5" });
        // A scout is looked at every 2 seconds, and warned about after 15.
        Engine.Run(20f);
        Assert.True(ModlessPopup.IsOpen);
        // Single throws unless exactly one text contains the warning sentence.
        var body = Hands.Texts().Single(t => t.Contains("isn't running Rogue Climb"));
        Assert.Contains("Ana", body);
        Assert.DoesNotContain("Bo", body);

        GameFixture.Tap(UnityEngine.InputSystem.Key.Enter);
        Engine.Run(0.5f);
        Assert.False(ModlessPopup.IsOpen);
    }
}
