using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.UI;

namespace PeakRoguelike;

/// <summary>
/// Level-ups for the player — every 1000 XP you choose a pick: a carried tree level,
/// or an item rolled from the nearest crate.
///
/// Climbing up through a biome, landing on new ground, opening crates and using up crate
/// items all earn XP as you go. Reaching the next campfire adds the rest of the climb,
/// a fast-clear bonus that drains while the biome's clock runs, and a campfire bonus.
///
/// The bar is a copy of the stamina bar, drawn above it in gold; the fast-clear bonus
/// sits beside the build number.
/// </summary>
internal class Xp : MonoBehaviour
{
    private const float PerLevel = 1000f;
    private static Xp instance;

    /// <summary>XP banked this run. A level every 1000.</summary>
    private float xp;
    /// <summary>Levels already picked or skipped.</summary>
    private int claimed;
    /// <summary>Highest fraction of the current climb banked, so up-and-down scrambles don't double.</summary>
    private float best;
    /// <summary>XP earned from crates this biome — up to <see cref="ModConfig.XpCrateLevels"/> levels, <see cref="ModConfig.XpPerCrate"/> per crate.</summary>
    private float crateXp;
    /// <summary>XP earned from crate items used up this biome — up to <see cref="ModConfig.XpItemLevels"/> levels.</summary>
    private float itemXp;
    /// <summary>Items merged this biome.</summary>
    private int merges;

    /// <summary>No pick opens before this.</summary>
    private float deferUntil;
    private int announced;
    /// <summary>This level's pick is saved — no more cards until it is used.</summary>
    private bool saved;

    private const string LevelKey = "prl.xl";

    /// <summary>Joined a run the others were already leveled in — <see cref="catching"/> decides whether we still are behind.</summary>
    private bool late;
    private bool lateChecked;
    /// <summary>Still catching up to the others — fresh XP arrives multiplied until we've caught up, then never again.</summary>
    private bool catching;
    private float nextCatchCheck;

    /// <summary>Biome being climbed; -1 before the first, int.MaxValue after the summit.</summary>
    private int biome = -1;
    /// <summary>When the fast-clear clock started; -1 until it does.</summary>
    private float clockFrom = -1f;
    /// <summary>When standing on flat ground began, waiting to open a pick; -1 otherwise.</summary>
    private float flatSince = -1f;
    /// <summary>The level last shared with the room; -1 until shared.</summary>
    private int shownLevel = -1;
    /// <summary>Where new ground was landed on this biome.</summary>
    private readonly List<Vector3> landings = new();
    /// <summary>XP earned from landings this biome.</summary>
    private float landed;
    /// <summary>When this player touched down for a landing. -1 airborne.</summary>
    private float groundedSince = -1f;
    /// <summary>Where each biome's climb ends and how near counts as there, once found.</summary>
    private readonly Dictionary<int, (Vector3 at, float arrive)> targets = new();
    /// <summary>Biomes whose target is the summit.</summary>
    private readonly HashSet<int> summits = new();

    /// <summary>Carried tree levels offered at the pick.</summary>
    private List<Offer> levels = new List<Offer>();
    /// <summary>Items rolled from a crate, for when nothing is carried — the <see cref="CrateCards"/> path.</summary>
    private List<Item> rolled = new List<Item>();
    /// <summary>Items tagged as crate items.</summary>
    private static readonly HashSet<System.Guid> crateItems = new();
    /// <summary>Guids that have already been looked at — a comparison is only worth making once per item.</summary>
    private static readonly HashSet<System.Guid> seen = new();

    /// <summary>Pops waiting their turn off the bar.</summary>
    private readonly List<PopReq> pops = new();
    private readonly List<LivePop> live = new();
    private static readonly Color GoldText = new Color32(255, 216, 106, 255);
    private static readonly Color PopGrey = new Color32(184, 180, 172, 255);

    private class PopReq { public float Amount; public string Label = ""; public float ReadyAt; public bool Merge; public bool Grey; }
    private class LivePop { public TMPro.TextMeshProUGUI Text; public float Born; }

    /// <summary>No new pop before this.</summary>
    private float nextPopAt;
    /// <summary>The cap's already shown this biome — so each cap pops once, not for every item after it.</summary>
    private bool crateCapShown;
    private bool itemCapShown;
    /// <summary>Least time between two pops, so they don't overlap.</summary>
    private const float PopGap = 0.45f;
    /// <summary>How long a pop stays up.</summary>
    private const float PopLife = 1.5f;
    private const float PopRise = 40f;
    /// <summary>Hue the bar is tinted to.</summary>
    private const float GoldHue = 0.115f;
    /// <summary>How long a pop waits for more of the same to add to it.</summary>
    private const float PopGather = 0.5f;

    internal static void Install()
    {
        // Kept across scene loads and hidden from the hierarchy.
        var go = new GameObject("PEAK Roguelike - XP");
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        instance = go.AddComponent<Xp>();
    }

    /// <summary>A fresh island — back to nothing.</summary>
    internal static void Reset()
    {
        // Does nothing before Install.
        if (instance == null) { return; }
        instance.xp = 0f;
        instance.claimed = instance.announced = 0;
        instance.biome = -1;
        instance.best = instance.crateXp = instance.itemXp = 0f;
        instance.merges = 0;
        instance.clockFrom = -1f;
        instance.deferUntil = 0f;
        instance.flatSince = -1f;
        instance.saved = false;
        instance.targets.Clear();
        instance.summits.Clear();
        instance.landings.Clear();
        instance.landed = 0f;
        // So the new island's crates get counted.
        instance.counted = false;
        instance.late = instance.lateChecked = instance.catching = false;
        instance.shownLevel = -1;
        crateItems.Clear();
        expected.Clear();
        // A fresh island means fresh comparisons
        seen.Clear();
    }

    internal static void Capture(KitData k)
    {
        if (instance == null) { return; }
        var i = instance;
        k.Xp = i.xp;
        k.Claimed = i.claimed;
        k.Biome = i.biome;
        k.Best = i.best;
        k.CrateXp = i.crateXp;
        k.ItemXp = i.itemXp;
        k.Merges = i.merges;
        // Stored as seconds already run rather than as a Time.time, because Time.time is not the
        // same after a reload. Started at 100 s and captured at 250 s, this stores 150; Restore at
        // Time.time 40 sets clockFrom to -110, so the same 150 s have passed.
        k.Clock = i.clockFrom == -1f ? -1f : Time.time - i.clockFrom;
        k.Late = i.late;
        k.LateChecked = i.lateChecked;
        k.Landed = i.landed;
        k.Landings.AddRange(i.landings.Select(p => (p.x, p.y, p.z)));
    }

