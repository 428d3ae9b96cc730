using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Random = UnityEngine.Random;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace PeakRoguelike;

/// <summary>
/// Starting relics: one of five curios, picked on the Shore (or at the next
/// flat ground for a late joiner), that lasts the whole run. Each gives a
/// passive effect and tilts matching crate loot. The pick is shared with the
/// room through a player property so other modded players see its effects.
/// </summary>
[HarmonyPatch]
internal class CurioRelics : MonoBehaviour
{
    /// <summary>
    /// Holds (int)Curio. StillChoosing reads a missing value, a non-int or 0 as no pick yet.
    /// </summary>
    private const string PropKey = "prl.cur";

    // A PEAK unit is 1.6 metres.
    private const float M = 0.625f;

    /// <summary>The relic this player carries. None until they take one.</summary>
    internal static Curio Mine { get; private set; }


    private static CurioRelics self;
    private static readonly Curio[] Kinds =
        { Curio.Bugle, Curio.Binoculars, Curio.Compass, Curio.Frisbee, Curio.BingBong };
    private static float nextCratePing, nextItemPing, nextPrank;
    private static Luggage markedCrate;
    private static Item markedItem;
    private static string markedName = "";


    internal static void Install()
    {
        var host = new GameObject("PEAK Roguelike - Curio relics");
        DontDestroyOnLoad(host);
        host.hideFlags = HideFlags.HideAndDontSave;
        self = host.AddComponent<CurioRelics>();
    }

    internal static void Reset()
    {
        Mine = Curio.None;
        wakeNoticed = sawShore = titleDone = titleStarted = false;
        awakeSince = flatSince = -1f;
        declinedAt = -1;
        BingBongPranks.Reset();
        LightsOut.End();
        Publish();
    }

    internal static void Capture(KitData k)
    {
        k.Curio = Mine.ToString();
        k.SawShore = sawShore;
        k.WakeNoticed = wakeNoticed;
        k.DeclinedAt = declinedAt;
    }

    internal static void Restore(KitData k)
    {
        Mine = Enum.TryParse(k.Curio, out Curio c) ? c : Curio.None;
        // Holding a relic implies the Shore was seen, so a restored run never gets the late pick;
        // seeing the Shore implies the wake notice is done.
        sawShore = k.SawShore || Mine != Curio.None;
        wakeNoticed = k.WakeNoticed || sawShore;
        declinedAt = k.DeclinedAt;

        flatSince = -1f;
        // Restored relics ping a second later and prank after a fresh random delay between the
        // configured bounds.
        var soon = Time.time + 1f;
        nextScoutPing = nextItemPing = nextCratePing = soon;
        nextPrank = Time.time + Random.Range(ModConfig.BingBongMinSeconds.Value,
            ModConfig.BingBongMaxSeconds.Value);

        Publish();
        RunState.Touch();
    }

    /// <summary>
    /// A player with no relic gets the pick kept as a saved pick, to be
    /// claimed later. Returns false when a relic is already bound.
    /// </summary>
    internal static bool RestoreSaved()
    {
        if (Mine != Curio.None) return false;
        // int.MaxValue means set aside for good: LatePick never offers the pick again, and only
        // the saved pick can bring it back.
        declinedAt = int.MaxValue; // the Shore pick has gone; this is its place

        // The saved pick reopens the full five-card choice and can be claimed only while no relic
        // is bound.
        SavedPicks.Save("curio", "Starting relic", () => ShowLatePick(), () => Mine == Curio.None);
        return true;
    }

    internal static void Wipe()
    {
        if (Mine == Curio.None) return;
        Plugin.Log.LogInfo($"Curio relic: the Void took the {Name(Mine)}.");
        Mine = Curio.None;
        BingBongPranks.Reset();
        LightsOut.End();
        Marker.Hide();
        Publish();
        RunState.Touch();
    }

