using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakRoguelike.Tests;

/// <summary>What a player does with their hands: give, hold, click.</summary>
internal static class Hands
{
    public static Item Prefab(string name) => ItemDatabase.Instance.itemLookup.Values.First(i => i.gameObject.name == name);

    /// <summary>Puts an item in the first free pocket and takes it in hand.</summary>
    public static Item Hold(Character me, string prefab)
    {
        me.player.AddItem(Prefab(prefab).itemID, null, out var slot);
        me.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
        return me.data.currentItem;
    }

    /// <summary>The scout walks up to a crate and opens it.</summary>
    public static Luggage Open(Character me, Luggage crate)
    {
        me.WarpPlayerRPC(crate.transform.position + Vector3.back, false);
        crate.Interact_CastFinished(me);
        Engine.Frame();
        return crate;
    }

    /// <summary>Picks a card on the open choice screen and confirms it.</summary>
    public static void Take(UnityEngine.InputSystem.Key card)
    {
        GameFixture.Tap(card);
        GameFixture.Tap(UnityEngine.InputSystem.Key.Enter);
        Engine.Run(0.6f);
    }

    public static void Click(Button button) => button.OnPointerClick(new PointerEventData(EventSystem.current));

    /// <summary>Every text on screen.</summary>
    public static string[] Texts() =>
        Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None).Select(t => t.text).ToArray();

    /// <summary>The open choice screen's card titles, as drawn.</summary>
    public static string[] Cards() =>
        Object.FindObjectsByType<CardView>(FindObjectsSortMode.None).Select(c => c.Spec.Title).ToArray();
}
