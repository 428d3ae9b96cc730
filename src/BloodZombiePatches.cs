using HarmonyLib;
using Photon.Pun;
using System.Linq;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>Behaviour tweaks for the mod's own mushroom zombies.</summary>
[HarmonyPatch]
internal static class BloodZombiePatches
{
    /// <summary>Our zombies never take a target that stands in a sanctuary or is veiled.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MushroomZombie), nameof(MushroomZombie.TargetIsValid))]
    private static void NotOnSafeGround(MushroomZombie __instance, Character target, ref bool __result)
    {
        // Only ever withdraws a target that was already valid, and only for this mod's zombies;
        // every other zombie is left as the game decides.
        if (!__result || target == null || !BloodZombies.IsOurs(__instance)) return;
        if (Sanctuary.Safe(target) || Squad.Veiled(target)) __result = false;
    }

    /// <summary>Our zombies stay down for a configurable fraction of the usual knockdown time.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.Fall))]
    private static void QuickerUp(Character __instance, ref float seconds)
    {
        if (!__instance.isZombie) return;
        var bm = __instance.GetComponent<MushroomZombie>();
        // Clamp01 keeps a bad setting from lengthening the knockdown: 0.5 turns 4 seconds into 2,
        // anything above 1 acts as 1, and 0 or below means no knockdown.
        if (bm != null && BloodZombies.IsOurs(bm)) seconds *= Mathf.Clamp01(ModConfig.BmZombieKnockdown.Value);
    }
}

/// <summary>Borrowed, never bundled: the break effects and sounds of a bridge and a crumbling piton already loaded by the game.
/// Each is looked up at most every 15 seconds until one is found.</summary>
internal static class Templates
{
    private static BreakableBridge bridge;
    private static ShittyPiton piton;
    private static float nextBridgeLook, nextPitonLook;

    public static BreakableBridge Bridge
    {
        get
        {
            // Once found, the result is kept. A failed search waits 15 seconds before the next,
            // because FindObjectsOfTypeAll goes through every loaded object.
            if (bridge != null || Time.time < nextBridgeLook) return bridge;
            nextBridgeLook = Time.time + 15f;
            bridge = Resources.FindObjectsOfTypeAll<BreakableBridge>().FirstOrDefault(b => b != null);
            if (bridge != null) Plugin.Log.LogInfo("Borrowing bridge break effects from " + bridge.name + ".");
            return bridge;
        }
    }

    public static ShittyPiton Piton
    {
        get
        {
            if (piton != null || Time.time < nextPitonLook) return piton;
            nextPitonLook = Time.time + 15f;
            // Pitons without a crack object are skipped, since BrittlePiton clones that object.
            piton = Resources.FindObjectsOfTypeAll<ShittyPiton>().FirstOrDefault(p => p != null && p.crack != null);
            if (piton != null) Plugin.Log.LogInfo("Borrowing crumbling piton effects from " + piton.name + ".");
            return piton;
        }
    }

    public static void PlayAll(SFX_Instance[] sounds, Vector3 at)
    {
        if (sounds == null) return;
        foreach (var sound in sounds)
            if (sound != null) sound.Play(at);
    }
}
