/*
 * Builds a borderless, fixed-width modal window with the version and build, a clickable contact
 * link, and the folders holding history, logs and profiles. Show wraps Build in ShowDialog and
 * counts the dialog in Dialogs.Open while it is up. Crown draws a one-colour vector crown scaled
 * to a requested width.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Galnevan
{
    /// <summary>The About box: version, contact, and where this PC keeps the history, logs and
    /// profiles. Built apart from showing it, so it can be snapshotted.</summary>
    static class About
    {
        public static void Show(Window owner)
        {
            var w = Build(owner);
            // The count is raised for the whole modal loop and lowered in finally, so it drops
            // even if the dialog throws; Math.Max keeps it from going below zero.
            Dialogs.Open++;
            try { w.ShowDialog(); } finally { Dialogs.Open = Math.Max(0, Dialogs.Open - 1); }
        }

        public static Window Build(Window owner)
        {
            // Width is fixed and the height follows the content; with no owner the window centres
            // on the screen instead of on its owner.
            var w = new Window {
                Owner = owner, Title = "About " + Brand.Name, Width = 560, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.None, Background = Ui.Card, BorderBrush = Ui.A("#FFFFFF", 0.14), BorderThickness = new Thickness(1),
                ShowInTaskbar = false, FontFamily = Ui.Font, Foreground = Ui.Text
            };
            var head = Ui.Row(14, Brand.Symbol(44, Ui.Card),
                Ui.VA(Ui.Col(2, Brand.Wordmark(26), Ui.T("Version " + MainWindow.Version + " · built " + Brand.Built, 12.5, Ui.Text2, null, true)), VerticalAlignment.Center));
            var site = Ui.T("harborlight.example", 12.5, Ui.Accent, null, true);
            site.Cursor = Cursors.Hand; site.TextDecorations = TextDecorations.Underline;
            // The click is marked handled so the window's own drag handler below never sees it;
            // any failure to open the browser is ignored.
            site.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { Process.Start(new ProcessStartInfo("https://harborlight.example") { UseShellExecute = true }); } catch (Exception) { } };
            var rows = Ui.Col(0,
                Ui.Grid("auto,*", Ui.T("Contact", 13, Ui.Text2), Ui.M(Ui.HA(site, HorizontalAlignment.Right), 12, 4, 0, 4)),
                Ui.KV("History and logs", History.Folder).Tip(History.Folder),
                Ui.KV("Profiles", Profile.Folder).Tip(Profile.Folder));
            var close = Ui.Btn("Close", () => w.Close(), "primary");
            // Close is both the default and the cancel button, so Enter and Escape both close the
            // window.
            close.IsDefault = true; close.IsCancel = true;
            var buttons = Ui.Row(0, close);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            w.Content = Ui.Col(18, head, rows, buttons).M(24, 20, 24, 20);
            // With WindowStyle None there is no title bar, so a left press anywhere drags the
            // window; DragMove throws when the button is no longer down, and that is ignored.
            w.MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch { } };
            return w;
        }

        /// <summary>A crown in one colour, size wide.</summary>
        public static FrameworkElement Crown(double size, Brush fg)
        {
            var c = new Canvas { Width = 24, Height = 18 };
            c.Children.Add(new Path { Data = Geometry.Parse("M2,14 L1,4 L7,8 L12,1 L17,8 L23,4 L22,14 Z"), Fill = fg });
            c.Children.Add(new Rectangle { Width = 20, Height = 2.5, RadiusX = 1, RadiusY = 1, Fill = fg, Margin = new Thickness(2, 15.5, 0, 0) });
            // The crown is drawn on a 24 by 18 canvas and the Viewbox keeps that ratio, so size 32
            // gives a 32 by 24 crown.
            return new Viewbox { Width = size, Height = size * 18 / 24, Child = c };
        }
    }
}
