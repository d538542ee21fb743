/*
 * Builds the WPF views for a formatting or check job and for History, and handles the job's Cancel
 * click. StepRow draws one plan step from its state string and, for a running long step, adds a
 * progress panel from the Job's live counters. DoneView, FakeView and FailedView each show a
 * different end of a job, and they reuse StepRow, Circle and ResultBar. Their buttons set
 * workspace, jobDismissed and the fmt fields, then call Load so the window rebuilds. HistoryView
 * and HistoryTitle read History, or Demo when demo is set, and ClearHistory asks before wiping it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Galnevan
{
    public partial class MainWindow
    {
        // One row in the step list.
        private FrameworkElement StepRow(Job j, int i)
        {
            var s = j.Plan.Steps[i];
            bool run = s.State == "running";
            bool pend = s.State == "pending";

            // The badge comes from the state string: a check for done, a cross for failed, a dash
            // for skipped or stopped, and an Arc over a faint ring for running. Pending, or any
            // other state, gets an empty outlined circle.
            FrameworkElement badge;
            if (s.State == "done") badge = Circle(Ui.Accent, "✓", Ui.OnPart);
            else if (s.State == "failed") badge = Circle(Ui.Danger, "✕", Brushes.White);
            else if (s.State == "skipped" || s.State == "stopped") badge = Circle(Ui.A("#FFFFFF", 0.10), "–", Ui.Text2);
            else if (run) badge = new Grid
            {
                Width = 18,
                Height = 18,
                Children = { new Ellipse { Stroke = Ui.AccentA(0.25), StrokeThickness = 2 }, new Arc() },
            };
            else
                badge = new Ellipse
                {
                    Width = 18,
                    Height = 18,
                    Stroke = Ui.A("#FFFFFF", 0.18),
                    StrokeThickness = 1.5,
                };

            // Steps whose tool is DriveSweep get the warning colours, which sets them apart from
            // external tools.
            bool internalStep = s.Tool == "DriveSweep";
            var tool = Ui.Badge(s.Tool, internalStep ? Ui.A("#DA9E3F", 0.20) : Ui.A("#FFFFFF", 0.08), internalStep ? Ui.WarnText : Ui.B("#B9BBC2"));
            tool.MinWidth = 86;

            // A done step shows its rounded seconds below one minute, so 42.6 becomes "43 s", and
            // Ui.Dur from 60 up, plus any note. A running step shows whether the job is paused.
            string note = s.State == "done"
                ? (s.Seconds < 60 ? Math.Round(s.Seconds) + " s" : Ui.Dur(s.Seconds)) + (s.Note != "" ? "  ·  " + s.Note : "")
                : run ? (j.Paused ? "paused" : "running")
                : s.State == "skipped" ? "skipped" + (s.Note != "" ? " · " + s.Note : "")
                : s.State == "stopped" ? "stopped · " + s.Note
                : s.State == "failed" ? "failed"
                : "";

            // The columns hold the badge, the 1-based two-digit index (i = 0 shows "01"), the tool
            // badge, the command filling the rest, and the note.
            var main = Ui.Grid("30,40,100,*,auto", badge,
                Ui.T((i + 1).ToString("00"), 12, Ui.LabelFg, null, true),
                tool,
                Ui.M(Ui.T(s.Command, 13, Ui.Text, null, true), left: 14, right: 12),
                Ui.T(note, 12.5, run ? Ui.Text : Ui.Text2, null, true));
            // Pending steps are dimmed to 45% so the steps still to come read as not started.
            main.Opacity = pend ? 0.45 : 1;

            var inner = new StackPanel();
            inner.Children.Add(new Border { Padding = new Thickness(12, 7, 12, 7), Child = main });
            // Only a running long step gets the detail panel below its row.
            if (run && s.Long)
            {
                // The byte counts appear only once StepTotal is known, and the speed only while
                // Bps is positive. Otherwise the rate text stays empty.
                string rate = j.StepTotal > 0 ? Sizes.Short(j.StepDone) + " of " + Sizes.Short(j.StepTotal) + (j.Bps > 0 ? " · " + Sizes.Speed(j.Bps) : "") : "";
                // The bar uses bytes when a total exists, so 3 of 12 gives 0.25. Without a total
                // it falls back to StepFraction. A capacity test also appends the bad-sector count
                // to the explanation.
                var p = Ui.Col(8,
                    Ui.Grid("*,auto", Ui.T(j.Phase), Ui.T(rate, 12.5, Ui.Text, null, true)),
                    Ui.Progress(j.StepTotal > 0 ? (double)j.StepDone / j.StepTotal : j.StepFraction, 5, null, null, j.Paused),
                    Ui.Wrap(s.Explain + (s.Kind == StepKind.CapacityTest ? " " + Sizes.Count(j.BadSectors) + " errors so far." : "")));
                inner.Children.Add(new Border
                {
                    Margin = new Thickness(66, 0, 0, 6),
                    Padding = new Thickness(14, 10, 14, 12),
                    Background = Ui.A("#FFFFFF", 0.04), // quiet — the Format step's border=0 read as a stray line
                    CornerRadius = new CornerRadius(6),
                    Child = p,
                });
            }
            // The running row gets a faint background so it stands out among the other steps.
            return new Border { Background = run ? Ui.A("#FFFFFF", 0.05) : Brushes.Transparent, CornerRadius = new CornerRadius(6), Child = inner };
        }

        /// <summary>
        /// A corner radius of 9 on an 18-by-18 border is half its width, which makes a full circle
        /// around the glyph.
        /// </summary>
        private static FrameworkElement Circle(Brush bg, string glyph, Brush fg)
        {
            return new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = bg,
                Child = Ui.HA(Ui.T(glyph, 10.5, fg, FontWeights.Bold), HorizontalAlignment.Center),
            };
        }

        private void OnCancelClicked()
        {
            // The method works on a local copy of the field, so the checks and the flags set after
            // the dialogs all apply to the same Job.
            var j = job;
            // There is nothing to do without a job, after it ends, or once a cancel is already
            // pending, so repeated clicks are ignored.
            if (j == null || j.IsFinished || j.CancelRequested) return;
            // While the job is still counting, it stops at once without asking.
            if (j.Counting)
            {
                j.CancelRequested = true;
                RenderJobLive();
                return;
            }
            // Current is bounds-checked, so an index like -1 before the first step gives null and
            // the click is dropped.
            var step = j.Current >= 0 && j.Current < j.Plan.Steps.Count ? j.Plan.Steps[j.Current] : null;
            if (step == null) return;
            // The read-back skip is instant: no question.
            if (step.Kind == StepKind.VerifyReadBack)
            {
                // Only the skip flag is set here. The job is not marked as cancelled and keeps
                // going.
                j.SkipVerify = true;
                return;
            }
            // A short step has no Cancel, so the click is ignored.
            if (!step.Long) return; // a quick action has no Cancel
            if (j.Plan.CheckOnly)
            {
                // Checks keep their question too: the stick is already scratched.
                if (!Dialogs.Confirm(this, "Stop the " + j.Plan.CheckName.ToLowerInvariant() + "?",
                    "The check has already overwritten part of the stick. Stopping now leaves it with no partition table: format it afterwards to use it.", "Stop"))
                    return;
                // The confirm dialog is modal, so the job may have ended while it was open, and
                // the state is checked again.
                if (j.IsFinished) return; // it completed while the question was open: nothing to stop
                // A stopped check leaves the stick blank, as the question warns.
                j.Mode = CancelMode.LeaveBlank;
                j.CancelRequested = true;
                RenderJobLive();
                return;
            }
            // The format dialog returns the chosen CancelMode. None means the user chose to carry
            // on.
            var mode = Dialogs.CancelFormat(this, j, step);
            if (mode == CancelMode.None) return;
            // The long step or the whole job may have finished while the dialog
            // was open: a stop now would come too late.
            var cur = j.Current >= 0 && j.Current < j.Plan.Steps.Count ? j.Plan.Steps[j.Current] : null;
            if (j.IsFinished || cur == null || !cur.Long)
            {
                Dialogs.Message(this, "Too late to stop", "The long step had already finished, and the partitions are being written. DriveSweep finishes them so the stick is usable.");
                return;
            }
            // The chosen mode is stored before CancelRequested is raised, so it is already in
            // place when the request is seen.
            j.Mode = mode;
            j.CancelRequested = true;
            RenderJobLive();
        }

        // After formatting.
        private UIElement DoneView(Job j)
        {
            var pane = new StackPanel { Margin = new Thickness(24, 22, 24, 24) };
            var after = j.After;
            // The green "real capacity" line needs a full, unstopped capacity test that found no
            // fake.
            bool real = j.CapacityTested && !j.CapacityPartial && !j.FakeDetected;
            // On the left are the size hero, the optional green result and any stop text. On the
            // right are the profile name and the finish time, and the title switches to "Stopped:"
            // when StoppedText is set.
            var head = Ui.Grid("*,auto",
                Ui.Col(8,
                    Ui.HA(Hero(jobDisk.Size), HorizontalAlignment.Left),
                    real ? Ui.Row(8, Circle(Ui.Green, "✓", Ui.OnPart), Ui.T("Real capacity, all of it works", 14, Ui.GreenText)) : null,
                    j.StoppedText != null ? Ui.Wrap(j.StoppedText, 14, Ui.WarnText) : null),
                Ui.VA(Ui.Col(4,
                    Ui.HA(Ui.T((j.StoppedText != null ? "Stopped: " : "Formatted with ") + j.ProfileName, 16, Ui.Text, FontWeights.SemiBold), HorizontalAlignment.Right),
                    Ui.HA(Ui.T("Finished " + j.Finished.ToString("HH:mm") + " · took " + Ui.Dur(j.Elapsed), 13, Ui.Text2), HorizontalAlignment.Right)),
                    VerticalAlignment.Bottom));
            pane.Children.Add(head);

            if (j.FakeSuspected)
            {
                // The test found the stick fake but stopped before its real
                // size was known.
                pane.Children.Add(Ui.M(Ui.Alert(FakeSuspectedText), 0, top: 14));
            }

            // The partition bar appears only when the layout read after the job has partitions.
            if (after != null && after.Parts.Count > 0)
                pane.Children.Add(Ui.M(ResultBar(after), 0, top: 20));

            var rows = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            // Row is a local helper that appends a key/value line to rows.
            void Row(string name, string value, Brush fg) => rows.Children.Add(Ui.KV(name, value, fg, true));
            var cap = j.Plan.Steps.FirstOrDefault(s => s.Kind == StepKind.CapacityTest);
            // The row title follows the profile's Verify setting: "Bad-block" names the scan, and
            // anything else reads as a size check.
            string title = cap != null && j.Plan.Profile.Verify == "Bad-block" ? "Bad-block scan" : "Real size check";
            // No capacity step gives "Not run". A done step gives Failed or Passed with the real
            // size. Otherwise it is "Stopped" with the step note if the test ended partway, or
            // else "Skipped".
            string outc = cap == null ? "Not run" :
                cap.State == "done" ? (j.FakeDetected ? "Failed" : "Passed · " + Sizes.Short(j.RealCapacity) + " real capacity") :
                j.CapacityPartial ? "Stopped · " + cap.Note : "Skipped";
            Row(title, outc, cap != null && cap.State == "done" ? Ui.GreenText : Ui.Text2);
            // The count shows only after a completed test. Its colour is warning when any bad
            // sectors exist, green when a capacity step exists, and grey otherwise.
            Row("Unreadable sectors", cap != null && cap.State == "done" ? Sizes.Count(j.BadSectors) : "-", j.BadSectors > 0 ? Ui.WarnText : cap != null ? Ui.GreenText : Ui.Text2);
            // " MB/s" is cut from the write figure so the unit appears once, as in "45 / 90 MB/s".
            // If Speed returns another unit, Replace leaves it as it is.
            Row("Measured write / read", j.MeasuredWrite > 0 ? Sizes.Speed(j.MeasuredWrite).Replace(" MB/s", "") + " / " + Sizes.Speed(j.MeasuredRead) : "not measured (quick format)", j.MeasuredWrite > 0 ? null : Ui.Text2);
            // Only the serial's last four characters are shown, so "AB12345678" reads "SN …5678".
            // Serials of four characters or fewer read "this stick".
            if (j.MeasuredWrite > 0)
                Row("Saved for estimates", (jobDisk.Serial.Length > 4 ? "SN …" + jobDisk.Serial.Substring(jobDisk.Serial.Length - 4) : "this stick") + " · " + Sizes.Speed(j.MeasuredWrite) + " write", null);
            // The verify row appears only for Read-back profiles, and it turns green only when
            // VerifyText starts with "Layout".
            if (j.Plan.Profile.Verify == "Read-back")
                Row("Verified", j.VerifyText != "" ? j.VerifyText : "Not verified",
                    j.VerifyText.StartsWith("Layout") ? Ui.GreenText : Ui.WarnText);
            pane.Children.Add(rows);

            // '\0' marks that the after-layout gives no drive letter, and the Inspect button then
            // names the stick instead.
            char drive = after != null ? after.Letter : '\0';
            // The profile is looked up again by name, ignoring case, so the saved version is used.
            // If none matches, the job's own profile is used.
            var buttons = Ui.Row(10, Ui.Btn("Inspect " + (drive != '\0' ? drive + ":" : "the stick"), () => SelectSection(1)),
                Ui.Btn("Format another stick with this profile", () => StartFormat(Profiles().FirstOrDefault(p => string.Equals(p.Name, j.Plan.Profile.Name, StringComparison.OrdinalIgnoreCase)) ?? j.Plan.Profile)),
                Ui.Btn("Eject", () => { if (fmt.TargetId != "") Eject(disks.FirstOrDefault(x => SameDevice(x, jobDisk)) ?? jobDisk); }, variant: "primary"));
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            pane.Children.Add(Ui.M(buttons, 0, top: 20));
            return pane;
        }

        private FrameworkElement ResultBar(Disk d, Func<Part, Brush> fill = null)
        {
            var map = new MapPanel { Height = 72, Gap = 4 };
            int i = 0;
            foreach (var p in d.Parts)
            {
                // Parts are numbered from 1, and that number also picks the default part colour.
                i++;
                // The label falls back from Label to FileSystem to Kind.
                string label = p.Label != "" ? p.Label : p.FileSystem != "" ? p.FileSystem : p.Kind;
                var col = Ui.Col(8,
                    Ui.Row(8, Ui.Num(i.ToString(), Ui.B("#1C1D20")), Ui.T(label, 15, Ui.OnPart, FontWeights.Bold)),
                    Ui.Row(8, p.FileSystem != "" ? Ui.FsChip(p.FileSystem, Ui.OnPart, Ui.A("#0D1420", 0.45)) : null,
                        Ui.T(Sizes.Short((long)p.Size), 12.5, Ui.OnPart, null, true)));
                col.Margin = new Thickness(12, 10, 8, 0);
                // A fill function can override a part's colour. A null result falls back to
                // Ui.Part(i).
                var box = new Border { Background = (fill != null ? fill(p) : null) ?? Ui.Part(i), CornerRadius = new CornerRadius(5), Child = col, ClipToBounds = true };
                MapPanel.Set(box, Layout.Weight((long)p.Size), 120);
                map.Children.Add(box);
            }
            // Unallocated space appears as a striped "Empty" block only above 16 MiB, so small
            // slack is left out of the bar.
            if (d.Unallocated > 16 * Sizes.MiB)
            {
                var foot = new Border
                {
                    Background = Ui.Stripes(),
                    CornerRadius = new CornerRadius(5),
                    Child = Ui.M(Ui.Col(4, Ui.T("Empty", 14, Ui.Text2, FontWeights.SemiBold), Ui.T(Sizes.Short((long)d.Unallocated), 12.5, Ui.Text2, null, true)), 12, 10, 8, 0),
                };
                MapPanel.Set(foot, Layout.Weight((long)d.Unallocated), 60);
                map.Children.Add(foot);
            }
            return map;
        }

        // A fake stick: the size that really works, the claim struck through,
        // and what to do with it.
        private UIElement FakeView(Job j)
        {
            var pane = new StackPanel { Margin = new Thickness(24, 22, 24, 24) };
            var real = new TextBlock { FontFamily = Ui.Display };
            // The large figure is the tested capacity and the struck-through text is the size the
            // stick claims.
            real.Inlines.Add(new Run(Sizes.ExactNumber((ulong)j.RealCapacity)) { FontSize = 64, FontWeight = FontWeights.Light, Foreground = Ui.Text });
            real.Inlines.Add(new Run(" GB real") { FontSize = 26, Foreground = Ui.Text2 });
            var claim = Ui.T("claims " + Sizes.SoldAs(jobDisk.Size), 26, Ui.LabelFg);
            claim.TextDecorations = TextDecorations.Strikethrough;
            pane.Children.Add(Ui.Row(24, real, Ui.M(Ui.VA(claim, VerticalAlignment.Bottom), 0, 0, 0, 10)));

            // Either result reporting FailsPast switches the wording. && binds tighter than ||, so
            // each Full or Probe is null-checked before it is read.
            bool failsPast = j.Full != null && j.Full.FailsPast || j.Probe != null && j.Probe.FailsPast;
            pane.Children.Add(Ui.M(Ui.Wrap("This stick is fake. It claims " + Sizes.Exact(jobDisk.Size) + ", but only " + Sizes.Short(j.RealCapacity) + " actually works. "
                + (failsPast ? "Writes past that point fail, so anything written there is lost." : "Anything written past that point silently overwrites earlier data."), 15, Ui.RedFg), 0, top: 10));
            // A probe that did not find wrapping only proves a lower bound, so a note explains
            // that the full check is exact.
            if (j.Probe != null && !j.Probe.Wraps)
                pane.Children.Add(Ui.M(Ui.Info("The quick check gives a safe estimate: at least this much works. The full check finds the exact figure."), 0, top: 8));

            var facts = Ui.Col(0,
                Ui.KV("First failing offset", Sizes.Short(j.RealCapacity) + " (" + Sizes.Count(j.RealCapacity / jobDisk.LogicalSector) + " sectors)", null, true),
                Ui.KV(failsPast ? "Sectors that failed or came back wrong" : "Sectors that came back wrong", Sizes.Count(j.BadSectors), null, true),
                Ui.KV("Measured write / read", j.MeasuredWrite > 0 ? Sizes.Speed(j.MeasuredWrite).Replace(" MB/s", "") + " / " + Sizes.Speed(j.MeasuredRead) : "-", null, true));
            pane.Children.Add(Ui.M(Ui.Box(facts, Ui.Card, 8), 0, top: 18));
            // Extra sentences are added for readers with ambiguous identity and for capacities
            // under 64 MiB.
            pane.Children.Add(Ui.M(Ui.Info("The result is saved in History, so this stick shows as fake the next time it is inserted."
                + (jobDisk.AmbiguousIdentity ? " This reader can't tell cards apart, so for another card in it the result is marked uncertain." : "")
                + (j.RealCapacity < 64 * Sizes.MiB ? " It holds too little to be worth formatting: throw it away." : "")), 0, top: 12));

            var buttons = Ui.Row(10,
                Ui.Btn("Copy report", () =>
                {
                    // If the clipboard call throws, the exception is swallowed, and no notice
                    // appears and no render happens.
                    try
                    {
                        Clipboard.SetText("DriveSweep: FAKE CAPACITY\n" + jobDisk.Name + " claims " + Sizes.Exact(jobDisk.Size) + ", " + Sizes.Short(j.RealCapacity) + " works.\nSN " + jobDisk.Serial + " · VID " + jobDisk.Vid + " PID " + jobDisk.Pid);
                        Notice("Report copied.");
                        Render();
                    }
                    catch (Exception) { }
                }),
                Ui.Btn("Leave erased", () => { jobDismissed = true; workspace = "Inspect"; Load(); }),
                j.RealCapacity >= 64 * Sizes.MiB ? Ui.Btn("Format to real size (" + Sizes.Short(j.RealCapacity) + ")", () => FormatToRealSize(j), variant: "primary") : null);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            pane.Children.Add(Ui.M(buttons, 0, top: 20));
            return pane;
        }

        // After a fake-capacity result: lay out a format that fits the space
        // the stick really has. Nothing is destroyed yet: the Format screen
        // shows the real size and asks for the usual confirmation.
        private void FormatToRealSize(Job j)
        {
            // The layout is built from Clone() of the job's profile, so the changes below are made
            // on the clone.
            var prof = ForLimit(j.Plan.Profile.Clone());
            // The capacity was just tested: no read-back, and a quick erase.
            prof.Verify = "None";
            prof.Erase = "Quick";
            // The target is the real capacity minus 2 MiB, rounded down to whole MB, with at least
            // 16 MB. Taking MB as 10^6 and MiB as 2^20, 8,000,000,000 bytes gives 7,997,000,000.
            long target = Math.Max(16 * Sizes.MB, (j.RealCapacity - 2 * Sizes.MiB) / Sizes.MB * Sizes.MB);
            var adapt = Layout.Adapt(prof, target, "the real area");
            // If the layout can't be adapted to the target, it is scaled proportionally instead.
            fmt.Prof = adapt.Kind == Layout.AdaptKind.DoesNotFit ? Layout.Proportional(prof, target) : adapt.Result;
            // Source keeps the unadapted profile, while Prof holds the layout fitted to the
            // target.
            fmt.Source = prof;
            fmt.Total = target;
            // The limit is tied to this disk's key so the Format screen can apply it to this
            // stick.
            fmt.Limit = j.RealCapacity;
            fmt.LimitKey = jobDisk.Key;
            // The limit comes from the test just run, so it is certain.
            fmt.LimitUncertain = false;
            fmt.Modified = true;
            fmt.Adapt = null;
            fmt.Sel = 0;
            // The Format screen targets and selects this disk. The job screen is dismissed before
            // Load rebuilds it.
            fmt.TargetId = jobDisk.Id;
            jobDismissed = true;
            workspace = "Format";
            selId = jobDisk.Id;
            removed = null;
            Notice("The layout now fits inside the real " + Sizes.Short(j.RealCapacity) + ". Type the confirmation to format.");
            Load();
        }
    }

    public partial class MainWindow
    {
        // A failed format: exactly which step stopped, whether the stick was
        // erased, and where to go from here.
        private UIElement FailedView(Job j)
        {
            var pane = new StackPanel { Margin = new Thickness(24, 22, 24, 24) };
            // The job's error text leads, above any fake warning.
            pane.Children.Add(Ui.Alert(j.Error));
            if (j.FakeSuspected)
            {
                pane.Children.Add(Ui.M(Ui.Alert(FakeSuspectedText), 0, top: 10));
            }

            string stickName = StickName(jobDisk);
            // The advice depends on whether erasing had begun. Once it had, the stick has no file
            // system until a format succeeds.
            string erased = j.Erased
                ? stickName + " had already been partly erased when this happened: it holds no usable file system now, and its old data can't be recovered. It can't be used until a format succeeds. Remove it, insert it again and format it once more. If that fails too, the stick may be broken or write-protected."
                : "Nothing was erased: " + stickName + " is as it was. Remove the stick, insert it again and try once more. If it fails again, the stick may be broken or write-protected.";
            pane.Children.Add(Ui.M(Ui.Wrap(erased, 13.5, j.Erased ? Ui.WarnText : Ui.Text2), 0, top: 12));

            var rows = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            // Every step is listed, so the failed step shows its cross among the finished and
            // pending ones.
            for (int i = 0; i < j.Plan.Steps.Count; i++)
                rows.Children.Add(StepRow(j, i));
            pane.Children.Add(rows);

            // The primary button returns to the screen the job came from: Check for check-only
            // plans, Format otherwise.
            var buttons = Ui.Row(10,
                Ui.Btn("Inspect the stick", () => { jobDismissed = true; workspace = "Inspect"; Load(); }),
                j.Plan.CheckOnly
                    ? Ui.Btn("Back to Memory check", () => { jobDismissed = true; workspace = "Check"; Load(); }, variant: "primary")
                    : Ui.Btn("Back to Format", () => { jobDismissed = true; workspace = "Format"; Load(); }, variant: "primary"));
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            pane.Children.Add(Ui.M(buttons, 0, top: 18));
            return pane;
        }
    }

    // History: sticks seen, job records and logs.
    public partial class MainWindow
    {
        private string HistoryTitle()
        {
            // In demo mode the count uses the demo sticks and always shows zero jobs. For example,
            // 1 stick and 3 jobs reads "1 stick · 3 jobs".
            int sticks = (demo ? Demo.Sticks() : History.Sticks()).Count;
            int jobs = demo ? 0 : History.Jobs().Count;
            return sticks + (sticks == 1 ? " stick" : " sticks") + " · " + jobs + (jobs == 1 ? " job" : " jobs");
        }

        private void ClearHistory()
        {
            if (!Dialogs.Confirm(this, "Clear history?", "Removes the list of sticks and jobs, and every job log, from this PC. What DriveSweep learned about each stick goes too, such as a fake-capacity result or its write speed. Your profiles are kept.", "Clear history")) return;
            // Clear returns null on full success, and otherwise an error text that is shown as a
            // warning notice.
            string err = History.Clear();
            if (err == null) Notice("History cleared."); else Notice("History cleared, but not all of it: " + err, warn: true);
            Render();
        }

        private UIElement HistoryView()
        {
            var pane = new StackPanel { Margin = new Thickness(24, 22, 24, 24) };
            // Demo mode shows the demo sticks and an empty job list.
            var sticks = demo ? Demo.Sticks() : History.Sticks();
            var jobs = demo ? new List<JobRecord>() : History.Jobs();

            pane.Children.Add(Ui.Label("Sticks"));
            pane.Children.Add(Ui.M(Ui.Wrap("One row per stick or card this PC has seen: its latest result, real size and write speed.", 12.5, Ui.Text2), 0, top: 4));
            var rows = new StackPanel();
            if (sticks.Count == 0)
                rows.Children.Add(Ui.M(Ui.Wrap("No sticks yet.", 13, Ui.Text2), 16, 12, 16, 12));
            for (int i = 0; i < sticks.Count; i++)
            {
                var s = sticks[i];
                var col = Ui.Col(2,
                    Ui.Row(8, Ui.T(s.Name, 14, Ui.Text, FontWeights.SemiBold), Ui.T(s.Capacity == "fake" ? Sizes.SoldAs(s.Size) + " (" + Sizes.ExactNumber((ulong)s.RealCapacity) + " real)" : Sizes.Stick(s.Size), 13, Ui.Text2)),
                    Ui.T(s.LastAction + " · " + History.Ago(s.LastActionAt == DateTime.MinValue ? s.LastSeen : s.LastActionAt) + (s.WriteBps > 0 ? " · " + Sizes.Speed(s.WriteBps) + " write" : ""), 12.5, Ui.Text2));
                rows.Children.Add(new Border
                {
                    Padding = new Thickness(16, 10, 16, 10),
                    BorderBrush = Ui.Divider,
                    BorderThickness = new Thickness(0, i != 0 ? 1 : 0, 0, 0),
                    Child = Ui.Grid("*,auto", col, Ui.VA(CapacityTag(s.Capacity), VerticalAlignment.Center)),
                });
            }
            pane.Children.Add(Ui.M(Ui.Box(rows, Ui.Card, 8, new Thickness(0)), 0, top: 10));

            // The log folder is created before Explorer opens it, and any failure is silently
            // ignored.
            pane.Children.Add(Ui.M(Ui.Grid("*,auto", Ui.Label("Jobs"), Ui.Btn("Open log folder", () => { try { Directory.CreateDirectory(History.Logs); Process.Start("explorer.exe", History.Logs); } catch (Exception) { } })), 0, top: 26));
            pane.Children.Add(Ui.M(Ui.Wrap("One row per format, newest first: when, the result and how long it took. Each has a full log.", 12.5, Ui.Text2), 0, top: 4));
            var rowsJ = new StackPanel();
            if (jobs.Count == 0)
                rowsJ.Children.Add(Ui.M(Ui.Wrap("No formatting jobs yet. Every job is logged with its plan, steps, timings and the stick's serial number.", 13, Ui.Text2), 16, 12, 16, 12));
            // At most the first 100 job records are listed.
            for (int i = 0; i < Math.Min(100, jobs.Count); i++)
            {
                var j = jobs[i];
                var row = Ui.Grid("150,*,auto",
                    Ui.T(j.When.ToString("yyyy-MM-dd HH:mm"), 12.5, Ui.Text2, null, true),
                    Ui.Col(2, Ui.T(j.Name + " · " + Sizes.Stick(j.Size), 13.5), Ui.Wrap(j.Result + " · " + Ui.Dur(j.Seconds), 12.5, j.Ok ? Ui.Text2 : Ui.RedFg)),
                    Ui.VA(j.Ok ? Ui.Status("\uE73E", null, Ui.GreenText, "Finished OK") : Ui.Status("\uE711", "Failed", Ui.RedFg), VerticalAlignment.Center));
                rowsJ.Children.Add(new Border
                {
                    Padding = new Thickness(16, 9, 16, 9),
                    BorderBrush = Ui.Divider,
                    BorderThickness = new Thickness(0, i != 0 ? 1 : 0, 0, 0),
                    Child = row,
                });
            }
            pane.Children.Add(Ui.M(Ui.Box(rowsJ, Ui.Card, 8, new Thickness(0)), 0, top: 10));

            // The last History problem is shown only outside demo mode.
            if (!demo && History.LastProblem != null)
                pane.Children.Add(Ui.M(Ui.Wrap(History.LastProblem, 13, Ui.WarnText), 0, top: 14));
            pane.Children.Add(Ui.M(Ui.Info("Stored on this PC in " + History.Folder + ". Profiles: " + Profile.Folder + "."), 0, top: 14));
            // Clearing is offered only outside demo mode and only when there is a stick or a job
            // to clear.
            if (!demo && (sticks.Count > 0 || jobs.Count > 0))
                pane.Children.Add(Ui.M(Ui.HA(Ui.Btn("Clear history…", ClearHistory, variant: "danger-outline"), HorizontalAlignment.Left), 0, top: 16));
            return pane;
        }
    }
}
