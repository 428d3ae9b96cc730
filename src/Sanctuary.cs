/*
 * Decides whether a position counts as safe ground: within the radius of a campfire that isn't
 * spent, or within a scaled radius of the summit (the first PeakSequence found) or of segment 0's
 * respawn point. Rescan caches these targets for three seconds of game time, and Safe, AtCrash and
 * Nearest each call it before measuring. Tick runs every frame and sets LocalSafe and SunSpared
 * for the local character.
 */
using System.Linq;
using UnityEngine;

namespace PeakRoguelike
{
    // Where the sun has no say. A campfire guards its whole stop; the summit and the crash
    // site guard a tract besides.
    internal static class Sanctuary
    {
        /// <summary>
        /// Both waypoint radii are multiplied by this, so a configured summit radius of 40 guards
        /// 25.
        /// </summary>
        private const float SummitCrashScale = 0.625f;

        internal static bool LocalSafe { get; private set; }

        // The gentler ask of the same truth: safe ground, sunscreen or parasol shade also count.
        internal static bool SunSpared { get; private set; }

        /// <summary>
        /// Game time before which Rescan keeps reusing the cached fires, summit and crash site.
        /// </summary>
        private static float nextScan;
        private static readonly System.Collections.Generic.List<Campfire> fires = new System.Collections.Generic.List<Campfire>();
        private static Transform summit;
        private static bool loggedSafe;

        private static Transform crash;

        internal static void Tick()
        {
            var me = Character.localCharacter;
            // A dead character is never counted as safe, wherever it stands.
            bool local = me != null && !me.data.dead && Safe(me.Center);
            // Sunscreen or parasol shade spare the player anywhere, and so does not being fully
            // conscious, but only while safe zones are on.
            SunSpared = local || (me != null
                && ((ModConfig.SafeZones.Value && !me.data.fullyConscious)
                    || me.data.wearingSunscreen || Suns.ParasolShade(me)));
            // Logs only when safety changes, not on every frame.
            if (local != loggedSafe)
            {
                loggedSafe = local;
                Plugin.Log.LogInfo(local
                    ? "Sanctuary: on safe ground (campfire / summit)."
                    : "Sanctuary: left safe ground.");
            }
            LocalSafe = local;
        }

        internal static bool Safe(Character c) => c != null && Safe(c.Center);

        internal static bool Safe(Vector3 pos)
        {
            // With safe zones off or no map, nothing is safe and Rescan is skipped.
            if (!ModConfig.SafeZones.Value || !MapHandler.Exists)
                return false;
            Rescan();
            foreach (var f in fires)
                if (Guards(f) && Vector3.Distance(f.transform.position, pos) <= Radius(f))
                    return true;
            if (crash != null && Vector3.Distance(crash.position, pos) <= ModConfig.SpawnRadius.Value * SummitCrashScale)
                return true;
            return summit != null && Vector3.Distance(summit.position, pos) <= ModConfig.SummitRadius.Value * SummitCrashScale;
        }

        internal static bool AtCrash(Vector3 pos)
        {
            // Unlike Safe, this ignores the SafeZones setting.
            if (!MapHandler.Exists) return false;
            Rescan();
            return crash != null && Vector3.Distance(crash.position, pos) <= ModConfig.SpawnRadius.Value * SummitCrashScale;
        }

        // The nearest safe ring: its centre, its radius, and whether there is one at all.
        internal static bool Nearest(Vector3 pos, out Vector3 centre, out float radius)
        {
            centre = default;
            radius = 0f;
            if (!ModConfig.SafeZones.Value || !MapHandler.Exists)
                return false;
            Rescan();
            float best = float.MaxValue;
            foreach (var f in fires)
            {
                if (!Guards(f)) continue;
                // Distance to the ring's edge, which is negative inside it, so the nearest edge
                // wins. A fire 20 away with radius 10 gives 10, a summit 15 away with radius 12
                // gives 3, and the summit is chosen.
                float d = Vector3.Distance(f.transform.position, pos) - Radius(f);
                if (d < best) { best = d; centre = f.transform.position; radius = Radius(f); }
            }
            (Transform t, float r)[] waypoints = {
                (summit, ModConfig.SummitRadius.Value * SummitCrashScale),
                (crash, ModConfig.SpawnRadius.Value * SummitCrashScale),
            };
            foreach (var (t, r) in waypoints)
            {
                if (t == null) continue;
                float d = Vector3.Distance(t.position, pos) - r;
                if (d < best) { best = d; centre = t.position; radius = r; }
            }
            // best stays at MaxValue only when no fire guards and neither waypoint exists.
            return best < float.MaxValue;
        }

        /// <summary>
        /// A spent fire guards nothing.
        /// </summary>
        private static bool Guards(Campfire f) => f != null && f.state != Campfire.FireState.Spent;

        /// <summary>
        /// Uses the fire's morale radius if it is over 1, otherwise 9.375, and never less than
        /// 6.25. So 4 becomes 6.25 and 0.5 becomes 9.375.
        /// </summary>
        private static float Radius(Campfire f)
            => Mathf.Max(f.moraleBoostRadius > 1f ? f.moraleBoostRadius : 9.375f, 6.25f);

        private static void Rescan()
        {
            if (Time.time < nextScan) return;
            // Each scan searches the whole scene, so it runs at most once every three seconds.
            nextScan = Time.time + 3f;
            fires.Clear();
            fires.AddRange(Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None));
            var ps = Object.FindObjectsByType<PeakSequence>(FindObjectsSortMode.None);
            var first = ps.FirstOrDefault();
            summit = first != null ? first.transform : null;
            // The crash site is segment 0's respawn waypoint.
            var m = Zorro.Core.Singleton<MapHandler>.Instance;
            // Stays null when the map has no segments.
            crash = m != null && m.segments.Length > 0 ? m.segments[0].reconnectSpawnPos : null;
        }
    }
}
