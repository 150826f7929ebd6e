/*
 * Draws a flat rounded button itself and copies the parts of a standard button that forms rely on:
 * clicking by mouse and keyboard, focus, and closing a modal form with its DialogResult. The mouse
 * and focus handlers only change the hover and pressed flags and invalidate. OnPaint turns those
 * flags, Primary, Enabled and the current theme into colours on every repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ModernUi
{
    // Rounded flat button; Primary fills it with the accent colour. As an IButtonControl
    // it can be a form's AcceptButton or CancelButton.
    internal sealed class ModernButton : Control, IButtonControl
    {
        /// <summary>
        /// hover and pressed are set by the mouse handlers and read only by OnPaint, where they
        /// pick the fill colour.
        /// </summary>
        private bool primary, hover, pressed;

        public ModernButton()
        {
            // UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer leave all drawing to
            // OnPaint without flicker. ResizeRedraw repaints on every size change because the
            // rounded outline depends on the size. Selectable lets the button take focus for
            // keyboard clicks.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Body;
            Size = new Size(Theme.S(96), Theme.S(32));
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        public bool Primary
        {
            get { return primary; }
            // The button repaints only when the value really changes, because the fill and the
            // border depend on it.
            set { if (primary == value) return; primary = value; Invalidate(); }
        }

        public DialogResult DialogResult { get; set; }

        public void NotifyDefault(bool value) { }

        public void PerformClick()
        {
            // CanSelect is false for a hidden or disabled button, so neither an AcceptButton press
            // nor a key can click it then.
            if (CanSelect) OnClick(EventArgs.Empty);
        }

        protected override void OnClick(EventArgs e)
        {
            // Like Button: a result closes a modal form with it.
            Form form = FindForm();
            // None leaves the form's result untouched, so a button without a result never closes
            // the form. The result is set before the Click handlers run.
            if (form != null && DialogResult != DialogResult.None) form.DialogResult = DialogResult;
            base.OnClick(e);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so dragging the mouse off the button drops the pressed look
        /// even if the button is released elsewhere.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left mouse button gives the pressed look, and it also moves keyboard focus to
        /// the button.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Focus(); Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space and Return click the button on key down, and Handled marks the key as used.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                PerformClick();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme theme = Theme.Current;
            Graphics g = e.Graphics;
            // Clearing to the parent's colour makes the corners outside the rounded shape match
            // what lies behind the button.
            Color backdrop = Parent != null ? Parent.BackColor : theme.Background;
            g.Clear(backdrop);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // A primary button uses one hover colour for both hover and press. Other buttons
            // prefer the pressed colour over the hover colour.
            Color fill = primary ? (hover || pressed ? theme.AccentHover : theme.Accent)
                : pressed ? theme.ControlPressed : hover ? theme.ControlHover : theme.Control;
            Color text = primary ? theme.AccentText : theme.Text;
            if (!Enabled)
            {
                // A disabled button is blended toward the backdrop instead of greyed, so its fill
                // and its text both lose contrast against what is behind them.
                fill = Theme.Blend(fill, backdrop, 0.55f);
                text = Theme.Blend(text, backdrop, 0.55f);
            }
            // The half-pixel inset and the smaller size keep the one-pixel outline on pixel
            // centres and inside the client area.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRect(rect, Theme.S(4)))
            {
                using (SolidBrush brush = new SolidBrush(fill))
                    g.FillPath(brush, path);
                if (!primary)
                    using (Pen pen = new Pen(theme.ControlBorder))
                        g.DrawPath(pen, path);
                // The focus outline is drawn over the border only while the button has focus and
                // the form shows focus cues.
                if (Focused && ShowFocusCues)
                    using (Pen pen = new Pen(theme.Text, 1.5f))
                        g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
}
