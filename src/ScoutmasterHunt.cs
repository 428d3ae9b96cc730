using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// What the Scoutmaster does during a blood moon. Up to tier 2, while there's someone afoot he
/// hasn't had his turn with, he hunts them; otherwise (and from tier 3 on) he only watches.
/// Each player gets a set number of grabs before he leaves them be for the rest of the moon.
///
/// Host-side like the rest of PEAK's AI. The speed, reach, recovery and grab counts are in the
/// master file.
/// </summary>
class ScoutmasterHunt : MonoBehaviour
{
    internal enum HuntMode
    {
        /// <summary>
        /// Hunting: goes after those he hasn't had his turn with yet.
        /// </summary>
        Hunter,
        /// <summary>
        /// Charging one victim.
        /// </summary>
        Lunge,
        /// <summary>
        /// Watching: keeps his distance and follows anyone afoot.
        /// </summary>
        Observer
    }

    static ScoutmasterHunt instance;

    internal static HuntMode Mode { get; private set; } = HuntMode.Hunter;

    float until;
    /// <summary>When to steer next (steering costs raycasts; twice a second is plenty).</summary>
    float nextTick;
    Character last;
    readonly HashSet<Character> spent = new(); // had his turn this blood moon
    Character boosted;
    float boostMove;
    float boostClimb;

    // Charges and grabs
    Character holding;
    Character lungeAt;
    float lungeUntil;
    const string SpentKey = "prl.sm.spent"; // actor numbers of who's had their turn, shared with the party
    readonly Dictionary<Character, float> stares = new();

    readonly Dictionary<Character, int> throws = new(); // grabs per character this moon

    internal static void Install()
    {
        var go = new GameObject("PEAK Roguelike - Scoutmaster Hunt");
        // The object survives scene loads, so the hunt state lasts across levels.
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        instance = go.AddComponent<ScoutmasterHunt>();
    }

    internal static void Begin(float seconds, string binder) => Steer(seconds);

    /// <summary>Start the hunt, or extend it, for the given number of seconds.</summary>
    internal static void Steer(float seconds)
    {
        if (instance == null || !PhotonNetwork.IsMasterClient) return;
        if (!Hunting)
        {
            // Only a fresh hunt wipes the per-moon state. Extending a running hunt keeps grab
            // counts and who's spent. Sharing the empty set clears the party's list.
            instance.spent.Clear();
            instance.throws.Clear();
            instance.stares.Clear();
            instance.lungeAt = instance.holding = null;
            Mode = HuntMode.Hunter;
            instance.ShareSpent();
        }
        // Mathf.Max means a call never shortens a running hunt. For example, with 30s left,
        // Steer(10) keeps the 30s and Steer(60) raises it to 60s.
        instance.until = Mathf.Max(instance.until, Time.time + seconds);
        instance.last = null; // choose a fresh someone
        instance.arrive = true; // and pop into view
        Plugin.Log.LogInfo($"Scoutmaster hunt: {seconds}s.");
    }

    internal static void Stop()
    {
        if (instance != null) instance.until = 0f;
    }

    internal static bool Hunting => instance != null && instance.until > 0f && Time.time < instance.until;

    // Raising his movement and climb modifiers directly keeps his movement animation honest
    // (a flat velocity push would leave him running in place). Whoever had the boost before gets it taken back.
    void Boost(Character who)
    {
        // Boosting the same character again does nothing. Without this the extra would compound
        // every tick.
        if (boosted == who) return;
        if (boosted != null)
        {
            // Only the amounts that were added are taken back, so any other change made to the
            // modifiers meanwhile survives.
            boosted.refs.movement.movementModifier -= boostMove;
            boosted.refs.climbing.climbSpeedMod -= boostClimb;
        }
        boosted = who;
        if (who == null) return;
        var extra = Mathf.Max(0f, ModConfig.BmScoutmasterSpeed.Value - 1f);
        // extra is the speed factor minus one, never below zero, so the boost never slows him.
        // With a factor of 1.5 and a modifier of 1, boostMove is 0.5 and the modifier becomes 1.5.
        boostMove = who.refs.movement.movementModifier * extra;
        boostClimb = who.refs.climbing.climbSpeedMod * extra;
        who.refs.movement.movementModifier += boostMove;
        who.refs.climbing.climbSpeedMod += boostClimb;
        Plugin.Log.LogInfo($"Scoutmaster sped up x{ModConfig.BmScoutmasterSpeed.Value:0.##} for the hunt.");
    }

