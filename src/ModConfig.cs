/*
 * Declares the mod's settings as static BepInEx ConfigEntry fields. Bind ties each field to a
 * section and key of the config file. Once everything is bound, it brings older files up to the
 * current defaults. Bind must run with the plugin's ConfigFile before anything reads a field,
 * because on a first call every field is still null. Each Bind call returns the value already
 * stored under that key if there is one, and otherwise writes the given default. Three stored
 * markers, two yes/no flags and a numbered DefaultsVersion, decide which one-time rewrites of old
 * values still have to run, and each rewrite logs what it changed.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace PeakRoguelike;

/// <summary>
/// A static holder with no state of its own besides the entries. Callers read each setting through
/// the entry's Value property, which returns what was loaded from the file plus any later
/// assignment, including the rewrites at the end of Bind.
/// </summary>
internal static class ModConfig
{
    /// <summary>
    /// Feature switches drawn from many sections (Systems, Xp, Loot, Relics, Curios, Supply,
    /// Rejoin, BugReports, Choices). The fields are grouped by value type, not by section, so a
    /// field's section and key appear only in its Bind call below.
    /// </summary>
    public static ConfigEntry<bool> Leveling, ItemTrees, Fusion, Relics, ConfirmSkip, XpPickupsCount, BugReportOnError, EqualTreeItems, FusionCards, CursedCopies, TintItems, RarityCurve, Blessings, FlareReroll, FlareSupplyDrop, TimedDrops, EmptyHandedPicks, FindCards, DropOnShore, CurioRelics, CurioWakeNotice, FrisbeeHitsScouts, RelicDrops, CampfireKits;
    /// <summary>
    /// Input System Key values. BepInEx writes enum entries to the file by name, so a player
    /// changes a key by typing another Key name in place of the default, such as J or F8.
    /// </summary>
    public static ConfigEntry<Key> FusionKey, StackKey, RelicKey, DevPanelKey, BugReportKey, FlashlightKey;
    /// <summary>
    /// Decides when a statue amulet's relic cards open. It defaults to OnPickup, and step 13 of the
    /// defaults ladder sets it back to OnPickup once for any file below that step.
    /// </summary>
    public static ConfigEntry<AmuletCards> AmuletCardsWhen;
    /// <summary>
    /// Units are mixed here: seconds, metres, multipliers and 0..1 chances. Each entry's unit is
    /// stated only in its description text in Bind. None of these floats is bound with a range, so
    /// a value is loaded exactly as written in the file.
    /// </summary>
    public static ConfigEntry<float> SugarRushSeconds, BugReportLogMinutes, RelicCooldown, RelicVeil, DaggerStackCooldown, GlideLandSeconds, BadgeGlassScale, JetpackFuel, FaerieBoost, ShoreOtherItems, StatueIngredientChance, StatueJackpotChance, AncientJackpotChance, JackpotDarkShare, ReviveDarkChance, MedicineRadius, HolyShieldSeconds, PassOutKitCooldown, AntidoteWeight, BookOfBonesWeight, CookieInjury, AuraRadius, TreePower, BalloonAirControl, BalloonPopJump, AirlineHeal, GranolaHeal, TopKitHunger, BalloonRiseSpeed, FlareBigChance, FlareExplorerChance, FlareClownChance, FlareAncientChance, DropClusterMetres, DropTrappedChance, DropItemCardMinutes, CurioPingSeconds, CurioCrateBoost, FrisbeeForce, BingBongMinSeconds, BingBongMaxSeconds, BingBongHideMin, BingBongHideMax, BingBongDarkSeconds, BingBongBlinkRange, BingBongGiftMaxChance, HuntSeconds;
    /// <summary>
    /// Glass amounts here are on a 0..100 scale and use counts are whole uses. GlassPerTrigger and
    /// MaxPockets are the two the ladder can rewrite, and only when the old default is still
    /// stored.
    /// </summary>
    public static ConfigEntry<int> GlassPerTrigger, ChainLauncherUses, RescueClawUses, AntiGravUses, AntidotePoints, CookieGlass, AirlineGlass, GranolaGlass, TopKitGlass, DropClusterScouts, StoveGlass;
    /// <summary>
    /// These are text because they hold lists or ranges. BalloonFlightSeconds is a comma list of
    /// six per-level seconds, and the four Drop intervals are "min-max" or a single number. Bind
    /// stores them as written and does not check their format.
    /// </summary>
    public static ConfigEntry<string> BalloonFlightSeconds, DropSolo, DropDuo, DropSmall, DropBig;
    /// <summary>
    /// The field and its enum type share the name StatueOrder. Its Bind call names the enum with
    /// its namespace, PeakRoguelike.StatueOrder.Off, which refers to the type without relying on
    /// how the bare name is resolved inside this class.
    /// </summary>
    internal static ConfigEntry<StatueOrder> StatueOrder;
    /// <summary>
    /// Blood moon, badge, Void and sun switches. BmRelay is the relay/stacked choice that step 12
    /// of the ladder forces on for older files.
    /// </summary>
    public static ConfigEntry<bool> BloodMoon, BmDarkRites, BmWarning, BmRelay, BmScoutmaster, BmZombies, BmTornado, BmGlassMeteors, BmMeteors, BmMusicLoop, BmRelayTornadoFromBase, BadgeRelics, VoidMoons, Suns, SunFlareTint, SunBlueFreeze, SunBlueWear, SunBlueBreaks;
    /// <summary>
    /// Blood moon tuning. Several values come in min/max pairs: ScoutmasterSpawnMin/Max (80/112),
    /// TornadoVeerMin/Max (60/100) and MoonLowest/Highest (15/55 degrees). Their defaults keep each
    /// minimum below its maximum.
    /// </summary>
    public static ConfigEntry<float> BmRelaySeconds, BmRelayTornadoBack, BmZombieAhead, BmZombieLeash, BmZombieNear, BmZombieWake, BmZombieSprintAfter, BmZombieSprintDistance, BmZombieLungeDistance, BmZombieLungeRest, BmZombieKnockdown, BmScoutmasterWarn, BmMeteorRate, BmMeteorSceneryBase, BmMeteorSceneryPerScout, BmMeteorCoverAngle, BmMeteorLean, BmMeteorSceneryFar, BmMeteorSpread, BmMoonLight, BmNightDarkness, BmEclipseDarkness, BmMeteorHitGrace, BmMoonLow, BmMoonHigh, BmMusicVolume, BmScoutmasterSpeed, BmScoutmasterSpawnMin, BmScoutmasterSpawnMax, BmScoutmasterSpawnHeight, BmScoutmasterStuck, BmScoutmasterRecover, BmWaveGap, BmWaveLength, BmRelicAura, BmTornadoGrouped, BmTornadoApproach, BmTornadoChase, BmTornadoNear, BmTornadoSprintShare, BmTornadoSprintRef, BmTornadoSharedWidth, BmTornadoSharedPull, BmTornadoKilnWidth, BmTornadoKilnPull, BmTornadoSpawnPoint, BmTornadoKilnCatch, BmMeteorAimedEvery, BmMeteorAimedEveryShared, BmMeteorNearShare, BmMeteorNearShareShared, VoidSunSeconds, VoidMoonSeconds, BmTornadoVeerMin, BmTornadoThrowGrace, BmTornadoPinned, BmTornadoPinnedSpeed, BmTornadoHeldMax, BmTornadoNearMax, BmTornadoVeerMax;
    /// <summary>
    /// Zombie counts, per the descriptions, work out as follows with defaults. A solo carrier at
    /// tier 1 gets ZombiesSoloCarrier = 3. In a squad, a carrier gets ZombiesPerScout 1 plus
    /// ZombiesPerCarrier 1 = 2, and a scout carrying nothing gets 1.
    /// </summary>
    public static ConfigEntry<int> BmZombiesPerScout, BmZombiesPerCarrier, BmZombiesSoloCarrier, BmGrabsTier1, BmGrabsTier2, BmSurviveGlassHeal;
    /// <summary>
    /// Chooses RiseAndSet, where the moon's height tracks how much of the moon is left, or
    /// GamePath, where the game's own track is kept and only the colour changes.
    /// </summary>
    public static ConfigEntry<MoonPath> BmMoonPath;
    /// <summary>
    /// Sun tuning. Some values multiply vanilla effects: YellowStaminaDrain 1.4 stacks with an
    /// ascent's own 1.4 to give 1.4 x 1.4 = 1.96. Others are shares of a bar or of the sky's
    /// colour.
    /// </summary>
    public static ConfigEntry<float> SunSky, SunYellowDrain, SunGreenHunger, SunRedJump, GenerosityShare, SunRedGravity, SunYellowStumble, SunGreenRainEvery, SunSkyBlend, SunLight, SunBrightness, SunShade, SunGreenBite, SunGreenShowerSeconds, SunGreenFoodLife, SunFadeSeconds, MaxedTreeWeight, SunscreenWeight;
    /// <summary>
    /// Caps given as fractions. With BlueHealingCap at 0.5, a healing item under a blue sun
    /// restores half of its usual amount. This is the entry a one-time check below may move from
    /// 0.1 to 0.5.
    /// </summary>
    public static ConfigEntry<float> SunBlueHealCap, SunYellowRushCap, SunGreenFoodCap, SunRedMoveCap;
    /// <summary>
    /// SafeZones turns off sun and blood moon effects at lit campfires, the summit and the crash
    /// site. HarshSunsEverywhere widens the harsh sun effects from the Shore to every biome.
    /// </summary>
    public static ConfigEntry<bool> SafeZones, HarshSunsEverywhere;
    /// <summary>
    /// Red sun shares below 1 shorten or weaken things. With RedSprintSpeed 0.75 and the 7.8
    /// ScoutSprintSpeed reference, a sprint drops to about 5.85 units/s, and RedItemPower 0.5
    /// halves the glider and balloons. RedJetpackBurnRate works the other way: 2 burns fuel twice
    /// as fast.
    /// </summary>
    public static ConfigEntry<float> SunRedSprintSpeed, SunRedJumpHeight, SunRedJetpackBurn, SunRedItemPower, SunRedLunge, SunRedShoreJump, SunBlueGlassSeconds, ParasolShieldSeconds;
    /// <summary>
    /// Safe radii in metres: 25 around the summit and 30 around the crash site.
    /// </summary>
    public static ConfigEntry<float> SummitRadius, SpawnRadius;
    public static ConfigEntry<int> SunGreenRainCount;
    /// <summary>
    /// Storage switches. Stacking caps a pocket at 3 copies. StackByLevel and CrateItemsOnly narrow
    /// which items stack and how high.
    /// </summary>
    public static ConfigEntry<bool> Storage, Stacking, StackByLevel, StackCrateOnly, SunGreenNoStack;
    /// <summary>
    /// The pocket defaults add up: vanilla 3 + BackpackPockets 2 + FannypackPockets 1 = 6, which
    /// matches MaxPockets' default.
    /// </summary>
    public static ConfigEntry<int> SunGreenShoreWeight, MaxPockets, BackpackPockets, FannypackPockets;
    /// <summary>
    /// Menu and airport looks. For each, 0 means vanilla and larger means redder.
    /// </summary>
    public static ConfigEntry<float> MenuFilter, MenuSky, MenuLogoGlow, MenuLogoTint, MenuLight, AirportSky, AirportLight;
    /// <summary>
    /// DevTools gates the host cheats. CratesFirstCome and DevShareRelics back airport ticket
    /// settings and are bound under the Systems and Dev sections.
    /// </summary>
    public static ConfigEntry<bool> MenuMusic, DevTools, CratesFirstCome, DevShareRelics, DevMoonEveryNight, DevMoonOnPickup;
    public static ConfigEntry<float> DevShareWait;
    /// <summary>
    /// Mostly Scoutmaster hunt and watch timings. The list also holds two sun values,
    /// SunYellowDrowsy and SunBlueDamage, which bind under the Suns section.
    /// </summary>
    public static ConfigEntry<float> BmScoutmasterGrabGrace, BmScoutmasterStare, BmScoutmasterSprintDistance, BmGrabPause, BmGrabDelay, BmScoutmasterFarDistance, BmScoutmasterFarTime, BmScoutmasterUnseen, BmScoutmasterThrowForce, BmHunterAppearMin, BmHunterAppearMax, BmNoticeWait, BmHunterGrace, BmHunterRecover, BmWatchMin, BmWatchMax, BmStareLunge, BmStareAngle, BmStareStatic, BmLungeTime, SunYellowDrowsy, SunBlueDamage;
    public static ConfigEntry<bool> Xp;
    /// <summary>
    /// XP amounts in raw points, while the float caps on the next line are in levels. For example,
    /// PerCrate 100 XP per crate counts only until CrateLevels' 1 level a biome has been earned.
    /// </summary>
    public static ConfigEntry<int> XpPerCrate, XpHealingUse, XpFoodUse, XpItemUse, XpCampfire;
    /// <summary>
    /// Xp section floats. The landing four (LandingXp, LandingSpacing, LandingLevels, LandingFloor)
    /// apply only to the flat biomes and take the place of climb XP there.
    /// </summary>
    public static ConfigEntry<float> XpCrateLevels, XpItemLevels, XpMinClimb, XpBiomeMinutes, XpClimbLevels, XpFastClearLevels, XpBarScale, XpBarX, XpBarY, XpKilnClimb, XpLandingXp, XpLandingSpacing, XpLandingCap, XpLandingFloor;
    public static ConfigEntry<int> XpLevelCards;
    public static ConfigEntry<float> XpCatchUp;
    /// <summary>
    /// Close-range hunt values. A scout within 8 m who stares for 2 s draws a 2 s lunge, and after
    /// that lunge staring cannot draw another for 10 s.
    /// </summary>
    public static ConfigEntry<float> BmCloseStareDistance, BmCloseStareSeconds, BmCloseLungeTime, BmCloseLungeCooldown, BmWatchedWalk;
    /// <summary>
    /// Luck multipliers. An ingredient a scout is one short of rolls 1.5 times as often before
    /// LateFromSegment and 3 times as often from that segment on.
    /// </summary>
    public static ConfigEntry<float> LuckPullEarly, LuckPullLate, LuckStatueIngredientLate, LuckCampfireFusion;
    /// <summary>
    /// A map segment index from 0 (Shore) to 4 (Kiln). The default 3 starts late luck at Caldera /
    /// Gloom.
    /// </summary>
    public static ConfigEntry<int> LuckLateFrom;
    public static ConfigEntry<bool> LuckGuarantee;
    /// <summary>
    /// FlyKey defaults to F9 and FlySpeed to 14 m/s. Holding Shift triples the speed to 42 m/s, per
    /// its description.
    /// </summary>
    public static ConfigEntry<Key> FlyKey;
    public static ConfigEntry<float> FlySpeed;

    /// <summary>
    /// Loads or creates every entry, then runs the one-time upgrades. Order matters inside: each
    /// upgrade reads or writes entries that must already be bound. SunBlueHealCap comes before its
    /// flag, BingBongMaxSeconds before its flag, and every entry the ladder touches before the
    /// ladder at the end. Moving one of those Bind calls below its use would dereference a null
    /// field on a first call.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        // Bind(section, key, default, text) returns the stored value when the file already has the
        // key. When it does not, it creates the entry with the default and uses the text as the
        // entry's description in the file.
        BloodMoon = cfg.Bind("BloodMoon", "Enabled", true, "Binding a relic, and every nightfall while the squad holds one, raises a blood moon: one wave per relic held, all rising together and lasting the whole moon.");
        BmDarkRites = cfg.Bind("BloodMoon", "DarkRites", true, "Using the Cursed Skull or the Ritual Dagger raises a blood moon at once (by day: a blood eclipse), at least tier 1.");
        BmWarning = cfg.Bind("BloodMoon", "RelicWarning", true, "The relic screen carries a red warning line.");
        // Per the description, a stacked tier 3 moon with defaults lasts (3-1) x 20 + 60 = 100 s.
        // A tier 1 moon is just WaveLength, 60 s.
        BmWaveGap = cfg.Bind("BloodMoon", "WaveGap", 20f, "Seconds each tier above 1 adds to a blood moon. A moon lasts (tier-1) x WaveGap + WaveLength; every wave runs the whole moon.");
        BmWaveLength = cfg.Bind("BloodMoon", "WaveLength", 60f, "How long a tier 1 blood moon lasts (s).");
        BmRelay = cfg.Bind("BloodMoon", "Relay", true, "The airport ticket's Blood moons setting. On = relay: the hazards take turns in the shuffled order, RelaySeconds each, every one at its hardest (the Kiln / Citadel tornado stays the small one). Off = stacked (harder): every hazard the tier brings rises together for the whole moon.");
        // A relay moon lasts tier x RelaySeconds, so a tier 3 relay is 3 x 30 = 90 s, shorter than
        // the 100 s stacked moon above.
        BmRelaySeconds = cfg.Bind("BloodMoon", "RelaySeconds", 30f, "Relay moons: how long each hazard gets. A relay moon lasts tier x this.");
        BmRelayTornadoFromBase = cfg.Bind("BloodMoon", "RelayTornadoFromBase", true, "Relay moons: the tornado rises at the base, where the squad came into this section (like a stacked moon's), and rushes up at TornadoApproachSpeed until it's near. Off = the old way: RelayTornadoBack metres down the mountain from the lowest scout.");
        BmRelayTornadoBack = cfg.Bind("BloodMoon", "RelayTornadoBack", 100f, "Relay moons with RelayTornadoFromBase off: the tornado rises this many metres back down the mountain from the lowest scout, in plain sight (the Kiln / Citadel and the Void keep their own spots).");
        // The +-25% spread turns the default 8 m into a rise point 6 to 10 m ahead of the scout.
        BmZombieAhead = cfg.Bind("BloodMoon", "ZombieAhead", 8f, "Blood moon zombies rise this many metres (+-25%) ahead of their scout on the way up, a little above.");
        BmZombieLeash = cfg.Bind("BloodMoon", "ZombieLeash", 50f, "A scout this many metres from every zombie of their pack finds it rising right beside them again.");
        BmRelicAura = cfg.Bind("BloodMoon", "RelicAura", 24f, "The Scoutmaster and the tornado go after relic holders and anyone within this many metres of one (24 = vanilla's buddy distance). A holder with someone this close is 'grouped' (the tornado slows).");
        BmScoutmaster = cfg.Bind("BloodMoon", "Scoutmaster", true, "From tier 2: the Scoutmaster hunts (tiers 2-3), then only watches (tier 4).");
        BmZombies = cfg.Bind("BloodMoon", "Zombies", true, "2 relics: zombies rise beside every scout carrying a relic, the Cursed Skull or the Ritual Dagger.");
        // With the +-25% spread, the default 4 m becomes 3 to 5 m from the scout.
        BmZombieNear = cfg.Bind("BloodMoon", "ZombieDistance", 4f, "How far (m, +-25%) from its scout each blood moon zombie rises.");
        BmZombieWake = cfg.Bind("BloodMoon", "ZombieWakeSeconds", 1f, "Blood moon zombies: seconds lying there after they rise before they get up (game: 2).");
        BmZombieSprintAfter = cfg.Bind("BloodMoon", "ZombieSprintAfter", 1f, "Blood moon zombies: seconds of chasing before they may sprint (game: 3).");
        BmZombieSprintDistance = cfg.Bind("BloodMoon", "ZombieSprintDistance", 30f, "Blood moon zombies: they sprint at a scout they can see within this many game units (game: 10).");
        BmZombieLungeDistance = cfg.Bind("BloodMoon", "ZombieLungeDistance", 6f, "Blood moon zombies: they lunge from this many game units away (game: 4).");
        BmZombieLungeRest = cfg.Bind("BloodMoon", "ZombieLungeRest", 1.9f, "Blood moon zombies: seconds of rest after a lunge (game: 5).");
        // A share of the game's knockdown times. At 0.75, a lunge knockdown of 3 s becomes 2.25 s
        // and a bite knockdown of 8 s becomes 6 s.
        BmZombieKnockdown = cfg.Bind("BloodMoon", "ZombieKnockdown", 0.75f, "Blood moon zombies: share of the game's knockdown (3s after a lunge, 8s after a bite) they lie there for.");
        BmZombiesPerScout = cfg.Bind("BloodMoon", "ZombiesPerScout", 1, "How many zombies rise beside every scout in the open, from tier 1 (spread evenly around them).");
        BmZombiesPerCarrier = cfg.Bind("BloodMoon", "ZombiesPerCarrier", 1, "This many more beside each scout carrying a relic, the Cursed Skull or the Ritual Dagger (every tier).");
        BmZombiesSoloCarrier = cfg.Bind("BloodMoon", "ZombiesSoloCarrier", 3, "Solo runs, tier 1: how many zombies rise beside you when you carry a relic, the skull or the dagger (later tiers use the normal counts).");
        // Together with GrabsPerScoutTier2 this sets how many grabs each scout can suffer per moon
        // before the Scoutmaster only watches them: 1 in his first tier, 2 in his second.
        BmGrabsTier1 = cfg.Bind("BloodMoon", "GrabsPerScoutTier1", 1, "His first tier (hunter): grabs per scout per moon before the Scoutmaster only watches them.");
        BmGrabsTier2 = cfg.Bind("BloodMoon", "GrabsPerScoutTier2", 2, "His second tier: the same (from his third on he only watches).");
        BmTornado = cfg.Bind("BloodMoon", "Tornado", true, "A tornado that heads for relic holders (sand on Mesa, snow on Alpine). Its tier comes from the shuffled hazard order.");
        BmGlassMeteors = cfg.Bind("BloodMoon", "GlassMeteors", true, "4 relics, Gloom runs (Gloom + Citadel): a shower of purple glass - a direct hit adds glass.");
        BmMeteors = cfg.Bind("BloodMoon", "Meteors", true, "4 relics, Caldera runs: a meteor shower.");
        BmMeteorRate = cfg.Bind("BloodMoon", "MeteorRate", 1f, "Meteors per second around each scout.");
        BmMeteorSceneryBase = cfg.Bind("BloodMoon", "MeteorSceneryBase", 2f, "Meteor showers: harmless scenery rocks a second, crashing 30-150m (or far off, see MeteorSceneryFar) from every scout (no mark, can't hit). 0 = none.");
        BmMeteorSceneryPerScout = cfg.Bind("BloodMoon", "MeteorSceneryPerScout", 1.5f, "Meteor showers: more scenery rocks a second for each scout beyond the first out in the open.");
        BmMeteorCoverAngle = cfg.Bind("BloodMoon", "MeteorCoverAngle", 35f, "Meteor showers: a rock blocked overhead still comes in at a slant up to this many degrees off straight down, if any such path is open - only cover on every side (a cave, a deep overhang) stops it. 0 = any roof stops it.");
        BmMeteorLean = cfg.Bind("BloodMoon", "MeteorLean", 30f, "Meteor showers (not the Kiln or Citadel): rocks come down from the sky this many degrees off straight down, leaning toward the peak. 0 = straight down.");
        BmMeteorSpread = cfg.Bind("BloodMoon", "MeteorSpread", 35f, "Meteor showers (not the Kiln or Citadel): each rock comes in up to this many degrees left or right of the peak, and leans 10 degrees more or less than MeteorLean - a spread-out shower instead of one stream. 0 = all parallel.");
        BmMeteorSceneryFar = cfg.Bind("BloodMoon", "MeteorSceneryFar", 0.5f, "Meteor showers (not the Kiln or Citadel): share of scenery rocks that crash far off (150-500m) down the mountain, bigger and brighter - a shower in the distance.");
        BmMoonLight = cfg.Bind("BloodMoon", "MoonLight", 1.6f, "Brightness of the red moonlight (a blood moon night is lit like a red-sun day; never darker than the vanilla moon).");
        BmNightDarkness = cfg.Bind("BloodMoon", "NightDarkness", 0.6f, "How dark a blood moon night is: 0 = the old bright red-day look (MoonLight), 1 = vanilla moonlight in red, a deep crimson sky and much darker shade. Tune live in F8 > World.");
        // Defaults to RiseAndSet, so the moon's height doubles as a timer. Its height runs from
        // MoonLowest 15 degrees at rise and set up to MoonHighest 55 degrees halfway through.
        BmMoonPath = cfg.Bind("BloodMoon", "MoonPath", MoonPath.RiseAndSet, "How the blood moon crosses the night sky. RiseAndSet = it rises as the blood moon begins, crosses the sky and sets as it ends, so where it stands shows how much of it is left. GamePath = the moon keeps the game's own path; only its light and the sky turn red. Switch live in F8 > World.");
        BmMoonLow = cfg.Bind("BloodMoon", "MoonLowest", 15f, "RiseAndSet: how high the blood moon stands (degrees above the horizon) as it rises and as it sets.");
        BmMoonHigh = cfg.Bind("BloodMoon", "MoonHighest", 55f, "RiseAndSet: how high it stands (degrees) halfway through.");
        BmEclipseDarkness = cfg.Bind("BloodMoon", "EclipseDarkness", 0.6f, "How dark a blood eclipse (a blood moon by day) is: 0 = the old look (sun at 70%), 1 = sun at 20%, a near-black sky and much darker shade. Tune live in F8 > World.");
        BmMeteorHitGrace = cfg.Bind("BloodMoon", "MeteorHitGrace", 6f, "Meteors, every tier (fire and glass): after a rock hits you, no other rock can hit you for this many seconds, and none are aimed your way while you're down - time to get up and run.");
        BmMusicVolume = cfg.Bind("BloodMoon", "MusicVolume", 0.3f, "Volume of BloodMoon.ogg/.wav/.mp3 placed next to the mod DLL (no file = no music).");
        BmMusicLoop = cfg.Bind("BloodMoon", "MusicLoop", true, "Loop the blood moon music for the whole blood moon (off = play once).");
        BmScoutmasterSpeed = cfg.Bind("BloodMoon", "ScoutmasterHuntSpeed", 1f, "How much faster the Scoutmaster moves while a blood moon hunt is on (1 = vanilla).");
        // With the defaults, the hunt's reappearance spot lies in a ring 80 to 112 m from the prey
        // and no more than 24 m above or below them.
        BmScoutmasterSpawnMin = cfg.Bind("BloodMoon", "ScoutmasterSpawnMin", 80f, "During a hunt the Scoutmaster appears out of every scout's sight at least this far (m) from his prey (vanilla's own teleport: 80-112m)...");
        BmScoutmasterSpawnMax = cfg.Bind("BloodMoon", "ScoutmasterSpawnMax", 112f, "...and at most this far (m).");
        BmScoutmasterSpawnHeight = cfg.Bind("BloodMoon", "ScoutmasterSpawnHeight", 24f, "...within this many metres above or below his prey (vanilla: 24m).");
        BmScoutmasterStuck = cfg.Bind("BloodMoon", "ScoutmasterStuckRespawn", 3f, "During a hunt: sprinting for his prey (out of their sight) without moving for this long, he appears again out of sight (0 = never).");
        BmScoutmasterGrabGrace = cfg.Bind("BloodMoon", "ScoutmasterSightGrace", 5f, "During a hunt, for this many seconds after he gets his prey in sight he can't grab - a sprint right up to someone is a scare, not a catch. He never grabs a scout a tornado is carrying.");
        BmScoutmasterStare = cfg.Bind("BloodMoon", "ScoutmasterStare", 2f, "Catching sight of his prey after a sprint, he stops and stares this many seconds before walking on.");
        BmScoutmasterSprintDistance = cfg.Bind("BloodMoon", "ScoutmasterSprintDistance", 20f, "Hunting, unwatched: he sprints while his prey is further than this (m); closer he walks. Anyone looking at him freezes him at any range.");
        // Both conditions must hold before a grab: he has stood on the prey for GrabPause (1 s),
        // and nobody has looked at him for GrabDelay (1 s).
        BmGrabPause = cfg.Bind("BloodMoon", "GrabPause", 1f, "Hunting: seconds he stands right on his prey before he may grab...");
        BmGrabDelay = cfg.Bind("BloodMoon", "GrabDelay", 1f, "...and he grabs only once nobody has looked at him for this long (turn to run and that's your head start).");
        BmScoutmasterFarDistance = cfg.Bind("BloodMoon", "ScoutmasterFarDistance", 60f, "During a hunt: still further than this (m) from his prey after ScoutmasterFarTime, he appears again out of sight...");
        BmScoutmasterFarTime = cfg.Bind("BloodMoon", "ScoutmasterFarTime", 20f, "...after this many seconds (0 = never).");
        BmScoutmasterUnseen = cfg.Bind("BloodMoon", "ScoutmasterUnseen", 4f, "During a hunt: out of his prey's line of sight this long, he appears somewhere in the open again - picked while nobody is looking at it (0 = never).");
        BmScoutmasterThrowForce = cfg.Bind("BloodMoon", "ScoutmasterThrowForce", 0.6f, "How far his throws carry under a blood moon (share of vanilla's force; damage is untouched).");
        BmHunterAppearMin = cfg.Bind("BloodMoon", "HunterAppearMin", 40f, "Tier 1 (he hunts): he appears in the open at least this far (m) from his prey...");
        BmHunterAppearMax = cfg.Bind("BloodMoon", "HunterAppearMax", 60f, "...and at most this far.");
        BmNoticeWait = cfg.Bind("BloodMoon", "HunterNoticeWait", 6f, "Tier 1: after appearing he stands until his prey sees him (then stares ScoutmasterStare seconds) or this many seconds pass, then comes.");
        BmHunterGrace = cfg.Bind("BloodMoon", "HunterSightGrace", 3f, "Tier 1: seconds after he gets his prey in sight before he can grab.");
        BmHunterRecover = cfg.Bind("BloodMoon", "HunterRecover", 3f, "Tier 1: seconds he rests after a throw or a miss.");
        BmWatchMin = cfg.Bind("BloodMoon", "WatchMin", 25f, "Tier 2+ (he watches): he stands in the open at least this far (m) from who he watches...");
        BmWatchMax = cfg.Bind("BloodMoon", "WatchMax", 40f, "...and at most this far.");
        // A tier 2 stare counts only while he sits within StareAngle (12 degrees) of the view's
        // centre for the full 5 s. The charge it draws lasts LungeTime (8 s) and is allowed once
        // per scout per moon.
        BmStareLunge = cfg.Bind("BloodMoon", "StareLunge", 5f, "Tier 2: look straight at him this many seconds (without looking away) and he charges from where he stands - once per scout per moon.");
        BmStareAngle = cfg.Bind("BloodMoon", "StareAngle", 12f, "Tier 2: how close to the middle of your view (degrees) he must be to count as staring.");
        BmStareStatic = cfg.Bind("BloodMoon", "StareStatic", 0.9f, "Tier 2: how strong his static gets as your stare runs out (0 = none).");
        BmLungeTime = cfg.Bind("BloodMoon", "LungeTime", 8f, "Tier 2: how long a charge lasts before he gives up (it still counts as his one try).");
        BmCloseStareDistance = cfg.Bind("BloodMoon", "CloseStareDistance", 8f, "Hunting: a scout this close (m) who stares straight at him while he's frozen draws a lunge.");
        BmScoutmasterWarn = cfg.Bind("BloodMoon", "ScoutmasterWarnDistance", 12f, "Blood moon: his fear screech (the sound under his static, never the static) rises for a scout he hunts within this many metres, one staring at him close, or one he holds.");
        BmWatchedWalk = cfg.Bind("BloodMoon", "ScoutmasterWatchedWalk", 1f, "Hunting: while anyone looks at him he keeps walking toward his prey at this share of a walk (never sprints, never grabs while watched). 0 = he freezes.");
        BmCloseStareSeconds = cfg.Bind("BloodMoon", "CloseStareSeconds", 2f, "Hunting: seconds of staring from up close before he lunges.");
        BmCloseLungeTime = cfg.Bind("BloodMoon", "CloseLungeTime", 2f, "Hunting: how long a close-stare lunge lasts before he gives up.");
        BmCloseLungeCooldown = cfg.Bind("BloodMoon", "CloseLungeCooldown", 10f, "Hunting: seconds after a close-stare lunge before staring can draw another.");
        // Opens the Xp section. Per the description, each XP source in a biome fills at most its
        // own level cap, and each level-up waits to open its card pick until the scout stands on
        // flat ground.
        Xp = cfg.Bind("Xp", "Enabled", true, "A gold XP bar: per biome, climbing (new height only), crates and using up crate items each fill up to 2 levels; reaching camp adds the fast-clear bonus and 100. Each level opens a crate card pick once you stand on flat ground.");
        XpBiomeMinutes = cfg.Bind("Xp", "BiomeMinutes", 20f, "The fast-clear bonus drains to nothing over this many minutes (starts when you leave camp).");
        XpClimbLevels = cfg.Bind("Xp", "ClimbLevels", 2.5f, "Levels a whole biome's climb is worth (bottom to campfire).");
        // The number of cards dealt on a level-up, default 4, with at least one card being a tree
        // the scout is not carrying when such a tree exists.
        XpLevelCards = cfg.Bind("Xp", "LevelCards", 4, "Cards on a level-up: items you carry and trees you found before this run (those come with a copy). At least one is a tree you're not carrying, when you have one.");
        XpPickupsCount = cfg.Bind("Xp", "PickupsCount", true, "Any tree item that reaches your pockets (off the ground, from a scout) puts its tree at level 1 if it was lower, whatever level the item itself is - so level-ups keep offering it after it's gone. Off = only crate and level-up picks count.");
        // A multiplier on the XP rate of late joiners that applies only while they are below the
        // lowest level of the others. At the default 2, a late joiner earns XP twice as fast;
        // setting 1 leaves their rate unchanged.
        XpCatchUp = cfg.Bind("Xp", "CatchUpMultiplier", 2f, "A scout who joined after the run began earns XP this many times faster while below the lowest level of the others (1 = off).");
        // The landing chain with defaults: 125 XP for each landing spot at least 15 m from every
        // earlier one, capped at 3 levels a biome. Reaching the campfire tops this up to at least
        // 2 levels.
        XpLandingXp = cfg.Bind("Xp", "LandingXp", 125f, "Caldera / Gloom (flat biomes): XP for landing on new ground instead of climbing...");
        XpLandingSpacing = cfg.Bind("Xp", "LandingSpacing", 15f, "...at least this many metres from every spot you've landed on in that biome...");
        XpLandingCap = cfg.Bind("Xp", "LandingLevels", 3f, "...up to this many levels...");
        XpLandingFloor = cfg.Bind("Xp", "LandingFloor", 2f, "...and reaching the campfire tops it up to at least this many.");
        XpFastClearLevels = cfg.Bind("Xp", "FastClearLevels", 1f, "Levels the fast-clear bonus is worth with the full time left.");
        XpMinClimb = cfg.Bind("Xp", "MinClimb", 50f, "A biome whose campfire is less than this many metres above its start pays its climb on arrival instead.");
        XpCampfire = cfg.Bind("Xp", "CampfireXp", 0, "XP for reaching each campfire (and the summit), on top of the fast-clear bonus. 0 since 0.12.49: the lit campfire offers a +1 blessing instead.");
        // The use-XP chain with defaults: 100 XP per claimed crate up to 1 level. A card-pick item
        // used up earns 200 XP for healing, 50 for food and 100 for anything else, with all item
        // use together capped at 1.5 levels a biome.
        XpPerCrate = cfg.Bind("Xp", "PerCrate", 100, "XP for each crate you claim from...");
        XpCrateLevels = cfg.Bind("Xp", "CrateLevels", 1f, "...up to this many levels per biome.");
        XpHealingUse = cfg.Bind("Xp", "HealingUse", 200, "XP for using up a healing item that came from a card pick (crate, level-up, statue)...");
        XpFoodUse = cfg.Bind("Xp", "FoodUse", 50, "...a food (wild food never counts)...");
        XpItemUse = cfg.Bind("Xp", "ItemUse", 100, "...anything else...");
        XpItemLevels = cfg.Bind("Xp", "ItemLevels", 1.5f, "...up to this many levels per biome.");
        // The Kiln's climb XP is scaled by 1.5, on top of ClimbLevels' 2.5 levels a biome.
        XpKilnClimb = cfg.Bind("Xp", "KilnClimbMultiplier", 1.5f, "The Kiln is a short climb: its climb XP is worth this much more.");
        LuckPullEarly = cfg.Bind("Luck", "IngredientPullEarly", 1.5f, "Crates: while you hold a maxed item one ingredient short of a fusion, that ingredient rolls this much more often (before LateFromSegment).");
        LuckPullLate = cfg.Bind("Luck", "IngredientPullLate", 3f, "...and this much more often from LateFromSegment on.");
        LuckLateFrom = cfg.Bind("Luck", "LateFromSegment", 3, "Map segment where the late luck starts (0 Shore, 1 Tropics/Roots, 2 Alpine/Mesa, 3 Caldera/Gloom, 4 Kiln) - once the squad is past the third biome's campfire.");
        LuckStatueIngredientLate = cfg.Bind("Luck", "StatueIngredientLate", 0.3f, "Late luck: statue / Ancient Luggage chance of the missing ingredient (early = [Fusion] StatueIngredientChance).");
        // A per-campfire chance. Over four campfires at 0.02 each, the chance of at least one hit
        // is 1 - 0.98^4, about 0.078, which is the roughly 8% a run quoted in the description.
        LuckCampfireFusion = cfg.Bind("Luck", "CampfireFusionChance", 0.02f, "Peak campfires: chance (per scout, per campfire) that the blessing's last card is a random finished fusion. One per scout per run (~8% a run over 4 campfires).");
        LuckGuarantee = cfg.Bind("Luck", "SquadGuarantee", true, "Reaching the campfire before the Kiln (Caldera / Gloom) with no fusion made by anyone: one scout (the closest to a fusion) is offered a guaranteed one.");
        // The bar's size and its X/Y offsets in UI pixels. All three default to the unmoved bar at
        // 0.75 scale.
        XpBarScale = cfg.Bind("Xp", "BarScale", 0.75f, "Size of the XP bar (a copy of the stamina bar).");
        XpBarX = cfg.Bind("Xp", "BarOffsetX", 0f, "Nudge the XP bar right (+) / left (-), in UI pixels.");
        XpBarY = cfg.Bind("Xp", "BarOffsetY", 0f, "Nudge the XP bar up (+) / down (-), in UI pixels.");
        // The Scoutmaster's rest after a throw or missed lunge during a hunt, 5 s by default. 0
        // hands the timing back to the game.
        BmScoutmasterRecover = cfg.Bind("BloodMoon", "ScoutmasterRecover", 5f, "During a hunt, after a throw or a missed lunge he stands still this many seconds, then locks onto his next target (0 = vanilla's 2s after throws only).");
        // When the nearest relic holder has company within RelicAura (24 m), the tornado moves at
        // half its normal speed.
        BmTornadoGrouped = cfg.Bind("BloodMoon", "TornadoGroupedSpeed", 0.5f, "The tornado's speed when the relic holder nearest it is grouped (share of its normal speed).");
        BmTornadoApproach = cfg.Bind("BloodMoon", "TornadoApproachSpeed", 14f, "The tornado's speed (m/s) while it travels up from the section's starting campfire.");
        BmTornadoChase = cfg.Bind("BloodMoon", "TornadoChaseSpeed", 0.6f, "Unused since 0.12.43 (see TornadoSprintShare).");
        BmTornadoNear = cfg.Bind("BloodMoon", "TornadoChaseDistance", 150f, "Distance (m) from the nearest scout at which the tornado slows to its chase speed (a little slower than a sprinting scout).");
        // The close-range chase speed is a share of the reference sprint below. With defaults that
        // is 0.85 x 7.8, about 6.63 units/s, a little under a fresh sprint.
        BmTornadoSprintShare = cfg.Bind("BloodMoon", "TornadoSprintShare", 0.85f, "Up close the tornado moves at this share of a sprinting scout's speed (under a red sun, cut like sprints are).");
        BmTornadoSprintRef = cfg.Bind("BloodMoon", "ScoutSprintSpeed", 7.8f, "How fast a fresh scout sprints on flat ground (game units/s; measured in game: 7.8). The blood moon tornado chases at TornadoSprintShare of this.");
        // Tier 2 and up shrink the tornado to 0.75 of vanilla width and pull. Tier 1 keeps
        // vanilla, and the Kiln / Citadel values below (0.35 width, 0.3 pull, 6 m catch) replace
        // these there.
        BmTornadoSharedWidth = cfg.Bind("BloodMoon", "TornadoSharedWidth", 0.75f, "Moon tier 2+ (the tornado shares the moon): its width as a share of the game's tornado (1 = vanilla). Its pull and catch reach shrink with it. Alone at tier 1 it's always vanilla.");
        BmTornadoSharedPull = cfg.Bind("BloodMoon", "TornadoSharedPull", 0.75f, "Moon tier 2+: its pull and spin strength as a share of vanilla (the upward lift stays vanilla).");
        BmTornadoKilnWidth = cfg.Bind("BloodMoon", "TornadoKilnWidth", 0.35f, "In the Kiln / Citadel (any tier) the tornado rises in the middle of the room at this share of the game's width.");
        BmTornadoKilnPull = cfg.Bind("BloodMoon", "TornadoKilnPull", 0.3f, "In the Kiln / Citadel: its pull and spin strength as a share of vanilla.");
        // A 0..1 point along the line from the section's starting campfire to its top campfire.
        // 0.5 puts the tornado's rise halfway across the map, dropped to the ground below that
        // point.
        BmTornadoSpawnPoint = cfg.Bind("BloodMoon", "TornadoSpawnPoint", 0.5f, "Where the tornado rises, between the section's starting campfire (0) and the campfire at its top (1), measured across the map and dropped to the ground below. Not in the Kiln / Void.");
        BmTornadoKilnCatch = cfg.Bind("BloodMoon", "TornadoKilnCatch", 6f, "In the Kiln / Citadel: how close (m) to its middle you must get to be caught (the game's is 10m at full width, 3.5m at the Kiln's).");
        // Aimed rocks come every 2.5 s per scout at tier 1 and every 4.5 s once the moon is
        // shared. Of the remaining rocks, 0.4 at tier 1 and 0.25 when shared land 4 to 10 m away.
        BmMeteorAimedEvery = cfg.Bind("BloodMoon", "MeteorAimedSeconds", 2.5f, "Meteors at moon tier 1: one rock aimed at where each scout stands, about every this many seconds (it takes 4s to land - keep moving).");
        BmMeteorAimedEveryShared = cfg.Bind("BloodMoon", "MeteorAimedSecondsShared", 4.5f, "Meteors at moon tier 2+ (sharing the moon): seconds between rocks aimed at each scout.");
        BmMeteorNearShare = cfg.Bind("BloodMoon", "MeteorNearShare", 0.4f, "Meteors at tier 1: share of the other rocks that land 4-10m around a scout (never on them).");
        BmMeteorNearShareShared = cfg.Bind("BloodMoon", "MeteorNearShareShared", 0.25f, "Meteors at tier 2+: share of the other rocks that land 4-10m around a scout.");
        // Badge relics come from blessing statues (pick one of 3), revives (one each) and Ancient
        // Luggage, and they last the whole run.
        BadgeRelics = cfg.Bind("Badges", "Enabled", true, "Badge relics: blessing statues offer 3 (pick one, no level-ups), a revive gives every scout a random one, Ancient Luggage offers one. They last the whole run, the Void included.");
        // In the Void, suns and moons alternate at 30 s each by default. With Moons off, only suns
        // show.
        VoidMoons = cfg.Bind("Void", "Moons", true, "In the Void, a tier 1 blood moon follows every sun: one hazard each, all four in a random order before any repeats. Off = suns only.");
        VoidSunSeconds = cfg.Bind("Void", "SunSeconds", 30f, "In the Void: how long each sun shows (with moons off: 60 is the old pace).");
        VoidMoonSeconds = cfg.Bind("Void", "MoonSeconds", 30f, "In the Void: how long each blood moon lasts (no sun during it, no glass shed after it).");
        // Glass on the 0..100 scale. Each scout still alive when a moon or eclipse ends loses 25
        // glass by default.
        BmSurviveGlassHeal = cfg.Bind("BloodMoon", "SurviveGlassHeal", 25, "Glass (out of 100) healed from every scout still alive when a blood moon or eclipse ends.");
        // With TornadoVeerMax below, the veer target lies 60 to 100 m away with defaults.
        BmTornadoVeerMin = cfg.Bind("BloodMoon", "TornadoVeerMin", 60f, "When the scout it hunts fires a relic (or nobody can be hunted) it veers off to a spot at least this far (m) away...");
        // The tornado's breather limits. After a throw it ignores that scout for 15 s. It throws
        // loose anyone pinned below 1.5 units/s for 3 s, anyone held for 5 s, or anyone in its
        // pull for 10 s in total.
        BmTornadoThrowGrace = cfg.Bind("BloodMoon", "TornadoThrowGrace", 15f, "Blood moon tornadoes only: after throwing a scout (or freeing one stuck in it) it can't pull or catch them for this many seconds - it goes after someone else, or backs off 60-100m if there's nobody (0 = off).");
        BmTornadoPinned = cfg.Bind("BloodMoon", "TornadoPinnedSeconds", 3f, "Blood moon tornadoes only: a scout in its pull (caught or not) barely moving for this long (stuck on a wall) is thrown loose and gets the breather.");
        BmTornadoPinnedSpeed = cfg.Bind("BloodMoon", "TornadoPinnedSpeed", 1.5f, "...'barely moving' = slower than this (game units/s; a sprint is ~8).");
        BmTornadoHeldMax = cfg.Bind("BloodMoon", "TornadoHeldSeconds", 5f, "Blood moon tornadoes only: holding a scout this long without throwing them, it throws them loose.");
        BmTornadoNearMax = cfg.Bind("BloodMoon", "TornadoPullSeconds", 10f, "Blood moon tornadoes only: nobody stays in its pull longer than this (in total, since their last throw) - then they're thrown loose.");
        BmTornadoVeerMax = cfg.Bind("BloodMoon", "TornadoVeerMax", 100f, "...and at most this far (m).");
        // Opens the Suns section. Each biome's sun colour lasts until the squad holds the matching
        // relic.
        Suns = cfg.Bind("Suns", "Enabled", true, "Coloured suns: each biome's days burn the colour of its statue amulet until the squad holds that relic; blood moon nights only after it.");
        SunSky = cfg.Bind("Suns", "SkyTint", 1f, "How strongly the sky and sunlight take the sun's colour (0 = vanilla sky, effects still apply).");
        SunYellowDrain = cfg.Bind("Suns", "YellowStaminaDrain", 1.4f, "Yellow sun: stamina use multiplier, on top of the ascent's own (Ascent 6+ is x1.4, so x1.96 there).");
        SunGreenFoodCap = cfg.Bind("Suns", "GreenFoodCap", 0.1f, "Unused since 0.12.7.");
        SunBlueHealCap = cfg.Bind("Suns", "BlueHealingCap", 0.5f, "Blue sun: healing items heal this fraction (lantern and relics never capped).");
        // A one-time marker. It reads false on a fresh file or any file without the key, and the
        // block below turns it true.
        var blueCapUpdated = cfg.Bind("Suns", "BlueHealingCapUpdated", false,
            "Set by the mod once it has moved the old blue healing default. Leave it.");
        // Runs at most once per file, because the flag is set true inside the block whatever
        // happens to the cap.
        if (!blueCapUpdated.Value)
        {
            // Moves the cap only if it still holds the old 0.1. The 0.001 tolerance allows for a
            // float read back from text differing in its last bits, so 0.1005 counts but 0.102
            // does not. A player who chose, say, 0.3 keeps it. On a fresh file the default is
            // already 0.5, so only the flag changes.
            if (System.Math.Abs(SunBlueHealCap.Value - 0.1f) < 0.001f) SunBlueHealCap.Value = 0.5f;
            // Setting the flag even when the value was left alone means that if a player later
            // sets 0.1 on purpose, it survives every later launch.
            blueCapUpdated.Value = true;
        }
        // A multiplier on harm under a blue sun. At 1.5, a 10-point hit lands as 15.
        SunBlueDamage = cfg.Bind("Suns", "BlueDamage", 1.5f, "Blue sun: every hit and every tick of harm (injury and falls, poison, cold, heat, spores, drowsiness, curse) lands this many times harder.");
        SunYellowRushCap = cfg.Bind("Suns", "YellowRushCap", 0.1f, "Yellow sun: infinite stamina from items lasts this fraction as long.");
        SunRedMoveCap = cfg.Bind("Suns", "RedMovementCap", 0.1f, "Unused since 0.12.25 (see RedItemPower and RedJetpackBurnRate).");
        SunSkyBlend = cfg.Bind("Suns", "SkyBlend", 0.8f, "How far the sky leans into the sun's colour (0..1).");
        SunFlareTint = cfg.Bind("Suns", "FlareTint", true, "Tint the game's sun glare (lens flare) to the sky's colour - coloured suns, and blood red on the menu and at the airport.");
        SunLight = cfg.Bind("Suns", "SunlightColour", 1f, "How strongly the sunlight itself takes the sun's colour (0 = the game's near-white light, 1 = the full colour, up to 1.5 = deeper than the sun's colour). Real light, not a filter: shadows stay shadows. Tune live in F8 > World.");
        // 0 keeps the dim coloured light, and 1 brings it up to normal day brightness. The boost
        // is capped at x2.5, so even a deep blue at about 37% cannot be pushed past that factor.
        SunBrightness = cfg.Bind("Suns", "SunBrightness", 1f, "A coloured sun's light is dimmer than white (blue ~37%, red ~47%): how much of that the sun makes up by shining harder (0 = none, the old darker look; 1 = as bright as a normal day; up to 1.5). Capped at x2.5. Tune live in F8 > World.");
        SunShade = cfg.Bind("Suns", "ShadeBoost", 0.15f, "Under a coloured sun, PEAK's ambient light (the shade) is raised this much (0.15 = +15%, up to 0.5) so shadows don't look murky next to the coloured light. Tune live in F8 > World.");
        SunGreenBite = cfg.Bind("Suns", "GreenFoodBite", 0.05f, "Unused since 0.12.7.");
        // Campfires, the summit and the crash-site radius above cancel sun effects and blood moon
        // attacks, but the sky keeps its colour.
        SafeZones = cfg.Bind("Suns", "SafeZones", true, "Lit campfires and the summit are safe: no sun effects, no blood moon attacks, music fades. The sky keeps its colour.");
        SpawnRadius = cfg.Bind("Suns", "SpawnSafeRadius", 30f, "Safe radius (m) around the plane crash where the run starts.");
        SummitRadius = cfg.Bind("Suns", "SummitSafeRadius", 25f, "Safe radius (m) around the summit.");
        SunGreenHunger = cfg.Bind("Suns", "GreenHunger", 1.6f, "Unused since 0.12.7 (no sun changes hunger).");
        SunGreenRainEvery = cfg.Bind("Suns", "GreenFoodRainEvery", 120f, "Unused since 0.12.7.");
        SunGreenRainCount = cfg.Bind("Suns", "GreenFoodPerStorm", 20, "Unused since 0.12.7.");
        SunGreenShowerSeconds = cfg.Bind("Suns", "GreenStormSeconds", 5f, "Green sun: how long each food storm lasts.");
        SunGreenFoodLife = cfg.Bind("Suns", "GreenFoodLifetime", 20f, "Green sun: rained food left on the ground vanishes after this many seconds (pocket it to keep it).");
        SunGreenNoStack = cfg.Bind("Suns", "GreenNoStacking", true, "Green sun: nothing new joins a stack (existing stacks stay and can be used); singles merge back at sunset or when the relic is taken.");
        SunGreenShoreWeight = cfg.Bind("Suns", "GreenShoreWeight", 1, "Unused since 0.12.25 (green on the Shore withers a crate card instead).");
        SunFadeSeconds = cfg.Bind("Suns", "FadeSeconds", 5f, "Seconds for a sun's colour to fade in or out.");
        SunRedJump = cfg.Bind("Suns", "RedJumpLaunch", 0.7f, "Unused since 0.12.25 (see RedJumpHeight).");
        SunRedGravity = cfg.Bind("Suns", "RedGravity", 1.6f, "Red sun on the Shore: gravity multiplier - you drop faster and land harder (jumps are launched to still reach RedShoreJumpHeight).");
        // Off keeps each sun's harsh effect on the Shore only. On spreads them to every biome, and
        // the host's value is the one that counts.
        HarshSunsEverywhere = cfg.Bind("Suns", "HarshSunsEverywhere", false, "The airport ticket's Harsh suns setting (host). Off = Shore only: each sun's lesson (blue light turns you to glass, red gravity and low jumps, yellow drowsiness when out of stamina, a withered green crate card) happens on the Shore. On = every biome (harder).");
        SunRedSprintSpeed = cfg.Bind("Suns", "RedSprintSpeed", 0.75f, "Red sun: sprinting runs at this share of its vanilla speed (never slower than walking).");
        SunRedJumpHeight = cfg.Bind("Suns", "RedJumpHeight", 0.75f, "Unused (see RedShoreJumpHeight: off the Shore red leaves jumps alone).");
        SunRedShoreJump = cfg.Bind("Suns", "RedShoreJumpHeight", 0.5f, "Red sun on the Shore: jumps peak at this share of their vanilla height (the heavier gravity included).");
        SunRedLunge = cfg.Bind("Suns", "RedLungeLength", 0.75f, "Red sun: the climbing lunge carries you this share of its vanilla distance (stamina cost unchanged).");
        SunRedItemPower = cfg.Bind("Suns", "RedItemPower", 0.5f, "Red sun: the glider and balloons work at this share (their level is untouched).");
        SunRedJetpackBurn = cfg.Bind("Suns", "RedJetpackBurnRate", 2f, "Red sun: the jetpack burns its fuel this many times faster (2 = a full tank flies half as long).");
        // Blue sun glass fill time: 240 s of direct light takes the bar from empty to full, which
        // is about 0.42 glass a second on the 0..100 scale.
        SunBlueGlassSeconds = cfg.Bind("Suns", "BlueShoreGlassSeconds", 240f, "Blue sun on the Shore: seconds of direct sunlight that fill the glass bar from empty to stone. Shade stops it; nightfall or the blue relic melts the sun's share.");
        // A total budget rather than a per-sun one. The parasol shields for 60 s of coloured sun
        // in all, then burns.
        ParasolShieldSeconds = cfg.Bind("Suns", "ParasolShadeSeconds", 60f, "An open parasol spares you from every coloured sun for this many seconds in all, then burns.");
        SunYellowStumble = cfg.Bind("Suns", "YellowStumbleSeconds", 0f, "Yellow sun on the Shore: running dry on the ground trips you for this long (0 = off; replaced by YellowDrowsy).");
        SunYellowDrowsy = cfg.Bind("Suns", "YellowDrowsy", 0.05f, "Yellow sun on the Shore: each try to sprint, climb or jump with no stamina adds this much Drowsy (at most every half second; 0 = off).");
        SunBlueFreeze = cfg.Bind("Suns", "BlueShoreFreeze", true, "Unused since 0.12.7.");
        SunBlueWear = cfg.Bind("Suns", "BlueItemWear", true, "Green sun: limited-use items spend two uses at a time (blue until 0.12.7).");
        SunBlueBreaks = cfg.Bind("Suns", "BlueBreaks", true, "Green sun: every rope frays (snaps after a climb) and every piton cracks under you (blue until 0.12.7).");
        // A share of the hunger a meal relieves, given to scouts within GenerosityMealRadius (12
        // m). At 0.5, a meal that relieves 40 hunger gives others 20.
        GenerosityShare = cfg.Bind("Relics", "GenerosityMealShare", 0.5f, "Generosity: scouts near you get this share of the hunger your meals relieve (0 = off).");
        Storage = cfg.Bind("Storage", "Enabled", true, "Picking up a backpack or fanny pack offers to absorb it for extra pockets (lost on death). Off = vanilla packs.");
        // The only entry bound with a ConfigDescription that carries an AcceptableValueRange.
        // BepInEx clamps a stored value outside 3..11 into range, so 20 reads as 11 and 1 reads as
        // 3.
        MaxPockets = cfg.Bind("Storage", "MaxPockets", 6, new BepInEx.Configuration.ConfigDescription("Most pockets a scout can have (vanilla 3 + one backpack 2 + one fanny pack 1 = 6; keys 5-9, 0, -, = reach pockets 4-11).", new BepInEx.Configuration.AcceptableValueRange<int>(3, 11)));
        BackpackPockets = cfg.Bind("Storage", "BackpackPockets", 2, "Pockets a backpack adds.");
        FannypackPockets = cfg.Bind("Storage", "FannypackPockets", 1, "Pockets a fanny pack adds.");
        // Stacks go up to 3 in one pocket. Fusions are excluded, and CrateItemsOnly keeps wild
        // food out.
        Stacking = cfg.Bind("Storage", "Stacking", true, "The same item picked up again joins its pocket (up to 3): food, pitons, bandages and drinks count up; spools, lanterns and multi-use items bring their next copy when one runs out; gliders glide longer. A dropped stack spills into a pile. Fusions never stack.");
        // With this on, level 1 and 2 items stack to 2 and level 3 to 3. Off, the default, lets
        // everything stack to 3. Step 3 of the ladder forces it off once.
        StackByLevel = cfg.Bind("Storage", "StackByLevel", false, "A tree item stacks only as high as its level, but always to at least 2 (level 1-2 = 2, level 3 = 3). Off = everything stacks to 3.");
        StackCrateOnly = cfg.Bind("Storage", "CrateItemsOnly", true, "Only items that can come out of a crate or luggage (and tree items, evolutions, earned items) stack. Wild food - berries, coconuts, mushrooms - never does.");
        MenuMusic = cfg.Bind("Ambiance", "MenuMusic", true, "Play the blood moon song on the main menu instead of the game's menu music.");
        MenuSky = cfg.Bind("Ambiance", "MenuSky", 1f, "How blood red the main menu's sky is, with a red moon in it (0 = vanilla).");
        MenuFilter = cfg.Bind("Ambiance", "MenuFilter", 0f, "Red screen filter over the main menu (0 = off).");
        MenuLogoGlow = cfg.Bind("Ambiance", "MenuLogoHalo", 0f, "Experimental red halo behind the PEAK logo (0 = off; looked like a box in testing).");
        MenuLogoTint = cfg.Bind("Ambiance", "MenuLogoTint", 0f, "How red the PEAK logo itself is tinted (0 = vanilla colours, 1 = fully red).");
        MenuLight = cfg.Bind("Ambiance", "MenuLight", 0.5f, "Red sunlight on the main menu - reddens the clouds and the scene, not just the sky (0 = vanilla).");
        AirportSky = cfg.Bind("Ambiance", "AirportSky", 1f, "How blood red the sky outside the airport is, with a red moon in it (0 = vanilla).");
        AirportLight = cfg.Bind("Ambiance", "AirportLight", 0.35f, "Red sunlight at the airport - reddens the clouds and the view outside (0 = vanilla).");
        // Host-only cheats in the F8 panel. Off leaves the panel showing builds only.
        DevTools = cfg.Bind("Dev", "DevTools", false, "Host-only cheats in the F8 panel (fly, god mode, item levels, time, blood moons). Off = the panel only shows builds.");
        // Off means each scout gets a pick from every crate, and a taken card is re-rolled. On
        // deals the crate once for all to share.
        CratesFirstCome = cfg.Bind("Systems", "CratesFirstCome", false, "The airport ticket's Crates setting (host). Off = shared: every scout gets a pick from each crate, and a taken card is re-rolled for the next. On = first come (harder): the crate deals the game's own number of cards once, a taken card is gone, and anyone may take what's left.");
        // On shares a bound relic's choice with every other scout, and the pickup moon waits up to
        // SharedRelicWait (60 s) for their choices. Step 6 of the ladder forces it on once.
        DevShareRelics = cfg.Bind("Dev", "SharedRelicPickups", true, "The airport ticket's Relics setting (host). Shared: when a scout binds a relic from an amulet, every other scout gets that colour's relic choice too. Shared relics don't raise the moon's tier, and the pickup's moon waits until everyone has chosen. Off = first come (harder): only whoever takes the amulet gets a relic.");
        DevShareWait = cfg.Bind("Dev", "SharedRelicWait", 60f, "Testing (host): longest the pickup's moon waits for everyone to choose their shared relic (s).");
        // Both moon triggers default on, and step 1 of the ladder forces them on once for older
        // files.
        DevMoonEveryNight = cfg.Bind("Dev", "BloodMoonEveryNight", true, "Host: once the squad holds a relic, every nightfall raises a blood moon (skipped the night after an afternoon or evening pickup moon; a morning pickup still gets its night).");
        DevMoonOnPickup = cfg.Bind("Dev", "BloodMoonOnPickup", true, "Host: binding a fresh relic raises a blood moon at once (by day a blood eclipse). Off = pickups raise nothing.");
        FlyKey = cfg.Bind("Dev", "FlyKey", Key.F9, "Toggle noclip flight (host, dev tools on).");
        FlySpeed = cfg.Bind("Dev", "FlySpeed", 14f, "Flight speed in m/s (Shift = 3x).");
        // Systems switches. Turning Leveling or ItemTrees off returns crates or item behaviour to
        // their plain forms.
        Leveling = cfg.Bind("Systems", "Leveling", true, "Crate cards level up item trees. Off = v0.1 behaviour (pick any item, no levels).");
        ItemTrees = cfg.Bind("Systems", "ItemTrees", true, "Item levels change how items behave (rope length, glider drain, ...). Off = items behave like vanilla.");
        Fusion = cfg.Bind("Systems", "Fusion", true, "Offer fusion recipes when you carry the ingredients.");
        Relics = cfg.Bind("Systems", "Relics", true, "Picking up a statue amulet offers a permanent relic instead.");
        // Re-open keys for choices put off: J for fusion, K for stack level-ups, L for anything
        // saved for later.
        FusionKey = cfg.Bind("Fusion", "OpenFusionKey", Key.J, "Re-open the fusion screen after choosing 'Not now'.");
        StackKey = cfg.Bind("Storage", "StackLevelUpKey", Key.K, "Re-open the stack level-up pop-up (3 copies in one pocket) after choosing 'Later'.");
        RelicKey = cfg.Bind("Relics", "SharedRelicKey", Key.L, "Re-open anything saved for later (level-ups, relics, statue gifts...), one at a time, and read an unread amulet.");
        ConfirmSkip = cfg.Bind("Choices", "ConfirmSkip", true, "'Skip' on a card that didn't come from a crate asks 'are you sure?' first. The pop-up's 'Don't ask again' box turns this off.");
        // OnPickup opens the cards once the amulet is pocketed and the scout is on flat ground.
        // OnRead waits until the amulet is clicked or the relic key is pressed.
        AmuletCardsWhen = cfg.Bind("Relics", "AmuletCards", AmuletCards.OnPickup, "When a statue amulet's relic cards open. OnPickup: once it's in your pockets and you're standing on flat ground, and the moon rises when you bind it. OnRead: taking it raises the moon, its cards wait until you click it in your hand or press the relic key (0.12.68-0.12.79). Either way, other scouts' shared cards wait until it's bound.");
        DevPanelKey = cfg.Bind("Dev", "BuildPanelKey", Key.F8, "Show which build of the mod every player in the lobby is running.");
        // F7 saves a report, and AutoOnError saves one the first time the mod errors in a run.
        // Each report keeps 5 minutes of log.
        BugReportKey = cfg.Bind("BugReports", "Key", Key.F7, "Save a bug report (screenshot, recent log, run state, config) on every modded player's PC. Saved in BepInEx/BugReports.");
        BugReportOnError = cfg.Bind("BugReports", "AutoOnError", true, "Save a report by itself the first time the mod hits an error in a run.");
        BugReportLogMinutes = cfg.Bind("BugReports", "LogMinutes", 5f, "Minutes of log kept in each report.");
        SugarRushSeconds = cfg.Bind("Fusion", "SugarRushShieldSeconds", 8f, "Sugar-Rush Cocktail: how long its milk shield and infinite stamina last before the healing crash (the energy drink and lollipop inside it run their own vanilla times).");
        JetpackFuel = cfg.Bind("Fusion", "JetpackFuel", 1.5f, "Fused Jetpack: fuel multiplier (its twist).");
        FaerieBoost = cfg.Bind("Fusion", "FaerieLanternBoost", 1.5f, "Fused Faerie Lantern: range, healing and burn time multiplier (its twist).");
        // Uses for the fused items, doubling the vanilla counts: 2 for the Chain Launcher, 6 for
        // the Rescue Claw and 6 for the Anti-Grav Bazooka.
        ChainLauncherUses = cfg.Bind("Fusion", "ChainLauncherUses", 2, "Fused Chain Launcher: uses (vanilla 1).");
        RescueClawUses = cfg.Bind("Fusion", "RescueClawUses", 6, "Fused Rescue Claw: uses (vanilla 3).");
        AntiGravUses = cfg.Bind("Fusion", "AntiGravBazookaUses", 6, "Fused Anti-Grav Bazooka: uses (vanilla 3).");
        // The reach in metres of area medicine, 10 m by default. The Radiant Health Pack and
        // Cure-All shield for 15 s.
        MedicineRadius = cfg.Bind("Medicine", "AreaRadius", 10f, "Metres: a thrown Cure-All that breaks, and Pandora's Lunchbox, reach every scout this close.");
        HolyShieldSeconds = cfg.Bind("Medicine", "RadiantShieldSeconds", 15f, "Radiant Health Pack (holy level 6) and the Cure-All: seconds of milk invincibility.");
        PassOutKitCooldown = cfg.Bind("Medicine", "PassOutPackCooldown", 60f, "With a Radiant Health Pack scout in the squad, a scout who passes out gets one dropped beside them - at most once per this many seconds each (0 = off).");
        AntidoteWeight = cfg.Bind("Medicine", "AntidoteCrateWeight", 0.5f, "Antidote: weight in every biome's crates, as a share of a Bandage's.");
        BookOfBonesWeight = cfg.Bind("Medicine", "BookOfBonesWeight", 0.5f, "The Book of Bones: weight in cursed luggage and coffins, as a share of its vanilla weight (= the Skull's and Dagger's).");
        // A per-sip amount on a 0..100 bar that each antidote level extends. Level 1 takes 10 off
        // ailments, level 2 also 10 off injury, and level 3 also 10 off hunger.
        AntidotePoints = cfg.Bind("Medicine", "AntidotePoints", 10, "Antidote tree, per sip (0-100 of a bar): level 1 takes this much off your worst ailments (poison, cold, heat, drowsiness, spores - worst first), level 2 also this much injury, level 3 also this much hunger. The game's own cooling stays on top.");
        // A box has 4 bites at 5 glass each, so a full box removes 20 glass and heals 4 x 2.5 = 10
        // injury.
        CookieGlass = cfg.Bind("Medicine", "CookieGlass", 5, "Scout Cookies: glass (0-100) each bite removes, flat (a box has 4 bites).");
        CookieInjury = cfg.Bind("Medicine", "CookieInjury", 2.5f, "Scout Cookies: injury (0-100 of a bar) each bite heals, flat.");
        FusionCards = cfg.Bind("Fusion", "UnlockedFusionCards", true, "Once you've made a fusion, crates that roll one of its ingredients also offer the fused item as an extra card.");
        StatueIngredientChance = cfg.Bind("Fusion", "StatueIngredientChance", 0.1f, "Blessing statues / Ancient Luggage: chance the +2 card becomes the one ingredient a maxed item of yours is missing.");
        // Jackpot chances of 0.05 at revive statues and 0.1 at Ancient Luggage. JackpotDarkShare
        // 0.5 then splits each jackpot evenly between a dark item and a finished fusion.
        StatueJackpotChance = cfg.Bind("Fusion", "StatueJackpotChance", 0.05f, "Revive statue blessings: chance the +2 card becomes a jackpot (a finished fusion or a dark item - see JackpotDarkShare). Every biome.");
        AncientJackpotChance = cfg.Bind("Fusion", "AncientJackpotChance", 0.1f, "Ancient Luggage: chance the +2 card becomes a jackpot. Every biome.");
        JackpotDarkShare = cfg.Bind("Fusion", "JackpotDarkShare", 0.5f, "Of the jackpots, this share is a dark item (Cursed Skull / Ritual Dagger / Book of Bones; solo: the Book only), the rest a finished fusion.");
        ReviveDarkChance = cfg.Bind("Fusion", "ReviveDarkChance", 0.1f, "A statue revive: chance one revived scout is offered the Skull / Dagger / Book of Bones (solo: the Book). Once per run for the whole squad.");
        EqualTreeItems = cfg.Bind("Loot", "EqualTreeItems", true, "Every tree's base item is equally common in every crate (Glider and Lantern join every crate); higher tree items never roll.");
        ShoreOtherItems = cfg.Bind("Loot", "ShoreOtherItems", 0.1f, "On the Shore, crate items outside the trees are this much as likely (1 = no change).");
        CursedCopies = cfg.Bind("Relics", "CursedCopies", true, "Cursed Skull: everyone else gets cursed copies of the user's relics. Ritual Dagger: the killer copies or stacks one relic. Copies shatter on death and don't raise the blood moon.");
        // Each dagger stack multiplies the relic's cooldown. From the 2 s TriggerCooldown: one
        // stack gives 1.2 s, two give 0.72 s, and a third would give 0.432 s, which the 0.5 s
        // floor stated for TriggerCooldown lifts to 0.5 s.
        DaggerStackCooldown = cfg.Bind("Relics", "DaggerStackCooldown", 0.6f, "Each dagger stack multiplies that relic's cooldown by this (0.6 = 40% shorter per stack).");
        // Glass added each time a relic fires, default 5 on the 0..100 scale. Step 11 of the
        // ladder moves an untouched old 3 to 5.
        GlassPerTrigger = cfg.Bind("Relics", "GlassPerTrigger", 5, "Petrification ('glass', 0-100) added every time a relic triggers.");
        StoveGlass = cfg.Bind("Relics", "StoveFoodGlass", 5, "Glass (0-100) healed by eating food cooked on a Portable Stove (split across its bites; 0 = off).");
        RelicCooldown = cfg.Bind("Relics", "TriggerCooldown", 2f, "Seconds before the same relic can fire on the same scout again (each dagger stack shortens it, down to 0.5s).");
        // 0 lets every glide fire relics. Above 0, a fired glide must be followed by that many
        // seconds standing on the ground before the next one counts.
        GlideLandSeconds = cfg.Bind("Relics", "GlideRelicLandSeconds", 0f, "0 = every glide fires your relics (closing and reopening mid-air too). Above 0: after a glide fires them, the next only counts once you've stood on the ground this many seconds.");
        BadgeGlassScale = cfg.Bind("Relics", "BadgeGlassScale", 0.5f, "Glass a badge leaves on its tools' relics (0 = free, 0.5 = half, 1 = full cost).");
        // Both act as weight multipliers on crate rolls. Sunscreen gets a quarter of one tree
        // item's weight outside the Mesa, and a tree the roller has maxed comes up a quarter as
        // often.
        SunscreenWeight = cfg.Bind("Loot", "SunscreenWeight", 0.25f, "Crates outside the Mesa: Sunscreen's weight as a share of one tree item's (then scaled by the rarity curve - rarer early, less rare late).");
        MaxedTreeWeight = cfg.Bind("Loot", "MaxedTreeWeight", 0.25f, "Crates: a tree the rolling scout has maxed comes up this much as often (1 = no change).");
        AuraRadius = cfg.Bind("Relics", "GenerosityMealRadius", 12f, "Range (m) of the Generosity relic's meal sharing.");
        // Relic veil: a fired relic hides the scout from blood moon hunters for 5 s. Meteors still
        // fall.
        RelicVeil = cfg.Bind("Relics", "RelicVeilSeconds", 5f, "Under a blood moon, a relic firing hides you from the Scoutmaster, zombies and tornado for this long (meteors still fall; 0 = off).");
        TreePower = cfg.Bind("ItemTrees", "PowerScale", 1f, "Scales how far below vanilla low-level items start (1 = as designed, 0 = no penalty).");
        AirlineHeal = cfg.Bind("ItemTrees", "AirlineFoodHeal", 0.1f, "Food tree: injury Airline Food heals on top of its vanilla meal (0-1 of the bar; cooking doesn't change it).");
        AirlineGlass = cfg.Bind("ItemTrees", "AirlineFoodGlass", 10, "Food tree: glass (0-100) Airline Food removes.");
        // The full Granola Bar (level 6) heals 0.05. Levels 4 and 5 give 3/5 and 4/5 of that,
        // which is 0.03 and 0.04.
        GranolaHeal = cfg.Bind("ItemTrees", "GranolaHeal", 0.05f, "Food tree: injury a full Granola Bar (level 6) heals; levels 4 / 5 give 3/5 and 4/5 of it.");
        GranolaGlass = cfg.Bind("ItemTrees", "GranolaGlass", 5, "Food tree: glass (0-100) a full Granola Bar removes; levels 4 / 5 give 3 / 4.");
        TopKitHunger = cfg.Bind("ItemTrees", "TopKitHunger", 0.05f, "Bandage tree: hunger (0-1 of the bar) the level-6 Radiant Health Pack and Abyssal Medkit also fill.");
        TopKitGlass = cfg.Bind("ItemTrees", "TopKitGlass", 5, "Bandage tree: glass (0-100) the level-6 Radiant Health Pack also removes (the Abyssal Medkit shatters all of it anyway).");
        // Six values, one per balloon level. At the 2 m/s rise speed, 2.5, 4, 6, 8 and 10 s climb
        // 5, 8, 12, 16 and 20 m, and 0 keeps vanilla floating. Step 9 of the ladder rewrites this
        // text to the same list once.
        BalloonFlightSeconds = cfg.Bind("ItemTrees", "BalloonFlightSeconds", "0, 2.5, 4, 6, 8, 10", "Seconds of flight per balloon level: three single-balloon levels, then three bunch levels (0 = vanilla floating). Every flight climbs at BalloonRiseSpeed: at 2 m/s that is 5 / 8 / 12 / 16 / 20m.");
        BalloonRiseSpeed = cfg.Bind("ItemTrees", "BalloonRiseSpeed", 2f, "How fast a balloon flight climbs (m/s).");
        BalloonAirControl = cfg.Bind("ItemTrees", "BalloonAirControl", 2f, "Steering multiplier while a balloon flies you.");
        BalloonPopJump = cfg.Bind("ItemTrees", "BalloonPopJump", 6f, "Upward speed (units/s) of popping a balloon by jumping in the air (0 = off).");
        TintItems = cfg.Bind("ItemTrees", "TintItems", true, "Colour items by their level.");
        RarityCurve = cfg.Bind("Loot", "RarityCurve", true, "Early biomes roll mostly common items; rarer items get more likely as the run climbs.");
        Blessings = cfg.Bind("Systems", "Blessings", true, "Revive statues bless every scout (+2 levels or a fusion) when nobody needs reviving. Ancient Luggage blesses whoever opens it.");
        // Flare switches: an unlit flare can reroll a crate, and lighting one calls a supply
        // crate. The four luggage weights below pick that crate's kind.
        FlareReroll = cfg.Bind("Flare", "Reroll", true, "An unlit flare in your pockets adds a REROLL button to crate screens: the flare is spent and the whole crate is dealt again.");
        FlareSupplyDrop = cfg.Bind("Flare", "SupplyDrop", true, "Lighting a flare anywhere but the peak slams a big supply crate down beside you (at the peak it still calls the helicopter).");
        // The four weights are shares of their sum. The defaults 0.4 + 0.3 + 0.2 + 0.1 total 1, so
        // each is a direct chance. Raising Big to 0.8 makes it 0.8 / 1.4, about 57%.
        FlareBigChance = cfg.Bind("Flare", "BigLuggageChance", 0.4f, "Weight of a Big Luggage for a flare's crate (the four weights are shares of their total).");
        FlareExplorerChance = cfg.Bind("Flare", "ExplorerLuggageChance", 0.3f, "Weight of an Explorer's Luggage for a flare's crate.");
        FlareClownChance = cfg.Bind("Flare", "ClownLuggageChance", 0.2f, "Weight of a Clown Luggage for a flare's crate.");
        FlareAncientChance = cfg.Bind("Flare", "AncientLuggageChance", 0.1f, "Weight of an Ancient Luggage (a blessing) for a flare's crate.");
        // The host's timed drops come while anyone is out on the mountain. By default they skip
        // the Shore and wait until the neediest scout has gone 5 minutes without an item card.
        TimedDrops = cfg.Bind("Supply", "TimedDrops", true, "Host: while anyone is out on the mountain (not at a campfire, the crash site or a blood moon), a supply crate floats down on balloons near the scout carrying the least.");
        DropOnShore = cfg.Bind("Supply", "TimedDropsOnShore", false, "Timed supply drops on the Shore (the first biome). Off = they start in the second biome.");
        DropItemCardMinutes = cfg.Bind("Supply", "ItemCardMinutes", 5f, "A timed drop only comes when the scout carrying the least hasn't taken an item card (any crate pick, or a blessing card that gives an item - not levels) for this many minutes. 0 = no wait.");
        // Text ranges rolled fresh after each drop, chosen by squad size: 180-360 s solo, 180-300
        // for two, 180-240 for three to four, and a fixed 180 for five or more.
        DropSolo = cfg.Bind("Supply", "IntervalSolo", "180-360", "Solo: seconds out on the mountain between timed supply drops, rolled fresh after each one (\"min-max\", or one number).");
        DropDuo = cfg.Bind("Supply", "IntervalTwoScouts", "180-300", "2 scouts: seconds between timed supply drops (\"min-max\").");
        DropSmall = cfg.Bind("Supply", "IntervalThreeToFour", "180-240", "3-4 scouts: seconds between timed supply drops (\"min-max\").");
        DropBig = cfg.Bind("Supply", "IntervalFivePlus", "180", "5+ scouts: seconds between timed supply drops (\"min-max\").");
        // Groups apply only from 5 scouts up. Everyone in a group is within 100 m of everyone else
        // in it, and each group gets its own crate.
        DropClusterScouts = cfg.Bind("Supply", "GroupDropsFrom", 5, "With at least this many scouts, every group more than GroupDistance apart gets its own supply crate (picks for that group only). Fewer scouts: one crate for the whole squad.");
        DropClusterMetres = cfg.Bind("Supply", "GroupDistance", 100f, "Supply drop groups: everyone in a group is within this many metres of everyone else in it.");
        EmptyHandedPicks = cfg.Bind("Supply", "EmptyHandedPicks", true, "Opening a supply crate with empty pockets lets you take two cards.");
        DropTrappedChance = cfg.Bind("Supply", "TrappedChance", 0.12f, "Chance a supply crate carries the level's own crate trap (the Citadel's sleep gas). Only where the level has one; 0 = never.");
        FindCards = cfg.Bind("Systems", "FindCards", true, "Flare and Lantern show a card the first time you pick each up in a run.");
        // Curio relics are starting relics, one per scout, and never raise a moon. The wake notice
        // shows once per run while a scout has none.
        CurioRelics = cfg.Bind("Curios", "StartingRelics", true, "Bugle, Binoculars, Compass, Frisbee and Bing Bong offer a starting relic (one per scout, never raises a blood moon).");
        CurioWakeNotice = cfg.Bind("Curios", "WakeNotice", true, "Waking at the crash site shows \"Something survived the crash\" (once per run, only while you have no starting relic).");
        CurioPingSeconds = cfg.Bind("Curios", "PingSeconds", 10f, "Binoculars / Compass relics: seconds between pings.");
        // Binoculars and Compass ping every 10 s. Each card of a crate the holder rolls has a 0.1
        // chance of turning into healing, food or a tool.
        CurioCrateBoost = cfg.Bind("Curios", "CrateBoost", 0.1f, "Bugle / Binoculars / Compass relics: chance each card of a crate you roll becomes healing / food / a tool.");
        FrisbeeHitsScouts = cfg.Bind("Curios", "FrisbeeHitsScouts", true, "Frisbee relic: throws knock back other scouts too (off = enemies only).");
        FrisbeeForce = cfg.Bind("Curios", "FrisbeeForce", 1500f, "Frisbee relic: knockback force of a fast throw.");
        // Bing Bong pranks come at random waits between 120 and 240 s with the defaults.
        BingBongMinSeconds = cfg.Bind("Curios", "BingBongMinSeconds", 120f, "Bing Bong relic: shortest wait between pranks.");
        BingBongMaxSeconds = cfg.Bind("Curios", "BingBongMaxSeconds", 240f, "Bing Bong relic: longest wait between pranks.");
        // A one-time marker, separate from DefaultsVersion, so it works whatever step the ladder
        // is at.
        var bbUpdated = cfg.Bind("Curios", "BingBongTimerUpdated", false, "Set by the mod once it has moved the old Bing Bong timer default. Leave it.");
        if (!bbUpdated.Value)
        {
            // Only a stored 180, within 0.01, becomes 240, so 180.005 moves but 180.02 stays. Any
            // other player-chosen maximum is kept, and on a fresh file the default is already 240.
            if (System.Math.Abs(BingBongMaxSeconds.Value - 180f) < 0.01f) BingBongMaxSeconds.Value = 240f;
            bbUpdated.Value = true;
        }
        // Hide-and-seek length of 30 to 60 s, lights out for 30 s, and a teleport of up to 30 m.
        // The gift is at max level with a 0.1 chance.
        BingBongHideMin = cfg.Bind("Curios", "BingBongHideMin", 30f, "Bing Bong hide and seek: shortest time (s) one of your items is gone.");
        BingBongHideMax = cfg.Bind("Curios", "BingBongHideMax", 60f, "Bing Bong hide and seek: longest time (s) one of your items is gone.");
        BingBongDarkSeconds = cfg.Bind("Curios", "BingBongDarkSeconds", 30f, "Bing Bong lights out: how long (s) your screen goes dark.");
        BingBongBlinkRange = cfg.Bind("Curios", "BingBongBlinkRange", 30f, "Bing Bong teleport: how far (m) he can blink you, up, down or sideways, to flat ground.");
        BingBongGiftMaxChance = cfg.Bind("Curios", "BingBongGiftMaxChance", 0.1f, "Bing Bong gift: the chance (0-1) it comes at max level instead of level 1.");
        // F by default. Like the other keys, it is stored as a Key name in the file.
        FlashlightKey = cfg.Bind("Curios", "FlashlightKey", Key.F, "Bing Bong lights out: the key that turns your flashlight on and off.");
        // Applies only with blood moons off. Binding a relic then sets the Scoutmaster hunting for
        // 60 s, and 0 turns this off.
        HuntSeconds = cfg.Bind("Relics", "ScoutmasterHuntSeconds", 60f, "Only with blood moons off: binding a relic sets the Scoutmaster hunting everyone for this long (0 = off).");
        RelicDrops = cfg.Bind("Relics", "DropOnDeath", true, "Dying drops your relics as amulets; whoever picks one up gets that exact relic.");
        // Keeps each scout's run state in the mod's own file when the game saves at a campfire.
        // Off makes a continued run start the mod's side fresh.
        CampfireKits = cfg.Bind("Rejoin", "CampfireSaves", true, "When the game saves the run at a campfire, Rogue Climb keeps every scout's pockets, relics, levels and the rest in its own file (BepInEx/PeakRoguelike/campfire-kits.txt, never in the game's save). Continuing that run from the main menu brings them back. Off = a continued run starts Rogue Climb's side fresh.");
        // Off keeps the game's amulet order, Daily shuffles it by the day's map, and EveryRun
        // reshuffles each run. The host's value is the one used.
        StatueOrder = cfg.Bind("Relics", "StatueOrder", PeakRoguelike.StatueOrder.Off, "Which amulet sits on each biome's statue (the suns follow). Off = the game's own order; Daily = shuffled by the day's map, the same for everyone that day; EveryRun = a new order every run. The host's setting counts - also on the airport ticket and in F8.");
        // The ladder's position. Each block below runs only while the stored number is under its
        // step, applies that step and stores the step number, so steps run in order and each at
        // most once per file. A fresh file reads 0 and runs all sixteen, a file at 9 runs steps 10
        // to 16, and one at 16 or above runs none.
        var legacy = cfg.Bind("Internal", "DefaultsVersion", 0, "Which release's defaults this file has been brought up to. Leave it alone.");
        // This step assigns outright: whatever the file held for these four entries is replaced.
        // The values equal the current defaults, so on a fresh file only the log line shows a
        // change.
        if (legacy.Value < 1)
        {
            DevMoonEveryNight.Value = true;
            DevMoonOnPickup.Value = true;
            SunLight.Value = 1f;
            SunSkyBlend.Value = 0.8f;
            // The step number is stored only after its assignments, so the next block's check sees
            // this step as done.
            legacy.Value = 1;
            // Plugin.Log writes one info line per step that runs, so a fresh file logs all
            // sixteen.
            Plugin.Log.LogInfo("Config: blood moons every night and on pickup, sunlight colour 100%, sky colour 80% (new defaults).");
        }
        if (legacy.Value < 2)
        {
            // Forced outright, like the steps before it. Both values match their current defaults
            // of 120 s and 20 s.
            SunGreenRainEvery.Value = 120f;
            SunGreenFoodLife.Value = 20f;
            legacy.Value = 2;
            Plugin.Log.LogInfo("Config: green sun food storms every 120s, rained food gone after 20s (new defaults).");
        }
        if (legacy.Value < 3)
        {
            // Resets crate and item XP caps to 1 and 1.5 levels and turns StackByLevel off,
            // overriding whatever the file held.
            XpCrateLevels.Value = 1f;
            XpItemLevels.Value = 1.5f;
            StackByLevel.Value = false;
            legacy.Value = 3;
            Plugin.Log.LogInfo("Config: crate XP up to 1 level a biome, item XP up to 1.5, everything stacks to 3 (new defaults).");
        }
        if (legacy.Value < 4)
        {
            // Sets four values at once: climb 2.5 levels a biome, a 20-minute fast clear, 1 zombie
            // per scout and moonlight 1.6. Each is forced regardless of the stored value.
            XpClimbLevels.Value = 2.5f;
            XpBiomeMinutes.Value = 20f;
            BmZombiesPerScout.Value = 1;
            BmMoonLight.Value = 1.6f;
            legacy.Value = 4;
            Plugin.Log.LogInfo("Config: climb 2.5 levels a biome, fast clear over 20 min, 1 zombie per scout, brighter blood moonlight (new defaults).");
        }
        if (legacy.Value < 5)
        {
            // The Scoutmaster sprints only while his prey is more than 20 m away. This is forced
            // for files below step 5.
            BmScoutmasterSprintDistance.Value = 20f;
            legacy.Value = 5;
            Plugin.Log.LogInfo("Config: the Scoutmaster walks the last 20m (new default).");
        }
        if (legacy.Value < 6)
        {
            DevShareRelics.Value = true;
            legacy.Value = 6;
            Plugin.Log.LogInfo("Config: shared relic pickups on (new default).");
        }
        if (legacy.Value < 7)
        {
            // The tornado's slow-down distance becomes 150 m, forced once.
            BmTornadoNear.Value = 150f;
            legacy.Value = 7;
            Plugin.Log.LogInfo("Config: blood moon tornado slows to just under sprint speed within 150m (new default).");
        }
        if (legacy.Value < 8)
        {
            // Forces the sprint reference that the tornado's chase speed is derived from (0.85 x
            // 7.8).
            BmTornadoSprintRef.Value = 7.8f;
            legacy.Value = 8;
            Plugin.Log.LogInfo("Config: scout sprint speed locked at the measured 7.8 (new default).");
        }
        if (legacy.Value < 9)
        {
            // Writes the six-level text back in full. A custom per-level list is replaced once.
            BalloonFlightSeconds.Value = "0, 2.5, 4, 6, 8, 10";
            legacy.Value = 9;
            Plugin.Log.LogInfo("Config: balloon flights nerfed - 2 m/s, 20m at most (new default).");
        }

        if (legacy.Value < 10)
        {
            // Campfire XP becomes 0 for files below step 10, overriding any stored amount.
            XpCampfire.Value = 0;
            legacy.Value = 10;
            Plugin.Log.LogInfo("Config: no campfire XP - the lit campfire blesses you instead (new default).");
        }
        if (legacy.Value < 11)
        {
            // Guarded like the two flag checks above: only an untouched old 3 becomes 5. Any other
            // number the player set stays.
            if (GlassPerTrigger.Value == 3) GlassPerTrigger.Value = 5;
            legacy.Value = 11;
            Plugin.Log.LogInfo("Config: relics cost 5 glass a trigger (new default).");
        }
        if (legacy.Value < 12)
        {
            // Forces relay moons on. Stacked moons stay available through the airport ticket's
            // setting.
            BmRelay.Value = true;
            legacy.Value = 12;
            Plugin.Log.LogInfo("Config: blood moons are relays - one hazard at a time (new default; Stacked on the airport ticket).");
        }
        if (legacy.Value < 13)
        {
            // Forces OnPickup once. A player who chooses OnRead afterwards keeps it, because this
            // step never runs again.
            AmuletCardsWhen.Value = AmuletCards.OnPickup;
            legacy.Value = 13;
            Plugin.Log.LogInfo("Config: amulets open their relic cards on pickup again (new default).");
        }
        if (legacy.Value < 14)
        {
            // Three zombie and Scoutmaster values reset together: a full-pace watched walk, a
            // 30-unit sprint range and a 1.9 s lunge rest.
            BmWatchedWalk.Value = 1f;
            BmZombieSprintDistance.Value = 30f;
            BmZombieLungeRest.Value = 1.9f;
            legacy.Value = 14;
            Plugin.Log.LogInfo("Config: the Scoutmaster walks at full pace when watched, zombies sprint from 30 and rest 1.9s (new defaults).");
        }
        if (legacy.Value < 15)
        {
            // The logo tint goes back to 0, meaning the logo keeps its own colours.
            MenuLogoTint.Value = 0f;
            legacy.Value = 15;
            Plugin.Log.LogInfo("Config: the PEAK logo keeps its own colours on the menu (new default).");
        }
        if (legacy.Value < 16)   // the very old 11-pocket default
        {
            // Only an exact 11 moves to 6. Since 11 is also the top of the accepted range, a
            // player who had picked 11 on purpose is moved to 6 as well, once.
            if (MaxPockets.Value == 11) MaxPockets.Value = 6;
            // 16 is the last step here, so from now on every launch skips the whole ladder.
            legacy.Value = 16;
            Plugin.Log.LogInfo("Config: most pockets back to 6 (the old default was 11).");
        }
    }
}
