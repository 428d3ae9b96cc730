/*
 * Shows a modal choice screen on its own overlay canvas. Show marks each card and builds the
 * single instance, and it refuses while another screen is open or when there are no cards. Number
 * keys or card clicks feed Select, which enables confirm. Confirm, Extra, Skip and Back each set a
 * flag and start a short fade, after which Finish destroys the screen and runs at most one
 * callback chosen by those flags. Update also cancels the screen when the local character is
 * missing, dead or passed out, or when StillValid fails. Nested Harmony patches keep the cursor
 * free, block game input and route Escape to Back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace PeakRoguelike
{
    // A small, self-contained menu screen: a headline, a row of cards, and
    // confirm/back buttons. Callers hand it a ScreenSpec.
    public class ChoiceScreen : MonoBehaviour
    {
        /// <summary>
        /// This is the only open screen. It is set in Show, cleared in Finish and OnDestroy, and
        /// read by IsOpen.
        /// </summary>
        private static ChoiceScreen instance;

        public static bool IsOpen => instance != null;

        internal static readonly Color Cream = new Color32(251, 235, 196, 255);
        internal static readonly Color InkBrown = new Color32(36, 16, 12, 255);
        internal static readonly Color Muted = new Color32(217, 201, 163, 255);

        internal static readonly Color FusionGlow = new Color32(201, 156, 255, 255);
        internal static readonly Color LevelGold = new Color32(255, 216, 106, 255);
        internal static readonly Color TradeSilver = new Color32(216, 222, 232, 255);

        internal static readonly Color EvolveWhite = new Color32(255, 252, 240, 255);

        private ScreenSpec spec;
        private readonly List<CardView> cards = new List<CardView>();
        private CardView selected;
        private CanvasGroup rootGroup;
        private MenuButtonView confirmButton;
        private float openTime;
        /// <summary>
        /// Once closing is set, every input path returns early and Update only runs the fade-out.
        /// </summary>
        private bool closing;
        private float closeTime;
        /// <summary>
        /// These flags record how the screen closed, and Finish checks them in the order confirm,
        /// extra, skip, cancelled, back.
        /// </summary>
        private bool claimOnClose;
        private bool cancelled;
        private bool extraOnClose;
        private bool skipOnClose;
        /// <summary>
        /// While the skip warning is open, key handling pauses and Back closes only the warning.
        /// </summary>
        private SkipConfirm confirmSkip;

        // A radial gradient that lets the middle show through and darkens the rim,
        // overlaid on the backdrop so the cards read as the focus. Generated once.
        private static Sprite invertedRadial;

        internal static Color ThemeGlow(PerkTheme t)
        {
            switch (t)
            {
                case PerkTheme.Climber:
                    return new Color32(242, 210, 138, 255);
                case PerkTheme.Mountaineer:
                    return new Color32(150, 230, 255, 255);
                default:
                    // Any theme other than Climber and Mountaineer gets the orange glow.
                    return new Color32(255, 179, 107, 255);
            }
        }

        public static bool Show(ScreenSpec spec)
        {
            // A second screen is refused rather than stacked. An empty card list is also refused,
            // and false tells the caller nothing opened.
            if (instance != null || spec.Cards.Count == 0) return false;

            // Mark every card once, before it is drawn.
            foreach (CardSpec card in spec.Cards)
            {
                // Each mark has its own try, so one failing neither stops the other nor stops the
                // screen from opening.
                try { SunMarks.MarkCard(card); }
                catch (Exception e) { Plugin.Log.LogWarning("Sun card mark: " + e.Message); }
                try { Badges.MarkCard(card); }
                catch (Exception e) { Plugin.Log.LogWarning("Badge card mark: " + e.Message); }
            }

            GameObject go = new GameObject("PEAK Roguelike - " + spec.Title);
            // instance is set before Build, so IsOpen is already true while the screen is being
            // built.
            instance = go.AddComponent<ChoiceScreen>();
            instance.Build(spec);
            return true;
        }

        private void OnDestroy()
        {
            // The check keeps a newer screen registered. Finish clears instance before Destroy
            // takes effect, so a callback may have opened another screen by the time this runs.
            if (instance == this) instance = null;
        }

        private void Build(ScreenSpec s)
        {
            spec = s;
            openTime = Time.unscaledTime;
            EnsureEventSystem();

            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 900 draws this canvas above canvases with a lower sorting order.
            canvas.sortingOrder = 900;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();
            rootGroup = gameObject.AddComponent<CanvasGroup>();
            // The screen starts invisible, and Update fades it in over 0.18 s.
            rootGroup.alpha = 0f;

            RectTransform root = (RectTransform)transform;
            Image backdrop = Ui.Image(root, "Backdrop", null, new Color(0.03f, 0.04f, 0.06f, 0.62f));
            Ui.Stretch(backdrop.rectTransform);
            // The backdrop takes raycasts, so clicks can't reach anything behind the screen.
            backdrop.raycastTarget = true;
            // Darker at the rim so the cards are what the eye goes to.
            Image vignette = Ui.Image(root, "Vignette", InvertedRadial(), new Color(0f, 0f, 0f, 0.75f));
            Ui.Stretch(vignette.rectTransform);
            vignette.raycastTarget = false;

            BuildHeader(root);

            RectTransform area = Ui.Rect(root, "Cards");
            area.anchorMin = area.anchorMax = new Vector2(0.5f, 0.5f);
            area.anchoredPosition = new Vector2(0f, 10f);
            int count = s.Cards.Count;
            // A row never crowds past five; past that the choices wrap onto a
            // further row, and the whole area shrinks to fit the screen.
            const float step = 430f;
            const float rowStep = 560f;
            int rowsCount = Mathf.Max(1, Mathf.CeilToInt(count / 5f));
            float widestRow = Mathf.Min(count, 5) * step;
            // For example, 7 cards make 2 rows. The widest row is 5 × 430 = 2150, so the width
            // scale is 1760/2150 ≈ 0.82. The height check gives 720/(2 × 560) ≈ 0.64, so 0.64
            // wins. With 3 cards the scale stays at 1.
            float scale = Mathf.Min(1f, 1760f / widestRow);
            if (rowsCount > 1)
                scale = Mathf.Min(scale, 720f / (rowsCount * rowStep));
            area.localScale = Vector3.one * scale;
            for (int i = 0; i < count; i++)
            {
                int row = i / 5;
                int inRow = Mathf.Min(5, count - row * 5);
                CardView view = CardView.Create(area, s.Cards[i], i, this);
                // Columns are centred on the row. With 3 cards in a row, x is -430, 0 and 430.
                // With 2 rows, row 0 sits at y = 280 and row 1 at y = -280.
                view.Home = new Vector2(((i % 5) - (inRow - 1) / 2f) * step,
                    ((rowsCount - 1) / 2f - row) * rowStep);
                cards.Add(view);
            }

            BuildButtons(root, count);
            // A lone card is preselected. Select never toggles off a card when it is the only one.
            if (count == 1) Select(cards[0]);
        }

        private void BuildHeader(RectTransform root)
        {
            RectTransform header = Ui.Rect(root, "Header");
            header.anchorMin = header.anchorMax = new Vector2(0.5f, 1f);
            header.anchoredPosition = new Vector2(0f, -95f);
            header.sizeDelta = new Vector2(1200f, 150f);

            // A null TitleColor falls back to Cream.
            TextMeshProUGUI title = Ui.Text(header, "Title", spec.Title, UiArt.TitleFont, 66f, spec.TitleColor ?? Cream, TextAlignmentOptions.Center);
            title.rectTransform.anchoredPosition = new Vector2(0f, 18f);
            title.rectTransform.sizeDelta = new Vector2(1400f, 80f);
            title.characterSpacing = 4f;
            if (!string.IsNullOrEmpty(spec.Warning))
            {
                TextMeshProUGUI warning = Ui.Text(header, "Warning", spec.Warning, Hud.PromptFont ?? UiArt.BodyFont, 30f, BloodMoon.Blood, TextAlignmentOptions.Center);
                warning.rectTransform.anchoredPosition = new Vector2(0f, -84f);
                warning.rectTransform.sizeDelta = new Vector2(1200f, 40f);
                warning.characterSpacing = 3f;
                warning.gameObject.AddComponent<Flicker>();
            }
            if (string.IsNullOrEmpty(spec.Subtitle)) return;

            TextMeshProUGUI sub = Ui.Text(header, "Subtitle", spec.Subtitle.ToUpperInvariant(),
                UiArt.BodyFont, 22f, Muted, TextAlignmentOptions.Center);
            sub.rectTransform.anchoredPosition = new Vector2(0f, -38f);
            sub.rectTransform.sizeDelta = new Vector2(900f, 32f);
            sub.characterSpacing = 12f;
            sub.alpha = 0.85f;

            // A rule fading to either side of the subtitle's own width, with a small
            // diamond at the inner end of each.
            float half = Mathf.Max(120f, sub.GetPreferredValues().x / 2f + 26f);
            foreach (int side in new[] { -1, 1 })
            {
                Image rule = Ui.Image(header, "Rule", UiArt.FadeLine(),
                    new Color(Muted.r, Muted.g, Muted.b, 0.55f));
                rule.rectTransform.sizeDelta = new Vector2(220f, 3f);
                rule.rectTransform.anchoredPosition = new Vector2(side * (half + 110f), -38f);
                rule.raycastTarget = false;
                Image gem = Ui.Image(header, "Gem", null, new Color(Muted.r, Muted.g, Muted.b, 0.8f));
                gem.rectTransform.sizeDelta = new Vector2(9f, 9f);
                gem.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                gem.rectTransform.anchoredPosition = new Vector2(side * half, -38f);
                gem.raycastTarget = false;
            }
        }

        private void BuildButtons(RectTransform root, int cardCount)
        {
            RectTransform row = Ui.Rect(root, "Buttons");
            row.anchorMin = row.anchorMax = new Vector2(0.5f, 0f);
            row.anchoredPosition = new Vector2(0f, 112f);

            bool hasExtra = !string.IsNullOrEmpty(spec.Extra);
            // Skip or save-for-later uses the ring-button layout. Otherwise a plain back button is
            // used, and in both layouts the positions shift left to make room for an Extra button.
            if (spec.OnSkip != null || spec.SaveForLater)
            {
                // Skip and save-for-later share a blank ring with their word written on it.
                Sprite blank = UiArt.Embedded("button_blank");
                if (spec.OnSkip != null)
                {
                    MenuButtonView skip = MenuButtonView.Create(row, "Skip", blank, 1.35f, "SKIP", AskSkip, true);
                    skip.Rect.anchoredPosition = new Vector2(hasExtra ? -400f : -256f, 0f);
                }
                MenuButtonView back = MenuButtonView.Create(row, "Save", blank, 1.35f, "SAVE FOR LATER", Back, true);
                back.Rect.anchoredPosition = new Vector2(spec.OnSkip != null ? (hasExtra ? -175f : -31f) : (hasExtra ? -255f : -128f), 0f);

                confirmButton = MenuButtonView.Create(row, "Confirm", UiArt.Embedded("button_confirm"), 1.35f, spec.Confirm, Confirm);
                confirmButton.Rect.anchoredPosition = new Vector2(spec.OnSkip != null ? (hasExtra ? 80f : 224f) : (hasExtra ? 0f : 128f), 0f);
                // Confirm stays disabled until Select picks a card on a screen that isn't Locked.
                confirmButton.Interactable = false;

                if (hasExtra)
                {
                    MenuButtonView junk = MenuButtonView.Create(row, "Extra", UiArt.Embedded("button_confirm"), 1.35f, spec.Extra, Extra);
                    junk.Rect.anchoredPosition = new Vector2(355f, 0f);
                }
                // This layout returns here, so the key hint line below is built only for the
                // back-and-confirm layout.
                return;
            }
            else
            {
                MenuButtonView back = MenuButtonView.Create(row, "Back", UiArt.Embedded("button_back"), 1.35f, null, Back);
                back.Rect.anchoredPosition = new Vector2(hasExtra ? -340f : -190f, 0f);
                confirmButton = MenuButtonView.Create(row, "Confirm", UiArt.Embedded("button_confirm"), 1.35f, spec.Confirm, Confirm);
                confirmButton.Rect.anchoredPosition = new Vector2(hasExtra ? 0f : 150f, 0f);
                confirmButton.Interactable = false;

                if (hasExtra)
                {
                    MenuButtonView junk = MenuButtonView.Create(row, "Extra", UiArt.Embedded("button_confirm"), 1.35f, spec.Extra, Extra);
                    junk.Rect.anchoredPosition = new Vector2(300f, 0f);
                }
            }

            // The key label is "1" for one card, "1-N" for two to nine, and "1-0" for ten or more.
            string slotKeys = cardCount >= 10 ? "1-0" : cardCount > 1 ? string.Format("1-{0}", cardCount) : "1";
            TextMeshProUGUI hints = Ui.Text(root, "Hint",
                "<color=#FBEBC4>" + slotKeys + "</color>  Select        <color=#FBEBC4>ENTER</color>  " + Title(spec.Confirm) + (hasExtra ? "        <color=#FBEBC4>R</color>  " + Title(hasExtra ? spec.Extra : "") : "") + "        <color=#FBEBC4>ESC</color>  " + spec.BackHint,
                UiArt.BodyFont, 17f, Muted, TextAlignmentOptions.Center);
            hints.rectTransform.anchorMin = hints.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            hints.rectTransform.anchoredPosition = new Vector2(0f, 40f);
            hints.rectTransform.sizeDelta = new Vector2(900f, 28f);
            hints.alpha = 0.6f;
            hints.characterSpacing = 2f;
        }

        private static string Title(string s)
        {
            // Title-cases a word, so "CLAIM" becomes "Claim". An empty string stays empty.
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }

        private static Sprite InvertedRadial()
        {
            // Unity's bool check also treats a destroyed sprite as missing, so it would be built
            // again.
            if (invertedRadial) return invertedRadial;
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - size / 2f;
                    float dy = y + 0.5f - size / 2f;
                    // r is 0 at the centre, 1 at the middle of each edge and about 1.41 at the
                    // corners.
                    float r = new Vector2(dx, dy).magnitude / (size / 2f);
                    // Transparent inside the inner radius, darkening to the corners.
                    float a = Mathf.Clamp01((r - 0.45f) / 0.75f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            invertedRadial = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            return invertedRadial;
        }

        private static void EnsureEventSystem()
        {
            // An EventSystem is created only when none exists, with the Input System UI module so
            // clicks reach the cards.
            if (EventSystem.current != null) return;
            GameObject es = new GameObject("EventSystem (PEAK Roguelike)");
            es.AddComponent<EventSystem>();
            es.AddComponent<InputSystemUIInputModule>();
        }

        internal void Select(CardView card)
        {
            if (closing) return;
            if (card.Spec.Withered) return;
            // Withered cards can't be picked. Clicking the selected card again deselects it,
            // unless it is the only card.
            selected = (selected == card && cards.Count > 1) ? null : card;
            foreach (CardView c in cards) c.SetSelected(c == selected, selected != null);
            // A Locked screen still allows selecting but never confirming.
            confirmButton.Interactable = selected != null && !spec.Locked;
        }

        internal void Confirm()
        {
            if (closing || selected == null || spec.Locked) return;
            claimOnClose = true;
            BeginClose();
        }

        internal void Extra()
        {
            if (closing || string.IsNullOrEmpty(spec.Extra)) return;
            extraOnClose = true;
            BeginClose();
        }

        internal void Back()
        {
            if (closing) return;
            // Escape on a skip warning sets it aside and shows the choice again,
            // rather than walking away from the whole screen.
            if (confirmSkip != null && !cancelled) { confirmSkip.Close(); return; }
            BeginClose();
        }

        private void AskSkip()
        {
            if (closing || spec.OnSkip == null || confirmSkip != null) return;
            // A free skip, or the confirm setting turned off, skips without asking.
            if (spec.SkipFree || !ModConfig.ConfirmSkip.Value) { Skip(); return; }
            // The warning names the offer's own skip name when there is one,
            // else the subtitle, else the title.
            string what = !string.IsNullOrEmpty(spec.SkipName) ? spec.SkipName
                : !string.IsNullOrEmpty(spec.Subtitle) ? spec.Subtitle : spec.Title;
            // The close callback clears confirmSkip, so skipping can be asked again.
            confirmSkip = SkipConfirm.Open((RectTransform)transform, what, Skip,
                () => confirmSkip = null);
        }

        private void Skip()
        {
            if (closing) return;
            skipOnClose = true;
            BeginClose();
        }

        private void BeginClose()
        {
            closing = true;
            closeTime = Time.unscaledTime;
            // Only the selected card plays its claimed exit, and only on confirm.
            foreach (CardView c in cards) c.BeginExit(c == selected && claimOnClose);
            // Clearing the UI selection stops a focused button from taking further submits during
            // the fade.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            if (closing)
            {
                // The screen fades out over 0.32 s with an ease-in, then Finish runs once the fade
                // is complete.
                float t = Mathf.Clamp01((now - closeTime) / 0.32f);
                rootGroup.alpha = 1f - Ease.InQuad(t);
                if (t >= 1f) Finish();
                return;
            }

            rootGroup.alpha = Mathf.Clamp01((now - openTime) / 0.18f);

            // Close if the local character is gone, dead or passed out, or the
            // thing that opened this screen no longer holds.
            Character c = Character.localCharacter;
            bool stillPlaying = c != null && !c.data.dead && !c.data.passedOut;
            // A StillValid that throws counts as no longer valid.
            try { stillPlaying &= spec.StillValid == null || spec.StillValid(); }
            catch { stillPlaying = false; }
            if (!stillPlaying)
            {
                cancelled = true;
                // cancelled is set first, so Back closes past any skip warning and Finish runs
                // OnCancelled.
                Back();
                return;
            }

            Keyboard kb = Keyboard.current;
            // Keys are ignored while the skip warning is open.
            if (kb == null || confirmSkip != null) return;
            // Number keys on the top row and the numpad both pick a card; the
            // first nine use 1-9 and the tenth slot uses 0.
            for (int i = 0; i < cards.Count && i < 10; i++)
            {
                // Key.Digit1 + i steps through consecutive digit keys. For example, i = 2 is the 3
                // key, and the tenth card, i = 9, is 0.
                bool pressed = i < 9
                    ? kb[Key.Digit1 + i].wasPressedThisFrame || kb[Key.Numpad1 + i].wasPressedThisFrame
                    : kb[Key.Digit0].wasPressedThisFrame || kb[Key.Numpad0].wasPressedThisFrame;
                // The key selects only a card that isn't already selected, so pressing its number
                // again never deselects it.
                if (pressed && selected != cards[i]) Select(cards[i]);
            }
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) Confirm();
            // Backspace acts as Back here. Escape reaches Back through the UpdatePaused patch
            // instead.
            if (kb.backspaceKey.wasPressedThisFrame) Back();
            if (kb.rKey.wasPressedThisFrame) Extra();
        }

        private void Finish()
        {
            // The index is read before the cards are destroyed. It is -1 unless the screen closed
            // by confirming.
            int chosen = claimOnClose && selected != null ? cards.IndexOf(selected) : -1;
            // instance is cleared before any callback runs, so a callback can open a new screen
            // through Show.
            instance = null;
            Destroy(gameObject);
            try
            {
                if (chosen >= 0) spec.OnConfirm?.Invoke(chosen);
                else if (extraOnClose && spec.OnExtra != null) spec.OnExtra();
                else if (skipOnClose && spec.OnSkip != null) spec.OnSkip();
                else if (cancelled && spec.OnCancelled != null) spec.OnCancelled();
                else if (spec.OnBack != null) spec.OnBack();
            }
            catch (Exception e)
            {
                // A failing callback is only logged, because the screen is already gone.
                Plugin.Log.LogError($"Choice callback failed: {e}");
            }
        }

        [HarmonyPatch]
        private static class GuiPatches
        {
            // Runs after the vanilla pass sets the window state, so ours wins.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
            private static void BlockInput(GUIManager __instance)
            {
                // Other panels count too, so any of them keeps input blocked.
                if (!IsOpen && !DevPanel.Interactive && !BugReports.Typing && !ModlessPopup.IsOpen) return;
                // Keep the cursor free and the game's input blocked while any of
                // our panels is open.
                __instance.windowShowingCursor = true;
                __instance.windowBlockingInput = true;
            }

            // This one consumes ESC itself: the vanilla pass would open its own
            // pause screen underneath ours.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(GUIManager), "UpdatePaused")]
            private static bool EscapeCloses()
            {
                Character c = Character.localCharacter;

                // Modless info cards take priority over our choice screen, since they
                // can be open alongside it.
                if (ModlessPopup.IsOpen)
                {
                    // Escape closes the info popup first, and the pause flag is cleared so nothing
                    // else reacts to it.
                    if (c != null && c.input.pauseWasPressed)
                    {
                        c.input.pauseWasPressed = false;
                        ModlessPopup.Close();
                    }
                    // Returning false skips the vanilla pause handling for this frame.
                    return false;
                }

                if (!IsOpen)
                {
                    // With nothing of ours open, the vanilla pause handling runs, except while a
                    // bug report is being typed, when Escape is swallowed.
                    if (!BugReports.Typing) return true;
                    if (c != null) c.input.pauseWasPressed = false;
                    return false;
                }
                if (c != null && c.input.pauseWasPressed)
                {
                    c.input.pauseWasPressed = false;
                    instance.Back();
                }
                return false;
            }
        }
    }
}
