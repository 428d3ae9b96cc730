/*
 * Harmony patches that reweight the item pools chests and luggage draw from. The prefix on
 * GetRandomItems records the pool being drawn in a shared static field. The postfix on
 * ValidateSpawnPoolDictionary reads that recorded pool to tell crates from luggage. It then scales
 * each item's weight by the Curve row for its rarity at the current Stage, adds sunscreen and
 * antidote to crates and sets every tree's base item to one shared weight.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace PeakRoguelike
{
    /// <summary>
    /// Reweights what chests and luggage draw: by the map stage and the item's rarity, with the
    /// tree items evened out and a few of the mod's own items added to the crates.
    /// </summary>
    [HarmonyPatch]
    internal static class LootCurve
    {
        /// <summary>
        /// The pool passed to the latest GetRandomItems call; Reweight reads it as the pool whose
        /// dictionary it is changing.
        /// </summary>
        private static SpawnPool drawing;
        /// <summary>
        /// Base item of each tree, built on first use and rebuilt whenever any cached entry
        /// compares equal to null.
        /// </summary>
        private static List<Item> bases;

        /// <summary>The map segment being played, 0 to 4.</summary>
        public static int Stage
        {
            get
            {
                try
                {
                    var map = Singleton<MapHandler>.Instance;
                    // The clamp keeps Stage a valid column index into Curve's five stages; a
                    // missing map counts as stage 0.
                    return map != null ? Mathf.Clamp(map.currentSegment, 0, 4) : 0;
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>How much an item's weight is scaled at this stage, by its rarity.</summary>
        public static float Multiplier(Item item)
        {
            var data = item.GetComponent<LootData>();
            // Antidotes are weighed as the second rarity.
            int? rarity = Items.IsAntidote(item) ? 1 : data != null ? (int)data.Rarity : (int?)null;
            // For example, rarity 3 at stage 4 gives 2.5; an item without LootData, or a rarity
            // outside the seven Curve rows, keeps a scale of 1.
            if (rarity is int r && r >= 0 && r < Curve.Length) return Curve[r][Stage];
            return 1f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(LootData), "GetRandomItems")]
        private static void Drawing(SpawnPool spawnPool)
        {
            drawing = spawnPool;
        }

        private static List<Item> Bases()
        {
            if (bases != null && bases.All(b => b != null)) return bases;
            bases = Trees.All.Keys.Select(id => Items.Find(Trees.BaseRole(id))).Where(i => i != null).ToList();
            return bases;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LootData), "ValidateSpawnPoolDictionary")]
        private static void Reweight(Dictionary<ushort, int> spawnPoolDictionary)
        {
            if (!ModConfig.Leveling.Value || spawnPoolDictionary == null) return;

            bool crate = Crates.Contains(drawing);
            bool luggage = drawing.ToString().StartsWith("Luggage");
            bool equal = crate && ModConfig.EqualTreeItems.Value;
            var baseIds = equal ? Bases().Select(b => b.itemID).ToHashSet() : new HashSet<ushort>();

            // One ticket: the bandage's weight, or else the middle weight of the pool.
            int ticket = 0;
            if (crate)
            {
                Item bandage = Items.Find("Bandage");
                // With no bandage in the pool, the middle of the sorted weights is used: weights
                // 10, 20, 30, 40 give ElementAt(2), which is 30. An empty pool uses 50.
                ticket = bandage != null && spawnPoolDictionary.TryGetValue(bandage.itemID, out int held)
                    ? held
                    : spawnPoolDictionary.Count > 0
                        ? spawnPoolDictionary.Values.OrderBy(v => v).ElementAt(spawnPoolDictionary.Count / 2)
                        : 50;
            }

            Item sunscreen = crate ? Items.Database.FirstOrDefault(Items.IsSunscreen) : null;
            // Sunscreen is added only when the pool lacks it, while the antidote's weight is
            // always overwritten. Both still pass through the scaling loop below, which multiplies
            // them by 10 and their rarity scale.
            if (sunscreen != null && !spawnPoolDictionary.ContainsKey(sunscreen.itemID))
                spawnPoolDictionary[sunscreen.itemID] = Mathf.Max(1, Mathf.RoundToInt(ticket * ModConfig.SunscreenWeight.Value));

            Item antidote = crate ? Items.Find("Antidote") : null;
            if (antidote != null)
                spawnPoolDictionary[antidote.itemID] = Mathf.Max(1, Mathf.RoundToInt(ticket * ModConfig.AntidoteWeight.Value));

            foreach (ushort id in spawnPoolDictionary.Keys.ToList())
            {
                if (!Items.TryGet(id, out Item item)) continue;
                if (luggage && Items.IsEarnedOnly(item))
                {
                    spawnPoolDictionary.Remove(id);
                    continue;
                }
                // Base items are skipped here because the block after the loop sets their final
                // weights outright.
                if (equal && baseIds.Contains(id)) continue;

                float scale = ModConfig.RarityCurve.Value ? Multiplier(item) : 1f;
                if (crate && Stage == 0 && Trees.Classify(item) == default && !Items.IsSunscreen(item) && !Items.IsAntidote(item))
                    scale *= Mathf.Max(0f, ModConfig.ShoreOtherItems.Value);
                if (Items.IsBookOfBones(item))
                    scale *= Mathf.Max(0f, ModConfig.BookOfBonesWeight.Value);

                // Multiplying by 10 keeps small scales from rounding away: 20 × 10 × 0.05 gives
                // 10, where 20 × 0.05 would give 1. A result of 0 or less drops the item from the
                // pool.
                int weight = Mathf.RoundToInt(spawnPoolDictionary[id] * 10f * scale);
                if (weight <= 0) spawnPoolDictionary.Remove(id);
                else spawnPoolDictionary[id] = weight;
            }

            if (equal)
            {
                // Every tree's base item at the same weight, less for a tree already maxed.
                foreach (ushort id in baseIds)
                {
                    float scale = Items.TryGet(id, out Item item) && RunState.IsMaxed(Trees.Classify(item))
                        ? Mathf.Clamp01(ModConfig.MaxedTreeWeight.Value)
                        : 1f;
                    if (item != null && Items.IsAntidote(item))
                        scale *= Mathf.Max(0f, ModConfig.AntidoteWeight.Value);
                    // ticket × 10 puts base items on the same ×10 scale the loop applied, so an
                    // unmaxed base item equals an unscaled ticket-weight item. The Max(1, …) keeps
                    // it drawable.
                    spawnPoolDictionary[id] = Mathf.Max(1, Mathf.RoundToInt(ticket * 10 * scale));
                }
            }

            // Receives the unscaled ticket, not the ×10 weights now in the pool.
            if (crate) Luck.PullIngredients(spawnPoolDictionary, ticket);
        }

        // Per rarity, the scale at each of the five stages.
        private static readonly float[][] Curve =
        {
            new[] { 1.3f, 1.1f, 1f, 0.8f, 0.6f },
            new[] { 1f, 1f, 1f, 1f, 1f },
            new[] { 0.5f, 0.8f, 1.2f, 1.6f, 2f },
            new[] { 0.3f, 0.6f, 1.2f, 1.8f, 2.5f },
            new[] { 0.15f, 0.4f, 1.2f, 2f, 3f },
            new[] { 0.05f, 0.2f, 1f, 1.8f, 2.5f },
            new[] { 0.05f, 0.2f, 1f, 1.8f, 2.5f },
        };

        /// <summary>
        /// The SpawnPool value with only bit n set.
        /// </summary>
        private static SpawnPool Bit(int n) => (SpawnPool)(1 << n);

        /// <summary>
        /// Pools treated as crates by Reweight, each given as a single bit.
        /// </summary>
        internal static readonly HashSet<SpawnPool> Crates = new HashSet<SpawnPool>
        {
            Bit(10), Bit(11), Bit(26), Bit(12), Bit(24), Bit(13), Bit(28), Bit(29), Bit(14),
        };
    }
}
