using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Globalization;

namespace ObdaTo
{
    /// <summary>
    /// Plugin releases hosted on GitHub.
    /// Source spec: "github:owner/repo" - resolves via the GitHub Releases API.
    /// </summary>
    static class GitHub
    {
        /// <summary>
        /// Empty means no token; SetToken keeps this non-null.
        /// </summary>
        private static string token = "";

        // ""=not tried yet, "ok"=works, "invalid"=rejected (use anonymously).
        // Volatile: background update-check thread reads it while the UI thread writes.
        private static volatile string tokenState = "";

        public static string TokenState
        {
            get { return tokenState; }
        }

        public static void SetToken(string value)
        {
            // Null becomes empty. The state resets so a newly entered token is tried again even
            // after the previous one was marked invalid.
            token = (value ?? "").Trim();
            tokenState = "";
        }

        public static bool HasToken
        {
            get { return token.Length > 0; }
        }

        public static string ActiveToken
        {
            // A rejected token stays saved but is not sent, so callers fall back to anonymous
            // requests.
            get { return (tokenState == "invalid") ? "" : token; }
        }

        // The configured token was refused - stop sending it.
        public static void MarkInvalid()
        {
            tokenState = "invalid";
        }

        // A GitHub API request, with the token sent as Bearer when there is one.
        private static HttpWebRequest ApiRequest(string url, string useToken)
        {
            HttpWebRequest req = TcNet.Request(url);
            req.Accept = "application/vnd.github+json";
            if (!string.IsNullOrEmpty(useToken))
                req.Headers["Authorization"] = "Bearer " + useToken;
            return req;
        }

        private static bool OutOfRequests(HttpWebResponse r)
        {
            // A 429 is always a rate limit. A 403 counts as one only when X-RateLimit-Remaining is
            // exactly "0"; any other 403 is read by Api as a refused token.
            return r != null && (r.StatusCode == (HttpStatusCode)429 ||
                (r.StatusCode == HttpStatusCode.Forbidden && r.Headers["X-RateLimit-Remaining"] == "0"));
        }

