/*
 * Builds and runs a dev overlay for testing the mod in-game. Update creates the canvas once
 * GUIManager.instance exists, toggles the panel on a key, fades it in and out, and twice a second
 * refreshes its status text, checks for changed bug-report state and warns the host about other
 * versions. Rebuild destroys and recreates the tab strip and the current tab's controls, placing
 * them top-down with cursorY. Most buttons change a setting and then call Rebuild so their labels
 * show the new value. The Player, Items and World tabs appear only while ToolsAllowed is true;
 * everyone sees the Build tab.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakRoguelike {
// A dev panel for testing the mod's features without replaying a whole run. A rebindable key toggles it.
//
// There are two tiers of tool.   BUILD (reports + the warning below) always work, because catching
// mismatched versions matters most with friends, where the non-host is the one in the wrong version.
// Tree levels, items and the world controls are different: changing them for one player gives that
// player something the others do not have, so they need dev tools on and, in a room, the host.
// See Interactive and ToolsAllowed below.
internal class DevPanel : MonoBehaviour {
    /// <summary>
    /// Computed once when the type is first used. Describe and WarnHost compare it, and the part
    /// before its first space, against the strings other players publish under BuildKey.
    /// </summary>
    public static readonly string Build = MakeBuild();   // version + when this file was built
    public const string BuildKey = "prl.build";           // custom player property each client publishes

    /// <summary>
    /// Appends the assembly file's last write time after " · ". If the location is empty or reading
    /// it throws, only the version is returned. VersionOf splits on the first space, so a result
    /// such as "1.1.5 · May 4 00:43" reads back as "1.1.5".
    /// </summary>
    private static string MakeBuild() {
        string when = "";
        try {
            string path = typeof(DevPanel).Assembly.Location;
            if (!string.IsNullOrEmpty(path))
                when = System.IO.File.GetLastWriteTime(path).ToString("MMM d HH:mm");
        } catch { }
        return "1.1.5" + (when.Length > 0 ? " · " + when : "");
    }

    // Dev tools on, and then: not in a room = yours to change. In a room only the host may.
    internal static bool ToolsAllowed => ModConfig.DevTools.Value && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);

    // Whether the panel takes clicks. Dev tools need the host; bug reports are for whoever is NOT the
    // host, so during a hosted game that is the one case where the report buttons must work.
    internal static bool Interactive => instance != null && instance.open && (ToolsAllowed || BugReports.PanelClickable);

    /// <summary>
    /// The declared order is the left-to-right order of the tab strip, because Rebuild lays the
    /// tabs out from Enum.GetValues.
    /// </summary>
    private enum Tab { Build, Player, Items, World }

    private static DevPanel instance;
    private CanvasGroup group;
    private RectTransform tabs;
    private RectTransform content;
    private TextMeshProUGUI text;
    private Tab tab = Tab.Build;
    private bool open;
    private bool toolsShown;           // is the layout built for tools? flips when the host changes
    /// <summary>
    /// The current fade, between 0 and 1. Update moves it toward the target at 6 per second, so a
    /// full fade takes about a sixth of a second.
    /// </summary>
    private float alpha;
    /// <summary>
    /// Unscaled time at which the next half-second refresh may run.
    /// </summary>
    private float nextRefresh;
    /// <summary>
    /// Vertical layout cursor in pixels from the top of the content area. Rebuild resets it, and
    /// each Label, Row, TreeRow and value row advances it by its own height.
    /// </summary>
    private float cursorY;
    /// <summary>
    /// Actor numbers WarnHost has already checked. A player who has not reported a build is not
    /// added, so they are checked again on later refreshes until they do.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> warned = new System.Collections.Generic.HashSet<int>();

    private static readonly Color ButtonColor = new Color(0.16f, 0.17f, 0.20f, 0.95f);
    /// <summary>
    /// OnColor marks an active toggle or a safe action. RedColor marks destructive actions and
    /// settings that differ from the normal game.
    /// </summary>
    private static readonly Color OnColor = new Color(0.20f, 0.42f, 0.22f, 0.95f);
    private static readonly Color RedColor = new Color(0.45f, 0.08f, 0.06f, 0.95f);
    private static readonly Color TabColor = new Color(0.32f, 0.26f, 0.16f, 0.95f);

    /// <summary>
    /// Only creates the persistent object and its component. The UI itself is built later, by
    /// Update.
    /// </summary>
    internal static void Install() {
        GameObject host = new GameObject("PEAK Roguelike - Dev Panel");
        DontDestroyOnLoad(host);
        instance = host.AddComponent<DevPanel>();
    }

    /// <summary>
    /// Builds the overlay canvas, which scales from a 1920x1080 reference with width and height
    /// weighted equally. The panel is 640x800 and sits 24 pixels in from the top-right corner.
    /// </summary>
    private void Build_() {
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 950;   // over the game UI
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();

        RectTransform panel = Ui.Rect(transform, "Panel");
        // The pivot and both anchors are set to the top-right, so the negative anchoredPosition
        // insets the panel from that corner.
        panel.pivot = panel.anchorMax = panel.anchorMin = new Vector2(1f, 1f);
        panel.anchoredPosition = new Vector2(-24f, -24f);
        panel.sizeDelta = new Vector2(640f, 800f);

        group = panel.gameObject.AddComponent<CanvasGroup>();
        // The panel starts invisible and lets input through. Update sets these values every frame
        // from alpha and Interactive.
        group.alpha = 0f;
        group.blocksRaycasts = false;
        group.interactable = false;

        Image background = Ui.Image(panel, "Background", UiArt.Glow(160, 120, 24, 18f), new Color(0.03f, 0.04f, 0.06f, 0.92f));
        Ui.Stretch(background.rectTransform);
        background.raycastTarget = true;   // stops clicks reaching whatever is behind it

        tabs = Ui.Rect(panel, "Tabs");
        tabs.anchorMin = new Vector2(0f, 1f);
        tabs.anchorMax = new Vector2(1f, 1f);
        tabs.pivot = new Vector2(0.5f, 1f);
        tabs.anchoredPosition = new Vector2(0f, -16f);
        // With stretched anchors, the -32 width trims 16 pixels from each side, giving 640 - 32 =
        // 608. Rebuild uses that 608 when it sizes the tabs.
        tabs.sizeDelta = new Vector2(-32f, 40f);

        content = Ui.Rect(panel, "Content");
        Ui.Stretch(content);
        // Insets of 22 on each side leave 640 - 44 = 596, which is the Width constant. The 66 at
        // the top clears the tab strip: 16 of offset plus 40 of height, plus a gap.
        content.offsetMin = new Vector2(22f, 18f);
        content.offsetMax = new Vector2(-22f, -66f);

        Rebuild();
    }

    private void Update() {
        // Until Build_ has run, nothing else in Update runs. That includes the panel and fly keys
        // and DevCheats.Tick.
        if (group == null) {
            if (GUIManager.instance == null) return;
            Build_();
        }

        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (keyboard != null && keyboard[ModConfig.DevPanelKey.Value].wasPressedThisFrame) {
            open = !open;
            if (open) BugReports.AskCounts();   // so the panel says how many are waiting, not zero
        }
        // The fly hotkey works with the panel closed. It needs ToolsAllowed and does nothing while
        // a ChoiceScreen is open.
        if (keyboard != null && ToolsAllowed && keyboard[ModConfig.FlyKey.Value].wasPressedThisFrame && !ChoiceScreen.IsOpen)
            DevCheats.SetFly(!DevCheats.Fly);
        if (DevCheats.Fly && !ToolsAllowed) DevCheats.SetFly(false);   // turned off (or left the room)
        // Runs every frame whether or not the panel is open.
        DevCheats.Tick();

        // Unscaled time keeps the fade moving even when the game's time scale is zero.
        alpha = Mathf.MoveTowards(alpha, open ? 1f : 0f, Time.unscaledDeltaTime * 6f);
        group.alpha = alpha;
        // Recomputed every frame, so clicks are blocked only while the panel is open and usable.
        // Once it closes, clicks pass through straight away, even during the fade-out.
        group.blocksRaycasts = group.interactable = Interactive;

        if (toolsShown != ToolsAllowed) {   // the host showed up, or left, while the panel was open
            // The other tabs will not exist after the rebuild, so the view falls back to Build.
            if (!ToolsAllowed) tab = Tab.Build;
            Rebuild();
        }

        // Everything below runs at most twice a second.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.5f;
        // BuildTab stores PanelKey in bugKey. A different value now means bug-report counts or
        // status have changed, so the buttons must be laid out again.
        if (tab == Tab.Build && bugKey != BugReports.PanelKey) Rebuild();   // counts or status changed
        // Runs even while the panel is closed, so the host still gets version warnings.
        WarnHost();
        // Skipped only when fully faded out, so the text stays current while fading.
        if (alpha > 0f) Refresh();
    }

    // --- Layout ---

    private void Rebuild() {
        // Can be called through Update's host-change check, so it returns early before Build_ has
        // created the containers.
        if (tabs == null || content == null) return;

        toolsShown = ToolsAllowed;
        // Destroy takes effect at the end of the frame, so the old children disappear as the new
        // ones are added.
        foreach (Transform child in tabs) Destroy(child.gameObject);
        foreach (Transform child in content) Destroy(child.gameObject);
        // Cleared so that Refresh does nothing on a tab that creates no status label, such as
        // Items.
        text = null;

        // Tools tabs only exist when you are allowed to use them. Everyone else gets Build and nothing
        // pretends otherwise - a button that silently does not work is what people assume is a bug.
        Tab[] tabOrder = toolsShown ? (Tab[])System.Enum.GetValues(typeof(Tab)) : new[] { Tab.Build };
        // With four tabs: (608 - 3 * 8) / 4 = 146 pixels each. With only Build: one tab 608 wide.
        float tabWidth = (608f - (tabOrder.Length - 1) * 8f) / tabOrder.Length;   // the tab strip's width
        for (int i = 0; i < tabOrder.Length; i++) {
            Tab t = tabOrder[i];
            // t is a fresh local on each pass, so each button's lambda selects its own tab.
            Button(tabs, t.ToString().ToUpperInvariant(), () => { tab = t; Rebuild(); },
                i * (tabWidth + 8f), 0f, tabWidth, 40f, t == tab ? TabColor : ButtonColor, 20f);
        }

        cursorY = 0f;
        switch (tab) {
            case Tab.Build: BuildTab(); break;
            case Tab.Player: PlayerTab(); break;
            case Tab.Items: ItemsTab(); break;
            case Tab.World: WorldTab(); break;
        }
        // Fills the new status label at once instead of waiting for the next half-second refresh.
        Refresh();
    }

    /// <summary>
    /// Writes the status string for the current tab into the label its builder saved in text. The
    /// Items tab has none, so text is null there.
    /// </summary>
    private void Refresh() {
        if (text == null) return;
        text.text = tab switch {
            Tab.Build => Describe(),
            Tab.World => WorldStatus(),
            Tab.Player => PlayerStatus(),
            _ => "",
        };
    }

    /// <summary>
    /// Matches the 596 pixels left inside the content area's 22-pixel side insets.
    /// </summary>
    private const float Width = 596f;   // inside the content area

    /// <summary>
    /// Places a label at the cursor, advances the cursor by its height and returns it. The tab
    /// builders keep the last one as the refreshing status text.
    /// </summary>
    private TextMeshProUGUI Label(string s, float height, float size = 18f) {
        TextMeshProUGUI t = Ui.Text(content, "Label", s, UiArt.BodyFont, size, ChoiceScreen.Cream, TextAlignmentOptions.TopLeft);
        Place(t.rectTransform, 0f, cursorY, Width, height);
        t.richText = true;   // <b> and colours
        t.enableWordWrapping = false;
        cursorY += height;
        return t;
    }

    /// <summary>
    /// Sets the pivot and anchors to top-left so x and y are measured from the parent's top-left
    /// corner. y is negated because Unity's y axis points up.
    /// </summary>
    private static void Place(RectTransform rt, float x, float y, float w, float h) {
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    /// <summary>
    /// The click handler catches any exception from onClick, shows it as a toast and logs it, so a
    /// failing tool does not throw out of the UI event.
    /// </summary>
    private static void Button(Transform parent, string label, Action onClick, float x, float y, float w, float h, Color color, float size = 17f) {
        Image image = Ui.Image(parent, "Button " + label, UiArt.Glow(64, 32, 8, 6f), color);
        image.type = Image.Type.Sliced;
        image.raycastTarget = true;
        Place(image.rectTransform, x, y, w, h);

        Button b = image.gameObject.AddComponent<Button>();
        b.targetGraphic = image;
        ColorBlock cb = b.colors;
        // The button multiplies these tints with the image colour, so values above 1 brighten it
        // on hover and 0.75 darkens it on press.
        cb.highlightedColor = new Color(1.35f, 1.35f, 1.35f, 1f);
        cb.pressedColor = new Color(0.75f, 0.75f, 0.75f, 1f);
        b.colors = cb;
        b.onClick.AddListener(() => {
            try { onClick(); } catch (Exception ex) { Hud.Toast("Dev tool failed: " + ex.Message, BloodMoon.Blood); Plugin.Log.LogWarning($"Dev tool '{label}' failed: {ex}"); }
        });

        TextMeshProUGUI t = Ui.Text(image.rectTransform, "Label", label, UiArt.BodyFont, size, ChoiceScreen.Cream, TextAlignmentOptions.Center);
        Ui.Stretch(t.rectTransform);
        t.enableWordWrapping = false;
        // Long labels shrink to fit, down to 10 points, instead of wrapping.
        t.enableAutoSizing = true;
        t.fontSizeMin = 10f;
        t.fontSizeMax = size;
    }

    // A row of buttons that share the width and move the cursor down.
    private void Row(params (string text, Action onClick, Color color)[] buttons) {
        float width = (Width - (buttons.Length - 1) * 8f) / buttons.Length;
        for (int i = 0; i < buttons.Length; i++)
            Button(content, buttons[i].text, buttons[i].onClick, i * (width + 8f), cursorY, width, 36f, buttons[i].color);
        cursorY += 44f;
    }

    /// <summary>
    /// Gives ButtonColor when no colour is passed.
    /// </summary>
    private static (string, Action, Color) B(string label, Action onClick, Color? color = null) =>
        (label, onClick, color ?? ButtonColor);

    /// <summary>
    /// Flips a saved config entry and rebuilds. ON is drawn in RedColor because these are testing
    /// settings that differ from normal play.
    /// </summary>
    private (string, Action, Color) Toggle(string label, ConfigEntry<bool> entry) =>
        B(label + ": " + (entry.Value ? "ON" : "off"), () => { entry.Value = !entry.Value; Rebuild(); }, entry.Value ? RedColor : ButtonColor);

    /// <summary>
    /// Only formats the label and colour. onClick must change the state and rebuild itself.
    /// </summary>
    private static (string, Action, Color) T(string label, bool on, Action onClick) =>
        (label + ": " + (on ? "ON" : "OFF"), onClick, on ? OnColor : ButtonColor);

    /// <summary>
    /// Shows a toast explaining why and returns false. With needRun, it also needs a GameUtils
    /// instance, a location outside the airport and an existing map.
    /// </summary>
    private static bool InGame(bool needRun = false) {
        if (Character.localCharacter == null) { Hud.Toast("No character yet", ChoiceScreen.Cream); return false; }
        if (needRun && (GameUtils.instance == null || GameUtils.instance.m_inAirport || !MapHandler.Exists)) {
            Hud.Toast("Start a run first", ChoiceScreen.Cream);
            return false;
        }
        return true;
    }

    // --- Tabs ---

    private void BuildTab() {
        // The tall status label comes first, so the buttons below start 560 pixels down.
        text = Label("", 560f, 20f);
        bugKey = BugReports.PanelKey;    // so the 0.5s refresh notices when the count changes

        // Offline there is nothing to send to, so the buttons would do nothing.
        if (!PhotonNetwork.InRoom) return;

        // Host: one button, to start or stop collecting.
        if (BugReports.IsHost) {
            Row(BugReports.Collecting
                ? B("Stop collecting", BugReports.StopCollect, RedColor)
                : B("Collect bug reports", BugReports.Collect, OnColor));
            return;
        }

        // Everyone else: a send button, which only works in the airport.
        if (BugReports.Sending) { Row(B("Sending reports...", () => { })); return; }
        // Outside the airport the button is shown but does nothing, and its label says why.
        Row(BugReports.InAirport
            ? B("Send my bug reports", BugReports.SendMine, OnColor)
            : B("Send my bug reports (airport only)", () => { }));
    }

    // Blank when the player is not running the mod, so the old build is easy to spot.
    private static string BuildOf(Photon.Realtime.Player p) {
        // Returns an empty string when the property is missing or is not a string.
        return p.CustomProperties.TryGetValue(BuildKey, out object build) && build is string s ? s : "";
    }

    // "1.1.5 · 4 May 00:43" -> "1.1.5", so same string but different build does not read as broken.
    private static string VersionOf(string build) => build.Split(' ')[0];

    /// <summary>
    /// Lists every player in the room by actor number, with their name, their host and local tags,
    /// and how their published build compares with Build.
    /// </summary>
    private string Describe() {
        StringBuilder sb = new StringBuilder();
        sb.Append($"<b>PEAK ROGUELIKE  ·  BUILDS</b>\n<size=16><color=#D9C9A3>You: {Build}     [{ModConfig.DevPanelKey.Value}] close</color></size>\n\n");

        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) {
            sb.Append("<color=#D9C9A3>Not in a lobby.</color>");
            return sb.ToString();
        }

        foreach (Photon.Realtime.Player p in PhotonNetwork.CurrentRoom.Players.Values.OrderBy(x => x.ActorNumber)) {
            string build = BuildOf(p);
            string name = string.IsNullOrEmpty(p.NickName) ? $"Player {p.ActorNumber}" : p.NickName;
            string role = (p.IsMasterClient ? " <color=#FFC84F>(host)</color>" : "") + (p.IsLocal ? " <color=#8FD0FF>(you)</color>" : "");

            // Checked in order: nothing published is red. An exact match is green. The same text
            // before the first space is yellow. Anything else is red and marked MISMATCH.
            string status = build.Length == 0
                ? "<color=#FF6345>no mod / not reported</color>"
                : build == Build ? $"<color=#9BE07A>{build}</color>"
                : VersionOf(build) == "1.1.5" ? $"<color=#FFD24A>{build}  (same version, other build)</color>"
                : $"<color=#FF6345>{build}  (MISMATCH)</color>";

            // Host only: how many of this player's reports are waiting.
            int waiting = PhotonNetwork.IsMasterClient && !p.IsLocal ? BugReports.Waiting(p.ActorNumber) : 0;
            // Example: 1 gives "1 bug report waiting", 3 gives "3 bug reports waiting".
            string count = waiting > 0 ? $"  <color=#FFD24A>· {waiting} bug report{(waiting == 1 ? "" : "s")} waiting</color>" : "";

            sb.Append($"{name}{role}{count}\n    {status}\n");
        }
        sb.Append($"\n<size=16><color=#D9C9A3>Bug reports: [{ModConfig.BugReportKey.Value}] saves one on everyone's PC.");
        // The unsent count is shown only to non-hosts, who are the players that send reports.
        if (!PhotonNetwork.IsMasterClient) {
            int mine = BugReports.MyUnsent;
            sb.Append(mine > 0 ? $" You have {mine} unsent." : " Nothing unsent.");
        }
        if (BugReports.Status.Length > 0) sb.Append($"\n<color=#9BE07A>{BugReports.Status}</color>");
        sb.Append("</color></size>");
        return sb.ToString();
    }

    /// <summary>
    /// The toggle buttons call Rebuild even when InGame refuses, so their labels always show the
    /// real state.
    /// </summary>
    private void PlayerTab() {
        Row(
            T($"Fly / noclip [{ModConfig.FlyKey.Value}]", DevCheats.Fly, () => { if (InGame()) DevCheats.SetFly(!DevCheats.Fly); Rebuild(); })
        );
        Row(
            T("God mode", DevCheats.God, () => { if (InGame()) DevCheats.SetGod(!DevCheats.God); Rebuild(); }),
            T("Infinite stamina", DevCheats.InfiniteStamina, () => { if (InGame()) DevCheats.SetInfiniteStamina(!DevCheats.InfiniteStamina); Rebuild(); })
        );
        Row(
            B("Heal + clear ailments", () => { if (InGame()) DevCheats.Heal(); }),
            B("Revive me", () => { if (InGame()) DevCheats.ReviveMe(); }),
            B("Revive everyone", () => { if (InGame()) DevCheats.ReviveAll(); })
        );
        Row(
            B("Warp to campfire", () => { if (InGame(true)) DevCheats.WarpToCampfire(); })
        );
        Row(
            B("Simulate rejoin", () => { if (InGame(true)) { Kit.DevSimulate(); Rebuild(); } })
        );

        // Teammates, for warping to whoever has wandered off. Bots and the dead are skipped.
        var others = Character.AllCharacters.Where(c => c != null && !c.isBot && !c.IsLocal && !c.data.dead).ToList();
        if (others.Count > 0) {
            Label("<color=#D9C9A3>Warp to a scout:</color>", 26f);
            // Indexes the players and groups them by index / 3, giving rows of at most three warp
            // buttons.
            foreach (var group in others.Select((c, i) => (c, i)).GroupBy(x => x.i / 3)) {
                Row(group.Select(x => B(x.c.characterName ?? "Scout", () => {
                    Character c = x.c;
                    // Checked again at click time, because the character may have been destroyed
                    // since the row was built. The warp target is 1.5 units above the character's
                    // centre.
                    if (c != null && InGame()) DevCheats.WarpTo(c.Center + Vector3.up * 1.5f);
                })).ToArray());
            }
        }
        cursorY += 8f;
        text = Label("", 200f, 16f);
    }

    private static string PlayerStatus() =>
        $"<color=#D9C9A3>Fly: look where you want to go · WASD · Space up · Ctrl down · Shift fast.\n" +
        $"Turning fly off inside rock lifts you onto the surface.\n" +
        $"Cheats switch off when you change level or respawn.\n{Kit.Facts}</color>";

    /// <summary>
    /// One row per item tree. The minus and plus buttons go through SetTree, which clamps the
    /// level. Path swaps between branches 1 and 2, and branch 0 becomes 1. Give hands over the
    /// current level's Grants, or the tree's base role at level 0 or when Grants is null.
    /// </summary>
    private void ItemsTab() {
        foreach (TreeDef tree in Trees.All.Values) {
            TreeId id = tree.Id;
            int level = RunState.Level(id);
            int branch = RunState.Branch(id);
            int fork = ForkLevel(tree);
            // The path name is shown only for a tree that forks and has a branch chosen.
            string path = fork > 0 && branch > 0 ? $"  <color=#B49BFF>{PathName(tree, branch)}</color>" : "";
            string cur = level > 0 ? tree.At(level, branch).Name : "-";
            TreeRow($"<b>{tree.Name}</b> {level}/{tree.MaxFor(branch)}  <size=14><color=#D9C9A3>{cur}</color></size>{path}",
                () => SetTree(tree, level - 1, branch),
                () => SetTree(tree, level + 1, branch),
                fork > 0 ? () => SetTree(tree, level, branch == 1 ? 2 : 1) : null,
                () => Give(level > 0 ? tree.At(level, branch).Grants ?? Trees.BaseRole(id) : Trees.BaseRole(id)));
        }

        cursorY += 6f;
        // Only recipes with a Result are listed, three to a row, with their colour tinted toward
        // the fusion glow.
        foreach (var group in Fusion.Recipes.Where(r => r.Result != null).Select((r, i) => (r, i)).GroupBy(x => x.i / 3))
            Row(group.Select(x => B(x.r.Name, () => { if (InGame()) Fusion.Give(x.r); },
                Color.Lerp(ButtonColor, ChoiceScreen.FusionGlow, 0.25f))).ToArray());

        Row(
            B("Max all", MaxAll, OnColor),
            B("Reset all", ResetAll, RedColor)
        );
        // One amulet button for each RelicGem value. The click does nothing if Relics.Amulet
        // returns null.
        Row(Enum.GetValues(typeof(RelicGem)).Cast<RelicGem>().Select(g =>
            B($"Amulet: {g}", () => { Item amulet = Relics.Amulet(g); if (amulet != null) GiveItem(amulet); },
                Color.Lerp(ButtonColor, Relics.GemColor(g), 0.35f))).ToArray());

        Row(B("Give backpack", () => GivePrefab("Backpack")), B("Give fanny pack", () => GivePrefab("Fannypack")));
        Row(new[] { Curio.Bugle, Curio.Binoculars, Curio.Compass, Curio.Frisbee, Curio.BingBong }.Select(c =>
            B("Relic: " + CurioRelics.Name(c), () => { if (InGame()) CurioRelics.DevBind(c); })).ToArray());
        Row(B("Bing Bong prank", () => { if (InGame()) BingBongPranks.DevPrank(); }));
        Row(BingBongPranks.DevNames.Select(n =>
            B(n, () => { if (InGame()) BingBongPranks.DevPlay(n); })).ToArray());
        Row(B("Give flare", () => GivePrefab("Flare")),
            B("Flare drop", () => { if (InGame()) SupplyDrop.DevFlare(); }),
            B("Timed drop", () => { if (InGame()) SupplyDrop.DevTimed(); }));
        Row(B("Open fusion screen", () => { if (InGame()) Fusion.DevOpen(); }), B("Statue blessing", () => { if (InGame()) Blessing.DevBless(); }));
    }

    // [-]  name  level/max  [+]  for the item trees, with a Path button on the forked branches and a Give button.
    private void TreeRow(string label, Action minus, Action plus, Action path, Action give) {
        TextMeshProUGUI t = Ui.Text(content, "Label", label, UiArt.BodyFont, 17f, ChoiceScreen.Cream, TextAlignmentOptions.Left);
        Place(t.rectTransform, 0f, cursorY, 330f, 32f);
        t.richText = true;
        t.enableWordWrapping = false;
        t.enableAutoSizing = true;
        t.fontSizeMin = 11f;
        t.fontSizeMax = 17f;
        t.overflowMode = TextOverflowModes.Ellipsis;

        float x = 336f;
        Button(content, "-", () => { minus(); Rebuild(); }, x, cursorY, 40f, 30f, ButtonColor, 20f);
        Button(content, "+", () => { plus(); Rebuild(); }, x + 46f, cursorY, 40f, 30f, ButtonColor, 20f);
        if (path != null)
            Button(content, "Path", () => { path(); Rebuild(); }, x + 92f, cursorY, 70f, 30f, ButtonColor, 15f);
        if (give != null)
            Button(content, "Give", give, x + 168f, cursorY, 92f, 30f, ButtonColor, 15f);
        cursorY += 36f;
    }

    // The level that opens a fork, 0 when the tree has none.
    private static int ForkLevel(TreeDef tree) {
        for (int i = 0; i < tree.Levels.Length; i++)
            if (tree.Levels[i].Length > 1) return i + 1;
        return 0;
    }

    /// <summary>
    /// Uses the name of the branch's option at the fork level, or "path N" if no option matches.
    /// </summary>
    private static string PathName(TreeDef tree, int branch) {
        int fork = ForkLevel(tree);
        if (fork <= 0) return "";
        return tree.Levels[fork - 1].FirstOrDefault(o => o.Branch == branch)?.Name ?? $"path {branch}";
    }

    /// <summary>
    /// Example with a fork at level 3: going from 2 to 3 with branch 0 picks branch 1. Minus at
    /// level 0 asks for -1, which clamps to 0 and clears the branch. Plus at the maximum clamps
    /// back to MaxFor(branch).
    /// </summary>
    private static void SetTree(TreeDef tree, int level, int branch) {
        // At or past the fork a path must be chosen; the first one if none was.
        int fork = ForkLevel(tree);
        if (fork > 0 && level >= fork && branch == 0) branch = 1;
        level = Mathf.Clamp(level, 0, tree.MaxFor(branch));
        if (level == 0) branch = 0;   // nothing bought yet, nothing to remember
        RunState.SetLevel(tree.Id, level, branch);
    }

    // Max keeps the chosen path (the first if none), Reset buys none.
    private void MaxAll() {
        foreach (TreeDef tree in Trees.All.Values) {
            int branch = RunState.Branch(tree.Id);
            if (ForkLevel(tree) > 0 && branch == 0) branch = 1;
            RunState.SetLevel(tree.Id, tree.MaxFor(branch), branch);
        }
        Hud.Toast("Every item tree maxed", Trees.Gold);
        Rebuild();
    }

    /// <summary>
    /// Also clears RunState.Fused, not just the tree levels.
    /// </summary>
    private void ResetAll() {
        foreach (TreeDef tree in Trees.All.Values) RunState.SetLevel(tree.Id, 0, 0);
        RunState.Fused.Clear();
        Hud.Toast("Item levels reset", ChoiceScreen.Cream);
        Rebuild();
    }

    // The tree's own item from this game version, at its current level.
    private static void Give(string role) {
        Item item = Items.Find(role);
        if (item == null) { Hud.Toast("No item for '" + role + "'", ChoiceScreen.Cream); return; }
        GiveItem(item);
    }

    /// <summary>
    /// Matches on the prefab GameObject's name, not the display name.
    /// </summary>
    private static void GivePrefab(string prefab) {
        Item item = Items.Database.FirstOrDefault(i => i != null && i.gameObject.name == prefab);
        if (item != null) GiveItem(item);
        else Hud.Toast("No item '" + prefab + "' in this game version", ChoiceScreen.Cream);
    }

    /// <summary>
    /// Spawns the item 0.8 units ahead along the flat look direction and 0.5 units up, then
    /// announces it. InGame shows its own toast when there is no character.
    /// </summary>
    private static void GiveItem(Item item) {
        Character c = Character.localCharacter;
        if (!InGame() || c == null) return;
        ItemDatabase.Add(item, c.Center + c.data.lookDirection_Flat * 0.8f + Vector3.up * 0.5f);
        Hud.Toast("Gave " + Items.DisplayName(item), ChoiceScreen.Cream);
    }

    private void WorldTab() {
        Label("<color=#D9C9A3>Squad</color>", 26f);
        Row(
            B("Jump squad to next biome", () => { if (InGame(true)) DevCheats.NextBiome(); }),
            B("Jump squad to the Kiln", () => { if (InGame(true)) DevCheats.JumpTo(Segment.TheKiln); })
        );

        Label("<color=#D9C9A3>Time of day</color>", 26f);
        Row(
            B("Morning", () => { if (InGame(true)) DevCheats.SetTime(8f); }),
            B("Dusk (night in ~10s)", () => { if (InGame(true)) DevCheats.SetTime(DayNightManager.instance.dayEnd - 0.4f); }),
            B("Night", () => { if (InGame(true)) DevCheats.SetTime(DayNightManager.instance.dayEnd + 0.05f); })
        );

        Label("<color=#FF5A4A>Blood moon (starts now, makes it night)</color>", 26f);
        // Tiers 1 to 4 start a moon at that tier. End passes tier 0 and does not check InGame.
        Row(Enumerable.Range(1, 4).Select(t => B($"Tier {t}",
            () => { if (InGame(true)) BloodMoon.DevStart(t); }, RedColor))
            .Append(B("End", () => BloodMoon.DevStart(0))).ToArray());

        Label("<color=#FF5A4A>One hazard alone (tier 1 now; later moons keep it first) - " +
            (BloodMoon.DevFirst is BloodMoon.Hazard f ? $"{f} first" : "shuffled") + "</color>", 26f);
        // The hazard set to go first is shown in OnColor. Shuffle clears the choice by passing
        // null.
        Row(new[] { BloodMoon.Hazard.Zombies, BloodMoon.Hazard.Scoutmaster, BloodMoon.Hazard.Tornado, BloodMoon.Hazard.Meteors }.Select(h =>
            B(h.ToString(), () => { if (InGame(true)) { BloodMoon.DevAlone(h); Rebuild(); } },
                BloodMoon.DevFirst == h ? OnColor : RedColor)).Append(
            B("Shuffle", () => { BloodMoon.DevAlone(null); Rebuild(); })).ToArray());

        bool riseAndSet = ModConfig.BmMoonPath.Value == MoonPath.RiseAndSet;
        // Switches between exactly two MoonPath values. Any other saved value reads as not
        // RiseAndSet, so the first click sets RiseAndSet.
        Row(B("Blood moon path: " + (riseAndSet ? "rises and sets" : "the game's path"),
            () => { ModConfig.BmMoonPath.Value = riseAndSet ? MoonPath.GamesPath : MoonPath.RiseAndSet; Rebuild(); },
            riseAndSet ? ButtonColor : RedColor));
        DegreeRow("Blood moon lowest (rise / set)", ModConfig.BmMoonLow);
        DegreeRow("Blood moon highest (halfway)", ModConfig.BmMoonHigh);

        Label("<color=#FF5A4A>Testing (saved to the config)</color>", 26f);
        Row(Toggle("Moon every night", ModConfig.DevMoonEveryNight), Toggle("Moon on pickup", ModConfig.DevMoonOnPickup));
        Row(B("Relic order: " + RelicShuffle.Label(ModConfig.StatueOrder.Value),
            () => { RelicShuffle.Cycle(1); Rebuild(); },
            ModConfig.StatueOrder.Value == StatueOrder.Off ? ButtonColor : RedColor));
        Row(B("Amulet cards: " + (ModConfig.AmuletCardsWhen.Value == AmuletCards.OnPickup ? "on pickup" : "on read (not default)"),
            () => { ModConfig.AmuletCardsWhen.Value = ModConfig.AmuletCardsWhen.Value == AmuletCards.OnPickup ? AmuletCards.OnRead : AmuletCards.OnPickup; Rebuild(); },
            ModConfig.AmuletCardsWhen.Value == AmuletCards.OnRead ? RedColor : ButtonColor),
            Toggle("Skip asks first", ModConfig.ConfirmSkip),
            Toggle("Pickups start trees", ModConfig.XpPickupsCount));

        Label("<color=#FFD86A>XP (gold bar)</color>", 26f);
        Row(
            B("+1 level", () => { if (InGame(true)) Xp.DevAdd(1000f); }),
            B("+250 XP", () => { if (InGame(true)) Xp.DevAdd(250f); })
        );
        MusicRow();

        Label("<color=#FFD24A>Sun (now: " + (Suns.Current is RelicGem g ? Suns.ColorName(g) : "normal") + (Suns.DevForce.HasValue ? ", forced" : "") + ")</color>", 26f);
        Row(new[] { RelicGem.Ambition, RelicGem.Generosity, RelicGem.Initiative, RelicGem.Tenacity }.Select(g =>
                B(Suns.ColorName(g), () => { Suns.DevForce = (int)g; Rebuild(); },
                    Color.Lerp(ButtonColor, Relics.GemColor(g), 0.35f)))
            .Append(B("None", () => { Suns.DevForce = -1; Rebuild(); })).Append(B("Auto", () => { Suns.DevForce = null; Rebuild(); })).ToArray());
        Row(B("Refill parasol shade", () => { if (InGame()) Suns.DevRefillParasol(); }));
        PercentRow("Sunlight colour", ModConfig.SunLight, 1.5f);
        PercentRow("Sun brightness (makes up for the colour)", ModConfig.SunBrightness, 1.5f);
        PercentRow("Shade boost under a sun", ModConfig.SunShade, 0.5f);
        PercentRow("Sky colour", ModConfig.SunSkyBlend);
        PercentRow("Blood moon darkness", ModConfig.BmNightDarkness);
        PercentRow("Eclipse darkness", ModConfig.BmEclipseDarkness);
        PercentRow("Red sprint cut", ModConfig.SunRedSprintSpeed, cut: true);
        PercentRow("Red lunge cut", ModConfig.SunRedLunge, cut: true);
        PercentRow("Yellow Shore drowsy per try", ModConfig.SunYellowDrowsy, 0.3f);
        Row(Toggle("Harsh suns: every biome (ticket)", ModConfig.HarshSunsEverywhere));

        Label("<color=#D9C9A3>Jackpots (next blessing / next revive)</color>", 26f);
        Row(
            B("Next blessing: fusion", () => { Blessing.DevJackpot = false; Hud.Toast("Next blessing: fusion jackpot", ChoiceScreen.Muted); }),
            B("Next blessing: dark", () => { Blessing.DevJackpot = true; Hud.Toast("Next blessing: dark jackpot", ChoiceScreen.Muted); }),
            B("Next revive: dark offer", () => { if (InGame(true)) { Blessing.DevForceRevive(); Hud.Toast("Next revive offers the dark items", ChoiceScreen.Muted); } })
        );

        Label($"<color=#F2DB9E>Badge relics ({Badges.Owned.Count} owned)</color>", 26f);
        Row(
            B("Badge pick (statue)", () => { if (InGame()) Badges.OfferPick("Dev", UnityEngine.Random.Range(1, int.MaxValue), () => Rebuild(), () => {}, null); }),
            B("Random badge", () => { if (InGame()) { Badges.GiveRandom(); Rebuild(); } })
        );

        Label("<color=#D9C9A3>Void" + (VoidRun.Active ? " (sun now: " + (Suns.Current is RelicGem vg ? Suns.ColorName(vg) : "none") + ")" : "") + "</color>", 26f);
        Row(
            B("Give Scout's Honor (use it = Void)", () => { if (InGame()) VoidRun.DevGiveHonor(); }),
            B("Fill statue", () => { if (InGame()) VoidRun.DevFillStatue(); }),
            B("Next Void sun", () => { if (InGame(true)) { VoidRun.DevNextSun(); Rebuild(); } }),
            B("Next Void moon", () => { if (InGame(true)) { VoidRun.DevNextMoon(); Rebuild(); } })
        );

        cursorY += 8f;
        text = Label("", 200f, 17f);
    }

    /// <summary>
    /// Volume moves in 5% steps. SetMusicVolume snaps the value to that grid.
    /// </summary>
    private void MusicRow() {
        int percent = Mathf.RoundToInt(ModConfig.BmMusicVolume.Value * 100f);
        TextMeshProUGUI label = Ui.Text(content, "Label", $"<b>Music volume</b> {percent}%", UiArt.BodyFont, 17f, ChoiceScreen.Cream, TextAlignmentOptions.Left);
        Place(label.rectTransform, 0f, cursorY, 330f, 32f);
        label.richText = true;
        label.enableWordWrapping = false;

        float x = 336f;
        Button(content, "-", () => SetMusicVolume(-0.05f), x, cursorY, 40f, 30f, ButtonColor, 20f);
        Button(content, "+", () => SetMusicVolume(0.05f), x + 46f, cursorY, 40f, 30f, ButtonColor, 20f);
        Button(content, "Test 10s", BloodMoon.DevPreviewMusic, x + 92f, cursorY, 168f, 30f, ButtonColor, 15f);
        cursorY += 40f;
    }

    /// <summary>
    /// With cut, the entry holds the remaining factor and the row shows what is cut. Example: a
    /// stored 0.7 shows 30%, and "+" lowers the entry to 0.6, which shows 40%. Values round to
    /// tenths and clamp from 0 to max.
    /// </summary>
    private void PercentRow(string name, ConfigEntry<float> entry, float max = 1f, bool cut = false) {
        int percent = Mathf.RoundToInt((cut ? 1f - entry.Value : entry.Value) * 100f);
        TextMeshProUGUI label = Ui.Text(content, "Label", "<b>" + name + "</b>", UiArt.BodyFont, 17f, ChoiceScreen.Cream, TextAlignmentOptions.Left);
        Place(label.rectTransform, 0f, cursorY, 400f, 32f);
        label.richText = true;
        label.enableWordWrapping = false;
        label.enableAutoSizing = true;
        label.fontSizeMin = 11f;
        label.fontSizeMax = 17f;

        TextMeshProUGUI value = Ui.Text(content, "Value", $"{percent}%", UiArt.BodyFont, 17f, ChoiceScreen.Cream, TextAlignmentOptions.Right);
        Place(value.rectTransform, 404f, cursorY, 64f, 32f);

        float x = 478f;
        // The rounding keeps repeated 0.1 steps from drifting, for example 0.30000001 becomes 0.3.
        void Adjust(float d) { entry.Value = Mathf.Clamp(Mathf.Round((entry.Value + (cut ? -d : d)) * 10f) / 10f, 0f, max); Rebuild(); }
        Button(content, "-", () => Adjust(-0.1f), x, cursorY, 40f, 30f, ButtonColor, 20f);
        Button(content, "+", () => Adjust(0.1f), x + 46f, cursorY, 40f, 30f, ButtonColor, 20f);
        cursorY += 40f;
    }

    /// <summary>
    /// Edits an angle in 5-degree steps. Example: 42 plus 5 is 47, 47 / 5 rounds to 9, which gives
    /// 45. The result is clamped to 0 through 85.
    /// </summary>
    private void DegreeRow(string name, ConfigEntry<float> entry) {
        TextMeshProUGUI label = Ui.Text(content, "Label", "<b>" + name + "</b>", UiArt.BodyFont, 17f, ChoiceScreen.Cream, TextAlignmentOptions.Left);
        Place(label.rectTransform, 0f, cursorY, 400f, 32f);
        label.richText = true;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.enableAutoSizing = true;
        label.fontSizeMin = 11f;
        label.fontSizeMax = 17f;

        TextMeshProUGUI value = Ui.Text(content, "Value", $"{entry.Value:0}°", UiArt.BodyFont, 17f, ChoiceScreen.Cream, TextAlignmentOptions.Right);
        Place(value.rectTransform, 404f, cursorY, 64f, 32f);

        float x = 478f;
        void Adjust(float d) { entry.Value = Mathf.Clamp(Mathf.Round((entry.Value + d) / 5f) * 5f, 0f, 85f); Rebuild(); }
        Button(content, "-", () => Adjust(-5f), x, cursorY, 40f, 30f, ButtonColor, 20f);
        Button(content, "+", () => Adjust(5f), x + 46f, cursorY, 40f, 30f, ButtonColor, 20f);
        cursorY += 40f;
    }

    /// <summary>
    /// Rounds to the nearest twentieth and clamps to 0-1. Example: 0.33 + 0.05 = 0.38, times 20 is
    /// 7.6, which rounds to 8, giving 0.4.
    /// </summary>
    private void SetMusicVolume(float delta) {
        ModConfig.BmMusicVolume.Value = Mathf.Clamp01(Mathf.Round((ModConfig.BmMusicVolume.Value + delta) * 20f) / 20f);
        Rebuild();
    }

    /// <summary>
    /// Status text for the World tab: day and time, section, blue sun glass, moon progress and moon
    /// facts.
    /// </summary>
    private static string WorldStatus() {
        StringBuilder sb = new StringBuilder();
        DayNightManager dn = DayNightManager.instance;
        if (dn != null) sb.Append($"<color=#D9C9A3>Day {dn.dayCount} · {dn.TimeOfDayString()} · {(dn.isDay > 0.5f ? "day" : "night")}</color>\n");
        if (MapHandler.Exists) sb.Append($"<color=#D9C9A3>Section: {MapHandler.CurrentSegmentNumber}</color>\n");
        if (Suns.SunGlass > 0) sb.Append($"<color=#74B4FF>Blue sun glass: {Suns.SunGlass}% of your glass</color>\n");
        sb.Append(BloodMoon.Active
            ? $"<color=#FF5A4A>Blood moon tier {BloodMoon.Tier}: {Mathf.FloorToInt(BloodMoon.Elapsed)}s of {BloodMoon.Length:0}s\nOrder: {BloodMoon.OrderLabel}</color>"
            : "<color=#D9C9A3>No blood moon</color>");
        // The upcoming moon order is listed only when no moon is active, a map exists, and the
        // player is offline or the host.
        if (!BloodMoon.Active && MapHandler.Exists && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient))
            sb.Append("\n<color=#D9C9A3>Next moon order: " + string.Join(" > ", RelicShuffle.MoonOrder()) + "</color>");
        sb.Append("\n<color=#D9C9A3>" + BloodMoon.MoonFacts + "</color>");
        return sb.ToString();
    }

    // Host warns once per player whose build is on another version.
    private void WarnHost() {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
        foreach (Photon.Realtime.Player p in PhotonNetwork.CurrentRoom.Players.Values) {
            if (p.IsLocal || warned.Contains(p.ActorNumber)) continue;   // local is always ours
            string build = BuildOf(p);
            if (build.Length == 0) continue;                             // no mod (or older build)
            warned.Add(p.ActorNumber);
            if (VersionOf(build) != "1.1.5")
                Hud.Toast($"{(string.IsNullOrEmpty(p.NickName) ? "A player" : p.NickName)} is on Roguelike {VersionOf(build)} (you: {"1.1.5"}) - {ModConfig.DevPanelKey.Value} for details", new Color(1f, 0.45f, 0.35f));
        }
    }

    /// <summary>
    /// The PanelKey value from the last time the Build tab was laid out. Update compares against it
    /// to decide when to rebuild.
    /// </summary>
    private string bugKey = "";
}
}
