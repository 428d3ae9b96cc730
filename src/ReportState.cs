/*
 * Builds a plain-text bug report out of the local game, network and mod state, laid out as titled
 * sections of indented lines. Describe owns one StringBuilder. The local Sec helper writes a
 * section header and then runs a lambda that appends its lines through L, so each section's lines
 * land right under its header. If a section throws, it keeps its header and any lines it wrote
 * before the throw, gets a note with the exception message, and the later sections still run. Slot
 * turns one inventory slot into a short label for the Pockets section.
 */
using System;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakRoguelike;

// What the player was doing when something went wrong, written down in words for the bug report.
internal static class ReportState
{
    /// <summary>
    /// Sections appear in the order of the Sec calls below, and the returned string is the whole
    /// report. `why` is inserted into the second line exactly as given.
    /// </summary>
    internal static string Describe(string why)
    {
        var sb = new StringBuilder();
        sb.Append("Rogue Climb bug report\nWhy: " + why + "\n");

        void Sec(string title, Action write)
        {
            sb.Append("\n== " + title + " ==\n");
            // Catching here means a value that can't be read, such as an absent manager, only cuts
            // short its own section and never loses the rest of the report.
            try { write(); }
            catch (Exception e) { sb.Append("  (couldn't read: " + e.Message + ")\n"); }
        }

        void L(string s) => sb.Append("  " + s + "\n");

        Sec("Build", () =>
        {
            L("Mod: " + DevPanel.Build);
            L("PEAK: " + Application.version);
            L("Local time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            L("Scene: " + SceneManager.GetActiveScene().name);

            // Room figures are only read while in a room; outside one a single line says so.
            if (PhotonNetwork.InRoom)
                L($"Lobby: {PhotonNetwork.CurrentRoom.PlayerCount} players, " +
                  $"{(PhotonNetwork.IsMasterClient ? "I am host" : "I am a guest")}, " +
                  $"ping {PhotonNetwork.GetPing()} ms, network time {PhotonNetwork.Time:0.0}");
            else
                L("Not in a lobby");
        });

        Sec("World", () =>
        {
            // Returning early skips every World line on screens where no map exists.
            if (!MapHandler.Exists) { L("No map (menu or airport)"); return; }
            L($"Section: {MapHandler.CurrentSegmentNumber}, biome {MapHandler.Instance!.GetCurrentBiome()}");

            var dan = DayNightManager.instance;
            if (dan != null)
                L($"Day {dan.dayCount} {dan.TimeOfDayString()} (" +
                  $"{(dan.isDay > 0.5f ? "day" : "night")})");

            // The pattern match only takes the colour branch when Suns.Current is non-null.
            L("Sun: " + (Suns.Current is { } c ? Suns.ColorName(c) : "normal"));
            L(BloodMoon.Active
                ? $"Blood moon: tier {BloodMoon.Tier} " +
                  $"{(BloodMoon.Relay ? $"relay ({BloodMoon.RelaySlot:0}s each)" : "stacked")}, " +
                  $"{BloodMoon.Elapsed:0}s in, order {BloodMoon.OrderLabel}"
                : "Blood moon: none");
            L(BloodMoon.MoonFacts);
            L($"Squad relics: {RunState.SquadRelics()}");
        });

        Sec("Me", () =>
        {
            var c = Character.localCharacter;
            if (c == null) { L("No character"); return; }
            var d = c.data;
            L($"Scout: {c.characterName} at {c.Center} (height {c.Center.y:0.0})");
            L($"Dead {d.dead}, passed out {d.fullyPassedOut}, grounded {d.isGrounded}, " +
              $"climbing {d.isClimbing}, rope {d.isRopeClimbing}, vine {d.isVineClimbing}, " +
              $"since grounded {d.sinceGrounded:0.00}s");
            L($"Stamina {d.currentStamina:0.00} + extra {d.extraStamina:0.00}, safe ground {Sanctuary.LocalSafe}");

            var s = c.refs.afflictions.currentStatuses;
            var parts = new System.Collections.Generic.List<string>();
            // Statuses are indexed by position, and each index is cast to STATUSTYPE to get its
            // name. Values at or below 0.001 are dropped, so [0, 0.25, 0.0005] yields one entry,
            // for index 1, at 0.250.
            for (var i = 0; i < s.Length; i++)
                if (s[i] > 0.001f) parts.Add($"{(CharacterAfflictions.STATUSTYPE)i} {s[i]:0.000}");
            L("Statuses: " + (parts.Count > 0 ? string.Join(", ", parts) : "none"));
            L("XP: " + Xp.Summary);
        });

        Sec("Kit", () =>
        {
            L(Kit.Facts);
            L($"Pockets: {Storage.Pockets} (campfire saves {(ModConfig.CampfireKits.Value ? "on" : "off")})");
        });

        Sec("Pockets", () =>
        {
            var p = Player.localPlayer;
            if (p == null) { L("No player"); return; }
            for (var i = 0; i < p.itemSlots.Length; i++)
                L($"[{i}] {Slot(p.itemSlots[i])}");
            // The hand slot is tempFullSlot, listed after the numbered slots.
            L("[hand] " + Slot(p.tempFullSlot));
            L("[back] " + (p.backpackSlot == null || p.backpackSlot.IsEmpty() ? "empty"
                : p.backpackSlot.GetPrefabName()));
        });

        Sec("Trees and relics", () =>
        {
            foreach (var t in Trees.All.Values)
            {
                var level = RunState.Level(t.Id);
                var branch = RunState.Branch(t.Id);
                // Only trees with a level above 0 are listed, and the path suffix is added only
                // when the branch is above 0.
                if (level > 0)
                    L($"{t.Name}: level {level}{(branch > 0 ? $" path {branch}" : "")} ({t.At(level, branch).Name})");
            }
            if (RunState.Fused.Count > 0) L("Fused: " + string.Join(", ", RunState.Fused));
            // A Stacks value of 0 prints no suffix, while 2 prints " x3", so the shown count
            // includes the first copy.
            foreach (var (gem, _) in RunState.Relics)
                L($"Relic {gem}: {string.Join(" + ", RunState.Variants(gem).Select(RelicTriggerNames.Label))}" +
                  $"{(RunState.IsCursed(gem) ? " (cursed)" : "")}" +
                  $"{(RunState.IsComplete(gem) ? " (complete)" : "")}" +
                  $"{(RunState.Stacks(gem) > 0 ? $" x{RunState.Stacks(gem) + 1}" : "")}");
            // This line only appears when the relic loop above printed nothing.
            if (RunState.Relics.Count == 0) L("No relics");
            if (RunState.Unread > 0) L($"Unread amulets: {RunState.Unread}");
        });

        Sec("Players", () =>
        {
            if (!PhotonNetwork.InRoom) { L("Solo"); return; }
            var me = Character.localCharacter;
            // Sorting by ActorNumber keeps the player order the same from one report to the next.
            foreach (var p in PhotonNetwork.CurrentRoom.Players.Values.OrderBy(x => x.ActorNumber))
            {
                // The mod build is taken from the player's custom properties only when that entry
                // is a string; otherwise the player reads as "no mod".
                var build = p.CustomProperties.TryGetValue("prl.build", out var b) && b is string ? (string)b : "no mod";
                // A scout is matched to its player by the owner actor number, skipping bots and
                // characters without a view.
                var chr = Character.AllCharacters.FirstOrDefault(x =>
                    x != null && !x.isBot && x.photonView != null && x.photonView.OwnerActorNr == p.ActorNumber);
                // Distance is shown only for other players, and only when a local character exists
                // to measure from.
                var pos = chr == null ? "no scout" :
                    $"at {chr.Center}{(me != null && !p.IsLocal ? $", {Vector3.Distance(me.Center, chr.Center):0}u from me" : "")}" +
                    $"{(chr.data.dead ? ", dead" : "")}";
                // A "*" marks a relic that is cursed.
                var relics = string.Join(" ", RunState.RelicsOf(p).Select(r => $"{r.Gem}{(r.Cursed ? "*" : "")}"));
                var curio = CurioRelics.Of(p);
                L($"{p.NickName} (#{p.ActorNumber}{(p.IsMasterClient ? ", host" : "")}): {build}; {pos}" +
                  $"{(relics.Length > 0 ? "; relics " + relics : "")}" +
                  $"; starting relic {(curio == Curio.None ? "none" : CurioRelics.Name(curio))}");
            }
        });

        Sec("Threats", () =>
        {
            var me = Character.localCharacter;
            foreach (var s in UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None))
            {
                var ch = s.GetComponent<Character>();
                // Without a Character component, the Scoutmaster's transform position is used
                // instead.
                var at = ch != null ? ch.Center : s.transform.position;
                var target = s.currentTarget;
                L($"Scoutmaster at {at}{(me != null ? $" ({Vector3.Distance(me.Center, at):0}u from me)" : "")}, " +
                  $"target {(target != null ? target.characterName : "none")}, " +
                  $"throwing {s.isThrowing}, holding {(ch != null && ch.data.grabbedPlayer != null ? ch.data.grabbedPlayer.characterName : "no one")}");
            }
            L($"Zombies: {UnityEngine.Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None).Length}");
            foreach (var t in UnityEngine.Object.FindObjectsByType<Tornado>(FindObjectsSortMode.None))
                L($"Tornado at {t.transform.position}");
        });

        return sb.ToString();
    }

    /// <summary>
    /// Null and empty slots both read as "empty". The display name is used when a prefab reference
    /// exists, with the prefab name string as the fallback. A level is appended only when it is
    /// above 0.
    /// </summary>
    private static string Slot(ItemSlot? slot)
    {
        if (slot is null || slot.IsEmpty()) return "empty";
        var name = slot.prefab != null ? Items.DisplayName(slot.prefab) : slot.GetPrefabName();
        var level = ItemLevels.LevelOf(slot);
        return level > 0 ? $"{name} (level {level})" : name;
    }
}
