/*
 * Holds the shared palette, fonts, two-colour wordmark and vector symbol used by the splash and
 * the windows. The accent brush and colour are picked from Ui.Theme on each read, so elements
 * built afterwards follow the current theme while elements already built keep their brush. The
 * symbol is drawn on a fixed 48-unit canvas inside a Viewbox, so any requested size scales the
 * whole drawing. Its optional draw-in animation stays in canvas units.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Galnevan
{
    /// <summary>Wordmark, palette, fonts and the symbol: a stick with a sweeping beam.</summary>
    static class Brand
    {
        /// <summary>
        /// First is the plain-coloured half of the wordmark; the accented half is written inline in
        /// Wordmark.
        /// </summary>
        public const string Name = "DriveSweep", First = "Drive";
        public const bool Drive = true;
        /// <summary>
        /// Both accent brushes are built once; Mint picks between them on each read.
        /// </summary>
        static readonly Brush mint = Ui.B("#5EE6C0"), orange = Ui.B("#FF8C42");
        public static readonly Brush Base = Ui.B("#0B0F14"), Edge = Ui.B("#1E2833"), Text = Ui.B("#D6DEE8"), Dim = Ui.B("#6B7A8C");
        /// <summary>
        /// Colour form of the accent for code that needs channel values, such as the splash
        /// gradient that reuses its RGB with zero alpha.
        /// </summary>
        public static Color MintC
        {
            get { return Ui.Theme == "orange" ? Ui.Hex("#FF8C42") : Ui.Hex("#5EE6C0"); }
        }
        public static Brush Mint { get { return Ui.Theme == "orange" ? orange : mint; } }

        /// <summary>
        /// Pack base URI so the "./Fonts/#..." names below resolve against fonts embedded in the
        /// application.
        /// </summary>
        static readonly Uri FontBase = new Uri("pack://application:,,,/");
        /// <summary>
        /// Comma-separated fallback list: the embedded faces are tried first, then the system
        /// faces.
        /// </summary>
        public static readonly FontFamily Display = new FontFamily(FontBase, "./Fonts/#Instrument Sans SemiBold, ./Fonts/#Instrument Sans, Segoe UI Variable Display, Segoe UI");
        public static readonly FontFamily Body = new FontFamily(FontBase, "./Fonts/#Instrument Sans, Segoe UI");

        // "Drive" in the text colour, "Sweep" in the accent.
        public static TextBlock Wordmark(double size)
        {
            return new TextBlock
            {
                FontFamily = Display, FontSize = size, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Inlines = { new System.Windows.Documents.Run(First) { Foreground = Text },
                            new System.Windows.Documents.Run("Sweep") { Foreground = Mint } },
            };
        }

        /// <summary>Stick and sweep beam in the accent colour, drawn on a 48x48 canvas
        /// so animation stays in path units, then the Viewbox scales whole.</summary>
        public static FrameworkElement Symbol(double size, Brush bg, bool animate = false)
        {
            var v = new Viewbox { Width = size, Height = size };
            var c = new Canvas { Width = 48, Height = 48 };
            // stick outline + faint inner frame and wavy lines
            c.Children.Add(new Path { Data = new RectangleGeometry(new Rect(6, 9, 34, 25), 6.5, 6.5),
                Stroke = Mint, StrokeThickness = 2.6, StrokeLineJoin = PenLineJoin.Round });
            c.Children.Add(new Path { Data = new RectangleGeometry(new Rect(10.5, 13, 25, 17), 3, 3),
                Stroke = Mint, StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round, Opacity = .6 });
            // Six wavy lines across the inner frame. Each x is formatted invariantly so 14.5 stays
            // "14.5" in path markup on a comma-decimal locale.
            foreach (double x in new[] { 14.5, 18, 21.5, 25, 28.5, 32 })
                c.Children.Add(new Path { Data = Geometry.Parse($"M{x.ToString(CultureInfo.InvariantCulture)},16 q-1.4,1.25 0,2.5 t0,2.5 t0,2.5 t0,2.5"),
                    Stroke = Mint, StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Opacity = .6 });
            var geo = Geometry.Parse("M5,37 C15,45 30,41 43,23");
            // The wide track in the background colour is painted under the beam, cutting a gap
            // around the beam where it crosses the stick outline; the order of the two Add calls
            // keeps the beam on top.
            var track = new Path { Data = geo, Stroke = bg, StrokeThickness = 9, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            var beam = new Path { Data = geo, Stroke = Mint, StrokeThickness = 4.2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            c.Children.Add(track); c.Children.Add(beam);
            // three sparks at the head of the beam
            var spark = new Rectangle { Width = 3.4, Height = 3.4, Fill = Mint, Opacity = .9, RadiusX = .5, RadiusY = .5 };
            Canvas.SetLeft(spark, 41.5); Canvas.SetTop(spark, 14.5); c.Children.Add(spark);
            var trail = new Rectangle { Width = 2.5, Height = 2.5, Fill = Mint, Opacity = .6, RadiusX = .5, RadiusY = .5 };
            Canvas.SetLeft(trail, 45.2); Canvas.SetTop(trail, 19.6); c.Children.Add(trail);
            var echo = new Rectangle { Width = 2.1, Height = 2.1, Fill = Mint, Opacity = .45, RadiusX = .5, RadiusY = .5 };
            Canvas.SetLeft(echo, 38.8); Canvas.SetTop(echo, 9); c.Children.Add(echo);

            if (animate)
            {
                foreach (var p in new[] { track, beam })
                {
                    // Dash lengths are in multiples of stroke thickness, so 48/9 ≈ 5.33 for the
                    // track and 48/4.2 ≈ 11.43 for the beam both give a 48-unit dash and gap.
                    // Sliding the offset from len to 0 draws the stroke in.
                    double len = 48 / p.StrokeThickness;
                    p.StrokeDashArray = new DoubleCollection { len, len };
                    p.BeginAnimation(Path.StrokeDashOffsetProperty, new DoubleAnimation(len, 0, TimeSpan.FromMilliseconds(650)) { BeginTime = TimeSpan.FromMilliseconds(250), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.HoldEnd });
                    // The local value keeps the stroke hidden during the 250 ms BeginTime delay,
                    // before the animation takes effect.
                    p.StrokeDashOffset = len;
                }
                var dots = new[] { spark, trail, echo };
                for (int d = 0; d < dots.Length; d++)
                {
                    // Each dot remembers its designed opacity as the fade-in target, then starts
                    // invisible and offset down-left.
                    var r = dots[d]; double peak = r.Opacity; r.Opacity = 0;
                    var tr = new TranslateTransform(-3, 3); r.RenderTransform = tr;
                    // Staggered 90 ms apart, so the spark, trail and echo start at 760, 850 and
                    // 940 ms, after the beam has drawn in.
                    var t = TimeSpan.FromMilliseconds(760 + 90 * d);
                    r.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, peak, TimeSpan.FromMilliseconds(260)) { BeginTime = t });
                    tr.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-3, 0, TimeSpan.FromMilliseconds(320)) { BeginTime = t, EasingFunction = new CubicEase() });
                    tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(3, 0, TimeSpan.FromMilliseconds(320)) { BeginTime = t, EasingFunction = new CubicEase() });
                }
            }
            v.Child = c;
            return v;
        }

        /// <summary>
        /// Date of the assembly file's last write, as yyyy-MM-dd.
        /// </summary>
        public static string Built { get { return System.IO.File.GetLastWriteTime(typeof(Brand).Assembly.Location).ToString("yyyy-MM-dd"); } }
    }
}
