/*
 * Shows a modal card over a screen and asks whether to skip something. Open stretches a new rect
 * over root, attaches the component, stores both callbacks and builds the card, which fades and
 * scales in over 0.16 s. GO BACK runs Close, which calls onClosed. SKIP first saves the ticked
 * "don't ask again" choice to config and then calls onSkip. Either action sets closing. That
 * blocks all further input and lets Update fade the card out and destroy it on its own. ClickArea
 * forwards left clicks and hover changes to delegates; the checkbox row uses it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakRoguelike
{
    /// <summary>
    /// The confirm-before-skip card. It names the thing being thrown away and offers two
    /// buttons and a "don't ask again" box. It dims above whatever it was asked from, so
    /// backing out drops you straight back where you were.
    /// </summary>
    internal class SkipConfirm : MonoBehaviour
    {
        private CanvasGroup group;
        private RectTransform panel;
        private Action onSkip, onClosed;
        private Image tick;
        private TextMeshProUGUI boxLabel;
        /// <summary>
        /// closing is set once, by Skip or Close. After that the box toggle and both actions return
        /// early, so a double click cannot fire both callbacks.
        /// </summary>
        private bool dontAsk, closing, boxHovered;
        private float openTime;

        /// <summary>
        /// what is upper-cased for display, so it must not be null. The caller does not destroy the
        /// card; it removes itself after fading out.
        /// </summary>
        public static SkipConfirm Open(RectTransform root, string what, Action onSkip, Action onClosed)
        {
            var rt = Ui.Rect(root, "Skip Confirm");
            Ui.Stretch(rt);
            var c = rt.gameObject.AddComponent<SkipConfirm>();
            c.onSkip = onSkip;
            c.onClosed = onClosed;
            c.Build(rt, what);
            return c;
        }

        private void Build(RectTransform rt, string what)
        {
            // The open animation counts from this unscaled time, so it plays even while the game
            // is paused.
            openTime = Time.unscaledTime;
            group = gameObject.AddComponent<CanvasGroup>();
            // The card starts invisible; Update raises the group alpha.
            group.alpha = 0f;

            // a shade over everything behind, which also catches stray clicks
            var shade = Ui.Image(rt, "Shade", null, new Color(0.03f, 0.04f, 0.06f, 0.6f));
            Ui.Stretch(shade.rectTransform);
            shade.raycastTarget = true;

            panel = Ui.Rect(rt, "Panel");
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(660f, 340f);
            var shadow = Ui.Image(panel, "Shadow", UiArt.Glow(160, 100, 40, 30f), new Color(0f, 0f, 0f, 0.6f));
            shadow.rectTransform.sizeDelta = new Vector2(820f, 480f);
            shadow.raycastTarget = false;
            var bg = Ui.Image(panel, "Background", null,
                new Color(ChoiceScreen.InkBrown.r, ChoiceScreen.InkBrown.g, ChoiceScreen.InkBrown.b, 0.96f));
            Ui.Stretch(bg.rectTransform);

            // two quiet rules, top and bottom
            foreach (int s in new[] { 1, -1 })
            {
                var rule = Ui.Image(panel, "Rule", UiArt.FadeLine(),
                    new Color(ChoiceScreen.Muted.r, ChoiceScreen.Muted.g, ChoiceScreen.Muted.b, 0.5f));
                rule.rectTransform.sizeDelta = new Vector2(600f, 2f);
                // s gives y = +158 and -158, just inside the 340-tall panel's half-height of 170.
                rule.rectTransform.anchoredPosition = new Vector2(0f, s * 158f);
                rule.raycastTarget = false;
            }

            var title = Ui.Text(panel, "Title", "SKIP THIS?", UiArt.TitleFont, 48f,
                ChoiceScreen.Cream, TextAlignmentOptions.Center);
            title.rectTransform.anchoredPosition = new Vector2(0f, 104f);
            title.rectTransform.sizeDelta = new Vector2(620f, 64f);
            title.characterSpacing = 4f;

            var what_ = Ui.Text(panel, "What", what.ToUpperInvariant(), UiArt.BodyFont, 22f,
                ChoiceScreen.Muted, TextAlignmentOptions.Center);
            what_.rectTransform.anchoredPosition = new Vector2(0f, 52f);
            what_.rectTransform.sizeDelta = new Vector2(600f, 32f);
            what_.characterSpacing = 10f;
            what_.textWrappingMode = TextWrappingModes.NoWrap;
            what_.enableAutoSizing = true;
            what_.fontSizeMin = 14f;
            what_.fontSizeMax = 22f;

            var gone = Ui.Text(panel, "Gone", "It won't come back.", UiArt.BodyFont, 22f,
                ChoiceScreen.Cream, TextAlignmentOptions.Center);
            gone.rectTransform.anchoredPosition = new Vector2(0f, 12f);
            gone.rectTransform.sizeDelta = new Vector2(600f, 32f);
            gone.alpha = 0.85f;

            // "don't ask again" is a box you tick, set in the same face as the line above
            var boxRow = Ui.Image(panel, "Don't Ask Again", null, Color.clear);
            boxRow.rectTransform.sizeDelta = new Vector2(290f, 36f);
            boxRow.rectTransform.anchoredPosition = new Vector2(0f, -38f);
            // The row is a clear image that takes raycasts, so ClickArea gets clicks and hover
            // anywhere in the 290x36 row. Its children turn raycasts off so they do not intercept
            // them.
            boxRow.raycastTarget = true;
            var rowArea = boxRow.gameObject.AddComponent<ClickArea>();
            rowArea.OnClick = ToggleBox;
            rowArea.OnHover = h => boxHovered = h;

            var box = Ui.Image(boxRow.rectTransform, "Box", null, ChoiceScreen.Muted);
            box.rectTransform.sizeDelta = new Vector2(22f, 22f);
            box.rectTransform.anchoredPosition = new Vector2(-118f, 0f);
            box.raycastTarget = false;
            var boxInner = Ui.Image(box.rectTransform, "Inner", null, ChoiceScreen.InkBrown);
            // The 18 px inner square inside the 22 px box leaves a 2 px Muted border.
            boxInner.rectTransform.sizeDelta = new Vector2(18f, 18f);
            boxInner.raycastTarget = false;
            // The tick starts clear; Update colours it from dontAsk each frame.
            tick = Ui.Image(box.rectTransform, "Tick", null, Color.clear);
            tick.rectTransform.sizeDelta = new Vector2(12f, 12f);
            tick.raycastTarget = false;
            boxLabel = Ui.Text(boxRow.rectTransform, "Label", "DON'T ASK AGAIN", UiArt.BodyFont, 17f,
                ChoiceScreen.Muted, TextAlignmentOptions.Left);
            boxLabel.rectTransform.sizeDelta = new Vector2(230f, 30f);
            boxLabel.rectTransform.anchoredPosition = new Vector2(16f, 0f);
            boxLabel.characterSpacing = 5f;
            boxLabel.raycastTarget = false;

            // go back is the plain backing with its full label; skip is the confirm backing
            var back = MenuButtonView.Create(panel, "Go Back", UiArt.Embedded("button_blank"),
                1.25f, "GO BACK", Close, fullLabel: true);
            back.Rect.anchoredPosition = new Vector2(-125f, -112f);
            var go = MenuButtonView.Create(panel, "Skip", UiArt.Embedded("button_confirm"),
                1.1f, "SKIP", Skip);
            go.Rect.anchoredPosition = new Vector2(135f, -110f);
        }

        private void ToggleBox()
        {
            if (closing) return;
            dontAsk = !dontAsk;
        }

        private void Skip()
        {
            if (closing) return;
            closing = true;
            if (dontAsk)
            {
                // The setting is written only when skipping. Ticking the box and then going back
                // leaves config unchanged.
                ModConfig.ConfirmSkip.Value = false;
                Plugin.Log.LogInfo("Choices: skips won't ask again ([Choices] ConfirmSkip off).");
            }
            // onSkip runs after closing is set; the card fades itself out afterwards.
            onSkip();
        }

        internal void Close()
        {
            if (closing) return;
            closing = true;
            // onClosed fires right away, before the fade-out finishes.
            onClosed();
        }

        private void Update()
        {
            // u runs from 0 to 1 over the first 0.16 s after opening.
            float u = Mathf.Clamp01((Time.unscaledTime - openTime) / 0.16f);
            if (closing)
            {
                // The fade moves at 1/0.14 per second, so it takes 0.14 s from full alpha and less
                // from a partial one. The object is destroyed once alpha reaches zero.
                group.alpha = Mathf.MoveTowards(group.alpha, 0f, Time.unscaledDeltaTime / 0.14f);
                if (group.alpha <= 0f) Destroy(gameObject);
            }
            else group.alpha = Ease.OutQuad(u);
            // Scale keeps following u, so during a close it stays at 1 while only the alpha drops.
            panel.localScale = Vector3.one * Mathf.Lerp(0.94f, 1f, Ease.OutQuad(u));
            tick.color = dontAsk ? ChoiceScreen.Cream : Color.clear;
            // The label brightens on hover, and stays bright while the box is ticked.
            boxLabel.color = (boxHovered || dontAsk) ? ChoiceScreen.Cream : ChoiceScreen.Muted;
        }
    }

    /// <summary>
    /// Receives pointer events only when a raycast-target graphic sits on the same object.
    /// Delegates left null are skipped.
    /// </summary>
    internal class ClickArea : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler,
        UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        public Action OnClick;
        public Action<bool> OnHover;

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {
            // Clicks other than the left button are ignored.
            if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) OnClick?.Invoke();
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) => OnHover?.Invoke(true);
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) => OnHover?.Invoke(false);
    }
}
