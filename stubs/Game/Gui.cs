// Stand-in for the game's own screens (global namespace): the in-run HUD (GUIManager with its
// stamina bar, pocket boxes and prompts, which the plug-in clones), the boarding pass at the
// airport, the end screen on its sheet of paper, the version label and the localised text tables.
// Built as plain UI objects; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the heads-up display, boarding pass and end screen out of bare GameObjects with
/// RectTransforms, so their fields are filled without any scene or asset. GUIManager.Build makes an
/// overlay canvas, a stamina bar of empty child rects, three pocket boxes and a back-slot box in a
/// horizontal row, a loose temporary box, and hidden fog and title panels; Rect parents each new
/// object without keeping its world position. Each frame, Update does three things in order. It
/// flips the static pause flag when the local character presses pause, then copies that flag into
/// both window flags. It then fills the boxes from the observed character's slots, clearing any box
/// whose index is past that player's slot count. SetHeroTitle shows the title panel and hides it
/// three seconds later through Invoke. EndScreen.Show creates and stores only one banner, the peak
/// one on a win and the dead one otherwise, so the other banner fields stay null.
/// </summary>
public class InventoryItemUI : MonoBehaviour
{
    public bool isBackpack;
    public Item _itemPrefab;
    public ItemInstanceData _itemData;
    public TextMeshProUGUI nameText;
    public Image icon;
    public Vector2 startingSizeDelta = new Vector2(76f, 76f);
    public GameObject backpackFilledSlotsObject;
    public RectTransform rectTransform => (RectTransform)transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItem(ItemSlot slot)
    {
        if (slot == null || slot.IsEmpty()) { Clear(); return; }
        _itemPrefab = slot.prefab;
        _itemData = slot.data;
        if (icon != null) { icon.enabled = true; }
        UpdateNameText();
    }

    public void UpdateNameText()
    {
        if (nameText != null) nameText.text = _itemPrefab != null ? _itemPrefab.GetItemName(_itemData) : "";
    }

    public void Clear()
    {
        _itemPrefab = null;
        _itemData = null;
        if (icon != null) icon.enabled = false;
        if (nameText != null) nameText.text = "";
    }
}

public class StaminaBar : MonoBehaviour
{
    public RectTransform fullBar, staminaBar, staminaBarOutline, maxStaminaBar;
    public Image staminaGlow;
    public float staminaBarOffset = 6f, minStaminaBarWidth = 40f;
    public RectTransform staminaBarOutlineOverflowBar, extraBar, rainbowStamina, petrifyAffliction, extraStaminaIcon;
    public TextMeshProUGUI moraleBoostText;
    public GameObject shield, campfire;
}

