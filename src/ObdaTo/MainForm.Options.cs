/*
 * Builds the options panel out of titled cards of fixed-height rows. Each row holds a caption and
 * a control wired straight to the settings store, and every handler writes and saves its change at
 * once. BuildOptions lays out the sections from top to bottom with a running y, and Section, Row,
 * Switch, Buttons and PathRow do the placing. A change of theme or language later rebuilds the
 * whole interface through Rebuild. The token and clean-up actions run their own dialogs and then
 * refresh the panel or the plugin list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ModernUi;

namespace ObdaTo
{
    // The options panel: each change applies at once and is saved.
    internal sealed partial class MainForm
    {
        /// <summary>
        /// BuildOptions replaces this label on every run, so code that sets its text after a
        /// rebuild reaches the new label.
        /// </summary>
        Label tokenLabel;

        void BuildOptions()
        {
            // Rebuilt in place, so the panel keeps its scroll position.
            Point scroll = options.AutoScrollPosition;
            // Layout is suspended while many controls are removed and added, and it is resumed
            // once at the end.
            options.SuspendLayout();
            // ToList copies the controls first, because disposing a child control removes it from
            // the collection being enumerated.
            foreach (Control c in options.Controls.Cast<Control>().ToList()) c.Dispose();
            options.Controls.Clear();
            // The width always leaves room for the vertical scroll bar, so the cards keep their
            // size whether or not the bar shows.
            int w = options.Width - options.Padding.Left - SystemInformation.VerticalScrollBarWidth - Theme.S(4);
            int y = 0;

            // Each Section call is given the number of rows its card will hold, and that number
            // sets the card's height. The row indexes passed after the call must stay below it.
            Card card = Section(L.T("Total Commander", "Total Commander"), 1, w, ref y);
            var ini = new TextBox { Text = settings.GetString("IniPath", "") };
            // An empty saved path falls back to tc's IniPath. PathRow treats the text shown at
            // build time as already applied, so this fallback is saved only if the user edits it.
            if (ini.Text.Length == 0 && tc != null) ini.Text = tc.IniPath;
            PathRow(card, 0, L.T("wincmd.ini", "wincmd.ini"), ini, "wincmd.ini|wincmd.ini|*.ini|*.ini", ApplyIniPath);

            card = Section(L.T("Updates", "Updates"), 4, w, ref y);
            var sourceBox = new ModernComboBox();
            // modes matches the combo items index by index. A saved value that is not in the list
            // gives IndexOf -1, which Math.Max turns into the first item.
            string[] modes = { "both", "tcnet", "ghisler" };
            sourceBox.Items.AddRange(new object[] { L.T("Both sites", "Beide Seiten"), "totalcmd.net", "ghisler.com" });
            sourceBox.SelectedIndex = Math.Max(0, Array.IndexOf(modes, settings.GetString("UpdateMode", "both")));
            sourceBox.SelectedIndexChanged += delegate { Guard(() => { settings.SetString("UpdateMode", modes[sourceBox.SelectedIndex]); settings.Save(); }); };
            Row(card, 0, L.T("Update source", "Update-Quelle"), sourceBox);
            // A null after-action means the switch only stores its bool under the key.
            Switch(card, 1, L.T("Check for updates at start", "Beim Start nach Updates suchen"), "AutoCheck", null);
            Switch(card, 2, L.T("Offer current plugins for reinstall", "Aktuelle Plugins zur Neuinstallation anbieten"), "ForceUpdate", null);
            Switch(card, 3, L.T("Look for new ObdaTo versions daily", "Täglich nach neuen ObdaTo-Versionen sehen"), "AutoUpdateCheck", null);

            card = Section(L.T("Installing", "Installieren"), 6, w, ref y);
            Switch(card, 0, L.T("Only files of Commander's bitness", "Nur Dateien für Commanders Bitbreite"), "OwnBitness", null);
            Switch(card, 1, L.T("Only replace files already there", "Nur vorhandene Dateien ersetzen"), "OnlyExisting", null);
            Switch(card, 2, L.T("Keep downloaded archives", "Heruntergeladene Archive behalten"), "KeepZip", null);
            Switch(card, 3, L.T("Only download, don't install", "Nur herunterladen, nicht installieren"), "DownloadOnly", null);
            // HighlightDownload runs only after the new value has been saved, so it can read that
            // value back.
            Switch(card, 4, L.T("Highlight the Download button", "Herunterladen-Schaltfläche hervorheben"), "DownloadPrimary", HighlightDownload);
            // DownloadFolder gives the saved folder, or Downloads under the user profile, so this
            // box is never empty at start.
            var dir = new TextBox { Text = DownloadFolder() };
            // The folder is only stored here. It is created when an archive is first kept.
            PathRow(card, 5, L.T("Archive folder", "Archivordner"), dir, null, path => { settings.SetString("DownloadDir", path); settings.Save(); });

            card = Section(L.T("Appearance", "Darstellung"), 2, w, ref y);
            var themes = new[] { "system", "light", "dark" };
            var themeSwitch = new SegmentedSwitch(L.T("System", "System"), L.T("Light", "Hell"), L.T("Dark", "Dunkel"));
            themeSwitch.UseIcons(tips, SegmentedSwitch.WindowsLogo, Glyphs.Sun, Glyphs.Moon);
            themeSwitch.SelectedIndex = Math.Max(0, Array.IndexOf(themes, settings.GetString("Theme", "system")));
            themeSwitch.SelectedChanged += delegate
            {
                // The setting is saved and the theme switched before the deferred rebuild, so the
                // rebuilt controls read the new Theme.Current colours.
                settings.SetString("Theme", themes[themeSwitch.SelectedIndex]);
                settings.Save();
                Theme.Use(themes[themeSwitch.SelectedIndex]);
                // Deferred: the switch raising this is one of the controls rebuilt.
                BeginInvoke(new Action(() => Guard(Rebuild)));
            };
            Row(card, 0, L.T("Theme", "Farbschema"), themeSwitch);
            var langBox = new ModernComboBox();
            // codes runs parallel to the combo items: the two fixed choices first, then one stem
            // for each L.Available entry, added in the same order as its name.
            var codes = new List<string> { "auto", "tc" };
            langBox.Items.AddRange(new object[] { L.T("Automatic", "Automatisch"), L.T("As in Total Commander", "Wie in Total Commander") });
            foreach (LangInfo li in L.Available) { codes.Add(li.Stem); langBox.Items.Add(li.Name); }
            // An empty L.Choice is shown as the automatic choice.
            string choice = L.Choice.Length == 0 ? "auto" : L.Choice;
            // The saved choice matches an item either by its stem or by the code of the
            // L.Available entry with that stem. If nothing matches, the first item is chosen.
            langBox.SelectedIndex = Math.Max(0, codes.FindIndex(c => c == choice || L.Available.Any(li => li.Stem == c && li.Code == choice)));
            langBox.SelectedIndexChanged += delegate
            {
                settings.SetString("Language", codes[langBox.SelectedIndex]);
                settings.Save();
                L.Load(codes[langBox.SelectedIndex]);
                BeginInvoke(new Action(() => Guard(Rebuild)));
            };
            Row(card, 1, L.T("Language", "Sprache"), langBox);

            card = Section(L.T("GitHub token", "GitHub-Token"), 2, w, ref y);
            // The label shows only whether a token was held at build time. SetTokenAsync later
            // overwrites it with the result of its check.
            tokenLabel = new Label { Text = GitHub.HasToken ? L.T("Saved", "Gespeichert") : L.T("No token", "Kein Token"), AutoEllipsis = true };
            Row(card, 0, L.T("State", "Zustand"), tokenLabel);
            var setToken = new ModernButton { Text = L.T("Enter…", "Eingeben …") };
            // Remove is enabled only while GitHub.HasToken is true.
            var dropToken = new ModernButton { Text = L.T("Remove", "Entfernen"), Enabled = GitHub.HasToken };
            setToken.Click += async delegate { await GuardAsync(SetTokenAsync); };
            // Removal clears both the stored value and the in-memory token, then rebuilds the
            // panel so the label and the Remove button update.
            dropToken.Click += delegate { Guard(() => { settings.Remove("GithubToken"); settings.Save(); GitHub.SetToken(""); BuildOptions(); }); };
            Buttons(card, 1, setToken, dropToken);

            card = Section(L.T("Clean-up", "Aufräumen"), 1, w, ref y);
            var clean = new ModernButton { Text = L.T("Other-bitness files…", "Dateien anderer Bitbreite …") };
            // This button is sized to its text plus padding instead of keeping the default width.
            clean.Width = TextRenderer.MeasureText(clean.Text, clean.Font).Width + Theme.S(32);
            clean.Click += delegate { Guard(CleanUp); };
            Buttons(card, 0, clean);
            options.ResumeLayout(true);
            // AutoScrollPosition reads back as negative offsets but is set with positive ones, so
            // the signs are flipped to restore the old scroll.
            options.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
        }

        void Rebuild()
        {
            // The update texts are taken at creation; a controller with nothing under way is
            // made again in the new language.
            if (updates != null && updates.Status != SelfUpdate.UpdateController.State.Downloading
                && updates.Status != SelfUpdate.UpdateController.State.Ready)
                updates = null;
            // Group titles are recomputed because their text is chosen when they are created.
            foreach (var g in groups.Values) g.Title = GroupTitle(g.Type);
            BuildUi();
        }

        // A heading and a card of rows 44 high below it.
        Card Section(string title, int rows, int width, ref int y)
        {
            // The heading sits at the running y, and the card starts Theme.S(34) below it.
            options.Controls.Add(new Label { Text = title, Font = Theme.Strong, AutoSize = true, ForeColor = Theme.Current.Text,
                Location = new Point(options.Padding.Left + Theme.S(2), y + Theme.S(8)) });
            y += Theme.S(34);
            var card = new Card { Bounds = new Rectangle(options.Padding.Left, y, width, Theme.S(44) * rows) };
            // A divider marks each inner row boundary, so a card of n rows gets n-1 lines. With 4
            // rows they lie at Theme.S(44) times 1, 2 and 3.
            for (int i = 1; i < rows; i++) card.Dividers.Add(Theme.S(44) * i);
            options.Controls.Add(card);
            // y moves past the card and a gap, ready for the next Section.
            y += card.Height + Theme.S(8);
            return card;
        }

        static Label Caption(Card card, int row, string text, int width)
        {
            // The label spans a full row height, so MiddleLeft centres its text vertically in the
            // row.
            var label = new Label { Text = text, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                ForeColor = Theme.Current.Text, Bounds = new Rectangle(Theme.S(16), Theme.S(44) * row, width, Theme.S(44)) };
            card.Controls.Add(label);
            return label;
        }

        // A caption on the left and the control filling the right part of the row.
        static void Row(Card card, int row, string caption, Control control)
        {
            Caption(card, row, caption, Theme.S(120));
            // A switch keeps its own width (within the room) and sits at the right edge.
            bool own = control is SegmentedSwitch;
            // Controls start at Theme.S(140) and end Theme.S(16) short of the card's right edge.
            // The caption's Theme.S(120) width leaves a gap before them.
            int left = Theme.S(140), room = card.Width - left - Theme.S(16);
            control.Width = own ? Math.Min(control.Width, room) : room;
            control.Location = new Point(own ? left + room - control.Width : left,
                Theme.S(44) * row + (Theme.S(44) - control.Height) / 2);
            card.Controls.Add(control);
        }

        void Switch(Card card, int row, string caption, string key, Action after)
        {
            // The caption stops Theme.S(90) short of the right edge, which leaves space for the
            // toggle placed Theme.S(60) from that edge.
            var label = Caption(card, row, caption, card.Width - Theme.S(90));
            var toggle = new ToggleSwitch { Checked = settings.GetBool(key, false) };
            toggle.Location = new Point(card.Width - Theme.S(60), Theme.S(44) * row + (Theme.S(44) - toggle.Height) / 2);
            toggle.AttachLabel(label);
            toggle.CheckedChanged += delegate
            {
                // The after-action runs only once the new value is saved.
                settings.SetBool(key, toggle.Checked);
                settings.Save();
                if (after != null) Guard(after);
            };
            card.Controls.Add(toggle);
        }

        static void Buttons(Card card, int row, params ModernButton[] buttons)
        {
            // Buttons are laid out left to right from Theme.S(16). Each one starts Theme.S(8)
            // after the previous one's right edge and is centred in the row.
            int x = Theme.S(16);
            foreach (var b in buttons)
            {
                b.Location = new Point(x, Theme.S(44) * row + (Theme.S(44) - b.Height) / 2);
                card.Controls.Add(b);
                x = b.Right + Theme.S(8);
            }
        }

        // A path box that applies on Enter or when left, with a button to browse for it.
        void PathRow(Card card, int row, string caption, TextBox box, string fileFilter, Action<string> apply)
        {
            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = Theme.Current.Control;
            box.ForeColor = Theme.Current.Text;
            Row(card, row, caption, box);
            // The browse button is Theme.S(4) taller than the box and moved up by half of that, so
            // the two share a centre line.
            var browse = new ModernButton { Text = "…", Width = Theme.S(32), Height = box.Height + Theme.S(4) };
            // The box gives up the browse button's width plus a gap, so together they fill the
            // room Row gave the box.
            box.Width -= browse.Width + Theme.S(6);
            browse.Location = new Point(box.Right + Theme.S(6), box.Top - Theme.S(2));
            card.Controls.Add(browse);
            // applied holds the last value handed to apply. It starts as the shown text, so a box
            // left untouched never triggers apply.
            string applied = box.Text;
            // The text is trimmed before comparing, so added spaces never count as a change, and
            // retyping the applied path does not apply it again.
            Action commit = () => { if (box.Text.Trim() != applied) { applied = box.Text.Trim(); Guard(() => apply(applied)); } };
            box.Leave += delegate { commit(); };
            // SuppressKeyPress stops Enter from reaching the box as a key press after the commit.
            box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; commit(); } };
            browse.Click += delegate
            {
                // A filter means a file is wanted; without one, a folder. Cancelling either dialog
                // returns before commit.
                if (fileFilter != null)
                    using (var d = new OpenFileDialog { Filter = fileFilter, FileName = box.Text })
                    { if (d.ShowDialog(this) != DialogResult.OK) return; box.Text = d.FileName; }
                else
                    using (var d = new FolderBrowserDialog { SelectedPath = box.Text })
                    { if (d.ShowDialog(this) != DialogResult.OK) return; box.Text = d.SelectedPath; }
                // A browsed path goes through the same commit, so picking the path already applied
                // does nothing.
                commit();
            };
        }

        void ApplyIniPath(string path)
        {
            // The path is saved and handed to L.TcIniPath before the plugins are reloaded from it.
            settings.SetString("IniPath", path);
            settings.Save();
            L.TcIniPath = path;
            LoadPlugins();
            // The language may follow this install's Commander.
            if (L.Choice == "tc") { L.Load("tc"); Rebuild(); }
        }

        async Task SetTokenAsync()
        {
            string value;
            using (var d = new PromptDialog(L.T("GitHub token", "GitHub-Token"),
                L.T("A personal access token raises GitHub's limit from 60 to 5000 requests an hour. It is stored encrypted for your user account.",
                    "Ein persönliches Zugriffstoken hebt GitHubs Grenze von 60 auf 5000 Anfragen pro Stunde. Es wird für Ihr Benutzerkonto verschlüsselt gespeichert."),
                "", "OK", L.T("Cancel", "Abbrechen")))
            {
                d.Mask = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                value = d.Value;
            }
            // An empty entry is refused rather than taken as removal, so Remove stays the only way
            // to drop the token.
            if (value.Length == 0)
            {
                MessageBox.Show(this, L.T("Enter a token, or use Remove to drop the saved one.", "Ein Token eingeben, oder mit Entfernen das gespeicherte löschen."), "ObdaTo");
                return;
            }
            // This text is shown while SaveTokenAsync waits on the network.
            tokenLabel.Text = L.T("Checking…", "Prüfe …");
            GitHub.TokenInfo info = await SaveTokenAsync(value);
            // The rebuild lets Remove's enabled state follow the new token. It replaces
            // tokenLabel, so the result below is written to the fresh label.
            BuildOptions();
            // State "ok" shows the remaining and total requests. "invalid" means GitHub refused
            // the token and nothing was saved. Any other state means the token was saved without a
            // check.
            tokenLabel.Text = info.State == "ok" ? L.F("Valid, {0} of {1} left", "Gültig, {0} von {1} übrig", info.Remaining, info.Limit)
                : info.State == "invalid" ? L.T("Refused by GitHub - not saved", "Von GitHub abgelehnt - nicht gespeichert")
                : L.T("Saved - GitHub could not be reached to check it", "Gespeichert - GitHub war zum Prüfen nicht erreichbar");
        }

        // Checks the token with GitHub and keeps it, encrypted, unless GitHub refused it.
        internal async Task<GitHub.TokenInfo> SaveTokenAsync(string value)
        {
            // The check runs on a pool thread so the network request does not block the form.
            GitHub.TokenInfo info = await Task.Run(() => GitHub.CheckToken(value));
            string stored = info.State == "invalid" ? "" : GitHub.Protect(value);
            // A refused token, or one that can't be stored encrypted, leaves the saved one alone.
            if (stored.Length == 0) return info;
            // SetToken is reached only when a value was stored, so the in-memory token and the
            // saved one change together.
            settings.SetString("GithubToken", stored);
            settings.Save();
            GitHub.SetToken(value);
            return info;
        }

        void CleanUp()
        {
            // Without tc, clean-up returns at once.
            if (tc == null) return;
            bool host64 = Bitness.IsHost64(tc);
            List<string> files = Bitness.Unused(tc, host64);
            if (files.Count == 0)
            {
                MessageBox.Show(this, L.T("No files of the other bitness were found.", "Keine Dateien anderer Bitbreite gefunden."), "ObdaTo");
                return;
            }
            // At most 20 paths are listed, with an ellipsis line when there are more. With 25
            // files, 20 paths are shown and then "…".
            string shown = string.Join("\n", files.Take(20)) + (files.Count > 20 ? "\n…" : "");
            // The format arguments are the file count, the other bitness and the host's bitness.
            // On a 64-bit host the files are described as 32-bit.
            if (MessageBox.Show(this, L.F("These {0} files are built for {1} bit and have a twin for this {2}-bit Total Commander:\n\n{3}\n\nMove them to the recycle bin?",
                    "Diese {0} Dateien sind für {1} Bit gebaut und haben einen Zwilling für diesen {2}-Bit-Total-Commander:\n\n{3}\n\nIn den Papierkorb verschieben?",
                    files.Count, host64 ? 32 : 64, host64 ? 64 : 32, shown), "ObdaTo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // gone can be smaller than files.Count when some moves fail, and both numbers are
            // shown.
            int gone = Bitness.Recycle(files);
            MessageBox.Show(this, L.F("{0} of {1} files moved to the recycle bin.", "{0} von {1} Dateien in den Papierkorb verschoben.", gone, files.Count), "ObdaTo");
            // The plugin list is reloaded so recycled files no longer show.
            LoadPlugins();
        }
    }
}
