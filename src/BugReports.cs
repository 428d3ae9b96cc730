/*
 * Saves bug reports as folders under the BepInEx root and moves them from other players to the
 * room's host over Photon events. A BepInEx log listener keeps recent lines in memory and flags
 * mod errors from its own thread. The Unity Update loop turns a key press, or the first flagged
 * error on a map, into a Save coroutine; a key press also tells every other player to save under
 * the same stamp. Non-hosts announce how many unsent reports they hold. The host asks those
 * players one at a time, rebuilds each chunked file on disk and acknowledges a finished report so
 * its sender marks it sent.
 */
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace PeakRoguelike;
using Player = Photon.Realtime.Player;

/// <summary>
/// In-game bug reports. Each player's machine collects its OWN evidence (screenshot, log, config) into
/// BepInEx/BugReports/yyyy-MM-dd_HH-mm-ss/PlayerName/. No port forwarding, no extra software.
///
/// Everyone files their own report - automatically the first time their game logs a mod error in a run,
/// and whenever anyone presses the report key. At the airport, the host asks every other player who
/// has files waiting to send them, so the host gets all of them.
/// </summary>
internal class BugReports : MonoBehaviourPunCallbacks, IOnEventCallback
{
    /// <summary>
    /// Every report folder sits two levels below this: Root/stamp/player.
    /// </summary>
    internal static string Root => Path.Combine(Paths.BepInExRootPath, "BugReports");

    /// <summary>
    /// The single component created by Install; the static panel helpers reach the per-instance
    /// collecting state through it, and do nothing while it is null.
    /// </summary>
    private static BugReports? instance;
    internal static string Status { get; private set; } = "";
    /// <summary>True while the note box shown right after a report is saved is open.</summary>
    internal static bool Typing => noteDir != null;
    /// <summary>
    /// Shared by the BepInEx listener thread and Save on the Unity thread, so LogRing locks its own
    /// queue.
    /// </summary>
    private static readonly LogRing ring = new();

    // --------------------------------------------------------------- collecting the evidence

    /// <summary>
    /// Buffers every log line for the last 15 minutes, from the moment the mod is loaded, and sets up
    /// the object that watches for the report key.
    /// </summary>
    internal static void Install()
    {
        // Registering the listener first means lines logged before the GameObject exists are still
        // buffered.
        BepInEx.Logging.Logger.Listeners.Add(ring);
        GameObject go = new("PEAK Roguelike - Bug Reports");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        // The object survives scene loads, so Update keeps polling the key and the collection
        // queue across maps.
        instance = go.AddComponent<BugReports>();
    }

    void Update()
    {
        var kb = Keyboard.current;
        // The key is ignored while the note box is open, so typing a note can never start a second
        // report.
        if (kb != null && !Typing && kb[ModConfig.BugReportKey.Value].wasPressedThisFrame)
        {
            string stamp = NewStamp();
            // Other players get the same stamp, so every machine's folder for one key press lands
            // under the same Root/stamp directory.
            Raise(Op.Snap, new object[] { stamp, MyName }, ReceiverGroup.Others);
            StartCoroutine(Save(stamp, ModConfig.BugReportKey.Value + " pressed by " + MyName, toast: true));
        }

        string scene = SceneManager.GetActiveScene().name;
        // Only a change of scene name is acted on; staying on a map keeps autoSaved as it is, so
        // at most one automatic report is made per map.
        if (scene != lastLevel)
        {
            lastLevel = scene;
            // A new map: allow one more automatic report.
            if (scene.StartsWith("Level_")) autoSaved = false;
        }
        if (pendingError != null)
        {
            string e = pendingError;
            // The error is cleared even when no report is made, so errors logged outside a run, or
            // after this map's report, are dropped rather than saved later.
            pendingError = null;
            if (!autoSaved && InRun)
            {
                autoSaved = true;
                StartCoroutine(Save(NewStamp(), "automatic - first mod error this run:\n    " + e, toast: false));
            }
        }

        // If the sender goes quiet, move on after a minute so the queue isn't stuck forever.
        if (sendingActor >= 0 && Time.unscaledTime - sendingSince > 60f)
        {
            Plugin.Log.LogWarning($"Bug reports: player {sendingActor} stopped sending - skipping them");
            NextSender();
        }
    }

