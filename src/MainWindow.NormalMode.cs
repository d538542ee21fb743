namespace Galnevan;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Threading.Tasks;

public partial class MainWindow : Window
{
    // ---------------- Shared bits ----------------
    /// <summary>Eject the stick so Windows lets it go safely.
    /// This does not change a thing on the stick.</summary>
    internal async void Eject(Disk d)
    {
        // Demo mode never touches a real device; a null disk has nothing to eject.
        if (demo || d == null) return;
        string why;
        if (!CanEject(d, out why))
        {
            if (why != null) { Notice(why + ".", true); RenderSoon(); }
            return;
        }
        // The id is copied out so the background task does not read the Disk object while the UI
        // may reload it.
        var pnp = d.PnpId;
        string failure;
        // The native eject runs off the UI thread; a null result means success, any text is the
        // reason it failed.
        try { failure = await Task.Run(() => Native.Eject(pnp)); }
        catch (Exception ex) { failure = ex.Message; }
        if (failure == null)
            Notice((d.Letter != '\0' ? d.Letter + ": " : "") + d.Name + " can be removed now.", false);
        else
            Notice("Could not eject " + d.Name + ": " + failure +
                " Close any windows or programs using it and try again.", true);
        // The drive list is reloaded either way, since an ejected stick leaves it and a failed one
        // may have changed state.
        Load();
    }
    /// <summary>A text summary of what is known about a drive, for support.</summary>
    internal string Report(Disk d)
    {
        var b = new StringBuilder();
        b.AppendLine("DriveSweep report · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        b.AppendLine(d.Name + " · " + Sizes.Stick(d.Size) + " · Explorer shows " + Sizes.Explorer(d.Size));
        b.AppendLine("Disk " + d.Number + " · " + d.Interface
            + (d.Vid != "" ? " · VID " + d.Vid + " / PID " + d.Pid : "")
            + (d.Serial != "" ? " · SN " + d.Serial : "")
            + (d.MediaFingerprint != "" ? " · media " + d.MediaFingerprint : ""));
        b.AppendLine("Partition table: " + d.StyleName
            + " · write-protect " + (d.ReadOnly ? "on" : "off")
            + " · sectors " + d.LogicalSector + " B log / " + d.PhysicalSector + " B phys");
        if (d.Protected != null) b.AppendLine("Protected: " + d.Protected);
        if (d.Note != null) b.AppendLine("Note: " + d.Note);
        // A sniff of all zeros adds nothing to the report and is left out.
        if (d.Sniffed != null && d.Sniffed != Sniff.Zeros) b.AppendLine("Raw sectors: " + d.Sniffed);
        int i = 0;
        foreach (var pp in d.Parts)
            b.AppendLine("  " + (++i) + ". " + (pp.Letter != '\0' ? pp.Letter + ": " : "")
                + (pp.Label != "" ? pp.Label + " · " : "") + pp.Kind + " · " + Sizes.Short((long)pp.Size)
                + " · offset " + (pp.Offset / Sizes.MiB) + " MiB · type " + pp.TypeText
                + (pp.Content != null ? " · " + (pp.Content.Complete ? "" : "at least ")
                    + Sizes.Count(pp.Content.Files) + " files"
                    + (pp.Content.Recycled > 0 ? " + " + Sizes.Count(pp.Content.Recycled) + " deleted" : "") : "")
                + (pp.Note != null ? " · " + pp.Note : ""));
        b.AppendLine("Contents: " + ContentsLine(d));
        // Demo mode has no history, so the capacity line is built without a verdict.
        b.AppendLine("Real capacity: " + CapacityWords(
            demo ? null : History.VerdictFor(d), d));
        return b.ToString();
    }

    /// <summary>Let the window close even though a job is running.</summary>
    internal void ApproveExit() { exitApproved = true; }

    private void OnWindowClosing(CancelEventArgs e)
    {
        if (exitApproved) return;
        // sessionEnding is set only once OnSessionEnding found nothing to protect, so the window
        // is let go without any dialog.
        if (sessionEnding)
        {
            // Windows is already signing out or shutting down: a running check
            // is asked to stop and the window is let go.
            if (check != null && !check.IsFinished) check.CancelRequested = true;
            exitApproved = true;
            return;
        }
        if (job != null && !job.IsFinished)
        {
            // An abandoned job no longer guards the stick, so nothing is left to wait for.
            if (job.Abandoned) { exitApproved = true; return; }   // already given up on this run
            e.Cancel = true;
            // Counting up the files before the erase is not erasing yet, so it
            // can always be stopped.
            if (job.Counting) { job.CancelRequested = true; closeWhenStopped = DateTime.Now; return; }
            // Sixty seconds without progress is the point where a close no longer waits for the
            // job: it offers to abandon it instead, and only on confirmation is Close posted again
            // with exitApproved already set.
            if (Stale(job) >= 60)
            {
                // The job has been silent for a full minute: leaving now means
                // abandoning that format, not stopping it.
                if (Dialogs.Confirm(this, "Windows has stopped answering",
                    "The " + (job.Plan.CheckOnly ? "check" : "format") + " has not moved on for " + Ui.Dur(Stale(job)) +
                    ". You can give up and close DriveSweep: nothing more is written to the stick, and it is probably unusable until it is formatted again. Unplug it before you use it.",
                    "Give up and close"))
                { job.Abandon(); exitApproved = true; Dispatcher.BeginInvoke(Close); }
                return;
            }
            if (job.Plan.CheckOnly)
                Dialogs.Message(this, "A check is still running", "Keep this window open until it is done, and don't remove the stick. Use Stop… if you need to stop: the stick is then left with no partition table.");
            else
                Dialogs.Message(this, "Formatting is still running", "Keep this window open until it is done, and don't remove the stick. Stopping now could leave it unusable. Use Cancel… if you need to stop.");
            return;
        }
        if (check != null && !check.IsFinished)
        {
            if (check.Abandoned) { exitApproved = true; return; }
            e.Cancel = true;
            // closeWhenStopped is set once a stop was asked for, so a repeated close neither asks
            // again nor posts a second notice.
            if (closeWhenStopped != null) return;          // already asked; keep waiting
            if (!Dialogs.Confirm(this, "Stop the " + CheckRun.Name(check.Kind).ToLowerInvariant() + "?",
                "The check only reads (the speed test's temporary file is removed when it stops), so stopping is safe. DriveSweep closes when it has stopped.",
                "Stop and close")) return;
            check.CancelRequested = true;
            closeWhenStopped = DateTime.Now;
            Notice("Stopping the " + CheckRun.Name(check.Kind).ToLowerInvariant() + "… DriveSweep closes when it has stopped.", false);
            RenderSoon();
            return;
        }
    }
    internal void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // A running job or check must not be killed by Windows: it would be
        // cut off mid-write. The shutdown-block reason plus a cancel asks
        // sign-out and shutdown to wait; anything else lets Windows proceed.
        try
        {
            // Refreshed first so the reason Windows shows matches the job that is running right
            // now.
            UpdateShutdownBlock();
            // Only a live job or check blocks the session; a finished or abandoned one lets
            // Windows go on.
            if ((job != null && !job.IsFinished && !job.Abandoned)
                || (check != null && !check.IsFinished && !check.Abandoned))
            {
                e.Cancel = true;
                Notice("Windows wants to " + (e.ReasonSessionEnding == ReasonSessionEnding.Logoff ? "sign out" : "shut down") + ". DriveSweep asked it to wait: " + (blockReason ?? "a job is running") + ".", true);
                RenderSoon();
            }
            else { sessionEnding = true; exitApproved = true; }   // nothing to protect: let Windows proceed
        }
        catch (Exception x) { App.Log(x); }   // never throw back into Windows' shutdown machinery
    }
    private void UpdateShutdownBlock()
    {
        if (demo) return;
        string r = null;
        if (job != null && !job.IsFinished && !job.Abandoned)
            r = (job.Plan.CheckOnly ? job.Plan.CheckName + " on " : "Formatting ") + StickName(jobDisk) + " - do not shut down";
        else if (check != null && !check.IsFinished && !check.Abandoned)
            r = CheckRun.Name(check.Kind) + " on " + StickName(check.Target) + " - do not shut down";
        // The block is created or destroyed only when the reason text changes, so repeated calls
        // cost nothing.
        if (r == blockReason) return;
        try {
            IntPtr h = new WindowInteropHelper(this).Handle;
            // No handle yet means no native window to attach the reason to.
            if (h == IntPtr.Zero) return;   // the native window isn't there yet: leave blockReason unset so a later call retries
            if (r == null) ShutdownBlockReasonDestroy(h); else ShutdownBlockReasonCreate(h, r);
            // Recorded only after the native call ran, so a failed or skipped attempt is tried
            // again next time.
            blockReason = r;
        } catch (Exception) { }
    }

