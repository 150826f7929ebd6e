/*
 * Draws a panel surface shaped as a rounded rectangle, or, with SquareTop set, with a straight top
 * edge and rounded bottom corners, filled with the card colour and stroked with the card border
 * colour. Horizontal divider lines are then drawn at each y in Dividers; callers add client-pixel
 * offsets to that list, and the lines appear on the next paint.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ModernUi
{
    // Panel with a soft rounded surface and optional divider lines.
    internal sealed class Card : Panel
    {
        public bool SquareTop;
        public readonly List<int> Dividers = new List<int>();

        public Card()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Current.Card;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme theme = Theme.Current;
            Graphics g = e.Graphics;
            // Clearing to the parent's colour first makes the area outside the rounded corners
            // match what surrounds the card.
            g.Clear(Parent != null ? Parent.BackColor : theme.Background);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            using (System.Drawing.Drawing2D.GraphicsPath path = SquareTop
                ? SquareTopRect(Width - 1.5f, Height - 1.5f, Theme.S(8))
                : Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.S(8)))
            {
                using (SolidBrush brush = new SolidBrush(theme.Card))
                    g.FillPath(brush, path);
                using (Pen pen = new Pen(theme.CardBorder))
                    g.DrawPath(pen, path);
            }

            // Antialiasing is turned off so each divider stays a crisp one-pixel line, running
            // from Theme.S(16) in from the left to the same distance from the right.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            using (Pen pen = new Pen(theme.CardBorder))
                foreach (int y in Dividers)
                    g.DrawLine(pen, Theme.S(16), y, Width - Theme.S(16), y);
        }

        private static System.Drawing.Drawing2D.GraphicsPath SquareTopRect(float w, float h, int rad)
        {
            // The path runs along the top edge, then the bottom-right arc (0 to 90 degrees), then
            // the bottom-left arc (90 to 180); GraphicsPath joins these with straight sides, and
            // CloseFigure adds the left one. With rad 8, d is 16.
            float d = rad * 2;
            float l = 0.5f, t = 0.5f;
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddLine(l, t, l + w, t);
            path.AddArc(l + w - d, t + h - d, d, d, 0f, 90f);
            path.AddArc(l, t + h - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
