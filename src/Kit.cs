/*
 * The kit - a scout's run kept in the room's custom properties
 * ("prl.kit.<hash of his user id>"), rewritten whenever it changes. When a
 * scout comes back, his copy (the lobby's, or the campfire save's) is decoded
 * and applied, so his items, XP and badges are his again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak;
using Peak.Network;
using Photon.Pun;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace PeakRoguelike;

internal class Kit : MonoBehaviour
{
    internal const string RoomPrefix = "prl.kit.";
    internal const string RunKey = "prl.kitrun";

    // Capture every second; a change outside the kit's core waits 5s between room writes.
    private const float CaptureGap = 1.0f;
    private const float WriteGap = 5.0f;

    // Arrival grace and relic hiding.
    private const float GraceSeconds = 5.0f;
    private const float HideSeconds = 2.0f;

    // How long a join waits for the run id before giving up.
    private const float DecideWait = 60.0f;

    private static Kit? instance;
    /// <summary>
    /// Starts true so Update does not try to decide before the first join.
    /// </summary>
    private static bool decided = true;            // no join in flight right now
    private static float decideBy;

    private static float nextDecide, nextClear;
    private static float nextCapture;
    private static float nextWarn;
    /// <summary>
    /// Low enough that the first WriteGap test always passes.
    /// </summary>
    private static float writtenAt = -99f;
    private static string? written;                // what we last wrote (for changed-only)
    private static string? hashFor;                // cache for MyHash
    private static string? hash;

    /// <summary>Where the restored kit came from.</summary>
    internal static string From { get; private set; } = "";

    /// <summary>The actors this scout played under before the live one.</summary>
    private static readonly HashSet<int> oldActors = new();

    /// <summary>A kit was restored for this scout.</summary>
    internal static bool Returning { get; private set; }

    private static Spawn spawn = Spawn.Unknown;

    /// <summary>The arrival grace after a restore: it ends once we've been
    /// alive for a few seconds in a row.</summary>
    internal static bool Grace { get; private set; }
    private static bool hiding;
    private static float aliveSince = -1f;

    internal static string LastEncoded { get; private set; } = "";
    internal static string LastNote { get; private set; } = "";

    /// <summary>A join is still deciding whether a kit is restored.</summary>
    internal static bool Holding => !decided && PhotonNetwork.InRoom;

    /// <summary>Relics are hidden for now (right after a restore).</summary>
    internal static bool HideRelics => hiding;

    /// <summary>How the game spawned us.</summary>
    internal enum Spawn { Unknown, Reconnecting, New }

    internal static void Install()
    {
        var go = new GameObject("PEAK Roguelike - Kit");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        instance = go.AddComponent<Kit>();
    }

    /// <summary>Forgets the returning state and what was written.</summary>
    internal static void Reset()
    {
        (Returning, Grace, hiding, From) = (false, false, false, "");
        oldActors.Clear();
        aliveSince = -1f;
        written = null;
        writtenAt = -99f;
    }

    private static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;

    /// <summary>Whether an actor number is this scout, live or under an
    /// earlier actor.</summary>
    internal static bool IsMe(int actor) => actor == LocalActor || oldActors.Contains(actor);

    /// <summary>This scout's oldest known actor.</summary>
    internal static int SeedActor => oldActors.Count > 0 ? Math.Min(LocalActor, oldActors.Min()) : LocalActor;

    private static bool InAirport => GameUtils.instance != null && GameUtils.instance.m_inAirport;

    // --- identity & run ------------------------------------------------

    /// <summary>The hash the lobby keys this scout under - SHA-256 of his
    /// "UserID" property (or his user id). Null until it exists.</summary>
    internal static string? MyHash()
    {
        var player = PhotonNetwork.LocalPlayer;
        if (player == null) return null;
        string id = player.CustomProperties.TryGetValue("UserID", out var uid) && uid is string u && u.Length > 0
            ? u
            : player.UserId ?? "";
        // A user id of "0" counts as no id, as does an empty one.
        if (id.Length == 0 || id == "0") return null;

        // The hash is recomputed only when the id changes. It is 64 lowercase hex characters.
        if (hashFor == id && hash != null) return hash;
        using var sha = SHA256.Create();
        hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(id)).Select(b => b.ToString("x2")));
        hashFor = id;
        return hash;
    }

    private static bool InRun => MapHandler.Exists && GameUtils.instance != null && !GameUtils.instance.m_inAirport;

    /// <summary>The open game's run id - through the game's own RunManager,
    /// falling back to the lobby's RunId data.</summary>
    internal static string CurrentRun()
    {
        // RunManager comes first; the lobby's RunId data is used only when the manager has no id
        // or throws. An empty Guid counts as no id.
        try { if (RunManager.Instance != null && RunManager.Instance.RunId != Guid.Empty) return RunManager.Instance.RunId.ToString(); }
        catch { /* manager gone */ }
        try
        {
            var matchmaking = NetCode.Matchmaking;
            if (matchmaking != null && !string.IsNullOrEmpty(matchmaking.LobbyId)
                && matchmaking.TryGetLobbyData(matchmaking.LobbyId, "RunId", out var runId) && Guid.TryParse(runId, out var g) && g != Guid.Empty)
                return g.ToString();
        }
        catch { /* lobby gone */ }
        return "";
    }

    private static string RoomString(string key)
        => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out var o) && o is string s ? s : "";

    private static KitData? Parse(string raw, string what)
    {
        if (raw.Length == 0) return null;
        if (KitData.TryDecode(raw, out var kit, out var why)) return kit;
        Plugin.Log.LogWarning($"Kit: {what} ignored - {why}.");
        return null;
    }

    // --- the decision --------------------------------------------------
    //
    // The lobby's kit or the campfire save's is restored when it names the
    // current run (or the room's run note). A lobby kit from another run is
    // cleared. While no run id is known yet, the decision waits, up to
    // DecideWait.

    /// <summary>We joined a room: decide again.</summary>
    internal static void Joined()
    {
        spawn = Spawn.Unknown;
        decided = false;
        decideBy = Time.time + DecideWait;
        LastNote = "";
        TryDecide();
    }

    /// <summary>The game's own word on how I spawned.</summary>
    internal static void Spawned(Spawn how)
    {
        spawn = how;
        Plugin.Log.LogInfo($"Kit: the game spawns us as {(how == Spawn.Reconnecting ? "a returning scout" : "a new scout")}.");
        if (!decided) TryDecide();
    }

    private static void TryDecide()
    {
        if (decided) return;
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;

        var me = MyHash();
        if (me == null) { Decide(null, "", "no user id"); return; }

        var kit = Parse(RoomString(RoomPrefix + me), "the kit in the lobby");
        // The campfire save's own copy.
        var local = ModConfig.CampfireKits.Value ? CampfireKits.Mine(me) : null;
        // With nothing to restore the decision ends silently, with no note.
        if (kit == null && local == null) { Decide(null, "", ""); return; }

        // The airport check comes after the reads, so a join with no kit at all logs nothing.
        if (InAirport) { Decide(null, "", "in the airport"); return; }

        string run = CurrentRun();
        string noted = RoomString(RunKey);

        // A lobby kit matches the current run or the room's run note, whatever the spawn.
        if (kit != null && (kit.Run == run || kit.Run == noted)) { Decide(kit, "the lobby", ""); return; }
        // The && binds tighter than the ||: the campfire copy comes back when it names the room's
        // run note, or when it names the current run and the game has said we are reconnecting. A
        // run-id match while spawned new is not enough.
        if (local != null && (local.Run == noted || local.Run == run && spawn == Spawn.Reconnecting))
        { Decide(local, "the campfire save", ""); return; }

        bool kitNoRun = kit != null && run.Length == 0 && noted.Length == 0;
        // The campfire copy waits in two cases: no run id is known at all, or it names the current
        // run but the spawn RPC has not said how we arrived yet.
        bool localNoRun = local != null && (run.Length == 0 && noted.Length == 0
            || local.Run == run && spawn == Spawn.Unknown);
        // Anything that reaches here can never match: the lobby kit is deleted from the room and
        // the decision ends with no restore.
        if (!kitNoRun && !localNoRun)
        {
            // A kit we'd never restore is just dead bytes in the lobby.
            if (kit != null)
                try { PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomPrefix + me] = null }); }
                catch { /* re-host */ }
            Decide(null, "", "kit from another run");
            return;
        }

        // No run id yet: wait for it, up to the deadline.
        if (Time.time > decideBy) Decide(null, "", "the run never said who it was");
    }

    private static void Decide(KitData? kit, string from, string why)
    {
        decided = true;
        if (kit != null) Apply(kit, from);
        else if (why.Length > 0) { LastNote = $"no kit restored ({why})"; Plugin.Log.LogInfo($"Kit: {LastNote}."); }
    }

    /// <summary>A kit handed over from outside the decision (the campfire
    /// continue) - restored unless one already was.</summary>
    internal static void Adopt(KitData kit, string from)
    {
        decided = true;
        // decided is set even when this returns early, so a pending TryDecide cannot apply a
        // second kit after this one.
        if (Returning) return;     // the lobby already brought us back
        Apply(kit, from);
    }

    private static void Apply(KitData k, string from)
    {
        var failed = new List<string>();
        (Returning, Grace, hiding) = (true, true, true);
        aliveSince = -1f;

        // Each part restores on its own: a failure is logged and the others go on.
        void Step(string what, Action a) { try { a(); } catch (Exception e) { failed.Add(what); Plugin.Log.LogError($"Kit: couldn't restore {what}: {e}"); } }
        Step("relics and trees", () => RunState.Restore(k));
        Step("pockets",          () => Storage.Restore(k));
        Step("XP",               () => Xp.Restore(k));
        Step("starting relic",   () => CurioRelics.Restore(k));
        Step("badges",           () => Badges.Restore(k));
        Step("blessings",        () => Blessing.Restore(k));
        Step("run report",       () => RunReport.Restore(k));
        Step("amulets",          () => Relics.Restore(k));

        // The earlier actors this scout played under.
        oldActors.Clear();
        // The live actor and non-positive numbers are dropped, since LocalActor is -1 with no
        // local player.
        foreach (int a in k.Actors) if (a != LocalActor && a > 0) oldActors.Add(a);
        // oldActors is filled before the saved picks and the remap run, so any IsMe call inside
        // them already sees the earlier actors.
        Step("saved picks",  () => RestoreSaved(k));

        Step("the fusion guarantee", Luck.Remap);

        From = from;
        // Clearing written makes the next capture a full room write, even if only the clock
        // changed.
        written = null;     // this run's kit now differs from what we wrote last
        RunState.Republish();
        LastNote = $"restored from {from}: {k.Summary}";
        Plugin.Log.LogInfo($"Kit: welcome back - {LastNote}; earlier actor(s) {string.Join(",", oldActors)}" +
                           (k.Skipped.Count > 0 ? $"; unreadable parts skipped: {string.Join(", ", k.Skipped)}" : "") +
                           (failed.Count > 0 ? $"; FAILED: {string.Join(", ", failed)}" : "") + ".");
    }

    /// <summary>The saved picks come back, each through the owner of its
    /// kind of key.</summary>
    private static void RestoreSaved(KitData k)
    {
        foreach (var (key, option, kind) in k.Saved)
        {
            try
            {
                bool done = key switch
                {
                    "xp" => Xp.RestoreSaved(),
                    "curio" => CurioRelics.RestoreSaved(),
                    "luck" => Luck.RestoreSaved(kind),
                    "dark" => Blessing.SaveDark(),
                    _ when key.StartsWith("fire:") => Blessing.SaveFire(int.Parse(key[5..])),
                    _ when key.StartsWith("statue:") => Blessing.SaveStatue(int.Parse(key[7..])),
                    _ when key.StartsWith("shared:") => Relics.RestoreShared(key[7..]),
                    _ when key.StartsWith("random:") => Relics.RestoreRandom(kind),
                    _ when key.StartsWith("stack:") => StackMerge.RestoreSaved(key[6..], option),
                    _ => false,
                };
                // false covers both an unknown key and an owner that declined.
                Plugin.Log.LogInfo($"Kit: saved pick '{option}' ({key}) {(done ? "is back" : "could not come back")}.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Kit: saved pick '{option}' ({key}) could not come back: {e.Message}"); }
        }
    }

    // --- capture -------------------------------------------------------

    /// <summary>Everything this scout carries, into one kit.</summary>
    internal static KitData Capture(string run, string who)
    {
        var kit = new KitData { Run = run, Who = who, Written = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        // Every actor this scout has played under, the live one last.
        kit.Actors.AddRange(oldActors.OrderBy(a => a));
        if (LocalActor > 0 && !kit.Actors.Contains(LocalActor)) kit.Actors.Add(LocalActor);

        RunState.Capture(kit);
        Storage.Capture(kit);
        Xp.Capture(kit);
        CurioRelics.Capture(kit);
        Badges.Capture(kit);
        Blessing.Capture(kit);
        RunReport.Capture(kit);
        Relics.Capture(kit);
        foreach (var (key, option, kind) in SavedPicks.Entries())
            kit.Saved.Add((key, option, kind));
        return kit;
    }

    // --- publishing ----------------------------------------------------

    /// <summary>The encoded kit with its clock out - a kit that only
    /// tick-tocks isn't worth a room call.</summary>
    private static string Steady(string raw) => string.Join("\n", raw.Split('\n').Where(l => !l.StartsWith("at=")));

    /// <summary>The "core" of a kit: everything but its at=, xp=, land= and
    /// rr= lines. A change to those alone waits WriteGap between room
    /// writes.</summary>
    private static string Core(string raw) => string.Join("\n",
        raw.Split('\n').Where(l => !l.StartsWith("at=") && !l.StartsWith("xp=")
            && !l.StartsWith("land=") && !l.StartsWith("rr=")));

    private void Update()
    {
        try
        {
            if (!decided && Time.time >= nextDecide)
            {
                nextDecide = Time.time + 0.25f;
                TryDecide();
            }
            TickGrace();
            if (Time.time >= nextClear)
            {
                nextClear = Time.time + 3f;
                ClearAtAirport();
            }
            if (Time.time >= nextCapture)
            {
                nextCapture = Time.time + CaptureGap;
                Write();
            }
        }
        catch (Exception e)
        {
            // One warning per 10s at most. The rest of this frame's steps are skipped after a
            // throw.
            if (Time.time < nextWarn) return;
            nextWarn = Time.time + 10f;
            Plugin.Log.LogWarning($"Kit: {e}");
        }
    }

    /// <summary>The arrival grace: relics stay hidden until we've been alive
    /// HideSeconds, and the grace ends after GraceSeconds alive in a
    /// row.</summary>
    private static void TickGrace()
    {
        // Once the grace is over, a hide still in place is dropped once and the change
        // republished.
        if (!Grace)
        {
            if (hiding)
            {
                hiding = false;
                RunState.Republish();
            }
            return;
        }
        var me = Character.localCharacter;
        bool alive = me != null && me.data != null && !me.data.dead;

        // Alive must be unbroken - a death-and-respawn starts the grace over.
        if (!alive) aliveSince = -1f;
        else if (aliveSince < 0f) aliveSince = Time.time;

        // Hidden while dead and for HideSeconds after coming alive. Alive from t=100: relics show
        // at t=102 and the grace ends at t=105. A death in between restarts both.
        bool wantHide = aliveSince < 0f || Time.time - aliveSince < HideSeconds;
        if (wantHide != hiding) { hiding = wantHide; RunState.Republish(); }

        if (aliveSince >= 0f && Time.time - aliveSince >= GraceSeconds)
        {
            Grace = false;
            Plugin.Log.LogInfo("Kit: back on our feet - deaths count again.");
        }
    }

    private static void Write()
    {
        // Nothing is written before the decision, so a fresh capture cannot overwrite the lobby's
        // kit before it is read.
        if (!decided || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !InRun) return;
        string? me = MyHash();
        string run = CurrentRun();
        if (me == null || run.Length == 0) return;

        var raw = Capture(run, me).Encode();
        LastEncoded = raw;
        // Only the at= clock moved: no room call.
        if (written != null && Steady(raw) == Steady(written)) return;

        // A change in the core (items, badges, picks) is written at once. A change only in xp=,
        // land= or rr= waits until WriteGap has passed since the last write: written at t=8, an XP
        // change at t=10 goes out at the first capture from t=13.
        var coreChanged = written == null || Core(raw) != Core(written);
        if (!coreChanged && Time.time - writtenAt < WriteGap) return;

        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomPrefix + me] = raw });
        if (written == null)
            Plugin.Log.LogInfo($"Kit: kept in the lobby ({raw.Length} characters, run {run[..Math.Min(8, run.Length)]}).");
        written = raw;
        writtenAt = Time.time;
    }

    /// <summary>In the airport, every kit and the run note go from the room,
    /// and our written state is forgotten with them.</summary>
    private static void ClearAtAirport()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !InAirport) return;
        var gone = new Hashtable();
        foreach (DictionaryEntry e in PhotonNetwork.CurrentRoom.CustomProperties)
            if (e.Key is string ck && e.Value != null && (ck.StartsWith(RoomPrefix) || ck == RunKey)) gone[ck] = null;
        // This is cleared even when nothing was in the room, so the first capture of the next run
        // is always written.
        written = null;     // the next capture is written fresh
        if (gone.Count == 0) return;
        PhotonNetwork.CurrentRoom.SetCustomProperties(gone);
        Plugin.Log.LogInfo($"Kit: airport - {gone.Count} kit key(s) from the last run cleared.");
    }

    // --- restore across a rejoin ---------------------------------------

    /// <summary>The actor a scout is playing under right now: an actor no
    /// longer in the room is mapped to the latest actor of a kit that lists
    /// it, if that one is in the room.</summary>
    internal static int CurrentActor(int actor)
    {
        // An actor still in the room, or a non-positive one, is returned as it is.
        if (actor <= 0 || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
            || PhotonNetwork.CurrentRoom.GetPlayer(actor) != null)
            return actor;
        foreach (DictionaryEntry e in PhotonNetwork.CurrentRoom.CustomProperties)
        {
            if (e.Key is not string key || !key.StartsWith(RoomPrefix) || e.Value is not string raw)
                continue;
            var actors = KitData.ActorsOf(raw);
            if (actors.Count == 0 || !actors.Contains(actor)) continue;
            // Capture always appends the live actor last, so the final entry is the newest actor.
            // Example: 4 and 7 are kept earlier actors and 9 is live, so actors lists 4,7,9. A
            // lookup for 4 returns 9 if 9 is still in the room.
            int successor = actors[^1];  // the kit's latest actor
            if (PhotonNetwork.CurrentRoom.GetPlayer(successor) != null) return successor;
        }
        return actor;
    }

    /// <summary>The room's copy of my kit - or the last one encoded this
    /// session.</summary>
    internal static string StoredRaw()
    {
        string? me = MyHash();
        string raw = me != null ? RoomString(RoomPrefix + me) : "";
        return raw.Length > 0 ? raw : LastEncoded;
    }

    internal static void DevSimulate()
    {
        var raw = StoredRaw();
        if (!KitData.TryDecode(raw, out var kit, out var why)) { Hud.Toast("No kit to restore (" + why + ")", ChoiceScreen.Cream); return; }
        Plugin.Log.LogInfo("Kit: F8 simulated rejoin - wiping this scout's run state and restoring the kit.");
        RunState.Reset(false);
        Apply(kit, "a simulated rejoin");
        Hud.Toast("Rejoin simulated", ChoiceScreen.Cream);
    }

    internal static string Facts
    {
        get
        {
            var raw = StoredRaw();
            string run = KitData.RunOf(raw) ?? "-";
            string current = CurrentRun();
            return $"Kit: {(raw.Length > 0 ? $"{raw.Length} characters, run {Short(run)}" : "none kept yet")}; " +
                   $"this run {Short(current)}; {(Holding ? "deciding" : Returning ? "returned from " + From : "not a returning scout")}" +
                   $"{(Grace ? ", arrival grace" : "")}{(hiding ? ", relics hidden for now" : "")}" +
                   $"{(oldActors.Count > 0 ? ", earlier actor(s) " + string.Join(",", oldActors) : "")}" +
                   $"{(LastNote.Length > 0 ? "; " + LastNote : "")}";
        }
    }

    private static string Short(string s) => s.Length > 8 ? s[..8] : (s.Length == 0 ? "-" : s);
}

