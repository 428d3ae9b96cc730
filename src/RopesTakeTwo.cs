/*
 * Makes ropes and pitons give way under use. FrayedRope watches an anchored rope on the owner's
 * copy and, once wear or the count of climbs calls for it, passes the rope's view id to
 * Net.SnapRope. RopeSnapFx.Play takes such an id and adds the component that creaks, breaks and
 * finally destroys the rope. BrittlePiton attaches to climb handles found near positions queued by
 * Mark and matched in Poll. The local hanger's time drives the start, crack and break messages,
 * which are sent by position through Net; the static StartBreaking, Crack and Break look up the
 * nearest unbroken piton to show the effects.
 */
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>A worn rope: two climbers at once snap it, and so does a second climb after the first one let go.</summary>
public class FrayedRope : MonoBehaviour
{
    /// <summary>Climbing seconds, summed over all climbers, the rope holds before it starts to give, or 0 to snap by
    /// the number of climbs instead.</summary>
    public float ClimbSeconds;

    /// <summary>
    /// occupied means one climber is on now; usedOnce means a climb has ended; snapping blocks any
    /// further snap request.
    /// </summary>
    private Rope rope;
    private bool occupied, usedOnce, snapping;
    /// <summary>
    /// Accumulated climber-seconds, used only when ClimbSeconds is above zero.
    /// </summary>
    private float worn;

    private void Awake() => rope = GetComponent<Rope>();

    private void Update()
    {
        // Only the owner's copy, only once anchored, and never again once it's giving.
        if (snapping || rope == null || !rope.photonView.IsMine || rope.attachmenState != Rope.ATTACHMENT.anchored) return;

        // Null entries are dropped and a character listed twice counts once, so one climber can't
        // snap the rope alone.
        int climbers = rope.charactersClimbing.Where(c => c != null).Distinct().Count();
        if (ClimbSeconds > 0f)
        {
            // Wear grows with the number of climbers: two climbers for one second add 2.
            worn += climbers * Time.deltaTime;
            // The 1.4 matches RopeSnapFx.CreakSeconds, so creak plus wear add up to ClimbSeconds;
            // with ClimbSeconds 5 the snap is requested at 3.6 worn seconds, and below 1.7 the 0.3
            // floor applies.
            if (worn >= Mathf.Max(0.3f, ClimbSeconds - 1.4f)) Snap();
        }
        else if (climbers >= 2 || (climbers == 1 && usedOnce)) Snap();
        else if (climbers == 1) occupied = true;
        else if (occupied) { occupied = false; usedOnce = true; }
    }

    /// <summary>
    /// In count mode, a first climber sets occupied, their leaving sets usedOnce, and the next
    /// single climber snaps it; two at once snap it at any time.
    /// </summary>
    private void Snap()
    {
        // Set before the request so later Updates return early and the request is sent once.
        snapping = true;
        Net.SnapRope(rope.photonView.ViewID);
    }
}

/// <summary>The snapping sequence of a rope: a rising creak for a moment, then the break sound, dust and shake, the top
/// joint released and the local climber let go, and after a while the owner destroys the rope.</summary>
public class RopeSnapFx : MonoBehaviour
{
    internal const float CreakSeconds = 1.4f;
    /// <summary>
    /// Seconds after the break before the owner destroys the rope, so destruction comes at 7.4
    /// seconds.
    /// </summary>
    private const float Linger = 6f;

    /// <summary>Starts the sequence on the rope with the given view id, unless it is already running there.</summary>
    internal static void Play(int viewId)
    {
        var view = PhotonView.Find(viewId);
        var rope = view != null ? view.GetComponent<Rope>() : null;
        // A rope that already has the component is mid-sequence, so repeated calls do nothing.
        if (rope == null || rope.GetComponent<RopeSnapFx>()) return;
        rope.gameObject.AddComponent<RopeSnapFx>();
    }

    private Rope rope;
    private AudioSource creak;
    /// <summary>
    /// climbShake keeps 6 when no bridge template is found.
    /// </summary>
    private float start, nextShake, nextLetGo, climbShake = 6f;
    private bool snapped;

