// The host's part, as the game and BepInEx play it: boot the game, load the plug-in the way
// BepInEx does (a GameObject with the plug-in added, so its Awake runs), then the title screen,
// the airport and a level with the local scout in it, running frames and printing the log.
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

var root = Path.Combine(Path.GetTempPath(), "RogueClimb-example", "BepInEx");
BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
Game.Boot(root);

var chainloader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(chainloader);
chainloader.AddComponent<PeakRoguelike.Plugin>();

SceneManager.LoadScene("Title");
Engine.Run(1f);
SceneManager.LoadScene("Airport");
Game.SpawnLocal();
Engine.Run(1f);
SceneManager.LoadScene("Level_0");
Game.SpawnLocal();
Engine.Run(5f);

Console.WriteLine(Engine.Errors.Count == 0
    ? $"Ran {Time.frameCount} frames ({Time.time:0.0}s) without an exception."
    : $"{Engine.Errors.Count} exception(s) during the frames; the first: {Engine.Errors[0]}");
return Engine.Errors.Count == 0 ? 0 : 1;
