using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// The Void: the run's last stretch, reached with the Scout's Honor. On arrival every scout loses
/// their curio. The host runs the sky: suns of each colour in turn, VoidSunSeconds each, and with
/// [Void] Moons on a tier-1 blood moon of a single hazard after every sun, VoidMoonSeconds long,
/// all four hazards in a random order before any repeats.
/// </summary>
internal class VoidRun : MonoBehaviour
{
    private static readonly RelicGem[] Gems = { RelicGem.Ambition, RelicGem.Generosity, RelicGem.Initiative, RelicGem.Tenacity };
    private static VoidRun instance;

    private bool inside;
    private int sun = -1;
    private RelicGem? shining;
    private float phaseUntil;
    private readonly List<BloodMoon.Hazard> bag = new();

    internal static void Install()
    {
        var go = new GameObject("PEAK Roguelike - Void");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        instance = go.AddComponent<VoidRun>();
    }

    private static bool InRun => DayNightManager.instance != null && GameUtils.instance != null
        && !GameUtils.instance.m_inAirport && MapHandler.Exists;

    internal static bool Active => InRun && MapHandler.CurrentSegmentNumber == Segment.TheVoid;

    /// <summary>Where the squad came into the Void; the blood tornado rises there.</summary>
    internal static Vector3? Arrival { get; private set; }

    /// <summary>The Void's sun now, or null while a Void moon is up.</summary>
    internal static RelicGem? Sun() => instance != null && Active ? instance.shining : null;

    private void Update()
    {
        bool now = Active;
        if (now && !inside) Enter();
        else if (!now && inside) Leave();
        inside = now;
        if (!now || !PhotonNetwork.IsMasterClient || Time.time < phaseUntil) return;
        if (shining.HasValue && ModConfig.VoidMoons.Value) Moon();
        else NextSun();
    }

    private void Enter()
    {
        Arrival = Character.localCharacter != null ? Character.localCharacter.Center : null;
        CurioRelics.Wipe();
        bag.Clear();
        sun = -1;
        Plugin.Log.LogInfo($"The Void: arrived at {Arrival}.");
        NextSun();
    }

    private void Leave()
    {
        Arrival = null;
        shining = null;
        bag.Clear();
        Plugin.Log.LogInfo("The Void: left.");
    }

    private void NextSun()
    {
        sun = (sun + 1) % Gems.Length;
        shining = Gems[sun];
        phaseUntil = Time.time + Mathf.Max(1f, ModConfig.VoidSunSeconds.Value);
        Plugin.Log.LogInfo($"The Void: {Suns.ColorName(Gems[sun])} sun for {ModConfig.VoidSunSeconds.Value:0}s.");
    }

    /// <summary>A single-hazard moon, the next from a shuffled bag of all four.</summary>
    private void Moon()
    {
        if (bag.Count == 0)
            bag.AddRange(BloodMoon.DefaultOrder.OrderBy(_ => Random.value));
        var hazard = bag[0];
        bag.RemoveAt(0);
        shining = null;
        float seconds = Mathf.Max(1f, ModConfig.VoidMoonSeconds.Value);
        phaseUntil = Time.time + seconds;
        BloodMoon.VoidMoon(hazard, seconds);
    }

    internal static void DevGiveHonor()
    {
        var me = Character.localCharacter;
        var honor = Items.Database.FirstOrDefault(i => i.GetComponent<Peak.ScoutsHonor>() != null);
        if (me == null || honor == null) { Hud.Toast("No Scout's Honor in this game", ChoiceScreen.Muted); return; }
        ItemDatabase.Add(honor, me.Center + me.data.lookDirection_Flat * 0.8f + Vector3.up * 0.5f);
    }

    /// <summary>The four relic amulets a statue takes, laid at the scout's feet.</summary>
    internal static void DevFillStatue()
    {
        var me = Character.localCharacter;
        if (me == null) return;
        foreach (var gem in Gems)
            if (Relics.Amulet(gem) is { } amulet)
                ItemDatabase.Add(amulet, me.Center + me.data.lookDirection_Flat * 0.8f + Vector3.up * (0.5f + 0.3f * (int)gem));
    }

    internal static void DevNextSun()
    {
        if (instance == null || !Active) return;
        instance.NextSun();
    }

    internal static void DevNextMoon()
    {
        if (instance == null || !Active) return;
        instance.Moon();
    }
}
