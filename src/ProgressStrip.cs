using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ShopTownInstaller
{
    // Thin progress bar in the launcher's palette: a filled fraction, or a segment sweeping along
    // the track while the length of the work is unknown.
    internal class ProgressStrip : Control
    {
        double value;
        bool indeterminate;
        int sweep; // right edge of the sweeping segment, in pixels
        readonly Timer timer = new Timer { Interval = 30 };

        public ProgressStrip()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            // The segment runs past the right end by its own width, so it leaves the track before
            // it starts over at the left.
            timer.Tick += delegate { sweep = (sweep + 6) % (Width + Width / 4); Invalidate(); };
        }

        /// <summary>The filled fraction of the strip, from 0 to 1.</summary>
        public double Value
        {
            get { return value; }
            set { this.value = value; Invalidate(); }
        }

        public bool Indeterminate
        {
            get { return indeterminate; }
            set { indeterminate = value; sweep = 0; timer.Enabled = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var track = new SolidBrush(MainForm.TrackColor)) e.Graphics.FillRectangle(track, ClientRectangle);
            var fill = indeterminate
                ? new Rectangle(sweep - Width / 4, 0, Width / 4, Height)
                : new Rectangle(0, 0, (int)(Width * Math.Max(0, Math.Min(1, value))), Height);
            if (fill.Width <= 0 || fill.Height <= 0) return;
            using (var brush = new LinearGradientBrush(fill, MainForm.AccentA, MainForm.AccentB, LinearGradientMode.Horizontal)) e.Graphics.FillRectangle(brush, fill);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
