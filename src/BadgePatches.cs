/*
 * Harmony patches that scale game values for the local player according to the badges they own.
 * Prefix/finalizer pairs set the shared Badges.Eating and Badges.Falling while an item action or a
 * fall-damage check runs. The status prefixes read those values when the original method applies
 * hunger, injury or other statuses from inside that window. Because finalizers run even when the
 * original throws, the values are cleared afterwards either way. The other patches each change one
 * value at its source: movement force, climbing stamina, glide drag, cannon force, milk
 * invincibility time, rescue healing and piton use time.
 */
using HarmonyLib;
using UnityEngine;

namespace PeakRoguelike
{
    /// <summary>
    /// Food and status badges. A prefix/finalizer pair around the held-item actions marks
    /// which item the local player is eating, and the status patches scale the amounts
    /// applied while that item is active.
    /// </summary>
    [HarmonyPatch]
    internal static class BadgeFoodPatches
    {
        /// <summary>
        /// A null character counts as not local, so patches can pass possibly missing holders or
        /// targets straight in.
        /// </summary>
        internal static bool Local(Character c) => c != null && c.IsLocal;

        /// <summary>
        /// Multiplying a value by More or Less changes it by 25 percent up or down. For example, 40
        /// becomes 50 or 30.
        /// </summary>
        internal static float More => 1.25f;
        internal static float Less => 0.75f;

        /// <summary>
        /// The prefix runs before RunAction, so any SubtractStatus or AddStatus calls that
        /// RunAction makes already see the item in Badges.Eating.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Action_RestoreHunger), "RunAction")]
        private static void EatStart(ItemAction __instance) => Begin(__instance);

        /// <summary>
        /// A finalizer also runs when RunAction throws, so Eating never stays set after the action
        /// ends.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Action_RestoreHunger), "RunAction")]
        private static void EatEnd() => Badges.Eating = null;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        private static void ModStart(ItemAction __instance) => Begin(__instance);

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        private static void ModEnd() => Badges.Eating = null;