    private static string? lastLevel;
    internal static bool InAirport => GameUtils.instance != null && GameUtils.instance.m_inAirport;
    /// <summary>
    /// A run means a map exists and the player isn't at the airport; automatic reports are only
    /// made then.
    /// </summary>
    private static bool InRun => MapHandler.Exists && !InAirport;
    private static bool autoSaved;
    /// <summary>Captured on a background thread; acted on in Update, because Save needs Unity.</summary>
    private static volatile string? pendingError;
    private float sendingSince;
    private Coroutine? sending;
    private readonly Dictionary<int, int> counts = new();
    private readonly Queue<int> queue = new();
    private readonly Dictionary<string, Incoming> incoming = new();
    /// <summary>
    /// -1 means the host isn't collecting from anyone; any other value is the actor whose files are
    /// expected next.
    /// </summary>
    private int sendingActor = -1;

    // ---------------------------------------------------------------- report folders

    private static string? noteDir;
    private static string noteText = "";
    private static bool noteFocused;
    /// <summary>Marks a folder holding this player's own report, as opposed to one received from others.</summary>
    private const string MineMark = ".mine";
    /// <summary>
    /// A report folder with this file is left out of Unsent, so it is never sent again.
    /// </summary>
    private const string SentMark = ".sent";

    private static int Me => PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
    /// <summary>
    /// The nickname passes through Safe because it is used as a folder name.
    /// </summary>
    private static string MyName => Safe(string.IsNullOrEmpty(PhotonNetwork.NickName) ? "me" : PhotonNetwork.NickName);

    private static string Safe(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        s = s.Replace('/', '_').Replace('\\', '_');
        // Trimming both spaces and dots before the empty check maps names like "..." or "  " to
        // "player"; " Bob " becomes "Bob", though trailing dots inside the result are kept.
        return s.Trim().Trim('.').Length == 0 ? "player" : s.Trim();
    }

    /// <summary>yyyy-MM-dd_HH-mm-ss, which is also what puts them in order.</summary>
    private static string NewStamp() => DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

    /// <summary>
    /// Send order for each report; state.txt comes last, and the host acknowledges a report when
    /// that file arrives.
    /// </summary>
    private static readonly string[] Order = { "screenshot.jpg", "log.txt", "config.cfg", "note.txt", "state.txt" };

