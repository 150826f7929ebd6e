using System;
using System.Diagnostics;

using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ObdaTo
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            ModernUi.Theme.Init();

            SelfUpdate.Updater.CleanupOld();

            // Replaces the default protocol set rather than adding to it, so it has to be set
            // before any web request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Any(a => a.Equals("--autoupdate",
                                       StringComparison.OrdinalIgnoreCase)
                           || a.Equals("/autoupdate",
                                       StringComparison.OrdinalIgnoreCase)))
            {
                // Silent mode: the form gets a window handle so the work can be queued on it,
                // but it is never shown.
                var form = new MainForm();
                try
                {
                    // Reading Handle creates the window; BeginInvoke on a form without a handle
                    // throws.
                    IntPtr _ = form.Handle;
                    form.BeginInvoke(new Action(async () =>
                    {
                        // Stays 1 when the silent run throws, so the job reports failure.
                        int code = 1;
                        try { code = await form.RunSilentAsync(); }
                        catch { }
                        Environment.ExitCode = code;
                        // Ends the Application.Run below, and only after the exit code has been
                        // set.
                        Application.ExitThread();
                    }));
                    Application.Run();
                }
                finally { form.Dispose(); }
                return Environment.ExitCode;
            }

            Application.Run(new MainForm());
            return 0;
        }
    }

    static class TcWindow
    {
        /// <summary>
        /// Shows dir in a running Total Commander (/O /S); if none is found or it
        /// cannot be started, opens dir in the shell instead.
        /// </summary>
        public static void Open(string dir)
        {
            string exe = null;
            string[] names = { "TOTALCMD64", "TOTALCMD" };

            // TOTALCMD64 is tried before TOTALCMD; the first instance whose module path can be
            // read wins.
            foreach (string name in names)
                foreach (Process p in Process.GetProcessesByName(name))
                using (p)
                    try { if (exe == null) exe = p.MainModule.FileName; }
                    catch { /* access denied - try another instance */ }

            if (exe != null)
            {
                try
                {
                    // A trailing backslash would escape the closing quote on the command line,
                    // e.g. "C:\x\".
                    Process.Start(exe, "/O /S \"" + dir.TrimEnd('\\') + "\"");
                    return;
                }
                catch { /* fall through to a plain open */ }
            }

            Process.Start(dir);
        }
    }
}
