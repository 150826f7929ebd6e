using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ObdaTo
{
    // Our own messages, caught apart from other IO errors so the user sees
    // what actually went wrong.
    internal class UnsupportedZipException : Exception
    {
        public UnsupportedZipException() : base("ZIP uses a compression method that needs 7-Zip") { }
    }
    internal class SevenZipMissingException : Exception
    {
        public SevenZipMissingException() : base("7-Zip is needed for 7z and RAR archives") { }
    }

    /// <summary>
    /// Plugins built for the other bitness sitting next to a same-named twin
    /// for the host's bitness.
    /// </summary>
    static class Bitness
    {
        // The PE header's machine field, or 0 when the file is not a readable PE image.
        public static int Machine(string file)
        {
            try
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    byte[] dos = new byte[64];
                    // The DOS header is 64 bytes; the PE header offset (e_lfanew) sits at byte 60.
                    if (fs.Read(dos, 0, 64) < 64 || dos[0] != 'M' || dos[1] != 'Z') return 0;
                    int pe = BitConverter.ToInt32(dos, 60);
                    // The offset must lie past the DOS header and leave room for "PE\0\0" plus the
                    // 2-byte machine field.
                    if (pe < 64 || pe > fs.Length - 6) return 0;
                    fs.Position = pe;
                    byte[] hdr = new byte[6];
                    if (fs.Read(hdr, 0, 6) < 6 || hdr[0] != 'P' || hdr[1] != 'E' || hdr[2] != 0 || hdr[3] != 0) return 0;
                    // Little-endian: bytes 0x64 0x86 give 0x8664.
                    return hdr[4] | (hdr[5] << 8);
                }
            }
            catch { return 0; }  // unreadable (locked, gone, odd PE) - not ours to touch
        }

        // IMAGE_FILE_MACHINE_AMD64 / _ARM64 for 64-bit, _I386 for 32-bit
        private static bool Fits(int machine, bool host64)
        {
            return host64 ? (machine == 0x8664 || machine == 0xAA64) : (machine == 0x014C);
        }

        public static bool IsHost64(TcInstall tc)
        {
            bool certain;
            return IsHost64(tc, out certain);
        }

        // certain is false when neither a running TC nor the INI could tell.
        public static bool IsHost64(TcInstall tc, out bool certain)
        {
            // Stays true unless both the process check and the INI give no answer.
            certain = true;
            string dir = tc.CommanderDir;
            // A running TC from this install is the strongest answer.
            foreach (string name in new string[] { "TOTALCMD64", "TOTALCMD" })
                foreach (Process pr in Process.GetProcessesByName(name))
                using (pr)
                {
                    try
                    {
                        string mine = Path.GetDirectoryName(pr.MainModule.FileName).TrimEnd('\\');
                        // A running instance from another directory says nothing about this
                        // install.
                        if (String.Equals(mine, (dir ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                            return name == "TOTALCMD64";
                    }
                    catch { }  // elevated/other-user process - no access, no answer
                }
            // Zero means the INI gives no bitness.
            int bits = tc.IniBitness();
            if (bits != 0) return bits == 64;
            certain = false;
            // A guess: with no directory, assume 64-bit; otherwise go by whether the 64-bit
            // executable is present.
            return String.IsNullOrEmpty(dir) || File.Exists(Path.Combine(dir, "TOTALCMD64.EXE"));
        }

        // The twin name of a plugin file - x.wcx <-> x.wcx64, either direction.
        private static string Sibling(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (Array.IndexOf<string>(TcInstall.PluginExt, ext) < 0) return null;
            // Case is preserved: "X.WCX64" becomes "X.WCX", and "x.wcx" becomes "x.wcx64".
            return ext.EndsWith("64") ? file.Substring(0, file.Length - 2) : file + "64";
        }

        // True when the file's twin exists and the file's name belongs to the
        // other bitness than the host's.
        public static bool IsOtherBitness(string file, bool host64)
        {
            string twin = Sibling(file);
            // A file without a present twin never counts, since it may be the only copy.
            if (twin == null || !File.Exists(twin)) return false;
            return (Path.GetExtension(file).EndsWith("64", StringComparison.OrdinalIgnoreCase) != host64);
        }

        // Files of the other bitness whose twin fits the host: the host-side file
        // must be a matching PE image, the other one a PE image that does not fit.
        public static List<string> Unused(TcInstall tc, bool host64)
        {
            List<string> candidates = new List<string>();
            // Each source fails on its own, so an unreadable INI still leaves the directory scan.
            try { candidates.AddRange(tc.RegisteredFiles()); } catch { }
            try
            {
                if (Directory.Exists(tc.PluginDir))
                    candidates.AddRange(Directory.EnumerateFiles(tc.PluginDir, "*", SearchOption.AllDirectories));
            }
            catch { }
            // Case-insensitive, so a file found both as registered and in the directory, or
            // through either twin, is listed once.
            HashSet<string> stale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in candidates)
            {
                string twin = Sibling(file);
                if (twin == null || !File.Exists(file) || !File.Exists(twin)) continue;
                bool fileIs64 = Path.GetExtension(file).EndsWith("64", StringComparison.OrdinalIgnoreCase);
                string name32 = fileIs64 ? twin : file, name64 = fileIs64 ? file : twin;
                string hostFile = host64 ? name64 : name32, otherFile = host64 ? name32 : name64;
                int otherMachine = Machine(otherFile);
                // Both files are checked by content, not by name. An unreadable other file
                // (Machine 0) is kept, and so is a pair whose host-side file does not fit.
                if (!Fits(Machine(hostFile), host64) || otherMachine == 0 || Fits(otherMachine, host64)) continue;
                stale.Add(otherFile);
            }
            List<string> ordered = new List<string>(stale);
            // Sorted so the list reads the same on every run.
            ordered.Sort(StringComparer.OrdinalIgnoreCase);
            return ordered;
        }

        // Sends the files to the Recycle Bin. Returns how many are gone, so the
        // caller can report "N of M".
        public static int Recycle(IEnumerable<string> files)
        {
            int gone = 0;
            foreach (string f in files)
            {
                try
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    // Counted only when the file is really gone.
                    if (!File.Exists(f)) gone++;
                }
                catch { }   // locked, in use, permissions - stays for the next pass
            }
            return gone;
        }
    }
}
