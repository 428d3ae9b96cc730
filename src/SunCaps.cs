using Peak.Afflictions;
using UnityEngine;

namespace PeakRoguelike
{
    // While a sun is up, what an item of yours gives can be held to a share of its power.
    internal static class SunCaps
    {
        // Nonzero while a relic fires its own grant. A depth, not a flag: an effect can grant effects.
        internal static int RelicFiring;

        private static readonly System.Collections.Generic.List<Item> inUse = new System.Collections.Generic.List<Item>();

        // What the local player is using, if anything. The actions stack, so pops return to
        // what was underneath.
        internal static Item Using => inUse.Count > 0 ? inUse[inUse.Count - 1] : null;

        internal static void Push(Item item) => inUse.Add(item);

        internal static void Pop()
        {
            // A pop on an empty stack does nothing.
            if (inUse.Count > 0) inUse.RemoveAt(inUse.Count - 1);
        }

        // ItemActionBase is where an item's power is spent, and its RunAction is declared on
        // the derived classes rather than inherited - so every one of those is patched,
        // found by reflection.
        internal static void Install(HarmonyLib.Harmony h)
        {
            var begin = new HarmonyLib.HarmonyMethod(typeof(SunCaps), nameof(Begin));
            var end = new HarmonyLib.HarmonyMethod(typeof(SunCaps), nameof(End));
            int n = 0;
            foreach (var t in HarmonyLib.AccessTools.AllTypes())
            {
                // Only concrete subclasses are patched; the base class itself is skipped.
                if (t == null || t.IsAbstract || !typeof(ItemActionBase).IsAssignableFrom(t) || t == typeof(ItemActionBase)) continue;
                // Only a parameterless RunAction declared on the type itself is taken.
                var m = HarmonyLib.AccessTools.DeclaredMethod(t, "RunAction", System.Type.EmptyTypes);
                if (m == null || m.IsAbstract) continue;
                // A finalizer runs even when RunAction throws, so every push still gets its pop. A
                // type that fails to patch is logged and the rest go on.
                try { h.Patch(m, prefix: begin, finalizer: end); n++; }
                catch (System.Exception ex) { Plugin.Log.LogWarning($"Sun caps: couldn't watch {t.Name}: {ex.Message}"); }
            }
            Plugin.Log.LogInfo($"Sun caps: watching {n} item actions.");
        }

        private static void Begin(ItemActionBase __instance, out bool __state)
        {
            // __state records whether this call pushed. End pops only then, so actions held by
            // other players leave the stack alone.
            __state = false;
            var item = __instance != null ? __instance.GetComponent<Item>() : null;
            if (item == null || item.holderCharacter == null || !item.holderCharacter.IsLocal) return;
            Push(item);
            __state = true;
        }

        private static System.Exception End(System.Exception __exception, bool __state)
        {
            if (__state) Pop();
            // Returning the exception lets it propagate unchanged.
            return __exception;
        }

        /// <summary>
        /// Shares are clamped to 0..1, so a cap can weaken a grant but never boost it.
        /// </summary>
        private static float Cap(BepInEx.Configuration.ConfigEntry<float> e) => Mathf.Clamp01(e.Value);

        /// <summary>
        /// Caps apply only while a local item action runs and no relic is firing its own grant.
        /// Lanterns are exempt.
        /// </summary>
        private static bool Live(Character c)
            => RelicFiring == 0 && c != null && c.IsLocal && Using is Item u && !Relics.IsLantern(u);

        internal static float ItemCap(Character c) => Live(c) && Suns.Blue && Relics.IsHealing(Using)
            ? Cap(ModConfig.SunBlueHealCap) : 1f;

        internal static float RushCap(Character c) => Live(c) && Suns.Yellow ? Cap(ModConfig.SunYellowRushCap) : 1f;

