// Stand-in for the game's data (global namespace): the item database with the items the plug-in
// looks up (by role, component and prefab name), their loot pools, and the other prefabs the game
// spawns by name (tied balloons, tornadoes, zombies, placed ropes and pitons); the game's text table
// with the items' names in English and French, its badges with blank pictures, and its sounds as
// silent placeholder clips.
using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Builds the item database once, registering it and every prefab, clip and badge with Resources
/// while Engine.MakingAssets is raised. Prefabs() runs before Items(), because the items look up
/// the rope, anchor, piton, cannon, stove and flare prefabs by name. Each item gets the next ID
/// counting from 1, a box-collider body on the Item layer, its action components, an ItemCooking
/// when it is tagged as food, loot pools and rarity, and an English and French name row in
/// LocalizedText.mainTable. Sounds are silent mono clips at 44100 Hz, cached by name in Sfx.
/// </summary>
public static class GameData
{
    private const SpawnPool Crates = SpawnPool.LuggageBeach | SpawnPool.LuggageJungle | SpawnPool.LuggageTundra
        | SpawnPool.LuggageCaldera | SpawnPool.LuggageMesa | SpawnPool.LuggageRoots | SpawnPool.LuggageAlpine | SpawnPool.LuggageClimber;
    private static ItemDatabase database;
    private static ushort nextId;

    /// <summary>Builds every prefab once; the database and the prefabs live as assets.</summary>
    public static ItemDatabase Load()
    {
        if (database != null) return database;
        Engine.MakingAssets++;
        try
        {
            database = ScriptableObject.CreateInstance<ItemDatabase>();
            database.name = "ItemDatabase";
            Resources.Register(database);
            Prefabs();
            Items();
        }
        finally { Engine.MakingAssets--; }
        return database;
    }

    private static GameObject Prefab(string name, params Type[] parts)
    {
        var go = new GameObject(name, parts);
        var mat = new Material(Shader.Find("Standard")) { name = name };
        mat.SetColor("_Tint", Color.white);
        go.AddComponent<MeshFilter>().mesh = new Mesh { name = name };
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        Resources.Register(go);
        return go;
    }

    // The game's sounds are silent placeholder clips under the game's names.
    private static AudioClip Clip(string name, float seconds)
    {
        var clip = AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
        Resources.Register(clip);
        return clip;
    }

    private static readonly Dictionary<string, SFX_Instance> sounds = new Dictionary<string, SFX_Instance>();

    /// <summary>One of the game's sound effects, made once.</summary>
    public static SFX_Instance Sfx(string name)
    {
        if (sounds.TryGetValue(name, out var sfx)) return sfx;
        sfx = ScriptableObject.CreateInstance<SFX_Instance>();
        sfx.name = name;
        sfx.clips = new[] { Clip(name, 1f) };
        return sounds[name] = sfx;
    }

