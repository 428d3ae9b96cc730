/*
 * Runs after the inventory UI sets a slot, copying the slot's item data into the UI element and
 * redrawing its name when they differ, and logs a warning instead of throwing on failure.
 */
using System;
using HarmonyLib;

namespace PeakRoguelike
{
    [HarmonyPatch]
    static class FreshBoxData
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.SetItem))]
        private static void Refresh(InventoryItemUI __instance, ItemSlot slot)
        {
            try
            {
                // Casting both sides to object makes this a plain reference check, so an element
                // already showing the same data instance is skipped.
                if (__instance.isBackpack || slot == null || slot.IsEmpty() || (object)__instance._itemData == (object)slot.data)
                    return;

                __instance._itemData = slot.data;
                __instance.UpdateNameText();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Item box refresh failed: " + e.Message);
            }
        }
    }

}
