using System.Collections.Generic;
using HarmonyLib;
using Peak.Afflictions;
using Peak.Network;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike
{
    /// <summary>
    /// The behaviours. Each patch reads the item's <see cref="LeveledItem"/> at
    /// the moment the action runs, so levelling changes it live. Effects apply
    /// to the local climber.
    /// </summary>
    [HarmonyPatch]
    internal static class TreePatches
    {
        /// <summary>
        /// A newly spawned item that belongs to a tree gets the component that
        /// carries its level.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Item), "Start")]
        private static void Attach(Item __instance)
        {
            // Skipped when the item already has the component, so it never gets a second one.
            if (__instance.GetComponent<LeveledItem>()) return;
            if (Trees.Classify(__instance) == TreeId.None) return;
            __instance.gameObject.AddComponent<LeveledItem>();
        }

        /// <summary>
        /// Show the current level's name on the item that level grants.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Item), nameof(Item.GetName))]
        private static void LevelName(Item __instance, ref string __result)
        {
            if (!ModConfig.Leveling.Value) return;
            var lv = __instance.GetComponent<LeveledItem>();
            if (lv == null || lv.Tree == TreeId.None) return;
            var tree = Trees.Get(lv.Tree);
            if (tree == null) return;
            var (level, branch) = lv.Level;
            var def = tree.At(level, branch);
            // Only the item the level grants takes the level's name.
            if (def.Grants == null) return;
            var grant = Items.Find(def.Grants);
            // Matched by itemID against the granted prefab, so other items in the same tree keep
            // their own names.
            if (grant == null || grant.itemID != __instance.itemID) return;
            __result = def.Name;
        }

        /// <summary>
        /// Segment spacing of the spool's rope, or of its prefab's rope; 0.75
        /// when neither gives a usable value.
        /// </summary>
        internal static float RopeSpacing(RopeSpool spool)
        {
            var rope = spool.rope != null ? spool.rope : (spool.ropePrefab != null ? spool.ropePrefab.GetComponent<Rope>() : null);
            // A spacing of 0.01 or less is treated as unusable.
            return rope != null && rope.spacing > 0.01f ? rope.spacing : 0.75f;
        }

        /// <summary>
        /// Set the held spool's rope budget from the climber's rope level. The
        /// vanilla starting fuel and minimum segments are remembered once; the
        /// budget is recomputed in the spool's prefix so the base Update spends
        /// from it the same frame.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(RopeSpool), "Update")]
        private static void RopeBudget(RopeSpool __instance)
        {
            // Only the owner, while holding the spool, rewrites the budget.
            if (!__instance.photonView.IsMine || __instance.item == null || __instance.item.itemState != ItemState.Held) return;
            var lv = __instance.GetComponent<LeveledItem>();
            if (lv == null) return;
            // A negative VanillaRopeFuel means "not yet remembered". The capture has to happen
            // before ropeStartFuel is first overwritten below. Otherwise later frames would read
            // the modified value back as vanilla and compound it.
            if (lv.VanillaRopeFuel < 0f)
            {
                lv.VanillaRopeFuel = __instance.ropeStartFuel;
                lv.VanillaMinSegments = __instance.minSegments;
            }
            var (level, branch) = Stats.For(__instance.item, TreeId.Rope);
            // Vanilla fuel is used when Stats is off or RopeSegments gives no value.
            float per = Stats.On
                ? Stats.RopeSegments(__instance.isAntiRope, level, branch, lv.VanillaRopeFuel, RopeSpacing(__instance)) ?? lv.VanillaRopeFuel
                : lv.VanillaRopeFuel;
            // The badge applies after the level, e.g. 20 becomes 25.
            if (Badges.Has(BadgeId.KnotTying)) per *= 1.25f;
            // The minimum segment count follows the budget but never rises
            // above the vanilla value.
            __instance.minSegments = Mathf.Min(lv.VanillaMinSegments, per * 0.5f);
            __instance.ropeStartFuel = per;
            // A spool holding more fuel than the budget is pulled down to it.
            float cur = __instance.RopeFuel;
            // The 0.01 margin avoids rewriting on rounding noise. Both the synced fuel data and
            // the field are lowered together.
            if (cur > per + 0.01f)
            {
                __instance.GetData<FloatItemData>(DataEntryKey.Fuel).Value = per;
                __instance.ropeFuel = per;
            }
        }

        /// <summary>
        /// Mark a freshly placed rope as frayed when the local climber's rope
        /// level gives it a snap time, or when blue ropes snap. Anti-ropes are
        /// never frayed.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(RopeTier), "SpawnRope")]
        private static void MarkFrayed(RopeTier __instance)
        {
            var character = __instance.item?.holderCharacter;
            // Only the local holder marks ropes, so each rope is marked once.
            if (!Stats.On || character == null || !character.IsLocal) return;
            var spool = __instance.GetComponent<RopeSpool>();
            if (spool == null || spool.rope == null || spool.isAntiRope) return;
            // A rope already marked is not given a second FrayedRope.
            if (spool.rope.GetComponent<FrayedRope>()) return;
            int level = Stats.For(__instance.item, TreeId.Rope).Item1;
            float? seconds = Stats.RopeSnapSeconds(level);
            if (seconds == null && !Stats.BlueRopeSnaps) return;
            var frayed = spool.rope.gameObject.AddComponent<FrayedRope>();
            // When only blue-rope snapping applies, ClimbSeconds is 0.
            frayed.ClimbSeconds = seconds ?? 0f;
        }

        /// <summary>
        /// The private slot of the climbing spike being hammered.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterItems, ItemSlot> SpikeSlot =
            AccessTools.FieldRefAccess<CharacterItems, ItemSlot>("currentClimbingSpikeItemSlot");

        /// <summary>
        /// Read the piton level before the hammer runs, for the postfix.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(CharacterItems), "HammerClimbingSpike")]
        private static void PitonLevel(CharacterItems __instance, out int __state)
        {
            // Stays 1 when reading the slot's level throws.
            __state = 1;
            try { __state = Stats.For(SpikeSlot(__instance), TreeId.Piton).Item1; } catch { }
        }

        /// <summary>
        /// When the piton level gives a hold time, mark the placed piton as
        /// brittle through Net.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterItems), "HammerClimbingSpike")]
        private static void MarkBrittle(CharacterItems __instance, RaycastHit hit, int __state)
        {
            if (!Stats.On || !__instance.character.IsLocal) return;
            // No hold time leaves the piton as a normal one.
            if (Stats.PitonHoldSeconds(__state) is float hold)
                Net.MarkBrittlePiton(hit.point, hold);
        }

        /// <summary>
        /// Scale the local climber's balloon lift by the movement cap, from the
        /// base values remembered per balloon component.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
        private static void BalloonLift(CharacterBalloons __instance)
        {
            if (__instance.character == null || !__instance.character.IsLocal) return;
            // The base is captured on first sight and reused, so scaling never compounds. For
            // example, float 10 with a cap of 0.5 gives 5 every frame, not 5, then 2.5.
            if (!balloonBase.TryGetValue(__instance, out var baseLift))
            {
                baseLift = (__instance.balloonFloatAmount, __instance.balloonJumpAmount);
                balloonBase[__instance] = baseLift;
            }
            float cap = SunCaps.MoveCap;
            __instance.balloonFloatAmount = baseLift.Float * cap;
            __instance.balloonJumpAmount = baseLift.Jump * cap;
        }
        private static readonly Dictionary<CharacterBalloons, (float Float, float Jump)> balloonBase = new();

        /// <summary>
        /// Make a lit lantern with authority burn for its leveled time. One that
        /// has burned out is left alone.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Lantern), "Update")]
        private static void LanternBurn(Lantern __instance)
        {
            // Burned-out, unlit, non-authority and faerie lanterns are left to the base logic.
            if (!Stats.On || !__instance.lit || !NetworkingUtilities.HasAuthority(__instance) || __instance.fuel <= 0f
                || Items.IsFaerie(__instance.item)) return;
            __instance.fuel = AdjustBurn(__instance, __instance.fuel);
            // Keep the item's fuel data in step with the adjusted value.
            __instance.GetData<FloatItemData>(DataEntryKey.Fuel).Value = __instance.fuel;
        }

        /// <summary>
        /// Adjust one frame's burn so the lantern lasts the leveled burn time
        /// instead of its starting fuel.
        /// </summary>
        private static float AdjustBurn(Lantern lantern, float fuel)
        {
            // Floored at 1 so the division below never divides by zero.
            float starting = Mathf.Max(1f, lantern.startingFuel);
            // after is leveled seconds over starting fuel, e.g. 600 / 300 = 2.
            float after = Stats.LanternSeconds(Stats.For(lantern.item, TreeId.Light).Item1, starting) / starting;
            // If the base Update burned deltaTime this frame, adding back deltaTime*(1-1/after)
            // leaves deltaTime/after. With after 2 and deltaTime 0.02, 0.01 is added back, for a
            // net burn of 0.01. The result never drops below 0.01.
            return Mathf.Max(0.01f, fuel + Time.deltaTime * (1f - 1f / after));
        }

        /// <summary>
        /// The local climber's potency factors for a consumable item; 1 for
        /// items outside the consumable trees.
        /// </summary>
        private static (float Amount, float Scalar, float Time) Scale(Item item)
        {
            // Sugar-rush marked items keep neutral factors.
            if (!Stats.On || item == null || SugarRush.IsMarked(item)) return (1f, 1f, 1f);
            var lv = item.GetComponent<LeveledItem>();
            if (lv == null || lv.Tree is not (TreeId.Food or TreeId.SportsDrink or TreeId.Bandage))
                return (1f, 1f, 1f);
            var (level, branch) = Stats.For(item, lv.Tree);
            return Stats.Potency(item, level, branch);
        }

        /// <summary>
        /// The amount factor for a consumable; tree is always None.
        /// </summary>
        private static float ConsumableScale(Item item, out TreeId tree)
        {
            tree = TreeId.None;
            return Scale(item).Amount;
        }

        /// <summary>
        /// Scale a consumable's negative status change by its amount factor;
        /// the postfix restores the original value.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        private static void ScaleStatus(Action_ModifyStatus __instance, out float __state)
        {
            // Saved before any early return so the postfix always restores the shared action's
            // value. Without the restore, each use would scale the already scaled amount.
            __state = __instance.changeAmount;
            // Only negative changes are scaled. Positive ones run unchanged.
            if (__instance.changeAmount >= 0f) return;
            __instance.changeAmount = Stats.SnapStatus(__instance.changeAmount, ConsumableScale(__instance.item, out _));
        }

        /// <summary>
        /// Put the original value back after the action ran.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        private static void ScaleStatusRestore(Action_ModifyStatus __instance, float __state)
        {
            __instance.changeAmount = __state;
        }

        /// <summary>
        /// Hunger restored in the food tree.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Action_RestoreHunger), "RunAction")]
        private static void ScaleHunger(Action_RestoreHunger __instance, out float __state)
        {
            __state = __instance.restorationAmount;
            // A null item leaves the amount unscaled. The original value is still saved for the
            // postfix.
            if (__instance.item != null) __instance.restorationAmount *= ConsumableScale(__instance.item, out _);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Action_RestoreHunger), "RunAction")]
        private static void ScaleHungerRestore(Action_RestoreHunger __instance, float __state)
        {
            __instance.restorationAmount = __state;
        }

        /// <summary>
        /// Bonus stamina.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Action_GiveExtraStamina), "RunAction")]
        private static void ScaleStamina(Action_GiveExtraStamina __instance, out float __state)
        {
            __state = __instance.amount;
            if (__instance.item != null)
                __instance.amount *= Stats.StaminaFactor(__instance.item, ConsumableScale(__instance.item, out _));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Action_GiveExtraStamina), "RunAction")]
        private static void ScaleStaminaRestore(Action_GiveExtraStamina __instance, float __state)
        {
            __instance.amount = __state;
        }

        /// <summary>
        /// Infinite stamina's duration.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Action_ApplyInfiniteStamina), "RunAction")]
        private static void ScaleRush(Action_ApplyInfiniteStamina __instance, out float __state)
        {
            __state = __instance.buffTime;
            __instance.buffTime = Stats.SnapTime(__instance.buffTime, ConsumableScale(__instance.item, out _));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Action_ApplyInfiniteStamina), "RunAction")]
        private static void ScaleRushRestore(Action_ApplyInfiniteStamina __instance, float __state)
        {
            __instance.buffTime = __state;
        }

        /// <summary>
        /// A consumable's timed affliction: its total time scales by amount
        /// times scalar, and a speed boost's crash by the time factor. The
        /// postfix restores both.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Action_ApplyAffliction), "RunAction")]
        private static void ScaleAffliction(Action_ApplyAffliction __instance, out float[] __state)
        {
            // A null state tells the postfix nothing was changed.
            __state = null;
            var aff = __instance.affliction;
            if (aff == null) return;
            var (amount, scalar, time) = Scale(__instance.item);
            // For example, scalar 1.2 and amount 1.5 give 1.8.
            float seconds = scalar * amount;
            // Neutral factors change nothing, so the postfix has nothing to restore.
            if (seconds == 1f && time == 1f) return;
            var faster = aff as Affliction_FasterBoi;
            // The second slot is 0 for afflictions that are not FasterBoi.
            __state = new[] { aff.totalTime, faster != null ? faster.drowsyOnEnd : 0f };
            // A total time of zero or less is left as is.
            if (aff.totalTime > 0f) aff.totalTime = Stats.SnapTime(aff.totalTime, seconds);
            if (faster != null) faster.drowsyOnEnd = Stats.SnapCrash(faster.drowsyOnEnd, time);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Action_ApplyAffliction), "RunAction")]
        private static void ScaleAfflictionRestore(Action_ApplyAffliction __instance, float[] __state)
        {
            var aff = __instance.affliction;
            if (__state == null || aff == null) return;
            aff.totalTime = __state[0];
            if (aff is Affliction_FasterBoi faster) faster.drowsyOnEnd = __state[1];
        }

        /// <summary>
        /// After the local climber eats from the food tree, mend injury and
        /// petrification by the food's level.
        /// </summary>
        internal static void AfterConsumed(Item item, Character consumer)
        {
            // Only the local consumer, and only food-tree items.
            if (item == null || consumer == null || !consumer.IsLocal || Trees.Classify(item) != TreeId.Food) return;
            var (healPct, healPetrify) = Stats.FoodMend(item, Stats.For(item, TreeId.Food).Item1);
            var afflictions = consumer.refs.afflictions;
            // healPct is a fraction. The log shows 0.25 as 25%.
            if (healPct > 0f) afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, healPct, false, false);
            if (healPetrify > 0 && consumer.data.petrifyAmount > 0)
                afflictions.AddPetrify(-Mathf.Min(healPetrify, consumer.data.petrifyAmount));
            if (healPct > 0f || healPetrify > 0)
                Plugin.Log.LogInfo($"{item.gameObject.name} mended {healPct * 100f:0}% injury and {healPetrify} glass.");
        }
    }
}
