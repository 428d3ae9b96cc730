/*
 * Answers questions about the living scouts, meaning characters that are not bots, zombies, the
 * scoutmaster or dead. It narrows them to those off safe ground (hunted) and then to those not
 * veiled (pursued), and ranks relic holders and skull or dagger carriers first. It also finds
 * standing ground by casting rays down onto terrain. A veil is a per-actor expiry time, and the
 * campfire and peak positions are cached and refreshed at most every five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Zorro.Core;

namespace PeakRoguelike;

// Shared queries about the living scouts: who may be hunted, who holds a
// relic or carries a skull or dagger, and where ground and the way up lie.
internal static class Squad
{
    /// <summary>
    /// Starting at -99 makes the first UpMountain call refresh, since Time.time minus -99 is always
    /// over five.
    /// </summary>
    private static float upAt = -99f;
    private static Vector3? fire, peak;

    public static List<Character> Alive() => Character.AllCharacters
        .Where(c => c != null && c.data != null && !c.isBot && !c.isZombie && !c.data.isScoutmaster && !c.data.dead)
        .ToList();

    // The segment's campfire or the peak, refreshed every five seconds.
    public static Vector3? UpMountain(bool summit)
    {
        if (Time.time - upAt > 5f)
        {
            upAt = Time.time;
            // Both are cleared before the lookup, so a failed lookup leaves them null until the
            // next refresh five seconds later rather than keeping old positions.
            fire = peak = null;
            try
            {
                var map = Singleton<MapHandler>.Instance;
                int i = (int)MapHandler.CurrentSegmentNumber;
                // The segment number is checked against the segments array so a segment past the
                // end leaves no campfire.
                if (map != null && i < map.segments.Length)
                {
                    var camp = map.segments[i].segmentCampfire;
                    if (camp is not null) fire = camp.transform.position;
                }
                var sequence = UnityEngine.Object.FindFirstObjectByType<PeakSequence>();
                if (sequence is not null) peak = sequence.transform.position;
            }
            catch (Exception e) { Plugin.Log.LogWarning("No way up the mountain found: " + e.Message); }
        }
        // With summit set, the peak is preferred and the campfire is the fallback; otherwise the
        // order is reversed. The result is null if neither was found.
        return summit ? peak ?? fire : fire ?? peak;
    }

    // Those standing on safe ground are not hunted.
    public static List<Character> Hunted() => Alive().Where(c => !Sanctuary.Safe(c)).ToList();

    public static List<Character> Pursued() => Hunted().Where(c => !Veiled(c)).ToList();

    private static readonly Dictionary<int, float> veiledUntil = new Dictionary<int, float>();

    // Scale applied to configured distances.
    internal const float M = 0.625f;

    // The relic holder is hidden until the veil lifts.
    public static void Veil(int actor, float seconds)
    {
        if (seconds <= 0f) return;
        // A new veil replaces the old expiry rather than extending it: a 10s veil at t=100
        // followed by a 3s veil at t=102 ends at 105.
        veiledUntil[actor] = Time.time + seconds;
        var holder = Alive().FirstOrDefault(x => x.photonView != null && x.photonView.Owner != null && x.photonView.Owner.ActorNumber == actor);
        Plugin.Log.LogInfo($"Relic veil: {holder?.characterName ?? $"player {actor}"} hidden for {seconds:0.#}s.");
        BloodTornado.RelicFired(actor, seconds);
    }

    /// <summary>
    /// A character with no view or owner is never veiled; expired entries stay in the dictionary
    /// but fail the time test.
    /// </summary>
    public static bool Veiled(Character c) => c.photonView != null && c.photonView.Owner != null
        && veiledUntil.TryGetValue(c.photonView.Owner.ActorNumber, out var until) && Time.time < until;

    // Offline, or alone in the room.
    public static bool Solo => !Photon.Pun.PhotonNetwork.InRoom
        || Photon.Pun.PhotonNetwork.CurrentRoom == null
        || Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount <= 1;

    /// <summary>
    /// Only living characters are searched, so a player whose scout is dead yields null.
    /// </summary>
    public static Character Of(Photon.Realtime.Player p) => Alive().FirstOrDefault(c => c.photonView != null && c.photonView.Owner == p);

    // The relic aura's reach from the config, scaled.
    public static float Aura => Mathf.Max(1f, ModConfig.BmRelicAura.Value) * M;

    public static bool AnyHolders() => RunState.RelicHolders().Any(h => h.count > 0);
    /// <summary>
    /// Holders whose scout is not alive, is on safe ground or is veiled are dropped.
    /// </summary>
    public static List<Character> Holders() => RunState.RelicHolders().Where(h => h.count > 0).Select(h => Of(h.p))
        .Where(c => c != null && !Sanctuary.Safe(c) && !Veiled(c)).Select(c => c).ToList();
    public static List<Character> Marked() => Pursued();

    // 0 for those holding a relic or carrying a skull or dagger, 1 otherwise.
    public static int Priority(Character c) => HoldsRelic(c) || CarriesRite(c) ? 0 : 1;

    public static bool HoldsRelic(Character c)
    {
        var p = c.photonView != null ? c.photonView.Owner : null;
        // Unread relics count as well as held ones.
        return p != null && RunState.RelicsOf(p).Count + RunState.UnreadOf(p) > 0;
    }

    public static bool CarriesRite(Character c)
    {
        var p = c.player;
        if (p == null || p.itemSlots == null) return false;
        // The temporary full slot is added when present, so an item held there also counts.
        var slots = p.tempFullSlot == null ? (IEnumerable<ItemSlot>)p.itemSlots
            : p.itemSlots.Append(p.tempFullSlot);
        return slots.Any(s => s != null && !s.IsEmpty() && s.prefab != null
            && (Items.IsSkull(s.prefab) || Items.IsDagger(s.prefab)));
    }

    // Whether anyone else alive stands within the holder's aura.
    public static bool Grouped(Character holder)
    {
        float a = Aura;
        // The holder is excluded by reference, and the aura edge itself counts as within reach.
        return Alive().Any(o => o != holder && Vector3.Distance(o.Center, holder.Center) <= a);
    }

    public static Vector3? GroundNear(Vector3 around, float min, float max, float reach)
    {
        for (int i = 0; i < 16; i++)
        {
            // The normalized circle point gives only a direction, and the distance is drawn
            // between min and max.
            var o = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(min, max);
            var from = new Vector3(around.x + o.x, around.y + reach, around.z + o.y);
            // The ray starts reach above the ground and travels reach*2 down, so terrain up to
            // reach above or below is found. A normal.y over 0.55 rejects slopes steeper than
            // about 57 degrees, and the hit is lifted 1.2 units.
            if (Physics.Raycast(from, Vector3.down, out var hit, reach * 2, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.55f)
                return hit.point + Vector3.up * 1.2f;
        }
        // Null after sixteen misses.
        return null;
    }

    // Ground found by casting down from overhead along a heading.
    public static Vector3? GroundToward(Vector3 around, float angle, float spread, float min, float max, float reach)
    {
        for (int i = 0; i < 12; i++)
        {
            // Angles are in degrees, with x from sine and z from cosine: 0 points along +z and 90
            // along +x, matching the Atan2(x, z) heading BloodZombies computes.
            float a = (angle + UnityEngine.Random.Range(-spread, spread)) * Mathf.Deg2Rad;
            float s = UnityEngine.Random.Range(min, max);
            var from = new Vector3(around.x + Mathf.Sin(a) * s, around.y + reach, around.z + Mathf.Cos(a) * s);
            if (Physics.Raycast(from, Vector3.down, out var hit, reach * 2, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.55f)
                return hit.point + Vector3.up * 1.2f;
        }
        // Null after twelve misses; BloodZombies then falls back to GroundNear.
        return null;
    }
}
