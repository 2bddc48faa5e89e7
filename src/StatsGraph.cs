/*
 * Keeps up to 120 samples in a list that the pushing thread and the UI thread share, guarded by a
 * lock on that list. Push appends a sample, drops the oldest one past the limit and queues a
 * repaint on the UI thread. OnPaint copies the samples under the lock and then draws outside it,
 * aligned so that the newest sample sits at the right edge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BelsaTra.Program
{
    /// <summary>
    /// Draws the recent jobs-per-minute samples as a line scaled to the largest.
    /// </summary>
    public class StatsGraph : Control
    {
        #region Constructors

        public StatsGraph()
        {
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;
            this.BackColor = Color.White;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called from a timer thread: stores under the lock and repaints on the UI thread.
        /// </summary>
        public void Push(double jobsPerMinute)
        {
            lock (this.samples)
            {
                this.samples.Add(jobsPerMinute);
                if (this.samples.Count > MaxSamples)
                {
                    this.samples.RemoveAt(0);
                }
            }
            // BeginInvoke throws before the handle exists, so an early sample is only stored and
            // appears at the first paint.
            if (this.IsHandleCreated)
            {
                this.BeginInvoke(new MethodInvoker(this.Invalidate));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            double[] values;
            lock (this.samples)
            {
                values = this.samples.ToArray();
            }
            // DrawLines needs at least two points, so nothing is drawn for zero or one sample.
            if (values.Length < 2)
            {
                return;
            }
            double largest = values.Max();
            // All-zero samples would divide by zero; with 1.0 they lie along the bottom edge.
            if (largest <= 0.0)
            {
                largest = 1.0;
            }
            // The spacing is fixed for 120 samples, not for the current count. With a width of 300
            // the step is 299/119 ≈ 2.51 px. With 40 samples the offset is 80, so the line runs
            // from x ≈ 201 to the right edge.
            float step = (float)(this.ClientSize.Width - 1) / (MaxSamples - 1);
            int offset = MaxSamples - values.Length;
            PointF[] points = new PointF[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // y is flipped so that the largest value lands at the top (0) and zero lands at
                // Height-1.
                points[i] = new PointF((offset + i) * step, (float)((this.ClientSize.Height - 1) * (1.0 - values[i] / largest)));
            }
            e.Graphics.DrawLines(Pens.Green, points);
        }

        #endregion

        #region Data

        private const int MaxSamples = 120;
        private readonly List<double> samples = new List<double>();

        #endregion
    }
}
