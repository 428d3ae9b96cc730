/*
 * Supplies UI sprites and fonts. Card art is read from PNG resources embedded in the assembly.
 * Every other sprite is drawn pixel by pixel as a white shape whose alpha holds the shape. All
 * sprites share one dictionary, keyed by resource name or by a string built from the shape's
 * parameters, and are reused while the Unity object is alive. Fonts come from the game's
 * GUIManager: a text component under fogRises is found once and kept in a field, with other fonts
 * used when it is absent.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>UI art: embedded card sprites, procedurally baked shapes and the game's own fonts.</summary>
internal static class UiArt
{
    /// <summary>
    /// Null until the prompt is found. While GUIManager is not ready it stays null and the lookup
    /// runs again on the next call.
    /// </summary>
    static TMP_Text prompt;

    /// <summary>A PNG shipped inside the assembly, loaded once and cached.</summary>
    public static Sprite Embedded(string name)
    {
        // The `&& sprite` test uses Unity's object truthiness, so a destroyed sprite is rebuilt
        // rather than returned.
        if (cache.TryGetValue(name, out var sprite) && sprite) return sprite;

        // For example, "card_climber" reads the resource PeakRoguelike.Assets.card_climber.png.
        using var stream = typeof(UiArt).Assembly.GetManifestResourceStream("PeakRoguelike.Assets." + name + ".png");
        if (stream == null)
        {
            Plugin.Log.LogError("Missing embedded art: " + name);
            // Nothing is stored under this name, so each later call for it logs again and returns
            // the cached glow.
            return Glow(32, 32, 4, 40f);
        }

        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);

        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the PNG.
        // Mipmaps are enabled so trilinear filtering has levels to blend between.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
        tex.LoadImage(bytes);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;

        sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        cache[name] = sprite;
        return sprite;
    }

    /// <summary>The card background for a perk theme.</summary>
    public static Sprite CardSprite(PerkTheme theme) => Embedded(theme switch
    {
        PerkTheme.Climber => "card_climber",
        PerkTheme.Mountaineer => "card_mountaineer",
        _ => "card_explorer",
    });

    /// <summary>A white rounded rectangle whose edge fades out over <paramref name="soft"/> pixels.</summary>
    public static Sprite Glow(int w, int h, int soft, float corner = 40f)
    {
        // Every parameter is part of the key, so shapes that differ in any argument get separate
        // sprites.
        var key = $"glow{w}x{h}s{soft}c{corner}";
        if (cache.TryGetValue(key, out var sprite) && sprite) return sprite;

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[w * h];
        // The half extents are shrunk by soft so the fade ends inside the texture. Example: w=100,
        // h=60, soft=10, corner=20 gives halfW=40 and halfH=20.
        float halfW = w / 2f - soft;
        float halfH = h / 2f - soft;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Signed distance to the rounded rectangle.
                float dx = Mathf.Abs(x + 0.5f - w / 2f) - (halfW - corner);
                // With that example, at the middle row and x+0.5=90, dx=40-20=20 and dy=0, so
                // dist=20-20=0. The fade begins 40 px from the centre and reaches zero at the
                // texture edge.
                float dy = Mathf.Abs(y + 0.5f - h / 2f) - (halfH - corner);
                float dist = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude
                             + Mathf.Min(Mathf.Max(dx, dy), 0f) - corner;
                // Alpha is 1 where dist is at most 0 and 0 where dist is at least soft. Between
                // the two it is linear.
                float alpha = 1f - Mathf.Clamp01(dist / soft);
                // Smoothstep (3a²-2a³) flattens both ends of the ramp.
                alpha = alpha * alpha * (3f - 2f * alpha);
                pixels[y * w + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }
        tex.SetPixels32(pixels);
        // Apply uploads the written pixels. Without it the sprite would not show them.
        tex.Apply();

        sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
        cache[key] = sprite;
        return sprite;
    }

    /// <summary>A white disc, solid inside <paramref name="inner"/> of the radius and fading to the rim.</summary>
    public static Sprite Radial(int size, float inner, float power)
    {
        var key = $"radial{size}i{inner}p{power}";
        if (cache.TryGetValue(key, out var sprite) && sprite) return sprite;

        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // The distance is scaled so the centre is 0 and the midpoint of each edge is 1.
                // The corners exceed 1 and clamp to transparent.
                float dist = new Vector2(x + 0.5f - size / 2f, y + 0.5f - size / 2f).magnitude / (size / 2f);
                // Example: inner=0.5 and dist=0.75 give alpha 0.5. Power 2 then makes it 0.25,
                // which is byte 63.
                float alpha = 1f - Mathf.Clamp01((dist - inner) / (1f - inner));
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Pow(alpha, power) * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();

        sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        cache[key] = sprite;
        return sprite;
    }

    /// <summary>An upward chevron with a soft halo.</summary>
    public static Sprite Chevron(int size)
    {
        var key = $"chevron{size}";
        if (cache.TryGetValue(key, out var sprite) && sprite) return sprite;

        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[size * size];
        // The points are fractions of size. Texture y grows upward, so the tip at 0.68 sits above
        // the ends and the chevron points up.
        var left = new Vector2(size * 0.2f, size * 0.32f);
        var tip = new Vector2(size * 0.5f, size * 0.68f);
        var right = new Vector2(size * 0.8f, size * 0.32f);
        // For size 64 the stroke is about 4.2 px each side of the centre line and the halo reaches
        // 12.8 px beyond it.
        float halfWidth = size * 0.065f;
        float feather = 1.5f;
        float haloReach = size * 0.2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                var point = new Vector2(x + 0.5f, y + 0.5f);
                // The nearer of the two arms decides the distance, so the joint at the tip is
                // filled without a seam.
                float dist = Mathf.Min(Segment(point, left, tip), Segment(point, tip, right));
                // Alpha is 0.5 exactly at halfWidth and ramps over 1.5 px, which antialiases the
                // stroke edge.
                float stroke = Mathf.Clamp01((halfWidth - dist) / feather + 0.5f);
                // The halo falls off quadratically outside the stroke and never exceeds 0.35.
                // Taking the max keeps the stroke solid over it.
                float halo = Mathf.Pow(1f - Mathf.Clamp01((dist - halfWidth) / haloReach), 2f) * 0.35f;
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Max(stroke, halo) * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();

        sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        cache[key] = sprite;
        return sprite;

        // Distance from a point to the segment from a to b.
        static float Segment(Vector2 point, Vector2 a, Vector2 b)
        {
            var along = b - a;
            // Clamping t to the segment measures points past an end to that endpoint, which gives
            // the arms round caps.
            float t = Mathf.Clamp01(Vector2.Dot(point - a, along) / along.sqrMagnitude);
            return (point - (a + along * t)).magnitude;
        }
    }

    /// <summary>A white ring from <paramref name="inner"/> of the radius out to the rim.</summary>
    public static Sprite Ring(int size, float inner)
    {
        var key = $"ring{size}i{inner}";
        if (cache.TryGetValue(key, out var sprite) && sprite) return sprite;

        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[size * size];
        float radius = size / 2f;
        float feather = 1.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dist = new Vector2(x + 0.5f - radius, y + 0.5f - radius).magnitude;
                // Two 1.5 px ramps are multiplied, one rising from the rim inward and one from
                // inner*radius outward. Example: size 64 and inner 0.8 make a band from 25.6 to 32
                // px.
                float alpha = Mathf.Clamp01((radius - dist) / feather) * Mathf.Clamp01((dist - inner * radius) / feather);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();

        sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        cache[key] = sprite;
        return sprite;
    }

    /// <summary>A ring cut into <paramref name="dashes"/> dashes, each filling <paramref name="on"/> of its arc.</summary>
    public static Sprite DashedRing(int size, float inner, int dashes, float on)
    {
        var key = $"dring{size}i{inner}d{dashes}o{on}";
        if (cache.TryGetValue(key, out var sprite) && sprite) return sprite;

        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[size * size];
        float radius = size / 2f;
        float feather = 1.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                var offset = new Vector2(x + 0.5f - radius, y + 0.5f - radius);
                float dist = offset.magnitude;
                float ring = Mathf.Clamp01((radius - dist) / feather) * Mathf.Clamp01((dist - inner * radius) / feather);
                // Atan2/2π lies in -0.5..0.5. Adding 1, multiplying by dashes and wrapping gives
                // this pixel's position within its dash period. Each dash starts at the +x axis.
                float phase = Mathf.Repeat((Mathf.Atan2(offset.y, offset.x) / (2f * Mathf.PI) + 1f) * dashes, 1f);
                // The arc length turns the phase fraction into pixels, so dash ends feather over
                // 1.5 px at any radius. At the exact centre it is 0 and the pixel stays clear.
                float arcLength = 2f * Mathf.PI * dist / dashes;
                // min(phase, on-phase) is the fraction to the nearer end of the dash. Example: 12
                // dashes with on=0.5 light the first 15° of every 30°.
                float edge = arcLength > 0f ? Mathf.Clamp01(Mathf.Min(phase, on - phase) * arcLength / feather) : 0f;
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(ring * (phase < on ? edge : 0f) * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();

        sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        cache[key] = sprite;
        return sprite;
    }

    /// <summary>A thin horizontal line that fades out towards both ends.</summary>
    public static Sprite FadeLine()
    {
        if (cache.TryGetValue("fadeline", out var sprite) && sprite) return sprite;

        var tex = new Texture2D(256, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[256 * 4];
        for (int y = 0; y < 4; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                // A half sine is 0 at both ends and 1 in the middle column.
                float along = Mathf.Sin(Mathf.PI * (x + 0.5f) / 256f);
                // The outer two rows get half alpha, which softens the line's thickness.
                float across = y == 0 || y == 3 ? 0.5f : 1f;
                pixels[y * 256 + x] = new Color32(255, 255, 255, (byte)(along * across * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();

        sprite = Sprite.Create(tex, new Rect(0f, 0f, 256f, 4f), new Vector2(0.5f, 0.5f), 100f);
        cache["fadeline"] = sprite;
        return sprite;
    }

    public static TMP_FontAsset TitleFont => BodyFont;

    // The fog-rises prompt's text, whose font and material are the game's own.
    static TMP_Text Prompt
    {
        get
        {
            // Unity's == also treats a destroyed component as null, so a destroyed prompt is
            // looked up again.
            if (prompt != null) return prompt;
            var gui = GUIManager.instance;
            if (gui == null || gui.fogRises == null) return null;
            // Passing true searches inactive children as well, so the text is found while the
            // prompt is hidden.
            prompt = gui.fogRises.GetComponentInChildren<TMP_Text>(true);
            return prompt;
        }
    }

    /// <summary>The game's material for <paramref name="font"/>, if the prompt uses that font.</summary>
    public static Material PeakMaterial(TMP_FontAsset font)
    {
        var text = Prompt;
        // The material is only returned when the prompt uses this exact font. Otherwise the caller
        // gets null.
        if (text == null || text.font != font || text.fontSharedMaterial == null) return null;
        return text.fontSharedMaterial;
    }

    public static TMP_FontAsset BodyFont
    {
        get
        {
            var text = Prompt;
            // Falls back to the interact-name text's font, then to TextMesh Pro's default font
            // asset.
            if (text != null && text.font != null) return text.font;
            var gui = GUIManager.instance;
            if (gui != null && gui.interactNameText != null && gui.interactNameText.font != null)
                return gui.interactNameText.font;
            return TMP_Settings.defaultFontAsset;
        }
    }

    /// <summary>
    /// Shared by all the builders above and never cleared. A destroyed entry is overwritten on its
    /// next request.
    /// </summary>
    static readonly Dictionary<string, Sprite> cache = new();
}