    private void Awake()
    {
        rope = GetComponent<Rope>();
        start = Time.time;
        // With a borrowed bridge, its audio settings feed a looping 3D creak and its shake values
        // scale the opening shake; without one there is no creak and a fixed shake is used.
        var bridge = Templates.Bridge;
        if (bridge != null)
        {
            climbShake = Mathf.Max(1f, bridge.climbingScreenShake);
            var src = bridge.GetComponent<AudioSource>();
            if (src?.clip != null)
            {
                var creakGo = new GameObject("Creak");
                creakGo.transform.SetParent(transform, false);
                creak = creakGo.AddComponent<AudioSource>();
                creak.clip = src.clip;
                creak.outputAudioMixerGroup = src.outputAudioMixerGroup;
                creak.spatialBlend = 1f;
                creak.rolloffMode = src.rolloffMode;
                creak.minDistance = src.minDistance;
                creak.maxDistance = src.maxDistance;
                creak.loop = true;
                creak.volume = 0.2f;
                creak.pitch = 0.9f;
                // The creak sits at the rope's middle and is moved there again each frame while
                // creaking.
                creak.transform.position = Middle();
                creak.Play();
            }
            GamefeelHandler.instance?.AddPerlinShakeProximity(Middle(),
                Mathf.Max(1f, bridge.startShakeAmount) * 0.5f, 0.3f, 15f, bridge.startShakeDistance);
        }
        else GamefeelHandler.instance?.AddPerlinShakeProximity(Middle(), 3f, 0.2f, 15f, 10f);
    }

    /// <summary>The rope's segments, or none once the rope is gone.</summary>
    private List<Transform> Segments() => rope != null ? rope.GetRopeSegments() : new List<Transform>();

    /// <summary>
    /// Falls back to the rope's own position when no segments exist or the first is gone.
    /// </summary>
    private Vector3 Top()
    {
        var segs = Segments();
        return segs.Count > 0 && segs[0] != null ? segs[0].position : transform.position;
    }
    /// <summary>
    /// The segment at index Count / 2, so with 9 segments index 4.
    /// </summary>
    private Vector3 Middle()
    {
        var segs = Segments();
        return segs.Count > 0 && segs[segs.Count / 2] != null ? segs[segs.Count / 2].position : transform.position;
    }

    private void Update()
    {
        if (rope == null) return;
        // Time since Awake drives both the creak ramp and the final destroy.
        float t = Time.time - start;
        var mine = Character.localCharacter;
        bool heldMine = mine != null && mine.data.heldRope == rope;

        if (!snapped)
        {
            // At t = 0.7 the ramp is 0.5, giving pitch 1.1 and volume 0.45.
            float f = Mathf.Clamp01(t / CreakSeconds);
            if (creak != null) { creak.transform.position = Middle(); creak.pitch = Mathf.Lerp(0.9f, 1.3f, f); creak.volume = Mathf.Lerp(0.2f, 0.7f, f); }
            // Only the local player holding this rope gets the screen shake, renewed every 0.2
            // seconds.
            if (heldMine && Time.time >= nextShake) { nextShake = Time.time + 0.2f; GamefeelHandler.instance?.AddPerlinShake(climbShake, 0.2f, 15f); }
            if (t >= CreakSeconds) Snap();
        }
        else
        {
            // Keep telling everyone the local climber let go until the rope is gone.
            if (heldMine && Time.time >= nextLetGo) { nextLetGo = Time.time + 0.3f; mine.refs.ropeHandling.view.RPC("StopRopeClimbingRpc", RpcTarget.All, false); }
            // Only the owner destroys it over the network; disabling stops this branch from
            // running again.
            if (t > CreakSeconds + Linger && rope.photonView.IsMine) { PhotonNetwork.Destroy(rope.photonView); enabled = false; }
        }
    }

    private void FixedUpdate()
    {
        // Only the owner's copy pushes the segments, and only until the snap.
        if (snapped || rope == null || !rope.photonView.IsMine) return;
        // The rope shudders while it creaks.
        foreach (var p in Segments())
            if (p != null && p.TryGetComponent<Rigidbody>(out var pb))
                pb.AddForce(UnityEngine.Random.insideUnitSphere * 30f, ForceMode.Acceleration);
    }

    /// <summary>
    /// Break sound, fibre puff and shake all happen at the top segment before its joints are
    /// released.
    /// </summary>
    private void Snap()
    {
        snapped = true;
        var top = Top();
        if (creak != null) creak.Stop();
        var bridge = Templates.Bridge;
        Templates.PlayAll(bridge?.breakSfx, top);
        if (bridge?.breakParticles) FibrePuff(bridge.breakParticles.gameObject, top);
        GamefeelHandler.instance?.AddPerlinShakeProximity(top, 4f, 0.3f, 15f, 10f);
        SnapTop();
    }

    /// <summary>A small puff of rope fibres from the bridge's break effect.</summary>
    private static void FibrePuff(GameObject template, Vector3 at) => Puff(template, at, 0.4f, Fibre, 1f, 20);

