using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>Adds the crafted items' components, and the tuned jetpack burn.</summary>
[HarmonyPatch]
internal static class CraftPatches
{
    /// <summary>
    /// This holds each mover's decay from before the first local jetpack use, so the prefix always
    /// divides that value and never one it already changed. Until then, VanillaJetpackDecay reports
    /// 20.
    /// </summary>
    private static readonly Dictionary<CharacterMovement, float> baseDecay = new();

    /// <summary>The vanilla per-second fuel burn (the jetpack craft divides this; configs work off it).</summary>
    internal static float VanillaJetpackDecay => baseDecay.Count > 0 ? baseDecay.Values.First() : 20f;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Item), "Start")]
    private static void Attach(Item __instance)
    {
        // This keeps one CraftedItem per item if Start runs again.
        if (__instance.GetComponent<CraftedItem>()) return;
        // Plain items and the Sugar-Rush drink get no CraftedItem.
        switch (Crafts.Classify(__instance))
        {
            case CraftId.None: return;
            case CraftId.SugarRush: return;
        }
        __instance.gameObject.AddComponent<CraftedItem>();
    }

    /// <summary>A marked drink reads as the Sugar-Rush craft.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Item), "GetName")]
    [HarmonyPriority(Priority.Low)]
    private static void CraftName(Item __instance, ref string __result)
    {
        // Low priority makes this postfix run after normal-priority ones, so its name is the one
        // that stays.
        if (Crafts.On && SugarRush.IsMarked(__instance))
            __result = Crafts.All[CraftId.SugarRush].NameAt(1);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterMovement), "TryJetpack")]
    private static void JetpackFuel(CharacterMovement __instance)
    {
        // Only the local character's burn is changed.
        if (__instance.character == null || !__instance.character.IsLocal) return;
        if (!baseDecay.TryGetValue(__instance, out float b0)) baseDecay[__instance] = b0 = __instance.jetpackFuelDecaySpeed;
        // The floor of 0.1 caps the cut at tenfold. For example, a base of 20 with t = 2 gives 10
        // per second.
        __instance.jetpackFuelDecaySpeed = b0 / Mathf.Max(0.1f, Crafts.Twist(CraftId.Jetpack));
        // The red-sun factor is held at 1 or more, so it never lowers the burn.
        if (Suns.Red) __instance.jetpackFuelDecaySpeed *= Mathf.Max(1f, ModConfig.SunRedJetpackBurn.Value);
        if (Badges.Has(BadgeId.Aeronautics)) __instance.jetpackFuelDecaySpeed /= 1.25f;
    }

    /// <summary>The Faerie Lantern burns fuel at 1/tuning of the common rate — only the drain is touched, not the glow.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Lantern), "Update")]
    private static void FaerieBurn(Lantern __instance)
    {
        // Only the client with authority over the lantern writes its fuel.
        if (!Crafts.On || !__instance.lit || !Peak.Network.NetworkingUtilities.HasAuthority(__instance)
            || __instance.fuel <= 0f || !Items.IsFaerie(__instance.item)) return;
        float t = Mathf.Max(0.1f, Crafts.Twist(CraftId.FaerieLantern));
        // Each frame this adds back (1 − 1/t)·deltaTime. With t = 2 that is half a frame's time. A
        // t below 1 makes the term negative. The 0.01 floor keeps this step from taking fuel to
        // zero.
        __instance.fuel = Mathf.Max(0.01f, __instance.fuel + Time.deltaTime * (1f - 1f / t));
        // The item data is written as well, so the stored fuel matches the field.
        __instance.GetData<FloatItemData>(DataEntryKey.Fuel).Value = __instance.fuel;
    }

    /// <summary>A consumed item: a marked drink starts a Sugar Rush; a lollipop (with item trees on) gives invincibility for its stamina-buff time.</summary>
    internal static void AfterConsumed(Item item, Character consumer)
    {
        // Effects are applied only on the consumer's own client.
        if (!Crafts.On || consumer == null || !consumer.IsLocal) return;
        // This returns so a marked drink never also takes the lollipop path.
        if (SugarRush.IsMarked(item)) { SugarRush.Begin(consumer); return; }
        if (!Items.IsLollipop(item) || !ModConfig.ItemTrees.Value) return;
        // The item's own longest infinite-stamina time, else 8 s.
        float dur = item.GetComponents<Action_ApplyInfiniteStamina>().Select(a => a.buffTime)
            .Concat(item.GetComponents<Action_ApplyAffliction>().Where(a => a.affliction is Peak.Afflictions.Affliction_InfiniteStamina).Select(a => a.affliction.totalTime))
            .DefaultIfEmpty(8f).Max();
        // The invincibility lasts as long as the item's longest infinite-stamina time.
        consumer.refs.afflictions.AddAffliction(new Peak.Afflictions.Affliction_Invincibility { totalTime = dur, isFromMilk = true });
        Plugin.Log.LogInfo($"Big Lollipop: invincible for {dur:0.#}s.");
    }
}