    private IEnumerator Save(string stamp, string why, bool toast)
    {
        // Unity can only capture the screen after the frame has been rendered, so the coroutine
        // waits until the end of the frame before taking the screenshot.
        yield return new WaitForEndOfFrame();
        string dir = Path.Combine(Root, stamp, MyName);
        try
        {
            Directory.CreateDirectory(dir);
            // The marker goes in first, so a folder counts as this player's report even if a later
            // step fails.
            File.WriteAllText(Path.Combine(dir, MineMark), "");

            // A failed capture is caught on its own, so the log, state and config are still saved
            // without a screenshot.
            try
            {
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(dir, "screenshot.jpg"), shot.EncodeToJPG(92));
                Destroy(shot);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bug report: no screenshot (" + e.Message + ")"); }

            // Dump keeps only the configured number of minutes; the ring itself never holds more
            // than 15.
            File.WriteAllText(Path.Combine(dir, "log.txt"), ring.Dump(ModConfig.BugReportLogMinutes.Value));
            File.WriteAllText(Path.Combine(dir, "state.txt"), ReportState.Describe(why));

            string mineCfg = Plugin.ConfigPath;
            if (File.Exists(mineCfg)) File.Copy(mineCfg, Path.Combine(dir, "config.cfg"), overwrite: true);

            Plugin.Log.LogInfo("Bug report saved: " + dir);
            // Only a key press on this machine opens the note box; automatic and remote-triggered
            // reports are saved silently.
            if (toast)
            {
                Hud.Toast("Report saved", ChoiceScreen.Cream);
                noteDir = dir;
                noteText = "";
                noteFocused = false;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Bug report failed: " + e);
            if (toast) Hud.Toast("Report failed - see the log", BloodMoon.Blood);
        }

        // Runs on success or failure, so the host's count for this player tracks the folders
        // actually on disk.
        AnnounceCount();
    }

    // ------------------------------------------------------------ adding a note to your own report

    void OnGUI()
    {
        // With no open note there is nothing to draw, and the Enter and Escape keys are left
        // alone.
        if (noteDir == null) return;
        var e = Event.current;

        // Enter saves, Esc just closes - nothing is ever lost.
        if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
        {
            CloseNote(save: true);
            e.Use();
            return;
        }
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            CloseNote(save: false);
            e.Use();
            return;
        }

        // Sizes are given for a 1080-pixel-tall screen and scaled; at 1440 pixels zoom is 1.33, so
        // the box is 1200 wide and the field font is 32.
        float zoom = Screen.height / 1080f;
        // GUI.skin can only be read inside OnGUI, so the styles are built here on first use and
        // then kept in static fields.
        if (boxStyle == null)
        {
            boxStyle = new GUIStyle(GUI.skin.box);
            boxStyle.normal.background = Solid(new Color(0.03f, 0.04f, 0.06f, 0.92f));
            fieldStyle = new GUIStyle(GUI.skin.textField) { padding = new RectOffset(10, 10, 8, 8) };
            fieldStyle.normal.background = fieldStyle.focused.background = fieldStyle.hover.background = Solid(new Color(0.12f, 0.13f, 0.16f, 1f));
            fieldStyle.normal.textColor = fieldStyle.focused.textColor = fieldStyle.hover.textColor = Color.white;
            hintStyle = new GUIStyle(GUI.skin.label);
            hintStyle.normal.textColor = ChoiceScreen.Cream;
        }
        fieldStyle!.fontSize = Mathf.RoundToInt(24 * zoom);
        hintStyle!.fontSize = Mathf.RoundToInt(22 * zoom);

        float width = 900 * zoom;
        float height = 150 * zoom;
        var rect = new Rect((Screen.width - width) / 2, Screen.height * 0.62f, width, height);
        GUI.Box(rect, GUIContent.none, boxStyle);
        GUI.Label(new Rect(rect.x + 20 * zoom, rect.y + 14 * zoom, width - 40 * zoom, 34 * zoom), "What happened?   (Enter = save, Esc = skip)", hintStyle);
        GUI.SetNextControlName("prl.bugnote");
        // The field accepts at most 400 characters.
        noteText = GUI.TextField(new Rect(rect.x + 20 * zoom, rect.y + 60 * zoom, width - 40 * zoom, 64 * zoom), noteText, 400, fieldStyle);
        // Focus is given once per note; doing it every frame would keep pulling focus back to the
        // field.
        if (!noteFocused)
        {
            GUI.FocusControl("prl.bugnote");
            noteFocused = true;
        }
    }

    private static GUIStyle? boxStyle, fieldStyle, hintStyle;

