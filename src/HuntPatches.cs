using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// The blood moon's rules for the Scoutmaster while ScoutmasterHunt runs a hunt (host side, where
/// his AI runs): how he comes on (sprint, walk, stop and stare, wait to be noticed, freeze or walk
/// while watched), when he may grab (sight grace, pause, delay, never while watched, never a spent
/// scout or one a tornado holds), where he reappears, how far he throws, and the close-stare lunge.
/// On every scout's screen his screech and static follow the same settings.
/// </summary>
[HarmonyPatch]
internal static class HuntPatches
{
    internal static readonly AccessTools.FieldRef<Scoutmaster, Character> Target =
        AccessTools.FieldRefAccess<Scoutmaster, Character>("currentTarget");
    internal static readonly AccessTools.FieldRef<Scoutmaster, Character> Discovered =
        AccessTools.FieldRefAccess<Scoutmaster, Character>("discovered");

    // Settings are in metres; the scene in units.
    private const float M = 0.625f;

    private static bool noticing;
    private static float appearedAt = -999f, stareUntil;
    private static bool sprinting, wasSeen;
    private static Character sighted;
    private static float sightSince;
    private static float lastWatched = -999f;
    private static Character onPrey;
    private static float onPreySince, onPreyLast;
    private static Vector3 stuckAt;
    private static float stuckSince = -1f;
    private static Character starer;
    private static float stareSince;
    private static Character lungeAt;
    private static float lungeUntil, lungeReady;
    private static float myStare;

    /// <summary>He has just appeared near his prey: at tier 1 he waits to be noticed.</summary>
    internal static void Appeared()
    {
        appearedAt = Time.time;
        noticing = BloodMoon.ScoutmasterTier <= 1;
        stuckSince = -1f;
    }

    internal static void EndCloseLunge()
    {
        lungeAt = null;
        starer = null;
    }

    private static bool Hunting(Scoutmaster sm) => ScoutmasterHunt.Hunting && sm.view != null && sm.view.IsMine && sm.character != null;

    private static float Grace => BloodMoon.ScoutmasterTier <= 1 ? ModConfig.BmHunterGrace.Value : ModConfig.BmScoutmasterGrabGrace.Value;

