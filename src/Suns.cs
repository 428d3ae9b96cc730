using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakRoguelike
{
    /// <summary>
    /// The Suns: one gem's sun of the day, authored by the host in a room property so everyone agrees. Yellow, green,
    /// red and blue each switch on their own effect while their sun burns. Green withers one item of a luggage's
    /// contents, and blue slowly petrifies the local player standing in sunlight and returns it once the sun is gone.
    /// An open parasol's shade wears down under any sun. The sky and sunlight are painted in the gem's colour.
    /// </summary>
    internal class Suns : MonoBehaviour
    {
        private const string RoomKey = "prl.sun";
        private static Suns instance;
        /// <summary>
        /// Starts at -2, a value ReadRoom never produces, so the first read always counts as a
        /// change, logs the sun and queues its announcement.
        /// </summary>
        private int seen = -2;
        private float nextPoll;
        private RelicGem? announce;
        private float glassTick;
        private static Item shownParasol;

        internal static RelicGem? Current { get; private set; }
        internal static float Blend { get; private set; }

        /// <summary>Host-only dev override: when set, the mirror is forced to this gem (or none at -1) regardless of
        /// segment.</summary>
        internal static int? DevForce;

        /// <summary>Whether the current sun is the day's: this gem, and not turned off (sanctuary).</summary>
        private static bool Hits(RelicGem gem) =>
            On && Current == gem && !Sanctuary.SunSpared && (!ModConfig.Relics.Value || !RunState.Relics.ContainsKey(gem));

        internal static bool Yellow => Hits(RelicGem.Ambition);
        internal static bool Green => Hits(RelicGem.Generosity);
        internal static bool Red => Hits(RelicGem.Initiative);
        internal static bool Blue => Hits(RelicGem.Tenacity);

        /// <summary>The gem the sky is showing (kept through the fade, so the tint recedes rather than vanishing).</summary>
        internal static RelicGem? Shown { get; private set; }

        private static bool On => ModConfig.Suns.Value;

        /// <summary>Where the sun is felt: on the shore, in a void run, or everywhere while the harsh-suns ticket is
        /// held.</summary>
        internal static bool OnShore => InRun && (VoidRun.Active || Tickets.HarshSunsEverywhere || Singleton<MapHandler>.Instance.GetCurrentBiome() == Biome.BiomeType.Shore);

        private static bool InRun => DayNightManager.instance != null && GameUtils.instance != null
            && !GameUtils.instance.m_inAirport && MapHandler.Exists;

        /// <summary>
        /// A void run always counts as day. Otherwise daylight is isDay of at least 0.5.
        /// </summary>
        private static bool IsDay => InRun && (VoidRun.Active || DayNightManager.instance.isDay >= 0.5f);
        /// <summary>
        /// The floor of 0.1 s keeps the fade division off zero.
        /// </summary>
        private static float Fade => Mathf.Max(0.1f, ModConfig.SunFadeSeconds.Value);
        private static int Segment => MapHandler.Exists ? Singleton<MapHandler>.Instance.currentSegment : 0;
        private static bool FinalStretch => Segment >= 4;

        internal static void Install()
        {
            var go = new GameObject("PEAK Roguelike - Suns");
            DontDestroyOnLoad(go);
            // Kept across scene loads and hidden, so one instance serves the whole session.
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<Suns>();
        }

        /// <summary>Today's sun as the host decides it.</summary>
        private static RelicGem? TodaysSun()
        {
            if (VoidRun.Active) return VoidRun.Sun();
            if (FinalStretch)
            {
                // In the final stretch the sun cycles through the gems the squad carries, one per day.
                var carried = RunState.SquadGems().OrderBy(g => (int)g).ToList();
                if (carried.Count == 0) return null;
                int day = DayNightManager.instance != null ? DayNightManager.instance.dayCount : 0;
                // The gems are sorted by enum value, so the cycle keeps a stable order. Example:
                // two carried gems on day 3 give index 3 % 2 = 1. Abs guards a negative count.
                return carried[Mathf.Abs(day) % carried.Count];
            }
            // Otherwise the section's statue gem, as long as the squad does not carry it yet.
            RelicGem? s = BiomeGem(Segment);
            // A statue's gem stops being the sun once the squad carries it.
            return s.HasValue && !Cleared(s.Value) ? s : null;
        }

        // Whether the squad already carries this gem.
        internal static bool Cleared(RelicGem gem) => RunState.SquadGems().Contains(gem);

        /// <summary>The gem of a section's amulet statue, once one can be found. Found gems are kept per map; a miss
        /// looks again every few seconds.</summary>
        internal static RelicGem? BiomeGem(int segment)
        {
            if (!MapHandler.Exists) return null;
            var maps = Singleton<MapHandler>.Instance;
            // A different MapHandler means a new map, so everything found for the old one is
            // dropped.
            if (gemsFor != maps) { gemsFor = maps; biomeGems.Clear(); nextLook.Clear(); missLogged.Clear(); }
            // Only hits are stored, so a miss is looked up again.
            if (biomeGems.TryGetValue(segment, out var known)) return known;
            if (segment < 0 || segment >= maps.segments.Length) return null;
            // A miss re-looks, but only every few seconds.
            if (Time.time < nextLook.GetValueOrDefault(segment)) return null;
            // A miss is retried no sooner than 5 s later.
            nextLook[segment] = Time.time + 5f;
            var seg = maps.segments[segment];
            // Prefer the statue under the section's segment, then every statue of the stretch's biome scene-wide,
            // whatever its active state.
            List<PropSpawner_AmuletStatues> statues = seg.segmentParent != null
                ? seg.segmentParent.GetComponentsInChildren<PropSpawner_AmuletStatues>(true).ToList()
                : new List<PropSpawner_AmuletStatues>();
            string scope = "section";
            if (statues.Count == 0)
            {
                statues = UnityEngine.Object.FindObjectsByType<PropSpawner_AmuletStatues>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .Where(s => {
                        var b = s.GetComponentInParent<Biome>();
                        return b != null && b.biomeType == seg.biome;
                    })
                    .ToList();
                scope = "biome";
            }
            RelicGem? best = null;
            foreach (var st in statues)
            {
                best = StatueGem(st);
                if (best != null) break;
            }
            if (best != null)
            {
                biomeGems[segment] = best;
                Plugin.Log.LogInfo($"Suns: section {(Segment)(byte)segment} ({seg.biome}): {statues.Count} statue(s) by {scope} -> {ColorName(best.Value)} sun.");
            }
            else if (missLogged.Add(segment))
            {
                // Nothing recorded: the look repeats until an amulet is found.
                Plugin.Log.LogInfo($"Suns: section {(Segment)(byte)segment} ({seg.biome}): {statues.Count} statue(s) by {scope} -> no amulet found yet, still looking.");
                foreach (var st in statues) DumpStatue(st);
            }
            return best;
        }

        /// <summary>Drops everything found about the mountain's statue gems.</summary>
        internal static void ForgetGems()
        {
            biomeGems.Clear();
            nextLook.Clear();
            missLogged.Clear();
        }

        /// <summary>The gem a statue stands for: a FakeItem's prefab first, then spawner prefabs, then a spawned
        /// amulet in its children, and last the nearest loose amulet.</summary>
        private static RelicGem? StatueGem(PropSpawner_AmuletStatues statue)
        {
            // Sources are tried in order, and the first amulet found decides the gem.
            foreach (var f in statue.GetComponentsInChildren<FakeItem>(true))
                if (f.realItemPrefab != null && Items.IsAmulet(f.realItemPrefab)) return Items.AmuletGem(f.realItemPrefab);
            foreach (var sis in statue.GetComponentsInChildren<SingleItemSpawner>(true))
            {
                var p = sis.prefab != null ? sis.prefab.GetComponent<Item>() : null;
                if (p != null && Items.IsAmulet(p)) return Items.AmuletGem(p);
            }
            foreach (var spawn in statue.GetComponentsInChildren<Spawner>(true))
            {
                // Either prefab may be null. Those are skipped below.
                var prefabs = new List<GameObject> { spawn.spawnedObjectPrefab, spawn.fallbackSpawn };
                if (spawn.spawns != null && spawn.spawns.items != null)
                    prefabs.AddRange(spawn.spawns.items.Select(e => e.prefab));
                foreach (var p in prefabs)
                {
                    if (p == null) continue;
                    var item = p.GetComponent<Item>();
                    if (item != null && Items.IsAmulet(item)) return Items.AmuletGem(item);
                }
            }
            foreach (var it in statue.GetComponentsInChildren<Item>(true))
                if (Items.IsAmulet(it)) return Items.AmuletGem(it);
            // Nearest unheld amulet to the statue, a few metres out.
            var bounds = StatueBounds(statue);
            Item near = null;
            // Only amulets within 12 m of the statue's bounds count, not 12 m of its centre.
            float nearDist = 12f;
            foreach (var it in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (it == null || it.holderCharacter != null || !Items.IsAmulet(it)) continue;
                float d = Mathf.Sqrt(bounds.SqrDistance(it.transform.position));
                if (d < nearDist) { nearDist = d; near = it; }
            }
            return near != null ? Items.AmuletGem(near) : (RelicGem?)null;
        }

        // Bounds of the statue's prop: its first child when it has one, with every renderer beneath it.
        private static Bounds StatueBounds(PropSpawner_AmuletStatues statue)
        {
            Transform prop = statue.transform.childCount > 0 ? statue.transform.GetChild(0) : statue.transform;
            // The bounds start as a 1 m cube at the prop and grow to take in every renderer.
            var b = new Bounds(prop.position, Vector3.one);
            foreach (var r in prop.GetComponentsInChildren<Renderer>(true)) b.Encapsulate(r.bounds);
            return b;
        }

        private static void DumpStatue(PropSpawner_AmuletStatues statue)
        {
            var b = StatueBounds(statue);
            // Capped at 40 entries to keep the log line bounded.
            string parts = string.Join(", ", statue.GetComponentsInChildren<Component>(true)
                .Where(c => c != null && !(c is Transform) && !(c is Renderer) && !(c is MeshFilter) && !(c is Collider))
                .Select(c => c.gameObject.name + ":" + c.GetType().Name).Distinct().Take(40));
            Plugin.Log.LogInfo($"Suns: statue '{statue.name}' child '{(statue.transform.childCount > 0 ? statue.transform.GetChild(0).name : "-")}' " +
                $"at {b.center} parts [{parts}]");
            foreach (var it in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (it != null && it.itemTags.HasFlag(Item.ItemTags.Amulet))
                    Plugin.Log.LogInfo($"Suns:   amulet '{it.name}' ({Items.AmuletGem(it)?.ToString() ?? "?"}) " +
                        $"{Mathf.Sqrt(b.SqrDistance(it.transform.position)):0}m from it, held={it.holderCharacter != null}");
        }

        /// <summary>The sun as a star and its tint as light, in the gem's colour.</summary>
        private static (Color sun, Color top, Color mid, Color bottom) Palette(RelicGem g) => g switch
        {
            RelicGem.Ambition   => (new Color(1f, 0.85f, 0.4f), new Color(1f, 0.72f, 0f),   new Color(1f, 0.8f, 0.02f), new Color(1f, 0.88f, 0.12f)),
            RelicGem.Generosity => (new Color(0.62f, 1f, 0.48f), new Color(0.05f, 0.82f, 0.02f), new Color(0.15f, 1f, 0.06f), new Color(0.35f, 1f, 0.2f)),
            RelicGem.Initiative => (new Color(1f, 0.6f, 0.45f), new Color(1f, 0.22f, 0f),  new Color(1f, 0.34f, 0.02f), new Color(1f, 0.48f, 0.12f)),
            _                   => (new Color(0.55f, 0.72f, 1f), new Color(0f, 0.28f, 1f),   new Color(0.04f, 0.45f, 1f), new Color(0.25f, 0.62f, 1f)),
        };

        /// <summary>
        /// Rec. 709 luma weights.
        /// </summary>
        private static float Luma(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        private void Update()
        {
            // A different gem's sun first fades the old tint all the way out (Blend to 0), and
            // only then does the else branch switch Shown and fade the new colour in. With a 2
            // second fade that is 2 s down and then 2 s up, never a jump from one colour to the
            // other.
            if (Current.HasValue && Current != Shown && Blend > 0f)
                Blend = Mathf.MoveTowards(Blend, 0f, Time.deltaTime / Fade);
            else
            {
                if (Current.HasValue) Shown = Current;
                Blend = Mathf.MoveTowards(Blend, Current.HasValue && IsDay ? 1f : 0f, Time.deltaTime / Fade);
            }
            // Shown is cleared only once the fade-out has finished, so the sky keeps its last
            // colour while it recedes.
            if (Blend <= 0f && !Current.HasValue) { Shown = null; }
            // Errors are logged and swallowed, so room polling still runs this frame.
            try { GlassLight(); ParasolTick(); }
            catch (Exception e) { Plugin.Log.LogWarning("Suns glass / parasol: " + e.Message); }

            // The room is read, and the host writes it, at most twice a second.
            if (Time.time < nextPoll) return;
            nextPoll = Time.time + 0.5f;
            try
            {
                ReadRoom();
                // Only the master client authors the sun. Everyone else just reads it.
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) HostTick();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Suns: " + e.Message); }
        }

        private void ReadRoom()
        {
            // Outside a run or a room, this reads as no sun.
            int value = -1;
            if (InRun && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var v) && v is int i) value = i;
            // Any non-negative value is taken as a gem, and -1 means no sun.
            Current = value < 0 ? (RelicGem?)null : (RelicGem)value;
            if (value != seen)
            {
                seen = value;
                // Queued here, but the banner waits for Announce's conditions.
                announce = Current;   // held back until you feel it (see Announce)
                Plugin.Log.LogInfo(Current.HasValue ? $"Sun: {ColorName(Current.Value)}." : "Sun: normal.");
            }
            Announce();
        }

        /// <summary>Names the sun once the local player is alive, in daylight and not spared by the sanctuary.</summary>
        private void Announce()
        {
            if (announce is not RelicGem g) return;
            // A sun that changed before it could be announced is dropped, not shown late.
            if (Current != g) { announce = null; return; }
            var me = Character.localCharacter;
            if (me == null || me.data.dead || Sanctuary.SunSpared || !IsDay) return;
            announce = null;
            Plugin.Log.LogInfo($"Sun: announced {ColorName(g)} (first time it reaches you).");
            Hud.Banner("", $"THE SUN BURNS {ColorName(g).ToUpperInvariant()}", Relics.GemColor(g), Hint(g));
        }

        internal static string Hint(RelicGem g) => g switch
        {
            RelicGem.Ambition => "You feel drained.",
            RelicGem.Generosity => "You feel wasteful.",
            RelicGem.Initiative => "You feel heavier.",
            _ => "You feel fragile.",
        };

        internal static string ColorName(RelicGem g) => g switch
        {
            RelicGem.Ambition => "Yellow",
            RelicGem.Generosity => "Green",
            RelicGem.Initiative => "Red",
            _ => "Blue",
        };

        private void HostTick()
        {
            int value = -1;                            // no sun
            // A forced value skips the config, daylight and blood-moon checks. -1 forces no sun.
            if (DevForce is int forced) value = forced;   // dev override: see any sun without climbing
            else if (On && IsDay && !BloodMoon.Active)
                if (TodaysSun() is RelicGem g) value = (int)g;
            // The property is written only on a change, so polling does not resend the same value.
            int stored = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var v) && v is int i ? i : -1;
            if (stored != value)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomKey] = value });
        }

        // Petrification the blue sun has added to the local player.
        internal static int SunGlass { get; private set; }

        /// <summary>Under a blue sun, standing in sunlight slowly petrifies the local player; once the sun is another,
        /// the petrification it added drains away again.</summary>
        private void GlassLight()
        {
            var me = Character.localCharacter;
            // A dead or missing player forgets the count without touching any petrification.
            if (me == null || me.data.dead) { SunGlass = 0; return; }
            // Capped at the player's actual petrification, so the drain never gives back more than
            // is still there.
            SunGlass = Mathf.Min(SunGlass, me.data.petrifyAmount);
            float period = Mathf.Max(10f, ModConfig.SunBlueGlassSeconds.Value);
            if (Blue && OnShore && IsDay && Blend > 0.5f && InSunlight(me))
            {
                glassTick += Time.deltaTime;
                // Each step adds one unit, so a full period adds 100 units. A 60 s period adds one
                // unit every 0.6 s. The period never goes below 10 s.
                float step = period / 100f;
                if (glassTick < step) return;
                // Subtracting the step rather than zeroing it keeps the remainder, so the rate
                // does not depend on frame time.
                glassTick -= step;
                me.refs.afflictions.AddPetrify(1);
                SunGlass++;
                return;
            }
            // Leaving the sunlight drops the partly filled step.
            glassTick = 0;
            // Under a blue sun the count only waits in the shade. It drains only once the sun is
            // no longer blue.
            if (SunGlass > 0 && Current != RelicGem.Tenacity)
            {
                glassTick = 0;
                // Drains about 20 units a second.
                int give = Mathf.Min(SunGlass, Mathf.Max(1, Mathf.CeilToInt(Time.deltaTime * 20f)));
                me.refs.afflictions.AddPetrify(-give);
                SunGlass -= give;
                if (SunGlass == 0) Plugin.Log.LogInfo("Blue sun: its glass has melted away.");
            }
        }

        /// <summary>Whether an open parasol with shade left, and not burnt, shields this character.</summary>
        internal static bool ParasolShade(Character me)
        {
            var held = me == null ? null : me.data.currentItem;
            if (held == null || !held.TryGetComponent<Parasol>(out var parasol) || !parasol.isOpen) return false;
            return !Burnt(held) && ParasolLeft(held) > 0f;
        }

        /// <summary>
        /// Burnt once the cooked amount is above 2. The spent-shade step sends three cooks so it
        /// passes that.
        /// </summary>
        private static bool Burnt(Item item) => item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value > 2;

        /// <summary>
        /// The floor of 1 keeps the divisions by ParasolMax off zero.
        /// </summary>
        private static float ParasolMax => Mathf.Max(1f, ModConfig.ParasolShieldSeconds.Value);

        /// <summary>Seconds of shade the parasol has left.</summary>
        internal static float ParasolLeft(Item item) =>
            item.GetData<FloatItemData>(DataEntryKey.Fuel, () => new FloatItemData { Value = ParasolMax }).Value;

        /// <summary>An open parasol under any sun spends its shade; once spent, it burns.</summary>
        private void ParasolTick()
        {
            var me = Character.localCharacter;
            var held = me != null ? me.data.currentItem : null;
            if (held == null || !held.TryGetComponent<Parasol>(out var parasol) || Burnt(held))
            {
                shownParasol = null;
                return;
            }
            // A parasol without fuel data starts with full shade.
            var shade = held.GetData<FloatItemData>(DataEntryKey.Fuel, () => new FloatItemData { Value = ParasolMax });
            // The bar is set again when a different parasol is taken up, so it reads right even
            // while closed.
            if (shownParasol != held)
            {
                shownParasol = held;
                held.SetUseRemainingPercentage(shade.Value / ParasolMax);
            }
            // The drain ignores sanctuary, shore and relics: any sun by day wears down an open
            // parasol.
            if (!parasol.isOpen || !Current.HasValue || !IsDay || !On) return;
            shade.Value = Mathf.Max(0f, shade.Value - Time.deltaTime);
            held.SetUseRemainingPercentage(shade.Value / ParasolMax);
            if (shade.Value > 0f) return;
            // The cooking state goes out by RPC to all, so every client sees the parasol burn.
            // Once Burnt reads true, ParasolTick returns early.
            if (held.TryGetComponent<ItemCooking>(out var cooking))
                for (int n = 0; n < 3; n++)
                    cooking.photonView.RPC("SyncCookingStateRPC", RpcTarget.All, ItemCooking.NetworkedCooking.Cook);
            Plugin.Log.LogInfo("Parasol: its shade is spent - it burns" + (cooking == null ? " (no cooking component: shade gone, look unchanged)" : "") + ".");
        }

        internal static void DevRefillParasol()
        {
            var held = Character.localCharacter?.data.currentItem;
            if (held == null || !held.TryGetComponent<Parasol>(out _))
            {
                Hud.Toast("Hold a parasol", ChoiceScreen.Muted);
                return;
            }
            held.GetData<FloatItemData>(DataEntryKey.Fuel, () => new FloatItemData { Value = ParasolMax }).Value = ParasolMax;
            held.SetUseRemainingPercentage(1f);
            Hud.Toast("Parasol shade refilled", ChoiceScreen.Cream);
        }

        private static bool InSunlight(Character me)
        {
            var sun = DayNightManager.instance.sun;
            if (sun == null) return false;
            // A held glider keeps the sun off.
            var held = me.data.currentItem;
            if (held != null && held.gliderHold) return false;
            // A void run counts as sunlit everywhere, with no cast.
            if (VoidRun.Active) return true;
            // A line cast from 1000 m back along the sun's direction to the player. The player
            // counts as lit when nothing blocks it, or only their own hierarchy does.
            var hit = HelperFunctions.LineCheck(me.Center - sun.transform.forward * 1000f, me.Center, HelperFunctions.LayerType.AllPhysical, 0f, QueryTriggerInteraction.Ignore);
            return hit.transform == null || hit.transform.root == me.transform.root;
        }

        private static MapHandler gemsFor;
        private static readonly Dictionary<int, (string serial, int slot)> withered = new();
        private static readonly Dictionary<int, RelicGem?> biomeGems = new();
        private static readonly Dictionary<int, float> nextLook = new();
        private static readonly HashSet<int> missLogged = new();

        /// <summary>Under a green sun, picks one item of a luggage's contents to wither. The pick holds until the
        /// contents change.</summary>
        internal static int? WitheredCard(Luggage luggage, List<Item> items)
        {
            // Fewer than two items never wither.
            if (!Green || !OnShore || items.Count < 2 || luggage == null) return null;
            // Item IDs in order: any change in contents or order re-rolls the withered slot.
            string serial = string.Join(",", items.Select(i => i.itemID));
            int lug = luggage.GetInstanceID();
            if (!withered.TryGetValue(lug, out var rec) || rec.serial != serial)
            {
                // The upper bound is exclusive, so the slot is always a valid index.
                rec = (serial, UnityEngine.Random.Range(0, items.Count));
                withered[lug] = rec;
                Plugin.Log.LogInfo($"Green sun: {luggage.displayName}'s {items[rec.slot].gameObject.name} card withers.");
            }
            return rec.slot;
        }

        // --- painted sky and sunlight ------------
        private static readonly int AmbStrength = Shader.PropertyToID("_AmbienceStrength");           // global ambience multiplier
        private int shadeScene = -1;

        private float shadeBase = -1f;

        private void LateUpdate()
        {
            if (LightsOut.Active) return;
            int scene = SceneManager.GetActiveScene().handle;
            // A new scene invalidates the saved base, so it is read again on the next use.
            if (scene != shadeScene) { shadeScene = scene; shadeBase = -1f; }
            // SunShade is capped at 0.5, so ambience is at most 50% brighter. Example: base 1,
            // strength 0.3, dim 0.2 gives 1 x 1.3 x 0.8 = 1.04.
            float strength = Shown.HasValue && IsDay ? Mathf.Clamp(ModConfig.SunShade.Value, 0f, 0.5f) * Blend : 0f;
            float dim = BloodMoon.Visuals.AmbientDim;
            if (strength <= 0f && dim <= 0f)
            {
                // When neither effect is active, the saved base is written back once and then
                // forgotten.
                if (shadeBase >= 0f) { Shader.SetGlobalFloat(AmbStrength, shadeBase); shadeBase = -1f; }
                return;
            }
            // The base is read only once, while no effect is applied. Re-reading it each frame
            // would compound the multiplier.
            if (shadeBase < 0f) shadeBase = Shader.GetGlobalFloat(AmbStrength);
            // The blood moon's dim rides the same multiplier as the sun's brightening.
            Shader.SetGlobalFloat(AmbStrength, shadeBase * (1f + strength) * (1f - dim));
        }

        /// <summary>Lifts hunger from the local player when a share lands within its radius.</summary>
        internal static void ReceiveShare(Vector3 origin, float radius, float amount)
        {
            var me = Character.localCharacter;
            if (me == null || me.data.dead || Vector3.Distance(me.Center, origin) > radius) return;
            // Set only for the duration of the subtraction, and the finally clears it even if the
            // call throws.
            Sharing = true;
            try { me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, amount, false, false); }
            finally { Sharing = false; }
        }

        internal static int Eating;
        internal static float Eaten;

        private const float MaxBoost = 2.5f;
        private static RelicGem? boostLogged;

        [HarmonyPatch]
        private static class SkyPatches
        {
            /// <summary>The special-day sky and sun carry the gem's colours while the cycle updates, then their real
            /// values are restored.</summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
            private static void Tint(DayNightManager __instance, out (float day, Color ssun, float skyday, Color top, Color mid, Color bot)? __state)
            {
                __state = null;
                // A null state tells the postfix there is nothing to restore or tint.
                if (!Application.isPlaying || Blend <= 0f || Shown is not RelicGem g)
                {
                    SunFlare.Tint(__instance, default, 0f);
                    return;
                }
                var inst = __instance;
                // The six special-day fields are saved here and put back in the postfix, so the
                // gem colours exist only while UpdateCycle runs and the day's own values survive.
                __state = (inst.specialDaySunBlend, inst.specialSunColor, inst.specialDaySkyBlend,
                           inst.specialTopColor, inst.specialMidColor, inst.specialBottomColor);
                var (sunCol, top, mid, bottom) = Palette(g);
                float mix = Blend * Mathf.Clamp01(ModConfig.SunSky.Value);
                // Max keeps any stronger special-day blend already set. The sun's own blend
                // contributes at most 0.45.
                inst.specialDaySunBlend = Mathf.Max(inst.specialDaySunBlend, 0.45f * mix);
                inst.specialSunColor = sunCol;
                inst.specialDaySkyBlend = Mathf.Max(inst.specialDaySkyBlend, Mathf.Clamp01(ModConfig.SunSkyBlend.Value) * mix);
                inst.specialTopColor = top;
                inst.specialMidColor = mid;
                inst.specialBottomColor = bottom;
                SunFlare.Tint(inst, mid, mix);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
            private static void Restore(DayNightManager __instance, (float day, Color ssun, float skyday, Color top, Color mid, Color bot)? __state)
            {
                if (__state is not { } s) return;
                var inst = __instance;
                (inst.specialDaySunBlend, inst.specialSunColor, inst.specialDaySkyBlend,
                 inst.specialTopColor, inst.specialMidColor, inst.specialBottomColor) = s;
                if (Shown is not RelicGem g || inst.sun == null || !inst.sun.enabled) return;
                float mix = Mathf.Clamp(ModConfig.SunLight.Value, 0f, 1.5f) * Blend * Mathf.Clamp01(ModConfig.SunSky.Value);
                if (mix <= 0f) return;
                Color lit = inst.sun.color;
                // The target keeps the light's brightest channel and takes the gem's hue. For a
                // light of (1, 0.9, 0.8) the target is the palette's mid colour scaled by 1.
                Color target = Palette(g).mid * lit.maxColorComponent;
                target.a = lit.a;
                // The mix can reach 1.5, so the unclamped lerp can overshoot past the target. The
                // next line floors each channel at 0 and keeps the light's own alpha.
                Color meant = Color.LerpUnclamped(lit, target, mix);
                inst.sun.color = new Color(Mathf.Max(0f, meant.r), Mathf.Max(0f, meant.g), Mathf.Max(0f, meant.b), lit.a);

                // Make up for the brightness the tint takes away, up to MaxBoost.
                float together = Luma(lit), meanLuma = Luma(inst.sun.color);
                if (together <= 0.001f || meanLuma <= 0.001f) return;
                // Example: an untinted luma of 0.9 against a tinted 0.45 gives 2. Below 1 it is
                // raised to 1, so the light is never dimmed for brightness, and it is capped at
                // MaxBoost.
                float floor = Mathf.Clamp(together / meanLuma, 1f, MaxBoost);
                // SunBrightness blends from no boost (0) to the full ratio (1), and up to 1.5 goes
                // past it. With a ratio of 2, 0.5 gives x1.5 and 1.5 gives x2.5, the cap.
                float shortfall = Mathf.Clamp(Mathf.LerpUnclamped(1f, floor, Mathf.Clamp(ModConfig.SunBrightness.Value, 0f, 1.5f)), 0.1f, MaxBoost);
                inst.sun.intensity *= shortfall;
                // Logs once per gem, and only at full blend, so the logged ratio is the settled
                // one.
                if (g != boostLogged && Blend >= 1f)
                {
                    boostLogged = g;
                    Plugin.Log.LogInfo($"Sun: {ColorName(g)} light is {meanLuma / together:P0} as bright - boosted x{shortfall:0.00}.");
                }

            }
        }

        internal static bool Sharing;   // set while a share is being applied
}
}
