using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// Recolours a blood tornado for the ground it rises on: snow, fire or gloom (sand is the game's
/// own look). Each renderer gets its own material copies, as ItemTint does, so the game's other
/// tornadoes keep their colours; particles take the colour as their start colour.
/// </summary>
internal static class Tint
{
    private static readonly Color SnowColor = new(0.86f, 0.93f, 1f);
    private static readonly Color FireColor = new(1f, 0.38f, 0.1f);
    private static readonly Color GloomColor = new(0.45f, 0.22f, 0.62f);

    internal static void Snow(GameObject go) => Apply(go, SnowColor);
    internal static void Fire(GameObject go) => Apply(go, FireColor);
    internal static void Gloom(GameObject go) => Apply(go, GloomColor);

    private static void Apply(GameObject go, Color color)
    {
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            // Reading .materials makes this renderer's own copies.
            foreach (var m in r.materials)
            {
                if (m == null) continue;
                foreach (var prop in new[] { "_Color", "_BaseColor", "_Tint" })
                    if (m.HasProperty(prop)) m.SetColor(prop, new Color(color.r, color.g, color.b, m.GetColor(prop).a));
            }
        }
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.startColor = color;
        }
    }
}
