using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeakRoguelike;

// Every item that is the current sun's shade wears its NAME in red, and its card says so.
// An item's shade is memoised once the game's item database is loaded.
[HarmonyPatch]
internal static class SunMarks
{
    // Each item's shade, by item id.
    private static readonly Dictionary<ushort, RelicGem?> kinds = new();

    private static RelicGem? KindOf(Item item)
    {
        // A stored null is a hit too, so an item with no shade is not classified again.
        if (kinds.TryGetValue(item.itemID, out var k)) return k;
        // The first matching test wins, so an item that fits several shades takes the earliest.
        var tree = Trees.Classify(item);
        // Healing that is not a lantern is Tenacity's shade.
        if (Relics.IsHealing(item) && !Relics.IsLantern(item)) k = RelicGem.Tenacity;
        else if (tree is TreeId.Voltree or TreeId.Blazebloom
            || item.GetComponent<JetpackItem>() != null) k = RelicGem.Initiative;
        // Anything that grants infinite stamina.
        else if (item.GetComponent<Action_ApplyInfiniteStamina>() != null
            || item.GetComponents<Action_ApplyAffliction>().Any(a =>
            a.affliction is Peak.Afflictions.Affliction_InfiniteStamina
            || (a.extraAfflictions != null && a.extraAfflictions.Any(x => x is Peak.Afflictions.Affliction_InfiniteStamina)))) k = RelicGem.Ambition;
        // Everything else with more than one use is goods.
        else if (tree is TreeId.HoardingBelly or TreeId.Scoutmaster || item.totalUses > 1) k = RelicGem.Generosity;
        else k = null;
        // Memoised only once game data exists: before it every first query could misread the item.
        if (Items.Find(Trees.BaseRole(TreeId.Rope)) != null) kinds[item.itemID] = k;
        return k;
    }

    internal static bool Weakened(Item item) => KindOf(item) switch
    {
        RelicGem.Tenacity => Suns.Blue,
        RelicGem.Initiative => Suns.Red,
        RelicGem.Ambition => Suns.Yellow,
        RelicGem.Generosity => Suns.Green,
        _ => false,
    };

    // A card is weakened when its item is of the sun's shade: an item wears the name, so the
    // picture wears it too, in words the player already reads. Relic cards are never
    // touched. Cards match by icon: a card is a name and a picture, and that pair is the only
    // fingerprint of the item it shows.
    private const string CardLine = "sun weakens this.";
    internal static void MarkCard(CardSpec card)
    {
        // No mark on the card's data exists, so the icon is the link. Relic cards and withered
        // cards stay as they are.
        if (card.Style == CardStyle.Relic || card.Icon == null || card.Withered || card.Body.Contains(CardLine)) return;
        // Holding the relic of the sun's shade lifts the mark.
        if (!ModConfig.Suns.Value || Suns.Current is not { } red || (ModConfig.Relics.Value && RunState.Relics.ContainsKey(red))) return;
        // The first item with this icon is taken, so items that share an icon also share the mark.
        var item = Items.Database.FirstOrDefault(i => i != null && Items.Icon(i) == card.Icon);
        // Curio relic items are never marked.
        if (item == null || CurioRelics.KindOf(item) != Curio.None
            || KindOf(item) != red) return;
        card.Body += $"\n<b><color=#FF4A3A>The {Suns.ColorName(red).ToLowerInvariant()} sun weakens this.</color></b>";
    }

    // The name is painted last: a name that already carries the mark is left as it is.
    [HarmonyPostfix, HarmonyPatch(typeof(Item), nameof(Item.GetItemName))]
    [HarmonyPriority(Priority.Last)]
    private static void Red(Item __instance, ref string __result)
    {
        // On a failure, the warning is logged and the name stays as the game built it.
        try
        {
            // Priority.Last lets other name postfixes run first, and the prefix check stops a
            // second wrap.
            if (string.IsNullOrEmpty(__result) || __result.StartsWith("<color=#FF4A3A>") || !Weakened(__instance)) return;
            __result = $"<color=#FF4A3A>{__result}</color>";
        }
        catch (Exception e) { Plugin.Log.LogWarning("Sun mark: " + e.Message); }
    }

}
