using System;
using System.Linq;

namespace PeakRoguelike;

// One ingredient of a recipe.
internal class Ingredient
{
    public string Name = "";
    /// <summary>
    /// With no matcher set, the ingredient never matches an item.
    /// </summary>
    public Func<Item, bool> Match = _ => false;
    /// <summary>
    /// With no check set, the ingredient is always ready.
    /// </summary>
    public Func<bool> Ready = () => true;
    public string Gift;
    public bool FromTree;
    public Func<ItemSlot, bool> SlotReady;
    public Func<ItemSlot, bool> Prefer;
}

internal class Recipe
{
    public string Id = "";
    public string Name = "";
    public string Desc = "";
    public Ingredient[] Ingredients = Array.Empty<Ingredient>();
    public Func<bool> Unlocked = () => true;
    public string Result;
    public CraftId Craft;
    public string ResultIconRole = "";
    /// <summary>
    /// Uses treats a crate item as part of the recipe if its tree is listed here, even when no
    /// ingredient matches it.
    /// </summary>
    public TreeId[] Trees = Array.Empty<TreeId>();

    // A crate item counts when its tree is one of the recipe's or an ingredient matches it.
    public bool Uses(Item crateItem) => Trees.Contains(PeakRoguelike.Trees.Classify(crateItem)) || Ingredients.Any(i => i.Match(crateItem));
}