        private static void Begin(ItemAction a)
        {
            var item = a.GetComponent<Item>();
            // Eating is set to null when the holder is not local, which keeps remote players'
            // eating from triggering any local bonus.
            Badges.Eating = item != null && Local(item.holderCharacter) ? item : null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), "SubtractStatus")]
        private static void Relief(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            // Every badge test below needs at least one owned badge, so skip early otherwise.
            if (amount <= 0f || Badges.Owned.Count == 0
                || !Local(__instance.character)) return;
            var eating = Badges.Eating;
            if (statusType == CharacterAfflictions.STATUSTYPE.Hunger && eating != null)
            {
                // The two hunger bonuses stack. A cooked berry with both Cooking and Foraging
                // turns 10 relief into 12.5 and then 15.625.
                if (Badges.Has(BadgeId.Cooking) && Badges.Cooked(eating)) amount *= More;
                if (Badges.Has(BadgeId.Foraging) && Badges.IsBerry(eating)) amount *= More;
            }
            if (statusType == CharacterAfflictions.STATUSTYPE.Injury)
            {
                // Cooked food counts; berries don't.
                if (eating != null && Badges.Has(BadgeId.Cooking) && Badges.Cooked(eating)) amount *= More;
                // First Aid raises every injury relief for the local player, whether or not
                // anything is being eaten.
                if (Badges.Has(BadgeId.FirstAid)) amount *= More;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
        private static void Harm(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            if (amount <= 0f || Badges.Owned.Count == 0
                || !Local(__instance.character)) return;
            var t = statusType;
            // Each clause pairs one status type with one badge. Since t holds a single value, at
            // most one clause matches and the reduction applies once.
            if ((t == CharacterAfflictions.STATUSTYPE.Cold && Badges.Has(BadgeId.BundledUp))
                || (t == CharacterAfflictions.STATUSTYPE.Poison && Badges.Has(BadgeId.Toxicology))
                || (t == CharacterAfflictions.STATUSTYPE.Spores && Badges.Has(BadgeId.TreadLightly))
                || (t == CharacterAfflictions.STATUSTYPE.Drowsy && Badges.Has(BadgeId.Wanderer))
                || (t == CharacterAfflictions.STATUSTYPE.Hot && Badges.Has(BadgeId.Nomad))) amount *= Less;
            var berry = Badges.Eating;
            // While a Foraging owner eats a berry, added harm of any type except the one cast from
            // 13 is reduced again. This stacks with the line above: cold 10 with Bundled Up
            // becomes 7.5 and then 5.625.
            if (berry != null && Badges.Has(BadgeId.Foraging) && Badges.IsBerry(berry)
                && t != (CharacterAfflictions.STATUSTYPE)13) amount *= Less;
            // Falling is true only while a CheckFallDamage call runs. Fall injury is therefore cut
            // only when it comes from that check and Badges.Company finds company.
            if (t == CharacterAfflictions.STATUSTYPE.Injury && Badges.Falling
                && Badges.Has(BadgeId.FirstAid) && Badges.Company(__instance.character)) amount *= Less;
        }
    }

    /// <summary>
    /// Both the walking and the climbing fall checks share one flag and do no local test here. The
    /// Harm prefix filters for the local character itself.
    /// </summary>
    [HarmonyPatch]
    internal static class BadgeFallPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
        private static void FallStart() => Badges.Falling = true;

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
        private static void FallEnd() => Badges.Falling = false;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterClimbing), "CheckFallDamage")]
        private static void WallFallStart() => Badges.Falling = true;

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterClimbing), "CheckFallDamage")]
        private static void WallFallEnd() => Badges.Falling = false;
    }

    /// <summary>
    /// Calcium Intake: milk invincibility lasts longer. The affliction is cloned before its
    /// duration is scaled so the original stays untouched.
    /// </summary>
    [HarmonyPatch]
    internal static class BadgeMilkPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction")]
        private static void Milk(CharacterAfflictions __instance,
            ref Peak.Afflictions.Affliction affliction)
        {
            // The pattern match both filters to milk invincibility and binds it. Any other
            // affliction passes through unchanged.
            if (!(affliction is Peak.Afflictions.Affliction_Invincibility milk) || !milk.isFromMilk) return;
            if (!Badges.Has(BadgeId.CalciumIntake) || !BadgeFoodPatches.Local(__instance.character)) return;
            var boosted = Relics.Copy(milk);
            boosted.totalTime = milk.totalTime * BadgeFoodPatches.More;
            // Since affliction is a ref parameter, the original AddAffliction receives the boosted
            // copy. For example, a totalTime of 10 becomes 12.5 there.
            affliction = boosted;
        }
    }

    /// <summary>
    /// Hasty scales the movement force. Lone Wolf makes climbing stamina cost depend on
    /// nearby company; the company check is rate-limited to once per second.
    /// </summary>
    [HarmonyPatch]
    internal static class BadgeMovePatches
    {
        /// <summary>
        /// The cached company result is kept between calls. Its refresh time starts at 0, so the
        /// first climbing stamina use runs the check at once.
        /// </summary>
        private static float companyCheckAt;
        private static bool company;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterMovement), "GetMovementForce")]
        private static void Hasty(CharacterMovement __instance, ref float __result)
        {
            // Only positive forces are scaled. A zero or negative result is left as it is.
            if (__result > 0f && Badges.Has(BadgeId.Hasty)
                && BadgeFoodPatches.Local(__instance.character)) __result *= BadgeFoodPatches.More;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UseStamina")]
        private static void LoneWolf(Character __instance, ref float usage)
        {
            if (usage <= 0f || !Badges.Has(BadgeId.LoneWolf)
                || !__instance.IsLocal || !__instance.data.isClimbing) return;
            if (Time.time >= companyCheckAt)
            {
                companyCheckAt = Time.time + 1f;
                company = Badges.Company(__instance);
            }
            // Climbing stamina cost rises to 1.25x with company nearby and drops to 0.75x when
            // alone. The company state can be up to one second out of date.
            usage *= company ? BadgeFoodPatches.More : BadgeFoodPatches.Less;
        }
    }

    /// <summary>
    /// Hang Gliding: the multiplier works on the remainder of the glide drag instead of
    /// scaling the whole.
    /// </summary>
    [HarmonyPatch]
    internal static class BadgeGlidePatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterMovement), "ApplyGlider")]
        private static void Glide(CharacterMovement __instance, ref float extraDrag)
        {
            if (!Badges.Has(BadgeId.HangGliding) || !BadgeFoodPatches.Local(__instance.character)) return;
            // The remainder 1 − extraDrag is scaled, then clamped to 0..1. For example, 0.6
            // becomes 1 − 0.4·1.25 = 0.5, and 0.2 becomes 1 − 0.8·1.25 = 0. A value of 1 stays 1.
            extraDrag = Mathf.Clamp01(1f - (1f - extraDrag) * BadgeFoodPatches.More);
        }
    }

    /// <summary>
    /// Aeronautics: the cannon's launch force is scaled for the launch of the local player
    /// and restored afterwards.
    /// </summary>
    [HarmonyPatch]
    internal static class BadgeCannonPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ScoutCannon), "RPCA_LaunchTarget")]
        private static void CannonStart(ScoutCannon __instance, int targetID, out float __state)
        {
            // The force is captured before any change so the finalizer can put it back even if the
            // launch throws.
            __state = __instance.launchForce;
            // The launched character is found through its view ID. The boost applies only when
            // that character is local and the badge is owned.
            var view = Photon.Pun.PhotonNetwork.GetPhotonView(targetID);
            if (view != null && BadgeFoodPatches.Local(view.GetComponent<Character>())
                && Badges.Has(BadgeId.Aeronautics)) __instance.launchForce *= BadgeFoodPatches.More;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ScoutCannon), "RPCA_LaunchTarget")]
        private static void CannonEnd(ScoutCannon __instance, float __state)
        {
            // A captured force of zero or below is not written back.
            if (__state > 0f) __instance.launchForce = __state;
        }
    }

    /// <summary>
    /// Disaster Response: rescuing another living player with your own rescue hook sends
    /// them a heal.
    /// </summary>
    [HarmonyPatch]
    internal static class BadgeRescuePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RescueHook), "RPCA_RescueCharacter")]
        private static void Rescue(RescueHook __instance, Photon.Pun.PhotonView characterView)
        {
            // Any exception is logged as a warning instead of escaping into the rescue RPC
            // handler.
            try
            {
                // Only the client that owns the hook acts, so one rescue sends at most one heal.
                if (!__instance.photonView.IsMine || !Badges.Has(BadgeId.DisasterResponse)) return;
                var pawn = characterView != null ? characterView.GetComponent<Character>() : null;
                var mine = Character.localCharacter;
                // Rescuing yourself, a dead character or a character without a Character component
                // sends nothing.
                if (pawn == null || mine == null || pawn == mine || pawn.data.dead) return;
                var owner = pawn.photonView?.Owner;
                if (owner == null) return;
                // The heal is addressed by the actor number of the player who owns the rescued
                // character's view.
                Net.RescueHeal(owner.ActorNumber);
                Plugin.Log.LogInfo($"Disaster Response: healing {pawn.characterName} with the Rescue Claw.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Disaster Response failed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Bouldering: a piton use in progress jumps straight to the item's full use time.
    /// </summary>
    [HarmonyPatch]
    internal static class BadgePitonPatches
    {
        /// <summary>
        /// These field accessors reach private fields of CharacterItems. They are resolved once,
        /// when the class is first used.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<CharacterItems, float> Tick =
            HarmonyLib.AccessTools.FieldRefAccess<CharacterItems, float>("climbingSpikeTick");
        private static readonly HarmonyLib.AccessTools.FieldRef<CharacterItems, ItemSlot> Slot =
            HarmonyLib.AccessTools.FieldRefAccess<CharacterItems, ItemSlot>("currentClimbingSpikeItemSlot");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterItems), "UpdateClimbingSpikeUse")]
        private static void Instant(CharacterItems __instance)
        {
            if (!Badges.Has(BadgeId.Bouldering) || !BadgeFoodPatches.Local(__instance.character)) return;
            // Through the ref local, assigning tick writes directly into the private
            // climbingSpikeTick field.
            ref float tick = ref Tick(__instance);
            // A tick of zero or below means no piton use is in progress.
            if (tick <= 0f) return;
            var prefab = Slot(__instance)?.prefab;
            // Max never lowers a tick that is already higher. For example, a tick of 0.3 with a
            // usingTimePrimary of 1.5 jumps to 1.5.
            if (prefab != null) tick = Mathf.Max(tick, prefab.usingTimePrimary);
        }
    }
}
