/*
 * Holds the app's options as case-insensitive flat string pairs and keeps them in a json file with
 * the blocks "settings", "window", "plugins" and "other". The constructor fills the pairs through
 * LoadJson; when that loads nothing, it imports key=value lines from the ini beside the json,
 * saves, and moves the ini aside. Callers then use the Get/Set/Remove methods and call Save, which
 * rebuilds the whole file through Build from the current pairs plus the per-plugin descriptions.
 * The same static tables drive both reading and writing, and booleans live in memory as "1"/"0"
 * but are written as json true/false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ObdaTo
{
    /// <summary>
    /// ObdaTo.json is the actual configuration; ObdaTo.ini is the old file, still
    /// read once to convert into the json and then moved aside. These classes
    /// flatten the json's nested blocks into the same flat dotted keys the rest
    /// of the code already uses, so nothing else has to know about the nesting.
    /// </summary>
    class Settings
    {
        /// <summary>
        /// Plugin entries use keys of the form "Prefix.slug", such as "Src.slug" or "Ver.slug", and
        /// group collapse states use "Collapsed.name".
        /// </summary>
        private readonly Dictionary<string, string>  values    =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the name, type and folder for each slug. Build writes them only into a plugin
        /// record that also has at least one flat value in values.
        /// </summary>
        private readonly Dictionary<string, string[]> described =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly string path;

        /// <summary>
        /// In each pair, [0] is the flat key and [1] the json member name. The order of this table
        /// is the order in which the members are written.
        /// </summary>
        static readonly string[][] General = {
            new[] { "IniPath", "iniPath" },
            new[] { "ListMode", "listMode" }, new[] { "UpdateMode", "updateMode" },
            new[] { "AutoCheck", "autoCheck" }, new[] { "KeepZip", "keepZip" },
            new[] { "DownloadOnly", "downloadOnly" }, new[] { "ForceUpdate", "forceUpdate" },
            new[] { "OwnBitness", "ownBitness" }, new[] { "OnlyExisting", "onlyExisting" },
            new[] { "Theme", "theme" },
            new[] { "DownloadDir", "downloadDir" },
            new[] { "AutoUpdateCheck", "autoUpdateCheck" }, new[] { "LastUpdateCheck", "lastUpdateCheck" },
            new[] { "ResolverGen", "resolverGeneration" },
            new[] { "Language", "language" },
            new[] { "GithubToken", "githubToken" },
            new[] { "DownloadPrimary", "highlightDownload" },
        };
        static readonly string[][] Window = {
            new[] { "OptionsOpen", "optionsOpen" },
            new[] { "ListView", "listView" },
            new[] { "WinX", "left" }, new[] { "WinY", "top" },
            new[] { "WinW", "width" }, new[] { "WinH", "height" },
            new[] { "WinMax", "maximized" },
            // "collapsed" inside this object is not static - its children
            // are the per-type names themselves, so those are read/written
            // directly below rather than through this table.
        };
        /// <summary>
        /// These prefixes mark which dotted keys belong to a plugin, for LoadJson, PrunePlugins and
        /// Build. "Ver" is handled on its own because it maps to two json members.
        /// </summary>
        static readonly string[][] PluginFields = {
            new[] { "Src", "source" }, new[] { "Skip", "skip" }, new[] { "Ignore", "ignore" },
            new[] { "Mark", "markedUpdated" }, new[] { "Miss", "notFoundSince" }, new[] { "Note", "note" },
        };
        /// <summary>
        /// These keys are written as json true/false. Value compares the text with "1", so any
        /// other text is written as false.
        /// </summary>
        static readonly HashSet<string> Bools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "AutoCheck", "KeepZip", "DownloadOnly", "ForceUpdate", "OwnBitness",
          "OnlyExisting", "AutoUpdateCheck", "OptionsOpen", "WinMax", "DownloadPrimary" };
        /// <summary>
        /// These keys are written as bare json numbers only when they are unsigned digit strings;
        /// otherwise they are quoted.
        /// </summary>
        static readonly HashSet<string> Numbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "LastUpdateCheck", "ResolverGen" };

        public Settings(string path)
        {
            this.path = path;
            string legacy = Path.Combine(Path.GetDirectoryName(path), "ObdaTo.ini");

            bool loaded = false;
            if (File.Exists(path))
            {
                try
                {
                    string text = File.ReadAllText(path);
                    // A blank file leaves loaded false, so the ini migration below can still run.
                    // LoadJson also returns false when no known block is present.
                    if (text.Trim().Length > 0) loaded = LoadJson(text);
                }
                catch
                {
                    // A file that exists but will not parse is set aside as .bak
                    // before starting over with empty settings.
                    try { File.Copy(path, path + ".bak", true); } catch { }
                    // LoadJson may have filled part of both dictionaries before it threw, so they
                    // are emptied. loaded stays false, which lets the ini import run next.
                    values.Clear(); described.Clear();
                }
            }

            // migrate the old INI on first start, then remove it - everything from
            // here on reads and writes the json only
            if (!loaded && File.Exists(legacy))
            {
                try
                {
                    foreach (string line in File.ReadAllLines(legacy))
                    {
                        // Each line is split at its first '=', so a value may itself contain '='.
                        // Lines with no '=', or with '=' in the first position, are skipped. A
                        // repeated key keeps its last value.
                        int eq = line.IndexOf('=');
                        if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                    Save();
                    // The ini is copied to .bak and deleted only when the json file exists after
                    // Save. Save swallows write errors, so this check is what decides whether the
                    // ini is removed.
                    if (File.Exists(path)) { File.Copy(legacy, legacy + ".bak", true); File.Delete(legacy); }
                }
                catch { /* no working location - stays in memory for this run only */ }
            }
        }

        /// <summary>
        /// Turns a deserialized json value into its flat string form. null becomes "", a bool
        /// becomes "1" or "0", and numbers are formatted with the invariant culture, so 1.5 stays
        /// "1.5" whatever the locale.
        /// </summary>
        static string Text(object o)
        {
            if (o == null) return "";
            if (o is bool) return (bool)o ? "1" : "0";
            var f = o as IFormattable;
            return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : o.ToString();
        }

        /// <summary>
        /// Returns null both when the member is missing and when it is not a json object.
        /// </summary>
        static Dictionary<string, object> Section(Dictionary<string, object> root, string name)
        {
            object o;
            return root.TryGetValue(name, out o) ? o as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Flattens the json into the same flat dotted keys the rest of the app uses.
        /// Values are kept as strings.
        /// </summary>
        bool LoadJson(string text)
        {
            // DeserializeObject yields a Dictionary for a json object. A top-level array or scalar
            // therefore throws here, and the constructor's catch sets the file aside.
            var root = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            if (root == null) throw new FormatException();

            Dictionary<string, object> set  = Section(root, "settings");
            Dictionary<string, object> win  = Section(root, "window");
            Dictionary<string, object> plug = Section(root, "plugins");
            Dictionary<string, object> other = Section(root, "other");
            // A valid json must actually carry at least one known block, otherwise
            // it does not count as loaded.
            if (set == null && win == null && plug == null && other == null)
                return false;

            // Copies only the members that are present. An absent member leaves its key missing,
            // so GetBool and GetString fall back to their defaults.
            Action<Dictionary<string, object>, string[][]> take = (sec, map) =>
            {
                if (sec == null) return;
                foreach (string[] m in map)
                {
                    object o;
                    if (sec.TryGetValue(m[1], out o)) values[m[0]] = Text(o);
                }
            };
            take(set, General);
            take(win, Window);

            if (win != null)
            {
                // Each child of window.collapsed becomes "Collapsed.<name>"; for example, {"wlx":
                // true} gives Collapsed.wlx = "1".
                Dictionary<string, object> gc = Section(win, "collapsed");
                if (gc != null)
                    foreach (var kv in gc) values["Collapsed." + kv.Key] = Text(kv.Value);
            }

            if (plug != null)
            {
                foreach (var e in plug)
                {
                    var rec = e.Value as Dictionary<string, object>;
                    // Entries under "plugins" that are not objects are ignored entirely.
                    if (rec == null) continue;
                    string slug = e.Key;
                    foreach (string[] m in PluginFields)
                    {
                        object o;
                        // For example, plugin "abc" with "skip": "2.0" becomes Skip.abc = "2.0".
                        if (rec.TryGetValue(m[1], out o)) values[m[0] + "." + slug] = Text(o);
                    }
                    object v, t, cs;
                    if (rec.TryGetValue("installedVersion", out v))
                    {
                        // installedVersion and installedStamp are joined with '|' into one Ver
                        // value, so "1.2" and "x" give "1.2|x". A stamp without a version is
                        // dropped. Build splits the value at '|' again.
                        string st = rec.TryGetValue("installedStamp", out cs) ? Text(cs) : "";
                        values["Ver." + slug] = Text(v) + "|" + st;
                    }
                    string n = rec.TryGetValue("name", out v) ? Text(v) : "";
                    string y = rec.TryGetValue("type", out t) ? Text(t) : "";
                    string f = rec.TryGetValue("folder", out v) ? Text(v) : "";
                    // Every object entry gets a description, with "" for any member it lacks.
                    described[slug] = new[] { n, y, f };
                }
            }
            if (other != null)
            {
                // Keys in "other" come back under their own names, so settings outside the tables
                // survive a load and save. They are written back as quoted strings.
                foreach (var kv in other) values[kv.Key] = Text(kv.Value);
            }
            return true;
        }

        /// <summary>
        /// Any stored text other than "1" reads as false, including "true".
        /// </summary>
        public bool GetBool(string key, bool def) { string v; return values.TryGetValue(key, out v) ? v == "1" : def; }
        public void SetBool(string key, bool value) { values[key] = value ? "1" : "0"; }

        public string GetString(string key, string def) { string v; return values.TryGetValue(key, out v) ? v : def; }
        public void SetString(string key, string value) { values[key] = value; }
        public void Remove(string key) { values.Remove(key); }

        /// <summary>
        /// Removes every value whose key starts with <paramref name="prefix"/>.
        /// </summary>
        public void RemovePrefix(string prefix)
        {
            // ToList takes a copy of the matching keys first, so the removals do not modify the
            // dictionary while it is being enumerated.
            foreach (var key in values.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                values.Remove(key);
        }

        /// <summary>
        /// Removes every per-plugin entry whose slug is not in <paramref name="keep"/>.
        /// Returns true if any value was actually removed (so the caller can Save() once).
        /// </summary>
        public bool PrunePlugins(HashSet<string> keep)
        {
            var dead = new List<string>();
            foreach (string key in values.Keys)
            {
                // Keys with no dot, or starting with a dot, are not per-plugin. The slug is
                // everything after the first dot, so a slug may itself contain dots.
                int dot = key.IndexOf('.');
                if (dot <= 0) continue;
                string prefix = key.Substring(0, dot);
                // "Slug." keys are pruned here as well. Build does not treat that prefix as a
                // plugin field, so such keys are written under "other".
                if (prefix != "Ver" && prefix != "Slug" && !PluginFields.Any(f => f[0].Equals(prefix, StringComparison.OrdinalIgnoreCase))) continue;
                if (!keep.Contains(key.Substring(dot + 1))) dead.Add(key);
            }
            foreach (string key in dead) values.Remove(key);
            // Removed descriptions do not count toward the return value; only removed flat values
            // do.
            foreach (string key in described.Keys.Where(k => !keep.Contains(k)).ToList()) described.Remove(key);
            return dead.Count > 0;
        }
        public void Describe(string key, string name, string types, string folder)
        { described[key] = new[] { name, types.ToLowerInvariant(), folder }; }

        // ---------------- writing JSON by hand ----------------
        // The Settings schema never nests deeper than one level; writing it by hand
        // keeps the key order the file is written in stable.
        static string Quote(string s)
        {
            var b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') { b.Append('\\').Append(c); continue; }
                if (c == '\n') { b.Append("\\n"); continue; }
                if (c == '\r') { b.Append("\\r"); continue; }
                if (c == '\t') { b.Append("\\t"); continue; }
                if (c < 0x20) { b.AppendFormat("\\u{0:x4}", (int)c); continue; }
                b.Append(c);
            }
            return b.Append('"').ToString();
        }

        static string Value(string flatKey, string v)
        {
            // Ignore and Mark are recognised by prefix, which is why Build can pass placeholder
            // keys such as "Ignore.x".
            if (Bools.Contains(flatKey)
                || flatKey.StartsWith("Collapsed.", StringComparison.OrdinalIgnoreCase)
                || flatKey.StartsWith("Ignore.", StringComparison.OrdinalIgnoreCase)
                || flatKey.StartsWith("Mark.", StringComparison.OrdinalIgnoreCase))
                return v == "1" ? "true" : "false";

            long number;
            int window;
            // WinMax has already returned as a bool above. A signed integer is allowed, so a
            // negative position such as -8 stays numeric, while non-integer text falls through to
            // Quote.
            if (flatKey.StartsWith("Win", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out window))
                return window.ToString(CultureInfo.InvariantCulture);

            // NumberStyles.None rejects signs and surrounding whitespace, so "42" is written bare
            // and "-5" is quoted.
            if (Numbers.Contains(flatKey) || flatKey.StartsWith("Miss.", StringComparison.OrdinalIgnoreCase))
                if (long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                    return v;

            return Quote(v);
        }

        static string Block(string indent, List<string[]> members)
        {
            var b = new StringBuilder("{");
            // Each member goes on its own line, indented two spaces deeper than the closing brace.
            // An empty list yields "{}".
            for (int i = 0; i < members.Count; i++)
                b.Append(i == 0 ? "\r\n" : ",\r\n").Append(indent).Append("  ")
                 .Append(Quote(members[i][0])).Append(": ").Append(members[i][1]);
            return b.Append(members.Count > 0 ? "\r\n" + indent : "").Append('}').ToString();
        }

        string Build()
        {
            // Gathers every key written into settings, window or plugins; whatever is not gathered
            // goes to "other".
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Func<string[][], List<string[]>> take = map =>
            {
                var r = new List<string[]>();
                foreach (string[] m in map)
                {
                    string v;
                    if (values.TryGetValue(m[0], out v))
                    {
                        used.Add(m[0]);
                        r.Add(new[] { m[1], Value(m[0], v) });
                    }
                }
                return r;
            };

            var set = take(General);
            var win = take(Window);

            // Keys not claimed above (the per-group collapse states) all live under
            // "Collapsed." - rebuild that object from whatever is actually present.
            var wincollapsed = new List<string[]>();
            foreach (var kv in values.Where(k => k.Key.StartsWith("Collapsed.", StringComparison.OrdinalIgnoreCase)).OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                used.Add(kv.Key);
                // Substring(10) removes the 10-character "Collapsed." prefix.
                wincollapsed.Add(new[] { kv.Key.Substring(10), Value(kv.Key, kv.Value) });
            }
            if (wincollapsed.Count > 0) win.Add(new[] { "collapsed", Block("    ", wincollapsed) });

            // Plugin records are sorted by slug, case-insensitively, so their order in the file is
            // stable. Slugs that differ only in case merge into one record.
            var bySlug = new SortedDictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in values)
            {
                int dot = kv.Key.IndexOf('.');
                if (dot <= 0) continue;
                string prefix = kv.Key.Substring(0, dot), slug = kv.Key.Substring(dot + 1);
                if (prefix != "Ver" && !PluginFields.Any(f => f[0].Equals(prefix, StringComparison.OrdinalIgnoreCase))) continue;
                // A key such as "Src." with an empty slug is not marked used, so it is written
                // under "other".
                if (slug.Length == 0) continue;
                Dictionary<string, string> rec;
                if (!bySlug.TryGetValue(slug, out rec)) bySlug[slug] = rec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                used.Add(kv.Key);
                rec[prefix] = kv.Value;
            }
            var plug = new List<string[]>();
            foreach (var kv in bySlug)
            {
                var members = new List<string[]>();
                string[] nm;
                // name, type and folder come first, and only for a described slug.
                if (described.TryGetValue(kv.Key, out nm))
                {
                    members.Add(new[] { "name", Quote(nm[0]) });
                    members.Add(new[] { "type", Quote(nm[1]) });
                    members.Add(new[] { "folder", Quote(nm[2]) });
                }
                string v;
                if (kv.Value.TryGetValue("Src", out v)) members.Add(new[] { "source", Quote(v) });
                if (kv.Value.TryGetValue("Ver", out v))
                {
                    // p[0] is the version and p[1] the stamp, so "1.2|x" gives installedVersion
                    // "1.2" and installedStamp "x". Any further parts are dropped.
                    string[] p = v.Split('|');
                    members.Add(new[] { "installedVersion", Quote(p[0]) });
                    if (p.Length > 1) members.Add(new[] { "installedStamp", Quote(p[1]) });
                }
                if (kv.Value.TryGetValue("Skip",   out v)) members.Add(new[] { "skip", Quote(v) });
                if (kv.Value.TryGetValue("Ignore", out v)) members.Add(new[] { "ignore", Value("Ignore.x", v) });
                if (kv.Value.TryGetValue("Mark",   out v)) members.Add(new[] { "markedUpdated", Value("Mark.x", v) });
                if (kv.Value.TryGetValue("Miss",   out v)) members.Add(new[] { "notFoundSince", Value("Miss.x", v) });
                if (kv.Value.TryGetValue("Note",   out v)) members.Add(new[] { "note", Quote(v) });
                plug.Add(new[] { kv.Key, Block("    ", members) });
            }

            var other = new List<string[]>();
            foreach (var kv in values.Where(k => !used.Contains(k.Key)).OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                other.Add(new[] { kv.Key, Quote(kv.Value) });

            // The three main blocks are always written, even when empty. "other" is added only
            // when leftover keys exist.
            var all = new List<string[]>
            {
                new[] { "settings", Block("  ", set) },
                new[] { "window",   Block("  ", win) },
                new[] { "plugins",  Block("  ", plug) },
            };
            if (other.Count > 0) all.Add(new[] { "other", Block("  ", other) });

            return Block("", all) + "\r\n";
        }

        public void Save()
        {
            // UTF8Encoding(false) writes the file without a byte order mark. Failures are
            // swallowed, so Save never throws; after a failed write the earlier file stays as it
            // was.
            try { File.WriteAllText(path, Build(), new UTF8Encoding(false)); }
            catch { /* e.g. in Program Files without elevation */ }
        }
    }
}
