namespace PeakRoguelike;

// The plug-in's own enums. Names travel by ToString / Enum.TryParse into saves, kits and room
// properties, so renaming a member breaks what was saved under the old name.

/// <summary>Ambition stays 0: Stacks tests Generosity with GetValueOrDefault(), and -1 means "no sun".</summary>
public enum RelicGem { Ambition, Generosity, Initiative, Tenacity }

public enum RelicTrigger { Food, Healing, Movement }

internal enum RelicClass { Cursed }

/// <summary>
/// The live trees are the ones Trees.Classify returns. Climbing and Mobility bracket the movement
/// trees, so `is >= Climbing and <= Mobility` reads "a movement tree"; the rest are the names other
/// callers test for.
/// </summary>
public enum TreeId
{
    None = 0,
    Climbing, Rope, Piton, Glider, Balloons, Mobility,
    Bandage, SportsDrink, Food, Light, Antidote,
    Cola, Energy, Ingredient, Berry, Voltree, Blazebloom, HoardingBelly, Scoutmaster, Beef, Fungus,
}

/// <summary>In Badges.Define() order.</summary>
internal enum BadgeId
{
    Cooking, Bouldering, Foraging, Esoterica, LoneWolf, Balloon, LeaveNoTrace, Hasty, BingBong,
    Naturalist, FirstAid, AnimalSerenading, KnotTying, Plunderer, Ultimate, Aeronautics,
    TwentyFourKarat, Astronomy, BundledUp, Toxicology, TreadLightly, Nomad, DisasterResponse,
    CalciumIntake, Wanderer, HangGliding,
}

public enum CraftId { None = 0, Jetpack, SugarRush, FaerieLantern }

/// <summary>Explorer is every switch's fallback.</summary>
public enum PerkTheme { Climber, Mountaineer, Explorer }

public enum CardStyle { Perk, Relic, Fusion }

internal enum Curio { None = 0, Bugle, Binoculars, Compass, Frisbee, BingBong }

internal enum OfferKind { Plain = 0, TreeSpare, TreeLevel, Fork }

/// <summary>Parsed from "prl.SupplyDrop.&lt;Kind&gt;".</summary>
internal enum DropKind { Plain = 0, Big, Explorer, Clown, Ancient }

internal enum DropStyle { Drift = 0, Float }

internal enum StackKind { None = 0, Glider, Count }

/// <summary>Sent as a byte.</summary>
internal enum AuraKind : byte { Siphon, TraumaKit, Purge }

internal enum MoonPath { RiseAndSet = 0, GamesPath }

internal enum AmuletCards { OnPickup = 0, OnRead }

/// <summary>RelicShuffle.Cycle steps through Enum.GetValues, so exactly these three.</summary>
internal enum StatueOrder { Off = 0, Daily, EveryRun }
