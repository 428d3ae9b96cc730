using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike;

// The sun's price. Each sun turns one of the costs of play against the local character.
[HarmonyPatch]
internal static class SunPatches
{
    /// <summary>
    /// One throttle for the local character. It is moved forward only when drowsiness is actually
    /// added.
    /// </summary>
    private static float nextDrowsy;

    private static bool Local(Character c) => c != null && c.IsLocal;

    // Yellow: thirst is owed for acting, not standing. One write; what every other reader of
    // usage sees is whatever was left at return.
    [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
    private static void Drain(Character __instance, ref float usage)
    {
        // Only a positive draw is scaled, so usage at zero or below passes untouched. With a drain
        // of 1.5, a usage of 0.2 becomes 0.3.
        if (Suns.Yellow && usage > 0f && __instance.IsLocal) usage *= ModConfig.SunYellowDrain.Value;
    }

    // Yellow: spent and still pushing on the shore makes you drowsy. Sprinting, climbing or
    // jumping while out of stamina is the test, checked at most twice a second.
    [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.UpdateVariablesFixed))]
    private static void Drowsy(Character __instance)
    {
        if (!__instance.IsLocal) return;
        CharacterData d = __instance.data; float v = ModConfig.SunYellowDrowsy.Value;
        // A drowsy value at zero or below turns the effect off.
        if (d.outOfStaminaFor <= 0f || v <= 0f || !Suns.Yellow || !Suns.OnShore
            || d.dead || d.passedOut || Time.time < nextDrowsy) return;
        CharacterInput ip = __instance.input;
        bool walking = ip.movementInput.magnitude > 0.1f;
        bool moving = ((ip.sprintIsPressed || ip.sprintToggleIsPressed) && walking)
            || (d.isClimbingAnything && walking) || ip.jumpIsPressed || ip.jumpWasPressed;
        if (!moving) return;
        // The next check is delayed only after a hit, so the first push after resting adds
        // drowsiness at once.
        nextDrowsy = Time.time + 0.5f;
        // The game's own path, so the bar, the HUD meter, and Reduce-Drowsy's clear all see it.
        __instance.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, v);
    }

    // Blue: every status the difficulty scales lands harder on you.
    [HarmonyPrefix, HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    private static void Harder(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
    {
        if (amount <= 0f || !Suns.Blue || __instance.character == null || !__instance.character.IsLocal) return;
        if (!__instance.StatusAffectedByDifficultyMod(statusType)) return;
        // Clamped at zero so a negative setting cannot turn a harm into a cure. At 2, an amount of
        // 0.1 lands as 0.2.
        amount *= Mathf.Max(0f, ModConfig.SunBlueDamage.Value);
    }

    // Meals: the hunger an eating action restores is tallied, and a generosity relic shares the
    // tally with those nearby. The count is around the restore, the grip is at the status path
    // it lands on.
    [HarmonyPrefix, HarmonyPatch(typeof(Action_RestoreHunger), nameof(Action_RestoreHunger.RunAction))]
    private static void EatStart(ItemAction __instance) => BeginMeal(__instance);
    [HarmonyPostfix, HarmonyPatch(typeof(Action_RestoreHunger), nameof(Action_RestoreHunger.RunAction))]
    private static void EatEnd(ItemAction __instance) => EndMeal(__instance);
    [HarmonyPrefix, HarmonyPatch(typeof(Action_ModifyStatus), nameof(Action_ModifyStatus.RunAction))]
    private static void ModStart(ItemAction __instance) => BeginMeal(__instance);
    [HarmonyPostfix, HarmonyPatch(typeof(Action_ModifyStatus), nameof(Action_ModifyStatus.RunAction))]
    private static void ModEnd(ItemAction __instance) => EndMeal(__instance);
    private static void BeginMeal(ItemAction a)
    { if (!Local(a.character)) return; if (Suns.Eating++ == 0) Suns.Eaten = 0f; }
    private static void EndMeal(ItemAction a)
    {
        // An end with no matching start is ignored, so the count never goes below zero.
        if (!Local(a.character) || Suns.Eating <= 0) return;
        // Only the outermost end shares, and only when hunger actually dropped.
        if (--Suns.Eating > 0 || Suns.Eaten <= 0f) return;
        bool shared = ModConfig.Relics.Value && RunState.Relics.ContainsKey(RelicGem.Generosity);
        if (shared) Net.ShareMeal(a.character.Center, ModConfig.AuraRadius.Value, Suns.Eaten * ModConfig.GenerosityShare.Value);
        Suns.Eaten = 0f;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SubtractStatus))]
    private static void Meal(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount, out float __state)
    {
        // -1 tells the postfix that nothing was measured.
        __state = -1f;
        // No reading is taken while Suns.Sharing is set, so hunger cut then never adds to the
        // tally.
        if (statusType != CharacterAfflictions.STATUSTYPE.Hunger || Suns.Sharing || Suns.Eating <= 0 || !Local(__instance.character)) return;
        __state = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
    }
    [HarmonyPostfix, HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SubtractStatus))]
    private static void MealDone(CharacterAfflictions __instance, float __state)
    {
        if (__state < 0f) return;
        // The delta is the body's win, and it is exactly what vanished.
        Suns.Eaten += Mathf.Max(0f, __state - __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger));
    }

    // Red: the hops. Set for the call, restored right after, so only the jump itself reads the
    // scaled impulse.
    private static readonly AccessTools.FieldRef<CharacterMovement, Character> MoverOf =
        AccessTools.FieldRefAccess<CharacterMovement, Character>("character");

    [HarmonyPrefix, HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.JumpRpc))]
    private static void LowJump(CharacterMovement __instance, out float __state)
    {
        // The impulse is saved every time, so the postfix always restores the base value and
        // scaling never compounds across jumps.
        __state = __instance.jumpImpulse;
        // Height goes as impulse squared over gravity, so scaling the impulse by sqrt(jump ×
        // gravity) scales the height by the jump setting alone. With jump 0.5 and gravity 2 the
        // impulse is unchanged and the doubled pull halves the height.
        if (RedFor(__instance) && Suns.OnShore)
            __instance.jumpImpulse *= Mathf.Sqrt(Mathf.Clamp(ModConfig.SunRedShoreJump.Value, 0.05f, 1f) * ShoreGravity);
    }
    [HarmonyPostfix, HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.JumpRpc))]
    private static void LowJumpDone(CharacterMovement __instance, float __state) => __instance.jumpImpulse = __state;

    // Red: the shore is heavy. Gravity compounds under the boost - the jump rises the same height
    // at every scale, and drops away lower.
    private static bool RedFor(CharacterMovement m) => Suns.Red && Local(MoverOf(m));
    /// <summary>
    /// Held at 1 or more so the shore is never lighter.
    /// </summary>
    private static float ShoreGravity => Mathf.Max(1f, ModConfig.SunRedGravity.Value);

    [HarmonyPostfix, HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.GetGravityForce))]
    private static void Heavy(CharacterMovement __instance, ref Vector3 __result)
    {
        if (__result.y == 0f || !RedFor(__instance) || !Suns.OnShore) return;
        // Downward pull is multiplied and upward push divided, so both make the body heavier. At
        // 2, -10 becomes -20 and 10 becomes 5.
        __result.y = __result.y < 0f ? __result.y * ShoreGravity : __result.y / ShoreGravity;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.GetMovementForce))]
    private static void HeavySprint(CharacterMovement __instance, out float __state)
    {
        // The saved multiplier is put back after every call. Without that, the scale would
        // compound on each call.
        __state = __instance.sprintMultiplier;
        if (__instance.sprintMultiplier <= 1f || !RedFor(__instance)) return;
        // Clamp01 keeps the sprint from speeding up, and Max keeps it no slower than walking. For
        // example, 2 × 0.5 gives 1, which is walking pace.
        __instance.sprintMultiplier = Mathf.Max(1f, __state * Mathf.Clamp01(ModConfig.SunRedSprintSpeed.Value));
        if (!sprintLogged) { sprintLogged = true; Plugin.Log.LogInfo($"Red sun: sprint x{__state:0.##} -> x{__instance.sprintMultiplier:0.##} of walking."); }
    }
    [HarmonyPostfix, HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.GetMovementForce))]
    private static void HeavySprintDone(CharacterMovement __instance, float __state) => __instance.sprintMultiplier = __state;
    private static bool sprintLogged;

    // Red: the climbing lunge is shortened by scaling only what the jump added to the slide.
    private static readonly AccessTools.FieldRef<CharacterClimbing, Character> ClimberOf =
        AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

    [HarmonyPrefix, HarmonyPatch(typeof(CharacterClimbing), "RPCA_ClimbJump")]
    private static void ShortLungeStart(CharacterClimbing __instance, out Vector2 __state)
    { __state = __instance.playerSlide; }
    [HarmonyPostfix, HarmonyPatch(typeof(CharacterClimbing), "RPCA_ClimbJump")]
    private static void ShortLunge(CharacterClimbing __instance, Vector2 __state)
    {
        if (!Suns.Red || !Local(ClimberOf(__instance))) return; float f = Mathf.Clamp01(ModConfig.SunRedLunge.Value);
        // Only what the jump added is scaled. A slide of (1,0) before and (3,2) after, at 0.5,
        // ends at (2,1).
        __instance.playerSlide = __state + (__instance.playerSlide - __state) * f;
    }

    // Green: an item that still has more than one use left loses one more each time it is used.
    [HarmonyPrefix, HarmonyPatch(typeof(Action_ReduceUses), nameof(Action_ReduceUses.RunAction))]
    private static void WearStart(Action_ReduceUses __instance, out int __state)
    {
        __state = -1;
        if (!Suns.Green || !ModConfig.SunBlueWear.Value || !Local(__instance.character)) return;
        var d = __instance.item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        // Items without a use count keep -1 and take no extra wear.
        if (d.HasData) __state = d.Value;
    }
    // The extra use goes through ReduceUsesRPC: the game's reduce, replayed on every client.
    // RpcTarget.All so the host's own copy takes it too.
    [HarmonyPostfix, HarmonyPatch(typeof(Action_ReduceUses), nameof(Action_ReduceUses.RunAction))]
    private static void Wear(Action_ReduceUses __instance, int __state)
    {
        // __state is the count before the game's own reduce. Only counts above one take the extra
        // use, so 3 ends at 1 and 2 ends at 0.
        if (__state <= 1) return; Item item = __instance.item;
        item.photonView.RPC("ReduceUsesRPC", RpcTarget.All); // The game's own path, every client
        // An item worn down to zero is consumed here when its action asks for that.
        var after = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        // With RpcTarget.All, PUN runs the local copy at once, so this read already includes the
        // extra use.
        if (after.HasData && after.Value == 0 && __instance.consumeOnFullyUsed) item.StartCoroutine(item.ConsumeDelayed(false));
    }
}
