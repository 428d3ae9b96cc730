/*
 * Builds one card of the choice screen from a CardSpec and animates it each frame. Create adds a
 * CanvasGroup and picks the glow colour, then builds the frame, the style's own layout (perk,
 * relic or fusion), the number key and the sparkles, in that order. The layout helpers convert
 * coordinates measured in sprite or layout pixels (y down from the top-left) into card-local
 * positions (from the centre, y up). Graphics that should darken are recorded in a shared list
 * with their build-time colours. Update eases scale, lift, glow and dim toward targets set by
 * pointer events, by the owner's SetSelected, and by BeginExit.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PeakRoguelike
{
    // One card of the choice screen: builds its art and text for the card style, then animates
    // entrance, hover, selection, dimming and the exit (claimed or discarded).
    public class CardView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Set once by Create and read every frame by Update for Withered, Shines and ShineColor.
        /// </summary>
        public CardSpec Spec;
        /// <summary>
        /// Update rebuilds anchoredPosition from Home every frame, so moving the card means
        /// changing Home, not the RectTransform.
        /// </summary>
        public Vector2 Home;          // resting position
        public RectTransform Rect;

        /// <summary>
        /// Each graphic is paired with its colour at build time, and Update recomputes the colour
        /// from that base every frame, so dimming never compounds; labels from AddText are never
        /// added and keep their colour.
        /// </summary>
        readonly List<(Graphic graphic, Color color)> dimmable = new List<(Graphic, Color)>();

        /// <summary>
        /// Receives Select and Confirm when the card is clicked.
        /// </summary>
        ChoiceScreen owner;
        /// <summary>
        /// Zero-based; it staggers the entrance and is shown one-based as the key label.
        /// </summary>
        int index;
        /// <summary>
        /// Fades the whole card at once; Create starts it at 0 so nothing shows before the
        /// entrance.
        /// </summary>
        CanvasGroup group;
        Image glow, art;
        Image goldEdge;                       // soft gold edge painted behind shining art (brightens with the glow)
        Image iconLight;                      // radial light behind the icon
        RawImage icon;
        /// <summary>
        /// The icon's resting position, to which Update adds the bob offset.
        /// </summary>
        Vector2 iconHome;
        /// <summary>
        /// Chosen in Create before any Build method runs, because BuildFrame and AddIcon read it.
        /// </summary>
        Color glowColor;
        /// <summary>
        /// hovered comes from pointer events, isSelected and otherSelected from SetSelected, and
        /// exiting and exitAsClaim from BeginExit.
        /// </summary>
        bool hovered, isSelected, otherSelected, exiting, exitAsClaim;
        float scale = 0.9f;                   // start slightly small so the card eases into life
        /// <summary>
        /// appearAt and exitAt are unscaled-time stamps; lift, glowAlpha, dim and iconBob hold the
        /// current eased values between frames.
        /// </summary>
        float appearAt, exitAt, lift, glowAlpha, dim, iconBob;

        /// <summary>
        /// Update pushes Boost and Dim into every emitter in this list each frame.
        /// </summary>
        readonly List<Sparkles> sparkles = new List<Sparkles>();

        /// <summary>
        /// Static, so it is shared by every card and outlives a single choice screen.
        /// </summary>
        static readonly Dictionary<Sprite, Sprite> silhouettes = new Dictionary<Sprite, Sprite>();
        static readonly Color WitherGreen = new Color(.36f, .55f, .30f);

        // White copy of a sprite keeping only its alpha, so it can be tinted as an edge behind the art.
        // Cached per sprite; if reading the texture isn't possible we fall back to the art itself.
        static Sprite Silhouette(Sprite src)
        {
            // The "&& cached" test uses Unity's object truth check, so an entry whose sprite has
            // been destroyed is rebuilt rather than returned.
            if (silhouettes.TryGetValue(src, out Sprite cached) && cached) return cached;
            // Starts as the source sprite so a failed read caches the art itself, and the warning
            // is then logged only once per sprite.
            var silhouette = src;
            try
            {
                var r = src.rect;
                // Reads the whole texture, so this also works when the sprite sits inside an
                // atlas; a texture that isn't readable throws here and lands in the catch.
                var pixels = src.texture.GetPixels32();
                // The sprite rect's offset picks its pixels from the texture: in a 256-wide atlas
                // with the sprite at x=64, y=0, sprite pixel (0,1) is texture index 1*256+64 =
                // 320. Both the texture rows and the rect are measured from the bottom, so no flip
                // is needed.
                int tw = src.texture.width, w = (int)r.width, h = (int)r.height, ox = (int)r.x, oy = (int)r.y;
                var silhouettePixels = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        silhouettePixels[y * w + x] = new Color32(255, 255, 255, pixels[(oy + y) * tw + ox + x].a);
                // No mipmaps, and clamped wrapping so the edge pixels don't sample from the
                // opposite side.
                var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                t.SetPixels32(silhouettePixels); t.Apply();
                // The pivot is centred; the on-screen size comes from the Image's sizeDelta, not
                // from pixels per unit.
                silhouette = Sprite.Create(t, new UnityEngine.Rect(0, 0, w, h), new Vector2(.5f, .5f), 100f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Card edge: couldn't read " + src.name + " (" + e.Message + ") - using the art itself.");
            }
            silhouettes[src] = silhouette;
            return silhouette;
        }

        public static CardView Create(RectTransform parent, CardSpec spec, int index, ChoiceScreen owner)
        {
            var go = Ui.Rect(parent, "Card " + (index + 1) + " - " + spec.Title);
            // Base card size; the art and glow may extend past it.
            go.sizeDelta = new Vector2(350f, 515f);
            var card = go.gameObject.AddComponent<CardView>();
            card.Rect = go; card.Spec = spec; card.owner = owner; card.index = index;
            card.group = go.gameObject.AddComponent<CanvasGroup>(); card.group.alpha = 0f;
            // Entrances are staggered: card 0 starts 0.08 s after creation, card 1 at 0.17 s, card
            // 2 at 0.26 s. Unscaled time keeps the animation running when the game's time scale is
            // 0.
            card.appearAt = Time.unscaledTime + .08f + index * .09f;
            // Priority: a relic's gem colour, then the fusion colour, then a shining perk's shine
            // colour, else the theme's glow.
            card.glowColor = spec.Style == CardStyle.Relic ? Relics.GemColor(spec.Gem)
                : spec.Style == CardStyle.Fusion ? ChoiceScreen.FusionGlow
                : spec.Shines ? spec.ShineColor : ChoiceScreen.ThemeGlow(spec.Theme);
            // The frame is built first and the key and sparkles last, so the shadow and glow are
            // created before the art and the key after it among the card's children.
            card.BuildFrame();
            switch (spec.Style)
            {
                case CardStyle.Relic: card.BuildRelic(); break;
                case CardStyle.Fusion: card.BuildFusion(); break;
                default: card.BuildPerk(); break;
            }
            card.BuildKey();
            card.BuildSparkles();
            return card;
        }

        // A drop shadow under the card and the glow that pulses for hover and selection.
        void BuildFrame()
        {
            // Larger than the card and offset right and down, so it reads as a shadow cast below.
            var shadow = Ui.Image(Rect, "Shadow", UiArt.Glow(160, 220, 50, 30f), new Color(0f, 0f, 0f, .55f));
            shadow.rectTransform.sizeDelta = new Vector2(430f, 600f);
            shadow.rectTransform.anchoredPosition = new Vector2(6f, -26f); shadow.raycastTarget = false;
            // Starts fully transparent; Update sets its alpha every frame from glowAlpha.
            glow = Ui.Image(Rect, "Glow", UiArt.Glow(160, 220, 56, 30f), new Color(glowColor.r, glowColor.g, glowColor.b, 0));
            glow.rectTransform.sizeDelta = new Vector2(470f, 640f); glow.raycastTarget = false;
        }

        void BuildSparkles()
        {
            switch (Spec.Style)
            {
                case CardStyle.Relic:
                    // A cursed relic uses its gem colour darkened 60% toward black, with smaller
                    // arguments than the uncursed case.
                    if (Spec.Cursed) sparkles.Add(Sparkles.Add(Rect, Color.Lerp(Relics.GemColor(Spec.Gem), Color.black, .6f), 3f, 16, 30));
                    else sparkles.Add(Sparkles.Add(Rect, Relics.GemColor(Spec.Gem), 6f, 34, 26));
                    break;
                case CardStyle.Fusion: sparkles.Add(Sparkles.Add(Rect, ChoiceScreen.FusionGlow, 6f, 34, 26)); break;
                // A perk card sparkles only when it shines.
                default: if (Spec.Shines) sparkles.Add(Sparkles.Add(Rect, Spec.ShineColor, 8f, 34, 28, 1f, true)); break;
            }
            // Evolving and withered emitters are added on top of the style's own, so a card can
            // hold up to three.
            if (Spec.Evolves) sparkles.Add(Sparkles.Add(Rect, ChoiceScreen.EvolveWhite, 10f, 60, 22));
            if (Spec.Withered) sparkles.Add(Sparkles.Add(Rect, WitherGreen, 3f, 14, 24, .7f));
        }

        // The card's art; it takes the pointer clicks and is dimmed with the rest of the card.
        Image AddArt(Sprite sprite, Vector2 size, Vector2 pos)
        {
            // Sets the art field; each builder calls this once.
            art = Ui.Image(Rect, "Art", sprite, Color.white);
            art.rectTransform.sizeDelta = size; art.rectTransform.anchoredPosition = pos; art.raycastTarget = true;
            // The empty catch lets the card still build if the threshold can't be set for this
            // sprite.
            try { art.alphaHitTestMinimumThreshold = 0.1f; } catch { } // pointer clicks pass through the transparent corners
            // Recorded at white so dimming scales the art's own colours.
            dimmable.Add((art, art.color));
            return art;
        }

        void AddIcon(Texture tex, Vector2 pos, float size, float lightSize)
        {
            // This alpha is only the starting value; Update replaces it every frame.
            iconLight = Ui.Image(Rect, "IconLight", UiArt.Radial(128, 0, 2.2f),
                new Color(glowColor.r, glowColor.g, glowColor.b, 0.32f));
            iconLight.rectTransform.sizeDelta = new Vector2(lightSize, lightSize);
            iconLight.rectTransform.anchoredPosition = pos; iconLight.raycastTarget = false;
            // A RawImage, because icons are Textures rather than Sprites.
            var go = new GameObject("Icon", typeof(RectTransform));
            icon = go.AddComponent<RawImage>();
            icon.rectTransform.SetParent(Rect, false);
            icon.rectTransform.sizeDelta = new Vector2(size, size);
            icon.rectTransform.anchoredPosition = pos;
            icon.raycastTarget = false;
            iconHome = pos;
            // With no texture the icon is hidden; Update keeps it clear because it checks
            // icon.texture each frame.
            if (tex != null) icon.texture = tex; else icon.color = Color.clear;
        }

        // Centred, auto-sized label shared by all card styles.
        TextMeshProUGUI AddText(string name, string text, TMP_FontAsset font, float maxSize, Color color,
                                Vector2 pos, Vector2 size, float minSize = 11)
        {
            // Not added to dimmable, so text keeps its colour when the card dims.
            var t = Ui.Text(Rect, name, text, font, maxSize, color, TextAlignmentOptions.Center);
            t.rectTransform.sizeDelta = size; t.rectTransform.anchoredPosition = pos;
            // TextMeshPro shrinks the text between minSize and maxSize until it fits the box.
            t.enableAutoSizing = true; t.fontSizeMin = minSize; t.fontSizeMax = maxSize;
            return t;
        }

        // Where the themed perk art is placed in the layout, and how far it is shifted left.
        static (Vector2 size, float centerShift) Layout(PerkTheme t)
        {
            // BuildPerk puts the art's top-left at (size.x - centerShift, size.y) in layout
            // pixels, which gives a left edge of 73 for Climber, 488-418 = 70 for Mountaineer and
            // 902-846 = 56 for the rest; tops are 56, 36 and 38.
            switch (t)
            {
                case PerkTheme.Climber:
                    return (new Vector2(73, 56), 0);
                case PerkTheme.Mountaineer:
                    return (new Vector2(488, 36), 418);
                default:
                    return (new Vector2(902, 38), 846);
            }
        }

        // layout px (from the top-left, y down) -> card local (from the centre, y up)
        static Vector2 P(float mx, float my) { return new Vector2(mx - 272f, -(my - 352f)); }
        /// <summary>
        /// Width and height of a box given by its corners.
        /// </summary>
        static Vector2 S(float x0, float y0, float x1, float y1) { return new Vector2(x1 - x0, y1 - y0); }
        /// <summary>
        /// Centre of a box in card-local coordinates: C(162, 100, 383, 136) is P(272.5, 118) =
        /// (0.5, 234), near the top of the card.
        /// </summary>
        static Vector2 C(float x0, float y0, float x1, float y1) { return P((x0 + x1) / 2f, (y0 + y1) / 2f); }

        void BuildPerk()
        {
            var (pSize, centerShift) = Layout(Spec.Theme);
            var sprite = UiArt.CardSprite(Spec.Theme);
            var size = new Vector2(sprite.rect.width, sprite.rect.height);
            // Half the sprite's size is added because anchoredPosition places the centre: a
            // 400x600 Climber sprite goes to P(273, 356) = (1, -4).
            var artPos = P(pSize.x - centerShift + sprite.rect.width / 2f, pSize.y + sprite.rect.height / 2f);
            // Created before AddArt, so it lies behind the art.
            if (Spec.Shines)
            {
                // Tinted silhouette of the art, slightly larger, so a gold edge shows around it.
                goldEdge = Ui.Image(Rect, "GoldEdge", Silhouette(sprite), Spec.ShineColor);
                // 8 px bigger on every side, which is the width of the visible edge.
                goldEdge.rectTransform.sizeDelta = size + new Vector2(16, 16);
                goldEdge.rectTransform.anchoredPosition = artPos; goldEdge.raycastTarget = false;
            }
            AddArt(sprite, size, artPos);
            // P(272, 316) = (0, 36): centred horizontally, slightly above the card's middle.
            AddIcon(Spec.Icon, P(272, 316), 112, 132);

            var title = AddText("Title", Spec.Title.ToUpperInvariant(), UiArt.TitleFont, 32, ChoiceScreen.Cream,
                C(162, 100, 383, 136), S(162, 100, 383, 136), 14);
            // NoWrap keeps the title on one line, so long titles shrink through auto-sizing
            // instead.
            title.textWrappingMode = TextWrappingModes.NoWrap;

            var tier = AddText("Tier", Spec.Tag.ToUpperInvariant(), UiArt.BodyFont, 19, Spec.TagColor,
                C(208, 417, 336, 446), S(208, 417, 336, 446), 11);
            tier.characterSpacing = 6f;
            tier.fontStyle = FontStyles.Bold;

            var description = AddText("Description", Spec.Body, UiArt.BodyFont, 20, new Color32(238, 228, 207, 255),
                C(160, 462, 384, 530), S(160, 462, 384, 530), 12);
            description.lineSpacing = -6;
            description.textWrappingMode = TextWrappingModes.Normal;

            var footer = AddText("Footer", Spec.Footer.ToUpperInvariant(), UiArt.BodyFont, 13, ChoiceScreen.Muted,
                C(160, 532, 384, 552), S(160, 532, 384, 552), 9);
            footer.characterSpacing = 4f;
            footer.alpha = .6f;
        }

        // Slot rects in each relic sprite's own pixels (y measured down from the top).
        struct RelicLayout { public string Sprite; public Rect Title, Panel, Banner; public Vector2 Gem; public float GemRadius; }
        /// <summary>
        /// Any gem not listed falls to the default case and gets the initiative sprite and slots.
        /// </summary>
        static RelicLayout RelicSlots(RelicGem gem)
        {
            switch (gem)
            {
                case RelicGem.Generosity:
                    return new RelicLayout { Sprite = "relic_generosity", Title = R(35, 28, 283, 64), Panel = R(40, 357, 288, 468),
                        Banner = R(90, 482, 230, 506), Gem = new Vector2(158, 185), GemRadius = 100f };
                case RelicGem.Ambition:
                    return new RelicLayout { Sprite = "relic_ambition", Title = R(40, 28, 280, 64), Panel = R(32, 394, 288, 510),
                        Banner = R(85, 526, 235, 550), Gem = new Vector2(160, 225), GemRadius = 108f };
                case RelicGem.Tenacity:
                    return new RelicLayout { Sprite = "relic_tenacity", Title = R(40, 28, 280, 64), Panel = R(30, 353, 288, 453),
                        Banner = R(95, 476, 225, 500), Gem = new Vector2(162, 195), GemRadius = 104f };
                default:
                    return new RelicLayout { Sprite = "relic_initiative", Title = R(40, 28, 280, 64), Panel = R(32, 441, 288, 552),
                        Banner = R(90, 570, 230, 594), Gem = new Vector2(163, 240), GemRadius = 116f };
            }
        }
        /// <summary>
        /// Built from corners, so Title = R(35, 28, 283, 64) is 248 wide and 36 tall, starting 28
        /// px below the sprite's top.
        /// </summary>
        static Rect R(float x0, float y0, float x1, float y1) { return UnityEngine.Rect.MinMaxRect(x0, y0, x1, y1); }

        void BuildRelic()
        {
            var slots = RelicSlots(Spec.Gem);
            var sprite = UiArt.Embedded(slots.Sprite);
            float w = sprite.rect.width, h = sprite.rect.height;
            // Fits the sprite's height to 560 card px, but never enlarges by more than 1.18: a 600
            // px tall sprite gets 0.933, a 400 px one gets min(1.4, 1.18) = 1.18.
            float scale = Mathf.Min(560f / h, 1.18f); // card height, capped
            // Valid because the art is centred at the card's origin, so the sprite's centre maps
            // to (0,0).
            Vector2 Local(float x, float y) { return new Vector2((x - w / 2f) * scale, -(y - h / 2f) * scale); }
            Vector2 Center(Rect t) { return Local(t.center.x, t.center.y); }
            Vector2 Size(Rect u) { return u.size * scale; }

            AddArt(sprite, new Vector2(w, h) * scale, Vector2.zero);

            var gemColor = Relics.GemColor(Spec.Gem);
            var inkColor = new Color32(43, 29, 20, 255);

            // A dark veil over the gem keeps the icon legible, with the icon and its light on top.
            if (Spec.Icon != null)
            {
                // The veil, icon and light are created only when the relic has an icon.
                var gemAt = Local(slots.Gem.x, slots.Gem.y);
                float inset = slots.GemRadius * scale;
                var gemCover = Ui.Image(Rect, "GemCover", UiArt.Radial(128, .62f, 1.4f), Color.Lerp(new Color(.04f, .03f, .03f), gemColor, .16f));
                // All sized from the gem radius: for Generosity at scale 1, the veil is 250 px,
                // the icon 160 and its light 240.
                gemCover.rectTransform.sizeDelta = Vector2.one * inset * 2.5f; gemCover.rectTransform.anchoredPosition = gemAt; gemCover.raycastTarget = false;
                dimmable.Add((gemCover, gemCover.color));
                AddIcon(Spec.Icon, gemAt, inset * 1.6f, inset * 2.4f);
            }

            // Shrunk by 16x4 card px so the title keeps clear of the slot's border.
            var title = AddText("Title", Spec.Title.ToUpperInvariant(), UiArt.TitleFont, 30, ChoiceScreen.Cream, Center(slots.Title), Size(slots.Title) - new Vector2(16, 4), 12);
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.characterSpacing = 2f;

            // The panel gets a heading row at the top, a rule under it, and the body text below.
            var panelRect = slots.Panel;
            // The panel splits top to bottom: heading from 6 px below the top, 30 px high; the
            // rule 38 px down; the body from 44 px down to 4 px above the bottom.
            float headingH = 30;
            var heading = AddText("Heading", Spec.Heading.ToUpperInvariant(), UiArt.TitleFont, 21, Color.Lerp(gemColor, inkColor, .55f),
                Local(panelRect.center.x, panelRect.yMin + 6 + headingH / 2f), new Vector2(panelRect.width - 20, headingH) * scale, 11);
            heading.textWrappingMode = TextWrappingModes.NoWrap;
            heading.characterSpacing = 3f;
            var rule = Ui.Image(Rect, "Rule", UiArt.FadeLine(), new Color(inkColor.r, inkColor.g, inkColor.b, .35f));
            rule.rectTransform.sizeDelta = new Vector2((panelRect.width - 50) * scale, 2.5f);
            rule.rectTransform.anchoredPosition = Local(panelRect.center.x, panelRect.yMin + 8 + headingH);
            rule.raycastTarget = false;
            dimmable.Add((rule, rule.color));
            // For Generosity's panel (357 to 468) the heading is centred at 378, the rule at 395,
            // and the body runs 401 to 464: centre 432.5, 63 sprite px tall before scaling.
            float bodyTop = panelRect.yMin + 14 + headingH;
            var body = AddText("Body", Spec.Body, UiArt.BodyFont, 21, inkColor, Local(panelRect.center.x, (bodyTop + panelRect.yMax - 4) / 2), new Vector2(panelRect.width - 22, panelRect.yMax - 4 - bodyTop) * scale, 11);
            body.lineSpacing = -4;
            body.textWrappingMode = TextWrappingModes.Normal;

            var banner = AddText("Trigger", Spec.Tag.ToUpperInvariant(), UiArt.BodyFont, 19, Color.Lerp(gemColor, Color.white, .35f), Center(slots.Banner), Size(slots.Banner), 10);
            banner.characterSpacing = 6; banner.fontStyle = FontStyles.Bold;
        }

        void BuildFusion()
        {
            var sprite = UiArt.Embedded("card_fusion");
            float w = sprite.rect.width, h = sprite.rect.height;
            // A fixed scale, unlike relics, so the card's size follows the sprite's size.
            float scale = .8f; // image px -> card px
            Vector2 Local(float x, float y) { return new Vector2((x - w / 2f) * scale, -(y - h / 2f) * scale); }

            AddArt(sprite, new Vector2(w, h) * scale, Vector2.zero);
            var title = AddText("Title", Spec.Title.ToUpperInvariant(), UiArt.TitleFont, 30, ChoiceScreen.FusionGlow, Local(234.5f, 60), new Vector2(370, 34) * scale, 12);
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.characterSpacing = 3f;

            // Up to three ingredients around the result: left, right, and one below.
            var iconAt = Local(236, 268);
            // Ingredients past the third are not shown.
            for (int slot = 0; slot < Spec.Ingredients.Length && slot < 3; slot++)
            {
                // Slot 0 goes left, slot 1 right, slot 2 below: slot 0 lands at iconAt + (-122,
                // -6) * 0.8 = (-97.6, -4.8).
                float sign = slot == 0 ? -1 : slot == 1 ? 1 : 0;
                var at = iconAt + new Vector2(sign * 122f, slot == 2 ? -120f : -6f) * scale;
                // The halo is created first so it sits behind its ingredient; only the ingredient
                // is registered for dimming.
                var halo = Ui.Image(Rect, "IngredientHalo", UiArt.Radial(128, 0f, 1.6f), new Color(0.15f, 0.08f, 0.30f, .55f));
                halo.rectTransform.sizeDelta = new Vector2(104, 104) * scale; halo.rectTransform.anchoredPosition = at; halo.raycastTarget = false;
                var go = new GameObject("Ingredient", typeof(RectTransform));
                var ingredient = go.AddComponent<RawImage>();
                ingredient.rectTransform.SetParent(Rect, false);
                ingredient.rectTransform.sizeDelta = new Vector2(80, 80) * scale;
                ingredient.rectTransform.anchoredPosition = at;
                ingredient.raycastTarget = false;
                // A null ingredient still takes its slot, drawn clear.
                if (Spec.Ingredients[slot] != null) ingredient.texture = Spec.Ingredients[slot]; else ingredient.color = Color.clear;
                dimmable.Add((ingredient, ingredient.color));
            }
            // Added after the ingredients so the result is created after them; a null icon is
            // handled inside AddIcon.
            AddIcon(Spec.Icon, iconAt, 128f * scale, 190f * scale);

            var inkColorF = new Color32(42, 28, 61, 255);
            var heading = AddText("Recipe", Spec.Heading, UiArt.BodyFont, 17,
                new Color32(91, 62, 138, 255), Local(236, 497), new Vector2(350, 26) * scale, 10);
            heading.fontStyle = FontStyles.Bold; heading.characterSpacing = 2f; heading.textWrappingMode = TextWrappingModes.NoWrap;
            var rule = Ui.Image(Rect, "Rule", UiArt.FadeLine(), new Color(inkColorF.r, inkColorF.g, inkColorF.b, .30f));
            rule.rectTransform.sizeDelta = new Vector2(300 * scale, 2.5f);
            rule.rectTransform.anchoredPosition = Local(236, 514);
            rule.raycastTarget = false;
            dimmable.Add((rule, rule.color));
            var body = AddText("Body", Spec.Body, UiArt.BodyFont, 22, inkColorF, Local(236, 563), new Vector2(345, 88) * scale, 11);
            body.lineSpacing = -4;
            body.textWrappingMode = TextWrappingModes.Normal;
        }

        void BuildKey()
        {
            // Shows the one-based index.
            var key = Ui.Text(Rect, "Key", (index + 1).ToString(), UiArt.TitleFont, 22, ChoiceScreen.Cream, TextAlignmentOptions.Center);
            // Relic cards place the number a little higher.
            key.rectTransform.sizeDelta = new Vector2(40, 40); key.rectTransform.anchoredPosition = new Vector2(0, Spec.Style == CardStyle.Relic ? -288 : -305);
            key.alpha = .75f;
        }

        /// <summary>
        /// The owner passes whether any card is selected, so otherSelected is true only when a
        /// different card is: (false, true) dims this card, (true, true) selects it.
        /// </summary>
        public void SetSelected(bool selected, bool anySelected) { isSelected = selected; otherSelected = anySelected && !selected; }
        /// <summary>
        /// Nothing in this class clears exiting, so once begun the exit pose holds.
        /// </summary>
        public void BeginExit(bool asClaim) { exiting = true; exitAsClaim = asClaim; exitAt = Time.unscaledTime; }

        public void OnPointerEnter(PointerEventData e) { hovered = true; }
        public void OnPointerExit(PointerEventData e) { hovered = false; }
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            // A double-click on the already selected card confirms; any other left click,
            // including the first click of a double, selects.
            if (e.clickCount >= 2 && isSelected) { owner.Confirm(); return; }
            owner.Select(this);
        }

        void Update()
        {
            float t = Time.unscaledTime;
            // Capped at 0.05 s so a long frame can't make the easing jump.
            float dtS = Mathf.Min(Time.unscaledDeltaTime, .05f);
            // The fraction of the remaining distance covered this frame: at 60 fps dtS is 0.0167
            // and k is about 0.21; at the 0.05 s cap k is about 0.50.
            float k = 1f - Mathf.Exp(-14f * dtS);       // frame-rate independent ease

            // entrance: rises from below with a small overshoot
            float appear = Mathf.Clamp01((t - appearAt) / .45f);
            // At appear 0 the card is 110 px below Home; at 1 the offset is 0.
            float drop = (1f - Ease.OutBack(appear)) * -110f;

            // a withered card is dead: no hover reaction
            if (Spec.Withered) hovered = false;

            // targets
            float targetScale = isSelected ? 1.07f : hovered ? 1.045f : otherSelected ? .95f : 1f;
            float targetLift = isSelected ? 22f : hovered ? 14f : 0f;
            // selected glows bright and pulses, hover a touch calmer; shining cards keep a faint pulse at rest
            float pulse = .5f + .5f * Mathf.Sin(t * 3.2f);
            // pulse goes 0 to 1 about every 1.96 s, so a selected card's glow swings between 0.75
            // and 1.0.
            float targetGlow = isSelected ? .75f + .25f * pulse : hovered ? (Spec.Shines ? .68f : .5f) : (Spec.Shines ? .4f + .1f * pulse : 0f);
            // Hovering a dimmed card brings it back to full brightness.
            float targetDim = otherSelected && !hovered ? .42f : 0f;

            scale = Mathf.Lerp(scale, targetScale, k);
            lift = Mathf.Lerp(lift, targetLift, k);
            glowAlpha = Mathf.Lerp(glowAlpha, targetGlow, k);
            dim = Mathf.Lerp(dim, targetDim, k);
            // While active the bob follows the sine directly, ±4 px; otherwise it eases back to
            // rest.
            iconBob = (hovered || isSelected) ? Mathf.Sin(t * 2.6f) * 4f : Mathf.Lerp(iconBob, 0f, k);

            float alpha = Ease.OutQuad(appear);
            float extraY = 0f, extraScale = 1f;
            if (exiting)
            {
                // The exit takes 0.32 s.
                float p = Mathf.Clamp01((t - exitAt) / .32f);
                // A claim grows to 1.12x, rises 30 px and forces the glow full after the easing
                // step; a discard falls 140 px and fades to nothing.
                if (exitAsClaim) { extraScale = 1f + .12f * Ease.OutQuad(p); extraY = 30f * p; glowAlpha = 1f; }
                else { extraY = -140f * Ease.InQuad(p); alpha *= 1f - p; }
            }

            Rect.anchoredPosition = Home + new Vector2(0, drop + lift + extraY);
            // The entrance adds a 0.92 to 1 factor, so at the very first frame the card is about
            // 0.9 x 0.92 = 0.83 of full size.
            Rect.localScale = Vector3.one * (scale * extraScale * Mathf.Lerp(.92f, 1f, Ease.OutQuad(appear)));
            group.alpha = alpha;

            glow.color = new Color(glowColor.r, glowColor.g, glowColor.b, glowAlpha);

            // dim when another card is selected
            float lit = 1f - dim;
            // Withered cards ignore lit and always show the withered tint.
            foreach (var (graphic, color) in dimmable)
                if (graphic != null)
                    graphic.color = Spec.Withered
                        ? Wither(color)
                        : new Color(color.r * lit, color.g * lit, color.b * lit, color.a);

            if (goldEdge != null)
            {
                // the gold edge pulses, a little brighter with the glow, capped at full brightness
                float bright = (.78f + .22f * Mathf.Sin(t * 2.4f)) * Mathf.Lerp(1f, 1.15f, glowAlpha) * lit;
                var gold = Spec.ShineColor;
                // bright spans 0.56 to 1.0, up to 1.15 at full glow, times lit; each channel is
                // capped at 1 while alpha stays opaque.
                goldEdge.color = new Color(Mathf.Min(1f, gold.r * bright), Mathf.Min(1f, gold.g * bright), Mathf.Min(1f, gold.b * bright), 1f);
            }
            if (icon != null)
            {
                // The icon isn't in dimmable, so it is dimmed or withered here from white.
                icon.color = icon.texture != null ? (Spec.Withered ? Wither(Color.white) : new Color(lit, lit, lit, 1f)) : Color.clear;
                icon.rectTransform.anchoredPosition = iconHome + new Vector2(0, iconBob);
            }
            // Alpha runs from 0.3 at rest to 0.65 at full glow, scaled down with the dim.
            if (iconLight != null) iconLight.color = new Color(glowColor.r, glowColor.g, glowColor.b, (0.3f + 0.35f * glowAlpha) * lit);

            // sparks react: brightly on claim, extra on hover/select, dimmed with the card
            float boost = exiting && exitAsClaim ? 2.5f : isSelected ? 1.5f : hovered ? 1f : 0f;
            foreach (var s in sparkles)
            { s.Boost = boost; s.Dim = lit; }
        }

        static Color Wither(Color c)
        {
            // A luminance-weighted grey at 55%, tinted green: pure white becomes (0.41, 0.58,
            // 0.39).
            float gray = (c.r * .3f + c.g * .59f + c.b * .11f) * .55f;
            return new Color(gray * .75f, gray * 1.05f, gray * .7f, c.a);
        }
    }
}
