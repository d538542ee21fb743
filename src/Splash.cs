/*
 * Shows a borderless, rounded startup window with the animated symbol, wordmark, version line and
 * a repeating sweep bar. After 1.9 seconds, or on the first click or key, it raises Done once and
 * then fades itself out and closes. The caller opens the main window from Done.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galnevan
{
    /// <summary>Animated startup screen: the symbol draws itself in, the wordmark fades up and a
    /// mint sweep-line runs along the bottom until the real window opens. Any click or keypress skips.</summary>
    class Splash : Window
    {
        /// <summary>
        /// Raised once, before the fade starts, so the main window appears beneath the fading
        /// splash.
        /// </summary>
        public event Action Done;
        bool done;

        public Splash()
        {
            // WPF requires WindowStyle.None for AllowsTransparency; the transparent background
            // lets the rounded Border's corners show through.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 640; Height = 340; Title = "DriveSweep";

            var wordmark = Brand.Wordmark(54);
            var sub = new TextBlock { Text = "Check, inspect and format USB sticks, memory cards and disks", FontFamily = Brand.Body, FontSize = 15, Foreground = Brand.Dim, Margin = new Thickness(2, 4, 0, 0) };
            var logo = Ui.Row(22, Brand.Symbol(84, Brand.Base, true), Ui.VA<StackPanel>(Ui.Col(0, wordmark, sub), VerticalAlignment.Center));
            logo.HorizontalAlignment = HorizontalAlignment.Center; logo.VerticalAlignment = VerticalAlignment.Center;
            // The logo starts 10 units low and invisible, and the Loaded handler eases it up while
            // fading it in.
            var lt = new TranslateTransform(0, 10); logo.RenderTransform = lt; logo.Opacity = 0;

            var ver = new TextBlock { Text = "v" + MainWindow.Version + "  ·  reading drives", FontFamily = Ui.Mono, FontSize = 12, Foreground = Brand.Dim, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 30) };
            // A 180-wide bar positioned off the left edge by its -200 starting translation.
            var sweep = new Border { Height = 2, Width = 180, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 1) };
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // Transparent, then the accent at 0.75, then transparent again, giving a bright head
            // with a long fading tail.
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, Brand.MintC.R, Brand.MintC.G, Brand.MintC.B), 0));
            g.GradientStops.Add(new GradientStop(Brand.MintC, .75));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, Brand.MintC.R, Brand.MintC.G, Brand.MintC.B), 1));
            sweep.Background = g; var sx = new TranslateTransform(-200, 0); sweep.RenderTransform = sx;

            // Clipping hides the sweep bar while it is outside the window.
            var root = new Grid { ClipToBounds = true };
            root.Children.Add(logo);
            root.Children.Add(ver);
            root.Children.Add(sweep);
            Content = new Border { Background = Brand.Base, BorderBrush = Brand.Edge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Child = root, ClipToBounds = true };

            Loaded += (s, e) =>
            {
                logo.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450)));
                lt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(550)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                // Travels from -200, where the whole bar sits left of the window, to 660, just
                // past the 640-wide right edge, and repeats until the window closes.
                sx.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-200, 660, TimeSpan.FromMilliseconds(1300)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1900) };
                t.Tick += (s2, e2) => { t.Stop(); Finish(); }; t.Start();
            };
            MouseLeftButtonDown += (s, e) => Finish();
            KeyDown += (s, e) => Finish();
        }

        void Finish()
        {
            // The timer, a click and a key can all call Finish; the flag lets only the first one
            // through.
            if (done) return; done = true;
            if (Done != null) Done();
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350));
            // Closing waits for the fade so the window does not vanish abruptly.
            fade.Completed += (s, e) => Close();
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
