using System;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SD = System.Diagnostics;

namespace Galnevan {
// How much of each extent the bar takes, relative to the others. The first extent
// would otherwise set the scale, and any gap configured to start further along
// would then be squeezed off the right-hand side without ever being drawn.
// Lays its children out proportionally, so the map scales with the window instead of
// tracking a width captured when it was last drawn.
public class MapPanel : Panel {
    /// <summary>
    /// Space placed after every cell with a non-zero width.
    /// </summary>
    public double Gap;
    public static readonly DependencyProperty WeightProperty =
        DependencyProperty.RegisterAttached("Weight", typeof(double), typeof(MapPanel),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));
    // A base width the weights are shared out beyond, so small extents keep a visible
    // width on a very wide display rather than collapsing to a sliver.
    public static readonly DependencyProperty BaseProperty =
        DependencyProperty.RegisterAttached("Base", typeof(double), typeof(MapPanel),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));
    public static void Set(UIElement e, double weight, double @base) { e.SetValue(WeightProperty, weight); e.SetValue(BaseProperty, @base); }
    public static double GetWeight(UIElement e) { return (double)e.GetValue(WeightProperty); }
    public static double GetBase(UIElement e) { return (double)e.GetValue(BaseProperty); }

    protected override Size MeasureOverride(Size avail) {
        // Unbounded width is treated as 800, so the proportions stay finite when the panel sits
        // inside a scroll viewer.
        double h = 0; var cells = Widths(double.IsInfinity(avail.Width) ? 800 : avail.Width);
        for (int i = 0; i < InternalChildren.Count; i++) { InternalChildren[i].Measure(new Size(cells[i], avail.Height)); h = Math.Max(h, InternalChildren[i].DesiredSize.Height); }
        // With unbounded height the panel takes the tallest child's height; otherwise it fills
        // what it is given.
        return new Size(double.IsInfinity(avail.Width) ? 800 : avail.Width, double.IsInfinity(avail.Height) ? h : avail.Height);
    }
    protected override Size ArrangeOverride(Size final) {
        var cells = Widths(final.Width);
        double x = 0;
        for (int i = 0; i < InternalChildren.Count; i++) {
            InternalChildren[i].Arrange(new Rect(x, 0, Math.Max(0, cells[i]), final.Height));
            // Cells with zero width add no gap, so hidden extents leave no double spacing.
            x += cells[i] + (cells[i] > 0 ? Gap : 0);
        }
        return final;
    }
    public double[] Widths(double total) {
        int n = InternalChildren.Count;
        var w = new double[n];
        double fixedw = 0, weight = 0; int visible = 0;
        // Counts only cells with a floor or a weight, so zero-size cells do not reserve a gap.
        for (int i = 0; i < n; i++) { double b = GetBase(InternalChildren[i]), wt = GetWeight(InternalChildren[i]); fixedw += b; weight += wt; if (b > 0 || wt > 0) visible++; }
        // What is left over after the floors and the gaps is what the weighted cells share.
        double spare = Math.Max(0, total - fixedw - Gap * Math.Max(0, visible - 1));
        for (int i = 0; i < n; i++) {
            double b = GetBase(InternalChildren[i]), wt = GetWeight(InternalChildren[i]);
            // A weight of zero keeps its floor, so an empty gap does not take space from the cells around it.
            w[i] = b + (weight > 0 ? spare * wt / weight : 0);
        }
        return w;
    }
}
}
