using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakRoguelike
{
    // Every item on an upgrade tree carries a level, and on a forked tree a path.
    //
    // The level lives on the item INSTANCE. It is kept as one room property per instance guid, so
    // every client sees the same stamp. A stamp of SecondPath or more marks the second path; the
    // level is what remains below it.
    //
    // The "Lv n" after an item's name hangs off ItemLevelNames.WithLevel, a single postfix on the
    // game's own name function.
    internal class ItemLevels : MonoBehaviourPunCallbacks
    {
        private const string Prefix = "prl.il.";  // one room property per item, guid:level
        // A stamp of this or more is on the second path; the level is the stamp modulo this value.
        private const int SecondPath = 100;

        private float nextScan;                                              // the throttle for the pocket walk
        private static readonly Dictionary<ushort, Kind> kinds = new Dictionary<ushort, Kind>(); // itemID -> tree shape
        private static readonly Dictionary<Guid, int> stamps = new Dictionary<Guid, int>();       // room state cache
        private static readonly Dictionary<TreeId, int> lastLevels = new Dictionary<TreeId, int>();
        private static readonly List<(ushort id, float until)> claimed = new List<(ushort, float)>(); // claimed item ids, until a time
        private static readonly List<(ushort id, int level, int branch, float until)> expected = new List<(ushort, int, int, float)>(); // levels expected on arrival
        internal sealed class Kind { public TreeId Tree; public int Min, Max, Branch; public bool BothPaths; }

        internal static void Install()
        {
            var host = new GameObject("PEAK Roguelike - Item Levels");
            // Keeps the scanner alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<ItemLevels>();
            // Pockets are checked for rises whenever the run state changes.
            RunState.Changed += RaisePockets;
        }

        // The tree an item is on and the levels it can carry, cached by item id.
        internal static Kind KindOf(Item item)
        {
            if (item == null) { return null; }
            if (kinds.TryGetValue(item.itemID, out Kind cached)) { return cached; }
            Kind kind = null;
            var id = Trees.Classify(item);
            var def = id == TreeId.None ? null : Trees.Get(id);
            if (def != null)
            {
                // An item granted at a level takes that level; a chain of grants spans from the first
                // to the last, and grants on different branches make it belong to both.
                for (int pos = 0; pos < def.Levels.Length; pos++)
                {
                    // Positions run in ascending order, so Min is the first grant and Max the
                    // last. Example: grants at positions 1 and 3 give Min 2 and Max 4.
                    foreach (var level in def.Levels[pos])
                    {
                        if (level.Grants == null) { continue; }
                        var granted = Items.Find(level.Grants);
                        if (granted != null && granted.itemID == item.itemID)
                        {
                            if (kind == null)
                            {
                                kind = new Kind { Tree = id, Min = pos + 1, Max = pos + 1, Branch = level.Branch };
                            }
                            else
                            {
                                kind.Max = pos + 1;
                                if (level.Branch != kind.Branch) { kind.BothPaths = true; }
                            }
                        }
                    }
                }
                if (kind == null)
                {
                    // The base item itself: level 1 up to the tree's maximum, at most 3.
                    kind = new Kind { Tree = id, Min = 1, Max = Mathf.Min(3, def.Max), Branch = 0 };
                }
            }
            // Kinds are cached only once the Rope tree's base item resolves through Items.Find, so
            // a kind worked out before that is computed again on the next call rather than kept.
            if (Items.Find(Trees.BaseRole(TreeId.Rope)) != null) { kinds[item.itemID] = kind; }
            return kind;
        }
        /// <summary>
        /// Off-path items sit at their lowest level. Example: Min 2, Max 4 gives level 0 -&gt; 2
        /// and level 7 -&gt; 4, and a branch that doesn't match gives 2.
        /// </summary>
        internal static int Clamp(Kind k, int level, int branch)
            => k.Branch == 0 || branch == k.Branch || (k.BothPaths && branch != 0)
                ? Mathf.Clamp(Mathf.Max(1, level), k.Min, k.Max) : k.Min;
        private static int Discovered(Kind k)
            => Clamp(k, RunState.Level(k.Tree), RunState.Branch(k.Tree));
        private static bool OnSecondPath(Kind k) => k.BothPaths && RunState.Branch(k.Tree) == 2;

        // The level an instance carries, 0 where it carries none.
        internal static int Stamp(ItemInstanceData data) => Raw(data) % SecondPath;

        // Whether the instance's stamp is on the second path.
        internal static bool IsSecondPath(ItemInstanceData data) => Raw(data) >= SecondPath;

        // The branch an instance is on: its kind's own, or on a forked kind the path of its stamp.
        internal static int BranchOf(Kind k, ItemInstanceData data)
            => !k.BothPaths ? k.Branch : IsSecondPath(data) ? 2 : 1;

        // The whole stamp, path included, read from the cache or else from the room's properties.
        private static int Raw(ItemInstanceData data)
        {
            if (data == null) { return 0; }
            if (stamps.TryGetValue(data.guid, out int cached)) { return cached; }
            int r = 0;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(Prefix + data.guid.ToString("N"), out object v) && v is int i) { r = i; }
            // An absent key is cached as 0 too, so the room isn't asked again; a later stamp for
            // this guid arrives through Absorb.
            stamps[data.guid] = r;
            return r;
        }

        // For the caller that sets the level and the branch together.
        internal static void StampPath(Guid guid, int level, int branch, string why)
            => SetStamp(guid, level + (branch == 2 ? SecondPath : 0), why);

        // Sets the level and keeps the path the instance already carries.
        internal static void StampAs(Guid guid, int level, string why)
        {
            // Only the cache is read here, so a guid not yet cached counts as first path. Example:
            // a cached 103 stamped to level 4 becomes 104.
            int cur = stamps.TryGetValue(guid, out int c) ? c : 0;
            SetStamp(guid, level + (cur >= SecondPath ? SecondPath : 0), why);
        }

        private static void SetStamp(Guid guid, int level, string why)
        {
            // The cache is written before sharing, so local reads see the new stamp even if
            // SetCustomProperties throws.
            stamps[guid] = level;
            if (PhotonNetwork.InRoom)
            {
                try
                {
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [Prefix + guid.ToString("N")] = level });
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Couldn't share an item level: {e.Message}"); }
            }
            Plugin.Log.LogInfo($"Item level: {why} -> level {level}.");
        }

        // The (level, branch) an item carries, or null where there is nothing to show.
        internal static (int level, int branch)? Of(Item item)
        {
            if (item == null || item.data == null || KindOf(item) == null) { return null; }
            int level = Stamp(item.data);
            return level > 0 ? ((int, int))(level, BranchOf(KindOf(item), item.data)) : ((int, int)?)null;
        }

        // The level a card SHOWS: the carried stamp where there is one, else the discovered level.
        internal static int LevelOf(ItemSlot slot)
        {
            var kind = slot?.prefab == null ? null : KindOf(slot.prefab);
            if (kind == null) { return 0; }
            int level = Stamp(slot.data);
            return level > 0 ? level : Discovered(kind);
        }

        // The level an item's name shows: the given data's stamp, else the item's own, else the
        // discovered level.
        internal static int Shown(Item item, ItemInstanceData data)
        {
            // With item trees turned off this returns 0, and no level is shown.
            var kind = (!ModConfig.ItemTrees.Value || item == null) ? null : KindOf(item);
            if (kind == null) { return 0; }
            int level = Stamp(data ?? item.data);
            return level > 0 ? level : Discovered(kind);
        }

        internal static bool IsMaxed(ItemSlot slot)
            => slot?.prefab != null && KindOf(slot.prefab) is Kind k && LevelOf(slot) >= k.Max;

        // The local player's occupied slots, and the temporary full slot.
        private static IEnumerable<ItemSlot> Pockets()
        {
            var p = Player.localPlayer;
            if (p == null) { yield break; }
            foreach (var s in p.itemSlots)
            {
                if (s != null && !s.IsEmpty() && s.prefab != null && s.data != null) { yield return s; }
            }
            var t = p.tempFullSlot;
            if (t != null && !t.IsEmpty() && t.prefab != null && t.data != null) { yield return t; }
        }

        // A claimed item that turns up stamped in a pocket within five seconds takes the discovered
        // level.
        internal static void Claimed(Item item) => claimed.Add((item.itemID, Time.time + 5f));
        // An expected item that turns up unstamped in a pocket within eight seconds takes the given
        // level and branch.
        internal static void Expect(Item item, int level, int branch)
            => expected.Add((item.itemID, level, branch, Time.time + 8f));

        // The level and the branch on a slot together.
        internal static (int level, int branch) Current(ItemSlot slot)
        {
            if (slot?.prefab == null || KindOf(slot.prefab) is not Kind k) { return (0, 0); }
            // An unstamped slot shows the path the run is on.
            return (LevelOf(slot), Stamp(slot.data) > 0 ? BranchOf(k, slot.data) : OnSecondPath(k) ? 2 : 1);
        }

        private void Update()
        {
            // The throttle runs before the config check, so the walk happens at most every 0.25
            // seconds either way.
            if (Time.time < nextScan) { return; }
            nextScan = Time.time + 0.25f;
            if (!ModConfig.ItemTrees.Value) { return; }
            claimed.RemoveAll(c => Time.time > c.until);
            expected.RemoveAll(c => Time.time > c.until);

            foreach (var s in Pockets())
            {
                var k = KindOf(s.prefab);
                if (k == null) { continue; }
                int stamp = Stamp(s.data);
                // Expectations serve only unstamped slots. The first entry with a matching item id
                // wins and is removed, so one expectation stamps one instance.
                int exp = stamp <= 0 ? expected.FindIndex(c => c.id == s.prefab.itemID) : -1;
                if (exp >= 0)
                {
                    var (_, lv, branch, _) = expected[exp];
                    expected.RemoveAt(exp);
                    // The level is held inside the kind's range, but the branch is stored as
                    // given.
                    StampPath(s.data.guid, Mathf.Clamp(lv, k.Min, k.Max), branch, $"{s.prefab.gameObject.name} arrived with a set level");
                    continue;
                }
                if (stamp <= 0)
                {
                    // An unstamped item takes the discovered level and the path the run is on, so
                    // every slot the scan passes ends up stamped.
                    StampPath(s.data.guid, Discovered(k), OnSecondPath(k) ? 2 : 1, $"{s.prefab.gameObject.name} picked up (unstamped)");
                    continue;
                }
                int c = claimed.FindIndex(cl => cl.id == s.prefab.itemID);
                // A claim is spent on the first stamped slot of that item id on the run's path,
                // whether or not it raises the level.
                if (c < 0) { continue; }
                if (k.BothPaths && IsSecondPath(s.data) != OnSecondPath(k)) { continue; }   // a fork never overwrites its other branch
                int level = Discovered(k);
                // Claims only raise a stamp and never lower one.
                if (level > stamp) { StampAs(s.data.guid, level, $"{s.prefab.gameObject.name} stack took the claimed level ({stamp})"); }
                claimed.RemoveAt(c);
            }
        }

        // When the run's level on a tree rises, the stamped items on that tree in the pockets rise
        // with it. Nothing is ever lowered.
        private static void RaisePockets()
        {
            var rising = new List<TreeId>();
            foreach (var id in Trees.All.Keys)
            {
                var level = RunState.Level(id);
                // A tree with no baseline counts as 0, so any positive level on it counts as
                // rising. Rebase sets the baseline to stop that.
                var had = lastLevels.TryGetValue(id, out var h) ? h : 0;
                lastLevels[id] = level;
                if (level > had) { rising.Add(id); }
            }
            // The baseline is updated above even when the feature is off, so turning it on later
            // doesn't replay old rises.
            if (rising.Count == 0 || !ModConfig.ItemTrees.Value) { return; }
            foreach (var s in Pockets().ToList())
            {
                var k = KindOf(s.prefab);
                if (k == null || !rising.Contains(k.Tree)) { continue; }
                if (k.BothPaths && IsSecondPath(s.data) != OnSecondPath(k)) { continue; }
                int level = Discovered(k);
                int cur = Stamp(s.data);
                // Unstamped slots are left for Update to stamp.
                if (cur > 0 && level > cur) { StampAs(s.data.guid, level, $"{s.prefab.gameObject.name} levelled up with you ({cur})"); }
            }
        }

        public override void OnRoomPropertiesUpdate(Hashtable changed) => Absorb(changed);

        // Takes the stamps shared through the room's properties into the cache.
        internal static void Absorb(Hashtable changed)
        {
            foreach (var key in changed.Keys)
            {
                // Only keys with this prefix followed by a guid in "N" format are taken.
                if (key is string s && s.StartsWith(Prefix) && Guid.TryParseExact(s.Substring(Prefix.Length), "N", out Guid g))
                {
                    // A value that isn't an int reads as 0, i.e. unstamped. This includes the null
                    // that Reset writes to remove a key.
                    stamps[g] = changed[key] is int i ? i : 0;
                }
            }
        }

        // The cache belongs to one room; joining or leaving drops it.
        public override void OnJoinedRoom() { stamps.Clear(); }
        public override void OnLeftRoom() { stamps.Clear(); }

        // Takes the current levels as the baseline, without clearing the stamps.
        internal static void Rebase()
        {
            lastLevels.Clear();
            foreach (var id in Trees.All.Keys) { lastLevels[id] = RunState.Level(id); }
        }

        // Clears the cache and the baseline; in a room, the master client also removes every stamp
        // key from the room's properties.
        internal static void Reset(bool room = true)
        {
            stamps.Clear();
            lastLevels.Clear();
            // Only the master client edits the room; other clients just drop their own cache and
            // baseline.
            if (!room || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) { return; }
            var removals = new Hashtable();
            foreach (var key in PhotonNetwork.CurrentRoom.CustomProperties.Keys)
            {
                // Setting a room property to null removes it in Photon.
                if (key is string s && s.StartsWith(Prefix)) { removals[s] = null; }
            }
            if (removals.Count > 0)
            {
                try { PhotonNetwork.CurrentRoom.SetCustomProperties(removals); }
                catch (Exception e) { Plugin.Log.LogWarning($"Couldn't clear item levels: {e.Message}"); }
            }
        }
    }

    // Appends the level to every item name read through GetItemName.
    [HarmonyPatch]
    internal static class ItemLevelNames
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Item), nameof(Item.GetItemName))]
        static void WithLevel(Item __instance, ItemInstanceData data, ref string __result)
        {
            // Any failure is logged and leaves the game's name unchanged.
            try
            {
                int level = ItemLevels.Shown(__instance, data);
                // This check keeps a name that already carries the suffix from getting a second
                // one.
                if (level > 0 && !string.IsNullOrEmpty(__result) && !__result.Contains(" · Lv "))
                {
                    __result = $"{__result} · Lv {level}";
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Item level name: {e.Message}"); }
        }
    }
}
