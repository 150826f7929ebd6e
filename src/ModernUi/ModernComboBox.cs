/*
 * Makes a drop-down-list combo box whose closed box is painted by the control itself: WndProc
 * takes each WM_PAINT, and PaintBox draws the rounded border, the selected item's text and a
 * chevron into an off-screen buffer. The rows of the open list are drawn separately in OnDrawItem
 * with the menu colours. Hover, focus, enable, selection and drop-down-closing changes each call
 * Invalidate, because PaintBox reads that state on every paint rather than keeping its own copy.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ModernUi
{
    internal sealed class ModernComboBox : ComboBox
    {
        private const int WM_PAINT = 0x0F;
        private bool hover;

        /// <summary>
        /// Sequential layout mirroring the Win32 PAINTSTRUCT: device context, erase flag, the
        /// update rectangle as four ints, two flags and 32 reserved bytes. BeginPaint fills it, and
        /// EndPaint is given it back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PAINTSTRUCT
        {
            public IntPtr hdc;
            public bool fErase;
            public int left, top, right, bottom;
            public bool fRestore, fIncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved;
        }

        [DllImport("user32.dll")] private static extern IntPtr BeginPaint(IntPtr hwnd, out PAINTSTRUCT ps);
        [DllImport("user32.dll")] private static extern bool EndPaint(IntPtr hwnd, ref PAINTSTRUCT ps);

        public ModernComboBox()
        {
            Theme theme = Theme.Current;
            // DropDownList removes the editable text box, and OwnerDrawFixed sends each list row
            // to OnDrawItem at the fixed ItemHeight.
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawMode = DrawMode.OwnerDrawFixed;
            FlatStyle = FlatStyle.Flat;
            Font = ModernUi.Theme.Body;
            ItemHeight = Theme.S(24);
            BackColor = theme.MenuBackground;
            ForeColor = theme.Text;
        }

        // Applies the theme's scrollbar style to the popup list.
        protected override void OnHandleCreated(EventArgs e)
        {
            // The base call runs first so the handle exists; being in OnHandleCreated, the style
            // is applied again whenever the handle is recreated.
            base.OnHandleCreated(e);
            Theme.Current.ApplyScrollbars(Handle, "DarkMode_CFD");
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

        protected override void OnDropDownClosed(EventArgs e)
        {
            // DroppedDown has just turned false, so the box must repaint without the active fill.
            Invalidate();
            base.OnDropDownClosed(e);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            Invalidate();
            base.OnSelectedIndexChanged(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        // The box is a native window, so its WM_PAINT is handled here entirely:
        // the rounded border and chevron are drawn into a double buffer and
        // rendered in one pass, so the native painting never reaches the screen.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg != WM_PAINT)
            {
                base.WndProc(ref m);
                return;
            }
            PAINTSTRUCT ps;
            // BeginPaint validates the update region. EndPaint sits in finally so the paint cycle
            // is closed even if drawing throws; otherwise Windows would keep sending WM_PAINT.
            IntPtr hdc = BeginPaint(Handle, out ps);
            try
            {
                using (Graphics target = Graphics.FromHdc(hdc))
                using (System.Drawing.BufferedGraphics bg = System.Drawing.BufferedGraphicsManager.Current.Allocate(target, ClientRectangle))
                {
                    PaintBox(bg.Graphics);
                    bg.Render();
                }
            }
            finally
            {
                EndPaint(Handle, ref ps);
            }
        }

        private void PaintBox(Graphics g)
        {
            Theme theme = Theme.Current;
            Color backdrop = Parent != null ? Parent.BackColor : theme.Card;
            g.Clear(backdrop);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Active when hovered or open, but never while disabled.
            bool active = (hover || DroppedDown) && Enabled;
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRect(rect, Theme.S(4)))
            {
                using (SolidBrush brush = new SolidBrush(active ? theme.ControlHover : theme.Control))
                    g.FillPath(brush, path);
                using (Pen pen = new Pen(theme.ControlBorder))
                    g.DrawPath(pen, path);
                // The focus ring is a 1.5-pixel stroke in the text colour over the border, shown
                // only when keyboard cues are on.
                if (Focused && ShowFocusCues)
                    using (Pen pen = new Pen(theme.Text, 1.5f))
                        g.DrawPath(pen, path);
            }

            Color textColor = Enabled ? theme.Text : theme.SubText;
            // caret is the width reserved at the right for the chevron. The text runs from
            // Theme.S(10) to Width - caret, and the chevron slot runs from Width - caret to Width
            // - Theme.S(4).
            int caret = Theme.S(32);
            string shown = SelectedItem == null ? "" : GetItemText(SelectedItem);
            TextRenderer.DrawText(g, shown, Font, new Rectangle(Theme.S(10), 0, Width - Theme.S(10) - caret, Height), textColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            Rectangle chevron = new Rectangle(Width - caret, 0, caret - Theme.S(4), Height);
            // Without the icon set, a plain ▾ character is centred in the same slot.
            if (Theme.IconsSmall != null)
                Theme.DrawGlyph(g, Glyphs.ChevronDown, Theme.IconsSmall, chevron, theme.SubText);
            else
                TextRenderer.DrawText(g, "▾", Font, chevron, theme.SubText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // ComboBoxEdit marks the closed box's own area; its look comes from WndProc, so this
            // only asks for a repaint there.
            if ((e.State & DrawItemState.ComboBoxEdit) != 0)
            {
                Invalidate(); // the box chrome is painted in WM_PAINT, not here
                return;
            }
            // A negative index means there is no item to draw.
            if (e.Index < 0) return;
            Theme theme = Theme.Current;
            // The highlighted row gets MenuHover and the others MenuBackground; text is inset
            // Theme.S(8) from the row's left edge.
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush brush = new SolidBrush(selected ? theme.MenuHover : theme.MenuBackground))
                e.Graphics.FillRectangle(brush, e.Bounds);
            Rectangle textBounds = new Rectangle(e.Bounds.X + Theme.S(8), e.Bounds.Y, e.Bounds.Width - Theme.S(8), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, textBounds, theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
