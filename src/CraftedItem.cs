/*
 * Awake classifies the item and caches its status field, gloom-safe zone and fog-dispel field,
 * storing their radii and rates as bases. Each frame, Update scales those bases by Crafts.Twist
 * for a Faerie Lantern, then tints the item once. Sugar Rush and unclassified items are left
 * untouched.
 */
using System.Linq;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// A crafted item: Faerie Lantern tunes the light effect it already ships. Crafted items get their
/// colour here too.
/// </summary>
public class CraftedItem : MonoBehaviour
{
    public Item Item;
    public CraftId Craft;

    private Lantern lantern;
    private StatusField field;
    private Peak.GloomSafeZone zone;
    private DispelFogField fog;
    /// <summary>
    /// Read once in Awake and only multiplied from in Update, so values never compound: a base
    /// radius of 4 with a twist of 1.5 stays 6 every frame.
    /// </summary>
    private float baseRadius, baseAmount, baseZone, baseZoneVisual, baseFogIn, baseFogOut;
    private float[] baseExtra = [];
    private readonly ItemTint tint = new();
    private bool tinted;

    private void Awake()
    {
        Item = GetComponent<Item>();
        Craft = Crafts.Classify(Item);
        lantern = GetComponent<Lantern>();
        field = GetComponent<StatusField>();
        zone = GetComponent<Peak.GloomSafeZone>();
        fog = GetComponent<DispelFogField>();
        if (field)
        {
            baseRadius = field.radius;
            baseAmount = field.statusAmountPerSecond;
            // A null list of extra statuses gives an empty array, so the scaling loop in Update
            // runs zero times.
            baseExtra = field.additionalStatuses?.Select(s => s.statusAmountPerSecond).ToArray() ?? [];
        }
        if (zone)
        {
            baseZone = zone.statusProtectionRadius;
            baseZoneVisual = zone.visualRadius;
        }
        if (fog)
        {
            baseFogIn = fog.innerRadius;
            baseFogOut = fog.outerRadius;
        }
    }

    private void Update()
    {
        if (Craft == CraftId.None || Craft == CraftId.SugarRush) return;
        float t = Crafts.Twist(Craft);
        if (Craft == CraftId.FaerieLantern)
        {
            if (field)
            {
                field.radius = baseRadius * t;
                field.statusAmountPerSecond = baseAmount * t;
                if (field.additionalStatuses != null)
                    for (int i = 0; i < field.additionalStatuses.Count && i < baseExtra.Length; i++)
                        field.additionalStatuses[i].statusAmountPerSecond = baseExtra[i] * t;
            }
            if (zone)
            {
                zone.statusProtectionRadius = baseZone * t;
                zone.visualRadius = baseZoneVisual * t;
            }
            if (fog)
            {
                fog.innerRadius = baseFogIn * t;
                fog.outerRadius = baseFogOut * t;
            }
        }
        // Runs on the first Update only. Gold applies when crafting and item tinting are on;
        // otherwise Plain maps to white, which leaves colours unchanged.
        if (!tinted)
        {
            tinted = true;
            tint.Apply(gameObject, ItemTint.Multiplier(Crafts.On && ModConfig.TintItems.Value ? Trees.Gold : Trees.Plain));
        }
    }
}
