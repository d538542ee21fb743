/*
 * Builds the app's dark WPF look in code: a palette of frozen brushes plus factory methods that
 * return ready-styled elements. The accent group is mutable and is replaced by SetTheme. Each
 * factory reads those fields at call time, so only elements built after a switch show the new
 * accent. Text atoms (T, Wrap, Label) feed the layout helpers (Row, Col, Grid, Box), which compose
 * widgets such as Chip, Alert, Switch and Progress. Btn, Flat and Input fetch styles from
 * application resources, so those resources must be loaded first. Guards turn NaN, infinite or
 * out-of-range numbers into fallback display values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Galnevan {
/// <summary>
/// Static so that M, Key, Tip, HA and VA can be extension methods; each returns the element it
/// changed, so calls chain.
/// </summary>
static class Ui {
    // Typography: variable Segoe with fallbacks; Cascadia Mono for monospace.
    public static readonly FontFamily Font = new FontFamily("Segoe UI Variable Text, Segoe UI");
    public static readonly FontFamily Display = new FontFamily("Segoe UI Variable Display, Segoe UI");
    public static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas");

    // The UI is dark — not negotiable.
    public static readonly Color CBg = Hex("#1C1D20");
    /// <summary>
    /// Color forms of the same hex values that the Bg, Side, TitleBg, Card and BtnBg brushes below
    /// use.
    /// </summary>
    public static readonly Color CSide = Hex("#17181A");
    public static readonly Color CTitle = Hex("#141517");
    public static readonly Color CCard = Hex("#232428");
    public static readonly Color CBtn = Hex("#2B2C31");
    /// <summary>
    /// B freezes each brush, so these shared instances can't be altered in place by any element
    /// that uses them.
    /// </summary>
    public static readonly Brush Bg = B("#1C1D20");
    public static readonly Brush Side = B("#17181A");
    public static readonly Brush TitleBg = B("#141517");
    public static readonly Brush Card = B("#232428");
    public static readonly Brush BtnBg = B("#2B2C31");
    public static readonly Brush Text = B("#E8E8EA");
    public static readonly Brush Text2 = B("#9A9CA3");
    public static readonly Brush LabelFg = B("#7D7F86");
    public static readonly Brush Muted = B("#C4C5CA");
    public static readonly Brush Disabled = B("#6D6F76");
    /// <summary>
    /// Eight-digit hex is read with alpha first and then RGB, so these three are translucent white;
    /// Line gets the same kind of effect through A with a fractional alpha.
    /// </summary>
    public static readonly Brush Divider = B("#0FFFFFFF");
    public static readonly Brush InputBorder = B("#24FFFFFF");
    public static readonly Brush CardBorder = B("#14FFFFFF");
    public static readonly Brush Surface = B("#26282C");
    public static readonly Brush Line = A("#FFFFFF", 0.14);

    // The ONE accent. Swapped at runtime by SetTheme() — the named variants below (AccentTint,
    // OnTint, …) are theme-derived too.
    public static Brush Accent = B("#5DB2F7");          // --accent        primary fill, slider thumb, …
    public static Brush OnTint = B("#BEE3FF");          // --accent-text   readable ON accent ink
    public static Brush AccentTint = A("#5DB2F7", 0.18);      // --accent-tint   chip selected bg / border wash
    public static Brush AccentTintSoft = A("#5DB2F7", 0.12);  // --accent-tint-soft
    public static string AccentHex = "#5DB2F7";         // the raw hex
    /// <summary>
    /// Holds the last name passed to SetTheme, even a name it doesn't recognize.
    /// </summary>
    public static string Theme = "blue";
    // Semantic colors stay FIXED in every theme (never the accent).
    public static readonly Brush Warn = B("#DA9E3F");          // --warn
    public static readonly Brush WarnText = B("#F8C885");
    public static readonly Brush WarnBg = A("#DA9E3F", 0.14);
    /// <summary>
    /// Not readonly only because SetTheme swaps it for the orange theme; the other semantic brushes
    /// never change.
    /// </summary>
    public static Brush Danger = B("#E8605B");          // --red           inverts to pink-red under orange
    public static readonly Brush RedFg = B("#FFBDB7");
    public static readonly Brush RedIcon = B("#F47B74");
    public static readonly Brush RedBg = A("#E8605B", 0.16);
    public static readonly Brush Green = B("#5EC386");
    public static readonly Brush GreenText = B("#80DBA2");
    public static readonly Brush GreenBg = A("#5EC386", 0.16);
    public static readonly Brush OnPart = B("#0D1420");
    // Part hues, deliberately ≠ accent hues.
    public static readonly int[] Hues = { 245, 75, 155, 320, 25, 200, 110, 285 };

    // rgba(accent, a) — tints for badges, washes, tracks.
    public static Brush AccentA(double alpha) { return A(AccentHex, alpha); }

    // Flip the whole app's accent in place. The named brushes are replaced and
    // App.Resources["Accent"] is re-pointed; brushes copied earlier keep the old color.
    public static void SetTheme(string theme) {
        // Passing the current name again is a no-op, so repeated calls don't replace brushes that
        // are already current.
        if (theme == Theme) return;
        Theme = theme;
        // Any name other than "mint" or "orange" falls through to the blue values, while Theme
        // still records that name.
        string a = theme == "mint" ? "#5EE6C0" : theme == "orange" ? "#FF9E5E" : "#5DB2F7";
        string ot = theme == "mint" ? "#CFF8EC" : theme == "orange" ? "#FFE2CC" : "#BEE3FF";
        AccentHex = a;
        Accent = B(a);
        OnTint = B(ot);
        AccentTint = A(a, 0.18);
        AccentTintSoft = A(a, 0.12);
        Danger = B(theme == "orange" ? "#D3303A" : "#E8605B");
        // The resource write is wrapped so that a missing or unusable Application.Current doesn't
        // stop the switch; the static fields have already been updated by this point.
        try { Application.Current.Resources["Accent"] = Accent; } catch { }
    }

    public static Color Hex(string h) { return (Color)ColorConverter.ConvertFromString(h); }
    /// <summary>
    /// Freezing makes the brush read-only and usable from any thread.
    /// </summary>
    public static SolidColorBrush B(string h) { var b = new SolidColorBrush(Hex(h)); b.Freeze(); return b; }
    // Hex color at the given opacity, like rgba().
    public static SolidColorBrush A(string h, double alpha) {
        // The alpha argument replaces any alpha the hex held and is scaled to a byte, for example
        // 0.14 × 255 = 35.7 → 36.
        var c = Hex(h); c.A = (byte)Math.Round(alpha * 255);
        var b = new SolidColorBrush(c); b.Freeze(); return b;
    }
    // OKLCH → sRGB; the part palette uses oklch(0.74 0.13 H).
    public static Color Oklch(double L, double C, double H, double alpha = 1) {
        // Polar to Cartesian: the hue in degrees and the chroma become the a and b axes of OKLab.
        double a = C * Math.Cos(H * Math.PI / 180), b = C * Math.Sin(H * Math.PI / 180);
        // OKLab to LMS values; cubing them on the next line undoes the cube-root step of the
        // space.
        double l = L + 0.3963377774 * a + 0.2158037573 * b, m = L - 0.1055613458 * a - 0.0638541728 * b, s = L - 0.0894841775 * a - 1.291485548 * b;
        l = l * l * l; m = m * m * m; s = s * s * s;
        // LMS to linear sRGB; out-of-gamut colors can land outside 0..1 here, and To8 clamps them.
        double R = 4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s;
        double G = -1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s;
        double B = -0.0041960863 * l - 0.7034186147 * m + 1.707614701 * s;
        // Clamps to 0..1, applies the sRGB transfer curve (linear below 0.0031308, power 1/2.4
        // above), then scales to a byte.
        byte To8(double x) { x = Math.Max(0, Math.Min(1, x)); x = x <= 0.0031308 ? 12.92 * x : 1.055 * Math.Pow(x, 1 / 2.4) - 0.055; return (byte)Math.Round(x * 255); }
        return Color.FromArgb((byte)Math.Round(alpha * 255), To8(R), To8(G), To8(B));
    }
    public static Brush Part(int id, double L = .74, double C = .13) {
        // Ids below 1 map to the first hue, and ids repeat every 8: id 3 → index 2 → hue 155, and
        // id 9 → index 0 → hue 245.
        var hue = Hues[(Math.Max(1, id) - 1) % 8];
        var b = new SolidColorBrush(Oklch(L, C, hue)); b.Freeze(); return b;
    }
    /// <summary>
    /// NaN and both infinities give 0, so even +Infinity yields an empty fraction rather than a
    /// full one.
    /// </summary>
    public static double Clamp01(double f) { return double.IsNaN(f) || double.IsInfinity(f) ? 0.0 : Math.Max(0.0, Math.Min(1.0, f)); }
    // AddSeconds throws on NaN/absurd input.
    public static DateTime? SafeAddSeconds(DateTime from, double sec) {
        // Negative durations are rejected too; a null result makes ClockIn show "-".
        if (double.IsNaN(sec) || double.IsInfinity(sec) || sec < 0 || sec > 3.15e8) return null;  // ~10y max
        try { return from.AddSeconds(sec); } catch (ArgumentOutOfRangeException) { return null; }
    }
    /// <summary>
    /// Formats the wall-clock time sec seconds from now; for example, 5400 s at 13:20 gives
    /// "14:50".
    /// </summary>
    public static string ClockIn(double sec) { return SafeAddSeconds(DateTime.Now, sec)?.ToString("HH:mm") ?? "-"; }
    // No estimate beats a nonsense one: prose duration or "-".
    public static string Dur(double sec) { return double.IsNaN(sec) || double.IsInfinity(sec) || sec < 0 || sec > 3.15e8 ? "-" : Sizes.Duration(sec); }

    // ----- atoms ---------------------------------------------------------------------------
    public static TextBlock T(string text, double size = 13, Brush fg = null,
                              FontWeight? w = null, bool mono = false, bool upper = false) {
        // Null text becomes an empty string. Upper uses invariant-culture casing, so the result
        // doesn't depend on the user's locale. Single-line text ends in an ellipsis when it
        // doesn't fit.
        return new TextBlock {
            Text = upper ? (text ?? "").ToUpperInvariant() : text ?? "", FontSize = size, Foreground = fg ?? Text,
            FontWeight = w ?? FontWeights.Normal,
            FontFamily = mono ? Mono : Font,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
        };
    }
    // white-space:normal → wrapping, no ellipsis
    public static TextBlock Wrap(string text, double size = 13, Brush fg = null, FontWeight? w = null) {
        // Turns off T's single-line ellipsis so the text breaks across lines instead of being cut.
        var tb = T(text, size, fg, w); tb.TextWrapping = TextWrapping.Wrap; tb.TextTrimming = TextTrimming.None;
        return tb;
    }
    // Uppercase eyebrow label in the muted label color.
    public static TextBlock Label(string text, Brush fg = null) {
        var tb = T((text ?? "").ToUpperInvariant(), 11, fg ?? LabelFg);
        tb.TextTrimming = TextTrimming.None;  // uppercase keeps its last letter; the phase eyebrow wraps
        return tb;
    }
    public static TextBlock Semi(string text, double size, Brush fg = null) {
        return T(text, size, fg, FontWeights.SemiBold);
    }
    // Horizontal/vertical stacks; the gap is added as a leading margin.
    public static StackPanel Row(double gap, params UIElement[] items) {
        // The gap adds to the item's existing left margin. The test uses the array index, so if
        // the first item is null the second still gets a gap. Items that aren't a FrameworkElement
        // get no gap.
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < items.Length; i++) { if (items[i] == null) continue;
            if (i > 0 && gap > 0) { var st = items[i] as FrameworkElement; if (st != null) st.Margin = new Thickness(st.Margin.Left + gap, st.Margin.Top, st.Margin.Right, st.Margin.Bottom); }
            p.Children.Add(items[i]); }
        return p;
    }
    public static StackPanel Col(double gap, params UIElement[] items) {
        var p = new StackPanel();
        // Unlike Row, the test counts children already added, so leading nulls never push a gap
        // onto the first visible item; the gap adds to the top margin.
        foreach (var item in items) { if (item == null) continue;
            if (p.Children.Count > 0 && gap > 0) { var st = item as FrameworkElement; if (st != null) st.Margin = new Thickness(st.Margin.Left, st.Margin.Top + gap, st.Margin.Right, st.Margin.Bottom); }
            p.Children.Add(item); }
        return p;
    }
    /// <summary>
    /// Replaces the whole margin instead of adding to it, so calling it on an element after Row or
    /// Col erases their gap.
    /// </summary>
    public static T M<T>(this T e, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement { e.Margin = new Thickness(left, top, right, bottom); return e; }
    /// <summary>
    /// Tags the element through its Uid; a null key is stored as an empty string.
    /// </summary>
    public static T Key<T>(this T e, string key) where T : UIElement { e.Uid = key ?? ""; return e; }
    public static T M<T>(this T e, double all) where T : FrameworkElement { e.Margin = new Thickness(all); return e; }
    // A native ToolTip on any element. Pills/banners are small and terse on purpose —
    // the full story (what a source actually is, why a target was refused) lives here.
    public static T Tip<T>(this T e, string tip) where T : FrameworkElement {
        // A null or empty tip leaves any existing ToolTip untouched, so Btn and Flat can pass
        // their optional tip straight through.
        if (!string.IsNullOrEmpty(tip)) {
            e.ToolTip = tip;
            ToolTipService.SetInitialShowDelay(e, 300);
            ToolTipService.SetShowOnDisabled(e, true);   // disabled submit buttons carry their WHY
        }
        return e;
    }
    public static T HA<T>(this T e, HorizontalAlignment a) where T : FrameworkElement { e.HorizontalAlignment = a; return e; }
    public static T VA<T>(this T e, VerticalAlignment a) where T : FrameworkElement { e.VerticalAlignment = a; return e; }

    // Grid from a column list: "*", "N*", "auto" or a fixed width; cells fill the columns in order.
    public static Grid Grid(string cols, params UIElement[] cells) {
        var g = new Grid();
        // Each comma-separated spec becomes one column: "*" → 1 star, "2*" → 2 star, "auto"
        // (lowercase only) → sized to content, and anything else → a fixed width. Numbers parse
        // with the invariant culture, so "1.5*" works under any locale; non-numeric text throws
        // FormatException.
        foreach (var colText in cols.Split(',')) { var part = colText.Trim();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width =
                part == "*" ? new GridLength(1, GridUnitType.Star) :
                part.EndsWith("*") ? new GridLength(double.Parse(part.TrimEnd('*'), System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star) :
                part == "auto" ? GridLength.Auto : new GridLength(double.Parse(part, System.Globalization.CultureInfo.InvariantCulture)) }); }
        // Cells take columns by array position modulo the column count, so a null still uses up
        // its slot. No rows are defined, so a cell past the last column wraps to column 0 of the
        // same row and overlaps it. For example, "auto,*" with icon and body puts icon in 0 and
        // body in 1.
        for (int i = 0; i < cells.Length; i++) { if (cells[i] == null) continue;
            System.Windows.Controls.Grid.SetColumn(cells[i], i % g.ColumnDefinitions.Count); g.Children.Add(cells[i]); }
        return g;
    }

    public static Border Box(UIElement child, Brush bg, double radius = 8, Thickness? pad = null, Brush border = null) {
        // Only the Brushes.Transparent instance itself removes the outline. A null border falls
        // back to CardBorder at 1px, and any other transparent brush still takes 1px of layout.
        return new Border { Child = child, Background = bg, CornerRadius = new CornerRadius(radius),
            Padding = pad ?? new Thickness(18, 16, 18, 16),
            BorderBrush = border ?? CardBorder,
            BorderThickness = new Thickness(ReferenceEquals(border, Brushes.Transparent) ? 0 : 1) };
    }
    /// <summary>
    /// A one-pixel divider; snapping to device pixels keeps it on a single pixel row instead of
    /// blurred across two.
    /// </summary>
    public static Border HLine() { return new Border { Height = 1, Background = Divider, SnapsToDevicePixels = true }; }

    public static Button Btn(string text, Action click, string kind = "", string tip = null, string variant = null, string paint = null) {
        // The look is chosen by precedence: variant, then paint, then kind. An unrecognized value
        // keeps the plain "Btn" style colors.
        kind = variant ?? paint ?? kind;
        // FindResource throws if no "Btn" resource can be found from the application, so this
        // needs a running Application with that style loaded.
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("Btn"), FontFamily = Font };
        // Filled variants use OnPart or white text in semibold; danger-outline keeps a transparent
        // fill and uses Danger for both text and border.
        if (kind == "primary") { b.Background = Accent; b.Foreground = OnPart; b.FontWeight = FontWeights.SemiBold; b.BorderBrush = Accent; }
        else if (kind == "danger") { b.Background = Danger; b.Foreground = Brushes.White; b.FontWeight = FontWeights.SemiBold; b.BorderBrush = Danger; }
        else if (kind == "danger-outline") { b.Background = Brushes.Transparent; b.Foreground = Danger; b.FontWeight = FontWeights.SemiBold; b.BorderBrush = Danger; }
        // The lambda drops sender and args so callers can pass a plain Action; null means no
        // handler is attached.
        if (click != null) b.Click += (s, e) => click();
        return b.Tip(tip);
    }
    // Bare, chrome-less Button whose Content is any element.
    public static Button Flat(UIElement content, Action click, string tip = null) {
        var b = new Button { Content = content, Style = (Style)Application.Current.FindResource("Flat") };
        if (click != null) b.Click += (s, e) => click();
        return b.Tip(tip);
    }
    // .chip — note = a small line under the button (an EMPTY string still reserves it);
    // null keeps the button unwrapped.
    public static FrameworkElement Chip(string text, bool on, Action click,
                                         bool disabled = false, string tip = null, string note = null) {
        var tb = T(text, 13, on ? OnTint : B("#D4D5DA"));
        // The on state uses accent ink, tint and border. The off state uses a faint white wash and
        // a transparent border of the same 1px width, so toggling doesn't shift layout.
        var btn = Flat(new Border { Child = tb, Padding = new Thickness(10, 5, 10, 5),
            CornerRadius = new CornerRadius(5),
            Background = on ? AccentTint : A("#FFFFFF", 0.05),
            BorderBrush = on ? Accent : Brushes.Transparent, BorderThickness = new Thickness(1) },
            disabled ? null : click, tip);
        // A disabled chip gets no click handler at all, because null is passed to Flat, and is
        // dimmed to 30% opacity; its tooltip still attaches.
        btn.Opacity = disabled ? 0.3 : 1;
        if (note == null) return btn;
        // The 44px grid puts the button at the top and the note at the bottom, so chips with and
        // without note text line up in a row.
        var g = new Grid { Height = 44, Children = { btn.VA(VerticalAlignment.Top) } };
        var lbl = T(note, 10, LabelFg, null, true).HA(HorizontalAlignment.Center)
                   .VA(VerticalAlignment.Bottom);
        g.Children.Add(lbl);
        return g;
    }
    // Filesystem chip in the caller's colors.
    public static Border FsChip(string fs, Brush fg, Brush border) {
        var row = Row(4, T("FS", 10.5, fg, null, true), T(fs, 11, fg, FontWeights.Bold, true));
        // The "FS" prefix is dimmed to 75% so the filesystem name reads first.
        row.Children[0].Opacity = .75;
        return new Border { Child = row, BorderBrush = border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left }; }
    // .status = ONLY icon (14px) + text, no box (unlike .badge).
    public static Border Status(string glyph, string text, Brush fg, string tip = null) {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A null glyph gives text only, and empty text gives icon only. The glyph is drawn in the
        // icon font, so it must be a character from that font.
        if (glyph != null)
            row.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14, Foreground = fg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 7, 0) });
        if (!string.IsNullOrEmpty(text))
            row.Children.Add(new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        // A Transparent background, unlike a null one, makes the whole box hit-testable, so the
        // tooltip also shows over the gap between icon and text.
        return new Border { Child = row, Background = Brushes.Transparent, ToolTip = tip, HorizontalAlignment = HorizontalAlignment.Left }; }
    // .badge is MONO, semibold, on a faint box.
    public static Border Badge(string text, Brush bg = null, Brush fg = null) {
        // The default box is white at alpha 0.08, which is byte alpha 20, over whatever lies
        // behind it.
        return new Border { Child = T(text, 11.5, fg ?? Text, FontWeights.SemiBold, true),
            Background = bg ?? A("#FFFFFF", 0.08), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Left };
    }
    // .num — a small square number tag, 18px unless sized otherwise.
    public static Border Num(string n, Brush bg, Brush fg = null, double size = 18) {
        // A fixed square with the number centered horizontally; T already centers it vertically.
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(3),
            Background = bg,
            Child = T(n, 11, fg ?? OnPart, FontWeights.Bold).HA(HorizontalAlignment.Center) };
    }

    // ----- text input: "commit" = HTML "change" (Enter / blur) ------------------------------
    public static TextBox Input(string text, Action<string> commit, double width = 0, bool right = false) {
        // The style comes from the "Input" resource; a width of 0 or less leaves the width to
        // layout.
        var tb = new TextBox { Text = text, Style = (Style)Application.Current.FindResource("Input") };
        if (width > 0) tb.Width = width;
        if (right) tb.TextAlignment = TextAlignment.Right;
        if (commit != null) {
            // Enter fires LostKeyboardFocus right after the key press, so this flag makes that
            // blur commit once only. Escape also sets it, so a later blur does not commit the
            // discarded text. A new edit clears it, so that edit commits on blur again.
            bool done = false;  // Enter fires LostKeyboardFocus right after — commit exactly once
            tb.LostKeyboardFocus += (s, e) => { if (!done) commit(tb.Text); };
            tb.TextChanged += (s, e) => done = false;
            // Escape neither restores the original text nor commits it. Both keys are marked
            // handled, so the routed event stops here instead of reaching parent elements.
            tb.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { done = true; commit(tb.Text); e.Handled = true; } if (e.Key == System.Windows.Input.Key.Escape) { done = true; e.Handled = true; } };
        }
        return tb;
    }

    // ----- .alert / .ok : the one banner each module has ------------------------------------
    public static Border Alert(string text, bool red = true, UIElement extra = null) {
        // An 18px circle (radius 9) holding a bold "!", aligned to the top and nudged down 1px so
        // it sits level with the first line of wrapped text.
        var icon = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = red ? RedIcon : Warn, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
            Child = T("!", 12, OnPart, FontWeights.Bold).HA(HorizontalAlignment.Center) };
        // Col skips a null extra, so without it the body is only the message and no gap is added.
        var body = Col(8, Wrap(text, 13, red ? RedFg : WarnText), extra);
        // An auto icon column beside a star column, so the message wraps within the remaining
        // width.
        var g = Grid("auto,*", icon, body.M(10, 0, 0, 0));
        return new Border { Child = g, Background = red ? RedBg : WarnBg,
            CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 9, 14, 9) };
    }
    // .switch — knob on the leading edge when off, trailing edge when on.
    public static FrameworkElement Switch(bool on, Action click, bool disabled = false, string tip = null) {
        // The knob moves by alignment inside the 40×22 track: 40 − 18 − 2×2 of margin leaves 18px
        // of travel between off and on.
        var knob = new Ellipse { Width = 18, Height = 18, Fill = Brushes.White,
            HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(2) };
        var sw = Flat(new Border { Width = 40, Height = 22, CornerRadius = new CornerRadius(11),
            Background = on ? Accent : A("#FFFFFF", 0.20), Child = knob }, disabled ? null : click, tip);
        // A disabled switch drops to half opacity and, like Chip, gets no click handler.
        sw.Opacity = disabled ? 0.5 : 1;
        return sw;
    }
    public static Border Ok(string text) {
        var icon = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = Green, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0),
            Child = T("✓", 11, OnPart, FontWeights.Bold).HA(HorizontalAlignment.Center) };
        // Same layout as Alert, but with a check glyph, a green wash and no extra slot.
        var g = Grid("auto,*", icon, Wrap(text, 13, GreenText).M(10, 0, 0, 0));
        return new Border { Child = g, Background = GreenBg,
            CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 9, 14, 9) };
    }
    public static Border Info(string text) {
        // Plain wrapped text in the secondary color, with no box or icon.
        return new Border { Child = Wrap(text, 13, Text2), Padding = new Thickness(0, 2, 0, 2) };
    }
    // .caret — a 12x7 downward triangle in #F1F1F3
    public static Shape Caret() {
        // The points span the full 12×7 box, so Width and Height match the geometry exactly.
        return new Polygon { Points = new PointCollection { new Point(0, 0), new Point(12, 0), new Point(6, 7) },
            Fill = B("#F1F1F3"), Width = 12, Height = 7 };
    }

    // .striped{background:repeating-linear-gradient(45deg, #1C1D20 0 5px, #2A2B30 5px 10px)}
    // as an 8px tile in WPF's tiled brush mode.
    public static Brush Stripes() {
        // The first layer fills the whole 8×8 tile with the base color.
        var dg = new DrawingGroup { Children = { new GeometryDrawing(B("#1C1D20"), null, new RectangleGeometry(new Rect(0, 0, 8, 8))) } };
        var pg = new PathGeometry();
        // The second color covers points where (x + y) mod 8 falls in 4..8. This figure is the
        // part where x + y runs from 4 to 8, and f2 is the corner where it runs from 12 to 16.
        // Because the tile is 8 wide, the bands meet across tile edges into unbroken 45° stripes.
        var f1 = new PathFigure { StartPoint = new Point(0, 4), IsClosed = true };
        f1.Segments.Add(new LineSegment(new Point(4, 0), true)); f1.Segments.Add(new LineSegment(new Point(8, 0), true)); f1.Segments.Add(new LineSegment(new Point(0, 8), true));
        pg.Figures.Add(f1);
        var f2 = new PathFigure { StartPoint = new Point(4, 8), IsClosed = true };
        f2.Segments.Add(new LineSegment(new Point(8, 4), true)); f2.Segments.Add(new LineSegment(new Point(8, 8), true));
        pg.Figures.Add(f2);
        dg.Children.Add(new GeometryDrawing(B("#2A2B30"), null, pg));
        // An absolute viewport fixes each tile at 8×8 units whatever the size of the painted
        // element, and Stretch.None keeps the drawing unscaled.
        var b = new DrawingBrush(dg) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 8, 8),
            ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None };
        b.Freeze(); return b;
    }

    public static Grid KV(string k, string v, Brush vfg = null, bool mono = true) {
        // The key is in the secondary color and the value is right-aligned; values are monospace
        // by default so digits line up.
        var lv = T(k, 13, Text2); var rv = T(v, 12.5, vfg ?? Text, null, mono).HA(HorizontalAlignment.Right); rv.TextAlignment = TextAlignment.Right;
        // The 12px left margin on the value keeps a gap when a long key and value meet.
        var g = Grid("auto,*", lv, rv.M(12, 0, 0, 0));
        g.Margin = new Thickness(0, 4, 0, 4);
        return g;
    }

    // ----- .progress: fixed size, n:m split, striped variant -------------------------------
    public static Border Progress(double frac, double height = 10, Brush fill = null,
                                  Brush track = null, bool striped = false) {
        // Clamped first so the star widths below are never negative or NaN; for example, 1.4 → 1
        // and NaN → 0.
        frac = Clamp01(frac);
        var f = new Border { Background = fill ?? Accent, CornerRadius = new CornerRadius(height / 2) };
        // Striped replaces any given fill with the StripesAmber gradient.
        if (striped) f.Background = StripesAmber();
        var bar = new Grid { Height = height };
        // Two star columns split the width in the ratio frac : 1 − frac, and the fill sits in
        // column 0 by default. Frac 0.25 gives 0.25* and 0.75*, so the fill takes a quarter. At 0
        // the first column has no width and the fill disappears.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(frac, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - frac, GridUnitType.Star) });
        bar.Children.Add(f);
        // The default track is white at alpha 0.08. A corner radius of half the height gives both
        // the track and the fill pill-shaped ends.
        return new Border { Child = bar, Background = track ?? A("#FFFFFF", 0.08),
            CornerRadius = new CornerRadius(height / 2), ClipToBounds = true };
    }
    private static Brush StripesAmber() {
        // Absolute mapping from (0,0) to (8,8) with Repeat spreads the pattern along the diagonal.
        // The paired stops at 0.5 make a hard edge, so each period is half one color and half the
        // other with no blend. The first color uses the same hex as Warn.
        var b = new LinearGradientBrush {
            StartPoint = new Point(0, 0), EndPoint = new Point(8, 8), MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat,
            GradientStops = { new GradientStop(Hex("#DA9E3F"), 0), new GradientStop(Hex("#DA9E3F"), .5),
                              new GradientStop(Hex("#8A6428"), .5), new GradientStop(Hex("#8A6428"), 1) } };
        b.Freeze(); return b;
    }
}
}