    static readonly AccessTools.FieldRef<Scoutmaster, float> TargetForcedUntil = AccessTools.FieldRefAccess<Scoutmaster, float>("targetForcedUntil");

    bool arrive; // a hunt has just begun: pop into view
    bool wasBusy;
    float restUntil;
    Character standIn;

    float throwingSince;
    float badGripSince;
    Vector3 stuckPos;
    float stuckSince;
    float farSince;

    void Update()
    {
        static bool Awake(Character c) => !c.data.fullyPassedOut && !c.data.dead;
        if (Hunting && PhotonNetwork.IsMasterClient) Stares();

        // Steering runs at most twice a second.
        if (Time.time < nextTick) return;
        nextTick = Time.time + 0.5f;
        Scoutmaster sm = null;
        var mine = PhotonNetwork.IsMasterClient && Scoutmaster.GetPrimaryScoutmaster(out sm)
                   && sm != null && sm.view != null && sm.view.IsMine;
        // The watchdog runs whenever this client owns him, even with no hunt on.
        if (mine) Watchdog(sm);
        if (until <= 0f)
        {
            if (boosted != null) Boost(null);
            wasBusy = false;
            restUntil = 0f;
            return;
        }
        // Losing the host role or running out of time ends the hunt here, and his speed is given
        // back.
        if (!PhotonNetwork.IsMasterClient || Time.time >= until)
        {
            until = 0f;
            Boost(null);
            return;
        }
        if (!mine) return; // we don't steer him; the host owns the AI
        Boost(sm.GetComponent<Character>());

        var busy = Busy(sm);
        if (busy && sm.character.data.grabbedPlayer != null) holding = sm.character.data.grabbedPlayer;
        // This fires on the busy-to-free edge. holding is caught while busy, because grabbedPlayer
        // is already empty by the tick the throw ends.
        if (wasBusy && !busy) // the throw just finished
        {
            if (holding != null) Spend(holding, "was thrown");
            if (holding == lungeAt) lungeAt = null;
            holding = null;
            Recover(sm, "threw his prey");
        }
        wasBusy = busy;
        if (busy) return; // mid-throw: nothing to steer
        if (restUntil > 0f && Time.time < restUntil) return;
        // The stuck timers restart once the rest is over, so time spent recovering doesn't count
        // as being out of sight.
        if (restUntil > 0f)
        {
            restUntil = 0f;
            if (sm.currentTarget != null) ResetStuck(sm, sm.currentTarget);
        }

        var afoot = Squad.Pursued().Where(Awake).ToList();
        var watched = Squad.Marked().Where(Awake).ToList();
        var current = sm.currentTarget;

        // Nobody in the open: he drops his target and hangs back.
        if (afoot.Count == 0)
        {
            if (current != null)
            {
                sm.view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, -1, 0f);
                HuntPatches.Target.Invoke(sm) = null;
                last = null;
                Plugin.Log.LogInfo("Scoutmaster: nobody in the open (safe ground / relic veil) - he backs off.");
            }
            return;
        }

