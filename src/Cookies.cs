/*
 * Called with an eaten item and its eater, the eater's own client lowers Petrify and Injury by the
 * configured cookie amounts, each clamped at zero and scaled from whole units to hundredths; any
 * exception is logged as a warning.
 */
using UnityEngine;

namespace PeakRoguelike
{
    // Scout Cookies. Eating one heals some glass (when the eater has any) and
    // some injury, by the configured amounts.
    internal static class Cookies
    {
        internal static bool Is(Item item) =>
            item != null && Items.Key(item).Contains("cookie");

        internal static void Eaten(Item item, Character eater)
        {
            try
            {
                if (!ModConfig.ItemTrees.Value || !Is(item) || eater == null || !eater.IsLocal) return;
                CharacterAfflictions aff = eater.refs.afflictions;
                int glass = Mathf.Max(0, ModConfig.CookieGlass.Value);
                // Example: a configured injury of 25 becomes 0.25, while a negative value becomes
                // 0 and skips the injury step.
                float injury = Mathf.Max(0f, ModConfig.CookieInjury.Value) * 0.01f;
                if (glass > 0 && eater.data.petrifyAmount > 0f)
                    aff.SubtractStatus(CharacterAfflictions.STATUSTYPE.Petrify, glass * 0.01f, false, false);
                if (injury > 0f)
                    aff.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, injury, false, false);
                Plugin.Log.LogInfo($"Scout Cookies bite: {glass} glass, {injury * 100f:0.#} injury.");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Cookie heal failed: {ex.Message}"); }
        }
    }
}