    private static void Prefabs()
    {
        var tied = Prefab("TiedBalloon", typeof(PhotonView), typeof(TiedBalloon));
        tied.GetComponent<TiedBalloon>().balloonRenderer = tied.GetComponent<MeshRenderer>();
        tied.GetComponent<TiedBalloon>().lr = tied.AddComponent<LineRenderer>();
        var tornado = Prefab("Tornado", typeof(PhotonView), typeof(Tornado));
        var swirl = new GameObject("Swirl");
        swirl.transform.SetParent(tornado.transform, false);
        swirl.AddComponent<ParticleSystem>();
        swirl.AddComponent<ParticleSystemRenderer>();
        var zombie = Character.Build("Mushroom Zombie");
        zombie.gameObject.name = "MushroomZombie";
        zombie.gameObject.AddComponent<MushroomZombie>();
        Resources.Register(zombie.gameObject);
        var rope = Prefab("Rope", typeof(PhotonView), typeof(Rope));
        var handle = Prefab("ClimbingSpikeHammered", typeof(PhotonView), typeof(ClimbHandle));
        Prefab("ScoutCannonPlaced", typeof(PhotonView), typeof(ScoutCannon));
        // A set-up stove is a lit campfire that cooks.
        Prefab("PortableStovePlaced", typeof(PhotonView), typeof(Campfire)).GetComponent<Campfire>().state = Campfire.FireState.Lit;
        Prefab("FlareSmoke", typeof(ParticleSystem));
        Prefab("RopeAnchorWithRope");
        Prefab("RopeAnchorWithRopeAnti");
        // The loading screen's plane, whose longest clip is its engine.
        var plane = Prefab("LoadingScreenPlane", typeof(LoadingScreen));
        var engine = new GameObject("Engine", typeof(AudioSource));
        engine.transform.SetParent(plane.transform, false);
        engine.GetComponent<AudioSource>().clip = Clip("Au_Airplane_Engine", 20f);
        var loading = ScriptableObject.CreateInstance<LoadingScreenHandler>();
        loading.loadingScreenPrefabPlane = plane.GetComponent<LoadingScreen>();
        Resources.Register(loading);
        // The rock impacts and debris whooshes that the game loads.
        foreach (var name in new[] { "Au_Explosion_Deep", "Au_explosionRock1", "Au_ExplosionLayer1", "Au_Destroy_Stone2_1",
                     "Au_Destroy_Stone2_2", "rocket BOOM", "Au_Passby_Debris1", "Au_Passby_Debris3" }) Clip(name, 2f);
        Prefab("ShittyPiton", typeof(ShittyPiton)).GetComponent<ShittyPiton>().crack = Prefab("PitonCrack");
        // The badges the game awards, by achievement, each with a blank picture.
        Prefab("BadgeManager", typeof(BadgeManager)).GetComponent<BadgeManager>().badgeData =
            new[] { 6, 8, 9, 10, 11, 13, 15, 16, 17, 18, 19, 22, 24, 27, 30, 41, 42, 45, 46, 49, 50, 52, 56, 57, 62, 66 }.Select(a =>
            {
                var badge = ScriptableObject.CreateInstance<BadgeData>();
                badge.linkedAchievement = (ACHIEVEMENTTYPE)a;
                badge.icon = new Texture2D(8, 8) { name = "Badge " + a };
                return badge;
            }).ToArray();
    }

