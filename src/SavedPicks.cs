using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakRoguelike
{
    // The one slot every delayed pick shares: stash a pick, carry on, and pull it back out
    // with the relic key from wherever you are. A saved pick is kept only while it still applies.
    internal static class SavedPicks
    {
        private sealed class Entry
        {
            public string Id = "", Name = "", Data = "";
            public System.Func<bool> Valid;
            public System.Action Open;
        }

        private static readonly List<Entry> list = new List<Entry>();
        // Unscaled time, so a paused screen doesn't hold up the pruning.
        private static float nextPrune;

        internal static int Count
        {
            get
            {
                // Reading Count prunes at most every half second.
                if (Time.unscaledTime >= nextPrune) { nextPrune = Time.unscaledTime + 0.5f; Prune(); }
                return list.Count;
            }
        }

        internal static void Save(string id, string name, System.Action open, System.Func<bool> valid = null, string data = "")
        {
            var prior = list.FirstOrDefault(e => e.Id == id);
            // Saving under an existing id overwrites that entry in place. It keeps its queue
            // position and logs nothing.
            if (prior != null) { prior.Name = name; prior.Open = open; prior.Valid = valid; prior.Data = data; return; }
            list.Add(new Entry { Id = id, Name = name, Open = open, Valid = valid, Data = data });
            Plugin.Log.LogInfo($"Saved for later: {name} ({list.Count} waiting).");
        }

        // A snapshot of what's waiting.
        internal static IEnumerable<(string Id, string Name, string Data)> Entries()
            => list.Select(e => (e.Id, e.Name, e.Data)).ToList();

        internal static void Drop(string id) => list.RemoveAll(e => e.Id == id);

        internal static bool Has(string id) => list.Any(e => e.Id == id);

        internal static void Reset() => list.Clear();

        internal static bool Tick()
        {
            // The relic key does nothing while a choice screen is open or nothing is waiting.
            if (list.Count == 0 || ChoiceScreen.IsOpen) return false;
            var kb = Keyboard.current;
            if (kb == null || !kb[ModConfig.RelicKey.Value].wasPressedThisFrame) return false;
            var me = Character.localCharacter;
            if (me == null || me.data.dead || me.data.passedOut) return false;
            // Entries are pruned right before choosing, which can leave the list empty.
            Prune();
            if (list.Count == 0) return false;

            // OrderBy is a stable sort, so entries of equal rank keep their save order.
            var e = list.OrderBy(Rank).First();
            // The entry is removed before Open runs, so Open can save it again as a fresh entry.
            // If Open throws, the entry stays removed and the error is logged.
            list.Remove(e);
            Plugin.Log.LogInfo($"Reopened saved pick: {e.Name} ({list.Count} still waiting).");
            try { e.Open(); }
            catch (System.Exception ex) { Plugin.Log.LogError($"Saved pick {e.Name} failed to open: {ex}"); }
            // True tells the caller the key press was used.
            return true;
        }

        // Lower opens first: shared and random content, then the xp pick, then the rest in
        // the order they were saved.
        private static int Rank(Entry e) => e.Id.StartsWith("shared:") || e.Id.StartsWith("random:") ? 0
            : e.Id == "xp" ? 1 : 2;

        // A saved pick whose preconditions have closed is dropped, never offered - just a log line.
        private static void Prune() => list.RemoveAll(e =>
        {
            bool gone;
            // A check that throws counts as closed. An entry saved without a check never expires.
            try { gone = e.Valid != null && !e.Valid(); } catch { gone = true; }
            if (gone) Plugin.Log.LogInfo($"Saved pick {e.Name} no longer applies - dropped.");
            return gone;
        });
    }

    // Trading a stack up a level: offered on the stack key, or once the player has settled
    // on level ground with the trade-up still standing.
    internal class StackMerge : MonoBehaviour
    {
        private static StackMerge instance;
        private Offer ready;
        private float nextScan;
        private string snoozed = "";
        /// <summary>
        /// A value of -1 means no flat-ground wait is being timed.
        /// </summary>
        private float flatSince = -1f;

        public static bool Ready => instance != null && instance.ready != null;
        private static ushort declinedItem;
        private static float declinedAt = -99f;
        internal static void Install()
        {
            var go = new GameObject("PEAK Roguelike - Stack Merge");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<StackMerge>();
        }

        internal static void Declined(ushort itemID)
        {
            declinedItem = itemID;
            declinedAt = Time.time;
        }

        // What makes an open card a new decision: same slot, same bundle, same count, same level.
        private static string Key(Offer o)
        {
            var slot = Player.localPlayer?.GetItemSlot(o.Slot);
            if (slot == null || slot.data == null) return "";
            // Slot 2 holding 4 items for level 3 gives "2:<guid>:4:3". Any change in slot, bundle,
            // count or level makes a new key, so a snoozed offer comes back.
            return $"{o.Slot}:{slot.data.guid}:{Stacks.Count(slot.data)}:{o.Level}";
        }

        private void Update()
        {
            var me = Character.localCharacter;
            if (!Stacks.On || !ModConfig.Leveling.Value || me == null || me.data.dead || me.data.passedOut)
            {
                ready = null;
                return;
            }
            var kb = Keyboard.current;
            bool pressed = kb != null && kb[ModConfig.StackKey.Value].wasPressedThisFrame;
            // A key press rescans at once so it acts on a current offer; otherwise scans run every
            // half second.
            if (pressed || Time.time >= nextScan)
            {
                nextScan = Time.time + 0.5f;
                ready = Offers.ForStack();
            }
            if (ready == null || ChoiceScreen.IsOpen) { flatSince = -1f; return; }

            // The stack key shows the offer even when it is snoozed.
            if (pressed) { flatSince = -1f; Show(ready); return; }
            // A decline of the same carried item within 10 seconds snoozes this offer once. The
            // item id is then cleared so it is used only once.
            if (ready.Carried == declinedItem && Time.time - declinedAt < 10f) { snoozed = Key(ready); declinedItem = 0; }
            if (Key(ready) == snoozed) { flatSince = -1f; return; }

            // Show at once on the ground; on flat ground while not grounded, wait a second first.
            bool grounded = me.data.isGrounded && !me.data.isClimbingAnything;
            if (!grounded && !Xp.OnFlatGround(me)) { flatSince = -1f; return; }
            if (flatSince < 0f) flatSince = Time.time;
            // In the air over flat ground, the offer needs a full second of it. A wait begun at
            // t=10.0 shows at t=11.0.
            if (!grounded && Time.time - flatSince < 1f) return;
            flatSince = -1f;
            Show(ready);
        }

        private void Show(Offer o)
        {
            var tree = o.Tree;
            string key = Key(o);
            var carriedSlot = Player.localPlayer?.GetItemSlot(o.Slot)?.prefab;
            string name = carriedSlot != null ? Items.DisplayName(carriedSlot) : tree.Name;

            if (o.Kind == OfferKind.Fork)
            {
                LevelDef[] options = Offers.Paths(tree, o.Level);
                ChoiceScreen.Show(new ScreenSpec
                {
                    Title = "TRADE UP YOUR STACK",
                    TitleColor = ChoiceScreen.TradeSilver,
                    Subtitle = $"{4}× {name} → Lv {o.Level} · choose your path",
                    Confirm = "TRADE UP",
                    Cards = options.Select(x => Trade(CrateCards.ForPath(tree, o.Level, x, o.CrateItem))).ToList(),
                    OnConfirm = i => Merge(o, options[i].Branch, Offers.Grant(options[i], o.CrateItem)),
                    OnBack = () => Save(key, name),
                    OnSkip = () => snoozed = key,
                    SkipFree = true,
                    OnCancelled = () => snoozed = key,
                });
                return;
            }

            ChoiceScreen.Show(new ScreenSpec
            {
                Title = "TRADE UP YOUR STACK",
                TitleColor = ChoiceScreen.TradeSilver,
                Subtitle = $"{4}× {name} → Lv {o.Level}",
                Confirm = "TRADE UP",
                Cards = new List<CardSpec> { Trade(CrateCards.ForStack(o)) },
                OnConfirm = _ => Merge(o, o.Branch, o.Grant),
                OnBack = () => Save(key, name),
                OnSkip = () => snoozed = key,
                SkipFree = true,
                OnCancelled = () => snoozed = key,
            });
        }

        // Marks a card as a trade-up.
        private static CardSpec Trade(CardSpec card)
        {
            card.TradeUp = true;
            return card;
        }

        // Puts a trade-up back among the saved picks, by its key and saved name.
        internal static bool RestoreSaved(string key, string name)
        {
            if (instance == null || key.Length == 0) return false;
            // The saved name already ends in " trade-up" and Save appends it again, so the suffix
            // is stripped first. "Rope trade-up" is saved back as "Rope trade-up".
            instance.Save(key, name.EndsWith(" trade-up") ? name.Substring(0, name.Length - " trade-up".Length) : name);
            return true;
        }

        // The saved pick stays valid while a fresh offer still has the same key.
        private void Save(string key, string name)
        {
            // Saving also snoozes the key, so the same offer doesn't pop up on its own meanwhile.
            snoozed = key;
            SavedPicks.Save("stack:" + key, name + " trade-up",
                () => { var o = Offers.ForStack(); if (o != null) Show(o); },
                () => { var o = Offers.ForStack(); return o != null && Key(o) == key; });
        }

        private void Merge(Offer o, int branch, Item grant)
        {
            var me = Character.localCharacter;
            if (me == null) return;
            // If the stack can no longer be consumed, there is no level-up and no grant.
            if (!Offers.ConsumeMerge(o))
            {
                Hud.Toast("The stack is gone", Color.white);
                return;
            }
            LuggagePatches.LevelUp(o.Tree, o.Level, branch);
            Hud.PickChime();
            Xp.ExpectCrateItem(grant);
            GameUtils.instance.InstantiateAndGrab(grant, me, 0);
            ready = null;
            // The offer is cleared and the next scan held back a second after a trade.
            nextScan = Time.time + 1f;
        }
    }
}
