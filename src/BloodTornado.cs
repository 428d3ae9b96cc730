/*
 * Attaches a BloodTornado component to any game Tornado spawned with the tag in its instantiation
 * data, and uses Harmony patches on Tornado to hand target choice and movement to that component.
 * Spawn picks a start point through a chain of fallbacks and packs look, lifetime, width and pull
 * into the instantiation data; the Start postfix reads them back and calls Init, which registers
 * the component in the static live map by view ID. On the owning machine, Update throws loose
 * pinned scouts, then either circles the kiln's tower room or hunts, wanders or veers, handing
 * each new point to Net.TornadoTarget; SetTarget moves the target transform for a view ID, and
 * Move, which replaces vanilla Movement, steers toward it. The static spared map, filled when a
 * scout is thrown, is shared by every blood tornado and keeps those scouts out of reach for the
 * grace time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakRoguelike
{
    // A blood moon tornado: steers itself toward marked scouts and grows to its configured size.
    internal class BloodTornado : MonoBehaviour
    {
        /// <summary>
        /// Instantiation data whose first entry equals this string is what turns a plain tornado
        /// into a blood tornado in Started.
        /// </summary>
        internal const string Tag = "prl.bmt";
        /// <summary>
        /// Used in Move only as the height above the higher of tornado and target where the ground
        /// ray starts.
        /// </summary>
        const float VanillaSpeed = 15f;
        /// <summary>
        /// Most patches look up the BloodTornado component first and fall through to vanilla
        /// behaviour when there is none, so ordinary tornadoes are unaffected.
        /// </summary>
        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.Start))]
            private static void Started(Tornado __instance)
            {
                // A tornado spawned without data, or without a view, yields null here and is left
                // alone.
                var d = __instance.view != null ? __instance.view.InstantiationData : null;
                // At least three entries are required: tag, look and lifetime; width and pull are
                // optional.
                if (d == null || d.Length < 3 || d[0] as string != Tag) return;
                // A look that is not an int falls back to Snow.
                var look = (BloodTornado.Look)(d[1] is int i ? i : (int)BloodTornado.Look.Snow);
                // With only three or four entries, width and pull default to 1, which leaves size
                // and force as vanilla.
                var width = d.Length > 3 && d[3] is float w ? w : 1f;
                var pull = d.Length > 4 && d[4] is float p ? p : 1f;
                __instance.gameObject.AddComponent<BloodTornado>().Init(__instance, look, (float)d[2], width, pull);
            }

            /// <summary>
            /// Shared between the Update prefix and postfix, which run back to back for the same
            /// instance, so it holds the scale from just before vanilla Update ran.
            /// </summary>
            private static Vector3 grownFrom;

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.Update))]
            private static void BeforeGrow(Tornado __instance)
            {
                grownFrom = __instance.transform.localScale;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.Update))]
            private static void Grow(Tornado __instance)
            {
                // A dying tornado is left to vanilla so its own shrinking is not overwritten.
                if (__instance == null || __instance.dying) return;
                var bmt = __instance.GetComponent<BloodTornado>();
                // A size of Vector3.one means a width of 1, so there is nothing to grow toward.
                if (bmt == null || bmt.size == Vector3.one) return;
                // Lerping from the scale before vanilla Update discards vanilla's own scaling this
                // frame. At 60 fps the step is about 0.0167 × 0.25 ≈ 0.004, so roughly 0.4% of the
                // remaining gap closes each frame; growing from 1 to width 2 gains about 0.004 per
                // frame at first.
                __instance.transform.localScale = Vector3.Lerp(grownFrom, bmt.size, Time.deltaTime * 0.25f);
            }

            // On the kiln the tornado's core is lifted by its measured lift for the vanilla
            // physics step and set back down afterwards.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.FixedUpdate))]
            private static void RaiseCore(Tornado __instance, out float __state)
            {
                // Zero tells LowerCore there is nothing to undo, which is the case for plain
                // tornadoes and off the kiln.
                __state = 0f;
                var bmt = __instance.GetComponent<BloodTornado>();
                if (bmt == null || !bmt.kiln) return;
                // Measure is throttled to once a second, so lift usually comes from an earlier
                // measurement.
                bmt.Measure();
                __state = bmt.lift;
                __instance.transform.position += Vector3.up * __state;
            }

            /// <summary>
            /// A finalizer runs even if FixedUpdate throws, so the raised core is still set back
            /// down and does not keep rising by lift each step.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.FixedUpdate))]
            private static void LowerCore(Tornado __instance, float __state)
            {
                if (__state != 0f && __instance != null) __instance.transform.position -= Vector3.up * __state;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.RPCA_ThrowPlayer))]
            private static void Threw(Tornado __instance, int targetView)
            {
                var bmt = __instance.GetComponent<BloodTornado>();
                if (bmt == null) return;
                // A view ID that no longer resolves gives null, which Thrown ignores.
                var pv = PhotonView.Find(targetView);
                bmt.Thrown(pv != null ? pv.GetComponent<Character>() : null);
            }

            /// <summary>
            /// Records exactly which characters Spare put on the ignore list, so Unspare removes
            /// only those and keeps the tornado's own ignore entries.
            /// </summary>
            private static readonly List<Character> spareAdded = new List<Character>();
            /// <summary>
            /// Reads the tornado's non-public dying flag through a Harmony field accessor.
            /// </summary>
            private static readonly AccessTools.FieldRef<Tornado, bool> Dying = AccessTools.FieldRefAccess<Tornado, bool>("dying");

            // Spared or sheltered characters, and everyone once the tornado is dying, go on the
            // native ignore list for the duration of this one method; a dying tornado also throws
            // out whoever it holds.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.AttractCharacters))]
            private static void Spare(Tornado __instance)
            {
                // Cleared before the component check so Unspare after a plain tornado's call has
                // nothing to remove.
                spareAdded.Clear();
                if (__instance.GetComponent<BloodTornado>() == null) return;
                bool dying = Dying(__instance);
                // Only the owning client sends the throws, so each caught scout gets one RPC
                // rather than one from every client.
                if (dying && __instance.view != null && __instance.view.IsMine)
                {
                    // Loops over a copy, so the loop is unaffected if the caught list changes
                    // while the throws go out.
                    foreach (var c in __instance.caughtCharacters.ToList())
                        if (c != null && c.photonView != null)
                            __instance.view.RPC(nameof(Tornado.RPCA_ThrowPlayer), RpcTarget.All, c.photonView.ViewID);
                }
                foreach (var c in Character.AllCharacters)
                {
                    // Characters already ignored are skipped so they never land in spareAdded and
                    // stay ignored after Unspare.
                    if (c == null || __instance.ignoredCharacters.Contains(c)) continue;
                    // Same test as Spared, plus shrine shelter; once dying, every remaining
                    // character is ignored, so nothing new is pulled in.
                    if (dying || (spared.TryGetValue(c, out float until) && until > Time.time) || Sanctuary.Safe(c))
                    {
                        __instance.ignoredCharacters.Add(c);
                        spareAdded.Add(c);
                    }
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.AttractCharacters))]
            private static void Unspare(Tornado __instance)
            {
                // Runs after AttractCharacters, leaving the ignore list as it was before Spare.
                foreach (var c in spareAdded) __instance.ignoredCharacters.Remove(c);
                spareAdded.Clear();
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.TargetSelection))]
            private static bool OwnSteering(Tornado __instance)
            {
                // Returning false skips vanilla TargetSelection for blood tornadoes; Update
                // chooses their target instead.
                return __instance.GetComponent<BloodTornado>() == null;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tornado), nameof(Tornado.Movement))]
            private static bool OwnMovement(Tornado __instance)
            {
                var bmt = __instance.GetComponent<BloodTornado>();
                // Without a component, or before Init set tornado, vanilla Movement runs.
                if (bmt == null || bmt.tornado == null) return true;
                // Move writes the tornado's private velocity and position directly through the
                // field refs.
                try { bmt.Move(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Blood tornado movement failed, using vanilla: " + e.Message);
                    // Destroying the component takes it out of live through OnDestroy, so later
                    // frames find no component and use vanilla movement.
                    Destroy(bmt);
                    return true;
                }
                // False skips vanilla Movement because Move already updated the position.
                return false;
            }
        }

        /// <summary>
        /// View ID to component, added in Init and removed in OnDestroy; SetTarget, Carrying,
        /// KillAll and RelicFired go through it.
        /// </summary>
        private static readonly Dictionary<int, BloodTornado> live = new Dictionary<int, BloodTornado>();
        /// <summary>
        /// Character to the Time.time at which their grace ends, shared by all blood tornadoes;
        /// expired and null entries are pruned in Thrown.
        /// </summary>
        private static readonly Dictionary<Character, float> spared = new Dictionary<Character, float>();
        /// <summary>
        /// Writable refs into the Tornado's non-public velocity and position, used by Move.
        /// </summary>
        private static readonly AccessTools.FieldRef<Tornado, Vector3> VelRef = AccessTools.FieldRefAccess<Tornado, Vector3>("vel");
        private static readonly AccessTools.FieldRef<Tornado, Vector3> PosRef = AccessTools.FieldRefAccess<Tornado, Vector3>("tornadoPos");

        /// <summary>
        /// Sand has no case in Init's tint switch, so it keeps the tornado's own appearance.
        /// </summary>
        internal enum Look { Sand, Snow, Fire, Gloom }

        /// <summary>
        /// Checks in order: Shore or Caldera biome gives Gloom before the segment test, so a
        /// Caldera biome wins over Fire; a Caldera or TheKiln segment or KilnIntro biome gives
        /// Fire; Volcano or the mesa biome gives Sand. Example: segment TheKiln with a Volcano
        /// biome gives Fire.
        /// </summary>
        internal static Look LookHere()
        {
            if (!MapHandler.Exists) return Look.Snow;
            Segment seg = MapHandler.CurrentSegmentNumber;
            Biome.BiomeType biome;
            // If the biome cannot be read it counts as Tropics, which ends in Snow unless the
            // segment test gives Fire.
            try { biome = MapHandler.CurrentMapSegment.biome; } catch { biome = Biome.BiomeType.Tropics; }
            if (biome == Biome.BiomeType.Shore || biome == Biome.BiomeType.Caldera) return Look.Gloom;
            if (seg == Segment.Caldera || seg == Segment.TheKiln || biome == Biome.BiomeType.KilnIntro) return Look.Fire;
            if (biome == Biome.BiomeType.Volcano || biome == BloodMoon.MesaBiome) return Look.Sand;
            return Look.Snow;
        }

        private Tornado tornado;
        /// <summary>
        /// Created in Init and handed to the tornado as its target; SetTarget moves it.
        /// </summary>
        Transform target;
        /// <summary>
        /// Horizontal scale the Grow patch lerps toward; y stays 1.
        /// </summary>
        Vector3 size = Vector3.one;
        /// <summary>
        /// Time.time before which Update picks no new target; veers set it to their end.
        /// </summary>
        float nextPick;
        /// <summary>
        /// Photon actor number of the scout being hunted, or 0; RelicFired matches it to decide a
        /// veer.
        /// </summary>
        int preyActor;
        /// <summary>
        /// Time.time until which the tornado keeps away from its prey; Drifting is true before it.
        /// </summary>
        float veerUntil;
        bool wandering;
        bool kiln;
        /// <summary>
        /// Centre of the kiln room from the last successful scan, kept when a later scan fails.
        /// </summary>
        Vector3? towerCentre;
        /// <summary>
        /// Radius of that room; roam points fall within TowerRoam of it.
        /// </summary>
        float towerRadius;
        float nextScan;
        float nextRoam;
        Vector2 roam;
        /// <summary>
        /// False until Circle chooses its first roam point.
        /// </summary>
        bool roaming;
        /// <summary>
        /// Tallest unscaled height Measure has accepted; 0 until one is accepted.
        /// </summary>
        float height;
        /// <summary>
        /// How far RaiseCore lifts the core on the kiln and how far Move keeps the position below
        /// the target.
        /// </summary>
        float lift;
        float nextMeasure;
        /// <summary>
        /// Stands in for height before a measurement, and is also the rate per second at which Move
        /// settles onto the ground.
        /// </summary>
        const float FallbackHeight = 40f;
        /// <summary>
        /// Smallest room radius TowerHere and Circle accept, and how far the centre must move
        /// before Circle logs it.
        /// </summary>
        const float MinTowerRadius = 100f / 16f;
        const float TowerDrift = 0.5f;
        /// <summary>
        /// Fraction of the room radius within which roam points are drawn.
        /// </summary>
        const float TowerRoam = 0.75f;
        /// <summary>
        /// A Void arrival point closer than this to the nearest scout is rejected in EntrySpot.
        /// </summary>
        const float VoidArrivalMin = 1000f / 16f;
        /// <summary>
        /// Per-character seconds counted in CheckPinned: caught, barely moving, and within reach;
        /// cleared together in Forget.
        /// </summary>
        readonly Dictionary<Character, float> held = new Dictionary<Character, float>();
        readonly Dictionary<Character, float> still = new Dictionary<Character, float>();
        readonly Dictionary<Character, float> near = new Dictionary<Character, float>();
        /// <summary>
        /// Negative forces Speed to compute a value on its first call.
        /// </summary>
        float speed = -1f;
        float nextSpeedCheck;

        /// Spawns a blood moon tornado for the squad; its look, lifetime, width and pull travel
        /// in the instantiation data.
        public static void Spawn(float seconds, bool alone)
        {
            // No living scouts means no tornado.
            var alive = Squad.Alive();
            if (alive.Count == 0) return;
            // Example: off the kiln with relay start off, a failed MidSpot leads to EntrySpot,
            // then ground near that entry or the entry itself, and only then FarFallback; on the
            // kiln the tower's middle is tried, then the lowest scout's room.
            bool kiln = MapHandler.Exists && MapHandler.CurrentSegmentNumber == Segment.TheKiln;
            // The relay starts it down the mountain; otherwise the kiln tower or the segment's
            // midpoint, then the entry spot, then somewhere far and unseen.
            Vector3 pos = (BloodMoon.Relay && !kiln && !VoidRun.Active && !ModConfig.BmRelayTornadoFromBase.Value ? DownMountain(alive) : null)
                ?? (kiln ? TowerMiddle(alive) ?? TowerHere(alive) : MidSpot(alive))
                ?? (EntrySpot(alive) is Vector3 entry ? Squad.GroundNear(entry, 6f, 16f, 30f) ?? entry : FarFallback(alive));
            var look = LookHere();
            // Kiln width clamps to 0.1–3, a lone tornado keeps 1, a shared one clamps to 0.2–3; a
            // shared config of 5 gives 3.
            float width = kiln ? Mathf.Clamp(ModConfig.BmTornadoKilnWidth.Value, 0.1f, 3f)
                : alone ? 1f : Mathf.Clamp(ModConfig.BmTornadoSharedWidth.Value, 0.2f, 3f);
            float pull = kiln ? Mathf.Clamp(ModConfig.BmTornadoKilnPull.Value, 0f, 3f)
                : alone ? 1f : Mathf.Clamp(ModConfig.BmTornadoSharedPull.Value, 0f, 3f);
            try
            {
                // The data order here is what Started reads back: tag, look as an int, lifetime as
                // a float, width, pull.
                PhotonNetwork.Instantiate("Tornado", pos, Quaternion.identity, 0, new object[] { Tag, (int)look, seconds, width, pull });
                // The distance is only for the log line.
                float near = alive.Min(c => Vector3.Distance(c.Center, pos));
                Plugin.Log.LogInfo($"Blood moon tornado ({look}, {seconds:0}s, {(kiln ? "kiln" : alone ? "alone" : "shared")}: width x{width:0.##}, pull x{pull:0.##}) at {pos}, {near:0}m from the nearest scout.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Tornado spawn failed: " + e.Message); }
        }

        /// <summary>
        /// Tries candidate points in order and returns the first that passes every test, or null
        /// with the reasons logged.
        /// </summary>
        private static Vector3? EntrySpot(List<Character> alive)
        {
            try
            {
                var map = Singleton<MapHandler>.Instance;
                int seg = (int)MapHandler.CurrentSegmentNumber;
                var rejected = new List<string>();
                // During a Void run the arrival point is the only candidate; otherwise the
                // segment's reconnect spawn, then the previous segment's campfire.
                IEnumerable<(string What, Vector3? Where)> spawns = VoidRun.Active
                    ? new[] { ("Void arrival", VoidRun.Arrival) }
                    : new (string What, Vector3? Where)[]
                    {
                        // Where a reconnecting scout respawns in this segment.
                        ("section spawn", seg < map.segments.Length ? map.segments[seg].reconnectSpawnPos?.position : null),
                        // The previous segment's campfire, where this segment's climb starts.
                        ("starting campfire", seg > 0 && seg - 1 < map.segments.Length ? FirePos(map.segments[seg - 1].segmentCampfire) : null),
                    };
                foreach ((string what, Vector3? where) in spawns)
                {
                    if (where == null) { rejected.Add(what + ": none"); continue; }
                    var spot = where.Value;
                    float nearest = alive.Min(c => Vector3.Distance(c.Center, spot));
                    // A point within one unit of the world origin counts as no real position.
                    if (spot.sqrMagnitude < 1f) rejected.Add($"{what}: bogus {spot}");
                    else if (VoidRun.Active && nearest < VoidArrivalMin) rejected.Add($"{what}: only {nearest / 0.625f:0}m away");
                    else if (spot.y > alive.Min(c => c.Center.y) + 400f / 16f) rejected.Add($"{what}: above the squad");
                    else return spot;
                }
                // Null sends Spawn on to FarFallback, which searches around the lowest scout.
                Plugin.Log.LogInfo("Blood tornado: no entry spot (" + string.Join(", ", rejected) + ") - rising far below the squad.");
                return null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blood tornado: no entry spot: " + e.Message);
                return null;
            }
        }

        // Partway between the segment's starting campfire and its top one, on the ground found
        // from above.
        private static Vector3? MidSpot(List<Character> alive)
        {
            // Returns null during a Void run, so Spawn goes on to EntrySpot.
            if (VoidRun.Active) return null;
            try
            {
                var map = Singleton<MapHandler>.Instance;
                int seg = (int)MapHandler.CurrentSegmentNumber;
                if (map == null || seg >= map.segments.Length) return null;
                // The first segment has no previous campfire, so CrashFire stands in as the start.
                var start = seg > 0 ? FirePos(map.segments[seg - 1].segmentCampfire) : CrashFire(map);
                var top = FirePos(map.segments[seg].segmentCampfire);
                if (start == null || top == null || start.Value.sqrMagnitude < 1f || top.Value.sqrMagnitude < 1f)
                {
                    Plugin.Log.LogInfo("Blood tornado: no midpoint (start " + (start != null ? "found" : "missing") + ", top " + (top != null ? "found" : "missing") + ") - its usual spot.");
                    return null;
                }
                // The spawn point setting is clamped to 0–1: 0 lands at the starting fire, 1 at
                // the top fire, 0.5 halfway between.
                var between = Vector3.Lerp(start.Value, top.Value, Mathf.Clamp01(ModConfig.BmTornadoSpawnPoint.Value));
                // The ray starts 62.5 units above the higher fire and reaches 500 down, so the
                // first terrain below is found.
                var from = new Vector3(between.x, Mathf.Max(start.Value.y, top.Value.y) + 1000f / 16f, between.z);
                if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 500f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    Plugin.Log.LogInfo("Blood tornado: no ground at the midpoint - its usual spot.");
                    return null;
                }
                // Ground well above the top fire means the ray came down on something high.
                if (hit.point.y > top.Value.y + 32f / 16f)
                {
                    // Example: with the top fire at y 100, a hit at y 103 is more than 2 above it
                    // and is rejected.
                    Plugin.Log.LogInfo($"Blood tornado: the midpoint lands on high ground ({(hit.point.y - top.Value.y) / 0.625f:0}m above the top fire) - its usual spot.");
                    return null;
                }
                // Only used in the log line.
                float near = alive.Count > 0 ? alive.Min(c => Vector3.Distance(c.Center, hit.point)) : 0f;
                Plugin.Log.LogInfo($"Blood tornado: midpoint {Vector3.Distance(start.Value, hit.point) / 0.625f:0}m from the starting fire, {Vector3.Distance(top.Value, hit.point) / 0.625f:0}m from the top fire, {near / 0.625f:0}m from the nearest scout.");
                return hit.point;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blood tornado: midpoint failed: " + e.Message);
                return null;
            }
        }

        // The campfire nearest the first segment's spawn that is not one of the segments' own
        // campfires, or the spawn itself.
        private static Vector3? CrashFire(MapHandler map)
        {
            // Returns null with no segments or no reconnect spawn in the first segment.
            if (map.segments.Length == 0) return null;
            var rs = map.segments[0].reconnectSpawnPos;
            if (rs == null) return null;
            // Transforms of the segments' own campfire objects, used to exclude any campfire under
            // them.
            var tops = map.segments.Where(s => s.segmentCampfire != null).Select(s => s.segmentCampfire.transform).ToList();
            var anchor = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None)
                .Where(f => f != null && !tops.Any(t => f.transform.IsChildOf(t)))
                .OrderBy(f => Vector3.Distance(f.transform.position, rs.position)).FirstOrDefault();
            // With no such campfire, the first segment's reconnect spawn itself is used.
            return anchor != null ? anchor.transform.position : rs.position;
        }

        // The campfire inside a segment's campfire object, or the object itself.
        private static Vector3? FirePos(GameObject go)
        {
            if (go == null) return null;
            // Passing true also finds a campfire on an inactive object.
            var fire = go.GetComponentInChildren<Campfire>(true);
            return fire != null ? fire.transform.position : go.transform.position;
        }

        // Ground a configured distance down the mountain from the lowest scout, trying a fan of
        // bearings around the straight way down.
        private static Vector3? DownMountain(List<Character> alive)
        {
            // Despite the name, this is the lowest scout's centre, the one the tornado starts
            // below.
            var nearest = alive.OrderBy(c => c.Center.y).First().Center;
            var climb = Squad.UpMountain(summit: false);
            if (climb == null) return null;
            var from = climb.Value;
            // Flattened direction from the climb point toward the lowest scout, which points down
            // the mountain.
            var dir = Vector3.ProjectOnPlane(nearest - from, Vector3.up);
            // Null when the lowest scout stands within a unit of the climb point horizontally.
            if (dir.sqrMagnitude < 1f) return null;
            dir.Normalize();
            // The setting is raised to at least 20 before scaling; 100 gives 62.5 units.
            float range = Mathf.Max(20f, ModConfig.BmRelayTornadoBack.Value) * 0.625f;
            // Straight down first, then 25 and 50 degrees to either side; the first bearing with
            // ground wins.
            foreach (float bearing in new float[] { 0f, 25f, -25f, 50f, -50f })
            {
                var c = nearest + Quaternion.Euler(0f, bearing, 0f) * dir * range;
                // The ray starts 37.5 units above the lowest scout and reaches 187.5 down.
                var above = new Vector3(c.x, nearest.y + 600f / 16f, c.z);
                if (Physics.Raycast(above, Vector3.down, out RaycastHit hit, 187.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    Plugin.Log.LogInfo($"Blood tornado (relay): rising {range / 0.625f:0}m down the mountain ({bearing:0} degrees off).");
                    return hit.point;
                }
            }
            Plugin.Log.LogInfo("Blood tornado (relay): no ground down the mountain - its usual spot.");
            return null;
        }

        // The last resort: ground away from the squad, preferably where nobody can see it.
        private static Vector3 FarFallback(List<Character> alive)
        {
            // Up to six random ground points around the lowest scout, first searched 25 units
            // below it, then at it.
            var nearest = alive.OrderBy(c => c.Center.y).First().Center;
            float show = 93.75f, far = 156.25f;
            Vector3? unseen = null;
            for (int i = 0; i < 6; i++)
            {
                var c = Squad.GroundNear(nearest + Vector3.down * 25f, show, far, 90f) ?? Squad.GroundNear(nearest, show, far, 90f);
                if (c != null)
                {
                    // Checked three units above the ground so the test is not blocked by the
                    // ground itself.
                    if (!ScoutmasterHunt.SomeoneSees(c.Value + Vector3.up * 3f)) return c.Value;
                    // Only the first candidate is kept as the fallback when every one is seen.
                    unseen ??= c;
                }
            }
            // With no ground found at all, a point straight along +z at the far distance.
            return unseen ?? nearest + Vector3.forward * far;
        }

        public static void SetTarget(int viewId, Vector3 pos)
        {
            // Unknown or destroyed view IDs are ignored.
            if (live.TryGetValue(viewId, out var t) && t != null) t.target.position = pos;
        }

        // Whether any blood tornado is holding the character.
        public static bool Carrying(Character c) =>
            live.Values.Any(t => t != null && t.tornado != null && t.tornado.caughtCharacters.Contains(c));

        /// <summary>
        /// Only tornadoes this machine owns are acted on: each caught scout is thrown out, then the
        /// tornado is told to die on all clients.
        /// </summary>
        public static void KillAll()
        {
            foreach (var t in live.Values.ToList())
            {
                if (t != null && t.tornado.view != null && t.tornado.view.IsMine)
                {
                    foreach (var c in t.tornado.caughtCharacters.ToList())
                        if (c != null && c.photonView != null)
                            t.tornado.view.RPC(nameof(Tornado.RPCA_ThrowPlayer), RpcTarget.All, c.photonView.ViewID);
                    t.tornado.view.RPC(nameof(Tornado.RPCA_TornadoDie), RpcTarget.All);
                }
            }
        }

        // A relic throws its owner out of every tornado this machine controls; a tornado
        // hunting them veers away for a while.
        public static void RelicFired(int actor, float seconds)
        {
            // Every owned tornado throws out that actor's caught characters, matched by Photon
            // actor number.
            foreach (var t in live.Values.ToList())
            {
                if (t == null || t.tornado == null || t.tornado.view == null || !t.tornado.view.IsMine) continue;
                foreach (var c in t.tornado.caughtCharacters.ToList())
                {
                    if (c != null && c.photonView != null && c.photonView.Owner != null && c.photonView.Owner.ActorNumber == actor)
                    {
                        t.tornado.view.RPC(nameof(Tornado.RPCA_ThrowPlayer), RpcTarget.All, c.photonView.ViewID);
                        Plugin.Log.LogInfo($"Blood tornado: {c.characterName}'s relic threw them out.");
                    }
                }
                // Off the kiln, the tornado hunting that actor veers away; with the prey not found
                // alive it veers on a random bearing.
                if (!t.kiln && t.preyActor == actor)
                {
                    var prey = Squad.Alive().FirstOrDefault(c => c.photonView != null && c.photonView.Owner != null && c.photonView.Owner.ActorNumber == actor);
                    t.Veer(prey != null ? prey.Center : (Vector3?)null, seconds);
                    Plugin.Log.LogInfo($"Blood tornado: veers away from {(prey != null ? prey.characterName : $"player {actor}")} for {seconds:0.#}s.");
                }
            }
        }

        /// <summary>
        /// Picks a point away from a position and holds course there for the given seconds,
        /// suspending hunting.
        /// </summary>
        void Veer(Vector3? from, float seconds)
        {
            var me = transform.position;
            var away = from.HasValue ? me - from.Value : Vector3.zero;
            away.y = 0f;
            // Atan2(x, z) gives the bearing with 0 along +z, matching the rotation of
            // Vector3.forward below; up to 60 degrees of random spread is added.
            float bearing = away.sqrMagnitude > 0.01f
                ? Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg + UnityEngine.Random.Range(-60f, 60f)
                : UnityEngine.Random.Range(0f, 360f);
            // Minimum at least 5 and maximum at least the minimum; settings of 20 and 40 give 12.5
            // to 25 units.
            float minDist = Mathf.Max(5f, ModConfig.BmTornadoVeerMin.Value);
            float maxDist = Mathf.Max(minDist, ModConfig.BmTornadoVeerMax.Value);
            float dist = UnityEngine.Random.Range(minDist, maxDist) * 0.625f;
            var dir = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
            // Ground near that bearing between 0.9 and 1.1 of the distance, else the bare point
            // along it.
            Vector3 pick = Squad.GroundToward(me, bearing, 30f, dist * 0.9f, dist * 1.1f, 25f) ?? me + dir * dist;
            // Clearing the prey means a later relic from that actor does not trigger another veer
            // until they are hunted again.
            preyActor = 0;
            veerUntil = Time.time + seconds;
            // Update picks nothing new until the veer ends.
            nextPick = veerUntil;
            Net.TornadoTarget(tornado.view.ViewID, pick);
        }

        // Re-measures the tornado's height from its renderers once a second; half of it,
        // scaled by the tornado's size, is how far its core is lifted on the kiln.
        void Measure()
        {
            // Throttled to once a second.
            if (Time.time < nextMeasure) return;
            nextMeasure = Time.time + 1f;
            float top = float.MinValue;
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                if (r != null && r.enabled && r.gameObject.activeInHierarchy)
                    top = Mathf.Max(top, r.bounds.max.y);
            }
            float scale = transform.localScale.y;
            // Skipped while the tornado is still small, where dividing by its scale would be
            // unreliable.
            if (top > float.MinValue && scale > 0.5f)
            {
                // Dividing by the scale gives an unscaled height that stays comparable as the
                // tornado grows.
                float tall = (top - transform.position.y) / scale;
                // Only accepted between 5 and 400 and more than one above the current value, so
                // height only rises.
                if (tall > 5f && tall < 400f && tall > height + 1f)
                {
                    height = tall;
                    Plugin.Log.LogInfo($"Blood tornado (tower): {height:0}m tall - its middle follows the lowest scout.");
                }
            }
            // Example: height 60 at scale 0.8 gives a lift of 24; before any measurement 40 × 0.8
            // × 0.5 = 16. Scale above 1 does not raise the lift further.
            lift = (height > 0f ? height : FallbackHeight) * Mathf.Clamp01(scale) * 0.5f;
        }

        // On the kiln: finds the middle of the room around the lowest scout every two seconds
        // and roams about it at that scout's height.
        void Circle()
        {
            // Runs at most every two seconds, so the roam check below is also that slow.
            if (Time.time < nextScan) return;
            nextScan = Time.time + 2f;
            var alive = Squad.Alive();
            if (alive.Count == 0) return;
            var lowest = alive.OrderBy(c => c.Center.y).First().Center;
            var here = new Vector3(transform.position.x, lowest.y + 0.5f, transform.position.z);
            var room = TowerScan(lowest + Vector3.up * 0.5f);
            // The lowest scout's room is used if wide enough; otherwise the room under the tornado
            // at that height, falling back to the scout's narrow room if that scan fails.
            var scan = room != null && room.Value.width >= MinTowerRadius ? room : TowerScan(here) ?? room;
            if (scan != null)
            {
                var found = scan.Value;
                // Logged only when the centre first appears or moves more than MinTowerRadius.
                if (towerCentre == null || Vector3.Distance(towerCentre.Value, found.centre) > MinTowerRadius)
                {
                    string roomText = room != null ? $" (the lowest scouts room {room.Value.width * 2f / 0.625f:0}m across)" : "";
                    Plugin.Log.LogInfo($"Blood tornado (tower): middle {found.centre}, {found.width * 2f / 0.625f:0}m across{roomText}.");
                }
                towerCentre = found.centre;
                towerRadius = found.width;
            }
            var middle = towerCentre ?? here;
            var at = new Vector2(transform.position.x, transform.position.z);
            // A new roam point when none exists yet, after 12 seconds, or once within 1.875 units
            // of the current one.
            if (!roaming || Time.time >= nextRoam || Vector2.Distance(at, roam) < 1.875f)
            {
                roam = new Vector2(middle.x, middle.z) + UnityEngine.Random.insideUnitCircle * (towerRadius * TowerRoam);
                roaming = true;
                nextRoam = Time.time + 12f;
            }
            // The target takes the lowest scout's height; Move keeps the position lift below it,
            // and RaiseCore raises the core back to that height.
            Net.TornadoTarget(tornado.view.ViewID, new Vector3(roam.x, lowest.y, roam.y));
        }

        // The middle of the room found by scanning at the lowest scout's height below the spot
        // the squad climbs toward.
        private static Vector3? TowerMiddle(List<Character> alive)
        {
            // Scans at the x and z of the spot returned for the summit, at the lowest scout's
            // height.
            var toMiddle = Squad.UpMountain(summit: true);
            if (toMiddle == null) return null;
            var from = toMiddle.Value;
            var nearest = alive.OrderBy(c => c.Center.y).First().Center;
            var at = new Vector3(from.x, nearest.y + 0.5f, from.z);
            var middle = TowerScan(at);
            if (middle == null)
            {
                Plugin.Log.LogInfo("Blood tornado (tower): no walls around the spot below the summit - trying the scouts room.");
                return null;
            }
            // No minimum width is applied here, unlike TowerHere.
            Plugin.Log.LogInfo($"Blood tornado (tower): rising in the middle of the tower ({middle.Value.width * 2f / 0.625f:0}m across), {Vector3.Distance(middle.Value.centre, nearest) / 0.625f:0}m from the lowest scout.");
            return middle.Value.centre;
        }

        private static Vector3? TowerHere(List<Character> alive)
        {
            // Scans at the lowest scout's own position, half a unit up.
            var nearest = alive.OrderBy(c => c.Center.y).First().Center;
            var scan = TowerScan(nearest + Vector3.up * 0.5f);
            Plugin.Log.LogInfo($"Blood tornado (tower): the lowest scouts room is {(scan != null ? $"{scan.Value.width * 2f / 0.625f:0}m across" : "not enclosed")}.");
            // Only rooms at least MinTowerRadius in radius count as enclosed enough.
            return scan != null && scan.Value.width >= MinTowerRadius ? scan.Value.centre : null;
        }

        // Sixteen level rays out from a point; with enough walls hit, the average of the hits is
        // the room's middle and their mean distance from it its radius.
        internal static (Vector3 centre, float width)? TowerScan(Vector3 from)
        {
            // Rays of 93.75 units, 22.5 degrees apart.
            const float maxRange = 1500f / 16f;
            var ends = new List<Vector3>();
            for (int i = 0; i < 16; i++)
            {
                var d = Quaternion.Euler(0f, i * 360f / 16f, 0f) * Vector3.forward;
                if (Physics.Raycast(from, d, out RaycastHit hit, maxRange, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    ends.Add(hit.point);
            }
            // At least 10 of 16 rays must hit (16 × 0.6 = 9.6), or the point is not enclosed
            // enough.
            if (ends.Count < 16 * 0.6f) return null;
            // The centre keeps the scan height; in a round room the hits sit on the wall, so their
            // mean lands near its middle and width near its radius.
            var centre = new Vector3(ends.Average(h => h.x), from.y, ends.Average(h => h.z));
            float width = ends.Average(h => new Vector2(h.x - centre.x, h.z - centre.z).magnitude);
            return (centre, width);
        }

        /// Sets up a freshly started tornado from the stats in its instantiation data.
        void Init(Tornado t, Look look, float seconds, float width, float pull)
        {
            // Runs from the Start postfix on every client, so each one registers the tornado and
            // applies the same stats.
            tornado = t;
            kiln = MapHandler.Exists && MapHandler.CurrentSegmentNumber == Segment.TheKiln;
            // A fresh object so SetTarget can move the point the tornado follows.
            target = new GameObject("Blood Tornado Target").transform;
            target.position = transform.position;
            tornado.target = target;
            tornado.lifeTime = seconds;
            // The size it grows to.
            size = new Vector3(width, 1f, width);
            // Pull scales the vanilla attraction force; 0 makes it pull nothing.
            tornado.force *= pull;
            // On the kiln the catch distance is set so a wider storm does not catch from further away.
            if (kiln) tornado.captureDistance = Mathf.Max(1f, ModConfig.BmTornadoKilnCatch.Value) / Mathf.Max(0.05f, width);
            // Keyed by view ID so Net-driven calls can find this instance.
            live[t.view.ViewID] = this;
            switch (look)
            {
                case Look.Snow: Tint.Snow(gameObject); break;
                case Look.Fire: Tint.Fire(gameObject); break;
                case Look.Gloom: Tint.Gloom(gameObject); break;
            }
        }

        /// <summary>
        /// Grace time never below zero.
        /// </summary>
        static float Grace => Mathf.Max(0f, ModConfig.BmTornadoThrowGrace.Value);
        static bool Spared(Character c) => c != null && spared.TryGetValue(c, out float until) && until > Time.time;

        // Marked scouts the storm may chase, minus anyone still in their grace after a throw.
        static List<Character> Huntable()
        {
            var marked = Squad.Marked();
            marked.RemoveAll(Spared);
            return marked;
        }

        // A thrown scout is spared for the grace time. Off the kiln a local scout is flung
        // uphill; the tornado backs off when nobody else is left to hunt, else picks anew.
        void Thrown(Character c)
        {
            if (c == null) return;
            if (c.IsLocal && !kiln) ThrowUphill(c);
            // Clears the pinned timers so a returning scout starts from zero.
            Forget(c);
            // With no grace the scout is not spared and nothing changes in hunting.
            if (Grace <= 0f) return;
            // Expired and null entries are pruned before the new one is added, keeping the shared
            // map small.
            foreach (var stale in spared.Where(kv => kv.Key == null || kv.Value <= Time.time).Select(kv => kv.Key).ToList()) spared.Remove(stale);
            spared[c] = Time.time + Grace;
            // Only the owner changes the hunt.
            if (tornado == null || tornado.view == null || !tornado.view.IsMine) return;
            if (kiln) Plugin.Log.LogInfo($"Blood tornado (tower): let go of {c.characterName} - spared {Grace:0}s.");
            else if (Huntable().Count == 0)
            {
                // Nobody else left: the tornado veers away from the thrown scout for the grace
                // time.
                Veer(c.Center, Grace);
                Plugin.Log.LogInfo($"Blood tornado: let go of {c.characterName} - backs off for {Grace:0}s.");
            }
            else
            {
                // Zero makes the next Update pick a new prey at once.
                nextPick = 0f;
                Plugin.Log.LogInfo($"Blood tornado: let go of {c.characterName} - leaves them alone for {Grace:0}s.");
            }
        }

        // Keeps the ragdoll's horizontal speed but points it up the mountain, with a little
        // extra lift.
        static void ThrowUphill(Character c)
        {
            // Needs both a climb point and ragdoll parts, else the throw stays vanilla.
            var climb = Squad.UpMountain(summit: false);
            if (climb == null) return;
            var up = climb.Value;
            var parts = c.refs?.ragdoll?.partList;
            if (parts == null || parts.Count == 0) return;
            var dir = up - c.Center;
            dir.y = 0f;
            // Skipped when standing within a unit of the climb point horizontally, where no
            // direction exists.
            if (dir.sqrMagnitude < 1f) return;
            dir.Normalize();
            var was = Vector3.zero;
            // Average velocity over all ragdoll parts.
            foreach (var p in parts) was += p.Rig.linearVelocity;
            was /= parts.Count;
            var along = new Vector2(was.x, was.z).magnitude;
            var kept = dir * along;
            float lift = along * 0.25f;
            foreach (var p in parts)
            {
                var now = p.Rig.linearVelocity;
                // Example: an average of (6, 2, 8) gives 10 horizontally and lift 2.5; every part
                // moves 10 toward the climb point, with a vertical of its own y or 2, whichever is
                // higher, plus 2.5.
                p.Rig.linearVelocity = new Vector3(kept.x, Mathf.Max(now.y, was.y) + lift, kept.z);
            }
            Plugin.Log.LogInfo($"Blood tornado threw you uphill at {along:0.#} u/s.");
        }

        /// Scouts held too long without a throw, lying still in its reach, or in its pull too
        /// long are thrown loose.
        void CheckPinned()
        {
            // Reach is the tornado's range scaled by its current width.
            float radius = transform.localScale.x * tornado.range;
            // On the kiln the core is tested at its lifted height, matching where RaiseCore puts
            // it during physics.
            Vector3 core = transform.position + Vector3.up * (kiln ? lift : 0f);
            float heldMax = Mathf.Max(1f, ModConfig.BmTornadoHeldMax.Value);
            float pinned = Mathf.Max(0.5f, ModConfig.BmTornadoPinned.Value);
            // Minimums: held 1s, pinned 0.5s, and near never shorter than held.
            float nearMax = Mathf.Max(heldMax, ModConfig.BmTornadoNearMax.Value);
            float stillSpeed = Mathf.Max(0f, ModConfig.BmTornadoPinnedSpeed.Value);
            float dt = Time.deltaTime;
            foreach (var c in Squad.Alive())
            {
                float above = c.Center.y - core.y;
                // Spared and sheltered scouts are never counted; reach runs from 10 below to 50
                // above the core, measured flat.
                bool inIt = !Spared(c) && !Sanctuary.Safe(c)
                    && above > -10f && above < 50f && HelperFunctions.FlatDistance(core, c.Center) < radius;
                // Leaving the reach resets held and still but keeps near, so time in the pull adds
                // up across visits until Forget clears it.
                if (!inIt) { held.Remove(c); still.Remove(c); continue; }
                bool grabbed = tornado.caughtCharacters.Contains(c);
                // Held time counts only while caught; being let go resets it.
                float h = grabbed ? Add(held, c, dt) : Drop(held, c);
                // Still time counts while the scout's average speed stays below the setting.
                float s = c.data.avarageVelocity.magnitude < stillSpeed ? Add(still, c, dt) : Drop(still, c);
                float n = Add(near, c, dt);
                string why = null;
                // Checked in order held, pinned, near; example: with held at 4, a scout caught for
                // 4 seconds is thrown.
                if (h >= heldMax) why = $"held {h:0.#}s without a throw";
                else if (s >= pinned) why = $"pinned {s:0.#}s{(grabbed ? " (caught)" : "")}";
                else if (n >= nearMax) why = $"in its pull {n:0.#}s";
                if (why != null)
                {
                    // Timers cleared before the throw so the scout is not judged again at once.
                    Forget(c);
                    Plugin.Log.LogInfo($"Blood tornado: {c.characterName} {why} - thrown loose.");
                    tornado.view.RPC(nameof(Tornado.RPCA_ThrowPlayer), RpcTarget.All, c.photonView.ViewID);
                }
            }
        }

        static float Add(Dictionary<Character, float> d, Character c, float dt)
        {
            // Missing entries start at zero.
            d.TryGetValue(c, out float t);
            return d[c] = t + dt;
        }

        static float Drop(Dictionary<Character, float> d, Character c)
        {
            d.Remove(c);
            return 0f;
        }

        void Forget(Character c)
        {
            held.Remove(c);
            still.Remove(c);
            near.Remove(c);
        }

        void Update()
        {
            // Only the owner steers, and CheckPinned and target picking run only there.
            if (tornado == null || !tornado.view.IsMine) return;
            CheckPinned();
            // The kiln tornado only circles the tower room and never hunts.
            if (kiln) { Circle(); return; }
            if (Time.time < nextPick) return;
            var marked = Huntable();
            // Nobody to hunt: wander to a new spot when the last one is reached or its time is up.
            if (marked.Count == 0)
            {
                // A new wander point when wandering starts, its time runs out, or the point is
                // within 6.25 units.
                if (!wandering || Time.time >= veerUntil || Vector3.Distance(transform.position, target.position) < 6.25f)
                    Veer(null, UnityEngine.Random.Range(8f, 15f));
                wandering = true;
                // Rechecked every second while nobody is huntable.
                nextPick = Time.time + 1f;
                return;
            }
            wandering = false;
            // Clears any veer so Drifting ends and Speed hunts again.
            veerUntil = 0f;
            bool far = Far(marked);
            // A far tornado re-aims every 2 seconds; a near one holds each pick for 6–12 seconds.
            nextPick = Time.time + (far ? 2f : UnityEngine.Random.Range(6f, 12f));
            // Scouts of priority 0 count twice in the random draw.
            var weighted = marked.SelectMany(c => Squad.Priority(c) == 0 ? new[] { c, c } : new[] { c }).ToList();
            // Far: the lowest priority, then nearest. Near: a weighted random draw; with A at
            // priority 0 and B at 1 the list is A, A, B, so A has two chances in three.
            var prey = far ? marked.OrderBy(Squad.Priority).ThenBy(c => Vector3.Distance(c.Center, transform.position)).First()
                : weighted[UnityEngine.Random.Range(0, weighted.Count)];
            // Near targets get up to 8 units of random offset so the tornado circles rather than
            // sitting on the scout.
            var swirl = far ? Vector2.zero : UnityEngine.Random.insideUnitCircle * 8f;
            preyActor = prey.photonView != null && prey.photonView.Owner != null ? prey.photonView.Owner.ActorNumber : 0;
            Net.TornadoTarget(tornado.view.ViewID, prey.Center + new Vector3(swirl.x, 0f, swirl.y));
        }

        /// Wandering with nobody to hunt, or veering away for a while.
        bool Drifting => wandering || Time.time < veerUntil;

        /// Distance to the nearest of the given scouts, or float.MaxValue with none.
        float Nearest(List<Character> alive)
        {
            // float.MaxValue with nobody given, so Far returns true.
            return alive.Count > 0 ? alive.Min(c => Vector3.Distance(c.Center, transform.position)) : float.MaxValue;
        }

        /// Whether the nearest marked scout is beyond the configured near radius.
        bool Far(List<Character> marked)
        {
            return Nearest(marked) > ModConfig.BmTornadoNear.Value * 0.625f;
        }

        /// The full-hunt speed, slowed under a red sun.
        static float ChaseSpeed()
        {
            // Reference at least 1 times a share clamped to 0.1–2; 10 and 0.8 give 8, and a red
            // sun setting of 0.5 halves that to 4.
            float ramp = Mathf.Max(1f, ModConfig.BmTornadoSprintRef.Value)
                * Mathf.Clamp(ModConfig.BmTornadoSprintShare.Value, 0.1f, 2f);
            return ramp * (Suns.Red ? Mathf.Clamp01(ModConfig.SunRedSprintSpeed.Value) : 1f);
        }

        /// How fast it may move, re-judged twice a second; constant on the kiln.
        float Speed()
        {
            // The kiln uses a fixed 7.5.
            if (kiln) return 7.5f;
            if (speed < 0f || Time.time >= nextSpeedCheck)
            {
                nextSpeedCheck = Time.time + 0.5f;
                var marked = Huntable();
                // Drifting moves at full chase speed, without the grouped slowdown.
                if (Drifting)
                {
                    speed = ChaseSpeed();
                    return speed;
                }
                // Approach speed when far from every huntable scout, chase speed when near.
                speed = Far(marked) ? ModConfig.BmTornadoApproach.Value : ChaseSpeed();
                // The holder nearest the tornado decides whether the grouped slowdown, clamped to
                // 0.05–1, applies.
                var lead = Squad.Holders().OrderBy(c => Vector3.Distance(c.Center, transform.position)).FirstOrDefault();
                // Slower when the nearest holder's group is together.
                if (lead != null && Squad.Grouped(lead))
                    speed *= Mathf.Clamp(ModConfig.BmTornadoGrouped.Value, 0.05f, 1f);
            }
            return speed;
        }

        /// Steers toward the target, keeps out of shrines and follows the ground; on the kiln it
        /// stays its lift below the target instead.
        void Move()
        {
            // No target yet means no movement this frame.
            if (target == null) return;
            ref var vel = ref VelRef(tornado);
            ref var pos = ref PosRef(tornado);
            Vector3 toTarget = target.position - pos;
            toTarget.y = 0f;
            // Framerate-independent smoothing: at 60 fps the exponent is 1, so 15% of the gap to
            // the desired velocity closes per frame; at 30 fps about 28% closes per frame, giving
            // the same rate per second.
            vel = Vector3.Lerp(vel, toTarget.normalized * Speed(), 1f - Mathf.Pow(0.85f, Time.deltaTime * 60f));
            // toTarget has no vertical part, so vel.y decays toward zero and height is set below.
            pos = pos + vel * Time.deltaTime;
            // Pushed back out to the edge of the nearest shrine's circle.
            if (Sanctuary.Nearest(pos, out Vector3 keepOut, out float keepOutRadius))
            {
                // Horizontal offset from the shrine centre.
                var flat = pos - keepOut;
                flat.y = 0f;
                float far = keepOutRadius + 7.5f;
                // Inside the radius plus 7.5 horizontally and within that plus 12.5 vertically
                // counts as intruding.
                if (flat.magnitude < far && Mathf.Abs(pos.y - keepOut.y) < far + 12.5f)
                {
                    Vector3 awayDir = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward;
                    // Snapped onto the boundary circle and stopped, so it does not keep pressing
                    // into the shrine.
                    pos = new Vector3(keepOut.x, pos.y, keepOut.z) + awayDir * far;
                    vel = Vector3.zero;
                }
            }
            if (kiln)
            {
                // Held lift below the target, moving at most 20 units a second; RaiseCore adds
                // lift back during physics.
                pos.y = Mathf.MoveTowards(pos.y, target.position.y - lift, Time.deltaTime * 20f);
            }
            else
            {
                // Settles onto the ground below, searched from above the higher of itself and its target.
                float height = Mathf.Max(pos.y, target.position.y) + VanillaSpeed;
                // The ray reaches 120 below the tornado's own height, and it settles toward the
                // floor at 40 units a second.
                if (Physics.Raycast(new Vector3(pos.x, height, pos.z), Vector3.down, out RaycastHit floor, height - pos.y + 120f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    pos.y = Mathf.MoveTowards(pos.y, floor.point.y, Time.deltaTime * FallbackHeight);
            }
            // Keeps the transform in step with the tornado's stored position.
            transform.position = pos;
        }

        void OnDestroy()
        {
            // The target object lives outside the tornado, so it is destroyed here explicitly.
            if (target != null) Destroy(target.gameObject);
            // Removed from live so SetTarget and the other static helpers no longer see this
            // instance.
            if (tornado != null && tornado.view != null) live.Remove(tornado.view.ViewID);
        }
    }
}
