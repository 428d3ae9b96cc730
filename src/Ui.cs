/*
 * Provides easing curves and factory helpers that build uGUI objects in code. Rect makes a named
 * child RectTransform. Image and Text build on Rect, add their component and set defaults, with
 * raycasts off for text. Stretch makes a rect fill its parent.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PeakRoguelike
{
    internal static class Ease
    {
        public static float OutQuad(float t) => 1f - (1f - t) * (1f - t);

        public static float InQuad(float t) => t * t;

        /// <summary>
        /// Goes from 0 at t=0 to 1 at t=1 and overshoots on the way: at t=0.8 it gives 1 - 0.0192 +
        /// 0.056 ≈ 1.037.
        /// </summary>
        public static float OutBack(float t)
        {
            return 1f + 2.4f * Mathf.Pow(t - 1f, 3f) + 1.4f * Mathf.Pow(t - 1f, 2f);
        }
    }

    internal static class Ui
    {
        public static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // worldPositionStays false keeps the local defaults, so the new rect sits at its
            // parent's origin at scale 1.
            rt.SetParent(parent, false);
            return rt;
        }

        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        public static Image Image(Transform parent, string name, Sprite sprite, Color color)
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            return img;
        }

        public static TMPro.TextMeshProUGUI Text(Transform parent, string name, string text,
            TMPro.TMP_FontAsset font, float size, Color color, TMPro.TextAlignmentOptions align = TMPro.TextAlignmentOptions.Center)
        {
            var t = Rect(parent, name).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            // A null font leaves TextMeshPro's default font and material.
            if (font != null)
            {
                t.font = font;
                // the game's own material for this font, when there is one
                var peak = UiArt.PeakMaterial(font);
                if (peak != null) t.fontSharedMaterial = peak;
            }
            t.text = Loc.T(text);
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.raycastTarget = false;
            // the card copy carries <b> runs for emphasis
            t.richText = true;
            return t;
        }
    }
}
