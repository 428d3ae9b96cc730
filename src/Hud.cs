using BepInEx.Configuration;
using TMPro;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PeakRoguelike;

// The run's HUD: relic tray, hover details, prompts, banners and toasts.
internal class Hud : MonoBehaviour
{
    /// <summary>
    /// Set once by Install; the static entry points drop their calls while it is null.
    /// </summary>
    private static Hud instance;
    private RectTransform root;
    private RectTransform tray;
    private readonly Dictionary<RelicGem, Medallion> medallions = new();
    private readonly List<Popup> popups = new();
    private readonly Queue<(string head, string title, Color color, BannerKind kind, string foot)> banners = new();
    private enum BannerKind { Prompt, Blood, Pick }
    internal static Color? PickTint;
    private CanvasGroup fusionPrompt;
    private TextMeshProUGUI fusionLabel;
    private float fusionAlpha;
    private CanvasGroup stackPrompt;
    private TextMeshProUGUI stackLabel;
    private float stackAlpha;
    private CanvasGroup relicPrompt;
    private TextMeshProUGUI relicLabel;
    private Image relicGlow;
    private float relicAlpha;
    private TextMeshProUGUI ropeMeter;
    private float ropeAlpha;
    private const float ToastHeight = 60f;
    private const float ToastGap = 66f;
    private const int MaxToasts = 4;
    private const float PromptSeconds = 4f;

    // ---------- setup ----------

    internal static void Install()
    {
        var go = new GameObject("PEAK Roguelike - HUD");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<Hud>();
        // Before Build runs, root is null and RebuildTray returns at once; Update rebuilds right
        // after Build, so earlier changes are still picked up.
        RunState.Changed += () => instance?.RebuildTray();
    }

    private void Build()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 850;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // 0.5 blends width and height scaling equally against 1920x1080.
        scaler.matchWidthOrHeight = 0.5f;
        root = (RectTransform)transform;

        tray = Ui.Rect(root, "Relics");
        // Anchor and pivot at the top-left, so the position is an offset from that corner and
        // negative y moves down.
        tray.anchorMin = tray.anchorMax = tray.pivot = new Vector2(0, 1);
        tray.anchoredPosition = new Vector2(34f, -30f);
        tray.sizeDelta = new Vector2(400f, 110f);

        // bottom-left prompts, under the tray: one when a pair can fuse, one when
        // a stack can merge, one when there's a saved pick or an unread relic.
        var prompt = Ui.Rect(root, "FusionReady");
        prompt.anchorMin = prompt.anchorMax = prompt.pivot = new Vector2(0, 1);
        prompt.anchoredPosition = new Vector2(30f, -128f);
        prompt.sizeDelta = new Vector2(250f, 40f);
        fusionPrompt = prompt.gameObject.AddComponent<CanvasGroup>();
        fusionPrompt.alpha = 0f;
        var glow = Ui.Image(prompt, "Glow", UiArt.Glow(96, 40, 18, 18f), new Color(0.45f, 0.25f, 0.75f, 0.75f));
        glow.rectTransform.sizeDelta = new Vector2(290f, 70f);
        glow.rectTransform.anchoredPosition = new Vector2(125f, -20f);
        fusionLabel = Ui.Text(prompt, "Label", "", UiArt.BodyFont, 19f, ChoiceScreen.Cream);
        Ui.Stretch(fusionLabel.rectTransform);
        fusionLabel.characterSpacing = 3f;

        var stack = Ui.Rect(root, "StackReady");
        stack.anchorMin = stack.anchorMax = stack.pivot = new Vector2(0, 1);
        stack.anchoredPosition = new Vector2(30f, -172f);
        stack.sizeDelta = new Vector2(250f, 40f);
        stackPrompt = stack.gameObject.AddComponent<CanvasGroup>();
        stackPrompt.alpha = 0f;
        var sGlow = Ui.Image(stack, "Glow", UiArt.Glow(96, 40, 18, 18f), new Color(0.75f, 0.55f, 0.15f, 0.75f));
        sGlow.rectTransform.sizeDelta = new Vector2(290f, 70f);
        sGlow.rectTransform.anchoredPosition = new Vector2(125f, -20f);
        stackLabel = Ui.Text(stack, "Label", "", UiArt.BodyFont, 19f, ChoiceScreen.Cream);
        Ui.Stretch(stackLabel.rectTransform);
        stackLabel.characterSpacing = 3f;

        var relic = Ui.Rect(root, "RelicWaiting");
        relic.anchorMin = relic.anchorMax = relic.pivot = new Vector2(0, 1);
        relic.anchoredPosition = new Vector2(30f, -216f);
        relic.sizeDelta = new Vector2(250f, 40f);
        relicPrompt = relic.gameObject.AddComponent<CanvasGroup>();
        relicPrompt.alpha = 0f;
        var rGlow = Ui.Image(relic, "Glow", UiArt.Glow(96, 40, 18, 18f), new Color(0.75f, 0.55f, 0.15f, 0.75f));
        rGlow.rectTransform.sizeDelta = new Vector2(290f, 70f);
        rGlow.rectTransform.anchoredPosition = new Vector2(125f, -20f);
        // Kept because Update recolours this glow for saved picks versus an unread relic.
        relicGlow = rGlow;
        relicLabel = Ui.Text(relic, "Label", "", UiArt.BodyFont, 19f, ChoiceScreen.Cream);
        Ui.Stretch(relicLabel.rectTransform);
        relicLabel.characterSpacing = 3f;