    /// <summary>Which relic an item spawn is, from what it is made of.</summary>
    internal static Curio KindOf(Item item)
    {
        if (item == null) return Curio.None;
        // A magic bugle also carries BugleSFX and is excluded here.
        if (item.GetComponent<BugleSFX>() != null && item.GetComponent<MagicBugle>() == null)
            return Curio.Bugle;
        if (item.GetComponentInChildren<Actions_Binoculars>(true) != null) return Curio.Binoculars;

        // The pirate compass isn't a relic kind; ItemOf also passes over the warp compass when
        // choosing the icon item.
        if (item.GetComponentInChildren<CompassPointer>(true) is { } p && p.compassType != CompassPointer.CompassType.Pirate)
            return Curio.Compass;
        if (item.GetComponent<Frisbee>() != null) return Curio.Frisbee;
        if (item.GetComponent<BingBong>() != null) return Curio.BingBong;
        return Curio.None;
    }

    internal static string Name(Curio c) => c switch
    {
        Curio.Bugle      => "Bugle",
        Curio.Binoculars => "Binoculars",
        Curio.Compass    => "Compass",
        Curio.Frisbee    => "Frisbee",
        Curio.BingBong   => "Bing Bong",
        _ => "",
    };

    internal static string Desc(Curio c) => c switch
    {
        Curio.Bugle      => "Helping hand: 1.5x reach and pull.\n"
                          + "Helping hands pull you up 1.5x harder.\n"
                          + "Scouts you carry weigh 0.5x.\n"
                          + "You always sense the nearest scout.\n"
                          + "More healing in your crates.",
        Curio.Binoculars => $"Every {ModConfig.CurioPingSeconds.Value:0} seconds, "
                          + "you sense the nearest useful thing lying out in the world.\n"
                          + "More food in your crates.",
        Curio.Compass    => $"Every {ModConfig.CurioPingSeconds.Value:0} seconds, "
                          + "you sense the nearest unopened crate.\n"
                          + "More tools in your crates.",
        Curio.Frisbee    => "Everything you throw knocks back whatever it hits.",
        Curio.BingBong   => "He wants to play.",
        _ => "",
    };

    internal static Item ItemOf(Curio c) => c == Curio.None ? null
        : Items.Database.FirstOrDefault(i =>
        i != null && KindOf(i) == c
        && (c != Curio.Compass || !(i.GetComponentInChildren<CompassPointer>(true) is { } pointer
            && pointer.compassType == CompassPointer.CompassType.Warp)));


    // ------------------------------------------------------------------ holders

    /// <summary>
    /// The relic a player was dealt, from the property his mod shared.
    /// </summary>
    internal static Curio Of(Photon.Realtime.Player p) => p.IsLocal ? Mine
        : p.CustomProperties.TryGetValue(PropKey, out var v) && v is int i ? (Curio)i
          : Curio.None;

    /// <summary>
    /// Whether this player has a relic of that kind, his own or one granted
    /// through Badges.
    /// </summary>
    internal static bool Has(Curio kind)
        => kind != Curio.None && (Mine == kind || Badges.GrantsCurio(PhotonNetwork.LocalPlayer, kind));

    private static bool AnyActive
    {
        get
        {
            // Mine is checked first so the Badges lookups run only for players without a relic of
            // their own.
            if (Mine != Curio.None) return true;
            foreach (var k in Kinds) if (Has(k)) return true;
            return false;
        }
    }

    /// <summary>A just-granted companion awaits its first ping (Badges calls this when it books one in).</summary>
    internal static void BadgeBound(Curio c)
    {
        var soon = Time.time + 1f;
        nextScoutPing = nextItemPing = nextCratePing = soon;
        if (c == Curio.BingBong)
            nextPrank = Time.time + Random.Range(
                ModConfig.BingBongMinSeconds.Value, ModConfig.BingBongMaxSeconds.Value);
    }

    /// <summary>Whether a character on screen (local or remote) carries a relic.</summary>
    internal static bool Holds(Character c, Curio kind)
    {
        if (c == null || kind == Curio.None) return false;
        if (c.IsLocal) return Has(kind);
        // A remote character without a view or owner never counts as holding a relic.
        var owner = ((MonoBehaviourPun)c).photonView?.Owner;
        if (owner != null)
        {
            if (owner.CustomProperties.TryGetValue(PropKey, out var v) && v is int i && (Curio)i == kind)
                return true;
            return Badges.GrantsCurio(owner, kind);
        }
        return false;
    }


    internal static bool OnShore => MapHandler.Exists && Singleton<MapHandler>.Instance.currentSegment == 0;

