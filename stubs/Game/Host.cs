// Stand-in for the game's start and its scenes (global namespace): the title screen and its logo,
// the airport and a mountain level with its sections, campfires, crates, statues, day and night,
// the HUD and the Scoutmaster. The host (example/ and the tests) boots the game, loads scenes and
// spawns scouts through these calls, as the real game and its players would.
using System;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Game
{
    private static readonly Biome.BiomeType[] Biomes =
    {
        Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Alpine, Biome.BiomeType.Caldera,
        Biome.BiomeType.KilnIntro, Biome.BiomeType.Volcano, Biome.BiomeType.Caldera,
    };
    // Level_1: the Mesa and the Gloom stand where Level_0 has the Alpine and the Caldera.
    private static readonly Biome.BiomeType[] MesaGloomBiomes =
    {
        Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Mesa, Biome.BiomeType.Gloom,
        Biome.BiomeType.KilnIntro, Biome.BiomeType.Volcano, Biome.BiomeType.Caldera,
    };
    private static readonly SpawnPool[] Pools =
    {
        SpawnPool.LuggageBeach, SpawnPool.LuggageJungle, SpawnPool.LuggageTundra, SpawnPool.LuggageCaldera,
        SpawnPool.LuggageCaldera, SpawnPool.LuggageClimber, SpawnPool.LuggageClimber,
    };
    private static readonly string[] Amulets = { "AmuletAmbition", "AmuletGenerosity", "AmuletInitiative", "AmuletTenacity" };

    /// <summary>Each section is this far on from the last.</summary>
    public const float SectionLength = 200f;

    /// <summary>Sets BepInEx's folder, loads the game's data and goes online in a room of one.</summary>
    public static void Boot(string bepInExRoot)
    {
        Paths.BepInExRootPath = bepInExRoot;
        GameData.Load();
        SceneManager.Builder = Build;
        PhotonNetwork.LocalPlayer.NickName = "Scout";
        PhotonNetwork.OfflineMode = true;
    }

    // The level the squad is playing and its run, which a scout who dropped out comes back to.
    private static (string Level, Guid Run) running;

    /// <summary>The local scout joins the scene: body, inventory and the game's spawn call.</summary>
    public static Character SpawnLocal(string name = "Scout") => Spawn(name, nameof(CharacterSpawner.RPC_NewPlayerSpawn));

    private static Character Spawn(string name, string spawnRpc)
    {
        var at = SpawnPoint();
        var c = Character.Spawn(name, at, true, PhotonNetwork.LocalPlayer.ActorNumber);
        Player.localPlayer = Inventory(c);
        Character.observedCharacter = c;
        UnityEngine.Object.FindFirstObjectByType<CharacterSpawner>()?.photonView.RPC(spawnRpc, RpcTarget.All);
        if (RunManager.Instance != null) running = (SceneManager.GetActiveScene().name, RunManager.Instance.RunId);
        return c;
    }

    /// <summary>A scout who dropped out (to the title, or joining late) comes back to the running game: back in the room, the level loads under the run's id, and the game spawns them as a returning scout.</summary>
    public static Character Rejoin()
    {
        var run = running;
        PhotonNetwork.ReconnectAndRejoin();
        SceneManager.LoadScene(run.Level);
        RunManager.Instance.RunId = run.Run;
        return Spawn("Scout", nameof(CharacterSpawner.RPC_ReconnectingPlayerSpawn));
    }

    /// <summary>Another scout joins the room and the scene (played from their own machine, not simulated here).</summary>
    public static Character AddScout(string nickName, Vector3? at = null)
    {
        var p = PhotonNetwork.CurrentRoom.AddPlayer(nickName);
        var c = Character.Spawn(nickName, at ?? SpawnPoint() + Vector3.right * 2f, false, p.ActorNumber);
        Inventory(c);
        return c;
    }

    /// <summary>The game continues its saved run: the level loads under the saved run's id, the game restores the map and players from its save, and the local scout spawns.</summary>
    public static Character Continue()
    {
        SceneManager.LoadScene("Level_0");
        RunManager.Instance.RunId = Guid.Parse(Quicksave.SavedRunId);
        Quicksave.PopulateMapAndPlayerStates();
        return SpawnLocal();
    }

    /// <summary>The squad reaches a section of the map: it becomes the current one and the local scout stands at its start.</summary>
    public static void Reach(Segment segment)
    {
        var map = MapHandler.Instance;
        map.GoToSegment(segment);
        Character.localCharacter?.WarpPlayerRPC(map.segments[(int)segment].reconnectSpawnPos.position, false);
    }

    private static Player Inventory(Character c)
    {
        var player = c.gameObject.AddComponent<Player>();
        player.character = c;
        c.player = player;
        return player;
    }

    private static Vector3 SpawnPoint()
    {
        var map = MapHandler.Instance;
        var spawn = map != null && map.segments.Length > 0 ? map.segments[map.currentSegment].reconnectSpawnPos : null;
        return spawn != null ? spawn.position : Vector3.zero;
    }

    private static T Make<T>(string name, Vector3 at = default, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = at;
        return go.AddComponent<T>();
    }

    private static void Build(string scene)
    {
        var camera = Make<Camera>("Main Camera", new Vector3(0f, 2f, -5f));
        camera.tag = "MainCamera";
        camera.gameObject.AddComponent<MainCamera>();
        Make<AudioListener>("Listener", default, camera.transform);
        var sun = Make<Light>("Sun", new Vector3(0f, 100f, 0f));
        sun.type = LightType.Directional;
        RenderSettings.sun = sun;
        if (scene == "Title")
        {
            // The title's logo: a blank placeholder picture.
            var logo = GUIManager.Rect(Make<Canvas>("Menu").transform, "Logo");
            logo.sizeDelta = new Vector2(512f, 256f);
            logo.gameObject.AddComponent<UnityEngine.UI.Image>().sprite =
                Sprite.Create(new Texture2D(512, 256) { name = "Logo" }, new Rect(0f, 0f, 512f, 256f), new Vector2(0.5f, 0.5f));
            return;
        }

        var utils = Make<GameUtils>("GameUtils");
        utils.gameObject.AddComponent<PhotonView>();
        utils.m_inAirport = scene == "Airport";
        Make<GamefeelHandler>("Gamefeel");
        var gui = GUIManager.Build();
        Make<VersionString>("Version", default, gui.transform).gameObject.AddComponent<TMPro.TextMeshProUGUI>().text = Application.version;
        if (scene == "Airport")
        {
            BoardingPass.Build(gui.transform);
            Finish();
            return;
        }

        var dnm = Make<DayNightManager>("DayNight");
        dnm.gameObject.AddComponent<PhotonView>();
        // The sun and the moon hang under the earth, which the cycle turns.
        dnm.earth = new GameObject("Earth").transform;
        dnm.earth.SetParent(dnm.transform, false);
        sun.transform.SetParent(dnm.earth, false);
        dnm.sun = sun;
        dnm.moon = Make<Light>("Moon", new Vector3(0f, 100f, 0f), dnm.earth);
        dnm.lensFlare = Make<UnityEngine.Rendering.LensFlareComponentSRP>("Flare", default, dnm.transform);
        dnm.lensFlare.lensFlareData = ScriptableObject.CreateInstance<UnityEngine.Rendering.LensFlareDataSRP>();
        dnm.lensFlare.lensFlareData.elements = new[] { new UnityEngine.Rendering.LensFlareDataElementSRP() };
        Make<RunManager>("RunManager");
        Make<CharacterSpawner>("CharacterSpawner").gameObject.AddComponent<PhotonView>();
        Make<MountainProgressHandler>("MountainProgress");
        Make<FogSphere>("Fog");
        Make<MushroomZombieSpawner>("ZombieSpawner").mushroomZombiePrefab = Resources.Load<GameObject>("MushroomZombie").GetComponent<MushroomZombie>();

        var map = Make<MapHandler>("Map");
        var biomes = scene == "Level_1" ? MesaGloomBiomes : Biomes;
        map.segments = Enumerable.Range(0, biomes.Length).Select(i => Section(map.transform, i, biomes[i])).ToArray();
        Make<PeakSequence>("Peak", new Vector3(0f, 0f, SectionLength * (int)Segment.Peak + 150f));

        var scoutmaster = Character.Build("Scoutmaster");
        scoutmaster.transform.position = new Vector3(120f, 0f, 60f);
        scoutmaster.gameObject.AddComponent<Scoutmaster>();
        scoutmaster.gameObject.SetActive(true);
        Finish();
    }

    /// <summary>One section: its ground and biome, spawn, statue, crates and the campfire at its top.</summary>
    private static MapSegment Section(Transform map, int i, Biome.BiomeType biome)
    {
        float z = i * SectionLength;
        var parent = new GameObject("Segment " + (Segment)(byte)i);
        parent.transform.SetParent(map, false);
        parent.transform.position = new Vector3(0f, 0f, z);
        Make<Biome>("Biome", new Vector3(0f, 0f, z), parent.transform).biomeType = biome;
        var spawn = new GameObject("Spawn").transform;
        spawn.SetParent(parent.transform, false);
        spawn.position = new Vector3(0f, 0f, z + 5f);

        var statue = Make<PropSpawner_AmuletStatues>("Statue", new Vector3(10f, 0f, z + 60f), parent.transform);
        var amulet = Resources.Load<GameObject>(Amulets[i % Amulets.Length]).GetComponent<Item>();
        var piece = Make<FakeItem>("Amulet", statue.transform.position + Vector3.up, statue.transform);
        piece.realItemPrefab = amulet;
        // The statue's piece: a blank mesh in its amulet's look.
        piece.gameObject.AddComponent<MeshFilter>().mesh = new Mesh { name = "Amulet" };
        piece.gameObject.AddComponent<MeshRenderer>().sharedMaterials = amulet.GetComponent<Renderer>().sharedMaterials;

        Crate<Luggage>(parent.transform, "Luggage", new Vector3(-6f, 0f, z + 20f), Pools[i], 3);
        Crate<Luggage>(parent.transform, "Big Luggage", new Vector3(6f, 0f, z + 40f), Pools[i], 4);
        if (i == 1) Crate<Luggage>(parent.transform, "Ancient Luggage", new Vector3(0f, 0f, z + 80f), SpawnPool.LuggageAncient | Pools[i], 3).curse = 0.1f;
        if (i == 2) Crate<RespawnChest>(parent.transform, "Revive Statue", new Vector3(0f, 0f, z + 100f), SpawnPool.LuggageClimber, 2);
        if (i == 1) Crate<Luggage>(parent.transform, "Explorer's Luggage", new Vector3(-12f, 0f, z + 120f), Pools[i], 3);
        if (i == 2)
        {
            // The clown's crate is rigged: opening it lets out a sleep gas that makes scouts near it drowsy.
            var clown = Crate<Luggage>(parent.transform, "Clown Luggage", new Vector3(12f, 0f, z + 120f), Pools[i], 3);
            var gas = new GameObject("SleepGas");
            gas.SetActive(false);
            gas.transform.SetParent(clown.transform, false);
            gas.AddComponent<ParticleSystem>();
            var field = gas.AddComponent<StatusField>();
            field.statusType = CharacterAfflictions.STATUSTYPE.Drowsy;
            field.statusAmountPerSecond = 0.05f;
            clown.activateOnOpen = gas;
        }

        var top = new GameObject("Campfire " + i);
        top.transform.SetParent(parent.transform, false);
        top.transform.position = new Vector3(0f, 0f, z + SectionLength - 10f);
        var fire = Make<Campfire>("Campfire", top.transform.position, top.transform);
        fire.gameObject.AddComponent<PhotonView>();
        fire.moraleBoost = new[] { GameData.Sfx("Au_Campfire_Morale") };
        return new MapSegment { biome = biome, segmentParent = parent, segmentCampfire = top, reconnectSpawnPos = spawn };
    }

    private static T Crate<T>(Transform parent, string name, Vector3 at, SpawnPool pool, int spots) where T : Luggage
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        go.AddComponent<Animator>();
        var crate = go.AddComponent<T>();
        crate.displayName = name;
        crate.spawnPool = pool;
        crate.anim = go.GetComponent<Animator>();
        for (int s = 0; s < spots; s++)
        {
            var spot = new GameObject("Spot " + s).transform;
            spot.SetParent(go.transform, false);
            spot.localPosition = new Vector3(s - spots / 2f, 1f, 1f);
            crate.spawnSpots.Add(spot);
        }
        go.SetActive(true);
        return crate;
    }

    /// <summary>A loaded scene's objects have their network views, as the game's scenes do.</summary>
    private static void Finish()
    {
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects()) PhotonNetwork.AllocateSceneViews(root);
    }
}
