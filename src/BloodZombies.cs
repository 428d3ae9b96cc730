using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;

namespace PeakRoguelike;

// Undead that rise where the marked stand. The host owns them and runs every
// state change on its own copies.
internal static class BloodZombies
{
    private static readonly List<MushroomZombie> spawned = new List<MushroomZombie>();
    private static readonly Dictionary<MushroomZombie, int> ownerOf = new Dictionary<MushroomZombie, int>();
    private static float until;
    private static string prefab;
    private static bool loggedVanillaZombie;

    private static string Prefab()
    {
        // Once set, the name is reused, including the fallback name.
        if (prefab != null) return prefab;
        // Try the game's own resources first, looking for one with a
        // MushroomZombie attached.
        foreach (var name in new[] { "MushroomZombie", "MushroomZombie_NPC", "Zombie_NPC", "Zombie" })
        {
            var g = Resources.Load<GameObject>(name);
            if (g != null && g.GetComponent<MushroomZombie>() != null)
                return prefab = name;
        }
        // Otherwise take the prefab a spawner in the game uses, and log it.
        var spawner = Resources.FindObjectsOfTypeAll<MushroomZombieSpawner>()
            .FirstOrDefault(s => s.mushroomZombiePrefab != null);
        prefab = spawner != null ? spawner.mushroomZombiePrefab.gameObject.name : "MushroomZombie_Player";
        Plugin.Log.LogInfo("Blood moon zombie prefab: " + prefab);
        return prefab;
    }

    private static readonly Dictionary<int, int> owed = new Dictionary<int, int>();
    private static readonly Dictionary<int, float> nextRise = new Dictionary<int, float>();

    private static int ActorOf(Character c) => c.photonView != null && c.photonView.Owner != null
        ? c.photonView.Owner.ActorNumber : 0;

    // Zombies around each scout that has the mod, more for a relic or rite
    // carrier. Called on the host.
    public static void Spawn(float seconds)
    {
        // Only scouts with the mod count.
        var soldiers = Squad.Alive().Where(c => Modless.HasMod(c)).ToList();
        // With no modded scouts, the previous spell's end time and debts are left as they were.
        if (soldiers.Count == 0) return;
        until = Time.time + seconds;
        owed.Clear();
        nextRise.Clear();
        int n = 0, waiting = 0;
        foreach (var scout in soldiers)
        {
            int each = Mathf.Max(0, ModConfig.BmZombiesPerScout.Value);
            if (Squad.Priority(scout) == 0)
            {
                // A carrier gets extra; alone, the solo count applies unless
                // relayed or the hazard tier has risen.
                int soloMuster = Mathf.Max(0, ModConfig.BmZombiesSoloCarrier.Value);
                int musterN = each + Mathf.Max(0, ModConfig.BmZombiesPerCarrier.Value);
                // Not solo: the base plus the carrier bonus. Solo and relayed: the larger of that
                // and the solo count. Solo at hazard tier 1 or below: the solo count. For example,
                // 2 per scout plus 3 per carrier gives 5; a solo count of 4 at tier 1 gives 4.
                each = !Squad.Solo ? musterN
                    : BloodMoon.Relay ? Mathf.Max(soloMuster, musterN)
                    : (BloodMoon.TierOf(BloodMoon.Hazard.Zombies) <= 1 ? soloMuster : musterN);
            }
            if (each <= 0) continue;
            if (Sanctuary.Safe(scout))
            {
                // Held until they step off safe ground; one muster a spell,
                // however long a scout stands on safety.
                int a = ActorOf(scout);
                // Assigned, not added, so a scout is owed at most one muster per spell. Scouts
                // with no owner actor get nothing.
                if (a != 0) { owed[a] = each; waiting += each; }
                continue;
            }
            int got = RiseFor(scout, each, false);
            // A negative result means a spawn threw, and the remaining scouts get none this spell.
            if (got < 0) break;
            n += got;
        }
        Plugin.Log.LogInfo($"Blood moon: {n} zombie(s) rose ahead of {soldiers.Count} marked scout(s){(waiting > 0 ? $", {waiting} wait for scouts on safe ground" : "")} ({seconds:0}s).");
    }

