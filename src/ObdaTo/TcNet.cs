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
    // totalcmd.net — the reliable source: a stable per-plugin page, a search box, and an RSS feed.
    // Everything here is screen-scraping, which is all this site offers, so each parser is kept
    // deliberately small and tolerant; a field that fails to parse comes back empty rather than throwing.
    internal class SiteResult
    {
        public bool Found;
        public string Source;          // where the data came from
        public string Slug;
        public string Title;
        public string Version;
        public string DownloadUrl;
        public string Sha256;          // from the page, not recomputed
        public string Size;
        public string Contains;        // the note under the file name, e.g. ".wdx plugin + .lua script"
        public string Category;        // space-separated: wlx wcx wdx wfx
        public DateTime? Updated;
    }

    internal static class TcNet
    {
        public const string Base = "https://totalcmd.net";

        /// <summary>
        /// The slug is appended unescaped, so callers pass one already in URL form.
        /// </summary>
        public static string PluginUrl(string slug) { return Base + "/plugins/" + slug; }

        public static HttpWebRequest Request(string url)
        {
            var r = (HttpWebRequest)HttpWebRequest.Create(url);
            // Names the project and carries a contact URL rather than imitating a browser.
            r.UserAgent = "ObdaTo/1.0 (+https://maker.example)";
            // Both limits are in milliseconds: 25 seconds for the connection and 25 seconds for
            // each read.
            r.Timeout = 25000;
            r.ReadWriteTimeout = 25000;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return r;
        }

        public static string GetText(string url)
        {
            try
            {
                using (var resp = (HttpWebResponse)Request(url).GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                // Only a genuine "not there" is a miss. Timeouts, connection failures, SSL problems
                // and rate limiting must propagate, or an unreachable site masquerades as a plugin
                // that totalcmd.net does not carry — a false answer that looks just like success.
                var hr = ex.Response as HttpWebResponse;
                // A timeout or connection failure carries no response, so hr is null and the
                // exception is rethrown.
                if (hr != null && (hr.StatusCode == HttpStatusCode.NotFound
                                || hr.StatusCode == HttpStatusCode.Gone))
                {
                    hr.Close();                       // frees the pooled connection
                    return null;
                }
                throw;
            }
        }

        internal static string Text(string html)
        {
            // Tags are stripped before entities are decoded, so "&lt;b&gt;" survives as literal
            // "<b>" text. For example, "Foo <b>1.2</b> &amp; bar" becomes "Foo 1.2 & bar".
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", "")).Trim();
        }

        // The page is the same whether the name was typed, guessed, or reached by search, so they all
        // end up here.
        public static SiteResult ParsePage(string html, string slug)
        {
            var r = new SiteResult();

            // The lazy title group ends at the first version span, so any markup inside the
            // heading before it is kept and then stripped by Text.
            var h = Regex.Match(html, "<h1>(.*?)<span class=\"ver\">([^<]*)</span>", RegexOptions.Singleline);
            // The result comes back with Found false, which FetchPage and Resolve treat as a miss.
            if (!h.Success) return r;          // no heading = not a plugin page
            r.Title = Text(h.Groups[1].Value);
            r.Version = Text(h.Groups[2].Value);
            r.Slug = slug;
            r.Source = "tcnet:" + slug;

            // The file link is the primary block button labelled "Download", with the size beside it.
            var d = Regex.Match(html, "<a class=\"btn btn-primary btn-block\" href=\"([^\"]+)\"[^>]*>\\s*Download\\s*(?:<small>([^<]*)</small>)?", RegexOptions.Singleline);
            // The href is decoded because "&amp;" appears in attribute values. Size is "" when the
            // small tag is absent.
            if (d.Success) { r.DownloadUrl = WebUtility.HtmlDecode(d.Groups[1].Value); r.Size = d.Groups[2].Value; }

            // Only exactly 64 hex digits between the tags are accepted. The value is stored
            // lowercase.
            var hsh = Regex.Match(html, "class=\"file-hash\">([0-9a-fA-F]{64})<");
            if (hsh.Success) r.Sha256 = hsh.Groups[1].Value.ToLowerInvariant();

            // The site's tags, mapped to the plugin file extensions.
            var tags = new List<string>();
            foreach (Match m in Regex.Matches(html, "<span class=\"tag tag-(lister|packer|content|fsplugin)\""))
            {
                var g = m.Groups[1].Value;
                // The regex admits only these four tags, so anything that reaches the last branch
                // is fsplugin.
                var cat = g == "lister" ? "wlx" : g == "packer" ? "wcx" : g == "content" ? "wdx" : "wfx";
                // A repeated tag is listed once, in order of first appearance. For example,
                // content, lister, content gives "wdx wlx".
                if (!tags.Contains(cat)) tags.Add(cat);
            }
            r.Category = string.Join(" ", tags);

            var u = Regex.Match(html, "<dt>Updated</dt>\\s*<dd>([^<]+)</dd>");
            if (u.Success)
            {
                DateTime dt;
                // Any other date format leaves Updated null without failing the page.
                if (DateTime.TryParseExact(u.Groups[1].Value.Trim(), new[] { "d MMM yyyy", "dd MMM yyyy" },
                                           CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    r.Updated = dt;
            }

            var nt = Regex.Match(html, "class=\"pkg-note\">([^<]*)<");
            if (nt.Success) r.Contains = Text(nt.Groups[1].Value);

            // Found is set once the heading matched, even if download, hash, tags and date all
            // missed.
            r.Found = true;
            return r;
        }

        public static SiteResult FetchPage(string slug)
        {
            var html = GetText(PluginUrl(slug));
            // Only a 404 or 410 gives Found false here. Other failures throw.
            return html == null ? new SiteResult() : ParsePage(html, slug);
        }

        // totalcmd.net name search: /plugins?q=<term>. Returns title/version/slug for each hit.
        public class Hit { public string Slug, Title, Version; }

        public static List<Hit> Search(string query)
        {
            var hits = new List<Hit>();
            // The query is escaped so that spaces or "&" in a name stay inside the q parameter.
            var html = GetText("https://totalcmd.net/plugins?q=" + Uri.EscapeDataString(query));
            if (html == null) return hits;
            foreach (Match m in Regex.Matches(html,
                "<h3 class=\"card-title\"><a href=\"" + Regex.Escape(Base) + "/plugins/([^\"]+)\">([^<]+)</a>\\s*<span class=\"ver\">([^<]*)</span>"))
                hits.Add(new Hit { Slug = WebUtility.HtmlDecode(m.Groups[1].Value),
                                   Title = WebUtility.HtmlDecode(m.Groups[2].Value).Trim(),
                                   Version = m.Groups[3].Value.Trim() });
            return hits;
        }

        // The RSS feed is the whole catalogue in one request: slug -> display name.
        public static Dictionary<string, string> Feed()
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var xml = GetText("https://totalcmd.net/rss.xml");
            // Null means 404 or 410. An empty map then makes step 3 find nothing.
            if (xml == null) return names;
            foreach (Match i in Regex.Matches(xml,
                "<item>\\s*<title>(.*?)</title>\\s*<link>" + Regex.Escape(Base) + "/plugins/([^<]+)</link>",
                RegexOptions.Singleline))
            {
                var t = WebUtility.HtmlDecode(i.Groups[1].Value);
                // For example, "Command Line v2.1.0" becomes "Command Line".
                t = Regex.Replace(t, "\\s+v?\\d[\\w.\\-]*$", "").Trim();   // strip trailing version
                // A later item with the same slug, compared without case, overwrites the earlier
                // one.
                names[i.Groups[2].Value] = t;
            }
            return names;
        }

        // Names are compared with case, spaces, underscores and punctuation removed, so "CommandLine",
        // "Command Line", "command-line" and "COMMAND_LINE" all meet in the middle.
        public static string Normalize(string s)
        {
            // Null gives "". For example, "COMMAND_LINE" becomes "commandline".
            return Regex.Replace(s ?? "", "[^a-z0-9]", "", RegexOptions.IgnoreCase).ToLowerInvariant();
        }

        // Known renames: installed name -> site slug.
        // Kept tiny and exact: a wrong entry here would silently point a plugin at
        // somebody else's page, which is worse than finding nothing.
        static readonly Dictionary<string, string> Alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "TCSumatraPDF", "wlx_TCSumatraPDF" },
            { "uLister", "oilister" },
            { "PlantUmlWebView", "PlantUML_Lister" },
            { "ADB", "android_adb" },
            { "ADBPlugin", "android_adb" }
        };

        public static SiteResult Resolve(PluginInfo p, string savedSlug, Dictionary<string, string> feed)
        {
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each slug is fetched at most once per Resolve across all steps, compared without
            // case. Repeats and empty slugs return null without a request.
            Func<string, SiteResult> fetch = slug =>
            {
                if (string.IsNullOrEmpty(slug) || !tried.Add(slug)) return null;
                var r = FetchPage(slug);
                return r.Found ? r : null;
            };

            // 1. the slug this plugin resolved to last time
            if (!string.IsNullOrEmpty(savedSlug))
            { var r = fetch(savedSlug); if (r != null) return r; }

            // Every name this plugin is known by: its own name first, then the others.
            var names = new List<string> { p.Name };
            foreach (var n in p.Names)
                if (!names.Contains(n, StringComparer.OrdinalIgnoreCase)) names.Add(n);
            var types = p.Types.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // 2. known renames, checked before any guessing or network search
            foreach (var n in names)
            {
                string slug;
                // Like the saved slug, an alias hit is returned without a Plausible check.
                if (Alias.TryGetValue(n, out slug) && fetch(slug) is SiteResult r) return r;
            }

            // 3. the site's own catalogue: every entry whose name matches is fetched and checked.
            if (feed != null)
                foreach (var kv in feed)
                {
                    // The map has no defined order, so the first plausible entry in enumeration
                    // order wins.
                    if (names.Any(n => Matches(kv.Value, n, types)))
                        if (fetch(kv.Key) is SiteResult r && Plausible(r, names, types))
                            return r;
                }

            // 4. composed slug guesses
            var guesses = new List<string>();
            foreach (var n in names)
            {
                // Only spaces are removed. Hyphens and underscores stay in the guesses.
                var bare = n.Replace(" ", "");
                guesses.Add(bare.ToLowerInvariant());           // rtfviewer, commandline, pdfseek
                guesses.Add(bare);                              // CommandLine, PDFSeek
                // The check is > 0, so only a space after the first character adds a hyphenated
                // guess.
                if (n.IndexOf(' ') > 0)
                    guesses.Add(n.Replace(" ", "-").ToLowerInvariant());  // command-line
                foreach (var t in types)
                {
                    // RemoveEmptyEntries guarantees t is non-empty, so t[0] exists. For "PDF Seek"
                    // with wdx this step yields PDFSeekWdx, pdfseekwdx and wdx_PDFSeek.
                    var T = char.ToUpperInvariant(t[0]) + t.Substring(1);
                    guesses.Add(bare + T);                      // CommandLineWdx, PDFSeekWdx
                    guesses.Add(bare.ToLowerInvariant() + t);   // commandlinewdx
                    guesses.Add(t + "_" + bare);                // wdx_CommandLine, wcx_7Zip, wlx_SumatraPDF
                }
            }
            // The list may repeat itself. fetch skips the repeats.
            foreach (var g in guesses)
            { var r = fetch(g); if (r != null && Plausible(r, names, types)) return r; }

            // 5. site search, as the last resort. Insert word breaks from CamelCase and from -/_
            //    separators, and try both forms.
            var terms = new List<string>();
            foreach (var n in names)
            {
                terms.Add(n);
                // For example, "PdfSeek_Plugin" gives "Pdf Seek Plugin". Only a lower-to-upper
                // change splits, so "PDFSeek" stays whole.
                var split = Regex.Replace(n.Replace("_", " ").Replace("-", " "), "([a-z])([A-Z])", "$1 $2");
                if (split != n) terms.Add(split);
            }
            foreach (var term in terms.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var hits = Search(term);
                // Keep only hits whose title or slug matches one of our names; a single
                // remaining candidate is taken.
                var cands = hits.Where(h =>
                    names.Any(n => Matches(h.Title, n, types) || Matches(h.Slug, n, types)))
                    .Select(h => h.Slug).Distinct().ToList();
                // Zero or several distinct candidates give nothing for this term. Ambiguity is
                // never settled by picking one.
                if (cands.Count == 1)
                { var r = fetch(cands[0]); if (r != null && Plausible(r, names, types)) return r; }
            }
            return new SiteResult();
        }

        // The match is exact after normalisation, with the kind suffixes allowed on either side.
        internal static bool Matches(string siteName, string name, string[] types)
        {
            var t = Normalize(siteName);
            var n = Normalize(name);
            // With types wdx, a site name "CommandLine Wdx" matches "Command Line" because
            // "commandlinewdx" equals n + "wdx".
            if (t == n) return true;
            foreach (var k in types)
                if (t == n + k || t == k + n) return true;
            return false;
        }

        // Protects against matching the wrong plugin: the title or slug must agree with one of our
        // names, and the site's categories (when given) with our types.
        static bool Plausible(SiteResult r, List<string> names, string[] types)
        {
            var t = Normalize(r.Title);
            bool titleOk = names.Any(n => { var x = Normalize(n);
                // Either name may be a prefix of the other, but containment is checked only for
                // ours inside the title.
                return t == x || t.StartsWith(x, StringComparison.Ordinal) || x.StartsWith(t, StringComparison.Ordinal)
                               || t.IndexOf(x, StringComparison.Ordinal) >= 0; });
            // A failed title check can still pass if the slug matches one of the names.
            if (!titleOk && !names.Any(n => Matches(r.Slug, n, types))) return false;
            var cats = (r.Category ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The check passes when the page lists no categories or no types are known. Otherwise
            // at least one must overlap.
            return cats.Length == 0 || types.Length == 0 || cats.Any(c => types.Contains(c));
        }

        // A slug may be given bare or as a full URL; accept either.
        public static string SlugFromInput(string input)
        {
            input = (input ?? "").Trim();
            // For example, ".../plugins/foo?x=1" gives "foo".
            var m = Regex.Match(input, @"totalcmd\.net/plugins/([^/?#\s]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
            // Bare input must be word characters, dots or hyphens. Empty or any other input gives
            // null.
            return Regex.IsMatch(input, @"^[\w.\-]+$") ? input : null;
        }
    }
}