    static Brush FsBrush(string fs)
    {
        string c;
        return Ui.B(FsColors.TryGetValue(fs, out c) ? c : "#9A9CA3");
    }
    static string NormalLabel(string fs) { return FsKinds.Get(fs).Label(fs); }
    internal void Flash(string id, string text)
    {
        nFlashId = id; nFlashText = text; nFlashAt = DateTime.Now;
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.1) };
        // Only the newest flash clears itself: a later Flash call changes nFlashId or nFlashAt,
        // and this timer then leaves it alone. The 3.1 s interval gives the 3 s test room for
        // timer jitter.
        t.Tick += (s, e) => { t.Stop(); if (nFlashId == id && (DateTime.Now - nFlashAt).TotalSeconds >= 3) { nFlashId = null; RenderSoon(); } };
        t.Start();
    }
    /// <summary>
    /// A stick with no recorded choice formats whole.
    /// </summary>
    private string SizeMode(Disk d) { string m; return nSizeMode.TryGetValue(d.Id, out m) ? m : "whole"; }
    /// <summary>Why Normal Mode must not touch this drive (null = it may):
    /// protected, offline, looking like an external disk, or larger than
    /// 261.12 GB. Nerd Mode is what formats past that line.</summary>
    private static string NormalBlock(Disk d)
    {
        if (d.Protected != null) return d.Protected;
        if (d.Offline) return "offline";
        // An external-looking disk or anything above NormalMax goes to Nerd Mode even when it is
        // otherwise fine.
        if (d.LooksExternal || d.Size > NormalMax)
            return "a disk, not a stick: use Nerd Mode";
        return null;
    }
    /// <summary>
    /// The whole usable size is always figured for an MBR layout, the only scheme Normal Mode
    /// writes.
    /// </summary>
    private static long Whole(Disk d) { return Layout.Usable(d.Size, "MBR", d.LogicalSector); }
    private string SizeLine(Disk d, string fs)
    {
        var size = PlannedSize(d, fs);
        var whole = Whole(d);
        // Within 1 MiB of the whole stick counts as the whole stick, because PlannedSize rounds
        // down to whole MiB.
        return (size >= whole - Sizes.MiB
            ? "Whole stick · " + Sizes.Short(whole)
            : Sizes.Short(size) + " of " + Sizes.Short(whole)) + " · MBR";
    }
    /// <summary>A button that keeps no focus ring.</summary>
    static Button NoRing(Button b)
    {
        b.FocusVisualStyle = null;
        return b;
    }
    /// <summary>The size the user asked for, in bytes: 0 = whole stick; -1 =
    /// invalid (never guessed, never 1: a mistake must not format a sliver).</summary>
    private long WantedSize(Disk d)
    {
        var m = SizeMode(d);
        if (m == "whole") return 0;
        // The fixed 32 choice is decimal: 32,000,000,000 bytes, about 29.8 GiB.
        if (m == "32") return 32000000000L;   // 32,000,000,000 bytes
        string s;
        var txt = nSize.TryGetValue(d.Id, out s) ? (s ?? "").Trim() : "";
        // An empty box is invalid rather than "whole", so nothing is formatted from a forgotten
        // field.
        if (txt == "") return -1;
        double g;
        // Comma or dot both mean the decimal point, on any machine; zero and
        // negative numbers are invalid.
        if (double.TryParse(txt.Replace(',', '.'), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out g))
            return g <= 0 ? -1 : (long)(g * Sizes.GB);   // decimal gigabytes, like Explorer
        // Text that is not a plain number, such as one with a unit, falls to Sizes.Parse; zero or
        // a failed parse is still invalid.
        var parsed = Sizes.Parse(txt);
        return parsed != null && parsed.Value > 0 ? parsed.Value : -1;
    }
    /// <summary>What will actually be formatted: the wanted size, clipped to the
    /// stick and to the file system's limit, in whole MiB.</summary>
    internal long PlannedSize(Disk d, string fs)
    {
        var whole = Whole(d);
        var wanted = WantedSize(d);
        // Asking for more than the stick holds gives the whole stick; 0 (whole) does too.
        var s = wanted > 0 ? Math.Min(wanted, whole) : whole;
        // "FAT" is capped at what FAT16 holds at this sector size, FAT32 at
        // its own largest volume.
        if (fs == "FAT") s = Math.Min(s, FatFs.Fat16Limit((int)d.LogicalSector, 32768));
        if (fs == "FAT32") s = Math.Min(s, Layout.Fat32Max(d.LogicalSector));
        // Rounded down to whole MiB: 8,000,000,000 bytes becomes 7,999,586,304 (7629 MiB). Never
        // negative.
        return Math.Max(0, (s / Sizes.MiB) * Sizes.MiB);
    }
    internal static Profile NormalProfile(Disk d, string fs, long size)
    {
        var whole = Whole(d);
        var p = new Profile { Name = fs, Scheme = "MBR", Erase = "Quick", Verify = "None" };
        var ps = new PartSpec { Id = p.NextId++, Name = NormalLabel(fs), Fs = fs };
        // A near-whole size fills the stick; otherwise the rest is kept as a filling tail after
        // the partition.
        if (size >= whole - Sizes.MiB) { ps.Size = whole; ps.Fill = true; }
        else { ps.Size = size; p.Tail = whole - size; p.TailFill = true; }
        // DesignTotal is taken after the part is added so it matches the final layout.
        p.Parts.Add(ps); p.DesignTotal = p.Total;
        return p;
    }
    /// <summary>Why the current Normal Mode choice can't be formatted (null = it can).</summary>
    private string NormalProblem(Disk d, string fs)
    {
        if (d == null) return "no stick";
        // An invalid size is caught here before any file system check, so the user sees what to
        // type.
        if (WantedSize(d) < 0) return "Enter a size, for example 8 or 0.5";
        return FsKinds.Problem(fs, PlannedSize(d, fs), (int)d.LogicalSector, 0);
    }
    /// <summary>The Normal/Nerd switch in the title bar.</summary>
    private void RenderModeSwitch()
    {
        // A pill in the title bar: lit while its mode is on, and clickable
        // inside the window chrome.
        FrameworkElement Seg(string text, bool on, Action pick, string tip)
        {
            var btn = Ui.Flat(new Border
            {
                Background = on ? Ui.AccentTint : Brushes.Transparent, CornerRadius = new CornerRadius(5), Padding = new Thickness(12, 3, 12, 4),
                Child = Ui.T(text, 12, on ? Ui.OnTint : Ui.Muted, on ? FontWeights.SemiBold : FontWeights.Normal, false)
            }, pick, tip);
            // Without this the title-bar chrome swallows the click.
            WindowChrome.SetIsHitTestVisibleInChrome(btn, true);
            return btn;
        }
        // An exclusive pair of pills (one is always lit): two chrome buttons
        // you could press "to switch" were a checkbox wearing a disguise.
        var a = Ui.Row(2d, Seg("Normal", normalMode, () => SetMode(false), "Simple: choose the stick and the format, done"),
            Seg("Nerd", !normalMode, () => SetMode(true), "Everything: partitions, profiles, health, speed, real size checks and more file systems"));
        modeBox.Child = new Border
        {
            BorderBrush = Ui.A("#FFFFFF", 0.1), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(2),
            Child = a
        };
        PlaceModeSwitch();
    }
    /// <summary>Sit straight after the wordmark: a second caption may grow past
    /// the old fixed offset, and then the pills drew over it.</summary>
    private void PlaceModeSwitch()
    {
        double after = titleLeft != null && titleLeft.ActualWidth > 0 ? titleLeft.ActualWidth : 230d;
        // Nerd Mode keeps the pills at least 256 px in, even when the wordmark is narrower.
        modeBox.Margin = new Thickness(normalMode ? after + 18 : Math.Max(after + 18, 256), 0, 0, 0);
    }
    /// <summary>Switch between Normal and Nerd Mode, keeping each mode's own
    /// window size.</summary>
    internal void SetMode(bool nerd)
    {
        if (normalMode == !nerd) return;
        // Taken before normalMode flips, so the size lands on the mode being left.
        RememberWindow();                               // the size each mode comes back to
        normalMode = !nerd;
        Settings.Nerd = nerd;   // chosen once, remembered: the next start skips Normal Mode
        nConfirmId = null;
        nMenu = null;
        // History is a Normal Mode workspace; Nerd Mode falls back to Inspect.
        if (!normalMode && workspace == "History") workspace = "Inspect";
        FitWindowToMode(false);
        Render();
    }
    /// <summary>Remember the size for the mode being left. Only real sizes:
    /// minimized has no bounds and maximized belongs to the next mode.</summary>
    private void RememberWindow()
    {
        if (WindowState == WindowState.Minimized) return;
        bool max = WindowState == WindowState.Maximized;
        if (normalMode) { if (!max) { normW = Width; normH = Height; } }
        else { nerdMax = max; if (!max) { nerdW = Width; nerdH = Height; } }   // maximized is remembered separately, not as a size
    }
    /// <summary>The smallest size each mode will be made: a screen that can't
    /// hold the mode's own size gives the window over instead.</summary>
    private void ApplyMinSize()
    {
        var wa = SystemParameters.WorkArea;
        // Nerd Mode wants 1000 px wide but never more than the screen, and never less than 400.
        MinWidth = normalMode ? Math.Min(400, wa.Width) : Math.Min(1000, Math.Max(400, wa.Width));
        MinHeight = normalMode ? Math.Min(480, wa.Height) : Math.Min(NormalH, Math.Max(300, wa.Height));
    }
    /// <summary>Give the window the size the current mode is worth.
    /// Normal Mode: its remembered size. Nerd Mode: roomy, and maximized when
    /// it was left maximized or the screen cannot hold it comfortably.</summary>
    private void FitWindowToMode(bool first)
    {
        var wa = SystemParameters.WorkArea;      // the screen minus the taskbar, in device-independent px
        double cx = double.NaN, cy = double.NaN;
        // The centre is kept so the resized window stays where it was; the first fit has no
        // position yet.
        if (!first && !double.IsNaN(Left) && !double.IsNaN(Top))
        {
            cx = Left + Width / 2;
            cy = Top + Height / 2;
        }
        // Leaving maximized first lets the Width and Height below take effect.
        if (normalMode && WindowState == WindowState.Maximized)
            WindowState = WindowState.Normal;       // Normal Mode is never maximized
        ApplyMinSize();
        if (normalMode)
        {
            // The remembered size comes back, clipped to fit the current
            // screen (a laptop moved between screens).
            Width = Math.Min(double.IsNaN(normW) ? NormalW : normW, wa.Width);
            Height = Math.Min(double.IsNaN(normH) ? NormalH : normH, wa.Height);
            // No maximise button in Normal Mode.
            ResizeMode = ResizeMode.CanMinimize;
        }
        else
        {
            Width = Math.Min(double.IsNaN(nerdW) ? 1320 : nerdW, wa.Width);
            Height = Math.Min(double.IsNaN(nerdH) ? 900 : nerdH, wa.Height);
            ResizeMode = ResizeMode.CanResize;
        }
        if (!double.IsNaN(cx))
        {
            double newLeft = cx - Width / 2, newTop = cy - Height / 2;
            // Clamping happens only when the old centre was on this work area; a window on another
            // screen keeps its position and EnsureOnScreen handles it.
            if (cx >= wa.Left && cx <= wa.Right
                && cy >= wa.Top && cy <= wa.Bottom)
            {
                newLeft = Math.Max(wa.Left, Math.Min(newLeft, wa.Right - Width));
                newTop = Math.Max(wa.Top, Math.Min(newTop, wa.Bottom - Height));
            }
            Left = newLeft;
            Top = newTop;
            EnsureOnScreen();
        }
        // Small screens, under 1200 by 760, get Nerd Mode maximized. Demo mode is never maximized.
        if (!normalMode && !demo && (nerdMax || wa.Width < 1200 || wa.Height < 760))
            WindowState = WindowState.Maximized;
        if (maxGlyph != null) maxGlyph.Visibility = normalMode ? Visibility.Collapsed : Visibility.Visible;
    }
    private static TextBlock Section(string text)
    {
        return Ui.Label(text, Ui.Muted);
    }
    /// <summary>A chevron that says "there is a list behind this button".</summary>
    static FrameworkElement Chevron(Brush fg = null)
    {
        return new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M0,0 L5,5 L10,0"), Stroke = fg ?? Ui.Text2, StrokeThickness = 1.6, Width = 10, Height = 6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true
        };
    }
    // The menu that is open right now, if any: a rebuild has to close the
    // Popup that belongs to the button it removes, because a Popup is not
    // part of the visual tree.
    void CloseMenuForRender()
    {
        var old = nPopup;
        // Cleared before closing so the Closed handler sees nothing to reset.
        nPopup = null;
        if (old != null) old.IsOpen = false;
    }
    /// <summary>One button that pops a list in a native Popup window.
    /// A Popup is its own top-level window: it can go past the edge of the
    /// (possibly small) drive board into the empty window, and it cannot be
    /// cut off by a pane with smaller height, which a plain block round the
    /// button would be.</summary>
    private FrameworkElement MenuButton(UIElement face, string id, Func<Action, UIElement> list, string tip)
    {
        var btn = NoRing(Ui.Flat(face, null, tip));
        var pop = new Popup { PlacementTarget = btn, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, VerticalOffset = 4 };
        // Only the menu still on record is cleared; a newer one that took its place stays.
        pop.Closed += (s, e) => { if (nPopup == pop) nPopup = null; };
        pop.KeyDown += (s, e) => { if (e.Key == Key.Escape) { e.Handled = true; pop.IsOpen = false; } };
        btn.Click += (s, e) =>
        {
            // A second click while any menu is open closes it rather than opening another.
            if (nPopup != null) { pop.IsOpen = false; nPopup = null; nMenu = null; RenderSoon(); return; }
            nMenu = id; nPopup = pop;
            // The "right" menu opens to the left and the "center" one below; any other opens to
            // the right, so lists stay inside the window.
            pop.Placement = id == "right" ? PlacementMode.Left : (id == "center" ? PlacementMode.Bottom : PlacementMode.Right);
            pop.PlacementRectangle = new Rect(0, 0, btn.ActualWidth, btn.ActualHeight);
            pop.Child = new Border
            {
                Background = Ui.Surface, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(6),
                MinWidth = btn.ActualWidth + 2,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 8, Opacity = 0.5, Color = Colors.Black },
                Child = list(delegate { pop.IsOpen = false; nPopup = null; nMenu = null; RenderSoon(); })
            };
            pop.IsOpen = true;
        };
        // A Popup window arrives after the button: when the page underneath is
        // rebuilt (a setting switched, a preview opened) the old one closes
        // with its host, so an open list is put back once it exists again.
        if (nMenu == id)
        {
            RoutedEventHandler once = null;
            // The handler removes itself so later Loaded events, such as after re-parenting, do
            // not reopen the list.
            once = (s, e) => { btn.Loaded -= once; btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            btn.Loaded += once;
        }
        return btn;
    }
    private static FrameworkElement MenuItem(UIElement content, bool on, Action pick, string tip = null)
    {
        var check = Ui.T(on ? "✓" : "", 12, Ui.Accent, FontWeights.Bold);
        check.Width = 18;
        var box = new Border { Padding = new Thickness(8, 7, 10, 7), CornerRadius = new CornerRadius(6), Background = on ? Ui.AccentTintSoft : Brushes.Transparent,
            Child = Ui.Grid("auto,*", Ui.M(Ui.VA(check, VerticalAlignment.Top), 0, 1, 0, 0), content) };
        var row = Ui.Flat(box, pick, tip);
        row.FocusVisualStyle = null;   // no focus ring
        // Rows that are not chosen light up on hover and on keyboard focus.
        row.GotKeyboardFocus += (s, e) => { if (!on) box.Background = Ui.A("#FFFFFF", 0.07); };
        row.LostKeyboardFocus += (s, e) => { if (!on) box.Background = Brushes.Transparent; };
        row.MouseEnter += (s, e) => { if (!on) box.Background = Ui.A("#FFFFFF", 0.07); };
        row.MouseLeave += (s, e) => { if (!on) box.Background = Brushes.Transparent; };
        if (pick == null) row.Opacity = 0.5;   // a row with no action is shown dimmed
        return row;
    }

    // ---------------- Normal Mode (zero choices) ----------------
    private UIElement NormalView()
    {
        var oneClick = Settings.OneClick;
        var dl = new List<Disk>(disks);
        var chosen = Selected;
        // A blocked or missing choice is replaced only when no stick was just removed; then the
        // notice about the removed stick stays visible.
        if (chosen == null || NormalBlock(chosen) != null)
            if (removed == null)   // nothing to hold up: follow the first stick that is there
            {
                var pick = dl.FirstOrDefault(x => NormalBlock(x) == null);
                if (pick != null && pick.Id != selId) { selId = pick.Id; chosen = pick; }
            }
        // The confirm step exists only without one-click, while idle, and for a drive Normal Mode
        // may format.
        var confirming = chosen != null && nConfirmId == chosen.Id && !oneClick && !Busy && NormalBlock(chosen) == null;
        var col = new StackPanel { Margin = new Thickness(20, 16, 20, 18) };
        var toggle = Ui.Switch(oneClick, () => { Settings.OneClick = !Settings.OneClick; nConfirmId = null; Render(); },
            false, "One-click: every file system gets a Format! button that erases and formats at once, without asking. Remembered on this PC.");
        var sel = Ui.Row(8, Ui.VA(Ui.T("One-click", 12.5, oneClick ? Ui.Accent : Ui.Text2, FontWeights.SemiBold), VerticalAlignment.Center), toggle);
        col.Children.Add(Ui.M(Ui.Grid("*,auto", Ui.VA(Section("Drive"), VerticalAlignment.Center), sel), 0, 0, 0, 8));
        if (dl.Count == 0)
        {
            col.Children.Add(Ui.Box(Ui.Col(6, Ui.Semi("Insert a USB stick or memory card", 16, null),
                    Ui.Wrap("DriveSweep shows right away what is on it and what it can become.", 12.5, Ui.Text2)),
                Ui.A("#FFFFFF", 0.03), 8, new Thickness(16, 14, 16, 14), null));
            // With no drive there is no footer to show.
            nFooter = null;
            return col;
        }
        col.Children.Add(DrivePicker(chosen, dl));
        nFooter = null;
        if (chosen == null || NormalBlock(chosen) != null)
        {
            col.Children.Add(Ui.M(Ui.Wrap(removed != null && chosen == null
                    ? StickName(removed) + " was removed. Choose a drive above."
                    : "Choose a drive above. Hard disks, SSDs and drives above 256 GB are formatted in Nerd Mode.", 12.5, Ui.Text2), 0, 12, 0, 0));
            return col;
        }

        // Remember when this stick (and the media in it) was first seen.
        var key = chosen.Id + "|" + chosen.MediaFacts;
        if (key != nSeenKey) { nSeenKey = key; nSeenAt = DateTime.Now; }
        if (!oneClick)
        {
            col.Children.Add(Ui.M(Section("Format as"), 0, 18, 0, 8));
            col.Children.Add(FormatSegments(chosen));
            col.Children.Add(FormatAbout(chosen));
            col.Children.Add(Ui.M(SizeRow(chosen), 0, 16, 0, 0));
            var warn = Warnings(chosen, false); if (warn != null) col.Children.Add(Ui.M(warn, 0, 14, 0, 0));
            nFooter = confirming ? NormalConfirmBar(chosen) : FormatBar(chosen);
        }
        else
        {
            col.Children.Add(Ui.M(SizeRow(chosen), 0, 14, 0, 0));
            var warn = Warnings(chosen, true); if (warn != null) col.Children.Add(Ui.M(warn, 0, 14, 0, 0));
            col.Children.Add(Ui.M(Section("Format at once"), 0, 18, 0, 8));
            foreach (var fs in NormalFs)
                col.Children.Add(Ui.M(OneClickRow(chosen, fs), 0, 0, 0, 8));
            nFooter = null;
        }
        // While confirming, the choices above are frozen so the confirmed plan cannot change
        // underneath.
        if (confirming) { col.IsEnabled = false; col.Opacity = 0.45; }
        return col;
    }
}