    internal static void Restore(KitData k)
    {
        if (instance == null) { return; }
        var i = instance;
        i.xp = Mathf.Max(0f, k.Xp);
        i.claimed = Mathf.Max(0, k.Claimed);
        // Kept at the earned count — each of those has already been announced once
        i.announced = i.Earned;
        i.biome = k.Biome;
        i.best = k.Best;
        i.crateXp = k.CrateXp;
        i.itemXp = k.ItemXp;
        i.merges = k.Merges;
        i.clockFrom = k.Clock < 0f ? -1f : Time.time - k.Clock;
        i.late = k.Late;
        // Marked checked so the restored late flag stands and isn't worked out afresh.
        i.lateChecked = true;
        // Off for now — the next CatchUpTick works out whether we're still behind
        i.catching = false;
        // -1 forces our level to be shared again on the next tick.
        i.shownLevel = -1;
        i.landed = k.Landed;
        i.landings.Clear();
        i.landings.AddRange(k.Landings.Select(p => new Vector3(p.x, p.z, p.xp)));
        i.saved = false;
        i.flatSince = -1f;
    }

    /// <summary>
    /// Parks a waiting pick as a saved one.
    /// Returns whether there was even one waiting.
    /// </summary>
    internal static bool RestoreSaved()
    {
        if (instance == null || instance.Pending <= 0) { return false; }
        instance.SaveForLater();
        return true;
    }

    internal static string Summary => instance == null
        ? "-"
        : $"{instance.xp:0} ({Mathf.FloorToInt(instance.xp / PerLevel)} levels, {instance.claimed} picked), biome {instance.biome}, best {instance.best:0.00}, crate {instance.crateXp:0}, items {instance.itemXp:0}";

    /// <summary>Dev tool — adds XP straight away.</summary>
    internal static void DevAdd(float amount)
    {
        if (instance == null) { return; }
        instance.xp += amount;
        Plugin.Log.LogInfo($"XP: dev +{amount:0} -> {instance.xp:0}.");
    }

    /// <summary>The level to share with the lobby — static so <see cref="Leaderboard"/> can read it without knowing what <see cref="Xp"/> is</summary>
    internal static int Level => instance == null ? 0 : instance.Earned;
    /// <summary>
    /// The 0.0001 lets a float total that lands a hair under a multiple of 1000 still count.
    /// 2999.95 XP gives 2.99995 + 0.0001, which floors to 3 levels.
    /// </summary>
    private int Earned => Mathf.FloorToInt(xp / PerLevel + 0.0001f);
    /// <summary>
    /// Never negative, even if claimed runs ahead of the earned count.
    /// </summary>
    private int Pending => Mathf.Max(0, Earned - claimed);
    /// <summary>
    /// XpClimbLevels 2 gives 2000 XP for a whole climb, times XpKilnClimb when biome is 4.
    /// </summary>
    private float ClimbXp => Mathf.Max(0f, ModConfig.XpClimbLevels.Value) * PerLevel * ((byte)biome == 4 ? Mathf.Max(0f, ModConfig.XpKilnClimb.Value) : 1f);
    private static float FastXp => Mathf.Max(0f, ModConfig.XpFastClearLevels.Value) * PerLevel;
    /// <summary>
    /// 1 until the clock starts, then drains linearly to 0 over XpBiomeMinutes. With 10 minutes and
    /// 150 s gone it is 1 - 150/600 = 0.75. The Max(1, …) keeps the divisor at one second or more,
    /// so a zero-minute setting can't divide by zero.
    /// </summary>
    private float BonusLeft => clockFrom == -1f ? 1f : Mathf.Clamp01(1f - (Time.time - clockFrom) / Mathf.Max(1f, ModConfig.XpBiomeMinutes.Value * 60f));

    private void Update()
    {
        var me = Character.localCharacter;
        // Kit.Holding pauses all earning. The bar still updates so it can hide itself.
        bool running = ModConfig.Xp.Value && MapHandler.Exists && me != null && !Kit.Holding;

        // The catch-up state is settled before this frame's XP arrives, and level-ups are checked
        // last so that XP counts at once.
        if (running) { CatchUpTick(); Track(me); TagCrateItems(); Offers.NotePickups(); LevelUps(me); }
        UpdateBar(running);
    }

    // === Catch-up ===

    /// <summary>Lowest level any other player in the room has shared — the level to be caught up to.</summary>
    private static int? OthersLowest()
    {
        if (!Photon.Pun.PhotonNetwork.InRoom) { return null; }
        List<int> levels = Photon.Pun.PhotonNetwork.PlayerListOthers
            .Select(p => p.CustomProperties.TryGetValue(LevelKey, out var v) && v is int n ? n : -1)
            .Where(v => v >= 0)
            .ToList();
        // Players with no shared level are ignored; null when alone or when nobody has shared one.
        return levels.Count == 0 ? null : levels.Min();
    }

