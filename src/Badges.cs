using System.Linq;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// The Badge relics: game badges turned into run relics. Each is a statue offer - pick one of three, keep it for the run. The effects themselves
/// live where their behaviour is, gated through Badges.Has; this file owns the list, the grant, the Glass cuts and how they read.
/// </summary>
/// <remarks>
/// Badges whose effect is a companion's starting relic are bound to it: never offered to the scout whose own relic it is, and once taken the
/// badge grants that relic.
/// </remarks>
class Badges : MonoBehaviour
{
    /// <summary>
    /// This room property key is shared by every client; all of them must agree on it and on the
    /// value format.
    /// </summary>
    const string PropKey = "prl.bdg";

    /// <summary>
    /// A Buff of 0.25 shows as 25 through Pct.
    /// </summary>
    internal const float Buff = 0.25f;

    static Badges instance;

    // Esoterica's better chance at a finished fusion.
    internal const float EsotericaBonus = 0.05f;

    // Disaster Response: how much ailment the Rescue Claw heals.
    internal const float RescueHeal = 0.25f;

    const string GoldLine = "<color=#FFC84F>";

    internal static Item Eating;
    internal static bool Falling;

    static readonly System.Collections.Generic.List<Def> defs = new();
    internal static System.Collections.Generic.IReadOnlyList<BadgeId> Owned => owned;
    static readonly System.Collections.Generic.List<BadgeId> owned = new();

    internal static bool Has(BadgeId id) => owned.Contains(id);
    internal static Def Get(BadgeId id) => defs.First(d => d.Id == id);

    static float iconsTried = -99f;
    static System.Collections.Generic.Dictionary<ACHIEVEMENTTYPE, Texture> icons;

    internal static void Install()
    {
        // DontDestroyOnLoad keeps Update, and with it the Leave No Trace bonus, alive across scene
        // loads.
        var go = new GameObject("PEAK Roguelike - Badges");
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        instance = go.AddComponent<Badges>();
        Define();
    }

    internal static void Add(BadgeId id, ACHIEVEMENTTYPE badge, string name, string desc,
        Curio curio = Curio.None)
        => defs.Add(new Def { Id = id, Badge = badge, Curio = curio, Name = name, Desc = desc });

    // Every whole-percent improvement below shows its number ON the badge's card - Pct/GlassCutPct are the one source, so definition and
    // card can't drift. Each desc opens WITH that effect line.
    static int Pct => Mathf.RoundToInt(Buff * 100f);
    static int EsotericaPct => Mathf.RoundToInt(EsotericaBonus * 100f);
    static int RescueHealPct => Mathf.RoundToInt(RescueHeal * 100f);
    /// <summary>
    /// For example, a scale of 0.4 reads as a 60% cut, and any scale above 1 reads as 0%.
    /// </summary>
    static int GlassCutPct => Mathf.RoundToInt((1f - Mathf.Clamp01(ModConfig.BadgeGlassScale.Value)) * 100f);

