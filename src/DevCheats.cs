/*
 * Runs developer cheats for the local scout, gated by DevPanel.ToolsAllowed and a live local
 * character. Fly, God and InfiniteStamina are only flags, and the panel's per-frame Tick turns
 * them into effects. Fly turns off the body's physics and steers it by keyboard. God keeps an
 * invincibility affliction present. Infinite stamina calls Relics each frame. Tick also remembers
 * the scene handle and character from the previous frame, and clears every flag when either
 * changes or the scout dies. The one-shot tools (revive, warp, section jump, time) send Photon
 * RPCs to all clients.
 */
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakRoguelike;

/// <summary>
/// The dev panel's player and world tools (F8, DevTools on, offline or host): fly, god mode,
/// infinite stamina, heals, revives, warps, jumping the squad ahead and setting the time of day.
/// The cheats switch off when the level changes or the scout respawns.
/// </summary>
internal static class DevCheats
{
    internal static bool Fly { get; private set; }
    internal static bool God { get; private set; }
    internal static bool InfiniteStamina { get; private set; }

    /// <summary>
    /// What the previous Tick saw. A change in either between frames switches the cheats off.
    /// </summary>
    private static Character owner;
    private static int scene = -1;

    private static Character Me => Character.localCharacter;
    private static bool Allowed => DevPanel.ToolsAllowed && Me != null;

    /// <summary>
    /// Only switching on needs Allowed, so Tick can always switch fly off. Noclip runs only on a
    /// real change, so a repeated call doesn't rerun the landing lift.
    /// </summary>
    internal static void SetFly(bool on)
    {
        if (on && !Allowed) return;
        var me = Me;
        if (me != null && Fly != on) Noclip(me, on);
        Fly = on;
        Plugin.Log.LogInfo($"Dev: fly {(on ? "on" : "off")}.");
    }

    /// <summary>
    /// Only a flag. Tick adds the invincibility while it is set.
    /// </summary>
    internal static void SetGod(bool on)
    {
        if (on && !Allowed) return;
        God = on;
        Plugin.Log.LogInfo($"Dev: god mode {(on ? "on" : "off")}.");
    }

    /// <summary>
    /// Only a flag. Tick tops stamina up each frame while it is set.
    /// </summary>
    internal static void SetInfiniteStamina(bool on)
    {
        if (on && !Allowed) return;
        InfiniteStamina = on;
        Plugin.Log.LogInfo($"Dev: infinite stamina {(on ? "on" : "off")}.");
    }

    /// <summary>Flying scouts pass through rock: their body leaves physics until they land.</summary>
    private static void Noclip(Character me, bool on)
    {
        // While on, every part stops simulating and colliding. Its velocity is zeroed so no old
        // motion resumes. On landing, the ray starts 500 above the hip and reaches 1000 down, so
        // it finds the top terrain there. It warps only if that surface is above hip minus 1: hip
        // y 10 and terrain y 12 warp to 13. WarpTo's own Allowed check can skip the lift.
        foreach (var part in me.refs.ragdoll.partList)
        {
            if (part.Rig != null) { part.Rig.isKinematic = on; part.Rig.velocity = Vector3.zero; }
            foreach (var col in part.GetComponents<Collider>()) col.enabled = !on;
        }
        // Landing inside rock lifts the scout onto the surface.
        if (!on && Physics.Raycast(me.Center + Vector3.up * 500f, Vector3.down, out var hit, 1000f, HelperFunctions.terrainMapMask)
            && hit.point.y > me.Center.y - 1f)
            WarpTo(hit.point + Vector3.up);
    }

