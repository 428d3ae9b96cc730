using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PeakRoguelike
{
    /// <summary>
    /// Translates the mod's own text at the point it is drawn, so everything it writes in English
    /// reads in whichever language the game is set to.
    ///
    /// A line comes back as its translation when one exists: the mod's own table first, then the
    /// game's wording for the same English. Lines that are not in either are matched against
    /// patterns, English lines with holes such as {0} or {1#}; a hole marked # is copied as it
    /// stands, any other hole is translated in turn.
    /// </summary>
    internal static class Loc
    {
        /// <summary>An English line with holes, and its translation.</summary>
        private sealed class Template
        {
            public Regex Pattern;
            public int Score;
            public int Lines;      // how many line breaks the English line holds
            public bool Glue;      // the line is too short to make sense alone
            public string Anchor = "";
            public string Text = "";
            public bool[] Numbers = Array.Empty<bool>();  // whether each hole is printed, not translated
        }

        private sealed class Table
        {
            public readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<Template> Templates = new List<Template>();
        }

        private const int CacheLimit = 4096;

        private static readonly Dictionary<LocalizedText.Language, Table> tables = new Dictionary<LocalizedText.Language, Table>();
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> pieces = new Dictionary<string, string>();
        private static LocalizedText.Language cached = LocalizedText.Language.English;
        private static readonly Regex Hole = new Regex(@"\{(\d+)(#?)\}", RegexOptions.Compiled);
        private static readonly Regex Holes = new Regex(@"\{\d+#?\}", RegexOptions.Compiled);
        // The markup before and after a line's text, and the text between.
        private static readonly Regex Edges = new Regex(@"^(\s*(?:<[^>]+>\s*)*)(.*?)((?:\s*<[^>]+>)*\s*)$",
            RegexOptions.Compiled | RegexOptions.Singleline);

        // The game's own text table, inverted: English text to the key it is filed under.
        private static Dictionary<string, string> gameEnglish;

        public static LocalizedText.Language Language => LocalizedText.CURRENT_LANGUAGE;
        public static bool English => Language == LocalizedText.Language.English;

        public static string T(string text)
        {
            // Null comes back as an empty string, and English text is never looked up.
            if (string.IsNullOrEmpty(text) || English) return text ?? "";

            var lang = Language;
            // Both caches hold text in the previous language, so a change of language empties
            // them.
            if (lang != cached) { cache.Clear(); pieces.Clear(); cached = lang; }
            if (cache.TryGetValue(text, out var hit)) return hit;

            string translated;
            try
            {
                Table table = TableFor(lang);
                if (TryLine(table, text, 0, out var whole)) translated = whole;
                else if (text.IndexOf('\n') >= 0)
                    // A card description can be several lines: each line is translated on its own.
                    translated = string.Join("\n", text.Split('\n').Select(l => TryLine(table, l, 0, out var piece) ? piece : l));
                else translated = text;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Translating '{text}' failed: {ex.Message}");
                translated = text;
            }
            // Once past the limit the whole cache is dropped; a line is then translated again on
            // its next use.
            if (cache.Count > CacheLimit) cache.Clear();
            return cache[text] = translated;
        }

        /// <summary>One whole line: its own translation, the game's, or one patched from the mod's.</summary>
        private static bool TryLine(Table table, string line, int depth, out string result)
        {
            // A miss is remembered as null, so a line that failed once is not tried against the
            // patterns again until the cache is emptied.
            if (pieces.TryGetValue(line, out var remembered)) { result = remembered ?? line; return remembered != null; }

            bool ok = TryLineUncached(table, line, depth, out result);
            if (pieces.Count > CacheLimit) pieces.Clear();
            pieces[line] = ok ? result : null;
            return ok;
        }

        private static bool TryLineUncached(Table table, string line, int depth, out string result)
        {
            result = line;
            // Text without a letter is returned as it stands.
            if (line.Length == 0 || !line.Any(char.IsLetter)) return false;

            // The whole line as it stands, tags and all.
            if (TryCore(table, line, depth, out result)) return true;

            // Otherwise the text inside the markup is looked up on its own, and the tags are put back.
            var m = Edges.Match(line);
            string open = m.Groups[1].Value, core = m.Groups[2].Value, close = m.Groups[3].Value;
            // When core equals line, no markup was taken off and that text has just been tried.
            if (core.Length == 0 || core == line || !TryCore(table, core, depth, out var inner))
            { result = line; return false; }
            result = open + inner + close;
            return true;
        }

        /// <summary>A line as its own translation, as the game's, or as one of the mod's fills it in.</summary>
        private static bool TryCore(Table table, string core, int depth, out string result)
        {
            result = core;

            // A line of nothing but numbers and signs needs no translation.
            string found = null;
            if (table.Exact.TryGetValue(core, out var own)) found = own;
            else if (TryGame(core, out var theirs)) found = theirs;
            else if (!IsNumber(core))
            {
                int lines = core.Count(c => c == '\n');
                string fallback = null;   // the first match with an untranslated part, if nothing better
                foreach (var t in table.Templates)
                {
                    // With Singleline a hole can match across line breaks. Only patterns with the
                    // same number of breaks are tried, so a one-line pattern cannot take in a
                    // whole multi-line description.
                    if (t.Lines != lines) continue;
                    if (t.Anchor.Length > 0 && core.IndexOf(t.Anchor, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var m = t.Pattern.Match(core);
                    if (!m.Success) continue;

                    bool clean = true;
                    // A # hole must hold plain text, or the pattern is passed over: "12m" fits,
                    // "twelve" does not.
                    for (int i = 1; i < m.Groups.Count && clean; i++)
                        clean = !t.Numbers[i - 1] || Plain(m.Groups[i].Value);
                    if (!clean) continue;

                    var values = new string[m.Groups.Count - 1];
                    bool sense = true;   // every hole filled in with something that reads right
                    for (int i = 1; i < m.Groups.Count; i++)
                    {
                        var held = m.Groups[i].Value;
                        if (t.Numbers[i - 1]) values[i - 1] = held;
                        else if (t.Glue && held.Trim().Length == 0) { values[i - 1] = held; sense = false; }
                        else if (depth < 3 && TryLine(table, held, depth + 1, out var same)) values[i - 1] = same;
                        else
                        {
                            values[i - 1] = held;
                            sense &= Plain(held);
                        }
                    }
                    // A {n} in the translation, with or without #, takes the n-th hole in the
                    // order the English line holds them, not the hole numbered n. A number past
                    // the last hole is left as written.
                    var filled = Hole.Replace(t.Text, h =>
                        int.TryParse(h.Groups[1].Value, out int at) && at < values.Length ? values[at] : h.Value);
                    // Templates are sorted by score, so the first match that reads right is the
                    // most specific one.
                    if (sense) { found = filled; break; }
                    if (!t.Glue && fallback == null) fallback = filled;  // the sentence with one of its parts untranslated
                }
                found ??= fallback;
            }
            if (found == null) return false;

            // A line written all in capitals is a button or a heading: the translation is too,
            // where the language allows it.
            if (IsCaps(core) && LocalizedText.languageSupportsAllCaps) found = found.ToUpper(Culture);
            result = found;
            return true;
        }

        /// <summary>
        /// A line with no letters never counts as capitals.
        /// </summary>
        private static bool IsCaps(string s) => s.Any(char.IsLetter) && !s.Any(char.IsLower);
        /// <summary>
        /// 'x' counts as a sign, so "2x" or "x3" needs no translation.
        /// </summary>
        private static bool IsNumber(string s) => s.All(c => char.IsDigit(c) || c == '.' || c == ',' || c == '%' || c == '+' || c == '-' || c == 'x' || char.IsWhiteSpace(c));
        // A hole can stand as it is when it holds no letters, or a number with at most three
        // letters beside it ("5m", "10x").
        private static bool Plain(string s) =>
            s.Any(char.IsLetter) ? s.Any(char.IsDigit) && s.Count(char.IsLetter) <= 3 : true;

        private static CultureInfo Culture
        {
            get
            {
                string tag = Language switch
                {
                    LocalizedText.Language.French => "fr-FR",
                    LocalizedText.Language.Italian => "it-IT",
                    LocalizedText.Language.German => "de-DE",
                    LocalizedText.Language.Spanish => "es-ES",
                    LocalizedText.Language.SpanishMexico => "es-MX",
                    LocalizedText.Language.PortuguesBR => "pt-BR",
                    LocalizedText.Language.Russian => "ru-RU",
                    LocalizedText.Language.Ukrainian => "uk-UA",
                    LocalizedText.Language.Polish => "pl-PL",
                    LocalizedText.Language.Turkish => "tr-TR",
                    _ => "",
                };
                // Languages with no tag above, and cultures the runtime cannot supply, fall back
                // to the invariant culture.
                try { return tag.Length > 0 ? CultureInfo.GetCultureInfo(tag) : CultureInfo.InvariantCulture; }
                catch { return CultureInfo.InvariantCulture; }
            }
        }

        // ---- The game's own wording -----------------------------------------------------------

        /// <summary>
        /// English inverted: English text back to the key the game files it under.
        /// </summary>
        private static Dictionary<string, string> GameEnglish()
        {
            // Built once; the first result is kept, even a partial one after an exception.
            if (gameEnglish != null) return gameEnglish;
            var inv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // First key wins, except that a NAME_ key takes the text over.
                foreach (var kv in LocalizedText.mainTable)
                {
                    if (kv.Value == null || kv.Value.Count == 0) continue;
                    string en = (kv.Value[0] ?? "").Trim();
                    // Long entries and entries with the game's own markers are left out.
                    if (en.Length == 0 || en.Length > 60 || en.IndexOf('#') >= 0 || en.IndexOf('@') >= 0) continue;
                    // A later NAME_ key also replaces an earlier NAME_ key.
                    if (!inv.ContainsKey(en) || kv.Key.StartsWith("NAME_")) inv[en] = kv.Key;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Reading the game's text table failed: {ex.Message}");
            }
            return gameEnglish = inv;
        }

        /// <summary>
        /// What the game calls this, in the current language.
        /// </summary>
        private static bool TryGame(string english, out string text)
        {
            text = "";
            var map = GameEnglish();
            if (!map.TryGetValue(english, out var key)) return false;
            if (!LocalizedText.mainTable.TryGetValue(key, out var row)) return false;
            // The language's enum value is the column in the row; column 0 is the English.
            int i = (int)Language;
            if (i >= row.Count || string.IsNullOrWhiteSpace(row[i])) return false;
            text = row[i];
            // When the game writes in capitals and the English does not, the text is lowered.
            // German then gets every word capitalized, other languages only the first letter: "BIG
            // ROPE" becomes "Big Rope" in German and "Big rope" elsewhere.
            if (!IsCaps(english) && IsCaps(text))
            {
                var culture = Culture;
                text = text.ToLower(culture);
                text = Language == LocalizedText.Language.German
                    ? culture.TextInfo.ToTitleCase(text)
                    : char.ToUpper(text[0], culture) + text.Substring(1);
            }
            return true;
        }

        // ---- Building the tables --------------------------------------------------------------

        private static Table TableFor(LocalizedText.Language lang)
        {
            if (tables.TryGetValue(lang, out var cached)) return cached;

            var table = new Table();
            tables[lang] = table;

            // The English file renames lines. A row whose English appears on the left of that file
            // is filed under that file's right column instead. A left column repeated in the
            // English file makes ToDictionary throw.
            var english = Read("English").ToDictionary(p => p.en, p => p.tr);
            // Mexican Spanish starts from the Spain rows; its own rows come later and replace them
            // in seen.
            var rows = lang == LocalizedText.Language.SpanishMexico ? Read("SpanishSpain") : new List<(string, string)>();
            rows.AddRange(Read(lang.ToString()));

            var seen = new Dictionary<string, string>();
            foreach (var (en, tr) in rows)
            {
                // An empty translation is skipped, so it never clears an earlier row for the same
                // line.
                if (tr.Length == 0) continue;
                string key = english.TryGetValue(en, out var e) ? e : en;
                if (key.Length == 0 || key.All(char.IsDigit)) continue;   // a bare number is never prose
                seen[key] = tr;
            }
            foreach (var kv in seen)
            {
                // Lines with a hole become patterns; all others are looked up whole.
                if (Hole.IsMatch(kv.Key)) Add(table, kv.Key, kv.Value);
                else table.Exact[kv.Key] = kv.Value;
            }

            // The most specific pattern first.
            table.Templates.Sort((a, b) => b.Score.CompareTo(a.Score));

            Plugin.Log.LogInfo($"{lang}: {table.Exact.Count} lines + {table.Templates.Count} patterns.");
            return table;
        }

        private static void Add(Table table, string en, string tr)
        {
            var holes = Holes.Split(en);
            // This counts letters, not words. "{0} m" has one and is skipped; "{0} HP" has two and
            // becomes a glue pattern.
            int words = holes.Sum(l => l.Count(char.IsLetter));
            if (words < 2) return;   // nothing to test a translation on

            var pattern = new StringBuilder("^");
            var numbers = new List<bool>();
            int at = 0;
            foreach (Match m in Hole.Matches(en))
            {
                // Lazy holes still cover the whole line, since the pattern ends at \z.
                pattern.Append(Regex.Escape(en.Substring(at, m.Index - at))).Append("(.*?)");
                numbers.Add(m.Groups[2].Value == "#");
                at = m.Index + m.Length;
            }
            // \z rather than $, so a trailing line break is not let through.
            pattern.Append(Regex.Escape(en.Substring(at))).Append(@"\z");

            // The English line's longest fixed piece: a line without it cannot match.
            var anchor = holes.OrderByDescending(l => l.Trim().Length).First().Trim();

            // "Gain {0} stamina" scores 4 + 7 = 11, the lengths of its trimmed fixed pieces.
            table.Templates.Add(new Template
            {
                Pattern = new Regex(pattern.ToString(),
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline),
                Anchor = anchor,
                Text = tr,
                // Specific first: the more fixed text, the higher.
                Score = holes.Sum(l => l.Trim().Length),
                Lines = en.Count(c => c == '\n'),
                Glue = words < 6,
                Numbers = numbers.ToArray(),
            });
        }

        private static List<(string en, string tr)> Read(string name)
        {
            var lines = new List<(string en, string tr)>();
            // The files are embedded resources; a language without one yields no rows.
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"PeakRoguelike.Lang.{name}.txt");
            if (stream == null) return lines;

            using var reader = new StreamReader(stream, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // A line starting with '#' is a comment. A line with no tab, or with an empty
                // English side, is skipped. A written \n becomes a line break on both sides.
                if (line.Length == 0 || line[0] == '#') continue;
                int tab = line.IndexOf('\t');
                if (tab <= 0) continue;
                lines.Add((line.Substring(0, tab).Replace("\\n", "\n"), line.Substring(tab + 1).TrimEnd('\r').Replace("\\n", "\n")));
            }
            return lines;
        }
    }
}