    // count in a ring: close about the one at hand, ahead along the path of
    // the ascent. On the host, which owns them.
    private static int RiseFor(Character scout, int count, bool beside)
    {
        // Distances from the config, scaled.
        float near = Mathf.Max(1f, ModConfig.BmZombieNear.Value) * Squad.M;
        // The ahead distance is never shorter than the near distance.
        float reaching = Mathf.Max(near, ModConfig.BmZombieAhead.Value * Squad.M);
        // Toward the campfire, or the peak if there is none.
        float angle = UnityEngine.Random.Range(0f, 360f);
        if (!beside)
        {
            var heading = Squad.UpMountain(false);
            if (heading is Vector3 ascent)
            {
                var dir = Vector3.ProjectOnPlane(ascent - scout.Center, Vector3.up);
                // Within one unit horizontally of the heading, the random angle stands.
                if (dir.sqrMagnitude > 1f) angle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            }
        }
        int got = 0;
        for (int i = 0; i < count; i++)
        {
            Vector3? spot;
            if (beside)
            {
                // Evenly spaced around the scout, each within 40% of the gap. With 4 zombies: 90°
                // apart, ±36°.
                float a = angle + i * 360f / count;
                spot = Squad.GroundToward(scout.Center, a, 360f / count * 0.4f, near * 0.75f, near * 1.25f, 2.5f);
            }
            else
            {
                // Fanned from -50° to +50° across the heading. A single zombie goes straight
                // ahead, which also avoids dividing by zero.
                float a = angle + (count == 1 ? 0f : Mathf.Lerp(-50f, 50f, (float)i / (count - 1)));
                spot = Squad.GroundToward(scout.Center + Vector3.up * 1.875f, a, 15f, reaching * 0.75f, reaching * 1.25f, 6.25f);
            }
            // If the heading finds no ground, any nearby ring is tried.
            spot ??= Squad.GroundNear(scout.Center, near, near * 2, 5f);
            // Spots on safe ground are skipped, so fewer than count may rise.
            if (spot != null && !Sanctuary.Safe((Vector3)spot))
            {
                // A throw stops this call and returns -1, which Spawn takes as a signal to stop.
                try
                {
                    var go = PhotonNetwork.Instantiate(Prefab(), (Vector3)spot,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), 0);
                    var z = go.GetComponent<MushroomZombie>();
                    if (z == null) continue;
                    Quicken(z);
                    spawned.Add(z);
                    ownerOf[z] = ActorOf(scout);
                    z.StartCoroutine(Wake(z));
                    got++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Zombie spawn failed: " + e.Message); return -1; }
            }
        }
        return got;
    }

    // While more than five seconds of the spell remain: a scout whose whole
    // pack strayed past the leash, or who is owed zombies from safe ground,
    // gets them raised again beside them, at most every five seconds.
    private static void Regroup()
    {
        // With under five seconds of the spell left, nothing is regrouped.
        if (until - Time.time < 5f) return;
        float leash = Mathf.Max(10f, ModConfig.BmZombieLeash.Value) * Squad.M;
        foreach (var scout in Squad.Pursued())
        {
            int actor = ActorOf(scout);
            if (actor == 0 || BloodTornado.Carrying(scout)) continue;
            if (nextRise.TryGetValue(actor, out float waitUntil) && Time.time < waitUntil) continue;
            // Only live, host-owned zombies raised for this actor make up the pack.
            var pack = spawned.Where(z => z != null && z.photonView.IsMine && z.character != null
                && ownerOf.TryGetValue(z, out int owner) && owner == actor).ToList();
            int strayed = owed.TryGetValue(actor, out int held) ? held : 0;
            // An empty pack never counts as scattered. Leash example: a config of 20 gives 12.5
            // units; the floor of 10 gives 6.25.
            bool scattered = pack.Count > 0 && pack.All(z => Vector3.Distance(z.character.Center, scout.Center) > leash);
            if (!scattered && strayed == 0) continue;
            int total = strayed + (scattered ? pack.Count : 0);
            if (scattered)
            foreach (var z in pack)
            {
                // Laid to rest here and raised again beside the scout.
                try
                {
                    z.currentState = MushroomZombie.State.Dead;
                    z.DestroyZombie();
                }
                catch (Exception e) { Plugin.Log.LogWarning("Zombie regroup failed: " + e.Message); }
                spawned.Remove(z);
                ownerOf.Remove(z);
            }
            // The debt is cleared before rising, so any spots not found are not owed again.
            owed.Remove(actor);
            nextRise[actor] = Time.time + 5f;
            int got = RiseFor(scout, total, true);
            Plugin.Log.LogInfo($"Blood moon: {scout.characterName}'s {total} zombie(s) {(scattered ? "were left behind" : "come back off safe ground")} - {got} rose beside them.");
        }
    }

