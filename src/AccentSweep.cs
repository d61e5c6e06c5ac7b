/*
 * Drives a short eased accent animation for a control. Start restarts a stopwatch and a 16 ms
 * timer that repaints the owner on each tick. Value maps elapsed time to a 0–1 progress figure for
 * the owner's paint code to read.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace FolderLaunch
{
    internal class AccentSweep : IDisposable
    {
        private readonly Control owner;
        private Timer timer;
        private Stopwatch watch = new Stopwatch();
        public float Value
        {
            get
            {
                // Progress is clamped to 1 at 145 ms and then eased with an ease-out cubic. At
                // 72.5 ms, p = 0.5 gives 1 − 0.5³ = 0.875.
                float p = Math.Min(1, (float)watch.Elapsed.TotalMilliseconds / 145);
                return 1 - (float)Math.Pow(1 - p, 3);
            }
        }
        public bool Active { get { return timer != null && timer.Enabled; } }
        public AccentSweep(Control c) { owner = c; }
        public void Start()
        {
            if (!SystemInformation.IsMenuAnimationEnabled) return;
            if (timer == null)
            {
                timer = new Timer { Interval = 16 };
                timer.Tick += delegate { if (Value >= 1) timer.Stop(); if (!owner.IsDisposed) owner.Invalidate(); };
            }
            watch.Restart(); timer.Start();
        }
        /// <summary>
        /// Resetting the watch brings Value back to 0 until the next Start.
        /// </summary>
        public void Stop() { if (timer != null) timer.Stop(); watch.Reset(); }
        public void Dispose() { if (timer != null) { timer.Stop(); timer.Dispose(); } }
    }
}