        // A charge ends when its time runs out or its victim is no longer marked.
        if (lungeAt != null)
        {
            if (Time.time >= lungeUntil || !watched.Contains(lungeAt))
            {
                Spend(lungeAt, "outran his charge");
                lungeAt = null;
            }
        }
        var pool = afoot.Where(c => !spent.Contains(c)).ToList(); // watched or not: everyone's fair game
        var tier = BloodMoon.ScoutmasterTier;
        // From tier 3 he always watches. Below that he hunts only while someone afoot isn't spent.
        var mode = lungeAt != null ? HuntMode.Lunge : tier <= 2 && pool.Count > 0 ? HuntMode.Hunter : HuntMode.Observer;
        if (mode != Mode)
            Plugin.Log.LogInfo($"Scoutmaster: {Mode} -> {mode} (tier {tier}).");
        Mode = mode;
        var candidates = mode switch
        {
            HuntMode.Lunge => new List<Character> { lungeAt },
            HuntMode.Hunter => pool,
            _ => afoot
        };
        var forced = sm.targetForced && current != null && (candidates.Contains(current)
                                                            || (mode == HuntMode.Hunter && current == standIn && watched.Contains(current)));
        if (forced)
        {
            // If Appear fails, arrive stays set and the tick goes on to steer. The appearance is
            // tried again next tick.
            if (arrive && Appear(sm, current)) // a fresh hunt: appear near them first
            {
                arrive = false;
                ResetStuck(sm, current);
                return;
            }
            if (mode == HuntMode.Hunter)
                CloserPrey(sm, current, watched); // he'll shift onto a marked one who stands closer
            Unstick(sm, current);
            return;
        }

        // Who is he on? The highest-priority candidate, nearest first, preferring someone new.
        var pick = candidates
            .Where(c => c != last || candidates.Count == 1)
            .OrderBy(Squad.Priority).ThenBy(c => Vector3.Distance(c.Center, Pos(sm)))
            .FirstOrDefault();
        if (pick == null) return; // nobody to pick