    private static Texture2D Solid(Color c)
    {
        // A 1x1 texture of one colour serves as a flat background for a style.
        var t = new Texture2D(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }

    private static void CloseNote(bool save)
    {
        string? dir = noteDir;
        // noteDir is cleared first, so the box closes and Typing turns false even when nothing is
        // written.
        noteDir = null;
        // Escape, a missing folder or a note of only whitespace writes no file.
        if (!save || dir == null || noteText.Trim().Length == 0) return;
        try { File.WriteAllText(Path.Combine(dir, "note.txt"), noteText.Trim() + "\n"); }
        catch (Exception e) { Plugin.Log.LogWarning("Bug report note failed: " + e.Message); }
        Plugin.Log.LogInfo("Bug report note: " + noteText.Trim());
        // Sent with the rest when the host collects - nothing to transmit right now.
    }

    // -------------------------------------------------------- settle-up at the airport (host only)

    /// <summary>What this player has that hasn't been picked up yet: (folder, stamp).</summary>
    private static List<(string dir, string stamp)> Unsent()
    {
        // Walks Root/stamp/player and keeps folders marked as this player's that carry no sent
        // marker; received reports lack the mine marker and are never sent on.
        var list = new List<(string, string)>();
        if (!Directory.Exists(Root)) return list;
        foreach (string run in Directory.GetDirectories(Root))
            foreach (string mine in Directory.GetDirectories(run))
                if (File.Exists(Path.Combine(mine, MineMark)) && !File.Exists(Path.Combine(mine, SentMark)))
                    list.Add((mine, Path.GetFileName(run)));
        // Stamps are zero-padded year-first dates, so sorting the strings sends reports oldest
        // first.
        return list.OrderBy(x => x.Item2).ToList();
    }

    // ------------------------------------------------------------------------- network

    private enum Op : byte
    {
        /// <summary>
        /// The Op byte is always the first element of a control event's object array; the comments
        /// list the elements that follow it.
        /// </summary>
        Snap,       // someone pressed the report key:                stamp, name
        Count,      // "I have this many reports waiting":            count
        Collect,    // host asks a player who has files to send:      -
        Stop,       // host gives up on a player who never answered:  -
        Done,       // "all sent":                                    -
        AskCount,   // "tell me how many I have":                     -
        File,       // start of a file:                               stamp, player, name, chunks
        Ack,        // host confirms a whole report arrived:          stamp, player
    }

    private const byte ControlEvent = 198;
    private const byte ChunkEvent = 199;
    /// <summary>
    /// 16 KB per chunk; a 40000-byte file becomes (40000 + 16383) / 16384 = 3 chunks, the last
    /// holding 40000 - 2 * 16384 = 7232 bytes.
    /// </summary>
    private const int ChunkBytes = 16 * 1024;
    private const float ChunkGap = 0.1f; // seconds between chunks, so a Photon event queue isn't flooded

    /// <summary>
    /// On joining, a non-host tells the host how many reports it holds.
    /// </summary>
    public override void OnJoinedRoom() { AnnounceCount(); }

    public override void OnMasterClientSwitched(Player newMaster)
    {
        // Counts held before the switch may be stale or on the wrong machine, so they are dropped
        // and, on the new host, requested again.
        counts.Clear();
        AskCounts();
        AnnounceCount();
    }

    public override void OnPlayerLeftRoom(Player other)
    {
        counts.Remove(other.ActorNumber);
        // Half-received files from the leaving player are dropped, because their keys begin with
        // that actor number and a separator.
        foreach (var key in incoming.Keys.Where(k => k.StartsWith(other.ActorNumber + "|")).ToList()) incoming.Remove(key);
        // If the host was waiting on this player, the queue moves on at once instead of waiting
        // for the 60-second timeout.
        if (other.ActorNumber == sendingActor) NextSender();
    }

    public void OnEvent(EventData e)
    {
        if (e.Code != ControlEvent && e.Code != ChunkEvent) return;
        try
        {
            // Anything that isn't an object array is ignored; wrong element types throw and are
            // logged by the catch below.
            if (e.CustomData is not object[] d) return;
            int from = e.Sender;

            // Chunk events carry no Op byte: their array is stamp, file name, index and bytes.
            if (e.Code == ChunkEvent) { ReceiveChunk(from, d); return; }

            switch ((Op)(byte)d[0])
            {
                case Op.Snap: // everyone files their own report
                    // The remote stamp goes through Safe because it becomes a folder name here.
                    StartCoroutine(Save(Safe((string)d[1]), ModConfig.BugReportKey.Value + " pressed by " + (string)d[2], toast: false));
                    break;

                case Op.Count: // somebody is holding files (host only cares)
                    // Only the host keeps counts; other players ignore announcements.
                    if (IsHost) counts[from] = (int)d[1];
                    break;

                case Op.AskCount: // the host wants the counts again
                    AnnounceCount();
                    break;

                case Op.Collect: // the host is ready for yours
                    // A send already in progress is not started twice.
                    if (sending == null) sending = StartCoroutine(SendAll(PhotonNetwork.MasterClient.ActorNumber));
                    break;

                case Op.Stop: // host gave up on you - don't keep sending forever
                    if (sending != null) { StopCoroutine(sending); sending = null; Plugin.Log.LogInfo("Bug reports: host stopped the transfer"); }
                    AnnounceCount();
                    break;

                case Op.Done: // that player has nothing left
                    if (IsHost)
                    {
                        // A finished player's count is set to zero, so a later Collect skips them
                        // until they announce again.
                        counts[from] = 0;
                        if (from == sendingActor) NextSender();
                    }
                    break;

                case Op.File:
                    // Only the host accepts files; d carries stamp, player, name and chunk count
                    // after the Op byte.
                    if (IsHost) BeginFile(from, (string)d[1], (string)d[2], (string)d[3], (int)d[4]);
                    break;

                case Op.Ack: // the host has it - we no longer hold it
                    MarkSent((string)d[1], (string)d[2]);
                    break;
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Bad bug report event: " + ex.Message); }
    }

    private static void AnnounceCount()
    {
        // The host never announces; its own reports stay where they are.
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return;
        RaiseRaw(ControlEvent, new object[] { (byte)Op.Count, MyUnsent }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
    }

    internal static bool IsHost => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    // ---------------------------------------------------------------- host: panel actions

    internal static bool Collecting => instance != null && instance.sendingActor >= 0;
    internal static bool Sending => instance != null && instance.sending != null;
    internal static bool PanelClickable => PhotonNetwork.InRoom && (PhotonNetwork.IsMasterClient || InAirport);
    /// <summary>Used by the panel to rebuild when its buttons change.</summary>
    internal static string PanelKey => $"{PhotonNetwork.InRoom}{IsHost}{InAirport}{Collecting}{Sending}";

    internal static int Waiting(int actor) => instance != null && instance.counts.TryGetValue(actor, out int n) ? n : 0;
    /// <summary>
    /// The host's own entry, if any, is left out, so only other players' reports are summed.
    /// </summary>
    internal static int TotalWaiting => instance == null ? 0 : instance.counts.Where(kv => kv.Key != Me).Sum(kv => kv.Value);
    internal static int MyUnsent => Unsent().Count;

    internal static void Collect() { instance?.StartCollect(); }
    internal static void StopCollect() { instance?.StopCollecting(); }
    internal static void SendMine() { instance?.SendToHost(); }
    /// <summary>
    /// Non-hosts do nothing, since only the host gathers counts.
    /// </summary>
    internal static void AskCounts() { if (IsHost) Raise(Op.AskCount, Array.Empty<object>(), ReceiverGroup.Others); }
    private void StartCollect()
    {
        if (!IsHost) return;
        queue.Clear();
        // Players are queued in ascending actor number, local player excluded, and only those
        // whose last count was above zero.
        foreach (var p in PhotonNetwork.CurrentRoom.Players.Values
            .Where(p => !p.IsLocal && Waiting(p.ActorNumber) > 0)
            .OrderBy(p => p.ActorNumber)) queue.Enqueue(p.ActorNumber);
        // Nothing to collect, so counts are requested again in case the host's view is stale.
        if (queue.Count == 0) { Hud.Toast("No reports waiting", ChoiceScreen.Cream); AskCounts(); return; }
        NextSender();
    }

    private void NextSender()
    {
        sendingActor = -1;
        while (queue.Count > 0)
        {
            int a = queue.Dequeue();
            // Players who left after being queued are skipped, so the loop can drain the whole
            // queue in one call.
            if (PhotonNetwork.CurrentRoom?.GetPlayer(a) == null) continue; // left meanwhile
            sendingActor = a;
            sendingSince = Time.unscaledTime;
            RaiseTo(a, Op.Collect);
            Status = "Collecting from " + NameOf(a) + "...";
            return;
        }
        // An empty queue ends collecting: sendingActor stays -1 and the status text clears.
        Status = "";
    }

    private void StopCollecting()
    {
        if (sendingActor >= 0) RaiseTo(sendingActor, Op.Stop);
        // Partial files from the player being dropped are thrown away, so a later collection
        // starts them fresh.
        foreach (var key in incoming.Keys.Where(k => k.StartsWith(sendingActor + "|")).ToList()) incoming.Remove(key);
        queue.Clear();
        sendingActor = -1;
        Status = "";
        Hud.Toast("Collecting stopped", ChoiceScreen.Cream);
        AskCounts();
    }

    private static string NameOf(int actor)
    {
        var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        return p != null && !string.IsNullOrEmpty(p.NickName) ? p.NickName : $"Player {actor}";
    }

    private void BeginFile(int from, string stamp, string player, string name, int chunks)
    {
        // A player who presses Send on their own is adopted as the current sender, which also
        // starts the silence timeout.
        if (sendingActor < 0) { sendingActor = from; sendingSince = Time.unscaledTime; }
        // The key uses the raw stamp and name so it matches chunk events, while the stored values
        // go through Safe because they become paths.
        incoming[$"{from}|{stamp}|{name}"] = new Incoming { Stamp = Safe(stamp), Player = Safe(player), Name = Safe(name), Chunks = chunks };
        // An empty file has no chunks, so it is written at once as a zero-length file.
        if (chunks == 0) Finish(from, $"{from}|{stamp}|{name}");
    }

    private void ReceiveChunk(int from, object[] d)
    {
        if (!IsHost) return;
        string key = $"{from}|{(string)d[0]}|{(string)d[1]}";
        if (!incoming.TryGetValue(key, out var rep)) return;
        // Parts is keyed by chunk index, so a repeated chunk replaces the old one and is not
        // counted twice.
        rep.Parts[(int)d[2]] = (byte[])d[3];
        sendingSince = Time.unscaledTime;
        Status = $"Collecting from {NameOf(from)}: {rep.Name} {rep.Parts.Count}/{rep.Chunks}";
        // The file is written once as many distinct chunks have arrived as were announced.
        if (rep.Parts.Count >= rep.Chunks) Finish(from, key);
    }

    private void Finish(int from, string key)
    {
        var rep = incoming[key];
        incoming.Remove(key);

        string dir = Path.Combine(Root, rep.Stamp, rep.Player);
        // The root is normalised to end in exactly one separator, so a sibling folder whose name
        // merely begins with the same text doesn't match.
        string root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(dir, rep.Name));
        // The file is written only if its fully resolved path lies under the report root.
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            Plugin.Log.LogWarning("Bug reports: ignoring file outside the report folder from " + NameOf(from));
            return;
        }
        Directory.CreateDirectory(dir);
        using (var fs = File.Create(target))
            for (int i = 0; i < rep.Chunks; i++) fs.Write(rep.Parts[i], 0, rep.Parts[i].Length);

        // state.txt is the last file in Order, so its arrival is taken as the whole report; the
        // Ack lets the sender mark that folder sent.
        if (rep.Name == "state.txt")
        {
            RaiseTo(from, Op.Ack, rep.Stamp, rep.Player);
            Hud.Toast("Report from " + NameOf(from) + " received", ChoiceScreen.Cream);
            Plugin.Log.LogInfo("Bug report received: " + dir);
        }
    }

    private void SendToHost()
    {
        // Only a non-host in a room with no send running can start sending.
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || sending != null) return;
        if (!InAirport) { Hud.Toast("Send reports from the airport", ChoiceScreen.Cream); return; }
        if (MyUnsent == 0) { Hud.Toast("No reports to send", ChoiceScreen.Cream); return; }
        sending = StartCoroutine(SendAll(PhotonNetwork.MasterClient.ActorNumber));
    }

    private IEnumerator SendAll(int host)
    {
        var unsent = Unsent();
        Hud.Toast(unsent.Count == 0 ? "No reports to send" : $"Sending {unsent.Count} report{(unsent.Count == 1 ? "" : "s")} to the host", ChoiceScreen.Cream);

        foreach (var (dir, stamp) in unsent)
        {
            string player = Path.GetFileName(dir);
            foreach (string name in Order)
            {
                string path = Path.Combine(dir, name);
                if (!File.Exists(path)) continue;

                byte[] bytes;
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception e) { Plugin.Log.LogWarning("Bug reports: can't read " + path + ": " + e.Message); continue; }

                // Integer division rounded up; a 0-byte file gives 0 chunks and only its File
                // header is sent.
                int chunks = (bytes.Length + ChunkBytes - 1) / ChunkBytes;
                // The header goes first so the host has an Incoming entry before chunks for that
                // key arrive.
                RaiseTo(host, Op.File, stamp, player, name, chunks);

                for (int i = 0; i < chunks; i++)
                {
                    int n = Math.Min(ChunkBytes, bytes.Length - i * ChunkBytes);
                    var part = new byte[n];
                    Buffer.BlockCopy(bytes, i * ChunkBytes, part, 0, n);
                    RaiseRaw(ChunkEvent, new object[] { stamp, name, i, part }, new RaiseEventOptions { TargetActors = new[] { host } });
                    // Real-time wait, so the pacing holds even if the game's time scale changes.
                    yield return new WaitForSecondsRealtime(ChunkGap);
                }
            }
        }
        // Done is sent even when nothing was sent, so the host moves on to the next player.
        RaiseTo(host, Op.Done);
        sending = null;
    }