    private static Item Add(string prefab, string ui, Action<GameObject> parts, SpawnPool pools = 0,
        Rarity rarity = Rarity.Common, int uses = -1, Item.ItemTags tags = Item.ItemTags.None, Type kind = null)
    {
        var go = Prefab(prefab, typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider));
        go.layer = LayerMask.NameToLayer("Item");
        var item = (Item)go.AddComponent(kind ?? typeof(Item));
        item.itemID = ++nextId;
        item.UIData.itemName = ui;
        item.UIData.icon = new Texture2D(64, 64) { name = prefab };
        item.totalUses = uses;
        item.itemTags = tags;
        parts?.Invoke(go);
        // Food cooks over a fire.
        if ((tags & Item.ItemTags.Food) != 0) go.AddComponent<ItemCooking>();
        var loot = go.AddComponent<LootData>();
        loot.spawnLocations = pools;
        loot.Rarity = rarity;
        database.itemLookup[item.itemID] = item;
        LocalizedText.mainTable["NAME_" + prefab.ToUpperInvariant()] = new List<string> { ui, French[prefab] };
        return item;
    }

    // The items' names in French, as the game's text table holds them.
    private static readonly Dictionary<string, string> French = new Dictionary<string, string>
    {
        ["RopeSpool"] = "Bobine de corde", ["AntiRopeSpool"] = "Bobine d'anti-corde", ["RopeShooter"] = "Canon à corde",
        ["RopeShooterAnti"] = "Canon à anti-corde", ["ClimbingSpike"] = "Piton", ["Glider"] = "Planeur", ["Balloon"] = "Ballon",
        ["BalloonBunch"] = "Grappe de ballons", ["Bandage"] = "Bandage", ["FirstAidKit"] = "Trousse de secours",
        ["SportsDrink"] = "Boisson isotonique", ["EnergyDrink"] = "Boisson énergisante", ["TrailMix"] = "Mélange du randonneur",
        ["Granola"] = "Barre de céréales", ["AirlineFood"] = "Plateau-repas", ["Lantern"] = "Lanterne",
        ["Lantern_Faerie"] = "Lanterne féerique", ["Antidote"] = "Antidote", ["CureAll"] = "Panacée", ["Jetpack"] = "Jetpack",
        ["ScoutEffigy"] = "Effigie de scout", ["PandorasBox"] = "Boîte à repas de Pandore", ["Lollipop"] = "Grosse sucette",
        ["FortifiedMilk"] = "Lait enrichi", ["ChainShooter"] = "Lance-chaîne", ["RescueHook"] = "Griffe de secours",
        ["Antigrav"] = "Bazooka anti-gravité", ["Candle"] = "Bougie", ["ScoutCannonItem"] = "Canon à scout",
        ["BookOfBones"] = "Livre des os", ["CursedSkull"] = "Crâne maudit", ["RitualDagger"] = "Dague rituelle",
        ["Napberry"] = "Baie-sieste", ["RedBerry"] = "Baie rouge", ["Flare"] = "Fusée éclairante", ["Backpack"] = "Sac à dos",
        ["Fannypack"] = "Banane", ["Sunscreen"] = "Crème solaire", ["ShelfShroom"] = "Champignon-étagère",
        ["CloudFungus"] = "Champignon-nuage", ["Parasol"] = "Ombrelle", ["PortableStove"] = "Réchaud portatif",
        ["ScoutCookies"] = "Biscuits de scout", ["AmuletTenacity"] = "Amulette de ténacité",
        ["AmuletGenerosity"] = "Amulette de générosité", ["AmuletInitiative"] = "Amulette d'initiative",
        ["AmuletAmbition"] = "Amulette d'ambition", ["ScoutsHonor"] = "Honneur du scout", ["Bugle"] = "Clairon",
        ["Binoculars"] = "Jumelles", ["Compass"] = "Boussole", ["Frisbee"] = "Frisbee", ["BingBong"] = "Bing Bong",
    };

    private static readonly CharacterAfflictions.STATUSTYPE[] CureAllCures =
    {
        CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Poison,
        CharacterAfflictions.STATUSTYPE.Crab, CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Hot,
        CharacterAfflictions.STATUSTYPE.Spores, CharacterAfflictions.STATUSTYPE.Web,
    };

    private static void Consumable(GameObject go) => go.AddComponent<Action_Consume>();
    private static void Uses(GameObject go) => go.AddComponent<Action_ReduceUses>().consumeOnFullyUsed = true;
    private static void Status(GameObject go, CharacterAfflictions.STATUSTYPE type, float change)
    {
        var a = go.AddComponent<Action_ModifyStatus>();
        a.statusType = type; a.changeAmount = change;
    }
    private static void Hunger(GameObject go, float amount) => go.AddComponent<Action_RestoreHunger>().restorationAmount = amount;
    private static void Affliction(GameObject go, Peak.Afflictions.Affliction a) => go.AddComponent<Action_ApplyAffliction>().affliction = a;

    private static void Items()
    {
        var rope = Resources.Load<GameObject>("Rope");
        Add("RopeSpool", "Rope Spool", g => { var s = g.AddComponent<RopeSpool>(); s.ropePrefab = rope; g.AddComponent<RopeTier>(); }, Crates);
        Add("AntiRopeSpool", "Anti-Rope Spool", g => { var s = g.AddComponent<RopeSpool>(); s.isAntiRope = true; s.ropePrefab = rope; g.AddComponent<RopeTier>(); }, 0, Rarity.Rare);
        Add("RopeShooter", "Rope Cannon", g => g.AddComponent<RopeShooter>().ropeAnchorWithRopePref = Resources.Load<GameObject>("RopeAnchorWithRope"), 0, Rarity.Uncommon, 3);
        Add("RopeShooterAnti", "Anti-Rope Cannon", g => g.AddComponent<RopeShooter>().ropeAnchorWithRopePref = Resources.Load<GameObject>("RopeAnchorWithRopeAnti"), 0, Rarity.Rare, 3);
        Add("ClimbingSpike", "Piton", g => g.AddComponent<ClimbingSpikeComponent>().climbingSpikePrefab = Resources.Load<GameObject>("ClimbingSpikeHammered"), Crates);
        Add("Glider", "Glider", g => g.AddComponent<Glider>(), Crates, Rarity.Uncommon);
        Add("Balloon", "Balloon", g => { g.AddComponent<Action_Balloon>().balloon = g.AddComponent<Balloon>(); Uses(g); }, Crates, Rarity.Common, 1);
        Add("BalloonBunch", "Balloon Bunch", g => { var b = g.AddComponent<Balloon>(); b.isBunch = true; g.AddComponent<Action_Balloon>().balloon = b; Uses(g); }, 0, Rarity.Uncommon, 3);
        Add("Bandage", "Bandage", g => { Status(g, CharacterAfflictions.STATUSTYPE.Injury, -0.25f); Consumable(g); }, Crates);
        Add("FirstAidKit", "First Aid Kit", g => { Status(g, CharacterAfflictions.STATUSTYPE.Injury, -0.7f); Uses(g); }, 0, Rarity.Uncommon, 3);
        Add("SportsDrink", "Sports Drink", g => { g.AddComponent<Action_GiveExtraStamina>().amount = 0.5f; Consumable(g); }, Crates);
        Add("EnergyDrink", "Energy Drink", g => { g.AddComponent<Action_ApplyInfiniteStamina>().buffTime = 8f; Affliction(g, new Affliction_FasterBoi { totalTime = 8f }); Consumable(g); }, 0, Rarity.Uncommon);
        Add("TrailMix", "Trail Mix", g => { Hunger(g, 0.3f); Consumable(g); }, Crates, tags: Item.ItemTags.Food);
        Add("Granola", "Granola Bar", g => { Hunger(g, 0.4f); Consumable(g); }, 0, tags: Item.ItemTags.Food);
        Add("AirlineFood", "Airline Food", g => { Hunger(g, 0.5f); Consumable(g); }, 0, tags: Item.ItemTags.Food);
        Add("Lantern", "Lantern", g => { var l = g.AddComponent<Lantern>(); l.lanternLight = g.AddComponent<Light>(); g.AddComponent<Action_LightLantern>(); g.AddComponent<StatusField>(); g.AddComponent<Peak.GloomSafeZone>(); }, Crates, Rarity.Uncommon);
        Add("Lantern_Faerie", "Faerie Lantern", g => { var l = g.AddComponent<Lantern>(); l.lanternLight = g.AddComponent<Light>(); g.AddComponent<Action_LightLantern>(); g.AddComponent<StatusField>(); g.AddComponent<DispelFogField>(); }, 0, Rarity.Epic);
        Add("Antidote", "Antidote", g => { Status(g, CharacterAfflictions.STATUSTYPE.Poison, -1f); Consumable(g); }, Crates, Rarity.Uncommon);
        // The Cure-All cures each ailment and pulls out the thorns: the same dose whether drunk or splashed.
        Add("CureAll", "Cure-All", g => { foreach (var t in CureAllCures) Status(g, t, -1f); g.AddComponent<Action_AddOrRemoveThorns>().thornCount = -20; g.AddComponent<Breakable>(); Consumable(g); }, 0, Rarity.Epic);
        Add("Jetpack", "Jetpack", g => g.AddComponent<JetpackItem>(), 0, Rarity.Legendary);
        Add("ScoutEffigy", "Scout Effigy", g => g.AddComponent<ScoutEffigy>(), 0, Rarity.Legendary);
        Add("PandorasBox", "Pandora's Lunchbox", g => { Affliction(g, new Affliction_Chaos(0.4f, 0.3f, 0.3f, 0.25f)); Consumable(g); }, 0, Rarity.Epic);
        Add("Lollipop", "Big Lollipop", g => { Affliction(g, new Affliction_InfiniteStamina(15f) { drowsyAffliction = new Affliction_AdjustStatusOverTime { totalTime = 10f, statusType = CharacterAfflictions.STATUSTYPE.Drowsy, statusPerSecond = 0.02f } }); Consumable(g); }, 0, Rarity.Rare, tags: Item.ItemTags.Food);
        Add("FortifiedMilk", "Fortified Milk", g => { Affliction(g, new Affliction_Invincibility { totalTime = 10f, isFromMilk = true }); Consumable(g); }, Crates, Rarity.Rare);
        Add("ChainShooter", "Chain Launcher", g => g.AddComponent<VineShooter>(), 0, Rarity.Rare, 1);
        Add("RescueHook", "Rescue Claw", g => g.AddComponent<RescueHook>(), 0, Rarity.Rare, 3);
        Add("Antigrav", "Anti-Grav Bazooka", g => { g.AddComponent<Peak.Action_Antizooka>(); g.AddComponent<Antigrav>(); }, 0, Rarity.Rare, 3);
        Add("Candle", "Candle", g => g.AddComponent<Candle>(), Crates);
        Add("ScoutCannonItem", "Scout Cannon", g => { g.AddComponent<Action_ConstructableScoutCannonScroll>(); g.AddComponent<Constructable>().constructedPrefab = Resources.Load<GameObject>("ScoutCannonPlaced"); }, Crates, Rarity.Rare);
        Add("BookOfBones", "Book of Bones", g => Consumable(g), Crates, Rarity.Mythic);
        Add("CursedSkull", "Cursed Skull", g => { var vfx = new GameObject("SkullVFX"); vfx.transform.SetParent(g.transform, false); vfx.AddComponent<CursedSkullVFX>(); Consumable(g); }, 0, Rarity.Mythic);
        Add("RitualDagger", "Ritual Dagger", g => g.AddComponent<Peak.RitualDaggerFeedBehavior>(), 0, Rarity.Mythic);
        Add("Napberry", "Napberry", g => { Hunger(g, 0.1f); Status(g, CharacterAfflictions.STATUSTYPE.Drowsy, 0.3f); Consumable(g); }, Crates, tags: Item.ItemTags.Food);
        Add("RedBerry", "Red Berry", g => { Hunger(g, 0.15f); Consumable(g); }, Crates, tags: Item.ItemTags.Food);
        Add("Flare", "Flare", g => g.AddComponent<Flare>().flareVFXPrefab = Resources.Load<GameObject>("FlareSmoke"), Crates);
        Add("Backpack", "Backpack", g => ((Backpack)g.GetComponent<Item>()).backpackType = BackpackSlot.BackpackType.Backpack, Crates, Rarity.Uncommon, kind: typeof(Backpack));
        Add("Fannypack", "Fanny Pack", g => ((Backpack)g.GetComponent<Item>()).backpackType = BackpackSlot.BackpackType.Fannypack, Crates, kind: typeof(Backpack));
        Add("Sunscreen", "Sunscreen", g => { Affliction(g, new Affliction_Sunscreen { totalTime = 60f }); Consumable(g); }, 0);
        Add("ShelfShroom", "Shelf Shroom", g => { g.AddComponent<ShelfShroom>(); Hunger(g, 0.1f); Consumable(g); }, Crates);
        Add("CloudFungus", "Cloud Fungus", g => g.AddComponent<CloudFungus>(), Crates);
        Add("Parasol", "Parasol", g => { g.AddComponent<Parasol>(); g.AddComponent<ItemCooking>(); }, Crates, Rarity.Uncommon);
        Add("PortableStove", "Portable Stove", g => g.AddComponent<Constructable>().constructedPrefab = Resources.Load<GameObject>("PortableStovePlaced"), 0, Rarity.Rare);
        Add("ScoutCookies", "Scout Cookies", g => { Hunger(g, 0.1f); Uses(g); }, 0, uses: 4, tags: Item.ItemTags.Food);
        // The relic amulets and the Scout's Honor come from statues, never from crates.
        Add("AmuletTenacity", "Amulet of Tenacity", g => g.AddComponent<Peak.Action_HealingGem>(), tags: Item.ItemTags.Amulet);
        Add("AmuletGenerosity", "Amulet of Generosity", g => g.AddComponent<Peak.Action_CloneSelectedItem>(), tags: Item.ItemTags.Amulet);
        Add("AmuletInitiative", "Amulet of Initiative", g => g.AddComponent<Peak.Action_SuperJumpAmulet>(), tags: Item.ItemTags.Amulet);
        Add("AmuletAmbition", "Amulet of Ambition", g => Affliction(g, new Affliction_RadiateInfiniteStam()), tags: Item.ItemTags.Amulet);
        Add("ScoutsHonor", "Scout's Honor", g => { g.AddComponent<Peak.ScoutsHonor>(); g.AddComponent<Action_WarpToBiome>().segment = Segment.TheVoid; }, tags: Item.ItemTags.Amulet);
        // The curios on the Shore.
        Add("Bugle", "Bugle", g => g.AddComponent<BugleSFX>());
        Add("Binoculars", "Binoculars", g => g.AddComponent<Actions_Binoculars>());
        Add("Compass", "Compass", g => g.AddComponent<CompassPointer>());
        Add("Frisbee", "Frisbee", g => g.AddComponent<Frisbee>());
        Add("BingBong", "Bing Bong", g => { g.AddComponent<BingBong>(); g.AddComponent<BingBongShieldWhileHolding>(); });
    }
}
