/*
 * Shared static data and helpers for the main window: file system names paired with display colors
 * and user-facing descriptions, a pattern for recognising drive names, small builders for text,
 * warnings and grid placement, and sequential-layout types for native window and monitor calls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galnevan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each name here also has an entry, with the same case, in FsColors and NormalText.
        /// </summary>
        static readonly string[] NormalFs = { "FAT32", "exFAT", "NTFS", "FAT" };
        static readonly Dictionary<string, string> FsColors = new Dictionary<string, string>
        {
            { "FAT32", "#5EB8F7" }, { "exFAT", "#B596F2" }, { "NTFS", "#F2B35E" }, { "FAT", "#F28BB3" }
        };
        static readonly Dictionary<string, string> NormalText = new Dictionary<string, string>
        {
            { "FAT32", "Works with almost every surveillance system. Files can be at most 4 GB." },
            { "exFAT", "For newer systems and large exports. Handles files over 4 GB." },
            { "NTFS", "Windows computers only. Most surveillance systems cannot write to NTFS." },
            { "FAT", "For old equipment that cannot read FAT32. At most 2 GB." }
        };
        /// <summary>
        /// Starts empty and, being static, is shared by every window instance.
        /// </summary>
        static readonly Dictionary<string, BitmapImage> deviceImages = new Dictionary<string, BitmapImage>();
        /// <summary>
        /// Word boundaries stop partial matches, "t[579]" accepts t5, t7 or t9, and "hard ?drive"
        /// accepts both "harddrive" and "hard drive".
        /// </summary>
        static readonly Regex DriveName = new Regex(
            @"\b(p?ssd|nvme|portable|passport|elements|expansion|backup plus|one touch|t[579]|x[569]|xs\d{3,4}|hdd|hard ?drive|hard ?disk)\b",
            RegexOptions.IgnoreCase);

        internal static TextBlock CenteredText(string text, double size, Brush fg, double top, FontFamily font = null, FontWeight? w = null, double spacing = 0)
        {
            var t = new TextBlock { Text = text, FontSize = size, Foreground = fg, FontFamily = font ?? Brand.Body, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, top, 0, 0) };
            if (w.HasValue) t.FontWeight = w.Value;
            // Any positive spacing rebuilds the text with a thin space between characters, so
            // "ABC" becomes A, thin space, B, thin space, C.
            if (spacing > 0) t.Text = string.Join("\u2009", text.ToCharArray());
            return t;
        }

        /// <summary>
        /// The first warning gets no top margin and each later one gets 8, so stacked alerts are
        /// spaced apart.
        /// </summary>
        static void AddWarning(string text, bool red, StackPanel warn)
        { warn.Children.Add(Ui.M(Ui.Alert(text, red), 0, warn.Children.Count > 0 ? 8 : 0, 0, 0)); }

        static void PlaceInGrid(UIElement e, int c, int row, Grid g)
        { Grid.SetRow(e, row); Grid.SetColumn(e, c); g.Children.Add(e); }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        class MONITORINFO
        {
            /// <summary>
            /// The size field is filled in at construction, because the native call reads it to
            /// know which structure it was given.
            /// </summary>
            public int cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MONITORINFO));
            public RECT rcMonitor, rcWork;
            public int dwFlags;
        }
    }
}
