using System;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;

namespace PeakRoguelike
{
    // Extra inventory slots for relics. A backpack on the ground can offer a
    // card through Storage, the slot lookup reaches the extra slots, and
    // incoming inventory syncs resize the slot array to fit.
    [HarmonyPatch]
    internal static class StoragePatches
    {
        // Slot ids from here up are not pockets, so no pocket array reaches this length.
        private const int ReservedSlotId = 250;

        [HarmonyPrefix, HarmonyPatch(typeof(Backpack), nameof(Backpack.Interact))]
        private static bool PackCard(Backpack __instance, Character interactor)
        {
            // Only a pack lying on the ground offers a card. Held or equipped packs keep the
            // vanilla interact.
            if (__instance.itemState != ItemState.Ground) return true;
            // Returning false skips the vanilla interact only when Storage made an offer. On an
            // exception the vanilla interact still runs.
            try { return !Storage.OfferFromGround(__instance, interactor); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Storage: pack card failed: {ex.Message}"); return true; }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.GetItemSlot))]
        private static bool ExtraPockets(Player __instance, byte slotID, ref ItemSlot __result)
        {
            if (!ModConfig.Storage.Value) return true;
            // Extra slot id N sits at index N-1, so id 4 is at index 3. Any mismatch falls back to
            // the vanilla lookup.
            if (slotID < 4 || slotID >= ReservedSlotId) return true;
            ItemSlot[] slots = __instance.itemSlots;
            int i = slotID - 1;
            if (slots == null || i >= slots.Length || slots[i] == null || slots[i].itemSlotID != slotID) return true;
            __result = slots[i];
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SyncInventoryRPC))]
        private static bool SizedSync(Player __instance, byte[] data, bool forceSync)
        {
            // Non-forced syncs on the master client are left alone. Everywhere else the slot array
            // is resized to the incoming count before the vanilla RPC reads it.
            if (!forceSync && PhotonNetwork.IsMasterClient) return true;
            InventorySyncData sync = IBinarySerializable.GetFromManagedArray<InventorySyncData>(data);
            // Empty counts, or counts reaching the reserved ids, are not resized.
            if (sync.slots == null || sync.slots.Length == 0 || sync.slots.Length >= ReservedSlotId) return true;
            Storage.Resize(__instance, sync.slots.Length, false);
            return true;
        }

        // After the vanilla drop, the local player also drops every droppable
        // item from the slots past the first three, stacked above the body.
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropAllItems))]
        private static void DropExtras(CharacterItems __instance)
        {
            Character ch = __instance.character;
            if (ch == null || !ch.IsLocal || ch.player == null) return;
            ItemSlot[] slots = ch.player.itemSlots;
            Vector3 at = ch.GetBodypart(BodypartType.Hip).transform.position + Vector3.up * 2f;
            // Indexes 0 to 2 are left to the vanilla drop.
            for (int i = 3; i < slots.Length; i++)
            {
                ItemSlot s = slots[i];
                if (s == null || s.IsEmpty() || !s.prefab.UIData.canDrop) continue;
                // Sent to all clients so every copy of the inventory drops the item.
                __instance.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, Storage.IdOf(i), at);
                // Each item starts half a unit above the last, beginning 2 units above the hip.
                at += Vector3.up * 0.5f;
            }
        }

        // Lets Storage handle the pocket keys before the vanilla switching runs.
        [HarmonyPrefix, HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DoSwitching))]
        private static void PocketKeys(CharacterItems __instance)
        {
            Character ch = __instance.character;
            if (ch == null || !ch.IsLocal || ch.player == null) return;
            Storage.HandleKeys(__instance, ch);
        }
    }
}
