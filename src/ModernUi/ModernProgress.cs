/*
 * Draws a thin rounded progress bar: a full-width track in the track colour, then an accent fill.
 * In continuous style the fill covers Value percent of the track; in marquee style it is a block
 * 40% of the width that a 15 ms timer slides across. Setting Style resets the sweep and starts or
 * stops the timer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ModernUi
{
    // Flat track with a rounded accent fill - continuous or marquee.
    internal sealed class ModernProgress : Control
    {
        private ProgressBarStyle style;
        private int value;
        private float marquee;
        private readonly Timer timer = new Timer { Interval = 15 };

        public ModernProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(4);
            timer.Tick += delegate
            {
                // marquee counts from 0 up toward 1.4 in steps of 0.012, about 117 ticks per
                // sweep, then wraps to 0.
                marquee = (marquee + 0.012f) % 1.4f;
                Invalidate();
            };
        }

        public int Value
        {
            get { return value; }
            set
            {
                // Clamped to 0..100, so 150 becomes 100 and -5 becomes 0; an unchanged value skips
                // the repaint.
                int v = System.Math.Max(0, System.Math.Min(100, value));
                if (v == this.value) return;
                this.value = v;
                Invalidate();
            }
        }

        public ProgressBarStyle Style
        {
            get { return style; }
            set
            {
                style = value;
                marquee = 0;
                timer.Enabled = value == ProgressBarStyle.Marquee;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme theme = Theme.Current;
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : theme.Background);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // A radius of half the height makes both ends of the track and the fill fully round.
            float radius = Height / 2f;
            RectangleF track = new RectangleF(0, 0, Width - 1, Height - 1);
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRect(track, radius))
            using (SolidBrush brush = new SolidBrush(theme.Track))
                g.FillPath(brush, path);

            RectangleF fill;
            if (style == ProgressBarStyle.Marquee)
            {
                float w = Width * 0.4f;
                // The block starts at (marquee - 0.4) * Width, so it enters from fully off the
                // left edge and leaves past the right. With Width 200 and marquee 0.5 it spans 20
                // to 100. Intersect clips the overhang to the track.
                float x = (marquee - 0.4f) * Width;
                fill = RectangleF.Intersect(new RectangleF(x, 0, w, Height - 1), track);
            }
            else
            {
                // With Width 201 and Value 50 the fill is 100 pixels wide.
                fill = new RectangleF(0, 0, (Width - 1) * value / 100f, Height - 1);
            }
            // Under one pixel wide, as at Value 0 or with the marquee block wholly outside the
            // track, no fill is drawn.
            if (fill.Width < 1) return;
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRect(fill, radius))
            using (SolidBrush brush = new SolidBrush(theme.Accent))
                g.FillPath(brush, path);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