    /// <summary>
    /// True on the Shore while this player, or any other modded player in
    /// the room, has not taken a relic yet.
    /// </summary>
    internal static bool StillChoosing
    {
        get
        {
            if (!MapHandler.Exists || Singleton<MapHandler>.Instance.currentSegment != 0) return false;
            if (Mine == Curio.None) return true;
            if (!PhotonNetwork.InRoom) return false;

            // Only modded players count, since players without the mod never publish the property.
            return PhotonNetwork.PlayerList.Any(p => !p.IsLocal
                    && Modless.HasMod(p)
                    && (!p.CustomProperties.TryGetValue(PropKey, out var v)
                        || v is not int i || i == 0));
        }
    }

    private static void Publish()
    {
        // Outside a room the pick stays local only. A failed publish is logged, not thrown, so
        // Bind and Reset still finish.
        if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
        try
        {
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [PropKey] = (int)Mine });
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't share the starting relic: {e.Message}"); }
    }

    internal static void Bind(Curio c)
    {
        Mine = c;
        Publish();
        RunState.Touch();

        // The first pings come a second after binding.
        var soon = Time.time + 1f;
        nextScoutPing = nextItemPing = nextCratePing = soon;
        nextPrank = Time.time + Random.Range(
            ModConfig.BingBongMinSeconds.Value, ModConfig.BingBongMaxSeconds.Value);

        Hud.Banner("STARTING RELIC", Name(c), ChoiceScreen.Cream, "");
        Plugin.Log.LogInfo($"Curio relic: bound the {Name(c)}.");
    }

    internal static void ShowCard(Item item, Character who, Curio c)
    {
        // A player who already carries a relic sees the card locked. OnConfirm checks Mine again
        // in case a relic was bound while the screen was open.
        var someoneElsesPick = Mine != Curio.None;
        ChoiceScreen.Show(new ScreenSpec
        {
            Title    = "STARTING RELIC",
            Subtitle = someoneElsesPick ? $"You carry the {Name(Mine)}" : "Choose one",
            Confirm  = someoneElsesPick ? "ONE RELIC ONLY" : "BIND",
            BackHint = "Leave it",
            Locked   = someoneElsesPick,
            Cards    = new List<CardSpec> { Card(c, Items.Icon(item)) },

            StillValid = () => item != null && who != null
                               && Vector3.Distance(who.Center, item.Center()) < 3.75f,
            OnConfirm = _ => { if (Mine == Curio.None) Bind(c); },
            OnBack    = () => { },
            OnCancelled = () => { },
        });
    }

    private static CardSpec Card(Curio c, Texture icon) => new()
    {
        Style = CardStyle.Perk,
        Theme = PerkTheme.Explorer,
        Title = Name(c),
        Tag   = "Relic",
        TagColor = ChoiceScreen.ThemeGlow(PerkTheme.Explorer),
        Body  = Desc(c),
        Footer = "Lasts the whole run",
        Icon  = icon,
    };

    internal static void DevBind(Curio c)
    {
        Mine = Curio.None;
        Bind(c);
    }

    // --- The wake notice ------------------------------------------------
    //
    // On the Shore, once the player has been awake for a while and the
    // Shore's own title has finished, a banner tells them a relic is
    // waiting. Five seconds awake counts as having seen the Shore.

    private static bool wakeNoticed, sawShore;
    private static float awakeSince = -1f;

    private static void WakeNotice(Character me)
    {
        if (wakeNoticed || !ModConfig.CurioRelics.Value) return;
        if (me == null || me.data.dead || !MapHandler.Exists)
        {
            awakeSince = -1f;
            return;
        }
        // Leaving the Shore before the notice showed marks it done, so it never appears in a later
        // biome.
        if (Singleton<MapHandler>.Instance.currentSegment != 0)
        {
            wakeNoticed = true;
            return;
        }
        if (!me.data.fullyConscious || me.data.passedOut || LoadingScreenHandler.loading)
        {
            // Held back, not counted, while the player isn't awake or the
            // level is still loading.
            awakeSince = -1f;
            return;
        }
        if (awakeSince < 0f) awakeSince = Time.time;

        var awake = Time.time - awakeSince;
        // Five seconds awake counts as having seen the Shore, which rules out the late-join pick
        // for this run.
        if (awake >= 5f) sawShore = true;

        if (Mine != Curio.None || !ModConfig.CurioWakeNotice.Value)
        {
            // With a relic already held, or the notice turned off, no banner shows; the notice is
            // only marked done once the Shore counts as seen.
            if (sawShore) wakeNoticed = true;
            return;
        }
        // Waits for the Shore's title to finish; if no title ever started,
        // it goes ahead after ten seconds awake.
        if (awake < 1f || (titleStarted ? !titleDone : awake < 10f)) return;

        wakeNoticed = sawShore = true;
        Hud.Banner("", "Something survived the crash", ChoiceScreen.LevelGold,
            "It's waiting for you.");
        Plugin.Log.LogInfo($"Curio relic: wake notice shown ({(titleDone ? "after the Shore title" : "no title seen")}).");
    }

    // The Shore's SetHeroTitle run, watched until its canvas goes away.
    private static bool titleStarted, titleDone;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GUIManager), "SetHeroTitle")]
    private static void HeroTitle(GUIManager __instance)
    {
        // Only the first SetHeroTitle on the Shore is watched; later calls leave titleDone as it
        // is.
        if (self == null || !MapHandler.Exists || Singleton<MapHandler>.Instance.currentSegment != 0
            || titleStarted) return;
        titleStarted = true;
        self.StartCoroutine(WatchTitle(__instance));
    }

    private static IEnumerator WatchTitle(GUIManager gui)
    {
        // The canvas is first checked a frame after SetHeroTitle runs.
        yield return null;
        while (gui != null && gui.heroCanvasObject != null && gui.heroCanvasObject.activeSelf)
            yield return null;
        titleDone = true;
    }

    // --- Relics for late joiners -------------------------------------------
    //
    // A player who never saw the Shore gets the pick at the next biome once
    // they have stood on flat ground for a second. Cancelling sets it aside
    // for that biome; leaving or skipping it sets it aside for good.

    private static int declinedAt = -1;
    private static float flatSince = -1f;

    private static void LatePick(Character me)
    {
        if (!ModConfig.CurioRelics.Value || Mine != Curio.None || sawShore
            || ChoiceScreen.IsOpen || VoidRun.Active)
        {
            flatSince = -1f;
            return;
        }
        if (me == null || !MapHandler.Exists || LoadingScreenHandler.loading)
        {
            flatSince = -1f;
            return;
        }
        var seg = Singleton<MapHandler>.Instance.currentSegment;
        // declinedAt equal to this segment means it was cancelled here, so the pick returns at the
        // next biome. It never shows on the Shore, where the Shore pick applies.
        if (seg == 0 || seg == declinedAt || declinedAt == int.MaxValue || !Xp.OnFlatGround(me))
        {
            flatSince = -1f;
            return;
        }
        if (flatSince < 0f) flatSince = Time.time;
        if (Time.time - flatSince < 1f) return; // a second on flat ground first

        flatSince = -1f;
        // A screen that couldn't open counts as a cancel for this biome, so it isn't retried every
        // second.
        if (ShowLatePick())
            Plugin.Log.LogInfo($"Curio relic: late-join pick shown (biome {seg}).");
        else
            declinedAt = seg;
    }

    private static bool ShowLatePick()
    {
        // The confirmed card index selects from this array, so its order must match the Cards list
        // built from it.
        var kinds = new[] { Curio.Bugle, Curio.Binoculars, Curio.Compass, Curio.Frisbee, Curio.BingBong };
        var seg = MapHandler.Exists ? Singleton<MapHandler>.Instance.currentSegment : 0;
        return ChoiceScreen.Show(new ScreenSpec
        {
            Title       = "STARTING RELIC",
            Subtitle    = "Choose one",
            Confirm     = "BIND",
            Cards       = kinds.Select(k => Card(k, Items.Icon(ItemOf(k)))).ToList(),
            StillValid  = () => Mine == Curio.None,
            OnConfirm   = i => { if (Mine == Curio.None) Bind(kinds[i]); },
            OnBack      = () => { declinedAt = int.MaxValue; SavedPicks.Save("curio", "Starting relic", () => ShowLatePick(), () => Mine == Curio.None); },
            OnSkip      = () => { declinedAt = int.MaxValue; Plugin.Log.LogInfo("Curio relic: late-join pick skipped."); },
            SkipName    = "Starting relic",
            OnCancelled = () => declinedAt = seg,
        });
    }


    // ------------------------------------------------------------------ per frame

    private void Update()
    {
        // While Kit.Holding is set, nothing here runs, not even marker hiding.
        if (Kit.Holding) return;
        try { WakeNotice(Character.localCharacter); }
        catch (Exception e) { wakeNoticed = true; Plugin.Log.LogError($"Wake notice failed: {e}"); }
        try { LatePick(Character.localCharacter); }
        catch (Exception e) { sawShore = true; Plugin.Log.LogError($"Late relic pick failed: {e}"); }

        if (Character.localCharacter is { } revealChar && revealChar)
        {
            // Runs before the relic checks below, so it ticks even with relics off, no relic held
            // or the player dead.
            try { BingBongPranks.TickHidden(revealChar); }
            catch (Exception e) { Plugin.Log.LogError($"Bing Bong hidden item failed: {e}"); }
        }

        // The explicit null check also catches a destroyed Unity object, which pattern matching
        // still treats as present.
        if (!ModConfig.CurioRelics.Value || !AnyActive
            || Character.localCharacter is not { } me || me == null || me.data == null || me.data.dead)
        {
            Marker.Hide();
            return;
        }

        try
        {
            TickCompass(me);
            TickBinoculars(me);
            TickBugle(me);

            if (Has(Curio.BingBong) && Time.time >= nextPrank)
                BingBongPranks.Tick(me, ref nextPrank);
        }
        catch (Exception e)
        {
            // Back off for half a minute rather than failing every frame.
            var later = Time.time + 30f;
            nextPrank = nextItemPing = nextCratePing = later;
            Marker.Hide();
            Plugin.Log.LogError($"Curio relic failed: {e}");
        }
    }

    /// <summary>World units to metres. One PEAK unit is 1.6 metres.</summary>
    private static float MetresTo(Character me, Vector3 p) => Vector3.Distance(me.Center, p) / M;

    /// <summary>
    /// Markers skip anything nearer than NearM; all but the binoculars also
    /// skip anything farther than FarM.
    /// </summary>
    private const float NearM = 10f, FarM = 250f;

    private static bool InRange(Character me, Vector3 p, Curio kind)
    {
        var m = MetresTo(me, p);
        // Binoculars have no far limit. 5 units is 8 m and skipped; 160 units is 256 m, beyond
        // every other marker.
        return m >= NearM && (kind == Curio.Binoculars || m <= FarM);
    }

    // --- The walking scout ----------------------------------------------
    // Marked like the others, one scout at a time. Prefers whoever is
    // passed out, then the nearest.
    private static float nextScoutPing;
    private static Character markedScout;

    /// <summary>
    /// Something worth sending a mate back for: food, medicine, a magic bean
    /// or a mushroom. Never anything explosive.
    /// </summary>
    internal static bool Helpful(Item i)
    {
        if (i.GetComponentInChildren<Dynamite>(true) != null
            || i.GetComponentInChildren<ExplosionEffect>(true) != null) return false;

        // Explosives caught by name as well.
        var name = i.gameObject.name.ToLowerInvariant();
        if (name.Contains("dynamite") || name.Contains("bomb") || name.Contains("explos")) return false;
        return Relics.IsFood(i) || Relics.IsHealing(i)
                        || i.GetComponent<MagicBean>() != null
                        || i.GetComponentInChildren<CloudFungus>(true) != null
                        || i.GetComponentInChildren<ShelfShroom>(true) != null;
    }

    private static void TickCompass(Character me)
    {
        if (!Has(Curio.Compass)) { Marker.Hide(0); return; }

        // An opened or vanished crate is replaced at once instead of waiting for the next ping.
        var stale = markedCrate == null || markedCrate.state != Luggage.LuggageState.CLOSED;
        if (Time.time >= nextCratePing || stale)
        {
            // Never more often than every 2 seconds, whatever the config says.
            nextCratePing = Time.time + Mathf.Max(2f, ModConfig.CurioPingSeconds.Value);

            // Respawn chests are not crates to loot, and crates still falling
            // from the sky are left out until they land.
            markedCrate = Luggage.ALL_LUGGAGE
                .Where(l => l != null
                            && l is not RespawnChest
                            && l.state == Luggage.LuggageState.CLOSED
                            && !SkyDrop.Falling(l)
                            && InRange(me, l.Center(), Curio.Compass))
                .OrderBy(l => Vector3.Distance(l.Center(), me.Center))
                .FirstOrDefault();
        }

        Show(me, 0, markedCrate != null && markedCrate.state == Luggage.LuggageState.CLOSED
             ? markedCrate.Center() : null,
             "Crate", Curio.Compass, new Color(0.92f, 0.78f, 0.55f));
    }

    private static void TickBinoculars(Character me)
    {
        if (!Has(Curio.Binoculars)) { Marker.Hide(1); return; }

        var stale = markedItem == null || markedItem.itemState != ItemState.Ground
                    || !markedItem.gameObject.activeInHierarchy;
        if (Time.time >= nextItemPing || stale)
        {
            nextItemPing = Time.time + Mathf.Max(2f, ModConfig.CurioPingSeconds.Value);
            var before = markedItem;
            // A scene-wide search, run only when a ping is due or the mark is stale.
            var found = FindObjectsByType<Item>(FindObjectsSortMode.None);
            var helpful = found
                // Only things lying loose in the world: on the ground, active
                // and held by nobody.
                .Where(i => i != null && i.itemState == ItemState.Ground
                            && i.gameObject.activeInHierarchy
                            && i.holderCharacter == null
                            && InRange(me, i.Center(), Curio.Binoculars)
                            && Helpful(i))
                .ToList();

            markedItem = helpful.OrderBy(i => Vector3.Distance(i.Center(), me.Center)).FirstOrDefault();
            markedName = markedItem != null ? markedItem.GetItemName() : "";
            if (markedItem != before)
                Plugin.Log.LogInfo(markedItem != null
                    ? $"Binoculars: {helpful.Count} helpful item(s), marked {markedItem.gameObject.name.Replace("(Clone)", "").Trim()} at {MetresTo(me, markedItem.Center()):0}m."
                    : "Binoculars: nothing helpful out there.");
        }

        var alive = markedItem != null && markedItem.itemState == ItemState.Ground
                    && markedItem.gameObject.activeInHierarchy;
        Show(me, 1, alive ? markedItem.Center() : null,
             markedName, Curio.Binoculars, new Color(0.60f, 0.95f, 0.55f));
    }

    private static void TickBugle(Character me)
    {
        if (!Has(Curio.Bugle)) { Marker.Hide(2); return; }

        // A scout who dies or leaves range is replaced at once.
        var stale = markedScout == null || markedScout.data.dead
                    || !InRange(me, markedScout.Center, Curio.Bugle);
        if (Time.time >= nextScoutPing || stale)
        {
            nextScoutPing = Time.time + Mathf.Max(2f, ModConfig.CurioPingSeconds.Value);
            var before = markedScout;
            markedScout = Squad.Alive().Where(c => c != me && InRange(me, c.Center, Curio.Bugle))
                .OrderBy(c => c.data.passedOut || c.data.fullyPassedOut ? 0 : 1) // passed-out scouts first
                .ThenBy(c => Vector3.Distance(c.Center, me.Center))
                .FirstOrDefault();
            if (markedScout != before && markedScout != null)
                Plugin.Log.LogInfo($"Bugle: marked {markedScout.characterName} at {MetresTo(me, markedScout.Center):0}m{(markedScout.data.passedOut || markedScout.data.fullyPassedOut ? " (down)" : "")}.");
        }

        var alive = markedScout != null && !markedScout.data.dead;
        Show(me, 2, alive ? markedScout.Center : null,
             alive ? markedScout.characterName : "",
             Curio.Bugle, new Color(1f, 0.84f, 0.45f));
    }

    private static void Show(Character me, int slot, Vector3? at, string name, Curio kind, Color colour)
    {
        // Range is checked again every frame, so a marker hides as soon as the player walks within
        // 10 m. Markers also hide while a choice screen is open.
        if (at == null || ChoiceScreen.IsOpen || !InRange(me, at.Value, kind)) Marker.Hide(slot);
        else Marker.Show(slot, at.Value + Vector3.up * 1.2f * M,
                         $"{name} {MetresTo(me, at.Value):0}m", colour);
    }


    // ------------------------------------------------------------------ crate tiers

    /// <summary>
    /// For each relic held, every crate card not of its kind may, at the
    /// configured chance, be swapped for a card of that kind from the same
    /// crate's spawn pool.
    /// </summary>
    internal static void Boost(Luggage luggage, List<Item> cards)
    {
        if (!ModConfig.CurioRelics.Value) return;

        // Check healing before food: a medical kit reads as food too.
        var passes = new (Curio kind, Func<Item, bool> of)[]
        {
            (Curio.Bugle,      Relics.IsHealing),
            (Curio.Binoculars, Relics.IsFood),
            (Curio.Compass,    Relics.IsMovementItem),
        };

        // Passes run in order, so a later relic's pass can replace a card an earlier pass swapped
        // in when that card isn't of its own kind.
        foreach (var (kind, of) in passes)
        {
            if (!Has(kind)) continue;

            for (var i = 0; i < cards.Count; i++)
            {
                if (of(cards[i])) continue;
                // Rolled once per card that isn't already of this kind. At a 0.25 chance with
                // three such cards, about 0.75 swaps are expected per pass.
                if (Random.value >= ModConfig.CurioCrateBoost.Value) continue;

                // Up to 12 draws from the crate's own pool; if none fits, the card stays as it
                // was. A draw that matches an item ID already among the cards is refused, so a
                // crate never shows the same item twice.
                for (var attempt = 0; attempt < 12; attempt++)
                {
                    var pick = luggage.GetObjectsToSpawn(1, true)
                        ?.Where(o => o != null).Select(o => o.GetComponent<Item>())
                        .FirstOrDefault(x => x != null);
                    if (pick == null || !of(pick)) continue;
                    if (ModConfig.Leveling.Value && Items.IsEarnedOnly(pick)) continue;
                    if (cards.Any(c => c.itemID == pick.itemID)) continue;

                    Plugin.Log.LogInfo($"{Name(kind)} relic: card {cards[i].gameObject.name} -> {pick.gameObject.name}.");
                    cards[i] = pick;
                    break;
                }
            }
        }
    }

    // --- Bugle: helping hands -------------------------------------------
    // A bugle holder's helping hand reaches 6 units instead of 4 and pulls
    // 1.5x harder, the help pose reaches out to 5.5 instead of 3.5, and a
    // carried scout weighs 4 instead of 8. The pull counts when either the
    // helper or the pulled scout holds a bugle.
    private static Character helping;
    private static float nextPullLog;
    private static readonly AccessTools.FieldRef<CharacterAnimations, Character> AnimChar =
        AccessTools.FieldRefAccess<CharacterAnimations, Character>("character");

    internal static float ReachFor(CharacterGrabbing g)
        => ModConfig.CurioRelics.Value && Holds(g.character, Curio.Bugle) ? 6f : 4f;

    /// <summary>
    /// Marks who is helping for the length of Reach, so the DragTowards calls made inside it know
    /// the helper; outside Reach, helping is null and pulls are left as they are.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterGrabbing), "Reach")]
    private static void ReachStart(CharacterGrabbing __instance) => helping = __instance.character;

    /// <summary>
    /// Without this, an exception in Reach would leave a stale helper and make later, unrelated
    /// drags stronger.
    /// </summary>
    [HarmonyFinalizer] // clears even if Reach throws
    [HarmonyPatch(typeof(CharacterGrabbing), "Reach")]
    private static void ReachEnd() => helping = null;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "DragTowards")]
    private static void StrongerPull(Character __instance, ref float force)
    {
        var helper = helping;
        if (helper == null || !ModConfig.CurioRelics.Value) return;

        var bugles = Holds(helper, Curio.Bugle);
        var carried = Holds(__instance, Curio.Bugle);
        if (!bugles && !carried) return;

        // Applied once per call whichever side holds the bugle, so two bugles still give 1.5x,
        // never 2.25x.
        force *= 1.5f;

        if (Time.time < nextPullLog) return;
        nextPullLog = Time.time + 3f;
        var far = Vector3.Distance(helper.Center, __instance.Center);
        // far is in world units; dividing by M gives metres, so 5 units logs as 8.0m, past the
        // vanilla 4.
        Plugin.Log.LogInfo($"Bugle pull: {helper.characterName} pulled {__instance.characterName} from {far / M:0.0}m ({far:0.0}u{(far > 4f ? ", past vanilla reach" : "")}), " +
            $"bugle on {(bugles && carried ? "both" : bugles ? "helper" : "pulled scout")}.");
    }

    internal static float HelpArmFor(CharacterAnimations a)
        => ModConfig.CurioRelics.Value && Holds(AnimChar(a), Curio.Bugle) ? 5.5f : 3.5f;

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CharacterAnimations), "Update")]
    private static IEnumerable<CodeInstruction> LongerHelpArm(IEnumerable<CodeInstruction> code)
    {
        var done = false;
        foreach (var ci in code)
        {
            // Only the first 3.5 is replaced. The pushed self and the call to HelpArmFor leave one
            // float where the constant was, and MoveLabelsFrom keeps any branch that landed on it
            // valid.
            if (!done && ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f && f == 3.5f)
            {
                done = true;
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(ci);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(CurioRelics), nameof(HelpArmFor)));
                continue;
            }
            yield return ci;
        }
        if (!done) Plugin.Log.LogWarning("Bugle relic: couldn't find the help pose's distance.");
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CharacterGrabbing), "Reach")]
    private static IEnumerable<CodeInstruction> LongerReach(IEnumerable<CodeInstruction> code)
    {
        var done = false;
        foreach (var ci in code)
        {
            // Same rewrite as the help pose: only the first 4 in Reach becomes ReachFor(this),
            // labels moved over, so a bugle holder reaches 6 units (9.6 m) instead of 4 (6.4 m).
            if (!done && ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f && f == 4f)
            {
                done = true;
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(ci);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(CurioRelics), nameof(ReachFor)));
                continue;
            }
            yield return ci;
        }
        if (!done) Plugin.Log.LogWarning("Bugle relic: couldn't find the helping hand's reach.");
    }

    internal static int CarryWeight(CharacterAfflictions a)
        => ModConfig.CurioRelics.Value && Holds(a.character, Curio.Bugle) ? 4 : 8;

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
    private static IEnumerable<CodeInstruction> LighterCarry(IEnumerable<CodeInstruction> code)
    {
        var carried = AccessTools.Field(typeof(CharacterData), nameof(CharacterData.carriedPlayer));
        var seen = false;
        var done = false;
        foreach (var ci in code)
        {
            if (ci.LoadsField(carried)) seen = true;
            // The carried scout's weight is the first 8 loaded after carriedPlayer is read; an 8
            // earlier in the method is left alone. The constant is dropped for the loaded self
            // plus a call to CarryWeight, so the stack still holds one int where it stood.
            if (seen && !done && ci.opcode == OpCodes.Ldc_I4_8)
            {
                done = true;
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(ci);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(CurioRelics), nameof(CarryWeight)));
            }
            else yield return ci;
        }
        if (!done) Plugin.Log.LogWarning("Bugle relic: couldn't find the carried scout's weight.");
    }

    // --- Frisbee ----------------------------------------------------------

    /// <summary>
    /// Arms the local player's own thrown items to knock back whatever they
    /// hit while the Frisbee relic is held.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GlobalEvents), "TriggerItemThrown")]
    private static void Thrown(Item item)
    {
        if (!ModConfig.CurioRelics.Value || !Has(Curio.Frisbee)
            || item == null) return;

        // Only the local player's throws; an unknown thrower counts as local.
        var thrower = item.lastThrownCharacter;
        if (thrower is not null && !thrower.IsLocal) return;

        // An item already armed reuses its component, so repeat throws don't stack knockbacks.
        var knock = item.GetComponent<FrisbeeKnock>() ?? item.gameObject.AddComponent<FrisbeeKnock>();
        knock.Arm();
    }

    internal static Texture2D TrayIcon() => Mine == Curio.None ? null : Items.Icon(ItemOf(Mine));
}
