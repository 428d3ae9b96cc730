using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UI = UnityEngine.UI;

namespace PeakRoguelike;

/// <summary>
/// Red ambiance for the airport and the title screen. Tints the sky panorama red, darkens
/// the title screen with a red filter and an edge vignette, and builds a red halo behind
/// the PEAK logo. The halo is made from a COPY of the logo's graphic - the original asset
/// is never touched.
/// </summary>
class Ambiance : MonoBehaviour
{
    internal static readonly Color SkyTop = new(0.9f, 0f, 0.02f);
    internal static readonly Color SkyMid = new(1f, 0.04f, 0.02f);
    internal static readonly Color SkyBottom = new(1f, 0.16f, 0.04f);
    /// <summary>
    /// Case-insensitive substring test. A null string gives false.
    /// </summary>
    static bool R(string s, string word) => s != null && s.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;

    const string MenuScene = "Title";
    const string AirportScene = "Airport";

    // how strongly the active scene's sky goes red while ambiance is on
    internal static float SkyStrength => Mathf.Clamp01(InAirport ? ModConfig.AirportSky.Value : InMenu ? ModConfig.MenuSky.Value : 0f);

    // how strongly the active scene's lighting is darkened; airport and menu have separate settings
    internal static float LightStrength => Mathf.Clamp01(InAirport ? ModConfig.AirportLight.Value : InMenu ? ModConfig.MenuLight.Value : 0f);

    UI.Image tint, vignette;
    UI.Graphic logo;     // the game's own PEAK logo graphic (UI), when the title screen has one
    UI.Image glow;       // soft red shape behind it, generated off the logo's own alpha
    Color logoColor;
    bool logoTried;
    float alpha, glowAlpha, nextPoll, nextFlicker, flicker = 1f;

    internal static bool InAirport { get; private set; }
    internal static bool InMenu { get; private set; }

    Vector3? menuMoonDir;  // without a day/night manager the moon gets a fixed direction, picked once

    /// <summary>
    /// The host object survives scene loads and stays hidden, so one instance follows every scene
    /// through sceneLoaded.
    /// </summary>
    internal static void Install()
    {
        var go = new GameObject("PEAK Roguelike - Ambiance");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        var c = go.AddComponent<Ambiance>();
        SceneManager.sceneLoaded += c.OnSceneLoaded;
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive loads are ignored so they can't reset the scene flags or the moon direction.
        if (mode != LoadSceneMode.Single) return;
        InAirport = scene.name == AirportScene;
        InMenu = scene.name == MenuScene;
        // Cleared so LateUpdate picks a new moon direction from the new scene's camera.
        menuMoonDir = null;
        if (InAirport || InMenu)
            Invoke(nameof(RedSkybox), 1f); // panoramas finish loading a beat after the scene event
    }

    void Update()
    {
        // The flags are re-read from the active scene twice a second, so they follow the active
        // scene even without a Single load event.
        if (Time.time >= nextPoll)
        {
            nextPoll = Time.time + 0.5f;
            var active = SceneManager.GetActiveScene().name;
            InAirport = active == AirportScene;
            InMenu = active == MenuScene;
            // Dropped on leaving the title screen so the next visit searches for its logo again.
            if (!InMenu) { logo = null; glow = null; logoTried = false; } // that was the last scene's logo
            if (InMenu && !logoTried) TryBuildGlow();
        }

        // fades in and out over 1.5s - ESC back to the menu gets the overlay right back
        alpha = Mathf.MoveTowards(alpha, InMenu ? ModConfig.MenuFilter.Value : 0f, Time.deltaTime / 1.5f);

        // This runs every frame, so the overlay is rebuilt if it was destroyed.
        EnsureOverlay();
        bool on = alpha > 0.001f;
        tint.enabled = vignette.enabled = on;
        tint.color = new Color(0.62f, 0.02f, 0.01f, alpha);
        // The vignette is opaque once alpha reaches about 0.29, since 0.29 × 3.5 ≈ 1. Alpha 0.2
        // gives 0.7.
        vignette.color = new Color(0.45f, 0f, 0f, Mathf.Clamp01(alpha * 3.5f));

        if (logo != null) AnimateLogo();
    }