    // The game's pace is slow; quickened here from the config. The first
    // one logs the game's values.
    private static void Quicken(MushroomZombie z)
    {
        if (!loggedVanillaZombie)
        {
            loggedVanillaZombie = true;
            Plugin.Log.LogInfo($"Zombie (game values): wake {z.initialWakeUpTime}s, sprint after {z.chaseTimeBeforeSprint}s within {z.zombieSprintDistance}, lunge from {z.zombieLungeDistance} for {z.lungeTime}s, rest {z.lungeRecoveryTime}s, bite stun {z.biteStunTime}s.");
        }
        z.initialWakeUpTime = Mathf.Max(0f, ModConfig.BmZombieWake.Value);
        z.chaseTimeBeforeSprint = Mathf.Max(0f, ModConfig.BmZombieSprintAfter.Value);
        z.zombieSprintDistance = Mathf.Max(0f, ModConfig.BmZombieSprintDistance.Value);
        z.zombieLungeDistance = Mathf.Max(0f, ModConfig.BmZombieLungeDistance.Value);
        z.lungeRecoveryTime = Mathf.Max(0f, ModConfig.BmZombieLungeRest.Value);
        // lungeTime and biteStunTime stay the game's.
    }

    // After a moment, one still asleep is woken and pointed at the nearest
    // of the pursued; one no longer asleep is left alone.
    private static IEnumerator Wake(MushroomZombie z)
    {
        yield return new WaitForSeconds(1.6f);
        // Stops if the zombie is gone or already awake.
        if (z == null || z.currentState != MushroomZombie.State.Asleep) yield break;
        z.WakeUpFromSleep();
        Character nearest = Squad.Pursued().OrderBy(c => Vector3.Distance(c.Center, z.character.Center)).FirstOrDefault();
        if (nearest != null) z.SetCurrentTarget(nearest, 15f);
    }

    internal static bool IsOurs(MushroomZombie z) => spawned.Contains(z);

    // Every half second on the host: a zombie standing on safe ground
    // crumbles and is owed back to its scout; one hunting a scout who is now
    // safe or veiled turns to the nearest still pursued, or stands down.
    public static void HostTick()
    {
        if (spawned.Count == 0 && owed.Count == 0) return;
        // When the spell ends, every zombie is despawned and all debts are forgotten.
        if (Time.time >= until) { Clear(); return; }
        if (Time.time < nextSafeCheck) return;
        nextSafeCheck = Time.time + 0.5f;
        // Ahead of the despawn: regroup first or it reads a fresh kill as an empty pack.
        Regroup();
        var targets = Squad.Pursued();
        // Walks backward so that RemoveAt does not skip entries.
        for (int i = spawned.Count - 1; i >= 0; i--)
        {
            var z = spawned[i];
            if (z == null) { spawned.RemoveAt(i); continue; }
            // Zombies not owned by this host, or without a character, stay listed but untouched.
            if (!z.photonView.IsMine || z.character == null) continue;
            try
            {
                if (Sanctuary.Safe(z.character.Center))
            {
                z.currentState = MushroomZombie.State.Dead;
                z.DestroyZombie();
                spawned.RemoveAt(i);
                // Owed back to its scout, to rise again beside them.
                if (ownerOf.TryGetValue(z, out int owner))
                {
                    owed[owner] = (owed.TryGetValue(owner, out int n) ? n : 0) + 1;
                    ownerOf.Remove(z);
                }
                Plugin.Log.LogInfo("Blood moon zombie crumbled on safe ground.");
                continue;
            }
            if (z.currentTarget != null
                && (Sanctuary.Safe(z.currentTarget) || Squad.Veiled(z.currentTarget)))
            {
                var turn = targets.OrderBy(c => Vector3.Distance(c.Center, z.character.Center)).FirstOrDefault();
                // With no one left to pursue, the target is cleared with zero time.
                z.SetCurrentTarget(turn, turn != null ? 15f : 0f);
            }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Zombie safe-ground check failed: " + e.Message); }
        }
    }

    // Despawns every zombie this host owns and forgets the rest.
    public static void Clear()
    {
        // Only zombies this host owns are despawned; the others are just dropped from the lists.
        foreach (var z in spawned)
            if (z != null && z.photonView.IsMine)
                try
                {
                    z.currentState = MushroomZombie.State.Dead;
                    z.DestroyZombie();
                }
                catch (Exception e) { Plugin.Log.LogWarning("Zombie despawn failed: " + e.Message); }
        if (spawned.Count > 0) Plugin.Log.LogInfo("Blood moon zombies crumbled.");
        spawned.Clear();
        ownerOf.Clear();
        // nextRise is left alone here; Spawn resets it.
        owed.Clear();
    }

    private static float nextSafeCheck;
}
