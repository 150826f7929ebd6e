/*
 * Horizontal tab selector. Each label gets a nominal width in widths, and Edge scales those widths
 * to the current Width. Hit testing and painting both use Edge, so they always agree on cell
 * borders. Selection changes through a left click, the Left and Right keys, or the SelectedIndex
 * setter. The setter rejects no-op and out-of-range values and raises SelectedChanged. UseIcons
 * replaces labels with glyph cells and shows the label in a tooltip on hover.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ObdaTo
{
    // Segmented switch: a flat rounded-rectangle track holding tabs, the
    // selected one filled with the accent color.
    internal sealed class SegmentedSwitch : Control
    {
        /// <summary>
        /// Sentinel value: an icons entry equal to this string is drawn by DrawWindowsLogo, not
        /// through the icon font.
        /// </summary>
        public const string WindowsLogo = "windows"; // icons[i] value drawn as the Windows logo
        private readonly string[] items;
        /// <summary>
        /// Starts at 0, so the first item is selected at first without raising SelectedChanged.
        /// </summary>
        private int selected;
        private int[] widths;
        public event EventHandler SelectedChanged;

        public SegmentedSwitch(params string[] items)
        {
            this.items = items;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = ModernUi.Theme.Small;
            Cursor = Cursors.Hand;
            TabStop = true;
            Height = ModernUi.Theme.S(26);
            // Labels are measured in the bold Strong font used for the selected cell, plus S(12)
            // of padding.
            int[] natural = items.Select(i => TextRenderer.MeasureText(i, ModernUi.Theme.Strong).Width + ModernUi.Theme.S(12)).ToArray();
            bool fits = natural.All(n => n <= ModernUi.Theme.S(88));
            // If every label fits in S(88), all cells get S(88). Labels 60 and 70 give 88 and 88,
            // so Width is 176. If any label is wider, each cell keeps its own width with a minimum
            // of S(48). Labels 40 and 120 give 48 and 120.
            SetWidths(natural.Select(n => fits ? ModernUi.Theme.S(88) : Math.Max(ModernUi.Theme.S(48), n)).ToArray());
        }

        /// <summary>
        /// Width is the sum of the cell widths. If Width is later set elsewhere, Edge stretches the
        /// cells proportionally.
        /// </summary>
        private void SetWidths(int[] w) { widths = w; Width = w.Sum(); }

        /// <summary>
        /// Left x of cell i, scaled into the inset track width Width − 1.5. With widths 88 and 88
        /// and Width 176, Edge(1) is 88 × 174.5 / 176 = 87.25, and Edge(2) is 174.5. Math.Max keeps
        /// the divisor non-zero when there are no widths.
        /// </summary>
        private float Edge(int i) => widths.Take(i).Sum() * (Width - 1.5f) / Math.Max(1, widths.Sum());

        // Icon glyphs replace the labels; the tooltip shows the label.
        private string[] icons;
        private ToolTip hints;
        /// <summary>
        /// glyphs is read by index next to items during painting, so it needs at least one entry
        /// per item. The tooltip gets the label of the hovered cell. Width becomes the item count
        /// times S(48).
        /// </summary>
        public void UseIcons(ToolTip tip, params string[] glyphs)
        {
            hints = tip;
            icons = glyphs;
            SetWidths(items.Select(i => ModernUi.Theme.S(48)).ToArray()); // equal icon cells
        }

        public int SelectedIndex
        {
            get { return selected; }
            set
            {
                // Same-value and out-of-range writes are ignored. The arrow keys therefore stop at
                // the ends rather than wrapping, and the event fires only on a real change.
                if (value == selected || value < 0 || value >= items.Length) return;
                selected = value;
                Invalidate();
                if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// −1 means no cell is hovered.
        /// </summary>
        private int hover = -1;

        /// <summary>
        /// Steps right while x is at or past the next edge. Points left of the control map to 0,
        /// and points past the end map to the last item. In the 87.25 example, x 100 gives index 1.
        /// </summary>
        private int IndexAt(Point p)
        {
            int i = 0;
            while (i < items.Length - 1 && p.X >= Edge(i + 1)) i++;
            return i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = IndexAt(e.Location);
            if (i != hover)
            {
                hover = i;
                // The tooltip text changes only when the hovered cell changes.
                if (hints != null) hints.SetToolTip(this, items[i]);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Focus();
                SelectedIndex = IndexAt(e.Location);
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Returning true makes the arrow keys reach OnKeyDown, so focus navigation does not take
        /// them.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left:
                case Keys.Right:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left) SelectedIndex = selected - 1;
            else if (e.KeyCode == Keys.Right) SelectedIndex = selected + 1;
            base.OnKeyDown(e);
        }

        // Four-square Windows logo, drawn pixel-exact and centered in the cell.
        private static void DrawWindowsLogo(Graphics g, Rectangle bounds, Color color)
        {
            // At 100% each square is 6 with a gap of 1, and the gap is never below 1. The total
            // extent is 13.
            int cell = ModernUi.Theme.S(6), gap = Math.Max(1, ModernUi.Theme.S(1));
            int ext = 2 * cell + gap;
            // Centred in the cell. In a 48 × 26 cell the logo starts 17 pixels in from the left
            // and 6 down from the top.
            int x0 = bounds.X + (bounds.Width - ext) / 2, y0 = bounds.Y + (bounds.Height - ext) / 2;
            var m = g.SmoothingMode;
            // The caller's smoothing mode is saved and restored around the fill.
            g.SmoothingMode = SmoothingMode.None; // exact-pixel pattern
            using (var b = new SolidBrush(color))
                for (int i = 0; i < 4; i++)
                    g.FillRectangle(b, x0 + (i % 2) * (cell + gap), y0 + (i / 2) * (cell + gap), cell, cell);
            g.SmoothingMode = m;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            ModernUi.Theme t = ModernUi.Theme.Current;
            Graphics g = e.Graphics;
            // Clearing to the parent's colour makes the corners outside the rounded track blend
            // with the background.
            g.Clear(Parent != null ? Parent.BackColor : t.Background);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var track = ModernUi.Theme.RoundedRect(bounds, ModernUi.Theme.S(5)))
            {
                using (var fill = new SolidBrush(t.Control))
                    g.FillPath(fill, track);
                // Fills are clipped to the track, so the end cells follow the rounded corners.
                g.SetClip(track);
                for (int i = 0; i < items.Length; i++)
                {
                    var cell = new RectangleF(bounds.X + Edge(i), bounds.Y, Edge(i + 1) - Edge(i), bounds.Height);
                    if (i == selected)
                        using (var fill = new SolidBrush(t.Accent))
                            g.FillRectangle(fill, cell);
                    else if (i == hover)
                        using (var fill = new SolidBrush(t.ControlHover))
                            g.FillRectangle(fill, cell);
                }
                g.ResetClip();
                // The border is drawn after the fills so it stays on top. It turns Accent when the
                // control has focus.
                using (var border = new Pen(Focused ? t.Accent : t.ControlBorder))
                    g.DrawPath(border, track);
            }
            // Foregrounds are drawn unclipped in integer cells taken from the same Edge values.
            for (int i = 0; i < items.Length; i++)
            {
                var cell = new Rectangle((int)(bounds.X + Edge(i)), 0, (int)(Edge(i + 1) - Edge(i)), Height);
                Color fg = i == selected ? t.AccentText : t.Text;
                // Order of choice: the WindowsLogo sentinel, then a glyph if the icon font is
                // loaded, otherwise the text label. So labels still appear after UseIcons when
                // Theme.Icons is null.
                if (icons != null && icons[i] == WindowsLogo) DrawWindowsLogo(g, cell, fg);
                else if (icons != null && ModernUi.Theme.Icons != null) ModernUi.Theme.DrawGlyph(g, icons[i], ModernUi.Theme.Icons, cell, fg);
                else TextRenderer.DrawText(g, items[i], i == selected ? ModernUi.Theme.Strong : Font,
                    new Rectangle(cell.X, cell.Y - ModernUi.Theme.S(1), cell.Width, cell.Height),
                    fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
