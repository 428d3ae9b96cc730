/*
 * Serializes one player's kit into a versioned text block and reads it back. Encode writes a
 * header line and then one key=value line per group of fields, where each value packs its fields
 * with ';', ',', ':' or '|' and every free-text field goes through Esc first. TryDecode checks the
 * header and major version, then hands each line to Read, which parses by key; a line that throws
 * is listed in Skipped and the other lines still apply. RunOf and ActorsOf scan raw text for a
 * single line without a full decode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PeakRoguelike
{
    // What a player carries off the campfire, read back later in the same run.
    internal sealed class KitData
    {
        // --- wire format ------------------------------------------------------------------

        internal const string Magic = "RCKIT";
        /// <summary>
        /// TryDecode requires the header's major number to equal this; any minor number is accepted
        /// and stored in FormatMinor.
        /// </summary>
        internal const int Major = 1;
        internal const int Minor = 0;

        /// <summary>
        /// Encode writes these two, and TryDecode overwrites them with the header it read, so a
        /// decoded kit re-encodes with its original minor number.
        /// </summary>
        public int FormatMajor = 1;
        public int FormatMinor = Minor;
        public long Written;

        public string Run = "";
        public string Who = "";                // CharacterData.characterName

        public List<int> Actors = new List<int>();
        public List<(string cls, int lv, int progress)> Levels = new List<(string, int, int)>();

        /// <summary>
        /// A letter of 0 is written as '-' and decoded as '-', so it does not come back as 0;
        /// Summary counts every relic whose letter is not 'x'.
        /// </summary>
        public List<(string cls, string give, char letter)> Relics = new List<(string, string, char)>();

        public List<(string cls, int count)> Stacks = new List<(string, int)>();
        public List<(string id, int count)> Crafts = new List<(string, int)>();

        public List<string> Fused = new List<string>();

        public bool UsedSkull, UsedDagger;
        public int Backpacks, Fannypacks;
        public List<string> DeclinedPacks = new List<string>();   // packs the peer said no to, for the landing screen

        public float Clock = -1f;
        public int Biome = -1;

        public float Xp, Best, Landed;
        public float CrateXp, ItemXp;
        public int Merges, Claimed;
        public bool Late, LateChecked;
        public List<(float x, float z, float xp)> Landings = new List<(float, float, float)>();

        public string Curio = "None";
        public bool SawShore, WakeNoticed;
        public int DeclinedAt = -1;

        public List<string> Badges = new List<string>();

        // --- blessing shrine ---

        public List<int> Statues = new List<int>();
        public List<int> Revived = new List<int>();

        public List<int> Fires = new List<int>();
        public int LuckyFrom = -1;

        public bool DarkTaken;

        public int RunSalt;

        // Their run report: their own crate count, and where they stood.
        public int Crates, Used, RelicFires;
        public int Moons;
        public int TopTier, Glass;
        public int Furthest = -1;
        public string Place = "";
        public List<(string name, string nodeId, bool spent)> Carried = new List<(string, string, bool)>();
        public List<string> AmuletsOpened = new List<string>();

        public List<(string cls, string envName, string note)> Saved = new List<(string, string, string)>();

        // anything this build could not read — reported, never applied:
        public List<string> Skipped = new List<string>();

        /// <summary>
        /// Only trees with a level above 0 are counted, and XP is rounded to a whole number by the
        /// "0" format, e.g. 12.6 shows as 13.
        /// </summary>
        public string Summary =>
            $"{Levels.Count(l => l.lv > 0)} tree(s), {Relics.Count(r => r.letter != 'x')} relic(s), " +
            $"{Backpacks} backpack(s) + {Fannypacks} fanny pack(s), " +
            $"XP {Xp:0} ({Claimed} picked), starting relic {Curio}, {Badges.Count} badge(s), {Saved.Count} saved pick(s)";

        // --- encoding ---------------------------------------------------------------------

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static string F(float v) => v.ToString("R", Inv);          // round-trips a float exactly
        private static float PF(string s) => float.Parse(s, NumberStyles.Float, Inv);
        private static int PI(string s) => int.Parse(s, NumberStyles.Integer, Inv);
        private static string B(bool v) => v ? "1" : "0";
        private static bool PB(string s) => s == "1";

        // Every variable-width field goes through this, so no text in the data can be mistaken
        // for a separator.
        internal static string Esc(string s)
        {
            // Works on UTF-8 bytes: ASCII letters, digits, space, '_', '.' and '-' pass through
            // and every other byte becomes '%' plus two upper-case hex digits, e.g. "a,b" becomes
            // "a%2Cb" and "é" becomes "%C3%A9"; null encodes as an empty string.
            var sb = new StringBuilder((s ?? "").Length);
            foreach (var b in Encoding.UTF8.GetBytes(s ?? ""))
            {
                char c = (char)b;
                // The b < 128 test limits IsLetterOrDigit to ASCII, so each byte of a multi-byte
                // character is escaped on its own.
                bool bare = b < 128 && (char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '.' || c == '-');
                if (bare) sb.Append(c);
                else sb.Append('%').Append(b.ToString("X2", Inv));
            }
            return sb.ToString();
        }

        internal static string Unesc(string s)
        {
            // Text with no '%' is returned as is, which covers every field Esc left unchanged.
            if (s.IndexOf('%') < 0) return s;
            var bytes = new List<byte>(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A '%' counts as an escape only when two hex digits follow it; otherwise it and
                // every other character are copied as their UTF-8 bytes, so "50%" decodes to
                // "50%", and bytes from consecutive escapes rejoin into one character.
                if (s[i] == '%' && i + 2 < s.Length &&
                    byte.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, Inv, out var b))
                { bytes.Add(b); i += 2; }
                else bytes.AddRange(Encoding.UTF8.GetBytes(s[i].ToString()));
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Empty pieces are dropped, so an empty value gives an empty list and a trailing separator
        /// adds nothing.
        /// </summary>
        private static string[] Split(string s, char c)
            => s.Split(new[] { c }, StringSplitOptions.RemoveEmptyEntries);

        private static string Ints(IEnumerable<int> list) => string.Join(",", list.Select(i => i.ToString(Inv)));
        private static List<int> ParseInts(string s) => Split(s, ',').Select(PI).ToList();

        public string Encode()
        {
            var sb = new StringBuilder();
            // Every key is written on every encode, even when its list is empty, so an empty group
            // comes out as e.g. "fz=".
            void Line(string key, string value) => sb.Append(key).Append('=').Append(value).Append('\n');

            sb.Append(Magic).Append(' ').Append(FormatMajor.ToString(Inv)).Append(' ').Append(FormatMinor.ToString(Inv)).Append('\n');
            Line("run", Esc(Run));
            Line("who", Esc(Who));
            Line("at", Written.ToString(Inv));
            Line("act", Ints(Actors));
            Line("lv", string.Join(";", Levels.Select(l => Esc(l.cls) + ":" + l.lv.ToString(Inv) + ":" + l.progress.ToString(Inv))));
            Line("rel", string.Join(";", Relics.Select(r => $"{Esc(r.cls)}:{Esc(r.give)}:{(r.letter == 0 ? '-' : r.letter)}")));
            Line("stk", string.Join(";", Stacks.Select(s => Esc(s.cls) + ":" + s.count.ToString(Inv))));
            Line("cr", string.Join(";", Crafts.Select(c => Esc(c.id) + ":" + c.count.ToString(Inv))));
            Line("fz", string.Join(",", Fused.Select(Esc)));
            Line("rite", (UsedSkull ? "s" : "") + (UsedDagger ? "d" : ""));
            Line("pk", Backpacks.ToString(Inv) + ":" + Fannypacks.ToString(Inv));
            Line("pkd", string.Join(",", DeclinedPacks.Select(Esc)));
            // Read takes these ten fields by position 0 to 9, so the order here must match it.
            Line("xp", string.Join(";", F(Xp), Claimed.ToString(Inv), Biome.ToString(Inv), F(Best), F(CrateXp), F(ItemXp), Merges.ToString(Inv), F(Clock), B(Late), B(LateChecked)));
            // Landed always comes first and the ';' is always written, so "land=3;" decodes to
            // Landed 3 and no landings.
            Line("land", F(Landed) + ";" + string.Join(",", Landings.Select(p => F(p.x) + ":" + F(p.z) + ":" + F(p.xp))));
            Line("cur", string.Join(";", Esc(Curio), B(SawShore), B(WakeNoticed), DeclinedAt.ToString(Inv)));
            Line("bdg", string.Join(",", Badges.Select(Esc)));
            Line("bl", string.Join(";", Ints(Statues), Ints(Revived), Ints(Fires), LuckyFrom.ToString(Inv), B(DarkTaken), RunSalt.ToString(Inv)));
            // Nine ';' fields; the ninth packs carried items as name:nodeId:flag, with 'c' for
            // spent and '-' otherwise, joined by ','.
            Line("rr", string.Join(";", Crates.ToString(Inv), Used.ToString(Inv), RelicFires.ToString(Inv), Moons.ToString(Inv), TopTier.ToString(Inv), Glass.ToString(Inv), Furthest.ToString(Inv), Esc(Place), string.Join(",", Carried.Select(c => Esc(c.name) + ":" + Esc(c.nodeId) + ":" + (c.spent ? "c" : "-")))));
            Line("apo", string.Join(",", AmuletsOpened.Select(Esc)));
            // Saved picks use '|' between entries and ',' inside them; Esc escapes both in the
            // text, so neither can appear raw in a field.
            Line("sp", string.Join("|", Saved.Select(s => Esc(s.cls) + "," + Esc(s.envName) + "," + Esc(s.note))));
            return sb.ToString();
        }

        // --- decoding ---------------------------------------------------------------------

        public static bool TryDecode(string raw, out KitData kit, out string why)
        {
            kit = new KitData(); why = "";
            if (string.IsNullOrEmpty(raw)) { why = "empty"; return false; }
            var lines = raw.Replace("\r", "").Split('\n');
            var head = lines[0].Split(' ');
            // Only this kit's magic word is accepted, so a campfire save's header is rejected
            // here.
            if (head.Length < 3 || head[0] != Magic) { why = "not a kit"; return false; }
            if (!int.TryParse(head[1], NumberStyles.Integer, Inv, out var major) ||
                !int.TryParse(head[2], NumberStyles.Integer, Inv, out var minor)) { why = "unreadable version"; return false; }
            if (major != Major) { why = $"kit format {major}.{minor} is not one this build knows ({Major}.x)"; return false; }
            kit.FormatMajor = major; kit.FormatMinor = minor;

            for (int n = 1; n < lines.Length; n++)
            {
                var line = lines[n];
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;                       // file tails, blank lines
                string key = line.Substring(0, eq), v = line.Substring(eq + 1);
                // A line whose value throws is recorded as its key plus the exception type, e.g.
                // "pk=x:1" gives "pk (FormatException)", and decoding continues with the next
                // line.
                try { kit.Read(key, v); }
                catch (Exception e) { kit.Skipped.Add(key + $" ({e.GetType().Name})"); }
            }
            // The run id is the only field a kit must have; every other field keeps its default
            // when its line is absent.
            if (kit.Run.Length == 0) { why = "no run id"; return false; }
            return true;
        }

        private void Read(string key, string v)
        {
            // Keys not listed here match no case and are ignored without an entry in Skipped.
            switch (key)
            {
                case "run": Run = Unesc(v); break;
                case "who": Who = Unesc(v); break;
                case "at": Written = long.Parse(v, NumberStyles.Integer, Inv); break;
                case "act": Actors = ParseInts(v); break;
                case "lv":
                    // The list groups build the whole new list before assigning it, so a bad entry
                    // throws and leaves the previous list in place.
                    Levels = Split(v, ';').Select(p => p.Split(':')).Select(b => (Unesc(b[0]), PI(b[1]), PI(b[2]))).ToList();
                    break;
                case "rel":
                    Relics = Split(v, ';').Select(p => p.Split(':'))
                        .Select(b => (Unesc(b[0]), Unesc(b[1]), b.Length > 2 && b[2].Length == 1 ? b[2][0] : '-')).ToList();
                    break;
                case "stk": Stacks = Split(v, ';').Select(p => p.Split(':')).Select(b => (Unesc(b[0]), PI(b[1]))).ToList(); break;
                case "cr": Crafts = Split(v, ';').Select(p => p.Split(':')).Select(b => (Unesc(b[0]), PI(b[1]))).ToList(); break;
                case "fz": Fused = Split(v, ',').Select(Unesc).ToList(); break;
                case "rite": UsedSkull = v.Contains("s"); UsedDagger = v.Contains("d"); break;
                case "pk": var pp = v.Split(':'); Backpacks = PI(pp[0]); Fannypacks = PI(pp[1]); break;
                case "pkd": DeclinedPacks = Split(v, ',').Select(Unesc).ToList(); break;
                case "xp":
                    // The scalar groups assign field by field from left to right, so fields before
                    // a missing or bad position are already set when the exception reaches
                    // TryDecode.
                    var x = v.Split(';');
                    Xp = PF(x[0]); Claimed = PI(x[1]); Biome = PI(x[2]); Best = PF(x[3]);
                    CrateXp = PF(x[4]); ItemXp = PF(x[5]); Merges = PI(x[6]); Clock = PF(x[7]);
                    Late = PB(x[8]); LateChecked = PB(x[9]);
                    break;
                case "land":
                    var e = v.IndexOf(';');
                    // Without a ';' the whole value is Landed and the landing list is emptied.
                    Landed = PF(e < 0 ? v : v.Substring(0, e));
                    Landings = e < 0 ? new List<(float, float, float)>() :
                        Split(v.Substring(e + 1), ',').Select(p => p.Split(':'))
                        .Select(b => (PF(b[0]), PF(b[1]), PF(b[2]))).ToList();
                    break;
                case "cur":
                    var c = v.Split(';');
                    Curio = Unesc(c[0]); SawShore = PB(c[1]); WakeNoticed = PB(c[2]); DeclinedAt = PI(c[3]);
                    break;
                case "bdg": Badges = Split(v, ',').Select(Unesc).ToList(); break;
                case "bl":
                    var b = v.Split(';');
                    Statues = ParseInts(b[0]); Revived = ParseInts(b[1]); Fires = ParseInts(b[2]);
                    LuckyFrom = PI(b[3]); DarkTaken = PB(b[4]); RunSalt = PI(b[5]);
                    break;
                case "rr":
                    var r = v.Split(';');
                    Crates = PI(r[0]); Used = PI(r[1]); RelicFires = PI(r[2]); Moons = PI(r[3]);
                    TopTier = PI(r[4]); Glass = PI(r[5]); Furthest = PI(r[6]); Place = Unesc(r[7]);
                    // An eight-field value is accepted with Carried left empty; a carried entry
                    // counts as spent only when its third part is exactly "c".
                    Carried = r.Length > 8
                        ? Split(r[8], ',').Select(p => p.Split(':'))
                            .Select(x => (Unesc(x[0]), Unesc(x[1]), x.Length > 2 && x[2] == "c")).ToList()
                        : new List<(string, string, bool)>();
                    break;
                case "apo": AmuletsOpened = Split(v, ',').Select(Unesc).ToList(); break;
                case "sp":
                    Saved = Split(v, '|').Select(p => p.Split(','))
                        .Select(b => (Unesc(b[0]), b.Length > 1 ? Unesc(b[1]) : "", b.Length > 2 ? Unesc(b[2]) : "")).ToList();
                    break;
            }
        }

        // A quick look at the run id, without decoding the whole kit.
        public static string RunOf(string raw)
        {
            // Returns null for empty text, for text not starting with the kit magic word, or when
            // no run= line exists; the version is not checked.
            if (string.IsNullOrEmpty(raw)) return null;
            if (!raw.StartsWith(Magic)) return null;
            foreach (var l in raw.Replace("\r", "").Split('\n'))
                if (l.StartsWith("run=")) return Unesc(l.Substring(4));
            return null;
        }

        // The actor numbers recorded in the kit; empty when there are none or they cannot be read.
        public static List<int> ActorsOf(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return new List<int>();
            if (!raw.StartsWith(Magic)) return new List<int>();
            foreach (var l in raw.Replace("\r", "").Split('\n'))
                if (l.StartsWith("act=")) { try { return ParseInts(l.Substring(4)); } catch { return new List<int>(); } }
            return new List<int>();
        }
    }
}
