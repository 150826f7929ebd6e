/*
 * Modal dialog that asks for one line of text and styles itself from ModernUi.Theme. The
 * constructor builds a prompt label, a text box prefilled with the given value, and OK and Cancel
 * buttons, with all sizes passed through Theme.S. The caller shows the dialog and then reads the
 * trimmed Value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObdaTo
{
    // Single-line input prompt in the app's theme.
    internal sealed class PromptDialog : System.Windows.Forms.Form
    {
        private readonly TextBox box;

        /// <summary>
        /// Trimmed on every read, so an entry made only of spaces comes back as an empty string.
        /// </summary>
        public string Value { get { return box.Text.Trim(); } }

        /// <summary>
        /// Write-only switch: true shows the system password character in place of typed text.
        /// </summary>
        public bool Mask { set { box.UseSystemPasswordChar = value; } }

        public PromptDialog(string title, string prompt, string value, string ok, string cancel)
        {
            ModernUi.Theme t = ModernUi.Theme.Current;
            Text = title;
            Font = ModernUi.Theme.Body;
            // Sizes are already scaled through Theme.S, so form auto-scaling is turned off and
            // layout is not scaled a second time.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = t.Background;
            ForeColor = t.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(ModernUi.Theme.S(520), ModernUi.Theme.S(186));
            Controls.Add(new Label { Text = prompt, Bounds = new Rectangle(ModernUi.Theme.S(16), ModernUi.Theme.S(14), ModernUi.Theme.S(488), ModernUi.Theme.S(90)), ForeColor = t.Text });
            box = new TextBox { Text = value, Bounds = new Rectangle(ModernUi.Theme.S(16), ModernUi.Theme.S(112), ModernUi.Theme.S(488), ModernUi.Theme.S(26)), BackColor = t.Control, ForeColor = t.Text, BorderStyle = BorderStyle.FixedSingle, Font = ModernUi.Theme.Body };
            Controls.Add(box);
            var okButton = new ModernUi.ModernButton { Text = ok, Primary = true, Bounds = new Rectangle(ModernUi.Theme.S(304), ModernUi.Theme.S(146), ModernUi.Theme.S(96), ModernUi.Theme.S(32)), DialogResult = DialogResult.OK };
            var cancelButton = new ModernUi.ModernButton { Text = cancel, Bounds = new Rectangle(ModernUi.Theme.S(408), ModernUi.Theme.S(146), ModernUi.Theme.S(96), ModernUi.Theme.S(32)), DialogResult = DialogResult.Cancel };
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // Enter and Esc close the dialog through the buttons' DialogResult values, OK and
            // Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // Selecting all on Shown lets typing replace the prefilled value at once.
            Shown += delegate { box.Focus(); box.SelectAll(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // ApplyFrame works on the window handle, so it runs only after the base class has
            // created that handle.
            ModernUi.Theme.Current.ApplyFrame(Handle);
        }
    }
}