    /// <summary>Spawns a copy of an effect prefab, scaled and tinted, with only its particle systems showing; it is
    /// destroyed after four seconds.</summary>
    internal static void Puff(GameObject template, Vector3 at, float scale, Color color, float life, int max)
    {
        // The copy is scaled as a whole, so a scale of 0.4 shrinks every child.
        var go = Object.Instantiate(template, at, Quaternion.identity);
        go.transform.localScale = Vector3.one * scale;
        int seen = 0;
        // Non-particle renderers are hidden and rigidbodies frozen so only dust shows and nothing
        // drops.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) if (r is not ParticleSystemRenderer) r.enabled = false;
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            // Mesh-mode particle systems are cleared and hidden; only billboard-style systems are
            // recoloured, capped and played.
            if (psr == null || psr.renderMode == ParticleSystemRenderMode.Mesh) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); if (psr != null) psr.enabled = false; continue; }
            var main = ps.main;
            main.maxParticles = max;
            main.startColor = color;
            main.startLifetime = life;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The radius tracks scale: 0.4 gives 0.25, 0.8 gives 0.5.
            shape.radius = 0.25f * scale / 0.4f;
            ps.Play();
            seen++;
        }
        // Logged once, so a user's log shows how many effects were used.
        if (!loggedPuff) { loggedPuff = true; Plugin.Log.LogInfo($"Dust puff from {seen} dust effect(s) of the bridge break (planks hidden)."); }
        Object.Destroy(go, 4f);
    }

    /// <summary>
    /// Static, so the log line appears once per game session.
    /// </summary>
    private static bool loggedPuff;
    private static readonly Color Fibre = new(0.78f, 0.66f, 0.48f, 1f);

    /// <summary>Detaches the bone visualizer from the rope and, on the owner, removes the top segment's unconnected joints.</summary>
    private void SnapTop()
    {
        // Clearing the start transform detaches the drawn rope from its anchor on every client.
        if (rope.ropeBoneVisualizer != null) rope.ropeBoneVisualizer.StartTransform = null;
        if (!rope.photonView.IsMine) return;
        var segs = Segments();
        // A ConfigurableJoint with no connected body is pinned to world space, so destroying it
        // lets the top segment fall.
        if (segs.Count > 0 && segs[0] != null)
            foreach (var j in segs[0].GetComponents<ConfigurableJoint>())
                if (j.connectedBody == null) Object.Destroy(j);
    }
}

/// <summary>A brittle piton: after some time with the local player hanging on it, it starts to crack, and after a few
/// cracks it breaks. Placed pitons are marked by position and picked up once their climb handle appears.</summary>
public class BrittlePiton : MonoBehaviour
{
    private const int CracksToBreak = 4;
    /// <summary>
    /// Each entry is a placed position, the piton's total seconds and a deadline 10 seconds after
    /// marking.
    /// </summary>
    private static readonly List<(Vector3 pos, float seconds, float expires)> pending = new();

    private ClimbHandle handle;
    private float remaining, sinceCrack, crackInterval = 1.2f, crackScale, crackUnit = 1f;
    private bool breaking, broken, startSent, breakSent;
    private int cracks, cracksSent;
    private GameObject crack;

    internal static void Mark(Vector3 pos, float seconds) => pending.Add((pos, seconds, Time.time + 10f));