    static void Define()
    {
        // One phrasing for every matched-glass cut, read back from the same config the multiplier applies.
        string noGlass(string what)
            => $"{what} add {GlassCutPct}% less glass when they fire your relics.";
        // An inherited relic reads whole on the badge's card: the original relic's own words.
        string copy(Curio c) => $"The {CurioRelics.Name(c)} starting relic, on top of your own:\n{CurioRelics.Desc(c)}";

        // The cast value keys the picture lookup in LoadIcons. Define appends to defs, so each
        // badge is listed once only if Install runs once.
        Add(BadgeId.Cooking, (ACHIEVEMENTTYPE)6, "Cooking",
            $"{noGlass("Cooked foods")}\nCooked food feeds and heals {Pct}% more.");
        Add(BadgeId.Bouldering, (ACHIEVEMENTTYPE)8, "Bouldering",
            $"{noGlass("Pitons")}\nYour pitons go in instantly.");
        Add(BadgeId.Foraging, (ACHIEVEMENTTYPE)10, "Foraging",
            $"{noGlass("Berries")}\nBerries feed {Pct}% more; bad berries do {Pct}% less harm.");
        Add(BadgeId.Esoterica, (ACHIEVEMENTTYPE)11, "Esoterica",
            $"Mythical luck: every Ancient Luggage you open has a {EsotericaPct}% better chance to hold a finished fusion.");
        Add(BadgeId.LoneWolf, (ACHIEVEMENTTYPE)13, "Lone Wolf",
            $"Climbing with no scout within 24m costs {Pct}% less stamina.\nClimbing with company costs {Pct}% more.");
        Add(BadgeId.Balloon, (ACHIEVEMENTTYPE)15, "Balloon",
            $"{noGlass("Balloons")}\nBalloon flights go {Pct}% higher.");
        Add(BadgeId.LeaveNoTrace, (ACHIEVEMENTTYPE)16, "Leave No Trace",
            $"You climb {Pct}% faster.\nEvery item you use adds {ModConfig.GlassPerTrigger.Value} glass.");
        Add(BadgeId.Hasty, (ACHIEVEMENTTYPE)17, "Hasty",
            $"You move {Pct}% faster on foot.");
        Add(BadgeId.BingBong, (ACHIEVEMENTTYPE)18, "Bing Bong", copy(Curio.BingBong), Curio.BingBong);
        Add(BadgeId.Naturalist, (ACHIEVEMENTTYPE)19, "Naturalist",
            $"Natural food (berries, mushrooms, fruit, eggs, honey, hot dogs, marshmallows) adds {GlassCutPct}% less glass when it fires your relics.\nPackaged food adds double glass.");
        Add(BadgeId.FirstAid, (ACHIEVEMENTTYPE)22, "First Aid",
            $"Healing heals you {Pct}% more.\nFalls hurt {Pct}% less with a scout within 24m.");
        Add(BadgeId.AnimalSerenading, (ACHIEVEMENTTYPE)24, "Animal Serenading", copy(Curio.Bugle), Curio.Bugle);
        Add(BadgeId.KnotTying, (ACHIEVEMENTTYPE)27, "Knot Tying",
            $"{noGlass("Ropes")}\nYour ropes are {Pct}% longer.");
        Add(BadgeId.Plunderer, (ACHIEVEMENTTYPE)30, "Plunderer", copy(Curio.Compass), Curio.Compass);
        Add(BadgeId.Ultimate, (ACHIEVEMENTTYPE)42, "Ultimate", copy(Curio.Frisbee), Curio.Frisbee);
        Add(BadgeId.Aeronautics, (ACHIEVEMENTTYPE)45, "Aeronautics",
            $"{noGlass("Jetpacks and the Scout Cannon")}\nJetpack fuel lasts {Pct}% longer; the cannon launches you {Pct}% harder.");
        Add(BadgeId.TwentyFourKarat, (ACHIEVEMENTTYPE)46, "24 Karat",
            "You get the Golden Bing Bong: invincible while you hold it - but it's heavy.");
        Add(BadgeId.Astronomy, (ACHIEVEMENTTYPE)49, "Astronomy", copy(Curio.Binoculars), Curio.Binoculars);
        Add(BadgeId.BundledUp, (ACHIEVEMENTTYPE)50, "Bundled Up",
            $"You take {Pct}% less cold.");
        Add(BadgeId.Toxicology, (ACHIEVEMENTTYPE)9, "Toxicology",
            $"You take {Pct}% less poison.");
        Add(BadgeId.TreadLightly, (ACHIEVEMENTTYPE)52, "Tread Lightly",
            $"You take {Pct}% less spores.");
        Add(BadgeId.Nomad, (ACHIEVEMENTTYPE)41, "Nomad",
            $"You take {Pct}% less heat.");
        Add(BadgeId.DisasterResponse, (ACHIEVEMENTTYPE)56, "Disaster Response",
            $"Your Rescue Claw heals the scout it pulls: up to {RescueHealPct} points of ailments (not curse or hunger) - enough to wake a passed-out scout.");
        Add(BadgeId.CalciumIntake, (ACHIEVEMENTTYPE)57, "Calcium Intake",
            $"Milk adds {GlassCutPct}% less glass when it fires your relics.\nMilk's invincibility lasts {Pct}% longer.");
        Add(BadgeId.Wanderer, (ACHIEVEMENTTYPE)62, "Wanderer",
            $"You take {Pct}% less drowsiness.");
        Add(BadgeId.HangGliding, (ACHIEVEMENTTYPE)66, "Hang Gliding",
            $"{noGlass("Gliders")}\nYou glide down {Pct}% slower.");
    }

    /// <summary>
    /// The empty set is published too, so other clients stop seeing the old badges.
    /// </summary>
    internal static void Reset() { owned.Clear(); Publish(); }

