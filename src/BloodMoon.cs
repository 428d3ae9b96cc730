/*
 * Runs a blood moon event that the master client raises and every client follows through Photon
 * room custom properties. The host decides when a moon rises (nightfall, a relic pickup, a dark
 * rite, a Void call or a dev key), rolls the hazard order and tier, and writes them to the room
 * with SetRoom. Every client, the host included, polls the room four times a second in ReadRoom
 * and copies the values into the static Tier, Order, RelaySlot, MoonLength, StartTime and Active
 * that other code reads. Only the host then runs HostTick, which starts hazards through RunWaves,
 * either all together (stacked) or one per slot (relay), and clears the room key once Elapsed
 * passes Length. Blend eases toward Active each frame and drives the music volume and the nested
 * Visuals patch, which recolours the sky, steers the moon light and draws a mesh disc. Install
 * must run once to create the persistent object whose Update drives all of this.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Zorro.Core;

namespace PeakRoguelike
{
    // A blood moon raised by the host and shared with everyone through the room properties.
    internal class BloodMoon : MonoBehaviour
    {
        /// <summary>
        /// ReadRoom splits this value into at most three parts, so any '|' after the second one
        /// stays inside the binder name. The start time is in PhotonNetwork.Time seconds.
        /// </summary>
        internal const string RoomKey = "prl.bm";     // "tier|startTime|binder"
        /// <summary>
        /// Comma-separated Hazard names. ParseOrder drops unknown names and duplicates and then
        /// fills in any hazard that is missing.
        /// </summary>
        private const string OrderKey = "prl.bmo";    // the night's hazard order
        /// <summary>
        /// A float that only non-master clients read. The host keeps the RelaySlot it set in Rise.
        /// </summary>
        private const string RelayKey = "prl.bmr";    // each hazard's slot when the moon relays
        private const string LengthKey = "prl.bml";   // the host's moon length - clients don't measure it
        /// <summary>
        /// Only the nightfall path in HostTick checks safeUntil. Relic pickups, dark rites and Void
        /// moons can still rise inside this window.
        /// </summary>
        internal const float SafetySeconds = 30f;     // no new moon this soon after one sets
        /// <summary>
        /// Set by Install. Every static entry point returns early while it is null.
        /// </summary>
        private static BloodMoon instance;

        internal const Biome.BiomeType MesaBiome = (Biome.BiomeType)6;
        private const Biome.BiomeType GloomBiome = (Biome.BiomeType)8;
        private const CharacterAfflictions.STATUSTYPE GlassStatus = (CharacterAfflictions.STATUSTYPE)13;

        /// <summary>
        /// Position in Order decides each hazard's strength: see TierOf.
        /// </summary>
        internal enum Hazard { Zombies, Scoutmaster, Tornado, Meteors }
        internal static readonly Hazard[] DefaultOrder =
        {
            Hazard.Zombies, Hazard.Scoutmaster, Hazard.Tornado, Hazard.Meteors,
        };
        /// <summary>
        /// Rebuilt from the room on every poll while a moon is up. It is not reset when the moon
        /// sets, so it keeps the last night's order.
        /// </summary>
        internal static Hazard[] Order { get; private set; } = DefaultOrder; // this night's order
        internal static string Binder { get; private set; } = "";            // who rose it

        internal static readonly Color Blood = new Color(1f, 0.16f, 0.12f);
        internal static readonly Color Ember = new Color(1f, 0.47f, 0.08f);

        /// <summary>
        /// Rise reads this only when no Void hazard was moved to the front.
        /// </summary>
        internal static Hazard? DevFirst;             // dev: force that hazard to the front

        /// <summary>
        /// The raw room string, compared as a whole. Any change, such as a new start time, counts
        /// as a new moon and calls Begin.
        /// </summary>
        private string seenId;                        // the moon value we last rendered
        private float nextPoll;
        private DayNightManager lastDnm;
        private bool wasNight;
        private bool nightfallPending;
        /// <summary>
        /// PhotonNetwork.Time before which a pending nightfall may not raise a moon.
        /// </summary>
        private double safeUntil;
        /// <summary>
        /// Stacked mode sets these one-shot flags so each hazard starts once per moon. Rise clears
        /// them.
        /// </summary>
        private bool huntDone;
        private bool zombiesDone;
        private bool zombiesCleared;
        private bool tornadoDone;
        private bool finalDone;
        /// <summary>
        /// Static so Length can read it. When it is above zero it replaces the tier-based length.
        /// End resets it.
        /// </summary>
        private static float voidLength;
        private int waitTier;                         // a moon waiting until someone leaves safe ground
        private bool risePending;
        /// <summary>
        /// Set by an afternoon relic pickup so that the coming night's nightfall moon is skipped.
        /// </summary>
        private bool skipNextNight;
        /// <summary>
        /// Time.time at which RiseForRelic stops waiting for shared relics.
        /// </summary>
        private float sharedUntil;
        private AudioSource music;
        private AudioClip musicClip;
        private bool musicRestart;
        /// <summary>
        /// Time.time until which a dev preview plays at full volume whatever Blend is.
        /// </summary>
        private float previewUntil;
        private float menuBlend;
        private float nextMuteScan;
        private double expectStart = -1;              // the moon just raised; wait it out
        /// <summary>
        /// StartTime of the moon this host last ended. It stops HostTick from ending or driving
        /// that moon again while the room still shows it.
        /// </summary>
        private double endedFor = -1;
        private double stagesFor = -1;                // StartTime whose tier effects are started
        private string waitBinder = "";               // who rose the waiting moon
        private string riseBinder = "";
        /// <summary>
        /// Actor numbers of the modded players whose shared relic the next moon waits for.
        /// </summary>
        private readonly HashSet<int> sharedWaiting = new HashSet<int>();
        /// <summary>
        /// Index into Order of the hazard that owns the current relay slot, or -1 when none has
        /// started.
        /// </summary>
        private int relayAt = -1;
        /// <summary>
        /// Fade multiplier for the music restart: it falls to 0 before the clip replays, then
        /// climbs back to 1.
        /// </summary>
        private float musicGain = 1f;
        /// <summary>
        /// Game music sources muted while the menu plays this song, kept so they can be unmuted.
        /// </summary>
        private readonly HashSet<AudioSource> muted = new HashSet<AudioSource>();
        /// <summary>
        /// Falls to 0 while the local player is on safe ground outside the menu, so the song fades
        /// there.
        /// </summary>
        private float safeGain = 1f;

        /// <summary>
        /// Adds to the moon's length for each tier above 1; see EffectsEnd. Negative settings count
        /// as 0.
        /// </summary>
        private static float Gap => Mathf.Max(0f, ModConfig.BmWaveGap.Value);
        internal static float WaveFor => Mathf.Max(5f, ModConfig.BmWaveLength.Value);

        internal static bool Active { get; private set; }

        // Tier = the relic colours the squad holds when the moon rises.
        internal static int Tier { get; private set; }
        // Stacked: the first hazard in the order runs at the full tier, each later one a tier lower.
        // Relay: the first `Tier` hazards each run once.
        internal static int TierOf(Hazard h)
        {
            // Stacked example: Order [Tornado, Zombies, Scoutmaster, Meteors] at Tier 3 gives
            // Tornado 3, Zombies 2, Scoutmaster 1, Meteors 0. A hazard later than the tier comes
            // out 0 or negative, and RunWaves starts only those at 1 or more. In relay mode the
            // first Tier entries get 1 and the rest get 0.
            int i = Array.IndexOf(Order, h);
            if (!Relay) return i >= 0 ? Tier - i : 0;
            return i >= 0 && i < Tier ? 1 : 0;
        }

        // In relay mode each hazard owns an equal slot of the moon and `Tier` of them run.
        internal static int ScoutmasterTier => Relay && TierOf(Hazard.Scoutmaster) >= 1 ? 2 : TierOf(Hazard.Scoutmaster);
        /// <summary>
        /// Host: set in Rise from config, and 0 for a Void moon. Clients: read from RelayKey on
        /// each poll.
        /// </summary>
        internal static float RelaySlot { get; private set; } // seconds per hazard; 0 = stacked
        internal static bool Relay => RelaySlot > 0f;
        internal static string OrderLabel => string.Join(" > ", Order);

        internal static double StartTime { get; private set; }
        internal static float Blend { get; private set; }           // 0..1 the look fades in and out
        /// <summary>
        /// Measured on the shared Photon clock, so every client gets the same elapsed time from the
        /// same StartTime.
        /// </summary>
        internal static float Elapsed => Active ? (float)(PhotonNetwork.Time - StartTime) : 0f;

        /// <summary>
        /// The object is kept across scene loads and hidden from the hierarchy. It also carries the
        /// Meteors component, and the music starts loading in the background at once.
        /// </summary>
        internal static void Install()
        {
            var go = new GameObject("PEAK Roguelike - Blood Moon");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<BloodMoon>();
            go.AddComponent<Meteors>();
            instance.StartCoroutine(instance.LoadMusic());
        }

        internal static bool GloomRun => MapHandler.Exists && Singleton<MapHandler>.Instance.BiomeIsPresent(GloomBiome);
        internal static bool MesaRun => MapHandler.Exists && Singleton<MapHandler>.Instance.BiomeIsPresent(MesaBiome);

        /// <summary>
        /// True only inside a level that has a day/night manager and a map, and not in the airport.
        /// </summary>
        private static bool InRun =>
            DayNightManager.instance != null && GameUtils.instance != null && !GameUtils.instance.m_inAirport && MapHandler.Exists;

        private static bool IsNight => InRun && DayNightManager.instance.isDay < 0.5f;

        /// <summary>
        /// Tier is clamped to 1..4 first. Example: tier 3, gap 10 s, wave 60 s gives 2 × 10 + 60 =
        /// 80 s.
        /// </summary>
        internal static float EffectsEnd(int tier) => (Mathf.Clamp(tier, 1, 4) - 1) * Gap + WaveFor;

        /// <summary>
        /// Host-side length, used by HostTick to decide when to call End.
        /// </summary>
        internal static float Length
        {
            get
            {
                if (voidLength > 0f) return voidLength;
                // Relay example: tier 3 with 20 s slots lasts 60 s.
                return Relay ? Mathf.Clamp(Tier, 1, 4) * RelaySlot : EffectsEnd(Tier);
            }
        }

        /// <summary>
        /// The length that clients use for Progress: the host's LengthKey when it is present,
        /// otherwise a local guess from LengthFor.
        /// </summary>
        internal static float MoonLength { get; private set; }
        internal static bool LengthFromHost { get; private set; }

        /// <summary>
        /// Same formula as Length, but on explicit values, so ReadRoom and Rise do not depend on
        /// the statics they are about to change.
        /// </summary>
        private static float LengthFor(int tier, float relay, float length)
        {
            if (length > 0f) return length;
            return relay > 0f ? Mathf.Clamp(tier, 1, 4) * relay : EffectsEnd(tier);
        }

        /// <summary>
        /// Reports 1 while no moon is up. The Max(1) guard stops a zero length from dividing by
        /// zero.
        /// </summary>
        internal static float Progress => Active ? Mathf.Clamp01(Elapsed / Mathf.Max(1f, MoonLength)) : 1f;

        /// <summary>
        /// A one-line status string for display. It uses the default BmMoonPath value as the mod's
        /// own rise-and-set arc.
        /// </summary>
        internal static string MoonFacts
        {
            get
            {
                string path = ModConfig.BmMoonPath.Value == default
                    ? $"rises and sets ({ModConfig.BmMoonLow.Value:0}° to {ModConfig.BmMoonHigh.Value:0}°)"
                    : "the game's path";
                string moon = Visuals.MoonUp
                    ? $"moon at {Visuals.MoonHeight:0.0}° (the game's own: {Visuals.GameMoonHeight:0.0}°), {(Visuals.Steering ? "steered by the mod" : "not steered")}"
                    : "moon down (daytime)";
                string through = Active
                    ? $", {Progress * 100f:0}% through {MoonLength:0}s ({(LengthFromHost ? "length from the host" : "length guessed")})"
                    : "";
                return $"Moon: {moon}; blend {Blend:0.00}; path: {path}{through}";
            }
        }

        /// <summary>
        /// Host only. A Void moon is tier 1 with the chosen hazard first and stacked, because only
        /// is non-null. TierOf then gives only that hazard 1, so it runs alone for the given
        /// seconds.
        /// </summary>
        internal static void VoidMoon(Hazard h, float seconds)
        {
            if (instance == null || !PhotonNetwork.IsMasterClient || !InRun || !ModConfig.BloodMoon.Value) return;
            instance.nightfallPending = false;
            instance.Rise(1, "", h, seconds);
        }

        private void Update()
        {
            // Dividing deltaTime by 6 makes a full fade in or out take six seconds.
            Blend = Mathf.MoveTowards(Blend, Active ? 1f : 0f, Time.deltaTime / 6f);
            Visuals.Tick();
            TickMusic();
            // Visuals and music update every frame. Reading the room and the host logic run at
            // most every 0.25 s.
            if (Time.time < nextPoll) return;
            nextPoll = Time.time + 0.25f;
            ReadRoom();
            if (Active) Announce();
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) HostTick();
        }

        /// <summary>
        /// Runs on every client. It is the only place the shared statics are filled from the room.
        /// </summary>
        private void ReadRoom()
        {
            string value = null;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var v) && v is string s)
                value = s;

            // A moon key left behind after the run ended counts as no moon.
            if (value != null && !InRun) value = null; // lingered in a finished run: that night is over

            if (value == null)
            {
                if (Active) Plugin.Log.LogInfo("Blood moon over.");
                // The report and the glass heal run only when a moon ends while still inside a
                // run. Each client heals its own character.
                if (Active && InRun) { RunReport.MoonOver(); SurviveGlass(); }
                Active = false;
                seenId = null;
                return;
            }

            var parts = value.Split(new[] { '|' }, 3);
            // A malformed value leaves the previous state untouched and Active unchanged.
            if (parts.Length < 2 ||
                !int.TryParse(parts[0], out int tier) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)) return;

            bool wasActive = Active;
            // Glide from where the arc stood instead of snapping.
            if (seenId != value && Blend > 0f) Visuals.MoveFrom(Progress);
            Tier = tier;
            string orderValue = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(OrderKey, out var o) ? o as string : null;
            Order = ParseOrder(orderValue);
            // The master skips this so it keeps the RelaySlot that Rise chose.
            if (!PhotonNetwork.IsMasterClient)
                RelaySlot = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RelayKey, out var r) && r is float slot ? slot : 0f;
            bool allotted = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(LengthKey, out var l) && l is float ls && ls > 0f;
            // When the key is missing, the length is guessed from the tier and RelaySlot, without
            // any Void length.
            MoonLength = allotted ? (float)l : LengthFor(tier, RelaySlot, 0f);
            if (seenId != value && !allotted)
                Plugin.Log.LogInfo($"Blood moon: the host sent no length (an older build?) - guessing {MoonLength:0}s.");
            LengthFromHost = allotted;
            if (seenId != value && string.IsNullOrEmpty(orderValue))
                Plugin.Log.LogWarning("Blood moon: no hazard order from the host (an older build?) - using the default order.");
            StartTime = start;
            Binder = parts.Length > 2 ? parts[2] : "";
            Active = true;
            // wasActive true means this value replaced a moon already showing, so Begin treats it
            // as a restart.
            if (seenId != value) { seenId = value; Begin(wasActive); }
        }

        private void Begin(bool restart)
        {
            Plugin.Log.LogInfo($"Blood moon rises: tier {Tier}{(restart ? " (restarted)" : "")}, order {OrderLabel}.");
            Hud.BloodBanner("", "BLOOD MOON", Blood); // the tier lives in the panel; here it's just the mood
            StartMusic(restart);
        }

        private void Announce() { }

        /// <summary>
        /// Host only. Tracks day and night edges, raises waiting or nightfall moons, and drives and
        /// ends the active one.
        /// </summary>
        private void HostTick()
        {
            var dnm = DayNightManager.instance;
            // A new DayNightManager, such as after a scene change, resets wasNight to the current
            // state, so no false nightfall edge is seen.
            if (dnm != lastDnm)
            {
                lastDnm = dnm;
                wasNight = IsNight;
            }
            bool night = IsNight;

            // Outside a run, any moon key is cleared and all pending state is dropped.
            if (!InRun)
            {
                // The key, not Active: ReadRoom has already cleared Active outside a run.
                if (PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomKey)) SetRoom(null);
                wasNight = false;       // a new run always opens on day
                nightfallPending = false;
                skipNextNight = false;
                sharedWaiting.Clear();
                waitTier = 0;
                return;
            }

            // A waiting moon rises as soon as someone leaves safe ground.
            if (waitTier > 0 && !EveryoneSafe())
            {
                // The waiting tier is raised to the current relic count if that is higher.
                // Example: it waited at 2 and the squad now holds 3, so it rises at 3.
                int tier = Mathf.Clamp(Mathf.Max(waitTier, RunState.SquadRelics()), 1, 4);
                waitTier = 0;
                nightfallPending = false;
                Plugin.Log.LogInfo("Someone left safe ground - the waiting blood moon rises.");
                Rise(tier, waitBinder);
            }

            // A night that begins while a moon is up clears the skip flag. No Nightfall call
            // happens for that night, so the skip would otherwise carry over to the next one.
            if (night && !wasNight && Active) skipNextNight = false;
            if (!Active)
            {
                // The pending flag survives until the safety window passes, but only while it
                // stays night.
                if (night && !wasNight) nightfallPending = true;
                if (!night) nightfallPending = false;
                if (nightfallPending && PhotonNetwork.Time >= safeUntil)
                {
                    nightfallPending = false;
                    Nightfall();
                }
            }
            else if (StartTime != endedFor)
            {
                // Hold off while the room still shows the previous moon: 5s is past network lag.
                if (!(expectStart >= 0 && StartTime != expectStart && PhotonNetwork.Time - expectStart < 5))
                {
                    expectStart = -1;
                    RunWaves();
                    // Uses the host's Length, so a Void length or the relay slots decide when the
                    // moon sets.
                    if (Elapsed >= Length) End();
                }
            }
            wasNight = night;
        }

        /// <summary>
        /// An empty squad counts as not safe, so a moon raised with nobody alive does not wait.
        /// </summary>
        private static bool EveryoneSafe()
        {
            var alive = Squad.Alive();
            return alive.Count > 0 && alive.All(Sanctuary.Safe);
        }

        /// <summary>
        /// Rises at once unless every living squad member is on safe ground. While waiting it keeps
        /// the highest tier asked for and the most recent binder.
        /// </summary>
        private void RiseOrWait(int tier, string binder)
        {
            if (!EveryoneSafe()) { waitTier = 0; Rise(tier, binder); return; }
            if (waitTier == 0) Plugin.Log.LogInfo($"Blood moon (tier {tier}) waits: the whole squad is on safe ground.");
            waitTier = Mathf.Max(waitTier, tier);
            waitBinder = binder;
        }

        /// <summary>
        /// Replaces any active moon: it stops its effects, rolls a fresh order, writes the room and
        /// re-reads it at once so the statics are current this tick.
        /// </summary>
        private void Rise(int tier, string binder, Hazard? only = null, float length = 0f)
        {
            if (Active) StopEffects(); // a new moon replaces an old one - no doubled tornadoes
            voidLength = length;       // 0 = the usual length for the tier
            // The "R" round-trip format makes the parsed value equal to what ReadRoom parses from
            // the room, so expectStart and StartTime can be compared exactly.
            string start = PhotonNetwork.Time.ToString("R", CultureInfo.InvariantCulture);
            expectStart = double.Parse(start, CultureInfo.InvariantCulture);
            endedFor = -1;
            var rolled = RelicShuffle.MoonOrder(out string shuffleNote);
            // Remove returns false when the hazard is not in the rolled list, and then the
            // DevFirst branch is tried instead.
            if (only is Hazard h && rolled.Remove(h)) // the Void's chosen hazard sorts first
            {
                rolled.Insert(0, h);
                shuffleNote += $", the Void's turn for {h}";
            }
            else if (DevFirst is Hazard d && rolled.Remove(d))
            {
                rolled.Insert(0, d);
                shuffleNote += $", F8 put {d} first";
            }
            // Relay: one hazard at a time, each owning an equal slot. A Void moon always stacks.
            RelaySlot = only == null && ModConfig.BmRelay.Value ? Mathf.Max(5f, ModConfig.BmRelaySeconds.Value) : 0f;
            Plugin.Log.LogInfo("Blood moon order (host): " + string.Join(" > ", rolled) + " - shuffled from " + shuffleNote +
                (Relay ? $"; relay, {RelaySlot:0}s each." : "; stacked."));
            // LengthFor includes voidLength here, so clients receive the Void length through
            // LengthKey.
            SetRoom(tier + "|" + start + "|" + binder, string.Join(",", rolled), RelaySlot, LengthFor(tier, RelaySlot, voidLength));
            huntDone = zombiesDone = zombiesCleared = tornadoDone = finalDone = false;
            relayAt = -1;     // no hazard owned yet: the next RunWaves picks the night's first
            // -2 tells RunWaves that this moon is new, so its cleared flags are kept rather than
            // rebuilt from elapsed time.
            stagesFor = -2;   // RunWaves starts this moon's effects on its first tick
            ReadRoom();
            Plugin.Log.LogInfo(only != null ? $"The Void: blood moon ({only}) for {voidLength:0}s."
                : (binder.Length > 0 ? $"{binder} bound a relic - blood moon tier {tier}."
                : $"Nightfall with {tier} relic colour(s) held - blood moon."));
            if (only == null)
                Plugin.Log.LogInfo($"Blood moon tier {tier} counted: {RunState.TierLabel()}.");
        }

        /// <summary>
        /// endedFor is set before the key is cleared so HostTick ignores the moon until the room
        /// reflects the removal. safeUntil then holds off the next nightfall moon.
        /// </summary>
        private void End()
        {
            endedFor = StartTime;
            SetRoom(null);
            StopEffects();
            safeUntil = PhotonNetwork.Time + SafetySeconds;
            nightfallPending = false;
            voidLength = 0f;
            Plugin.Log.LogInfo("Blood moon sets.");
        }

        // Surviving the moon takes some glass off the local character.
        private static void SurviveGlass()
        {
            try
            {
                Character c = Character.localCharacter;
                int heal = ModConfig.BmSurviveGlassHeal.Value;
                if (c == null || c.data.dead || heal <= 0 || VoidRun.Active) return;
                int glass = c.data.petrifyAmount;
                if (glass <= 0) return;
                int taken = Mathf.Min(heal, glass);
                CharacterAfflictions afflictions = c.refs.afflictions;
                afflictions.AddPetrify(-taken);
                afflictions.PlayParticle(GlassStatus);
                // StatusSFX is looked up and called through reflection, and the call is skipped
                // when no such method is found.
                AccessTools.Method(typeof(CharacterAfflictions), "StatusSFX")?.Invoke(afflictions, new object[] { GlassStatus, 1f });
                Plugin.Log.LogInfo($"Survived the blood moon: {taken} glass gone ({glass} -> {glass - taken}).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blood moon glass heal failed: " + e.Message);
            }
        }

        /// <summary>
        /// Stops all four hazards whatever the mode or tier.
        /// </summary>
        private static void StopEffects()
        {
            ScoutmasterHunt.Stop();
            BloodZombies.Clear();
            Meteors.Stop();
            BloodTornado.KillAll();
        }

        /// <summary>
        /// Host only. Several pickups close together share one coroutine: risePending blocks a
        /// second start, and the last binder's name is used.
        /// </summary>
        internal static void RelicTaken(string binder)
        {
            if (instance == null || !PhotonNetwork.IsMasterClient) return;
            if (!ModConfig.DevMoonOnPickup.Value)
            {
                Plugin.Log.LogInfo(binder + " took a relic - no moon on pickup (BloodMoonOnPickup is off).");
                return;
            }
            instance.riseBinder = binder;
            if (!instance.risePending) instance.StartCoroutine(instance.RiseForRelic());
        }

        private IEnumerator RiseForRelic()
        {
            risePending = true;
            // A short pause, then a wait for modded players to claim shared relics until
            // sharedUntil passes.
            yield return new WaitForSeconds(1.5f);
            // Shared relics: wait for the other scouts to take theirs, or until the wait runs out.
            while (sharedWaiting.Count > 0 && Time.time < sharedUntil)
            {
                if (PhotonNetwork.CurrentRoom != null)
                    sharedWaiting.RemoveWhere(actor => PhotonNetwork.CurrentRoom.GetPlayer(actor, false) == null);
                yield return new WaitForSeconds(0.25f);
            }
            if (sharedWaiting.Count > 0)
                Plugin.Log.LogInfo($"Shared relics: stopped waiting for {sharedWaiting.Count} scout(s).");
            sharedWaiting.Clear();
            risePending = false;
            if (!InRun) yield break;

            nightfallPending = false;
            // A pickup after 11.5 on the day clock with moon-every-night on sets skipNextNight, so
            // the pickup moon stands in for that night's nightfall moon.
            bool afternoon = !IsNight && DayNightManager.instance.timeOfDay >= 11.5f;
            if (afternoon && ModConfig.DevMoonEveryNight.Value) skipNextNight = true;
            Plugin.Log.LogInfo(riseBinder + " took a relic - blood " + (IsNight ? "moon" : "eclipse") + " now" +
                (IsNight ? "." : afternoon ? " (afternoon: tonight stays calm)." : " (morning: tonight's moon still rises)."));
            // Tier is the squad's relic count clamped to 1..4. A squad with no relics still gets
            // tier 1 here.
            RiseOrWait(Mathf.Clamp(RunState.SquadRelics(), 1, 4), riseBinder);
        }

        private void Nightfall()
        {
            // The skip flag is consumed first, so it is cleared even when the config checks below
            // return early.
            bool sleepless = skipNextNight; skipNextNight = false;
            if (!ModConfig.BloodMoon.Value || !ModConfig.Relics.Value) return;

            int relics = RunState.SquadRelics();
            // The nightfall moon needs moon-every-night on and at least one relic. Otherwise the
            // night stays calm.
            if (!ModConfig.DevMoonEveryNight.Value || relics <= 0)
            {
                Plugin.Log.LogInfo("Nightfall - a calm night.");
                return;
            }
            if (sleepless)
            {
                Plugin.Log.LogInfo("Nightfall - calm: the day's pickup moon stands in for tonight's.");
                return;
            }
            RiseOrWait(Mathf.Clamp(relics, 1, 4), "");
        }

        /// <summary>
        /// Host only. Does nothing when the binder is the only player in the room. With wait on,
        /// every other player with the mod is added to sharedWaiting, and the wait lasts at least 5
        /// s.
        /// </summary>
        internal static void ShareRelic(RelicGem gem, int binderActor, bool wait = true)
        {
            if (instance == null || !PhotonNetwork.IsMasterClient || !ModConfig.DevShareRelics.Value || !ModConfig.Relics.Value) return;
            if (PhotonNetwork.PlayerList.All(p => p.ActorNumber == binderActor)) return;

            if (wait)
            {
                foreach (var p in PhotonNetwork.PlayerList)
                    if (p.ActorNumber != binderActor && Modless.HasMod(p))
                        instance.sharedWaiting.Add(p.ActorNumber);
                instance.sharedUntil = Time.time + Mathf.Max(5f, ModConfig.DevShareWait.Value);
            }
            Plugin.Log.LogInfo($"Shared relics: {gem} offered to the other scouts{(wait ? $" - the moon waits for {instance.sharedWaiting.Count}" : "")}.");
            Net.SharedRelic(gem, binderActor);
        }

        /// <summary>
        /// Called when a player has taken their shared relic, which shortens RiseForRelic's wait.
        /// </summary>
        internal static void SharedDone(int actor)
        {
            if (instance == null || !PhotonNetwork.IsMasterClient) return;
            instance.sharedWaiting.Remove(actor);
        }

        /// <summary>
        /// Host only. Raises a moon tier-clamped from the relic count, through RiseOrWait so it can
        /// still wait on safe ground.
        /// </summary>
        internal static void DarkRite(string who)
        {
            if (instance == null || !PhotonNetwork.IsMasterClient || !InRun) return;
            if (!ModConfig.BloodMoon.Value || !ModConfig.BmDarkRites.Value) return;
            int tier = Mathf.Clamp(RunState.SquadRelics(), 1, 4);
            Plugin.Log.LogInfo($"{who} performed a dark rite - blood {(IsNight ? "moon" : "eclipse")} at tier {tier}.");
            instance.nightfallPending = false;
            instance.RiseOrWait(tier, who);
        }

        /// <summary>
        /// Host only. Starts and stops hazards for the current moon, with Elapsed as its clock.
        /// </summary>
        private void RunWaves()
        {
            float t = Elapsed;
            // Any first sight of a StartTime that was not marked fresh by Rise means the moon was
            // already running. Past the first second, hazards are treated as started and the relay
            // jumps to the current slot without starting its hazard again.
            if (stagesFor != StartTime)
            {
                bool fresh = stagesFor == -2;
                stagesFor = StartTime;
                if (!fresh)
                {
                    // Took over a moon already under way: don't restart what it began.
                    huntDone = zombiesDone = tornadoDone = finalDone = t > 1f;
                    zombiesCleared = false;
                    relayAt = t > 1f ? RelayIndex(t) : -1;
                }
            }

            if (Relay)
            {
                // On a slot change the previous hazard is stopped and the new one gets the rest of
                // its slot. Example: 20 s slots at t = 25 gives slot 1 with 40 − 25 = 15 s left.
                int slot = RelayIndex(t);
                if (slot != relayAt)
                {
                    if (relayAt >= 0) StopHazard(Order[relayAt]);
                    relayAt = slot;
                    float left = (slot + 1) * RelaySlot - t;
                    Plugin.Log.LogInfo($"Blood moon relay: {Order[slot]} for {left:0}s ({slot + 1} of {Mathf.Clamp(Tier, 1, 4)}).");
                    StartHazard(Order[slot], left, true);
                }
                // BloodZombies.HostTick runs on every pass in both modes.
                BloodZombies.HostTick();
                return;
            }

            // Stacked hazards all start on the same tick and each runs until Length. Gap only
            // lengthens the moon; it does not stagger the starts.
            float remaining = Length - t;
            if (TierOf(Hazard.Scoutmaster) >= 1 && !huntDone)
            {
                huntDone = true;
                // alone is true only at tier 1, where a single hazard is running.
                StartHazard(Hazard.Scoutmaster, remaining, Tier <= 1);
            }
            if (TierOf(Hazard.Zombies) >= 1 && !zombiesDone)
            {
                zombiesDone = true;
                StartHazard(Hazard.Zombies, remaining, Tier <= 1);
            }
            if (TierOf(Hazard.Tornado) >= 1 && !tornadoDone)
            {
                tornadoDone = true;
                StartHazard(Hazard.Tornado, remaining, Tier <= 1);
            }
            if (TierOf(Hazard.Meteors) >= 1 && !finalDone)
            {
                finalDone = true;
                StartHazard(Hazard.Meteors, remaining, Tier <= 1);
            }
            BloodZombies.HostTick();
        }

        /// <summary>
        /// Slot index from elapsed time, capped at the last slot the tier allows. Example: tier 2,
        /// 20 s slots, t = 50 gives floor 2, clamped to 1.
        /// </summary>
        private static int RelayIndex(float t) =>
            Mathf.Clamp(Mathf.FloorToInt(t / Mathf.Max(1f, RelaySlot)), 0, Mathf.Min(Mathf.Clamp(Tier, 1, 4), Order.Length) - 1);

        /// <summary>
        /// Each hazard starts only if its own config toggle is on. Meteors use the glass toggle
        /// when the map has the gloom biome.
        /// </summary>
        private static void StartHazard(Hazard h, float seconds, bool alone)
        {
            switch (h)
            {
                case Hazard.Scoutmaster:
                    if (ModConfig.BmScoutmaster.Value) ScoutmasterHunt.Steer(seconds);
                    break;
                case Hazard.Zombies:
                    if (ModConfig.BmZombies.Value) BloodZombies.Spawn(seconds);
                    break;
                case Hazard.Tornado:
                    if (ModConfig.BmTornado.Value) BloodTornado.Spawn(seconds, alone);
                    break;
                case Hazard.Meteors:
                    if (GloomRun ? ModConfig.BmGlassMeteors.Value : ModConfig.BmMeteors.Value) Meteors.Begin(seconds, alone);
                    break;
            }
        }

        private static void StopHazard(Hazard h)
        {
            switch (h)
            {
                case Hazard.Scoutmaster: ScoutmasterHunt.Stop(); break;
                case Hazard.Zombies: BloodZombies.Clear(); break;
                case Hazard.Tornado: BloodTornado.KillAll(); break;
                case Hazard.Meteors: Meteors.Stop(); break;
            }
        }

        /// <summary>
        /// A null value clears RoomKey, and LengthKey too when no length is passed. Order and relay
        /// are written only when they are given, so End leaves the old ones in the room. Nothing is
        /// sent outside a room.
        /// </summary>
        private static void SetRoom(string value, string order = null, float relay = -1f, float length = -1f)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            var props = new ExitGames.Client.Photon.Hashtable { [RoomKey] = value };
            if (order != null) props[OrderKey] = order;
            if (relay >= 0f) props[RelayKey] = relay;
            if (length >= 0f) props[LengthKey] = length;
            else if (value == null) props[LengthKey] = null;
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }

        /// <summary>
        /// Example: "Tornado,Tornado,Foo" gives Tornado, then Zombies, Scoutmaster and Meteors
        /// appended in their default order.
        /// </summary>
        private static Hazard[] ParseOrder(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return DefaultOrder;
            var list = new List<Hazard>();
            foreach (string part in raw.Split(','))
                if (Enum.TryParse(part, out Hazard h) && !list.Contains(h)) list.Add(h);
            foreach (Hazard h in DefaultOrder)
                if (!list.Contains(h)) list.Add(h);
            return list.ToArray();
        }

        /// <summary>
        /// A null hazard returns the order to shuffled. Any hazard raises a tier 1 moon at once
        /// with that hazard forced first.
        /// </summary>
        internal static void DevAlone(Hazard? h)
        {
            DevFirst = h;
            if (h == null)
            {
                Hud.Toast("Blood moon order: shuffled", Blood);
                return;
            }
            DevStart(1);
        }

        /// <summary>
        /// Tier 0 or below ends the moon. Otherwise the clock jumps just past dayEnd and is synced
        /// to everyone. Marking wasNight stops HostTick from also seeing a nightfall edge.
        /// </summary>
        internal static void DevStart(int tier)
        {
            if (instance == null || !PhotonNetwork.IsMasterClient) return;
            if (tier <= 0)
            {
                SetRoom(null);
                StopEffects();
                Hud.Toast("Blood moon ended (dev)", Blood);
                return;
            }
            if (!InRun)
            {
                Hud.Toast("Start a run first", Blood);
                return;
            }
            DayNightManager dnm = DayNightManager.instance;
            float time = dnm.dayEnd + 0.05f;
            dnm.setTimeOfDay(time);
            dnm.photonView.RPC("RPCA_SyncTime", RpcTarget.All, dnm.dayCount, time);
            instance.wasNight = true;
            instance.nightfallPending = false;
            instance.Rise(Mathf.Clamp(tier, 1, 4), "");
        }

        /// <summary>
        /// Creates a non-spatial source once, and routes it through the game's Music mixer group
        /// when Meteors can find it.
        /// </summary>
        private void EnsureMusicSource()
        {
            if (music == null)
            {
                music = gameObject.AddComponent<AudioSource>();
                music.spatialBlend = 0f;
                music.playOnAwake = false;
            }
            if (music.outputAudioMixerGroup == null)
            {
                music.outputAudioMixerGroup = Meteors.MixerGroup("Music");
                Plugin.Log.LogInfo(music.outputAudioMixerGroup != null
                    ? "Blood moon music plays through the game's '" + music.outputAudioMixerGroup.name + "' channel."
                    : "Blood moon music: game Music channel not found - the in-game music slider won't affect it.");
            }
        }

        /// <summary>
        /// Plays the clip at full configured volume for ten seconds whatever Blend is. It does not
        /// restart a clip already playing.
        /// </summary>
        internal static void DevPreviewMusic()
        {
            if (instance == null || instance.musicClip == null)
            {
                Hud.Toast("No blood moon music loaded", ChoiceScreen.Cream);
                return;
            }
            instance.EnsureMusicSource();
            if (!instance.music.isPlaying)
            {
                instance.musicGain = 1f;
                instance.PlayFromTop();
            }
            instance.previewUntil = Time.time + 10f;
        }

        /// <summary>
        /// On a restart while the clip plays, the music fades out first and TickMusic replays it
        /// from the top.
        /// </summary>
        private void StartMusic(bool restart)
        {
            if (musicClip == null) return;
            EnsureMusicSource();
            if (restart && music.isPlaying)
            {
                musicRestart = true; // fade out, then start again from the top
                return;
            }
            musicRestart = false;
            musicGain = 1f;
            PlayFromTop();
        }

        /// <summary>
        /// Starts silent. TickMusic sets the real volume on the same frame.
        /// </summary>
        private void PlayFromTop()
        {
            music.clip = musicClip;
            music.loop = ModConfig.BmMusicLoop.Value;
            music.volume = 0f;
            music.Play();
        }

        /// <summary>
        /// Fades the menu song in over 2.5 s and out over 1 s, forces looping in the menu, and
        /// mutes game music every half second. Leaving the menu unmutes every source it muted.
        /// </summary>
        private void TickMenuMusic()
        {
            bool menu = Ambiance.InMenu && ModConfig.MenuMusic.Value && musicClip != null;
            menuBlend = Mathf.MoveTowards(menuBlend, menu ? 1f : 0f, Time.deltaTime / (menu ? 2.5f : 1f));
            if (menu)
            {
                EnsureMusicSource();
                if (!music.isPlaying)
                {
                    musicGain = 1f;
                    PlayFromTop();
                    music.loop = true;
                }
                if (Time.time >= nextMuteScan)
                {
                    nextMuteScan = Time.time + 0.5f;
                    MuteGameMusic();
                }
            }
            else if (muted.Count > 0)
            {
                foreach (AudioSource source in muted)
                    if (source != null) source.mute = false;
                muted.Clear();
            }
        }

        /// <summary>
        /// Game music is any playing, unmuted source whose mixer group name contains "music",
        /// ignoring case.
        /// </summary>
        private void MuteGameMusic()
        {
            foreach (AudioSource source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (source == null || source == music || !source.isPlaying || source.mute) continue;
                var group = source.outputAudioMixerGroup;
                if (group == null || group.name.IndexOf("music", StringComparison.OrdinalIgnoreCase) < 0) continue;
                source.mute = true;
                if (muted.Add(source))
                    Plugin.Log.LogInfo("Menu: muted the game's music '" + source.name + "' for the blood moon song.");
            }
        }

        /// <summary>
        /// Volume = config volume × fade × musicGain, where fade is max(Blend, menuBlend) ×
        /// safeGain. Example: volume 0.8, Blend 0.5, safeGain 1, musicGain 1 gives 0.4. A preview
        /// uses a fade of 1.
        /// </summary>
        private void TickMusic()
        {
            TickMenuMusic();
            if (music == null) return;
            if (musicRestart)
            {
                musicGain = Mathf.MoveTowards(musicGain, 0f, Time.deltaTime / 0.75f);
                if (musicGain <= 0f)
                {
                    musicRestart = false;
                    PlayFromTop();
                }
            }
            else musicGain = Mathf.MoveTowards(musicGain, 1f, Time.deltaTime / 1.5f);
            // Ignored while the menu blend is above zero, so the menu song does not fade on safe
            // ground.
            safeGain = Mathf.MoveTowards(safeGain, Sanctuary.LocalSafe && menuBlend <= 0f ? 0f : 1f, Time.deltaTime / 2.5f);
            if (!music.isPlaying) return;
            bool preview = Time.time < previewUntil;
            music.volume = ModConfig.BmMusicVolume.Value * (preview ? 1f : Mathf.Max(Blend, menuBlend) * safeGain) * musicGain;
            // Stops the source only once the moon, the fade, any preview and the menu song have
            // all ended.
            if (!Active && Blend <= 0f && !preview && menuBlend <= 0f) music.Stop();
        }

        // The first .ogg/.wav/.mp3 next to the DLL, preferring one named "blood moon".
        private IEnumerator LoadMusic()
        {
            string dir = Path.GetDirectoryName(typeof(BloodMoon).Assembly.Location) ?? "";
            var types = new Dictionary<string, AudioType>
            {
                [".ogg"] = AudioType.OGGVORBIS,
                [".wav"] = AudioType.WAV,
                [".mp3"] = AudioType.MPEG,
            };
            List<string> files = Directory.Exists(dir)
                ? Directory.GetFiles(dir)
                    .Where(f => types.ContainsKey(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => Path.GetFileNameWithoutExtension(f).Replace(" ", "").ToLowerInvariant() == "bloodmoon" ? 0 : 1)
                    .ThenBy(f => f)
                    .ToList()
                : new List<string>();

            foreach (string file in files.Take(1))
            {
                AudioType type = types[Path.GetExtension(file).ToLowerInvariant()];
                // The path is turned into a file URI for UnityWebRequest.
                using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Plugin.Log.LogWarning("Couldn't load blood moon music " + file + ": " + request.error);
                        yield break;
                    }
                    musicClip = DownloadHandlerAudioClip.GetContent(request);
                    Plugin.Log.LogInfo($"Blood moon music loaded: {Path.GetFileName(file)} ({musicClip.length:0}s).");
                    yield break;
                }
            }
            Plugin.Log.LogInfo("No .ogg/.wav/.mp3 next to the DLL - blood moons play without music.");
        }

        /// <summary>
        /// Recolours the sky and moon and steers the moon light from a Harmony postfix on the
        /// day/night update, scaled by BloodMoon.Blend.
        /// </summary>
        [HarmonyPatch]
        internal static class Visuals
        {
            private static GameObject disc;
            private static Material discMat;
            private static Light steered;
            private static Quaternion steeredLocal;
            /// <summary>
            /// Progress to glide from after a moon changes, or -1 when no glide is running.
            /// </summary>
            private static float moveFrom = -1f;
            private static float moveAt;
            private const float MoveSeconds = 3f;
            private const float MaxAmbientDim = 0.6f;
            private const float EclipseScale = 1.68f;
            private static DayNightManager moonFor;
            private static Renderer gameMoon;
            private static Material moonMat;

            private static readonly Color NightTop = new Color(0.75f, 0.06f, 0.04f);
            private static readonly Color NightMid = new Color(1f, 0.18f, 0.08f);
            private static readonly Color NightBottom = new Color(1f, 0.3f, 0.15f);
            private static readonly Color DarkTop = new Color(0.06f, 0.005f, 0.005f);
            private static readonly Color DarkMid = new Color(0.3f, 0.03f, 0.02f);
            private static readonly Color DarkBottom = new Color(0.5f, 0.07f, 0.03f);
            private static readonly Color MoonLightColour = new Color(1f, 0.5f, 0.4f);
            private static readonly string[] MoonColorProps = { "_Color", "_BaseColor", "_TintColor", "_EmissionColor", "_MainColor" };
            private static readonly Dictionary<string, Color> moonOriginal = new Dictionary<string, Color>();

            internal static bool Steering { get; private set; }
            internal static bool MoonUp { get; private set; }
            internal static float MoonHeight { get; private set; }
            internal static float GameMoonHeight { get; private set; }
            internal static float AmbientDim { get; private set; }

            /// <summary>
            /// Once the moon has fully faded, control of the moon light is given back.
            /// </summary>
            internal static void Tick()
            {
                if (BloodMoon.Blend <= 0f) HandBack();
            }

            /// <summary>
            /// Restores the local rotation saved when the light was adopted.
            /// </summary>
            private static void HandBack()
            {
                Steering = false;
                if (steered != null) steered.transform.localRotation = steeredLocal;
            }

            /// <summary>
            /// Saves a light's original rotation before steering it. A different light first gets
            /// the previous one's rotation back.
            /// </summary>
            private static void Adopt(Light moon)
            {
                if (steered == moon) return;
                HandBack();
                steered = moon;
                steeredLocal = moon.transform.localRotation;
            }

            internal static void MoveFrom(float progress)
            {
                moveFrom = Mathf.Clamp01(progress);
                moveAt = Time.time;
            }

            /// <summary>
            /// Elevation of a direction in degrees. Example: (1, 1, 0) gives asin(0.707), about
            /// 45°. The tiny floor on magnitude avoids dividing by zero.
            /// </summary>
            private static float Height(Vector3 towards)
            {
                float sin = towards.y / Mathf.Max(1e-06f, towards.magnitude);
                return Mathf.Asin(Mathf.Clamp(sin, -1f, 1f)) * Mathf.Rad2Deg;
            }

            /// <summary>
            /// Blends from the game's own moon direction to the mod's arc by blend. For three
            /// seconds after MoveFrom, the arc target itself slides from the old progress to the
            /// current one.
            /// </summary>
            private static void Steer(DayNightManager dnm, Light moon, float blend)
            {
                Adopt(moon);
                Vector3 game = -moon.transform.forward;
                Vector3 target = Arc(dnm, moon, BloodMoon.Progress);
                if (moveFrom >= 0f)
                {
                    float k = (Time.time - moveAt) / MoveSeconds;
                    if (k >= 1f) moveFrom = -1f;
                    else target = Vector3.Slerp(Arc(dnm, moon, moveFrom), target, Mathf.SmoothStep(0f, 1f, k));
                }
                Vector3 dir = Vector3.Slerp(game, target, Mathf.SmoothStep(0f, 1f, blend));
                if (dir.sqrMagnitude < 0.0001f) return;
                // A light shines along its forward axis, so it faces away from the sky direction.
                moon.transform.rotation = Quaternion.LookRotation(-dir.normalized);
                Steering = true;
                MoonHeight = Height(dir);
            }

            // The moon's own arc over the night: it rises, peaks and sets at the configured heights.
            private static Vector3 Arc(DayNightManager dnm, Light moon, float progress)
            {
                float p = Mathf.Clamp01(progress);
                // Night hours are 24 − dayEnd + dayStart. Example: dayEnd 20 and dayStart 6 give
                // 10 hours.
                Vector3 game = NightDir(dnm, moon, p * (24f - dnm.dayEnd + dnm.dayStart));
                Vector3 flat = new Vector3(game.x, 0f, game.z);
                if (flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
                float low = Mathf.Clamp(ModConfig.BmMoonLow.Value, 0f, 89f);
                float high = Mathf.Clamp(ModConfig.BmMoonHigh.Value, low, 89f);
                float angle = Mathf.Lerp(low, high, Mathf.Sin(Mathf.PI * p)) * Mathf.Deg2Rad;
                return flat.normalized * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
            }

            /// <summary>
            /// Builds a sky rotation from the manager's fields for the time dayEnd + hours, then
            /// applies the moon light's rotation relative to the earth to get a sky direction.
            /// </summary>
            private static Vector3 NightDir(DayNightManager dnm, Light moon, float hours)
            {
                float day = (dnm.dayEnd + hours) / 24f % 1f;
                float t = day;
                float end = dnm.dayEnd / 24f;
                float start = dnm.dayStart / 24f;
                // Times past dayEnd or before dayStart are folded back into the day span, scaled
                // by dayNightRatio.
                if (t > end) t = end - (t - end) * dnm.dayNightRatio;
                else if (t < start) t = start + (start - t) * dnm.dayNightRatio;
                Quaternion sky = Quaternion.Euler(dnm.highNoonRotation + new Vector3(0f, 0f, dnm.angleOffsetZ.Evaluate(day))) *
                                 Quaternion.Euler((t * dnm.rotDir - 0.5f) * 360f, 0f, 0f);
                Quaternion local = Quaternion.Inverse(dnm.earth.rotation) * moon.transform.rotation;
                return -(sky * local * Vector3.forward);
            }

            /// <summary>
            /// Restores the moon light first on every call, so steering starts from the game's
            /// rotation each time rather than building on the last frame.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
            private static void Sky(DayNightManager __instance)
            {
                AmbientDim = 0f;
                HandBack();
                Light gameMoonLight = __instance.moon;
                MoonUp = gameMoonLight != null && gameMoonLight.enabled;
                if (MoonUp)
                {
                    float h = Height(-gameMoonLight.transform.forward);
                    MoonHeight = h;
                    GameMoonHeight = h;
                }

                // The airport or menu sky from Ambiance takes precedence over the blood moon.
                if (Application.isPlaying && Ambiance.SkyStrength > 0f)
                {
                    try { AirportSky(__instance, Ambiance.SkyStrength); }
                    catch (Exception e) { Plugin.Log.LogWarning("Airport sky failed: " + e.Message); }
                    return;
                }

                float blend = BloodMoon.Blend;
                // With no blend, the mod's disc is hidden and the game moon's colours are
                // restored.
                if (blend <= 0f || !Application.isPlaying)
                {
                    HideDisc();
                    RestoreMoon();
                    return;
                }
                try
                {
                    Light moon = __instance.moon;
                    Light sun = __instance.sun;
                    // With no moon light up, the moon plays out as a red eclipse of the sun.
                    if (moon == null || !moon.enabled)
                    {
                        Eclipse(sun, blend);
                        return;
                    }
                    float dark = Mathf.Clamp01(ModConfig.BmNightDarkness.Value);
                    Shader.SetGlobalColor("SkyTopColor", Color.Lerp(Shader.GetGlobalColor("SkyTopColor"), Color.Lerp(NightTop, DarkTop, dark), blend));
                    Shader.SetGlobalColor("SkyMidColor", Color.Lerp(Shader.GetGlobalColor("SkyMidColor"), Color.Lerp(NightMid, DarkMid, dark), blend));
                    Shader.SetGlobalColor("SkyBottomColor", Color.Lerp(Shader.GetGlobalColor("SkyBottomColor"), Color.Lerp(NightBottom, DarkBottom, dark), blend));
                    // Darkness at full blend dims ambient light by up to 0.6.
                    AmbientDim = blend * dark * MaxAmbientDim;
                    if (ModConfig.BmMoonPath.Value == default) Steer(__instance, moon, blend);
                    moon.color = Color.Lerp(moon.color, MoonLightColour, blend);
                    float bright = Mathf.Max(moon.intensity, ModConfig.BmMoonLight.Value);
                    // With darkness 0 the light rises to at least BmMoonLight; with darkness 1 its
                    // intensity is left unchanged.
                    moon.intensity = Mathf.Lerp(moon.intensity, Mathf.Lerp(bright, moon.intensity, dark), blend);
                    ShowNightDisc(__instance, blend);
                }
                catch (Exception e)
                {
                    HandBack();
                    Plugin.Log.LogWarning("Blood sky failed: " + e.Message);
                }
            }

            /// <summary>
            /// Tints the sky and light colours by Ambiance strengths and shows the disc toward the
            /// moon, or the sun when the moon is off.
            /// </summary>
            private static void AirportSky(DayNightManager dnm, float strength)
            {
                Shader.SetGlobalColor("SkyTopColor", Color.Lerp(Shader.GetGlobalColor("SkyTopColor"), Ambiance.SkyTop, strength));
                Shader.SetGlobalColor("SkyMidColor", Color.Lerp(Shader.GetGlobalColor("SkyMidColor"), Ambiance.SkyMid, strength));
                Shader.SetGlobalColor("SkyBottomColor", Color.Lerp(Shader.GetGlobalColor("SkyBottomColor"), Ambiance.SkyBottom, strength));
                float light = Ambiance.LightStrength;
                Color red = new Color(1f, 0.3f, 0.2f);
                if (dnm.sun != null) dnm.sun.color = Color.Lerp(dnm.sun.color, red * dnm.sun.color.maxColorComponent, light);
                if (dnm.moon != null) dnm.moon.color = Color.Lerp(dnm.moon.color, red * dnm.moon.color.maxColorComponent, light);
                SunFlare.Tint(dnm, Ambiance.SkyMid, strength);
                Light body = dnm.moon != null && dnm.moon.enabled ? dnm.moon : dnm.sun;
                Vector3 dir = body != null ? -body.transform.forward : Vector3.up;
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
                // Below about 25° of elevation (y under 0.42), the disc is lifted to 28° along the
                // same heading.
                if (dir.y < 0.42f)
                {
                    const float lift = 28f * Mathf.Deg2Rad; // keep the disc well above the horizon
                    dir = (flat.normalized * Mathf.Cos(lift) + Vector3.up * Mathf.Sin(lift)).normalized;
                }
                ShowDisc(dir, strength);
            }

            /// <summary>
            /// Daytime variant: reddens the sky and sun and shows a dark, larger disc over the sun
            /// only while the sun is above the horizon.
            /// </summary>
            private static void Eclipse(Light sun, float blend)
            {
                float dark = Mathf.Clamp01(ModConfig.BmEclipseDarkness.Value);
                // Even at darkness 0, the sky takes 80 % of the blend.
                float k = blend * Mathf.Lerp(0.8f, 1f, dark);
                Shader.SetGlobalColor("SkyTopColor", Color.Lerp(Shader.GetGlobalColor("SkyTopColor"), Color.Lerp(new Color(0.28f, 0.03f, 0.03f), DarkTop, dark), k));
                Shader.SetGlobalColor("SkyMidColor", Color.Lerp(Shader.GetGlobalColor("SkyMidColor"), Color.Lerp(new Color(0.62f, 0.12f, 0.06f), DarkMid, dark), k));
                Shader.SetGlobalColor("SkyBottomColor", Color.Lerp(Shader.GetGlobalColor("SkyBottomColor"), Color.Lerp(new Color(0.85f, 0.28f, 0.1f), DarkBottom, dark), k));
                AmbientDim = blend * dark * MaxAmbientDim;
                if (sun == null || !sun.enabled)
                {
                    HideDisc();
                    return;
                }
                sun.color = Color.Lerp(sun.color, new Color(1f, 0.34f, 0.2f), blend * 0.85f);
                // At full blend, sun intensity is scaled to 0.7 with darkness 0 and down to 0.2
                // with darkness 1.
                sun.intensity *= Mathf.Lerp(1f, Mathf.Lerp(0.7f, 0.2f, dark), blend);
                Vector3 dir = -sun.transform.forward;
                if (dir.y > 0f)
                {
                    ShowDisc(dir, blend, true);
                    return;
                }
                HideDisc();
            }

            private static void HideDisc()
            {
                if (disc != null && disc.activeSelf) disc.SetActive(false);
            }

            /// <summary>
            /// At night the mod's disc is hidden and the game's own moon mesh is reddened instead.
            /// The search for that mesh runs once per DayNightManager.
            /// </summary>
            private static void ShowNightDisc(DayNightManager dnm, float blend)
            {
                HideDisc();
                if (moonFor != dnm)
                {
                    moonFor = dnm;
                    RestoreMoon();
                    Transform root = dnm.earth != null ? dnm.earth.transform : dnm.transform;
                    // Picks the largest non-particle renderer whose name contains "moon", inactive
                    // ones included.
                    gameMoon = root.GetComponentsInChildren<Renderer>(true)
                        .Where(r => r.name.IndexOf("moon", StringComparison.OrdinalIgnoreCase) >= 0 && !(r is ParticleSystemRenderer))
                        .OrderByDescending(r => r.bounds.extents.sqrMagnitude)
                        .FirstOrDefault();
                    // .material gives this renderer its own material instance, whose original
                    // colours are saved before tinting.
                    moonMat = gameMoon != null ? gameMoon.material : null;
                    moonOriginal.Clear();
                    if (moonMat != null)
                        foreach (string prop in MoonColorProps)
                            if (moonMat.HasProperty(prop)) moonOriginal[prop] = moonMat.GetColor(prop);
                    Plugin.Log.LogInfo(gameMoon != null
                        ? "Blood moon reddens the game's moon '" + gameMoon.name + "' (" + moonMat?.shader?.name + "; colours: " + string.Join(", ", moonOriginal.Keys) + ")."
                        : "Blood moon: game moon object not found - only the light turns red.");
                }
                TintMoon(blend);
            }

            private static void TintMoon(float blend)
            {
                if (moonMat == null) return;
                foreach (var pair in moonOriginal)
                {
                    Color original = pair.Value;
                    // A red scaled by the original's brightness, with a floor of 0.6, and the
                    // original alpha kept.
                    Color red = new Color(BloodMoon.Blood.r, BloodMoon.Blood.g * 0.35f, BloodMoon.Blood.b * 0.3f, original.a) * Mathf.Max(0.6f, original.maxColorComponent);
                    red.a = original.a;
                    moonMat.SetColor(pair.Key, Color.Lerp(original, red, blend));
                }
            }

            private static void RestoreMoon()
            {
                if (moonMat == null) return;
                foreach (var pair in moonOriginal) moonMat.SetColor(pair.Key, pair.Value);
            }

            /// <summary>
            /// Creates the disc lazily and places it along dir in front of the camera. Scaling by
            /// distance keeps its apparent size fixed. Example: at 2500 units the face radius is
            /// 187.5, and 328 for an eclipse.
            /// </summary>
            internal static void ShowDisc(Vector3 dir, float blend, bool eclipse = false, float size = 1f, float distance = 0f)
            {
                Camera eye = Meteors.Eye();
                if (eye == null)
                {
                    HideDisc();
                    return;
                }
                if (disc == null)
                {
                    // Without the shader no disc is made, and later calls try again.
                    Shader shader = Shader.Find("Hidden/Internal-Colored");
                    if (shader == null) return;
                    disc = new GameObject("PEAK Roguelike - Blood Moon Disc");
                    UnityEngine.Object.DontDestroyOnLoad(disc);
                    disc.AddComponent<MeshFilter>().sharedMesh = MoonMesh();
                    discMat = new Material(shader);
                    discMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    discMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    discMat.SetInt("_ZWrite", 0);
                    discMat.SetInt("_ZTest", (int)CompareFunction.LessEqual);
                    discMat.SetInt("_Cull", (int)CullMode.Off);
                    // Drawn in the queue just before transparent geometry, with alpha blending and
                    // no depth writes.
                    discMat.renderQueue = 2990;
                    var renderer = disc.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = discMat;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
                if (!disc.activeSelf) disc.SetActive(true);
                // Stays inside 85 % of the far clip plane, so the disc is not clipped.
                float far = Mathf.Min(eye.farClipPlane * 0.85f, distance > 0f ? distance : 2500f);
                disc.transform.position = eye.transform.position + dir * far;
                disc.transform.rotation = Quaternion.LookRotation(-dir);
                disc.transform.localScale = Vector3.one * far * 0.075f * (eclipse ? EclipseScale : size);
                discMat.SetColor("_Color", eclipse ? new Color(0.42f, 0.1f, 0.08f, blend) : new Color(1f, 1f, 1f, blend));
            }

            // A shaded disc with a soft red halo around it.
            private static Mesh MoonMesh()
            {
                var vertices = new List<Vector3> { Vector3.zero };
                var colors = new List<Color> { Face(0f, 0f) };
                var triangles = new List<int>();
                for (int ring = 1; ring <= 28; ring++)
                {
                    // Example: ring 11 sits at radius 0.5, ring 22 at 1, and ring 28 at 1 + 1.2 =
                    // 2.2.
                    float rad = ring <= 22 ? ring / 22f : 1f + (ring - 22) / 6f * 1.2f;
                    for (int step = 0; step < 72; step++)
                    {
                        float ang = step / 72f * Mathf.PI * 2f;
                        vertices.Add(new Vector3(Mathf.Cos(ang) * rad, Mathf.Sin(ang) * rad, 0f));
                        // Halo alpha falls with the square of the distance past the rim: about
                        // 0.19 at ring 23 and 0 at ring 28.
                        colors.Add(ring <= 22 ? Face(rad, ang) : new Color(1f, 0.12f, 0.08f, 0.28f * Mathf.Pow(1f - (rad - 1f) / 1.2f, 2f)));
                    }
                }
                for (int step = 0; step < 72; step++)
                {
                    // A fan from the centre to ring 1. The modulo closes the last triangle back to
                    // the first vertex.
                    triangles.Add(0);
                    triangles.Add(1 + (step + 1) % 72);
                    triangles.Add(1 + step);
                }
                for (int ring = 1; ring < 28; ring++)
                {
                    // Ring r starts at vertex 1 + (r − 1) × 72. Each quad between two rings is
                    // split into two triangles.
                    int inner = 1 + (ring - 1) * 72;
                    int outer = 1 + ring * 72;
                    for (int step = 0; step < 72; step++)
                    {
                        int next = (step + 1) % 72;
                        triangles.AddRange(new[] { inner + step, inner + next, outer + step, inner + next, outer + next, outer + step });
                    }
                }
                var mesh = new Mesh { name = "BloodMoon" };
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }

            /// <summary>
            /// Shade comes from a coarse Perlin layer for dark patches and a fine one for grain.
            /// Limb darkening falls from 1 at the centre to 0.72 at the rim.
            /// </summary>
            private static Color Face(float rad, float ang)
            {
                float x = Mathf.Cos(ang) * rad;
                float y = Mathf.Sin(ang) * rad;
                float maria = Mathf.PerlinNoise(x * 1.6f + 3.1f, y * 1.6f + 7.7f);
                float grain = Mathf.PerlinNoise(x * 6f + 11f, y * 6f + 5f);
                float shade = Mathf.Lerp(1f, 0.62f, Mathf.SmoothStep(0.45f, 0.7f, maria)) * Mathf.Lerp(0.9f, 1.05f, grain);
                float limb = Mathf.Lerp(1f, 0.72f, Mathf.Pow(rad, 3f));
                float v = shade * limb;
                return new Color(1f * v, 0.2f * v, 0.13f * v, 1f);
            }
        }
    }
}
