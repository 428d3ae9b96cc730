/*
 * Blends the day-night manager's lens-flare element tints toward a hue by factor k, caching each
 * flare asset's starting tints so every call lerps from that baseline instead of compounding; when
 * k is zero or the option is off, the baseline is written back and its cache entry removed, so a
 * later positive k captures it afresh.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakRoguelike;

// Optional lens-flare tint. Each flare element's tint is blended toward the
// given hue, keeping its brightness and alpha; the original tints are
// restored once the blend goes back to zero.
internal static class SunFlare
{
    private static readonly Dictionary<LensFlareDataSRP, Color[]> original = new();
    private static readonly HashSet<LensFlareDataSRP> logged = new();
    private static bool warned;

    internal static void Tint(DayNightManager dnm, Color hue, float k)
    {
        try
        {
            if (!ModConfig.SunFlareTint.Value)
                k = 0f;
            LensFlareDataSRP data = dnm != null && dnm.lensFlare != null ? dnm.lensFlare.lensFlareData : null;
            if (data == null || data.elements == null) return;
            if (!original.TryGetValue(data, out Color[] baseline))
            {
                // With nothing cached and no tint asked for, the flare is untouched, so there is
                // nothing to restore.
                if (k <= 0f) return;
                baseline = data.elements.Select(e => e != null ? e.tint : Color.white).ToArray();
                original[data] = baseline;
                if (logged.Add(data))
                    Plugin.Log.LogInfo($"Sun flare: tinting '{data.name}' ({baseline.Length} elements).");
            }
            for (int i = 0; i < data.elements.Length && i < baseline.Length; i++)
            {
                LensFlareDataElementSRP e = data.elements[i];
                if (e == null) continue;
                Color b = baseline[i];
                // Scales the hue to the baseline's brightest channel, e.g. a max of 0.8 gives hue
                // times 0.8.
                Color full = hue * Mathf.Max(0.0001f, b.maxColorComponent);
                full.a = b.a;
                e.tint = k <= 0f ? b : Color.Lerp(b, full, Mathf.Clamp01(k));
            }
            if (k <= 0f) original.Remove(data);
        }
        catch (System.Exception ex) { if (!warned) Plugin.Log.LogWarning($"Sun flare tint failed: {ex.Message}"); warned = true; }
    }
}
