/*
 * Tallies the local player's run, including crates, items used, relic fires, moons ended while
 * alive, top blood moon tier, peak petrification, furthest segment and bound relics. These live in
 * static fields that are fed by static hooks and by a per-frame Track poll. A hidden persistent
 * component's Update throttles publishing: when something changed and over three seconds have
 * passed, Publish stores an encoded Card on the local Photon player's custom properties. Of
 * decodes another player's card, but builds the local one fresh. Capture and Restore copy the
 * tallies into KitData and back, and a Harmony postfix on the end screen publishes once more
 * before adding the report page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Zorro.Core;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace PeakRoguelike;
using Player = Photon.Realtime.Player;

// Everyone carries out what the run ended with. The details ride along in the custom properties of
// the usual results event, which everyone gets when the game ends, and the victory screen reads
// them back when it is showing. Late arrivals simply miss a page.
internal class RunReport : MonoBehaviour
{
    /// <summary>
    /// Key for the encoded card in a player's custom properties; Publish writes it and Of reads it
    /// back.
    /// </summary>
    private const string PropKey = "prl.rr";

    /// <summary>
    /// Set by Install; Publish only uses it to stamp publishedAt, so the static tallies still work
    /// while it is null.
    /// </summary>
    private static RunReport instance;

    /// <summary>
    /// Relics bound this run; RelicBound decides when a binding merges with an existing entry.
    /// </summary>
    private static readonly List<(RelicGem gem, RelicTrigger trigger, bool cursed)> carried = new List<(RelicGem, RelicTrigger, bool)>();

    private static int crates;
    private static int used;
    private static int fires;
    private static int moons;
    private static int topTier;
    private static int glass;
    /// <summary>
    /// -1 means no segment seen yet, so even segment 0 counts as a new furthest in Track.
    /// </summary>
    private static int furthest = -1;
    private static string furthestName = "";
    /// <summary>
    /// Set on every change; Update publishes only while it is set and the throttle has passed.
    /// </summary>
    private static bool dirty;

    internal static void Install()
    {
        GameObject go = new GameObject("PEAK Roguelike - Run report");
        DontDestroyOnLoad(go);
        // Hidden and kept across scene loads so Update keeps tracking and publishing for the whole
        // run.
        go.hideFlags = HideFlags.HideAndDontSave;
        instance = go.AddComponent<RunReport>();
    }

    // A new run starts with a clean slate.
    internal static void Reset()
    {
        carried.Clear();
        crates = used = fires = moons = topTier = glass = 0;
        furthest = -1;
        furthestName = "";
        // Marks the cleared state so it gets published too.
        dirty = true;
    }

    // Kept across a fall so the page still adds up if the run is lost on the beach after all.
    internal static void Capture(KitData k)
    {
        k.Crates = crates;
        k.Used = used;
        k.RelicFires = fires;
        k.Moons = moons;
        k.TopTier = topTier;
        k.Glass = glass;
        k.Furthest = furthest;
        k.Place = furthestName;
        // Relics are stored as enum names for Restore to parse back; AddRange appends to whatever
        // k.Carried already holds.
        k.Carried.AddRange(carried.Select(c => (c.gem.ToString(), c.trigger.ToString(), c.cursed)));
    }

    internal static void Restore(KitData k)
    {
        crates = k.Crates;
        used = k.Used;
        fires = k.RelicFires;
        moons = k.Moons;
        topTier = k.TopTier;
        glass = k.Glass;
        furthest = k.Furthest;
        furthestName = k.Place;

        carried.Clear();
        foreach ((string gem, string trigger, bool cursed) in k.Carried)
        {
            // An entry whose gem or trigger name no longer parses is dropped.
            if (Enum.TryParse<RelicGem>(gem, out RelicGem g) && Enum.TryParse<RelicTrigger>(trigger, out RelicTrigger t))
            {
                carried.Add((g, t, cursed));
            }
        }
        dirty = true;
    }

    // The same gem bound again keeps one entry; a clean binding of a cursed gem lifts the curse.
    internal static void RelicBound(RelicGem gem, RelicTrigger trigger, bool cursed)
    {
        // Example with carried holding (G, T1, cursed): binding G to T2 clean matches through the
        // curse branch and becomes (G, T2, false). Binding G to T1 cursed while (G, T1, clean)
        // exists matches but changes nothing. Binding G to T2 cursed while (G, T1, clean) exists
        // finds no match and adds a second entry.
        int i = carried.FindIndex(r => r.gem == gem && (r.trigger == trigger || (r.cursed && !cursed)));
        if (i < 0)
        {
            carried.Add((gem, trigger, cursed));
        }
        else if (carried[i].cursed && !cursed)
        {
            carried[i] = (gem, trigger, false);
        }
        dirty = true;
    }

    internal static void Crate() { crates++; dirty = true; }
    internal static void ItemUsed() { used++; dirty = true; }
    internal static void RelicFired() { fires++; dirty = true; }

    internal static void MoonOver()
    {
        Character me = Character.localCharacter;
        // Only counted while the local character lives and no VoidRun is active.
        if (me == null || me.data.dead || VoidRun.Active)
        {
            return;
        }
        moons++;
        dirty = true;
    }

    private float publishedAt;

    private void Update()
    {
        // A failure here is logged each frame, but publishing below still runs.
        try  { Track(); }
        catch (Exception e) { Plugin.Log.LogWarning("Run report tracking failed: " + e.Message); }

        // Example: after a publish at 8.0 s, a change at 10.0 s waits until unscaled time passes
        // 11.0 s.
        if (dirty && Time.unscaledTime - publishedAt > 3f)
        {
            Publish();
        }
    }

    private static void Track()
    {
        if (!MapHandler.Exists)
        {
            return;
        }

        Character me = Character.localCharacter;
        // Keeps the highest petrifyAmount seen while alive.
        if (me != null && !me.data.dead && me.data.petrifyAmount > glass)
        {
            glass = me.data.petrifyAmount;
            dirty = true;
        }

        if (BloodMoon.Active && BloodMoon.Tier > topTier)
        {
            topTier = BloodMoon.Tier;
            dirty = true;
        }

        int seg = (int)MapHandler.CurrentSegmentNumber;
        if (seg > furthest)
        {
            furthest = seg;
            // The name uses the biome current at the moment the new maximum segment is first
            // reached.
            furthestName = PlaceName(seg, Singleton<MapHandler>.Instance.GetCurrentBiome());
            dirty = true;
        }
    }

    // The section the run was in when it ended - from the highest segment reached.
    private static string PlaceName(int seg, Biome.BiomeType biome) => (Segment)(byte)seg switch
    {
        Segment.Beach  => "the Shore",
        Segment.Caldera => "the Caldera",
        Segment.TheKiln => "the Kiln",
        Segment.Peak => "the Peak",
        Segment.TheVoid => "the Void",
        _ => $"the {biome}",
    };

    // Also called once the game is over - the custom properties ride on the room's own event,
    // and sent later those would land on the lobby instead.
    internal static void Publish()
    {
        // Cleared before the room check, so a change made outside a room is not sent until another
        // change marks it dirty again.
        dirty = false;
        if (instance != null)
        {
            instance.publishedAt = Time.unscaledTime;
        }

        if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
        {
            return;
        }

        try
        {
            // Replaces the previous value under the key with the whole current card.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new PhotonHashtable { [PropKey] = Mine().Encode() }, null, null);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't publish the run report: " + e.Message);
        }
    }

    /// <summary>
    /// Built from the live tallies plus level, curio, badges, tree levels and fusions held
    /// elsewhere.
    /// </summary>
    internal static Card Mine()
    {
        Card card = new Card
        {
            Level = Xp.Level,
            Crates = crates,
            Used = used,
            Fires = fires,
            Moons = moons,
            TopTier = topTier,
            Glass = glass,
            Furthest = furthest,
            Place = furthestName,
            Curio = CurioRelics.Mine,
        };
        card.Relics.AddRange(carried);
        card.Badges.AddRange(Badges.Owned);

        foreach (TreeDef t in Trees.All.Values)
        {
            int lv = RunState.Level(t.Id);
            if (lv > 0)
            {
                // The item name comes from the tree's entry at that level on the chosen branch.
                card.Items.Add((t.At(lv, RunState.Branch(t.Id)).Name, lv));
            }
        }
        // Keeps the five highest-level items; the sort is stable, so ties keep Trees.All order.
        card.Items = card.Items.OrderByDescending(i => i.level).Take(5).ToList();

        foreach (string id in RunState.Fused)
        {
            // A fusion id with no matching recipe is shown by its raw id.
            card.Fusions.Add(Fusion.Recipes.FirstOrDefault(r => r.Id == id)?.Name ?? id);
        }
        return card;
    }

    internal static Card Of(Player p)
    {
        if (p == null || p.IsLocal)
        {
            return Mine();
        }
        // Null when a remote player has no published card or the value is not a string.
        return p.CustomProperties.TryGetValue(PropKey, out object v) && v is string s ? Card.Decode(s) : null;
    }

    internal class Card
    {
        public int Level;
        public int Crates, Used, Fires, Moons, TopTier, Glass;
        public int Furthest = -1;
        public string Place = "";
        public Curio Curio;
        public List<(RelicGem gem, RelicTrigger trigger, bool cursed)> Relics = new List<(RelicGem, RelicTrigger, bool)>();
        public List<BadgeId> Badges = new List<BadgeId>();
        public List<(string name, int level)> Items = new List<(string, int)>();
        public List<string> Fusions = new List<string>();

        /// <summary>
        /// Produces text such as "lv=3|cr=2|...|rel=G:T:c,G2:T2|bdg=...|it=Name:4|fz=..."; only
        /// free text goes through Clean, enum names are written as they are.
        /// </summary>
        public string Encode() => string.Join("|",
            $"lv={Level}", $"cr={Crates}", $"use={Used}", $"fire={Fires}", $"moon={Moons}",
            $"mt={TopTier}", $"gl={Glass}", $"far={Furthest}", $"place={Clean(Place)}", $"cur={(int)Curio}",
            "rel=" + string.Join(",", Relics.Select(r => $"{r.gem}:{r.trigger}" + (r.cursed ? ":c" : ""))),
            "bdg=" + string.Join(",", Badges),
            "it=" + string.Join(",", Items.Select(i => $"{Clean(i.name)}:{i.level}")),
            "fz=" + string.Join(",", Fusions.Select(Clean)));

        /// <summary>
        /// Strips the four separators so a name cannot break decoding; for example "A:B" becomes
        /// "AB".
        /// </summary>
        private static string Clean(string s) => s.Replace("|", "").Replace(",", "").Replace(":", "").Replace("=", "");

        public static Card Decode(string s)
        {
            Card c = new Card();
            foreach (string part in s.Split('|'))
            {
                int eq = part.IndexOf('=');
                // Parts without '=' are skipped, and unknown keys fall through the switch.
                if (eq < 0) continue;
                string k = part.Substring(0, eq), v = part.Substring(eq + 1);
                string[] list = v.Split(',', StringSplitOptions.RemoveEmptyEntries);
                // Parsed for every part; a failed parse leaves 0, and list keys ignore it.
                int.TryParse(v, out int n);
                switch (k)
                {
                    case "lv": c.Level = n; break;
                    case "cr": c.Crates = n; break;
                    case "use": c.Used = n; break;
                    case "fire": c.Fires = n; break;
                    case "moon": c.Moons = n; break;
                    case "mt": c.TopTier = n; break;
                    case "gl": c.Glass = n; break;
                    case "far": c.Furthest = n; break;
                    case "place": c.Place = v; break;
                    case "cur": c.Curio = (Curio)n; break;
                    case "rel":
                        foreach (string r in list)
                        {
                            string[] pair = r.Split(':');
                            if (pair.Length >= 2 && Enum.TryParse<RelicGem>(pair[0], out RelicGem gem)
                                && Enum.TryParse<RelicTrigger>(pair[1], out RelicTrigger trig))
                            {
                                // The cursed flag is set only when a third field is exactly "c".
                                c.Relics.Add((gem, trig, pair.Length >= 3 && pair[2] == "c"));
                            }
                        }
                        break;
                    case "bdg":
                        foreach (string b in list)
                        {
                            if (Enum.TryParse<BadgeId>(b, out BadgeId id))
                            {
                                c.Badges.Add(id);
                            }
                        }
                        break;
                    case "it":
                        foreach (string i in list)
                        {
                            string[] pair = i.Split(':');
                            // An item needs exactly a name and a numeric level, otherwise it is
                            // skipped.
                            if (pair.Length == 2 && int.TryParse(pair[1], out int lv))
                            {
                                c.Items.Add((pair[0], lv));
                            }
                        }
                        break;
                    // Fusion names are taken as is, since Encode already cleaned them.
                    case "fz": c.Fusions.AddRange(list); break;
                }
            }
            return c;
        }
    }
}

[HarmonyPatch]
internal static class RunReportPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EndScreen), "Start")]
    private static void EndScreenStart(EndScreen __instance)
    {
        // Publishing first puts the final card on the room's results event; any failure is logged
        // so the end screen still starts.
        try
        {
            RunReport.Publish();
            __instance.gameObject.AddComponent<RunReportPage>();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Run report page failed: " + e.Message);
        }
    }
}
