/*
 * Header row that paints a three-state check box from Stage, a hint, and a "Last update" caption
 * lined up with the PluginList date column. Clicks, Space and Enter only raise Activated and never
 * change Stage. The owner updates the state through Set, which repaints only on a real change.
 * ContentWidth lets the owner supply the width used for column alignment.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObdaTo
{
    // Select-all header row: a rounded check box showing none, partial or all
    // selected, a hint text and the "last update" column caption.
    internal sealed class SelectionHeader : Control
    {
        public event EventHandler Activated;
        /// <summary>
        /// Any positive value other than 2 is drawn as partial. Writing the field directly does not
        /// repaint the control.
        /// </summary>
        public int Stage;                 // 0=none, 1=partial, 2=all
        public string Hint = "";
        /// <summary>
        /// When this is null, the control's own Width is used for the column position.
        /// </summary>
        public Func<int> ContentWidth;
        private bool hover;

        public SelectionHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // A quick second click toggles again instead of becoming a double-click.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            Font = ModernUi.Theme.Small;
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        public void Set(int stage, string hint)
        {
            // Unchanged stage and hint skip the repaint. The strings are compared by value.
            if (stage == Stage && hint == Hint) return;
            Stage = stage;
            Hint = hint;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Focus is taken first, so the focus rectangle shows the control that acted.
                Focus();
                if (Activated != null) Activated(this, EventArgs.Empty);
            }
            base.OnMouseClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Marking Space and Enter handled stops them from being processed further.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                if (Activated != null) Activated(this, EventArgs.Empty);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            ModernUi.Theme t = ModernUi.Theme.Current;
            Graphics g = e.Graphics;
            g.Clear(t.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The hover background is shown only while the control is enabled, inset by S(2) at
            // the sides and S(1) at the top and bottom.
            if (hover && Enabled)
            {
                var bounds = new RectangleF(ModernUi.Theme.S(2), ModernUi.Theme.S(1), Width - ModernUi.Theme.S(4), Height - ModernUi.Theme.S(2));
                using (var rp = ModernUi.Theme.RoundedRect(bounds, ModernUi.Theme.S(4)))
                    using (var br = new SolidBrush(t.ControlHover))
                        g.FillPath(br, rp);
            }
            int cellSize = ModernUi.Theme.S(18);
            // An 18-pixel box at 100%, placed S(14) from the left and centred vertically.
            var box = new Rectangle(ModernUi.Theme.S(14), (Height - cellSize) / 2, cellSize, cellSize);
            using (GraphicsPath path = ModernUi.Theme.RoundedRect(box, ModernUi.Theme.S(4)))
            {
                if (Stage > 0)
                {
                    // A disabled control keeps the filled look but uses StrongBorder in place of
                    // Accent.
                    using (var fill = new SolidBrush(Enabled ? t.Accent : t.StrongBorder))
                        g.FillPath(fill, path);
                    if (Stage == 2)
                    {
                        if (ModernUi.Theme.IconsSmall != null)
                            ModernUi.Theme.DrawGlyph(g, ModernUi.Glyphs.Check, ModernUi.Theme.IconsSmall, box, t.AccentText);
                        else
                            TextRenderer.DrawText(g, "✓", ModernUi.Theme.Small, box, t.AccentText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    else
                    {
                        // Partial state: a bar across the middle, inset S(4) at each end, with a
                        // pen at least 2 wide.
                        using (var pen = new Pen(t.AccentText, Math.Max(2f, ModernUi.Theme.S(2))))
                            g.DrawLine(pen, box.X + ModernUi.Theme.S(4), box.Y + cellSize / 2, box.Right - ModernUi.Theme.S(4), box.Y + cellSize / 2);
                    }
                }
                else using (var pen = new Pen(t.StrongBorder, 1.2f)) g.DrawPath(pen, path);
            }
            if (Focused)
                using (var pen = new Pen(t.Accent)) g.DrawRectangle(pen, box.X - 3, box.Y - 3, box.Width + 5, box.Height + 5);
            g.SmoothingMode = SmoothingMode.None;
            // The date column's left edge is content width minus margin S(12), the version column
            // S(RightW), gap S(8) and DateW. At 100% with width 700, that is 470 - DateW.
            int dateLeft = (ContentWidth != null ? ContentWidth() : Width) - ModernUi.Theme.S(12) - ModernUi.Theme.S(PluginList.RightW) - ModernUi.Theme.S(8) - ModernUi.Theme.S(PluginList.DateW);
            TextRenderer.DrawText(g, L.T("Last update", "Letztes Update"), ModernUi.Theme.Small,
                new Rectangle(dateLeft, 0, ModernUi.Theme.S(PluginList.DateW), Height), t.SubText,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            // The hint runs from S(46), just right of the box, to S(8) before the date column.
            // Math.Max gives zero width rather than a negative one when the row is narrow.
            TextRenderer.DrawText(g, Hint, ModernUi.Theme.Small,
                new Rectangle(ModernUi.Theme.S(46), 0, Math.Max(0, dateLeft - ModernUi.Theme.S(46) - ModernUi.Theme.S(8)), Height), t.SubText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            // Bottom separator inset S(12) from each side.
            using (var pen = new Pen(t.CardBorder)) g.DrawLine(pen, ModernUi.Theme.S(12), Height - 1, Width - ModernUi.Theme.S(12), Height - 1);
        }
    }
}
