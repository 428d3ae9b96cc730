using System.Collections.Generic;

namespace PeakRoguelike
{
    /// <summary>
    /// One craft's copy: a name and a description per level.
    /// </summary>
    public class CraftDef
    {
        /// <summary>
        /// Must match the dictionary key it is stored under.
        /// </summary>
        public CraftId Id;
        public string Name = "";
        public string Role = "";
        public PerkTheme Theme;
        public string[] Names = new string[0], Descs = new string[0];
        /// <summary>
        /// Descs is read with the same bound, so it needs at least as many entries as Names.
        /// </summary>
        public int Max => Names.Length;
        /// <summary>
        /// lv is clamped into 1..Max, so 0 reads the first entry and anything above Max reads the
        /// last. Names needs at least one entry, or the index comes out as -1.
        /// </summary>
        public string NameAt(int lv) => Names[UnityEngine.Mathf.Clamp(lv, 1, Max) - 1];
        public string DescAt(int lv) => Descs[UnityEngine.Mathf.Clamp(lv, 1, Max) - 1];
    }

    /// <summary>
    /// The craftable fused items and their copy.
    /// </summary>
    internal static class Crafts
    {
        public static readonly Dictionary<CraftId, CraftDef> All = new Dictionary<CraftId, CraftDef>
        {
            [CraftId.Jetpack] = new CraftDef
            {
                Id = CraftId.Jetpack,
                Name = "Jetpack", Role = "Jetpack", Theme = PerkTheme.Climber,
                Names = new[] { "Jetpack" },
                Descs = new[] { "Fused: more fuel." },
            },
            [CraftId.SugarRush] = new CraftDef
            {
                Id = CraftId.SugarRush,
                Name = "Sugar-Rush", Role = "EnergyDrink", Theme = PerkTheme.Mountaineer,
                Names = new[] { "Sugar-Rush Cocktail" },
                Descs = new[] { "A full energy drink and lollipop.\nThe crash is a healing sleep." },
            },
            [CraftId.FaerieLantern] = new CraftDef
            {
                Id = CraftId.FaerieLantern,
                Name = "Faerie Lantern", Role = "FaerieLantern", Theme = PerkTheme.Explorer,
                Names = new[] { "Faerie Lantern" },
                Descs = new[] { "Fused: wider, stronger\nand longer-burning." },
            },
        };

        /// <summary>
        /// Null for any id not in All, CraftId.None included.
        /// </summary>
        public static CraftDef Get(CraftId id) => All.TryGetValue(id, out var d) ? d : null;

        /// <summary>
        /// Tied to the Leveling setting, not ItemTrees.
        /// </summary>
        public static bool On => ModConfig.Leveling.Value;

        /// <summary>The multiplier a craft's effect is scaled by (1 when item trees are
        /// off or the craft has none).</summary>
        public static float Twist(CraftId id)
        {
            // With item trees off, every craft scales by exactly 1.
            if (!ModConfig.ItemTrees.Value) return 1f;
            switch (id)
            {
                case CraftId.Jetpack: return ModConfig.JetpackFuel.Value;
                case CraftId.FaerieLantern: return ModConfig.FaerieBoost.Value;
                default: return 1f;   // the drink's value point is its own effects
            }
        }

        /// <summary>Which craft a live item is: the jetpack, a faerie lantern, or a marked
        /// sugar-rush item. None otherwise.</summary>
        public static CraftId Classify(Item item)
        {
            // Order matters. A jetpack wins before the lantern or marker checks, and a lantern
            // only counts when it is also a faerie one.
            if (item == null) return CraftId.None;
            if (item.GetComponent<JetpackItem>()) return CraftId.Jetpack;
            if (item.GetComponent<Lantern>() && Items.IsFaerie(item)) return CraftId.FaerieLantern;
            if (SugarRush.IsMarked(item)) return CraftId.SugarRush;
            return CraftId.None;
        }
    }
}
