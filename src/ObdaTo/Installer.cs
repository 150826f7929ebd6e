/*
 * Downloads a release archive into a temp folder and installs its files into a plugin directory.
 * Download streams the response into DownloadDir under a name built from slug and version,
 * reporting progress as it goes. Install then works out the container type from its first bytes
 * and extracts it into a fresh staging folder, using the built-in ZIP reader first and an external
 * 7-Zip otherwise. It locates the folder holding the plugin with FindRoot and moves the files into
 * place. Each replaced file is first renamed to a backup, so a failure rolls every move back.
 * ArchiveDate, Sha256Of and CommanderRunning are standalone helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ObdaTo
{
    internal static class Installer
    {
        /// <summary>
        /// Shared by downloaded archives and staging folders; Download and Install create it on
        /// demand.
        /// </summary>
        public static string DownloadDir
        {
            get { return Path.Combine(Path.GetTempPath(), "ObdaTo"); }
        }

        /// <summary>The archive's Last-Modified, or null when the server doesn't have one.</summary>
        public static DateTime? ArchiveDate(string url)
        {
            var req = TcNet.Request(url);
            // A HEAD request fetches only the headers, so the archive itself is not transferred.
            req.Method = "HEAD";
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                // LastModified gives the current time when the header is missing.
                if (string.IsNullOrEmpty(resp.Headers[HttpResponseHeader.LastModified])) return null;
                var s = resp.LastModified;
                // Dates in or before 1980, or more than a day ahead of the local clock, are
                // treated as bogus and give null; the one-day slack allows for small clock and
                // time-zone differences.
                return (s.Year > 1980 && s <= DateTime.Now.AddDays(1)) ? (DateTime?)s : null;
            }
        }

        public static string Sha256Of(string file)
        {
            // Hashes the whole file and returns 64 lowercase hex digits; for example, bytes 0x0A
            // 0xFF come out of BitConverter as "0A-FF" and end up as "0aff".
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Download the release and return the temp file path.</summary>
        public static string Download(string url, string slug, string version,
                                      Action<long, long> progress)
        {
            Directory.CreateDirectory(DownloadDir);
            // Every character other than a word character, dot or hyphen becomes an underscore, so
            // the name holds no path separators; for example, slug "my plug" and version "1.0/b"
            // give "my_plug-1.0_b".
            string safe = Regex.Replace(slug + "-" + version, @"[^\w.\-]", "_");
            string path;
            using (var resp = (HttpWebResponse)TcNet.Request(url).GetResponse())
            {
                // Take the archive type from the final URL, else assume ZIP.
                string ext = Path.GetExtension(resp.ResponseUri.AbsolutePath).ToLowerInvariant();
                // The extension must be 2 to 6 characters including the dot and made only of
                // letters, digits and dots; for example, "/dl" has none and falls back to ".zip",
                // and "/x.tar.gz" gives ".gz".
                if (ext.Length < 2 || ext.Length > 6 || ext.Any(c => !char.IsLetterOrDigit(c) && c != '.'))
                    ext = ".zip";
                path = Path.Combine(DownloadDir, safe + ext);
                // A leftover download of the same slug and version is replaced.
                if (File.Exists(path)) File.Delete(path);

                using (var input = resp.GetResponseStream())
                using (var output = File.Create(path))
                {
                    var buffer = new byte[81920];
                    // ContentLength is -1 when the server sends no length, so progress callbacks
                    // may receive a total of -1.
                    long got = 0, total = resp.ContentLength;
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        got += n;
                        // Called after every chunk with the running byte count, not the chunk
                        // size.
                        if (progress != null) progress(got, total);
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Backslashes are normalised first; then absolute paths, any colon, and any ".." segment
        /// are rejected. For example, "a\..\b" and "C:x" are unsafe, but "a/b..c" is not.
        /// </summary>
        private static bool Unsafe(string entryName)
        {
            string name = entryName.Replace('\\', '/');
            return name.StartsWith("/") || name.IndexOf(':') >= 0 ||
                   name.Split('/').Any(part => part == "..");
        }

        // Identify the container by its magic bytes, not by the file name.
        private static string Kind(string file)
        {
            var head = new byte[6];
            int n;
            using (var fs = File.OpenRead(file)) n = fs.Read(head, 0, 6);
            // ZIP is recognised from two signature bytes but still needs four bytes read; 7z needs
            // all six and RAR four. Anything else gives null, which Install rejects.
            if (n >= 4 && head[0] == 0x50 && head[1] == 0x4B)
                return "zip";
            if (n >= 6 && head[0] == 0x37 && head[1] == 0x7A && head[2] == 0xBC &&
                head[3] == 0xAF && head[4] == 0x27 && head[5] == 0x1C)
                return "7z";
            if (n >= 4 && head[0] == 0x52 && head[1] == 0x61 && head[2] == 0x72 && head[3] == 0x21)
                return "rar";
            return null;
        }

        /// <summary>
        /// Returns the first existing 7z.exe, 7zz.exe or 7za.exe, searching each PATH entry in
        /// order, then the 7-Zip folder under each Program Files variable, then the scoop app
        /// folders; returns null when none exists.
        /// </summary>
        public static string FindSevenZip()
        {
            // Where a scoop install hides: a "current" junction inside some scoop dir,
            // in either layout - %SCOOP%, %SCOOP_GLOBAL%, or the default profile location.
            var candidates = new List<string>();
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                if (dir.Trim().Length > 0)
                    candidates.Add(dir.Trim().Trim('"'));
            foreach (var env in new[] { "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432" })
            {
                var root = Environment.GetEnvironmentVariable(env);
                if (!string.IsNullOrEmpty(root)) candidates.Add(Path.Combine(root, "7-Zip"));
            }
            var scoopDirs = new List<string>();
            foreach (var env in new[] { "SCOOP", "SCOOP_GLOBAL" })
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(env)))
                    scoopDirs.Add(Environment.GetEnvironmentVariable(env));
            // The profile location is added even when SCOOP is set; an unset USERPROFILE leaves a
            // relative "scoop" path.
            scoopDirs.Add(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "", "scoop"));
            foreach (var scoopDir in scoopDirs)
                foreach (var app in new[] { "7zip", "7zip-zstd", "7zip-beta" })
                    candidates.Add(Path.Combine(scoopDir, "apps", app, "current"));

            foreach (var dir in candidates)
                foreach (var name in new[] { "7z.exe", "7zz.exe", "7za.exe" })
                    try
                    {
                        var file = Path.Combine(dir, name);
                        if (File.Exists(file)) return file;
                    }
                    catch { }
            return null;
        }

        private static void ExtractWithSevenZip(string archive, string dir)
        {
            var exe = FindSevenZip();
            if (exe == null) throw new SevenZipMissingException();
            // The x command keeps the archive's folder layout, -y answers prompts with yes, and -o
            // sets the output folder; the quotes let paths contain spaces.
            var psi = new ProcessStartInfo(exe,
                "x -y -bd -o\"" + dir + "\" \"" + archive + "\"")
                { UseShellExecute = false, CreateNoWindow = true,
                  RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Standard output is discarded; the error text only feeds the exception message.
                p.StandardOutput.ReadToEnd();
                var err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // Exit codes 0 and 1 both pass; any higher code throws with 7-Zip's trimmed error
                // text.
                if (p.ExitCode > 1)
                    throw new InvalidDataException("7-Zip: " + err.Trim());
            }
        }

        // The archive may nest the files in a directory; find where the inf lives.
        private static string FindRoot(string dir)
        {
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            // Depth is the count of backslashes, so the shallowest pluginst.inf wins; for example,
            // work\pkg\pluginst.inf beats work\pkg\x64\pluginst.inf.
            Func<string, int> depth = f => f.Count(c => c == '\\');
            var inf = files.Where(f => Path.GetFileName(f)
                .Equals("pluginst.inf", StringComparison.OrdinalIgnoreCase))
                .OrderBy(depth).FirstOrDefault();
            // Some authors ship a bare plugin without an installer script.
            var bare = inf ?? files
                .Where(f => Array.IndexOf(TcInstall.PluginExt,
                           Path.GetExtension(f).ToLowerInvariant()) >= 0)
                .OrderBy(depth).FirstOrDefault();
            // When there is no inf, the shallowest file with an extension in TcInstall.PluginExt
            // fixes the root instead. The returned folder becomes the base for relative paths in
            // Install.
            if (bare == null)
                throw new InvalidDataException("no plugin in archive");
            return Path.GetDirectoryName(bare);
        }

        /// <summary>Extract into pluginDir, keeping existing plugin inis.</summary>
        public static int Install(string archive, string pluginDir, bool onlyOwnBitness = false,
                                  bool host64 = true, bool onlyExisting = false)
        {
            // Returns the number of files moved into pluginDir. onlyOwnBitness drops files that
            // Bitness.IsOtherBitness flags for host64, and onlyExisting keeps only files already
            // present.
            string kind = Kind(archive);
            if (kind == null) throw new InvalidDataException("not a ZIP, 7z or RAR archive");
            Directory.CreateDirectory(pluginDir);
            // A unique staging folder per call keeps installs apart; the finally block deletes it
            // in every outcome.
            var stage = Path.Combine(DownloadDir, "stage-" + Guid.NewGuid().ToString("N"));
            var work = Path.Combine(stage, "x");
            // Lists files in the order they were placed, so the catch block can undo them newest
            // first.
            var moved = new List<string[]>();                 // dest, backup-or-null
            try
            {
                Directory.CreateDirectory(work);
                if (kind == "zip")
                {
                    IList<string> bad;
                    using (var z = ZipFile.OpenRead(archive))
                        bad = z.Entries.Where(e => Unsafe(e.FullName)).Select(e => e.FullName).ToList();
                    if (bad.Count > 0) throw new InvalidDataException("Unsafe path in archive: " + bad[0]);
                    try
                    {
                        ZipFile.ExtractToDirectory(archive, work);
                    }
                    catch (InvalidDataException)
                    {
                        // .NET's zip reader rejects some compression methods: let 7-Zip try.
                        if (FindSevenZip() == null) throw new UnsupportedZipException();
                        // The output of the failed extraction is wiped so that 7-Zip starts from
                        // an empty folder.
                        Directory.Delete(work, true);
                        Directory.CreateDirectory(work);
                        ExtractWithSevenZip(archive, work);
                    }
                }
                else
                    ExtractWithSevenZip(archive, work);

                var root = FindRoot(work);

                // Filtering happens before any move, so the count and the rollback cover only
                // files actually placed.
                var files = new List<string>();
                foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    // Gives the path relative to root; for example, root "C:\t\x\pkg" and file
                    // "C:\t\x\pkg\sub\a.wfx" give "sub\a.wfx". TrimEnd keeps the arithmetic right
                    // when root ends in a backslash.
                    string rel = file.Substring(root.TrimEnd('\\').Length + 1);
                    if (Path.GetExtension(rel).Equals(".ini", StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(Path.Combine(pluginDir, rel)))
                        continue;                             // never clobber the user's plugin config
                    if (onlyOwnBitness && Bitness.IsOtherBitness(file, host64))
                        continue;                             // the dependency pass for this host
                    if (onlyExisting && !File.Exists(Path.Combine(pluginDir, rel)))
                        continue;                             // only update what's there
                    files.Add(rel);
                }

                foreach (string file in files)
                {
                    var dest = Path.Combine(pluginDir, file);
                    var src = Path.Combine(root, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    string backup = null;
                    if (File.Exists(dest))
                    {
                        // An existing file is renamed to a .obdato-old backup, replacing any stale
                        // one, so that it can be restored later.
                        backup = dest + ".obdato-old";
                        if (File.Exists(backup)) File.Delete(backup);
                        File.Move(dest, backup);
                    }
                    // Recorded before the new file moves, so a failing File.Move still gets its
                    // backup restored.
                    moved.Add(new[] { dest, backup });
                    File.Move(src, dest);
                }
                // Backups are removed only once every file is in place; a backup that cannot be
                // deleted is left behind silently.
                foreach (var m in moved)
                    if (m[1] != null) try { File.Delete(m[1]); } catch { }
                return files.Count;
            }
            catch
            {
                for (int i = moved.Count - 1; i >= 0; i--)    // put the old files back
                    try
                    {
                        // Deleting the new file first frees the name for the backup. Errors are
                        // swallowed per entry so one failure does not stop the rest, and the
                        // original exception is rethrown.
                        if (File.Exists(moved[i][0])) File.Delete(moved[i][0]);
                        if (moved[i][1] != null && File.Exists(moved[i][1]))
                            File.Move(moved[i][1], moved[i][0]);
                    }
                    catch { }
                throw;
            }
            finally
            {
                // A failed cleanup is ignored so that it cannot replace the result or the
                // exception.
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
            }
        }

        /// <summary>
        /// True when a TOTALCMD64 or TOTALCMD process runs from commanderDir, compared
        /// case-insensitively without trailing backslashes. A process whose main module cannot be
        /// read counts as running, and each Process object is disposed.
        /// </summary>
        public static bool CommanderRunning(string commanderDir)
        {
            foreach (var name in new[] { "TOTALCMD64", "TOTALCMD" })
                foreach (var p in Process.GetProcessesByName(name))
                using (p)
                    try
                    {
                        string dir = Path.GetDirectoryName(p.MainModule.FileName).TrimEnd('\\');
                        if (string.Equals(dir, commanderDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { return true; }    // cannot tell: assume it is ours
            return false;
        }
    }
}
