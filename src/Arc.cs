using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Galnevan
{
    internal static class TagExt
    {
        /// <summary>
        /// Stores f in Tag after Ui.Clamp01 and returns the same border, so calls can chain.
        /// </summary>
        public static Border TagFraction(this Border b, double f, bool marker = false) { b.Tag = Ui.Clamp01(f); return b; }
    }

    internal static class ShapeExt
    {
        /// <summary>
        /// Canvas positions take effect only when the parent is a Canvas. Returning e lets calls
        /// chain.
        /// </summary>
        public static T Pos<T>(this T e, double x, double y) where T : UIElement
        {
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y); return e;
        }
    }

    // a circular arc that sweeps round and round.
    //
    // It is one shared clock, not an animation per arc. Every arc that is on screen
    // asks this class for the current angle, and one timer runs while any is on
    // screen and stops with the last.
    internal class Arc : FrameworkElement
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static DispatcherTimer timer;
        private static int live;
        private static bool paused;
        private static event Action Frame;

        // where every arc belongs at this moment; a full turn takes 800 ms
        private static double Angle { get { return Clock.Elapsed.TotalMilliseconds * 0.45 % 360; } }
        /// <summary>
        /// Setting it starts or stops the shared timer at once.
        /// </summary>
        public static bool Paused { get { return paused; } set { paused = value; Update(); } }

        private static void Update()
        {
            if (timer == null)
            {
                // 16 ms gives about 60 ticks a second.
                timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
                timer.Tick += delegate { if (Frame != null) Frame(); };
            }
            bool want = live > 0 && !paused;
            if (want && !timer.IsEnabled) timer.Start();
            else if (!want && timer.IsEnabled) timer.Stop();
        }

        public Arc()
        {
            // With radius 8 around (9,9) and a 2 px pen, the stroke reaches exactly the 18 px
            // edge.
            Width = Height = 18;
            // Taking the shared angle now keeps a new arc in step before its first tick.
            var rt = new RotateTransform(Angle, 9, 9);
            RenderTransform = rt;
            // Loaded fires each time an element comes back, so it is kept only once
            Action f = delegate { rt.Angle = Angle; };
            bool on = false;
            Loaded += delegate { if (on) return; on = true; Frame += f; live++; Update(); };
            // Math.Max keeps the count from dropping below zero.
            Unloaded += delegate { if (!on) return; on = false; Frame -= f; live = Math.Max(0, live - 1); Update(); };
        }

        protected override void OnRender(DrawingContext dc)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new Point(9, 1), false, false);
                c.ArcTo(new Point(17, 9), new Size(8, 8), 0, false, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, new Pen(Ui.Accent, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, g);
        }
    }
}
