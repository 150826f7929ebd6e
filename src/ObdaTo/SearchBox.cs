/*
 * Search field drawn by the control itself around a borderless TextBox, which callers reach
 * through Box. Box focus and text changes invalidate the outer control, so the underline and the
 * clear glyph are repainted. Layout keeps a left strip for the search glyph and a right ClearArea.
 * A click in ClearArea empties Box. The hint is set as an edit-control cue banner once Box has a
 * handle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObdaTo
{
    // Search field: rounded 1px border plus a heavier accent underline under
    // the interior TextBox when focused. Icons and the clear-button affordance
    // are drawn by owner-draw.
    internal sealed class SearchBox : Control
    {
        /// <summary>
        /// Edit-control cue banner message. A wParam of 1 keeps the hint visible even while the box
        /// has focus.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// Private-use code points drawn with the Theme.IconsSmall font.
        /// </summary>
        private const string SearchGlyph = "\uE721", ClearGlyph = "\uE711";
        public readonly TextBox Box;

        public SearchBox(string hint)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            ModernUi.Theme t = ModernUi.Theme.Current;
            Box = new TextBox { BorderStyle = BorderStyle.None, Font = ModernUi.Theme.Body, BackColor = t.Control, ForeColor = t.Text };
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
            // The clear glyph follows the text.
            Box.TextChanged += delegate { Invalidate(); };
            // Sent from HandleCreated because the message needs Box's window handle. It is sent
            // again if the handle is ever recreated.
            Box.HandleCreated += delegate { SendMessage(Box.Handle, EM_SETCUEBANNER, new IntPtr(1), hint); };
            Controls.Add(Box);
            Cursor = Cursors.IBeam;
        }

        /// <summary>
        /// The rightmost S(32) pixels at full height. This one rectangle is used for the cursor,
        /// for click hit-testing and for painting the clear glyph.
        /// </summary>
        private Rectangle ClearArea { get { return new Rectangle(Width - ModernUi.Theme.S(32), 0, ModernUi.Theme.S(32), Height); } }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // Box runs from S(34) to Width − S(34) and is centred vertically. At 100% with Width
            // 300 it starts at x 34 and is 232 wide. Math.Max stops the width going negative when
            // the control is narrower than S(68).
            Box.SetBounds(ModernUi.Theme.S(34), (Height - Box.Height) / 2, Math.Max(0, Width - ModernUi.Theme.S(68)), Box.Height);
            base.OnLayout(e);
        }

        protected override void OnMouseMove(MouseEventArgs e) { Cursor = Box.TextLength > 0 && ClearArea.Contains(e.Location) ? Cursors.Hand : Cursors.IBeam; base.OnMouseMove(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A click on the clear area empties the text, which raises TextChanged and hides the
            // glyph. Any click then focuses Box, so clicking the frame also puts the caret in the
            // field.
            if (ClearArea.Contains(e.Location)) Box.Clear();
            Box.Focus();
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            ModernUi.Theme t = ModernUi.Theme.Current;
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : t.Background);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset places the 1px antialiased border on pixel centres.
            var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var track = ModernUi.Theme.RoundedRect(bounds, ModernUi.Theme.S(4)))
            {
                using (var fill = new SolidBrush(t.Control))
                    g.FillPath(fill, track);
                using (var border = new Pen(t.ControlBorder))
                    g.DrawPath(border, track);
                // Clipping to the rounded track keeps the bottom rule from passing the rounded
                // corners.
                g.SetClip(track);
                // The rule is 1px in StrongBorder when unfocused and S(2) in Accent when Box has
                // focus. It is drawn along the bottom edge.
                using (var ruleBrush = new SolidBrush(Box.Focused ? t.Accent : t.StrongBorder))
                    g.FillRectangle(ruleBrush, 0, Height - (Box.Focused ? ModernUi.Theme.S(2) : 1), Width, Box.Focused ? ModernUi.Theme.S(2) : 1);
                g.ResetClip();
            }
            // Without the icon font only the frame is painted, and no glyphs are drawn.
            if (ModernUi.Theme.IconsSmall == null) return;
            ModernUi.Theme.DrawGlyph(g, SearchGlyph, ModernUi.Theme.IconsSmall, new Rectangle(ModernUi.Theme.S(10), 0, ModernUi.Theme.S(18), Height), t.SubText);
            if (Box.TextLength > 0) ModernUi.Theme.DrawGlyph(g, ClearGlyph, ModernUi.Theme.IconsSmall, ClearArea, t.SubText);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);
    }
}
