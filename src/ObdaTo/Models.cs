/*
 * Holds the plugin record, version-string comparison and a small INI reader. PluginInfo gathers
 * local and online facts about one plugin, and derives name variants and a primary type from them.
 * Ver pulls a dotted number out of free text and compares versions numerically part by part.
 * IniFile reads a file once when constructed, picks the encoding from any byte-order mark, and
 * groups trimmed non-empty lines under case-insensitive section names for later key lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;

namespace ObdaTo
{
    internal class PluginInfo
    {
        public string Name;
        public string Dir;
        public string Key;
        public string OnlyType;
        public bool InRoot;
        public bool Registered;
        public string LocalVersion;
        public string LocalSource;
        public string Source;
        public string OnlineVersion;
        public string DownloadUrl;
        public string Sha256;
        public string SizeText;
        public PluginState State;
        public bool Selected;
        public DateTime? LocalDate;
        public DateTime? OnlineDate;
        public bool SourceOlder;
        public bool Forced;
        public bool ArchiveNewer;
        public bool IsSkipped;
        public bool IsMarked;
        public string Where;
        public string PageUrl {
            get { return Sources.PageUrl(this.Source); }
        }
        public List<string> NameVariants() {
            List<string> v = new List<string> { this.Name };
            v.AddRange(Names);
            // Iterates a copy so new variants can be added to v during the loop; only the name and
            // stored Names are stripped, not the added variants.
            foreach (string s in v.ToList()) {
                // Drops a trailing type or plugin suffix and separators, e.g. "Foo_wlx" gives
                // "Foo" and "BarPlugin" gives "Bar"; results under 3 characters or already
                // present, ignoring case, are skipped.
                string c = Regex.Replace(s, @"(?i)(plugin|plug|wfx|wlx|wcx|wdx)$", "").TrimEnd('_', '-', ' ');
                if (c.Length >= 3 && !v.Contains(c, StringComparer.OrdinalIgnoreCase)) v.Add(c);
            }
            return v;
        }

        // What "Find a download" searches with.
        public string PrimaryType {
            get {
                // Types is space-separated; the first entry of TypeOrder found wins, and "wlx" is
                // the fallback when none match, including empty Types.
                foreach (string t in TypeOrder) if (Types.Split(' ').Contains(t)) return t;
                return "wlx";
            }
        }
        public static readonly string[] TypeOrder = { "wlx", "wdx", "wcx", "wfx" };
        public string Types = "";
        public string Message = "";
        public string Note = "";
        public readonly List<string> Names = new List<string>();
    }

    internal static class Ver
    {
        static readonly Regex Number = new Regex(@"\d+(?:\s*[.,]\s*\d+)*", RegexOptions.Compiled);

        public static string Clean(string raw) {
            if (string.IsNullOrEmpty(raw)) return null;
            Match m = Number.Match(raw);
            if (!m.Success) return null;
            // For example "v 1 , 2.3b" matches "1 , 2.3" and becomes "1.2.3"; text with no digits
            // gives null.
            return Regex.Replace(m.Value, @"\s*[.,]\s*", ".");
        }
        static long[] Parts(string v) {
            string[] p = v.Split('.');
            // Segments that do not parse as a long count as 0.
            return p.Select(s => { long n; return long.TryParse(s, out n) ? n : 0L; }).ToArray();
        }
        public static bool Same(string a, string b) {
            if (Compare(a, b) == 0) return true;
            long[] pa = Trim(Parts(a)), pb = Trim(Parts(b));
            // A looser match after Compare: trailing zero parts are trimmed, then the parts after
            // the first are joined with leading zeros stripped, so "1.5" and "1.0.5" both give
            // rest "5" and count as the same, as do "1.2.3" and "1.23".
            return pa[0] == pb[0] && Rest(pa) == Rest(pb);
        }
        static long[] Trim(long[] p) {
            int n = p.Length;
            while (n > 1 && p[n - 1] == 0) n--;
            return p.Take(n).ToArray();
        }
        static string Rest(long[] p) {
            return string.Concat(p.Skip(1).Select(n => n.ToString(CultureInfo.InvariantCulture))).TrimStart('0');
        }
        // positive: a is later, negative: b is later, 0: the same
        public static int Compare(string a, string b) {
            long[] pa = Parts(a), pb = Parts(b);
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++) {
                // A missing part counts as 0, so "1.2" and "1.2.0" compare equal.
                long x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }
    }

    internal class IniFile
    {
        public readonly string Path;
        readonly Dictionary<string, List<string>> sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public IniFile(string path) {
            Path = path;
            string current = null;
            foreach (string raw in ReadLines(path)) {
                string line = raw.Trim();
                // A repeated section name reuses its existing list, so its lines merge; lines
                // before the first header are dropped.
                if (line.Length > 1 && line[0] == '[' && line[line.Length - 1] == ']') {
                    current = line.Substring(1, line.Length - 2);
                    if (!sections.ContainsKey(current)) sections[current] = new List<string>();
                } else if (current != null && line.Length > 0) sections[current].Add(line);
            }
        }

        public static string[] ReadLines(string path) {
            byte[] b = File.ReadAllBytes(path);
            // Without a byte-order mark the platform default encoding is used.
            Encoding enc = Encoding.Default;
            int skip = 0;
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) { enc = Encoding.UTF8; skip = 3; }
            else if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) { enc = Encoding.Unicode; skip = 2; }
            else if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) { enc = Encoding.BigEndianUnicode; skip = 2; }
            // CRLF is folded to LF first so the split leaves no trailing carriage returns.
            return enc.GetString(b, skip, b.Length - skip).Replace("\r\n", "\n").Split('\n');
        }

        // Every line of a section, trimmed.
        public List<string> Section(string name) {
            List<string> l;
            // A missing section yields a new empty list that is not stored.
            return sections.TryGetValue(name, out l) ? l : new List<string>();
        }

        public string Get(string section, string key) {
            foreach (string line in Section(section)) {
                int eq = line.IndexOf('=');
                // eq > 0 skips lines that begin with '='; the first matching key wins, and the
                // value keeps any later '=' characters.
                if (eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return null;
        }

    }
}
