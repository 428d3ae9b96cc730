/*
 * Picks one climber per room to be offered a guaranteed fusion, and weights crates toward
 * ingredients that nearly-finished recipes still lack. Install must run first, since it creates
 * the only component whose Update drives the rest. Once a second each client publishes its score,
 * and the master client runs Choose, which writes a chosen actor number into the room. Each frame
 * the chosen client's Offer opens the screen. Accepting sets the fused flag, which halts both
 * sides; passing appends the actor to the declined list and clears the choice, so the master picks
 * again.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace PeakRoguelike
{
    // "Luck": once a climber has cleared biome 3 and the squad still has no fusion, the master client picks ONE climber
    // (highest score first, anyone who passed is skipped) and that climber is offered the last piece of a recipe they
    // nearly have, else a whole fusion that fits their pockets. Passing hands the offer on to the next climber.
    // What was decided lives in the ROOM, so a rejoiner sees the squad's decision, not a cached one of their own.
    // The other half: every crate pulls the one ingredient a nearly-finished recipe still misses.
    internal class Luck : Photon.Pun.MonoBehaviourPunCallbacks
    {
        private const string FusedKey = "prl.fz";       // room property: "a squad fusion is in this room"
        private const string ChosenKey = "prl.fg";      // room property: ActorNumber owed the guaranteed fusion
        private const string DeclinedKey = "prl.fd";    // room property: ",actor,actor," - those that passed on the guaranteed fusion
        private const string KilnKey = "prl.kc";        // player property: cleared biome 3
        private const string ScoreKey = "prl.fs";       // player property: ~ how close to a squad fusion I am
        // holds the fusion being offered, rolled ONCE (so it cannot change while the screen is open)
        private static Luck instance;
        /// <summary>
        /// Set only by the reopen callback handed to SavedPicks. Offer reopens a saved offer only
        /// while this is true, then clears it.
        /// </summary>
        private static bool reopen;
        /// <summary>
        /// Caches FittingFusion's roll so repeated showings reuse it. Reset clears it, and
        /// RestoreSaved may replace it from saved data.
        /// </summary>
        private static Recipe held;
        /// <summary>
        /// Time at which Publish and Choose next run, kept one second apart.
        /// </summary>
        private float nextTick;
        private float retryAt;          // don't re-roll every second while blocked
        /// <summary>
        /// Time the local character was first seen on flat ground in the current unbroken streak;
        /// -1 means no streak is running.
        /// </summary>
        private float flatSince = -1f;
        /// <summary>
        /// Publish skips the network write while the score equals this; Reset puts it back to -1.
        /// </summary>
        private int lastScore = -1;
        // the offer was put aside for later
        internal static bool Saved { get; private set; }

        /// <summary>
        /// The object is hidden and survives scene loads, so Update keeps ticking between levels;
        /// instance lets the static Reset reach the per-object timers.
        /// </summary>
        internal static void Install()
        {
            var go = new GameObject("PEAK Roguelike - Luck");
            DontDestroyOnLoad(go); go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<Luck>();
        }

        /// <summary>
        /// With room false only local state is cleared. Otherwise the own player's keys are also
        /// removed, and on the master the three room keys too, so Choose can start over; assigning
        /// null removes a Photon custom property.
        /// </summary>
        internal static void Reset(bool room = true)
        {
            Saved = reopen = false; held = null;
            // retryAt of zero lets Offer try again immediately instead of waiting out an old
            // delay.
            if (instance != null) { instance.lastScore = -1; instance.retryAt = 0f; }
            if (!room || !PhotonNetwork.InRoom) return;
            try
            {
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [KilnKey] = null, [ScoreKey] = null });
                if (PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
                { [FusedKey] = null, [ChosenKey] = null, [DeclinedKey] = null });
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Luck: couldn't reset: " + e.Message); }
        }

        internal static bool Late
        {
            // Any exception, such as the map not being ready, reads as early.
            get { try { var m = MapHandler.Instance; return m != null && m.currentSegment >= ModConfig.LuckLateFrom.Value; } catch { return false; } }
        }
        internal static float StatueIngredientChance
            => Late ? ModConfig.LuckStatueIngredientLate.Value : ModConfig.StatueIngredientChance.Value;
        /// <summary>
        /// Clamped to at least 1, so multiplying a crate weight by it never lowers that weight.
        /// </summary>
        private static float Pull => Mathf.Max(1f, Late ? ModConfig.LuckPullLate.Value : ModConfig.LuckPullEarly.Value);

        // the single crate ingredient each unlocked recipe still misses once my pockets hold all of its tree pieces
        private static List<Ingredient> Wanted()
        {
            var want = new List<Ingredient>();
            var me = Player.localPlayer;
            if (me == null || !ModConfig.Fusion.Value) return want;
            // The temporary full slot counts as a pocket here, unlike in FittingFusion.
            var pockets = me.itemSlots.Append(me.tempFullSlot).Where(s => s != null && !s.IsEmpty() && s.prefab != null).ToList();
            foreach (var r in Fusion.Recipes)
            {
                if (!r.Unlocked()) continue;
                var mine = r.Ingredients.Where(i => i.FromTree).ToList();
                // A recipe qualifies only if it has tree pieces and each matches some ready pocket
                // item (SlotReady on that slot when set, else Ready). Each piece is checked on its
                // own, so one slot can satisfy two pieces.
                if (mine.Count == 0 || !mine.All(i => pockets.Any(s => i.Match(s.prefab) && (i.SlotReady == null ? i.Ready() : i.SlotReady(s)))))
                    continue;
                var crate = r.Ingredients.Where(i => !i.FromTree && !pockets.Any(s => i.Match(s.prefab))).ToList();
                // Only exactly one missing crate ingredient counts; a recipe missing none or two
                // adds nothing.
                if (crate.Count == 1) want.Add(crate[0]);
            }
            return want;
        }
        /// <summary>
        /// Matching pool weights are multiplied by Pull; e.g. weight 7 with Pull 2.5 gives
        /// RoundToInt(17.5) = 18. With no match, the gift item is added at even × 10 × 0.25 × Pull,
        /// so even 4 and Pull 2 gives 20.
        /// </summary>
        internal static void PullIngredients(Dictionary<ushort, int> pool, int even)
        {
            var want = Wanted();
            if (want.Count == 0) return;
            float f = Pull;
            var names = new List<string>();
            foreach (var i in want)
            {
                bool hit = false;
                // Keys are copied first because weights are reassigned inside the loop, and a
                // dictionary must not change while its keys are enumerated.
                foreach (ushort id in pool.Keys.ToList())
                {
                    if (Items.TryGet(id, out var it) && i.Match(it)) { pool[id] = Mathf.Max(1, Mathf.RoundToInt(pool[id] * f)); hit = true; }
                }
                if (!hit && i.Gift != null && Items.Find(i.Gift) is Item g && !Items.IsEarnedOnly(g))
                {
                    pool[g.itemID] = Mathf.Max(1, Mathf.RoundToInt(even * 10f * 0.25f * f));
                    hit = true;
                }
                if (hit) names.Add(i.Name);
            }
            if (names.Count > 0) Plugin.Log.LogInfo($"Luck: crate pulls {string.Join(", ", names)} x{f:0.#}.");
        }

        // the unlocked fusion my pockets already hold the most of (ingredients plus tree pieces), ties broken at random
        internal static Recipe FittingFusion()
        {
            // Only recipes whose result resolves to a real item can be offered whole.
            var list = Fusion.Recipes.Where(r => r.Result != null && r.Unlocked() && Items.Find(r.Result) != null).ToList();
            if (list.Count == 0) return null;
            var me = Player.localPlayer;
            var pockets = me == null ? new List<Item>()
                : me.itemSlots.Where(s => s != null && !s.IsEmpty() && s.prefab != null).Select(s => s.prefab).ToList();
            // Counts ingredients matched by any pocket item plus trees any pocket item classifies
            // as; e.g. two of three ingredients held and one tree gives 3.
            int InHand(Recipe r) => r.Ingredients.Count(i => pockets.Any(i.Match))
                + r.Trees.Count(t => pockets.Any(it => Trees.Classify(it) == t));
            int best = list.Max(InHand);
            // Random ordering breaks ties among the best-scoring recipes.
            return list.Where(r => InHand(r) == best).OrderBy(_ => Random.value).First();
        }

        internal static void MarkFused(string what)
        {
            // Only the first mark is written; later calls return early once the key is present.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(FusedKey)) return;
            try { PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [FusedKey] = 1 }); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Luck: couldn't mark a fusion: " + e.Message); }
            Plugin.Log.LogInfo("Luck: the squad has its first fusion (" + what + ").");
        }

        internal static void BiomeCleared(int biome)
        {
            // Only clearing biome 3 sets the flag, and Choose starts once any player carries it.
            if (biome != 3 || !PhotonNetwork.InRoom) return;
            try { PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [KilnKey] = 1 }); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Luck: couldn't share the campfire: " + e.Message); }
            Plugin.Log.LogInfo("Luck: reached the campfire before the Kiln.");
        }

        /// <summary>
        /// Returns null both outside a room and for a missing key, so callers treat the two alike.
        /// </summary>
        private static object Room(string key)
            => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// Adds 1000 if a recipe lacks a single piece, from the blessing or a crate, then adds
        /// every tree level; e.g. levels 2 and 3 with a missing piece give 1005.
        /// </summary>
        private static int Score()
            => (Blessing.MissingIngredient().HasValue || Wanted().Count > 0 ? 1000 : 0) + Trees.All.Keys.Sum(t => RunState.Level(t));

        private void Update()
        {
            // Each gate clears nothing, so everything resumes where it was once the conditions
            // hold again.
            if (!PhotonNetwork.InRoom || !MapHandler.Exists || !ModConfig.LuckGuarantee.Value || !ModConfig.Fusion.Value) return;
            if (Time.time >= nextTick)
            {
                nextTick = Time.time + 1f;
                Publish();
                if (PhotonNetwork.IsMasterClient) Choose();
            }
            // Offer runs every frame so the flat-ground timing stays accurate between ticks.
            Offer();
        }

        private void Publish()
        {
            int score = Score();
            if (score == lastScore) return;
            lastScore = score;
            try { PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [ScoreKey] = score }); }
            catch { }
        }

        // master only: once anyone cleared biome 3 and the squad has no fusion, pick who is offered one
        private static void Choose()
        {
            // Stops once fused or while any int is chosen, including the -1 stored when everyone
            // passed, so no further picks happen until Decline or Reset clears it.
            if (Room(FusedKey) != null || Room(ChosenKey) is int) return;
            var players = PhotonNetwork.PlayerList;
            if (!players.Any(p => p.CustomProperties.ContainsKey(KilnKey))) return;
            // The list reads like ",3,7,", so searching for ",7," matches whole numbers only and
            // never the 7 inside 17.
            string declined = Room(DeclinedKey) as string ?? ",";
            // Highest published score wins; a missing or non-int score counts as 0, and equal
            // scores are ordered at random.
            var pick = players.Where(p => !declined.Contains("," + p.ActorNumber + ","))
                .OrderByDescending(p => p.CustomProperties.TryGetValue(ScoreKey, out var v) && v is int n ? n : 0)
                .ThenBy(_ => Random.value)
                .FirstOrDefault();
            int actor = pick?.ActorNumber ?? -1;
            try { PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [ChosenKey] = actor }); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Luck: couldn't choose: " + e.Message); return; }
            Plugin.Log.LogInfo(actor < 0 ? "Luck: everyone left the guaranteed fusion."
                : "Luck: no fusion in the squad - " + pick.NickName + " is offered one.");
        }

        internal static bool RestoreSaved(string data)
        {
            // Restores only for the chosen local player while the squad has no fusion. If the
            // saved data names no recipe, the cached one is kept.
            if (Room(FusedKey) != null || !(Room(ChosenKey) is int chosen) || !Kit.IsMe(chosen)) return false;
            held = Fusion.Get(data) ?? held;
            Saved = true;
            SavedPicks.Save("luck", "The Mountain Provides", () => reopen = true, () => Saved, held?.Id ?? "");
            return true;
        }

        // a rejoiner with a new actor number keeps having passed, if an earlier number of theirs had
        internal static void Remap()
        {
            // If any earlier actor number in the list belongs to this player by Kit.IsMe, the
            // current number is appended so Choose keeps skipping them.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null) return;
            string declined = Room(DeclinedKey) as string ?? ",";
            if (declined.Contains("," + PhotonNetwork.LocalPlayer.ActorNumber + ",")) return;
            bool passedBefore = declined.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Any(s => int.TryParse(s, out var n) && n != PhotonNetwork.LocalPlayer.ActorNumber && Kit.IsMe(n));
            if (!passedBefore) return;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [DeclinedKey] = declined + PhotonNetwork.LocalPlayer.ActorNumber + "," });
            Plugin.Log.LogInfo("Luck: we left the guaranteed fusion before - still left.");
        }

        private void Offer()
        {
            // Any client that is not the current pick drops its saved state.
            if (Room(FusedKey) != null || !(Room(ChosenKey) is int chosen) || !Kit.IsMe(chosen)) { Saved = false; return; }
            var c = Character.localCharacter;
            if (Saved)
            {
                // A saved offer reopens only on request and only while the character is alive,
                // conscious, and no other screen is open.
                if (!reopen || c == null || c.data.dead || c.data.passedOut || ChoiceScreen.IsOpen) return;
                reopen = false; Saved = false;
            }
            else
            {
                // A fresh offer needs one second of unbroken flat ground; any failing frame
                // restarts the count.
                if (c == null || ChoiceScreen.IsOpen || Time.time < retryAt || !Xp.OnFlatGround(c)) { flatSince = -1f; return; }
                if (flatSince < 0f) flatSince = Time.time;
                if (Time.time - flatSince < 1f) return;
                flatSince = -1f;
            }
            var missing = Blessing.MissingIngredient();
            // A nearly-finished recipe comes first, then the cached roll, and only then a new
            // FittingFusion, which is cached in held.
            Recipe recipe = missing?.Item1 ?? held ?? (held = FittingFusion());
            // With nothing to offer, the next try waits 30 seconds.
            if (recipe == null) { retryAt = Time.time + 30f; return; }
            // A gift exists only when the missing piece names an item that resolves; otherwise the
            // card offers that recipe's whole fusion.
            Item gift = missing.HasValue ? Items.Find(missing.Value.Item2.Gift) : null;
            CardSpec card;
            if (gift != null)
            {
                card = ItemPerkInfo.From(gift).ToCard();
                card.Title = Items.DisplayName(gift);
                card.Tag = "Gift";
                card.TagColor = Trees.Gold;
                card.Body = "The last piece of the\n" + recipe.Name + ".";
            }
            else card = Fusion.ItemCard(recipe, "The mountain's gift");
            var screen = new ScreenSpec
            {
                Title = "THE MOUNTAIN PROVIDES",
                Subtitle = recipe.Name,
                Confirm = "ACCEPT",
                Cards = new List<CardSpec> { card },
                StillValid = () => { var me = Character.localCharacter; return me != null && !me.data.dead && !me.data.passedOut; },
                OnConfirm = _ =>
                {
                    // Setting the room flag ends Choose and Offer on every client once they next
                    // read it.
                    MarkFused("guaranteed");
                    Hud.PickChime();
                    if (gift != null)
                    {
                        Xp.ExpectCrateItem(gift);
                        GameUtils.instance.InstantiateAndGrab(gift, Character.localCharacter, 0);
                        Hud.Banner("THE MOUNTAIN GIVES", missing.Value.Item2.Name, Trees.Gold, "");
                    }
                    else
                    {
                        Fusion.Give(recipe);
                        Hud.Banner("THE MOUNTAIN GIVES", recipe.Name, ChoiceScreen.FusionGlow, "");
                    }
                    Plugin.Log.LogInfo("Luck: took the guaranteed " + (gift != null ? missing.Value.Item2.Name + " for the " : "") + recipe.Name + ".");
                },
                OnBack = () =>
                {
                    // Putting the offer aside registers it with SavedPicks, whose reopen callback
                    // lets Offer show it again.
                    Saved = true;
                    SavedPicks.Save("luck", "The Mountain Provides", () => reopen = true, () => Saved, recipe.Id);
                },
                OnSkip = Decline,
                SkipName = recipe.Name,
                OnCancelled = () => retryAt = Time.time + 20f,
            };
            if (!ChoiceScreen.Show(screen)) retryAt = Time.time + 5f;
        }

        private static void Decline()
        {
            // The own actor is appended and the choice cleared in one write, so the master's next
            // Choose picks someone not yet listed.
            string declined = (Room(DeclinedKey) as string ?? ",") + PhotonNetwork.LocalPlayer.ActorNumber + ",";
            try { PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [DeclinedKey] = declined, [ChosenKey] = null }); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Luck: couldn't pass the fusion on: " + e.Message); }
            Plugin.Log.LogInfo("Luck: left the guaranteed fusion - it passes on.");
        }
    }
}
