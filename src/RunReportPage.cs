/*
 * Adds a report page to the game's end screen. Once the screen's stock buttons are active, a clone
 * of the NEXT button is created; clicking it rebuilds the report and shows or hides it over the
 * screen's paper. Build finds that paper by its size and position, copies its look and transform,
 * and gathers one card per active human player. It then lays out a header and footer, and
 * ShowScout fills the middle area for the card at index. Turn moves index from the arrow buttons
 * or from the keys that Update polls. ScoutPage fills the shared tips list, which Hover reads each
 * frame to place the details box. The static current lets other code ask whether the page's screen
 * is up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TMPro;

namespace PeakRoguelike
{
    // On the end screen a "RUN REPORT" button sits next to NEXT. It swaps the timeline
    // panel for one page per scout showing their level, relics, best items and climb stats.
    internal class RunReportPage : MonoBehaviour
    {
        /// <summary>
        /// The one live instance. Awake sets it, and OnDestroy clears it only if it still points
        /// here, so destroying an older instance cannot clear a newer one.
        /// </summary>
        static RunReportPage current;
        /// <summary>
        /// True only while an instance exists, is enabled, and its end screen is active in the
        /// hierarchy. It does not look at whether the report itself is showing.
        /// </summary>
        internal static bool Open => current != null && current.isActiveAndEnabled &&
                                  current.screen != null && current.screen.gameObject.activeInHierarchy;

        EndScreen screen;
        Button toggle;
        TMP_Text toggleLabel;
        RectTransform page;
        bool showing;
        Color ink = new Color(0.25f, 0.17f, 0.12f);
        TMP_FontAsset font;
        Material fontMat;
        RectTransform tipBox;
        TextMeshProUGUI tipText;
        /// <summary>
        /// Each entry pairs an icon's rect with its tooltip text. ScoutPage fills the list, Build
        /// and ShowScout clear it, and Hover checks the entries in order, so the first rect
        /// containing the mouse wins.
        /// </summary>
        readonly List<(RectTransform at, string kind, string title, string detail)> tips =
            new List<(RectTransform, string, string, string)>();
        /// <summary>
        /// Stays null for screen-space overlay canvases. The RectTransformUtility calls in Hover
        /// take null as the camera in that case.
        /// </summary>
        Camera cam;
        /// <summary>
        /// Scale factor applied to every size. It is the paper height divided by 730, so a
        /// 1095-tall paper gives 1.5 and the 46-unit title becomes 69.
        /// </summary>
        float Unit = 1f;
        List<(Character who, RunReport.Card card)> cards = new List<(Character who, RunReport.Card card)>();
        /// <summary>
        /// A value of -1 means no scout has been picked yet. The first Build picks the local
        /// player, and later rebuilds keep the current page.
        /// </summary>
        int index = -1;
        RectTransform scoutArea;
        TextMeshProUGUI counter;

        void Awake()
        {
            screen = GetComponent<EndScreen>();
            current = this;
        }

        void OnDestroy()
        {
            if (current == this) current = null;
        }

        void Update()
        {
            // The button is built lazily, on the first frame the stock buttons are visible. If
            // that throws, the component is disabled, so Update stops entirely: no retry, no hover
            // and no key paging.
            if (toggle == null && screen != null && screen.buttons != null && screen.buttons.activeInHierarchy)
            {
                try { BuildToggle(); }
                catch (Exception e) { Plugin.Log.LogWarning("Run report button failed: " + e.Message); enabled = false; }
            }
            if (showing)
            {
                Hover();
                var keys = Keyboard.current;
                // A/D and the left/right arrows page only while the report is showing.
                if (keys != null && (keys.leftArrowKey.wasPressedThisFrame || keys.aKey.wasPressedThisFrame)) Turn(-1);
                if (keys != null && (keys.rightArrowKey.wasPressedThisFrame || keys.dKey.wasPressedThisFrame)) Turn(1);
            }
        }

        // Shows the details of whichever icon the mouse is over, kept inside the page.
        void Hover()
        {
            // Nothing to do until Build has created the page and the details box.
            if (tipBox == null || tipText == null || page == null) return;
            var mouse = Mouse.current; if (mouse == null) return;
            var p = mouse.position.ReadValue();
            foreach (var (at, kind, title, detail) in tips)
            {
                // Hit-testing uses rect geometry rather than raycasts, which is why the icons can
                // have raycastTarget off.
                if (at == null || !RectTransformUtility.RectangleContainsScreenPoint(at, p, cam)) continue;
                tipText.text = Loc.T("<size=70%><alpha=#AA>" + kind.ToUpperInvariant() +
                                     "</size><alpha=#FF>\n<b>" + title + "</b>\n<size=85%>" + detail + "</size>");
                tipText.ForceMeshUpdate();
                // ForceMeshUpdate first makes preferredHeight reflect the new text. Only the
                // height changes; the width stays at 380 units from Build.
                tipBox.sizeDelta = new Vector2(tipBox.sizeDelta.x, tipText.preferredHeight + 24f * Unit);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(page, p, cam, out var local);
                var paper = page.rect;
                // Places the box 18 units right of and below the cursor, clamped so it stays on
                // the paper. Example: a paper spanning x -330..330, mouse at x 300, width 380
                // gives clamp(318, -330, -50) = -50, so the box's right edge meets the paper's
                // edge.
                var x = Mathf.Clamp(local.x + 18f * Unit, paper.xMin, paper.xMax - tipBox.sizeDelta.x);
                var y = Mathf.Clamp(local.y - 18f * Unit, paper.yMin + tipBox.sizeDelta.y, paper.yMax);
                // The box is anchored and pivoted at the root's top-left corner, so its position
                // is measured from xMin and yMax. That makes y zero or negative.
                tipBox.anchoredPosition = new Vector2(x - paper.xMin, y - paper.yMax);
                tipBox.gameObject.SetActive(true);
                return;
            }
            // Reached only when no icon is under the mouse.
            tipBox.gameObject.SetActive(false);
        }

        void BuildToggle()
        {
            var next = screen.nextButton;
            // Cloning NEXT under the same parent gives the new button the same art and size.
            var go = Instantiate(next.gameObject, next.transform.parent);
            go.name = "RunReportButton";
            // Removes the clone's LocalizedText components; SetLabel writes the label text itself.
            foreach (var loc in go.GetComponentsInChildren<LocalizedText>(true)) Destroy(loc);
            toggle = go.GetComponent<Button>();
            // A fresh event drops the click handlers serialized onto NEXT and copied by
            // Instantiate, so the clone runs only Flip.
            toggle.onClick = new Button.ButtonClickedEvent();
            toggle.onClick.AddListener(Flip);
            toggleLabel = go.GetComponentInChildren<TMP_Text>(true);
            SetLabel();
            // NEXT's column has a layout group that will position it - an offset would be undone
            // on the next rebuild, so in that case it just takes a sibling slot instead.
            var rt = (RectTransform)go.transform;
            if (next.transform.parent.GetComponent<LayoutGroup>() == null)
            {
                var r = (RectTransform)next.transform;
                // With no layout group, the clone is moved left by NEXT's scaled width plus a
                // 24-unit gap. A 200-wide button at scale 1 moves 224 units.
                rt.anchoredPosition = r.anchoredPosition - new Vector2(r.rect.width * r.localScale.x + 24f, 0f);
            }
            // Taking NEXT's sibling index pushes NEXT one slot later, so in a layout group the new
            // button comes before it.
            go.transform.SetSiblingIndex(next.transform.GetSiblingIndex());
            Plugin.Log.LogInfo("Run report: button added beside NEXT (" + Path(next.transform) + ").");
        }

        void SetLabel()
        {
            if (toggleLabel == null) return;
            // The label names what a click will switch to, not what is currently shown.
            toggleLabel.text = Loc.T(showing ? "TIMELINE" : "RUN REPORT");
            toggleLabel.enableAutoSizing = true;
            toggleLabel.fontSizeMin = 8f;
            // Keeps the prefab's size as the maximum, so autosizing can only shrink long
            // translations, down to 8.
            toggleLabel.fontSizeMax = Mathf.Max(toggleLabel.fontSizeMax, toggleLabel.fontSize);
        }

        void Flip()
        {
            // Every open rebuilds the page from scratch so the data is current; closing only hides
            // it. On an exception, showing is reset and the label follows.
            showing = !showing;
            try
            {
                if (showing)
                {
                    if (page != null) Destroy(page.gameObject);
                    page = Build();
                }
                if (page != null) page.gameObject.SetActive(showing);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Run report page failed: " + e.Message);
                showing = false;
            }
            SetLabel();
            // Clears the UI selection after the click.
            UIInputHandler.SetSelectedObject(null);
        }
        
        // The paper the stock page is written on - found by shape, not by hierarchy: the smallest
        // opaque image that holds both the timeline and the end time.
        UnityEngine.UI.Image FindPaper()
        {
            // Uses corner 0 (bottom-left) and corner 2 (top-right) as an axis-aligned world rect.
            Rect WorldRect(RectTransform rt)
            {
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
            }
            var liveArea = WorldRect(screen.timelinePanel);
            var tray = WorldRect(screen.endTime.rectTransform);
            UnityEngine.UI.Image best = null;
            var bestSize = float.MaxValue;
            foreach (var ui in screen.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                // Skips disabled, hidden, sprite-less and mostly transparent images, meaning alpha
                // below 0.9.
                if (!ui.enabled || !ui.gameObject.activeInHierarchy || ui.sprite == null || ui.color.a < 0.9f) continue;
                var r = WorldRect(ui.rectTransform);
                // A candidate must cover the whole timeline panel and the centre of the end time.
                // It must also be at least 1.5 times the timeline's height, which rules out tight
                // frames around the timeline alone.
                var contains = r.Contains(liveArea.min) && r.Contains(liveArea.max) && r.Contains(tray.center);
                if (!contains || r.height < liveArea.height * 1.5f) continue;
                var size = r.width * r.height;
                // The smallest qualifying area wins, so an outer full-screen backdrop loses to the
                // paper.
                if (size >= bestSize) continue;
                best = ui;
                bestSize = size;
            }
            // Returns null when nothing qualifies; Build then falls back to a plain sheet.
            return best;
        }

        // Only used when there is no paper to find, so the log shows what the screen holds instead.
        void LogLayout(Transform t, int depth, List<string> lines)
        {
            // The depth cap of 4 and the line cap keep the log bounded. The count check runs
            // before adding, so up to 81 lines can be logged.
            if (depth > 4 || lines.Count > 80) return;
            var ui = t.GetComponent<UnityEngine.UI.Image>();
            lines.Add(new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (off)") +
                      (ui != null ? $" [img {(ui.sprite != null ? ui.sprite.name : "none")} a{ui.color.a:0.0}]" : "") +
                      (t is RectTransform rt ? $" {rt.rect.size}" : ""));
            foreach (Transform c in t) LogLayout(c, depth + 1, lines);
        }

        // Built to sit exactly where the stock paper sits, so the buttons and banners the game
        // put on it stay on top.
        RectTransform Build()
        {
            // Text() reads these, so every label matches the stock end-time font, material and
            // colour.
            font = screen.endTime.font;
            fontMat = screen.endTime.fontSharedMaterial;
            ink = screen.endTime.color;
            var canvas = screen.GetComponentInParent<Canvas>()?.rootCanvas;
            cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // Old tips point at destroyed rects from the previous page.
            tips.Clear();
            var paper = FindPaper();
            RectTransform root;
            if (paper != null)
            {
                var rt = paper.rectTransform;
                Plugin.Log.LogInfo($"Run report: paper is {Path(rt)} ({rt.rect.size}).");
                // A sibling of the paper, moved to the front; the buttons and banners under the
                // same parent are then moved in front of it again.
                root = Ui.Rect(rt.parent, "RunReport");
                // Copying anchors, pivot, position, size, rotation and scale makes the root cover
                // the paper exactly.
                root.anchorMin = rt.anchorMin;
                root.anchorMax = rt.anchorMax;
                root.pivot = rt.pivot;
                root.anchoredPosition = rt.anchoredPosition;
                root.sizeDelta = rt.sizeDelta;
                root.localRotation = rt.localRotation;
                root.localScale = rt.localScale;
                // clones the paper's own image so its trim and shading are whatever the
                // game uses today - a hand-drawn scroll beside theirs can't look like that.
                var back = root.gameObject.AddComponent<UnityEngine.UI.Image>();
                back.sprite = paper.sprite;
                back.type = paper.type;
                back.color = paper.color;
                back.material = paper.material;
                back.pixelsPerUnitMultiplier = paper.pixelsPerUnitMultiplier;
                // The root goes to the front, and the loop below brings any container of buttons
                // or banners back in front of it. Containers that also hold the timeline or end
                // time are left behind, or they would cover the report.
                root.SetAsLastSibling();
                foreach (var keep in new[] { screen.buttons, screen.peakBanner, screen.peakNadirBanner,
                    screen.deadBanner, screen.yourFriendsWonBanner, screen.miniWinBanner })
                {
                    if (keep == null || !keep.transform.IsChildOf(rt.parent)) continue;
                    // The direct child of the paper's parent that holds this element; only that
                    // child can be reordered against the root.
                    var held = ChildOf(rt.parent, keep.transform);
                    if (held != null && !screen.timelinePanel.IsChildOf(held) && !screen.endTime.transform.IsChildOf(held))
                        held.SetAsLastSibling();
                }
                // Sizes throughout the page were chosen for a 730-tall paper.
                Unit = rt.rect.height / 730f;
            }
            else
            {
                // The hierarchy dump lets the log show why no paper matched.
                var lines = new List<string>(); LogLayout(screen.transform, 0, lines);
                Plugin.Log.LogInfo("Run report: no paper found - a plain sheet in the middle. Layout:\n" + string.Join("\n", lines));
                root = Ui.Rect(transform, "RunReport");
                root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
                // Fixed 660 by 730 sheet in the centre, matching Unit 1.
                root.sizeDelta = new Vector2(660f, 730f);
                var sheet = Ui.Image(root, "Sheet", UiArt.Glow(128, 96, 6, 18f),
                    new Color(0.93f, 0.91f, 0.86f, 1f));
                Ui.Stretch(sheet.rectTransform);
                Unit = 1f;
            }
            var u = Unit;
            var area = Ui.Rect(root, "Area");
            Ui.Stretch(area);
            // Inner margins: 52 left, 36 right, 70 bottom and 100 top, all scaled.
            area.offsetMin = new Vector2(52f * u, 70f * u);
            area.offsetMax = new Vector2(-36f * u, -100f * u);

            // One card per non-bot character whose network owner is active and known to
            // PlayerHandler, in AllCharacters order. The card itself may be null.
            cards = Character.AllCharacters.Where(c => c != null && !c.isBot && c.photonView != null &&
                c.photonView.IsOwnerActive && PlayerHandler.TryGetPlayer(c.photonView.OwnerActorNr, out _))
                .Select(c =>
                {
                    return (c, RunReport.Of(c.photonView.Owner));

                })
                .ToList();
            // First build only. FindIndex returns -1 when there is no local character, which Max
            // turns into 0.
            if (index < 0) index = Mathf.Max(0, cards.FindIndex(x => x.who.IsLocal));
            // Clamped because the card count can shrink between builds; an empty list gives 0.
            index = cards.Count == 0 ? 0 : Mathf.Clamp(index, 0, cards.Count - 1);
            // y grows downward as each Line is stacked below the previous one.
            var y = 0f;
            var title = Line(area, "RUN REPORT", 46f * u, ref y, 62f * u);
            title.characterSpacing = 4f;
            // How far the team got, how long it took, the ascent and the day.
            var furthest = cards.Where(x => x.card != null).Select(x => x.card)
                .OrderByDescending(x => x.Furthest).FirstOrDefault();
            var outcome = new List<string>();
            if (furthest != null && furthest.Place.Length > 0) outcome.Add("Reached " + furthest.Place);
            if (RunManager.Instance != null) outcome.Add(Clock(RunManager.Instance.TimeSinceRunStarted));
            if (Ascents.currentAscent > 0) outcome.Add($"Ascent {Ascents.currentAscent}");
            if (DayNightManager.instance != null) outcome.Add($"Day {DayNightManager.instance.dayCount}");
            // Parts are joined with a middle dot; if none apply, the line is empty.
            var sub = Line(area, string.Join("  ·  ", outcome), 22f * u, ref y, 34f * u);
            sub.alpha = 0.75f;
            y += 14f * u;
            scoutArea = Ui.Rect(area, "Scout");
            Ui.Stretch(scoutArea);
            // The scout area spans from below the header, at y, down to just above the 44-unit
            // footer.
            scoutArea.offsetMax = new Vector2(0f, -y);
            scoutArea.offsetMin = new Vector2(0f, 44f * u);
            var foot = Ui.Rect(area, "Pages");
            foot.anchorMin = new Vector2(0f, 0f);
            foot.anchorMax = new Vector2(1f, 0f);
            foot.pivot = new Vector2(0.5f, 0f);
            foot.sizeDelta = new Vector2(0f, 44f * u);
            counter = Text(foot, "", 22f * u, TMPro.TextAlignmentOptions.Center);
            Ui.Stretch(counter.rectTransform);
            counter.textWrappingMode = TextWrappingModes.NoWrap;
            // Arrows appear only when there is more than one card to page through.
            if (cards.Count > 1)
            {
                Arrow(foot, "<", -1, 0.22f, u);
                Arrow(foot, ">", 1, 0.78f, u);
            }
            // Anchored at the root's top-left corner; Hover positions it relative to that corner.
            tipBox = Ui.Rect(root, "Details");
            tipBox.anchorMin = new Vector2(0f, 1f);
            tipBox.anchorMax = new Vector2(0f, 1f);
            tipBox.pivot = new Vector2(0f, 1f);
            tipBox.sizeDelta = new Vector2(380f * u, 120f * u);
            var panel = ChoiceScreen.InkBrown;
            var tipBack = Ui.Image(tipBox, "Panel", UiArt.Glow(128, 96, 6, 18f),
                new Color(panel.r, panel.g, panel.b, 0.96f));
            Ui.Stretch(tipBack.rectTransform);
            tipText = Ui.Text(tipBox, "Text", "", UiArt.BodyFont, 22f * u, ChoiceScreen.Cream, TMPro.TextAlignmentOptions.TopLeft);
            Ui.Stretch(tipText.rectTransform);
            tipText.rectTransform.offsetMin = new Vector2(14f * u, 12f * u);
            tipText.rectTransform.offsetMax = new Vector2(-14f * u, -12f * u);
            tipText.textWrappingMode = TextWrappingModes.Normal;
            tipText.lineSpacing = -4f;
            tipBox.gameObject.SetActive(false);
            // Fills the scout area for the current index.
            ShowScout();
            return root;
        }

        void Arrow(RectTransform parent, string glyph, int step, float at, float u)
        {
            // An invisible hit area with the arrow glyph on top of it.
            var image = Ui.Image(parent, glyph == "<" ? "Prev" : "Next", null, new Color(1f, 1f, 1f, 0f));
            var rt = image.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(at, 0.5f);
            rt.sizeDelta = new Vector2(70f * u, 44f * u);
            var fleche = Text(rt, glyph, 40f * u, TMPro.TextAlignmentOptions.Center);
            // Rich text is off so the "<" glyph is not read as the start of a tag.
            fleche.richText = false;
            Ui.Stretch(fleche.rectTransform);
            fleche.textWrappingMode = TextWrappingModes.NoWrap;
            var button = image.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => { Turn(step); });
        }

        void Turn(int step)
        {
            if (cards.Count < 2) return;
            // Wraps around. Adding Count keeps the left side non-negative, since C# % keeps the
            // sign: index 0, step -1, three cards gives (0 - 1 + 3) % 3 = 2.
            index = (index + step + cards.Count) % cards.Count;
            try { ShowScout(); }
            catch (Exception e) { Plugin.Log.LogWarning("Run report page turn failed: " + e.Message); }
            UIInputHandler.SetSelectedObject(null);
        }

        // One scout at a time - each relic gets its own icon, because squeezing every loadout
        // into one paragraph just repeats the same long names and leaves the rest of the panel empty.
        void ShowScout()
        {
            if (scoutArea == null) return;
            // Destroy is deferred to the end of the frame, so the old icons still exist this
            // frame, but they are out of tips.
            for (var i = scoutArea.childCount - 1; i >= 0; i--) Destroy(scoutArea.GetChild(i).gameObject);
            tips.Clear();
            if (tipBox != null) tipBox.gameObject.SetActive(false);
            if (counter != null)
                counter.text = cards.Count > 1 ? Loc.T($"Scout {index + 1} of {cards.Count}") : "";
            if (cards.Count == 0) return;
            var (who, card) = cards[index];
            if (who == null) return;
            ScoutPage(scoutArea, who, card, Unit);
        }

        void ScoutPage(RectTransform box, Character c, RunReport.Card card, float u)
        {
            // The strip uses the player's colour at 30% alpha so the text stays readable.
            var colour = c.refs.customization.PlayerColor;
            // A coloured ribbon with the name and level - the icons underneath carry the rarity colours.
            var strip = Ui.Image(box, "Strip", null, new Color(colour.r, colour.g, colour.b, 0.30f));
            Top(strip.rectTransform, 0f, 50f * u);
            var who = Text(strip.rectTransform, c.characterName, 32f * u, TMPro.TextAlignmentOptions.Left,
                c.IsLocal ? FontStyles.Underline : FontStyles.Normal);
            Ui.Stretch(who.rectTransform);
            who.rectTransform.offsetMin = new Vector2(12f * u, 0f);
            who.textWrappingMode = TextWrappingModes.NoWrap;
            // A null card shows NO MOD in the strip, and the rest of the page stays empty.
            var lvl = Text(strip.rectTransform, card == null ? "NO MOD" : $"LEVEL {card.Level}",
                26f * u, TMPro.TextAlignmentOptions.Right);
            Ui.Stretch(lvl.rectTransform);
            lvl.rectTransform.offsetMax = new Vector2(-12f * u, 0f);
            lvl.textWrappingMode = TextWrappingModes.NoWrap;
            if (card == null) return;
            var art = new List<(Texture tex, Color tint, string label, string kind, string title, string detail)>();
            // Relics whose amulet has no icon are skipped. Cursed copies get a purple tint and
            // their kind line says so.
            foreach (var (g, t, ghost) in card.Relics)
            {
                var tex = Items.Icon(Relics.Amulet(g));
                if (tex == null) continue;
                var def = Relics.Get(g, t);
                art.Add((tex, ghost ? new Color(0.55f, 0.4f, 0.6f) : Color.white, def.Name,
                    ghost ? "Cursed copy · " + Relics.GemName(g) : Relics.GemName(g),
                    def.Name, def.Desc + "\nFires on: " + RelicTriggerNames.Label(t)));
            }
            // The vanilla starting relic comes after the gems.
            if (card.Curio != Curio.None)
            {
                // The starting relic is added only when its item has an icon.
                var tex = Items.Icon(CurioRelics.ItemOf(card.Curio));
                if (tex != null) art.Add((tex, Color.white, CurioRelics.Name(card.Curio),
                    "Starting relic", CurioRelics.Name(card.Curio), CurioRelics.Desc(card.Curio)));
            }
            foreach (var id in card.Badges)
            {
                var tex = Badges.Icon(id);
                if (tex == null) continue;
                var def = Badges.Get(id);
                art.Add((tex, Color.white, def.Name, "Badge relic", def.Name, def.Desc));
            }
            // At most two rows of icons, each with its name underneath.
            float glyph = 62f * u, cell = 82f * u, tag = 28f * u, gap = 8f * u;
            // rowGap leaves room below the 50-unit strip. Each icon row takes glyph, name tag and
            // gap: 98 units at Unit 1.
            float rowGap = 60f * u;
            var pitch = glyph + tag + gap;
            var width = box.rect.width > 1 ? box.rect.width : 570f * u;
            // Example at Unit 1 with a 570-wide box: floor(570 / 82) = 6 columns, so at most 12
            // icons are shown and the rest are dropped.
            var columns = Mathf.Max(1, Mathf.FloorToInt(width / cell));
            var shown = art.Take(columns * 2).ToList();
            for (var i = 0; i < shown.Count; i++)
            {
                var (tex, tint, label, kind, title, detail) = shown[i];
                var holder = Ui.Rect(box, "Icon");
                holder.anchorMin = holder.anchorMax = holder.pivot = new Vector2(0f, 1f);
                holder.sizeDelta = new Vector2(cell, pitch);
                // Example: icon 7 with 6 columns lands at x = 1 × 82 = 82 and y = -(60 + 1 × 98) =
                // -158.
                holder.anchoredPosition = new Vector2(i % columns * cell, -(rowGap + i / columns * pitch));
                var picture = new GameObject("Picture", typeof(RectTransform)).AddComponent<RawImage>();
                picture.rectTransform.SetParent(holder, false);
                picture.rectTransform.anchorMin = picture.rectTransform.anchorMax = picture.rectTransform.pivot =
                    new Vector2(0.5f, 1f);
                picture.rectTransform.sizeDelta = new Vector2(glyph, glyph);
                picture.texture = tex;
                picture.color = tint;
                // Not a raycast target; Hover finds the icon by its rect instead.
                picture.raycastTarget = false;
                var name = Text(holder, label.ToUpperInvariant(), 12f * u, TMPro.TextAlignmentOptions.Center);
                var nameRect = name.rectTransform;
                nameRect.anchorMin = nameRect.anchorMax = nameRect.pivot = new Vector2(0.5f, 1f);
                nameRect.sizeDelta = new Vector2(cell - 4f * u, tag);
                nameRect.anchoredPosition = new Vector2(0f, -(glyph + 2f * u));
                name.textWrappingMode = TextWrappingModes.Normal;
                name.enableAutoSizing = true;
                name.fontSizeMin = 7f * u;
                name.fontSizeMax = 12f * u;
                // The tip is tied to the picture only, so hovering the name underneath shows
                // nothing.
                tips.Add((picture.rectTransform, kind, title, detail));
            }
            // Rounds up: 7 icons in 6 columns make 2 rows.
            var iconRows = shown.Count == 0 ? 0 : (shown.Count + columns - 1) / columns;
            // Two rows at Unit 1 put the text columns at 60 + 196 + 10 = 266 units from the top.
            var afterIcons = rowGap + iconRows * pitch + 10f * u;
            var items = new List<string> { "BEST ITEMS" };
            // Shows a dimmed "none" when there are no items, so the heading is not left alone.
            if (card.Items.Count == 0) items.Add("<alpha=#99>none");
            items.AddRange(card.Items.Select(i => $"{i.name}  <alpha=#99>Lv {i.level}<alpha=#FF>"));
            if (card.Fusions.Count > 0) { items.Add(""); items.Add("FUSED"); items.AddRange(card.Fusions); }
            var climb = new List<string>
            {
                "THE CLIMB",
                $"Crates opened  {card.Crates}",
                $"Items used  {card.Used}",
                $"Relic fires  {card.Fires}",
                $"Moons survived  {card.Moons}" + (card.TopTier > 0 ? $"  <alpha=#99>tier {card.TopTier}" : ""),
                $"Peak glass  {card.Glass}%"
            };
            // Before layout the rect can still be zero-sized, so 200 units is used instead of a
            // negative height.
            var height = box.rect.height > 1 ? box.rect.height - afterIcons : 200f * u;
            // Items take the left 55% and climb stats the right 43%, with a small gap between
            // them.
            Column(box, string.Join("\n", items), 0f, 0.55f, afterIcons, height, u);
            Column(box, string.Join("\n", climb), 0.57f, 1f, afterIcons, height, u);
        }

        void Column(RectTransform box, string text, float from, float to, float top, float height, float u)
        {
            var txt = Text(box, text, 21f * u, TMPro.TextAlignmentOptions.TopLeft);
            var rt = txt.rectTransform;
            rt.anchorMin = new Vector2(from, 1f);
            rt.anchorMax = new Vector2(to, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(0f, height);
            // The anchors set the width, and the column is nudged 4 units right of its left
            // anchor.
            rt.anchoredPosition = new Vector2(4f * u, -top);
            // Autosizing shrinks long lists from 21 down to 11 units to fit the height.
            txt.enableAutoSizing = true;
            txt.fontSizeMin = 11f * u;
            txt.fontSizeMax = 21f * u;
            txt.lineSpacing = 4f;
        }

        static string Clock(float seconds)
        {
            // Hours are not padded; minutes and seconds are. 3725 seconds gives 1:02:05.
            var s = Mathf.FloorToInt(seconds);
            return $"{s / 3600}:{s % 3600 / 60:00}:{s % 60:00}";
        }

        // A centred line below the previous one; moves y down by its height.
        TextMeshProUGUI Line(RectTransform parent, string text, float size, ref float y, float height,
            FontStyles style = FontStyles.Normal)
        {
            // Single line only; long text overflows sideways instead of pushing the lines below.
            var line = Text(parent, text, size, TMPro.TextAlignmentOptions.Center, style);
            line.textWrappingMode = TextWrappingModes.NoWrap;
            Top(line.rectTransform, y, height);
            y += height;
            return line;
        }

        TextMeshProUGUI Text(Transform parent, string text, float size,
            TMPro.TextAlignmentOptions align, FontStyles style = FontStyles.Normal)
        {
            // Every label goes through Loc.T and is not a raycast target.
            var tmp = Ui.Rect(parent, "Text").gameObject.AddComponent<TextMeshProUGUI>();
            // use the stock end-time text's font and material
            if (font != null) tmp.font = font;
            if (fontMat != null) tmp.fontSharedMaterial = fontMat;
            tmp.text = Loc.T(text);
            tmp.fontSize = size;
            tmp.color = ink;
            tmp.alignment = align;
            tmp.fontStyle = style;
            tmp.raycastTarget = false;
            tmp.richText = true;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            tmp.overflowMode = TMPro.TextOverflowModes.Overflow;
            return tmp;
        }

        // The direct child of parent that holds t, or null when t is not under parent.
        static Transform ChildOf(Transform parent, Transform t)
        {
            while (t != null && t.parent != parent) t = t.parent;
            // Also returns t itself when it is already a direct child. Walking past the root gives
            // null.
            return t;
        }

        static string Path(Transform t)
        {
            var names = new List<string>();
            // Builds a root-first, slash-separated name path for the log.
            for (Transform c = t; c != null; c = c.parent) names.Add(c.name);
            names.Reverse();
            return string.Join("/", names);
        }

        static void Top(RectTransform rt, float top, float height)
        {
            // Stretches across the parent's width with a fixed height, placed top units down from
            // its top edge.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(0f, height);
            rt.anchoredPosition = new Vector2(0f, -top);
        }
    }
}