        last = pick;
        // The duration sent is the hunt's remaining time, so the target holds until the hunt ends.
        // -1 elsewhere clears it on every client.
        sm.view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, pick.photonView.ViewID, until - Time.time);
        HuntPatches.Target.Invoke(sm) = pick;
        Plugin.Log.LogInfo($"Scoutmaster {(mode == HuntMode.Observer ? "watching" : "hunting")} {pick.characterName}.");
        if (arrive)
        {
            if (Appear(sm, pick)) arrive = false;
            else Plugin.Log.LogWarning($"Scoutmaster: no ground to appear on near {pick.characterName} - trying again.");
        }
        ResetStuck(sm, pick);
    }

    /// <summary>Grabs per character before he stops hunting them for the moon.</summary>
    static int Grabs => Mathf.Max(1, BloodMoon.ScoutmasterTier <= 1 ? ModConfig.BmGrabsTier1.Value : ModConfig.BmGrabsTier2.Value);

    /// <summary>Count a grab, and give up on the character once they've had their turns.</summary>
    void Spend(Character c, string why)
    {
        // With Grabs at 2, the first grab logs 1/2 and the second marks them spent.
        var n = (throws.TryGetValue(c, out var t) ? t : 0) + 1;
        throws[c] = n;
        if (n < Grabs)
        {
            Plugin.Log.LogInfo($"Scoutmaster: {c.characterName} {why} ({n}/{Grabs}).");
            return;
        }
        // Add returns false for someone already spent, so the room property isn't rewritten.
        if (!spent.Add(c)) return;
        stares.Remove(c);
        ShareSpent();
        Plugin.Log.LogInfo($"Scoutmaster: {c.characterName} {why} - he only watches them for the rest of the moon.");
    }

    void ShareSpent()
    {
        if (!PhotonNetwork.InRoom) return;
        // Actor numbers are shared rather than characters. Characters with no owner are left out.
        var ids = spent.Where(c => c != null && c.photonView?.Owner is not null)
            .Select(c => c.photonView.Owner.ActorNumber).ToArray();
        // SetCustomProperties can throw. The hunt carries on without sharing.
        try
        { PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [SpentKey] = ids }); }
        catch (Exception e) { Plugin.Log.LogWarning($"Scoutmaster: couldn't share who's spent: {e.Message}"); }
    }

    /// <summary>Has this player already had their turn with the Scoutmaster this blood moon? (Rides in the room's custom properties.)</summary>
    internal static bool LocalSpent()
    { // either from our own hunt state or what the host's shared with us
        // Outside a room, only this client's own hunt state is checked.
        if (!PhotonNetwork.InRoom) return instance != null && Character.localCharacter is { } local && instance.spent.Contains(local);
        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(SpentKey, out var v) && v is int[] ids)
            return ids.Any(Kit.IsMe);
        return false;
    }

    /// <summary>
    /// At tier 2, a marked player who keeps staring at him long enough becomes the victim of a
    /// charge (one at a time, not while he's busy or recovering).
    /// </summary>
    void Stares()
    {
        // Any failed condition clears every meter, so a stare has to be kept up without a break.
        if (BloodMoon.ScoutmasterTier != 2 || lungeAt != null || restUntil > 0f
            || !Scoutmaster.GetPrimaryScoutmaster(out var sm) || sm == null || sm.character == null || Busy(sm))
        {
            stares.Clear();
            return;
        }
        foreach (var c in Squad.Marked())
        {
            if (spent.Contains(c) || c.data.fullyPassedOut || !StaringAt(c, sm.character))
            { // Losing the gaze wipes the meter.
                stares.Remove(c);
                continue;
            }
            // Each call adds this frame's time. Losing the gaze for any reason resets the count.
            var t = (stares.TryGetValue(c, out var lc) ? lc : 0f) + Time.deltaTime;
            stares[c] = t;
            if (t < ModConfig.BmStareLunge.Value) continue; // not long enough yet
            // Clearing every meter keeps a second player from triggering a charge straight after.
            stares.Clear(); // one victim at a time
            lungeAt = c;
            lungeUntil = Time.time + ModConfig.BmLungeTime.Value;
            // With nextTick at zero, the next Update steers at once instead of up to half a second
            // later.
            nextTick = 0f; // steer this very frame
            Plugin.Log.LogInfo($"Scoutmaster: {c.characterName} stared at him for {t:0.#}s - he charges.");
            return;
        }
    }

    /// <summary>Is <paramref name="scout"/> looking at him, within range, with nothing in the way?</summary>
    internal static bool StaringAt(Character scout, Character him)
        => Vector3.Distance(scout.Head, him.Center) < 56.25f
           && Vector3.Angle(scout.data.lookDirection, him.Center - scout.Head) < ModConfig.BmStareAngle.Value
           && HelperFunctions.LineCheck(scout.Head, him.Center, HelperFunctions.LayerType.TerrainMap).transform == null; // and nothing's in the way

    /// <summary>Within <paramref name="scout"/>'s view cone, in the open?</summary>
    internal static bool InView(Character scout, Character him)
        => Vector3.Angle(scout.data.lookDirection, him.Center - scout.Head) < 70f
           && HelperFunctions.LineCheck(scout.Head, him.Center, HelperFunctions.LayerType.TerrainMap).transform == null;

    /// <summary>Anyone awake with eyes on him?</summary>
    internal static bool Watched(Character him)
        => Squad.Alive().Any(c => !c.data.fullyPassedOut && InView(c, him));

    /// <summary>Sight of the prey, from a spot he's been warped to?</summary>
    static bool ClearLine(Character scout, Vector3 spot)
        => HelperFunctions.LineCheck(scout.Head, spot + Vector3.up * 1.2f, HelperFunctions.LayerType.TerrainMap).transform == null;

    static Vector3 Pos(Scoutmaster sm) => sm.character != null ? sm.character.Center : sm.transform.position;

    /// <summary>
    /// While hunting, a marked player who stands closer than his current target (while that target
    /// is within reach) becomes his target instead.
    /// </summary>
    void CloserPrey(Scoutmaster sm, Character current, List<Character> watched)
    {
        var me = Pos(sm);
        var d = Vector3.Distance(me, current.Center);
        // He only considers switching while his current target is within 12 units.
        if (d > 12f) return; // not even in reach: he carries on
        var best = watched.OrderBy(c => Vector3.Distance(me, c.Center)).First();
        // The new target must stand at least 1.5 units closer, so he doesn't flip between two
        // players at nearly the same range. If the current target is 10 away, the other must be
        // 8.5 or nearer.
        if (best == current || Vector3.Distance(me, best.Center) > d - 1.5f) return;
        HuntPatches.Target.Invoke(sm) = best;
        standIn = best;
        ResetStuck(sm, best);
        Plugin.Log.LogInfo($"Scoutmaster turns on {best.characterName}, who stood closer.");
    }

    /// <summary>His lunge missed: a dodged charge counts as a turn, and he recovers.</summary>
    internal static void MissedLunge(Scoutmaster sm)
    {
        if (instance == null || !Hunting || instance.restUntil > 0f) return;
        if (Mode == HuntMode.Lunge && instance.lungeAt != null) { instance.Spend(instance.lungeAt, "dodged his charge"); instance.lungeAt = null; }
        instance.Recover(sm, "missed his lunge");
    }


    void Recover(Scoutmaster sm, string why)
    {
        standIn = null; HuntPatches.EndCloseLunge();
        var wait = BloodMoon.ScoutmasterTier <= 2 ? ModConfig.BmHunterRecover.Value : ModConfig.BmScoutmasterRecover.Value;
        if (wait <= 0f) return; // recovery turned off
        sm.chillForSeconds = wait;
        // Setting forced-until to now ends the forced target. After the rest, Update makes a fresh
        // pick instead of holding the old one.
        TargetForcedUntil.Invoke(sm) = Time.time;
        restUntil = Time.time + wait;
        Plugin.Log.LogInfo($"Scoutmaster {why} - recovering for {wait:0}s.");
    }

    // ---- interface for the host's other modules ----
    internal static bool IsSpent(Character c) => instance != null && instance.spent.Contains(c);

    internal static bool TurnOn(Scoutmaster sm, Character c)
    {
        // He isn't retargeted while busy, so a grab or throw isn't interrupted.
        if (instance == null || c.photonView == null || Busy(sm)) return false;
        instance.last = c;
        instance.standIn = null;
        sm.view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, c.photonView.ViewID, instance.until - Time.time);
        HuntPatches.Target.Invoke(sm) = c;
        return true;
    }

    /// <summary>Mid throw, or holding somebody?</summary>
    internal static bool Busy(Scoutmaster sm)
        => sm.isThrowing || sm.character != null && sm.character.data.grabbedPlayer != null;

    void Watchdog(Scoutmaster sm)
    {
        var sc = sm.character;
        if (sc == null) return;
        var grabbed = sc.data.grabbedPlayer;
        // A throw that's gone on too long gets released.
        if (sm.isThrowing)
        {
            // Zero means the timer isn't running. It starts on the first tick the condition is
            // seen.
            if (throwingSince <= 0f) throwingSince = Time.time;
        }
        else throwingSince = 0f;
        // A grab that's gone wrong: no joint, a dead 'prey', or somehow out at arm's length.
        var badGrip = grabbed != null && (sc.data.grabJoint == null || grabbed.data.dead
                                          || Vector3.Distance(grabbed.Center, sc.Center) > 3.75f);
        if (badGrip)
        {
            if (badGripSince <= 0f) badGripSince = Time.time;
        }
        else badGripSince = 0f;
        // A throw is cut off after 6s and a bad grip after 1s. Since checks come every half
        // second, either can run about half a second longer.
        var bustedThrow = throwingSince > 0f && Time.time - throwingSince > 6f;
        var lostGrip = badGripSince > 0f && Time.time - badGripSince > 1f;
        if (!bustedThrow && !lostGrip) return;
        Plugin.Log.LogWarning($"Scoutmaster {(bustedThrow ? "throw stuck" : "lost his grip")} on {(grabbed != null ? grabbed.characterName : "nobody")} - making him let go.");
        Release(sm);
        throwingSince = badGripSince = 0f;
    }

    internal static void Release(Scoutmaster sm)
    { // make him let go (cancels any in-flight throw coroutine too)
        // Coroutines are stopped before isThrowing is cleared, so a running throw can't set it
        // again. He then chills for 2s.
        sm.StopAllCoroutines();
        sm.isThrowing = false;
        sm.chillForSeconds = 2f;
        var sc = sm.character;
        if (sc != null && sc.data.grabbedPlayer != null)
            sc.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
    }

    /// <summary>Reset the out-of-sight and too-far timers.</summary>
    void ResetStuck(Scoutmaster sm, Character prey)
    {
        stuckPos = Pos(sm);
        stuckSince = Time.time;
        farSince = Time.time;
    }

    /// <summary>
    /// He's been out of his prey's sight, or far from them, for too long: appear in the open near
    /// them. Not during a charge, and not while someone's looking at him.
    /// </summary>
    void Unstick(Scoutmaster sm, Character prey)
    {
        var sc = sm.character;
        if (sc == null) return;
        // The timers are reset while he's busy or warping, so that time isn't counted.
        if (Busy(sm) || sc.warping) { ResetStuck(sm, prey); return; } // mid act/teleport: not a distance problem

        var pos = Pos(sm);
        var dist = Vector3.Distance(pos, prey.Center);
        var inSight = HelperFunctions.LineCheck(prey.Head, sc.Center, HelperFunctions.LayerType.TerrainMap).transform == null; // no terrain between them
        // What 'close' means depends on what he's doing: his watching band, or the hunter's distance.
        var near = Mode == HuntMode.Observer ? Band().max * 1.5f : ModConfig.BmScoutmasterFarDistance.Value * 0.625f;
        if (inSight) stuckSince = Time.time;
        if (dist <= near) farSince = Time.time;
        var seen = ModConfig.BmScoutmasterUnseen.Value; // out of their sight, too long
        var far = ModConfig.BmScoutmasterFarTime.Value; // away from their side, too long
        var unseen = seen > 0f && Time.time - stuckSince >= seen;
        // In Observer mode the far timeout reuses the unseen time. A FarTime of zero or less still
        // turns tooFar off in every mode.
        var tooFar = far > 0f && Time.time - farSince >= (Mode == HuntMode.Observer ? seen : far);
        if (!unseen && !tooFar) return;
        if (Mode == HuntMode.Lunge) return; // he's on the charge: supposed to bear down
        // This returns before ResetStuck, so the timers keep running and he appears on the first
        // tick nobody is looking.
        if (SomeoneSees(pos)) return; // somebody's looking: he doesn't vanish under their eyes

        Plugin.Log.LogInfo($"Scoutmaster {(unseen ? $"out of {prey.characterName}'s sight" : $"{dist * CharacterStats.unitsToMeters:0}m from {prey.characterName}")} - appearing in the open.");
        if (!Appear(sm, prey, true)) Plugin.Log.LogWarning("Scoutmaster: no ground to appear on - trying again.");
        ResetStuck(sm, prey);
    }

    /// <summary>
    /// How far off he pops up, flat: the watching band unless he's hunting, else the hunter's
    /// appear band ('near' being the closer variant).
    /// </summary>
    static (float min, float max) Band(bool near = false)
        => Mode != HuntMode.Hunter
            ? (ModConfig.BmWatchMin.Value * 0.625f, ModConfig.BmWatchMax.Value * 0.625f)
            : near ? (ModConfig.BmHunterAppearMin.Value * 0.6f * 0.625f, ModConfig.BmHunterAppearMin.Value * 0.625f)
                : (ModConfig.BmHunterAppearMin.Value * 0.625f, ModConfig.BmHunterAppearMax.Value * 0.625f);

    /// <summary>Can the Scoutmaster see this prey (terrain in the way => no)?</summary>
    internal static bool CanSee(Scoutmaster sm, Character prey)
        => sm.character != null && HelperFunctions.LineCheck(sm.character.Head, prey.Center, HelperFunctions.LayerType.TerrainMap).transform == null;

    /// <summary>
    /// Warp the Scoutmaster somewhere around the prey, within the current band and not too far
    /// above or below them.
    /// </summary>
    internal static bool Appear(Scoutmaster sm, Character prey, bool near = false)
    {
        var (minFlatBand, maxFlatBand) = Band(near);
        // The minimum is at least 3.125 units, and the maximum is at least 1 beyond it, so the
        // random range always has a span.
        var minFlat = Mathf.Max(3.125f, minFlatBand);
        var maxFlat = Mathf.Max(minFlat + 1f, maxFlatBand);
        // The height is at least 2 before scaling. With 2, he may land up to 1.25 below the prey
        // and up to 1.25 above.
        var upScale = Mathf.Max(2f, ModConfig.BmScoutmasterSpawnHeight.Value) * 0.625f;
        var warped = WarpTo(sm, prey, minFlat, maxFlat, -upScale, 1.25f);
        if (warped && Mode == HuntMode.Hunter)
            HuntPatches.Appeared();
        return warped;
    }

    /// <summary>
    /// Cast down onto the terrain at random spots around the prey. Best is open ground in sight of
    /// the prey and nobody else's view (the highest of those); failing that, a spot out of the prey's
    /// sight; failing that, one somebody sees.
    /// </summary>
    static bool WarpTo(Scoutmaster sm, Character prey, float minFlat, float maxFlat, float minUp, float maxUp)
    {
        Vector3 prey3d = prey.Center;
        Vector3? best = null;
        var bestDrop = float.MinValue;
        Vector3? seenByOthers = null, blockedFromHim = null;
        var score = 0;
        // He tries up to 64 spots and stops early once 6 good ones are found.
        for (var i = 0; i < 64 && score < 6; i++)
        {
            var flat = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(minFlat, maxFlat);
            // The ray starts 18.75 above the highest allowed height and reaches 1 past the lowest.
            var rayFrom = prey3d.y + maxUp + 18.75f;
            if (!Physics.Raycast(new Vector3(prey3d.x + flat.x, rayFrom, prey3d.z + flat.y), Vector3.down, out var hit, rayFrom - (prey3d.y + minUp) + 1f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;
            var drop = hit.point.y - prey3d.y;

            // A normal.y under 0.45 is a slope steeper than about 63 degrees.
            if (drop < minUp || drop > maxUp || hit.normal.y < 0.45f) continue; // too far below or above them, or too steep
            var spot = hit.point + Vector3.up;
            // ??= keeps only the first fallback of each kind.
            if (SomeoneSees(spot)) { seenByOthers ??= spot; continue; }
            if (!ClearLine(prey, spot)) { blockedFromHim ??= spot; continue; }
            score++;
            // Among good spots, the highest one relative to the prey wins.
            if (drop > bestDrop) { best = spot; bestDrop = drop; }
        }

        // Fallbacks in order are open ground, then hidden from the prey, then seen by someone.
        var row = best ?? blockedFromHim ?? seenByOthers;
        if (row is null) return false;
        Warp(sm, row.Value);
        Plugin.Log.LogInfo($"Scoutmaster appears {(best is not null ? "in the open" : blockedFromHim is not null ? "out of sight (no open ground)" : "in plain view (nowhere else)")}, {Vector3.Distance(row.Value, prey3d) * CharacterStats.unitsToMeters:0}m from {prey.characterName}.");
        return true;
    }

    static void Warp(Scoutmaster sm, Vector3 spot)
    {
        if (Busy(sm)) return; // mid throw: a warp now would tangle his grab
        sm.view.RPC("WarpPlayerRPC", RpcTarget.All, spot, false);
        sm.view.RPC("StopClimbingRpc", RpcTarget.All, 0f);
        HuntPatches.Discovered.Invoke(sm) = null;
    }

    /// <summary>
    /// Is this spot within any player's view (in front of them, with nothing in the way)? Bots and
    /// the Scoutmaster himself don't count.
    /// </summary>
    internal static bool SomeoneSees(Vector3 pos)
    {
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c.isBot || c.data.isScoutmaster) continue;
            // A player's view is 80 degrees either side of where they look. That is wider than
            // InView's 70 degrees.
            if (Vector3.Angle(pos - c.Head, c.data.lookDirection) > 80f) continue;
            if (HelperFunctions.LineCheck(c.Head, pos, HelperFunctions.LayerType.TerrainMap).transform != null) continue;
            return true;
        }
        return false;
    }
}