    internal static void Poll()
    {
        if (pending.Count == 0) return;
        var handles = Object.FindObjectsByType<ClimbHandle>(FindObjectsSortMode.None);
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var (pos, seconds, expires) = pending[i];
            ClimbHandle best = null;
            float bestDist = 0.75f;
            foreach (var h in handles)
            {
                // Handles that are pickaxes, already brittle or crumbling are skipped, so two
                // marks can't claim one handle.
                if (h == null || h.isPickaxe || h.GetComponent<BrittlePiton>() || h.GetComponent<ShittyPiton>()) continue;
                float d = Vector3.Distance(h.transform.position, pos);
                if (d < bestDist) { bestDist = d; best = h; }
            }
            if (best != null)
            {
                var piton = best.gameObject.AddComponent<BrittlePiton>();
                piton.handle = best;
                // 40% of the time passes before cracking starts and 60% is split over the cracks:
                // 10 seconds gives 4 seconds, then a crack every 1.5.
                piton.remaining = seconds * 0.4f;
                piton.crackInterval = seconds * 0.6f / CracksToBreak;
                pending.RemoveAt(i);
            }
            else if (Time.time > expires) pending.RemoveAt(i);
        }
    }

    /// <summary>
    /// Messages carry positions, so each client resolves the nearest unbroken piton within 0.75;
    /// none means the message is ignored.
    /// </summary>
    private static BrittlePiton At(Vector3 pos)
    {
        BrittlePiton best = null;
        float bestDist = 0.75f;
        foreach (var p in Object.FindObjectsByType<BrittlePiton>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(p.transform.position, pos);
            if (!p.broken && d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    private bool LocalHanging => handle != null && handle.hanger != null && handle.hanger.IsLocal;

    internal static void StartBreaking(Vector3 pos)
    {
        var p = At(pos);
        // A second start message finds breaking set and does nothing.
        if (p == null || p.breaking) return;
        p.breaking = true;
        p.sinceCrack = 0f;
        p.SpawnCrack();
    }

    internal static void Crack(Vector3 pos)
    {
        var p = At(pos);
        if (p == null) return;
        p.cracks++;
        // Each crack grows the target size by 0.75, reaching 3 after four; shake strength climbs
        // from 2.75.
        p.crackScale += 0.75f;
        GamefeelHandler.instance?.AddPerlinShakeProximity(p.transform.position, 2f + p.crackScale, 0.2f, 15f, 10f);
        var template = Templates.Piton;
        Templates.PlayAll(template?.cracKSFX, p.transform.position);
    }

    internal static void Break(Vector3 pos)
    {
        var p = At(pos);
        if (p == null) return;
        p.broken = true;
        var template = Templates.Piton;
        if (template != null && template.vfx != null)
        {
            // The effect keeps the template's offset and turn from its piton, applied to this one.
            var (offset, turn) = Relative(template.transform, template.vfx.transform);
            var vfx = Object.Instantiate(template.vfx, p.transform.TransformPoint(offset), p.transform.rotation * turn);
            vfx.SetActive(true);
            Object.Destroy(vfx, 8f);
        }
        Templates.PlayAll(template?.breakSFX, p.transform.position);
        GamefeelHandler.instance?.AddPerlinShakeProximity(p.transform.position, 6f, 0.2f, 15f, 10f);
        if (p.crack != null)
        {
            // The crack is unparented so it stays behind for 20 seconds after the handle breaks.
            p.crack.transform.SetParent(null, true);
            Object.Destroy(p.crack, 20f);
        }
        p.handle.Break();
    }

    private static (Vector3, Quaternion) Relative(Transform root, Transform child) =>
        (root.InverseTransformPoint(child.position), Quaternion.Inverse(root.rotation) * child.rotation);

    private void SpawnCrack()
    {
        var template = Templates.Piton;
        if (template == null || template.crack == null) return;
        var (offset, turn) = Relative(template.transform, template.crack.transform);
        crack = Object.Instantiate(template.crack, transform);
        crack.transform.localPosition = offset;
        crack.transform.localRotation = turn;
        float parentScale = template.crack.transform.parent != null ? template.crack.transform.parent.lossyScale.x : 1f;
        // Makes crackUnit give the crack the template's world size: a template parent of scale 0.5
        // on a piton of scale 2 gives 0.25.
        crackUnit = parentScale / Mathf.Max(0.0001f, transform.lossyScale.x);
        crack.transform.localScale = Vector3.zero;
        crack.SetActive(true);
    }

    private void Update()
    {
        // The crack eases toward its target size, starting from zero after SpawnCrack.
        if (crack != null && !broken)
            crack.transform.localScale = Vector3.Lerp(crack.transform.localScale, Vector3.one * crackScale * crackUnit, Time.deltaTime * 15f);
        // Timing runs only on the client whose local player hangs on the piton.
        if (broken || !LocalHanging) return;
        if (!breaking)
        {
            remaining -= Time.deltaTime;
            if (remaining <= 0f && !startSent)
            {
                startSent = true;
                Net.StartBreakPiton(transform.position);
            }
            return;
        }
        sinceCrack += Time.deltaTime;
        if (sinceCrack < crackInterval || breakSent) return;
        sinceCrack = 0f;
        // Counting on from cracks already received keeps a new hanger from restarting: with cracks
        // at 2 the next sent is 3.
        cracksSent = Mathf.Max(cracksSent, cracks) + 1;
        Net.CrackPiton(transform.position);
        // The break message goes out in the same step as the fourth crack, and breakSent ends
        // further sends.
        if (cracksSent >= CracksToBreak)
        {
            breakSent = true;
            Net.BreakPiton(transform.position);
        }
    }
}