    private static void MarkSent(string stamp, string player)
    {
        string dir = Path.Combine(Root, Safe(stamp), Safe(player));
        // The sent marker holds the time in the universal sortable format; if the folder is gone,
        // nothing is written but the count is still announced.
        if (Directory.Exists(dir)) File.WriteAllText(Path.Combine(dir, SentMark), DateTime.Now.ToString("u"));
        AnnounceCount();
        // The toast appears only when nothing unsent remains and no send is running.
        if (MyUnsent == 0 && instance?.sending == null) Hud.Toast("Reports sent", ChoiceScreen.Cream);
    }

    // ------------------------------------------------------------------------- plumbing

    /// <summary>One file as it arrives; it is keyed by sender, stamp and name, so two people who report together don't clash.</summary>
    private class Incoming
    {
        /// <summary>
        /// Stamp, Name and Player are already passed through Safe when the entry is made.
        /// </summary>
        public string Stamp = "", Name = "", Player = "";
        public int Chunks;
        /// <summary>
        /// Chunks by index; Finish expects every index from 0 to Chunks - 1 to be present.
        /// </summary>
        public readonly Dictionary<int, byte[]> Parts = new();
    }

    /// <summary>
    /// Sends to a receiver group; RaiseTo below targets one actor.
    /// </summary>
    private static void Raise(Op op, object[] args, ReceiverGroup to) => RaiseRaw(ControlEvent, Prepend((byte)op, args), new RaiseEventOptions { Receivers = to });
    private static void RaiseTo(int actor, Op op, params object[] args) => RaiseRaw(ControlEvent, Prepend((byte)op, args), new RaiseEventOptions { TargetActors = new[] { actor } });

