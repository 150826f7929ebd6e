/*
 * Runs the plugin update cycle. CheckAsync looks plugins up on pool threads, four at a time, and
 * Apply turns each answer and the stored records into a state and a selection. InstallCore then
 * downloads, verifies and installs the selected plugins in order. State lives both on each
 * PluginInfo and in settings, under per-plugin keys such as Src., Ver., Miss., Skip., Mark.,
 * Ignore. and Note. Every menu handler updates both places before it saves and rebuilds the rows.
 * The busy flag keeps a check and an install from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ModernUi;
using SelfUpdate;

namespace ObdaTo
{
    // The check, the install, the silent run, the plugin menu and About.
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Set by SetBusy. CheckAsync and InstallAsync return at once while it is true, but
        /// InstallCore does not test it.
        /// </summary>
        bool busy;
        /// <summary>
        /// Created on first use by Updates(). Rebuild may drop it so that it is made again with new
        /// texts.
        /// </summary>
        UpdateController updates;
        /// <summary>
        /// Set by StartSelfUpdateCheck when a newer version is found.
        /// </summary>
        string notice;

        /// <summary>
        /// Seconds since the Unix epoch, as text. This is the format of the Miss., Ver. and
        /// LastUpdateCheck stamps.
        /// </summary>
        static string Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(); }

        void SetBusy(bool on)
        {
            busy = on;
            // Before the buttons exist only the flag is set, so SetBusy also works before the UI
            // is built.
            if (checkButton == null) return;
            checkButton.Enabled = installButton.Enabled = downloadButton.Enabled = !on;
            progress.Style = on ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            progress.Visible = on;
        }

        // ---------------------------------------------------------------- check

        /// <summary>
        /// Looks up each plugin that is not ignored, a few at a time, and fills its row as its
        /// answer arrives.
        /// </summary>
        internal async Task CheckAsync(IEnumerable<PluginInfo> which)
        {
            if (busy) return;
            // Ignored plugins are neither looked up nor shown as checking. If none are left, the
            // method returns before the busy state is set.
            var todo = which.Where(p => p.State != PluginState.Ignored).ToList();
            if (todo.Count == 0) return;
            SetBusy(true);
            try
            {
                // Every plugin is shown as checking and unselected before any answer arrives.
                foreach (var p in todo) { p.State = PluginState.Checking; p.Message = ""; p.Selected = false; }
                BuildRows();
                SetStatus(L.T("Checking for updates…", "Suche nach Updates …"));
                string mode = settings.GetString("UpdateMode", "both");
                Dictionary<string, string> feed = null;
                // The feed is fetched once for all plugins. A failure leaves it null, and the
                // lookups for each plugin go on without it.
                try { feed = await Task.Run(() => TcNet.Feed()); }
                catch (Exception) { }   // each plugin's own lookup then reports why
                // At most four lookups run at once, and each waits for a free slot before it
                // starts.
                var gate = new SemaphoreSlim(4);
                await Task.WhenAll(todo.Select(async p =>
                {
                    await gate.WaitAsync();
                    try
                    {
                        string saved = settings.GetString("Src." + p.Key, null);
                        // A Ver. record has the form version|unix-seconds. Its stamp part decides
                        // whether Lookup fetches an archive date.
                        string[] recorded = settings.GetString("Ver." + p.Key, "").Split('|');
                        // Lookup runs on a pool thread. Apply and BuildRows run after the await,
                        // back on the UI thread, so the rows fill in as answers come.
                        var found = await Task.Run(() => Lookup(p, saved, mode, feed, recorded));
                        Apply(p, found.Item1, found.Item2);
                    }
                    catch (Exception ex) { p.State = PluginState.Error; p.Message = ex.Message; }
                    finally { gate.Release(); }
                    // Rows are rebuilt after every plugin, whether its lookup failed or not.
                    BuildRows();
                }));
                // One save after all lookups writes the Src. and Miss. changes that Apply made.
                settings.Save();
                // The count covers all plugins, not only those just checked, so rechecking one
                // plugin still reports every pending update.
                int n = plugins.Count(p => p.State == PluginState.Update);
                SetStatus(n == 0 ? L.T("No updates found", "Keine Updates gefunden")
                    : n == 1 ? L.T("1 update available", "1 Update verfügbar") : L.F("{0} updates available", "{0} Updates verfügbar", n));
            }
            finally { SetBusy(false); }
        }

        // Runs in the background: the site's answer, and the archive's date when the install
        // recorded one to compare with.
        static Tuple<SiteResult, DateTime?> Lookup(PluginInfo p, string saved, string mode,
                                                  Dictionary<string, string> feed, string[] recorded)
        {
            SiteResult r = Sources.Resolve(p, saved, mode, feed);
            DateTime? date = null;
            // The archive date is fetched only when an earlier install recorded a stamp. With a
            // record of "1.2|" the stamp is empty and no request is made.
            if (r.Found && !string.IsNullOrEmpty(r.DownloadUrl) && recorded.Length > 1 && recorded[1].Length > 0)
                try { date = Installer.ArchiveDate(r.DownloadUrl); }
                catch (Exception) { }   // no date is no newer archive
            return Tuple.Create(r, date);
        }

        void Apply(PluginInfo p, SiteResult r, DateTime? archiveDate)
        {
            // Flags set by a previous answer are reset first, so a plugin never keeps a stale
            // skip, force or newer-archive flag.
            p.ArchiveNewer = p.IsSkipped = p.Forced = false;
            p.Message = "";
            if (!r.Found)
            {
                p.State = PluginState.NotFound;
                p.OnlineVersion = p.DownloadUrl = null;
                // The first miss is kept, so the stamp tells since when.
                if (settings.GetString("Miss." + p.Key, "") == "") settings.SetString("Miss." + p.Key, Now());
                return;
            }
            // A hit clears the miss stamp and remembers the source that answered, so the next
            // check can start from it.
            settings.Remove("Miss." + p.Key);
            settings.SetString("Src." + p.Key, r.Source);
            p.Source = r.Source;
            p.DownloadUrl = r.DownloadUrl;
            p.Sha256 = r.Sha256;
            p.SizeText = r.Size;
            p.OnlineDate = r.Updated;
            p.OnlineVersion = Ver.Clean(r.Version);

            // Split always yields at least one element, so recorded[0] exists even when nothing
            // was recorded.
            string[] recorded = settings.GetString("Ver." + p.Key, "").Split('|');
            // Marked as updated: the version recorded then stands for the installed one.
            string local = Ver.Clean(p.IsMarked && recorded[0].Length > 0 ? recorded[0] : p.LocalVersion);
            long stamp;
            // Without a readable local version the state is Unknown. A plugin counts as an update
            // only when Ver.Same says the versions differ and Ver.Compare ranks the online one
            // higher. A lower online version falls through to the date test.
            if (local == null) p.State = PluginState.Unknown;
            else if (p.OnlineVersion != null && !Ver.Same(local, p.OnlineVersion) && Ver.Compare(p.OnlineVersion, local) > 0)
                p.State = PluginState.Update;
            else
            {
                // The same version, rebuilt: only the archive's date tells.
                p.ArchiveNewer = archiveDate != null && recorded.Length > 1 && long.TryParse(recorded[1], out stamp)
                    && new DateTimeOffset(archiveDate.Value).ToUnixTimeSeconds() > stamp;
                // Example: an archive dated 1700000100 against a recorded stamp of 1700000000
                // offers the same version again as an update.
                p.State = p.ArchiveNewer ? PluginState.Update : PluginState.Current;
            }
            if (p.State == PluginState.Update && p.IsMarked)
            {
                // A release newer than the one marked ends the mark.
                p.IsMarked = false;
                settings.Remove("Mark." + p.Key);
            }
            // A skip covers only the exact online version saved under Skip., so a later release
            // shows as an update again.
            if (p.State == PluginState.Update && p.OnlineVersion != null && settings.GetString("Skip." + p.Key, null) == p.OnlineVersion)
            {
                p.IsSkipped = true;
                p.State = PluginState.Current;
                p.Message = L.F("{0} skipped", "{0} übersprungen", p.OnlineVersion);
            }
            // Force applies only when ForceUpdate is on and only to current, unskipped,
            // installable plugins. Installable update rows and forced rows are then preselected.
            p.Forced = settings.GetBool("ForceUpdate", false) && p.State == PluginState.Current && !p.IsSkipped && PluginList.Installable(p);
            p.Selected = PluginList.Installable(p) && (p.State == PluginState.Update || p.Forced);
        }

        // ---------------------------------------------------------------- install

        async Task InstallAsync(bool downloadOnly)
        {
            if (busy) return;
            // Only rows that are both selected and installable are taken.
            var chosen = plugins.Where(p => p.Selected && PluginList.Installable(p)).ToList();
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, L.T("Pick the plugins to install first.", "Zuerst die zu installierenden Plugins auswählen."), "ObdaTo");
                return;
            }
            // The DownloadOnly setting can turn an install into a download, but it never turns a
            // download into an install.
            downloadOnly |= settings.GetBool("DownloadOnly", false);
            // The running-Commander warning is skipped in download-only mode, because nothing in
            // the plugin folders is replaced then.
            if (!downloadOnly && Installer.CommanderRunning(tc.CommanderDir)
                && MessageBox.Show(this, L.T("Total Commander is running from this installation. Plugins it has loaded can't be replaced until it is closed.\n\nInstall anyway?",
                        "Total Commander läuft aus dieser Installation. Geladene Plugins lassen sich erst nach dem Beenden ersetzen.\n\nTrotzdem installieren?"),
                    "ObdaTo", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;
            int failed = await InstallCore(chosen, downloadOnly);
            if (failed > 0)
                MessageBox.Show(this, string.Join("\n", chosen.Where(p => p.State == PluginState.Error).Select(p => p.Name + ": " + p.Message)),
                    L.T("Some plugins failed", "Einige Plugins sind fehlgeschlagen"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Downloads, checks and installs each plugin; returns how many failed.
        internal async Task<int> InstallCore(List<PluginInfo> chosen, bool downloadOnly)
        {
            SetBusy(true);
            int failed = 0;
            try
            {
                bool own = settings.GetBool("OwnBitness", false), onlyExisting = settings.GetBool("OnlyExisting", false);
                bool keepZip = settings.GetBool("KeepZip", false);
                // Only the bitness filter needs the host's bitness, and telling it looks at processes.
                bool host64 = own && Bitness.IsHost64(tc);
                string keepDir = DownloadFolder();
                // The marquee that SetBusy switched on is replaced by a continuous bar, since real
                // percentages follow.
                progress.Style = ProgressBarStyle.Continuous;
                for (int i = 0; i < chosen.Count; i++)
                {
                    PluginInfo p = chosen[i];
                    // step copies i so the callback captures this plugin's index.
                    int step = i;
                    SetStatus(L.F("{0} ({1} of {2})…", "{0} ({1} von {2}) …", p.Name, i + 1, chosen.Count));
                    p.Message = L.T("Downloading…", "Lade herunter …");
                    list.InvalidateItem(p);
                    // shown is the last percentage posted for this plugin, and -1 means none yet.
                    int shown = -1;
                    Action<long, long> report = (got, total) =>
                    {
                        // This is the overall percentage: each finished plugin counts 100, and the
                        // current one counts its share. With 4 plugins and the second half done,
                        // (100 + 50) / 4 gives 37. An unknown total counts as 0.
                        int pct = (int)((step * 100 + (total > 0 ? got * 100 / total : 0)) / chosen.Count);
                        // Exchange stores the new value and returns the old one, so the bar is
                        // posted only when the percentage changes, even across threads.
                        if (pct == Interlocked.Exchange(ref shown, pct)) return;
                        // report is called from the download on a pool thread, so the bar is set
                        // on the UI thread through BeginInvoke.
                        BeginInvoke(new Action(() => progress.Value = pct));
                    };
                    try
                    {
                        DateTime? date = await Task.Run(() => Fetch(p, downloadOnly, own, host64, onlyExisting, keepZip, keepDir, report));
                        if (!downloadOnly)
                        {
                            // The Ver. record holds the installed version and the archive's date
                            // in Unix seconds, or an empty stamp when no date was found. Apply
                            // compares later archive dates against it.
                            string stamp = date == null ? "" : new DateTimeOffset(date.Value).ToUnixTimeSeconds().ToString();
                            settings.SetString("Ver." + p.Key, (p.OnlineVersion ?? "") + "|" + stamp);
                            // A real install replaces any manual mark.
                            settings.Remove("Mark." + p.Key);
                            p.IsMarked = p.ArchiveNewer = p.Forced = false;
                            p.LocalVersion = p.OnlineVersion ?? p.LocalVersion;
                            p.LocalDate = DateTime.UtcNow;
                            p.State = PluginState.Current;
                            p.Message = "";
                        }
                        else p.Message = L.T("downloaded", "heruntergeladen");
                        p.Selected = false;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        p.State = PluginState.Error;
                        p.Message = ex.Message;
                    }
                    // Settings are saved and rows rebuilt after every plugin, so the records of
                    // finished plugins are written before the next one starts.
                    settings.Save();
                    BuildRows();
                }
                SetStatus(failed == 0 ? (downloadOnly ? L.F("Downloaded to {0}", "Heruntergeladen nach {0}", keepDir) : L.T("Installed", "Installiert"))
                    : L.F("{0} of {1} failed", "{0} von {1} fehlgeschlagen", failed, chosen.Count));
            }
            finally { SetBusy(false); }
            return failed;
        }

        // One plugin, in the background; returns the archive's date for the record.
        static DateTime? Fetch(PluginInfo p, bool downloadOnly, bool own, bool host64, bool onlyExisting,
                               bool keepZip, string keepDir, Action<long, long> report)
        {
            // Progress reaches report during the download. When no online version is known,
            // "latest" is passed in its place.
            string file = Installer.Download(p.DownloadUrl, p.Key, p.OnlineVersion ?? "latest", report);
            try
            {
                // The hash is compared only when the source gave one, and letter case is ignored.
                if (p.Sha256 != null && !Installer.Sha256Of(file).Equals(p.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(L.T("the download does not match its SHA-256", "der Download passt nicht zu seiner SHA-256"));
                // In download-only mode the file is moved to the archive folder, so the finally
                // block no longer finds it.
                if (downloadOnly) { Keep(file, keepDir); return null; }
                DateTime? date = null;
                // A failed date request only loses the date, and the install still runs.
                try { date = Installer.ArchiveDate(p.DownloadUrl); } catch (Exception) { }
                Installer.Install(file, p.Dir, own, host64, onlyExisting);
                // The archive is kept only after a successful install. When the install fails, the
                // finally block deletes it.
                if (keepZip) Keep(file, keepDir);
                return date;
            }
            finally
            {
                // The temporary download is removed on every path unless Keep has moved it, and a
                // failed delete is ignored.
                try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { }
            }
        }

        static void Keep(string file, string dir)
        {
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, Path.GetFileName(file));
            // An existing file of the same name in the folder is replaced.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(file, dest);
        }

        string DownloadFolder()
        {
            string dir = settings.GetString("DownloadDir", "");
            // An empty setting means the Downloads folder under the user profile.
            return dir.Length > 0 ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// --autoupdate: checks every plugin and installs every update with the saved settings.
        /// 0 when all went well, 1 when anything failed.
        /// </summary>
        public async Task<int> RunSilentAsync()
        {
            // Without tc the silent run reports failure at once.
            if (tc == null) return 1;
            await CheckAsync(plugins);
            // Errors from the check count as failure even if every install then succeeds.
            bool failed = plugins.Any(p => p.State == PluginState.Error);
            var chosen = plugins.Where(p => p.Selected && PluginList.Installable(p)).ToList();
            // The install runs only when Apply preselected something, that is, installable update
            // rows and forced rows.
            if (chosen.Count > 0 && await InstallCore(chosen, settings.GetBool("DownloadOnly", false)) > 0) failed = true;
            return failed ? 1 : 0;
        }

        // ---------------------------------------------------------------- plugin menu

        void ShowMenu(Point at)
        {
            // The menu acts on every selected row. Items that need a single plugin use the first
            // row and are disabled when more rows are selected.
            var sel = list.SelectedPlugins;
            if (sel.Count == 0) return;
            PluginInfo p = sel[0];
            bool one = sel.Count == 1;
            // The previous menu is disposed, and a fresh one is built on every call, so each menu
            // reflects the current selection.
            if (menu != null) menu.Dispose();
            menu = new ContextMenuStrip();
            Item(L.T("Set source…", "Quelle festlegen …"), one, async () => await SetSourceAsync(p));
            Item(L.T("Forget source", "Quelle vergessen"), sel.Any(x => settings.GetString("Src." + x.Key, null) != null), () => ForgetSource(sel));
            menu.Items.Add(new ToolStripSeparator());
            Item(L.T("Open plugin page", "Plugin-Seite öffnen"), one && p.PageUrl != null, () => Open(p.PageUrl));
            Item(L.T("Find a download", "Download suchen"), one,
                () => Open("https://duckduckgo.com/?q=" + Uri.EscapeDataString(p.Name + " " + p.PrimaryType + " plugin")));
            // The folder is opened through TcWindow.Open instead of Process.Start. A failure is
            // reported with p.Dir as the target.
            Item(L.T("Open plugin folder", "Plugin-Ordner öffnen"), one, () => Open(p.Dir, () => TcWindow.Open(p.Dir)));
            menu.Items.Add(new ToolStripSeparator());
            // Only when every selected row is skipped does the item offer to stop skipping.
            bool skipped = sel.All(x => x.IsSkipped);
            Item(skipped ? L.T("Stop skipping this version", "Version nicht mehr überspringen") : L.T("Skip this version", "Diese Version überspringen"),
                sel.Any(x => x.OnlineVersion != null), () => Skip(sel, !skipped));
            bool ignored = sel.All(x => x.State == PluginState.Ignored);
            Item(ignored ? L.T("Stop ignoring", "Nicht mehr ignorieren") : L.T("Ignore", "Ignorieren"), true, () => Ignore(sel, !ignored));
            Item(L.T("Mark as updated", "Als aktualisiert markieren"), sel.Any(x => x.OnlineVersion != null), () => Mark(sel));
            Item(L.T("Edit note…", "Notiz bearbeiten …"), one, () => EditNote(p));
            menu.Show(at);
        }

        void Item(string text, bool enabled, Action action)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled };
            item.Click += delegate { Guard(action); };
            menu.Items.Add(item);
        }

        void Saved()
        {
            settings.Save();
            BuildRows();
        }

        async Task SetSourceAsync(PluginInfo p)
        {
            string value;
            using (var d = new PromptDialog(L.T("Source", "Quelle"),
                L.F("Where {0} is updated from: a totalcmd.net or GitHub link, \"owner/repo\", a totalcmd.net name, or \"tcnet:\", \"github:\" or \"ghisler:\" with an id.",
                    "Woher {0} aktualisiert wird: ein Link zu totalcmd.net oder GitHub, \"owner/repo\", ein totalcmd.net-Name oder \"tcnet:\", \"github:\" oder \"ghisler:\" mit einer Kennung.", p.Name),
                settings.GetString("Src." + p.Key, ""), "OK", L.T("Cancel", "Abbrechen")))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                value = d.Value;
            }
            if (!await UseSourceAsync(p, value))
                MessageBox.Show(this, L.F("\"{0}\" is not a source ObdaTo understands.", "\"{0}\" ist keine Quelle, die ObdaTo versteht.", value),
                    "ObdaTo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Saves what the input names as the plugin's source and checks it again; false when the
        // input names nothing.
        internal async Task<bool> UseSourceAsync(PluginInfo p, string input)
        {
            // Sources.Parse returns null for input it can't read, which is the only case that
            // returns false.
            string spec = Sources.Parse(input, p);
            if (spec == null) return false;
            settings.SetString("Src." + p.Key, spec);
            // A new source clears the miss stamp, so a later miss is dated afresh.
            settings.Remove("Miss." + p.Key);
            p.Source = spec;
            Saved();
            // The plugin is checked again at once. If a check or an install is already running,
            // CheckAsync returns without checking.
            await CheckAsync(new[] { p });
            return true;
        }

        internal void ForgetSource(List<PluginInfo> sel)
        {
            foreach (var p in sel)
            {
                settings.Remove("Src." + p.Key);
                p.Source = p.DownloadUrl = p.OnlineVersion = null;
                p.Selected = false;
                // Ignored rows stay ignored, and the others go back to None until they are checked
                // again.
                if (p.State != PluginState.Ignored) p.State = PluginState.None;
            }
            Saved();
        }

        // Hands target to the system's opener, or to start when given; a failure is only reported.
        void Open(string target, Action start = null)
        {
            try
            {
                // When given, start replaces Process.Start entirely, and target is then used only
                // in the error message.
                if (start != null) start();
                else Process.Start(target);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L.F("Could not open {0}: {1}", "{0} ließ sich nicht öffnen: {1}", target, ex.Message),
                    "ObdaTo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        internal void Skip(List<PluginInfo> sel, bool on)
        {
            // Turning a skip on needs an online version to record, while turning it off applies to
            // every selected row.
            foreach (var p in sel.Where(x => x.OnlineVersion != null || !on))
            {
                if (on)
                {
                    settings.SetString("Skip." + p.Key, p.OnlineVersion);
                    if (p.State == PluginState.Update) { p.State = PluginState.Current; p.Message = L.F("{0} skipped", "{0} übersprungen", p.OnlineVersion); }
                    p.Selected = false;
                }
                else
                {
                    settings.Remove("Skip." + p.Key);
                    // Only a row that the skip itself had made Current goes back to Update.
                    if (p.State == PluginState.Current && p.IsSkipped) { p.State = PluginState.Update; p.Message = ""; }
                }
                p.IsSkipped = on;
            }
            Saved();
        }

        internal void Ignore(List<PluginInfo> sel, bool on)
        {
            foreach (var p in sel)
            {
                if (on) settings.SetBool("Ignore." + p.Key, true);
                else settings.Remove("Ignore." + p.Key);
                // Unignoring sets None, so the plugin needs a new check before it shows a real
                // state.
                p.State = on ? PluginState.Ignored : PluginState.None;
                p.Message = "";
                p.Selected = false;
            }
            Saved();
        }

        // The online version counts as installed from now on, until a newer one appears.
        internal void Mark(List<PluginInfo> sel)
        {
            foreach (var p in sel.Where(x => x.OnlineVersion != null))
            {
                settings.SetBool("Mark." + p.Key, true);
                // The Ver. record gets the online version and the current time as its stamp, so
                // Apply treats that version as installed and counts only a later archive as newer.
                settings.SetString("Ver." + p.Key, p.OnlineVersion + "|" + Now());
                p.IsMarked = true;
                // Error and NotFound states are left as they are.
                if (p.State == PluginState.Update || p.State == PluginState.Unknown) { p.State = PluginState.Current; p.Message = ""; }
                p.ArchiveNewer = p.Selected = false;
            }
            Saved();
        }

        void EditNote(PluginInfo p)
        {
            using (var d = new PromptDialog(L.T("Note", "Notiz"), L.F("A note shown beside {0}:", "Eine Notiz, die neben {0} steht:", p.Name),
                p.Note, "OK", L.T("Cancel", "Abbrechen")))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                p.Note = d.Value;
            }
            // An empty note removes its key instead of storing an empty string.
            if (p.Note.Length > 0) settings.SetString("Note." + p.Key, p.Note);
            else settings.Remove("Note." + p.Key);
            Saved();
        }

        // ---------------------------------------------------------------- About and self-update

        UpdateController Updates()
        {
            // The controller is created once and reused, so the About dialog and the daily check
            // share its state.
            if (updates == null)
                updates = new UpdateController(new Updater("norlefen/ObdaTo", "ObdaTo.exe", "obdato"), UpdateTexts());
            return updates;
        }

        static UpdateTexts UpdateTexts()
        {
            return new UpdateTexts
            {
                Section = L.T("Updates", "Updates"),
                Auto = L.T("Look for a new version once a day", "Einmal am Tag nach einer neuen Version sehen"),
                Check = L.T("Check now", "Jetzt prüfen"),
                Download = L.T("Download", "Herunterladen"),
                ReleasePage = L.T("Release page", "Release-Seite"),
                Restart = L.T("Restart now", "Jetzt neu starten"),
                Checking = L.T("Checking for updates…", "Suche nach Updates …"),
                UpToDate = L.T("Version {0} is the newest version.", "Version {0} ist die neueste Version."),
                Available = L.T("Version {0} is available.", "Version {0} ist verfügbar."),
                Downloading = L.T("Downloading version {0}…", "Lade Version {0} herunter …"),
                Ready = L.T("Version {0} is downloaded. Restart to install it.", "Version {0} ist heruntergeladen. Zum Installieren neu starten."),
                Error = L.T("Update failed: ", "Update fehlgeschlagen: "),
                OpenFailed = L.T("Could not open the browser. The release page is {0}", "Der Browser ließ sich nicht öffnen. Die Release-Seite ist {0}"),
                ReasonScoop = L.T("Installed with Scoop: update it with \"scoop update {0}\".", "Mit Scoop installiert: mit \"scoop update {0}\" aktualisieren."),
                ReasonManaged = L.T("This installation is managed elsewhere; update it from the release page.", "Diese Installation wird anderswo verwaltet; von der Release-Seite aktualisieren."),
                ReasonUnsigned = L.T("This release has no signed download; get it from the release page.", "Dieses Release hat keinen signierten Download; von der Release-Seite holen."),
                ReasonReadonly = L.T("The program folder is not writable; get the new version from the release page.", "Der Programmordner ist nicht beschreibbar; die neue Version von der Release-Seite holen."),
            };
        }

        void ShowAbout()
        {
            using (var d = new AboutDialog("ObdaTo", ProductVersion,
                L.T("Keeps the plugins of a Total Commander installation up to date.", "Hält die Plugins einer Total-Commander-Installation aktuell."),
                Icon, L.De, Updates(), settings.GetBool("AutoUpdateCheck", false),
                on => { settings.SetBool("AutoUpdateCheck", on); settings.Save(); }, Restart))
                d.ShowDialog(this);
        }

        void Restart(Form dialog)
        {
            try
            {
                // If Restart throws, neither window closes and the error is shown over the dialog.
                Updates().Restart();
                dialog.Close();
                Close();
            }
            catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "ObdaTo", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        // At most once a day, and only to say that a newer version exists.
        void StartSelfUpdateCheck()
        {
            long last;
            if (!settings.GetBool("AutoUpdateCheck", false)) return;
            // A missing or unreadable stamp counts as never checked. A stamp less than 86400
            // seconds old ends the method here.
            if (long.TryParse(settings.GetString("LastUpdateCheck", ""), out last)
                && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - last < 86400) return;
            // The stamp is saved before the check starts, so a failed check also waits a day
            // before the next try.
            settings.SetString("LastUpdateCheck", Now());
            settings.Save();
            UpdateController u = Updates();
            // done is declared first so the handler can unsubscribe itself.
            EventHandler done = null;
            done = delegate
            {
                // Changes during Checking are ignored. The first other state ends the
                // subscription, and only Available sets the notice.
                if (u.Status == UpdateController.State.Checking) return;
                u.Changed -= done;
                if (u.Status != UpdateController.State.Available) return;
                notice = L.F("ObdaTo {0} is available - see About", "ObdaTo {0} ist verfügbar - siehe Info", u.Info.LatestVersion);
                SetStatus(statusText);
            };
            // The handler is attached before Check starts, so no change of state is missed.
            u.Changed += done;
            u.Check(true);
        }
    }
}
