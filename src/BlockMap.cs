using System;
using System.Windows;
using System.Windows.Media;

namespace Galnevan
{
    /// <summary>Paints a volume's allocation as a grid of squares, filled where
    /// the part of the volume it stands for is in use.</summary>
    public class BlockMap : FrameworkElement
    {
        public byte[] Map;           // null = paint the ratio below
        public ulong Used, Size;     // used when there is no map
        public Brush On, Off;

        public double Square = 6.0, Gap = 2.0;
        public BlockMap() { SnapsToDevicePixels = true; RenderOptions.SetEdgeMode(this, EdgeMode.Aliased); }

        int cols, rows;
        /// <summary>
        /// Fits as many square-plus-gap cells as the size allows; the last square needs no trailing
        /// gap, hence the added Gap. E.g. width 30 with 6 and 2 gives floor(32 / 8) = 4 columns.
        /// </summary>
        void Fit(Size s)
        {
            double pitch = Square + Gap;
            cols = Math.Max(0, (int)Math.Floor((s.Width + Gap) / pitch));
            rows = Math.Max(0, (int)Math.Floor((s.Height + Gap) / pitch));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info); Fit(info.NewSize);
            // The tooltip text depends on the cell count, so it is rebuilt whenever the size
            // changes.
            if (TipFor != null && cols * rows > 0) Ui.Tip(this, TipFor(cols * rows));
            InvalidateVisual();
        }
        public Func<int, string> TipFor;
        protected override void OnRender(DrawingContext dc)
        {
            // Fits again from RenderSize because OnRender can run without a size change first.
            Fit(RenderSize);
            int n = cols * rows;
            if (n <= 0) return;
            // Reduces the map, or the Used/Size ratio when there is no map, to one value per
            // square; a square is drawn filled when its value is above zero.
            var units = Map != null && Map.Length > 0 ? VolMap.Group(Map, n) : VolMap.Approx(Used, Size, n);
            // Row by row from the top left; the grid is centred on a whole-unit
            // origin so the drawn squares stay on WPF's device pixel grid.
            double pitch = Square + Gap;
            // Leftover width is split evenly and floored to a whole unit; e.g. width 35 with 4
            // columns leaves 35 - 30 = 5, so x0 = 2.
            double x0 = Math.Floor((RenderSize.Width - (cols * pitch - Gap)) / 2);
            double y0 = Math.Floor((RenderSize.Height - (rows * pitch - Gap)) / 2);
            for (int p = 0; p < n; p++)
                dc.DrawRectangle(units[p] > 0 ? On : Off, null,
                    new Rect(x0 + (p % cols) * pitch, y0 + (p / cols) * pitch, Square, Square));
        }
    }
}