    // Cross-run keep: the owned set rides the kit (KitData). Capture saves the set whole; Restore rebuilds it, and a badge bound to a starting
    // relic enables that relic again.
    internal static void Capture(KitData k) { k.Badges.AddRange(owned.Select(b => b.ToString())); }
    internal static void Restore(KitData k)
    {
        owned.Clear();
        // Unknown names and duplicates are dropped. Capture writes enum member names, so renaming
        // a BadgeId member loses it from saved kits.
        foreach (var name in k.Badges) if (System.Enum.TryParse(name, out BadgeId id) && !owned.Contains(id)) owned.Add(id);
        foreach (var id in owned)
        {
            var d = defs.FirstOrDefault(d => d.Id == id);
            // FirstOrDefault lets ids without a definition pass quietly.
            if (d != null && d.Curio != Curio.None) CurioRelics.BadgeBound(d.Curio);
        }
        Publish();
        RunState.Touch();
    }

    // What the pool offers: badges not yet owned, minus the one whose relic is this scout's own starting relic.
    static System.Collections.Generic.List<Def> Pool()
        => defs.Where(d => !owned.Contains(d.Id)
            && (d.Curio == Curio.None || d.Curio != CurioRelics.Mine)).ToList();

    // Is there anything left to offer?
    internal static bool AnyLeft => Pool().Count > 0;

    static void Grant(BadgeId id, string head)
    {
        // A badge already owned is ignored: no banner and no second grant.
        if (owned.Contains(id)) return;
        owned.Add(id);
        Publish();
        // A binder: the carrier's relic comes with the badge.
        var d = Get(id);
        if (d.Curio != Curio.None) CurioRelics.BadgeBound(d.Curio);
        // Restore re-enables bound relics only; the Golden Bing Bong is handed over here, on the
        // first grant alone.
        if (id == BadgeId.TwentyFourKarat) GiveGoldenBingBong();
        RunState.Touch();
        Hud.Banner(head, d.Name, ChoiceScreen.Cream, "");
        Plugin.Log.LogInfo($"Badge relic: {d.Name} ({string.Join(", ", owned)}).");
    }

    // 24 Karat's relic is a real thing, not an effect: hand the local player the Golden Bing Bong itself (the item that shields while held).
    static void GiveGoldenBingBong()
    {
        var me = Character.localCharacter;
        // The Golden Bing Bong is found by its shield component; the first match in the database
        // is the one given.
        var bb = Items.Database.FirstOrDefault(i => i != null && i.GetComponent<BingBongShieldWhileHolding>() != null);
        if (me == null || bb == null) { Plugin.Log.LogWarning("24 Karat: no Golden Bing Bong found."); return; }
        GameUtils.instance.InstantiateAndGrab(bb, me, 0);
        Plugin.Log.LogInfo($"24 Karat: gave {bb.gameObject.name}.");
    }

