/*
 * Lets one inventory slot hold several copies of an item by keeping a per-instance count keyed by
 * the item's guid. Counts live in a static cache mirrored into Photon room custom properties, so
 * every client reads the same number. Harmony patches hook the game's add, consume, empty, drop,
 * hammer, construct, fuel and glide calls. They either fold a new item into an existing pile or
 * take one off a pile instead of removing the item. Several patches set a static marker in a
 * prefix and clear it in a finalizer, so a nested EmptySlot call can tell which action is emptying
 * it. One hidden persistent instance, created by Install, drives the per-frame work: merging back
 * after the green sun, spilling grounded piles on the master client, and drawing count badges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace PeakRoguelike;

// Stackable equipment piles up under one inventory slot. The host keeps the
// pile's count and shares it through room properties; the slot shows it as a
// badge. Using, placing, hammering or dropping takes one off the pile, and a
// pile lying on the ground spills back into single items.
[HarmonyPatch]
internal class Stacks : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// A full key is this prefix plus the guid in "N" format (32 hex digits, no hyphens), which
    /// Absorb parses back into a Guid.
    /// </summary>
    const string Prefix = "prl.st.";
    /// <summary>
    /// Upper bound of any pile: Count and Absorb clamp shared values into 1..Limit, and Cap never
    /// returns more.
    /// </summary>
    internal const int Limit = 3;
    /// <summary>
    /// Lowest cap a levelled item gets under stacking by level, so a level 1 item still holds two.
    /// </summary>
    internal const int MinCap = 2;
    /// <summary>
    /// Filled lazily by FusionIds once the item trees exist, and null until then.
    /// </summary>
    static HashSet<ushort> fusionIds;
    /// <summary>
    /// Time.time of the next ground-spill scan; Update pushes it half a second ahead after each
    /// scan.
    /// </summary>
    float nextSpill;
    /// <summary>
    /// Set by Install; the static patches start Reequip coroutines through it, and the ?. skips
    /// re-equipping when it is null.
    /// </summary>
    static Stacks instance;
    static bool stackListLogged;
    // Pile counts by item instance, mirrored from the room properties.
    static readonly Dictionary<Guid, int> counts = new Dictionary<Guid, int>();
    // What each item id stacks as, cached once the item trees are ready.
    static readonly Dictionary<ushort, StackKind> kinds = new Dictionary<ushort, StackKind>();
    /// <summary>
    /// Bitwise OR of every SpawnPool value whose name starts with "Luggage", seeded with 0;
    /// FromCrates tests an item's loot spawn locations against this mask.
    /// </summary>
    static readonly SpawnPool Luggage = ((SpawnPool[])Enum.GetValues(typeof(SpawnPool))).Where(p => p.ToString().StartsWith("Luggage")).Aggregate((SpawnPool)0, (a, b) => a | b);

    /// <summary>
    /// Slot the local character is hammering, set by HammerStart and cleared by HammerEnd, so
    /// KeepPiton only acts inside HammerClimbingSpike.
    /// </summary>
    static ItemSlot hammering;
    /// <summary>
    /// Selected slot at the start of FinishConstruction; null when the constructed item is not the
    /// one in hand.
    /// </summary>
    static byte? placing;
    /// <summary>
    /// True when KeepPlaced kept the pile, which tells PlaceEnd to re-equip the slot.
    /// </summary>
    static bool placedOne;
    /// <summary>
    /// Player and slot whose drop is being split; KeepRest refuses to empty exactly that pair while
    /// DropItemRpc runs.
    /// </summary>
    static (Player, byte)? splitting;
    /// <summary>
    /// Pile count of the glider in the current Glider.FixedUpdate; 1 outside it, so GlideLonger
    /// leaves stamina alone.
    /// </summary>
    static int gliding = 1;

    internal static bool On => ModConfig.Stacking.Value;
    const string BadgeName = "PEAK Roguelike - Stack";
    /// <summary>
    /// Both flags make their log lines appear once per session instead of every frame.
    /// </summary>
    static bool badgeWarned;
    static bool badgeLogged;

    /// <summary>
    /// The object is hidden and kept through scene loads, so Update, LateUpdate and the room
    /// callbacks keep running for the whole session.
    /// </summary>
    internal static void Install()
    {
        var go = new GameObject("PEAK Roguelike - Stacks");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        instance = go.AddComponent<Stacks>();
    }

    /// <summary>
    /// Classification order matters: backpacks, flares and airline food never stack even if they
    /// carry a matching component; gliders stack as Glider; spikes, spools, lanterns, consumables
    /// and items whose use reduction consumes them when empty stack as Count.
    /// </summary>
    internal static StackKind KindOf(Item prefab)
    {
        if (prefab == null) return StackKind.None;
        if (kinds.TryGetValue(prefab.itemID, out StackKind cached)) return cached;
        var kind = StackKind.None;
        if (prefab is Backpack || prefab.GetComponent<Flare>() || Stats.IsAirlineFood(prefab)) kind = StackKind.None;
        else if (prefab.GetComponent<Glider>()) kind = StackKind.Glider;
        else if (prefab.GetComponent<ClimbingSpikeComponent>() || prefab.GetComponent<RopeSpool>()
            || prefab.GetComponent<Lantern>() || prefab.GetComponent<Action_Consume>()
            || prefab.GetComponent<Action_ConsumeAndSpawn>()
            || prefab.GetComponents<Action_ReduceUses>().Any(a => a.consumeOnFullyUsed)) kind = StackKind.Count;
        // With crate-only stacking on, a stackable kind is dropped to None unless FromCrates
        // approves the item.
        if (kind != StackKind.None && ModConfig.StackCrateOnly.Value
            && !FromCrates(prefab)) kind = StackKind.None;
        // Not cached until the item trees are built, so an early ask is asked again later.
        if (Items.Find(Trees.BaseRole(TreeId.Rope)) == null) return kind;
        // Cached per item id, so configuration changes made after this point are not seen for that
        // item.
        kinds[prefab.itemID] = kind;
        // The flag is set before the lazy query runs inside string.Join, so the nested KindOf
        // calls for every other item see it and do not log again; as a side effect they fill the
        // cache for the whole database.
        if (!stackListLogged && Items.Database.Any())
        {
            stackListLogged = true;
            var all = Items.Database
                .Where(i => i != null && i != prefab)
                .Select(i => (item: i, kind: KindOf(i)))
                .Append((item: prefab, kind));
            Plugin.Log.LogInfo("Stackable: " + string.Join(", ", all
                .Where(x => x.kind != StackKind.None)
                .Select(x => x.item.gameObject.name).OrderBy(n => n)));
        }
        return kind;
    }

    /// <summary>
    /// True if the item's loot data spawns in any luggage pool, or if it belongs to one of the
    /// mod's own categories (levelled kind, earned-only, sunscreen, antidote).
    /// </summary>
    static bool FromCrates(Item prefab)
    {
        var loot = prefab.GetComponent<LootData>();
        if (loot != null && (loot.spawnLocations & Luggage) != 0) return true;
        return ItemLevels.KindOf(prefab) != null || Items.IsEarnedOnly(prefab)
            || Items.IsSunscreen(prefab) || Items.IsAntidote(prefab);
    }

    /// <summary>
    /// True means this player must not stack right now. It needs suns on, the green no-stack option
    /// on, and Generosity as the current sun. A player holding the Generosity relic, with relics
    /// on, is exempt. Otherwise only sunscreen or parasol shade protects them. A character that is
    /// missing or throws counts as blocked.
    /// </summary>
    internal static bool GreenBlocks(Player p)
    {
        if (p == null || !ModConfig.Suns.Value || !ModConfig.SunGreenNoStack.Value
            || Suns.Current.GetValueOrDefault() != RelicGem.Generosity) return false;
        Photon.Realtime.Player id = p.photonView != null ? p.photonView.Owner : null;
        if (ModConfig.Relics.Value && id != null && RunState.RelicsOf(id).Any(r => r.Item1 == RelicGem.Generosity))
            return false;
        Character c = null;
        try { c = p.character; } catch { }
        return c == null || (!c.data.wearingSunscreen && !Suns.ParasolShade(c));
    }

    float nextGreenCheck;
    bool wasGreen;

    /// <summary>
    /// Polls twice a second and calls MergeBack once, on the change from blocked to not blocked.
    /// </summary>
    void GreenTick()
    {
        if (Time.time < nextGreenCheck) return;
        nextGreenCheck = Time.time + 0.5f;
        bool green = GreenBlocks(Player.localPlayer);
        if (wasGreen && !green) MergeBack();
        wasGreen = green;
    }

    // The green sun faded: pockets of the same kind merge back into stacks while they fit.
    static void MergeBack()
    {
        // Runs only on the local player's slots, pairing each slot with every later one.
        var p = Player.localPlayer;
        var me = Character.localCharacter;
        if (!On || p == null || me == null || me.data.dead) return;
        try
        {
            byte? selected = me.refs.items.currentSelectedSlot.IsSome ? me.refs.items.currentSelectedSlot.Value : (byte?)null;
            int merged = 0;
            for (int i = 0; i < p.itemSlots.Length; i++)
                for (int j = i + 1; j < p.itemSlots.Length; j++)
                {
                    var a = p.itemSlots[i]; var b = p.itemSlots[j];
                    if (a == null || b == null || a.IsEmpty() || b.IsEmpty()
                        || a.prefab == null || b.prefab == null || a.prefab.itemID != b.prefab.itemID
                        || !Stackable(a.prefab, a.data) || !Stackable(b.prefab, b.data)
                        || ItemLevels.IsSecondPath(a.data) != ItemLevels.IsSecondPath(b.data)) continue;
                    // The selected slot is kept so the item in hand stays put: for the pair (0, 2)
                    // with slot 2 selected, slot 2 keeps the pile and slot 0 is emptied.
                    ItemSlot keep = selected == b.itemSlotID ? b : a, take = keep == a ? b : a;
                    int total = Count(keep.data) + Count(take.data);
                    // A pair that would overflow stays split: x2 plus x2 gives 4, which is above a
                    // cap of at most 3.
                    if (total > Cap(keep)) continue;
                    SetCount(keep.data.guid, total, keep.prefab.gameObject.name + " merged back after the green sun");
                    // The kept pile takes the emptied pocket's higher level, but only if the kept
                    // pile already has a level.
                    int n = ItemLevels.Stamp(keep.data), w = ItemLevels.Stamp(take.data);
                    if (w > n && n > 0) ItemLevels.StampAs(keep.data.guid, w, "merged stack took the better level");
                    // The emptied slot then fails the IsEmpty test on later pairs, so it is never
                    // merged twice.
                    p.EmptySlot(Optionable<byte>.Some(take.itemSlotID), true);
                    merged++;
                }
            if (merged > 0) Plugin.Log.LogInfo($"Stack: green sun gone - merged {merged} pocket(s) back into stacks.");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Stack merge-back failed: " + ex.Message); }
    }

    /// <summary>
    /// Item ids produced by fusion recipes, leaving out the SugarRush craft. Before the trees
    /// exist, each call gets a new empty set and nothing is cached, so the next call tries again.
    /// </summary>
    static HashSet<ushort> FusionIds()
    {
        if (fusionIds == null && Items.Find(Trees.BaseRole(TreeId.Rope)) != null)
            fusionIds = new HashSet<ushort>(Fusion.Recipes.Where(r => r.Result != null && r.Craft != CraftId.SugarRush)
                .Select(r => Items.Find(r.Result)).Where(i => i != null).Select(i => i.itemID));
        return fusionIds ?? new HashSet<ushort>();
    }

    /// <summary>
    /// SugarRush-marked instance data counts as fusion for that instance only, whatever its item
    /// id.
    /// </summary>
    static bool IsFusion(Item prefab, ItemInstanceData data)
        => FusionIds().Contains(prefab.itemID) || SugarRush.IsMarked(data);

    internal static bool Stackable(Item prefab, ItemInstanceData data)
        => On && prefab != null && data != null && KindOf(prefab) != StackKind.None && !IsFusion(prefab, data);

    // With stacking by level, a levelled item holds as many as its level, between MinCap and Limit.
    internal static int Cap(ItemSlot slot)
    {
        // Either option off means the fixed Limit.
        if (!ModConfig.StackByLevel.Value || !ModConfig.ItemTrees.Value) return Limit;
        int level;
        var kind = ItemLevels.KindOf(slot.prefab);
        if (kind != null)
        {
            // Levelled kinds whose minimum level is above 1 are not capped by level.
            if (kind.Min > 1) return Limit;
            level = ItemLevels.LevelOf(slot);
        }
        else level = ItemLevels.Shown(slot.prefab, slot.data);
        // Level 1 gives Clamp(1, 2, 3) = 2, level 5 gives 3, and level 0 or less falls back to
        // Limit.
        return level > 0 ? Mathf.Clamp(level, MinCap, Limit) : Limit;
    }

    /// <summary>
    /// Missing data counts as a single item. The cache is checked first, then the room property,
    /// else 1. The result is cached even when it is 1, so later changes reach this client only
    /// through Absorb or SetCount.
    /// </summary>
    internal static int Count(ItemInstanceData data)
    {
        if (data == null) return 1;
        if (counts.TryGetValue(data.guid, out int n)) return n;
        n = 1;
        // A property that is not an int is ignored and the item counts as one.
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(Prefix + data.guid.ToString("N"), out object v) && v is int sent)
            n = Mathf.Clamp(sent, 1, Limit);
        counts[data.guid] = n;
        return n;
    }

    /// <summary>
    /// Counts below 1 are raised to 1. There is no upper clamp here; readers clamp shared values
    /// through Count and Absorb. Offline, only the local cache changes.
    /// </summary>
    internal static void SetCount(Guid guid, int n, string why)
    {
        n = Mathf.Max(1, n);
        counts[guid] = n;
        if (PhotonNetwork.InRoom)
        {
            try { PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { Prefix + guid.ToString("N"), n } }); }
            catch (Exception ex) { Plugin.Log.LogWarning("Couldn't share a stack count: " + ex.Message); }
        }
        Plugin.Log.LogInfo($"Stack: {why} -> x{n}.");
    }

    // Another player put a pile down or used one: the host's count applies on every machine.
    public override void OnRoomPropertiesUpdate(Hashtable changed) => Absorb(changed);

    /// <summary>
    /// Keys without the prefix or with a bad guid are skipped. A non-int value becomes 1, and every
    /// value is clamped into 1..Limit.
    /// </summary>
    internal static void Absorb(Hashtable changed)
    {
        foreach (object k in changed.Keys)
        {
            if (k is string key && key.StartsWith(Prefix) && Guid.TryParseExact(key.Substring(Prefix.Length), "N", out Guid guid))
                counts[guid] = Mathf.Clamp(changed[k] is int n ? n : 1, 1, Limit);
        }
    }

    /// <summary>
    /// Joining or leaving drops all cached counts, so guids from an earlier room do not carry over;
    /// Count then reloads from the new room's properties.
    /// </summary>
    public override void OnJoinedRoom() => counts.Clear();
    public override void OnLeftRoom() => counts.Clear();

    // ----- taking one item off the pile --------------------------------------

    // Under the green sun with blue wear on, an item without uses wears two off the pile.
    static int Take(Item item)
    {
        // Gives 2 only when the green sun is up, blue wear is on and the item has no uses
        // (totalUses of 0 or less); otherwise 1.
        if (!Suns.Green || !ModConfig.SunBlueWear.Value || item.totalUses > 0) return 1;
        return 2;
    }

    /// <summary>
    /// Returns true only when the pile survives the take, and then the caller must stop the game's
    /// own removal. A false result lets the item go normally. With no live item one is taken. For
    /// example, x3 taking 2 leaves x1 and returns true, while x2 taking 2 leaves 0 and returns
    /// false.
    /// </summary>
    static bool Spend(Item prefab, ItemInstanceData data, Item live, string why)
    {
        if (!Stackable(prefab, data)) return false;
        int n = Count(data);
        int left = n - (live != null ? Take(live) : 1);
        if (n <= 1 || left <= 0) return false;
        SetCount(data.guid, left, prefab.gameObject.name + " " + why);
        return true;
    }

    /// <summary>
    /// Takes one for a fusion; false means the slot held no pile and the caller should use the
    /// whole item.
    /// </summary>
    internal static bool TakeOne(Player p, byte slotId)
    {
        var so = p.GetItemSlot(slotId);
        if (so == null || so.IsEmpty() || so.prefab == null) return false;
        return Spend(so.prefab, so.data, null, "went into a fusion");
    }

    // A carried pile of the same item (and path) that still has room for the incoming count.
    static ItemSlot JoinSlot(Player p, ushort itemID, int adding, ItemInstanceData incoming = null)
    {
        // The temporary full slot is searched after the regular slots.
        foreach (var s in p.itemSlots.Append(p.tempFullSlot))
        {
            if (s == null || s.IsEmpty() || s.prefab == null || s.prefab.itemID != itemID || !Stackable(s.prefab, s.data)) continue;
            if (incoming != null && ItemLevels.IsSecondPath(incoming) != ItemLevels.IsSecondPath(s.data)) continue;
            // For example, a x2 pile with cap 3 accepts one more but not two.
            if (Count(s.data) + adding <= Cap(s)) return s;
        }
        return null;
    }

    /// <summary>
    /// Only the master client merges. Returning false skips the game's AddItem and reports the
    /// existing slot as the destination with success. Every other case, including any exception,
    /// runs the original and gives the item its own slot.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "AddItem")]
    static bool Join(Player __instance, ushort itemID, ItemInstanceData instanceData, ref ItemSlot slot, ref bool __result)
    {
        try
        {
            if (!On || !PhotonNetwork.IsMasterClient) return true;
            if (!ItemDatabase.TryGetItem(itemID, out Item prefab) || prefab == null
                || KindOf(prefab) == StackKind.None || IsFusion(prefab, instanceData)) return true;
            string itemName = prefab.gameObject.name;
            if (GreenBlocks(__instance))
            {
                // Under the green sun, JoinSlot is only used to log that a pile was passed over.
                if (JoinSlot(__instance, itemID, 1, instanceData) != null)
                    Plugin.Log.LogInfo("Stack: green sun - " + itemName + " takes its own pocket.");
                return true;
            }
            // The incoming item may itself carry a count above one, which is added in full.
            int adding = Count(instanceData);
            var into = JoinSlot(__instance, itemID, adding, instanceData);
            if (into == null)
            {
                var same = __instance.itemSlots.Append(__instance.tempFullSlot)
                    .FirstOrDefault(s => s != null && !s.IsEmpty() && s.prefab != null && s.prefab.itemID == itemID);
                if (same != null)
                    Plugin.Log.LogInfo($"Stack: {itemName} didn't join (pocket has x{Count(same.data)} of {Cap(same)}"
                        + $"{(Stackable(same.prefab, same.data) ? "" : ", that pocket can't stack")}, adding {adding}).");
                return true;
            }
            SetCount(into.data.guid, Count(into.data) + adding, itemName + " joined a stack");
            int had = ItemLevels.Stamp(into.data), got = ItemLevels.Stamp(instanceData);
            // The pile takes the picked-up level only if it is higher and the pile already has a
            // level.
            if (got > had && had > 0) ItemLevels.StampAs(into.data.guid, got, itemName + " stack took the picked-up level");
            slot = into;
            __result = true;
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Stack join failed: " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// When the game says the inventory is full, it reports room if a carried pile can take one
    /// more. Backpacks and a blocking green sun keep the original answer, and an exception leaves
    /// it unchanged.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "HasEmptySlot")]
    static void RoomInStack(Player __instance, ushort itemID, ref bool __result)
    {
        if (__result || !On || GreenBlocks(__instance) || !ItemDatabase.TryGetItem(itemID, out Item prefab) || prefab is Backpack) return;
        try { __result = JoinSlot(__instance, itemID, 1) != null; }
        catch { }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Item), "ConsumeDelayed")]
    static bool KeepStack(Item __instance, bool ignoreActions, ref IEnumerator __result)
    {
        try
        {
            var holder = __instance.holderCharacter;
            // Only the local holder's stackable items are handled; everything else consumes
            // normally.
            if (!On || holder == null || !holder.IsLocal || __instance.data == null || !Stackable(__instance, __instance.data)) return true;
            int n = Count(__instance.data);
            int left = n - Take(__instance);
            // The last item of a pile, or a take that empties it, goes through the game's own
            // consume.
            if (n <= 1 || left <= 0) return true;
            __result = SpendInHand(__instance, ignoreActions, left);
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Stack spend failed: " + ex.Message);
            return true;
        }
    }

    // Uses one from the held pile: the item fires its consume effects but stays in hand.
    static IEnumerator SpendInHand(Item item, bool ignoreActions, int left)
    {
        item.consuming = true;
        if (!ignoreActions) item.OnConsumed?.Invoke();
        yield return null;
        // The item may have been destroyed during the frame; Unity's null check catches that.
        if (item == null || item.data == null) yield break;
        SetCount(item.data.guid, left, item.gameObject.name + " used");
        int consumer = item.holderCharacter != null ? item.holderCharacter.photonView.ViewID : -1;
        if (PhotonNetwork.InRoom) Net.StackSpent(item.photonView.ViewID, consumer);
        else Spent(item.photonView.ViewID, consumer);
    }

    /// <summary>
    /// Runs on each machine to finish a use without removal: it raises the consumed event, stamps
    /// the holder's last-consume time, clears consuming, and refills uses so the next item in the
    /// pile starts full.
    /// </summary>
    internal static void Spent(int itemView, int consumerView)
    {
        var view = PhotonView.Find(itemView);
        var item = view != null ? view.GetComponent<Item>() : null;
        if (item == null) return;
        var cv = PhotonView.Find(consumerView);
        var consumer = cv != null ? cv.GetComponent<Character>() : null;
        if (consumer != null) GlobalEvents.TriggerItemConsumed(item, consumer);
        if (item.holderCharacter != null) item.holderCharacter.data.lastConsumedItem = Time.time;
        item.consuming = false;
        if (item.totalUses > 0)
        {
            var uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            if (uses.HasData) uses.Value = item.totalUses;
            item.SetUseRemainingPercentage(1f);
        }
    }

    // ----- hammering spikes and placing buildables -----------------------------

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterItems), "HammerClimbingSpike")]
    static void HammerStart(CharacterItems __instance)
    {
        // Recorded only for the local character; any other character sets it to null.
        hammering = On && __instance.character != null && __instance.character.IsLocal ? __instance.currentClimbingSpikeItemSlot : null;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(CharacterItems), "HammerClimbingSpike")]
    static void HammerEnd() => hammering = null;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "EmptySlot")]
    static bool KeepPiton(Player __instance, Optionable<byte> slot)
    {
        // Reacts only to the first EmptySlot call on the hammered slot. The marker is cleared
        // first, so a second call empties normally. Passing the prefab as the live item lets the
        // green-sun double take apply. Returning false skips the emptying.
        var s = hammering;
        if (s == null || slot.IsNone || slot.Value != s.itemSlotID || s.prefab == null) return true;
        hammering = null;
        try { return !Spend(s.prefab, s.data, s.prefab, "hammered in"); }
        catch { return true; }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Constructable), "FinishConstruction")]
    static void PlaceStart(Constructable __instance)
    {
        placing = null;
        placedOne = false;
        var me = Character.localCharacter;
        // Nothing is recorded unless the item being constructed is the one in the local hand.
        if (!On || me == null || me.data.currentItem != __instance.item || me.refs.items.currentSelectedSlot.IsNone) return;
        placing = me.refs.items.currentSelectedSlot.Value;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Constructable), "FinishConstruction")]
    static void PlaceEnd()
    {
        // As a finalizer it runs even when construction throws, so the marker never leaks into a
        // later EmptySlot.
        var slotId = placing;
        placing = null;
        if (!slotId.HasValue || !placedOne) return;
        placedOne = false;
        var me = Character.localCharacter;
        // Re-equips only when KeepPlaced kept the pile; Reequip waits a frame and acts only if the
        // hand is still empty.
        if ((object)me != null) instance?.StartCoroutine(Reequip(me, slotId.Value));
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "EmptySlot")]
    static bool KeepPlaced(Player __instance, Optionable<byte> slot)
    {
        var slotId = placing;
        // Acts only on the local player's recorded slot, so another player's EmptySlot passes
        // through.
        if (!slotId.HasValue || slot.IsNone || slot.Value != slotId.Value || __instance != Player.localPlayer) return true;
        var s = __instance.GetItemSlot(slotId.Value);
        if (s == null || s.IsEmpty() || s.prefab == null) return true;
        try { placedOne = Spend(s.prefab, s.data, null, "placed"); }
        catch { placedOne = false; }
        return !placedOne;
    }

    // ----- spools, lanterns and gliders ---------------------------------------

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RopeSpool), "RopeFuel", MethodType.Setter)]
    static void NextSpool(RopeSpool __instance, ref float value)
    {
        try
        {
            // Acts when the incoming fuel value is 2 or less. The owner's local holder then spends
            // one from the pile and adds a fresh spool's start fuel to the value being set, so the
            // rope carries on.
            if (value > 2f || !On || !__instance.photonView.IsMine) return;
            var item = __instance.item;
            if (item == null || item.holderCharacter == null || !item.holderCharacter.IsLocal) return;
            if (Spend(item, item.data, item, "spool ran out")) value += __instance.ropeStartFuel;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Stack spool failed: " + ex.Message); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Lantern), "UpdateFuel")]
    static void NextLantern(Lantern __instance)
    {
        try
        {
            // Acts when this frame's burn would bring a lit lantern to zero or below. Spending one
            // adds a full starting fuel before UpdateFuel subtracts.
            if (!On || !__instance.lit || !__instance.photonView.IsMine || __instance.fuel - Time.deltaTime > 0f) return;
            var item = __instance.item;
            if (item != null && Spend(item, item.data, item, "burnt out")) __instance.fuel += __instance.startingFuel;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Stack lantern failed: " + ex.Message); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Glider), "FixedUpdate")]
    static void GlideStart(Glider __instance)
    {
        var item = __instance.item;
        // The prefix and finalizer bracket each FixedUpdate, so the division in GlideLonger only
        // covers stamina used inside it.
        gliding = On && item != null && item.holderCharacter != null && item.holderCharacter.IsLocal && Stackable(item, item.data) ? Count(item.data) : 1;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Glider), "FixedUpdate")]
    static void GlideEnd() => gliding = 1;

    // A glider pile spends its stamina spread over every glider in it.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "UseStamina")]
    static void GlideLonger(ref float usage)
    {
        // For example, a x3 glider pile turns a usage of 0.3 into 0.1; stamina gains (usage of 0
        // or less) are left alone.
        if (gliding > 1 && usage > 0f) usage /= gliding;
    }

    // ----- dropping hands over exactly one ----------------------------------

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
    static void DropOne(CharacterItems __instance, byte slotID, ref ItemInstanceData itemInstanceData, bool cacheToDroppedItems)
    {
        // Cleared first so a marker from an earlier failed drop cannot block this one.
        splitting = null;
        try
        {
            // Drops cached to dropped items, slot 250 and calls without instance data are left to
            // the game.
            if (!On || cacheToDroppedItems || slotID == 250 || itemInstanceData == null) return;
            var ch = __instance.character;
            var p = ch != null ? ch.player : null;
            if (p == null || ch.data.currentItem == null) return;
            var s = p.GetItemSlot(slotID);
            // The drop must be of the slot's current instance, matched by guid.
            if (s == null || s.IsEmpty() || s.prefab == null || s.data == null || s.data.guid != itemInstanceData.guid) return;
            if (!Stackable(s.prefab, s.data)) return;
            int n = Count(s.data);
            if (n <= 1) return;
            // Set before swapping the data, so KeepRest keeps the slot during the game's EmptySlot
            // call.
            splitting = (p, slotID);
            var pile = itemInstanceData;
            // On the master, the dropped object gets a new instance with one count and the pile's
            // level and path. The pile keeps its own guid and stays in the slot.
            if (PhotonNetwork.IsMasterClient)
            {
                var single = new ItemInstanceData(Guid.NewGuid());
                ItemInstanceDataHandler.AddInstanceData(single);
                int level = ItemLevels.Stamp(pile);
                if (level > 0)
                    ItemLevels.StampPath(single.guid, level, ItemLevels.IsSecondPath(pile) ? 2 : 1, s.prefab.gameObject.name + " dropped from a stack");
                itemInstanceData = single;
            }
            // Only the dropping client lowers the shared count; other clients receive it through
            // the room properties.
            if (ch.IsLocal)
            {
                SetCount(pile.guid, n - 1, s.prefab.gameObject.name + " dropped one");
                instance?.StartCoroutine(Reequip(ch, slotID));
            }
        }
        catch (Exception ex)
        {
            splitting = null;
            Plugin.Log.LogWarning("Stack drop-one failed: " + ex.Message);
        }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
    static void DropOneEnd() => splitting = null;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "EmptySlot")]
    static bool KeepRest(Player __instance, Optionable<byte> slot)
    {
        // Blocks only the recorded player and slot; other slots and players empty normally.
        var split = splitting;
        if (split.HasValue && split.Value.Item1 == __instance && slot.IsSome)
            return slot.Value != split.Value.Item2;
        return true;
    }

    /// <summary>
    /// Waits a frame, then equips the slot again only if the character is alive, has an empty hand
    /// and the slot still holds something.
    /// </summary>
    static IEnumerator Reequip(Character ch, byte slotID)
    {
        yield return null;
        if (ch == null || ch.data.dead || ch.data.currentItem != null || ch.player == null) yield break;
        var s = ch.player.GetItemSlot(slotID);
        if (s == null || s.IsEmpty()) yield break;
        ch.refs.items.EquipSlot(Optionable<byte>.Some(slotID));
    }

    // ----- ground spill and the slot badge -----------------------------------

    void Update()
    {
        // A failing green check is logged and does not stop the spill pass below.
        try { GreenTick(); }
        catch (Exception ex) { Plugin.Log.LogWarning("Stack green check failed: " + ex.Message); }
        // Spilling runs on the master client only, at most twice a second.
        if (!On || !PhotonNetwork.IsMasterClient || Time.time < nextSpill) return;
        nextSpill = Time.time + 0.5f;
        try
        {
            foreach (var item in Item.ALL_ACTIVE_ITEMS.ToList())
            {
                if (item == null || item.itemState != ItemState.Ground || item.data == null) continue;
                int n = Count(item.data);
                if (n <= 1) continue;
                // The grounded pile drops to one, then n - 1 copies spawn. For x3, two copies
                // appear 0.25 and 0.5 above it, each jittered within 0.3.
                SetCount(item.data.guid, 1, item.gameObject.name + " stack spilled on the ground");
                int level = ItemLevels.Stamp(item.data);
                int path = ItemLevels.IsSecondPath(item.data) ? 2 : 1;
                // Instantiated Unity objects carry a "(Clone)" suffix, which is stripped to get
                // the prefab name to spawn.
                string prefabName = item.gameObject.name.Replace("(Clone)", "").Trim();
                for (int k = 1; k < n; k++)
                {
                    Vector3 at = item.transform.position + Vector3.up * (0.25f * k) + UnityEngine.Random.insideUnitSphere * 0.3f;
                    var view = PhotonNetwork.InstantiateItemRoom(prefabName, at, UnityEngine.Random.rotation, true)?.GetComponent<PhotonView>();
                    if (view == null) continue;
                    // Each copy gets its own new guid, shared to all clients, so it counts as a
                    // single item with the pile's level and path.
                    var data = new ItemInstanceData(Guid.NewGuid());
                    ItemInstanceDataHandler.AddInstanceData(data);
                    view.RPC("SetItemInstanceDataRPC", RpcTarget.All, new object[] { data });
                    if (level > 0) ItemLevels.StampPath(data.guid, level, path, prefabName + " spilled from a stack");
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Stack spill failed: " + ex.Message); }
    }

    /// <summary>
    /// Refreshes a badge on every inventory box and on the temporary item each frame. A failure is
    /// logged once and then only swallowed.
    /// </summary>
    void LateUpdate()
    {
        var gui = GUIManager.instance;
        if (gui == null || gui.items == null) return;
        try
        {
            foreach (var box in gui.items) Badge(gui, box);
            if (gui.temporaryItem != null) Badge(gui, gui.temporaryItem);
        }
        catch (Exception ex)
        {
            if (!badgeWarned) Plugin.Log.LogWarning("Stack badge failed: " + ex.Message);
            badgeWarned = true;
        }
    }

    static void Badge(GUIManager gui, InventoryItemUI box)
    {
        if (box == null) return;
        // Anything not stackable, or with stacking off, counts as one so its badge hides.
        int n = On && box._itemPrefab != null && box._itemData != null && Stackable(box._itemPrefab, box._itemData) ? Count(box._itemData) : 1;
        var badge = box.transform.Find(BadgeName);
        if (badge == null)
        {
            // A badge is only created for a pile of two or more; after that it is just shown or
            // hidden.
            if (n <= 1) return;
            badge = MakeBadge(gui, box);
            if (badge == null) return;
        }
        bool show = n > 1;
        if (badge.gameObject.activeSelf != show) badge.gameObject.SetActive(show);
        if (show)
        {
            // The copied backpack badge keeps its text in a child, possibly inactive, hence the
            // search through children.
            var text = badge.GetComponentInChildren<TMP_Text>(true);
            if (text != null && text.text != n.ToString()) text.text = n.ToString();
        }
    }

    // Copies the backpack's filled-slots badge when there is one, else makes plain text.
    static Transform MakeBadge(GUIManager gui, InventoryItemUI box)
    {
        GameObject go;
        var source = gui.backpack != null ? gui.backpack.backpackFilledSlotsObject : null;
        if (source != null)
        {
            // The copy is parented without keeping its world position, and then gets the source's
            // anchors, pivot, position and size so it sits where the backpack's badge does.
            go = Instantiate(source, box.transform, false);
            var from = (RectTransform)source.transform;
            var to = (RectTransform)go.transform;
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.pivot = from.pivot;
            to.anchoredPosition = from.anchoredPosition;
            to.sizeDelta = from.sizeDelta;
            if (!badgeLogged) Plugin.Log.LogInfo("Stack badge: copied the backpack's '" + source.name + "'.");
        }
        else
        {
            go = new GameObject(BadgeName, typeof(RectTransform));
            go.transform.SetParent(box.transform, false);
            var rt = (RectTransform)go.transform;
            // Anchored bottom-right, 6 units in from the right edge and 4 up.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-6f, 4f);
            rt.sizeDelta = new Vector2(40f, 30f);
            var text = go.AddComponent<TextMeshProUGUI>();
            if (box.nameText != null) text.font = box.nameText.font;
            text.fontSize = 24f;
            text.alignment = TextAlignmentOptions.BottomRight;
            text.raycastTarget = false;
            if (!badgeLogged) Plugin.Log.LogInfo("Stack badge: no backpack badge to copy, using plain text.");
        }
        badgeLogged = true;
        // Both paths are renamed so transform.Find in Badge locates the badge on the next frame
        // instead of making another.
        go.name = BadgeName;
        // Last sibling draws on top of the slot's other graphics.
        go.transform.SetAsLastSibling();
        return go.transform;
    }
}
