/*
 * Runs the relic system for the local player from one hidden, persistent MonoBehaviour. Each frame
 * Update checks for the read key, saved picks and a held-card note, and opens an amulet the player
 * uses directly. Every half second it rescans pockets for unread relic amulets, drops relics on
 * death, and opens queued shared or random offers after a second on flat ground. Binding empties
 * the amulet's slot and records the relic in RunState. The consume and use hooks sort items into
 * food, healing or movement and call Fire, which applies matching relics locally and asks a peer
 * to apply them too, each under a per-gem, per-trigger, per-actor cooldown. Offer queues and
 * pickup sets are static, so the network and patch entry points reach them; ResetOffers clears
 * them, and Capture and Restore persist opened pickups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using Affliction = Peak.Afflictions.Affliction;
using Affliction_HealAll = Peak.Afflictions.Affliction_HealAll;
using Affliction_Invincibility = Peak.Afflictions.Affliction_Invincibility;

namespace PeakRoguelike {
    /// <summary>
    /// Most state is static and reachable from static entry points; lastTrigger and logged are
    /// instance fields, so Fire, Ready and the Restore methods depend on Install having set
    /// instance.
    /// </summary>
    internal class Relics : MonoBehaviour {
        /// <summary>
        /// Set once by Install. Fire returns, and RestoreShared and RestoreRandom return false,
        /// while it is null; Ready reads it unchecked and is only reached through Fire.
        /// </summary>
        static Relics instance;
        /// <summary>
        /// Time before which Update skips its slower half-second scan.
        /// </summary>
        float nextScan;
        /// <summary>
        /// Dead flag from the previous scan, compared with the current one to catch the moments of
        /// dying and of coming back.
        /// </summary>
        bool wasDead;
        /// <summary>
        /// Throttles FindCards.NoteHeld to twice a second; Update checks it before the relics
        /// toggle, so it runs even with relics off.
        /// </summary>
        static float nextHeldNote;
        /// <summary>
        /// Seconds RecentlyDown stays true after the character stops being passed out; Update
        /// refreshes downUntil every frame while they are down.
        /// </summary>
        const float DownGrace = 2f;
        /// <summary>
        /// First carried unread amulet not yet opened in on-pickup mode, found by ScanUnread and
        /// opened by Update after a second on flat ground.
        /// </summary>
        static ItemSlot pickupFresh;
        /// <summary>
        /// Limits the "already bound" toast in Read to one every two seconds.
        /// </summary>
        static float nextBoundNote;
        /// <summary>
        /// Item behind the current Fire, set only inside Trigger(trigger, item) and read by Glass
        /// to price the petrify cost.
        /// </summary>
        static Item firingItem;

        /// <summary>The item tag every amulet carries.</summary>
        const Item.ItemTags AmuletTag = (Item.ItemTags)512;

        /// <summary>
        /// Short builder for the All table below.
        /// </summary>
        static RelicDef R(RelicGem g, RelicTrigger t, string n, string d) =>
            new RelicDef { Gem = g, Trigger = t, Name = n, Desc = d };

        /// <summary>
        /// Reports Cursed for every gem, so Cursed(g) is true for any gem and the cursed-only
        /// branches (the moon on taking an amulet) apply to every colour.
        /// </summary>
        public static RelicClass ClassOf(RelicGem g) => RelicClass.Cursed;

        public static bool Cursed(RelicGem g) => ClassOf(g) == RelicClass.Cursed;

        /// <summary>
        /// First throws if no pair matches. All covers each of the four gems with Food, Healing and
        /// Movement, so a trigger parsed from a network string outside those pairs would throw
        /// here.
        /// </summary>
        public static RelicDef Get(RelicGem g, RelicTrigger t) => All.First(r => r.Gem == g && r.Trigger == t);

        /// <summary>
        /// Ambition, and any gem not listed, falls to the gold default.
        /// </summary>
        public static Color GemColor(RelicGem g) {
            Color32 c;
            switch (g) {
                case RelicGem.Generosity: c = new Color32(111, 224, 124, 255); break;
                case RelicGem.Initiative: c = new Color32(255, 99, 69, 255); break;
                case RelicGem.Tenacity: c = new Color32(116, 180, 255, 255); break;
                default: c = new Color32(255, 210, 74, 255); break;
            }
            return c;
        }

        /// <summary>
        /// First database item that is an amulet of this gem, or null; Apply and the offer screens
        /// fall back when it is null.
        /// </summary>
        public static Item Amulet(RelicGem g) =>
            Items.Database.FirstOrDefault(i => Items.IsAmulet(i) && Items.AmuletGem(i) == g);

        /// <summary>
        /// Uses the enum name, e.g. Tenacity gives "Relic of Tenacity".
        /// </summary>
        public static string GemName(RelicGem g) => $"Relic of {g}";

        /// <summary>
        /// Call once. The host is hidden from the hierarchy, never saved, and survives scene loads;
        /// a second call would add another host and replace instance.
        /// </summary>
        internal static void Install() {
            var host = new GameObject("PEAK Roguelike - Relics");
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            instance = host.AddComponent<Relics>();
        }

        /// <summary>
        /// Order matters: a key read or a saved-pick tick ends the frame before anything else runs,
        /// and the per-frame amulet use check comes before the half-second throttle.
        /// </summary>
        void Update() {
            if (ReadByKey()) return;
            // When Tick reports true, the frame ends here.
            if (SavedPicks.Tick()) return;
            if (Time.time >= nextHeldNote) {
                var p = Player.localPlayer;
                if (p != null) { nextHeldNote = Time.time + 0.5f; FindCards.NoteHeld(p); }
            }
            if (!ModConfig.Relics.Value) return;
            var c = Character.localCharacter;
            var p2 = Player.localPlayer;
            // With no character or player, or while Kit.Holding, the death edge and flat-ground
            // timer reset. A character found dead on the next pass then counts as a fresh death.
            if (c == null || p2 == null || Kit.Holding) { wasDead = false; offerFlatSince = -1f; return; }
            // Keeps downUntil DownGrace seconds ahead while passed out, e.g. waking at t=50 keeps
            // RecentlyDown true until t=52.
            if (c.data.passedOut || c.data.fullyPassedOut) downUntil = Time.time + DownGrace;
            // In a void run all pending offers are dropped. Each queued shared offer is still
            // acknowledged with Net.SharedDone, one call per dequeued gem.
            if (VoidRun.Active) {
                unread.Clear(); RunState.SetUnread(0); randomOffers.Clear();
                while (sharedOffers.Count > 0) { sharedOffers.Dequeue(); Net.SharedDone(); }
                offerFlatSince = -1f; return;
            }

            // Pressing primary use while holding a relic amulet opens it at once, without waiting
            // for the flat-ground delay.
            if (!ChoiceScreen.IsOpen && !c.data.dead && !c.data.passedOut) {
                ItemSlot used = null;
                if (IsStatueAmulet(c.data.currentItem) && c.input.usePrimaryWasPressed
                    && c.refs.items.currentSelectedSlot.IsSome)
                    used = p2.GetItemSlot(c.refs.items.currentSelectedSlot.Value);
                // The slot is re-checked, because the selected slot index may not match the held
                // item.
                if (used != null && !used.IsEmpty() && IsStatueAmulet(used.prefab)) {
                    Read(used); return;
                }
            }

            // Everything below runs at most every 0.5 seconds.
            if (Time.time < nextScan) return;
            nextScan = Time.time + 0.5f;
            // Logs each amulet once per guid.
            Explain(p2);
            ScanUnread(c, p2);

            // On the death edge: an arrival already dead under Kit.Grace keeps every relic;
            // otherwise DropOnDeath runs.
            if (c.data.dead && !wasDead) {
                deathAt = Time.time;
                if (Kit.Grace) Plugin.Log.LogInfo("Relics: arrived back dead - a crash is not a death, every relic stays.");
                else DropOnDeath(c);
            }
            // Coming back as a skeleton within 6 s of a skull rite queues a random relic. For
            // example, a rite at t=100 and a death at t=103 differ by 3 s. riteDeathAt is then
            // reset, so it triggers once.
            if (!c.data.dead && wasDead && c.data.isSkeleton
                && Mathf.Abs(riteDeathAt - deathAt) < 6f) {
                Plugin.Log.LogInfo("Raised as bones after a dark rite - a random relic.");
                QueueRandom("RAISED FROM THE BONES", "The rite remembers you");
                riteDeathAt = -999f;
            }
            wasDead = c.data.dead;
            // While dead, shared offers are acknowledged and thrown away rather than shown later.
            if (c.data.dead) while (sharedOffers.Count > 0) { sharedOffers.Dequeue(); Net.SharedDone(); }

            // No offers open over another screen or while dead or passed out.
            if (ChoiceScreen.IsOpen || c.data.dead || c.data.passedOut) { offerFlatSince = -1f; return; }
            // A queued offer opens only after one continuous second on flat ground; leaving flat
            // ground restarts the count. Shared offers go before random ones, one screen per pass.
            if (sharedOffers.Count > 0 || randomOffers.Count > 0) {
                if (!Xp.OnFlatGround(c)) offerFlatSince = -1f;
                else if (offerFlatSince < 0f) offerFlatSince = Time.time;
                else if (Time.time - offerFlatSince >= 1f) {
                    offerFlatSince = -1f;
                    if (sharedOffers.Count > 0) { OfferShared(sharedOffers.Dequeue()); return; }
                    OfferRandom(randomOffers.Dequeue());
                    return;
                }
            }
            else offerFlatSince = -1f;
            // A carried amulet whose colour has a pending dropped relic is bound straight away as
            // a recovery, with no screen, one per pass.
            foreach (var pa in StatueAmulets(p2)) {
                var pg = Items.AmuletGem(pa.prefab).Value;
                if (!RelicDrops.TryGet(pg, out var py)) continue;
                Bind(pa.itemSlotID, pa.prefab.itemID, Get(pg, py), true);
                return;
            }
            // On-pickup mode: the fresh amulet also waits for one second on flat ground before its
            // screen opens.
            var s = pickupFresh;
            if (s != null && !s.IsEmpty() && IsStatueAmulet(s.prefab)) {
                if (!Xp.OnFlatGround(c)) { pickupFlatSince = -1f; return; }
                if (pickupFlatSince < 0f) pickupFlatSince = Time.time;
                if (Time.time - pickupFlatSince < 1f) return;
                pickupFlatSince = -1f;
                // Marking the guid (Guid.Empty when the slot has no data) keeps ScanUnread from
                // choosing this amulet again.
                pickupOpened.Add(s.data?.guid ?? Guid.Empty);
                pickupFresh = null;
                Read(s);
                return;
            }
            pickupFlatSince = -1f;
        }

        /// <summary>
        /// True during the grace window or while the local character is passed out;
        /// FireConsumeRelics, Fire and ReceiveShare use it to withhold relic effects.
        /// </summary>
        internal static bool RecentlyDown => Time.time < downUntil
            || Character.localCharacter is { } x && (x.data.passedOut || x.data.fullyPassedOut);
        /// <summary>
        /// Any of the three states stops Fire from sharing a relic with that character.
        /// </summary>
        static bool Down(Character c) => c.data.dead || c.data.passedOut || c.data.fullyPassedOut;

        /// <summary>
        /// True while an amulet or offer is still waiting to be shown.
        /// </summary>
        internal static bool Waiting =>
            ModConfig.Relics.Value && !VoidRun.Active
            && (pickupFresh != null || sharedOffers.Count > 0 || randomOffers.Count > 0);

        /// <summary>
        /// Opens the first carried amulet that still teaches cards when the configured key is
        /// pressed. It returns true only when a screen was requested, which makes Update skip the
        /// rest of that frame.
        /// </summary>
        static bool ReadByKey() {
            if (!ModConfig.Relics.Value || VoidRun.Active || unread.Count == 0 || ChoiceScreen.IsOpen) return false;
            var k = Keyboard.current;
            if (k == null || !k[ModConfig.RelicKey.Value].wasPressedThisFrame) return false;
            var c = Character.localCharacter;
            var p = Player.localPlayer;
            if (c == null || p == null || c.data.dead || c.data.passedOut) return false;
            var s = StatueAmulets(p).FirstOrDefault(x => Teaches(Items.AmuletGem(x.prefab).Value).Count > 0);
            if (s == null) return false;
            Read(s);
            return true;
        }

        /// <summary>
        /// Every pocket slot, including the temporary full slot, holding an amulet with a gem.
        /// </summary>
        static List<ItemSlot> StatueAmulets(Player p) =>
            Slots(p).Where(s => s != null && !s.IsEmpty() && s.prefab != null && IsStatueAmulet(s.prefab)).ToList();

        /// <summary>
        /// Requires both the amulet check and a gem, so gemless amulets never count.
        /// </summary>
        internal static bool IsStatueAmulet(Item item) =>
            item != null && Items.IsAmulet(item) && Items.AmuletGem(item) != null;

        /// <summary>The cards an unread relic amulet teaches: every option of its colour, or none once the colour is held uncursed.</summary>
        static List<RelicDef> Teaches(RelicGem gem) {
            // A colour held only as a cursed copy still teaches all three cards, which lets Bind
            // replace the cursed copy with a real one.
            if (!RunState.Relics.ContainsKey(gem) || RunState.IsCursed(gem)) return All.Where(r => r.Gem == gem).ToList();
            return new List<RelicDef>();
        }

        /// <summary>
        /// Rebuilds unread and pickupFresh from scratch on each scan, so an amulet dropped between
        /// scans stops counting straight away.
        /// </summary>
        static void ScanUnread(Character me, Player p) {
            unread.Clear();
            pickupFresh = null;
            var onPickup = ModConfig.AmuletCardsWhen.Value == AmuletCards.OnPickup;
            var here = new HashSet<Guid>();
            var carried = new List<RelicGem>();
            // A dead character counts as carrying nothing, which sets both the unread and carried
            // counts to zero.
            if (!me.data.dead) foreach (var slot in StatueAmulets(p)) {
                var gem = Items.AmuletGem(slot.prefab).Value;
                carried.Add(gem);
                // Colours with a pending drop are skipped here, because Update binds those as
                // recoveries.
                if (RelicDrops.TryGet(gem, out _)) continue;
                if (Teaches(gem).Count == 0) continue;
                unread.Add(gem);
                var guid = slot.data?.guid ?? Guid.Empty;
                here.Add(guid);
                if (onPickup) {
                    // Only the first unopened slot is chosen; others wait for later scans.
                    if (pickupFresh == null && !pickupOpened.Contains(guid)) pickupFresh = slot;
                }
                else if (Cursed(gem) && AmuletMoons.Take(guid)) {
                    Plugin.Log.LogInfo($"Took the {GemName(gem)} amulet (unread) - the moon rises.");
                    Net.RelicTaken(ModConfig.HuntSeconds.Value, me.characterName ?? "A scout", gem, false, true);
                }
            }
            // Forgets opened guids no longer carried, so an amulet that leaves the pockets for a
            // scan and comes back counts as fresh again.
            pickupOpened.IntersectWith(here);
            RunState.SetUnread(unread.Count);
            RunState.SetCarried(carried);
        }

        /// <summary>
        /// A pending drop of this colour binds at once; otherwise the teaching cards are offered,
        /// or a throttled toast says the colour is already held.
        /// </summary>
        static void Read(ItemSlot slot) {
            var gem = Items.AmuletGem(slot.prefab).Value;
            if (RelicDrops.TryGet(gem, out var dropped)) {
                Bind(slot.itemSlotID, slot.prefab.itemID, Get(gem, dropped), true);
                return;
            }
            var options = Teaches(gem);
            if (options.Count > 0) { Offer(slot, gem, options); return; }
            if (Time.time < nextBoundNote) return;
            nextBoundNote = Time.time + 2f;
            Hud.Toast(GemName(gem) + " already bound", GemColor(gem));
            Plugin.Log.LogInfo($"Read a {gem} amulet while holding the colour - it stays an amulet.");
        }

        /// <summary>
        /// Appends the temporary full slot only when it exists.
        /// </summary>
        static IEnumerable<ItemSlot> Slots(Player p) =>
            p.tempFullSlot == null ? p.itemSlots : p.itemSlots.Append(p.tempFullSlot);

        /// <summary>
        /// Logs each amulet-tagged item once by guid. Items without data share Guid.Empty, so only
        /// the first of those is ever logged.
        /// </summary>
        void Explain(Player p) {
            foreach (var slot in Slots(p)) {
                if (slot == null || slot.IsEmpty() || slot.prefab == null || !slot.prefab.itemTags.HasFlag(AmuletTag)) continue;
                var guid = slot.data?.guid ?? Guid.Empty;
                if (!logged.Add(guid)) continue;
                var gem = Items.AmuletGem(slot.prefab);
                // The state text follows the same order of checks as Read: not a relic amulet,
                // pending drop, colour held, unread.
                var state = !Items.IsAmulet(slot.prefab) ? "not a relic amulet"
                    : RelicDrops.TryGet(gem.Value, out _) ? "recovering a dropped relic"
                    : Teaches(gem.Value).Count == 0 ? "colour already held (carried, can't be read)"
                    : "unread";
                Plugin.Log.LogInfo($"Amulet in pockets: {slot.prefab.gameObject.name} -> {gem?.ToString() ?? "no gem"}: {state}.");
            }
        }

        /// <summary>
        /// Order matters: cursed relics are removed and stacks cleared first, so only uncursed,
        /// non-shared relics are listed as dropped.
        /// </summary>
        static void DropOnDeath(Character me) {
            foreach (var gem in RunState.Relics.Keys.Where(RunState.IsCursed).ToList()) {
                RunState.RemoveRelic(gem);
                Plugin.Log.LogInfo($"Cursed {gem} relic shattered.");
            }
            RunState.ClearStacks();
            var dropped = RunState.Relics.Where(kv => !RunState.IsShared(kv.Key))
                .Select(kv => (kv.Key, kv.Value)).ToList();
            // With drops turned off, the remaining relics stay held; only the cursed ones were
            // lost.
            if (!ModConfig.RelicDrops.Value || dropped.Count == 0) return;
            var ids = new List<int>();
            foreach (var (gem, t) in dropped) {
                ids.Add((int)gem);
                Plugin.Log.LogInfo($"Dropped relic {Get(gem, t).Name} on death.");
            }
            RelicDrops.Add(dropped);
            foreach (var (gem, _) in dropped) {
                // In first-come mode the dropper loses the relic. Otherwise they keep it as a
                // shared copy while the dropped amulet can still be recovered.
                if (Tickets.RelicsFirstCome) RunState.RemoveRelic(gem);
                else {
                    RunState.MakeShared(gem);
                    Plugin.Log.LogInfo($"Kept a shared copy of {gem} (shared relics).");
                }
            }
            if (ids.Count > 0) Net.DeathDrop(ids.ToArray());
        }

        /// <summary>
        /// Slot id and item id are captured now. StillValid closes the screen if the slot empties
        /// or changes item, and Bind checks both again on confirm.
        /// </summary>
        static void Offer(ItemSlot slot, RelicGem gem, List<RelicDef> options) {
            byte slotId = slot.itemSlotID;
            ushort amuletId = slot.prefab.itemID;
            ChoiceScreen.Show(new ScreenSpec {
                Title = "CHOOSE YOUR RELIC",
                Subtitle = GemName(gem),
                Warning = ModConfig.BloodMoon.Value && ModConfig.BmWarning.Value ? "The moon remembers who takes it." : "",
                Confirm = "BIND",
                SaveForLater = true,
                Cards = options.Select(o => new CardSpec {
                    Style = CardStyle.Relic, Gem = gem, Title = o.Name,
                    Heading = GemName(gem), Body = o.Desc,
                    Tag = RelicTriggerNames.Label(o.Trigger),
                    Icon = Items.Icon(slot.prefab)
                }).ToList(),
                StillValid = () => Player.localPlayer != null && !slot.IsEmpty()
                    && slot.prefab != null && slot.prefab.itemID == amuletId,
                OnConfirm = i => Bind(slotId, amuletId, options[i], false),
                OnBack = () => { },
                OnCancelled = () => { }
            });
        }

        /// <summary>
        /// The first unread colour, in pocket order, or null.
        /// </summary>
        internal static RelicGem? Unread => unread.Count > 0 ? unread[0] : (RelicGem?)null;

        /// <summary>
        /// The room flag is passed through to AmuletMoons.Clear. boundAmulets and the drop list are
        /// not touched here.
        /// </summary>
        internal static void ResetOffers(bool room = true) {
            unread.Clear();
            AmuletMoons.Clear(room);
            sharedOffers.Clear();
            pickupOpened.Clear();
            randomOffers.Clear();
            offerFlatSince = -1f;
        }
        /// <summary>
        /// The binder's own broadcast is ignored, so only other players receive the offer.
        /// </summary>
        internal static void ReceiveSharedOffer(RelicGem gem, int binderActor) {
            if (!ModConfig.Relics.Value || PhotonNetwork.LocalPlayer == null) return;
            if (PhotonNetwork.LocalPlayer.ActorNumber == binderActor) return;
            sharedOffers.Enqueue(gem);
        }

        internal static void MarkRiteDeath() => riteDeathAt = Time.time;

        /// <summary>
        /// The pool leaves out colours already held, cursed or not, and colours already queued,
        /// then draws uniformly. Holding Tenacity with Initiative queued leaves six cards, three
        /// Generosity and three Ambition.
        /// </summary>
        internal static void QueueRandom(string title, string subtitle) {
            if (!ModConfig.Relics.Value) return;
            var pool = All.Where(r => !RunState.Relics.ContainsKey(r.Gem)
                && !randomOffers.Any(o => o.Def.Gem == r.Gem)).ToList();
            if (pool.Count == 0) { Plugin.Log.LogInfo($"{title}: no colour left to give."); return; }
            var pick = pool[UnityEngine.Random.Range(0, pool.Count)];
            randomOffers.Enqueue((pick, title, subtitle));
            Plugin.Log.LogInfo($"{title}: random relic {pick.Name} queued.");
        }

        /// <summary>
        /// If the colour was taken while the offer waited, a fresh random offer is drawn instead.
        /// </summary>
        void OfferRandom((RelicDef Def, string Title, string Subtitle) offer) {
            var relic = offer.Def;
            if (RunState.Relics.ContainsKey(relic.Gem)) { QueueRandom(offer.Title, offer.Subtitle); return; }
            var amulet = Amulet(relic.Gem);
            ChoiceScreen.Show(new ScreenSpec {
                Title = offer.Title,
                Subtitle = offer.Subtitle,
                Warning = ModConfig.BloodMoon.Value && ModConfig.BmWarning.Value ? "The moon remembers who takes it." : "",
                Confirm = "BIND",
                Cards = new List<CardSpec> {
                    new CardSpec {
                        Style = CardStyle.Relic, Gem = relic.Gem, Title = relic.Name,
                        Heading = "Cursed copy", Cursed = true,
                        Body = relic.Desc + "\nShatters if you die.",
                        Tag = RelicTriggerNames.Label(relic.Trigger),
                        Icon = amulet != null ? Items.Icon(amulet) : null
                    }
                },
                StillValid = () => Player.localPlayer != null,
                OnConfirm = _ => {
                    // Checked again at confirm, since the colour may have been bound while the
                    // screen was open.
                    if (RunState.Relics.ContainsKey(relic.Gem)) { QueueRandom(offer.Title, offer.Subtitle); return; }
                    // Passes the same true flag that ReceiveSkullCopies and DaggerKill pass for
                    // their cursed copies.
                    RunState.SetRelic(relic.Gem, relic.Trigger, true);
                    Hud.Banner(GemName(relic.Gem).ToUpperInvariant(), relic.Name, GemColor(relic.Gem), "");
                    Plugin.Log.LogInfo($"{offer.Title}: bound cursed {relic.Name}.");
                },
                OnBack = () => SaveRandom(offer),
                OnSkip = () => Plugin.Log.LogInfo($"{offer.Title}: skipped the cursed {relic.Name}."),
                SkipName = "Cursed " + relic.Name,
                OnCancelled = () => randomOffers.Enqueue(offer)
            });
        }

        /// <summary>
        /// later is true when reopened from saved picks. Only first showings call Net.SharedDone,
        /// and a cancelled first showing is requeued rather than acknowledged, so each received
        /// offer is acknowledged once.
        /// </summary>
        void OfferShared(RelicGem gem, bool later = false) {
            // An uncursed copy of this colour already held makes the offer moot; it is
            // acknowledged and dropped.
            if (RunState.Relics.ContainsKey(gem) && !RunState.IsCursed(gem)) { if (!later) Net.SharedDone(); return; }
            var options = All.Where(r => r.Gem == gem).ToList();
            var amulet = Amulet(gem);
            ChoiceScreen.Show(new ScreenSpec {
                Title = "CHOOSE YOUR RELIC",
                Subtitle = GemName(gem),
                Warning = ModConfig.BloodMoon.Value && ModConfig.BmWarning.Value ? "The moon remembers who takes it." : "",
                Confirm = "BIND",
                Cards = options.Select(o => new CardSpec {
                    Style = CardStyle.Relic, Gem = gem, Title = o.Name,
                    Heading = GemName(gem), Body = o.Desc,
                    Tag = RelicTriggerNames.Label(o.Trigger),
                    Icon = amulet != null ? Items.Icon(amulet) : null
                }).ToList(),
                StillValid = () => Player.localPlayer != null,
                OnConfirm = i => {
                    var def = options[i];
                    RunState.SetRelic(def.Gem, def.Trigger, isShared: true);
                    Hud.Banner(GemName(def.Gem).ToUpperInvariant(), def.Name, GemColor(def.Gem), "");
                    Plugin.Log.LogInfo($"Bound shared relic {def.Name}{(later ? " (reopened)" : "")}.");
                    if (!later) Net.SharedDone();
                },
                OnBack = () => { SaveShared(gem); if (!later) Net.SharedDone(); },
                OnSkip = () => { Plugin.Log.LogInfo($"Shared relic {GemName(gem)} skipped."); if (!later) Net.SharedDone(); },
                SkipName = GemName(gem) + " relic",
                OnCancelled = () => {
                    // A cancelled first showing goes back into the queue; a cancelled reopening
                    // goes back to saved picks.
                    if (later) SaveShared(gem); else sharedOffers.Enqueue(gem);
                }
            });
        }

        /// <summary>
        /// Reopens with later set, and stays valid only outside void runs while the colour is
        /// missing or held cursed.
        /// </summary>
        void SaveShared(RelicGem gem) {
            SavedPicks.Save($"shared:{gem}", GemName(gem) + " relic", () => OfferShared(gem, true),
                () => !VoidRun.Active && (!RunState.Relics.ContainsKey(gem) || RunState.IsCursed(gem)));
        }

        /// <summary>
        /// The last argument stores gem, trigger, title and subtitle on four lines, the layout
        /// RestoreRandom splits.
        /// </summary>
        void SaveRandom((RelicDef Def, string Title, string Subtitle) o) {
            SavedPicks.Save($"random:{o.Def.Gem}", o.Title + " (" + o.Def.Name + ")", () => OfferRandom(o),
                () => !VoidRun.Active,
                $"{o.Def.Gem}\n{o.Def.Trigger}\n{o.Title}\n{o.Subtitle}");
        }

        /// <summary>
        /// Returns false before Install or for an unknown gem name.
        /// </summary>
        internal static bool RestoreShared(string gem) {
            if (instance == null || !Enum.TryParse(gem, out RelicGem g)) return false;
            instance.SaveShared(g);
            return true;
        }

        /// <summary>
        /// Needs at least four lines with a valid gem and trigger; Get still throws if that pair is
        /// missing from All.
        /// </summary>
        internal static bool RestoreRandom(string data) {
            var p = data.Split('\n');
            if (instance == null || p.Length < 4 || !Enum.TryParse(p[0], out RelicGem g)
                || !Enum.TryParse(p[1], out RelicTrigger t)) return false;
            instance.SaveRandom((Get(g, t), p[2], p[3]));
            return true;
        }

        /// <summary>
        /// Stores opened guids as 32 hex digits without dashes, the "N" format Restore parses.
        /// </summary>
        internal static void Capture(KitData k) {
            k.AmuletsOpened.AddRange(pickupOpened.Select(g => g.ToString("N")));
        }

        /// <summary>
        /// Entries that don't parse as "N" guids are skipped.
        /// </summary>
        internal static void Restore(KitData k) {
            pickupOpened.Clear();
            foreach (var g in k.AmuletsOpened)
                if (Guid.TryParseExact(g, "N", out var guid)) pickupOpened.Add(guid);
        }
        /// <summary>
        /// Refuses in this order: no character, a slot that changed or emptied, a colour already
        /// held uncursed (unless this is an overlay recovery), and an amulet guid that was bound
        /// before.
        /// </summary>
        static void Bind(byte slotId, ushort amuletId, RelicDef relic, bool recovered) {
            var c = Character.localCharacter; var p = Player.localPlayer;
            if (c == null || p == null) return;
            var slot = p.GetItemSlot(slotId);
            if (slot == null || slot.IsEmpty() || slot.prefab.itemID != amuletId) return;
            var gem = relic.Gem;
            var guid = slot.data?.guid ?? Guid.Empty;
            // Overlay: recovering a dropped amulet of a colour still held as a shared copy. The
            // existing trigger is kept rather than the dropped card's.
            var overlay = recovered && RunState.IsShared(gem) && RunState.Relics.ContainsKey(gem);
            if (RunState.Relics.ContainsKey(gem) && !RunState.IsCursed(gem) && !overlay) {
                Plugin.Log.LogInfo($"Bind refused: {gem} already held (amulet {guid:N}, slot {slotId}).");
                return;
            }
            // Amulets without data (Guid.Empty) skip the rebind check.
            if (guid != Guid.Empty && !boundAmulets.Add(guid)) {
                Plugin.Log.LogWarning(
                    $"Bind refused: the {gem} amulet {guid:N} (slot {slotId}) was bound before - it came back.");
                return;
            }
            // The selection is read before the slot is emptied; if the amulet was in hand, nothing
            // is equipped afterward.
            bool wasSelected = c.refs.items.currentSelectedSlot.IsSome && c.refs.items.currentSelectedSlot.Value == slotId;
            p.EmptySlot(Zorro.Core.Optionable<byte>.Some(slotId), true);
            if (wasSelected) c.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
            Plugin.Log.LogInfo($"Bind: {gem} amulet {guid:N} taken from slot {slotId}{(recovered ? " (recovered)" : "")}.");
            // Example: holding shared Healing Tenacity and recovering a dropped Food Tenacity
            // amulet keeps Healing bound.
            var bound = overlay ? Get(gem, RunState.Relics[gem]) : relic;
            RunState.SetRelic(gem, bound.Trigger);
            unread.Remove(gem);
            RunState.SetUnread(unread.Count);
            if (recovered) {
                // Clears the drop entry by the dropped card's trigger, which can differ from the
                // bound one in the overlay case.
                RelicDrops.Take(gem, relic.Trigger);
                Hud.Banner("RELIC RECOVERED", bound.Name, GemColor(gem), "");
                Plugin.Log.LogInfo(overlay
                    ? $"Recovered the dropped {relic.Name} amulet - our shared {bound.Name} is the real relic now."
                    : $"Recovered dropped relic {relic.Name}.");
                return;
            }
            Hud.Banner(GemName(gem).ToUpperInvariant(), relic.Name, GemColor(gem), "");
            // Only fresh binds of cursed colours can raise the moon; recoveries returned above.
            bool moon = Cursed(gem) && AmuletMoons.Take(guid);
            Plugin.Log.LogInfo($"Bound relic {relic.Name}{(moon ? " - the moon rises" : "")}.");
            Net.RelicTaken(ModConfig.HuntSeconds.Value, c.characterName ?? "A scout", gem, true, moon);
        }

        /// <summary>
        /// Runs only for the local consumer. SunCaps is pushed before the three effect hooks and
        /// popped in finally even if one throws; each hook has its own catch, so one failure
        /// doesn't skip the rest.
        /// </summary>
        internal static void OnConsumed(Item item, Character character) {
            if (character == null || !character.IsLocal || item == null) return;
            SunCaps.Push(item);
            try {
                try { TreePatches.AfterConsumed(item, character); }
                catch (Exception e) { Plugin.Log.LogWarning($"Tree consume effect failed: {e.Message}"); }
                try { CraftPatches.AfterConsumed(item, character); }
                catch (Exception e) { Plugin.Log.LogWarning($"Craft consume effect failed: {e.Message}"); }
                try { Stacking.Apply(item, character); }
                catch (Exception e) { Plugin.Log.LogWarning($"Stacked effects failed: {e.Message}"); }
            }
            finally { SunCaps.Pop(); }
            Stove.Eaten(item, character);
            Cookies.Eaten(item, character);
            DarkRite(item);
            try { Xp.Used(item, character); }
            catch (Exception e) { Plugin.Log.LogWarning($"XP use hook failed: {e.Message}"); }
            RunReport.ItemUsed();
            // Relic triggers come last, after every other consume effect.
            FireConsumeRelics(item, "Consumed");
        }

        /// <summary>Dark offerings: choosing to sacrifice a skull or dagger opens the rite.</summary>
        internal static void DarkRite(Item item) {
            // The skull and dagger flags are set on every use, but the broadcasts go out at most
            // once per 5 s. A second skull at t+3 marks the rite again but sends nothing.
            bool skull = Items.IsSkull(item), dagger = Items.IsDagger(item);
            if (!skull && !dagger) return;
            if (skull) { RunState.UsedSkull = true; MarkRiteDeath(); }
            if (dagger) RunState.UsedDagger = true;
            if (Time.time - lastRite < 5f) return;
            lastRite = Time.time;
            var who = Character.localCharacter?.characterName ?? "A scout";
            if (skull && ModConfig.CursedCopies.Value && ModConfig.Relics.Value) {
                // Only uncursed relics are sent, as "Gem:Trigger" pairs joined by semicolons, the
                // layout ReceiveSkullCopies parses.
                var copies = string.Join(";", RunState.Relics.Where(kv => !RunState.IsCursed(kv.Key))
                    .Select(kv => $"{kv.Key}:{kv.Value}"));
                Net.SkullCopies(who, copies);
            }
            Net.DarkRite(who);
        }

        /// <summary>Cursed copies of a skull-user's relics, for every colour not held yet.</summary>
        internal static void ReceiveSkullCopies(string who, string list) {
            var c = Character.localCharacter;
            if (!ModConfig.Relics.Value || c == null || c.data.dead) return;
            int n = 0;
            // Bad entries are skipped, as are colours the receiver already holds in any form.
            foreach (var entry in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                var p = entry.Split(':');
                if (p.Length < 2 || !Enum.TryParse(p[0], out RelicGem g) || !Enum.TryParse(p[1], out RelicTrigger t)) continue;
                if (RunState.Relics.ContainsKey(g)) continue;
                RunState.SetRelic(g, t, true);
                n++;
                Plugin.Log.LogInfo($"{who}'s skull: cursed copy of {Get(g, t).Name}.");
            }
            if (n > 0) Hud.Banner(who.ToUpperInvariant() + "'S SACRIFICE",
                n == 1 ? "A CURSED RELIC" : "CURSED RELICS", new Color(0.55f, 0.35f, 0.75f));
            // A random offer is queued even when no copies landed. Since it follows SetRelic, the
            // new copies are left out of its pool.
            QueueRandom(who.ToUpperInvariant() + "'S SACRIFICE", "The skull gives");
        }

        /// <summary>Dagger kill: take a cursed copy of the victim's relic, or stack one
        /// already held. Death does not block it: the dagger's own kill happens as the
        /// killer collapses.</summary>
        internal static void DaggerKill(Character victim) {
            // Options: the victim's relics whose third field is false, each marked as a stack if
            // already held, plus the killer's own uncursed relics as stacks unless that colour is
            // already listed.
            if (!ModConfig.Relics.Value || !ModConfig.CursedCopies.Value || victim == null || ChoiceScreen.IsOpen) return;
            var options = new List<(RelicGem gem, RelicTrigger t, bool stack)>();
            var v = victim.photonView?.Owner;
            if (v != null) foreach (var r in RunState.RelicsOf(v).Where(r => !r.Item3))
                options.Add((r.Item1, r.Item2, RunState.Relics.ContainsKey(r.Item1)));
            foreach (var kv in RunState.Relics.Where(kv => !RunState.IsCursed(kv.Key)))
                if (!options.Any(o => o.gem == kv.Key)) options.Add((kv.Key, kv.Value, true));
            var name = victim.characterName ?? "your victim";
            // With nothing to take or feed, a random relic is queued instead.
            if (options.Count == 0) { QueueRandom("THE DAGGER DRINKS", name + " carried nothing"); return; }
            ChoiceScreen.Show(new ScreenSpec {
                Title = "THE DAGGER DRINKS", Subtitle = "Take from " + name + ", or feed your own",
                Confirm = "TAKE", BackHint = "Leave it",
                Cards = options.Select(o => new CardSpec {
                    Style = CardStyle.Relic, Gem = o.gem, Title = Get(o.gem, o.t).Name,
                    Heading = o.stack ? "Stack it" : "Cursed copy",
                    Cursed = !o.stack,
                    Body = o.stack ? $"Your {GemName(o.gem)} grows:\nit recharges faster."
                        : $"A cursed copy of {name}'s\nrelic. Shatters if you die.",
                    Tag = RelicTriggerNames.Label(o.t),
                    Icon = Items.Icon(Amulet(o.gem))
                }).ToList(),
                OnConfirm = i => {
                    var o = options[i];
                    // A stack is only added if the colour is still held at confirm; otherwise a
                    // cursed copy is set.
                    if (o.stack && RunState.Relics.ContainsKey(o.gem)) RunState.AddStack(o.gem);
                    else RunState.SetRelic(o.gem, o.t, true);
                    Plugin.Log.LogInfo($"Dagger: {(o.stack ? "stacked" : "copied")} {o.gem} (stacks {RunState.Stacks(o.gem)}).");
                },
                OnBack = () => { }
            });
        }

        /// <summary>
        /// Entry point for single-use items; it skips the other consume hooks.
        /// </summary>
        internal static void OnUsedOnce(Item item) {
            if (item == null) return;
            FireConsumeRelics(item, "Used");
        }

        /// <summary>
        /// When another player's character fed this item to us, their relics fire on their machine
        /// through Net.RelicFed, and none fire here. The message also tells them if we were down.
        /// </summary>
        static void FireConsumeRelics(Item item, string verb) {
            bool food = IsFood(item), healing = IsHealing(item);
            var holder = item.trueHolderCharacter;
            if (holder != null && holder != item.holderCharacter && !holder.IsLocal) {
                bool iWasDown = RecentlyDown;
                Plugin.Log.LogInfo($"{verb} {item.gameObject.name}, fed by {holder.characterName}: food={food} healing={healing}" +
                    (iWasDown ? " (we were down - their relics skip us)" : ""));
                if ((food || healing) && holder.photonView?.Owner is { } vo)
                    Net.RelicFed(vo.ActorNumber, food, healing, iWasDown);
                return;
            }
            // A consumer who is down or within the grace window triggers nothing.
            if (RecentlyDown) {
                Plugin.Log.LogInfo($"{verb} {item.gameObject.name} while passed out - no relics.");
                return;
            }
            Plugin.Log.LogInfo($"{verb} {item.gameObject.name}: food={food} healing={healing}");
            // One item can be both food and healing and fire both triggers.
            if (food) Trigger(RelicTrigger.Food, item);
            if (healing) Trigger(RelicTrigger.Healing, item);
        }

        /// <summary>
        /// Runs on the feeder's machine. If the fed player was down, scout stays null and only the
        /// feeder's own relics fire; otherwise they fire on the feeder and are shared with the fed
        /// scout. An unknown actor fires nothing.
        /// </summary>
        internal static void ReceiveFed(int fedActor, bool food, bool healing, bool down) {
            var scout = down ? null : ScoutOf(fedActor);
            if (scout == null && !down) return;
            if (food) Fire(RelicTrigger.Food, scout);
            if (healing) Fire(RelicTrigger.Healing, scout);
        }

        /// <summary>
        /// onMe is false, so only the tool user is sent the effect.
        /// </summary>
        internal static void ReceiveToolUsed(int userActor) {
            var scout = ScoutOf(userActor);
            if (scout != null) Fire(RelicTrigger.Movement, scout, false);
        }

        /// <summary>
        /// Bots are never matched.
        /// </summary>
        internal static Character ScoutOf(int actor)
            => Character.AllCharacters.FirstOrDefault(c => c != null && !c.isBot && c.photonView?.Owner?.ActorNumber == actor);

        /// <summary>
        /// Applies another player's relic to us. The petrify cost is the flat GlassPerTrigger value
        /// rather than the Badges price, and a failed Apply returns before any petrify or veil.
        /// </summary>
        internal static void ReceiveShare(int ownerActor, RelicGem gem) {
            var me = Character.localCharacter;
            if (!ModConfig.Relics.Value || me == null || me.data.dead) return;
            if (RecentlyDown) {
                Plugin.Log.LogInfo($"{ScoutOf(ownerActor)?.characterName ?? "A scout"}'s {GemName(gem)} skipped us - passed out.");
                return;
            }
            SunCaps.RelicFiring++;
            try { Apply(me, gem); }
            catch (Exception e) { Plugin.Log.LogWarning($"Shared relic {gem} failed: {e.Message}"); return; }
            finally { SunCaps.RelicFiring--; }
            me.refs.afflictions.AddPetrify(ModConfig.GlassPerTrigger.Value);
            if (BloodMoon.Active) Net.Veil(ModConfig.RelicVeil.Value);
            Plugin.Log.LogInfo($"{ScoutOf(ownerActor)?.characterName ?? "A scout"}'s {GemName(gem)} fired on us.");
        }

        internal static bool IsLantern(Item item) => item.GetComponent<Lantern>() != null;

        /// <summary>
        /// Milk never counts. Otherwise it counts if it lowers injury or poison, clears all status,
        /// applies a heal-all or status-over-time affliction, is a bandage, a lantern, or the
        /// puff-shroom remedy.
        /// </summary>
        internal static bool IsHealing(Item item) {
            if (Items.IsMilk(item)) return false;
            bool restores = item.GetComponents<Action_ModifyStatus>()
                .Any(a => a.changeAmount < 0 && (a.statusType == CharacterAfflictions.STATUSTYPE.Injury
                                              || a.statusType == CharacterAfflictions.STATUSTYPE.Poison));
            bool heals = item.GetComponent<Action_ClearAllStatus>() != null
                || item.GetComponents<Action_ApplyAffliction>().Any(a =>
                    a.affliction is Affliction_HealAll || a.affliction is Peak.Afflictions.Affliction_AdjustStatusOverTime);
            if (restores || heals) return true;
            if (Trees.Classify(item) == TreeId.Bandage) return true;
            if (IsLantern(item)) return true;
            return IsRemedy(item);
        }

        /// <summary>The puff-shroom remedy, known by its prefab name.</summary>
        internal static bool IsRemedy(Item item) => item.gameObject.name.StartsWith("HealingPuffShroom");

        /// <summary>
        /// Sunscreen never counts. The last test makes any other consumable food unless it is
        /// healing, movement gear, a skull or a dagger.
        /// </summary>
        internal static bool IsFood(Item item) {
            if (Items.IsSunscreen(item)) return false;
            if (item.GetComponent<Action_RestoreHunger>() != null
                || item.GetComponent<Action_RandomMushroomEffect>() != null
                || item.GetComponents<Action_ModifyStatus>().Any(a => a.changeAmount < 0
                    && a.statusType == CharacterAfflictions.STATUSTYPE.Hunger))
                return true;
            var t = Trees.Classify(item);
            if (t == TreeId.Beef || t == TreeId.Fungus) return true;
            return IsConsumable(item) && !IsHealing(item) && !IsMovementItem(item) && !Items.IsSkull(item) && !Items.IsDagger(item);
        }

        /// <summary>Anything you eat or drink: destroyed when used up.</summary>
        internal static bool IsConsumable(Item item) =>
            item.GetComponent<Action_Consume>() != null
            || item.GetComponents<Action_ReduceUses>().Any(a => a.consumeOnFullyUsed);

        /// <summary>Gear in the Movement tree's sense: climbing, mobility and the late
        /// escape tools. Antigrav (drift and slow fall) counts as one.</summary>
        internal static bool IsMovementItem(Item item) =>
            !IsRemedy(item) && (Trees.Classify(item) is >= TreeId.Climbing and <= TreeId.Mobility
               || item.GetComponent<RopeSpool>() != null || item.GetComponent<RopeShooter>() != null
               || item.GetComponent<VineShooter>() != null || item.GetComponent<RescueHook>() != null
               || item.GetComponent<CloudFungus>() != null || item.GetComponent<MagicBean>() != null
               || item.GetComponent<ShelfShroom>() != null || item.GetComponent<JetpackItem>() != null
               || item.GetComponent<Action_LaunchPlayer>() != null
               || item.GetComponent<Parasol>() != null || item.GetComponent<Antigrav>() != null
               || IsLantern(item));

        /// <summary>
        /// Fires with no partner and no item, so Glass prices the cost without an item.
        /// </summary>
        internal static void Trigger(RelicTrigger trigger) => Fire(trigger, null);

        /// <summary>
        /// firingItem and firingKind are cleared in finally, so a throwing Fire never leaves them
        /// set for a later Glass.
        /// </summary>
        internal static void Trigger(RelicTrigger trigger, Item item, string kind = "") {
            firingItem = item;
            firingKind = kind;
            try { Fire(trigger, null); }
            finally { firingItem = null; firingKind = ""; }
        }

        /// <summary>
        /// Skips Generosity, which pays only through Generosity(). The cooldown shrinks with dagger
        /// stacks: RelicCooldown 20, DaggerStackCooldown 0.5 and 2 stacks give 20 × 0.5² = 5 s,
        /// never below 0.5. Self and partner keep separate cooldowns, and when we are recently down
        /// the relic can still be shared even though it skips us.
        /// </summary>
        internal static void Fire(RelicTrigger trigger, Character other, bool onMe = true) {
            if (!ModConfig.Relics.Value || instance == null) return;
            var me = Character.localCharacter;
            if (me == null || me.data.dead) return;
            int myActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            if (onMe && RecentlyDown) onMe = false;
            // otherActor stays 0 for no partner, ourselves, a downed partner or one without an
            // owner.
            int otherActor = other != null && other != me && !Down(other) && other.photonView?.Owner is { } vo
                ? vo.ActorNumber : 0;
            foreach (var (gem, variant) in RunState.AllVariants().ToList()) {
                if (variant != trigger || gem == RelicGem.Generosity) continue;
                float cd = Mathf.Max(0.5f, ModConfig.RelicCooldown.Value
                    * Mathf.Pow(Mathf.Clamp(ModConfig.DaggerStackCooldown.Value, 0.1f, 1f), RunState.Stacks(gem)));
                bool fired = false, shared = false;
                // Ready stamps the time before Apply, so a throwing effect still uses up its
                // cooldown.
                if (onMe && Ready(gem, variant, myActor, cd)) {
                    SunCaps.RelicFiring++;
                    try { Apply(me, gem); fired = true; }
                    catch (Exception e) { Plugin.Log.LogWarning($"Relic {gem} failed: {e.Message}"); }
                    finally { SunCaps.RelicFiring--; }
                    if (fired && BloodMoon.Active) Net.Veil(ModConfig.RelicVeil.Value);
                }
                if (otherActor != 0 && Ready(gem, variant, otherActor, cd)) {
                    Net.RelicShare(otherActor, gem);
                    shared = true;
                    Plugin.Log.LogInfo($"Our {GemName(gem)} fired on {other.characterName}.");
                }
                // Petrify is paid only when the relic applied on us; a share alone just pulses the
                // HUD.
                if (fired) Glass(me, gem);
                else if (shared) Hud.Pulse(gem);
                if (fired || shared) RunReport.RelicFired();
            }
        }

        /// <summary>
        /// Checks and stamps in one step; a false result leaves the old time untouched.
        /// </summary>
        static bool Ready(RelicGem gem, RelicTrigger variant, int actor, float cooldown) {
            var key = (gem, variant, actor);
            if (instance.lastTrigger.TryGetValue(key, out var t) && Time.time - t < cooldown) return false;
            instance.lastTrigger[key] = Time.time;
            return true;
        }

        /// <summary>
        /// A completed gem costs no petrify.
        /// </summary>
        static void Glass(Character me, RelicGem gem) {
            int g = RunState.IsComplete(gem) ? 0 : Badges.GlassFor(ModConfig.GlassPerTrigger.Value, firingItem, firingKind);
            if (g > 0) me.refs.afflictions.AddPetrify(g);
            Hud.Pulse(gem);
        }

        /// <summary>
        /// Uses the amulet's own components when its prefab has them; otherwise each gem falls back
        /// to a fixed effect.
        /// </summary>
        static void Apply(Character me, RelicGem gem) {
            var aff = me.refs.afflictions;
            var amulet = Amulet(gem);
            switch (gem) {
                case RelicGem.Tenacity: {
                    var before = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
                    var heatBefore = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot);
                    float secs = 5f;
                    // Copies the gem's healing and invincibility afflictions. The logged duration
                    // comes from its invincibility time, or 5 s in the fallback.
                    if (amulet?.GetComponent<Peak.Action_HealingGem>() is { } healer) {
                        aff.AddAffliction(Copy(healer.healingAffliction), false);
                        aff.AddAffliction(Copy(healer.invincibilityAffliction), false);
                        secs = healer.invincibilityAffliction.totalTime;
                    } else {
                        aff.AddAffliction(new Affliction_Invincibility { totalTime = 5f, isFromAmulet = true }, false);
                    }
                    var sun = Suns.Current;
                    Plugin.Log.LogInfo($"Tenacity fired: injury {before:0.00}->{aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury):0.00}, heat {heatBefore:0.00}->{aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot):0.00}, invincible {secs:0.#}s (now {me.data.isInvincible}), sun {(sun.HasValue ? Suns.ColorName(sun.Value) : "none")}.");
                }
                    break;
                case RelicGem.Initiative:
                    // Fallback: an upward force of 400.
                    if (amulet?.GetComponent<Peak.Action_SuperJumpAmulet>() is { } jump && jump.affliction != null)
                        aff.AddAffliction(Copy(jump.affliction), false);
                    else me.AddForce(Vector3.up * 400f, 1f, 1f);
                    break;
                case RelicGem.Ambition:
                    // Fallback: 8 s of infinite stamina, topped up rather than added twice.
                    var radiate = amulet?.GetComponents<Action_ApplyAffliction>()
                        .FirstOrDefault(a => a.affliction is Peak.Afflictions.Affliction_RadiateInfiniteStam);
                    if (radiate != null) aff.AddAffliction(Copy(radiate.affliction), false);
                    else GiveInfiniteStamina(me, 8f);
                    break;
                case RelicGem.Generosity: break; // acts on item pickup, not on use
            }
        }

        /// Shallow clone with its timer reset, so an amulet's own affliction asset is never
        /// run down by a relic.
        internal static T Copy<T>(T affliction) where T : Affliction {
            // Clone is object.MemberwiseClone found by reflection, so fields that reference
            // objects still point to the same ones as the asset.
            var to = (T)Clone.Invoke(affliction, null);
            to.timeElapsed = 0f;
            return to;
        }

        /// Whether a granted item matches the bound Generosity card; pays its glass when it does.
        internal static bool Generosity(Item granted) {
            // Food and Healing map to their tests; every other bound trigger uses the movement
            // test.
            if (!ModConfig.Relics.Value || !RunState.Relics.TryGetValue(RelicGem.Generosity, out var t)) return false;
            bool match = t switch {
                RelicTrigger.Food => IsFood(granted),
                RelicTrigger.Healing => IsHealing(granted),
                _ => IsMovementItem(granted),
            };
            var me = Character.localCharacter;
            if (!match || me == null) return false;
            Glass(me, RelicGem.Generosity);
            return true;
        }

        /// Tops an existing infinite stamina up to at least the given time instead of
        /// adding a second one.
        internal static void GiveInfiniteStamina(Character me, float seconds) {
            var aff = me.refs.afflictions;
            // Example: 10 s total with 7 s elapsed leaves 3 s; asking for 8 resets it to 0 of 8.
            // With 9 s left, nothing changes.
            if (aff.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out var existing)) {
                float left = existing.totalTime - existing.timeElapsed;
                if (left < seconds) { existing.timeElapsed = 0f; existing.totalTime = seconds; }
            } else aff.AddAffliction(new Peak.Afflictions.Affliction_InfiniteStamina(seconds), false);
        }
        /// <summary>
        /// Last fire time per gem, trigger and target actor, written only by Ready.
        /// </summary>
        readonly Dictionary<(RelicGem, RelicTrigger, int), float> lastTrigger = new();
        /// <summary>
        /// Guids Explain has already logged; never cleared.
        /// </summary>
        readonly HashSet<Guid> logged = new();

        /// <summary>
        /// One card per gem and trigger. Get, Teaches, the offer screens and QueueRandom all read
        /// from this list.
        /// </summary>
        public static readonly List<RelicDef> All = new List<RelicDef> {
            R(RelicGem.Tenacity, RelicTrigger.Food, "Gourmet Shield", "Eating any food heals you and\nmakes you invincible."),
            R(RelicGem.Tenacity, RelicTrigger.Healing, "Medic Shield", "Using any healing item heals you\nmore and makes you invincible."),
            R(RelicGem.Tenacity, RelicTrigger.Movement, "Kinetic Shield", "Using a tool heals you\nand makes you invincible."),
            R(RelicGem.Initiative, RelicTrigger.Food, "Sugar Launch", "Eating any food launches you and\nnearby scouts into a super jump."),
            R(RelicGem.Initiative, RelicTrigger.Healing, "Purge Rocket", "Using any healing item launches\nyou and nearby scouts skyward."),
            R(RelicGem.Initiative, RelicTrigger.Movement, "Overdrive Leap", "Using a tool launches\nyou and nearby scouts skyward."),
            R(RelicGem.Generosity, RelicTrigger.Food, "Second Helping", "Take food from a crate\nand you may take another card."),
            R(RelicGem.Generosity, RelicTrigger.Healing, "Spare Supplies", "Take a healing item from a crate\nand you may take another card."),
            R(RelicGem.Generosity, RelicTrigger.Movement, "Twin Gear", "Take a tool from a crate\nand you may take another card."),
            R(RelicGem.Ambition, RelicTrigger.Food, "Glucose Engine", "Eating any food radiates\ninfinite stamina around you."),
            R(RelicGem.Ambition, RelicTrigger.Healing, "Adrenaline Rush", "Using any healing item radiates\ninfinite stamina around you."),
            R(RelicGem.Ambition, RelicTrigger.Movement, "Momentum Flow", "Using a tool radiates\ninfinite stamina around you."),
        };

        /// <summary>
        /// Start of a continuous flat-ground stretch for the fresh pickup, or -1 when not counting.
        /// </summary>
        static float pickupFlatSince = -1f;
        /// <summary>
        /// End of the post-knockout grace window.
        /// </summary>
        static float downUntil = -999f;
        /// <summary>
        /// Unread colours from the last scan, in pocket order.
        /// </summary>
        static readonly List<RelicGem> unread = new();
        /// <summary>
        /// Guids of amulets already opened in on-pickup mode, pruned to those still carried.
        /// </summary>
        static readonly HashSet<Guid> pickupOpened = new();
        /// <summary>
        /// Shared offers from other players, each acknowledged once.
        /// </summary>
        static readonly Queue<RelicGem> sharedOffers = new();
        /// <summary>
        /// Start of flat ground for queued offers, or -1.
        /// </summary>
        static float offerFlatSince = -1f;
        /// <summary>
        /// Time of the last death edge, matched against riteDeathAt.
        /// </summary>
        static float deathAt = -999f;
        /// <summary>
        /// Time of the last skull rite.
        /// </summary>
        static float riteDeathAt = -999f;
        /// <summary>
        /// Random offers waiting for flat ground, each with its screen title and subtitle.
        /// </summary>
        static readonly Queue<(RelicDef Def, string Title, string Subtitle)> randomOffers = new();

        /// Amulets already bound, by guid.
        static readonly HashSet<Guid> boundAmulets = new();
        /// <summary>
        /// Time of the last rite broadcast, for the 5 s throttle.
        /// </summary>
        static float lastRite = -999f;
        /// <summary>
        /// Kind string passed with the firing item to Badges.GlassFor.
        /// </summary>
        static string firingKind = "";

        /// <summary>
        /// Looked up once and invoked by Copy.
        /// </summary>
        static readonly System.Reflection.MethodInfo Clone
            = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
    }
}
