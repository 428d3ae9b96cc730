/*
 * Keeps relic state that every player in a Photon room must agree on, and hooks game events into
 * the relic system. RelicDrops stores dropped relics in a room custom property as text.
 * AmuletMoons makes sure each amulet moon grant is given only once. RelicPatches uses Harmony
 * hooks to pass item casts, consumes, throws, lantern lighting, multi-use items and dagger kills
 * to Relics, but only on the client whose character acts. RelicShuffle is a hidden component that
 * polls twice a second: the master client publishes the statue order mode and a per-scene gem
 * order, and every client then swaps the statue amulets to match.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakRoguelike
{
    /// <summary>
    /// One room's dropped relics.
    /// </summary>
    internal static class RelicDrops
    {
        /// <summary>
        /// The value is one string of "Gem:Trigger" entries joined by ';', written by Write and
        /// parsed back by Read.
        /// </summary>
        private const string RoomKey = "prl.drop";

        /// <summary>
        /// Returns a new list on each call, which callers may change freely. It is empty when not
        /// in a room, when the property is absent, or when the property is not a string. For
        /// example "Ambition:Food;junk;Tenacity:Movement" yields two pairs, because "junk" does not
        /// split into two parsable parts.
        /// </summary>
        private static List<(RelicGem gem, RelicTrigger trigger)> Read()
        {
            List<(RelicGem, RelicTrigger)> relics = new List<(RelicGem, RelicTrigger)>();
            object value;

            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
                || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(
                    RoomKey, out value) || !(value is string text))
            {
                return relics;
            }

            // An empty property string splits into one empty entry, which fails the two-part
            // check, so it gives an empty list.
            foreach (string entry in text.Split(';'))
            {
                string[] parts = entry.Split(':');
                if (parts.Length == 2
                    && System.Enum.TryParse(parts[0], out RelicGem gem)
                    && System.Enum.TryParse(parts[1], out RelicTrigger trigger))
                {
                    relics.Add((gem, trigger));
                }
            }

            return relics;
        }

        /// <summary>
        /// Overwrites the whole property with the given list, so callers read the current list,
        /// change it and pass all of it back. Enum names are written with ToString, which Read
        /// parses back. A failed send is only logged, and the room keeps its old value.
        /// </summary>
        private static void Write(List<(RelicGem, RelicTrigger)> relics)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }

            try
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    [RoomKey] = string.Join(";", relics.Select(r => $"{r.Item1}:{r.Item2}")),
                });
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't share dropped relics: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds a dropped relic's trigger, unless this player already holds
        /// the gem uncursed and unshared.
        /// </summary>
        public static bool TryGet(RelicGem gem, out RelicTrigger trigger)
        {
            // Callers must ignore this Food value when the method returns false.
            trigger = RelicTrigger.Food;

            // A gem the player holds in the normal state cannot be claimed again from the drops. A
            // cursed or shared copy does not block the claim.
            if (RunState.Relics.ContainsKey(gem)
                && !RunState.IsCursed(gem)
                && !RunState.IsShared(gem))
            {
                return false;
            }

            // If the same gem was dropped with several triggers, the first entry in the stored
            // string wins.
            foreach ((RelicGem relicGem, RelicTrigger relicTrigger) in Read())
            {
                if (relicGem == gem)
                {
                    trigger = relicTrigger;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends without removing duplicates, so one pair can be listed several times and each
        /// Take removes one copy.
        /// </summary>
        public static void Add(IEnumerable<(RelicGem gem, RelicTrigger trigger)> relics)
        {
            List<(RelicGem, RelicTrigger)> here = Read();
            here.AddRange(relics);
            Write(here);
        }

        public static void Take(RelicGem gem, RelicTrigger trigger)
        {
            List<(RelicGem, RelicTrigger)> here = Read();
            // Tuple equality compares both gem and trigger. Only the first matching copy is
            // removed, and a missing pair causes no network write.
            int index = here.IndexOf((gem, trigger));
            if (index < 0)
            {
                return;
            }

            here.RemoveAt(index);
            Write(here);
        }

        public static void Clear()
        {
            // Only the master wipes the list, and only when it is not already empty, which avoids
            // a needless property update.
            if (PhotonNetwork.IsMasterClient && Read().Count > 0)
            {
                Write(new List<(RelicGem, RelicTrigger)>());
            }
        }
    }

    /// <summary>
    /// Room moon grants.
    /// </summary>
    internal static class AmuletMoons
    {
        // Moon marks for this room.
        private const string RoomKey = "prl.amr";
        /// <summary>
        /// Marks taken on this client. They block repeats in solo play, where there is no room
        /// property, and also before this client's own room update comes back.
        /// </summary>
        private static readonly HashSet<string> local = new HashSet<string>();

        /// <summary>
        /// Gives the room's comma-separated marks, or "" when not in a room or the property is
        /// missing or not a string.
        /// </summary>
        private static string Room()
        {
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(
                    RoomKey, out object value)
                && value is string text ? text : "";
        }

        /// <summary>
        /// A guid returns true only once in the room and solo.
        /// </summary>
        public static bool Take(System.Guid guid)
        {
            // The empty guid never grants anything.
            if (guid == System.Guid.Empty)
            {
                return false;
            }

            // The "N" format gives 32 hex digits with no hyphens or commas, so marks can be joined
            // with commas and found by a substring search.
            string mark = guid.ToString("N");
            string room = Room();
            if (local.Contains(mark) || room.Contains(mark))
            {
                return false;
            }

            // The mark is recorded locally before the room write, so a failed or still-pending
            // write cannot let this client take the same guid twice.
            local.Add(mark);
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                try
                {
                    // Appends to the room string read above: "" becomes "m1", and "m1" becomes
                    // "m1,m2".
                    PhotonNetwork.CurrentRoom.SetCustomProperties(
                        new ExitGames.Client.Photon.Hashtable
                        {
                            [RoomKey] = room.Length == 0 ? mark : room + "," + mark,
                        });
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning(
                        $"Couldn't mark the amulet's moon: {ex.Message}");
                }
            }

            // Returns true even if the room write threw, because the local mark already counts.
            return true;
        }

        /// <summary>
        /// Clears the local moon marks, and the room's too when asked.
        /// </summary>
        public static void Clear(bool room = true)
        {
            // Clear(false) forgets only this client's marks, so marks stored in the room still
            // block.
            local.Clear();

            // Only the master writes, and it stores "" instead of removing the key. Room() treats
            // both the same.
            if (room && PhotonNetwork.IsMasterClient && Room().Length > 0)
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(
                    new ExitGames.Client.Photon.Hashtable { [RoomKey] = "" });
            }
        }
    }

    /// <summary>
    /// Hooks that fire relics from item use.
    /// </summary>
    [HarmonyPatch]
    internal static class RelicPatches
    {
        /// <summary>
        /// A relic amulet cannot use primary.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), nameof(Item.CanUsePrimary))]
        private static void NoAmuletUse(Item __instance, ref bool __result)
        {
            // The postfix can only turn a true result into false. It never allows a use that the
            // game refused, and it does nothing while relics are off in the config.
            if (__result && ModConfig.Relics.Value && Relics.IsStatueAmulet(__instance))
            {
                __result = false;
            }
        }

        /// <summary>
        /// A relic amulet cannot use secondary.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), nameof(Item.CanUseSecondary))]
        private static void NoAmuletUseSecondary(Item __instance, ref bool __result)
        {
            // Same rule as the primary hook, applied to secondary use.
            if (__result && ModConfig.Relics.Value && Relics.IsStatueAmulet(__instance))
            {
                __result = false;
            }
        }

        /// <summary>
        /// Passes consumed items to the relics.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GlobalEvents), nameof(GlobalEvents.TriggerItemConsumed))]
        private static void ItemConsumed(Item item, Character character)
        {
            // Catching here keeps a relic error from escaping into the game's consume event.
            try
            {
                Relics.OnConsumed(item, character);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Consume hook failed: {ex.Message}");
            }
        }

        /// <summary>
        /// A finished primary cast fires Dark Rite and movement relics.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), nameof(Item.FinishCastPrimary))]
        private static void CastFinished(Item __instance)
        {
            // Only the local holder reacts, so each cast fires relics once, on the client of the
            // player who made it.
            Character caster = __instance.holderCharacter;
            if (caster == null || !caster.IsLocal)
            {
                return;
            }

            // Dark Rite is checked on every local finished primary cast, before and apart from the
            // movement check below.
            Relics.DarkRite(__instance);

            // Items that fire on mount are skipped here, and so are lanterns, which get Movement
            // from LanternUsed.
            if (Relics.IsMovementItem(__instance) && !ToolRelics.FiresOnMount(__instance)
                && !Relics.IsLantern(__instance))
            {
                Relics.Trigger(RelicTrigger.Movement, __instance, "");
            }

            // With this badge, every local finished primary cast adds petrify by the configured
            // amount, whether or not any relic fired.
            if (Badges.Has(BadgeId.LeaveNoTrace))
            {
                caster.refs.afflictions.AddPetrify(ModConfig.GlassPerTrigger.Value);
            }
        }

        /// <summary>
        /// Throwing fungus fires its new relic routes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GlobalEvents), nameof(GlobalEvents.TriggerItemThrown))]
        private static void FungusThrown(Item item)
        {
            try
            {
                if (item == null)
                {
                    return;
                }

                // The thrower is the last character who threw the item. Only that player's client
                // fires relics.
                Character thrower = item.lastThrownCharacter;
                if (thrower == null || !thrower.IsLocal)
                {
                    return;
                }

                RelicTrigger trigger;
                // A shelf shroom fires Healing when it is a remedy and Food when it is not. A
                // cloud fungus fires Movement. Any other thrown item fires nothing.
                if (item.GetComponent<ShelfShroom>() != null)
                {
                    trigger = Relics.IsRemedy(item)
                        ? RelicTrigger.Healing : RelicTrigger.Food;
                }
                else if (item.GetComponent<CloudFungus>() != null)
                {
                    trigger = RelicTrigger.Movement;
                }
                else
                {
                    return;
                }

                Plugin.Log.LogInfo(
                    $"Threw {item.gameObject.name}: {trigger} relics.");
                Relics.Trigger(trigger, item, "");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Fungus relic hook failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Lighting a new lantern fires movement and healing.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Action_LightLantern), "RunAction")]
        private static void LanternUsed(Action_LightLantern __instance)
        {
            // As a prefix, this reads the lantern's flare state before RunAction changes it. An
            // already lit lantern is being put out, and putting it out fires nothing.
            try
            {
                Lantern lantern = __instance.GetComponent<Lantern>();
                Item item = __instance.GetComponent<Item>();
                Character user = item?.holderCharacter;
                if (lantern == null || user == null || !user.IsLocal)
                {
                    return;
                }

                // Only lighting fires relics.
                if (lantern.GetData<BoolItemData>(DataEntryKey.FlareActive).Value)
                {
                    return;
                }

                // Order of firing: Healing, then Movement, then Food only for faerie lanterns.
                Relics.Trigger(RelicTrigger.Healing, item, "");
                Relics.Trigger(RelicTrigger.Movement, item, "");
                if (Items.IsFaerie(item))
                {
                    Relics.Trigger(RelicTrigger.Food, item, "");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Lantern relic hook failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles one use from a multi-use item.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Action_ReduceUses), "RunAction")]
        private static void UsedOnce(Action_ReduceUses __instance)
        {
            try
            {
                Item item = __instance.GetComponent<Item>();
                Character user = item?.holderCharacter;
                if (item == null || user == null || !user.IsLocal)
                {
                    return;
                }

                // This is a postfix, so the value is the count left after this use. For example, 3
                // uses going to 2 runs the handlers, while 1 going to 0 on a consume-when-empty
                // item returns early. With no use data (HasData false), the handlers always run.
                OptionableIntItemData uses = item.GetData<OptionableIntItemData>(
                    DataEntryKey.ItemUses);
                if (__instance.consumeOnFullyUsed && uses.HasData && uses.Value == 0)
                {
                    // The item is gone and its last use already counted.
                    return;
                }

                // The three handlers share one try, so an exception in Stove or Cookies skips the
                // ones after it.
                Stove.Eaten(item, user);
                Cookies.Eaten(item, user);
                Relics.OnUsedOnce(item);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Multi-use relic hook failed: {ex.Message}");
            }
        }

        /// <summary>
        /// A local feeder's dagger kill goes to the relics.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Peak.RitualDaggerFeedBehavior), "FeederAction")]
        private static void DaggerKilled(Character feeder, Character fedCharacter)
        {
            try
            {
                // Only the feeder's own client records the kill, so the kill is handled once.
                if (feeder != null && feeder.IsLocal)
                {
                    Relics.DaggerKill(fedCharacter);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Dagger relic choice failed: {ex.Message}");
            }
        }

        // The dagger's victim marks its death as a rite death.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Peak.RitualDaggerFeedBehavior), "RPC_RitualDaggerBuff")]
        private static void DaggerBuffBegin(int excludeID)
        {
            // This prefix runs on each client that receives the RPC. The client whose view ID
            // equals excludeID is the victim's owner, and it marks its own death.
            Character local = Character.localCharacter;
            if (local != null && local.photonView != null
                && local.photonView.ViewID == excludeID)
            {
                Relics.MarkRiteDeath();
            }

            // The counter goes up on every call, whether or not this client is the victim, and
            // DaggerBuffEnd lowers it again.
            SunCaps.RelicFiring++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Peak.RitualDaggerFeedBehavior), "RPC_RitualDaggerBuff")]
        private static System.Exception DaggerBuffEnd(System.Exception __exception)
        {
            // A finalizer runs even when the RPC throws, so the counter always comes back down.
            // Max keeps it from going below 0.
            SunCaps.RelicFiring = Mathf.Max(0, SunCaps.RelicFiring - 1);
            // Returning the exception unchanged lets any error from the RPC go on as before.
            return __exception;
        }

        /// <summary>
        /// Secondary completion fires Dark Rite.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), nameof(Item.FinishCastSecondary))]
        private static void SecondaryFinished(Item __instance)
        {
            // This hook uses trueHolderCharacter, while the primary hook uses holderCharacter.
            Character caster = __instance.trueHolderCharacter;
            if (caster == null || !caster.IsLocal)
            {
                return;
            }

            Relics.DarkRite(__instance);
        }
    }

    /// <summary>
    /// Shuffles which relic each statue amulet gives.
    /// </summary>
    internal class RelicShuffle : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// ModeKey holds the master's mode as an int. OrderKey holds "scene|run|Gem,Gem,Gem,Gem".
        /// </summary>
        private const string ModeKey = "prl.so";
        private const string OrderKey = "prl.gems";
        /// <summary>
        /// The base order. Entry i of a published list names the gem that Gems[i]'s amulet turns
        /// into, so Off, which publishes this order as it is, maps each gem to itself.
        /// </summary>
        private static readonly RelicGem[] Gems =
        {
            RelicGem.Ambition, RelicGem.Generosity, RelicGem.Initiative, RelicGem.Tenacity,
        };

        /// <summary>
        /// The Time.time before which Update skips its work, giving a poll every 0.5 seconds.
        /// </summary>
        private float next;
        /// <summary>
        /// The map and order string last applied on this client. Together they stop the same order
        /// from being applied again.
        /// </summary>
        private MapHandler appliedFor;
        /// <summary>
        /// Starts at -1, which matches no mode, so the master's first poll in a run always
        /// publishes.
        /// </summary>
        private StatueOrder publishedMode = (StatueOrder)(-1);
        private MapHandler publishedFor;
        private string appliedValue;
        /// <summary>
        /// Each statue filler's original gem, stored before its first swap. Later orders are then
        /// mapped from the original gem, not from the amulet it was already swapped to.
        /// </summary>
        private readonly Dictionary<FakeItem, RelicGem> baked = new Dictionary<FakeItem, RelicGem>();
        /// <summary>
        /// The Every-run seed. Only the master assigns it, in Update, when the map changes.
        /// </summary>
        private static int run;
        private static bool styleLogged;

        /// <summary>
        /// Creates a hidden object that survives scene loads and carries the polling component.
        /// </summary>
        internal static void Install()
        {
            GameObject go = new GameObject("PEAK Roguelike - Relic Shuffle");
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<RelicShuffle>();
        }

        private static bool InRun => DayNightManager.instance != null
            && GameUtils.instance != null && !GameUtils.instance.m_inAirport && MapHandler.Exists;

        /// <summary>
        /// Solo players and the master use their own config. Other clients read the room's mode and
        /// fall back to Off when it is missing or not an int.
        /// </summary>
        internal static StatueOrder Mode =>
            !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null
                ? ModConfig.StatueOrder.Value
                : (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ModeKey, out object v) || !(v is int i))
                    ? StatueOrder.Off
                    : (StatueOrder)i;

        internal static bool CanChange => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        internal static string Label(StatueOrder m) => m switch
        {
            StatueOrder.Daily => "Daily",
            StatueOrder.EveryRun => "Every run",
            _ => "Off",
        };

        /// <summary>
        /// Wraps in both directions. For example, with 3 modes, step -1 from 0 gives (-1 % 3 + 3) %
        /// 3 = 2.
        /// </summary>
        internal static void Cycle(int step)
        {
            if (!CanChange)
            {
                return;
            }

            int count = System.Enum.GetValues(typeof(StatueOrder)).Length;
            ModConfig.StatueOrder.Value = (StatueOrder)((((int)ModConfig.StatueOrder.Value + step) % count + count) % count);
            Plugin.Log.LogInfo($"Relic order: {Label(ModConfig.StatueOrder.Value)}.");
        }

        /// <summary>
        /// Every half second this runs in order: the master publishes the mode, then publishes the
        /// order for the current scene, then every client applies that order to the statue fillers.
        /// </summary>
        private void Update()
        {
            if (!ModConfig.Relics.Value || Time.time < next)
            {
                return;
            }

            next = Time.time + 0.5f;

            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }

            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            StatueOrder mode = ModConfig.StatueOrder.Value;
            // The master republishes the mode when it is missing, not an int, or different from
            // its config.
            if (PhotonNetwork.IsMasterClient
                && (!room.CustomProperties.TryGetValue(ModeKey, out object modeNow) || !(modeNow is int modeInt) || modeInt != (int)mode))
            {
                room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [ModeKey] = (int)mode });
            }

            // Outside a run the master writes null. The check treats a missing key and a null
            // value the same way.
            if (!InRun)
            {
                // Outside a run the master clears the order.
                if (PhotonNetwork.IsMasterClient
                    && room.CustomProperties.ContainsKey(OrderKey)
                    && room.CustomProperties[OrderKey] != null)
                {
                    room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [OrderKey] = null });
                }

                return;
            }

            // The scene name prefixes the order string, so a client ignores an order left over
            // from another scene.
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            MapHandler map = Singleton<MapHandler>.Instance;

            string existing = room.CustomProperties.TryGetValue(OrderKey, out object orderNow) ? orderNow as string : null;

            // The master republishes when the map or mode changed, when no order exists, or when
            // the stored order belongs to another scene.
            if (PhotonNetwork.IsMasterClient && ((map != publishedFor || publishedMode != mode) || existing == null || !existing.StartsWith(scene + "|")))
            {
                // A new map needs a new Every-run random order.
                if (map != publishedFor)
                {
                    // Unity's int Random.Range excludes its maximum, so run falls in 1 to
                    // int.MaxValue - 1 and is never 0.
                    run = Random.Range(1, int.MaxValue);
                }

                publishedFor = map;
                publishedMode = mode;
                IEnumerable<RelicGem> order = mode switch
                {
                    StatueOrder.Daily => Shuffled(Seed(scene)),
                    StatueOrder.EveryRun => Shuffled(run),
                    _ => Gems,
                };
                // For example "SceneA|4242|Tenacity,Ambition,Initiative,Generosity".
                existing = $"{scene}|{run}|{string.Join(",", order)}";
                room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [OrderKey] = existing });
            }

            // A client waits here until the master's order for this scene arrives.
            if (existing == null || !existing.StartsWith(scene + "|"))
            {
                return;
            }

            // Nothing to do when this map already has this exact order applied.
            if (appliedFor == map && appliedValue == existing)
            {
                return;
            }

            string[] parts = existing.Split('|');
            // The string must have exactly three parts, and the last one must hold exactly four
            // gem names, or it is ignored.
            string[] names = parts.Length == 3 ? parts[2].Split(',') : new string[0];
            if (names.Length != Gems.Length)
            {
                return;
            }

            // Build gem -> gem so each amulet becomes another gem's amulet.
            Dictionary<RelicGem, RelicGem> to = new Dictionary<RelicGem, RelicGem>();
            for (int i = 0; i < Gems.Length; i++)
            {
                // A name that fails to parse leaves its slot out, and the count check below then
                // rejects the whole order.
                if (System.Enum.TryParse(names[i], out RelicGem deal))
                {
                    to[Gems[i]] = deal;
                }
            }

            if (to.Count != Gems.Length)
            {
                return;
            }

            // Fillers from an earlier map are no longer needed, so their stored gems are dropped.
            if (appliedFor != map)
            {
                // A new map forgets the baked gems.
                baked.Clear();
            }

            // The count includes every amulet filler found, even those already showing the right
            // gem, so 0 means no amulet has loaded yet.
            int done = Apply(to);
            if (done == 0)
            {
                // No amulets spawned yet. Leave appliedValue open to retry.
                return;
            }

            appliedFor = map;
            appliedValue = existing;
            // Runs only after an order was actually applied to at least one amulet.
            Suns.ForgetGems();
        }

        /// <summary>
        /// A seed from the next level index and the scene name.
        /// </summary>
        private static int Seed(string scene)
        {
            // If the level service lookup fails, index 0 is used instead.
            int index;
            try { index = GameHandler.GetService<NextLevelService>().NextLevelIndexOrFallback; }
            catch { index = 0; }
            // The hash is computed by hand from the characters, so every client gets the same seed
            // from the same scene and level. For example, scene "A" at index 2 gives h = 17*31 +
            // 65 = 592 and a seed of 2*7919 + 592 = 16430.
            int h = 17;
            foreach (char c in scene)
            {
                h = h * 31 + c;
            }

            return index * 7919 + h;
        }

        private static IEnumerable<RelicGem> Shuffled(int seed) => Shuffled<RelicGem>(Gems, seed);

        // Fisher-Yates from one seeded Random.
        private static List<T> Shuffled<T>(IEnumerable<T> items, int seed)
        {
            // Walks from the end and swaps each slot with a random earlier or equal slot. The same
            // seed gives the same order, and the input is copied rather than changed.
            System.Random r = new System.Random(seed);
            List<T> list = items.ToList();
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = r.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }

            return list;
        }

        /// <summary>
        /// The active moon order, enabled hazards first.
        /// </summary>
        internal static List<BloodMoon.Hazard> MoonOrder() => MoonOrder(out _);

        /// <summary>
        /// Each mode uses a different seed offset: Off uses seed*31+1, Daily uses seed*31+2
        /// stepping by 7 on each retry, and EveryRun uses run*31+3. how describes the choice for
        /// the log.
        /// </summary>
        internal static List<BloodMoon.Hazard> MoonOrder(out string how)
        {
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            int seed = Seed(scene);

            // The Off order, which Daily must differ from.
            List<BloodMoon.Hazard> off = Shuffled(BloodMoon.DefaultOrder, seed * 31 + 1);

            int differed = 0;
            List<BloodMoon.Hazard> full = ModConfig.StatueOrder.Value switch
            {
                StatueOrder.Daily => Differs(),
                StatueOrder.EveryRun => Shuffled(BloodMoon.DefaultOrder, run * 31 + 3),
                _ => off,
            };

            how = ModConfig.StatueOrder.Value switch
            {
                StatueOrder.Daily => $"Daily, day seed {seed}{(differed > 0 ? $", re-rolled {differed}x to differ from Off" : "")}",
                StatueOrder.EveryRun => $"Every run, run seed {run}",
                _ => $"Off, day seed {seed}",
            };

            // OrderBy keeps equal keys in their shuffled order, so enabled hazards come first and
            // each group keeps its relative order.
            return full.OrderBy(h => On(h) ? 0 : 1).ToList();

            // Differed is set by Differs to the number of re-rolls it needed.
            List<BloodMoon.Hazard> Differs()
            {
                // Makes up to 50 attempts. If every attempt equals Off, for example when there is
                // only one hazard, the last attempt is returned and differed becomes 50. If the
                // first attempt already differs, differed is 0.
                int tries = 0;
                List<BloodMoon.Hazard> order;
                do
                {
                    order = Shuffled(BloodMoon.DefaultOrder, seed * 31 + 2 + tries * 7);
                    if (!order.SequenceEqual(off))
                    {
                        break;
                    }
                } while (++tries < 50);

                differed = tries;
                return order;
            }
        }

        /// <summary>
        /// Whether a hazard is on. Gloom uses its own meteor setting.
        /// </summary>
        private static bool On(BloodMoon.Hazard h) => h switch
        {
            BloodMoon.Hazard.Zombies => ModConfig.BmZombies.Value,
            BloodMoon.Hazard.Scoutmaster => ModConfig.BmScoutmaster.Value,
            BloodMoon.Hazard.Tornado => ModConfig.BmTornado.Value,
            _ => BloodMoon.GloomRun ? ModConfig.BmGlassMeteors.Value : ModConfig.BmMeteors.Value,
        };

        /// <summary>
        /// Swaps loaded statue fillers for their target amulets.
        /// </summary>
        private int Apply(Dictionary<RelicGem, RelicGem> to)
        {
            // Searches inactive objects as well, so fillers that are not shown yet are swapped
            // too.
            int n = 0;
            List<string> swaps = new List<string>();

            foreach (FakeItem fake in Object.FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (fake == null || fake.realItemPrefab == null)
                {
                    continue;
                }

                // Only amulet fillers with a known gem are recorded. Other fake items are skipped
                // on every poll.
                if (!baked.TryGetValue(fake, out RelicGem gem))
                {
                    if (!Items.IsAmulet(fake.realItemPrefab) || Items.AmuletGem(fake.realItemPrefab) is not { } g)
                    {
                        continue;
                    }

                    baked[fake] = gem = g;
                }

                n++;
                Item target = Relics.Amulet(to[gem]);
                // A missing target amulet, or one the filler already uses, is counted but not
                // swapped.
                if (target == null || target == fake.realItemPrefab)
                {
                    continue;
                }

                fake.realItemPrefab = target;
                // The prefab, the displayed name and the look all change together, so the filler
                // matches the amulet it now gives.
                fake.itemName = target.UIData.itemName;
                Restyle(fake, target);
                swaps.Add($"{gem}->{to[gem]}");
            }

            if (n > 0)
            {
                // "as baked" in the log means amulets were found but none needed a swap.
                Plugin.Log.LogInfo($"Relic order ({Label(Mode)}): {n} statue amulet(s){(swaps.Count > 0 ? ": " + string.Join(", ", swaps) : ", as baked")}.");
            }

            return n;
        }

        /// <summary>
        /// The check ignores case and looks at both the mesh name and the object name. Hand meshes
        /// are left out of the target's parts.
        /// </summary>
        private static bool IsHand(MeshFilter m) => m.sharedMesh.name.IndexOf("Hand", System.StringComparison.OrdinalIgnoreCase) >= 0 || m.name.IndexOf("Hand", System.StringComparison.OrdinalIgnoreCase) >= 0;

        // Swaps mesh and material but keeps the fake's tween and collider.
        private static void Restyle(FakeItem fake, Item target)
        {
            // Inactive children are included on both sides. Target filters without a mesh are
            // dropped before IsHand reads the mesh name.
            MeshFilter[] fr = fake.GetComponentsInChildren<MeshFilter>(true);
            MeshFilter[] tr = target.GetComponentsInChildren<MeshFilter>(true).Where(m => m.sharedMesh != null && !IsHand(m)).ToArray();

            // Swap by index.
            int n = Mathf.Min(fr.Length, tr.Length);
            // Pairs meshes by index. Extra meshes on either side stay as they were, and the fake
            // keeps its own transform and collider.
            for (int k = 0; k < n; k++)
            {
                fr[k].sharedMesh = tr[k].sharedMesh;
                Renderer dr = fr[k].GetComponent<Renderer>();
                Renderer sr = tr[k].GetComponent<Renderer>();
                if (dr != null && sr != null)
                {
                    dr.sharedMaterials = sr.sharedMaterials;
                }
            }

            // No mesh pairs, so copy the primary renderer.
            if (n == 0)
            {
                // This branch only runs when the fake has no mesh filters. Its first renderer then
                // takes the first target part's materials, if both exist.
                Renderer dr = fake.GetComponentInChildren<Renderer>(true);
                Renderer sr = tr.Length > 0 ? tr[0].GetComponent<Renderer>() : null;
                if (dr != null && sr != null)
                {
                    dr.sharedMaterials = sr.sharedMaterials;
                }
            }

            // Log the mesh names once.
            if (!styleLogged)
            {
                // The flag is static, so this log is written once per process, not once per map.
                styleLogged = true;
                Plugin.Log.LogInfo($"Relic order look: statue piece has {fr.Length} mesh(es) [{string.Join(", ", fr.Select(m => m.name))}], " + $"amulet {target.name} has {tr.Length} [{string.Join(", ", tr.Select(m => m.name))}].");
            }
        }
    }
}
