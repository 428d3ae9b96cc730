using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace PeakRoguelike;

// Carrying a Flare buys one reroll, and lighting one calls a supply drop.
[HarmonyPatch]
internal static class Flares
{
    private static GameObject smoke;

    /// <summary>
    /// Only unlit Flares count; a burning one cannot pay for a reroll.
    /// </summary>
    private static bool IsFlare(ItemSlot s) => s != null && !s.IsEmpty() && s.prefab != null
        && s.prefab.GetComponent<Flare>() != null && !Lit(s.data);

    /// <summary>
    /// False when there is no data or no FlareActive entry.
    /// </summary>
    private static bool Lit(ItemInstanceData data) =>
        data != null && data.TryGetDataEntry(DataEntryKey.FlareActive, out BoolItemData b) && b.Value;

    // A Flare that is already burning is not a reroll.
    internal static bool Carrying() => ModConfig.FlareReroll.Value
        && Player.localPlayer is { } p && p.itemSlots.Append(p.tempFullSlot).Any(IsFlare);

    // Takes one: a Flare outside the selected slot first, else the first one found.
    internal static bool Spend()
    {
        Player p = Player.localPlayer;
        Character c = Character.localCharacter;
        if (p == null || c == null) return false;
        Optionable<byte> sel = c.refs.items.currentSelectedSlot;
        List<ItemSlot> all = p.itemSlots.Append(p.tempFullSlot).Where(IsFlare).ToList();
        // Flares in slots 0 and 2 with slot 0 selected: slot 2 is spent. If every Flare sits in
        // the selected slot, that one is used.
        ItemSlot s = all.FirstOrDefault(x => !sel.IsSome || sel.Value != x.itemSlotID) ?? all.FirstOrDefault();
        if (s == null) return false;
        if (Stacks.TakeOne(p, s.itemSlotID)) return true;
        // Read before the slot is emptied.
        bool held = sel.IsSome && sel.Value == s.itemSlotID;
        // No stack to take from: empty the slot, and unequip it if it was in hand.
        p.EmptySlot(Optionable<byte>.Some(s.itemSlotID), true);
        if (held) c.refs.items.EquipSlot(Optionable<byte>.None);
        return true;
    }

    // The smoke of a real Flare, found once in the item database.
    internal static GameObject SmokePrefab()
    {
        // Cached once found; while none is found, each call searches the database again.
        if (smoke == null)
            smoke = (Items.Database.Select(i => i != null ? i.GetComponent<Flare>() : null)
                .FirstOrDefault(f => f != null && f.flareVFXPrefab != null))?.flareVFXPrefab.gameObject;
        return smoke;
    }

    // A Flare lit by the local player calls a supply drop.
    [HarmonyPatch(typeof(Flare), nameof(Flare.LightFlare))] [HarmonyPostfix]
    private static void OnLit(Flare __instance)
    {
        try
        {
            if (!ModConfig.FlareSupplyDrop.Value || __instance == null || __instance.item == null) return;
            Character who = __instance.item.holderCharacter;
            // Only the holder's own client requests the drop.
            if (who == null || !who.IsLocal) return;
            // Not on the peak.
            if (Singleton<MountainProgressHandler>.Instance is { } peak && peak.IsAtPeak(who.Center)) return;
            // Once per Flare, or every lighting of it calls another drop
            if (!answered.Add(__instance)) return;
            Plugin.Log.LogInfo("Flare lit by " + who.characterName + ": calling a supply drop.");
            SupplyDrop.Request(who.Center, who.data.lookDirection_Flat, who.characterName);
        }
        catch (System.Exception e) { Plugin.Log.LogError($"Flare supply drop failed: {e}"); }
    }

    /// <summary>
    /// Holds each answered Flare; the code here never removes entries.
    /// </summary>
    private static readonly HashSet<Flare> answered = new();
}