        // Returns the response body, or null for an unknown repo/release
        // (404/410) - that is normal, not an error.
        public static string Api(string url)
        {
            // Rejected token -> retry anonymously, keep it saved.
            string useToken = tokenState == "invalid" ? "" : token;
            // Runs at most twice: the retry path clears useToken first, and it only triggers while
            // a token is being sent.
            while (true)
            {
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)ApiRequest(url, useToken).GetResponse())
                    using (StreamReader stream = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string body = stream.ReadToEnd();
                        // Only a request that actually carried the current token can confirm it;
                        // an anonymous success leaves the state alone.
                        if (useToken.Length > 0 && useToken == token)
                            tokenState = "ok";
                        return body;
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse resp = ex.Response as HttpWebResponse;
                    // Without an HTTP response (DNS failure, timeout), the original error
                    // propagates unchanged.
                    if (resp == null)
                        throw;
                    // 401, or a 403 that is not a rate limit, with a token sent:
                    // treat the token as rejected and try again without it.
                    if (useToken.Length > 0 &&
                        (resp.StatusCode == HttpStatusCode.Unauthorized ||
                         (resp.StatusCode == HttpStatusCode.Forbidden && !OutOfRequests(resp))))
                    {
                        // A token replaced meanwhile through SetToken keeps its fresh state.
                        if (useToken == token) tokenState = "invalid";
                        useToken = "";
                        continue;
                    }
                    if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.Gone)
                    {
                        resp.Close();                 // frees the pooled connection
                        return null;
                    }
                    // A 403 reaching this point is either a rate limit or an anonymous refusal.
                    if (resp.StatusCode == HttpStatusCode.Forbidden || resp.StatusCode == (HttpStatusCode)429)
                        throw new InvalidOperationException("GitHub rate limit reached");
                    throw;
                }
            }
        }

        public class TokenInfo
        {
            // none - no token given
            // ok, invalid - GitHub's answer for a given token
            // offline - no usable answer from the GitHub API
            public string State;
            public int Limit;
            public int Remaining;   // of Limit, not a percentage

            public TokenInfo() { }
        }

        // Checks a token against /rate_limit and reads the core request limit
        // and how many requests are left.
        public static TokenInfo CheckToken(string value)
        {
            TokenInfo info = new TokenInfo { State = "none" };
            value = (value == null) ? "" : value.Trim();
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)ApiRequest("https://api.github.com/rate_limit", value).GetResponse())
                using (StreamReader stream = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    Dictionary<string, object> dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(stream.ReadToEnd());
                    Dictionary<string, object> resources = dict["resources"] as Dictionary<string, object>;
                    Dictionary<string, object> core = (resources != null) ? resources["core"] as Dictionary<string, object> : null;
                    if (core != null)
                    {
                        info.Limit = Convert.ToInt32(core["limit"], CultureInfo.InvariantCulture);
                        info.Remaining = Convert.ToInt32(core["remaining"], CultureInfo.InvariantCulture);
                    }
                    // An anonymous check still fills Limit and Remaining with the anonymous quota,
                    // but reports "none".
                    info.State = (value.Length > 0) ? "ok" : "none";
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                info.State = (resp != null && value.Length > 0 &&
                    (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden))
                    ? "invalid" : "offline";
            }
            catch (Exception) { info.State = "offline"; }
            return info;
        }

        // The token is stored encrypted with DPAPI for the current user.
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            try
            {
                // The "dpapi:" prefix marks the stored format; Unprotect strips exactly these 6
                // characters.
                return "dpapi:" + Convert.ToBase64String(
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception) { return ""; }  // refusing to store beats storing it readable
        }

        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            // A value without the prefix is never used as a token, not even as plain text.
            if (!stored.StartsWith("dpapi:", StringComparison.Ordinal)) return "";
            try
            {
                // Fails for another Windows user or machine, and the result is then an empty
                // token.
                return Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(Convert.FromBase64String(stored.Substring(6)), null,
                                            DataProtectionScope.CurrentUser));
            }
            catch (Exception) { return ""; }
        }

        // Release assets are the binary plugins (archives); source archives are
        // skipped. Prefer an asset whose name contains a plugin type and name.
        public static SiteResult Fetch(string repo, PluginInfo p)
        {
            string body = Api("https://api.github.com/repos/" + repo + "/releases/latest");
            // Found stays false, so Sources.Resolve moves on to the next site.
            if (body == null) return new SiteResult();   // no release

            Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);

            SiteResult r = new SiteResult();
            string version = Str(json, "tag_name");
            // Falls back to the release title when the tag is missing.
            if (string.IsNullOrEmpty(version)) version = Str(json, "name");

            // Found is set even if no asset matches, in which case DownloadUrl stays null.
            r.Found = true;
            r.Source = "github:" + repo;
            r.Title = repo;
            // Strips one leading v: "v1.2.0" becomes "1.2.0", "vv1" becomes "v1".
            r.Version = Regex.Replace(version ?? "", "^[vV]", "");
            DateTime published;
            // The timestamp is kept in UTC. If it cannot be parsed, Updated is left unset.
            if (DateTime.TryParse(Str(json, "published_at"), CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out published))
                r.Updated = published;

            List<Dictionary<string, object>> assets = new List<Dictionary<string, object>>();
            object assetsObj;
            if (json.TryGetValue("assets", out assetsObj) && assetsObj is IEnumerable)
            {
                foreach (object a in (IEnumerable)assetsObj)
                {
                    Dictionary<string, object> asset = a as Dictionary<string, object>;
                    if (asset == null) continue;
                    string name = Str(asset, "name") ?? "";
                    string ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
                    // The source marker must stand between delimiters: "plug-src.zip" and
                    // "x_sources.7z" are skipped, "resource.zip" is kept.
                    if ((ext == ".zip" || ext == ".7z" || ext == ".rar")
                        && !Regex.IsMatch(name, @"(?i)(^|[-_. ])(src|source|sources)([-_. ]|$)"))
                        assets.Add(asset);
                }
            }

            List<string> names = new List<string> { p.Name };
            names.AddRange(p.Names);
            // Types is space-separated, e.g. "wcx wdx" gives two entries.
            string[] types = (p.Types ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Pick order: type and name, type only, name only, then the first asset.
            Func<Dictionary<string, object>, bool> ofType = a =>
            {
                string name = Str(a, "name") ?? "";
                foreach (string t in types)
                    if (Regex.IsMatch(name, @"(?i)(^|[^a-z])" + t + @"([^a-z]|$)")) return true;
                return false;
            };
            Func<Dictionary<string, object>, bool> ofName = a =>
            {
                foreach (string n in names)
                    if (TcNet.Normalize(Str(a, "name")).Contains(TcNet.Normalize(n))) return true;
                return false;
            };
            Dictionary<string, object> pick =
                assets.FirstOrDefault(a => ofType(a) && ofName(a)) ??
                assets.FirstOrDefault(ofType) ??
                assets.FirstOrDefault(ofName) ??
                assets.FirstOrDefault();
            if (pick != null)
            {
                r.DownloadUrl = Str(pick, "browser_download_url");
                // Only a sha256 digest is used; "sha256:AB12" stores "ab12". Other algorithms
                // leave Sha256 unset.
                string digest = Str(pick, "digest");   // "sha256:<hex>"
                if (digest != null && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                    r.Sha256 = digest.Substring(7).ToLowerInvariant();
            }

            return r;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Invariant culture keeps numeric JSON values free of locale separators.
            return (d.TryGetValue(key, out v) && v != null) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }
    }
}
