/*
 * Draws up to three labelled screen markers, one per slot, each on its own overlay canvas that is
 * created on first Show and kept across scene loads. Show sets the target opacity, text, colour
 * and position, and the position is only recomputed when Show is called, so a caller must call it
 * again to follow a moving target or camera. Hide only zeroes the target opacity, and Update fades
 * toward it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakRoguelike;

/// <summary>
/// An on-screen marker that points at a world position with a label.
/// When the target is off-screen or behind the camera, the marker is pinned to the screen edge.
/// Up to three markers can be shown at once, one per slot.
/// </summary>
internal class Marker : MonoBehaviour
{
    /// <summary>
    /// Indexed by the slot constants below; a slot outside 0 to 2 throws.
    /// </summary>
    static readonly Marker[] instances = new Marker[3];

    // The slots a marker can occupy.
    internal const int CrateMark   = 0;
    internal const int FindMark    = 1;
    internal const int ScoutMark   = 2;

    RectTransform root, box;
    TextMeshProUGUI label;
    Image dot;
    CanvasGroup group;
    float alpha, want;

    static Marker Get(int slot)
    {
        Marker m = instances[slot];
        // Casting to object makes this a plain reference test, bypassing Unity's destroyed-object
        // equality.
        if ((object)m != null) return m;

        var go = new GameObject($"PEAK Roguelike - Relic marker {slot}");
        Object.DontDestroyOnLoad(go);
        m = go.AddComponent<Marker>();
        m.Build();
        instances[slot] = m;
        return m;
    }

    void Build()
    {
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode  = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 840;

        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        root = (RectTransform)transform;

        group = gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        group.blocksRaycasts = false;

        box = Ui.Rect(root, "Marker");
        // Anchored at the canvas's bottom-left corner, so anchoredPosition is measured from the
        // same origin as screen points.
        box.anchorMin = box.anchorMax = Vector2.zero;
        box.sizeDelta = new Vector2(300, 60);

        // A small diamond, tinted with the marker colour when shown.
        dot = Ui.Image(box, "Dot", null, Color.white);
        dot.rectTransform.sizeDelta = new Vector2(12, 12);
        dot.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
        dot.rectTransform.anchoredPosition = new Vector2(0, -10);
        dot.raycastTarget = false;

        label = Ui.Text(box, "Label", "", Hud.PromptFont ?? UiArt.BodyFont, 22, Color.white, TextAlignmentOptions.Center);
        label.rectTransform.sizeDelta = new Vector2(300, 30);
        label.rectTransform.anchoredPosition = new Vector2(0, 12);
        label.characterSpacing = 2f;
        label.outlineWidth = 0f;
        label.raycastTarget = false;
    }

    /// <summary>Clear every marker at once.</summary>
    internal static void Hide()
    {
        foreach (Marker m in instances)
            if (m != null) m.want = 0f;
    }

    /// <summary>Clear one marker.</summary>
    internal static void Hide(int slot)
    {
        Marker m = instances[slot];
        if ((object)m != null) m.want = 0f;
    }

    internal static void Show(int slot, Vector3 world, string text, Color colour)
    {
        Marker m = Get(slot);
        Camera cam = Camera.main;
        // With no main camera there is nothing to project onto, so the marker fades out.
        if (cam == null) { m.want = 0f; return; }
        m.want = 1f;
        m.label.text = Loc.T(text);
        m.label.color = colour;
        m.dot.color = colour;

        Vector3 sp = cam.WorldToScreenPoint(world);
        // Converts screen pixels to canvas units: a 1920-wide canvas on a 3840-pixel screen gives
        // 0.5.
        float scale = m.root.rect.width / Mathf.Max(1f, Screen.width);
        Vector2 rootSize = m.root.rect.size;
        Vector2 pos = new Vector2(sp.x, sp.y) * scale;
        bool behind = sp.z < 0f;
        // A point behind the camera projects mirrored, so it is flipped through the canvas centre.
        if (behind) pos = rootSize - pos;

        bool off = behind || pos.x < 60 || pos.x > rootSize.x - 60 ||
                   pos.y < 60 || pos.y > rootSize.y - 60;

        if (off)
        {
            Vector2 center = rootSize / 2f;
            Vector2 dir = pos - center;
            if (behind && dir.sqrMagnitude < 1f) dir = Vector2.down;
            // Forcing dir downward pins any behind-camera target to the lower edge.
            if (behind) dir.y = -Mathf.Abs(dir.y) - 1f;
            float t = Mathf.Min(
                (center.x - 60f) / Mathf.Max(0.001f, Mathf.Abs(dir.x)),
                (center.y - 60f) / Mathf.Max(0.001f, Mathf.Abs(dir.y)));
            // t scales dir so the marker touches the 60-unit margin. With a 1920 by 1080 canvas
            // and pos (2000, 540), dir is (1040, 0), t is 900/1040, and the marker lands at x
            // 1860.
            pos = center + dir * (behind ? t : Mathf.Min(1f, t));
        }
        m.box.anchoredPosition = pos;
    }

    void Update()
    {
        // Unscaled time keeps fades running while the game is paused or slowed; at 4 per second a
        // full fade takes a quarter second.
        alpha = Mathf.MoveTowards(alpha, want, Time.unscaledDeltaTime * 4f);
        group.alpha = alpha;
    }
}
