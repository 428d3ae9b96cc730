/*
 * Carries one offer's data as public fields with no behaviour; ExtraSlot is nullable, so it can be
 * absent.
 */
using UnityEngine;

namespace PeakRoguelike;

internal class Offer
{
    public OfferKind Kind;
    public Item CrateItem;
    public Item Grant;
    public TreeDef Tree;
    public CraftDef Craft;
    public int Level;
    public int Branch;
    public bool Merge;
    public byte Slot;
    public byte? ExtraSlot;
    public ushort Carried;
    public int Have;
    public bool Fresh;
}
