using System.Collections.Generic;
using UnityEngine;

namespace PeakRoguelike;

internal class ItemTint
{
    /// <summary>
    /// Each material is stored with its original _Tint, so later calls multiply from the original
    /// and never from an already-tinted value.
    /// </summary>
    private readonly List<(Material mat, Color orig)> tints = new();
    private bool collected;

    /// <summary>
    /// Multiply every material's _Tint by the given color. The originals are read once, so calling this
    /// repeatedly reuses them rather than compounding.
    /// </summary>
    public void Apply(GameObject go, Color mul)
    {
        // Renderers are gathered only on the first call; anything added under the object later is
        // never tinted.
        if (!collected)
        {
            collected = true;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer or TrailRenderer or LineRenderer) continue;
                // Parts under a Deco, such as the added lollipop, keep their own colours.
                if (r.GetComponentInParent<SugarRushLook.Deco>()) continue;
                // Reading .materials gives this renderer its own material copies, so tinting never
                // reaches other items that share the material.
                foreach (Material m in r.materials)
                {
                    if (m != null && m.HasProperty("_Tint")) tints.Add((m, m.GetColor("_Tint")));
                }
            }
        }
        foreach ((Material mat, Color orig) in tints)
        {
            // Alpha is kept. For example, an original red of 0.8 times 1.25 gives 1.0.
            if (mat != null) mat.SetColor("_Tint", new Color(orig.r * mul.r, orig.g * mul.g, orig.b * mul.b, orig.a));
        }
    }

    /// <summary>The tint multiplier for a tree colour — a light wash, so the item still reads as the thing it is.</summary>
    public static Color Multiplier(Color c)
    {
        if (c == Trees.Plain) return Color.white;
        if (c == Trees.Worn) return new Color(0.72f, 0.62f, 0.52f);
        if (c == Trees.Steel) return new Color(0.78f, 0.95f, 1.25f);
        if (c == Trees.Gold) return new Color(1.25f, 1.02f, 0.55f);
        if (c == Trees.Dark) return new Color(0.78f, 0.45f, 1.2f);
        if (c == Trees.Saint) return new Color(1.15f, 1.12f, 0.95f);
        // Unknown colours leave the item unchanged.
        return Color.white;
    }
}
