using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace SelfUpdate
{
    // What the portable app knows about the world, from one GitHub call:
    // the newest tag, its downloadable EXE with its signature, and whether
    // this very copy may be replaced.
    internal sealed class UpdateInfo
    {
        public Version CurrentVersion;
        public Version LatestVersion;
        public bool UpdateAvailable;
        public string Mode;
        public string ReleaseUrl;
        public string Notes;
        public bool CanDownload;
        public string Reason = "";
        public long AssetSize;
        internal string AssetUrl;
        internal string SignatureUrl;
    }

    // The portable single-file flavour: download the newest EXE from GitHub,
    // verify the minisign signature against the public key baked into this
    // file, replace the running copy, relaunch. Scoop and managed
    // installations are left alone.
    internal sealed class Updater
    {
        // The minisign public key the releases are signed with.
        public const string PublicKey =
            "dW50cnVzdGVkIGNvbW1lbnQ6IG1pbmlzaWduIHB1YmxpYyBrZXk6IDlBN0Q2RDJCOUVBMDIwQTYK" +
            "UldTbUlLQ2VLMjE5bXBpOGFrcE4vTUozUGRBTFh4RzY2eHJtK25QeVdURE1pRnNadHlaSUtiMlIK";

        // A build's own programs are a few megabytes at most; anything larger is wrong.
        private const long MaxDownload = 268435456L; // 256 MB

        private const string RateLimited = "GitHub rate limit reached, try later";

        // Allowed to raise GitHub's rate limit per user instead of per host;
        // may return an empty string when there is no token. Only ever attached
        // to requests against the GitHub API itself.
        public static Func<string> ApiToken;

        public readonly string Repo;
        public readonly string AssetName;
        public readonly string ScoopName;
        public readonly Version Current;
        private readonly string exe;

        static Updater()
        {
            // OR adds TLS 1.2 without removing protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // GitHub no longer speaks TLS 1.0/1.1
        }

        public Updater(string repo, string assetName, string scoopName)
        {
            Repo = repo;
            AssetName = assetName;
            ScoopName = scoopName;
            exe = Process.GetCurrentProcess().MainModule.FileName;
            Version v = Assembly.GetEntryAssembly().GetName().Version;
            Current = new Version(v.Major, v.Minor, Math.Max(0, v.Build)); // release tags are Major.Minor.Patch
        }

        public string ReleasesPage { get { return "https://github.com/" + Repo + "/releases"; } }

        public string Mode { get { return DetectMode(exe); } }

        internal static string DetectMode(string path)
        {
            // Lowercase with backslashes only, so the substring checks match any casing and
            // separator.
            string p = path.ToLowerInvariant().Replace('/', '\\');
            if (p.Contains("\\scoop\\apps\\") || p.Contains("\\scoop\\persist\\")) return "scoop";
            string dir = Path.GetDirectoryName(path);
            string parent = Path.GetDirectoryName(dir);
            // A managed install is an EXE in a "bin" folder whose parent holds build.cmd or
            // build.ps1.
            bool managedInstall = string.Equals(Path.GetFileName(dir), "bin", StringComparison.OrdinalIgnoreCase)
                && parent != null && (File.Exists(Path.Combine(parent, "build.cmd"))
                    || File.Exists(Path.Combine(parent, "build.ps1")));
            if (managedInstall || p.Contains("\\program files")) return "unsupported";
            return "portable";
        }

        private static bool DirWritable(string dir)
        {
            string probe = Path.Combine(dir, ".update-probe");
            // Actually writing a file is the test; any failure counts as not writable.
            try { File.WriteAllText(probe, ""); File.Delete(probe); return true; }
            catch (Exception) { return false; }
        }

        private WebClient NewClient()
        {
            WebClient wc = new WebClient();
            wc.Headers[HttpRequestHeader.UserAgent] = AssetName.Replace(".exe", "") + "/" + Current;
            wc.Headers[HttpRequestHeader.Accept] = "application/vnd.github+json";
            wc.Encoding = Encoding.UTF8;
            return wc;
        }

        // Sends the user's token only while it helps and never past a 401.
        // Exceptions must not carry the URL: query strings may hold secrets.
        private Dictionary<string, object> FetchRelease()
        {
            string url = Environment.GetEnvironmentVariable("NORLEFEN_UPDATE_API");
            if (string.IsNullOrEmpty(url)) url = "https://api.github.com/repos/" + Repo + "/releases/latest";
            // The token goes only to the GitHub API, so an endpoint set through
            // NORLEFEN_UPDATE_API never receives it.
            string token = ApiToken != null && url.StartsWith("https://api.github.com/", StringComparison.Ordinal)
                ? ApiToken() : null;
            string json;
            while (true)
            {
                try
                {
                    using (WebClient wc = NewClient())
                    {
                        if (!string.IsNullOrEmpty(token)) wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                        json = wc.DownloadString(url);
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse resp = ex.Response as HttpWebResponse;
                    int status = resp == null ? 0 : (int)resp.StatusCode;
                    // 429, or 403 with no requests remaining, is a rate limit; any other 403 is
                    // treated as an authorisation problem.
                    bool limited = status == 429 || (status == 403 && resp.Headers["X-RateLimit-Remaining"] == "0");
                    // Loops at most twice: once the token is dropped, the next failure throws.
                    if (!string.IsNullOrEmpty(token) && (status == 401 || (status == 403 && !limited)))
                    { token = null; continue; } // stale or missing scope: retry anonymous
                    // Built from ex.Message only, never the URL.
                    throw new Exception(limited ? RateLimited : "could not reach GitHub: " + ex.Message);
                }
                break;
            }
            // Only a JSON object yields a Dictionary; any other shape fails the cast and is
            // reported as an unexpected answer.
            try { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json); }
            catch (Exception ex) { throw new Exception("unexpected answer from GitHub: " + ex.Message); }
        }

        internal static Version ParseVersion(string tag)
        {
            // E.g. "v1.4.2-beta+7" becomes 1.4.2, and "2" becomes "2.0" and then 2.0.0.
            string v = (tag ?? "").Trim().TrimStart('v', 'V');
            int cut = v.IndexOfAny(new char[] { '-', '+' });
            if (cut >= 0) v = v.Substring(0, cut); // pre-release and build numbers do not count
            Version parsed;
            // Version.TryParse needs at least two parts, hence the appended ".0".
            if (!Version.TryParse(v.Contains(".") ? v : v + ".0", out parsed))
                throw new Exception("release tag '" + tag + "' is not a version");
            return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // A missing key and a JSON null both read as "".
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }

        // One call to GitHub: what is out there, and whether this copy may act on it.
        public UpdateInfo Check()
        {
            Dictionary<string, object> release = FetchRelease();
            UpdateInfo info = new UpdateInfo();
            info.LatestVersion = ParseVersion(Str(release, "tag_name"));
            info.CurrentVersion = Current;
            info.UpdateAvailable = info.LatestVersion > Current;
            info.Mode = Mode;
            info.ReleaseUrl = Str(release, "html_url");
            string notes = Str(release, "body");
            info.Notes = notes.Length > 1500 ? notes.Substring(0, 1500) : notes;
            // With no newer version, Reason stays "" and CanDownload stays false.
            if (!info.UpdateAvailable) return info;
            if (info.Mode == "scoop")
            {
                info.Reason = "scoop";
                return info;
            }
            if (info.Mode != "portable")
            {
                info.Reason = "managed";
                return info;
            }
            Dictionary<string, object> asset = null, sig = null;
            object assets;
            // A missing or malformed assets list ends as "unsigned"; with duplicate names the last
            // one wins.
            if (release.TryGetValue("assets", out assets) && assets is object[])
                foreach (object o in (object[])assets)
                {
                    Dictionary<string, object> a = o as Dictionary<string, object>;
                    if (a == null) continue;
                    if (Str(a, "name") == AssetName) asset = a;
                    if (Str(a, "name") == AssetName + ".sig") sig = a;
                }
            // Both the EXE and its .sig must be present; a release without a signature is never
            // offered for download.
            if (asset == null || sig == null)
            {
                info.Reason = "unsigned";
                return info;
            }
            info.AssetSize = Convert.ToInt64(asset["size"]);
            info.AssetUrl = Str(asset, "browser_download_url");
            info.SignatureUrl = Str(sig, "browser_download_url");
            // Writability is probed last, only when a download would otherwise be allowed.
            if (!DirWritable(Path.GetDirectoryName(exe)))
            {
                info.Reason = "readonly";
                return info;
            }
            info.CanDownload = true;
            return info;
        }

        // The verified update waits next to the program until the user asks to
        // install it; a crash in between loses nothing but the download.
        private string StagedFile { get { return exe + ".new"; } }

        public void Prepare(UpdateInfo info, Action<long, long> progress)
        {
            if (!info.CanDownload) throw new Exception("this installation cannot be updated automatically");
            string signature;
            using (WebClient wc = NewClient())
                try { signature = wc.DownloadString(info.SignatureUrl); }
                catch (WebException ex) { throw new Exception("could not fetch the signature: " + ex.Message); }
            byte[] data = Download(info.AssetUrl, info.AssetSize, progress);
            // Verification runs on the bytes in memory, before anything is written.
            Minisign.Verify(data, signature, PublicKey); // a bad download never reaches the disk
            WriteAtomic(StagedFile, data);
            // The EXE is written before its signature; Install needs both files.
            WriteAtomic(StagedFile + ".sig", Encoding.ASCII.GetBytes(signature.Trim()));
        }

        // Bounded and streamed: a CDN blip must not hang the app or eat the RAM.
        private byte[] Download(string url, long expected, Action<long, long> progress)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = AssetName.Replace(".exe", "") + "/" + Current;
            req.Timeout = 120000; // bounds the connect + headers
            req.ReadWriteTimeout = 120000; // bounds every single read
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                {
                    // Content-Length is −1 when unknown; the size from the release is used
                    // instead.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : expected;
                    if (total > MaxDownload) throw new Exception("the download is too large");
                    // The cast cannot overflow because total is already capped at MaxDownload; 1
                    // MB is the initial capacity when the size is unknown.
                    MemoryStream ms = new MemoryStream(total > 0 ? (int)total : 1 << 20);
                    byte[] buf = new byte[65536];
                    Stopwatch clock = Stopwatch.StartNew();
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        // Checked per chunk, so a server that lies about its length still stops
                        // within 64 KB past the limit.
                        if (ms.Length > MaxDownload) throw new Exception("the download is too large");
                        // Progress fires at most every 80 ms, plus a final call so the UI always
                        // sees completion.
                        if (clock.ElapsedMilliseconds >= 80) { progress(ms.Length, total); clock.Restart(); }
                    }
                    progress(ms.Length, total);
                    return ms.ToArray();
                }
            }
            catch (WebException ex) { throw new Exception("download failed: " + ex.Message); }
            catch (IOException ex) { throw new Exception("download interrupted: " + ex.Message); }
        }

        private static void WriteAtomic(string path, byte[] data)
        {
            string tmp = path + ".part";
            File.WriteAllBytes(tmp, data);
            // File.Move does not overwrite, so the old file goes first; the .part name means a
            // half-written file never carries the final name.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        // The user asked for it: verify the very bytes that were staged, swap
        // them in and leave through a relaunch.
        public void Install()
        {
            if (Mode != "portable") throw new Exception("this installation cannot be updated automatically");
            byte[] data;
            string signature;
            // Any read failure is reported as a missing download.
            try { data = File.ReadAllBytes(StagedFile); signature = File.ReadAllText(StagedFile + ".sig"); }
            catch (Exception) { throw new Exception("no downloaded update found — download it again"); }
            // Verified again because the staged file may have changed on disk since Prepare.
            Minisign.Verify(data, signature, PublicKey); // nothing swaps in until the signature checks out
            SwapFiles(exe, StagedFile);
            TryDelete(StagedFile + ".sig");
            RelaunchLater(exe);
        }

        // The running file only gets renamed, never overwritten: Windows does
        // not let a running executable be overwritten. A new version that
        // cannot be put in place is undone, not left missing.
        internal static void SwapFiles(string current, string newFile)
        {
            string keep = current + ".old";
            // A leftover .old would make the Move below fail.
            TryDelete(keep); // left behind by the start before this one
            try { File.Move(current, keep); }
            catch (Exception ex) { throw new Exception("cannot move the running program aside: " + ex.Message); }
            try { File.Move(newFile, current); }
            catch (Exception ex)
            {
                // Rollback is best effort; its own failure is suppressed so the original error is
                // the one reported.
                try { File.Move(keep, current); } catch (Exception) { }
                throw new Exception("cannot put the new version in place: " + ex.Message);
            }
        }

        // Started hidden: a black console window would contradict the promise a
        // modern update makes.
        private static void RelaunchLater(string path)
        {
            // ping -n 3 waits about two seconds so this process can exit first; the empty "" is
            // start's window title, so the quoted path is not taken as one.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/C \"ping 127.0.0.1 -n 3 >nul & start \"\" \"" + path + "\"\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
            try { Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception ex) { throw new Exception("cannot restart: " + ex.Message); }
        }

        // Every start: the program did start, so the rollback copy and any
        // leftovers of a past update can go.
        public static void CleanupOld()
        {
            try
            {
                // If the module path cannot be read, cleanup is skipped silently.
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                TryDelete(exe + ".old");
                TryDelete(exe + ".new");
                TryDelete(exe + ".new.sig");
                TryDelete(exe + ".new.part");
            }
            catch (Exception) { }
        }

        private static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception) { }
        }
    }
}
