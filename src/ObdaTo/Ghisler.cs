using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ObdaTo
{
    // ghisler.com/plugins.htm — the upstream plugin index. Read as ISO-8859-1 and cached for
    // fifteen minutes.
    internal class GhislerEntry
    {
        public string Name;      // display name, e.g. "Windows Media Audio 2 (MP3)"
        public string Version;
        public string Url;
        public string Type;      // "wlx", "wcx", "wdx" or "wfx"
        public DateTime? Date;   // the date shown on the page, if any
    }

    internal static class Ghisler
    {
        public const string PageUrl = "https://www.ghisler.com/plugins.htm";
        static List<GhislerEntry> cache;
        static DateTime cacheTime;
        static readonly object gate = new object();

        // Fifteen minutes, so repeated lookups in one sitting reuse one download while a newly
        // published release is still picked up. The lock keeps concurrent callers from racing
        // on the cache.
        public static List<GhislerEntry> Index()
        {
            lock (gate)
            {
            // The age is measured in UTC, so a local clock shift does not expire or extend the
            // cache. Every caller within the window receives the same list instance.
            if (cache != null && (DateTime.UtcNow - cacheTime) < TimeSpan.FromMinutes(15))
                return cache;
            // This does not go through GetText, so a 404 throws here too. On any failure the
            // previous cache and time stay as they were, and the next call retries.
            var req = TcNet.Request(PageUrl);
            string html;
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding("iso-8859-1")))
                html = sr.ReadToEnd();
            // The cache is replaced only after the download and parse both succeed.
            cache = Parse(html);
            cacheTime = DateTime.UtcNow;
            return cache;
            }
        }

        public static List<GhislerEntry> Parse(string html)
        {
            var list = new List<GhislerEntry>();
            // Each section heading names the plugin type; sections under any other heading are skipped.
            var heads = Regex.Matches(html, @"<h4>(.*?)</h4>", RegexOptions.Singleline);
            for (int h = 0; h < heads.Count; h++)
            {
                var head = TcNet.Text(heads[h].Groups[1].Value);
                // The order matters: a heading containing several keywords takes the first one
                // tested, so "Content plugins for Lister" gives wlx.
                string type = head.IndexOf("Packer", StringComparison.OrdinalIgnoreCase) >= 0 ? "wcx"
                            : head.IndexOf("File system", StringComparison.OrdinalIgnoreCase) >= 0 ? "wfx"
                            : head.IndexOf("Lister", StringComparison.OrdinalIgnoreCase) >= 0 ? "wlx"
                            : head.IndexOf("Content", StringComparison.OrdinalIgnoreCase) >= 0 ? "wdx" : null;
                if (type == null) continue;
                int start = heads[h].Index + heads[h].Length;
                // A section runs to the next h4 or to the end of the page.
                int end = h + 1 < heads.Count ? heads[h + 1].Index : html.Length;
                var section = html.Substring(start, end - start);

                // Each row: name, an optional version, an optional date, then the download link.
                foreach (Match r in Regex.Matches(section,
                    @"<tr><td[^>]*>\s*<strong>([^<]*)</strong>\s*(?:<br>\s*<strong>([^<]*)</strong>)?\s*(?:<br>\s*(?:<font[^>]*>\s*)?(?:<strong>\s*)?([0-9/\-]+)\s*(?:</strong>)?\s*(?:</font>)?)?\s*</td>\s*<td[^>]*>\s*<a href=""([^""]+)""",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    var entry = new GhislerEntry { Type = type };
                    // Group 2 is the version and group 3 is a date of digits with "/" or "-". Both
                    // are "" when absent.
                    entry.Name = TcNet.Text(r.Groups[1].Value);
                    entry.Version = TcNet.Text(r.Groups[2].Value);   // may be empty
                    Uri href;
                    // Relative hrefs are resolved against the index page. An href that cannot form
                    // a URI drops the whole row.
                    if (Uri.TryCreate(new Uri(PageUrl), WebUtility.HtmlDecode(r.Groups[4].Value), out href))
                    {
                        entry.Url = href.ToString();
                        DateTime d;
                        // A date in another format leaves Date null but keeps the row.
                        if (DateTime.TryParseExact(r.Groups[3].Value.Trim(), new[] { "yyyy/MM/dd", "yyyy-MM-dd" },
                                                   CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                            entry.Date = d;
                        // A row whose name is empty after stripping tags is dropped.
                        if (entry.Name.Length > 0) list.Add(entry);
                    }
                }
            }
            return list;
        }

        static bool IsArchive(string url)
        {
            // Only the path is checked, so "tool.zip?dl=1" counts as an archive.
            var path = new System.Uri(url).AbsolutePath.ToLowerInvariant();
            return path.EndsWith(".zip") || path.EndsWith(".7z") || path.EndsWith(".rar");
        }

        public static SiteResult ToResult(GhislerEntry e, PluginInfo p)
        {
            var r = new SiteResult();
            r.Found = true;
            r.Source = "ghisler:" + e.Name;
            r.Title = e.Name;
            r.Version = e.Version;
            r.DownloadUrl = e.Url;   // may be a github.com page rather than an archive
            r.Updated = e.Date;
            r.Category = e.Type;

            // When the link is a GitHub page rather than an archive, the release details
            // (version, download and SHA-256) are taken from GitHub instead.
            if (!IsArchive(e.Url))
            {
                var m = Regex.Match(e.Url, @"github\.com/([\w.\-]+)/([\w.\-]+)", RegexOptions.IgnoreCase);
                // When p is null the GitHub lookup is skipped.
                if (m.Success && p != null)
                {
                    var viaGh = GitHub.Fetch(m.Groups[1].Value + "/" + m.Groups[2].Value, p);
                    if (viaGh.Found)
                    {
                        // GitHub's version replaces the index version. Its date is used only when
                        // it has one.
                        r.Version = viaGh.Version;
                        r.DownloadUrl = viaGh.DownloadUrl;
                        r.Sha256 = viaGh.Sha256;
                        r.Updated = viaGh.Updated ?? e.Date;
                        return r;
                    }
                }
                // Otherwise the page may still carry its own archive link; else the index link stays.
                r.DownloadUrl = ArchiveOnPage(e.Url, e.Name) ?? e.Url;
            }
            return r;
        }

        // A plugin page that links a build archive directly. Only what the page links is returned:
        // never invents a URL.
        static string ArchiveOnPage(string pageUrl, string name)
        {
            string html;
            // Any failure, not only a 404, gives null here rather than an exception.
            try { html = TcNet.GetText(pageUrl); } catch { return null; }
            if (html == null) return null;
            var found = new List<string>();
            // A query or fragment after the extension is allowed, but the captured URL drops it.
            // For example, "tool.zip?raw=1" gives "tool.zip".
            foreach (Match m in Regex.Matches(html, @"href=""([^""]+?\.(?:zip|7z|rar))(?:[?#][^""]*)?""", RegexOptions.IgnoreCase))
            {
                Uri href;
                if (!Uri.TryCreate(new Uri(pageUrl), WebUtility.HtmlDecode(m.Groups[1].Value), out href)) continue;
                // Source archives are skipped; an archive named after the plugin is preferred below.
                var file = System.IO.Path.GetFileName(href.AbsolutePath);
                // For example, "plugin-src.zip" and "source_1.2.7z" are skipped. "resource.zip" is
                // kept because "source" must start the name or follow a separator.
                if (Regex.IsMatch(file, @"(?i)(^|[-_. 0-9])(src|source|sources)([-_. 0-9]|\.|$)")) continue;
                found.Add(href.ToString());
            }
            var key = TcNet.Normalize(name);
            // For example, name "PDF Seek" gives key "pdfseek", which is found in "pdfseek64zip"
            // from "PDFSeek_64.zip".
            return found.FirstOrDefault(u =>
                TcNet.Normalize(System.IO.Path.GetFileName(new Uri(u).AbsolutePath)).Contains(key))
                ?? found.FirstOrDefault();           // else the page's first archive
        }

        /// <summary>
        /// The values must equal index display names exactly, compared without case.
        /// </summary>
        static readonly Dictionary<string, string> Alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "MediaAudio2", "Windows Media Audio 2 (MP3)" },
            { "wpdplug", "Windows Media Audio 2 (MP3)" }
        };

        public static SiteResult Find(PluginInfo p, string exactName)
        {
            var idx = Index();
            var types = p.Types.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            GhislerEntry hit = null;

            // An exact name is matched as given, preferring an entry of one of the plugin's types.
            if (!string.IsNullOrEmpty(exactName))
                hit = idx.FirstOrDefault(x => x.Name.Equals(exactName, StringComparison.OrdinalIgnoreCase)
                                           && types.Contains(x.Type))
                   ?? idx.FirstOrDefault(x => x.Name.Equals(exactName, StringComparison.OrdinalIgnoreCase));
            else
            {
                // Aliases first, then a normalised name match within the plugin's types.
                var names = p.NameVariants();
                // The first name variant that has an alias decides, in NameVariants order.
                string alias = names.Select(n => { string a; return Alias.TryGetValue(n, out a) ? a : null; })
                                    .FirstOrDefault(a => a != null);
                if (alias != null)
                    hit = idx.FirstOrDefault(x => x.Name.Equals(alias, StringComparison.OrdinalIgnoreCase));
                else
                    hit = idx.FirstOrDefault(x => types.Contains(x.Type)
                        && names.Any(n => TcNet.Matches(x.Name, n, types)));
            }
            return hit == null ? new SiteResult() : ToResult(hit, p);
        }
    }
}
