/*
 * Draws an animated pulse. A timer ticks every 60 ms, moves phase through 0 to 24 and asks for a
 * repaint, and OnPaint derives the ring's radius and opacity from phase. Setting Active starts or
 * stops the timer and restarts the cycle, so one full pulse takes 25 ticks, about 1.5 seconds.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// A small green dot with a widening ring that pulses while Active; nothing is drawn otherwise.
    /// </summary>
    internal sealed class PulseStatusIndicator : Control
    {
        private static readonly Color DotColor = MaintenanceDashboard.Success;
        private readonly Timer timer = new Timer { Interval = 60 };
        private int phase;
        private bool active;

        public PulseStatusIndicator()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Size = new Size(22, 22);
            timer.Tick += (sender, args) =>
            {
                // After 24, phase wraps back to 0, so the ring restarts at the dot.
                phase = (phase + 1) % 25;
                Invalidate();
            };
        }

        public bool Active
        {
            get { return active; }
            set
            {
                if (active == value) return;
                active = value;
                phase = 0;
                timer.Enabled = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!active) return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float centre = Math.Min(Width, Height) / 2F;
            // The ring's radius grows linearly from 4 at phase 0 to centre - 1 at phase 24. At the
            // default 22 by 22 size, centre is 11, so the radius goes from 4 to 10 and the 2 px
            // pen stays inside the control.
            float ring = 4F + (centre - 5F) * phase / 24F;
            // Alpha falls from 200 at phase 0 to 8 at phase 24 (200 - 24 × 8), so the ring fades
            // as it widens and alpha stays in the valid range.
            using (var pen = new Pen(Color.FromArgb(200 - phase * 8, DotColor), 2F))
                e.Graphics.DrawEllipse(pen, centre - ring, centre - ring, ring * 2F, ring * 2F);
            using (var brush = new SolidBrush(DotColor))
                e.Graphics.FillEllipse(brush, centre - 4F, centre - 4F, 8F, 8F);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to this control, so it is disposed together with it.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
