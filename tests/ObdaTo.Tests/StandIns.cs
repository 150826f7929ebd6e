/*
 * Sets up the shared environment the tests run in. Scratch copies stubs/commander into a fresh
 * temp folder and points COMMANDER_PATH, COMMANDER_INI and ProgramFiles at it and at stubs. It
 * also removes any ObdaTo.json beside the test dll and routes web requests through a local site
 * server that Web starts once per process. The static helpers build a MainForm without showing it,
 * run its message loop until a task ends, preset settings, and read or drive the plugin list. All
 * of this is process-wide state, which is why test parallelization is turned off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The program keeps static state (proxy, token, language, settings file beside the test dll):
// nothing here runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdaTo.Tests
{
    /// <summary>
    /// Tests marked ui share this collection; it holds no fixture.
    /// </summary>
    [CollectionDefinition("ui")]
    public sealed class UiCollection { }

    // A scratch copy of stubs/commander as the install TcInstall finds, a fresh ObdaTo.json,
    // the site stand-in as proxy and the 7-Zip stand-in.
    internal sealed class Scratch : IDisposable
    {
        /// <summary>
        /// Found once per run by walking up from the test binaries to the first folder that has
        /// stubs/commander.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public static readonly string Json = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObdaTo.json");
        /// <summary>
        /// Process and state folder of the site server, static so that one server serves every test
        /// in the process.
        /// </summary>
        static Process sites;
        static string sitesDir;
        public static int Port;

        /// <summary>
        /// A new GUID per instance keeps this copy apart from any other test's folder, so File.Copy
        /// never meets an existing file.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "obdato-test-" + Guid.NewGuid().ToString("N"));
        public string Ini { get { return Path.Combine(Dir, "wincmd.ini"); } }

        public Scratch()
        {
            Copy(Path.Combine(Repo, "stubs", "commander"), Dir);
            Environment.SetEnvironmentVariable("COMMANDER_PATH", Dir);
            Environment.SetEnvironmentVariable("COMMANDER_INI", Ini);
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Repo, "stubs"));
            // Deleting the settings and their backup gives each test a first-run start;
            // File.Delete does not throw on a missing file.
            foreach (string f in new[] { Json, Json + ".bak" }) File.Delete(f);
            Web();
        }

        public void Dispose()
        {
            foreach (string f in new[] { Json, Json + ".bak" }) File.Delete(f);
            // An IOException, such as a file still held open, leaves the folder behind instead of
            // failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        public string Plugin(string rel) { return Path.Combine(Dir, "plugins", rel); }

        /// <summary>
        /// Reads version from the plugininstall section of the plugin's pluginst.inf.
        /// </summary>
        public string Version(string rel) { return new ObdaTo.IniFile(Plugin(rel + "/pluginst.inf")).Get("plugininstall", "version"); }

        static string FindRepo()
        {
            // Throws once the walk passes the root and GetDirectoryName returns null.
            for (string d = AppDomain.CurrentDomain.BaseDirectory; d != null; d = Path.GetDirectoryName(d.TrimEnd('/')))
                if (Directory.Exists(Path.Combine(d, "stubs", "commander"))) return d;
            throw new DirectoryNotFoundException("stubs/commander");
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        // Starts the site stand-in once per run and points the web requests at it.
        public static void Web()
        {
            if (sites == null)
            {
                ModernUi.Theme.Init();
                sitesDir = Path.Combine(Path.GetTempPath(), "obdato-sites-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(sitesDir);
                // Port 0 lets the server pick a free port, which it writes into the state folder;
                // that file is read once the server prints ready.
                var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "sites", "server.py") + "\" --port 0 --state \"" + sitesDir + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                sites = Process.Start(psi);
                // Reading stderr asynchronously keeps its pipe from filling and stalling the
                // server; the text is discarded.
                sites.ErrorDataReceived += delegate { };
                sites.BeginErrorReadLine();
                string line;
                // Lines before ready are skipped; if stdout ends first, the server is taken as
                // failed to start.
                while ((line = sites.StandardOutput.ReadLine()) != null && line.Trim() != "ready") { }
                if (line == null) throw new InvalidOperationException("site stand-in did not start");
                Port = int.Parse(File.ReadAllText(Path.Combine(sitesDir, "port")).Trim());
                // Kills the server and removes its folder when the domain unloads or the process
                // exits, each step ignoring its own failure.
                EventHandler stop = delegate
                {
                    try { if (!sites.HasExited) sites.Kill(); } catch (Exception) { }
                    try { Directory.Delete(sitesDir, true); } catch (Exception) { }
                };
                AppDomain.CurrentDomain.DomainUnload += stop;
                AppDomain.CurrentDomain.ProcessExit += stop;
            }
            // Set on every call, so each Scratch points requests at the server again even if a
            // test changed the proxy.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = (a, b, c, d) => true;
        }

        // A main window as the silent mode makes it: with a handle, never shown.
        public static MainForm Form()
        {
            // With this context, awaits inside the window resume on this thread as posted
            // messages, which Pump then runs.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var f = new MainForm();
            // Reading Handle creates the window handle that posted messages need, without showing
            // the window.
            IntPtr unused = f.Handle;
            return f;
        }

        public static T Pump<T>(Task<T> t) { Pump((Task)t); return t.GetAwaiter().GetResult(); }

        public static void Pump(Task t)
        {
            // Runs pending window messages every 5 ms until the task ends, or throws
            // TimeoutException after two minutes. GetResult then rethrows the task's own
            // exception, not an AggregateException.
            var until = DateTime.UtcNow.AddMinutes(2);
            while (!t.IsCompleted)
            {
                if (DateTime.UtcNow > until) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(5);
            }
            t.GetAwaiter().GetResult();
        }

        public static PluginInfo P(MainForm f, string name) { return f.plugins.Single(p => p.Name == name); }

        public static Settings Saved() { return new Settings(Json); }

        // Settings written before the window starts, as a former run would have left them.
        public static void Preset(params string[] keyValues)
        {
            var s = Saved();
            // Arguments must come as key, value pairs, and all are written in one Save.
            for (int i = 0; i < keyValues.Length; i += 2) s.SetString(keyValues[i], keyValues[i + 1]);
            s.Save();
        }

        // The list as shown: "[type count]" for a group row, the name for a plugin row.
        public static string[] Rows(MainForm f)
        {
            // For example, a group of three wlx plugins shows as [wlx 3].
            return f.list.Items.Cast<object>().Select(o => o is PluginGroup
                ? "[" + ((PluginGroup)o).Type + " " + ((PluginGroup)o).Count + "]" : ((PluginInfo)o).Name).ToArray();
        }

        // A key pressed on the list with the given group row selected.
        public static void GroupKey(MainForm f, string type, Keys key)
        {
            f.list.ClearSelected();
            f.list.SetSelected(f.list.Items.IndexOf(f.list.Items.OfType<PluginGroup>().Single(g => g.Type == type)), true);
            // OnKeyDown is protected, so it is called by reflection; this runs the list's KeyDown
            // handlers as a key press on the selected group would.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f.list, new object[] { new KeyEventArgs(key) });
        }
    }
}