    /// <summary>Every frame, from the dev panel.</summary>
    internal static void Tick()
    {
        var me = Me;
        int now = SceneManager.GetActiveScene().handle;
        // A new level or a new body (respawn) ends every cheat.
        if ((Fly || God || InfiniteStamina) && (now != scene || me != owner || me == null || me.data.dead))
        {
            // Fly goes through SetFly so Noclip can undo the kinematic and collider changes. The
            // other two are plain flags.
            if (Fly) SetFly(false);
            God = InfiniteStamina = false;
            Plugin.Log.LogInfo("Dev: cheats off (level change or respawn).");
        }
        // Updated every frame, cheat or not, so later toggles compare against the current level
        // and body.
        scene = now;
        owner = me;
        if (me == null) return;
        // The check keeps one invincibility at a time. Because it lasts 1 s, switching god off
        // needs no removal: the last one lapses within a second.
        if (God && !me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.Invincibility, out _))
            me.refs.afflictions.AddAffliction(new Affliction_Invincibility { totalTime = 1f }, false);
        if (InfiniteStamina) Relics.GiveInfiniteStamina(me, 1f);
        if (Fly) Steer(me);
    }

    /// <summary>Where the scout looks, WASD, Space up, Ctrl down, Shift three times as fast.</summary>
    private static void Steer(Character me)
    {
        var kb = Keyboard.current;
        if (kb == null || ChoiceScreen.IsOpen) return;
        var look = me.data.lookDirection.normalized;
        // Cross(up, flat look) points to the scout's right, built from the flattened look so
        // strafing stays level while W/S follow the pitch.
        var right = Vector3.Cross(Vector3.up, me.data.lookDirection_Flat);
        // Each axis is +1, -1 or 0. W with D gives look+right, which is normalized below so
        // diagonals aren't faster.
        var dir = look * ((kb[Key.W].isPressed ? 1f : 0f) - (kb[Key.S].isPressed ? 1f : 0f))
                + right * ((kb[Key.D].isPressed ? 1f : 0f) - (kb[Key.A].isPressed ? 1f : 0f))
                + Vector3.up * ((kb[Key.Space].isPressed ? 1f : 0f) - (kb.ctrlKey.isPressed ? 1f : 0f));
        if (dir.sqrMagnitude < 0.01f) return;
        // FlySpeed 10 with Shift gives 30 units a second, scaled by the frame time.
        float speed = ModConfig.FlySpeed.Value * (kb.shiftKey.isPressed ? 3f : 1f);
        me.transform.position += dir.normalized * speed * Time.deltaTime;
        // Clearing fallSeconds each moving frame keeps flight from leaving the scout knocked over.
        me.data.fallSeconds = 0f;
    }

    /// <summary>
    /// Acts on the local scout only, with no RPC.
    /// </summary>
    internal static void Heal()
    {
        if (!Allowed) return;
        Me.refs.afflictions.ClearAllStatus(true, true);
        Me.AddStamina(1f);
        Hud.Toast("Healed", ChoiceScreen.Cream);
    }

    internal static void ReviveMe()
    {
        if (!Allowed) return;
        Revive(Me);
    }

    internal static void ReviveAll()
    {
        if (!Allowed) return;
        // Bots are skipped. Revive ignores anyone neither dead nor passed out.
        foreach (var c in Character.AllCharacters.Where(c => c != null && !c.isBot).ToList()) Revive(c);
    }

    private static void Revive(Character c)
    {
        if (!c.data.dead && !c.data.passedOut) return;
        // Sent to every client through the scout's own view, one unit above where the body lies.
        c.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, c.Center + Vector3.up, false);
        Plugin.Log.LogInfo($"Dev: revived {c.characterName}.");
    }

    internal static void WarpTo(Vector3 pos)
    {
        if (!Allowed) return;
        Me.photonView.RPC(nameof(Character.WarpPlayerRPC), RpcTarget.All, pos, true);
    }

    internal static void WarpToCampfire()
    {
        var map = Singleton<MapHandler>.Instance;
        if (!Allowed || map == null || map.segments.Length == 0) return;
        // Clamp keeps an out-of-range currentSegment on a real section: 5 sections and
        // currentSegment 7 give index 4.
        var camp = map.segments[Mathf.Clamp(map.currentSegment, 0, map.segments.Length - 1)].segmentCampfire;
        if (camp == null) { Hud.Toast("No campfire in this section", ChoiceScreen.Cream); return; }
        WarpTo(camp.transform.position + Vector3.up * 1.5f);
    }

    internal static void NextBiome()
    {
        var map = Singleton<MapHandler>.Instance;
        // Min stops at the last section: on index 4 of 5 it jumps to 4 again. JumpTo's Allowed
        // check covers this path too.
        if (map != null) JumpTo((Segment)(byte)Mathf.Min(map.currentSegment + 1, map.segments.Length - 1));
    }

    /// <summary>The whole squad moves on to a section, at its spawn point.</summary>
    internal static void JumpTo(Segment segment)
    {
        var map = Singleton<MapHandler>.Instance;
        if (!Allowed || map == null || (int)segment >= map.segments.Length) return;
        map.GoToSegment(segment);
        // Every living non-bot scout is warped, not just the local one. With no reconnect spawn,
        // only GoToSegment runs.
        var spawn = map.segments[(int)segment].reconnectSpawnPos;
        if (spawn != null)
            foreach (var c in Character.AllCharacters.Where(c => c != null && !c.isBot && !c.data.dead))
                c.photonView.RPC(nameof(Character.WarpPlayerRPC), RpcTarget.All, spawn.position, true);
        Plugin.Log.LogInfo($"Dev: squad jumped to {segment}.");
    }

    internal static void SetTime(float hours)
    {
        var dnm = DayNightManager.instance;
        if (!Allowed || dnm == null) return;
        dnm.setTimeOfDay(hours);
        // dayCount is sent with the hours so other clients set the same day and time.
        dnm.photonView.RPC("RPCA_SyncTime", RpcTarget.All, dnm.dayCount, hours);
        Plugin.Log.LogInfo($"Dev: time set to {dnm.TimeOfDayString()}.");
    }
}