public class BarAffliction : MonoBehaviour { }

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public static bool InPauseMenu;
    public InventoryItemUI[] items = Array.Empty<InventoryItemUI>();
    public InventoryItemUI backpack, temporaryItem;
    public StaminaBar bar;
    public GameObject fogRises, heroCanvasObject;
    public TextMeshProUGUI interactNameText, heroTitleText;
    public bool windowShowingCursor, windowBlockingInput;
    public BackpackReference openBackpack;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Builds the HUD: the stamina bar, three pocket boxes and the back slot, and the prompts.</summary>
    public static GUIManager Build()
    {
        var canvasGo = new GameObject("GAME/GUIManager", typeof(RectTransform));
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var gui = canvasGo.AddComponent<GUIManager>();
        var root = (RectTransform)canvasGo.transform;

        var barGo = Rect(root, "Bar");
        var bar = barGo.gameObject.AddComponent<StaminaBar>();
        barGo.gameObject.AddComponent<LayoutElement>();
        bar.fullBar = Rect(barGo, "FullBar");
        bar.fullBar.sizeDelta = new Vector2(600f, 40f);
        bar.staminaBar = Rect(bar.fullBar, "Stamina");
        bar.staminaBar.gameObject.AddComponent<Image>().color = new Color(0.3f, 0.6f, 1f);
        bar.staminaBarOutline = Rect(bar.fullBar, "Outline");
        bar.maxStaminaBar = Rect(bar.fullBar, "Max");
        bar.staminaGlow = Rect(bar.fullBar, "Glow").gameObject.AddComponent<Image>();
        bar.extraBar = Rect(bar.fullBar, "Extra");
        bar.moraleBoostText = Rect(bar.fullBar, "Morale").gameObject.AddComponent<TextMeshProUGUI>();
        bar.shield = Rect(bar.fullBar, "Shield").gameObject;
        bar.campfire = Rect(bar.fullBar, "Campfire").gameObject;
        Rect(bar.fullBar, "Affliction").gameObject.AddComponent<BarAffliction>();
        gui.bar = bar;

        var row = Rect(root, "Items");
        row.gameObject.AddComponent<HorizontalLayoutGroup>();
        gui.items = Enumerable.Range(0, 3).Select(i => Box(row, "Item " + (i + 1), false)).ToArray();
        gui.backpack = Box(row, "Backpack", true);
        gui.temporaryItem = Box(root, "TemporaryItem", false);

        gui.fogRises = Rect(root, "FogRises").gameObject;
        var fogText = Rect(gui.fogRises.transform, "Text").gameObject.AddComponent<TextMeshProUGUI>();
        fogText.text = "THE FOG RISES";
        fogText.font = TMP_Settings.defaultFontAsset;
        gui.fogRises.SetActive(false);
        gui.interactNameText = Rect(root, "InteractName").gameObject.AddComponent<TextMeshProUGUI>();
        gui.interactNameText.font = TMP_Settings.defaultFontAsset;
        gui.heroCanvasObject = Rect(root, "HeroCanvas").gameObject;
        gui.heroTitleText = Rect(gui.heroCanvasObject.transform, "Title").gameObject.AddComponent<TextMeshProUGUI>();
        gui.heroCanvasObject.SetActive(false);
        return gui;
    }

    private static InventoryItemUI Box(Transform row, string name, bool back)
    {
        var rt = Rect(row, name);
        rt.sizeDelta = new Vector2(76f, 76f);
        var box = rt.gameObject.AddComponent<InventoryItemUI>();
        box.isBackpack = back;
        box.icon = Rect(rt, "Icon").gameObject.AddComponent<Image>();
        box.nameText = Rect(rt, "Name").gameObject.AddComponent<TextMeshProUGUI>();
        var key = Rect(rt, "InputIcon").gameObject.AddComponent<TextMeshProUGUI>();
        key.text = "<sprite name=\"1\">";
        return box;
    }

    internal static RectTransform Rect(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>Shows what the observed scout carries.</summary>
    public void UpdateItems()
    {
        var p = Character.observedCharacter?.player;
        if (p == null) return;
        for (int i = 0; i < items.Length; i++)
            if (items[i] != null) items[i].SetItem(i < p.itemSlots.Length ? p.itemSlots[i] : null);
        backpack?.SetItem(p.backpackSlot);
        temporaryItem?.SetItem(p.tempFullSlot);
    }

    public void OpenBackpackWheel(BackpackReference backpackRef, int slotCount, BackpackSlot.BackpackType type) => openBackpack = backpackRef;

    /// <summary>The biome's title card as a section begins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHeroTitle(string title)
    {
        heroTitleText.text = title;
        heroCanvasObject.SetActive(true);
        Invoke(nameof(HideHeroTitle), 3f);
    }

    private void HideHeroTitle() => heroCanvasObject.SetActive(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePaused()
    {
        var c = Character.localCharacter;
        if (c != null && c.input.pauseWasPressed) InPauseMenu = !InPauseMenu;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWindowStatus()
    {
        windowShowingCursor = InPauseMenu;
        windowBlockingInput = InPauseMenu;
    }

    private void Update()
    {
        UpdatePaused();
        UpdateWindowStatus();
        UpdateItems();
    }
}

/// <summary>The boarding pass at the airport: the ascent picker and the run buttons.</summary>
public class BoardingPass : MonoBehaviour
{
    public TextMeshProUGUI ascentTitle, ascentDesc;
    public Button incrementAscentButton, decrementAscentButton, customRunButton, customOptionsButton, startGameButton;
    public Color defaultColor = new Color(0.2f, 0.15f, 0.1f);

    public static BoardingPass Build(Transform parent)
    {
        var go = new GameObject("BoardingPass", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(1200f, 600f);
        var bp = go.AddComponent<BoardingPass>();
        bp.ascentTitle = Text(go.transform, "AscentTitle", "ASCENT 0");
        bp.ascentDesc = Text(go.transform, "AscentDesc", "The mountain as it stands.");
        bp.incrementAscentButton = Btn(go.transform, "Increment");
        bp.decrementAscentButton = Btn(go.transform, "Decrement");
        bp.customRunButton = Btn(go.transform, "CustomRun");
        bp.customOptionsButton = Btn(go.transform, "CustomOptions");
        bp.startGameButton = Btn(go.transform, "StartGame");
        go.SetActive(false);
        return bp;
    }

    private static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.font = TMP_Settings.defaultFontAsset;
        return t;
    }

    private static Button Btn(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        var b = go.AddComponent<Button>();
        b.targetGraphic = img;
        Text(go.transform, "Text", name);
        return b;
    }

    /// <summary>Opened by a scout at the gate kiosk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpen() { gameObject.SetActive(true); }
}

public class EndScreen : MonoBehaviour
{
    public GameObject buttons, peakBanner, peakNadirBanner, deadBanner, yourFriendsWonBanner, miniWinBanner;
    public RectTransform timelinePanel;
    public TextMeshProUGUI endTime;
    public Button nextButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>The run is over: the results screen with its timeline, end time, NEXT and the banner of a win or a loss.</summary>
    public static EndScreen Show(bool won = false)
    {
        var root = new GameObject("EndScreen", typeof(RectTransform));
        root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var screen = root.AddComponent<EndScreen>();
        // The stock page: a sheet of paper with the timeline and the end time written on it.
        var paper = GUIManager.Rect(root.transform, "Paper");
        paper.sizeDelta = new Vector2(660f, 730f);
        paper.gameObject.AddComponent<Image>().sprite =
            Sprite.Create(new Texture2D(8, 8) { name = "Paper" }, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        screen.timelinePanel = GUIManager.Rect(paper, "Timeline");
        screen.timelinePanel.sizeDelta = new Vector2(560f, 160f);
        screen.timelinePanel.anchoredPosition = new Vector2(0f, 120f);
        screen.endTime = GUIManager.Rect(paper, "EndTime").gameObject.AddComponent<TextMeshProUGUI>();
        ((RectTransform)screen.endTime.transform).anchoredPosition = new Vector2(0f, -150f);
        screen.buttons = GUIManager.Rect(root.transform, "Buttons").gameObject;
        var next = GUIManager.Rect(screen.buttons.transform, "Next");
        screen.nextButton = next.gameObject.AddComponent<Button>();
        GUIManager.Rect(next, "Label").gameObject.AddComponent<TextMeshProUGUI>().text = "NEXT";
        var banner = GUIManager.Rect(root.transform, won ? "PeakBanner" : "DeadBanner").gameObject;
        if (won) screen.peakBanner = banner; else screen.deadBanner = banner;
        return screen;
    }
}

public class VersionString : MonoBehaviour { }

public class LocalizedText : MonoBehaviour
{
    public enum Language { English, French, Italian, German, Spanish, SpanishMexico, PortuguesBR, Russian, Ukrainian, Polish, Turkish }
    public static Language CURRENT_LANGUAGE = Language.English;
    public static bool languageSupportsAllCaps = true;
    /// <summary>The game's own table: a key, then its text in each language (in Language order).</summary>
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();
}
