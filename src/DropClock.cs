using System;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakRoguelike;

// Supply drops on a random clock. The host rolls the time to the next drop from a configured
// range in seconds for the current squad size, and a supply pack comes down when it runs out.
internal class DropClock : MonoBehaviour
{
    private static float clock;

    // Seconds to the next drop; -1 until it has been rolled.
    private static float next = -1;
    private static int scene = -1;   // the last scene the clock ran in; a new scene restarts it

    /// <summary>
    /// One or fewer scouts use the solo range, two use duo, three or four use small, and five or
    /// more use big.
    /// </summary>
    private static string RangeFor(int scouts) => scouts switch
    {
        <= 1 => ModConfig.DropSolo.Value,
        2 => ModConfig.DropDuo.Value,
        <= 4 => ModConfig.DropSmall.Value,
        _ => ModConfig.DropBig.Value,
    };

    private static float Roll()
    {
        // Offline counts as one scout.
        int scouts = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            ? PhotonNetwork.CurrentRoom.PlayerCount : 1;
        string range = RangeFor(scouts);

        string[] parts = range.Split('-');
        float lo = 180f, hi = 180f;
        // "120-300" rolls between 120 and 300 s, "90" always gives 90, and text that does not
        // parse gives 180. Reversed bounds are swapped.
        if (parts.Length >= 1 && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float a))
            lo = hi = a;
        if (parts.Length >= 2 && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float b))
            hi = b;
        if (hi < lo) (lo, hi) = (hi, lo);

        // At least 20 s, even when the configured range is lower.
        float secs = Mathf.Max(20f, UnityEngine.Random.Range(lo, hi));
        Plugin.Log.LogInfo($"Supply drop: next in {secs:0}s ({scouts} scout(s), range {range}).");
        return secs;
    }

    internal static void Install()
    {
        var go = new GameObject("PEAK Roguelike - Supply drops");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<DropClock>();
    }

    /// <summary>
    /// next = -1 makes the next running Update roll a fresh wait.
    /// </summary>
    internal static void Reset()
    {
        clock = 0f;
        next = -1f;
    }

    private void Update()
    {
        int scene = SceneManager.GetActiveScene().handle;
        if (scene != DropClock.scene)
        {
            DropClock.scene = scene;
            DropClock.Reset();
        }

        // Off, not on the island, no local climber, or a non-host client: the host drives the drops.
        if (!ModConfig.TimedDrops.Value || !MapHandler.Exists || Character.localCharacter == null) return;
        // Offline play counts as host.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;

        // No drops during a Blood Moon.
        if (BloodMoon.Active) return;

        // Optionally no drops on the shore.
        if (!ModConfig.DropOnShore.Value && MapHandler.Instance != null
            && MapHandler.Instance.currentSegment == 0) return;

        // Only while at least one living scout is out of a sanctuary.
        if (!Squad.Alive().Any(c => !Sanctuary.Safe(c))) return;

        // Rolled here, after the checks, so the squad size used is the one when the clock first
        // runs in this scene.
        if (next < 0f) next = Roll();

        // The clock only advances while every check above passes, so time on the shore, in a
        // sanctuary or under a Blood Moon does not count towards the drop.
        clock += Time.deltaTime;
        if (clock < next) return;

        // A drop that cannot be placed yet is tried again shortly.
        try
        {
            // A successful drop resets the clock and rolls a new wait. A drop that cannot be
            // placed yet keeps next and sets the clock RetryIn seconds short of it, so it is tried
            // again after RetryIn seconds.
            if (SupplyDrop.TimedDrop()) DropClock.Reset();
            else clock = next - SupplyDrop.RetryIn;
        }
        catch (Exception e)
        {
            // A throwing drop resets the clock, so it is not retried every frame but waits a
            // freshly rolled interval.
            DropClock.Reset();
            Plugin.Log.LogError($"Supply drop failed: {e}");
        }
    }
}

// A supply pack coming down from the sky. It is instantiated on its landing spot, and every client
// replays the fall from the server time sent with it, so all of them agree where it is.
public class SkyDrop : MonoBehaviour, IPunInstantiateMagicCallback
{
    private const float M = 0.625f;

