using System.Linq;
using UnityEngine;

namespace PeakRoguelike;

// Content reaches `effects' as floats: 0.19999999 of stamina, 30.0000038 seconds, 4.999996 metres.
// The player should see round figures they can work with.
//
// Values below Sliver are left alone: 0.00008 of clarity does not display as 0.25.
internal static class Amount
{
    public const float Sliver = 0.19f;

    private static readonly float[] Easy = [0.25f, 1f / 3, 0.5f, 2f / 3, 0.75f, 1f];
    private const float Close = 0.02f;

    /// <summary>
    /// Magnitudes under Sliver pass through unchanged. Above 1.001 they round to the nearest half,
    /// and in between they take the nearest easy fraction. The sign is kept: -0.49 -&gt; -0.5.
    /// </summary>
    public static float Snap(float v)
    {
        var a = Mathf.Abs(v);
        if (a < Sliver) return v; // genuine sliver, leave it
        var snapped = a > 1.001f
            ? Mathf.Round(a * 2f) / 2f                   // 1.4999999 -> 1.5
            : Easy.OrderBy(e => Mathf.Abs(e - a)).First(); // 0.6 -> 0.6666667
        return Mathf.Sign(v) * snapped;
    }

    /// <summary>
    /// Values under 10 s round to half seconds, but never below 0.5, so 0.1 shows as 0.5.
    /// </summary>
    public static float SnapSeconds(float s)
        => s < 10 ? Mathf.Max(0.5f, Mathf.Round(s * 2) / 2)
                  : Mathf.Round(s); // 30.0000038 -> 30

    public static string Percent(float a)
    {
        // From 10% upward the figure is a whole number. Below that it gets one decimal: 0.034 ->
        // 3.4%.
        var p = a * 100;
        return p >= 10 ? $"{Mathf.RoundToInt(p)}%" : $"{p:0.#}%";
    }

    public static string Of(float v, string noun)
    {
        var a = Mathf.Abs(v);
        return a >= 0.98f ? $"all of {noun}" : $"{Percent(a)} of {noun}";
    }

    // A meter or a status: a value within Close of 1 reads as the whole meter, "100%".
    public static string Bars(float v, string noun)
    {
        var a = Mathf.Abs(v);
        return (Mathf.Abs(a - 1) <= Close ? "100%" : Percent(a)) + " " + noun;
    }

    public static string Seconds(float s)
    {
        // Minutes are used only near a multiple of 30 s, so 100 stays as 100s.
        if (s >= 60 && Mathf.Abs(s / 30 - Mathf.Round(s / 30)) < Close) // 90 -> 1.5 min
            return $"{Mathf.Round(s / 30) / 2:0.#} min";
        return $"{SnapSeconds(s):0.#}s";
    }

    public static string Metres(float m) => $"{Mathf.RoundToInt(m)}m";
}
