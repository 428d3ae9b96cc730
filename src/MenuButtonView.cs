/*
 * Builds a sprite-backed menu button and animates it every frame from pointer state. Create sizes
 * the rect from the sprite, then adds the glow, the art and an optional label as children in that
 * order, so the glow draws behind the art and the label draws above it. The pointer handlers only
 * set the hovered and pressed flags. Update eases scale, glow alpha and tint toward targets chosen
 * from those flags and Interactable, on unscaled time, so the button still animates while the
 * game's time scale is zero.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PeakRoguelike
{
    /// <summary>Menu buttons in the style of the game's main menu: the art as the backing,
    /// a soft halo behind it on hover, and the label flat on top.</summary>
    public class MenuButtonView : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        /// <summary>
        /// Only gates the click callback and the visual targets; hovered and pressed keep tracking
        /// the pointer while this is false.
        /// </summary>
        public bool Interactable
        {
            get => interactable;
            set => interactable = value;
        }

        public RectTransform Rect;
        private Image image, glow;
        private TextMeshProUGUI label;
        private Action onClick;
        private bool hovered, pressed, interactable = true;
        private float scale = 1f, glowA;

        public static MenuButtonView Create(RectTransform parent, string name, Sprite sprite, float size,
            string text, Action onClick, bool fullLabel = false)
        {
            var rt = Ui.Rect(parent, name);
            // The rect is the sprite's pixel rect times size, so a 200x80 sprite at 1.25 gives a
            // 250x100 button.
            rt.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height) * size;

            var b = rt.gameObject.AddComponent<MenuButtonView>();
            b.Rect = rt;
            b.onClick = onClick;

            // a soft glow that fades in behind the button
            b.glow = Ui.Image(rt, "Glow", UiArt.Glow(96, 48, 20, 12f),
                new Color(1f, 0.7f, 0.4f, 0f));
            // The glow reaches 30 px past each side and 25 px past the top and bottom. Its alpha
            // starts at zero and only Update raises it.
            b.glow.rectTransform.sizeDelta = rt.sizeDelta + new Vector2(60f, 50f);
            b.glow.raycastTarget = false;

            b.image = Ui.Image(rt, "Art", sprite, Color.white);
            Ui.Stretch(b.image.rectTransform);
            // Unity throws here when the sprite's texture is not readable; swallowing that leaves
            // the whole rectangle clickable instead of only the opaque art.
            try { b.image.alphaHitTestMinimumThreshold = 0.1f; } catch { }

            if (text != null)
            {
                b.label = Ui.Text(rt, "Label", text, UiArt.TitleFont, 30f,
                    new Color32(74, 22, 20, 255), TextAlignmentOptions.Center);
                // italic, the dry red, spaced, and autosized to fit
                b.label.rectTransform.anchorMin = fullLabel ? new Vector2(0.12f, 0.28f) : new Vector2(0.38f, 0.12f);
                // With offsets zeroed, the anchors alone set the label box: 12–94% of the width
                // and 28–92% of the height for a full label, otherwise 38–92% by 12–92%.
                b.label.rectTransform.anchorMax = fullLabel ? new Vector2(0.94f, 0.92f) : new Vector2(0.92f, 0.92f);
                b.label.rectTransform.offsetMin = b.label.rectTransform.offsetMax = Vector2.zero;
                b.label.fontStyle = FontStyles.Italic;
                b.label.characterSpacing = 3f;
                b.label.enableAutoSizing = true;
                b.label.fontSizeMin = 14f;
                b.label.fontSizeMax = 30f;
                // A full label overrides the autosizing set just above with a fixed 19 pt single
                // line.
                if (fullLabel)
                {
                    b.label.enableAutoSizing = false;
                    b.label.fontSize = 19f;
                    b.label.textWrappingMode = TextWrappingModes.NoWrap;
                }
                b.label.raycastTarget = false;
            }
            return b;
        }

        public void OnPointerEnter(PointerEventData e) => hovered = true;
        /// <summary>
        /// Leaving also clears pressed, so dragging off while held does not leave the button
        /// shrunk.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { hovered = false; pressed = false; }
        public void OnPointerDown(PointerEventData e) => pressed = true;
        public void OnPointerUp(PointerEventData e) => pressed = false;

        public void OnPointerClick(PointerEventData e)
        {
            // The click fires only for the left button, and only while interactable.
            if (interactable && e.button == PointerEventData.InputButton.Left) onClick();
        }

        private void Update()
        {
            // The capped dt keeps a frame hitch from snapping the animation. k = 1 - exp(-16·dt)
            // makes the easing frame-rate independent: at 60 fps dt is about 0.0167 and k is about
            // 0.23, so each frame closes about 23% of the gap.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float k = 1f - Mathf.Exp(-16f * dt);
            bool active = interactable && hovered;
            // A press shrinks the button to 0.96 even without hover; hover alone grows it to 1.07.
            float target = (pressed && interactable) ? 0.96f : (active ? 1.07f : 1f);
            scale = Mathf.Lerp(scale, target, k);
            glowA = Mathf.Lerp(glowA, active ? 0.45f : 0f, k);
            Rect.localScale = Vector3.one * scale;
            glow.color = new Color(1f, 0.72f, 0.45f, glowA);
            float c = interactable ? (active ? 1.08f : 1f) : 0.55f;
            // A disabled button is greyed to 0.55 at 60% alpha.
            image.color = new Color(Mathf.Min(c, 1f), Mathf.Min(c, 1f), Mathf.Min(c, 1f), interactable ? 1f : 0.6f);
            if (label != null) label.alpha = interactable ? 1f : 0.55f;
        }
    }
}
