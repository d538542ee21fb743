/*
 * Builds the WPF content for a format or check job in normal mode and for the memory-check page of
 * a drive. NormalJobView tests the job's flags in a fixed order, picks one view, records which
 * kind it is in jvMode and puts that view's buttons into nFooter. The progress view creates the
 * jv* controls and leaves them mostly empty, and StepRowNarrow draws one step of the plan.
 * CheckView clears the ck* fields and the estimate list, reads cached drive facts and stacks cards
 * per test. Each label made through EstLabel is remembered, so UpdateEstimates can rewrite its
 * text later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Galnevan
{
    public partial class MainWindow
    {
        private UIElement NormalJobView()
        {
            var j = job;
            var name = StickName(jobDisk);

            // Order matters: an abandoned or counting-down job is also unfinished, so these two
            // tests must come before the general unfinished case below or they would show the
            // progress view.
            if (!j.IsFinished && j.Abandoned)
            {
                jvMode = "abandoned";
                nFooter = null;
                return AbandonedView(j);
            }
            if (!j.IsFinished && j.Counting)
            {
                jvMode = "countdown";
                nFooter = null;
                return CountdownView(j);
            }
            if (j.IsFinished && j.CancelledBeforeStart)
            {
                jvMode = "done";
                // Setting jobDismissed before Render lets the next render leave this job view.
                nFooter = Bottom(Wide(Ui.Btn("Back", () => { jobDismissed = true; Render(); }, "primary")));
                return Titled("Cancelled", "Nothing was written to " + name,
                    Ui.Wrap(j.StoppedText, 13.5, Ui.Text2));
            }
            if (!j.IsFinished)
            {
                jvMode = "progress";
                // A check-only job gets "Stop…" and a format gets "Cancel…"; the button is kept in
                // jvCancel as well as placed in the footer.
                jvCancel = Ui.Btn(j.Plan.CheckOnly ? "Stop…" : "Cancel…", OnCancelClicked, "danger-outline");
                nFooter = Bottom(Wide(jvCancel));
                var view = NormalProgressView(j);
                // The view is built first so that the jv* fields it assigns already hold this
                // view's controls when RenderJobLive runs.
                RenderJobLive();
                return view;
            }

            jvMode = "done";
            var back = Bottom(Wide(Ui.Btn("Show in Nerd Mode", () => { jobDismissed = true; SetMode(true); }, "primary")));

            // A detected fake wins over every other finished state, so a check-only or failed job
            // that found a fake still shows this view.
            if (j.FakeDetected)
            {
                nFooter = back;
                return Titled("Fake capacity found", "This stick is fake",
                    Ui.Alert("It claims " + Sizes.Exact(jobDisk.Size) + ", but only " + Sizes.Short(j.RealCapacity) + " actually works. Nerd Mode shows the details and can format it to its real size.", true));
            }
            // Check-only jobs stop here even when Error is set, so only format jobs can reach the
            // failed view.
            if (j.Plan.CheckOnly)
            {
                nFooter = back;
                return Titled("Memory check", j.Plan.CheckName + " · " + name,
                    Ui.Wrap("The check is finished. Its results are shown in Nerd Mode.", 13.5, Ui.Text2));
            }
            if (j.Error != null) return NormalFailedView(j);
            return NormalDoneView(j);
        }

        private static UIElement Titled(string label, string title, UIElement body)
        {
            var s = new StackPanel { Margin = new Thickness(20, 18, 20, 20) };
            s.Children.Add(Ui.Label(label));
            s.Children.Add(Ui.M(Ui.Wrap(title, 18, Ui.Text, FontWeights.SemiBold), 0, 2, 0, 0));
            // A body is added only if it is a FrameworkElement without a parent; a WPF element can
            // have only one logical parent, so a body that already sits elsewhere, or is not a
            // FrameworkElement, is left out and only label and title show.
            if (body is FrameworkElement fe && fe.Parent == null)
            {
                fe.Margin = new Thickness(0, 12, 0, 0);
                s.Children.Add(fe);
            }
            return s;
        }

        private static Button Wide(Button b)
        {
            // Changes the given button and returns it, so calls can be nested inside Bottom(...)
            // or a grid.
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Padding = new Thickness(12, 9, 12, 9);
            return b;
        }

        // -- Normal mode in progress --

        private UIElement NormalProgressView(Job j)
        {
            // Each stat is a small column: a caption label above the TextBlock that shows its
            // value.
            UIElement Stat(string l, TextBlock v) => Ui.Col(3, Ui.Label(l), v);

            // These fields are replaced on every build, so references to the controls of an
            // earlier progress view stop being used.
            jvPct = new TextBlock { FontFamily = Ui.Display, VerticalAlignment = VerticalAlignment.Bottom };
            jvElapsed = Ui.T("", 14, Ui.Text, FontWeights.Bold, true);
            jvRemain = Ui.T("", 14, Ui.Text, FontWeights.Bold, true);
            jvDoneAt = Ui.T("", 14, Ui.Text, FontWeights.Bold, true);
            jvStep = Ui.T("", 14, Ui.Text, FontWeights.Bold, true);

            var stats = new UniformGrid { Columns = 2, VerticalAlignment = VerticalAlignment.Bottom };
            foreach (var s in new[] { Stat("Elapsed", jvElapsed), Stat("Remaining", jvRemain), Stat("Done at", jvDoneAt), Stat("Step", jvStep) })
                stats.Children.Add(Ui.M((FrameworkElement)s, 0, 0, 8, 6));

            jvBar = new Border { Margin = new Thickness(0, 14, 0, 0) };
            jvNote = Ui.Wrap("", 12.5, Ui.Text2);

            // Starts hidden; nothing in this method shows it.
            jvBattery = Ui.Btn("Continue on battery", OnContinueOnBattery, "", "Go on although the battery may not last");
            jvBattery.Visibility = Visibility.Collapsed;

            jvWatchText = Ui.Wrap("", 13, Ui.WarnText);
            var give = Ui.Btn("Give up", OnGiveUp, "danger-outline", "Stop waiting for Windows; nothing more is written");
            // The waiting warning with its Give up button starts collapsed, below the battery
            // button.
            jvWatch = new Border
            {
                Background = Ui.WarnBg,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 9, 12, 10),
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 12, 0, 0),
                Child = Ui.Col(8, jvWatchText, Ui.HA(give, HorizontalAlignment.Left)),
            };

            jvSteps = new StackPanel();

            // A check names the check and the stick; a format names the stick and the profile.
            var title = j.Plan.CheckOnly ? j.Plan.CheckName + " of " + StickName(jobDisk) : "Formatting " + StickName(jobDisk) + " as " + j.ProfileName;
            var body = new StackPanel { Margin = new Thickness(20, 18, 20, 20) };
            body.Children.Add(Ui.Label(j.Plan.CheckOnly ? "Memory check" : "Formatting"));
            body.Children.Add(Ui.M(Ui.Wrap(title, 17, Ui.Text, FontWeights.SemiBold), 0, 2, 0, 0));
            body.Children.Add(Ui.M(Ui.T(jobDisk.Name + " · " + Sizes.SoldAs(jobDisk.Size), 12.5, Ui.Text2), 0, 2, 0, 0));
            // The percentage takes its natural width in the "auto" column, and the stat grid fills
            // the rest, 22 pixels to its right.
            body.Children.Add(Ui.M(Ui.Grid("auto,*", jvPct, Ui.M(stats, 22, 0, 0, 0)), 0, 14, 0, 0));
            body.Children.Add(jvBar);
            body.Children.Add(Ui.M(jvNote, 0, 12, 0, 0));
            body.Children.Add(Ui.M(Ui.HA(jvBattery, HorizontalAlignment.Left), 0, 8, 0, 0));

            body.Children.Add(jvWatch);
            body.Children.Add(Ui.M(SoundSwitch(), 0, 12, 0, 0));

            body.Children.Add(Ui.M(Ui.Label("Steps"), 0, 20, 0, 6));
            // The step list is left empty here; this method adds no rows to it.
            body.Children.Add(jvSteps);
            return body;
        }

        private FrameworkElement StepRowNarrow(Job j, int i)
        {
            var s = j.Plan.Steps[i];
            // State is compared as plain strings; any value not matched below, "pending" included,
            // gets the thin outline circle.
            bool run = s.State == "running", pend = s.State == "pending";
            FrameworkElement circle;
            if (s.State == "done")
            {
                circle = Circle(Ui.Accent, "✓", Ui.OnPart);
            }
            else if (s.State == "failed")
            {
                circle = Circle(Ui.Danger, "✕", Brushes.White);
            }
            else if (s.State == "skipped" || s.State == "stopped")
            {
                // Skipped and stopped steps share one grey dash.
                circle = Circle(Ui.A("#FFFFFF", 0.10), "–", Ui.Text2);
            }
            else if (run)
            {
                // A running step draws an Arc over a faint accent ring inside an 18×18 grid.
                circle = new Grid
                {
                    Width = 18,
                    Height = 18,
                    Children =
                    {
                        new Ellipse { Stroke = Ui.AccentA(0.25), StrokeThickness = 2 },
                        new Arc(),
                    },
                };
            }
            else
            {
                circle = new Ellipse { Width = 18, Height = 18, Stroke = Ui.A("#FFFFFF", 0.18), StrokeThickness = 1.5 };
            }

            // For a done step under 60 s the seconds are rounded, so 42.6 gives "43 s"; from 60 s
            // on Ui.Dur formats it. A running step shows "paused" or "running", and a pending one
            // shows nothing.
            string tail = s.State == "done" ? (s.Seconds < 60 ? Math.Round(s.Seconds) + " s" : Ui.Dur(s.Seconds))
                : run ? (j.Paused ? "paused" : "running")
                : s.State == "skipped" ? "skipped"
                : s.State == "stopped" ? "stopped"
                : s.State == "failed" ? "failed" : "";

            // The row shows only the command, and its tooltip adds the tool name and, when the
            // note is not empty, the note on a second line.
            var cmd = Ui.Tip(Ui.T(s.Command, 11.5, Ui.Text, null, true), s.Tool + ": " + s.Command + (s.Note != "" ? "\n" + s.Note : ""));
            var line = Ui.Grid("26,*,auto",
                circle,
                Ui.M(cmd, 0, 0, 10, 0),
                Ui.T(tail, 11.5, run ? Ui.Text : Ui.Text2, null, true));
            // Pending rows are drawn at 45 % opacity; every other state is fully opaque.
            line.Opacity = pend ? 0.45 : 1;

            var inner = new StackPanel();
            inner.Children.Add(new Border { Padding = new Thickness(6, 5, 6, 5), Child = line });
            // The detail box with phase, amount and bar appears only under a step that is running
            // and marked Long.
            if (run && s.Long)
            {
                // With a known total this reads like "1 GB of 4 GB", plus " · " and the speed when
                // Bps is above zero; with no total the text is empty.
                string size = j.StepTotal > 0 ? Sizes.Short(j.StepDone) + " of " + Sizes.Short(j.StepTotal) +
                              (j.Bps > 0 ? " · " + Sizes.Speed(j.Bps) : "") : "";
                // The bar uses StepDone/StepTotal when the total is known (1 GB of 4 GB gives
                // 0.25) and falls back to StepFraction otherwise; j.Paused is passed on to the
                // bar.
                var detail = Ui.Col(6,
                    Ui.Wrap(j.Phase, 12, Ui.Text),
                    size != "" ? Ui.T(size, 11.5, Ui.Text2, null, true) : null,
                    Ui.Progress(j.StepTotal > 0 ? (double)j.StepDone / j.StepTotal : j.StepFraction, 5, null, null, j.Paused));
                inner.Children.Add(new Border
                {
                    Margin = new Thickness(32, 0, 0, 6),
                    Padding = new Thickness(10, 8, 10, 10),
                    Background = Ui.A("#FFFFFF", 0.04),
                    CornerRadius = new CornerRadius(6),
                    Child = detail,
                });
            }
            // Only the running row gets a light background, which marks the current step.
            return new Border { Background = run ? Ui.A("#FFFFFF", 0.05) : Brushes.Transparent, CornerRadius = new CornerRadius(6), Child = inner };
        }

        // -- Normal mode done views --

        private UIElement NormalDoneView(Job j)
        {
            var now = j.After;
            // Without an After result, or without a letter in it, the letter is '\0' and the
            // stick's name is used instead of "X:".
            char letter = now?.Letter ?? '\0';
            var where = letter != 0 ? letter + ":" : StickName(jobDisk);

            var body = new StackPanel { Margin = new Thickness(20, 18, 20, 20) };
            // A set StoppedText means the format was interrupted, and it switches labels, headline
            // and colours to the warning versions.
            body.Children.Add(Ui.Label(j.StoppedText != null ? "Format stopped" : "Format finished"));
            body.Children.Add(Ui.M(Ui.Row(10,
                j.StoppedText != null ? null : Circle(Ui.Green, "✓", Ui.OnPart),
                Ui.Wrap(j.StoppedText != null ? (j.Mode == CancelMode.LeaveBlank ? StickName(jobDisk) + " has no partition table" : where + " is usable")
                                              : where + " is ready", 20, j.StoppedText == null ? Ui.Text : Ui.WarnText, FontWeights.SemiBold)), 0, 4, 0, 0));
            body.Children.Add(Ui.M(Ui.T((j.StoppedText != null ? "Stopped: " : "Formatted as ") + j.ProfileName + " · " + jobDisk.Name, 13, Ui.Text2), 0, 6, 0, 0));
            if (j.StoppedText != null)
                body.Children.Add(Ui.M(Ui.Wrap(j.StoppedText, 13, Ui.WarnText), 0, 8, 0, 0));

            if (j.FakeSuspected)
                body.Children.Add(Ui.M(Ui.Alert(FakeSuspectedText, true), 0, 12, 0, 0));

            // The result bar is shown only when After exists and lists at least one partition.
            if (now != null && now.Parts.Count > 0)
            {
                // File systems without an entry in FsColors get a null brush rather than a colour.
                var bar = ResultBar(now, p => FsColors.ContainsKey(p.FileSystem) ? FsBrush(p.FileSystem) : null);
                body.Children.Add(Ui.M(bar, 0, 16, 0, 0));
            }
            body.Children.Add(Ui.M(Ui.T("Finished " + j.Finished.ToString("HH:mm") + " · took " + Ui.Dur(j.Elapsed), 12.5, Ui.Text2), 0, 10, 0, 0));

            var also = Wide(Ui.Btn("Format another", () => { jobDismissed = true; Render(); }, ""));
            var eject = Wide(Ui.Btn("Eject " + where, () =>
            {
                // Ejects the matching entry from the current disk list when the device is still
                // listed, and falls back to the job's own disk object otherwise.
                var d = disks.FirstOrDefault(x => SameDevice(x, jobDisk)) ?? jobDisk;
                jobDismissed = true;
                Eject(d);
            }, "primary"));
            // Three columns: the two buttons share the space equally, with a fixed 10-pixel gap
            // between them.
            var foot = Ui.Grid("*,10,*", also, null, eject);
            // Sets the eject button into the third column, after the gap.
            Grid.SetColumn(eject, 2);
            nFooter = Bottom(foot);

            return body;
        }

        private UIElement NormalFailedView(Job j)
        {
            var name = StickName(jobDisk);
            var body = new StackPanel { Margin = new Thickness(20, 18, 20, 20) };
            body.Children.Add(Ui.Label("Format failed"));
            body.Children.Add(Ui.M(Ui.Wrap(name + " was not formatted", 18, Ui.Text, FontWeights.SemiBold), 0, 2, 0, 0));
            body.Children.Add(Ui.M(Ui.Alert(j.Error, true), 0, 12, 0, 0));
            if (j.FakeSuspected)
                body.Children.Add(Ui.M(Ui.Alert(FakeSuspectedText, true), 0, 8, 0, 0));

            // Which text appears depends only on j.Erased: if the stick had already been partly
            // erased, the text warns that it is unusable and its data is lost; otherwise it says
            // nothing changed.
            string message = j.Erased
                ? name + " had already been partly erased when this happened: it holds no usable file system now, and its old data can't be recovered. It can't be used until a format succeeds. Remove it, insert it again and format it once more. If that fails too, the stick may be broken or write-protected."
                : "Nothing was erased: " + name + " is as it was. Remove the stick, insert it again and try once more. If it fails again, the stick may be broken or write-protected.";
            body.Children.Add(Ui.M(Ui.Wrap(message, 13, j.Erased ? Ui.WarnText : Ui.Text2), 0, 12, 0, 0));

            body.Children.Add(Ui.M(Ui.Label("Steps"), 0, 18, 0, 6));
            // Every step of the plan is listed, including those that never ran, so the user can
            // see where it failed.
            for (int i = 0; i < j.Plan.Steps.Count; i++) body.Children.Add(StepRowNarrow(j, i));

            nFooter = Bottom(Wide(Ui.Btn("Back", () => { jobDismissed = true; Render(); }, "primary")));
            return body;
        }

        // -- Memory check --

        private UIElement CheckView(Disk d, out UIElement right)
        {
            UIElement Fact(string label, string value, string advice, int level, int col)
            {
                // Level 3 is red, 2 warning, 1 green, and 0 or any other value is plain text.
                Brush tone = level == 3 ? Ui.RedFg : level == 2 ? Ui.WarnText : level == 1 ? Ui.GreenText : Ui.Text;
                // Levels 2 and above get a coloured box (red only for 3); the outer cells have no
                // outer margin and 6 pixels toward their neighbours, so the gaps between cells are
                // 12.
                var cell = Ui.M(Ui.Box(Ui.Col(3,
                    Ui.Label(label),
                    Ui.T(value, 15, tone, FontWeights.SemiBold),
                    advice != "" ? Ui.Wrap(advice, 12.5, Ui.Text2) : null),
                    level >= 2 ? (level == 3 ? Ui.RedBg : Ui.WarnBg) : Ui.Card, 8, new Thickness(16, 12, 16, 12)), col == 0 ? 0 : 6, 0, col == 2 ? 0 : 6, 0);
                Grid.SetColumn(cell, col);
                return cell;
            }

            // All check fields and the estimate list are reset before the null check, so even the
            // empty page leaves no references to controls of an earlier render.
            right = null;
            ckPhase = null;
            ckBytes = null;
            ckBar = null;
            ckWatch = null;
            ckWatchText = null;
            estLabels.Clear();

            if (d == null)
            {
                // The hint depends on whether any disks are listed at all.
                return Ui.M(Ui.Col(8, Ui.T(disks.Count > 0 ? "Choose a drive on the left to check it." : "Insert a USB stick to check it.", 15, Ui.Text2)), 32, 28, 32, 32);
            }
            // In demo mode the record comes from DemoRecord instead of History.
            var record = demo ? DemoRecord(d) : History.VerdictFor(d);
            right = Hero(d.Size, record, false);

            var c = new StackPanel { Margin = new Thickness(32, 20, 32, 32) };
            if (d.Protected != null)
                c.Children.Add(Ui.M(Ui.Alert("DriveSweep will not erase or write to this drive: " + d.Protected + ". Checks that only read are allowed.", true), 0, 0, 0, 14));
            if (d.LooksExternal)
                c.Children.Add(Ui.M(Ui.Alert(ExternalText, false), 0, 0, 0, 14));

            // On a cache miss LoadFacts is started but f stays null, so this render shows the
            // "Reading…" placeholders.
            if (!facts.TryGetValue(d.Id, out var f)) LoadFacts(d);

            var row = new Grid();
            for (int i = 0; i < 3; i++) row.ColumnDefinitions.Add(new ColumnDefinition());
            if (f == null)
            {
                for (int i = 0; i < 3; i++) row.Children.Add(Fact(new[] { "Connection", "Write-protect", "Health" }[i], "Reading…", "", 0, i));
            }
            else
            {
                // The link's advice level is used only when the link is known; otherwise the cell
                // stays neutral.
                var (adv, level) = f.Link.Advice();
                row.Children.Add(Fact("Connection", f.Link.Text, adv, f.Link.Known ? level : 0, 0));
                // Write protection is red (3) when any protection is found, neutral when unknown,
                // and green otherwise.
                row.Children.Add(Fact("Write-protect", f.Protection.Text, f.Protection.Advice, f.Protection.Any ? 3 : (f.Protection.Unknown ? 0 : 1), 1));
                // Reported health joins only the non-empty parts; read and write errors are summed
                // with null as 0, so 3 read errors and no write count give "3 uncorrected errors".
                string health = f.Health.Unknown
                    ? "Windows did not answer in time. Try Read again."
                    : f.Health.Reported
                        ? string.Join(" · ", new[] { f.Health.Media, f.Health.PowerOnHours.HasValue ? f.Health.PowerOnHours + " hours on" : null, (f.Health.ReadErrors != null || f.Health.WriteErrors != null) ? (f.Health.ReadErrors.GetValueOrDefault() + f.Health.WriteErrors.GetValueOrDefault()) + " uncorrected errors" : null }.Where(x => !string.IsNullOrEmpty(x)))
                        : "USB sticks and cards seldom report health. SSDs and hard disks do.";
                row.Children.Add(Fact("Health", f.Health.Text, health, f.Health.Level, 2));
            }
            c.Children.Add(row);

            string dev = d.Id;
            // Clicking removes the device's entries from facts, factsLoading and factsGen, so the
            // next render misses the cache and calls LoadFacts again.
            var reread = Ui.Flat(Ui.T(factsLoading.Contains(dev) ? "Reading…" : "Read again", 12.5, Ui.B("#86C5FA")), () => { facts.Remove(dev); factsLoading.Remove(dev); factsGen.Remove(dev); Render(); });
            c.Children.Add(Ui.M(Ui.HA(reread, HorizontalAlignment.Right), 0, 6, 0, 0));

            c.Children.Add(Section("Doesn't change the contents", "Safe on a stick with files on it."));
            var speeds = History.SpeedsFor(d);
            // usb2 is true only for a known link whose Speed lies in the range 0 to 2; it is
            // passed to each estimate below.
            bool usb2 = f != null && f.Link.Known && f.Link.Speed >= 0 && f.Link.Speed <= 2;
            bool hasFs = d.Data.Any(p => p.Root != null && p.FileSystem != "");
            bool writeRisky = !demo && (d.Protected != null || CheckRun.WriteTestRisky(d));
            bool allowed = d.Protected == null && WriteAllowed(d);
            // The speed test stays read-only when there is no file system, the drive is protected,
            // or the write test is risky and has not been allowed for this medium.
            bool writeOff = !hasFs || d.Protected != null || (writeRisky && !allowed);
            // Only the speed estimate gets writeOff and reports a maximum in estMax; the surface
            // and file-system estimates always pass false and drop their maximum.
            double est = CheckRun.Estimate(CheckKind.Speed, d, speeds, usb2, out double estMax, true, writeOff), estBad = CheckRun.Estimate(CheckKind.Surface, d, speeds, usb2, out _, true, false), estFs = CheckRun.Estimate(CheckKind.FileSystem, d, speeds, usb2, out _, true, false);
            string speedDetail = !hasFs
                ? "No file system with free space: measures read speed only. Format the stick first to measure write speed too."
                : d.Protected != null ? "Reads straight from the drive for up to 30 seconds and writes nothing: DriveSweep never writes to this drive."
                : writeOff ? "Reads straight from the stick for up to 30 seconds and writes nothing. The write test is off: the stick's real size was never checked and it holds files (or what it holds is not fully known). On a fake stick, a test file can overwrite them."
                : "Writes a temporary file in free space, reads it back and deletes it. Measures write, read and small files, and which speed class the stick reaches." + (writeRisky ? " You allowed the write test on this stick." : "");
            // A reason is given only when the speed test would run read-only without admin rights.
            string speedReason = writeOff && !admin ? (hasFs ? "Read-only test needs administrator" : "Needs administrator without a file system") : null;
            FrameworkElement speedExtra = null;
            // The allow or revoke link appears only for a risky, unprotected stick with a file
            // system outside demo mode; revoking removes the stored permission and renders again.
            if (hasFs && writeRisky && d.Protected == null && !demo)
                speedExtra = allowed ? Ui.Flat(Ui.T("Back to the read-only test", 12.5, Ui.B("#86C5FA")), () => { writeAllowed.Remove(dev); Render(); })
                                     : Ui.Flat(Ui.T("Allow the write test…", 12.5, Ui.B("#86C5FA")), () => AllowWriteTest(d));
            c.Children.Add(Card(d, CheckKind.Speed, "Speed test", speedDetail, EstLabel(est, estMax), speedReason, null, speedExtra));
            c.Children.Add(Card(d, CheckKind.Surface, "Surface scan", "Reads every sector and lists unreadable and slow spots. Nothing is written.", EstLabel(estBad), admin ? null : "Needs administrator"));
            c.Children.Add(Card(d, CheckKind.FileSystem, "File system check", "Looks for errors in FAT32, exFAT and NTFS with Windows' own check (chkdsk), without changing anything.", EstLabel(estFs), hasFs ? (admin ? null : "Needs administrator") : "No file system to check"));
            c.Children.Add(FingerprintCard(d, speeds, usb2));

            c.Children.Add(Section("Erases the stick", "Both write over the stick and leave it with no partition table. Format it afterwards to use it."));
            c.Children.Add(EraseCard(d, record, StepKind.QuickProbe, "Quick real size check", "Does it really hold " + Sizes.SoldAs(d.Size) + "? Fake sticks claim more space than they have. Writes a numbered test block to about a thousand spots over the whole stick and reads them back. Finds most fake sticks in a minute or two.", EstLabel(QuickProbe.Seconds(d.Size, speeds))));
            // The full check is estimated as size over write speed plus size over read speed:
            // 32,000 MB at 20 MB/s write and 80 MB/s read gives 1600 + 400 = 2000 s.
            c.Children.Add(EraseCard(d, record, StepKind.CapacityTest, "Full real size check", "Writes every sector and reads everything back. Proves that all " + Sizes.SoldAs(d.Size) + " are real and finds unreadable sectors. Measures write and read speed.", EstLabel(d.Size / speeds.Write + d.Size / speeds.Read)));
            c.Children.Add(Ui.M(Ui.Info("To test and format in one go, pick \"Real size check\" in a format profile instead."), 0, 10, 0, 0));
            return c;
        }

        private bool WriteAllowed(Disk d)
        {
            // A permission counts only while the stored media facts still match, so other media
            // under the same Id must be allowed again.
            return writeAllowed.TryGetValue(d.Id, out var m) && Disks.SameMedia(m, d.MediaFacts);
        }

        /// <summary>The write test creates and deletes a file, which could overwrite files on a fake stick, so it has to be allowed for each stick.</summary>
        private void AllowWriteTest(Disk d)
        {
            // Nothing is stored for a null or protected drive, so the write test is never allowed
            // there.
            if (d == null || d.Protected != null) return;
            string name = StickName(d);
            bool ok = Dialogs.Confirm(this, "Allow the write test?",
                "The write test writes a temporary file of up to 512 MB into free space on " + name + " and deletes it afterwards. If the stick is fake (it claims more space than it really has), that file can overwrite files that are already on it, and they can't be recovered. Only allow it if you know the stick is genuine, or its files are copied somewhere else.",
                "Allow the write test");
            if (!ok) return;
            // The current media facts are stored with the permission, which is what WriteAllowed
            // compares against.
            writeAllowed[d.Id] = d.MediaFacts;
            Render();
        }

        /// <summary>True when the speed test won't write: the drive is protected, or the write test is risky and not allowed.</summary>
        private bool SpeedReadOnly(Disk d) => d.Protected != null || (CheckRun.WriteTestRisky(d) && !WriteAllowed(d));

        /// <summary>
        /// The plural forms are replaced first; replacing " minute" first would turn "5 minutes"
        /// into "5 mins".
        /// </summary>
        private static string ShortTime(double sec) => Ui.Dur(sec).Replace(" minutes", " min").Replace(" minute", " min").Replace(" seconds", " s").Replace(" second", " s").Replace(" hours", " h").Replace(" hour", " h");
        private static string MinSec(double sec)
        {
            // NaN, infinity and values above 3.15e8 seconds show as "-".
            if (double.IsNaN(sec) || double.IsInfinity(sec) || sec > 3.15e8) return "-";
            // Rounds up and clamps negatives to 0, so 59.2 becomes 60 and shows "1 min", and -3
            // shows "0 s".
            sec = Math.Max(0, Math.Ceiling(sec));
            if (sec < 60) return sec + " s";
            // Below ten minutes the text is minutes plus any leftover seconds: 125 gives "2 min 5
            // s" and 120 gives "2 min".
            if (sec < 600) { long m = (long)sec / 60, s = (long)sec % 60; return m + " min" + (s > 0 ? " " + s + " s" : ""); }
            return ShortTime(sec);
        }

        /// <summary>The estimate text for a test: "~7 min 10 s", and when a maximum is given, the longest it can take.</summary>
        private static string EstText(double sec, double max, string pre)
        {
            // Under a minute the time is rounded to the nearest 5 s, so 37 gives "~35 s"; the pre
            // text goes before the "~" and Ui.ClockIn adds the expected finishing clock time.
            string t = pre + "~" + (sec < 60 ? MinSec(Math.Round(sec / 5) * 5) : ShortTime(sec)) + " · done ~" + Ui.ClockIn(sec);
            // A maximum of zero or less adds no "at most" line.
            return max > 0 ? t + "\nat most " + MinSec(max) : t;
        }

        /// <summary>A test's time estimate in the corner of its card, kept up to date by UpdateEstimates.</summary>
        private TextBlock EstLabel(double sec, double max = 0, string pre = "")
        {
            var t = Ui.T(EstText(sec, max, pre), 11, Ui.Text2, null, true);
            t.TextAlignment = TextAlignment.Right;
            // The stored duration and maximum let UpdateEstimates rebuild the same text later; the
            // list is cleared at the start of CheckView, so it holds only labels from the latest
            // check page.
            estLabels.Add((t, sec, max, pre));
            return t;
        }

        /// <summary>Rewrites the remaining-time estimates; the clock time moves as it goes.</summary>
        internal void UpdateEstimates()
        {
            foreach (var (label, sec, max, pre) in estLabels)
            {
                // The duration is the stored value, so between calls only the clock part from
                // Ui.ClockIn changes; the text is set only when it differs.
                string want = EstText(sec, max, pre);
                if (label.Text != want) label.Text = want;
            }
        }
    }
}
