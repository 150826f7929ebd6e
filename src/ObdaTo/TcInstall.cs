using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ObdaTo
{
    /// <summary>
    /// One Total Commander installation, as its wincmd.ini describes it: where it lives, which
    /// plugins it registers, and which plugin folders sit under its plugins directory.
    /// </summary>
    internal sealed class TcInstall
    {
        // Every plugin file extension, each type with its 64-bit twin.
        public static readonly string[] PluginExt = { ".wlx", ".wlx64", ".wcx", ".wcx64", ".wdx", ".wdx64", ".wfx", ".wfx64" };

        // The sections that register plugins, in the order of PluginInfo.TypeOrder.
        static readonly string[] Sections = { "ListerPlugins", "ContentPlugins", "PackerPlugins", "FileSystemPlugins" };

        public readonly string IniPath;
        public readonly string CommanderDir;
        private readonly IniFile ini;

        public TcInstall(string iniPath)
        {
            IniPath = iniPath;
            ini = new IniFile(iniPath);
            string dir = Environment.GetEnvironmentVariable("COMMANDER_PATH");
            if (string.IsNullOrEmpty(dir)) dir = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Ghisler\Total Commander", "InstallDir", null) as string;
            if (string.IsNullOrEmpty(dir)) dir = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Ghisler\Total Commander", "InstallDir", null) as string;
            // A portable install keeps its INI beside the program.
            CommanderDir = string.IsNullOrEmpty(dir) ? Path.GetDirectoryName(Path.GetFullPath(iniPath)) : dir.TrimEnd('\\', '/');
        }

        public string PluginDir { get { return Path.Combine(CommanderDir, "plugins"); } }

        /// <summary>
        /// The INI in use: the configured path when it exists, else where Commander itself looks
        /// (COMMANDER_INI, the registry, beside the program, the profile). Null when none exists.
        /// </summary>
        public static string FindIni(string configured)
        {
            var tries = new List<string> { configured, Environment.GetEnvironmentVariable("COMMANDER_INI") };
            foreach (string root in new[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" })
                tries.Add(Registry.GetValue(root + @"\Software\Ghisler\Total Commander", "IniFileName", null) as string);
            string tc = Environment.GetEnvironmentVariable("COMMANDER_PATH");
            if (!string.IsNullOrEmpty(tc)) tries.Add(Path.Combine(tc, "wincmd.ini"));
            tries.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GHISLER", "wincmd.ini"));
            tries.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "wincmd.ini"));
            foreach (string t in tries)
            {
                if (string.IsNullOrWhiteSpace(t)) continue;
                try
                {
                    string file = Native(Environment.ExpandEnvironmentVariables(t.Trim().Trim('"')));
                    if (File.Exists(file)) return Path.GetFullPath(file);
                }
                catch (Exception) { }   // a malformed path is just not the INI
            }
            return null;
        }

        // wincmd.ini holds Windows paths; elsewhere the separator has to be the system's.
        static string Native(string path)
        {
            return Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', Path.DirectorySeparatorChar);
        }

        // An INI path with %COMMANDER_PATH% and other variables expanded, relative to the program.
        string Expand(string raw)
        {
            string p = raw.Trim().Trim('"');
            int i = p.IndexOf("%COMMANDER_PATH%", StringComparison.OrdinalIgnoreCase);
            if (i >= 0) p = p.Substring(0, i) + CommanderDir + p.Substring(i + 16);
            p = Native(Environment.ExpandEnvironmentVariables(p));
            return Path.IsPathRooted(p) ? p : Path.Combine(CommanderDir, p);
        }

        /// <summary>
        /// Every plugin file the INI registers: "0=path" lines, packer lines "ext=flags,path" and
        /// file system lines "Name=path"; detect strings and other settings are skipped.
        /// </summary>
        public List<string> RegisteredFiles()
        {
            var files = new List<string>();
            foreach (string section in Sections)
                foreach (string line in ini.Section(section))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string value = line.Substring(eq + 1);
                    int comma = value.IndexOf(',');
                    int flags;
                    if (comma > 0 && int.TryParse(value.Substring(0, comma).Trim(), out flags)) value = value.Substring(comma + 1);
                    string ext = Path.GetExtension(value.Trim().Trim('"')).ToLowerInvariant();
                    if (Array.IndexOf(PluginExt, ext) >= 0) files.Add(Expand(value));
                }
            return files;
        }

        /// <summary>
        /// 64 when a registered file is a 64-bit name; 0 when the INI can't tell, since a 64-bit
        /// Commander also loads the twin of a 32-bit name.
        /// </summary>
        public int IniBitness()
        {
            return RegisteredFiles().Any(f => Path.GetExtension(f).EndsWith("64", StringComparison.Ordinal)) ? 64 : 0;
        }

        /// <summary>
        /// One entry per plugin folder: the folders of the registered files and those holding plugin
        /// files under the plugins directory. recorded gives the version stored at install, if any.
        /// </summary>
        public List<PluginInfo> Plugins(Func<string, string> recorded)
        {
            var registered = new HashSet<string>(RegisteredFiles().Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            var files = new List<string>(registered.Where(File.Exists));
            try
            {
                if (Directory.Exists(PluginDir))
                    files.AddRange(Directory.EnumerateFiles(PluginDir, "*", SearchOption.AllDirectories)
                        .Where(f => Array.IndexOf(PluginExt, Path.GetExtension(f).ToLowerInvariant()) >= 0));
            }
            catch (Exception) { }   // an unreadable folder still leaves the registered plugins

            var byDir = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (string f in files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Plugins lying loose in the plugins folder itself are one plugin a file name.
                string dir = Path.GetDirectoryName(f);
                string group = SameDir(dir, PluginDir) ? Path.Combine(dir, Path.GetFileNameWithoutExtension(f)) : dir;
                if (!byDir.ContainsKey(group)) { byDir[group] = new List<string>(); order.Add(group); }
                byDir[group].Add(f);
            }

            var result = new List<PluginInfo>();
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string group in order)
            {
                List<string> own = byDir[group];
                var p = new PluginInfo();
                p.InRoot = SameDir(Path.GetDirectoryName(own[0]), PluginDir);
                p.Dir = p.InRoot ? PluginDir : group;
                p.Name = Path.GetFileName(group);
                p.Registered = own.Any(registered.Contains);
                p.Types = string.Join(" ", PluginInfo.TypeOrder.Where(t =>
                    own.Any(f => Path.GetExtension(f).TrimStart('.').StartsWith(t, StringComparison.OrdinalIgnoreCase))));
                foreach (string stem in own.Select(Path.GetFileNameWithoutExtension))
                    if (!stem.Equals(p.Name, StringComparison.OrdinalIgnoreCase) && !p.Names.Contains(stem, StringComparer.OrdinalIgnoreCase))
                        p.Names.Add(stem);
                p.LocalDate = own.Max(f => File.GetLastWriteTimeUtc(f));
                string rel = p.Dir.StartsWith(CommanderDir, StringComparison.OrdinalIgnoreCase)
                    ? p.Dir.Substring(CommanderDir.Length).TrimStart(Path.DirectorySeparatorChar) : p.Dir;
                p.Where = rel;

                // The slug settings are kept under; a second plugin of the same name gets its type.
                string key = Slug(p.Name);
                if (!keys.Add(key)) { key = Slug(p.Name + "-" + p.Types.Replace(' ', '-')); keys.Add(key); }
                p.Key = key;

                string inf = p.InRoot ? null : Path.Combine(p.Dir, "pluginst.inf");
                string version = null;
                if (inf != null && File.Exists(inf))
                    try { version = new IniFile(inf).Get("plugininstall", "version"); } catch (Exception) { }
                if (string.IsNullOrEmpty(version) && recorded != null)
                {
                    // Ver.<key> holds "version|archive stamp".
                    string v = recorded(p.Key);
                    if (!string.IsNullOrEmpty(v)) version = v.Split('|')[0];
                }
                p.LocalVersion = string.IsNullOrEmpty(version) ? null : version;
                result.Add(p);
            }
            return result;
        }

        static bool SameDir(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        // Lower case, with anything but letters, digits, dots and hyphens as underscores.
        static string Slug(string name)
        {
            return new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());
        }
    }
}
