/*
 * Adds the effects of lower items to one that has just been eaten. Apply picks which base items to
 * stack, either from the eaten item's position in a fixed line or from its sugar-rush mark.
 * ApplyEffects then replays each of those items' prefab actions straight onto the consumer's
 * afflictions and stamina. Only the local consumer is handled, and only while stats and levelling
 * are on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike
{
    /// <summary>
    /// Eating a food or drink that sits higher in its line also applies the
    /// effects of the items listed before it; a sugar-rush marked item applies
    /// the sports drink's and the lollipop's. The effects are read off each
    /// item's own prefab actions (see <see cref="ApplyEffects"/>).
    /// </summary>
    internal static class Stacking
    {
        /// <summary>
        /// Each line runs from low to high, and an item stacks every entry that comes before its
        /// own.
        /// </summary>
        private static readonly string[] Food = { "TrailMix", "Granola" };
        private static readonly string[] Drink = { "SportsDrink", "EnergyDrink" };

        internal static void Apply(Item item, Character consumer)
        {
            if (!Stats.On || !ModConfig.Leveling.Value || consumer == null || !consumer.IsLocal) return;
            var kinds = new List<string>();
            if (SugarRush.IsMarked(item))
            {
                kinds.Add("SportsDrink");
                kinds.Add("Lollipop");
            }
            else
            {
                foreach (string[] line in new[] { Food, Drink })
                {
                    // The item is matched by itemID against each role's prefab. The index is -1
                    // when the item is in neither line and 0 for the first entry, which has
                    // nothing below it; eating a Granola gives i = 1, so TrailMix is stacked.
                    int i = Array.FindIndex(line, role => Items.Find(role) is { } h && h.itemID == item.itemID);
                    if (i <= 0) continue;
                    kinds.AddRange(line.Take(i));
                }
            }
            foreach (string role in kinds)
            {
                var prefab = Items.Find(role);
                if (prefab != null) ApplyEffects(prefab, consumer);
            }
            if (kinds.Count > 0) Plugin.Log.LogInfo($"Stacked {string.Join(", ", kinds)} onto {item.gameObject.name}.");
        }

        /// <summary>
        /// This calls the character's affliction and stamina methods directly instead of running
        /// the actions, so the RunAction prefixes that scale consumables never touch these values.
        /// </summary>
        private static void ApplyEffects(Item prefab, Character c)
        {
            var afflictions = c.refs.afflictions;
            foreach (var action in prefab.GetComponents<Action_RestoreHunger>())
                afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, action.restorationAmount, false, false);
            foreach (var action in prefab.GetComponents<Action_GiveExtraStamina>())
                c.AddExtraStamina(action.amount);
            // Status changes that only apply to skeletons are skipped.
            foreach (var action in prefab.GetComponents<Action_ModifyStatus>())
            {
                if (action.ifSkeleton) continue;
                // A negative change is passed to SubtractStatus as a positive amount, so -0.3
                // subtracts 0.3.
                if (action.changeAmount < 0f)
                    afflictions.SubtractStatus(action.statusType, -action.changeAmount, false, false);
                else
                    afflictions.AddStatus(action.statusType, action.changeAmount);
            }
            foreach (var action in prefab.GetComponents<Action_ApplyInfiniteStamina>())
                Relics.GiveInfiniteStamina(c, action.buffTime);
            foreach (var action in prefab.GetComponents<Action_ApplyAffliction>())
            {
                if (action.affliction != null)
                    afflictions.AddAffliction(Relics.Copy(action.affliction));
                if (action.extraAfflictions == null) continue;
                foreach (var fliction in action.extraAfflictions)
                    if (fliction != null) afflictions.AddAffliction(Relics.Copy(fliction));
            }
        }
    }
}
