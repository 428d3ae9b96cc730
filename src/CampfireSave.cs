/*
 * Turns a campfire save into text and back: a header of magic word and version, then one key=value
 * line each for the run id, the write time, every kit pair and every opened prop. Free text passes
 * through KitData.Esc and KitData.Unesc, so separators inside it cannot split a line. Decoding
 * fails only on a foreign header, another major version or an empty run id, and a single line that
 * fails to parse is dropped while the rest still load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PeakRoguelike
{
    // Where a run left off, saved at the fire and read back by whoever lights it again.
    internal sealed class CampfireSave
    {
        internal const string Magic = "RCSAVE";
        internal const int Major = 1, Minor = 0;

        public string Run = "";
        public long Written;

        // Per-peer kit choices, keyed by CharacterData.characterName.
        public Dictionary<string, string> Kits = new Dictionary<string, string>();

        // Props peers opened: the scene, a one-character id, and who looted it.
        public List<(string scene, char id, string lootedId)> Props = new List<(string, char, string)>();

        public string Encode()
        {
            var sb = new StringBuilder();
            // The header is three space-separated words, e.g. "RCSAVE 1 0"; TryDecode needs all
            // three but parses only the second.
            sb.Append(Magic).Append(' ').Append(Major).Append(' ').Append(Minor).Append('\n');
            sb.Append("run=").Append(KitData.Esc(Run)).Append('\n');
            sb.Append("at=").Append(Written.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var kv in Kits)
                sb.Append("kit=").Append(KitData.Esc(kv.Key)).Append(',').Append(KitData.Esc(kv.Value)).Append('\n');
            // The id goes out as a single raw character; TryDecode accepts an entry only when it
            // splits into exactly three parts with a one-character middle.
            foreach (var (scene, id, lootedId) in Props)
                sb.Append("prop=").Append(KitData.Esc(scene)).Append(',').Append(id).Append(',').Append(KitData.Esc(lootedId)).Append('\n');
            return sb.ToString();
        }

        public static bool TryDecode(string raw, out CampfireSave save, out string why)
        {
            save = new CampfireSave(); why = "";
            if (string.IsNullOrEmpty(raw)) { why = "empty"; return false; }
            var lines = raw.Replace("\r", "").Split('\n');
            var head = lines[0].Split(' ');
            if (head.Length < 3 || head[0] != Magic) { why = "not a campfire save"; return false; }
            if (!int.TryParse(head[1], out var major)) { why = "unreadable version"; return false; }
            // Minor is never compared, so a save with any minor number loads here.
            if (major != Major) { why = $"save format {major} is not one this build knows ({Major}.x)"; return false; }
            for (int n = 1; n < lines.Length; n++)
            {
                var line = lines[n];
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;                       // file tails, blank lines
                string key = line.Substring(0, eq), v = line.Substring(eq + 1);
                try
                {
                    switch (key)
                    {
                        case "run": save.Run = KitData.Unesc(v); break;
                        // A non-numeric value throws into the catch below and leaves Written at 0.
                        case "at": save.Written = long.Parse(v, CultureInfo.InvariantCulture); break;
                        case "kit":
                            var ka = v.Split(',');
                            // Duplicate names overwrite each other, so the last kit line for a
                            // name wins; entries with more or fewer than two parts are ignored.
                            if (ka.Length == 2) save.Kits[KitData.Unesc(ka[0])] = KitData.Unesc(ka[1]);
                            break;
                        case "prop":
                            var p = v.Split(',');
                            if (p.Length == 3 && p[1].Length == 1) save.Props.Add((KitData.Unesc(p[0]), p[1][0], KitData.Unesc(p[2])));
                            break;
                    }
                }
                catch { /* one damaged line never poisons the rest */ }
            }
            if (save.Run.Length == 0) { why = "no run id"; return false; }
            return true;
        }
    }
}