    // Without a day/night manager, set the sky colours ourselves and show the blood moon disc
    void LateUpdate()
    {
        float k = SkyStrength;
        // When a day/night manager exists, the sky colours are left to it.
        if (k <= 0f || DayNightManager.instance) return;
        Shader.SetGlobalColor("SkyTopColor", SkyTop);
        Shader.SetGlobalColor("SkyMidColor", SkyMid);
        Shader.SetGlobalColor("SkyBottomColor", SkyBottom);
        var cam = Meteors.Eye();
        if (cam == null) return;
        // The camera's forward is turned 14° about its right axis, then 24° about world up.
        // Because of ??= it is fixed until the next scene load.
        menuMoonDir ??= (Quaternion.AngleAxis(-24f, Vector3.up) * Quaternion.AngleAxis(-14f, cam.transform.right) * cam.transform.forward).normalized;
        BloodMoon.Visuals.ShowDisc(menuMoonDir.Value, k, false, 1f, 0f);
    }

    void EnsureOverlay()
    {
        // Unity's bool check treats a destroyed tint as missing too.
        if (tint) return;
        var go = new GameObject("PEAK Roguelike - Ambiance Filter");
        DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The negative order draws this canvas beneath overlay canvases with higher order, such as
        // the default 0.
        canvas.sortingOrder = -60;
        tint = Full(go.transform, "Tint", null);
        vignette = Full(go.transform, "Vignette", Vignette());
    }

