/*
 * Holds the local player's per-run progress in static collections (tree levels and branches, craft
 * levels, bound relic gems with their trigger, cursed/shared flags, extra triggers and stacks,
 * carried gems, fused names) and mirrors it into the local Photon player's custom properties so
 * other clients can read it. Every mutator changes the collections, then calls Publish, which
 * rewrites all keys in one SetCustomProperties call; most mutators also raise Changed. Readers
 * such as LevelOf, CraftLevelOf and RelicsOf answer from the local collections for the local
 * player and parse the published strings for anyone else. Capture and Restore copy the same state
 * to and from a KitData. Reset clears it and also resets the related run systems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakRoguelike {
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Per-run progress: skill levels, relic binding, crafts, storage, etc. Published over the
    /// room so other players can see where everyone stands. Wiped on a fresh run.
    /// </summary>
    internal static class RunState {
        /// <summary>
        /// Custom-property keys; each value is a string of entries joined by ';', with fields
        /// joined by ':' (for example "Tree:level:branch"), except Unread, which is published as an
        /// int, and the carried gems, which are joined by ','.
        /// </summary>
        private const string LevelsKey = "prl.lv";
        private const string RelicsKey = "prl.rel";
        private const string CraftsKey = "prl.cr";
        private const string UnreadKey = "prl.unr";
        private const string CarriedKey = "prl.amc";

        public static bool UsedSkull;
        public static bool UsedDagger;

        /// <summary>
        /// Changed only through SetUnread, which publishes the new count but does not raise
        /// Changed.
        /// </summary>
        public static int Unread { get; private set; }

        /// <summary>
        /// Per tree, the learned level and the branch index; a tree with no entry reads as level 0,
        /// branch 0.
        /// </summary>
        private static readonly Dictionary<TreeId, (int Level, int Branch)> levels = new Dictionary<TreeId, (int, int)>();
        private static readonly Dictionary<CraftId, int> crafts = new Dictionary<CraftId, int>();
        private static readonly Dictionary<RelicGem, RelicTrigger> relics = new Dictionary<RelicGem, RelicTrigger>();
        private static readonly HashSet<RelicGem> cursed = new HashSet<RelicGem>();
        private static readonly HashSet<RelicGem> shared = new HashSet<RelicGem>();
        private static readonly Dictionary<RelicGem, int> stacks = new Dictionary<RelicGem, int>();
        /// <summary>
        /// Additional triggers bound to a gem beyond its base trigger in relics; they are dropped
        /// whenever the gem is rebound or removed, and are only published or captured while the gem
        /// is still in relics.
        /// </summary>
        private static readonly Dictionary<RelicGem, HashSet<RelicTrigger>> extras = new Dictionary<RelicGem, HashSet<RelicTrigger>>();
        private static readonly List<RelicGem> carried = new List<RelicGem>();

        public static readonly HashSet<string> Fused = new HashSet<string>();

        /// <summary>Cached remote level strings per player, so Parse doesn't re-run every query.</summary>
        private static readonly Dictionary<int, (string Current, Dictionary<TreeId, (int Level, int Branch)> Levels)> remote = new Dictionary<int, (string, Dictionary<TreeId, (int, int)>)>();

        public static event Action Changed;

        /// <summary>
        /// Lets other code raise Changed without modifying any state here, so it neither publishes
        /// nor touches the collections.
        /// </summary>
        internal static void Touch() => Changed?.Invoke();

        public static IReadOnlyDictionary<RelicGem, RelicTrigger> Relics => relics;

        public static bool IsCursed(RelicGem gem) => cursed.Contains(gem);

        public static bool IsShared(RelicGem gem) => shared.Contains(gem);

        public static int Stacks(RelicGem gem) => stacks.TryGetValue(gem, out int v) ? v : 0;

        public static void ClearStacks() {
            // The early return skips a publish and event when there is nothing to clear.
            if (stacks.Count == 0) return;
            stacks.Clear();
            Publish();
            Changed?.Invoke();
        }

        public static void AddStack(RelicGem gem) {
            stacks[gem] = Stacks(gem) + 1;
            Publish();
            Changed?.Invoke();
        }

        /// <summary>The base trigger first, then the extra triggers added on this same gem.</summary>
        public static List<RelicTrigger> Variants(RelicGem gem) {
            var l = new List<RelicTrigger>();
            // An unbound gem yields an empty list even if stale extras exist, because the base
            // trigger is required first.
            if (!relics.TryGetValue(gem, out RelicTrigger base_)) return l;
            l.Add(base_);
            if (extras.TryGetValue(gem, out HashSet<RelicTrigger> e))
                foreach (RelicTrigger t in e)
                    if (t != base_) l.Add(t);
            return l;
        }

        public static IEnumerable<(RelicGem Gem, RelicTrigger Trigger)> AllVariants() {
            // ToList copies the keys so the lazy enumeration does not fail if relics is modified
            // between yields.
            foreach (RelicGem g in relics.Keys.ToList())
                foreach (RelicTrigger t in Variants(g))
                    yield return (g, t);
        }

        public static bool IsComplete(RelicGem gem) {
            // Cursed or shared gems never count as complete. Otherwise the gem is complete when it
            // holds at least as many variants as Relics.All has entries for it; with three
            // entries, a base trigger plus two extras gives 3 >= 3, which is true.
            if (!relics.ContainsKey(gem) || cursed.Contains(gem) || shared.Contains(gem)) return false;
            int total = 0;
            foreach (var r in PeakRoguelike.Relics.All) if (r.Gem == gem) total++;
            return Variants(gem).Count >= total;
        }

        public static void SetUnread(int n) {
            // An unchanged count returns before publishing, which avoids a redundant property
            // update.
            if (n == Unread) return;
            Unread = n;
            Publish();
        }

        public static void SetCarried(IEnumerable<RelicGem> gems) {
            // Normalizing by removing duplicates and ordering by enum value makes the comparison
            // order-insensitive; for example, gems {3, 1, 3} become [1, 3], which matches an
            // existing [1, 3] and returns without publishing.
            var l = gems.Distinct().OrderBy(g => (int)g).ToList();
            if (l.SequenceEqual(carried)) return;
            carried.Clear();
            carried.AddRange(l);
            Publish();
        }

        public static int UnreadOf(Player p) {
            if (p.IsLocal) return Unread;
            // A remote player who never published the key, or whose value is not an int, counts as
            // 0.
            if (p.CustomProperties.TryGetValue(UnreadKey, out object v) && v is int i) return i;
            return 0;
        }

        public static void Install() {
            // Loading the airport scene, or any scene whose lower-cased name contains "title" or
            // "menu", wipes the run with the room-wide reset.
            SceneManager.sceneLoaded += (Scene scene, LoadSceneMode _) => {
                string n = scene.name.ToLowerInvariant();
                if (n == "airport" || n.Contains("title") || n.Contains("menu")) Reset();
            };
        }

        public static void Reset() => Reset(true);

        /// <summary>
        /// When room is false, the room-level data (RelicDrops, PerkLuggage) is left alone and the
        /// flag is passed on, so the other systems can keep their shared parts; the local
        /// collections are cleared either way.
        /// </summary>
        public static void Reset(bool room) {
            levels.Clear();
            relics.Clear();
            cursed.Clear();
            shared.Clear();
            stacks.Clear();
            extras.Clear();
            Unread = 0;
            carried.Clear();
            Fused.Clear();
            crafts.Clear();
            UsedSkull = UsedDagger = false;
            if (room) RelicDrops.Clear();
            Blessing.Reset(room);
            Xp.Reset();
            Luck.Reset(room);
            Storage.Reset();
            ItemLevels.Reset(room);
            if (room) PerkLuggage.ClearRoom();
            DeathDrops.Reset();
            CurioRelics.Reset();
            Badges.Reset();
            RunReport.Reset();
            SavedPicks.Reset();
            PeakRoguelike.Relics.ResetOffers(room);
            Kit.Reset();
            // Publishing after the clear overwrites this player's properties with empty strings
            // and an unread count of 0.
            Publish();
            Changed?.Invoke();
            Plugin.Log.LogInfo(room ? "Run progress reset." : "Run progress wiped on this PC only.");
        }

        internal static void Capture(KitData k) {
            foreach (var kv in levels) k.Levels.Add((kv.Key.ToString(), kv.Value.Level, kv.Value.Branch));
            // Each bound gem is recorded with a one-character flag: 'c' for cursed, 's' for
            // shared, '-' for neither; extra triggers follow with 'x'.
            foreach (var kv in relics) k.Relics.Add((kv.Key.ToString(), kv.Value.ToString(), cursed.Contains(kv.Key) ? 'c' : shared.Contains(kv.Key) ? 's' : '-'));
            foreach (var kv in extras)
                if (relics.ContainsKey(kv.Key))
                    foreach (RelicTrigger t in kv.Value) k.Relics.Add((kv.Key.ToString(), t.ToString(), 'x'));
            foreach (var kv in stacks) k.Stacks.Add((kv.Key.ToString(), kv.Value));
            foreach (var kv in crafts) k.Crafts.Add((kv.Key.ToString(), kv.Value));
            k.Fused.AddRange(Fused);
            k.UsedSkull = UsedSkull;
            k.UsedDagger = UsedDagger;
        }

        internal static void Restore(KitData k) {
            // Carried gems and Unread are not part of KitData, so they keep their current values.
            levels.Clear(); relics.Clear(); cursed.Clear(); shared.Clear(); stacks.Clear(); extras.Clear();
            crafts.Clear(); Fused.Clear();
            foreach (var (name, lv, br) in k.Levels)
                if (Enum.TryParse<TreeId>(name, out TreeId id)) levels[id] = (lv, br);
            // Base bindings are restored before extras because the second pass only accepts an 'x'
            // entry whose gem is already in relics. Names that no longer parse as enum values are
            // skipped silently.
            foreach (var (g, t, f) in k.Relics.Where(r => r.Item3 != 'x')) {
                if (Enum.TryParse<RelicGem>(g, out RelicGem gem) && Enum.TryParse<RelicTrigger>(t, out RelicTrigger trigger)) {
                    relics[gem] = trigger;
                    if (f == 'c') cursed.Add(gem);
                    else if (f == 's') shared.Add(gem);
                }
            }
            foreach (var (g, t, f) in k.Relics.Where(r => r.Item3 == 'x')) {
                if (Enum.TryParse<RelicGem>(g, out RelicGem gem) && Enum.TryParse<RelicTrigger>(t, out RelicTrigger trigger) && relics.ContainsKey(gem)) {
                    if (!extras.TryGetValue(gem, out HashSet<RelicTrigger> e)) extras[gem] = e = new HashSet<RelicTrigger>();
                    e.Add(trigger);
                }
            }
            foreach (var (gname, v) in k.Stacks)
                if (Enum.TryParse<RelicGem>(gname, out RelicGem gem) && relics.ContainsKey(gem) && v > 0) stacks[gem] = v;
            foreach (var (cname, lvl) in k.Crafts)
                if (Enum.TryParse<CraftId>(cname, out CraftId c)) crafts[c] = lvl;
            foreach (string s in k.Fused) Fused.Add(s);
            UsedSkull = k.UsedSkull;
            UsedDagger = k.UsedDagger;
            // Runs after crafts and levels are refilled, before the state is published.
            ItemLevels.Rebase();
            Publish();
            Changed?.Invoke();
        }

        public static int Level(TreeId id) => levels.TryGetValue(id, out var v) ? v.Level : 0;

        public static int Branch(TreeId id) => levels.TryGetValue(id, out var v) ? v.Branch : 0;

        public static bool IsMaxed(TreeId id) {
            var def = Trees.Get(id);
            // A tree unknown to Trees.Get is never maxed; otherwise the cap depends on the current
            // branch, so changing branch can change the result.
            return def != null && Level(id) >= def.MaxFor(Branch(id));
        }

        public static int CraftLevel(CraftId id) => crafts.TryGetValue(id, out int v) ? v : 0;

        public static void SetCraftLevel(CraftId id, int level) {
            crafts[id] = level;
            Publish();
            Changed?.Invoke();
        }

        public static int CraftLevelOf(Character c, CraftId id) {
            // A null character or CraftId.None gives 0 without looking anything up.
            if (c == null || id == CraftId.None) return 0;
            if (c.IsLocal) return CraftLevel(id);
            Player owner = c.photonView?.Owner;
            if (owner == null) return 0;
            if (owner.CustomProperties.TryGetValue(CraftsKey, out object v) && v is string s) {
                // Reads the owner's published "Name:level" entries; the first entry whose name
                // equals id.ToString() and whose level parses as an int wins, and no match gives
                // 0.
                foreach (string part in s.Split(';')) {
                    string[] f = part.Split(':');
                    if (f.Length == 2 && f[0] == id.ToString() && int.TryParse(f[1], out int lv)) return lv;
                }
            }
            return 0;
        }

        public static void SetLevel(TreeId id, int level, int branch) {
            levels[id] = (level, branch);
            Publish();
            Changed?.Invoke();
        }

        public static void SetRelic(RelicGem gem, RelicTrigger trigger, bool isCursed = false, bool isShared = false) {
            relics[gem] = trigger;
            // Rebinding a gem always discards its extra triggers. Shared is set only when the gem
            // is not also cursed, so cursed wins when both flags are passed.
            extras.Remove(gem);
            if (isCursed) cursed.Add(gem); else cursed.Remove(gem);
            if (isShared && !isCursed) shared.Add(gem); else shared.Remove(gem);
            RunReport.RelicBound(gem, trigger, isCursed);
            Publish();
            Changed?.Invoke();
        }

        public static void RemoveRelic(RelicGem gem) {
            // An unbound gem returns without publishing; otherwise every per-gem record is removed
            // with it.
            if (!relics.Remove(gem)) return;
            extras.Remove(gem);
            cursed.Remove(gem);
            shared.Remove(gem);
            stacks.Remove(gem);
            Publish();
            Changed?.Invoke();
        }

        public static void MakeShared(RelicGem gem) {
            // The method only acts on a bound, uncursed gem that is not yet shared; shared.Add
            // returning false covers the already-shared case.
            if (!relics.ContainsKey(gem) || cursed.Contains(gem) || !shared.Add(gem)) return;
            Publish();
            Changed?.Invoke();
        }

        public static string RealHolderOf(RelicGem gem) {
            // Lookup order: the local player's own bound gem (neither cursed nor shared), then any
            // other player's published relic entry for the gem, then the local carried list, then
            // other players' carried lists, and otherwise null. The remote relic check ignores
            // entry flags and requires exactly two ':' fields, so an entry published with a ":c",
            // ":s" or ":x" suffix does not match.
            if (relics.ContainsKey(gem) && !cursed.Contains(gem) && !shared.Contains(gem))
                return PhotonNetwork.LocalPlayer?.NickName ?? "you";
            // Outside a room, only the local binding is checked before returning null.
            if (!PhotonNetwork.InRoom) return null;
            foreach (Player p in PhotonNetwork.PlayerListOthers) {
                if (p.CustomProperties.TryGetValue(RelicsKey, out object v) && v is string s
                    && s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Any(part => {
                        string[] f = part.Split(':');
                        return f.Length == 2 && f[0] == gem.ToString();
                    }))
                    return p.NickName;
            }
            if (carried.Contains(gem)) return PhotonNetwork.LocalPlayer?.NickName ?? "you";
            foreach (Player p in PhotonNetwork.PlayerListOthers) {
                if (p.CustomProperties.TryGetValue(CarriedKey, out object v) && v is string s
                    && s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(gem.ToString()))
                    return p.NickName;
            }
            return null;
        }

        public static List<(RelicGem Gem, RelicTrigger Trigger, bool Cursed)> RelicsOf(Player p) {
            var gems = new List<(RelicGem Gem, RelicTrigger Trigger, bool Cursed)>();
            if (p.IsLocal) {
                // For the local player the list has one tuple per variant, so a gem with a base
                // trigger and two extras contributes three rows.
                foreach ((RelicGem gem, RelicTrigger trigger) in AllVariants())
                    gems.Add((gem, trigger, cursed.Contains(gem)));
                return gems;
            }
            if (!p.CustomProperties.TryGetValue(RelicsKey, out object v) || !(v is string s)) return gems;
            foreach (string part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] f = part.Split(':');
                if (f.Length < 2) continue;
                if (!Enum.TryParse<RelicGem>(f[0], out RelicGem gem)) continue;
                if (!Enum.TryParse<RelicTrigger>(f[1], out RelicTrigger trigger)) continue;
                // Remote entries carry an optional third field; only "c" marks cursed, and "s" or
                // "x" entries are read as not cursed. Extras therefore appear as separate rows, as
                // they do locally.
                bool isCursed = f.Length >= 3 && f[2] == "c";
                gems.Add((gem, trigger, isCursed));
            }
            return gems;
        }

        public static List<(Player p, int count)> RelicHolders() {
            var l = new List<(Player p, int count)>();
            if (!PhotonNetwork.InRoom) return l;
            foreach (Player p in PhotonNetwork.PlayerList) {
                // Each player's count is their relic rows plus their unread count; for example,
                // two relic rows and one unread give 3. Players totalling 0 are left out.
                int n = RelicsOf(p).Count + UnreadOf(p);
                if (n > 0) l.Add((p, n));
            }
            return l;
        }

        public static HashSet<RelicGem> SquadGems() {
            var set = new HashSet<RelicGem>(relics.Keys);
            if (!PhotonNetwork.InRoom) return set;
            foreach (Player p in PhotonNetwork.PlayerListOthers) {
                if (p.CustomProperties.TryGetValue(RelicsKey, out object v) && v is string s)
                    foreach (string part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                        string[] f = part.Split(':');
                        // An entry is not checked for field count; Split always returns at least
                        // one field, so f[0] exists.
                        if (!Enum.TryParse<RelicGem>(f[0], out RelicGem gem)) continue;
                        set.Add(gem);
                    }
            }
            return set;
        }

        /// <summary>Distinct relic gems across the whole party.</summary>
        public static int SquadRelics() {
            // The local player's gems and each remote player's gems are merged, and duplicates
            // across players are counted once.
            return TierSources().SelectMany(g => g.Gems).Distinct().Count();
        }

        public static string TierLabel() {
            // The SortedDictionary orders gems by enum value, and each gem lists every player
            // contributing it, giving output like "Gem (you, Other)"; an empty map yields "no
            // colours".
            var per = new SortedDictionary<RelicGem, List<string>>();
            foreach ((string player, List<RelicGem> gems) in TierSources()) {
                foreach (RelicGem g in gems.Distinct()) {
                    if (!per.TryGetValue(g, out List<string> owners)) per[g] = owners = new List<string>();
                    owners.Add(player);
                }
            }
            if (per.Count == 0) return "no colours";
            return string.Join(", ", from kv in per
                                     select string.Format("{0} ({1})", kv.Key, string.Join(", ", kv.Value)));
        }

        private static IEnumerable<(string Player, List<RelicGem> Gems)> TierSources() {
            string me = PhotonNetwork.LocalPlayer?.NickName;
            if (string.IsNullOrEmpty(me)) me = "you";
            // The local list combines bound uncursed gems and carried gems, then keeps only those
            // that pass Relics.Cursed, the same filter TierGemsOf applies to remote players.
            yield return (me, relics.Keys.Where(g => !cursed.Contains(g))
                                        .Concat(carried)
                                        .Where(PeakRoguelike.Relics.Cursed)
                                        .ToList());
            if (!PhotonNetwork.InRoom) yield break;
            foreach (Player p in PhotonNetwork.PlayerListOthers)
                yield return (p.NickName, TierGemsOf(p));
        }

        private static List<RelicGem> TierGemsOf(Player p) {
            var gems = new List<RelicGem>();
            if (p.CustomProperties.TryGetValue(RelicsKey, out object v) && v is string s) {
                foreach (string part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                    string[] f = part.Split(':');
                    if (f.Length < 2) continue;
                    // Entries published with the cursed flag are skipped here, matching the local
                    // exclusion of cursed bindings.
                    if (f.Length >= 3 && f[2] == "c") continue;
                    if (Enum.TryParse<RelicGem>(f[0], out RelicGem gem)) gems.Add(gem);
                }
            }
            if (p.CustomProperties.TryGetValue(CarriedKey, out object v2) && v2 is string s2)
                foreach (string part in s2.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (Enum.TryParse<RelicGem>(part, out RelicGem gem)) gems.Add(gem);
            return gems.Where(PeakRoguelike.Relics.Cursed).ToList();
        }

        public static (int Level, int Branch) LevelOf(Character c, TreeId id) {
            // A null character, TreeId.None, an owner-less view or an absent or non-string
            // property all give (0, 0).
            if (c == null || id == TreeId.None) return (0, 0);
            if (c.IsLocal) return (Level(id), Branch(id));
            Player owner = c.photonView?.Owner;
            if (owner == null) return (0, 0);
            if (!owner.CustomProperties.TryGetValue(LevelsKey, out object raw) || !(raw is string s)) return (0, 0);
            Dictionary<TreeId, (int, int)> map = Parse(owner.ActorNumber, s);
            return map.TryGetValue(id, out var e) ? e : (0, 0);
        }

        private static Dictionary<TreeId, (int, int)> Parse(int actor, string s) {
            if (remote.TryGetValue(actor, out var cached) && cached.Current == s) return cached.Levels;
            var map = new Dictionary<TreeId, (int, int)>();
            foreach (string part in s.Split(';')) {
                string[] f = part.Split(':');
                // Malformed entries are skipped rather than failing the whole parse; only exact
                // "Tree:level:branch" triples with valid numbers are kept.
                if (f.Length != 3) continue;
                if (!Enum.TryParse<TreeId>(f[0], out TreeId id)) continue;
                if (!int.TryParse(f[1], out int lv) || !int.TryParse(f[2], out int br)) continue;
                map[id] = (lv, br);
            }
            remote[actor] = (s, map);
            return map;
        }

        public static void Republish() => Publish();

        private static void Publish() {
            // Outside a room there is nothing to publish to, so local changes stay local until a
            // later publish in a room.
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            try {
                string levelsStr = string.Join(";", levels.Select(kv => $"{kv.Key}:{kv.Value.Level}:{kv.Value.Branch}"));
                // When Kit.HideRelics is set, an empty relic string is published, so other clients
                // see no relics for this player. Otherwise extra triggers are appended with an
                // ":x" suffix after the base entries.
                string relicStr = Kit.HideRelics ? "" : string.Join(";", relics.Select(kv => $"{kv.Key}:{kv.Value}" + (cursed.Contains(kv.Key) ? ":c" : shared.Contains(kv.Key) ? ":s" : ""))
                    .Concat(extras.Where(kv => relics.ContainsKey(kv.Key)).SelectMany(kv => kv.Value.Select(t => $"{kv.Key}:{t}:x"))));
                string craftsStr = string.Join(";", crafts.Select(kv => $"{kv.Key}:{kv.Value}"));
                // All keys are sent in one update, so every mutator republishes the full state
                // rather than only the part it changed.
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable {
                    [LevelsKey] = levelsStr,
                    [RelicsKey] = relicStr,
                    [CraftsKey] = craftsStr,
                    [UnreadKey] = Unread,
                    [CarriedKey] = string.Join(",", carried),
                    ["prl.build"] = DevPanel.Build,
                });
            } catch (Exception e) {
                // A failed publish is logged and dropped; local state is kept and is sent again on
                // the next publish.
                Plugin.Log.LogWarning("Couldn't publish run state: " + e.Message);
            }
        }
    }
}