        // The glider is the one mobility grant that isn't a status.
        internal static float MoveCap => Suns.Red ? Mathf.Clamp01(ModConfig.SunRedItemPower.Value) : 1f;
    }

    [HarmonyLib.HarmonyPatch]
    internal static class SunCapPatches
    {
        // Cut away only the relief the item actually gave, never a surplus anybody already
        // had. Natural decay is let through whole, and a shared copy is not cut again.
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SubtractStatus))]
        private static void CapRelief(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType,
            ref float amount, bool decreasedNaturally)
        {
            if (decreasedNaturally || amount <= 0f || Suns.Sharing) return;
            float f = SunCaps.ItemCap(__instance.character);
            if (f >= 1f) return;
            // Relief is first limited to what the status actually holds. With a status of 0.3, an
            // amount of 1.0 and a share of 0.5, only 0.15 is taken off.
            amount = Mathf.Min(amount, __instance.GetCurrentStatus(statusType)) * f;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.AddExtraStamina))]
        private static void CapExtraStamina(Character __instance, ref float add)
        {
            // Only gains are scaled; a zero or negative add passes through.
            if (add > 0f) add *= SunCaps.ItemCap(__instance);
        }

        // Only benefits are diminished, read off the grant's type.
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddAffliction))]
        private static void CapBuffs(CharacterAfflictions __instance, ref Affliction affliction, bool fromRPC)
        {
            // Grants that arrive by RPC are left as they are.
            if (fromRPC || affliction == null) return;
            var c = __instance.character;
            float cap = Good(affliction) ? SunCaps.ItemCap(c) : 1f;
            // Infinite stamina answers to the rush colour's share.
            float rush = affliction is Affliction_InfiniteStamina ? SunCaps.RushCap(c) : 1f;
            // The smaller share wins: a cap of 0.5 and a rush of 0.25 give 0.25.
            float f = Mathf.Min(cap, rush);
            if (f >= 1f) return;
            var a = Relics.Copy(affliction);
            // The adjusted grant replaces the caller's by ref. Heal-all is cut in its healing
            // limit, everything else in its duration.
            if (a is Affliction_HealAll heal) heal.maxHealing *= f;
            else if (a.totalTime > 0) a.totalTime *= f;
            affliction = a;
        }

        private static bool Good(Affliction a)
            => a is Affliction_HealAll || a is Affliction_AdjustStatusOverTime aot && aot.statusPerSecond < 0f
                || a is Affliction_InfiniteStamina || a is Affliction_FasterBoi || a is Affliction_Invincibility;

        private static readonly HarmonyLib.AccessTools.FieldRef<CharacterMovement, Character> MoverOf
            = HarmonyLib.AccessTools.FieldRefAccess<CharacterMovement, Character>("character");

        // Mine only.
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(CharacterMovement), "ApplyGlider")]
        private static void WeakGlider(CharacterMovement __instance,
            ref float extraDrag, ref float extraXZDrag, ref float soarForwardForce)
        {
            float f = SunCaps.MoveCap;
            if (f >= 1f || !Mine(__instance)) return;
            // Each drag factor is pulled toward 1 by the share. Drag 0.6 at share 0.5 becomes 0.8,
            // and a share of 0 gives exactly 1.
            extraDrag = 1f - (1f - extraDrag) * f;
            extraXZDrag = 1f - (1f - extraXZDrag) * f;
            soarForwardForce *= f;
        }

        private static bool Mine(CharacterMovement m)
        {
            var mover = MoverOf(m);
            // A movement with no character is not mine.
            return mover is Character c && c.IsLocal;
        }
    }

    // Runs the sanctuary check every frame.
    internal class MovementCaps : MonoBehaviour
    {
        internal static void Install()
        {
            var go = new GameObject("PEAK Roguelike - Movement Caps");
            // Surviving scene loads keeps the sanctuary check running for the whole session.
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<MovementCaps>();
        }

        private void Update() => Sanctuary.Tick();
    }
}
