using HarmonyLib;
using UnityEngine;

namespace PeakRoguelike
{
    /// <summary>
    /// Balloon flight. Tying a balloon sets a flight window and a ceiling; while it lasts,
    /// the local character's body parts are pushed toward the ceiling each FixedUpdate, the
    /// stock balloon float is switched off, air steering is scaled and a jump in the air
    /// pops a balloon for an upward boost.
    /// </summary>
    [HarmonyPatch]
    internal static class BalloonFlight
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<CharacterMovement, Character> MoverOf =
            HarmonyLib.AccessTools.FieldRefAccess<CharacterMovement, Character>("character");
        /// <summary>
        /// A value of -1 means no flight. While flying, until holds the end time, which is always
        /// positive because Time.time + mult &gt; 0.
        /// </summary>
        private static float until = -1f;
        private static float ceiling;
        private static float hopUntil;
        private const float Accel = 30f;

        private static bool Active(Character c) => until > 0f && c == Character.localCharacter;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Action_Balloon), "RunAction")]
        private static void Tying(Action_Balloon __instance)
        {
            var item = __instance.item;
            var c = item != null ? item.holderCharacter : null;
            if (c == null || !c.IsLocal) return;
            // The multiplier sets both the flight length in seconds and the rise. With a rise
            // speed of 2 and a mult of 1.5, the ceiling is 3 above center and the flight lasts 1.5
            // s.
            float mult = Stats.BalloonFlight(Items.IsBalloonBunch(item), Stats.For(item, TreeId.Balloons).Item1) * SunCaps.MoveCap;
            if (Badges.Has(BadgeId.Balloon)) mult *= 1.25f;
            if (mult <= 0f) return;
            float height = c.Center.y + Stats.BalloonRiseSpeed * mult;
            // The first tie sets the ceiling outright. Ties during a flight can only raise it and
            // extend the window.
            if (until < 0f) ceiling = height;
            else ceiling = Mathf.Max(ceiling, height);
            until = Mathf.Max(until, Time.time + mult);
        }

        /// <summary>
        /// With enough balloon skill, tying a single balloon ties a second one in the next color.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Action_Balloon), "RunAction")]
        private static void Tied(Action_Balloon __instance)
        {
            var item = __instance.item;
            var c = item != null ? item.holderCharacter : null;
            if (c == null || !c.IsLocal || __instance.balloon == null || __instance.balloon.isBunch) return;
            if (Stats.BalloonTies(Stats.For(item, TreeId.Balloons).Item1) < 2) return;
            var mats = c.refs.balloons.balloonColors;
            // Colors cycle. With 4 colors, index 3 wraps to 0. A missing or empty color list falls
            // back to 0.
            c.refs.balloons.TieNewBalloon(mats != null && mats.Length != 0
                ? (__instance.balloon.colorIndex + 1) % mats.Length : 0);
        }

        /// <summary>
        /// Owned balloons tied during a flight don't pop on their own timer.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TiedBalloon), "RPC_Init")]
        private static void Lifetime(TiedBalloon __instance)
        {
            // Land pops these when the flight ends.
            if (until > 0f && __instance.photonView.IsMine) __instance.popTime = 9999f;
        }

        /// <summary>
        /// No stock float on top of the lift, except during the short boost after a pop-jump.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
        private static void NoFloat(CharacterBalloons __instance)
        {
            var c = __instance.character;
            // Being a postfix, this overrides whatever the stock update just set.
            if (c != null && Active(c) && Time.time >= hopUntil) c.refs.movement.balloonFloatMultiplier = 0f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterMovement), "FixedUpdate")]
        private static void Fly(CharacterMovement __instance)
        {
            var c = MoverOf(__instance);
            if (c == null || !Active(c)) return;
            var iface = c.refs.balloons;
            if (Time.time >= until || iface.tiedBalloons.Count == 0
                || c.data.dead || !c.data.fullyConscious) { Land(c); return; }
            // During the 0.5 s after a pop-jump, the boost is left alone.
            if (c.data.isClimbingAnything || Time.time < hopUntil) return;
            float rise = Stats.BalloonRiseSpeed;
            // The lift aims at twice the gap to the ceiling, capped at the rise speed both ways.
            // Above the ceiling, it pulls down.
            float target = Mathf.Clamp((ceiling - c.Center.y) * 2f, -rise, rise);
            // The change per tick is limited. At a 0.02 s step it is 0.6 per tick.
            float step = Accel * Time.fixedDeltaTime;
            foreach (var p in c.refs.ragdoll.partList)
            {
                var rb = p.Rig;
                if (rb == null || rb.isKinematic) continue;
                var v = rb.linearVelocity;
                v.y = Mathf.MoveTowards(v.y, target, step);
                rb.linearVelocity = v;
            }
            // The cap keeps sinceGrounded from growing while flying. It stays above the 0.2 that
            // PopJump requires.
            if (c.data.sinceGrounded > 0.5f) c.data.sinceGrounded = 0.5f;
        }

        /// <summary>
        /// Ends the flight and pops the balloons this client owns.
        /// </summary>
        private static void Land(Character c)
        {
            until = -1f;
            // A copy is iterated, so changes to tiedBalloons during Pop can't break the loop.
            foreach (var b in c.refs.balloons.tiedBalloons.ToArray())
                if (b != null && b.photonView.IsMine) b.Pop();
        }

        /// <summary>
        /// Air steering while flying is scaled by the configured factor.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterMovement), "GetMovementForce")]
        private static void Steer(CharacterMovement __instance, ref float __result)
        {
            var c = MoverOf(__instance);
            if (c != null && Active(c) && !c.data.isGrounded)
                __result *= Mathf.Max(0f, ModConfig.BalloonAirControl.Value);
        }

        /// <summary>
        /// Jumping in the air pops the newest owned balloon and boosts the character upward.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterInput), "Sample")]
        private static void PopJump(CharacterInput __instance)
        {
            if (!__instance.jumpWasPressed || !Stats.On || ModConfig.BalloonPopJump.Value <= 0f) return;
            var c = Character.localCharacter;
            // The input check limits this to the local character's own input.
            if (c == null || c.input != __instance || c.data.isGrounded || c.data.isClimbingAnything
                || !c.data.fullyConscious) return;
            if (c.data.sinceGrounded <= 0.2f) return; // jumps just after leaving the ground are not a pop
            TiedBalloon newest = null;
            var iface = c.refs.balloons;
            foreach (var b in iface.tiedBalloons)
                if (b != null && b.photonView.IsMine) newest = b;
            if (newest == null) return;
            newest.Pop();
            hopUntil = Time.time + 0.5f;
            float pop = ModConfig.BalloonPopJump.Value * SunCaps.MoveCap;
            foreach (var p in c.refs.ragdoll.partList)
            {
                var rb = p.Rig;
                if (rb == null || rb.isKinematic) continue;
                var v = rb.linearVelocity;
                // Max never slows a faster rise that is already under way.
                v.y = Mathf.Max(v.y, pop);
                rb.linearVelocity = v;
            }
        }
    }
}
