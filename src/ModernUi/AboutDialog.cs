/*
 * Builds a modal About window for a product: an optional icon, name and version heading, a wrapped
 * description, a developer/website card and, when an UpdateController is passed, an update
 * section. The constructor lays the blocks out top to bottom by advancing a running y offset, then
 * sizes the client area from where the last block ends. With a controller, the dialog listens to
 * its Changed event, RenderUpdates turns the controller's state into status text, progress and
 * button labels, and OnPrimary turns the same states into actions. OnShown starts a check when the
 * controller is still idle, and Dispose removes the event handler.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using SelfUpdate;

namespace ModernUi
{
    // The standard 'About' dialog: icon, product, version, description, a table
    // with the developer and website, and - when provided - the self-update
    // section with the auto-check switch. OKs.
    internal sealed class AboutDialog : Form
    {
        public const string Developer = "Sam Carter";
        public const string WebsiteUrl = "https://devstudio.example";

        /// <summary>
        /// May be null; the update controls below are then never created, and the update methods
        /// are only reached through handlers that are wired when this is non-null.
        /// </summary>
        private readonly UpdateController updates;
        private readonly Action<Form> restart;
        private readonly Label updateStatus;
        private readonly ModernProgress updateProgress;
        private readonly ModernButton updatePrimary;
        private readonly ModernButton updateSecondary;
        /// <summary>
        /// Right edge, in update-card coordinates, that the primary button is aligned to; the
        /// secondary button sits to its left.
        /// </summary>
        private readonly int buttonsRight;

        /// <summary>
        /// Optional translation hook keyed by the English text; a null result falls back to the
        /// built-in pair, so with german true and no translation "Developer" becomes "Entwickler".
        /// </summary>
        public static Func<string, string> Localize;

        private static string Tr(bool german, string en, string de)
        {
            return Localize != null ? (Localize(en) ?? (german ? de : en)) : (german ? de : en);
        }

        public AboutDialog(string product, string version, string description,
            Icon icon, bool german, UpdateController updates, bool autoCheck,
            Action<bool> setAutoCheck, Action<Form> restart)
        {
            this.updates = updates;
            this.restart = restart;
            Theme theme = Theme.Current;
            Text = Tr(german, "About ", "Über ") + product;
            Font = Theme.Body;
            // Every size below already goes through Theme.S, so the form itself does not scale its
            // layout.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = theme.Background;
            ForeColor = theme.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            if (icon != null) Icon = icon;

            // Layout is absolute: y is the running top of the next block and ends up deciding the
            // client height.
            int width = Theme.S(440);
            int margin = Theme.S(24);
            int y = Theme.S(24);
            int textLeft = margin;
            if (icon != null)
            {
                PictureBox box = new PictureBox();
                // The temporary Icon is disposed right after ToBitmap has produced a separate
                // bitmap.
                using (Icon sized = new Icon(icon, Theme.S(48), Theme.S(48))) box.Image = sized.ToBitmap();
                box.SizeMode = PictureBoxSizeMode.Zoom;
                box.Bounds = new Rectangle(margin, y, Theme.S(48), Theme.S(48));
                Controls.Add(box);
                // A 48-pixel icon plus a 16-pixel gap pushes the text column 64 scaled pixels
                // right.
                textLeft = margin + Theme.S(64);
            }

            int textWidth = width - textLeft - margin;
            Controls.Add(new Label { Text = product, Font = Theme.Section, AutoSize = false,
                Bounds = new Rectangle(textLeft, y, textWidth, Theme.S(24)) });
            Controls.Add(new Label { Text = "Version " + version, ForeColor = theme.SubText,
                Bounds = new Rectangle(textLeft, y + Theme.S(24), textWidth, Theme.S(20)) });
            // Advances past the 24-pixel title, the 20-pixel version line and a 16-pixel gap.
            y += Theme.S(60);

            if (!string.IsNullOrEmpty(description))
            {
                Label about = new Label { Text = description, ForeColor = theme.SubText, AutoSize = false };
                // With a fixed width, zero height and WordBreak, the measurement returns the
                // wrapped height, so long descriptions grow the label instead of being cut.
                Size measured = System.Windows.Forms.TextRenderer.MeasureText(description, Font,
                    new Size(width - 2 * margin, 0), TextFormatFlags.WordBreak);
                about.Bounds = new Rectangle(margin, y, width - 2 * margin, measured.Height + Theme.S(4));
                Controls.Add(about);
                y += about.Height + Theme.S(16);
            }

            Card card = new Card { Bounds = new Rectangle(margin, y, width - 2 * margin, Theme.S(88)) };
            // The divider at 44 splits the 88-pixel card into the two 44-pixel rows placed by
            // AddRow.
            card.Dividers.Add(Theme.S(44));
            AddRow(card, 0, Tr(german, "Developer", "Entwickler"), new Label { Text = Developer, Font = Theme.Strong });
            LinkLabel site = new LinkLabel();
            // Only the display text drops the trailing slash and the https scheme; a click still
            // opens the full address.
            site.Text = WebsiteUrl.TrimEnd('/').Replace("https://", "");
            site.LinkColor = theme.Accent;
            site.ActiveLinkColor = theme.AccentHover;
            site.VisitedLinkColor = theme.Accent;
            site.LinkBehavior = LinkBehavior.HoverUnderline;
            // Failures to launch the link are swallowed, so a click without a usable handler
            // simply does nothing.
            site.LinkClicked += delegate { try { Process.Start(WebsiteUrl); } catch (Exception) { } };
            AddRow(card, 1, "Website", site);
            Controls.Add(card);
            y += card.Height + Theme.S(16);

            if (updates != null)
            {
                UpdateTexts texts = updates.Texts;
                Controls.Add(new Label { Text = texts.Section, Font = Theme.Strong, AutoSize = true,
                    Location = new Point(margin + Theme.S(2), y) });
                y += Theme.S(26);

                int updateWidth = width - 2 * margin;
                // The card stacks the status (12 to 64), the progress bar (68 to 72), the buttons
                // at 80 and, below the divider at 124, the 46-pixel auto-check row.
                Card updateCard = new Card { Bounds = new Rectangle(margin, y, updateWidth, Theme.S(170)) };
                updateStatus = new Label { Bounds = new Rectangle(Theme.S(16), Theme.S(12),
                    updateWidth - Theme.S(32), Theme.S(52)), AutoEllipsis = true };
                updateProgress = new ModernProgress { Bounds = new Rectangle(Theme.S(16), Theme.S(68),
                    updateWidth - Theme.S(32), Theme.S(4)), Visible = false };
                buttonsRight = updateWidth - Theme.S(16);
                updatePrimary = new ModernButton { Top = Theme.S(80) };
                updateSecondary = new ModernButton { Top = Theme.S(80) };
                updatePrimary.Click += delegate { OnPrimary(); };
                updateSecondary.Click += delegate { updates.OpenReleasePage(); };

                updateCard.Dividers.Add(Theme.S(124));
                Label autoLabel = new Label { Text = texts.Auto, TextAlign = ContentAlignment.MiddleLeft,
                    Bounds = new Rectangle(Theme.S(16), Theme.S(124), updateWidth - Theme.S(84), Theme.S(46)) };
                ToggleSwitch autoToggle = new ToggleSwitch { Checked = autoCheck };
                // Centres the switch vertically in the 46-pixel row.
                autoToggle.Location = new Point(updateWidth - Theme.S(60),
                    Theme.S(124) + (Theme.S(46) - autoToggle.Height) / 2);
                autoToggle.AttachLabel(autoLabel);
                // Every change of the switch is passed straight to the caller's setter.
                autoToggle.CheckedChanged += delegate { setAutoCheck(autoToggle.Checked); };

                updateCard.Controls.AddRange(new Control[] { updateStatus, updateProgress, updatePrimary,
                    updateSecondary, autoLabel, autoToggle });
                Controls.Add(updateCard);
                y += updateCard.Height + Theme.S(20);

                // Subscribing before the first render keeps later state changes from being missed;
                // Dispose removes this handler.
                updates.Changed += OnUpdatesChanged;
                RenderUpdates();
            }

            // The same button serves as accept and cancel, so both Enter and Escape close the
            // dialog with OK.
            ModernButton ok = new ModernButton { Text = "OK", DialogResult = DialogResult.OK };
            ok.Location = new Point(width - margin - ok.Width, y);
            Controls.Add(ok);
            y = ok.Bottom;
            CancelButton = ok;
            AcceptButton = ok;
            ActiveControl = ok;
            ClientSize = new Size(width, y + Theme.S(20));
        }

        private static void AddRow(Card card, int row, string caption, Label value)
        {
            // Row 0 starts at 0 and row 1 at 44, matching the card's divider.
            int y = Theme.S(row * 44);
            card.Controls.Add(new Label { Text = caption, ForeColor = Theme.Current.SubText,
                TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(Theme.S(16), y, Theme.S(110), Theme.S(44)) });
            value.AutoSize = false;
            value.TextAlign = ContentAlignment.MiddleLeft;
            // The value column runs from 130 to 16 pixels short of the card's right edge.
            value.Bounds = new Rectangle(Theme.S(130), y, card.Width - Theme.S(146), Theme.S(44));
            card.Controls.Add(value);
        }

        private void OnUpdatesChanged(object sender, EventArgs e)
        {
            // Changed can arrive after the form is gone; its labels and buttons must not be
            // touched then.
            if (!IsDisposed) RenderUpdates();
        }

        // The primary button's meaning depends on the state: check, download,
        // restart - the same control, no dialog in between.
        private void OnPrimary()
        {
            switch (updates.Status)
            {
                case UpdateController.State.Available:
                    // Mirrors RenderUpdates: the button reads Download only when downloading is
                    // possible, otherwise it reads as the release page.
                    if (updates.Info.CanDownload) updates.Download();
                    else updates.OpenReleasePage();
                    break;
                case UpdateController.State.Ready:
                    restart(this);
                    break;
                default:
                    // Idle and Error land here; Checking and Downloading also would, but their
                    // primary button is disabled.
                    updates.Check(false);
                    break;
            }
        }

        private void RenderUpdates()
        {
            Theme theme = Theme.Current;
            UpdateTexts texts = updates.Texts;
            UpdateController.State state = updates.Status;

            // Idle shows no status text, Error shows it in the danger colour.
            updateStatus.Text = state == UpdateController.State.Idle ? "" : updates.StatusText;
            updateStatus.ForeColor = state == UpdateController.State.Error ? theme.Danger : theme.Text;
            updateProgress.Visible = state == UpdateController.State.Downloading;
            // Integer percentage, e.g. 3,000,000 of 12,000,000 bytes gives 25; the Total check
            // avoids dividing by zero and leaves the previous value otherwise.
            if (updates.Total > 0) updateProgress.Value = (int)(updates.Done * 100 / updates.Total);

            // Defaults for Idle and Error: an enabled, plain Check button and no secondary button.
            string primary = texts.Check;
            string secondary = null;
            bool primaryHighlight = false;
            bool primaryEnabled = true;
            switch (state)
            {
                case UpdateController.State.Checking:
                    primaryEnabled = false;
                    break;
                case UpdateController.State.Available:
                    if (updates.Info.CanDownload) { primary = texts.Download; secondary = texts.ReleasePage; }
                    else primary = texts.ReleasePage;
                    primaryHighlight = true;
                    break;
                case UpdateController.State.Downloading:
                    primary = texts.Download;
                    primaryEnabled = false;
                    primaryHighlight = true;
                    break;
                case UpdateController.State.Ready:
                    primary = texts.Restart;
                    secondary = texts.ReleasePage;
                    primaryHighlight = true;
                    break;
                case UpdateController.State.Error:
                    // After an error the release page is offered only if an earlier check found a
                    // newer version.
                    if (updates.Info != null && updates.Info.UpdateAvailable) secondary = texts.ReleasePage;
                    break;
            }

            SetButton(updatePrimary, primary, buttonsRight);
            updatePrimary.Primary = primaryHighlight;
            updatePrimary.Enabled = primaryEnabled;
            updatePrimary.Invalidate();

            updateSecondary.Visible = secondary != null;
            // The primary button is sized first because the secondary one is placed 8 pixels left
            // of its new left edge.
            if (secondary != null) SetButton(updateSecondary, secondary, updatePrimary.Left - Theme.S(8));
        }

        private static void SetButton(ModernButton button, string text, int right)
        {
            button.Text = text;
            // At least 96 scaled pixels wide, otherwise the text width plus 32, so a 120-pixel
            // label gets a 152-pixel button.
            button.Width = Math.Max(Theme.S(96), System.Windows.Forms.TextRenderer.MeasureText(text, button.Font).Width + Theme.S(32));
            button.Left = right - button.Width;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Checks automatically only from Idle, so a result the controller already holds is
            // shown as is instead of being fetched again.
            if (updates != null && updates.Status == UpdateController.State.Idle) updates.Check(false);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Frame styling needs the native window handle, which exists only from this point.
            Theme.Current.ApplyFrame(Handle);
        }

        protected override void Dispose(bool disposing)
        {
            // Without this, the controller would keep referencing and calling into the disposed
            // dialog.
            if (disposing && updates != null) updates.Changed -= OnUpdatesChanged;
            base.Dispose(disposing);
        }
    }
}
