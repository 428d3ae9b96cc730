using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeakRoguelike.Tests;

[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>
/// One game for the whole run: the stand-in host booted and the plug-in loaded once, the way
/// BepInEx loads it. Each test starts a fresh run through the airport.
/// </summary>
public sealed class GameFixture : ILogListener
{
    private readonly List<string> lines = new();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "RogueClimb-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");

    public GameFixture()
    {
        BepInEx.Logging.Logger.Listeners.Add(this);
        Game.Boot(Root);
        var chainloader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(chainloader);
        chainloader.AddComponent<Plugin>();
    }

    public void LogEvent(object sender, LogEventArgs e) { lock (lines) lines.Add(e.Data?.ToString() ?? ""); }
    public void Dispose() { }

    public string[] Log { get { lock (lines) return lines.ToArray(); } }
    public int Mark => Log.Length;
    public IEnumerable<string> Since(int mark) => Log.Skip(mark);

    /// <summary>A new run: back to the airport, then a level with the local scout in it.</summary>
    public Character NewRun(string level = "Level_0")
    {
        // Every run draws the same dice, whichever tests ran before it.
        UnityEngine.Random.InitState(1);
        foreach (var p in PhotonNetwork.PlayerListOthers) PhotonNetwork.CurrentRoom.RemovePlayer(p);
        Keyboard.ReleaseAll();
        SceneManager.LoadScene("Airport");
        Game.SpawnLocal();
        // Long enough for the airport's every-3-seconds clear-out of the last run's room keys.
        Engine.Run(3.5f);
        SceneManager.LoadScene(level);
        var me = Game.SpawnLocal();
        Engine.Run(1f);
        Engine.Errors.Clear();
        return me;
    }

    public static UnityEngine.InputSystem.Keyboard Keyboard => UnityEngine.InputSystem.Keyboard.current;

    /// <summary>Presses a key for one frame.</summary>
    public static void Tap(UnityEngine.InputSystem.Key key)
    {
        Keyboard.Press(key);
        Engine.Frame();
        Keyboard.Release(key);
    }
}