    private static void Face(Character him, Character prey)
    {
        var to = prey.Center - him.Center;
        to.y = 0f;
        if (to.sqrMagnitude > 0.01f) him.data.lookDirection = to.normalized;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Scoutmaster), "Chase")]
    private static bool Chase(Scoutmaster __instance, Character target, ref bool sprint)
    {
        if (!Hunting(__instance) || target == null) return true;
        var him = __instance.character;
        float now = Time.time;
        bool seen = ScoutmasterHunt.CanSee(__instance, target);
        if (sighted != target || !seen) { sighted = seen ? target : null; sightSince = now; }
        bool caught = seen && !wasSeen;
        wasSeen = seen;

        // A close-stare lunge bears down at a sprint until it grabs or runs out.
        if (lungeAt != null)
        {
            if (now < lungeUntil && lungeAt == target) { sprint = true; return true; }
            EndCloseLunge();
            ScoutmasterHunt.MissedLunge(__instance);
            return false;
        }
        // A stare's charge (tier 2) comes on at a sprint, watched or not.
        if (ScoutmasterHunt.Mode == ScoutmasterHunt.HuntMode.Lunge) { sprint = true; return true; }
        // Tier 1, just appeared: he stands until his prey sees him, or the wait runs out.
        if (noticing)
        {
            if (ScoutmasterHunt.InView(target, him))
            {
                noticing = false;
                Discovered.Invoke(__instance) = target;
                stareUntil = now + ModConfig.BmScoutmasterStare.Value;
            }
            else if (now - appearedAt >= ModConfig.BmNoticeWait.Value) noticing = false;
            else { Face(him, target); return false; }
        }
        if (now < stareUntil) { Face(him, target); return false; }

        if (ScoutmasterHunt.Watched(him))
        {
            lastWatched = now;
            sprinting = false;
            stuckSince = -1f;
            CloseStare(__instance);
            float pace = Mathf.Max(0f, ModConfig.BmWatchedWalk.Value);
            if (pace <= 0f) { Face(him, target); return false; }
            var to = target.Center - him.Center;
            to.y = 0f;
            him.transform.position += to.normalized * Mathf.Min(to.magnitude, __instance.walkSpeed * pace * Time.deltaTime);
            Face(him, target);
            return false;
        }

        // Catching sight of his prey at the end of a sprint, he stops and stares first.
        if (sprinting && caught)
        {
            sprinting = false;
            Discovered.Invoke(__instance) = target;
            stareUntil = now + ModConfig.BmScoutmasterStare.Value;
            return false;
        }
        sprint = Vector3.Distance(him.Center, target.Center) > ModConfig.BmScoutmasterSprintDistance.Value * M;
        sprinting = sprint;
        Stuck(__instance, target, ScoutmasterHunt.InView(target, him));
        return true;
    }

    /// <summary>Sprinting out of his prey's sight without getting anywhere, he appears again.</summary>
    private static void Stuck(Scoutmaster sm, Character prey, bool seen)
    {
        float limit = ModConfig.BmScoutmasterStuck.Value;
        var at = sm.character.Center;
        if (limit <= 0f || !sprinting || seen) { stuckSince = -1f; return; }
        if (stuckSince < 0f || Vector3.Distance(at, stuckAt) > 0.5f) { stuckAt = at; stuckSince = Time.time; return; }
        if (Time.time - stuckSince < limit) return;
        stuckSince = -1f;
        Plugin.Log.LogInfo($"Scoutmaster stuck for {limit:0.#}s - appearing again.");
        ScoutmasterHunt.Appear(sm, prey, true);
    }

    /// <summary>A marked scout staring at him from close up while he's held still draws a lunge.</summary>
    private static void CloseStare(Scoutmaster sm)
    {
        float now = Time.time;
        if (now < lungeReady) return;
        var close = Squad.Marked().FirstOrDefault(c => !ScoutmasterHunt.IsSpent(c)
            && Vector3.Distance(c.Center, sm.character.Center) <= ModConfig.BmCloseStareDistance.Value * M
            && ScoutmasterHunt.StaringAt(c, sm.character));
        if (close != starer) { starer = close; stareSince = now; }
        if (starer == null || now - stareSince < ModConfig.BmCloseStareSeconds.Value) return;
        if (!ScoutmasterHunt.TurnOn(sm, starer)) return;
        lungeAt = starer;
        lungeUntil = now + ModConfig.BmCloseLungeTime.Value;
        lungeReady = now + ModConfig.BmCloseLungeCooldown.Value;
        Plugin.Log.LogInfo($"Scoutmaster: {starer.characterName} stared him down from close - he lunges.");
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Scoutmaster), "TryGrab")]
    private static bool Grab(Scoutmaster __instance, Character target, ref bool __result)
    {
        if (!Hunting(__instance) || target == null) return true;
        float now = Time.time;
        if (onPrey != target || now - onPreyLast > 0.5f) { onPrey = target; onPreySince = now; }
        onPreyLast = now;
        bool lunge = lungeAt == target || ScoutmasterHunt.Mode == ScoutmasterHunt.HuntMode.Lunge;
        bool may = lunge || (!ScoutmasterHunt.IsSpent(target) && !BloodTornado.Carrying(target)
            && !ScoutmasterHunt.Watched(__instance.character)
            && now - lastWatched >= ModConfig.BmGrabDelay.Value
            && now - onPreySince >= ModConfig.BmGrabPause.Value
            && sighted == target && now - sightSince >= Grace);
        if (ScoutmasterHunt.Watched(__instance.character)) lastWatched = now;
        if (!may) { __result = false; Face(__instance.character, target); return false; }
        if (lunge) EndCloseLunge();
        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Scoutmaster), "Teleport")]
    private static void Spawn(Scoutmaster __instance, ref float minDistance, ref float maxDistance)
    {
        if (!Hunting(__instance)) return;
        minDistance = ModConfig.BmScoutmasterSpawnMin.Value * M;
        maxDistance = Mathf.Max(minDistance, ModConfig.BmScoutmasterSpawnMax.Value * M);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Scoutmaster), "ThrowPlayer")]
    private static void Throw(Scoutmaster __instance, out float __state)
    {
        __state = __instance.throwForce;
        if (BloodMoon.Active) __instance.throwForce *= Mathf.Max(0f, ModConfig.BmScoutmasterThrowForce.Value);
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Scoutmaster), "ThrowPlayer")]
    private static void Thrown(Scoutmaster __instance, float __state) => __instance.throwForce = __state;

    /// <summary>
    /// On this scout's screen: his screech rises when he hunts us close, we stare at him close, or
    /// he holds us; at tier 2 his static grows as our stare toward a lunge runs out.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Scoutmaster), "Update")]
    private static void Fear(Scoutmaster __instance)
    {
        var me = Character.localCharacter;
        var him = __instance.character;
        if (!BloodMoon.Active || me == null || him == null || me.data.dead)
        {
            if (__instance.fearScreech != null && __instance.fearScreech.isPlaying) __instance.fearScreech.Stop();
            myStare = 0f;
            return;
        }
        float d = Vector3.Distance(me.Center, him.Center);
        bool staring = ScoutmasterHunt.StaringAt(me, him);
        bool held = him.data.grabbedPlayer == me;
        bool hunted = __instance.currentTarget == me && !ScoutmasterHunt.LocalSpent();
        bool close = staring && d <= ModConfig.BmCloseStareDistance.Value * M;
        float warn = Mathf.Max(0.1f, ModConfig.BmScoutmasterWarn.Value * M);
        float loud = held ? 1f : (hunted || close) && d < warn ? 1f - d / warn : 0f;
        var screech = __instance.fearScreech;
        if (screech != null)
        {
            screech.volume = loud;
            if (loud > 0f && !screech.isPlaying) screech.Play();
            else if (loud <= 0f && screech.isPlaying) screech.Stop();
        }
        myStare = staring && BloodMoon.ScoutmasterTier == 2 ? myStare + Time.deltaTime : 0f;
        float lunge = Mathf.Max(0.1f, ModConfig.BmStareLunge.Value);
        __instance.staticAmount = Mathf.Max(__instance.staticAmount, ModConfig.BmStareStatic.Value * Mathf.Clamp01(myStare / lunge));
    }
}