    private void CatchUpTick()
    {
        // Ours first, so the others compare against where we are now
        if (Earned != shownLevel && Photon.Pun.PhotonNetwork.InRoom)
        {
            shownLevel = Earned;
            try { Photon.Pun.PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [LevelKey] = shownLevel }); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"XP: couldn't share our level: {e.Message}"); }
        }

        // The checks below run at most once a second.
        if (Time.time < nextCatchCheck) { return; }
        nextCatchCheck = Time.time + 1f;

        // Late-joiner check, once; once caught up the boost is off for good
        if (!lateChecked)
        {
            lateChecked = true;
            int start = OthersLowest() ?? 0;
            // Late only when every other shared level is above 0 and we have none yet. Reset is
            // the only thing that clears lateChecked.
            late = start > 0 && Earned == 0;
            if (late) { Plugin.Log.LogInfo($"Catch-up: joined late (the others are level {start}+)."); }
        }

        // False when nobody else has shared a level, and when the multiplier is 1 or below.
        bool now = late && ModConfig.XpCatchUp.Value > 1f && OthersLowest() is int low && Earned < low;
        // Logs only when the state flips.
        if (now == catching) { return; }
        catching = now;
        Plugin.Log.LogInfo(now
            ? $"Catch-up: level {Earned}, {OthersLowest() - Earned} behind (x{ModConfig.XpCatchUp.Value:0.#} XP)."
            : $"Catch-up: level {Earned} - caught up.");
    }

    /// <summary>Fresh XP as it comes — multiplied only while catching up</summary>
    private float Boost(float add) => catching ? add * Mathf.Max(1f, ModConfig.XpCatchUp.Value) : add;

    // === Crates and items ===

    /// <summary>Crate, satchel or equivalent being opened — up to this biome's allowance of them.</summary>
    internal static void Crate(string from)
    {
        if (instance == null || !ModConfig.Xp.Value) { return; }
        float cap = Mathf.Max(0f, ModConfig.XpCrateLevels.Value) * PerLevel;
        // Clipped to what is left of this biome's allowance. With a 1000 cap, 150 per crate and
        // 900 already earned, this crate pays 100 and the next one pays nothing.
        float add = Mathf.Min(ModConfig.XpPerCrate.Value, cap - instance.crateXp);
        if (add <= 0f)
        {
            Plugin.Log.LogInfo($"XP: {from} - crate XP capped for this biome.");
            // Shown once per biome; StartBiome clears it.
            if (!instance.crateCapShown) { instance.crateCapShown = true; instance.Maxed(); }
            return;
        }
        instance.crateXp += add;
        // The cap counter takes the unboosted amount and only the banked XP is multiplied, so
        // catching up never uses up a biome's crate allowance faster.
        instance.xp += instance.Boost(add);
        instance.Pop(add, "crate");
        Plugin.Log.LogInfo($"XP: {from} +{add:0} (crates {instance.crateXp:0}/{cap:0}).");
    }

    /// <summary>A crate item used up — when it's someone else's holder that fed the consumer, the XP goes to that holder.</summary>
    internal static void Used(Item item, Character consumer)
    {
        if (instance == null || !ModConfig.Xp.Value || item == null || item.data == null) { return; }

        if (!IsCrateItem(item.data.guid)) { return; }
        // These never pay, even as crate items.
        if (Items.IsSkull(item) || Items.IsDagger(item) || Items.IsBookOfBones(item)) { return; }

        int add = Relics.IsHealing(item) ? ModConfig.XpHealingUse.Value
                : Relics.IsFood(item) ? ModConfig.XpFoodUse.Value
                : ModConfig.XpItemUse.Value;

        var owner = item.trueHolderCharacter;
        // Paid to another client only when someone other than the local player holds the item and
        // someone else consumed it. Otherwise it counts here.
        if (owner != null && owner != consumer && !owner.IsLocal && owner.photonView?.Owner is { } holder)
        {
            Net.XpFed(holder.ActorNumber, add);
        }
        else
        {
            string what;
            // A name that can't be read falls back to "item".
            try { what = item.GetItemName().ToLowerInvariant(); } catch { what = "item"; }
            instance.AddItemXp(add, item.gameObject.name.Replace("(Clone)", "").Trim(), label: what);
        }
    }

    internal static void Merged()
    {
        if (instance != null) { instance.merges++; }
    }

    private void AddItemXp(float worth, string what, string label)
    {
        float cap = Mathf.Max(0f, ModConfig.XpItemLevels.Value) * PerLevel;
        float add = Mathf.Min(worth, cap - itemXp);
        if (add <= 0f)
        {
            Plugin.Log.LogInfo($"XP: {what} - item XP capped for this biome.");
            if (!itemCapShown) { itemCapShown = true; Maxed(); }
            return;
        }
        itemXp += add;
        xp += Boost(add);
        Pop(add, label);
        Plugin.Log.LogInfo($"XP: used up {what} +{add:0} (items {itemXp:0}/{cap:0}).");
    }

    /// <summary>Another player's crate item fed or bandaged someone — their XP arrives here.</summary>
    internal static void ReceiveFed(int worth)
        => instance?.AddItemXp(worth, "fed / bandaged a scout", label: "helped a scout");

    // === Crate items ===

    private static readonly List<(ushort id, float until)> expected = new();
    private float nextTag;

    /// <summary>An item about to be spawned for you — tagged as a crate item once it shows up in your slots</summary>
    internal static void ExpectCrateItem(Item item)
    {
        if (item == null) { return; }
        // The expectation lasts 30 seconds. The item has to reach a slot in that window to be
        // tagged.
        expected.Add((item.itemID, Time.time + 30f));
        ItemLevels.Claimed(item);
    }

    /// <summary>Tagged yet — the room's shared list too, in case the item was tagged on another client</summary>
    private static bool IsCrateItem(System.Guid guid)
    {
        if (crateItems.Contains(guid)) { return true; }
        // Keys are the prefix plus the guid in "N" form, 32 hex digits with no hyphens. A hit is
        // cached locally so the room is asked only once.
        if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(CratePrefix + guid.ToString("N")))
        {
            crateItems.Add(guid);
            return true;
        }
        return false;
    }

    /// <summary>Room property prefix marking crate items.</summary>
    private const string CratePrefix = "prl.cr.";

    /// <summary>Tags expected items once they land in a slot, and shares the mark with the room</summary>
    private void TagCrateItems()
    {
        if (Time.time < nextTag) { return; }
        nextTag = Time.time + 0.25f;
        // Expired entries go first so they can't tag an item that shows up later.
        expected.RemoveAll(e => Time.time > e.until);

        var me = Player.localPlayer;
        if (me == null) { return; }
        foreach (var s in me.itemSlots.Append(me.tempFullSlot))
        {
            // seen.Add fails for a guid already looked at. Each item is matched against the
            // expectations only once.
            if (s == null || s.IsEmpty() || s.prefab == null || s.data == null || !seen.Add(s.data.guid)) { continue; }
            // Matches on item id and uses up one expectation per item. Two items with the same id
            // need two entries.
            int at = expected.FindIndex(e => e.id == s.prefab.itemID);
            if (at < 0) { continue; }
            expected.RemoveAt(at);
            crateItems.Add(s.data.guid);
            if (Photon.Pun.PhotonNetwork.InRoom)
            {
                try { Photon.Pun.PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [CratePrefix + s.data.guid.ToString("N")] = true }); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"XP: couldn't share a crate item mark: {e.Message}"); }
            }
            Plugin.Log.LogInfo($"XP: {s.prefab.gameObject.name} marked as a crate item.");
        }
    }

    // === Climbing ===

    /// <summary>
    /// How high, and when to pay out. The campfire is the arrival marker,
    /// so height is measured to that, not past it.
    /// </summary>
    private void Track(Character me)
    {
        var map = Zorro.Core.Singleton<MapHandler>.Instance;
        if (map == null || map.segments == null || map.segments.Length == 0) { return; }

        // Counted as soon as the island is being played
        if (!counted) { CountCrates(map); }

        int reached = Mathf.Clamp(map.currentSegment, 0, map.segments.Length - 1);
        // Jumps only when the map is two or more biomes ahead of us. At biome 1 with
        // currentSegment 3 this starts biome 3; currentSegment 2 is left for the campfire arrival
        // below to advance.
        if (biome < 0 || (biome != int.MaxValue && reached > biome + 1)) { StartBiome(reached); }
        // Nothing is earned after the summit or while dead.
        if (biome == int.MaxValue || me.data.dead) { return; }

        if (!Ends(biome, out var summit, out var arrival, out var radius)) { return; }

        // Clock starts with the first sign of actually setting off.
        if (clockFrom == -1f)
        {
            float run = Vector3.Distance(me.Center, summit);
            // Biome 0 starts 12.5 units from its start point. Later biomes start when the previous
            // fire is lit, or 37.5 units out past an unlit one.
            string? start = biome == 0 ? run > 12.5f ? "left the crash site" : null!
                : StartFireLit(biome) ? "the fire is lit"
                : run > 37.5f ? "climbed on past an unlit fire"
                : null!;
            if (start != null)
            {
                clockFrom = Time.time;
                Plugin.Log.LogInfo($"XP: {start} - the fast-clear clock runs ({ModConfig.XpBiomeMinutes.Value:0} min).");
            }
        }

        // The flat biome pays for landings instead of height
        if (Flat) { Landing(me); }
        else
        {
            float range = arrival.y - summit.y;
            // A climb shorter than this pays nothing on the way up. All of it then comes from the
            // arrival payment below.
            if (range >= ModConfig.XpMinClimb.Value * 0.625f)
            {
                float frac = Mathf.Clamp01((me.Center.y - summit.y) / range);
                // Only height above the best fraction so far pays. With ClimbXp 2000, best 0.3 and
                // now 0.45, this adds 300; dropping back and climbing again to 0.45 adds nothing.
                if (frac > best) { xp += Boost((frac - best) * ClimbXp); best = frac; }
            }
        }

        if (Vector3.Distance(me.Center, arrival) > radius) { return; }

        float fromClimb;
        if (Flat)
        {
            // No height to pay for — landings topped up to the floor instead
            float floor = Mathf.Max(0f, ModConfig.XpLandingFloor.Value) * PerLevel;
            // With a floor of 1000 and 600 already earned from landings, arrival adds 400. At or
            // above the floor it adds nothing.
            float topUp = Mathf.Max(0f, floor - landed);
            xp += Boost(topUp);
            fromClimb = landed + topUp;
        }
        else
        {
            // Pays what the climb hadn't yet paid, so height XP for the biome always totals
            // ClimbXp. With best 0.8 and ClimbXp 2000 that is +400.
            xp += Boost((1f - best) * ClimbXp);
            fromClimb = ClimbXp;
        }
        // Whatever's left of the fast-clear bonus when the campfire's reached.
        int bonus = Mathf.RoundToInt(BonusLeft * FastXp);
        int rested = Mathf.Max(0, ModConfig.XpCampfire.Value);
        // The pops below show the amounts before the catch-up multiplier.
        xp += Boost(bonus + rested);
        Plugin.Log.LogInfo($"XP: cleared biome {biome} in {(clockFrom == -1f ? 0f : Time.time - clockFrom):0}s - fast clear +{bonus}, campfire +{rested} (total {xp:0}).");
        if (bonus > 0) { Pop(bonus, "fast clear", false); }
        if (rested > 0) { Pop(rested, "campfire", false); }
        Plugin.Log.LogInfo($"Biome done: {(Segment)biome} - {(fromClimb + crateXp + itemXp + bonus + rested) / PerLevel:0.##} levels "
            + $"({( Flat ? $"landings {landings.Count} = " : "climb ")}{fromClimb / PerLevel:0.##} / crates {crateXp / PerLevel:0.##} / items {itemXp / PerLevel:0.##} / fast clear {bonus / PerLevel:0.##} / campfire {rested / PerLevel:0.##}), "
            + $"{merges} merge(s); {Earned} levels earned this run.");

        Luck.BiomeCleared(biome);
        // Ends on a summit target, on the last segment, or when the next biome has no target.
        bool stop = summits.Contains(biome)
            || biome + 1 >= map.segments.Length
            // Nothing further to climb to → the climb is over
            || !Ends(biome + 1, out _, out _, out _);

        if (stop) { biome = int.MaxValue; Plugin.Log.LogInfo("XP: summit - no more biomes."); return; }
        // Moving on straight away points the arrival check at the next target, so standing at this
        // campfire on the next frame can't pay the arrival again.
        StartBiome(biome + 1);
    }

    /// <summary>
    /// The biome that pays for landings instead of height.
    /// </summary>
    private bool Flat => biome == 3;
    /// <summary>
    /// Landed on ground nobody in this biome has stood on before — paid per landing point
    /// (up to a cap), and not while climbing, carried or falling.
    /// </summary>
    private void Landing(Character me)
    {
        CharacterData d = me.data;
        // Any of these resets the settle timer, so the half second has to be unbroken.
        if (!d.isGrounded || d.isClimbingAnything || d.isCarried || BloodTornado.Carrying(me)) { groundedSince = -1f; return; }
        if (groundedSince < 0f) { groundedSince = Time.time; }
        if (Time.time - groundedSince < 0.5f) { return; }      // bouncing off a step isn't a new landing
        float cap = Mathf.Max(0f, ModConfig.XpLandingCap.Value) * PerLevel;
        if (landed >= cap) { return; }
        var pos = me.Center;
        // Spaced apart so wandering on a slope doesn't count once per step
        float gap = Mathf.Max(1f, ModConfig.XpLandingSpacing.Value) * 0.625f;
        // Checked against every landing this biome.
        if (landings.Any(l => Vector3.Distance(l, pos) < gap)) { return; }

        landings.Add(pos);
        float add = Mathf.Min(Mathf.Max(0f, ModConfig.XpLandingXp.Value), cap - landed);
        landed += add;
        xp += Boost(add);
        Plugin.Log.LogInfo($"XP: landed on new ground +{add:0} ({landings.Count}, {landed:0}/{cap:0}).");
    }

    private void StartBiome(int b)
    {
        biome = b;
        // Only per-biome tallies are reset; banked XP and claimed levels carry on.
        itemXp = crateXp = best = 0f;
        crateCapShown = itemCapShown = false;
        merges = 0;
        landings.Clear();
        landed = 0f;
        groundedSince = -1f;
        clockFrom = -1f;
        if (Ends(b, out var from, out var to, out _))
            Plugin.Log.LogInfo(
                $"XP: biome {b} ({(Segment)b}) - climb from {from.y * CharacterStats.unitsToMeters:0}m to {to.y * CharacterStats.unitsToMeters:0}m "
                + $"({(to.y - from.y) * CharacterStats.unitsToMeters:0}m up"
                + ((to.y - from.y) * CharacterStats.unitsToMeters < ModConfig.XpMinClimb.Value ? ", too little - paid on arrival" : "")
                + ").");
        else
            Plugin.Log.LogInfo($"XP: biome {b} has no campfire / summit to climb to.");
    }

    /// <summary>Logged once for the whole island the first time one's counted.</summary>
    private void CountCrates(MapHandler map)
    {
        counted = true;
        try
        {
            // Inactive crates are included, so segments not yet active still count.
            var all = Object.FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var lines = new List<string>();
            for (int i = 0; i < map.segments.Length; i++)
            {
                var seg = map.segments[i].segmentParent;
                if (seg == null) { continue; }
                // Respawn chests are left out of every count.
                var here = all.Where(l => l != null && l is not RespawnChest && l.transform.IsChildOf(seg.transform)).ToList();
                if (here.Count > 0)
                {
                    lines.Add($"{(Segment)i} {here.Count} (" + string.Join(", ", here.GroupBy(l => l.displayName)
                        .Select(g => $"{g.Key} {g.Count()}")) + ")");
                }
            }
            Plugin.Log.LogInfo($"Crates on this map ({all.Count(l => l is not RespawnChest)} in all): "
                + (lines.Count > 0 ? string.Join(" · ", lines) : "none matched a biome"));
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Crate count failed: {e.Message}"); }
    }

    /// <summary>Is the fire this biome starts from already lit?</summary>
    private static bool StartFireLit(int b)
    {
        var map = Zorro.Core.Singleton<MapHandler>.Instance;
        // Biome 0 has no earlier fire.
        if (map == null || b < 1 || b - 1 >= map.segments.Length) { return false; }
        try
        {
            var holder = map.segments[b - 1].segmentCampfire;
            var fire = holder != null ? holder.GetComponentInChildren<Campfire>(true) : null;
            return fire != null && fire.Lit;
        }
        catch { return false; }
    }

    /// <summary>
    /// Where this biome's climb starts and ends. The end is the biome's own target; the start
    /// is the previous biome's target, or the spawn point for the first biome.
    /// </summary>
    private bool Ends(int b, out Vector3 from, out Vector3 to, out float arrive)
    {
        var map = Zorro.Core.Singleton<MapHandler>.Instance;
        to = default; from = default;
        arrive = 0f;
        if (!Target(b, out to, out arrive)) { return false; }
        if (b == 0)
        {
            // Biome 0 starts from the spawn point. Target returning true already means the map
            // exists.
            var transform = map.segments[0].reconnectSpawnPos;
            if (transform == null) { return false; }
            from = transform.position;
            return true;
        }
        float unused;
        // Reading the previous target can also mark that biome as a summit.
        return Target(b - 1, out from, out unused);
    }

    /// <summary>
    /// Where a biome's climb ends, and how near counts as there.
    /// Its fire, once there is one — otherwise, for the last biomes, the
    /// island's peak, remembered once it's found.
    /// </summary>
    private bool Target(int b, out Vector3 pos, out float radius)
    {
        pos = default;
        radius = 0f;
        // Once found, a target never moves. A summit whose peak isn't found yet isn't cached and
        // is looked for again on the next call.
        if (targets.TryGetValue(b, out var t) && t.arrive > 0f) { pos = t.at; radius = t.arrive; return true; }

        var map = Zorro.Core.Singleton<MapHandler>.Instance;
        if (map == null || b < 0 || b >= map.segments.Length) { return false; }

        Campfire? fire = null;
        try
        {
            var holder = map.segments[b].segmentCampfire;
            if (holder != null) { fire = holder.GetComponentInChildren<Campfire>(true); }
        }
        catch { }

        // A fire's morale radius of 1 or less falls back to 9.375.
        if (fire != null) { pos = fire.transform.position; radius = fire.moraleBoostRadius > 1f ? fire.moraleBoostRadius : 9.375f; }
        else if (b == map.segments.Length - 1 || (byte)b >= 4)
        {
            // The island's peak — the climb there ends the run.
            summits.Add(b);
            // The biome is marked as a summit even when no peak is found yet.
            var state = Object.FindObjectsByType<PeakSequence>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
            if (state == null) { return false; }
            pos = state.transform.position;
            radius = ModConfig.SummitRadius.Value * 0.625f;
        }
        else { return false; }

        targets[b] = (pos, radius);
        return true;
    }

    // === Leveling up ===

    private void LevelUps(Character me)
    {
        // Several levels arriving together chime once.
        if (Earned > announced)
        {
            announced = Earned;
            Hud.PickChime();
            Plugin.Log.LogInfo($"XP: level {announced} earned ({Pending} waiting for flat ground).");
        }

        // Any blocker restarts the one-second flat-ground wait.
        if (Pending == 0 || saved || ChoiceScreen.IsOpen || Time.time < deferUntil || Relics.Waiting || Fusion.Waiting) { flatSince = -1f; return; }

        if (!OnFlatGround(me)) { flatSince = -1f; return; }
        if (flatSince < 0f) { flatSince = Time.time; }
        // Has to stay on flat ground a full second.
        if (Time.time - flatSince < 1f) { return; }

        flatSince = -1f;
        OpenPick();
    }

    /// <summary>Standing someplace a level can be spent — secure, and not carried off by something.</summary>
    internal static bool OnFlatGround(Character me)
    {
        var d = me.data;
        // A ground normal y of 0.9 or more allows slopes up to about 25.8 degrees.
        return d.isGrounded && !d.isClimbingAnything && !d.isJumping && !d.dead && !d.passedOut
            && d.fullyConscious && !d.isCarried && d.groundNormal.y >= 0.9f && !BloodTornado.Carrying(me);
    }

    private void OpenPick()
    {
        // The cards are kept until Done clears them, so backing out of a path screen or reopening
        // a saved pick shows the same cards. A crate roll happens only when nothing carried is
        // offered.
        if (levels.Count == 0 && rolled.Count == 0) { levels = Offers.Carried(); }
        if (levels.Count == 0 && rolled.Count == 0) { rolled = Roll(); }   // nothing carried - roll from a crate
        if (levels.Count == 0 && rolled.Count == 0)
        {
            // Tries again after 10 seconds.
            deferUntil = Time.time + 10f;
            Plugin.Log.LogWarning("XP: nothing to level and no crate pool to roll from - trying again.");
            return;
        }

        // offers and picks are filled in step, so OnConfirm's card index picks the matching
        // action.
        var offers = new List<CardSpec>();
        var picks = new List<System.Action>();

        foreach (var offer in levels)
        {
            var spec = CrateCards.ForCarried(offer);
            if (offer.Level >= 2 && spec.Style == CardStyle.Perk) { spec.LevelUp = true; }
            offers.Add(spec);
            // The foreach variable is fresh each pass, so each card binds its own offer.
            picks.Add(() => PickedLevel(offer));
        }
        foreach (var item in rolled)
        {
            offers.Add(CrateCards.ForItem(item));
            picks.Add(() => Picked(item));
        }

        // Unlocked fusions, only when there are no carried levels to show
        foreach (var recipe in levels.Count > 0 ? new List<Recipe>() : Offers.UnlockedFusions(rolled))
        {
            offers.Add(Fusion.ItemCard(recipe, "Fusion unlocked"));
            picks.Add(() => Done(() => { Fusion.Give(recipe); Hud.Banner("FUSION", recipe.Name, ChoiceScreen.FusionGlow); }));
        }

        if (ChoiceScreen.Show(new ScreenSpec
        {
            Title = "LEVEL UP", TitleColor = ChoiceScreen.LevelGold,
            Subtitle = $"Level {claimed + 1}",
            Confirm = "CLAIM",
            Cards = offers,
            StillValid = Alive,
            OnConfirm = i => picks[i](),
            OnBack = SaveForLater,
            OnSkip = () => Done(() => Plugin.Log.LogInfo($"XP: level {claimed} skipped.")), SkipName = $"Level {claimed + 1}",
            OnCancelled = Later,
        }))
        {
            Hud.LevelUpSound();
            Plugin.Log.LogInfo("XP: level-up pick (" + string.Join(", ", levels.Select(o => $"{o.Tree.Name} {o.Level}").Concat(rolled.Select(r => r.gameObject.name))) + ").");
        }
        else { Later(); }   // another screen already here - try again later
    }

    /// <summary>Alive the whole time the pick's open — dying or passing out closes it.</summary>
    private static bool Alive()
    {
        var me = Character.localCharacter;
        return me != null && !me.data.dead && !me.data.passedOut;
    }

    /// <summary>
    /// Tried again after 20 seconds.
    /// </summary>
    private void Later() => deferUntil = Time.time + 20f;

    /// <summary>Parks the pick as a saved one, reopened when it's used.</summary>
    private void SaveForLater()
    {
        saved = true;
        SavedPicks.Save("xp", $"Level {claimed + 1}", () =>
        {
            saved = false;
            OpenPick();
        }, () => Pending > 0);
    }

    /// <summary>
    /// Applies the carried level picked — straight away, or after choosing a path
    /// when the level is a fork.
    /// </summary>
    private void PickedLevel(Offer offer)
    {
        if (offer.Kind != OfferKind.Fork) { Done(() => { Hud.PickChime(); Offers.ApplyCarried(offer, offer.Branch); }); return; }

        // The level is a fork — choose which path it takes
        var tree = offer.Tree;
        int next = offer.Level;
        var options = Offers.Paths(tree, next);
        ChoiceScreen.Show(new ScreenSpec
        {
            Title = "CHOOSE YOUR PATH",
            Subtitle = $"{tree.Name} · level {next}",
            Confirm = "CHOOSE",
            Cards = LevelCards(options.Select(o => CrateCards.ForPath(tree, next, o, offer.CrateItem))),
            StillValid = Alive,
            OnConfirm = i => Done(() => { Hud.PickChime(); Offers.ApplyCarried(offer, options[i].Branch); }),
            OnBack = OpenPick,
            OnCancelled = Later,
        });
    }

    /// <summary>
    /// The pick. A level-up item moves its tree to the next level,
    /// a spare is granted as is, a fork asks for a path first, anything else is just granted.
    /// </summary>
    private void Picked(Item item)
    {
        var offer = Offers.ForCrate(item);
        switch (offer.Kind)
        {
            case OfferKind.TreeSpare:
                Done(() => Grant(offer.Grant));
                break;

            case OfferKind.TreeLevel:
                Done(() =>
                {
                    // When ConsumeMerge returns false the tree isn't leveled, and a spare is
                    // granted instead.
                    if (!Offers.ConsumeMerge(offer)) { Grant(LuggagePatches.Spare(offer, item)); return; }
                    LuggagePatches.LevelUp(offer.Tree, offer.Level, offer.Branch);
                    Grant(offer.Grant);
                });
                break;

            case OfferKind.Fork:
                // The level forks — choose which path it takes
                var tree = offer.Tree;
                int next = offer.Level;
                var options = Offers.Paths(tree, next);
                ChoiceScreen.Show(new ScreenSpec
                {
                    Title = "CHOOSE YOUR PATH",
                    Subtitle = $"{tree.Name} · level {next}",
                    Confirm = "CHOOSE",
                    Cards = LevelCards(options.Select(o => CrateCards.ForPath(tree, next, o, item))),
                    StillValid = Alive,
                    OnConfirm = i => Done(() =>
                    {
                        if (!Offers.ConsumeMerge(offer)) { Grant(LuggagePatches.Spare(offer, item)); return; }
                        LuggagePatches.LevelUp(tree, next, options[i].Branch);
                        Grant(Offers.Grant(options[i], item));
                    }),
                    OnBack = OpenPick,
                    OnCancelled = Later,
                });
                break;

            default: Done(() => Grant(item)); break;
        }
    }

    /// <summary>Claims the level, clears the offered cards and hands over what was picked.</summary>
    private void Done(System.Action give)
    {
        // Incremented before give runs, so both logs name the level just claimed. Clearing the
        // cards makes the next pick build fresh ones.
        claimed++;
        levels = new();
        rolled = new();
        // The next pick waits for this pop to finish.
        deferUntil = Time.time + PopLife;   // the next level isn't offered until this one's pop is gone
        Hud.PickTint = ChoiceScreen.LevelGold;
        // finally clears the tint even if giving throws.
        try { give(); } finally { Hud.PickTint = null; }
        Plugin.Log.LogInfo($"XP: level {claimed} claimed.");
    }

    /// <summary>Standard cards on a level-up screen get the level-up look</summary>
    private static List<CardSpec> LevelCards(IEnumerable<CardSpec> cards)
    {
        var picks = cards.ToList();
        foreach (var c in picks) { if (c.Style == CardStyle.Perk) { c.LevelUp = true; } }
        return picks;
    }

    /// <summary>Spawns the item into the local player's hands, expected as a crate item.</summary>
    private static void Grant(Item item)
    {
        var me = Character.localCharacter;
        if (me == null) { return; }
        Hud.PickChime();
        ExpectCrateItem(item);                 // expected before spawning, so it's tagged when it arrives
        GameUtils.instance.InstantiateAndGrab(item, me);
    }

    /// <summary>Up to three distinct items rolled from the nearest crate's pool.</summary>
    private static List<Item> Roll()
    {
        var picks = new List<Item>();
        var me = Character.localCharacter;
        if (me == null) { return picks; }

        // The nearest plain crate that rolls from a known pool
        var crate = Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None).Where(l =>
                l != null && l.GetType() == typeof(Luggage) && l.spawnMode != Spawner.SpawnMode.None
                && (l.spawnMode == Spawner.SpawnMode.Global || LootCurve.Crates.Contains(l.spawnPool)))
            .OrderBy(l => Vector3.Distance(l.transform.position, me.Center)).FirstOrDefault();
        if (crate == null) { return picks; }

        try
        {
            // At most 12 draws; this can end with fewer than three items, or none.
            for (int attempt = 0; attempt < 12 && picks.Count < 3; attempt++)
            {
                var objects = crate.GetObjectsToSpawn(3, true);
                if (objects == null) { break; }
                foreach (var item in objects.Where(o => o != null).Select(o => o.GetComponent<Item>()))
                {
                    if (item == null || picks.Count >= 3) { continue; }
                    // Earned-only items aren't handed out from a crate.
                    if (ModConfig.Leveling.Value && Items.IsEarnedOnly(item)) { continue; }
                    if (!picks.Any(r => r.itemID == item.itemID)) { picks.Add(item); }
                }
            }
        }
        catch (System.Exception e) { Plugin.Log.LogError($"XP: failed to roll level-up cards: {e}"); }

        return picks;
    }

    // === Bars ===

    /// <summary>
    /// Stamina bar copied wholesale — fill, frame, glow, offset — so it
    /// looks and scales exactly like it. Pieces are found by which component each
    /// carries, not by what it's called.
    /// </summary>
    private void UpdateBar(bool on)
    {
        var gui = GUIManager.instance;
        // A new GUIManager means a new scene, so the bar is copied again. builtFor is set first,
        // so a failed copy isn't retried until the manager changes.
        if (gui != builtFor) { builtFor = gui; barRoot = null; if (gui != null) { Build(gui); } }
        if (barRoot == null) { return; }

        // Off while a screen's up — the bar shouldn't be drawing itself over a choice
        bool show = on && !ChoiceScreen.IsOpen;
        if (barRoot.gameObject.activeSelf != show) { barRoot.gameObject.SetActive(show); }

        // Beside the build number now, so it follows that one instead — same toggle
        var edge = FastClearLabel();
        if (corner != null && corner.gameObject.activeSelf != show) { corner.gameObject.SetActive(show); }
        if (!show) { return; }

        Place();

        // Fills with this level's progress, full while a pick is waiting.
        // The offset stays, so "full" still stops short of the rim.
        float target = Pending > 0 ? 1f : (xp - Earned * PerLevel) / PerLevel;
        // A big drop is a new level starting, not a step backwards
        if (target < shown - 0.5f) { shown = 0f; }
        shown = Mathf.Lerp(shown, target, Time.deltaTime * 6f);
        float width = full.sizeDelta.x;
        fill.sizeDelta = new Vector2(Mathf.Max(0f, shown * width + offset), fill.sizeDelta.y);
        // Hidden below the stamina bar's own minimum width.
        fill.gameObject.SetActive(fill.sizeDelta.x > minWidth);
        outline.sizeDelta = new Vector2(14f + width, outline.sizeDelta.y);
        if (track != null)
        {
            // May be off in the copied bar, so it's switched on here
            if (!track.gameObject.activeSelf) { track.gameObject.SetActive(true); }
            track.sizeDelta = new Vector2(width + offset, track.sizeDelta.y);
        }
        if (glow != null)
        {
            var c = glow.color;
            // Alpha swings between 0.25 and 0.6, one beat about every 1.05 s.
            c.a = Pending > 0 ? 0.25f + Mathf.Abs(Mathf.Sin(Time.time * 3f)) * 0.35f : 0f;   // blinks while there's a pick waiting
            glow.color = c;
        }

        left.text = Loc.T(Pending > 0 ? "LEVEL UP" : "CLIMBER XP") + (catching ? $"  x{ModConfig.XpCatchUp.Value:0.#}" : "");   // pulses while waiting to be picked
        left.alpha = Pending > 0 ? 0.6f + Mathf.Abs(Mathf.Sin(Time.time * 3f)) * 0.4f : 1f;

        // Blank before the first biome and after the summit.
        if (biome < 0 || biome == int.MaxValue) { edge.text = ""; }
        else
        {
            int bonus = Mathf.RoundToInt(BonusLeft * FastXp);
            float left60s = clockFrom != -1f ? Mathf.Max(0f, ModConfig.XpBiomeMinutes.Value * 60f - (Time.time - clockFrom)) : 0f;
            // 437 s left shows as 7:17.
            string clock = clockFrom == -1f ? "" : $"   <alpha=#99>{(int)left60s / 60}:{(int)left60s % 60:00}";
            edge.text = $"{Loc.T("FAST CLEAR BONUS")}  +{bonus} XP{clock}";
        }

        PlaceCorner();
        UpdatePops();
    }

    /// <summary>One crate after another doesn't take a turn each — it grows what's already waiting.</summary>
    private void Pop(float amount, string label, bool merge = true)
    {
        if (amount <= 0f) { return; }
        var last = pops.Count > 0 ? pops[pops.Count - 1] : null;
        // Merges only into the last queued pop while it is still gathering, and never into a grey
        // one. Two crates 0.3 s apart show as one "+300 XP crate".
        if (merge && last != null && last.Merge && !last.Grey && Time.time < last.ReadyAt)
        {
            last.Amount += amount;
            // Mixed sources lose their label
            if (last.Label != label) { last.Label = ""; }
            return;
        }
        pops.Add(new PopReq { Amount = amount, Label = label, Merge = merge, ReadyAt = Time.time + (merge ? PopGather : 0f) });
    }

    /// <summary>The cap says so once, and still takes its place in line so it never lands on top of another pop.</summary>
    private void Maxed() => pops.Add(new PopReq { Grey = true, Label = "XP maxed", ReadyAt = Time.time });

    private void UpdatePops()
    {
        if (full == null) { return; }

        // Strictly first in, first out: a head still gathering holds back everything behind it.
        if (pops.Count > 0 && Time.time >= pops[0].ReadyAt && Time.time >= nextPopAt)
        {
            var p = pops[0];
            pops.RemoveAt(0);
            nextPopAt = Time.time + PopGap;

            // A count and what it came from, the source smaller and dimmer
            string txt = p.Grey ? p.Label : $"+{p.Amount:0} XP" + (p.Label.Length > 0 ? $"<size=70%><alpha=#99>  {p.Label}</size>" : "");
            var label = Label(full, "XP Pop", new Vector2(1f, 1f), TMPro.TextAlignmentOptions.BottomRight, left);
            label.fontSize = p.Grey ? 18f : 22f;
            label.color = p.Grey ? PopGrey : GoldText;
            label.text = Loc.T(txt);
            label.alpha = 0f;
            live.Add(new LivePop { Text = label, Born = Time.time });
        }

        for (int i = live.Count - 1; i >= 0; i--)
        {
            var p = live[i];
            float t = Time.time - p.Born;
            if (p.Text == null || t >= PopLife)
            {
                if (p.Text != null) { Object.Destroy(p.Text.gameObject); }
                live.RemoveAt(i);
                continue;
            }
            float k = t / PopLife;
            // Rises 40 units from 38, easing out.
            p.Text.rectTransform.anchoredPosition = new Vector2(0f, 38f + PopRise * Ease.OutQuad(k));
            // Fades in over 0.15 s and out over the last 0.6 s.
            p.Text.alpha = Mathf.Min(Mathf.Clamp01(t / 0.15f), Mathf.Clamp01((PopLife - t) / 0.6f));
        }
    }

    private bool counted;
    private GUIManager builtFor;
    private RectTransform barRoot, full, fill, outline, srcFull;
    private RectTransform track;
    private Image glow;
    private float offset, minWidth, shown;
    private TMPro.TextMeshProUGUI left, right;

    /// <summary>Next time to look for the build number.</summary>
    private float nextVersionLook;
    private TMPro.TextMeshProUGUI corner;   // the fast-clear label beside the build number
    private TMPro.TextMeshProUGUI version;  // the build number it sits beside

    /// <summary>The fast-clear label, beside the build number once that's found — until then the one on the bar</summary>
    private TMPro.TextMeshProUGUI FastClearLabel()
    {
        if (corner != null) { return corner; }
        // Looked for every 2 s; until found, the label on the bar is used.
        if (Time.time < nextVersionLook) { return right!; }
        nextVersionLook = Time.time + 2f;

        var version = Object.FindObjectsByType<VersionString>(FindObjectsSortMode.None)
            .Where(v => v != null && v.isActiveAndEnabled)
            .Select(v => v.GetComponent<TMPro.TextMeshProUGUI>())
            .FirstOrDefault(t => t != null);
        if (version == null) { return right!; }
        this.version = version;

        // At least 18 so it reads at a glance.
        var rt = Ui.Rect(version.rectTransform, "RogueClimb FastClear");
        rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        // Room for the whole string
        rt.sizeDelta = new Vector2(700f, 40f);

        var label = rt.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        label.font = version.font;
        label.fontSharedMaterial = version.fontSharedMaterial;
        label.fontSize = Mathf.Max(version.fontSize, 18f);
        label.color = GoldText;
        label.alignment = TMPro.TextAlignmentOptions.TopLeft;
        label.characterSpacing = 2f;
        label.enableWordWrapping = false;
        label.raycastTarget = false;
        corner = label;

        // The bar's own label is emptied now that the bonus shows here.
        right!.text = "";
        Plugin.Log.LogInfo($"XP: fast-clear bonus moved beside the build number '{version.text}' ({version.fontSize:0}pt).");
        return label;
    }

    private void PlaceCorner()
    {
        if (corner == null || version == null) { return; }
        // Read from the build number's text itself rather than assumed from its rect.
        var rect = version.rectTransform.rect;
        var bounds = version.textBounds;
        const float gap = 24f;
        // Anchored top-left, so these offsets put the label 24 units past the text's right edge,
        // level with the text's top.
        corner.rectTransform.anchoredPosition = new Vector2(bounds.max.x - rect.xMin + gap, bounds.max.y - rect.yMax);
    }

    /// <summary>Copies the stamina bar into a gold XP bar, with its labels</summary>
    private void Build(GUIManager gui)
    {
        try
        {
            var stock = gui.bar;
            if (stock == null) { return; }
            srcFull = stock.fullBar;

            var go = Object.Instantiate(stock.gameObject, stock.transform.parent, false);
            go.name = "RogueClimb XP Bar";

            // Only the pieces we want, then the component that would only fight us for them.
            var bar = go.GetComponent<StaminaBar>();
            // Turned off at once so it doesn't drive the clone before it is destroyed.
            bar.enabled = false;
            full = bar.fullBar;
            fill = bar.staminaBar;
            outline = bar.staminaBarOutline;
            glow = bar.staminaGlow;
            offset = bar.staminaBarOffset;
            minWidth = bar.minStaminaBarWidth;
            track = bar.maxStaminaBar;

            // Every other part of the stamina bar is switched off.
            foreach (var extra in new Component[] { bar.staminaBarOutlineOverflowBar, bar.extraBar, bar.rainbowStamina,
                         bar.moraleBoostText, bar.petrifyAffliction, bar.extraStaminaIcon })
            { if (extra != null) { extra.gameObject.SetActive(false); } }
            if (bar.shield != null) { bar.shield.SetActive(false); }
            if (bar.campfire != null) { bar.campfire.SetActive(false); }
            foreach (var c in go.GetComponentsInChildren<BarAffliction>(true)) { c.gameObject.SetActive(false); }

            // Scripts copied with it would drive the clone; only UI components stay on
            foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true))
            { if (m is not UnityEngine.EventSystems.UIBehaviour) { m.enabled = false; } }
            foreach (var a in go.GetComponentsInChildren<Animator>(true)) { a.enabled = false; }
            // And the StaminaBar itself goes
            Object.Destroy(bar);

            // Its blue pulled toward gold, its glow the same hue at the fill's own brightness.
            foreach (var img in fill.GetComponentsInChildren<Image>(true)) { img.color = Gold(img.color); }
            if (glow != null) { glow.color = Gold(glow.color); }

            barRoot = (RectTransform)go.transform;
            // Out of the layout column it's cloned from, so it's placed by hand
            var layout = go.GetComponent<UnityEngine.UI.LayoutElement>() ?? go.AddComponent<UnityEngine.UI.LayoutElement>();
            layout.ignoreLayout = true;
            layout.enabled = true;
            // Scaled as a whole.
            float scale = Mathf.Clamp(ModConfig.XpBarScale.Value, 0.3f, 2f);
            barRoot.localScale = Vector3.one * scale;

            var moved = stock.moraleBoostText != null ? stock.moraleBoostText : null;
            left = Label(full, "Level", new Vector2(0f, 1f), TMPro.TextAlignmentOptions.BottomLeft, moved);
            right = Label(full, "FastClear", new Vector2(1f, 1f), TMPro.TextAlignmentOptions.BottomRight, moved);
            shown = 0f;

            Plugin.Log.LogInfo($"XP bar: copied the stamina bar ({srcFull.rect.width:0}x{srcFull.rect.height:0}, fill sprite " +
                $"'{fill.GetComponent<Image>()?.sprite?.name}'), scale {scale:0.##}.\n" + Hierarchy(go.transform, ""));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"XP bar: couldn't copy the stamina bar: {e}");
            // Nothing is drawn until the copy succeeds.
            barRoot = null;
        }
    }

    /// <summary>Its own hue onto ours, keeping how saturated and how bright it already was.</summary>
    private static Color Gold(Color c)
    { Color.RGBToHSV(c, out _, out float s, out float v); var g = Color.HSVToRGB(GoldHue, Mathf.Max(s, 0.6f), Mathf.Max(v, 0.55f)); g.a = c.a; return g; }

    /// <summary>A text anchored to one top corner of the bar, just above it, in the font of the given text if any.</summary>
    private static TMPro.TextMeshProUGUI Label(RectTransform parent, string name, Vector2 corner, TMPro.TextAlignmentOptions align, TMPro.TextMeshProUGUI? like)
    {
        var rt = Ui.Rect(parent, name);
        rt.anchorMin = rt.anchorMax = corner;
        // Pivot on the bottom edge, so the text sits 6 units above the bar and grows upward.
        rt.pivot = new Vector2(corner.x, 0f);
        rt.anchoredPosition = new Vector2(0f, 6f);
        rt.sizeDelta = new Vector2(600f, 34f);

        var label = rt.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        if (like != null)
        {
            label.font = like.font;
            label.fontSharedMaterial = like.fontSharedMaterial;
        }
        else if (Hud.PromptFont is { } font)
        {
            label.font = font;
        }
        label.fontSize = 26f;
        label.color = GoldText;
        label.alignment = align;
        label.characterSpacing = 2f;
        label.enableWordWrapping = false;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>Over the stamina bar, exactly — left on its start and up one bar, measured in its own space so its scale doesn't move it sideways.</summary>
    private void Place()
    {
        if (srcFull == null || full == null || barRoot == null) { return; }
        var stock = new Vector3[4];
        var ours = new Vector3[4];
        // World corners come bottom-left, top-left, top-right, bottom-right. Our bottom-left goes
        // to the stamina bar's top-left.
        srcFull.GetWorldCorners(stock);
        full.GetWorldCorners(ours);

        // 46 units above the stamina bar's top-left, plus the configured offset, in its own scale
        float scale = srcFull.lossyScale.y;
        var want = new Vector3(stock[1].x + ModConfig.XpBarX.Value * scale, stock[1].y + (46f + ModConfig.XpBarY.Value) * scale, ours[0].z);
        var fix = want - ours[0];
        // Only moved when it's off
        if (fix.sqrMagnitude > 0.0001f) { barRoot.position += fix; }
    }

    /// <summary>How it's laid out, spoken — for when the hierarchy can't be seen.</summary>
    private static string Hierarchy(Transform t, string indent)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(indent).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
        if (t is RectTransform r) { sb.Append($" [{r.rect.width:0}x{r.rect.height:0}]"); }
        if (t.GetComponent<Image>() is Image img) { sb.Append(" img '" + img.sprite?.name + "' #" + ColorUtility.ToHtmlStringRGBA(img.color)); }
        sb.Append('\n');
        // Indent grows by two, so seven levels of the tree are printed.
        if (indent.Length < 12) { foreach (Transform kid in t) { sb.Append(Hierarchy(kid, indent + "  ")); } }
        return sb.ToString();
    }
}
