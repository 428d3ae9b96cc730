/*
 * Tests of curios. Picking a curio up on the Shore offers it as the starting relic, and Enter
 * binds it. The tests then check the effect of the bound curio: the compass shows the distance to
 * a crate, and with the frisbee a thrown item knocks back the scout it hits.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakRoguelike.Tests;

[Collection("Game")]
public class CurioTests
{
    private readonly GameFixture game;
    public CurioTests(GameFixture game) { this.game = game; }

    /// <summary>A new run: the scout picks a curio up on the Shore, which offers it as the starting relic.</summary>
    private Character Pick(string curio)
    {
        var me = game.NewRun();
        // The curio is spawned one metre ahead of the scout as a room item. The frames around the
        // interaction let it appear and let the pickup take effect.
        var item = PhotonNetwork.InstantiateItemRoom(curio, me.Center + Vector3.forward, Quaternion.identity).GetComponent<Item>();
        Engine.Frame();
        item.Interact(me);
        Engine.Frame();
        return me;
    }

    [Fact]
    public void ACompassPickedOnTheShoreBindsAsTheStartingRelicAndMarksTheNearestCrate()
    {
        Pick("Compass");
        Assert.Contains("STARTING RELIC", Hands.Texts());
        // Enter accepts the starting relic offer. One and a half seconds let the binding finish
        // before CurioRelics.Mine is read.
        GameFixture.Tap(Key.Enter);
        Engine.Run(1.5f);
        Assert.Equal(Curio.Compass, CurioRelics.Mine);
        // The crate marker reads as the word Crate followed by a distance in metres.
        Assert.Contains(Hands.Texts(), t => t.StartsWith("Crate ") && t.EndsWith("m"));
    }

    [Fact]
    public void WithTheFrisbeeBoundAThrownItemKnocksBackTheScoutItHits()
    {
        var me = Pick("Frisbee");
        GameFixture.Tap(Key.Enter);
        Engine.Run(1.5f);
        Assert.Equal(Curio.Frisbee, CurioRelics.Mine);

        // Ana stands three metres ahead, in the path of the throw, and her z is recorded
        // beforehand.
        var ana = Game.AddScout("Ana", me.transform.position + Vector3.forward * 3f);
        float stood = ana.Center.z;
        // A red berry is thrown along +z from the scout's hands toward Ana.
        Hands.Hold(me, "RedBerry").Throw(me, new Vector3(0f, 0f, 12f));
        Engine.Run(0.5f);
        // The hit must knock Ana down and push her more than a metre farther along z.
        Assert.True(ana.data.fallSeconds > 0f);
        Assert.True(ana.Center.z > stood + 1f);
    }
}
