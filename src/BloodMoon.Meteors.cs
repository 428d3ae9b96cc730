/*
 * Blood-moon meteors, simulated on every client from packs the host sends. While the moon lasts,
 * the master client's Roll runs about twice a second. It keeps two clocks per hunted scout: one
 * for scatter and near rocks, one for aimed rocks. It also keeps a running debt for scenery rocks.
 * Each landing spot that passes its checks goes through Launch, which finds a spawn point and
 * appends a ten-float record to pack; the batch then goes out in one Net.Meteors call. Receive
 * turns records into Rock entries. Animate spawns, flies and lands each rock, and only rocks that
 * can hit reach Hit against the local character. Meshes, materials, looks and clips are built
 * lazily and cached in statics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace PeakRoguelike
{
    // Blood moon meteors: the host rolls rocks around each hunted scout (and scenery rocks further
    // out) and sends them to the room in one pack; every client flies, lands and shatters them
    // locally, and a rock that lands on the local scout hurts it.
    internal class Meteors : MonoBehaviour
    {
        // In a gloom run the rocks are glass: a hit petrifies instead of burning.
        private static bool Glass => BloodMoon.GloomRun;
        /// <summary>
        /// Seconds after a hit during which later rocks only shake the scout; negative settings
        /// read as zero. Roll also stretches a falling scout's quiet time by whatever exceeds 4s.
        /// </summary>
        private static float HitGrace => Mathf.Max(0f, ModConfig.BmMeteorHitGrace.Value);

        // Petrification a glass hit adds.
        private const int GlassPerHit = 10;

        /// <summary>
        /// Multiplier applied to every size and distance below; for example the 3..8 size roll
        /// becomes 1.875..5.
        /// </summary>
        private const float U = 0.625f;

        // The body's visible flight. A peak's scenery rock is timed from its distance instead (see Receive).
        private const float FallSeconds = 4f;

        // How far out a scatter rock lands, and ten floats a rock in a pack.
        private const float AroundUnits = 34.375f;
        /// <summary>
        /// Receive steps through a pack in Stride-sized records, and a trailing partial record is
        /// ignored.
        /// </summary>
        private const int Stride = 10;

        // The meteor-pack flags.
        private const int FlagScenery = 1 << 0;
        /// <summary>
        /// Each flag is a separate bit, so a record can carry several at once; Receive tests the
        /// same bits.
        /// </summary>
        private const int FlagGhost = 1 << 1;
        private const int FlagPeak = 1 << 2;
        private const int FlagFar = 1 << 3;
        /// <summary>
        /// The single live component. The static Begin and Receive reach the rock list and clocks
        /// through it; while it is null, packs are dropped and Begin skips the clock reset.
        /// </summary>
        private static Meteors instance;

        // The host's half: the moon's end, and whether the host is alone in it.
        private static float until;
        /// <summary>
        /// Picks between the alone and shared config values in AimedEvery and NearShare.
        /// </summary>
        private static bool alone;

        // Where the host's rolling has got to: each half second is rolled once.
        private float rolledTo;

        // Me, in meteor time: an impact hit me until this point.
        private static float shakenUntil;

        /// <summary>
        /// True from Begin until Tally has logged once, so each moon's totals are written a single
        /// time.
        /// </summary>
        private static bool counting;
        private static int fell, sceneryFell, covered, campfire, noGround;
        /// <summary>
        /// Fractional scenery rocks carried between rolls, so a rate below two per second still
        /// yields rocks.
        /// </summary>
        private static float sceneryDebt;

        // The rocks, their marks, and the looks we borrow: the rock mesh, the lit rock material, the glow.
        private const int RockVariants = 4;
        /// <summary>
        /// One rock's state on this client. All times are Time.time values on this client.
        /// </summary>
        private class Rock
        {
            public Vector3 Land, Start;
            public float Size;
            /// <summary>
            /// SpawnAt is receive time plus the record's delay, LandAt is SpawnAt plus Fall, and
            /// ShownAt stays 0 until a hidden rock breaks out.
            /// </summary>
            public float SpawnAt, LandAt, ShownAt;
            /// <summary>
            /// Glow intensity at spawn; the break-out flash starts at three times this and fades
            /// back to it.
            /// </summary>
            public float GlowBase;
            /// <summary>
            /// Every client gets the same seed from the pack. Spin, mesh variant, game look and
            /// mark rotation all derive from it, so the rock looks the same everywhere.
            /// </summary>
            public int Seed;
            public bool Spawned, Landed;
            /// <summary>
            /// Copied from the static Glass when the rock spawns, so the run mode at spawn time
            /// decides its look and effect.
            /// </summary>
            public bool Glass;

            // Scenery rocks never hit anyone; Peak and Far say which lane rolled it.
            public bool Scenery, Peak, Far;
            /// <summary>
            /// Ghost marks a rock launched from a hidden start. Hidden is true until the rock
            /// breaks out into open air or lands.
            /// </summary>
            public bool Ghost, Hidden;

            /// <summary>
            /// Ground normal under the landing spot; it stays up when the ground probe in Spawn
            /// misses.
            /// </summary>
            public Vector3 Normal = Vector3.up;
            public float Fall = FallSeconds;
            public GameObject Body, Mark;
            public Light Glow;
            public Material MarkMat;
            /// <summary>
            /// Degrees per second about each local axis, applied every frame in Animate.
            /// </summary>
            public Vector3 Spin;
            /// <summary>
            /// Time the landed rock's leftovers are destroyed: 1.2s after landing.
            /// </summary>
            public float GoneAt;
        }

        /// <summary>
        /// Animate walks this list backwards so RemoveAt never skips an entry.
        /// </summary>
        private readonly List<Rock> rocks = new List<Rock>();
        private static Mesh[] rockMeshes;
        private static Material rockMat;
        private static Material markMat;
        private static Material trailMat;
        /// <summary>
        /// Set after the first shader lookup, so a missing shader is looked up once and the
        /// material stays null.
        /// </summary>
        private static bool triedTrail, triedMark;
        private static Mesh markMesh;

        // The game's own burning or petrifying surfaces when the level has some, each mesh normalised
        // on its own.
        private sealed class Look
        {
            public Mesh Mesh;
            public Material[] Materials;
            /// <summary>
            /// Centre and Scale come from the mesh bounds. Spawn uses them to put the bounds centre
            /// at the body's origin and make the longest side 1.4 before the rock's own size
            /// applies.
            /// </summary>
            public Vector3 Centre;
            public float Scale;
        }

        /// <summary>
        /// Cached per scene by GameLook. Null or empty means the scene has not been scanned or no
        /// rock-shaped surface was found.
        /// </summary>
        private static List<Look> fireLooks, glassLooks;

        // The glass rock's crystal meshes: the game's own when loaded, else generated shard clusters.
        private static Mesh[] crystalMeshes;
        /// <summary>
        /// Null until the first CrystalMesh call. After that it holds the usable loaded crystal
        /// meshes, and an empty list means generated shard clusters.
        /// </summary>
        private static List<Mesh> gameCrystals;

        // One glass, and the sounds it's hit with.
        private static Material glassMat;
        private static AudioClip[] glassClips;

        /// <summary>
        /// Clip name to clip, filled once from every loaded clip; the first clip seen with a given
        /// name wins.
        /// </summary>
        private static Dictionary<string, AudioClip> clips;
        private static AudioClip[] impacts, whooshes;
        /// <summary>
        /// Round-robin counters into the two voice pools below.
        /// </summary>
        private int voice, sceneryVoice;
        private readonly List<AudioSource> voices = new List<AudioSource>();
        private readonly List<AudioSource> sceneryVoices = new List<AudioSource>();
        /// <summary>
        /// ViewID to the time of that scout's next scatter or near rock; aimedNext holds the same
        /// for aimed rocks.
        /// </summary>
        private readonly Dictionary<int, float> next = new Dictionary<int, float>();
        private readonly Dictionary<int, float> aimedNext = new Dictionary<int, float>();
        /// <summary>
        /// Floats gathered during one Roll and sent as a single pack.
        /// </summary>
        private readonly List<float> pack = new List<float>();
        /// <summary>
        /// ViewID to the time until which a falling scout gets no rocks. Entries are never removed;
        /// they expire once the time passes.
        /// </summary>
        private readonly Dictionary<int, float> quietUntil = new Dictionary<int, float>();

        /// <summary>
        /// Near lands in a ring just clear of the scout, AtThem on the scout's own spot, and
        /// Scatter anywhere in a disc of AroundUnits. Only the aimed clock uses AtThem.
        /// </summary>
        private enum Aiming
        {
            Scatter = 0,
            Near = 1,
            AtThem = 2,
        }

        private void Awake()
        {
            // A later component replaces an earlier one as the instance.
            instance = this;
        }

        public static void Begin(float seconds, bool aloneInMoon)
        {
            // If a previous moon is still counting, its totals are logged before the counters
            // reset.
            Tally();
            until = Time.time + seconds;
            alone = aloneInMoon;
            counting = true;
            sceneryFell = fell = campfire = noGround = covered = 0;
            sceneryDebt = 0f;
            // Clearing the clocks makes each scout's schedule start fresh from now rather than
            // catching up on old times.
            if (instance != null)
            {
                instance.rolledTo = Time.time;
                instance.next.Clear();
                instance.aimedNext.Clear();
                instance.quietUntil.Clear();
            }
            // AimedEvery and NearShare read alone, so the log has to follow its assignment.
            Plugin.Log.LogInfo($"Blood moon meteors for {seconds:0}s ({(alone ? "alone" : "sharing the moon")}: a rock at each scout every ~{AimedEvery:0.#}s, {NearShare:P0} land close; from {(Citadel ? "above the Citadel" : "the sky toward the peak")}).");
        }

        /// <summary>
        /// The 0.5s floor guarantees the aimed clock's while loop in Roll always moves forward.
        /// </summary>
        private static float AimedEvery =>
            Mathf.Max(0.5f, alone ? ModConfig.BmMeteorAimedEvery.Value : ModConfig.BmMeteorAimedEveryShared.Value);

        private static float NearShare =>
            Mathf.Clamp01(alone ? ModConfig.BmMeteorNearShare.Value : ModConfig.BmMeteorNearShareShared.Value);

        /// <summary>
        /// A Near rock is picked with probability NearShare, otherwise a Scatter one.
        /// </summary>
        private static Aiming Pick() => UnityEngine.Random.value < NearShare ? Aiming.Near : Aiming.Scatter;

        public static void Stop()
        {
            // Zeroing until stops Roll on the next frame. Rocks already received keep flying,
            // because Animate runs regardless.
            until = 0f;
            Tally();
        }

        private static void Tally()
        {
            if (!counting) return;
            counting = false;
            Plugin.Log.LogInfo($"Blood moon meteors ended: {fell} rocks fell, {sceneryFell} scenery; stopped: {covered} by cover, {campfire} in a campfire's circle, {noGround} with no ground under them.");
        }

        // The Kiln segment outside a gloom run.
        private static bool Kiln => MapHandler.Exists && MapHandler.CurrentSegmentNumber == Segment.TheKiln && !BloodMoon.GloomRun;

        // The same segment in a gloom run: rocks drop from the sky above where they land.
        private static bool Citadel => MapHandler.Exists && MapHandler.CurrentSegmentNumber == Segment.TheKiln && BloodMoon.GloomRun;

        // The camera the local player sees through.
        public static Camera Eye()
        {
            Camera c = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
            // An explicit Unity null test, since ?? would not treat a destroyed camera as null.
            return c != null ? c : Camera.main;
        }

        private void Update()
        {
            // The host rolls while the moon lasts; everyone animates what it sent.
            if (until > 0f && Time.time < until && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                Roll();
            else if (counting && Time.time >= until)
                Tally();
            // Runs every frame for everyone, so rocks already received finish their flight after
            // the moon ends.
            Animate();
        }

        // host, twice a second: every scout's schedule - a scatter rock at its own rate (now and then
        // a burst at others), an aimed rock on its own clock, and the scenery trickle - batched into
        // one message.
        private void Roll()
        {
            float now = Time.time;
            // Each half second is rolled once; a late frame rolls the window it has reached.
            if (now < rolledTo - 0.5f) return;
            // When rolledTo has fallen behind now, the window starts at now and the missed time is
            // skipped, not made up.
            float when = Mathf.Max(rolledTo, now);
            float whenEnd = when + 0.5f;
            rolledTo = whenEnd;
            List<Character> scouts = Squad.Hunted();
            pack.Clear();

            // Scenery sees every hunted scout, falling ones included, because the quiet filter
            // comes after it.
            Scenery(scouts, now);

            // A scout who is falling is spared until the fall (and the hit grace past it) is over.
            scouts = new List<Character>(scouts);
            foreach (Character c in scouts)
            {
                if (c.data != null && c.data.fallSeconds > 0f)
                {
                    int id = c.photonView.ViewID;
                    // Example: fallSeconds 2 with a hit grace of 6 gives quiet until now + 2 + 2.
                    float quiet = now + c.data.fallSeconds + Mathf.Max(0f, HitGrace - 4f);
                    // Only ever extends a quiet time; a shorter new value never cuts an existing
                    // one.
                    if (!quietUntil.TryGetValue(id, out float q) || q < quiet) quietUntil[id] = quiet;
                }
            }

            scouts.RemoveAll(c => quietUntil.TryGetValue(c.photonView.ViewID, out float t) && t > now);
            // Mean scatter/near rocks per second per scout, floored at 0.05.
            float rate = Mathf.Max(0.05f, ModConfig.BmMeteorRate.Value);
            foreach (Character c in scouts)
            {
                int pv = c.photonView.ViewID;
                // A clock that has fallen more than three seconds behind is re-anchored.
                if (!next.TryGetValue(pv, out float t) || t < when - 3f) t = when + UnityEngine.Random.Range(0f, 1f);
                // Gaps are exponential, -ln(1 - u*0.999)/rate, where the 0.999 keeps the log
                // argument above zero. Each gap is clamped to 0.08..3s; with rate 1 and u 0.5 the
                // gap is about 0.69s. One roll in four adds a burst of one or two rocks, 0.1 to
                // 0.4s later, at random scouts, which may include the same one.
                while (t < whenEnd) { Aim(c, t - now, Pick()); if (UnityEngine.Random.value < 0.25f) for (int n = UnityEngine.Random.Range(1, 3); n > 0; n--) Aim(scouts[UnityEngine.Random.Range(0, scouts.Count)], t - now + UnityEngine.Random.Range(0.1f, 0.4f), Pick()); t += Mathf.Clamp(-Mathf.Log(1f - UnityEngine.Random.value * 0.999f) / rate, 0.08f, 3f); }
                next[pv] = t;
                // The first aimed rock comes 0.5s to AimedEvery after the window start. Later ones
                // follow every AimedEvery with ±20% jitter; AimedEvery 5 means gaps of 4 to 6s.
                if (!aimedNext.TryGetValue(pv, out float a) || a < when - 3f) a = when + UnityEngine.Random.Range(0.5f, AimedEvery);
                while (a < whenEnd) { Aim(c, a - now, Aiming.AtThem); a += AimedEvery * UnityEngine.Random.Range(0.8f, 1.2f); }
                aimedNext[pv] = a;
            }
            // Nothing is sent for a roll that launched no rock.
            if (pack.Count > 0)
                Net.Meteors(pack.ToArray());
        }

        // One scout's rock: close by, right at them, or scattered around them.
        private void Aim(Character target, float delay, Aiming how)
        {
            // Size 1.875..5. The ring keeps a Near rock's landing spot at least half its size plus
            // 1.25 from the scout, and never under 2.5; for size 5 the ring is 3.75.
            float size = UnityEngine.Random.Range(3f, 8f) * U;
            float ring = Mathf.Max(2.5f, size * 0.5f + 1.25f);
            Vector2 off = how switch
            {
                Aiming.Near => UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(ring, Mathf.Max(ring, 6.25f)),
                Aiming.AtThem => Vector2.zero,
                _ => UnityEngine.Random.insideUnitCircle * AroundUnits,
            };
            // The ground probe starts 106.25 above the offset spot and reaches as far below it, so
            // ground outside that band of the scout's height counts as no ground.
            const float EyeClear = 170f * U;
            Vector3 at = target.Center;
            // A spot with no ground or inside a campfire's circle is counted and dropped, with no
            // retry.
            if (!UnityEngine.Physics.Raycast(new Vector3(at.x + off.x, at.y + EyeClear, at.z + off.y), Vector3.down, out RaycastHit hit, EyeClear * 2f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                noGround++;
            else if (Sanctuary.Safe(hit.point))
                campfire++;
            else
                Launch(hit.point, size, delay, false);
        }

        // Scenery rocks, well clear of the scouts: a steady trickle that grows with the squad, some of
        // them far out between the scouts and the peak.
        private void Scenery(List<Character> open, float now)
        {
            // With no hunted scouts, the debt does not grow either.
            if (open.Count == 0) return;
            // Example: base 1 and 0.5 per extra scout with three scouts gives 2 per second, which
            // is one rock per roll.
            float rate = Mathf.Max(0f, ModConfig.BmMeteorSceneryBase.Value) + Mathf.Max(0f, ModConfig.BmMeteorSceneryPerScout.Value) * (open.Count - 1);
            sceneryDebt += rate * 0.5f; // the host rolls twice a second
            // 18.75: no scenery rock lands this close to any scout.
            const float Clear = 30f * U;
            // The Citadel has no far scenery rocks.
            float far = Citadel ? 0f : Mathf.Clamp01(ModConfig.BmMeteorSceneryFar.Value);
            while (sceneryDebt >= 1f)
            {
                sceneryDebt--;
                Vector3 at = open[UnityEngine.Random.Range(0, open.Count)].Center;
                bool thousand = UnityEngine.Random.value < far;
                Vector2 off;
                if (thousand)
                {
                    // A far one: away from the peak, within a half-circle behind the scout.
                    Vector3 across = Quaternion.Euler(0f, UnityEngine.Random.Range(-90f, 90f), 0f) * -TowardPeak(at);
                    // A far rock lands between Reach (93.75) and 312.5 from the chosen scout, in
                    // the half facing away from TowardPeak.
                    off = new Vector2(across.x, across.z) * UnityEngine.Random.Range(Reach, 500f * U);
                }
                else off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(Clear, Reach);
                const float Eye = 220f * U;
                // Near rays reach 137.5 below the scout, far rays 375 below, so distant lower
                // ground can still be found.
                float depth = Eye + (thousand ? 600f * U : Eye);
                if (!UnityEngine.Physics.Raycast(new Vector3(at.x + off.x, at.y + Eye, at.z + off.y), Vector3.down, out RaycastHit hit, depth, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    continue;
                Vector3 land = hit.point;
                // A rejected spot is skipped, but its debt is already paid, so it is not retried.
                if (open.Any(s => Vector3.Distance(s.Center, land) < Clear) || Sanctuary.Safe(land)) continue;
                // Far rocks are 1.5 times larger, and each scenery rock gets up to half a second
                // of delay to spread the batch.
                Launch(land, UnityEngine.Random.Range(3f, 8f) * U * (thousand ? 1.5f : 1f), UnityEngine.Random.Range(0f, 0.5f), true, thousand);
            }
        }

        // A spawn point for the landing spot (the sky above it in the Citadel, the peak lane
        // elsewhere, a hidden ghost start when both are covered) and one ten-float record: landing
        // spot, spawn point, size, delay, seed, flags.
        private void Launch(Vector3 land, float size, float delay, bool scenery, bool far = false)
        {
            // Under 2^20, so the seed survives the trip as a float exactly.
            int seed = UnityEngine.Random.Range(0, 1 << 20);
            int flags = (scenery ? FlagScenery : 0) | (far ? FlagFar : 0);
            // Scenery rocks start 156.25..250 from their landing spot, the rest at Reach (93.75).
            float from = scenery ? UnityEngine.Random.Range(250f, 400f) * U : Reach;
            Vector3? spawn;
            // Citadel rocks use SkyStart and carry no Peak flag; all others try the peak lane.
            if (Citadel) spawn = SkyStart(land);
            else
            {
                spawn = PeakStart(land, from);
                flags |= FlagPeak;
            }
            // Only rocks that can hit, and only in the Kiln segment in either mode, fall back to a
            // ghost start. GhostStart never returns null.
            if (spawn == null && !scenery && (Kiln || Citadel))
            {
                spawn = GhostStart(land, from);
                flags |= FlagGhost;
            }
            // Rocks with no spawn are dropped; only hitting ones add to the covered count.
            if (spawn == null) { if (!scenery) covered++; return; }
            if (scenery) sceneryFell++; else fell++;
            // The record's layout must match what Receive reads, in this order.
            pack.AddRange(new[] { land.x, land.y, land.z, spawn.Value.x, spawn.Value.y, spawn.Value.z, size, Mathf.Max(0f, delay), seed, flags });
        }

        // everyone: a x,y,z,sx,sy,sz,size,delay,seed,flags pack lands here and becomes meteors
        public static void Receive(float[] data)
        {
            // A client without the component, or whose moon is not active, drops the whole pack.
            if (instance == null || data == null || !BloodMoon.Active) return;
            float now = Time.time;
            for (int i = 0; i + Stride <= data.Length; i += Stride)
            {
                Rock r = new Rock
                {
                    Land = new Vector3(data[i], data[i + 1], data[i + 2]),
                    Start = new Vector3(data[i + 3], data[i + 4], data[i + 5]),
                    Size = Mathf.Clamp(data[i + 6], 1f, 8f),
                    SpawnAt = now + Mathf.Clamp(data[i + 7], 0f, 1.5f),
                    Seed = (int)data[i + 8],
                };
                int fl = (int)data[i + 9];
                r.Scenery = (fl & FlagScenery) != 0;
                // A ghost starts hidden; Spawn turns its visuals off.
                r.Ghost = r.Hidden = (fl & FlagGhost) != 0;
                r.Peak = (fl & FlagPeak) != 0;
                r.Far = (fl & FlagFar) != 0;
                // A peak lane's scenery rock is timed from its distance, clamped to 4..20s.
                if (r.Peak && r.Scenery) r.Fall = Mathf.Clamp(Vector3.Distance(r.Start, r.Land) / Speed, 4f, 20f);
                // Other rocks keep the default 4s Fall.
                r.LandAt = r.SpawnAt + r.Fall;
                instance.rocks.Add(r);
            }
        }

        // How long a hidden rock takes to grow to full size once it breaks out into open air.
        private const float BreakOutSeconds = 0.2f;

        // How far out a rock starts, and how fast a scenery rock on the peak lane flies.
        private const float Reach = 150f * U;
        /// <summary>
        /// Reach / 4 makes a rock starting at Reach take 4s, the same as FallSeconds.
        /// </summary>
        private const float Speed = Reach / 4f;

        // A peak's lane: from the side toward the peak, leaning by the configured angle with some
        // spread; if that is covered, raised and turned until a clear line is found.
        private static Vector3? PeakStart(Vector3 land, float reach)
        {
            // A horizontal unit vector toward the peak.
            Vector3 toward = TowardPeak(land);
            float spread = Mathf.Clamp(ModConfig.BmMeteorSpread.Value, 0f, 90f);
            // The lane turns up to ±spread degrees about the vertical; with spread 0 it points
            // straight at the peak and has no wobble.
            Vector3 side = Quaternion.Euler(0f, UnityEngine.Random.Range(-spread, spread), 0f) * toward;
            float wobble = spread > 0f ? UnityEngine.Random.Range(-10f, 10f) : 0f;
            float lean = Mathf.Clamp(ModConfig.BmMeteorLean.Value + wobble, 0f, 60f) * Mathf.Deg2Rad;
            // Lean is measured from straight up. Lean 30° at reach 93.75 puts the spawn about 81.2
            // above the landing spot and 46.9 to the side.
            Vector3 spawn = land + (Vector3.up * Mathf.Cos(lean) + side * Mathf.Sin(lean)) * reach;
            if (Open(spawn, land)) return spawn;
            float cover = Mathf.Clamp(ModConfig.BmMeteorCoverAngle.Value, 0f, 60f);
            // The first pass is straight up (raise 0), where the heading makes no difference, so
            // it tries one turn and breaks. The next passes tilt by half and then the full cover
            // angle, trying seven headings each. That is at most 15 line checks before giving up.
            foreach (float raise in new[] { 0f, cover * 0.5f, cover })
            {
                float up = raise * Mathf.Deg2Rad;
                foreach (float turn in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f })
                {
                    Vector3 sd = Quaternion.Euler(0f, turn, 0f) * toward;
                    Vector3 sp = land + (Vector3.up * Mathf.Cos(up) + sd * Mathf.Sin(up)) * reach;
                    if (Open(sp, land)) return sp;
                    if (raise == 0f) break;
                }
            }
            // Null leaves the caller to count the rock as covered or give it a ghost start.
            return null;
        }

        private static Vector3 TowardPeak(Vector3 from)
        {
            // With no peak point the difference is zero, so the threshold below falls back to
            // forward.
            Vector3 d = (Squad.UpMountain(true) ?? from) - from;
            d.y = 0f;
            return d.sqrMagnitude >= 0.01f ? d.normalized : Vector3.forward;
        }

        // A ghost's start: in the Citadel high over the landing spot, elsewhere on the peak lane. No
        // open check: the rock stays hidden until it breaks out into open air.
        private static Vector3 GhostStart(Vector3 land, float reach)
        {
            if (Citadel)
            {
                // Height 156.25..250 with a sideways offset of up to 15% of it; height 200 allows
                // up to 30 across.
                float height = UnityEngine.Random.Range(250f, 400f) * U;
                Vector2 side = UnityEngine.Random.insideUnitCircle * (height * 0.15f);
                return land + new Vector3(side.x, height, side.y);
            }
            // Same lane as PeakStart but with no wobble and no search for a clear line.
            float spread = Mathf.Clamp(ModConfig.BmMeteorSpread.Value, 0f, 90f);
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-spread, spread), 0f) * TowardPeak(land);
            float lean = Mathf.Clamp(ModConfig.BmMeteorLean.Value, 0f, 60f) * Mathf.Deg2Rad;
            return land + (Vector3.up * Mathf.Cos(lean) + dir * Mathf.Sin(lean)) * reach;
        }

        // Clear from the spawn point to a metre above the land it's aimed at - not to the land itself,
        // which is always a collider.
        private static bool Open(Vector3 from, Vector3 land)
        {
            // Aiming one unit above the land keeps the landing spot's own surface from counting as
            // cover.
            return !UnityEngine.Physics.Linecast(from, land + Vector3.up, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        }

        // The sky over the land: in the Citadel straight above the landing spot, elsewhere above the
        // squad's highest point. If that line is covered, the spots around it are tried, the ones
        // nearest that direction first, raised step by step.
        private static Vector3? SkyStart(Vector3 land)
        {
            // Height 156.25..250 above the landing spot, before any sideways offset.
            float height = UnityEngine.Random.Range(250f, 400f) * U;
            Vector3 spawn;
            if (Citadel)
            {
                Vector2 side = UnityEngine.Random.insideUnitCircle * (height * 0.15f);
                spawn = land + new Vector3(side.x, height, side.y);
            }
            else
            {
                Vector3 top = Squad.UpMountain(false) ?? land;
                Vector2 off = UnityEngine.Random.insideUnitCircle * Reach;
                spawn = new Vector3(top.x + off.x, Mathf.Max(top.y, land.y) + height, top.z + off.y);
            }
            if (Open(spawn, land)) return spawn;
            // The horizontal heading from the landing spot to the first spawn. A spawn almost
            // straight above gives a near-zero vector, so forward is used instead.
            Vector3 toward = spawn - land;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
            toward.Normalize();
            float cover = Mathf.Clamp(ModConfig.BmMeteorCoverAngle.Value, 0f, 60f);
            // Eight headings 45° apart, ordered by how close they are to the first heading: itself
            // first, then ±45°, ±90°, ±135°, and 180° last.
            List<Vector3> around = Enumerable.Range(0, 8).Select(i => Quaternion.Euler(0f, i * 45f, 0f) * toward).OrderByDescending(d => Vector3.Dot(d, toward)).ToList();
            foreach (float raise in new[] { 0f, cover * 0.5f, cover })
            {
                float angle = raise * Mathf.Deg2Rad;
                foreach (Vector3 d in around)
                {
                    // Fallback spots sit at Reach from the land, not at the random height used for
                    // the first try.
                    Vector3 spot = land + (Vector3.up * Mathf.Cos(angle) + d * Mathf.Sin(angle)) * Reach;
                    if (Open(spot, land)) return spot;
                    if (raise == 0f) break;
                }
            }
            return null;
        }

        // ---- the rocks' flight, landing and hit ----

        private void Animate()
        {
            float now = Time.time;
            for (int i = rocks.Count - 1; i >= 0; i--)
            {
                Rock r = rocks[i];
                // Rocks not yet due are skipped, and nothing has been created for them.
                if (now < r.SpawnAt) continue;
                // The body and its parts are built on the first frame the rock is due.
                if (!r.Spawned) Spawn(r);
                if (!r.Landed)
                {
                    float t = Mathf.Clamp01((now - r.SpawnAt) / r.Fall);
                    // Quadratic easing makes the rock speed up: halfway through the flight it has
                    // covered a quarter of the distance.
                    float eased = t * t;
                    if (r.Body != null)
                    {
                        // The body stops 0.3 of its size above the land, so it does not sink into
                        // the ground.
                        Vector3 end = r.Land + Vector3.up * r.Size * 0.3f;
                        r.Body.transform.position = Vector3.Lerp(r.Start, end, eased);
                        r.Body.transform.Rotate(r.Spin * Time.deltaTime, Space.Self);
                        // A hidden rock tests for a clear line from its current position to the
                        // landing spot every frame and appears on the first frame that line is
                        // clear.
                        if (r.Hidden && Open(r.Body.transform.position, r.Land)) BreakOut(r);
                        // For 0.6s after break-out, the body grows from 20% to full size within
                        // 0.2s, and the glow fades from three times GlowBase down to GlowBase.
                        if (r.ShownAt > 0f && now - r.ShownAt <= 0.6f)
                        {
                            float grow = Mathf.Clamp01((now - r.ShownAt) / BreakOutSeconds);
                            r.Body.transform.localScale = Vector3.one * r.Size * Mathf.Lerp(0.2f, 1f, grow);
                            if (r.Glow != null) r.Glow.intensity = Mathf.Lerp(r.GlowBase * 3f, r.GlowBase, Mathf.Clamp01((now - r.ShownAt) / 0.6f));
                        }
                    }
                    // The landing mark pulses faster and brighter as the rock comes in.
                    if (r.MarkMat != null)
                    {
                        // The pulse runs at 6 rad/s at launch and speeds up to 22 rad/s at
                        // landing. Alpha climbs from 0.18 to 0.6 and is scaled by 0.6..1 with the
                        // pulse.
                        float pulse = 0.5f + 0.5f * Mathf.Sin(now * Mathf.Lerp(6f, 22f, t));
                        Color c = r.Glass ? new Color(0.62f, 0.2f, 1f) : new Color(1f, 0.1f, 0.05f);
                        c.a = Mathf.Lerp(0.18f, 0.6f, t) * Mathf.Lerp(0.6f, 1f, pulse);
                        r.MarkMat.SetColor("_Color", c);
                    }
                    // Landing happens on the first frame at or past LandAt, even if that frame
                    // comes late.
                    if (now >= r.LandAt) Land(r);
                }
                else
                {
                    // Fades at 12 per second; the 14 landing flash is gone in about 1.17s, just
                    // before GoneAt.
                    if (r.Glow != null) r.Glow.intensity = Mathf.MoveTowards(r.Glow.intensity, 0f, Time.deltaTime * 12f);
                    if (now >= r.GoneAt)
                    {
                        // Destroying the body also destroys its child glow light and any Shape
                        // child.
                        if (r.Body != null) Destroy(r.Body);
                        if (r.Mark != null) Destroy(r.Mark);
                        rocks.RemoveAt(i);
                    }
                }
            }
        }

        // The falling body: the game's look or our own rock/crystal, a point light, a trail, and (for
        // rocks that can hit) a pulsing mark where it will land.
        private void Spawn(Rock r)
        {
            r.Spawned = true;
            r.Glass = Glass;
            // A System.Random seeded from the pack gives every client the same spin and mark
            // rotation, which the shared UnityEngine.Random would not.
            System.Random rng = new System.Random(r.Seed);
            // Up to ±120 degrees per second about each axis.
            r.Spin = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * 240f;
            r.Body = new GameObject(r.Glass ? "Blood Glass Meteor" : "Blood Meteor");
            r.Body.transform.position = r.Start;
            r.Body.transform.localScale = Vector3.one * r.Size;
            MeshRenderer renderer;
            List<Look> looks = GameLook(r.Glass);
            if (looks != null && looks.Count > 0)
            {
                // Seed modulo the look count picks the same look on every client that found the
                // same looks.
                Look look = looks[r.Seed % looks.Count];
                GameObject shape = new GameObject("Shape");
                shape.transform.SetParent(r.Body.transform, false);
                shape.transform.localScale = Vector3.one * look.Scale;
                // Offsetting by the scaled bounds centre puts the mesh's middle on the body's
                // origin, so it spins about its centre.
                shape.transform.localPosition = -look.Centre * look.Scale;
                shape.AddComponent<MeshFilter>().sharedMesh = look.Mesh;
                renderer = shape.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = look.Materials;
            }
            else
            {
                // Seed modulo RockVariants picks one of four cached variants.
                r.Body.AddComponent<MeshFilter>().sharedMesh = r.Glass ? CrystalMesh(r.Seed % RockVariants) : RockMesh(r.Seed % RockVariants);
                renderer = r.Body.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = r.Glass ? GlassMaterial() : RockMaterial();
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;

            r.Glow = new GameObject("Glow").AddComponent<Light>();
            r.Glow.transform.SetParent(r.Body.transform, false);
            r.Glow.type = LightType.Point;
            r.Glow.color = r.Glass ? GlassGlow : new Color(1f, 0.38f, 0.12f);
            // Rocks that can hit throw light further (7 times size) than scenery rocks (4 times).
            r.Glow.range = r.Size * (r.Scenery ? 4f : 7f);
            // Far scenery and hitting rocks glow at 4, near scenery at 2.5.
            r.Glow.intensity = r.GlowBase = r.Far ? 4f : r.Scenery ? 2.5f : 4f;

            Material trailMaterial = TrailMaterial();
            if (trailMaterial != null)
            {
                TrailRenderer trail = r.Body.AddComponent<TrailRenderer>();
                trail.sharedMaterial = trailMaterial;
                // Peak-lane rocks leave a longer trail, 1.2s against 0.7s.
                trail.time = r.Peak ? 1.2f : 0.7f;
                trail.widthMultiplier = r.Size * 0.9f;
                trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                Gradient gradient = new Gradient();
                // The trail is opaque near the rock and fully clear at its tail.
                GradientAlphaKey[] alphas = { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.4f, 0.5f), new GradientAlphaKey(0f, 1f) };
                if (r.Glass)
                    gradient.SetKeys(new[] { new GradientColorKey(new Color(0.92f, 0.82f, 1f), 0f), new GradientColorKey(new Color(0.6f, 0.22f, 1f), 0.5f), new GradientColorKey(new Color(0.16f, 0.05f, 0.3f), 1f) }, alphas);
                else
                    gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.75f, 0.35f), 0f), new GradientColorKey(new Color(0.9f, 0.12f, 0.05f), 0.5f), new GradientColorKey(new Color(0.2f, 0.05f, 0.05f), 1f) }, alphas);
                trail.colorGradient = gradient;
                trail.shadowCastingMode = ShadowCastingMode.Off;
            }

            // A ghost starts with its renderer, trail and glow off until BreakOut or Land shows
            // it.
            if (r.Hidden) Show(r, false);
            // The probe runs from 2 above the landing spot to 4 below it; a miss keeps the up
            // normal.
            if (UnityEngine.Physics.Raycast(r.Land + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 6f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                r.Normal = ground.normal;
            // Scenery rocks get no landing mark and no whoosh.
            if (r.Scenery) return;

            Material mark = MarkMaterial();
            if (mark != null)
            {
                r.Mark = new GameObject("Blood Meteor Mark");
                // Lifted 0.15 off the surface along its normal. LookRotation turns the mark mesh,
                // which lies in its XY plane, to lie flat on the ground, and the seeded roll
                // varies its spin.
                r.Mark.transform.position = r.Land + r.Normal * 0.15f;
                r.Mark.transform.rotation = Quaternion.LookRotation(r.Normal) * Quaternion.Euler(0f, 0f, rng.Next(360));
                // Example: size 5 gives a mark scale of 3.1.
                r.Mark.transform.localScale = Vector3.one * (r.Size * 0.5f + 0.6f);
                r.Mark.AddComponent<MeshFilter>().sharedMesh = MarkMesh();
                MeshRenderer markRenderer = r.Mark.AddComponent<MeshRenderer>();
                // Each rock gets its own copy of the material, because Animate changes its colour
                // every frame.
                r.MarkMat = new Material(mark);
                markRenderer.sharedMaterial = r.MarkMat;
                markRenderer.shadowCastingMode = ShadowCastingMode.Off;
            }

            Camera eye = Eye();
            // The whoosh plays only when the local camera is within 37.5 of the landing spot. It
            // is placed 8 above the spot at half volume.
            if (eye != null && Vector3.Distance(eye.transform.position, r.Land) < 60f * U)
                PlayAt(WhooshClips(), r.Land + Vector3.up * 8f, 0.5f, 1f);
        }

        private static void Show(Rock r, bool on)
        {
            if (r.Body == null) return;
            // GetComponentInChildren finds the renderer on the body itself or on its Shape child.
            MeshRenderer body = r.Body.GetComponentInChildren<MeshRenderer>();
            if (body != null) body.enabled = on;
            TrailRenderer trail = r.Body.GetComponent<TrailRenderer>();
            if (trail != null)
            {
                // Clearing the trail keeps a streak from being drawn along the path flown while
                // hidden.
                trail.Clear();
                trail.emitting = on;
            }
            if (r.Glow != null) r.Glow.enabled = on;
        }

        // A hidden rock coming out into open air: it appears small, grows, and throws a few chunks.
        private void BreakOut(Rock r)
        {
            r.Hidden = false;
            r.ShownAt = Time.time;
            if (r.Body == null) return;
            // Restarts at 20% size; Animate grows it back from ShownAt.
            r.Body.transform.localScale = Vector3.one * r.Size * 0.2f;
            Show(r, true);
            // The break-out throws 3 chunks, or 4 for glass.
            Shatter(r, r.Body.transform.position, r.Glass ? 4 : 3);
        }

        private void Land(Rock r)
        {
            // A ghost still hidden at landing is shown, which turns on the glow the flash below
            // needs.
            if (r.Hidden)
            {
                r.Hidden = false;
                Show(r, true);
            }
            r.Landed = true;
            r.GoneAt = Time.time + 1.2f;
            if (r.Body != null)
            {
                // The body is hidden but kept, just above the land, as the anchor for the fading
                // glow until GoneAt.
                MeshRenderer body = r.Body.GetComponentInChildren<MeshRenderer>();
                if (body != null) body.enabled = false;
                TrailRenderer trail = r.Body.GetComponent<TrailRenderer>();
                if (trail != null) trail.emitting = false;
                r.Body.transform.position = r.Land + Vector3.up * 0.5f;
            }
            if (r.Glow != null)
            {
                // Landing flash: 9 for near scenery, 14 otherwise. Its range grows to 7 or 10
                // times the rock's size.
                r.Glow.intensity = r.Scenery && !r.Far ? 9f : 14f;
                r.Glow.range = r.Size * (r.Scenery ? 7f : 10f);
            }
            if (r.Mark != null) r.Mark.SetActive(false);
            // 0 for the smallest rock and 1 for the largest. Larger far scenery rocks clamp to 1.
            float big = Mathf.InverseLerp(3f * U, 8f * U, r.Size);
            if (GamefeelHandler.instance != null && !r.Scenery)
                GamefeelHandler.instance.AddPerlinShakeProximity(r.Land, Mathf.Lerp(3f, 5f, big), 0.45f, 18f, 30f * U);
            if (r.Glass)
            {
                // Glass plays a shatter sound at full level and a quieter rock impact under it;
                // bigger rocks sound lower.
                PlayAt(GlassClips(), r.Land + Vector3.up, Mathf.Lerp(0.85f, 1f, big), Mathf.Lerp(1.1f, 0.85f, big), r.Scenery);
                PlayAt(ImpactClips(), r.Land + Vector3.up, Mathf.Lerp(0.35f, 0.5f, big), Mathf.Lerp(1.3f, 1f, big), r.Scenery);
            }
            else
                PlayAt(ImpactClips(), r.Land + Vector3.up, Mathf.Lerp(0.75f, 1f, big), Mathf.Lerp(1.15f, 0.8f, big), r.Scenery);
            // Chunk counts: scenery 3, or 4 for glass; hitting rocks 6, or 9 for glass.
            Shatter(r, r.Land + Vector3.up * (r.Size * 0.4f), r.Scenery ? (r.Glass ? 4 : 3) : (r.Glass ? 9 : 6));
            if (!r.Scenery) Hit(r);
        }

        // Short-lived physical chunks thrown out from a point.
        private void Shatter(Rock r, Vector3 at, int chunks)
        {
            // Uses the next variant after the body's, so chunks differ from the rock they came
            // from.
            Mesh mesh = r.Glass ? CrystalMesh((r.Seed + 1) % RockVariants) : RockMesh((r.Seed + 1) % RockVariants);
            for (int i = 0; i < chunks; i++)
            {
                GameObject chunk = new GameObject("Meteor Chunk");
                chunk.transform.position = at + UnityEngine.Random.insideUnitSphere * r.Size * 0.3f;
                chunk.transform.localScale = Vector3.one * r.Size * (r.Glass ? UnityEngine.Random.Range(0.1f, 0.22f) : UnityEngine.Random.Range(0.15f, 0.3f));
                chunk.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = chunk.AddComponent<MeshRenderer>();
                List<Look> looks = GameLook(r.Glass);
                // With a game look, chunks use that look's first material.
                renderer.sharedMaterial = looks != null && looks.Count > 0 ? looks[r.Seed % looks.Count].Materials[0] : r.Glass ? GlassMaterial() : RockMaterial();
                SphereCollider collider = chunk.AddComponent<SphereCollider>();
                collider.radius = 0.4f;
                Rigidbody body = chunk.AddComponent<Rigidbody>();
                body.mass = 0.5f;
                // The direction is biased upward by the added 1.4 up, and the speed is 6..14.
                body.linearVelocity = (UnityEngine.Random.insideUnitSphere + Vector3.up * 1.4f).normalized * UnityEngine.Random.Range(6f, 14f);
                body.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f;
                chunk.layer = LayerMask.NameToLayer("Ignore Raycast");
                // Each chunk removes itself after 2.5..4s.
                Destroy(chunk, UnityEngine.Random.Range(2.5f, 4f));
            }
        }

        // The local scout under a landing rock is injured and burned (or petrified by glass) and
        // knocked down; one near it only feels the shake.
        private static void Hit(Rock r)
        {
            // Each client only checks its own character, so every scout is hit by its own client.
            // Dead scouts and scouts in a sanctuary are skipped.
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead || me.refs == null || Sanctuary.LocalSafe) return;
            Vector3 at = me.Center;
            bool shaken = Time.time < shakenUntil;
            float dx = at.x - r.Land.x;
            float dz = at.z - r.Land.z;
            // Horizontal hit radius is half the size plus U; size 5 gives 3.125.
            float reach = r.Size * 0.5f + U;
            float dy = at.y - r.Land.y;
            // A hit needs the scout inside that radius and between 0.94 below and size + 0.625
            // above the landing spot. It also must not be in hit grace.
            if (shaken || dx * dx + dz * dz > reach * reach || dy < -1.5f * U || dy > r.Size + U)
            {
                float near = 10f * U;
                // A miss within 6.25, or any rock during hit grace, gives a milder camera shake
                // and a low-pitched impact at the scout.
                if (dx * dx + dz * dz < near * near && Mathf.Abs(dy) < near)
                {
                    GamefeelHandler.instance?.AddPerlinShake(4f, 0.5f, 18f);
                    instance?.PlayAt(ImpactClips(), at + Vector3.down * 0.5f, 0.6f, 0.55f);
                }
                return;
            }
            // Terrain between the rock's middle and the scout blocks the hit, with no shake.
            if (UnityEngine.Physics.Linecast(r.Land + Vector3.up * r.Size * 0.5f, at + Vector3.up * 0.3f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                return;
            me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.15f, false, true, true, false, false);
            if (r.Glass)
                me.refs.afflictions.AddPetrify(GlassPerHit);
            else
                me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, 0.1f, false, true, true, false, false);
            // Sent to every client so everyone sees the scout knocked down for 2s.
            me.refs.view.RPC("RPCA_Fall", RpcTarget.All, 2f, 0f);
            // Starts the grace window that turns later nearby rocks into shakes only.
            shakenUntil = Time.time + HitGrace;
            Plugin.Log.LogInfo(r.Glass ? "Hit by a glass meteor." : "Hit by a meteor.");
        }

        // Our own rock: Unity's sphere, squashed and made lumpy with noise, one shape per variant.
        private static Mesh RockMesh(int variant)
        {
            if (rockMeshes == null) rockMeshes = new Mesh[RockVariants];
            // Each variant is built once and reused by every rock and chunk.
            if (rockMeshes[variant] != null) return rockMeshes[variant];
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh src = sphere.GetComponent<MeshFilter>().sharedMesh;
            // The temporary sphere is only needed for its built-in mesh.
            Destroy(sphere);
            Vector3[] v = src.vertices;
            // Each variant samples a different part of the noise field, giving a different shape.
            float offset = variant * 13.7f;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 n = v[i].normalized;
                float bump = Mathf.PerlinNoise(n.x * 2.2f + offset, n.y * 2.2f + n.z * 1.3f + offset) * 0.55f + Mathf.PerlinNoise(n.z * 5f + offset, n.x * 5f - n.y * 2f) * 0.2f;
                // Radius is 0.38 plus up to about 0.34 of noise. The height is squashed to
                // 0.8..0.98 depending on the variant.
                v[i] = new Vector3(n.x, n.y * (0.8f + variant * 0.06f), n.z) * (0.38f + bump * 0.45f);
            }
            // The sphere's triangles and UVs are reused, with only the vertices moved.
            Mesh made = new Mesh { name = "Blood Meteor " + variant, vertices = v, triangles = src.triangles, uv = src.uv };
            made.RecalculateNormals();
            made.RecalculateBounds();
            return rockMeshes[variant] = made;
        }

        // ---- the rocks' own look: the game's meshes or ours, lit materials, and sounds ----

        private static readonly Color GlassGlow = new Color(0.68f, 0.32f, 1f);

        // The game's lookalikes, found once per scene: meshes of the level's burning surfaces for fire
        // rock and of its petrifying ones for glass rock, round enough to be a stone. A scan that finds
        // nothing is retried after 30s.
        private static int lookScene = int.MinValue;
        private static float fireTried = -999f, glassTried = -999f;

        private static readonly Regex NotARock = new Regex(@"bridge|cliff|wall|floor|ground|terrain|plank", RegexOptions.IgnoreCase);

        private static List<Look> GameLook(bool glass)
        {
            int scene = SceneManager.GetActiveScene().handle;
            // A new scene handle clears both caches and scan times, so the new level is scanned.
            if (scene != lookScene) { lookScene = scene; glassLooks = null; fireLooks = null; fireTried = glassTried = -999f; }
            var cache = glass ? glassLooks : fireLooks;
            // Returns the cache when it has looks, or when a scan ran under 30s ago. In that case
            // the result can be empty.
            if ((cache != null && cache.Count > 0) || Time.time - (glass ? glassTried : fireTried) < 30f) return cache;
            if (glass) glassTried = Time.time; else fireTried = Time.time;
            var surfaces = new List<UnityEngine.Component>();
            // Glass looks come from petrifying surfaces. Fire looks come from surfaces that apply
            // Hot and do not petrify.
            foreach (ClimbModifierSurface s in FindObjectsByType<ClimbModifierSurface>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (s != null && (glass ? s.applyPetrify : s.applyStatus && !s.applyPetrify && s.statusType == CharacterAfflictions.STATUSTYPE.Hot)) surfaces.Add(s);
            foreach (CollisionModifier s in FindObjectsByType<CollisionModifier>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (s != null && (glass ? s.applyPetrify : s.applyEffects && !s.applyPetrify && s.statusType == CharacterAfflictions.STATUSTYPE.Hot)) surfaces.Add(s);
            // Each surface's own mesh, else one of its children's; one filter per distinct mesh, not a
            // wall or a plank, round enough to be a stone, the roundest first.
            var cand = surfaces.Select(c => c.GetComponent<MeshFilter>() ?? c.GetComponentInChildren<MeshFilter>(true))
                .Where(f => f != null && f.sharedMesh != null && f.GetComponent<MeshRenderer>() is MeshRenderer r && r.sharedMaterials.Length > 0 && r.sharedMaterials[0] != null)
                .GroupBy(f => f.sharedMesh).Select(g => g.First())
                .Where(f => { int n = f.sharedMesh.vertexCount; return n >= 24 && n <= 20000 && !NotARock.IsMatch(f.sharedMesh.name + " " + f.gameObject.name); })
                .Select(f => (f, r: Roundness(f.sharedMesh.bounds.size)))
                .Where(p => p.r > 0.35f).OrderByDescending(p => p.r).Take(RockVariants).Select(p => p.f).ToList();
            // The emission colour tinted into each cloned material.
            Color glow = glass ? GlassGlow * 0.9f : new Color(1f, 0.28f, 0.06f) * 1.2f;
            List<Look> looks = new List<Look>();
            foreach (MeshFilter f in cand)
            {
                Bounds b = f.sharedMesh.bounds;
                // Materials are cloned, so turning on emission does not change the level's own
                // surfaces.
                Material[] mats = f.GetComponent<MeshRenderer>().sharedMaterials.Where(m => m != null).Select(m =>
                {
                    Material g = new Material(m) { name = $"Blood Meteor ({m.name})" };
                    g.EnableKeyword("_EMISSION");
                    g.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    if (g.HasProperty("_EmissionColor")) g.SetColor("_EmissionColor", glow);
                    return g;
                }).ToArray();
                // Scale makes the longest side 1.4; the 0.01 floor avoids dividing by a flat
                // mesh's zero size.
                looks.Add(new Look { Mesh = f.sharedMesh, Materials = mats, Centre = b.center, Scale = 1.4f / Mathf.Max(0.01f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z))) });
            }
            string what = glass ? "petrify stones" : "hot rocks";
            Plugin.Log.LogInfo(looks.Count == 0 ? $"Meteors: no {what} in this level ({surfaces.Count} {what} surfaces, none rock-shaped) - our own rocks." : $"Meteors look like the game's {what}: " + string.Join(", ", cand.Select(f => { Material bp = f.GetComponent<MeshRenderer>().sharedMaterials[0]; return $"{f.sharedMesh.name} ({f.sharedMesh.vertexCount}v, '{bp.name}' / {bp.shader.name}{(bp.HasProperty("_EmissionColor") ? "" : ", no emission")}) on '{f.gameObject.name}'"; })));
            // An empty list is stored too. The 30s retry above still rescans it later.
            if (glass) glassLooks = looks; else fireLooks = looks;
            return looks;
        }

        // How round a mesh is: its shortest side over its longest.
        private static float Roundness(Vector3 s) => Mathf.Min(s.x, Mathf.Min(s.y, s.z)) / Mathf.Max(0.0001f, Mathf.Max(s.x, Mathf.Max(s.y, s.z)));

        // The glass meteor: the game's own readable crystal, shard or glass meshes when loaded (not
        // "glasses"), normalised; otherwise a generated cluster of spikes. One mesh per variant.
        private static Mesh CrystalMesh(int variant)
        {
            if (crystalMeshes == null) crystalMeshes = new Mesh[RockVariants];
            if (crystalMeshes[variant] != null) return crystalMeshes[variant];
            Mesh made;
            // The loaded-mesh scan runs once in the whole session, not once per scene.
            if (gameCrystals == null)
            {
                gameCrystals = new List<Mesh>();
                var found = Resources.FindObjectsOfTypeAll<Mesh>()
                    .Where(m => m != null && m.name.Length > 0 && Regex.IsMatch(m.name, "crystal|shard|glass", RegexOptions.IgnoreCase))
                    .GroupBy(m => m.name).Select(g => g.First()).ToList();
                Plugin.Log.LogInfo("Glass meteor: game crystal meshes: " + (found.Count == 0 ? "none" : string.Join(", ", found.Take(25).Select(m => $"{m.name} ({m.vertexCount}v{(m.isReadable ? "" : ", locked")})"))));
                // Only readable meshes qualify, because their vertices are copied below.
                gameCrystals = found.Where(m => m.isReadable && m.vertexCount >= 24 && m.vertexCount <= 6000 && m.name.IndexOf("glasses", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            }
            if (gameCrystals.Count > 0)
            {
                // With fewer crystals than variants, variants share a source mesh, and their
                // normalised copies come out the same.
                Mesh src = gameCrystals[variant % gameCrystals.Count];
                Bounds b = src.bounds;
                // Centres the copy and scales its longest side to 1.3.
                float s = 1.3f / Mathf.Max(0.001f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
                Vector3[] v = src.vertices;
                for (int i = 0; i < v.Length; i++) v[i] = (v[i] - b.center) * s;
                made = new Mesh { name = "Blood Glass " + src.name, vertices = v, triangles = src.triangles, uv = src.uv };
                made.RecalculateNormals();
                made.RecalculateBounds();
                if (variant == 0) Plugin.Log.LogInfo("Glass meteors use the game's '" + src.name + "' mesh.");
            }
            else made = ShardCluster(variant);
            return crystalMeshes[variant] = made;
        }

        private static Mesh ShardCluster(int variant)
        {
            // Seeded per variant, so each variant's cluster is always the same.
            System.Random rng = new System.Random(variant * 7919 + 3);
            float R(float lo, float hi) => lo + (float)rng.NextDouble() * (hi - lo);
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            // 4 to 6 spikes, depending on the variant.
            int spikes = 4 + (variant % 3);
            for (int i = 0; i < spikes; i++)
            {
                // The first spike points straight up and is the longest. The others tilt 25..70
                // degrees from it at random headings.
                Vector3 dir = i == 0 ? Vector3.up : Quaternion.Euler(R(25f, 70f), R(0f, 360f), 0f) * Vector3.up;
                float len = i == 0 ? R(1.05f, 1.25f) : R(0.55f, 0.9f);
                float rad = len * R(0.18f, 0.24f);
                // Each root sits slightly back along its own direction, so the spikes overlap at
                // the centre.
                Spike(verts, uvs, -dir * 0.18f, dir, len, rad, i % 2 == 0 ? 6 : 5, R(0f, 60f));
            }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            // Scales the cluster so its longest side is 1.3, the same as the game crystals.
            float scale = 1.3f / Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            for (int i = 0; i < verts.Count; i++) verts[i] = (verts[i] - b.center) * scale;
            Mesh mesh = new Mesh { name = "Blood Glass Cluster " + variant };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            // No vertex is shared, so the indices simply run 0..n-1 and RecalculateNormals gives
            // each face its own flat normal.
            mesh.SetTriangles(Enumerable.Range(0, verts.Count).ToArray(), 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // one prism with 5-6 sides along an axis from base to tip
        private static void Spike(List<Vector3> verts, List<Vector2> uvs, Vector3 root, Vector3 dir, float len, float rad, int sides, float twist)
        {
            // Maps local up onto the spike's direction and twists the ring about it.
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, dir) * Quaternion.Euler(0f, twist, 0f);
            Vector3 Ring(int k, float y, float r)
            {
                float a = (float)k / sides * Mathf.PI * 2f;
                return root + rot * new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
            }
            void Tri(Vector3 p, Vector3 q, Vector3 r)
            {
                verts.Add(p); verts.Add(q); verts.Add(r);
                uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(1f, 0f)); uvs.Add(new Vector2(0.5f, 1f));
            }
            // A point just below the base ring closes the bottom as a shallow cone.
            Vector3 baseTip = root + rot * new Vector3(0f, -len * 0.05f, 0f);
            Vector3 tip = root + rot * new Vector3(0f, len, 0f);
            // Each side adds four triangles: one on the base cone, two on the side wall and one on
            // the tip. A six-sided spike has 24 triangles and 72 vertices.
            for (int i = 0; i < sides; i++)
            {
                int n = (i + 1) % sides;
                Vector3 b0 = Ring(i, 0f, rad);
                Vector3 b1 = Ring(n, 0f, rad);
                // The upper ring sits at 72% of the length and is slightly narrower; the tip above
                // it closes the point.
                Vector3 t0 = Ring(i, len * 0.72f, rad * 0.92f);
                Vector3 t1 = Ring(n, len * 0.72f, rad * 0.92f);
                Tri(baseTip, b1, b0);
                Tri(b0, b1, t1);
                Tri(b0, t1, t0);
                Tri(t0, t1, tip);
            }
        }

        // The glass: the game's own petrify stone material (from a character's stone renderers),
        // cloned and recoloured purple; else a plain lit purple glass.
        private static Material GlassMaterial()
        {
            if (glassMat != null) return glassMat;
            Material src = null;
            // The first character with a stone renderer that has a material supplies the source.
            foreach (Character c in Character.AllCharacters)
            {
                Renderer r = c != null && c.refs.customization != null && c.refs.customization.refs != null ? c.refs.customization.refs.stoneRenderers?.FirstOrDefault(x => x != null && x.sharedMaterial != null) : null;
                if (r != null) { src = r.sharedMaterial; break; }
            }
            Color col = new Color(0.62f, 0.3f, 1f);
            if (src != null)
            {
                glassMat = new Material(src) { name = $"Blood Glass ({src.name})" };
                // Sets every colour property the cloned shader has, out of these names.
                if (glassMat.HasProperty("_Petrify")) glassMat.SetFloat("_Petrify", 1f);
                foreach (string p in new[] { "_Tint", "_BaseColor", "_Color", "_MainColor", "_GlassColor" })
                    if (glassMat.HasProperty(p)) glassMat.SetColor(p, col);
                Plugin.Log.LogInfo($"Glass meteors use the petrify glass '{src.name}' (shader {src.shader.name}; colours: {string.Join(", ", glassMat.GetPropertyNames(MaterialPropertyType.Vector))}).");
            }
            else
            {
                // The fallback is a smooth, slightly metallic purple lit material.
                Shader lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
                glassMat = new Material(lit) { name = "Blood Glass" };
                glassMat.SetColor("_BaseColor", col);
                glassMat.SetColor("_Color", col);
                glassMat.SetFloat("_Smoothness", 0.95f);
                glassMat.SetFloat("_Metallic", 0.2f);
                Plugin.Log.LogInfo("Glass meteors: no petrify glass found - plain purple glass.");
            }
            // Both branches get the same purple emission.
            glassMat.EnableKeyword("_EMISSION");
            glassMat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            if (glassMat.HasProperty("_EmissionColor")) glassMat.SetColor("_EmissionColor", GlassGlow * 0.9f);
            return glassMat;
        }

        // Shattering glass: the petrify sounds of the first character that has them, plus any loaded
        // glass, crystal or shatter clip; else the rock's impacts.
        private static AudioClip[] GlassClips()
        {
            // The cache is used only when it holds clips, so an empty result is rebuilt on the
            // next call.
            if (glassClips != null && glassClips.Length > 0) return glassClips;
            var found = new List<AudioClip>();
            foreach (Character c in Character.AllCharacters)
            {
                var a = c != null ? c.refs.afflictions : null;
                if (a == null) continue;
                foreach (SFX_Instance sfx in new[] { a.fullPetrifySFX, a.injuryPetrify })
                    if (sfx != null && sfx.clips != null) found.AddRange(sfx.clips.Where(x => x != null));
                // Stops at the first character that gives any petrify clips.
                if (found.Count > 0) break;
            }
            // Called with no names, it only builds the name-to-clip cache and returns nothing.
            Clips(); // fills the AudioClip cache
            found.AddRange(clips.Values.Where(x => Regex.IsMatch(x.name, @"glass|crystal|shatter", RegexOptions.IgnoreCase)));
            // Distinct removes a clip found by both the petrify sounds and the name match.
            glassClips = found.Distinct().ToArray();
            foreach (AudioClip c in glassClips) if (c.loadState == AudioDataLoadState.Unloaded) c.LoadAudioData();
            Plugin.Log.LogInfo("Glass meteor sounds: " + (glassClips.Length == 0 ? "none found - rock impacts only" : string.Join(", ", glassClips.Select(x => x.name))));
            // Falls back to the rock impacts. If those are empty as well, the next call scans
            // again.
            if (glassClips.Length == 0) glassClips = ImpactClips();
            return glassClips;
        }

        private static Material RockMaterial()
        {
            // Built once: a dark rock colour with a bright orange emission.
            if (rockMat != null) return rockMat;
            Shader lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            rockMat = new Material(lit) { name = "Blood Meteor Rock" };
            rockMat.SetColor("_BaseColor", new Color(0.13f, 0.09f, 0.08f));
            rockMat.SetColor("_Color", new Color(0.13f, 0.09f, 0.08f));
            rockMat.SetFloat("_Smoothness", 0.15f);
            rockMat.EnableKeyword("_EMISSION");
            rockMat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            rockMat.SetColor("_EmissionColor", new Color(1f, 0.28f, 0.06f) * 1.6f);
            return rockMat;
        }

        private static Material MarkMaterial()
        {
            // Returns the cached material, or null after a failed lookup, without trying again.
            if (markMat != null || triedMark) return markMat; // null when the shader is missing, too
            triedMark = true;
            Shader shader = Shader.Find("Hidden/Internal-Colored"); // Unity's own simple vertex-colour shader
            if (shader == null) return null;
            markMat = new Material(shader) { name = "Blood Meteor Mark" };
            // Alpha blending with no depth writes and no face culling, drawn in the transparent
            // queue of 3000.
            markMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            markMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            markMat.SetInt("_ZWrite", 0);
            markMat.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            markMat.SetInt("_Cull", 0);
            markMat.SetFloat("_ZBias", -1f);
            markMat.renderQueue = 3000;
            return markMat;
        }

        // The glow trail: the URP unlit particle shader (falls back to Sprites/Default)
        private static Material TrailMaterial()
        {
            // As with the mark, the shader lookup runs at most once.
            if (trailMat != null || triedTrail) return trailMat;
            triedTrail = true;
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default");
            if (shader == null) return null;
            trailMat = new Material(shader) { name = "Blood Meteor Trail" };
            trailMat.SetColor("_BaseColor", Color.white);
            trailMat.SetColor("_Color", Color.white);
            trailMat.SetFloat("_Surface", 1f);
            trailMat.SetFloat("_Blend", 2f); // Additive
            // Additive blend: the trail only brightens what lies behind it.
            trailMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            trailMat.SetInt("_DstBlend", (int)BlendMode.One);
            trailMat.SetInt("_ZWrite", 0);
            trailMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            trailMat.renderQueue = 3000;
            return trailMat;
        }

        // The landing mark, built once: concentric vertex-coloured rings (a solid centre, a clear band,
        // a solid ring, a fading rim).
        private static Mesh MarkMesh()
        {
            if (markMesh != null) return markMesh;
            const int rim = 48;
            // Ring radii rr and alphas rc go in pairs. Alpha fades between rings: solid to 0.28,
            // fading to clear by 0.34, clear to 0.7, solid again by 0.82, then 1 down to 0.6 at
            // the rim.
            float[] rr = { 0f, 0.28f, 0.34f, 0.7f, 0.82f, 1f };
            float[] rc = { 1f, 1f, 0f, 0f, 1f, 0.6f };
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            for (int k = 0; k < rr.Length; k++)
                for (int i = 0; i < rim; i++)
                {
                    float a = i / (float)rim * Mathf.PI * 2f;
                    // The mark lies in the XY plane with z 0, which Spawn's LookRotation turns
                    // flat on the ground.
                    verts.Add(new Vector3(Mathf.Cos(a) * rr[k], Mathf.Sin(a) * rr[k], 0f));
                    cols.Add(new Color(1f, 1f, 1f, rc[k]));
                }
            for (int k = 0; k < rr.Length - 1; k++)
            {
                // Each band joins ring k to ring k+1 with two triangles per segment, 480 triangles
                // across the five bands.
                int a = k * rim, b = (k + 1) * rim;
                for (int i = 0; i < rim; i++)
                {
                    int i2 = (i + 1) % rim;
                    tris.AddRange(new[] { a + i, a + i2, b + i, a + i2, b + i2, b + i });
                }
            }
            markMesh = new Mesh { name = "Blood Meteor Mark" };
            markMesh.SetVertices(verts);
            markMesh.SetColors(cols);
            markMesh.SetTriangles(tris, 0);
            markMesh.RecalculateBounds();
            return markMesh;
        }

        internal static AudioClip[] Clips(params string[] names)
        {
            // The cache is built once per session from every clip loaded at that moment. Clips
            // loaded later are never found.
            if (clips == null)
            {
                clips = new Dictionary<string, AudioClip>();
                foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                    if (c != null && !clips.ContainsKey(c.name)) clips[c.name] = c;
            }
            // Names with no match are left out, so the result can be shorter than the request, or
            // empty.
            AudioClip[] found = names.Where(clips.ContainsKey).Select(n => clips[n]).ToArray();
            foreach (AudioClip c in found)
                if (c.loadState == AudioDataLoadState.Unloaded) c.LoadAudioData();
            return found;
        }

        /// <summary>
        /// Cached only once something was found; an empty result is looked up again on the next
        /// call.
        /// </summary>
        private static AudioClip[] ImpactClips() => impacts != null && impacts.Length > 0 ? impacts : (impacts = Clips("Au_Explosion_Deep", "Au_explosionRock1", "Au_ExplosionLayer1", "Au_Destroy_Stone2_1", "Au_Destroy_Stone2_2", "rocket BOOM"));
        private static AudioClip[] WhooshClips() => whooshes != null && whooshes.Length > 0 ? whooshes : (whooshes = Clips("Au_Passby_Debris1", "Au_Passby_Debris3"));

        private void PlayAt(AudioClip[] options, Vector3 pos, float volume, float pitch, bool scenery = false)
        {
            // A sound with no clips is skipped without touching the pools.
            if (options.Length == 0) return;
            var from = scenery ? sceneryVoices : voices;
            // Pools grow to 6 scenery voices and 12 other voices, then are reused round robin.
            // Moving a voice moves any one-shot still playing on it. Separate pools keep scenery
            // sounds from dragging the voices of nearby rocks.
            if (from.Count < (scenery ? 6 : 12))
            {
                GameObject v = new GameObject("Meteor Voice");
                v.transform.SetParent(transform, false);
                AudioSource src = v.AddComponent<AudioSource>();
                src.playOnAwake = false;
                // Fully 3D, with no Doppler shift, fading logarithmically from 10 to 250.
                src.spatialBlend = 1f;
                src.dopplerLevel = 0f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 10f;
                src.maxDistance = 250f;
                src.outputAudioMixerGroup = MixerGroup("SFX");
                from.Add(src);
            }
            AudioSource s = scenery ? sceneryVoices[sceneryVoice++ % sceneryVoices.Count] : voices[voice++ % voices.Count];
            s.transform.position = pos;
            // Each play varies the given pitch by ±7% so repeated impacts differ.
            s.pitch = pitch * UnityEngine.Random.Range(0.93f, 1.07f);
            s.PlayOneShot(options[UnityEngine.Random.Range(0, options.Length)], volume);
        }

        private static readonly Dictionary<string, AudioMixerGroup> groups = new Dictionary<string, AudioMixerGroup>();

        internal static AudioMixerGroup MixerGroup(string contains)
        {
            // A cached null does not count, so a group that was not found is searched for again on
            // the next call.
            if (groups.TryGetValue(contains, out AudioMixerGroup g) && g != null) return g;
            // The first mixer group whose name contains the text, ignoring case, wins.
            return groups[contains] = Resources.FindObjectsOfTypeAll<AudioMixerGroup>().FirstOrDefault(x => x != null && x.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
