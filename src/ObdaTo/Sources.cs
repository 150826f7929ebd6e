using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ObdaTo
{
    /// <summary>
    /// Where a plugin is downloaded from. A spec is "kind:id":
    ///   tcnet:lua               totalcmd.net/plugins/lua.html
    ///   github:owner/repo       GitHub release
    ///   ghisler:Name            files registered on ghisler.com
    /// </summary>
    static class Sources
    {
        // null unless "kind:id"
        public static string Kind(string spec)
        {
            // A leading colon yields null. Only the first colon splits, so the id may contain
            // further colons.
            int i = (spec == null) ? -1 : spec.IndexOf(':');
            return (i > 0) ? spec.Substring(0, i) : null;
        }

        public static string Id(string spec)
        {
            int i = (spec == null) ? -1 : spec.IndexOf(':');
            return (i > 0) ? spec.Substring(i + 1) : null;
        }

        public static string PageUrl(string spec)
        {
            // Unknown or missing kind gives null.
            switch (Kind(spec))
            {
                case "tcnet":   return TcNet.PluginUrl(Id(spec));
                case "github":  return "https://github.com/" + Id(spec) + "/releases";
                case "ghisler": return "https://www.ghisler.com/plugins.htm";
            }
            return null;
        }

        public static string Label(string spec)
        {
            switch (Kind(spec))
            {
                case "tcnet":   return Id(spec);
                case "github":  return "GitHub " + Id(spec);
                case "ghisler": return "ghisler.com";
            }
            // An unrecognized spec is shown as it was typed.
            return spec;
        }

        // Only what was asked for - no silent fallback.
        public static SiteResult Fetch(string spec, PluginInfo p)
        {
            switch (Kind(spec))
            {
                case "tcnet":   return TcNet.FetchPage(Id(spec));
                case "github":  return GitHub.Fetch(Id(spec), p);
                case "ghisler": return Ghisler.Find(p, Id(spec));
            }
            // An unknown kind yields Found = false, which lets Resolve continue to its fallbacks.
            return new SiteResult();
        }

        // What a plugin updates from: its own saved source first, while that
        // source finds the plugin; then totalcmd.net unless the mode is "ghisler",
        // then ghisler.com unless the mode is "tcnet".
        public static SiteResult Resolve(PluginInfo p, string saved, string mode,
                                         Dictionary<string, string> feed)
        {
            SiteResult r;
            if (!string.IsNullOrEmpty(saved))
            {
                // A saved source that no longer finds the plugin does not stop the search.
                r = Fetch(saved, p);
                if (r.Found) return r;
            }
            // Any mode other than "ghisler" or "tcnet" tries both sites.
            if (mode != "ghisler")
            {
                r = TcNet.Resolve(p, null, feed);
                if (r.Found) return r;
            }
            if (mode != "tcnet")
            {
                r = Ghisler.Find(p, null);
                if (r.Found) return r;
            }
            return new SiteResult();
        }

        // A link or a bare "owner/repo" -> a spec, or null when unrecognized.
        public static string Parse(string input, PluginInfo p)
        {
            input = (input ?? "").Trim();
            if (input.Length == 0) return null;

            // Kind is lowercased and the id trimmed: "GitHub: a/b" becomes "github:a/b".
            Match m = Regex.Match(input, @"^(tcnet|github|ghisler):(.+)$", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.ToLowerInvariant() + ":" + m.Groups[2].Value.Trim();

            // URL forms are checked before the bare forms, since links also contain "/".
            // A page extension is dropped: "totalcmd.net/plugins/x.html" becomes "tcnet:x".
            m = Regex.Match(input, @"totalcmd\.net/plugins/([^/?#\s]+?)(?:\.html?)?(?:[/?#\s]|$)", RegexOptions.IgnoreCase);
            if (m.Success) return "tcnet:" + m.Groups[1].Value;

            // A trailing ".git" is dropped: "github.com/o/r.git" becomes "github:o/r".
            m = Regex.Match(input, @"github\.com/([\w.\-]+)/([\w.\-]+?)(?:\.git)?(?:[/?#]|$)", RegexOptions.IgnoreCase);
            if (m.Success) return "github:" + m.Groups[1].Value + "/" + m.Groups[2].Value;

            // Any ghisler.com link is keyed on the plugin's name.
            if (Regex.IsMatch(input, @"ghisler\.com", RegexOptions.IgnoreCase))
                return "ghisler:" + p.Name;

            // Bare "owner/repo" (no scheme) is a GitHub repo; a bare word is a
            // totalcmd.net plugin id.
            if (Regex.IsMatch(input, @"^[\w.\-]+/[\w.\-]+$")) return "github:" + input;
            // Anything with more segments, such as "a/b/c", or with spaces falls through to null.
            if (Regex.IsMatch(input, @"^[\w.\-]+$")) return "tcnet:" + input;

            return null;
        }
    }
}
