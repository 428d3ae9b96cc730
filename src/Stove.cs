using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike
{
    // The Stove. A Campfire whose object name or display name contains
    // "Stove" counts as a stove. Food cooked on it is remembered by guid in a
    // room property, and eating that food later heals glass, split over the
    // food's uses.
    [HarmonyPatch]
    internal static class Stove
    {
        /// <summary>
        /// Each flag is a room property named this prefix plus the guid as 32 hex digits with no
        /// hyphens, so every player in the room reads the same key.
        /// </summary>
        private const string Prefix = "prl.sv.";
        private static readonly AccessTools.FieldRef<Campfire, Item> Cooking =
            AccessTools.FieldRefAccess<Campfire, Item>("currentlyCookingItem");

        private static bool IsStove(Campfire fire) =>
            fire.gameObject.name.IndexOf("Stove", StringComparison.OrdinalIgnoreCase) >= 0
            || (fire.nameOverride?.IndexOf("Stove", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;

        private static string Key(Guid guid) => Prefix + guid.ToString("N");

        internal static bool IsStoveItem(Item item) =>
            item != null && Items.Key(item).Contains("stove");

        /// <summary>
        /// Outside a room, or when the property is missing or not the bool true, food never counts
        /// as cooked.
        /// </summary>
        private static bool Cooked(Item item) =>
            item.data != null && PhotonNetwork.InRoom
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(Key(item.data.guid), out object v)
            && v is bool b && b;

        // Right before a stove finishes cooking, remember the guid of the food
        // on it. The flag is set to true and stays set.
        [HarmonyPrefix, HarmonyPatch(typeof(Campfire), nameof(Campfire.Interact_CastFinished))]
        private static void CookedOn(Campfire __instance)
        {
            try
            {
                // An unlit fire, or any campfire that is not a stove, adds no flag.
                if (!__instance.Lit || !IsStove(__instance) || !PhotonNetwork.InRoom) return;
                Item cooked = Cooking(__instance);
                if (cooked == null || cooked.data == null || !Relics.IsFood(cooked)) return;
                // The flag is only ever set to true here. It is never cleared.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [Key(cooked.data.guid)] = true });
                Plugin.Log.LogInfo($"Stove: cooked {cooked.gameObject.name} - it will heal glass.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Stove cooking hook failed: {ex.Message}"); }
        }

        // Heals the local eater's glass when the eaten food was cooked on a
        // stove; the configured amount is divided by the food's uses.
        internal static void Eaten(Item item, Character eater)
        {
            try
            {
                int glass = ModConfig.StoveGlass.Value;
                // Only the local eater heals, so each client heals just its own player.
                if (glass <= 0 || item == null || eater == null || !eater.IsLocal || !Cooked(item)) return;
                // Clamped to at least 1 so zero or negative uses never divide by zero. For
                // example, 30 glass over 3 uses heals 10 per bite, passed in as 0.10.
                int uses = Mathf.Max(1, item.totalUses);
                float amount = glass / (float)uses;
                eater.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Petrify, amount * 0.01f, false, false);
                Plugin.Log.LogInfo($"Stove food: {item.gameObject.name} healed {amount:0.#} glass.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Stove food heal failed: {ex.Message}"); }
        }
    }
}