    static UI.Image Full(Transform parent, string name, Sprite sprite)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // Anchors at 0 and 1 with zero offsets stretch the image over its whole parent.
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var img = go.AddComponent<UI.Image>();
        img.sprite = sprite;
        // Off so clicks pass through to the menu underneath.
        img.raycastTarget = false;
        // Starts hidden. Update turns it on only while alpha > 0.001.
        img.enabled = false;
        return img;
    }

    // Radial edge vignette: clear until just inside the edges, solid at the corners
    static Sprite Vignette()
    {
        const int n = 128;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            // Maps the pixel centre to -1..1. x = 0 gives -0.992.
            float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
            // At an edge midpoint d ≈ 0.707, which gives InverseLerp 0.467 and a smoothstep alpha
            // of about 0.45.
            float d = Mathf.Sqrt(dx * dx + dy * dy) / 1.414f; // 0 centre, 1 corner
            tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, d))));
        }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
    }

    // Tint the skybox's colour properties toward deep red, on a copy of its material.
    void RedSkybox()
    {
        float k = SkyStrength;
        var sky = RenderSettings.skybox;
        var where = InMenu ? "Menu" : AirportScene;
        if (sky == null || sky.shader == null)
        {
            Plugin.Log.LogInfo($"{where} sky: day/night manager {(DayNightManager.instance ? "found" : "none")}, no skybox.");
            return;
        }

        // Every Color property of the shader is tinted, whatever its name.
        var props = Enumerable.Range(0, sky.shader.GetPropertyCount())
            .Where(i => sky.shader.GetPropertyType(i) == ShaderPropertyType.Color)
            .Select(i => sky.shader.GetPropertyName(i)).ToList();
        Plugin.Log.LogInfo($"{where} sky: day/night manager {(DayNightManager.instance ? "found" : "none")}, skybox '{sky.name}' ({sky.shader.name}), colours: {string.Join(", ", props)}");

        // The log above runs even when the strength is zero.
        if (k <= 0f || props.Count == 0) return;
        // A COPY under our own name, so the original material is left as it is
        var mat = new Material(sky) { name = sky.name + " (blood moon)" };
        foreach (var p in props)
        {
            var c = mat.GetColor(p);
            // crush RGB toward a dark red whose brightness tracks the original; neutral
            // greys come out as deep blood red
            float v = Mathf.Max(c.maxColorComponent, 0.05f);
            var red = new Color(v, v * 0.12f, v * 0.08f, c.a);
            mat.SetColor(p, Color.Lerp(c, red, k));
        }
        RenderSettings.skybox = mat;
    }
    void TryBuildGlow()
    {
        var logos = SceneManager.GetActiveScene().GetRootGameObjects()
            .SelectMany(r => r.GetComponentsInChildren<UI.Graphic>(false))
            .Where(g => g.isActiveAndEnabled && g.canvas != null).ToList();
        // With no graphics yet, logoTried stays false and the next poll tries again.
        if (logos.Count == 0) return;
        // Once graphics exist, only one search is made per visit, even if no logo matches.
        logoTried = true;

        logo = logos.Where(g => (g is UI.Image || g is UI.RawImage) && Named(g, "logo"))
                    // shadow pieces last, then the largest graphic first
                    .OrderBy(g => Named(g, "shadow") || Named(g, "black") ? 1 : 0)
                    .ThenByDescending(g => g.rectTransform.rect.width * g.rectTransform.rect.height)
                    .FirstOrDefault();
        if (logo == null) { Plugin.Log.LogInfo("Menu: no PEAK logo found - no logo glow."); return; }

        // Saved so AnimateLogo always lerps from the original colour and the tint never compounds.
        logoColor = logo.color;
        glowAlpha = 0f;

        // Behind it, an aura traced by the logo's own alpha. The original asset is never
        // modified: the glow gets its own copy, in a separate object behind the logo.
        Sprite halo = ModConfig.MenuLogoGlow.Value > 0f ? BlurredShape(logo) : null;
        if (halo != null)
        {
            var go = new GameObject("PEAK Roguelike - Logo Glow", typeof(RectTransform));
            go.transform.SetParent(logo.transform.parent, false);
            // Taking the logo's index pushes the logo one place later, so the glow draws first,
            // behind it.
            go.transform.SetSiblingIndex(logo.transform.GetSiblingIndex()); // directly behind it
            var rt = (RectTransform)go.transform; var from = logo.rectTransform;
            rt.anchorMin = from.anchorMin; rt.anchorMax = from.anchorMax; rt.pivot = from.pivot;
            rt.anchoredPosition = from.anchoredPosition; rt.sizeDelta = from.sizeDelta;
            // 4% larger so the halo shows around the letters.
            rt.localRotation = from.localRotation; rt.localScale = from.localScale * 1.04f;
            glow = go.AddComponent<UI.Image>();
            glow.sprite = halo;
            // preserveAspect kept from the logo so the halo keeps the logo's proportions
            glow.preserveAspect = logo is UI.Image li && li.preserveAspect;
            glow.raycastTarget = false;
            // Starts invisible. AnimateLogo fades it in.
            glow.color = Color.clear;
        }
        Plugin.Log.LogInfo($"Menu: red glow on '{logo.name}' (halo {(halo != null ? "built" : "unavailable - tint only")}).");
    }

    // Whether the graphic, its sprite or its texture has the word in its name
    static bool Named(UI.Graphic g, string word)
        => R(g.name, word)
        || g is UI.Image i && i.sprite && R(i.sprite.name, word)
        || g is UI.RawImage ri && ri.texture && R(ri.texture.name, word);

    // Decode the logo's graphic (an Image's sprite, or a RawImage's texture), reduce it
    // to per-pixel coverage and blur that into a soft white shape, tinted at runtime.
    static Sprite BlurredShape(UI.Graphic g)
    {
        Texture tex; Rect rect;
        // textureRect picks the sprite's own region out of an atlas texture.
        if (g is UI.Image img && img.sprite != null) { tex = img.sprite.texture; rect = img.sprite.textureRect; }
        else if (g is UI.RawImage raw && raw.texture != null)
        {
            tex = raw.texture;
            // uvRect is in 0..1 and is converted to texture pixels here.
            rect = new Rect(raw.uvRect.x * tex.width, raw.uvRect.y * tex.height, raw.uvRect.width * tex.width, raw.uvRect.height * tex.height);
        }
        else return null;
        if (tex == null) return null;
        try
        {
            // Decode at most 256px on the long side - the halo gets blurred away anyway
            float scale = Mathf.Min(1f, 256f / Mathf.Max(rect.width, rect.height));
            int w = Mathf.Max(8, Mathf.RoundToInt(rect.width * scale));
            int h = Mathf.Max(8, Mathf.RoundToInt(rect.height * scale));
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            var uvScale = new Vector2(rect.width / tex.width, rect.height / tex.height);
            // Scale and offset make the blit copy only the graphic's region.
            var uvOffset = new Vector2(rect.x / tex.width, rect.y / tex.height);
            Graphics.Blit(tex, rt, uvScale, uvOffset); // handles non-readable sources
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var read = new Texture2D(w, h, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            read.Apply();
            // The previous render target is restored before the temporary one is released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            var px = read.GetPixels32();
            UnityEngine.Object.Destroy(read);
            var cov = new float[w * h];
            for (int i = 0; i < cov.Length; i++) cov[i] = px[i].a / 255f;

            // 3 separable box passes = a smooth, roughly Gaussian profile
            int r = Mathf.Max(2, w / 40);
            for (int pass = 0; pass < 3; pass++) cov = BoxBlur(cov, w, h, r);

            var tex2 = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var outPx = new Color32[w * h];
            // White with the boosted coverage as alpha; the red comes from the Image's colour
            for (int i = 0; i < cov.Length; i++)
                outPx[i] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(cov[i] * 2.2f) * 255));
            tex2.SetPixels32(outPx);
            tex2.Apply();
            return Sprite.Create(tex2, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Couldn't build the logo glow: " + e.Message); return null; }
    }

    // One separable box blur pass (horizontal then vertical); 3 passes in a row converge
    // on a Gaussian. Edges clamp rather than going transparent.
    static float[] BoxBlur(float[] src, int w, int h, int r)
    {
        var tmp = new float[src.Length];
        var dst = new float[src.Length];
        float inv = 1f / (2 * r + 1);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float sum = 0;
                // Clamping the index repeats the border pixel past the edge.
                for (int k = -r; k <= r; k++) sum += src[y * w + Mathf.Clamp(x + k, 0, w - 1)];
                tmp[y * w + x] = sum * inv;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float sum = 0;
                for (int k = -r; k <= r; k++) sum += tmp[Mathf.Clamp(y + k, 0, h - 1) * w + x];
                dst[y * w + x] = sum * inv;
            }
        return dst;
    }

    void AnimateLogo()
    {
        // glowAlpha is reset to 0 whenever a logo is found, so each visit fades in again.
        glowAlpha = Mathf.MoveTowards(glowAlpha, 1f, Time.deltaTime / 1.5f); // fades in with everything else
        if (Time.time >= nextFlicker)
        {
            // With a 20% chance each time, the glow dims to 55–80% for 0.05–0.12 s. Otherwise it
            // stays full for 0.8–3.5 s.
            flicker = UnityEngine.Random.value < 0.2f ? UnityEngine.Random.Range(0.55f, 0.8f) : 1f;
            nextFlicker = Time.time + (flicker < 1f ? UnityEngine.Random.Range(0.05f, 0.12f) : UnityEngine.Random.Range(0.8f, 3.5f));
        }
        // One pulse lasts 2π / 1.6 ≈ 3.9 s.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.6f); // a slow pulse

        // The letters themselves are tinted red
        var redTarget = new Color(1f, 0.32f, 0.26f, logoColor.a);
        // A MenuLogoTint of 0 keeps the original colour.
        logo.color = Color.Lerp(logoColor, redTarget * logoColor, Mathf.Clamp01(ModConfig.MenuLogoTint.Value) * glowAlpha);

        // With no halo built, only the letters are animated.
        if (glow == null) return;
        var c = Color.Lerp(new Color(0.65f, 0.02f, 0.01f), new Color(1f, 0.12f, 0.04f), pulse);
        // At full glow setting and fade with no flicker, alpha swings between 0.7 and 1 with the
        // pulse.
        c.a = glowAlpha * flicker * Mathf.Clamp01(ModConfig.MenuLogoGlow.Value) * Mathf.Lerp(0.7f, 1f, pulse);
        glow.color = c;
    }
}
