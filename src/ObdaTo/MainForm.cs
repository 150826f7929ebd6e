/*
 * Sets up the main window for one Commander install. The constructor reads the JSON settings in
 * the program folder and applies language, theme, token and the saved window place. LoadPlugins
 * then reads the plugins, and BuildUi creates every control. Within this file, BuildRows is where
 * the plugins list, the search text, the view switch and the list mode become list rows, and most
 * handlers end by calling it. The settings object is the shared state: each switch, fold and
 * window bound is written and saved at once, and per-plugin values are keyed as a prefix plus the
 * plugin key. Every event handler runs through Guard or GuardAsync, so an exception ends as a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModernUi;

namespace ObdaTo
{
    /// <summary>
    /// The main window: the plugin list of one Commander install, grouped by type, with the
    /// search, view and list-mode switches above it and the options beside it. The check and
    /// install work lives in MainForm.Work.cs, the options panel in MainForm.Options.cs.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Created once in the constructor; internal so the tests can read and preset values
        /// through it.
        /// </summary>
        internal readonly Settings settings;
        /// <summary>
        /// Null when no wincmd.ini was found; OnShown skips the automatic check in that case.
        /// </summary>
        TcInstall tc;
        /// <summary>
        /// Replaced wholesale by LoadPlugins; BuildRows only filters and orders it and never
        /// changes it.
        /// </summary>
        internal List<PluginInfo> plugins = new List<PluginInfo>();
        /// <summary>
        /// One PluginGroup per type in PluginInfo.TypeOrder, filled by LoadPlugins; BuildRows
        /// indexes it by every such type, so each must be present.
        /// </summary>
        readonly Dictionary<string, PluginGroup> groups = new Dictionary<string, PluginGroup>();

        /// <summary>
        /// These controls are created anew on every BuildUi run, so each assignment replaces the
        /// previous instance.
        /// </summary>
        internal PluginList list;
        internal SearchBox search;
        internal SegmentedSwitch viewSwitch, modeSwitch;
        SelectionHeader header;
        ModernButton checkButton, installButton, downloadButton, optionsButton, aboutButton;
        Label status;
        ModernProgress progress;
        internal SidePanel options;
        ToolTip tips;
        ContextMenuStrip menu;

        public MainForm()
        {
            settings = new Settings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObdaTo.json"));
            L.TcIniPath = settings.GetString("IniPath", "");
            L.Load(settings.GetString("Language", "auto"));
            Theme.Use(settings.GetString("Theme", "system"));
            AboutDialog.Localize = L.Lookup;
            // The token is kept in protected form in the settings and is unprotected before it is
            // handed to GitHub.
            GitHub.SetToken(GitHub.Unprotect(settings.GetString("GithubToken", "")));
            // A delegate rather than a value, so a token set later through GitHub.SetToken also
            // reaches the updater.
            SelfUpdate.Updater.ApiToken = () => GitHub.ActiveToken;
            // A newer resolver may find what an older one missed, so its misses are forgotten.
            int generation;
            // A missing or unparsable entry, or a stored 0, drops every "Miss." entry and stores
            // 1; the next start reads 1, which is not below ResolverGeneration, so the misses
            // stay.
            if (!int.TryParse(settings.GetString("ResolverGen", ""), out generation) || generation < ResolverGeneration)
            {
                settings.RemovePrefix("Miss.");
                settings.SetString("ResolverGen", ResolverGeneration.ToString());
            }

            Text = "ObdaTo";
            // Scaling is done by hand: every size below goes through Theme.S.
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.Body;
            MinimumSize = new Size(Theme.S(1000), Theme.S(420));
            RestoreWindow();
            // LoadPlugins runs before any control exists; SetStatus and BuildRows tolerate that,
            // and BuildUi repeats both once the controls are there.
            LoadPlugins();
            BuildUi();
        }

        // Bumped whenever Sources/TcNet/Ghisler learn to find more plugins.
        const int ResolverGeneration = 1;

        // ---------------------------------------------------------------- layout

        // Builds every control from scratch, so a new theme or language shows everywhere.
        void BuildUi()
        {
            SuspendLayout();
            // Controls.Clear only removes controls without disposing them, so the old ones are
            // disposed first.
            foreach (Control c in Controls.Cast<Control>().ToList()) c.Dispose();
            Controls.Clear();
            if (tips != null) tips.Dispose();
            tips = new ToolTip();
            Theme t = Theme.Current;
            BackColor = t.Background;
            ForeColor = t.Text;
            Padding = new Padding(Theme.S(16), Theme.S(12), Theme.S(16), Theme.S(16));

            // The fill control is added before the edge controls because WinForms docks
            // later-added controls first; as a result the bar ends up topmost, the status row
            // below it, the options at the right and the card fills the rest.
            var card = new Card { Dock = DockStyle.Fill, Padding = new Padding(Theme.S(4)) };
            list = new PluginList { Dock = DockStyle.Fill };
            header = new SelectionHeader { Dock = DockStyle.Top, Height = Theme.S(36) };
            // Follows the list's client width, which excludes its scroll bar.
            header.ContentWidth = () => list.ClientSize.Width;
            card.Controls.Add(list);
            card.Controls.Add(header);
            list.GroupToggled += g => Guard(() => ToggleGroup(g));
            list.Toggled += p => Guard(UpdateHeader);
            list.ContextRequested += (p, pt) => Guard(() => ShowMenu(pt));
            header.Activated += delegate { Guard(SelectAll); };
            Controls.Add(card);

            // Its contents are built only when it is open; ToggleOptions builds them when it
            // opens.
            options = new SidePanel { Dock = DockStyle.Right, Width = Theme.S(400), Padding = new Padding(Theme.S(12), 0, 0, 0),
                Visible = settings.GetBool("OptionsOpen", false), BackColor = t.Background };
            Controls.Add(options);

            var statusRow = new Panel { Dock = DockStyle.Top, Height = Theme.S(30) };
            status = new Label { Dock = DockStyle.Fill, ForeColor = t.SubText, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            progress = new ModernProgress { Dock = DockStyle.Bottom, Visible = false };
            statusRow.Controls.Add(status);
            statusRow.Controls.Add(progress);
            Controls.Add(statusRow);

            var bar = new Panel { Dock = DockStyle.Top, Height = Theme.S(36) };
            search = new SearchBox(L.T("Search plugins", "Plugins suchen")) { Bounds = new Rectangle(0, Theme.S(2), Theme.S(200), Theme.S(32)) };
            // Every keystroke rebuilds the rows.
            search.Box.TextChanged += delegate { Guard(BuildRows); };
            viewSwitch = new SegmentedSwitch(L.T("Grouped", "Gruppiert"), L.T("Flat", "Flach"));
            viewSwitch.UseIcons(tips, Glyphs.GroupList, Glyphs.List);
            // Any stored value other than "flat" means the grouped view.
            viewSwitch.SelectedIndex = settings.GetString("ListView", "grouped") == "flat" ? 1 : 0;
            viewSwitch.Location = new Point(search.Right + Theme.S(12), Theme.S(5));
            // Remember saves the choice and rebuilds the rows, so the switch takes effect at once.
            viewSwitch.SelectedChanged += delegate { Guard(() => Remember("ListView", viewSwitch.SelectedIndex == 1 ? "flat" : "grouped")); };
            modeSwitch = new SegmentedSwitch(L.T("All", "Alle"), L.T("Updates", "Updates"));
            modeSwitch.SelectedIndex = settings.GetString("ListMode", "all") == "updates" ? 1 : 0;
            modeSwitch.Location = new Point(viewSwitch.Right + Theme.S(12), Theme.S(5));
            modeSwitch.SelectedChanged += delegate { Guard(() => Remember("ListMode", modeSwitch.SelectedIndex == 1 ? "updates" : "all")); };
            bar.Controls.AddRange(new Control[] { search, viewSwitch, modeSwitch });

            // Created right to left; PlaceBarButtons lines them up from the bar's right edge in
            // this same order.
            aboutButton = BarButton(bar, L.T("About", "Info"));
            optionsButton = BarButton(bar, L.T("Options", "Optionen"));
            downloadButton = BarButton(bar, L.T("Download", "Herunterladen"));
            installButton = BarButton(bar, L.T("Install", "Installieren"));
            checkButton = BarButton(bar, L.T("Check for updates", "Nach Updates suchen"));
            aboutButton.Click += delegate { Guard(ShowAbout); };
            optionsButton.Click += delegate { Guard(ToggleOptions); };
            checkButton.Click += async delegate { await GuardAsync(() => CheckAsync(plugins)); };
            // The flag is false for a real install and true for the download button.
            installButton.Click += async delegate { await GuardAsync(() => InstallAsync(false)); };
            downloadButton.Click += async delegate { await GuardAsync(() => InstallAsync(true)); };
            bar.Resize += delegate { PlaceBarButtons(bar); };
            // Called once by hand as well, because the bar may not be resized again before it is
            // shown.
            PlaceBarButtons(bar);
            Controls.Add(bar);

            HighlightDownload();
            if (settings.GetBool("OptionsOpen", false)) BuildOptions();
            ResumeLayout(true);
            // Reapplies the busy state and the status text held in fields, since the new controls
            // start blank.
            SetBusy(busy);
            SetStatus(statusText);
            BuildRows();
        }

        ModernButton BarButton(Panel bar, string text)
        {
            var b = new ModernButton { Text = text, Top = Theme.S(2) };
            // The width is the measured text plus 28, but never below 80; at a scale of one, a
            // text 60 wide gives 88 and a text 40 wide gives 80.
            b.Width = Math.Max(Theme.S(80), TextRenderer.MeasureText(text, b.Font).Width + Theme.S(28));
            bar.Controls.Add(b);
            return b;
        }

        // Buttons right-aligned in reading order: check, install, download, options, about; the
        // search box takes what room is left beside the switches.
        void PlaceBarButtons(Panel bar)
        {
            // Each button is placed leftward from the right edge with an 8 gap, so x ends at the
            // free room left of the check button.
            int x = bar.ClientSize.Width;
            foreach (var b in new[] { aboutButton, optionsButton, downloadButton, installButton, checkButton })
            {
                x -= b.Width;
                b.Left = x;
                x -= Theme.S(8);
            }
            // The width is the free room minus the switches and two gaps, kept between 120 and
            // 240; with x at 600 and switches of 100 each, 600-28-200 = 372 gives 240, and with x
            // at 300 the result is negative and gives 120.
            search.Width = Math.Max(Theme.S(120), Math.Min(Theme.S(240), x - Theme.S(28) - viewSwitch.Width - modeSwitch.Width));
            viewSwitch.Left = search.Right + Theme.S(12);
            modeSwitch.Left = viewSwitch.Right + Theme.S(12);
        }

        void HighlightDownload()
        {
            // Exactly one of the two buttons is primary at any time.
            bool primary = settings.GetBool("DownloadPrimary", false);
            downloadButton.Primary = primary;
            installButton.Primary = !primary;
        }

        void Remember(string key, string value)
        {
            settings.SetString(key, value);
            settings.Save();
            BuildRows();
        }

        internal void ToggleOptions()
        {
            // The stored flag, not options.Visible, decides the new state.
            bool open = !settings.GetBool("OptionsOpen", false);
            settings.SetBool("OptionsOpen", open);
            settings.Save();
            if (open) BuildOptions();
            options.Visible = open;
        }

        // ---------------------------------------------------------------- window place

        void RestoreWindow()
        {
            int x, y, w, h;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(Theme.S(1140), Theme.S(700));
            // All four values must parse, otherwise the centred default size stays.
            if (int.TryParse(settings.GetString("WinW", ""), out w) && int.TryParse(settings.GetString("WinH", ""), out h)
                && int.TryParse(settings.GetString("WinX", ""), out x) && int.TryParse(settings.GetString("WinY", ""), out y))
            {
                var r = new Rectangle(x, y, w, h);
                // A place on a screen that is gone would open the window out of reach.
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = r;
                }
            }
            // Applied after the bounds, so leaving the maximized state returns to the saved
            // rectangle.
            if (settings.GetBool("WinMax", false)) WindowState = FormWindowState.Maximized;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The normal bounds are kept even when maximized, so un-maximizing restores them.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.SetString("WinX", r.X.ToString());
            settings.SetString("WinY", r.Y.ToString());
            settings.SetString("WinW", r.Width.ToString());
            settings.SetString("WinH", r.Height.ToString());
            settings.SetBool("WinMax", WindowState == FormWindowState.Maximized);
            // Saved before base.OnFormClosing, so the place is written even when a handler cancels
            // the close.
            settings.Save();
            base.OnFormClosing(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Needs the window handle, so it runs here and again whenever the handle is recreated.
            Theme.Current.ApplyFrame(Handle);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            search.Box.Focus();
            StartSelfUpdateCheck();
            // The automatic check runs only when it is switched on and an install was found.
            if (settings.GetBool("AutoCheck", false) && tc != null) await GuardAsync(() => CheckAsync(plugins));
        }

        // ---------------------------------------------------------------- the plugin list

        // Reads the install named by IniPath (or found on its own) and lists its plugins.
        void LoadPlugins()
        {
            // The stored path may be empty; the result is null when no ini is found, and tc
            // follows that.
            string ini = TcInstall.FindIni(settings.GetString("IniPath", ""));
            tc = ini == null ? null : new TcInstall(ini);
            // Plugins receives a lookup from a plugin key to its "Ver." setting, which is null
            // when none is stored.
            plugins = tc == null ? new List<PluginInfo>() : tc.Plugins(k => settings.GetString("Ver." + k, null));
            foreach (var p in plugins)
            {
                p.Note = settings.GetString("Note." + p.Key, "");
                p.Source = settings.GetString("Src." + p.Key, null);
                p.IsMarked = settings.GetBool("Mark." + p.Key, false);
                // An ignored plugin starts in the Ignored state, whatever else is stored for it.
                if (settings.GetBool("Ignore." + p.Key, false)) p.State = PluginState.Ignored;
                settings.Describe(p.Key, p.Name, p.Types, p.Dir);
            }
            // Without an install every plugin would look gone, so nothing is pruned then.
            if (tc != null) settings.PrunePlugins(new HashSet<string>(plugins.Select(p => p.Key), StringComparer.OrdinalIgnoreCase));
            settings.Save();

            groups.Clear();
            foreach (string type in PluginInfo.TypeOrder)
                groups[type] = new PluginGroup { Type = type, Title = GroupTitle(type),
                    Collapsed = settings.GetBool("Collapsed." + type, false) };
            SetStatus(tc == null ? L.T("No wincmd.ini found - set its path in the options.", "Keine wincmd.ini gefunden - Pfad in den Optionen angeben.")
                : L.F("{0} plugins in {1}", "{0} Plugins in {1}", plugins.Count, tc.CommanderDir));
            BuildRows();
        }

        static string GroupTitle(string type)
        {
            switch (type)
            {
                case "wlx": return L.T("Lister plugins", "Lister-Plugins");
                case "wcx": return L.T("Packer plugins", "Packer-Plugins");
                case "wdx": return L.T("Content plugins", "Inhalts-Plugins");
                default: return L.T("File system plugins", "Dateisystem-Plugins");
            }
        }

        bool Matches(PluginInfo p, string filter)
        {
            // An empty filter matches everything; otherwise it is a case-insensitive substring
            // test over name, note, types, source label and Names, and null entries are skipped,
            // so "zstd" matches "ZstdPack".
            if (filter.Length == 0) return true;
            return new[] { p.Name, p.Note, p.Types, p.Source == null ? null : Sources.Label(p.Source) }.Concat(p.Names)
                .Any(s => s != null && s.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Fills the list from plugins, the filter, the view and the list mode.
        void BuildRows()
        {
            if (list == null) return;
            string filter = search.Box.Text.Trim();
            bool onlyUpdates = settings.GetString("ListMode", "all") == "updates";
            // In update mode, only plugins in the Update state pass, on top of the filter.
            var shown = plugins.Where(p => Matches(p, filter) && (!onlyUpdates || p.State == PluginState.Update))
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Rows are the same PluginInfo and PluginGroup objects each time, so selection is
            // restored by object identity after Items.Clear.
            var keep = new HashSet<object>(list.SelectedItems.Cast<object>());
            int top = list.TopIndex;
            list.BeginUpdate();
            list.Items.Clear();
            if (settings.GetString("ListView", "grouped") == "flat")
                foreach (var p in shown) list.Items.Add(p);
            else
                foreach (string type in PluginInfo.TypeOrder)
                {
                    // Membership goes by PrimaryType, so a plugin of several types appears in one
                    // group only.
                    var members = shown.Where(p => p.PrimaryType == type).ToList();
                    // A group with no matching plugin gets no header row either.
                    if (members.Count == 0) continue;
                    PluginGroup g = groups[type];
                    // Count and Updates reflect only the shown members, so a filter or update mode
                    // lowers them.
                    g.Count = members.Count;
                    g.Updates = members.Count(p => p.State == PluginState.Update);
                    // A filter shows its matches even inside a folded group.
                    g.ForceOpen = filter.Length > 0;
                    list.Items.Add(g);
                    // The group row is always added; only its plugin rows depend on Closed.
                    if (!g.Closed) foreach (var p in members) list.Items.Add(p);
                }
            for (int i = 0; i < list.Items.Count; i++)
                if (keep.Contains(list.Items[i])) list.SetSelected(i, true);
            // The old scroll position is kept only while it still lies within the shorter or
            // longer list.
            if (top < list.Items.Count) list.TopIndex = Math.Max(0, top);
            list.EndUpdate();
            UpdateHeader();
        }

        void ToggleGroup(PluginGroup g)
        {
            g.Collapsed = !g.Collapsed;
            settings.SetBool("Collapsed." + g.Type, g.Collapsed);
            settings.Save();
            BuildRows();
            int i = list.Items.IndexOf(g);
            // The group row is selected again after the rebuild, so keyboard folding keeps working
            // on the same group.
            if (i >= 0) { list.ClearSelected(); list.SetSelected(i, true); }
        }

        /// <summary>
        /// Only plugin rows currently in the list; group rows and the members of folded groups are
        /// excluded.
        /// </summary>
        IEnumerable<PluginInfo> Shown { get { return list.Items.OfType<PluginInfo>(); } }

        void UpdateHeader()
        {
            // Counts over all plugins, not only the shown ones, so hidden selections still count
            // in the hint.
            var installable = plugins.Where(PluginList.Installable).ToList();
            int chosen = installable.Count(p => p.Selected);
            // With 5 installable plugins, 0 chosen gives stage 0, 5 gives stage 2 and 3 gives
            // stage 1.
            int stage = chosen == 0 ? 0 : chosen == installable.Count ? 2 : 1;
            string hint = installable.Count == 0 ? L.T("Check for updates to pick plugins to install", "Nach Updates suchen, um Plugins zur Installation zu wählen")
                : chosen == 0 ? L.T("Select all", "Alle auswählen")
                : L.F("{0} of {1} selected", "{0} von {1} ausgewählt", chosen, installable.Count);
            header.Set(stage, hint);
            header.Enabled = installable.Count > 0;
        }

        // The header box: all when not all are picked, else none.
        internal void SelectAll()
        {
            // Unlike UpdateHeader, this acts only on shown rows; when nothing shown is
            // installable, All is true, so on is false and nothing changes.
            var installable = Shown.Where(PluginList.Installable).ToList();
            bool on = !installable.All(p => p.Selected);
            foreach (var p in installable) p.Selected = on;
            list.Invalidate();
            UpdateHeader();
        }

        /// <summary>
        /// Kept so that BuildUi can restore the text on the new label.
        /// </summary>
        string statusText = "";

        // The self-update notice stays beside whatever the status says.
        void SetStatus(string text)
        {
            statusText = text;
            // The notice field is joined to the status text with a middle dot.
            if (status != null) status.Text = notice == null ? text : text + "   \u00b7   " + notice;
        }

        // Mono ends the program when an exception leaves a handler, so each one reports here.
        void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// The task is awaited inside the try, so exceptions from its asynchronous part are caught
        /// as well.
        /// </summary>
        async System.Threading.Tasks.Task GuardAsync(Func<System.Threading.Tasks.Task> action)
        {
            try { await action(); }
            catch (Exception ex) { ShowError(ex); }
        }

        void ShowError(Exception ex)
        {
            MessageBox.Show(this, ex.Message, "ObdaTo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip and the menu are components outside Controls, so base.Dispose does not
            // reach them.
            if (disposing)
            {
                if (tips != null) tips.Dispose();
                if (menu != null) menu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