        // Rising rope meter: bottom centre, only while you're
        // holding an unfurling rope.
        ropeMeter = Ui.Text(root, "RopeMeter", "", UiArt.BodyFont, 22f, ChoiceScreen.Cream);
        ropeMeter.rectTransform.anchorMin = ropeMeter.rectTransform.anchorMax = new Vector2(0.5f, 0f);
        ropeMeter.rectTransform.anchoredPosition = new Vector2(0f, 205f);
        ropeMeter.rectTransform.sizeDelta = new Vector2(400f, 30f);
        ropeMeter.characterSpacing = 3f;
        ropeMeter.alpha = 0f;

        BuildTip();
    }

    private void UpdateRopeMeter()
    {
        // Mine (not just held): a carried rope in a rival's grip means nothing to see or write.
        var c = Character.localCharacter;
        var spool = c != null && c.data.currentItem != null ? c.data.currentItem.GetComponent<RopeSpool>() : null;
        bool show = spool != null && spool.rope != null && spool.photonView.IsMine && !ChoiceScreen.IsOpen;
        // Unscaled time keeps the fade running while the game is paused; a rate of 5 means 0.2s
        // from hidden to full.
        ropeAlpha = Mathf.MoveTowards(ropeAlpha, show ? 1f : 0f, Time.unscaledDeltaTime * 5f);
        ropeMeter.alpha = ropeAlpha;
        // While fading out, the last text stays on screen unchanged.
        if (!show) return;

        float spacing = TreePatches.RopeSpacing(spool);
        // Segments and fuel are both counted in segments: 12 placed at 0.25m spacing show 3.0m.
        float placed = spool.rope.Segments * spacing;
        float max = spool.ropeFuel * spacing;
        ropeMeter.text = Loc.T($"ROPE  <color=#FFFFFF>{placed:0.0}m</color> / {max:0.0}m");
    }

    private void RebuildTray()
    {
        if (root == null) return;
        // Destroy is deferred to the end of the frame; the old children linger until then, while
        // the new slots are added alongside them.
        foreach (Transform child in tray) Destroy(child.gameObject);
        // Cleared together with the children, so Pulse and the hover check never reach a destroyed
        // slot.
        medallions.Clear();
        tips.Clear();

        int i = 0;
        // Sorted by key so every rebuild gives each gem the same slot.
        foreach (var kv in RunState.Relics.OrderBy(k => k.Key))
        {
            var def = Relics.Get(kv.Key, kv.Value);

            // Curse stains every glance — you read the gem card first, the colour second.
            bool cursed = RunState.IsCursed(kv.Key);
            // A cursed gem is never shown as a copy; the curse look wins.
            bool copied = !cursed && RunState.IsShared(kv.Key);
            int stack = RunState.Stacks(kv.Key); // Stone of Endless Need: charges, not a second bear
            var variants = RunState.Variants(kv.Key); // one medallion answering to whichever amulet was fused this run
            bool done = RunState.IsComplete(kv.Key);
            Color b = cursed ? Color.Lerp(Relics.GemColor(kv.Key), new Color(0.25f, 0.05f, 0.3f), 0.55f) : Relics.GemColor(kv.Key);

            var m = new Medallion();
            m.Rect = TraySlot(def.Name, i);

            // the gem, big, in the relic's own colour
            m.Glow = Ui.Image(m.Rect, "Glow", UiArt.Radial(128, 0.2f, 1.6f), new Color(b.r, b.g, b.b, 0f));
            m.Glow.rectTransform.sizeDelta = new Vector2(150f, 150f);
            // A cursed gem gets no ring unless it is complete.
            if (done || !cursed)
            {
                var gold = copied
                    ? Ui.Image(m.Rect, "Copy", UiArt.DashedRing(128, 0.86f, 14, 0.55f), new Color(b.r, b.g, b.b, 0.45f))
                    : Ui.Image(m.Rect, done ? "Complete" : "Real", UiArt.Ring(128, 0.78f),
                        done ? Trees.Gold : new Color(1f, 1f, 1f, 0.9f));
                gold.rectTransform.sizeDelta = new Vector2(84f, 84f);
                gold.raycastTarget = false;
            }
            var gemTint = cursed ? new Color(0.55f, 0.4f, 0.6f) : copied ? new Color(0.7f, 0.7f, 0.74f, 0.4f) : Color.white;
            var gemPic = Items.Icon(Relics.Amulet(kv.Key)); // the amulet looked up, not the amulet worn — cached on the prefab
            if (gemPic is not null)
                TrayPicture(m.Rect, gemPic).color = gemTint;
            else
            {
                var gem = Ui.Image(m.Rect, "Gem", UiArt.Embedded("gem_" + kv.Key.ToString().ToLowerInvariant()), gemTint);
                gem.rectTransform.sizeDelta = new Vector2(72f, 72f);
            }

            // stack counts extra charges, so 0 means one; 3 variants and a stack of 2 read "NAME
            // +2  x3".
            string tag = def.Name.ToUpperInvariant()
                         + (variants.Count > 1 ? $"  +{variants.Count - 1}" : "")
                         + (stack > 0 ? $"  x{stack + 1}" : "");
            TrayName(m.Rect, copied ? tag + " · COPY" : tag,
                copied ? new Color(0.62f, 0.62f, 0.66f)
                       : done ? Color.Lerp(Trees.Gold, Color.white, 0.3f)
                              : Color.Lerp(b, Color.white, 0.55f));

            medallions[kv.Key] = m;

            // What it does at each part, straight from this gem's list of variants.
            var foot = new List<string> { "Fires on: " + string.Join(", ", variants.Select(RelicTriggerNames.Label)) };
            if (stack > 0) foot.Add($"x{stack + 1}: recharges faster");
            if (cursed) foot.Add("Shatters if you die");
            var gemKey = kv.Key; // the tip stays open while you read it, so it has to re-ask whose amulet wears this
            tips.Add((m.Rect, new Tip
            {
                Title = def.Name,
                Kind = cursed ? "Cursed copy · " + Relics.GemName(kv.Key) : copied ? "Shared · " + Relics.GemName(kv.Key) : done ? Relics.GemName(kv.Key) + " · Complete" : Relics.GemName(kv.Key),
                Body = string.Join("\n", variants.Select(t => Relics.Get(kv.Key, t).Desc)),
                Foot = string.Join("  ·  ", foot),
                Color = done ? Trees.Gold : b,
                LiveFoot = copied ? () => string.Join("  ·  ", foot.Select(Loc.T).Append(Loc.T(RunState.RealHolderOf(gemKey) is string h ? "Amulet: " + h : "Amulet: lost"))) : null,
            }));
            i++;
        }

        // your class's relic rides in the same medallion tray, after the gems
        var clsIcon = CurioRelics.TrayIcon();
        if (clsIcon is not null)
        {
            // i carries on from the gems, so the class relic takes the next slot.
            var m = TraySlot(CurioRelics.Name(CurioRelics.Mine), i);
            TrayPicture(m, clsIcon);
            var clsColor = new Color(0.88f, 0.9f, 0.94f);
            TrayName(m, CurioRelics.Name(CurioRelics.Mine).ToUpperInvariant(), clsColor);
            tips.Add((m, new Tip
            {
                Title = CurioRelics.Name(CurioRelics.Mine), Kind = "Starting relic",
                Body = CurioRelics.Desc(CurioRelics.Mine),
                Foot = "Lasts the whole run", Color = clsColor,
            }));
            i++;
        }

        // each treasure room you beat leaves another relic in the tray
        foreach (var bid in Badges.Owned)
        {
            var def = Badges.Get(bid);
            var m = TraySlot(def.Name, i);
            var icon = Badges.Icon(bid);
            if (icon is not null) TrayPicture(m, icon);
            var bc = new Color(0.95f, 0.86f, 0.62f);
            TrayName(m, def.Name.ToUpperInvariant(), bc);
            tips.Add((m, new Tip
            {
                Title = def.Name, Kind = "Badge relic",
                Body = def.Desc, Foot = "Lasts the whole run", Color = bc,
            }));
            i++;
        }
    }

    // Hover a medallion to read up on it.
    private class Tip
    {
        public string Title = "", Kind = "", Body = "", Foot = "";
        public Func<string> LiveFoot; // re-read each time the tip is shown, so a late amulet holder still appears
        public Color Color = Color.white;
    }
    private RectTransform tipPanel;
    private CanvasGroup tipGroup;
    private Image tipGlow, tipRule;
    private TextMeshProUGUI tipKind, tipTitle, tipBody, tipFoot;
    private readonly List<(RectTransform, Tip)> tips = new();
    private Tip tipShown;
    private float tipAlpha;
    private const float TipWidth = 380f;

    private void BuildTip()
    {
        tipPanel = Ui.Rect(root, "RelicDetails");
        tipPanel.anchorMin = tipPanel.anchorMax = tipPanel.pivot = new Vector2(0, 1);
        tipPanel.sizeDelta = new Vector2(TipWidth, 170f);
        tipGroup = tipPanel.gameObject.AddComponent<CanvasGroup>();
        tipGroup.alpha = 0f;
        tipGroup.blocksRaycasts = false; // never steals the click
        tipGroup.interactable = false;

        tipGlow = Ui.Image(tipPanel, "Glow", UiArt.Glow(128, 96, 28, 24f), new Color(1, 1, 1, 0.35f));
        Ui.Stretch(tipGlow.rectTransform);
        // The glow reaches 26px past the panel on every side.
        tipGlow.rectTransform.offsetMin = new Vector2(-26f, -26f);
        tipGlow.rectTransform.offsetMax = new Vector2(26f, 26f);

        var back = ChoiceScreen.InkBrown;
        var panel = Ui.Image(tipPanel, "Panel", UiArt.Glow(128, 96, 6, 18f), new Color(back.r, back.g, back.b, 0.94f));
        Ui.Stretch(panel.rectTransform);

        tipKind = TipText("Kind", 13f, ChoiceScreen.Muted, -16f, 18f);
        tipKind.characterSpacing = 5f; tipKind.fontStyle = FontStyles.UpperCase;
        tipTitle = TipText("Title", 26f, ChoiceScreen.Cream, -36f, 32f);
        tipTitle.fontStyle = FontStyles.Bold;

        tipRule = Ui.Image(tipPanel, "Rule", UiArt.FadeLine(), new Color(1, 1, 1, 0.5f));
        tipRule.rectTransform.anchorMin = tipRule.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        tipRule.rectTransform.sizeDelta = new Vector2(320f, 2f);
        tipRule.rectTransform.anchoredPosition = new Vector2(0f, -74f);

        tipBody = TipText("Body", 18f, ChoiceScreen.Cream, -86f, ToastHeight);
        tipBody.textWrappingMode = TextWrappingModes.Normal;
        tipBody.lineSpacing = -8f;

        // A placeholder top; ShowTip moves the foot under the body.
        tipFoot = TipText("Foot", 13f, ChoiceScreen.Muted, 0f, 20f);
        tipFoot.characterSpacing = 2f;
    }

    private TextMeshProUGUI TipText(string name, float size, Color color, float top, float height)
    {
        var t = Ui.Text(tipPanel, name, "", UiArt.BodyFont, size, color);
        t.rectTransform.anchorMin = new Vector2(0f, 1f);
        t.rectTransform.anchorMax = new Vector2(1f, 1f);
        t.rectTransform.pivot = new Vector2(0.5f, 1f);
        // With stretched anchors, -36 leaves an 18px inset each side: 344px of text in a 380px
        // panel.
        t.rectTransform.sizeDelta = new Vector2(-36f, height);
        t.rectTransform.anchoredPosition = new Vector2(0f, top);
        t.raycastTarget = false;
        return t;
    }

    // Only while the pause menu or the run report has the cursor free: the tip
    // follows whichever medallion the mouse is over, and fades out otherwise.
    private void UpdateTip()
    {
        if (tipPanel == null) return;

        Tip want = null;
        RectTransform slot = null;
        // Tips only appear while the cursor is free to point at the tray.
        if (GUIManager.InPauseMenu || RunReportPage.Open)
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                var p = mouse.position.ReadValue();
                // First hit wins; slots are 96px apart and 76px wide, so they never overlap.
                foreach (var (rect, tip) in tips)
                    if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, p))
                    { want = tip; slot = rect; break; }
            }
        }
        // The text is filled and the layout measured only when the hovered tip changes, not every
        // frame, so LiveFoot is re-read once per new hover.
        if (want != null && !ReferenceEquals(want, tipShown)) ShowTip(want, slot);

        tipAlpha = Mathf.MoveTowards(tipAlpha, want != null ? 1f : 0f, Time.unscaledDeltaTime * 8f);
        tipGroup.alpha = tipAlpha;
        // Moving off a medallion and back before the fade ends keeps the old text; only a full
        // fade clears it.
        if (tipAlpha <= 0f) tipShown = null; // gone; the next hover fills it again
    }

    private void ShowTip(Tip tip, RectTransform slot)
    {
        tipShown = tip;
        tipKind.text = Loc.T(tip.Kind);
        tipTitle.text = Loc.T(tip.Title);
        tipTitle.color = Color.Lerp(tip.Color, Color.white, 0.45f);
        tipBody.text = Loc.T(tip.Body);
        tipFoot.text = Loc.T(tip.LiveFoot?.Invoke() ?? tip.Foot);
        tipGlow.color = new Color(tip.Color.r, tip.Color.g, tip.Color.b, 0.35f);
        tipRule.color = new Color(tip.Color.r, tip.Color.g, tip.Color.b, 0.55f);

        // Resize to fit the copy before placing it.
        tipBody.ForceMeshUpdate();
        float bodyH = Mathf.Max(24f, tipBody.preferredHeight);
        tipBody.rectTransform.sizeDelta = new Vector2(-36f, bodyH);
        // Panel height is the 86px above the body, the body, a 14px gap, the 20px foot and 16px of
        // bottom padding; a 48px body gives 86+48+14+20+16 = 184.
        float h = 86f + bodyH + 14f + 20f + 16f;
        tipPanel.sizeDelta = new Vector2(TipWidth, h);
        // The foot sits 14px under the body's bottom edge, so it moves down as the body grows.
        tipFoot.rectTransform.anchoredPosition = new Vector2(0f, -(86f + bodyH + 14f));

        // Hang it below the medallion, open to the right, kept on screen.
        var corners = new Vector3[4];
        slot.GetWorldCorners(corners); // bottom-left, top-left, top-right, bottom-right (screen space)
        RectTransformUtility.ScreenPointToLocalPointInRectangle(root,
            new Vector2(corners[0].x, corners[0].y), null, out var bl);
        var size = root.rect.size;
        // bl is measured from the root's centre, and the panel is anchored top-left, so adding
        // half the width and subtracting half the height converts it. The clamp keeps a 16px
        // margin each side; the panel shifts 20px left of the medallion and drops 34px below its
        // bottom edge.
        float x = Mathf.Clamp(bl.x + size.x * 0.5f - 20f, 16f, size.x - TipWidth - 16f);
        float y = bl.y - size.y * 0.5f - 34f;
        tipPanel.anchoredPosition = new Vector2(x, y);
    }

    private RectTransform TraySlot(string name, int i)
    {
        var slot = Ui.Rect(tray, name);
        slot.anchorMin = slot.anchorMax = new Vector2(0, 1);
        slot.sizeDelta = new Vector2(76f, 76f);
        // ten to a row, then the next row below
        slot.anchoredPosition = new Vector2(44f + (i % 10) * 96f, -38f - (i / 10) * 100f);
        return slot;
    }

    private static RawImage TrayPicture(RectTransform slot, Texture icon)
    {
        // RawImage, since the icons are Textures rather than Sprites.
        var pic = new GameObject("Picture", typeof(RectTransform)).AddComponent<RawImage>();
        pic.rectTransform.SetParent(slot, false);
        pic.rectTransform.sizeDelta = new Vector2(72f, 72f);
        pic.texture = icon;
        pic.raycastTarget = false;
        return pic;
    }

    private static void TrayName(RectTransform slot, string text, Color color)
    {
        var name = Ui.Text(slot, "Name", text, UiArt.BodyFont, 13f, color);
        name.rectTransform.sizeDelta = new Vector2(96f, 18f);
        name.rectTransform.anchoredPosition = new Vector2(0f, -46f);
        name.enableAutoSizing = true; name.fontSizeMin = 9f; name.fontSizeMax = 13f;
        name.textWrappingMode = TextWrappingModes.NoWrap;
        name.characterSpacing = 2f;
        name.fontStyle = FontStyles.Bold;
    }

    private class Medallion
    {
        public RectTransform Rect;
        public Image Glow;
        /// <summary>
        /// Starting 10s in the past keeps a fresh medallion from flaring on its first frames.
        /// </summary>
        public float PulseAt = -10f;
    }

    // A trigger just fired: flare the gem's medallion for a second.
    public static void Pulse(RelicGem gem)
    {
        // A gem with no medallion (not owned, or before the first build) is ignored.
        if (instance != null && instance.medallions.TryGetValue(gem, out var m))
            m.PulseAt = Time.unscaledTime;
    }

    // Drifting banners (level up, fusion, God Pick)
    private class Popup
    {
        public RectTransform Rect;
        public CanvasGroup Group;
        public float Start, Hold;
        public bool Big, Calm;
    }

    // The banner the game flashes when the fog rises — a copy of its own prompt
    // with our words in it, so the type, the fade and the style are the game's.
    // We clone FogRises, strip its LocalizedText components (or they'd
    // overwrite our words), write the lines — head above, title big — and let
    // the game's own fade animation play. Returns false if the menu isn't there,
    // in which case our drawn banner takes over.
    private static bool loggedPrompt;
    private bool ShowVanillaBanner(string head, string title, Color? tint = null, string foot = "")
    {
        var source = GUIManager.instance != null ? GUIManager.instance.fogRises : null;
        if (source == null) return false;

        GameObject copy = null;
        try
        {
            copy = Instantiate(source, source.transform.parent, false);
            // Kept inactive until the text is rewritten, so the copied banner never shows with the
            // game's words for a frame.
            copy.SetActive(false);
            copy.name = "PEAK Roguelike - Prompt";

            // its own language table would overwrite our words a moment after we set them
            foreach (var loc in copy.GetComponentsInChildren<LocalizedText>(true))
                DestroyImmediate(loc);

            var texts = copy.GetComponentsInChildren<TMP_Text>(true);
            // With nothing to write into, the copy is dropped and the drawn banner takes over.
            if (texts.Length == 0) { Destroy(copy); return false; }

            // head small above the title, foot small below it
            string param = head.Length > 0 ? "<size=40%>" + head.ToUpperInvariant() + "</size>\n" + title.ToUpperInvariant() : title.ToUpperInvariant();
            if (foot.Length > 0) param += "\n<size=40%>" + foot.ToUpperInvariant() + "</size>";
            foreach (var t in texts)
            {
                t.enableWordWrapping = false;   // one line each, whatever the language's words are
                t.overflowMode = TextOverflowModes.Overflow;
                t.text = Loc.T(param);

                if (tint.HasValue)
                {
                    // the face colour lives on the font material
                    var c = tint.Value;
                    // Reading fontMaterial gives this text its own material instance, so the tint
                    // stays on the copy and the game's original banner keeps its colour.
                    t.fontMaterial.SetColor(ShaderUtilities.ID_FaceColor, c);
                }
            }

            // Logged once per session.
            if (!loggedPrompt)
            {
                loggedPrompt = true;
                Plugin.Log.LogInfo($"Prompts use the game's '{source.name}' ({texts.Length} text(s), " +
                                   $"font {texts[0].font?.name}, {texts[0].fontSize:0}pt).");
            }

            // Last sibling draws above the game's other prompts under the same parent.
            copy.transform.SetAsLastSibling();
            copy.SetActive(true);
            Destroy(copy, PromptSeconds);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't copy the game's prompt, using ours: {e.Message}");
            // A half-built copy is removed before falling back.
            if (copy != null) Destroy(copy);
            return false;
        }
    }

    // The blood-moon banner: the game's prompt, tinted blood red.
    public static void BloodBanner(string head, string title, Color color)
    {
        // Queued, not shown directly; Update shows one at a time.
        instance?.banners.Enqueue((head, title, color, BannerKind.Blood, ""));
    }

    // A pick's banner, tinted to PickTint when one is set.
    public static void PickBanner(string head, string title, Color color)
        => instance?.banners.Enqueue((head, title, PickTint ?? color, BannerKind.Pick, ""));

    // The character's own boost sound, played on level-up.
    public static void LevelUpSound()
    {
        var c = Character.localCharacter;
        if (c == null) return;
        try
        {
            var sfx = c.refs.movement != null ? c.refs.movement.boostPlayer : null; // the boost whoosh: PEAK's own level-up
            if (sfx == null || sfx.Length == 0)
            {
                // Logged once, so the miss doesn't repeat on every level-up.
                if (!boostLogged) Plugin.Log.LogInfo("Level-up sound: no boost sound on the character.");
                boostLogged = true;
                return;
            }
            foreach (var s in sfx)
                if (s != null) s.Play(c.Center);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Level-up sound failed: {e.Message}"); }
    }
    private static bool boostLogged;
    private static SFX_Instance[] chime; // cached: the campfire is found once, not every pick
    private static bool chimeLogged;

    // The campfire's own morale-boost sound — the same one lighting a fire makes, so a
    // pick reads as that pick and not an error message.
    public static void PickChime()
    {
        var c = Character.localCharacter;
        if (c == null) return;
        try
        {
            if (chime == null || chime.Length == 0)
            {
                // Searching the scene, inactive objects included, is costly, so it only repeats
                // while no campfire with a morale sound has been found.
                var fire = UnityEngine.Object.FindObjectsOfType<Campfire>(true).FirstOrDefault(f => f.moraleBoost is { Length: > 0 });
                if (fire != null) chime = fire.moraleBoost;
            }
            if (chime == null)
            {
                if (!chimeLogged) Plugin.Log.LogInfo("Pick chime: no campfire found yet.");
                chimeLogged = true;
                return;
            }
            foreach (var s in chime)
                if (s != null) s.Play(c.Center);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Pick chime failed: {e.Message}"); }
    }

    public static void Banner(string head, string title, Color color, string foot = "")
        => instance?.banners.Enqueue((head, title, color, BannerKind.Prompt, foot));

    /// <summary>
    /// Null until the game's GUI and its fog banner exist.
    /// </summary>
    internal static TMP_FontAsset PromptFont => VanillaPrompt()?.font;

    private static TMP_Text VanillaPrompt()
    {
        var gui = GUIManager.instance;
        return gui != null && gui.fogRises != null ? gui.fogRises.GetComponentInChildren<TMP_Text>(true) : null;
    }

    private static void VanillaLook(TextMeshProUGUI t)
    {
        var prompt = VanillaPrompt();
        if (prompt == null || prompt.font == null) return;
        t.font = prompt.font;
        t.fontSharedMaterial = prompt.fontSharedMaterial;
        t.fontStyle = prompt.fontStyle;
        t.characterSpacing = prompt.characterSpacing;
        var c = prompt.color;
        // A dark source colour (brightest channel under 0.5) falls back to white so the text stays
        // readable; alpha is always forced to 1.
        t.color = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.5f ? Color.white : new Color(c.r, c.g, c.b, 1f);
    }

    public static void Toast(string text, Color color)
    {
        // Also true when there is no instance, so an early toast is dropped.
        if (instance?.root == null) return;
        var rect = Ui.Rect(instance.root, "Toast");
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.sizeDelta = new Vector2(1700f, ToastHeight);
        var t = Ui.Text(rect, "Text", text.ToUpperInvariant(), UiArt.BodyFont, 40f, Color.white);
        Ui.Stretch(t.rectTransform);
        VanillaLook(t);
        // One long line, shrinking to fit rather than wrapping onto a second one.
        t.enableWordWrapping = false;
        // The 1700px width and the 22 to 40pt size range keep a long toast on one line.
        t.enableAutoSizing = true; t.fontSizeMin = 22f; t.fontSizeMax = 40f;
        var group = rect.gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        // Not Big, so Update places it in the toast stack and may cut its Hold when more than four
        // are live.
        instance.popups.Add(new Popup { Rect = rect, Group = group, Start = Time.unscaledTime, Hold = 2.6f });
    }

    private float bannerBusyUntil;

    private void ShowBanner(string head, string title, Color color, BannerKind kind, string foot = "")
    {
        bool blood = kind == BannerKind.Blood;
        // The game's own prompt, with our words copied in — its type, its pacing,
        // its square banner. Our drawn banner is the fallback if the menu isn't
        // there to copy, and is always used for a pick.
        if (kind != BannerKind.Pick && ShowVanillaBanner(head, title, blood ? BloodMoon.Blood : (Color?)null, foot))
        {
            // The 0.2s margin lets the copied banner be destroyed before the next one starts.
            bannerBusyUntil = Time.unscaledTime + PromptSeconds + 0.2f; // the game shows these for 4s
            return;
        }

        var rect = Ui.Rect(root, "Banner");
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -250f);
        rect.sizeDelta = new Vector2(1000f, 140f);

        var headText = Ui.Text(rect, "Head", head,
            UiArt.BodyFont, 32f, Color.Lerp(color, Color.white, 0.3f));
        headText.rectTransform.sizeDelta = new Vector2(1200f, 40f);
        headText.rectTransform.anchoredPosition = new Vector2(0f, 40f);
        if (blood) headText.characterSpacing = 12f;
        else VanillaLook(headText);
        if (blood) { headText.characterSpacing = 4f; headText.enableWordWrapping = false; headText.enableAutoSizing = true; headText.fontSizeMin = 16f; headText.fontSizeMax = 32f; }

        var titleText = Ui.Text(rect, "Title", title.ToUpperInvariant(), // all caps for every choice
            UiArt.TitleFont, blood ? 76 : 58, ChoiceScreen.Cream); // bigger than the offering title
        titleText.rectTransform.sizeDelta = new Vector2(1000f, blood ? 90 : 70);
        titleText.rectTransform.anchoredPosition = new Vector2(0f, blood ? -22 : -12);
        titleText.characterSpacing = blood ? 8 : 3;
        VanillaLook(titleText);
        if (blood) titleText.color = BloodMoon.Blood;

        // A third line, small — what a pick does, and how long before it comes back.
        if (foot.Length > 0)
        {
            var f = Ui.Text(rect, "Foot", foot, UiArt.BodyFont, 28f, Color.Lerp(color, Color.white, 0.3f));
            f.rectTransform.sizeDelta = new Vector2(1200f, 40f);
            f.rectTransform.anchoredPosition = new Vector2(0f, -68f);
            VanillaLook(f);
        }
        else if (kind == BannerKind.Pick)
            titleText.color = Color.Lerp(color, Color.white, 0.25f);

        // Thin rules either side of the head line.
        float halfW = Mathf.Max(140f, headText.GetPreferredValues().x / 2f + 24f);
        // Each rule is 200px wide, centred at ±(halfW+100), so its inner end sits halfW from the
        // centre. A 300px head gives halfW 174 and rules spanning 174 to 374 each side.
        foreach (int sign in new[] { -1, 1 })
        {
            var rule = Ui.Image(rect, "Rule", UiArt.FadeLine(), new Color(color.r, color.g, color.b, 0.8f));
            rule.rectTransform.sizeDelta = new Vector2(200f, 3f);
            rule.rectTransform.anchoredPosition = new Vector2(sign * (halfW + 100f), 40f);
        }

        var group = rect.gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        // shorter hold when another banner is already waiting
        float hold = banners.Count > 0 ? 1.8f : 2.4f;
        popups.Add(new Popup { Rect = rect, Group = group, Start = Time.unscaledTime,
            Hold = hold, Big = true, Calm = kind == BannerKind.Pick });
        // Busy for the hold plus the 0.5s fade-out, so banners never overlap on screen.
        bannerBusyUntil = Time.unscaledTime + hold + 0.5f;
    }

    // ---------- update ----------

    private void Update()
    {
        if (root == null)
        {
            // Wait until the game's own GUI exists before we build ours.
            if (GUIManager.instance == null) return;
            Build();
            RebuildTray();
        }

        UpdateTip();

        float t = Time.unscaledTime;

        // one banner at a time — the calm pick flow must never stack or stall
        if (banners.Count > 0 && t >= bannerBusyUntil)
        {
            // At most one banner leaves the queue per frame, and only after the last one's busy
            // time is over.
            var (head, title, color, kind, foot) = banners.Dequeue();
            ShowBanner(head, title, color, kind, foot);
        }

        // Stack them newest on top, one gap apart.
        int live = 0;
        // Walking backwards lets RemoveAt run safely, and the newest popup gets live 0, the top
        // toast slot.
        for (int i = popups.Count - 1; i >= 0; i--)
        {
            var pp = popups[i];
            float age = t - pp.Start;
            // Normal popups fade in over 0.2s and calm ones over 0.5s; both fade out over 0.5s
            // after Hold. With Hold 2.4, at age 2.65 alpha is 0.5.
            float a = pp.Calm
                ? Mathf.Clamp01(age / 0.5f) * (1f - Mathf.Clamp01((age - pp.Hold) / 0.5f)) // slow: the calm beat
                : Mathf.Clamp01(age / 0.2f) * (1f - Mathf.Clamp01((age - pp.Hold) / 0.5f));
            pp.Group.alpha = a;
            if (pp.Big)
            {
                // the banner gets the bigger font and scales in a little
                float grow = pp.Calm ? 1f : Ease.OutBack(Mathf.Clamp01(age / 0.35f));
                pp.Rect.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f, grow);
            }
            else
            {
                // Past the limit, older toasts start fading out early.
                if (live >= MaxToasts && age < pp.Hold) pp.Hold = age;
                // Toasts start 16px low and ease up into place over 0.25s; each older toast sits
                // another 66px lower.
                float rise = (1f - Ease.OutQuad(Mathf.Clamp01(age / 0.25f))) * 16f;
                pp.Rect.anchoredPosition = new Vector2(0f, -370f - live * ToastGap - rise);
                live++;
            }
            // Removed only once the 0.5s fade-out has finished.
            if (age > pp.Hold + 0.5f) { Destroy(pp.Rect.gameObject); popups.RemoveAt(i); }
        }

        // Medallions breathe, and flare when the relic fires
        foreach (var m in medallions.Values)
        {
            float since = t - m.PulseAt;
            // One sine hump over 0.9s: scale peaks at 1.22 and glow alpha at 0.9 halfway through,
            // then both settle back to 1 and 0.15.
            float pulse = since < 0.9f ? Mathf.Sin(Mathf.Clamp01(since / 0.9f) * Mathf.PI) : 0f;
            m.Rect.localScale = Vector3.one * (1f + 0.22f * pulse);
            var glow = m.Glow.color;
            m.Glow.color = new Color(glow.r, glow.g, glow.b, 0.15f + 0.75f * pulse);
        }

        UpdateRopeMeter();

        bool show = Fusion.Prompt && !ChoiceScreen.IsOpen;
        fusionAlpha = Mathf.MoveTowards(fusionAlpha, show ? 1f : 0f, Time.unscaledDeltaTime * 4f);
        // The fade is scaled by a flicker between 0.5 and 1, one cycle about every 2.1s.
        fusionPrompt.alpha = fusionAlpha * (0.75f + 0.25f * Mathf.Sin(t * 3f));
        if (show) fusionLabel.text = Loc.T($"FUSION READY  <color=#E2CCFF>[{ModConfig.FusionKey.Value}]</color>");
        // With an empty tray the prompts move up 92px, so fusion sits at -36 instead of -128.
        float belt = medallions.Count > 0 ? 0f : 92f; // just under the tray when there's nothing in it yet
        fusionPrompt.GetComponent<RectTransform>().anchoredPosition = new Vector2(30f, -128f + belt);

        // the Stone of Endless Need's prompt, stacked under the fusion one
        bool showStack = StackMerge.Ready && !ChoiceScreen.IsOpen;
        stackAlpha = Mathf.MoveTowards(stackAlpha, showStack ? 1f : 0f, Time.unscaledDeltaTime * 4f);
        stackPrompt.alpha = stackAlpha * (0.75f + 0.25f * Mathf.Sin(t * 3f));
        if (showStack) stackLabel.text = Loc.T($"STACK READY  <color=#FFE3A0>[{ModConfig.StackKey.Value}]</color>");
        // Each visible prompt above pushes this one 44px down, easing with that prompt's fade.
        stackPrompt.GetComponent<RectTransform>().anchoredPosition =
            new Vector2(30f, -128f + belt - 44f * fusionAlpha);
        // Saved picks take precedence over an unread relic.
        int savedCount = SavedPicks.Count;
        // The unread relic is only looked up when there are no saved picks, so saved picks always
        // win.
        RelicGem? waiting = savedCount == 0 ? Relics.Unread : null;
        bool showRelic = (savedCount > 0 || waiting != null) && !ChoiceScreen.IsOpen;
        relicAlpha = Mathf.MoveTowards(relicAlpha, showRelic ? 1f : 0f, Time.unscaledDeltaTime * 4f);
        relicPrompt.alpha = relicAlpha * (0.75f + 0.25f * Mathf.Sin(t * 3f));
        if (showRelic)
        {
            // Gold for saved picks, the gem's own colour for an unread relic.
            Color rc = savedCount > 0 ? ChoiceScreen.LevelGold : Relics.GemColor(waiting.Value);
            relicGlow.color = new Color(rc.r * 0.8f, rc.g * 0.8f, rc.b * 0.8f, 0.75f);
            // 3 saved reads "3 SAVED", 1 reads "SAVED", none reads "RELIC UNREAD".
            string what = savedCount > 1 ? $"{savedCount} SAVED" : savedCount == 1 ? "SAVED" : "RELIC UNREAD";
            relicLabel.text = $"{Loc.T(what)}  <color=#{ColorUtility.ToHtmlStringRGB(Color.Lerp(rc, Color.white, 0.55f))}>[{ModConfig.RelicKey.Value}]</color>";
        }
        relicPrompt.GetComponent<RectTransform>().anchoredPosition =
            new Vector2(30f, -128f + belt - 44f * fusionAlpha - 44f * stackAlpha);
    }
}
