using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PeakRoguelike;

/// <summary>
/// After BoardingPass.OnOpen, adds a column of run settings beside the ascent description.
/// A faint hairline runs down the column's left edge. Each setting is a row holding a bare
/// value between a pair of arrows (cloned from the ascent buttons, their caption children
/// removed), with an uppercased caption above it. A value is coloured blood when it hardens
/// the run, and the arrows hide while the settings can't be changed.
/// </summary>
[HarmonyPatch]
internal class TicketRelicOrder : MonoBehaviour
{
    private const string GridName = "PEAK Roguelike - Run settings";
    private static readonly Color Blood = new(0.78f, 0.12f, 0.1f);

    private class Cell
    {
        public TMP_Text Label;
        public Button Left, Right;
        public System.Func<string> Value;
        public System.Func<bool> Hard = () => false;
        public System.Func<bool> CanChange = () => true;
    }

    private readonly List<Cell> cells = new();
    private Color plain;
    private float nextRefresh;
    private static bool logged;

    private const float RowGap = 4f; // between settings rows, px
    private const float ArrowSize = 22f; // arrow height, px
    private const float CaptionFrom = 0.6f; // the caption fills a row above this fraction, the value below it
    private const float LeftArrowAt = 0.09f; // the arrows sit near each edge...
    private const float ValueFrom = 0.18f, ValueTo = 0.82f; // ...the value between them...
    private const float RightArrowAt = 0.91f; // ...and the caption centred above.

