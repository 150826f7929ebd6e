/*
 * Holds the current UI language and translates strings keyed by their English text. The first
 * access through a public member runs EnsureLoaded. That scans the .lng files embedded in the
 * assembly and in the Languages folder beside the executable, then selects one; Load selects again
 * later. T returns the loaded translation for an English key, otherwise the built-in German when
 * the code is "de", otherwise the English. F formats T's result with the current culture.
 * Selection runs under one lock, while lookups read the static fields without it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace ObdaTo
{
    internal static class L
    {
        private static List<LangInfo> available;
        private static bool loaded;

        /// <summary>
        /// De and Code report the effective code; Choice is the raw setting, with "auto" stored as
        /// "".
        /// </summary>
        public static bool De { get { EnsureLoaded(); return code == "de"; } }
        public static string Code { get { EnsureLoaded(); return code; } }
        public static string Choice { get { EnsureLoaded(); return choice; } }
        public static IList<LangInfo> Available { get { EnsureLoaded(); return available; } }

        /// <summary>
        /// A loaded entry wins even when the code is "de", so a file can override the built-in
        /// German; for example, with a map entry "Open" to "Ouvrir", T("Open", "Öffnen") gives
        /// "Ouvrir".
        /// </summary>
        public static string T(string en, string de)
        {
            EnsureLoaded();
            string s;
            if (map.Count > 0 && map.TryGetValue(en, out s)) return s;
            return code == "de" ? de : en;
        }

        public static string F(string en, string de, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, T(en, de), args);
        }

        /// <summary>The loaded translation for a key, or null when the current language file has no
        /// entry for it.</summary>
        public static string Lookup(string en)
        {
            EnsureLoaded();
            string s;
            return map.Count > 0 && map.TryGetValue(en, out s) ? s : null;
        }

        private static void EnsureLoaded()
        {
            // The unlocked check makes calls after the first cheap; the check inside the lock
            // stops two threads from both running Select.
            if (loaded) return;
            lock (gate)
                if (!loaded) Select("auto");
        }

        /// <summary>Switch to the wanted language: "auto", "tc", or a language code or file stem.</summary>
        public static void Load(string wanted)
        {
            lock (gate) Select(wanted);
        }

        private static string Dir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages"); }
        }

        /// <summary>
        /// Passed to TcInstall.FindIni when the language is "tc"; it must be set before the first
        /// lookup or Load, because the choice is resolved only then.
        /// </summary>
        public static string TcIniPath = "";

        /// <summary>
        /// The escapes \t, \r, \n and \s become tab, CR, LF and space; any other escaped character
        /// stands for itself, so "a\=b" gives "a=b". A lone trailing backslash is kept.
        /// </summary>
        private static string Unescape(string s)
        {
            var o = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    o.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c == 's' ? ' ' : c);
                }
                else o.Append(s[i]);
            }
            return o.ToString();
        }

        /// <summary>Reads the [Info] section of an .lng file and, when strings is given, its [Strings]
        /// section too; the same reader serves files on disk and embedded resources.</summary>
        private static void Parse(TextReader r, LangInfo info, Dictionary<string, string> strings)
        {
            int sec = 0;                                      // 1 info, 2 strings
            string line;
            while ((line = r.ReadLine()) != null)
            {
                if (line.Length == 0 || line[0] == ';') continue;
                // Section headers match by prefix, case-insensitively; when strings is null the
                // reader returns at [Strings], so Scan reads only each file's header.
                if (line[0] == '[')
                {
                    string h = line.ToLowerInvariant();
                    if (h.StartsWith("[info]")) sec = 1;
                    else if (h.StartsWith("[strings]")) { sec = 2; if (strings == null) return; }
                    else sec = 0;
                    continue;
                }
                int eq = -1;
                // The first unescaped '=' splits the line; for example, "a\=b=c" gives key "a\=b",
                // later unescaped to "a=b", and value "c".
                for (int k = 0; k < line.Length; k++)
                {
                    if (line[k] == '\\') { k++; continue; }
                    if (line[k] == '=') { eq = k; break; }
                }
                if (eq < 0) continue;
                string key = line.Substring(0, eq), val = line.Substring(eq + 1);
                // Empty values are skipped, so untranslated keys fall back to the built-in text; a
                // later duplicate overwrites an earlier one.
                if (sec == 1)
                {
                    string k = key.ToLowerInvariant();
                    if (k == "code") info.Code = val.ToLowerInvariant();
                    else if (k == "language") info.Name = val;
                }
                else if (sec == 2 && strings != null && val.Length > 0)
                    strings[Unescape(key)] = Unescape(val);
            }
        }

        private static TextReader Open(LangInfo li)
        {
            // Reads a file on disk as UTF-8 when File is set, otherwise the embedded resource
            // named in Resource.
            return li.File != null
                ? new StreamReader(li.File, Encoding.UTF8)
                : new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(li.Resource),
                                   Encoding.UTF8);
        }

        private static void Scan()
        {
            var found = new Dictionary<string, LangInfo>();   // stem → info, file beats resource
            foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                if (res.StartsWith("Languages.") && res.EndsWith(".lng"))
                {
                    // Cuts the 10-character "Languages." prefix and the 4-character ".lng" suffix;
                    // for example, "Languages.de.lng" gives stem "de".
                    string stem = res.Substring(10, res.Length - 14).ToLowerInvariant();
                    found[stem] = new LangInfo { Stem = stem, Resource = res };
                }
            try
            {
                // Files are scanned after resources, so a file with the same stem replaces the
                // embedded copy; an unreadable folder leaves only the resources.
                if (Directory.Exists(Dir))
                    foreach (var f in Directory.GetFiles(Dir, "*.lng"))
                    {
                        string stem = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                        found[stem] = new LangInfo { Stem = stem, File = f };
                    }
            }
            catch { }

            available = new List<LangInfo>();
            foreach (var kv in found)
            {
                // The "template" stem is never offered, and entries whose header fails to read are
                // dropped.
                if (kv.Key == "template") continue;
                try { using (var r = Open(kv.Value)) Parse(r, kv.Value, null); }
                catch { continue; }
                // A missing code or language name falls back to the stem.
                if (string.IsNullOrEmpty(kv.Value.Code)) kv.Value.Code = kv.Key;
                if (string.IsNullOrEmpty(kv.Value.Name)) kv.Value.Name = kv.Key;
                available.Add(kv.Value);
            }
            available.Sort((a, b) => string.Compare(a.Stem, b.Stem, StringComparison.OrdinalIgnoreCase));
        }

        private static void Select(string wanted)
        {
            // Scan runs only once, so Load does not pick up files added later.
            if (available == null) Scan();
            string w = (wanted ?? "").ToLowerInvariant();
            if (w == "auto") w = "";
            choice = w;

            string sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // "tc" resolves to Total Commander's language, or to the system language when that
            // cannot be told.
            if (w == "tc") { w = TcCode(); if (w.Length == 0) w = sys; }
            // English is built in, so wanting it never falls back to the system language.
            LangInfo hit = Find(w) ?? (w == "en" ? null : Find(sys));

            var strings = new Dictionary<string, string>();
            // The wanted code when something was found or it is English, else the system one;
            // replaced by the file's own code once it parses.
            string newCode = w.Length > 0 && (hit != null || w == "en") ? w : sys;
            // A parse failure leaves an empty map, so T serves the built-in texts while newCode
            // keeps the value chosen above.
            if (hit != null)
            {
                try
                {
                    using (var r = Open(hit)) Parse(r, new LangInfo(), strings);
                    newCode = hit.Code;
                }
                catch { strings.Clear(); }
            }
            map = strings;
            // An empty code ends up as "en"; loaded is set last.
            code = string.IsNullOrEmpty(newCode) ? "en" : newCode;
            loaded = true;
        }

        /// <summary>The language code behind Total Commander's LanguageIni setting, or "" when it
        /// cannot be told.</summary>
        private static string TcCode()
        {
            // For example, LanguageIni "C:\tc\Language\wcmd_deu.lng" gives stem "wcmd_deu", suffix
            // "deu" and code "de". An empty setting means English, while a name without '_', an
            // unlisted suffix or any error gives "".
            try
            {
                string fn = TcInstall.FindIni(TcIniPath);
                if (fn == null) return "";
                string lang = new IniFile(fn).Get("Configuration", "LanguageIni");
                if (string.IsNullOrEmpty(lang)) return "en";
                lang = Path.GetFileNameWithoutExtension(lang.Replace('/', '\\')).ToLowerInvariant();
                int us = lang.LastIndexOf('_');
                if (us < 0) return "";                        // no language suffix to map
                lang = lang.Substring(us + 1);
                // Three-letter language file suffixes mapped to ISO codes.
                const string map = "deu=de fra=fr esp=es rus=ru ukr=uk chn=zh cht=zh por=pt bra=pt " +
                    "ita=it nld=nl hol=nl pol=pl cze=cs hun=hu jpn=ja kor=ko tur=tr swe=sv dan=da " +
                    "nor=no fin=fi rom=ro gre=el heb=he ara=ar per=fa far=fa hin=hi bul=bg slk=sk " +
                    "svk=sk slv=sl hrv=hr srb=sr cat=ca est=et lat=lv lit=lt vie=vi ind=id tha=th " +
                    "eng=en usa=en enu=en";
                // Each pair is three letters, '=', then the code, so Substring(4) yields the code.
                foreach (var pair in map.Split(' '))
                    if (pair.Substring(0, 3) == lang) return pair.Substring(4);
            }
            catch { }
            return "";
        }

        private static LangInfo Find(string key)
        {
            // Matches the lowercase code or stem exactly; an empty key never matches.
            if (string.IsNullOrEmpty(key)) return null;
            foreach (var li in available)
                if (li.Code == key || li.Stem == key) return li;
            return null;
        }

        private static readonly object gate = new object();
        /// <summary>
        /// Until the first Select, lookups see an empty map and English.
        /// </summary>
        private static Dictionary<string, string> map = new Dictionary<string, string>();
        private static string code = "en";
        private static string choice = "";
    }
}