/// <summary>How the game spawned us, from its spawn RPCs.</summary>
[HarmonyPatch]
internal static class KitSpawnPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterSpawner), "RPC_ReconnectingPlayerSpawn")]
    private static void Reconnecting() => Kit.Spawned(Kit.Spawn.Reconnecting);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterSpawner), "RPC_NewPlayerSpawn")]
    private static void Fresh() => Kit.Spawned(Kit.Spawn.New);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterSpawner), "RPC_MiniRunPlayerSpawn")]
    private static void MiniRun() => Kit.Spawned(Kit.Spawn.New);
}

/// <summary>The room's kits and item marks, kept in a file beside the game's
/// campfire save at every save and brought back into the room when the game
/// continues that run.</summary>
[HarmonyPatch]
internal static class CampfireKits
{
    private static string FilePath
        => System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "PeakRoguelike", "campfire-kits.txt");

    /// <summary>The item mark props carried through the save, by prefix.</summary>
    private static readonly string[] ItemPrefixes = { "prl.il.", "prl.st.", "prl.cr.", "prl.sv." };

    /// <summary>Single props carried through the save like the marks.</summary>
    private static readonly string[] ItemKeys = { "prl.sr", "prl.fz" };

    private static bool IsItemProp(string key)
        => ItemPrefixes.Any(key.StartsWith) || ItemKeys.Contains(key);

    /// <summary>The saved kits and item marks - null with a readable reason
    /// in <paramref name="why"/>.</summary>
    internal static CampfireSave? Read(out string why)
    {
        why = "";
        try
        {
            // A missing file and an unreadable one both give null; why says which.
            if (!System.IO.File.Exists(FilePath)) { why = "no file"; return null; }
            return CampfireSave.TryDecode(System.IO.File.ReadAllText(FilePath), out var save, out why) ? save : null;
        }
        catch (Exception e) { why = e.Message; return null; }
    }

    /// <summary>One scout's kit in the save, by his user hash; null when he's
    /// not among them.</summary>
    internal static KitData? Mine(string hash)
    {
        var save = Read(out _);
        if (save == null || !save.Kits.TryGetValue(hash, out var raw)) return null;
        return KitData.TryDecode(raw, out var kit, out _) ? kit : null;
    }

    /// <summary>After every game save.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Quicksave), "SaveNow")]
    private static void Saved()
    {
        try { Write(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Campfire kits not saved (the game's save is untouched): {e.Message}"); }
    }

    private static void Write()
    {
        // Nothing is written outside a room or with the option off. The existing file then stays
        // as it was.
        if (!ModConfig.CampfireKits.Value || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        string run = Kit.CurrentRun();
        if (run.Length == 0) { Plugin.Log.LogInfo("Campfire kits: the run has no id yet - not saved."); return; }

        var save = new CampfireSave { Run = run, Written = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        foreach (DictionaryEntry e in PhotonNetwork.CurrentRoom.CustomProperties)
        {
            if (e.Key is not string key || e.Value == null) continue;
            if (key.StartsWith(Kit.RoomPrefix))
            {
                // Only kits for this run are kept, keyed by the hash left after the prefix.
                if (e.Value is string raw && KitData.RunOf(raw) == run) save.Kits[key[Kit.RoomPrefix.Length..]] = raw;
            }
            else if (IsItemProp(key))
            {
                switch (e.Value)
                {
                    case int i: save.Props.Add((key, 'i', i.ToString(CultureInfo.InvariantCulture))); break;
                    case bool b: save.Props.Add((key, 'b', b ? "1" : "0")); break;
                    // "R" keeps enough digits for the float to parse back to the same value.
                    case float f: save.Props.Add((key, 'f', f.ToString("R", CultureInfo.InvariantCulture))); break;
                    case string s: save.Props.Add((key, 's', s)); break;
                }
            }
        }

        // My own kit, freshly captured.
        string? me = Kit.MyHash();
        // Mine is replaced by a fresh capture, since the room's copy can be up to WriteGap behind.
        if (me != null) save.Kits[me] = Kit.Capture(run, me).Encode();

        string path = FilePath;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Only the .tmp file is written until it is complete, so a failed write leaves the
        // previous save file as it was.
        string tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, save.Encode());
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        System.IO.File.Move(tmp, path);
        Plugin.Log.LogInfo($"Campfire kits saved beside the game's save: {save.Kits.Count} scout(s), {save.Props.Count} item mark(s).");
    }

    /// <summary>The game dropped its save - ours goes too.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Quicksave), "DestroySaveData")]
    private static void Destroyed()
    {
        try { if (System.IO.File.Exists(FilePath)) { System.IO.File.Delete(FilePath); Plugin.Log.LogInfo("Campfire kits: the game dropped its save - ours goes too."); } }
        catch (Exception e) { Plugin.Log.LogWarning($"Campfire kits: couldn't delete ours: {e.Message}"); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Quicksave), "PopulateMapAndPlayerStates")]
    private static void Continued()
    {
        try { Continue(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Campfire kits not restored (the game's continue goes on): {e.Message}"); }
    }

    private static void Continue()
    {
        if (!ModConfig.CampfireKits.Value) return;
        string saved = Quicksave.SavedRunId ?? "";
        var save = Read(out var why);
        if (save == null) { Plugin.Log.LogInfo($"Campfire kits: none to bring back ({why})."); return; }
        // A save from another run stays on disk untouched; nothing is put into the room.
        if (save.Run != saved)
        {
            Plugin.Log.LogInfo($"Campfire kits: ours are from another run ({save.Run} vs the game's {saved}) - left alone.");
            return;
        }

        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            // The room gets the run note, the kits and the item marks back.
            var restore = new Hashtable { ["prl.kitrun"] = saved };
            foreach (var (owner, kitText) in save.Kits) restore[Kit.RoomPrefix + owner] = kitText;
            foreach (var (key, kind, text) in save.Props)
            {
                // A value that fails to parse is dropped; for 'b', anything but "1" reads as
                // false.
                object? v = kind switch
                {
                    'i' => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : null,
                    'b' => text == "1",
                    'f' => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : null,
                    's' => text,
                    _ => null,
                };
                if (v != null) restore[key] = v;
            }
            PhotonNetwork.CurrentRoom.SetCustomProperties(restore);
            ItemLevels.Absorb(restore);
            Stacks.Absorb(restore);
        }
        Plugin.Log.LogInfo($"Campfire kits: the saved run continues - {save.Kits.Count} scout kit(s) and " +
            $"{save.Props.Count} item mark(s) back in the lobby.");

        // And mine, if it's on board.
        string? me = Kit.MyHash();
        // The room is restored first, then my own kit is applied. If the lobby already brought me
        // back, Adopt keeps that.
        if (me != null && save.Kits.TryGetValue(me, out var raw) && KitData.TryDecode(raw, out var kit, out _))
            Kit.Adopt(kit, from: "the campfire save");
    }
}