    [HarmonyPostfix, HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.OnOpen))]
    private static void AddRow(BoardingPass __instance)
    {
        // Exceptions are caught so a failure here never reaches the game's OnOpen.
        try
        {
            var desc = __instance.ascentDesc;
            // Without a parent there is nowhere to put the column.
            if (desc == null || desc.transform.parent == null)
            {
                return;
            }

            // OnOpen can run again on the same board, so an existing column is only refreshed;
            // building again would stack a second column under the same parent.
            if (desc.transform.parent.Find(GridName) is { } existing)
            {
                existing.GetComponent<TicketRelicOrder>()?.Refresh();
                return;
            }

            Build(__instance, (RectTransform)desc.transform);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Ticket settings failed: {e.Message}");
        }
    }

    private static void Build(BoardingPass bp, RectTransform desc)
    {
        var settings = new List<(string caption, System.Func<string> value, System.Func<bool> hard,
            System.Action<int> step, System.Func<bool> canChange)>();
        if (ModConfig.Relics.Value)
        {
            // Only relic order uses the arrow's direction; the other settings have two values, so
            // either arrow toggles them.
            settings.Add(("Relic order", () => RelicShuffle.Label(RelicShuffle.Mode),
                () => false, s => RelicShuffle.Cycle(s), () => RelicShuffle.CanChange));
        }

        if (ModConfig.BloodMoon.Value)
        {
            settings.Add(("Blood moons", () => Tickets.StackedMoons ? "Stacked" : "Relay",
                () => Tickets.StackedMoons, _ => Tickets.ToggleMoons(), () => Tickets.CanChange));
        }

        // This is the one setting added unconditionally, which keeps the column from being empty.
        settings.Add(("Crates", () => Tickets.CratesFirstCome ? "First come" : "Shared",
            () => Tickets.CratesFirstCome, _ => Tickets.ToggleCrates(), () => Tickets.CanChange));
        if (ModConfig.Relics.Value)
        {
            settings.Add(("Relics", () => Tickets.RelicsFirstCome ? "First come" : "Shared",
                () => Tickets.RelicsFirstCome, _ => Tickets.ToggleRelics(), () => Tickets.CanChange));
        }

        if (ModConfig.Suns.Value)
        {
            settings.Add(("Harsh suns", () => Tickets.HarshSunsEverywhere ? "Every biome" : "Shore only",
                () => Tickets.HarshSunsEverywhere, _ => Tickets.ToggleHarshSuns(), () => Tickets.CanChange));
        }

        // The column's x span in the description's parent space, measured from the board's
        // buttons; its height is the description's.
        var parent = (RectTransform)desc.parent;
        var (left, right) = ButtonColumn(bp, parent);
        var top = desc.localPosition.y + desc.rect.yMax;
        var bottom = desc.localPosition.y + desc.rect.yMin;

        // One row per setting, sharing the description's height (at least 80 px), rows evenly
        // spaced.
        var total = Mathf.Max(80f, top - bottom);
        // Crates is always added, so Count is at least 1 and this never divides by zero. For
        // example, with a total of 120 px and 3 settings: (120 - 2 * 4) / 3 ≈ 37.3 px per row.
        var row = (total - (settings.Count - 1) * RowGap) / settings.Count;

        var grid = new GameObject(GridName, typeof(RectTransform));
        var rect = (RectTransform)grid.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        // With a top-left pivot, the local position (left, top) places the column's top-left
        // corner.
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(right - left, total);
        rect.localPosition = new Vector3(left, top, 0f);

        var text = bp.ascentDesc;
        var order = grid.AddComponent<TicketRelicOrder>();
        var ink = text.color;
        // Values use the board's default colour when it has a title; otherwise they use the
        // description's ink.
        order.plain = bp.ascentTitle != null ? bp.defaultColor : ink;

        // A hairline down the column's left edge, between it and the words.
        Rule(rect, ink, at: 0f, from: 0.04f, to: 0.96f, horizontal: false, lift: 0f);

        // The floor of 14 keeps the caption at 5.6 px maximum and the value at 8.4 px maximum on
        // boards with tiny description fonts.
        var size = Mathf.Max(14f, text.fontSize);
        var valueFont = bp.ascentTitle != null ? bp.ascentTitle : text;
        for (var i = 0; i < settings.Count; i++)
        {
            var (caption, value, hard, step, canChange) = settings[i];

            var holder = new GameObject(caption, typeof(RectTransform));
            var holderRect = (RectTransform)holder.transform;
            holderRect.SetParent(rect, false);
            holderRect.anchorMin = new Vector2(0f, 1f);
            holderRect.anchorMax = new Vector2(1f, 1f);
            holderRect.pivot = new Vector2(0.5f, 1f);
            holderRect.sizeDelta = new Vector2(0f, row);
            // Rows stack downward from the top. Row i starts i * (row + RowGap) below it.
            holderRect.anchoredPosition = new Vector2(0f, -i * (row + RowGap));

            var label = Text(text, holderRect, name: "Caption",
                0f, 1f, TextAlignmentOptions.Center, CaptionFrom);
            label.enableAutoSizing = true;
            label.fontSizeMax = size * 0.4f;
            label.fontSizeMin = size * 0.28f;
            label.characterSpacing = 3f;
            label.fontStyle = FontStyles.UpperCase;
            label.color = new Color(ink.r, ink.g, ink.b, ink.a * 0.65f);
            label.text = Loc.T(caption);

            var cell = new Cell { Value = value, Hard = hard, CanChange = canChange };
            cell.Label = Text(valueFont, holderRect, "Value", ValueFrom, ValueTo,
                TextAlignmentOptions.Center, high: CaptionFrom);
            cell.Label.enableAutoSizing = true;
            // The value's largest size is 0.6 of the base, and the caption's is 0.4, so the value
            // always reads larger.
            cell.Label.fontSizeMax = size * CaptionFrom;
            cell.Label.fontSizeMin = size * 0.35f;
            // At 0.30 of the height, the arrows are centred on the value band below the caption.
            cell.Left = Arrow(bp.decrementAscentButton, holderRect, LeftArrowAt, 0.30f,
                () => { step(-1); order.Refresh(); });
            cell.Right = Arrow(bp.incrementAscentButton, holderRect, RightArrowAt, 0.30f,
                () => { step(1); order.Refresh(); });
            order.cells.Add(cell);
        }

        order.Refresh();
        // The layout is logged only once per session, however many times a board opens.
        if (!logged)
        {
            logged = true;
            Plugin.Log.LogInfo($"Ticket: {settings.Count} run settings in a column ({right - left:0} x {total:0}) " +
                $"beside '{desc.name}' (parent '{parent.name}' rect {parent.rect}, desc rect {desc.rect} at " +
                $"{desc.localPosition}, desc font {text.fontSize}, " +
                $"title '{valueFont.name}' font {valueFont.fontSize}, arrows '{bp.decrementAscentButton.name}' " +
                $"{((RectTransform)bp.decrementAscentButton.transform).rect.size}).");
        }
    }

    /// <summary>
    /// Span of the active board buttons (world corners mapped into the description's parent),
    /// kept clear of the description's right edge and at least 150 px wide. Falls back to a
    /// strip beside the words if no button gives a usable span.
    /// </summary>
    private static (float left, float right) ButtonColumn(BoardingPass bp, RectTransform parent)
    {
        // These sentinels are replaced by the first corner seen.
        var left = float.MaxValue;
        var right = float.MinValue;
        var corners = new Vector3[4];
        foreach (var button in new[] { bp.decrementAscentButton, bp.incrementAscentButton,
            bp.customRunButton, bp.customOptionsButton })
        {
            if (button == null || !button.gameObject.activeInHierarchy)
            {
                continue;
            }

            ((RectTransform)button.transform).GetWorldCorners(corners);
            foreach (var c in corners)
            {
                var x = parent.InverseTransformPoint(c).x;
                left = Mathf.Min(left, x);
                right = Mathf.Max(right, x);
            }
        }

        var desc = (RectTransform)bp.ascentDesc.transform;
        var descRight = desc.localPosition.x + desc.rect.xMax;
        // Left still at its sentinel means no active button was found.
        if (left == float.MaxValue || right - left < 150f)
        {
            left = descRight + 14f;
            right = left + 240f;
        }

        // Pushing the left edge clear of the words can narrow the span. For example, buttons
        // spanning -50..200 with descRight 100 give 108..200, only 92 px, which the check below
        // widens to 108..258.
        left = Mathf.Max(left, descRight + 8f); // never under the words
        if (right - left < 150f)
        {
            right = left + 150f;
        }

        return (left, right);
    }

    /// <summary>
    /// A 2 px hairline across (horizontal) or down (vertical) the column at fraction <paramref
    /// name="at"/> of its height/width; <paramref name="from"/>/<paramref name="to"/> span the
    /// other axis, <paramref name="lift"/> nudges it up or down.
    /// </summary>
    private static void Rule(RectTransform parent, Color ink, float at,
        float from, float to, bool horizontal, float lift)
    {
        var go = new GameObject("Rule", typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = horizontal ? new Vector2(from, at) : new Vector2(at, from);
        rect.anchorMax = horizontal ? new Vector2(to, at) : new Vector2(at, to);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = horizontal ? new Vector2(0f, 2f) : new Vector2(2f, 0f);
        rect.anchoredPosition = new Vector2(0f, lift);
        var image = go.GetComponent<Image>();
        // Horizontal rules a little stronger than vertical ones.
        image.color = new Color(ink.r, ink.g, ink.b, ink.a * (horizontal ? 0.25f : 0.15f));
        // The hairline ignores raycasts so it never swallows clicks.
        image.raycastTarget = false;
    }

    /// <summary>
    /// A label filling the given band of the cell: low..high vertically, from..to horizontally.
    /// Autosizing belongs to the caller.
    /// </summary>
    private static TMP_Text Text(TMP_Text proto, RectTransform cell, string name,
        float from, float to, TextAlignmentOptions align, float low = 0f, float high = 1f)
    {
        var t = Instantiate(proto, cell, false);
        t.name = name;
        foreach (var script in t.GetComponents<MonoBehaviour>())
        {
            // Only the clone itself and UnityEngine/TMPro components survive. A type with no
            // namespace counts as foreign and is destroyed.
            if (script != t && !(script.GetType().Namespace?.StartsWith("UnityEngine") ?? false)
                && !(script.GetType().Namespace?.StartsWith("TMPro") ?? false))
            {
                Destroy(script); // TranslationHook/behaviours hold the string
            }
        }

        // Destroy is deferred to the end of the frame, so removing children while iterating over
        // them is fine.
        foreach (Transform child in t.transform)
        {
            Destroy(child.gameObject);
        }

        var r = t.rectTransform;
        r.anchorMin = new Vector2(from, low);
        r.anchorMax = new Vector2(to, high);
        r.pivot = new Vector2(0.5f, 0.5f);
        r.offsetMin = r.offsetMax = Vector2.zero;
        t.margin = Vector4.zero;
        t.alignment = align;
        t.enableAutoSizing = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Overflow; // never a "..."
        t.richText = true;
        // Labels ignore raycasts so clicks reach the arrows beneath them.
        t.raycastTarget = false;
        return t;
    }

    /// <summary>
    /// A game arrow-button clone at fraction (<paramref name="at"/>, <paramref name="atY"/>) of
    /// the cell, in a holder scaled so that it stands <see cref="ArrowSize"/> high.
    /// </summary>
    private static Button Arrow(Button proto, RectTransform cell, float at, float atY, UnityAction onClick)
    {
        // The holder carries the scale; the clone keeps its own unit scale under it.
        var holder = new GameObject(proto.name + " holder", typeof(RectTransform));
        var holderRect = (RectTransform)holder.transform;
        holderRect.SetParent(cell, false);
        holderRect.anchorMax = holderRect.anchorMin = new Vector2(at, atY);
        holderRect.pivot = new Vector2(0.5f, 0.5f);
        var size = ((RectTransform)proto.transform).rect.size;
        holderRect.sizeDelta = size;
        holderRect.anchoredPosition = Vector2.zero;
        // A prototype 44 px high gives a scale of 0.5. The floor of 1 keeps a zero-height
        // prototype from producing an infinite scale.
        holderRect.localScale = Vector3.one * (ArrowSize / Mathf.Max(1f, size.y));

        var button = Instantiate(proto, holderRect, false);
        button.name = proto.name;
        // A fresh event drops the listeners cloned from the ascent buttons, so these arrows never
        // change the ascent.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(onClick);
        var rect = (RectTransform)button.transform;
        rect.anchorMax = rect.anchorMin = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = Vector2.zero;
        return button;
    }

    private void Refresh()
    {
        foreach (var cell in cells)
        {
            // A destroyed label compares equal to null under Unity's equality, and that cell is
            // skipped.
            if (cell.Label == null)
            {
                continue;
            }

            cell.Label.text = Loc.T(cell.Value());
            cell.Label.color = cell.Hard() ? Blood : plain;
            var change = cell.CanChange();
            if (cell.Left != null)
            {
                cell.Left.interactable = change;
                // The scaled holder is hidden along with the button, so no empty holder remains in
                // the layout.
                cell.Left.transform.parent.gameObject.SetActive(change);
            }

            if (cell.Right != null)
            {
                cell.Right.interactable = change;
                cell.Right.transform.parent.gameObject.SetActive(change);
            }
        }
    }

    private void Update()
    {
        if (Time.unscaledTime < nextRefresh)
        {
            return;
        }

        // Unscaled time keeps the polling running while the game's time scale is 0.
        nextRefresh = Time.unscaledTime + 0.5f; // the settings may change elsewhere
        Refresh();
    }
}