    // Shares the owned set with the room, so other clients can read it (Holds).
    static void Publish()
    {
        // Outside a room nothing is sent. The next Publish inside a room sends the whole set,
        // since every call writes it entire.
        if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.LocalPlayer == null) return;
        try
        {
            var p = Photon.Pun.PhotonNetwork.LocalPlayer;
            p.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
            {
                [PropKey] = string.Join(",", owned.Select(b => (int)b))
            });
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Couldn't publish badges: {ex.Message}"); }
    }

    internal static bool Holds(Photon.Realtime.Player p, BadgeId id)
    {
        if (p == null) return false;
        // The local player reads the owned list directly, so the answer is current before the
        // property round-trip.
        if (p.IsLocal) return Has(id);
        return p.CustomProperties.TryGetValue(PropKey, out var v) && v is string s && s.Length > 0
            && s.Split(',').Any(x => int.TryParse(x, out var n) && n == (int)id);
    }

    // Does this player's badge set grant this starting relic?
    internal static bool GrantsCurio(Photon.Realtime.Player p, Curio c)
        => c != Curio.None && defs.Any(d => d.Curio == c && Holds(p, d.Id));

    // ---------- the pick ----------

    internal static bool OfferPick(string subtitle, int seed, System.Action onTaken, System.Action onBack, System.Action onSkip = null)
    {
        // The three are drawn from the seed, so the same seed gives the same offer.
        var picks = Seeded(seed, () => Pool().OrderBy(_ => Random.value).Take(3).ToList());
        // An empty pool shows no screen and returns false. With only one or two badges left, the
        // offer holds just those.
        if (picks.Count == 0) return false;
        return ChoiceScreen.Show(new ScreenSpec
        {
            Title = "CHOOSE A BADGE",
            Subtitle = subtitle,
            Confirm = "TAKE",
            BackHint = "Decide later",
            Cards = picks.Select(d => Card(d)).ToList(),
            OnConfirm = i => { Grant(picks[i].Id, "THE STATUE GIVES"); onTaken(); },
            OnBack = onBack,
            OnSkip = onSkip,
            SkipName = "Statue badge"
        });
    }

    /// <summary>A random badge from the pool, granted directly.</summary>
    internal static void GiveRandom()
    {
        var pool = Pool();
        if (pool.Count == 0) { Plugin.Log.LogInfo("Badge relic: none left to give."); return; }
        // Random.Range with ints excludes the upper bound, so every index in the pool can be
        // drawn.
        Grant(pool[Random.Range(0, pool.Count)].Id, "A BADGE FOR YOU");
    }

    // One badge the pool still holds, at random, without granting it; null when the pool is empty.
    internal static BadgeId? RandomPick()
        => Pool().OrderBy(_ => Random.value).Select(d => (BadgeId?)d.Id).FirstOrDefault();

    /// <summary>Grant a chosen badge directly: same relic, same banner, no statue.</summary>
    internal static void Take(BadgeId id, string head) => Grant(id, head);

    static T Seeded<T>(int seed, System.Func<T> build)
    {
        var state = Random.state;
        // The offer seed is mixed with Kit.SeedActor, so the same seed and the same SeedActor give
        // the same three badges. Seed 3 seeds Unity's Random with 23757 + SeedActor; for very
        // large seeds the int product wraps, which still gives a repeatable value.
        Random.InitState(seed * 7919 + Kit.SeedActor);
        // The caller's Random.state is put back in finally, even when build throws, so drawing an
        // offer never shifts the global random stream.
        try { return build(); }
        finally { Random.state = state; }
    }

    // ---------- cards, icons, counting ----------

    internal static CardSpec Card(Def d) => new()
    {
        // The badge's own art on the relic frame, its effect up front.
        Style = CardStyle.Perk,
        Theme = PerkTheme.Explorer,
        Title = d.Name,
        Tag = "Badge relic",
        TagColor = ChoiceScreen.ThemeGlow(PerkTheme.Explorer),
        Body = d.Desc,
        Footer = "Lasts the whole run",
        Icon = Icon(d.Id)
    };

    internal static void MarkCard(CardSpec card)
    {
        // This guard makes marking idempotent. A card carrying GoldLine was already marked, and
        // "Badge relic" is the tag Card sets, so both strings must stay in step with where they
        // are written.
        if (owned.Count == 0 || card.Style == CardStyle.Relic || card.Icon == null || card.Body.Contains(GoldLine) || card.Tag == "Badge relic") return;
        // The card's item, by icon match only; absence means no marking.
        var item = Items.Database.FirstOrDefault(i => i != null && Items.Icon(i) == card.Icon);
        // An item found by icon may be a starting relic; its card is left as the relic's own.
        if (item == null || CurioRelics.KindOf(item) != Curio.None) return; // relics read as themselves
        var lines = new System.Collections.Generic.List<string>();
        void note(BadgeId id, bool applies, string what) { if (applies && Has(id)) lines.Add(Get(id).Name + ": " + what); }
        var rope = item.GetComponent<RopeSpool>();
        // These two Knot Tying notes never both apply. A plain spool gets length and the glass
        // cut, while an anti-rope spool or a rope shooter gets only the cut.
        note(BadgeId.KnotTying, rope != null && !rope.isAntiRope, $"{Pct}% longer, {GlassCutPct}% less relic glass.");
        note(BadgeId.KnotTying, item.GetComponent<RopeShooter>() != null || (rope != null && rope.isAntiRope), $"{GlassCutPct}% less relic glass.");
        // A piton: by its component.
        note(BadgeId.Bouldering, item.GetComponent<ClimbingSpikeComponent>() != null, $"goes in instantly, {GlassCutPct}% less relic glass.");
        note(BadgeId.HangGliding, item.GetComponentInChildren<Glider>(true) != null, $"falls {Pct}% slower, {GlassCutPct}% less relic glass.");
        note(BadgeId.Balloon, item.GetComponent<Balloon>() != null, $"flies {Pct}% higher, {GlassCutPct}% less relic glass.");
        note(BadgeId.Aeronautics, item.GetComponent<JetpackItem>() != null, $"{Pct}% more fuel, {GlassCutPct}% less relic glass.");
        note(BadgeId.Aeronautics, Items.IsScoutCannon(item), $"launches you {Pct}% harder, {GlassCutPct}% less relic glass.");
        note(BadgeId.CalciumIntake, Items.IsMilk(item), $"invincible {Pct}% longer, {GlassCutPct}% less relic glass.");
        note(BadgeId.Foraging, IsBerry(item), $"feeds {Pct}% more, {GlassCutPct}% less relic glass.");
        note(BadgeId.Naturalist, Relics.IsFood(item), IsPackaged(item) ? "double relic glass." : "no relic glass.");
        note(BadgeId.FirstAid, Relics.IsHealing(item), $"heals you {Pct}% more.");
        note(BadgeId.DisasterResponse, Items.IsRescueClaw(item), $"heals the scout it pulls ({RescueHealPct} points).");
        // Each line is wrapped in GoldLine, which is also the marker the guard above checks.
        if (lines.Count > 0)
            card.Body += "\n" + string.Join("\n", lines.Select(l => $"{GoldLine}{l}</color>"));
    }

    internal static Texture Icon(BadgeId id)
    {
        // Only an empty result is retried, at most every 10 seconds. A partial set is kept, and
        // badges missing from it stay without a picture.
        if (icons == null || (icons.Count == 0 && Time.unscaledTime - iconsTried > 10f)) LoadIcons();
        // Get throws for a BadgeId that Define never added, so every id passed here must be
        // defined.
        return icons != null && icons.TryGetValue(Get(id).Badge, out var t) ? t : null;
    }

    // The game's badge pictures, from every badge manager and loose badge asset, keyed by their achievement.
    // Retried every 10 seconds while none are found; missing, the card keeps no picture.
    static void LoadIcons()
    {
        iconsTried = Time.unscaledTime;
        // The dictionary is set before the try, so after a failure icons is empty rather than
        // null, and the timed retry applies.
        icons = new System.Collections.Generic.Dictionary<ACHIEVEMENTTYPE, Texture>();
        try
        {
            // The first picture seen for an achievement is kept; manager data comes before loose
            // assets.
            var all = Resources.FindObjectsOfTypeAll<BadgeManager>().SelectMany(m => m.badgeData ?? new BadgeData[0])
                .Concat(Resources.FindObjectsOfTypeAll<BadgeData>());
            foreach (var b in all)
                if (b != null && b.icon != null && !icons.ContainsKey(b.linkedAchievement))
                    icons[b.linkedAchievement] = b.icon;
            var missing = defs.Where(d => !icons.ContainsKey(d.Badge)).Select(d => d.Name).ToList();
            Plugin.Log.LogInfo($"Badge relics: {icons.Count} game badge pictures found" + (missing.Count > 0 ? $", none for {string.Join(", ", missing)}" : "") + ".");
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Badge pictures not found: {ex.Message}"); }
    }

    // Leave No Trace's +climb speed: added once on the character's climbing sources, and taken back when the badge or the character goes.
    Character sped;
    void Update()
    {
        var b = Character.localCharacter;
        // sped records which character carries the bonus, so it is subtracted exactly once. With
        // climbSpeedMod at 1.0, gaining the badge makes it 1.25, and losing the badge or changing
        // character brings it back to 1.0.
        var on = b != null && Has(BadgeId.LeaveNoTrace) ? b : null;
        if (on == sped) return;
        // The old character's bonus is taken back before the new one is added.
        if (sped != null)
            Speed(sped, -Buff);
        if (on != null)
            Speed(on, Buff);
        sped = on;
    }

    static void Speed(Character c, float add)
    {
        try
        {
            c.refs.climbing.climbSpeedMod += add;
            c.refs.ropeHandling.climbSpeedMod += add;
            c.refs.vineClimbing.climbSpeedMod += add;
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Leave No Trace climb speed failed: {ex.Message}"); }
    }

    // ---------- the Glass cuts ----------

    static int Scaled(int glass) => Mathf.RoundToInt(glass * Mathf.Clamp01(ModConfig.BadgeGlassScale.Value));

    // The glass an item trigger adds, after the badges' cuts.
    internal static int GlassFor(int glass, Item item, string kind)
    {
        // The match is case-sensitive on kind, so the lowercase names below must match the
        // lowercase trigger kinds.
        bool named(string s) => kind.Contains(s);
        if (owned.Count == 0) return glass;
        // The first badge that matches wins, so cuts never stack. An item matched by two owned
        // badges takes one cut, and Cooking, checked first, keeps a cooked food out of
        // Naturalist's doubling.
        if (Has(BadgeId.Cooking) && item != null && Cooked(item)) return Scaled(glass);
        if (Has(BadgeId.Bouldering) && (named("piton") || item?.GetComponent<ClimbingSpikeComponent>() != null)) return Scaled(glass);
        if (Has(BadgeId.Foraging) && item != null && IsBerry(item)) return Scaled(glass);
        if (Has(BadgeId.Balloon) && (named("balloon") || item?.GetComponent<Balloon>() != null)) return Scaled(glass);
        if (Has(BadgeId.KnotTying) && (named("rope") || item?.GetComponent<RopeSpool>() != null || item?.GetComponent<RopeShooter>() != null)) return Scaled(glass);
        if (Has(BadgeId.Aeronautics) && (named("jetpack") || named("rocket") || item?.GetComponent<JetpackItem>() != null || (item != null && Items.IsScoutCannon(item)))) return Scaled(glass);
        if (Has(BadgeId.CalciumIntake) && item != null && Items.IsMilk(item)) return Scaled(glass);
        // Hang Gliding: any item that glides you.
        if (Has(BadgeId.HangGliding) && (named("glide") || item?.GetComponentInChildren<Glider>(true) != null)) return Scaled(glass);
        // Naturalist: natural food adds less, packaged food adds double.
        if (Has(BadgeId.Naturalist) && item != null && Relics.IsFood(item))
            return IsPackaged(item) ? glass * 2 : Scaled(glass);
        return glass;
    }

    internal static bool Cooked(Item item)
    {
        // A failed read counts as uncooked; only a value above zero counts as cooked.
        try { return item.GetData<IntItemData>((DataEntryKey)1).Value > 0; }
        catch { return false; }
    }

    /// <summary>
    /// This is a case-sensitive substring test on the item key; any key containing "berry" counts.
    /// </summary>
    internal static bool IsBerry(Item item) => Items.Key(item).Contains("berry");

    static readonly string[] Packaged = { "airline", "granola", "trail mix", "trailmix", "cookie", "lollipop", "energy drink", "sports drink", "milk", "fortified" };

    internal static bool IsPackaged(Item item)
    {
        var k = Items.Key(item);
        // An item is packaged if its key contains any listed word, or if its tree is Cola or
        // Energy.
        return Packaged.Any(k.Contains) || Trees.Classify(item) is TreeId.Cola or TreeId.Energy;
    }

    // Disaster Response: the pulled scout's own client heals up to RescueHeal of ailments (not curse or hunger), the worst first.
    internal static void ReceiveRescueHeal(int fromActor)
    {
        var me = Character.localCharacter;
        if (me == null || me.data.dead) return;
        var a = me.refs.afflictions;
        float pool = RescueHeal;
        float healed = 0f;
        // The biggest ailment is healed first, out of a 0.25 pool. With Cold 0.3 and Poison 0.1,
        // Cold drops to 0.05 and Poison is untouched. The log and the card both read this as 25
        // points.
        foreach (var s in Healable.OrderByDescending(a.GetCurrentStatus))
        {
            if (pool <= 0f) break;
            var have = a.GetCurrentStatus(s);
            var take = Mathf.Min(pool, have);
            // Statuses already at zero are passed over without spending any of the pool.
            if (take <= 0f) continue;
            a.SubtractStatus(s, take, false, false);
            pool -= take;
            healed += take;
        }
        Plugin.Log.LogInfo($"Disaster Response: {Relics.ScoutOf(fromActor)?.characterName ?? "a scout"}'s claw healed {healed * 100f:0} points{(me.data.passedOut ? " (passed out: wakes once under the line)" : "")}.");
    }

    static readonly CharacterAfflictions.STATUSTYPE[] Healable =
    {
        CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Cold,
        CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Spores,
        CharacterAfflictions.STATUSTYPE.Thorns, CharacterAfflictions.STATUSTYPE.Web, CharacterAfflictions.STATUSTYPE.Crab,
    };

    // Is another living scout within 24m?
    internal static bool Company(Character me) => Squad.Alive().Any(c => c != me && Vector3.Distance(c.Center, me.Center) <= 24f);

    internal sealed class Def
    {
        public BadgeId Id;
        public ACHIEVEMENTTYPE Badge;
        public Curio Curio;
        public string Name = "";
        public string Desc = "";
    }
}