    private Rigidbody[] bodies = [];
    private readonly System.Collections.Generic.List<bool> wasKinematic = [];
    private readonly System.Collections.Generic.List<GameObject> balloons = [];
    private readonly System.Collections.Generic.List<LineRenderer> strings = [];

    private Vector3 ground;
    private float top = 1f;
    private Quaternion rest;
    private double start;
    private DropStyle style;
    private DropKind kind;
    private bool landed;
    private float height;   // metres above the ground the fall starts at
    private float seconds;
    private Luggage luggage;
    private GameObject marker;
    private Light glow;
    private bool markerOff;
    internal const float PlaneLead = 3f;

    // It is falling now.
    internal static bool Falling(Luggage l) => l != null && l.GetComponent<SkyDrop>() is { landed: false };

    // The actor numbers sent with the drop, or null when none were.
    internal int[] Pickers { get; private set; }

    internal static bool EmptyHanded(Luggage l)
    {
        // True only for a sky-dropped pack, with the option on, while every local slot, including
        // the temporary one, is empty.
        if (!ModConfig.EmptyHandedPicks.Value || l == null || l.GetComponent<SkyDrop>() == null) return false;
        Player p = Player.localPlayer;
        if (p == null) return false;
        return p.itemSlots.All(s => s == null || s.IsEmpty()) && (p.tempFullSlot == null || p.tempFullSlot.IsEmpty());
    }
    private bool hidden;