    private static object[] Prepend(byte op, object[] args)
    {
        var d = new object[args.Length + 1];
        d[0] = op;
        Array.Copy(args, 0, d, 1, args.Length);
        return d;
    }

    private static void RaiseRaw(byte code, object[] content, RaiseEventOptions options)
    {
        // Outside a room every raise is dropped; inside one, events are sent reliably, so they
        // arrive in order.
        if (PhotonNetwork.InRoom) PhotonNetwork.RaiseEvent(code, content, options, SendOptions.SendReliable);
    }

    // -------------------------------------------------------------------------- the log ring

    private class LogRing : ILogListener
    {
        /// <summary>
        /// Lines paired with their time of arrival, oldest at the head.
        /// </summary>
        private readonly Queue<(DateTime t, string line)> lines = new();
        private readonly object gate = new();

        public void LogEvent(object sender, LogEventArgs e)
        {
            string text = e.Data?.ToString() ?? "";
            // The level is padded to seven characters so messages line up in the dumped log.
            string line = $"[{DateTime.Now:HH:mm:ss}] [{e.Level,-7}] [{e.Source?.SourceName}] {text}";

            // Our own and Unity's errors are what "a mod error" means for the auto-report trigger.
            if ((e.Level & (LogLevel.Error | LogLevel.Fatal)) != 0)
            {
                line = "!!! " + line;
                if (e.Source?.SourceName == "Rogue Climb" || text.Contains("PeakRoguelike"))
                    ModError(text);
            }

            lock (gate)
            {
                lines.Enqueue((DateTime.Now, line));
                var old = DateTime.Now.AddMinutes(-15);
                while (lines.Count > 20000 || (lines.Count > 0 && lines.Peek().t < old)) lines.Dequeue();
            }
        }

        public string Dump(float minutes)
        {
            // A request for more than 15 minutes gets at most 15, because older lines are already
            // gone.
            var cutoff = DateTime.Now.AddMinutes(-minutes);
            var sb = new StringBuilder();
            lock (gate)
                foreach (var (t, line) in lines)
                    if (t >= cutoff) sb.AppendLine(line);
            return sb.ToString();
        }

        public void Dispose() { }
    }

    internal static void ModError(string text)
    {
        // Automatic reports can be turned off in the config.
        if (!ModConfig.BugReportOnError.Value) return;
        // The first error waiting for Update wins; later ones are ignored until Update takes it.
        if (pendingError != null) return;
        // Only the first line is kept, so a stack trace doesn't flood the reason written to
        // state.txt.
        pendingError = text.Split('\n')[0];
    }
}
