/*
 * Provides two self-painted, focusable toggle controls, a pill-shaped switch and a check box with
 * a caption, built on the same model. Each keeps a private flag behind Checked, whose setter
 * repaints and raises CheckedChanged only when the value really changes. A left click or the Space
 * key flips the flag, and hover, focus and enabled changes each call Invalidate because OnPaint
 * reads those states directly. Both paint the parent's background first, use accent colours when
 * checked and control colours when not, pass disabled colours through Theme.Blend with the
 * backdrop, and draw a focus outline only when keyboard cues are shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ModernUi
{
    // A small horizontal on/off switch that can be paired with a separate text label.
    // Clicking the switch or its label flips Checked, which fires CheckedChanged.
    internal sealed class ToggleSwitch : Control
    {
        private bool isChecked;
        private bool hover;

        public ToggleSwitch()
        {
            // Selectable lets the switch take focus, so Space reaches OnKeyDown.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // A quick second click flips again instead of becoming a double-click.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            Size = new Size(Theme.S(44), Theme.S(24));
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        public event EventHandler CheckedChanged;

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // Same-value assignments return early, so CheckedChanged fires only on a real
                // change, and a handler that sets Checked to its current value does not raise it
                // again.
                if (isChecked == value) return;
                isChecked = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        // Lets clicks on the label flip the switch.
        public void AttachLabel(Control label)
        {
            label.Cursor = Cursors.Hand;
            // Each call adds another Click handler to the label. A click focuses the switch and
            // flips it, but only while the switch is enabled.
            label.Click += delegate
            {
                if (Enabled) { Focus(); Checked = !Checked; }
            };
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Only the left button toggles. Focus comes first so the focus outline moves to the
            // clicked switch.
            if (e.Button == MouseButtons.Left)
            {
                Focus();
                Checked = !Checked;
            }
            base.OnMouseClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Key events arrive only while the control has focus, so Space flips whichever switch
            // is focused.
            if (e.KeyCode == Keys.Space)
                Checked = !Checked;
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme theme = Theme.Current;
            Graphics g = e.Graphics;
            Color backdrop = Parent != null ? Parent.BackColor : theme.Card;
            g.Clear(backdrop);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            bool h = hover && Enabled;
            // The track is inset Theme.S(2) on each side plus half a pixel, so its one-pixel
            // outline falls on pixel centres. Its corner radius is half its height, which makes a
            // pill.
            float inset = Theme.S(2) + 0.5f;
            RectangleF track = new RectangleF(inset, inset, Width - 2 * inset - 1f, Height - 2 * inset - 1f);
            Color knob;
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRect(track, track.Height / 2f))
            {
                if (isChecked)
                {
                    Color fill = h ? theme.AccentHover : theme.Accent;
                    // When disabled, the fill is passed through Theme.Blend with the backdrop at
                    // 0.55; the off state does the same to its outline and knob.
                    if (!Enabled) fill = Theme.Blend(fill, backdrop, 0.55f);
                    using (SolidBrush brush = new SolidBrush(fill))
                        g.FillPath(brush, path);
                    knob = theme.AccentText;
                }
                else
                {
                    Color stroke = Enabled ? theme.StrongBorder : Theme.Blend(theme.StrongBorder, backdrop, 0.55f);
                    using (SolidBrush brush = new SolidBrush(h ? theme.ControlHover : theme.Control))
                        g.FillPath(brush, path);
                    using (Pen pen = new Pen(stroke))
                        g.DrawPath(pen, path);
                    knob = Enabled ? theme.SubText : stroke;
                }
            }

            // The thumb sits at the end that matches the current state
            float ball = track.Height - Theme.S(h ? 8 : 10);
            // The knob is Theme.S(10) smaller than the track height, or Theme.S(8) when hovered so
            // it grows, and inner centres it. For a 44x24 control where Theme.S(n) gives n: inset
            // is 2.5, the track is 38x18, the knob is 8 and inner is 5, so ballX is 27.5 when on
            // and 7.5 when off.
            float inner = (track.Height - ball) / 2f;
            float ballX = isChecked ? track.Right - inner - ball : track.X + inner;
            using (SolidBrush brush = new SolidBrush(knob))
                g.FillEllipse(brush, ballX, track.Y + inner, ball, ball);

            // The focus outline is a pill just inside the control's edge, around the whole track.
            if (Focused && ShowFocusCues)
                using (System.Drawing.Drawing2D.GraphicsPath focus = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), (Height - 1) / 2f))
                using (Pen pen = new Pen(theme.Text))
                    g.DrawPath(pen, focus);
        }
    }

    // A small check box with its caption beside it.
    internal sealed class ModernCheckBox : Control
    {
        private bool isChecked;
        private bool hover;

        public ModernCheckBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // A quick second click flips again instead of becoming a double-click.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            // Height is fixed at Theme.S(24); Width is set from the caption in OnTextChanged.
            Font = ModernUi.Theme.Body;
            Height = Theme.S(24);
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        public event EventHandler CheckedChanged;

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // Theme.S(28) leaves room for the box and the gap before the caption, so the control
            // resizes whenever Text changes. A change of Font alone does not resize it.
            Width = Theme.S(28) + TextRenderer.MeasureText(Text, Font).Width;
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Focus();
                Checked = !Checked;
            }
            base.OnMouseClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
                Checked = !Checked;
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme theme = Theme.Current;
            Graphics g = e.Graphics;
            Color backdrop = Parent != null ? Parent.BackColor : theme.Card;
            g.Clear(backdrop);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            bool h = hover && Enabled;
            int box = Theme.S(20);
            // The box is Theme.S(20) square, centred vertically and offset half a pixel so its
            // outline sits on pixel centres.
            RectangleF rect = new RectangleF(0.5f, (Height - box) / 2f + 0.5f, box - 1, box - 1);
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRect(rect, Theme.S(4)))
            {
                if (isChecked)
                {
                    Color fill = h ? theme.AccentHover : theme.Accent;
                    if (!Enabled) fill = Theme.Blend(fill, backdrop, 0.55f);
                    using (SolidBrush brush = new SolidBrush(fill))
                        g.FillPath(brush, path);
                    // The check glyph needs the small icon set; without it a checked box shows as
                    // a plain accent fill.
                    if (Theme.IconsSmall != null)
                        Theme.DrawGlyph(g, Glyphs.Check, Theme.IconsSmall, Rectangle.Round(rect), theme.AccentText);
                }
                else
                {
                    Color border = Enabled ? theme.StrongBorder : Theme.Blend(theme.StrongBorder, backdrop, 0.55f);
                    using (SolidBrush brush = new SolidBrush(h ? theme.ControlHover : theme.Control))
                        g.FillPath(brush, path);
                    using (Pen pen = new Pen(border))
                        g.DrawPath(pen, path);
                }
                // The focus outline is drawn over the box border, not around the caption.
                if (Focused && ShowFocusCues)
                    using (Pen pen = new Pen(theme.Text))
                        g.DrawPath(pen, path);
            }

            // A disabled caption passes its text colour through Theme.Blend with the backdrop, as
            // the box does.
            Color textColor = Enabled ? theme.Text : Theme.Blend(theme.Text, backdrop, 0.55f);
            // The caption starts Theme.S(8) past the box and is moved down by Theme.S(1);
            // NoPadding drops TextRenderer's side padding.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(box + Theme.S(8), Theme.S(1), Width - box - Theme.S(8), Height), textColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