    // Copies the open effect of a nearby trapped pack onto this one.
    private void Trap()
    {
        Luggage trap = SupplyDrop.GasSource(transform.position);
        if (trap == null || luggage == null) { Plugin.Log.LogInfo("Supply drop: trapped, but no trap to copy here."); return; }
        GameObject proto = trap.activateOnOpen;

        // Copied from an inactive state, so nothing on the copy wakes up.
        bool was = proto.activeSelf;
        // The prototype is switched back on only if it was on before.
        if (was) proto.SetActive(false);
        // Keeps the same offset from this pack that the effect had from the trapped pack.
        var copy = UnityEngine.Object.Instantiate(proto, transform.position + (proto.transform.position - trap.transform.position),
            proto.transform.rotation, transform);
        if (was) proto.SetActive(true);

        // Each client builds its own copy, so no network view is carried over.
        foreach (var v in copy.GetComponentsInChildren<PhotonView>(true))
            UnityEngine.Object.Destroy(v);
        copy.SetActive(false);
        luggage.activateOnOpen = copy;

        Plugin.Log.LogInfo($"Supply drop: trapped with {proto.name} (parts [{string.Join(", ",
            copy.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct().Take(20))}]).");
    }

    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        luggage = GetComponent<Luggage>();
        // The spawn position is the landing spot, so ground and rest are read before Place moves
        // the pack.
        ground = transform.position;
        rest = transform.rotation;

        object[] data = GetComponent<PhotonView>()?.InstantiationData;
        // Instantiation data is [0] server start time, [1] scout name, [2] DropStyle, [3]
        // DropKind, [4] picker actor numbers, [5] trapped. A missing or wrongly typed entry means:
        // start now, no name, Drift, the default kind, no pickers, not trapped.
        start = data is { Length: > 0 } && data[0] is double t ? t : PhotonNetwork.Time;
        string scout = data is { Length: > 1 } && data[1] is string s ? s : "";
        style = data is { Length: > 2 } && data[2] is int sty ? (DropStyle)sty : DropStyle.Drift;
        kind = data is { Length: > 3 } && data[3] is int kn ? (DropKind)kn : default;
        Pickers = data is { Length: > 4 } && data[4] is int[] pk && pk.Length > 0 ? pk : null;
        if (data is { Length: > 5 } && data[5] is bool trapped && trapped) Trap();
        // Float starts at 28.125 m and takes 9 s; Drift starts at 37.5 m and takes 3.5 s.
        height = style == DropStyle.Float ? 45f * M : 60f * M;
        seconds = style == DropStyle.Float ? 9f : 3.5f;

        var lr = GetComponentsInChildren<Renderer>().Where(x => x.enabled).ToList();
        // Height of the highest enabled renderer above the landing spot. It stays 1 when none is
        // enabled.
        if (lr.Count > 0) top = lr.Max(x => x.bounds.max.y) - ground.y;

        bodies = GetComponentsInChildren<Rigidbody>(true);
        // Kept kinematic while Place moves it by hand; the original flags are restored by index in
        // Land.
        foreach (var b in bodies) { wasKinematic.Add(b.isKinematic); b.isKinematic = true; }

        // A client joining after the fall has ended just lands the pack, with no sound, shake or
        // dust.
        float t0 = (float)(PhotonNetwork.Time - start);
        if (t0 > seconds) { Land(true); return; }

        // Not due yet: hidden until the server clock reaches the start. Renderers are turned off
        // rather than the object, so this component keeps running.
        if (PhotonNetwork.Time < start)
        {
            // Only renderers enabled now are recorded, so ones that were already off stay off when
            // it is revealed.
            shown = GetComponentsInChildren<Renderer>().Where(x => x.enabled).ToArray();
            foreach (var r in shown) r.enabled = false;
            hidden = true;
        }

        // overheadIn is positive while the drop is still due and negative once the fall has begun.
        Flyover.Play(ground + Vector3.up * height, (float)(start - PhotonNetwork.Time));
        // Runs after hidden is set, so the balloons start hidden too.
        if (style == DropStyle.Float) TieBalloons();
        Place(0f);

        string name = kind == DropKind.Ancient ? "Ancient Luggage" : "Supply Drop";
        string what = string.IsNullOrEmpty(scout) ? "FROM THE SKY" : scout.ToUpperInvariant() + "'S FLARE WAS ANSWERED";
        Hud.Banner(what, name, kind == DropKind.Ancient ? Trees.Gold : ChoiceScreen.Cream, "");
        if (style == DropStyle.Drift) PlayAt(Meteors.Clips("Au_Passby_Debris1", "Au_Passby_Debris3"),
            ground + Vector3.up * height * 0.5f, 0.6f, 0.8f);
    }

    private Renderer[] shown = [];

    private void Update()
    {
        if (!landed)
        {
            if (hidden && PhotonNetwork.Time >= start)
            {
                hidden = false;
                foreach (var r in shown) if (r != null) r.enabled = true;
                foreach (var b in balloons) if (b != null) b.SetActive(true);
                foreach (var l in strings) if (l != null) l.enabled = true;
            }

            // Before start the value is negative and clamps to 0, so the pack holds at the top.
            float k = Mathf.Clamp01((float)(PhotonNetwork.Time - start) / seconds);
            Place(k);
            if (k >= 1f) Land(false);
            return;
        }

        UpdateMarker();
    }

    // Follows the server clock, so every client agrees on where it is.
    private void Place(float k)
    {
        if (style == DropStyle.Drift)
        {
            // Falls faster and faster, tumbling less as it comes down.
            float w = 1f - k * k;
            transform.position = ground + Vector3.up * height * w;
            transform.rotation = rest * Quaternion.Euler(
                Mathf.Sin(k * 7f) * 14f * w, k * 90f * w, Mathf.Cos(k * 5f) * 10f * w);
            return;
        }

        float a = 1f - Ease.OutQuad(k);
        // Unclamped server time, so the sway phase is the same on every client.
        float t = (float)(PhotonNetwork.Time - start);
        // eases down, swaying less the lower it gets
        Vector3 sway = new Vector3(Mathf.Sin(t * 0.9f), 0f, Mathf.Cos(t * 0.7f)) * 1.2f * M * a;
        transform.position = ground + Vector3.up * height * a + sway;
        transform.rotation = rest * Quaternion.Euler(Mathf.Sin(t * 1.3f) * 8f * a, 0f, Mathf.Cos(t * 1.1f) * 8f * a);

        UpdateBalloons(t);
    }

    private void Land(bool quiet)
    {
        landed = true;
        transform.position = ground;
        transform.rotation = rest;
        for (int i = 0; i < bodies.Length; i++)
            if (bodies[i] != null) bodies[i].isKinematic = wasKinematic[i];

        // The marker is added even on a quiet landing, so late joiners still see it. Only the pop,
        // sound, shake and dust are skipped.
        PopBalloons(quiet);
        AddMarker();

        if (quiet) return;
        PlayAt(Meteors.Clips("Au_Destroy_Stone2_1", "Au_Destroy_Stone2_2", "Au_explosionRock1"),
            ground + Vector3.up, style == DropStyle.Drift ? 0.7f : 0.35f, 1.2f);
        GamefeelHandler.instance?.AddPerlinShakeProximity(ground, style == DropStyle.Drift ? 6f : 2f, 0.35f, 15f, 10f);

        // a puff of dust, borrowed from the bridge's break particles
        var dust = Templates.Bridge?.breakParticles;
        if (dust != null)
            RopeSnapFx.Puff(dust.gameObject, ground + Vector3.up * 0.3f,
                style == DropStyle.Drift ? 1.4f : 0.9f, new Color(0.72f, 0.66f, 0.56f), 1.6f, 60);
    }

    // Five balloons in the game's own look, each on a string, carry a floating pack down.
    private void TieBalloons()
    {
        try
        {
            var tied = Resources.Load<GameObject>("TiedBalloon")?.GetComponent<TiedBalloon>();
            Material[] colours = Character.localCharacter?.refs.balloons.balloonColors;
            Mesh shape = tied?.balloonRenderer ? tied.balloonRenderer.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (tied == null || shape == null || colours == null || colours.Length == 0)
            { Plugin.Log.LogInfo("Supply drop: no balloon art found - it floats down bare."); return; }

            for (int i = 0; i < 5; i++)
            {
                var holder = new GameObject("Supply Drop Balloon");
                var mf = holder.AddComponent<MeshFilter>();
                mf.sharedMesh = shape;
                var mr = holder.AddComponent<MeshRenderer>();
                // Colours are picked at random on each client, so clients may see different
                // colours.
                mr.sharedMaterial = colours[(i * 3 + UnityEngine.Random.Range(0, colours.Length)) % colours.Length];
                // The balloons and strings are not parented to the pack; UpdateBalloons places
                // them in world space every frame.
                holder.transform.localScale = tied.balloonRenderer.transform.lossyScale * 1.6f;
                // hidden until the drop is due, like the pack itself
                holder.SetActive(!hidden);
                balloons.Add(holder);

                // the tied balloon's own string look, or a thin default
                var lineObj = new GameObject("Supply Drop String");
                var lr = lineObj.AddComponent<LineRenderer>();
                if (tied.lr != null)
                {
                    lr.sharedMaterial = tied.lr.sharedMaterial;
                    lr.widthMultiplier = tied.lr.widthMultiplier;
                    lr.colorGradient = tied.lr.colorGradient;
                }
                else lr.widthMultiplier = 0.02f;
                lr.positionCount = 2;
                lr.enabled = !hidden;
                strings.Add(lr);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Supply drop balloons failed: {e.Message}"); }
    }

    private void UpdateBalloons(float t)
    {
        Vector3 anchor = transform.position + Vector3.up * top;
        for (int i = 0; i < balloons.Count; i++)
        {
            // spread in a ring above the pack, drifting round a little
            float a = i * (360f / Mathf.Max(1, balloons.Count)) * Mathf.Deg2Rad + Mathf.Sin(t * 0.6f + i) * 0.2f;
            // and bobbing up and down
            Vector3 head = anchor + new Vector3(Mathf.Sin(a) * 0.9f * M, (3.2f + 0.35f * Mathf.Sin(t * 1.7f + i * 1.3f)) * M, Mathf.Cos(a) * 0.9f * M);

            balloons[i].transform.position = head;
            balloons[i].transform.rotation = Quaternion.Euler(Mathf.Sin(t + i) * 10f, i * 40f, Mathf.Cos(t * 0.8f + i) * 10f);
            strings[i].SetPosition(0, anchor);
            strings[i].SetPosition(1, head);
        }
    }

    private void PopBalloons(bool quiet)
    {
        GameObject pop = Character.localCharacter?.refs.balloons.popParticle;
        foreach (var b in balloons)
        {
            if (b == null) continue;
            if (!quiet && pop != null) UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(pop, b.transform.position, Quaternion.identity), 4f);
            UnityEngine.Object.Destroy(b);
        }
        foreach (var l in strings)
            if (l != null) UnityEngine.Object.Destroy(l.gameObject);
        balloons.Clear();
        strings.Clear();
    }

    /// <summary>
    /// The balloons and strings are separate scene objects, so they are removed here, with no pop,
    /// when the pack goes.
    /// </summary>
    private void OnDestroy() => PopBalloons(true);

    // Marks the landed pack until somebody opens it.
    private void AddMarker()
    {
        try
        {
            if (kind == DropKind.Ancient)
            {
                // An Ancient pack gets a golden glow instead of smoke.
                var go = new GameObject("Supply Drop Glow");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.up * top * 0.6f;
                glow = go.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = AncientGlow();
                glow.range = 9f * M;
                glow.intensity = 6f;
                glow.shadows = LightShadows.None;
                marker = go;
                return;
            }

            // Any other pack gets a flare's smoke on top, recoloured orange. It is made under an
            // inactive holder so it does not start before its network tracking is stripped.
            GameObject smoke = Flares.SmokePrefab();
            if (smoke == null) { Plugin.Log.LogInfo("Supply drop: no flare smoke to borrow."); return; }
            var hold = new GameObject("hold");
            hold.SetActive(false);
            GameObject part = UnityEngine.Object.Instantiate(smoke, hold.transform);
            // Removed while the copy is still under the inactive holder. The reparent below
            // activates it, so the removal must come first.
            foreach (var child in part.GetComponentsInChildren<TrackNetworkedObject>(true))
                UnityEngine.Object.DestroyImmediate(child);
            part.transform.SetParent(transform, false);
            part.transform.localPosition = Vector3.up * top;
            part.transform.localRotation = Quaternion.identity;
            // Destroyed only after the smoke has been moved out, so the smoke survives.
            UnityEngine.Object.Destroy(hold);
            foreach (var ps in part.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = new Color(1f, 0.42f, 0.12f, 1f);
            }
            marker = part;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Supply drop marker failed: {e.Message}"); }
    }

    // the colour of the amulet's light, or a warm gold if there is none
    private static Color AncientGlow()
    {
        var lamp = Items.Database.FirstOrDefault(Items.IsAmulet)?.GetComponentInChildren<Light>(true);
        return lamp != null ? lamp.color : new Color(1f, 0.82f, 0.45f);
    }

    private void UpdateMarker()
    {
        if (marker == null || markerOff) return;

        // the glow pulses
        if (glow != null)
            glow.intensity = 5f + 2.5f * Mathf.Sin(Time.time * 2.2f);

        // Once the pack is no longer closed (opening, or opened straight away by the plug-in's own
        // OpenForMe) the smoke stops and the glow goes out, on every client.
        if (luggage == null || luggage.state == Luggage.LuggageState.CLOSED) return;
        // Set once, so the smoke is stopped and the marker destroyed only one time. The 8 s delay
        // lets the smoke already emitted fade out.
        markerOff = true;
        foreach (var fx in marker.GetComponentsInChildren<ParticleSystem>(true))
            fx.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (glow != null) glow.enabled = false;
        UnityEngine.Object.Destroy(marker, 8f);
    }

    // A short-lived source of its own, which removes itself once the clip has played.
    private static void PlayAt(AudioClip[] clips, Vector3 at, float volume, float pitch)
    {
        if (clips.Length == 0) return;
        var go = new GameObject("Supply Drop Sound");
        go.transform.position = at;
        var src = go.AddComponent<AudioSource>();
        src.clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        src.spatialBlend = 1f;   // fully 3D
        src.dopplerLevel = 0f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 12f * M; src.maxDistance = 300f * M;
        src.volume = volume;
        src.pitch = pitch;
        src.outputAudioMixerGroup = Meteors.MixerGroup("SFX");
        src.Play();
        // The clip length is divided by pitch, with pitch floored at 0.1. A 2 s clip at pitch 1.2
        // lasts about 1.67 s, so the object is removed at about 2.17 s.
        UnityEngine.Object.Destroy(go, src.clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
    }
}

// The plane that brings the drop: an engine sound that flies over the top of the fall as it
// starts and away again. The sound is the game's own loading-screen plane; if it cannot be found
// the drop comes in quiet.
internal class Flyover : MonoBehaviour
{
    private const float M = 0.625f;
    private const float Seconds = 9f;
    private const float Span = 162.5f;   // metres flown in Seconds
    private static AudioClip clip;
    private static bool looked;

    private static AudioClip Clip()
    {
        // looked makes the search run once, even when it finds nothing.
        if (clip != null || looked) return clip;
        looked = true;
        try
        {
            // the loading screen's plane: its longest clip is the engine
            LoadingScreenHandler handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
            LoadingScreen screen = handler != null ? handler.loadingScreenPrefabPlane : null;
            if (screen != null)
                clip = screen.GetComponentsInChildren<AudioSource>(true)
                    .Select(s => s.clip)
                    .Where(c => c != null)
                    .OrderByDescending(c => c.length)
                    .FirstOrDefault();

            // otherwise any loaded clip named for a plane
            if (clip == null)
                clip = Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(c => c != null
                    && (c.name.ToLowerInvariant().Contains("airplane") || c.name.ToLowerInvariant().Contains("plane")));

            Plugin.Log.LogInfo(clip != null
                ? $"Supply drop: plane sound is '{clip.name}' ({clip.length:0.0}s)."
                : "Supply drop: no plane sound found - drops come in quiet.");
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Supply drop: plane sound lookup failed: {e.Message}"); }
        return clip;
    }

    // over is the top of the fall, overheadIn is seconds until the fall starts
    // (negative once it has)
    internal static void Play(Vector3 over, float overheadIn)
    {
        AudioClip plane = Clip();
        // No plane when there is no sound, or when the fall began more than 2 s ago.
        if (plane == null || overheadIn < -2f) return;

        Vector3 heading = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward;
        var go = new GameObject("Supply Drop Plane");
        var f = go.AddComponent<Flyover>();
        // Zero once the fall has begun, so the pass starts right over it.
        f.overheadAt = Mathf.Max(0, overheadIn);
        // Starts far enough back along its heading to be over the fall when it starts.
        float speed = 18.055555f;
        // 18.75 m above the top of the fall. With 3 s to go it starts about 54 m back along the
        // heading.
        f.from = over + Vector3.up * 30f * M - heading * speed * f.overheadAt;
        f.to = f.from + heading * Span;
        f.src = go.AddComponent<AudioSource>();
        f.src.clip = plane;
        f.src.loop = true;
        f.src.spatialBlend = 1;
        f.src.dopplerLevel = 0.6f;
        f.src.rolloffMode = AudioRolloffMode.Linear;
        f.src.minDistance = 25f; f.src.maxDistance = 312.5f;
        f.src.volume = 0;
        f.src.outputAudioMixerGroup = Meteors.MixerGroup("SFX");
        go.transform.position = f.from;
        f.src.Play();
    }

    private float age;
    private float overheadAt;      // seconds until it is over the fall
    private Vector3 from, to;
    private AudioSource src;

    private void Update()
    {
        age += Time.deltaTime;
        float k = Mathf.Clamp01(age / Seconds);
        transform.position = Vector3.Lerp(from, to, k);

        // fades in at the start of the pass and out at its end
        src.volume = 0.9f * Mathf.Min(Mathf.Clamp01(age / 2f), Mathf.Clamp01((Seconds - age) / 2.5f));

        if (age >= Seconds) Destroy(gameObject);
    }
}
