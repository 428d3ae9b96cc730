/*
 * Checks several run features, one per test. The ticket's run settings grid on the airport
 * boarding pass, and how it follows the host. A piton that fires its placer's movement relic. A
 * dropped amulet. The lights-out prank. The blood tornado's tint and sand variant. The single item
 * database dump. Value reads a settings row's "Value" text and throws if the row is missing. Tests
 * that change the master client or config put them back, because the fixture is shared.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PeakRoguelike.Tests;

/// <summary>The airport ticket, tool relics, death drops, the lights-out prank, tornado tints and the item dump.</summary>
[Collection("Game")]
public class RunPartsTests
{
    private readonly GameFixture game;
    public RunPartsTests(GameFixture game) { this.game = game; }

    private static string Value(Transform grid, string row) => grid.Find(row).Find("Value").GetComponent<TMPro.TMP_Text>().text;

    [Fact]
    public void TicketSettingsFollowTheHostAndReachTheOtherScouts()
    {
        game.NewRun();
        SceneManager.LoadScene("Airport");
        Game.SpawnLocal();
        // FindObjectsInactive.Include is needed because the boarding pass is found while it may be
        // inactive.
        var bp = Object.FindObjectsByType<BoardingPass>(FindObjectsInactive.Include, FindObjectsSortMode.None).First();
        bp.OnOpen();
        var grid = bp.ascentDesc.transform.parent.Find("PEAK Roguelike - Run settings");
        Assert.Equal(new[] { "Relic order", "Blood moons", "Crates", "Relics", "Harsh suns" },
            grid.Cast<Transform>().Where(t => t.Find("Value") != null).Select(t => t.name).ToArray());
        Assert.Equal("Relay", Value(grid, "Blood moons"));
        Assert.Equal("Shared", Value(grid, "Crates"));

        // The Crates row's last button changes the value; it must set the local config and update
        // the row's label.
        Hands.Click(grid.Find("Crates").GetComponentsInChildren<Button>().Last());
        Assert.True(ModConfig.CratesFirstCome.Value);
        Assert.Equal("First come", Value(grid, "Crates"));

        // A scout whose host is someone else reads the host's ticket from the room, not their config.
        var room = PhotonNetwork.CurrentRoom;
        var host = room.AddPlayer("Host");
        room.SetMasterClient(host);
        try
        {
            // The local config is now false, but Tickets must go on reading true from the room,
            // where this scout's earlier edit was published.
            ModConfig.CratesFirstCome.Value = false;
            Assert.True(Tickets.CratesFirstCome);
            Assert.False(Tickets.StackedMoons);
            // Toggling as a non-host still writes this scout's own config.
            Tickets.ToggleMoons();
            Assert.True(ModConfig.BmRelay.Value);
            Engine.Run(0.6f);
            // Within 0.6 seconds the non-host's controls are hidden: the Crates button's parent is
            // inactive.
            Assert.False(grid.Find("Crates").GetComponentInChildren<Button>(true).transform.parent.gameObject.activeSelf);
        }
        finally { room.SetMasterClient(PhotonNetwork.LocalPlayer); room.RemovePlayer(host); }
        // The host's own edit reaches the room within half a second.
        Engine.Run(0.6f);
        // With the master client restored, the false CratesFirstCome set above must reach
        // "prl.tk", so the bit tested with & 2 is clear.
        Assert.Equal(0, (int)room.CustomProperties["prl.tk"] & 2);
    }

    [Fact]
    public void PlacingAPitonAndMountingItFiresThePlacersMovementRelic()
    {
        var me = game.NewRun();
        RunState.SetRelic(RelicGem.Tenacity, RelicTrigger.Movement);
        var piton = Hands.Hold(me, "ClimbingSpike");
        me.refs.items.StartClimbingSpike();
        // The extra 0.2 seconds past the spike's use time let the handle be placed.
        Engine.Run(piton.usingTimePrimary + 0.2f);
        var handle = Object.FindFirstObjectByType<ClimbHandle>();
        Assert.NotNull(handle);
        // The relic must not have fired on placing, only on mounting.
        Assert.False(me.data.isInvincible);

        handle.Hang(me);
        Engine.Frame();
        Assert.True(me.data.isInvincible);
        // Glass equal to one GlassPerTrigger shows the relic fired exactly once.
        Assert.Equal(ModConfig.GlassPerTrigger.Value, me.data.petrifyAmount);
    }

    [Fact]
    public void ADeadScoutLeavesTheirRelicsAmuletAndPickingItUpBindsItAgain()
    {
        var me = game.NewRun();
        RunState.SetRelic(RelicGem.Ambition, RelicTrigger.Food);
        me.RPCA_Die(me.Center);
        Engine.Run(1f);
        // Single requires exactly one Ambition amulet on the ground.
        var amulet = Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
            .Single(i => i.itemState == ItemState.Ground && Items.AmuletGem(i) == RelicGem.Ambition);
        Assert.True(Vector3.Distance(amulet.Center(), me.Center) < 2f);
        // While the amulet lies on the ground, the relic counts as shared.
        Assert.True(RunState.IsShared(RelicGem.Ambition));

        me.RPCA_Revive(false);
        amulet.Interact(me);
        Engine.Run(1f);
        Assert.False(RunState.IsShared(RelicGem.Ambition));
        Assert.Equal(RelicTrigger.Food, RunState.Relics[RelicGem.Ambition]);
        // Picking the amulet up binds the relic again with its Food trigger and leaves every
        // pocket empty.
        Assert.DoesNotContain(me.player.itemSlots, s => !s.IsEmpty());
    }

    [Fact]
    public void LightsOutDarkensTheScreenTogglesTheFlashlightAndEnds()
    {
        var me = game.NewRun();
        var sun = DayNightManager.instance.sun;
        BingBongPranks.DevPlay("LightsOut");
        Engine.Frame();
        Assert.Equal(0f, sun.intensity);
        Assert.Equal(0f, Shader.GetGlobalFloat("_AmbienceStrength"));

        GameFixture.Tap(ModConfig.FlashlightKey.Value);
        // Single requires that the flashlight key added exactly one Light under the scout.
        var torch = me.GetComponentsInChildren<Light>().Single();
        Assert.True(torch.enabled);
        GameFixture.Tap(ModConfig.FlashlightKey.Value);
        Assert.False(torch.enabled);

        // The wait is at least five seconds, or the dark length if that is longer, plus half a
        // second.
        Engine.Run(Mathf.Max(5f, ModConfig.BingBongDarkSeconds.Value) + 0.5f);
        Assert.False(LightsOut.Active);
        Assert.True(sun.intensity > 0f);
        Assert.True(Shader.GetGlobalFloat("_AmbienceStrength") > 0.5f);
        // The flashlight light is removed once the prank ends.
        Assert.Empty(me.GetComponentsInChildren<Light>());
    }

    [Fact]
    public void ABloodTornadoOnSnowIsRecolouredOnItsOwnMaterials()
    {
        game.NewRun();
        Game.Reach(Segment.Alpine);
        Engine.Frame();
        BloodTornado.Spawn(30f, true);
        Engine.Frame();
        var tornado = Object.FindFirstObjectByType<Tornado>().GetComponent<MeshRenderer>();
        var prefab = Resources.Load<GameObject>("Tornado").GetComponent<MeshRenderer>().sharedMaterial;
        // The tornado carries its own material instance, so tinting it leaves the prefab's shared
        // material white.
        Assert.NotSame(prefab, tornado.sharedMaterial);
        Assert.Equal(Color.white, prefab.GetColor("_Tint"));
        // On snow the tint must lean blue: its blue channel is above its red.
        Assert.True(tornado.sharedMaterial.GetColor("_Tint").b > tornado.sharedMaterial.GetColor("_Tint").r);
    }

    [Fact]
    public void ABloodTornadoOnTheMesaComesAsSand()
    {
        // "Level_1" is the map name whose tornado must come as sand, per this test's name.
        game.NewRun("Level_1");
        Game.Reach(Segment.Alpine);
        Engine.Frame();
        BloodTornado.Spawn(30f, true);
        Engine.Frame();
        Assert.Contains(game.Log, l => l.StartsWith("Blood moon tornado (Sand,"));
    }

    [Fact]
    public void ItemDumpLogsTheDatabaseOnce()
    {
        game.NewRun();
        var dump = game.Log.Where(l => l.StartsWith("Item database:")).ToList();
        // Single shows the dump was logged once, even though the shared fixture starts a run for
        // every test.
        Assert.Single(dump);
        Assert.Contains("RopeSpool #1 (Rope)", dump[0]);
    }
}
