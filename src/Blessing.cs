using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike
{
    /// <summary>
    /// Blessings: statues, campfires and Ancient Luggage offer a pick of tree upgrades, fusions and gifts.
    /// </summary>
    internal class Blessing : MonoBehaviour
    {
        private const string Gold = "#FFC84F";

        private static Blessing instance;
        private static bool pending;
        private static float pendingAt;

        internal static void Install()
        {
            var host = new GameObject("PEAK Roguelike - Blessings");
            DontDestroyOnLoad(host);
            // The host survives scene loads and is hidden from the hierarchy and from scene
            // saving.
            host.hideFlags = HideFlags.HideAndDontSave;
            instance = host.AddComponent<Blessing>();
        }

        // Blessed statues are remembered per run, not per map visit, so they never bless twice.
        private static readonly HashSet<int> blessedStatues = new HashSet<int>();
        private static int pendingSource;

        // Revived statues hand out a badge once; remembered per run.
        private static readonly HashSet<int> revivedStatues = new HashSet<int>();

        // Salt mixed into every card deal, new each run.
        private static int runSalt = UnityEngine.Random.Range(1, int.MaxValue);

        // Blessed campfires, same idea.
        private static readonly HashSet<int> firesBlessed = new HashSet<int>();
        /// <summary>
        /// A value of -1 means the flat-ground timer isn't running.
        /// </summary>
        private static float fireFlat = -1f;

        internal static void Capture(KitData k)
        {
            k.Statues.AddRange(blessedStatues);
            k.Revived.AddRange(revivedStatues);
            k.Fires.AddRange(firesBlessed);
            k.LuckyFrom = luckyFrom;
            k.DarkTaken = darkTaken;
            k.RunSalt = runSalt;
        }

        internal static void Restore(KitData k)
        {
            blessedStatues.Clear();
            blessedStatues.UnionWith(k.Statues);
            revivedStatues.Clear();
            revivedStatues.UnionWith(k.Revived);
            firesBlessed.Clear();
            firesBlessed.UnionWith(k.Fires);
            luckyFrom = k.LuckyFrom;
            darkTaken = k.DarkTaken;
            // A dark pick saved for later isn't carried over, so after a restore DarkTick can show
            // the offer again.
            darkLater = false;
            // A zero salt means none was saved. Range(1, ...) never yields zero, so the current
            // salt is kept.
            if (k.RunSalt != 0) runSalt = k.RunSalt;
            pending = false;
        }

        internal static bool SaveFire(int id)
        {
            // Marking the fire first keeps CampfireTick from offering it again while the pick
            // waits.
            firesBlessed.Add(id);
            SavedPicks.Save("fire:" + id, "Campfire blessing", () => OfferFire(id, null));
            return true;
        }

        internal static bool SaveStatue(int source)
        {
            SavedPicks.Save("statue:" + source, "Statue blessing", () => OfferStatue(source));
            return true;
        }

        // Only the player the dark offer went to can save it for later, and the saved pick
        // stays ready only while the offer is still theirs.
        internal static bool SaveDark()
        {
            if (!OfferedToMe) return false;
            darkLater = true;
            SavedPicks.Save("dark", "The statue's dark gift", () =>
            {
                // Clear first, so backing out again re-saves it.
                darkLater = false;
                ShowDark();
            }, () => OfferedToMe);
            return true;
        }

        internal static void Reset(bool room = true)
        {
            blessedStatues.Clear();
            revivedStatues.Clear();
            firesBlessed.Clear();
            luckyFrom = 0;
            pending = false;
            darkTaken = darkLater = false;
            darkFlat = -1f;
            // Clear the room's dark offer so the new run can roll it again.
            if (room && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
            {
                try
                {
                    PhotonNetwork.CurrentRoom.SetCustomProperties(
                        new ExitGames.Client.Photon.Hashtable { [DarkKey] = null });
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't reset the statue's dark offer: " + e.Message);
                }
            }
            // Range's upper bound is exclusive, so the salt is 1 to int.MaxValue - 1 and never 0.
            runSalt = UnityEngine.Random.Range(1, int.MaxValue);
        }

        // Every deal is seeded from the run salt, the offer's source and the local actor, and
        // the global random state is put back afterwards.
        private static T Seeded<T>(int source, Func<T> build)
        {
            // The actor is part of the seed, so two players at the same statue get different
            // deals.
            int actor = Kit.SeedActor;
            // The global random state is put back afterwards, so other game randomness isn't
            // shifted by the deal.
            var before = UnityEngine.Random.state;
            // The multipliers spread salt, source and actor apart, so with the same run state a
            // source always deals the same cards, and a saved or re-shown offer brings them back
            // unchanged. The sum wraps rather than throwing in C#'s default unchecked context.
            // Example: salt 5, source 10, actor 2 gives 155 + 3970 + 15838 = 19963.
            UnityEngine.Random.InitState(runSalt * 31 + source * 397 + actor * 7919);
            try { return build(); }
            finally { UnityEngine.Random.state = before; }
        }

        public static bool On => ModConfig.Blessings.Value && ModConfig.Leveling.Value;

        internal static void FromStatue(int statueViewId, bool revive = false)
        {
            if (revive)
            {
                // A revived statue gives no blessing, only a random badge when badge relics are on.
                if (ModConfig.BadgeRelics.Value && revivedStatues.Add(statueViewId)) Badges.GiveRandom();
                return;
            }
            // The statue is recorded only after On passes, so a statue met while blessings are off
            // can still bless later. A repeat Add returns false.
            if (!On || !blessedStatues.Add(statueViewId)) return;
            // Offset so its deal can't share a source with a crate's view id.
            pendingSource = statueViewId + 1000003;
            Hud.Banner("", "The statue blesses you", Trees.Gold);
            pending = true;
            // The offer waits 1.5 seconds after the banner.
            pendingAt = Time.time + 1.5f;
        }

        // Campfires level a tree by one, statues and crates by two.
        private static int Step => building == Source.Campfire ? 1 : 2;

        // Campfire blessings: standing on flat ground near a lit biome campfire offers a
        // blessing deal, once per fire.

        private static Campfire litNear;
        private static float fireRetry;
        private static float fireScan;
        private static Blessing.Source building;

        // A fire's view id, or its instance id when it has none.
        private static int FireId(Campfire f)
        {
            var pv = f.GetComponent<PhotonView>();
            // A ViewID of 0 or less is treated as no network id. Instance ids are local to each
            // client.
            return pv != null && pv.ViewID > 0 ? pv.ViewID : f.GetInstanceID();
        }

        // No campfire blessing at the filler fires in the gaps between the biomes.
        private static readonly HashSet<int> firesSkipped = new HashSet<int>();

        private static bool IsPeakFire(Campfire f)
        {
            var map = Zorro.Core.Singleton<MapHandler>.Instance;
            // Without a MapHandler every fire counts as a biome fire.
            if (map == null) return true;
            foreach (var segment in map.segments)
                if (segment.segmentCampfire != null && f.transform.IsChildOf(segment.segmentCampfire.transform))
                    return true;
            // Add is false for a fire already logged, so the message appears once per fire.
            if (firesSkipped.Add(FireId(f)))
                Plugin.Log.LogInfo("Campfire blessing: '" + f.name + "' isn't at the top of a biome - no blessing.");
            return false;
        }

        // The source of the deal being built; luckyFrom is the offer that won a campfire's lucky fusion.
        private static int dealing;
        private static int luckyFrom;

        private static void CampfireTick()
        {
            if (!On || VoidRun.Active || ChoiceScreen.IsOpen || Time.time < fireRetry) return;
            var me = Character.localCharacter;
            if (me == null || me.data.dead || me.data.passedOut) { fireFlat = -1f; return; }

            // Scan for lit fires once a second, not every frame.
            if (Time.time >= fireScan)
            {
                // litNear is kept between scans. Whether the fire is still lit is checked again
                // only through stillValid once the offer is open.
                fireScan = Time.time + 1f;
                // Takes the first match in unsorted order, which is not necessarily the nearest
                // fire. The fire must be within 6.25 units of the player's centre.
                litNear = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None).FirstOrDefault(f => f != null
                    && f.state == Campfire.FireState.Lit
                    && !firesBlessed.Contains(FireId(f))
                    && Vector3.Distance(f.transform.position, me.Center) <= 6.25f
                    && IsPeakFire(f));
            }
            if (litNear == null || !Xp.OnFlatGround(me)) { fireFlat = -1f; return; }

            // The player must stay near the fire on flat ground for a full second. Any break in
            // the checks above resets the timer.
            if (fireFlat < 0f) fireFlat = Time.time;
            if (Time.time - fireFlat < 1f) return;
            fireFlat = -1f;

            var fire = litNear;
            int fid = FireId(fire);
            // The offer closes if the fire goes out or is destroyed.
            bool ok = OfferFire(fid, () => fire != null && fire.state == Campfire.FireState.Lit);
            // If the screen couldn't open, the next try waits two seconds.
            if (!ok) { fireRetry = Time.time + 2f; return; }
            Plugin.Log.LogInfo("Campfire blessing shown.");
        }

        private static bool OfferFire(int id, Func<bool> stillValid)
        {
            return Show("Campfire", id + 2000003,
                () => { firesBlessed.Add(id); },
                () =>
                {
                    // Decided for later: the saved pick reopens this offer.
                    firesBlessed.Add(id);
                    SavedPicks.Save("fire:" + id, "Campfire blessing", () => OfferFire(id, null));
                }, stillValid, Source.Campfire,
                () =>
                {
                    // Skipped: this fire won't ask again.
                    firesBlessed.Add(id);
                    Plugin.Log.LogInfo("Campfire blessing skipped.");
                });
        }

        private void Update()
        {
            // While Kit.Holding is set, no offer is ticked or shown and all timers stay as they
            // are.
            if (Kit.Holding) return;

            // A failing dark offer is dropped rather than retried every frame.
            try { DarkTick(); }
            catch (Exception e) { darkTaken = true; Plugin.Log.LogError("Revive dark offer failed: " + e); }

            try { CampfireTick(); }
            // Back off so a broken deal doesn't fail every frame.
            catch (Exception e) { fireRetry = Time.time + 30f; Plugin.Log.LogError("Campfire blessing failed: " + e); }

            // The offer waits out the delay and any open choice screen. It stays pending while the
            // player is dead or passed out.
            if (!pending || Time.time < pendingAt || ChoiceScreen.IsOpen) return;
            var me = Character.localCharacter;
            if (me == null || me.data.dead || me.data.passedOut) return;

            // Cleared before OfferStatue, because a badge pick that can't open sets pending again
            // to retry.
            pending = false;
            OfferStatue(pendingSource);
        }

        // With badge relics on, statues offer a badge pick instead of the card deal.
        private static void OfferStatue(int source)
        {
            void Skipped() { Plugin.Log.LogInfo("Statue blessing skipped."); }
            var id = source;
            if (ModConfig.BadgeRelics.Value)
            {
                if (!Badges.OfferPick("Blessing statue", id, () => { },
                    () => Blessing.SaveStatue(id), Skipped))
                {
                    // No badge pick could open now: try again later while badges are left.
                    if (Badges.AnyLeft) { pending = true; pendingSource = id; pendingAt = Time.time + 8f; }
                    else Hud.Toast("The statue is silent", Trees.Gold);
                }
                return;
            }
            Show("Revive statue", id, () => { }, () => Blessing.SaveStatue(id), null, Source.Statue, Skipped);
        }

        // Dev: give the statue's pick menu without killing anyone.
        internal static void DevBless()
        {
            if (ChoiceScreen.IsOpen) return;
            Show("Dev blessing", UnityEngine.Random.Range(1, int.MaxValue),
                 () => { }, () => { }, null, Source.Statue);
        }

        // Ancient Luggage: the gold locked crates around the map. The pick screen opens before
        // the crate does; taking a card opens it, deciding later leaves it shut.

        // Returns true when a blessing offer replaced the luggage's own opening.
        internal static bool TryCrate(Luggage luggage, PerkLuggage perk, Character interactor)
        {
            if (!On || !IsAncient(luggage)) return false;
            string where = "Ancient Luggage";
            Vector3 origin = interactor != null ? interactor.Center : luggage.Center();
            // Any exception from GetName is swallowed, and the fallback name is kept along with an
            // empty one.
            try { if (!string.IsNullOrEmpty(luggage.GetName())) where = luggage.GetName(); } catch { }
            void Skipped() { perk.ReleaseLock(); }
            bool shown = Show(where, luggage.photonView != null ? luggage.photonView.ViewID : luggage.GetInstanceID(),
                () =>
                {
                    // The opener takes the crate's curse.
                    LuggagePatches.TakeCurse(luggage, interactor);
                    // Sent to all, so every client opens the crate.
                    luggage.photonView.RPC("RPC_PerkOpen", RpcTarget.All);
                    perk.ReleaseLock();
                    GlobalEvents.TriggerLuggageOpened(luggage, interactor);
                },
                Skipped, () => luggage != null && !luggage.IsOpen && LuggagePatches.StillHere(origin), Source.Ancient, null);
            // TryCrate still returns true, so the crate's own opening is bypassed even when no
            // screen opened. Only the lock is released.
            if (!shown) perk.ReleaseLock();
            return true;
        }

        internal static bool IsAncient(Luggage luggage) =>
            (luggage.displayName ?? "").ToLowerInvariant().Contains("ancient");

        private enum Source { Statue, Ancient, Campfire }

        // A random unlocked fusion whose result isn't already carried.
        private static Recipe RandomFusion()
        {
            var player = Player.localPlayer;
            var carried = player == null ? new HashSet<ushort>()
                : new HashSet<ushort>(player.itemSlots
                    .Where(s => s != null && !s.IsEmpty() && s.prefab != null)
                    .Select(s => s.prefab.itemID));
            // With no local player nothing counts as carried. The random order uses the seeded
            // state, so the pick repeats with the deal.
            return Fusion.Recipes
                .Where(r => r.Result != null && r.Unlocked())
                .Where(r => { var x = Items.Find(r.Result); return x != null && !carried.Contains(x.itemID); })
                .OrderBy(r => UnityEngine.Random.value)
                .FirstOrDefault();
        }

        // Campfire cards that level an owned tree are marked as level-ups.
        private static CardSpec FireCard(Option option, Source from)
        {
            var card = option.Card();
            if (from == Source.Campfire && option is TreeOption tree && tree.LevelsUp) card.LevelUp = true;
            return card;
        }

        private static bool Show(string subtitle, int source, Action onTaken, Action onBack, Func<bool> stillValid,
            Source from = Source.Statue, Action onSkip = null)
        {
            // Both must be set before the deal is built, since BuildOptions, Step and the lucky
            // roll read them.
            building = from;
            dealing = source;
            List<Option> options;
            // The dev override covers exactly one deal and is cleared even if building the deal
            // throws.
            try { options = Seeded(source, BuildOptions); }
            finally { DevJackpot = null; }
            // An empty deal still runs onTaken and reports success, so a fire is marked blessed
            // and a crate goes through its opening path.
            if (options.Count == 0)
            {
                Hud.Toast(from == Source.Campfire ? "The fire is quiet" : "The statue is silent", Trees.Gold);
                onTaken();
                return true; // nothing to show, so the crate opens on its own
            }
            return ChoiceScreen.Show(new ScreenSpec
            {
                Title = "CHOOSE YOUR BLESSING",
                Subtitle = subtitle,
                Confirm = "ACCEPT",
                BackHint = "Decide later",
                Cards = options.Select(o => FireCard(o, from)).ToList(),
                // The offer only holds while the crate or fire it is about still does.
                StillValid = stillValid,
                OnConfirm = i => options[i].Take(ok =>
                {
                    // If the taken option reports failure, for example when the path screen was
                    // backed out of, the same deal is shown again. It uses the same seed, so the
                    // same cards come back.
                    if (ok) onTaken(); else Show(subtitle, source, onTaken, onBack, stillValid, from, onSkip);
                }),
                OnBack = onBack,
                OnSkip = onSkip,
                SkipName = subtitle + " blessing"
            });
        }

        private static List<Option> BuildOptions()
        {
            if (building == Source.Ancient && ModConfig.BadgeRelics.Value) return AncientOptions();
            var list = new List<Option>();
            var used = new HashSet<string>();
            var lanes = Lanes();
            var top = lanes.FirstOrDefault();

            if (top == null)
            {
                // With no owned tree that can still level, up to three new paths are offered,
                // fewer if few trees remain.
                foreach (var t in Fresh(null).Take(3))
                    list.Add(new TreeOption(t, 0, 0, 1, "New path"));
            }
            else
            {
                void Add(Lane lane, string role)
                {
                    if (lane == null || used.Contains(lane.Key)) return;
                    var o = lane.Option(role);
                    if (o == null) return;
                    used.Add(lane.Key);
                    list.Add(o);
                }

                Add(top, "Specialize");
                Add(PartnerOf(top), "Partner");
                // Takes the next owned lane that is unused and can still level.
                Add(lanes.Skip(1).FirstOrDefault(l => !used.Contains(l.Key) && l.Option("") != null), "Switch lanes");

                if (list.Count < 3)
                    foreach (var t in Fresh(null).Where(t => ClassOf(t.Id) != top.Class && used.Add("t" + t.Id))
                        .Take(3 - list.Count))
                        list.Add(new TreeOption(t, 0, 0, 1, "Switch lanes"));
            }

            // A default tuple has a null recipe, so when no fusion is available the deal falls
            // through to a synergy card.
            var fusion = ModConfig.Fusion.Value ? Fusion.Available().FirstOrDefault() : default;
            if (fusion.recipe != null) list.Add(new FusionOption(fusion.recipe, fusion.slots));
            else if (top != null)
            {
                // Synergy means an untaken tree of the top lane's class.
                var synergy = Fresh(top.Class).FirstOrDefault(t => !used.Contains("t" + t.Id));
                if (synergy != null) list.Add(new TreeOption(synergy, 0, 0, 1, "Synergy"));
            }

            // Jackpot: some of the time one card (the Specialize one, else the first) is swapped
            // for a fusion gift, a dark item, or an ingredient you're missing for a fusion.
            if (ModConfig.Fusion.Value && list.Count > 0)
            {
                // FindIndex gives -1 when there is no Specialize card; clamping it to 0 picks the
                // first card.
                int slot = Mathf.Max(0, list.FindIndex(o => o is TreeOption t && t.Role == "Specialize"));
                bool campfire = building == Source.Campfire;
                // Config values outside 0..1 are clamped, so a chance of 1.5 acts like 1.
                float give = Mathf.Clamp01(campfire ? ModConfig.LuckCampfireFusion.Value :
                                           building == Source.Ancient ? ModConfig.AncientJackpotChance.Value :
                                           ModConfig.StatueJackpotChance.Value);

                // A campfire rolls for one lucky fusion, which replaces the last card; once won,
                // only the offer that won it rolls again.
                float roll = UnityEngine.Random.value;
                Option jackpot = null;
                // A luckyFrom of 0 means no fire has won yet. Letting the winning offer roll again
                // means a re-deal of that same offer can bring back its lucky card, while every
                // other fire stays out.
                if (campfire && (luckyFrom == 0 || luckyFrom == dealing))
                {
                    if (roll < give) { var r = RandomFusion(); if (r != null) { jackpot = new GiftOption(r, true); slot = list.Count - 1; luckyFrom = dealing; } }
                    Plugin.Log.LogInfo($"Blessing (Campfire): lucky fusion roll {roll:0.000} vs {give:0.000}" + (jackpot != null ? " -> " + jackpot.Card().Title + "." : "."));
                }
                // Statues and Ancient Luggage roll for the jackpot.
                else if (!campfire && (roll < give || DevJackpot.HasValue))
                {
                    // A set DevJackpot picks the kind directly and skips the share roll, which
                    // also changes the random draws that follow.
                    bool dark = DevJackpot ?? UnityEngine.Random.value < Mathf.Clamp01(ModConfig.JackpotDarkShare.Value);
                    var recipe = Fusion.Recipes.Where(r => r.Result != null && Items.Find(r.Result) != null)
                        .OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
                    var item = DarkItems().OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
                    // If dark is chosen but no cursed item is found, the fusion gift is used
                    // instead.
                    if (dark && item != null) jackpot = new DarkOption(item);
                    else if (recipe != null) jackpot = new GiftOption(recipe);
                }

                if (jackpot != null)
                {
                    list[slot] = jackpot;
                    Plugin.Log.LogInfo($"Blessing ({building}): jackpot - {jackpot.Card().Title}.");
                }
                else if (roll >= give && roll < give + Luck.StatueIngredientChance)
                {
                    var miss = MissingIngredient();
                    if (miss != null)
                    {
                        list[slot] = new IngredientOption(miss.Value.recipe, miss.Value.ingredient);
                        Plugin.Log.LogInfo($"Blessing: {miss.Value.ingredient.Name} for the {miss.Value.recipe.Name}.");
                    }
                }
            }
            return list;
        }

        // A recipe where exactly one ingredient is a plain gift item you don't have yet,
        // and everything else is already carried (or ready from a tree). Offers that piece outright.
        internal static (Recipe recipe, Ingredient ingredient)? MissingIngredient()
        {
            var me = Player.localPlayer;
            if (me == null) return null;
            var carried = me.itemSlots.Where(s => s != null && !s.IsEmpty() && s.prefab != null)
                .Select(s => s.prefab).ToList();
            (Recipe, Ingredient)? best = null;
            int bestSize = -1;
            foreach (var recipe in Fusion.Recipes)
            {
                if (!recipe.Unlocked()) continue;
                if (recipe.Ingredients.Any(i => i.FromTree && !i.Ready())) continue; // tree ingredient not ready yet
                var missing = recipe.Ingredients.Where(i => !i.FromTree && !carried.Any(i.Match)).ToList();
                // A recipe qualifies only when exactly one non-tree ingredient is missing and that
                // ingredient has a gift item.
                if (missing.Count != 1 || missing[0].Gift == null) continue;
                if (Items.Find(missing[0].Gift) == null) continue;
                // If more than one recipe could be the answer, the bigger recipe wins.
                int size = recipe.Ingredients.Length;
                // Strictly greater, so on equal sizes the earliest recipe in Fusion.Recipes wins.
                if (size > bestSize) { bestSize = size; best = (recipe, missing[0]); }
            }
            return best;
        }

        // Owned trees that can still level, highest first, ties in random order.
        private static List<Lane> Lanes()
        {
            var owned = new List<Lane>();
            foreach (var tree in Trees.All.Values)
            {
                int level = RunState.Level(tree.Id);
                if (level >= 1) owned.Add(new Lane { Tree = tree, Level = level });
            }
            // Trees already at their branch max are dropped, because Option("") returns null for
            // them.
            return owned.Where(l => l.Option("") != null)
                .OrderByDescending(l => l.Level)
                .ThenBy(_ => UnityEngine.Random.value)
                .ToList();
        }

        // Trees not taken yet, optionally of one class, in random order.
        private static IEnumerable<TreeDef> Fresh(RelicTrigger? cls)
        {
            return Trees.All.Values
                .Where(t => RunState.Level(t.Id) == 0 && (!cls.HasValue || ClassOf(t.Id) == cls.Value))
                .OrderBy(_ => UnityEngine.Random.value);
        }

        private static Lane PartnerOf(Lane lane)
        {
            TreeId partner;
            switch (lane.Tree.Id)
            {
                case TreeId.Rope: partner = TreeId.Piton; break;
                case TreeId.Piton: partner = TreeId.Rope; break;
                case TreeId.Glider: partner = TreeId.Balloons; break;
                case TreeId.Balloons: partner = TreeId.Glider; break;
                case TreeId.Bandage: partner = TreeId.Light; break;
                case TreeId.Light: partner = TreeId.Bandage; break;
                case TreeId.SportsDrink: partner = TreeId.Food; break;
                case TreeId.Food: partner = TreeId.SportsDrink; break;
                // Antidote pairs with Bandage, but Bandage pairs back with Light, so this link is
                // one-way.
                case TreeId.Antidote: partner = TreeId.Bandage; break;
                default: partner = TreeId.None; break;
            }
            var tree = Trees.Get(partner);
            // If Trees.Get finds no tree, no Partner card is added.
            return tree != null ? new Lane { Tree = tree, Level = RunState.Level(partner) } : null;
        }

        internal static RelicTrigger ClassOf(TreeId id)
        {
            switch (id)
            {
                case TreeId.Bandage:
                case TreeId.Light:
                case TreeId.Antidote:
                    return RelicTrigger.Healing;
                case TreeId.SportsDrink:
                case TreeId.Food:
                    return RelicTrigger.Food;
                default:
                    // Every other tree, including unlisted ones, counts as Movement.
                    return RelicTrigger.Movement;
            }
        }

        private static string RoleTag(string role) => "<color=" + Gold + ">" + role.ToUpperInvariant() + "</color>";

        private sealed class Lane
        {
            public TreeDef Tree;
            public int Level;
            /// <summary>
            /// Fresh trees use the same "t" + Id keys in BuildOptions, so one set keeps lane cards
            /// and fresh cards apart.
            /// </summary>
            public string Key => "t" + Tree.Id;
            public RelicTrigger Class => ClassOf(Tree.Id);

            public Option Option(string role)
            {
                int branch = RunState.Branch(Tree.Id);
                // Example: level 3, branch max 4, Step 2 gives add 1. A tree at its max gives add
                // 0, and then no option.
                int add = Mathf.Min(Step, Tree.MaxFor(branch) - Level);
                return add >= 1 ? new TreeOption(Tree, Level, branch, add, role) : null;
            }
        }

        private static void Grant(Item prefab)
        {
            var me = Character.localCharacter;
            if (prefab != null && me != null)
            {
                // Counted as a crate item, then spawned in the player's hands.
                Xp.ExpectCrateItem(prefab);
                GameUtils.instance.InstantiateAndGrab(prefab, me, 0);
            }
        }

        // Ancient Luggage with badge relics: a tree card, a badge, and sometimes a jackpot.
        private static List<Option> AncientOptions()
        {
            var list = new List<Option>();
            var lane = Lanes().FirstOrDefault()?.Option("Specialize");
            if (lane != null) list.Add(lane);
            else
            {
                var fresh = Fresh(null).FirstOrDefault();
                if (fresh != null) list.Add(new TreeOption(fresh, 0, 0, 1, "New path"));
            }

            var badge = Badges.RandomPick();
            if (badge.HasValue) list.Add(new BadgeOption(badge.Value));

            if (ModConfig.Fusion.Value)
            {
                float chance = Mathf.Clamp01(ModConfig.AncientJackpotChance.Value);
                float bonus = Badges.Has(BadgeId.Esoterica) ? 0.05f : 0f;
                float roll = UnityEngine.Random.value;
                // Esoterica adds 0.05 on top of the chance. With a chance of 0.20, rolls from 0.20
                // to 0.25 still win.
                if (DevJackpot.HasValue || roll < chance + bonus)
                {
                    // The Esoterica bonus only ever wins a fusion gift.
                    bool dark = DevJackpot ?? (roll < chance && UnityEngine.Random.value < Mathf.Clamp01(ModConfig.JackpotDarkShare.Value));
                    var recipe = Fusion.Recipes.Where(r => r.Result != null && Items.Find(r.Result) != null)
                        .OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
                    var item = DarkItems().OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
                    Option jackpot = dark && item != null ? (Option)new DarkOption(item)
                        : recipe != null ? new GiftOption(recipe) : null;
                    if (jackpot != null)
                    {
                        list.Add(jackpot);
                        Plugin.Log.LogInfo(string.Format("Ancient Luggage: jackpot - {0} (roll {1:0.00} under {2:0.00}{3}).",
                            jackpot.Card().Title, roll, chance + bonus, bonus > 0f && roll >= chance ? ", Esoterica" : ""));
                    }
                }
            }
            return list;
        }

        // Levels a tree by one or more steps, asking for a path when it forks on the way.
        private sealed class TreeOption : Option
        {
            private readonly TreeDef tree;
            private readonly int from;
            private readonly int branch;
            private readonly int add;
            private readonly string role;
            public string Role => role;
            public bool LevelsUp => from > 0;
            public TreeOption(TreeDef tree, int from, int branch, int add, string role)
            {
                this.tree = tree;
                this.from = from;
                this.branch = branch;
                this.add = add;
                this.role = role;
            }

            /// <summary>
            /// Clamped to the given branch's max, because the branch chosen at a fork may cap
            /// differently from the one the card was dealt on.
            /// </summary>
            private int Target(int br) => Mathf.Min(from + add, tree.MaxFor(br));

            // The first level on the way that forks, or 0.
            private int ForkLevel()
            {
                // Checks only the levels this card gains, from + 1 through from + add.
                for (int l = from + 1; l <= from + add; l++)
                    if (tree.ForksAt(l, branch)) return l;
                return 0;
            }

            public override CardSpec Card()
            {
                int target = Target(branch);
                bool fork = ForkLevel() > 0;
                var level = tree.At(target, branch);
                // At a fork the final level isn't known yet, so the card falls back to the base
                // item's icon.
                Item shown = fork ? null : Offers.Grant(level, Items.Find(Trees.BaseRole(tree.Id)));
                return new CardSpec
                {
                    Style = CardStyle.Perk,
                    Theme = tree.Theme,
                    Title = fork ? tree.Name + ": Fork" : level.Name,
                    Tag = from == 0
                        ? (target > 1 ? $"New · Lv {target}" : "New")
                        : (fork || tree.At(from, branch).Grants == level.Grants)
                            ? $"Lv {from} → {target}" : $"NEW ITEM · Lv {from} → {target}",
                    TagColor = Trees.LevelColor(tree.Id, target, branch),
                    // A fork shows both onward levels, so nothing is hidden behind it.
                    Body = fork
                        ? string.Join("  or  ", Offers.Paths(tree, ForkLevel()).Select(x => x.Name)) + "\nChoose your path next."
                        : CardStats.Tree(tree, level, target, branch),
                    Footer = $"{RoleTag(role)} · {tree.Name} +{target - from}",
                    Icon = Items.Icon(shown ?? Items.Find(Trees.BaseRole(tree.Id)))
                };
            }

            public override void Take(Action<bool> done)
            {
                int forkAt = ForkLevel();
                if (forkAt == 0) { Finish(branch); done(true); return; }

                var options = Offers.Paths(tree, forkAt);
                var baseItem = Items.Find(Trees.BaseRole(tree.Id));
                ChoiceScreen.Show(new ScreenSpec
                {
                    Title = "CHOOSE YOUR PATH",
                    Subtitle = tree.Name + " · level " + forkAt,
                    Confirm = "CHOOSE",
                    Cards = options.Select(o => CrateCards.ForPath(tree, forkAt, o, baseItem)).ToList(),
                    OnConfirm = i => { Finish(options[i].Branch); done(true); },
                    OnBack = () => done(false)
                });
            }

            private void Finish(int br)
            {
                int target = Target(br);
                RunState.SetLevel(tree.Id, target, br);
                var level = tree.At(target, br);
                Hud.PickChime();
                Hud.PickBanner($"{tree.Name.ToUpperInvariant()} · LEVEL {target}", level.Name, Trees.LevelColor(tree.Id, target, br));
                Grant(Offers.Grant(level, Items.Find(Trees.BaseRole(tree.Id))));
                // Only a brand-new tree counts as an item card.
                if (from == 0) SupplyDrop.TookItemCard();
                Plugin.Log.LogInfo($"Blessing: {tree.Name} {from} -> {target}.");
            }
        }

        private abstract class Option
        {
            public abstract CardSpec Card();
            public abstract void Take(Action<bool> done);
        }

        // The last missing piece of a fusion recipe.
        private sealed class IngredientOption : Option
        {
            private readonly Recipe recipe;
            private readonly Ingredient ingredient;
            public IngredientOption(Recipe recipe, Ingredient ingredient)
            {
                this.recipe = recipe;
                this.ingredient = ingredient;
            }

            public override CardSpec Card()
            {
                var item = Items.Find(ingredient.Gift);
                var c = item != null ? ItemPerkInfo.From(item).ToCard() : new CardSpec { Style = CardStyle.Perk };
                c.Title = item != null ? Items.DisplayName(item) : ingredient.Name;
                c.Tag = "Gift";
                c.TagColor = Trees.Gold;
                c.Body = "The last piece of the\n" + recipe.Name + ".";
                c.Footer = RoleTag("Statue's gift") ?? "";
                return c;
            }

            public override void Take(Action<bool> done)
            {
                Grant(Items.Find(ingredient.Gift));
                SupplyDrop.TookItemCard();
                Hud.Banner("THE STATUE GIVES", ingredient.Name, Trees.Gold);
                done(true);
            }
        }

        // A fusion's result, given outright.
        private sealed class GiftOption : Option
        {
            private readonly Recipe recipe;
            private readonly bool lucky;
            public GiftOption(Recipe recipe, bool lucky = false) { this.recipe = recipe; this.lucky = lucky; }

            public override CardSpec Card() =>
                Fusion.ItemCard(recipe, lucky ? "A lucky find" : "A gift from the statue");

            public override void Take(Action<bool> done)
            {
                Fusion.Give(recipe);
                SupplyDrop.TookItemCard();
                Hud.Banner(lucky ? "FUSION" : "THE STATUE GIVES", recipe.Name, ChoiceScreen.FusionGlow);
                done(true);
            }
        }

        // Dev override for the next screen: true forces the dark item, false the fusion gift.
        internal static bool? DevJackpot = null;

        // A badge from Ancient Luggage.
        private sealed class BadgeOption : Option
        {
            private readonly BadgeId badge;
            public BadgeOption(BadgeId badge) { this.badge = badge; }
            public override CardSpec Card() => Badges.Card(Badges.Get(badge));
            public override void Take(Action<bool> done) { Badges.Take(badge, "THE LUGGAGE GIVES"); done(true); }
        }

        // The cursed items on offer; the skull and the dagger only when playing in a group.
        private static List<Item> DarkItems()
        {
            var all = new List<Item>();
            void One(Func<Item, bool> what)
            {
                var ii = Items.Database.FirstOrDefault(i => i != null && what(i));
                if (ii != null) all.Add(ii);
            }
            if (!Solo) One(Items.IsSkull);
            if (!Solo) One(Items.IsDagger);
            One(Items.IsBookOfBones);
            return all;
        }

        private sealed class DarkOption : Option
        {
            private readonly Item item;
            public DarkOption(Item item) { this.item = item; }
            public override CardSpec Card() => DarkCard(item);
            public override void Take(Action<bool> done)
            {
                Grant(item);
                SupplyDrop.TookItemCard();
                Hud.Banner("THE STATUE GIVES", Items.DisplayName(item), ChoiceScreen.Muted);
                done(true);
            }
        }

        private sealed class FusionOption : Option
        {
            private readonly Recipe recipe;
            private readonly byte[] slots;
            public FusionOption(Recipe recipe, byte[] slots) { this.recipe = recipe; this.slots = slots; }
            public override CardSpec Card() => Fusion.Card(recipe, slots);
            public override void Take(Action<bool> done) { Fusion.Fuse(recipe, slots); done(true); }
        }

        private static CardSpec DarkCard(Item item)
        {
            var c = CrateCards.ForItem(item);
            c.Cursed = true;
            c.Footer = RoleTag("The statue remembers");
            return c;
        }

        /// <summary>
        /// Solo means not in a room, offline, or alone in the room. In that case the skull and
        /// dagger are left out.
        /// </summary>
        private static bool Solo => !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode
            || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount <= 1;

        internal static void HostReviveRoll()
        {
            if (!On || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            // One dark offer per run.
            if (PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(DarkKey)) return;
            // Only downed players who have the mod can be offered the dark items.
            var dead = Character.AllCharacters.Where(c => c != null
                && ((c.data.dead || c.data.fullyPassedOut) && c.photonView?.Owner != null
                    && Modless.HasMod(c.photonView.Owner))).ToList();
            if (dead.Count == 0) return;
            float chance = UnityEngine.Random.value;
            bool hit = DevRevive || chance < Mathf.Clamp01(ModConfig.ReviveDarkChance.Value);
            // A forced roll is used up by one call.
            DevRevive = false;
            Plugin.Log.LogInfo($"Revive statue: dark offer roll {chance:0.00} - {(hit ? "hit" : "miss")}.");
            if (!hit) return;
            var victim = dead[UnityEngine.Random.Range(0, dead.Count)];
            PhotonNetwork.CurrentRoom.SetCustomProperties(
                new ExitGames.Client.Photon.Hashtable { [DarkKey] = victim.photonView.Owner.ActorNumber });
            Plugin.Log.LogInfo("Revive statue: " + victim.characterName + " is offered the dark items (once per run).");
        }

        internal static void DevForceRevive()
        {
            DevRevive = true;
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(
                    new ExitGames.Client.Photon.Hashtable { [DarkKey] = null });
            darkTaken = darkLater = false; // a dev roll always gets its chance
        }

        // The dark offer: the host rolls it once per run for a downed player, who is shown it
        // after a moment back on flat ground.
        private const string DarkKey = "prl.rdo";
        private static bool darkTaken;
        private static bool darkLater;
        private static float darkFlat = -1f;
        internal static bool DevRevive;

        private static bool OfferedToMe =>
            !darkTaken && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.LocalPlayer != null
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(DarkKey, out var a) && a is int n
            && Kit.IsMe(n);

        private static void DarkTick()
        {
            // This is the same one-second flat-ground wait as campfires. Failing any check
            // restarts it.
            if (!OfferedToMe || ChoiceScreen.IsOpen) { darkFlat = -1f; return; }
            var me = Character.localCharacter;
            if (me == null || me.data.dead || me.data.passedOut) { darkFlat = -1f; return; }
            if (darkLater) { darkFlat = -1f; return; } // decided for later, comes back from SaveDark
            if (!Xp.OnFlatGround(me)) { darkFlat = -1f; return; }
            if (darkFlat < 0f) darkFlat = Time.time;
            if (Time.time - darkFlat < 1f) return;
            darkFlat = -1f;
            ShowDark();
        }

        private static void ShowDark()
        {
            // Won't count as taken until a card is actually used; cancelling retries.
            var items = DarkItems();
            // With no cursed items to show, the offer is closed for the run rather than retried
            // every tick.
            if (items.Count == 0) { darkTaken = true; return; }
            bool ok = ChoiceScreen.Show(new ScreenSpec
            {
                Title = "THE STATUE REMEMBERS",
                Subtitle = "Choose one",
                Confirm = "TAKE",
                Cards = items.Select(DarkCard).ToList(),
                OnConfirm = i =>
                {
                    darkTaken = true; darkLater = false;
                    Grant(items[i]);
                    Hud.Banner("THE STATUE GIVES", Items.DisplayName(items[i]), ChoiceScreen.Muted);
                    Plugin.Log.LogInfo("Revive statue: took " + items[i].gameObject.name + ".");
                },
                OnBack = () => SaveDark(),
                OnSkip = () => { darkTaken = true; darkLater = false; Plugin.Log.LogInfo("Revive statue: dark offer skipped."); },
                SkipName = "The statue's dark gift",
                OnCancelled = () => { } // the close X returns to the offer
            });
            if (ok) Plugin.Log.LogInfo("Revive statue: dark offer shown.");
        }
    }
}
