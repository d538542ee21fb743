/*
 * Shows two full-window layers over the main view, a scrolling credits screen and a result splash
 * after a job or check ends, and finishes a few format-screen helpers. Each layer is a Border
 * added to root, spans both rows and is tracked in one field (credits or overlay) that is null
 * when nothing is shown. Show methods first hide any earlier layer at once, and hide methods clear
 * the field, stop hit-testing, then fade and remove the element. The credits scroll is driven per
 * frame from CompositionTarget.Rendering, and RollCredits keeps that subscription matched to
 * creditsRolling and pauses it while the window is minimized. JobFinished chooses a title, text
 * and level from the job's outcome, then plays the chime, flashes the taskbar and opens the
 * splash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Galnevan {

public partial class MainWindow : Window {
    /// <summary>
    /// The credits pad while it is in root; null when no credits are shown, which is what
    /// CreditsShown reports.
    /// </summary>
    Border credits;
    /// <summary>
    /// Per-frame scroll handler of the current credits roll; null when no roll exists or the
    /// credits are pinned by creditsAt.
    /// </summary>
    EventHandler creditsFrame;
    /// <summary>
    /// With frames capped at 50 ms, one frame moves the text at most 80 × 0.05 = 4 px.
    /// </summary>
    const double CreditsSpeed = 80;       // pixels per second
    /// <summary>
    /// Shown centered in the credits with a 29 px line height.
    /// </summary>
    const string Letter = "Some ideas knock politely.\nYours walked straight in and sat down.\n\n“A tool that formats a stick properly,”\nyou said. “Every time. The same way.”\nIt sounded like an evening's work.\n\nIt was not an evening's work.\n\nIt was night after night\nwith the house asleep\nand a small light blinking on a USB stick.\nNights of learning how a memory stick\ncan lie about its size,\nwhy Windows gives up at 32 GB,\nand how quiet the world is\nat three in the morning.\n\nI would not give back a single one of them.\n\nThank you, Martin,\nfor the idea that cost me my sleep\nand gave me this instead.";
    /// <summary>
    /// The result splash while it is in root; null when none is shown.
    /// </summary>
    Border overlay;
    public const string Version = "0.2.20";

    internal string selId;
    internal readonly bool admin;
    internal readonly bool demo;
    bool loading;
    internal Job job;
    internal Disk jobDisk;
    string notice;
    bool noticeBad;
    DateTime noticeUntil;
    internal Disk removed;
    bool rounded;
    Border sideBox;
    internal UIElement fmtFooter;
    internal UIElement inspFooter;
    StackPanel titleLeft;
    FrameworkElement maxGlyph;
    bool lastNarrow;
    bool loadRunning, loadAgain;
    int estTicks;
    internal bool jobFinalRendered;

    bool rendering, renderAgain, renderPending;
    TextBlock refreshIcon;

    bool exitApproved;
    bool sessionEnding;
    DateTime? closeWhenStopped;
    string blockReason;

    internal bool normalMode;
    internal string nConfirmId;
    internal string nConfirmFacts;
    internal string nConfirmFs;
    DateTime nConfirmAt;
    const ulong NormalMax = 261120000000UL;
    string nFlashId;
    internal const double NormalW = 460;
    internal const double NormalH = 640;
    bool nerdMax;
    UIElement nFooter;
    string nMenu;
    Popup nPopup;
    internal CheckRun check;
    int factsCount;
    TextBlock ckPhase, ckBytes, ckWatchText;
    Border ckBar, ckWatch;
    double ckFrac;
    CheckRun ckFracFor;
    MapPanel fmtMap;
    TextBlock fmtAlloc, fmtClock, fmtTotal;
    Button fmtGo;
    List<Profile> profiles;
    string skippedShown;
    const string ExternalText = "This looks like an external hard drive or SSD, not a USB stick or memory card. Make sure it is the drive you mean to erase.";
    TextBlock jvPct, jvElapsed, jvRemain, jvDoneAt, jvStep, jvNote, jvWatchText;
    Border jvBar, jvWatch;
    StackPanel jvSteps;
    Button jvCancel, jvBattery;
    string jvMode;
    internal bool stayInFormat;
    internal bool starting;
    const string FakeSuspectedText = "The test had already found that this stick wraps around: it is fake. Its real size is not known because the test did not finish, so it is remembered as fake with an unknown real size. Don't use it for anything important.";
    TextBlock jvCount, jvCountText;

    /// <summary>
    /// Used by FlashTaskbar to flash the window when a job ends in the background.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FLASHWINFO f);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern int GetWindowLong(IntPtr hwnd, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool GetMonitorInfo(IntPtr hmon, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] MONITORINFO mi);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool ShutdownBlockReasonCreate(IntPtr h, string reason);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool ShutdownBlockReasonDestroy(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern int GetDoubleClickTime();

    internal bool CreditsShown => credits != null;
    internal void ShowCredits() {
        // Removes any earlier credits at once and unhooks their frame handler, so two rolls never
        // drive the screen together.
        HideCredits(0);
        // Credits width follows the window minus 24 px, kept between 300 and 560: a width of 460
        // gives 436, 1000 gives 560, 200 gives 300.
        double cw = Math.Min(560, Math.Max(300, ActualWidth - 24));
        // Body is 40 px narrower than the viewport and is placed 20 px from its left edge, leaving
        // 20 px on each side.
        var body = new StackPanel { Width = cw - 40 };
        body.Children.Add(new ContentControl { Content = Brand.Symbol(64, Brand.Base, false),
            HorizontalAlignment = HorizontalAlignment.Center, Focusable = false });
        var word = Brand.Wordmark(46);
        word.HorizontalAlignment = HorizontalAlignment.Center;
        word.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(word);
        body.Children.Add(CenteredText("version " + Version, 12.5, Brand.Dim, 6, Ui.Mono));
        body.Children.Add(CenteredText("A HARBORLIGHT STUDIO RELEASE", 12, Brand.Dim, 56, null, FontWeights.SemiBold, 1));
        body.Children.Add(CenteredText("Made at night by", 13.5, Brand.Dim, 70));
        body.Children.Add(CenteredText("Erik Lindqvist", 26, Brand.Text, 6, Brand.Display));
        body.Children.Add(CenteredText("FOR MARTIN HOLM", 12.5, Brand.Mint, 90, null, FontWeights.SemiBold, 1));
        var letter = CenteredText(Letter, 17.5, Brand.Text, 26);
        letter.LineHeight = 29;
        body.Children.Add(letter);
        var crown = About.Crown(22, Brand.Mint);
        crown.HorizontalAlignment = HorizontalAlignment.Center;
        crown.Margin = new Thickness(0, 90, 0, 0);
        body.Children.Add(crown);
        body.Children.Add(CenteredText("APPROVED BY OSKAR", 12.5, Brand.Mint, 12, null, FontWeights.SemiBold, 1));
        var praise = CenteredText("Thank you, Oskar,\nfor crowning it:\nyou tested it, worked out how it is used,\nand did what it is for.", 17.5, Brand.Text, 20);
        praise.LineHeight = 29;
        body.Children.Add(praise);
        var end = new StackPanel { Margin = new Thickness(0, 110, 0, 0) };
        var link = CenteredText("harborlight.example", 22, Brand.Mint, 0, Brand.Display);
        link.Cursor = Cursors.Hand;
        link.TextDecorations = TextDecorations.Underline;
        // Marking the click handled keeps it from reaching the pad, which would close the credits;
        // a failure to start the browser is ignored.
        link.MouseLeftButtonDown += (s, e) => { e.Handled = true;
            try { Process.Start("https://harborlight.example"); } catch (Exception) { } };
        end.Children.Add(link);
        end.Children.Add(CenteredText("© " + DateTime.Now.Year + " Harborlight Studio · Made in Sweden", 12,
            Brand.Dim, 14));
        body.Children.Add(end);
        var move = new TranslateTransform();
        body.RenderTransform = move;
        // A Canvas does not constrain its child, so the body keeps its full height and only the
        // part inside the clipped viewport is visible.
        var viewport = new Canvas { ClipToBounds = true, Width = cw };
        viewport.Children.Add(body);
        Canvas.SetLeft(body, 20);
        // Opacity mask fades the top and bottom 16 % of the viewport to transparent so text slides
        // in and out softly.
        var soft = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        soft.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        soft.GradientStops.Add(new GradientStop(Colors.Black, 0.16));
        soft.GradientStops.Add(new GradientStop(Colors.Black, 0.84));
        soft.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        var fadeEnds = new Border { Background = Brushes.Transparent, OpacityMask = soft, Child = viewport };
        var hint = Ui.T("Click or press a key to close", 11.5, Brand.Dim);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.VerticalAlignment = VerticalAlignment.Bottom;
        hint.Margin = new Thickness(0, 0, 0, 18);
        hint.Opacity = 0.7;
        var stack = new Grid();
        stack.Children.Add(fadeEnds);
        stack.Children.Add(hint);
        var pad = new Border { Background = Brand.Base, Child = stack, Opacity = 0 };
        Grid.SetRowSpan(pad, 2);
        // Z-index 1001 keeps the credits above the result splash at 1000.
        Panel.SetZIndex(pad, 1001);
        pad.MouseLeftButtonDown += (s, e) => { e.Handled = true; HideCredits(0.5); };
        root.Children.Add(pad);
        credits = pad;
        // A non-negative creditsAt pins the scroll at that fraction of the way from start to
        // finish, recomputed on every layout pass so it follows resizes. Example: pad 600 px, body
        // 2000 px, end block 100 px gives start 552 and finish -1650; 0.5 puts the body at -549.
        if (creditsAt >= 0) {
            pad.Opacity = 1;
            viewport.LayoutUpdated += (s, e) => {
                double vh = pad.ActualHeight;
                if (vh <= 0 || body.ActualHeight <= 0) return;
                double start = vh * 0.92;
                // At finish the middle of the end block, the body's last child, sits at the
                // vertical center of the pad.
                double finish = vh / 2 - (body.ActualHeight - end.ActualHeight / 2);
                move.Y = start + (finish - start) * creditsAt;
            };
        } else {
        pad.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)));
        // y stays NaN until the first frame with a laid-out body; nudge collects mouse-wheel
        // movement between frames.
        double y = double.NaN; double last = 0; double nudge = 0;
        var clock = Stopwatch.StartNew();
        EventHandler step = null;
        step = (s, e) => {
            double vh = Math.Max(1, pad.ActualHeight);
            if (body.ActualHeight <= 0) return;
            double now = clock.Elapsed.TotalSeconds;
            // Capping the step at 50 ms stops a jump after a stalled frame or a pause while
            // minimized.
            double dt = Math.Min(0.050, now - last);
            last = now;
            if (double.IsNaN(y)) y = vh * 0.92;
            double finish = vh / 2 - (body.ActualHeight - end.ActualHeight / 2);
            // Position is clamped between finish and the start at 92 % of the pad height. A wheel
            // notch of 120 adds 72 px, moving the text back toward the start; a negative delta
            // moves it ahead.
            y = Math.Min(vh * 0.92, Math.Max(finish, y - CreditsSpeed * dt + nudge));
            nudge = 0;
            move.Y = y;
            // At the end the handler unsubscribes itself, but only if it is still the current
            // roll; a later wheel move subscribes it again via RollCredits.
            if (y <= finish + 0.01 && creditsFrame == step) {
                CompositionTarget.Rendering -= step; creditsRolling = false;
            }
        };
        creditsFrame = step;
        pad.MouseWheel += (s, e) => { e.Handled = true; nudge += e.Delta * 0.6; RollCredits(true); };
        // RollCredits will not subscribe while the window is minimized, so a roll opened then
        // starts paused.
        RollCredits(true);
        }
    }
    /// <summary>
    /// Tracks whether creditsFrame is currently subscribed to CompositionTarget.Rendering.
    /// </summary>
    bool creditsRolling;
    /// <summary>
    /// Keeps creditsRolling in step with the real subscription to CompositionTarget.Rendering. The
    /// guard in the frame handler ensures the same handler is never added twice or removed when it was never
    /// added.
    /// </summary>
    void RollCredits(bool on) {
        var f = creditsFrame;
        // With no handler nothing can be subscribed, so the flag is simply reset.
        if (f == null) { creditsRolling = false; return; }
        // A minimized window always counts as off, so rolling pauses even when asked to run.
        on = on && WindowState != WindowState.Minimized;
        if (on == creditsRolling) return;
        creditsRolling = on;
        if (on) CompositionTarget.Rendering += f;
        else CompositionTarget.Rendering -= f;
    }
    internal void HideCredits(double seconds) {
        var c = credits;
        if (c == null) return;
        // Clearing the field first makes CreditsShown false at once and makes repeated calls
        // return early.
        credits = null;
        if (creditsFrame != null) {
            // The handler and its subscribed state are captured before the fields are cleared, so
            // the delayed unsubscribe touches only this roll and not one started during the fade.
            var f = creditsFrame; bool was = creditsRolling;
            creditsFrame = null; creditsRolling = false;
            EventHandler stop = (s, e) => { if (was) CompositionTarget.Rendering -= f; };
            if (seconds <= 0) stop(null, null);
            else { var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                   t.Tick += (s, e) => { t.Stop(); stop(null, null); }; t.Start(); }
        }
        // The fading pad stops taking clicks, so input reaches the view underneath.
        c.IsHitTestVisible = false;
        if (seconds <= 0) { root.Children.Remove(c); return; }
        // Fading starts from the current opacity, so a pad still fading in fades out from wherever
        // it is.
        var fade = new DoubleAnimation(c.Opacity, 0, TimeSpan.FromSeconds(seconds)) {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        fade.Completed += (s, e) => root.Children.Remove(c);
        c.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    internal StickRecord DemoRecord(Disk d) {
        return null;
    }

    /// <summary>
    /// A target id of "none" loads the preset without a selected disk.
    /// </summary>
    internal void fmtLoad(string name) { LoadPreset(name, fmt.TargetId == "none" ? null : Selected); }
    /// <summary>
    /// Builds a fixed three-partition sample layout on the current profile. The usable total is
    /// summed before partitions are added, and both Layout.Add calls must return a non-negative
    /// result or the profile is left as it is.
    /// </summary>
    internal void fmtWebShot() {
        var p = fmt.Prof;
        if (p == null || p.Parts.Count == 0) return;
        long usable = p.Parts.Sum(x => x.Size) + Math.Max(0, p.Tail);
        if (Layout.Add(p, 0) < 0 || Layout.Add(p, 1) < 0) return;
        ChooseFs(p, 0, "FAT32", 512); ChooseFs(p, 1, "exFAT", 512); ChooseFs(p, 2, "ext4", 512);
        p.Parts[0].Name = "TOOLS"; p.Parts[1].Name = "DATA"; p.Parts[2].Name = "LINUX";
        p.Parts[0].Size = 1_000_000_000; p.Parts[2].Size = 8_000_000_000;
        // The middle partition takes what is left: a usable total of 64,000,000,000 bytes gives
        // 55,000,000,000; Tail 0 leaves nothing unallocated.
        p.Parts[1].Size = usable - 9_000_000_000;
        p.Tail = 0;
        fmt.Sel = 1;
        fmt.Modified = true;
    }
    internal void fmtScheme(string s) { SetScheme(s); }
    /// <summary>
    /// Identity rows of the disk come first, followed by any content alerts for it.
    /// </summary>
    internal UIElement ConfirmWho(Disk d) {
        var col = Ui.Col(8, Identity(d));
        foreach (var a in ContentAlerts(d, StickName(d))) col.Children.Add(a);
        return col;
    }
    internal void SelfConfirm() { fmt.Confirm = Token(Selected); }
    internal void SelfRealSize() { FormatToRealSize(job); }
    /// <summary>
    /// Only flashes when the window is not active; flags 15 combine flashing the caption and
    /// taskbar button until the window comes to the foreground, and any failure is ignored.
    /// </summary>
    void FlashTaskbar() {
        if (IsActive) return;
        try { var f = new FLASHWINFO { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(FLASHWINFO)),
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle, dwFlags = 15 };
            FlashWindowEx(ref f); } catch (Exception) { }
    }
    FrameworkElement SoundSwitch() {
        // Turning sound on plays the success chime at once as a preview, then the view is rendered
        // again.
        var sw = Ui.Switch(Settings.Sound, () => { Settings.Sound = !Settings.Sound;
            if (Settings.Sound) Chime.Play(true); Render(); }, false, "Remembered on this PC");
        return Ui.Row(8, Ui.VA(sw, VerticalAlignment.Center), Ui.T("Play a sound when done", 13, Ui.Text2));
    }
    /// <summary>
    /// Level 1 is success, 2 stopped, 3 failure or problems. Error wins over fake capacity, then
    /// stopped, then the check or format result; a job cancelled before it started gives no
    /// feedback.
    /// </summary>
    void JobFinished(Job j) {
        if (j.CancelledBeforeStart) return;
        string what = j.Plan.CheckOnly ? j.Plan.CheckName : "Format";
        string title, sub; int level;
        if (j.Error != null) { title = j.Plan.CheckOnly ? "Check failed" : "Format failed";
            // Long errors are cut to 140 characters plus an ellipsis, so a 200-character error
            // shows its first 140.
            sub = j.Error.Length > 140 ? j.Error.Substring(0, 140) + "…" : j.Error; level = 3; }
        else if (j.FakeDetected) {
            title = "Fake capacity found";
            sub = "Only " + Sizes.Short(j.RealCapacity) + " of " + Sizes.Exact(jobDisk.Size) + " works"; level = 3; }
        else if (j.StoppedText != null) { title = what + " stopped"; sub = j.StoppedText; level = 2; }
        else if (j.Plan.CheckOnly) {
            // && binds tighter than ||: problems are an unreliable probe, or bad sectors found
            // while capacity was tested.
            bool issues = j.Probe != null && j.Probe.Unreliable ||
                (j.CapacityTested && j.BadSectors > 0);
            title = issues ? "Check finished: problems found" : "Check finished";
            sub = j.Plan.CheckName + ": " + j.CheckOutcome;
            level = issues ? 3 : 1;
        } else { title = "Format finished"; char dv = j.After?.Letter ?? '\0';
            sub = ((dv != '\0' ? dv + ": is ready" : StickName(jobDisk) + " is ready") + " · "
                + j.ProfileName + " · took " + Ui.Dur(j.Elapsed)); level = 1; }
        if (Settings.Sound) Chime.Play(level == 1);
        FlashTaskbar();
        ShowOverlay(title, sub, level);
    }
    void CheckFinished(CheckRun c) {
        // Checks with an Elapsed under 15 end without a sound or flash, and a check never opens
        // the splash.
        if (c.Elapsed < 15) return;
        if (Settings.Sound) Chime.Play(c.Level < 3);
        FlashTaskbar();
    }

    void ShowOverlay(string title, string sub, int level) {
        HideOverlay(0);
        // Level 2 gives the warning color, 1 green and any other value the danger color; the fill
        // is read as a SolidColorBrush to build the ring.
        var fill = level == 2 ? Ui.Warn : level == 1 ? Ui.Green : Ui.Danger;
        var h = ((SolidColorBrush)fill).Color;
        // The outer ring uses the same hue at alpha 40 of 255, so it shows as a faint halo.
        var ring = new SolidColorBrush(Color.FromArgb(40, h.R, h.G, h.B));
        var outc = new Grid { Width = 140, Height = 140 };
        outc.Children.Add(new Ellipse { Fill = ring });
        outc.Children.Add(new Ellipse { Width = 100, Height = 100, Fill = fill });
        outc.Children.Add(Ui.HA(Ui.T(level == 1 ? "✓" : "!", 54, Ui.OnPart, FontWeights.Bold), HorizontalAlignment.Center));
        // Scaling about (70, 70), the center of the 140 px badge, makes it grow from its middle.
        var sc = new ScaleTransform(0.6, 0.6, 70, 70);
        outc.RenderTransform = sc;
        var head = Ui.HA(Ui.T(title, 36, Ui.Text, FontWeights.SemiBold), HorizontalAlignment.Center);
        var note = Ui.HA(Ui.Wrap(sub, 16, Ui.Text2), HorizontalAlignment.Center);
        // The note is at most 640 px wide.
        note.TextAlignment = TextAlignment.Center; note.MaxWidth = 640;
        var col = Ui.Col(0, Ui.HA(outc, HorizontalAlignment.Center), Ui.M(head, 0, 24, 0, 0), Ui.M(note, 0, 10, 0, 0),
            Ui.M(Ui.HA(Ui.T("Click or press a key to see the result", 12, Ui.LabelFg), HorizontalAlignment.Center), 0, 28, 0, 0));
        col.VerticalAlignment = VerticalAlignment.Center;
        var pad = new Border { Background = Ui.Bg, Child = col, Opacity = 0 };
        Grid.SetRowSpan(pad, 2);
        // Z-index 1000 keeps the splash under the credits at 1001 and above the rest of the
        // window.
        Panel.SetZIndex(pad, 1000);
        pad.MouseLeftButtonDown += (s, e) => { e.Handled = true; HideOverlay(0.25); };
        root.Children.Add(pad);
        overlay = pad;
        pad.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        // BackEase overshoots slightly past full size before settling, so the badge pops in.
        var pop = new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(450)) {
            EasingFunction = new BackEase { Amplitude = 0.45, EasingMode = EasingMode.EaseOut }
        };
        sc.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        sc.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        // The overlay closes by itself after 2.4 s on success and 3.4 s otherwise. The overlay == pad
        // check stops a late timer from closing a newer overlay.
        var close = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(level == 1 ? 2400 : 3400) };
        close.Tick += (s, e) => { close.Stop(); if (overlay == pad) HideOverlay(0.8); };
        close.Start();
    }
    internal bool OverlayShown => overlay != null;
    internal void HideOverlay(double seconds) {
        var o = overlay;
        if (o == null) return;
        // Clearing the field first makes OverlayShown false at once and lets a later ShowOverlay
        // start cleanly.
        overlay = null;
        o.IsHitTestVisible = false;
        if (seconds <= 0) { root.Children.Remove(o); return; }
        // Fading from the current opacity lets a splash that is still fading in close without a
        // jump.
        var fade = new DoubleAnimation(o.Opacity, 0, TimeSpan.FromSeconds(seconds)) {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        fade.Completed += (s, e) => root.Children.Remove(o);
        o.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}

}
