/*
 * Draws the Memory check page's cards for read-only checks, erase-and-test runs and the
 * fingerprint, and starts those runs on their own threads. A read-only check lives in the check
 * field: StartCheck creates it, TickCheck polls it, refreshing the live card through
 * RenderCheckLive while it runs and filing it into results, keyed by device and media facts, once
 * it finishes. Erase tests go through StartEraseCheck, which waits for fact reads to settle, asks
 * for a typed confirmation, rechecks the drive and then runs a Job whose end CheckDoneView shows.
 * Device facts load asynchronously into facts, guarded by a generation number per device, and
 * profile helpers feed the format page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galnevan
{
    public partial class MainWindow
    {
        #region Card and result rendering

        /// <summary>
        /// Builds a section heading from a title with a smaller subtitle under it.
        /// </summary>
        static FrameworkElement Section(string title, string sub)
        {
            return Ui.M(Ui.Col(2, Ui.Label(title), Ui.T(sub, 12.5, Ui.Text2)), 0, 22, 0, 8);
        }

        // Facts are read off the UI thread: Windows can take several seconds to answer from a wedged stick,
        // and reading them during render would freeze everything. Cached per device, and a newer read wins.
        async void LoadFacts(Disk d)
        {
            // Demo mode never asks Windows: it stores empty facts at once and returns.
            if (demo) { facts[d.Id] = new Facts(); return; }
            string id = d.Id, media = d.MediaFacts;
            // HashSet.Add returns false when the id is already there, so a second call for a
            // device whose read is still running returns without starting another.
            if (!factsLoading.Add(id)) { return; }     // already being read: one Windows question at a time per stick
            // Each read takes a new number from the shared counter and records it as the device's
            // current generation; a later call for the same device, such as one begun by a
            // recheck, overwrites it.
            int gen = ++factsCount;
            factsGen[id] = gen;
            Facts f = null;
            try
            {
                var t = Task.Run(() => { try { return Facts.Read(d); } catch (Exception) { return null; } });
                // The read is given 25 seconds; if the delay wins, f stays null and the background
                // task is left to finish on its own, its result ignored.
                if (await Task.WhenAny(t, Task.Delay(25000)) == t) { f = t.Result; }
            }
            catch (Exception) { }
            // Only the read whose generation is still current may store a result or clear the
            // loading mark; a superseded read returns here and leaves both to the newer one.
            if (!factsGen.TryGetValue(id, out int current) || current != gen) { return; }   // Recheck began a read that supersedes this one
            factsLoading.Remove(id);
            // A timeout or a failed read still stores facts, with link, protection and health
            // marked unknown, so the card does not wait for them forever.
            facts[id] = f ?? new Facts { Link = new Link { Why = "Windows did not answer" },
                                         Protection = new Protection { Unknown = true }, Health = new Health { Unknown = true } };
            // Remembers which media facts these facts were read for.
            factsMedia[id] = media;
            if (workspace == "Check") { RenderSoon(); }
        }

        /// <summary>The last check of this kind that belongs to this physical stick, this time, on this media.</summary>
        CheckRun Last(Disk d, CheckKind k)
        {
            // Returns null when the device has no stored results, when the stored media facts no
            // longer match the drive's current ones, or when no run of this kind was kept.
            return results.TryGetValue(d.Id, out var m) && Disks.SameMedia(m.Item1, d.MediaFacts) && m.Item2.TryGetValue(k, out var r) ? r : null;
        }

        /// <summary>
        /// A card shows either the running check, when it is of this kind and on this device, or a
        /// Run button with the last result below it; extraButtons replaces the Run button and then
        /// its caller decides whether it is enabled.
        /// </summary>
        FrameworkElement Card(Disk d, CheckKind kind, string title, string desc, FrameworkElement est, string blockedWhy,
                              UIElement extraButtons = null, FrameworkElement link = null)
        {
            // A finished check, another kind, or a check on another device leaves this card in its
            // idle form.
            bool thisCheck = check != null && !check.IsFinished && check.Kind == kind && SameDevice(check.Target, d);
            // Past results are hidden while this check runs.
            var last = thisCheck ? null : Last(d, kind);
            var head = Ui.Col(3,
                Ui.T(title, 15, Ui.Text, FontWeights.SemiBold),
                Ui.Wrap(desc, 12.5, Ui.Text2),
                thisCheck ? null : link != null ? Ui.M(Ui.HA(link, HorizontalAlignment.Left), 0, 4, 0, 0) : null);

            FrameworkElement button;
            if (thisCheck)
            {
                // Stop only sets CancelRequested, which the run itself has to notice; once the
                // check is abandoned the button reads "Given up" and is disabled.
                button = Ui.Btn(check.Abandoned ? "Given up" : "Stop", () => { if (check != null) { check.CancelRequested = true; } }, "danger-outline");
                button.IsEnabled = !check.Abandoned;
                // These fields keep the live controls so that RenderCheckLive can update them on
                // each tick without rebuilding the page.
                ckPhase = Ui.T(check.Phase, 13, Ui.Text);
                ckBytes = Ui.T("", 12.5, Ui.Text, mono: true);
                ckBar = new Border();
                ckWatchText = Ui.Wrap("", 13, Ui.WarnText);
                var giveUp = Ui.Btn("Give up", OnGiveUpCheck, "danger-outline");
                // The watchdog panel starts collapsed; RenderCheckLive shows it once Windows has
                // been silent for a minute.
                ckWatch = new Border
                {
                    Background = Ui.WarnBg, CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 8, 12, 8), Visibility = Visibility.Collapsed,
                    Child = Ui.Grid("*,auto", ckWatchText, Ui.M(Ui.VA(giveUp, VerticalAlignment.Center), 12, 0, 0, 0)),
                };
                head.Children.Add(Ui.M(Ui.Col(6, Ui.Grid("*,auto", ckPhase, ckBytes), ckBar, ckWatch), 0, 10, 0, 0));
                // Fills the new live controls straight away so the first frame does not show them
                // empty.
                RenderCheckLive();
            }
            else
            {
                // Running is blocked by a reason given by the caller, by another operation, by
                // demo mode or while a start is pending.
                bool blocked = blockedWhy != null || Busy || demo || starting;
                // The Run button carries a key made from the check kind, for example "run:Speed".
                FrameworkElement run = extraButtons as FrameworkElement ??
                    Ui.Key(Ui.Btn(last == null ? "Run" : "Run again", () => StartCheck(d, kind), "primary"), "run:" + kind.ToString());
                if (extraButtons == null)
                {
                    ((Button)run).IsEnabled = !blocked;
                    // Disabled buttons get the idle colours so that they do not switch to the
                    // theme's disabled look.
                    if (blocked) { ((Button)run).Background = Ui.BtnBg; ((Button)run).Foreground = Ui.Disabled; }
                }
                // Under the button goes the blocking reason if there is one, otherwise the
                // estimate.
                button = Ui.Col(4, Ui.HA(run, HorizontalAlignment.Right),
                                Ui.HA(blockedWhy != null ? Ui.T(blockedWhy, 11, Ui.WarnText, mono: true) : est, HorizontalAlignment.Right));
                if (last != null) { head.Children.Add(Ui.M(Result(last), 0, 10, 0, 0)); }
            }
            return Ui.M(Ui.Box(Ui.Grid("*,auto", head, Ui.M(Ui.VA(button, VerticalAlignment.Top), 20, 0, 0, 0)), Ui.Card, 8, new Thickness(18, 14, 18, 14)), 0, 0, 0, 8);
        }

        FrameworkElement FingerprintCard(Disk d, Speeds sp, bool usb2)
        {
            // Hashing files needs at least one partition with a root and a file system name that
            // isn't empty.
            bool readable = d.Data.Any(p => p.Root != null && p.FileSystem != "");
            bool blocked = Busy || demo || starting;
            var files = Ui.Btn("Files", () => StartCheck(d, CheckKind.Fingerprint), "",
                "SHA-256 of every file, saved as a report");
            var whole = Ui.Btn("Whole stick + files", () => StartCheck(d, CheckKind.Fingerprint, whole: true), "primary",
                "SHA-256 of every sector and every file");
            files.IsEnabled = !blocked && readable;
            // The whole-stick hash reads every sector and is allowed only with administrator
            // rights.
            whole.IsEnabled = !blocked && admin;
            // Disabled Buttons draw in the theme's own colours: tint them as idle ones instead.
            foreach (var b in new[] { files, whole })
            {
                if (!b.IsEnabled) { b.Background = Ui.BtnBg; b.Foreground = Ui.Disabled; }
            }
            var buttons = Ui.Row(8, files, whole);
            // The estimate is worked out for the whole-stick run and labelled as such, because
            // that is the longer of the two.
            var est = EstLabel(CheckRun.Estimate(CheckKind.Fingerprint, d, sp, usb2, out _, whole: true), 0, "Whole stick ");
            // No blocking reason is passed, and passing the buttons row stops Card from making its
            // own Run button.
            return Card(d, CheckKind.Fingerprint, "Fingerprint",
                "SHA-256 of every file (and of the whole stick, sector by sector), saved as a report. Shows later that nothing has changed.",
                est, null, buttons);
        }

        FrameworkElement Result(CheckRun r)
        {
            var p = new StackPanel();
            // Levels 3, 2 and 1 give red, warning and green; any other level keeps the normal text
            // colour. Each row below gets its own colour the same way.
            var brush = r.Level == 3 ? Ui.RedFg : r.Level == 2 ? Ui.WarnText : r.Level == 1 ? Ui.GreenText : Ui.Text;
            p.Children.Add(Ui.Row(8, Ui.T(r.Verdict, 14, brush, FontWeights.SemiBold),
                Ui.T(r.Finished.ToString("HH:mm") + " · took " + Ui.Dur(r.Elapsed), 12, Ui.Text2)));
            foreach (var row in r.Rows)
            {
                var b = row.Level == 3 ? Ui.RedFg : row.Level == 2 ? Ui.WarnText : row.Level == 1 ? Ui.GreenText : Ui.Text;
                Grid g = Ui.Grid("170,*", Ui.T(row.Key, 12.5, Ui.Text2), Ui.Wrap(row.Value, 12.5, b));
                g.Margin = new Thickness(0, 3, 0, 3);
                // A row with text to copy is rebuilt with a third column holding a Copy link.
                if (row.Copy != null)
                {
                    string c = row.Copy;
                    g = Ui.Grid("170,*,auto", Ui.T(row.Key, 12.5, Ui.Text2), Ui.Wrap(row.Value, 12.5, b),
                                Ui.Flat(Ui.T("Copy", 12, Ui.B("#86C5FA")), () => { try { Clipboard.SetText(c); Notice("Copied.", false); Render(); } catch (Exception) { } }));
                    g.Margin = new Thickness(0, 3, 0, 3);
                }
                p.Children.Add(g);
            }
            if (r.ReportPath != null)
            {
                string path = r.ReportPath;
                p.Children.Add(Ui.M(Ui.Row(12,
                    Ui.Flat(Ui.T("Open report", 12.5, Ui.B("#86C5FA")), () => { try { Process.Start("notepad.exe", "\"" + path + "\""); } catch (Exception) { } }),
                    Ui.Flat(Ui.T("Open folder", 12.5, Ui.B("#86C5FA")), () => { try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch (Exception) { } })), 0, 6, 0, 0));
            }
            if (r.Details.Count > 0)
            {
                // Details are joined one per line in a monospaced font and start folded away
                // inside an Expander.
                var tb = Ui.Wrap(string.Join("\n", r.Details), 11.5, Ui.Text2);
                tb.FontFamily = Ui.Mono;
                p.Children.Add(new Expander { Header = Ui.T("Details", 12.5, Ui.Text2), Content = Ui.M(tb, 0, 6, 0, 0),
                                              Margin = new Thickness(0, 6, 0, 0), Foreground = Ui.Text2 });
            }
            return p;
        }

        FrameworkElement EraseCard(Disk d, StickRecord rec, StepKind kind, string title, string desc, FrameworkElement est)
        {
            var head = Ui.Col(3, Ui.T(title, 15, Ui.Text, FontWeights.SemiBold), Ui.Wrap(desc, 12.5, Ui.Text2));
            string findings = null;
            // A last action whose text starts with this card's title is shown with how long ago it
            // ran; otherwise the capacity test card falls back to a stored "verified".
            if (rec != null && rec.LastAction.StartsWith(title)) { findings = rec.LastAction + " · " + History.Ago(rec.LastActionAt); }
            else if (rec != null && kind == StepKind.CapacityTest && rec.Capacity == "verified") { findings = "Verified: every sector works"; }
            // A fake verdict goes in front of any other finding, for example "Fake: <real size>
            // real · <last action>", with the uncertainty note when the reader could not tell
            // cards apart.
            if (rec != null && rec.Capacity == "fake")
            { findings = "Fake: " + Sizes.Short(rec.RealCapacity) + " real" + (rec.Uncertain ? " (uncertain: this reader can't tell cards apart)" : "") + (findings != null ? " · " + findings : ""); }
            // A suspected fake has no real size, so only the verdict and the optional notes are
            // shown.
            if (rec != null && rec.Capacity == "suspected")
            { findings = "Fake: real size not known" + (rec.Uncertain ? " (uncertain: this reader can't tell cards apart)" : "") + (findings != null ? " · " + findings : ""); }
            // Findings are red for a fake or suspected stick and green otherwise.
            if (findings != null) { head.Children.Add(Ui.M(Ui.T(findings, 13, rec.Capacity == "fake" || rec.Capacity == "suspected" ? Ui.RedFg : Ui.GreenText, FontWeights.SemiBold), 0, 8, 0, 0)); }

            // The first reason that applies is shown: missing administrator rights, then a
            // protected drive, then write protection.
            string blocked = !admin ? "Needs administrator" : d.Protected != null ? "Protected drive" : d.ReadOnly ? "Write-protected" : null;
            bool off = blocked != null || Busy || demo || starting;
            // The danger outline is used only when the button can be pressed.
            var erase = Ui.Key(Ui.Btn("Erase and test…", () => StartEraseCheck(d, kind, title), off ? "" : "danger-outline"), "erase:" + kind.ToString());
            erase.IsEnabled = !off;
            if (off) { erase.Background = Ui.BtnBg; erase.Foreground = Ui.Disabled; }
            var col = Ui.Col(4, Ui.HA(erase, HorizontalAlignment.Right),
                              Ui.HA(blocked != null ? Ui.T(blocked, 11, Ui.WarnText, mono: true) : est, HorizontalAlignment.Right));
            return Ui.M(Ui.Box(Ui.Grid("*,auto", head, Ui.M(Ui.VA(col, VerticalAlignment.Top), 20, 0, 0, 0)), Ui.Card, 8, new Thickness(18, 14, 18, 14)), 0, 0, 0, 8);
        }

        #endregion

        void StartCheck(Disk d, CheckKind kind, bool whole = false)
        {
            // Nothing starts with no drive, while another operation runs, in demo mode or during a
            // pending start.
            if (d == null || Busy || demo || starting) { return; }
            // The media facts at start are kept so a finished result can be tied to the same
            // media.
            check = new CheckRun(kind, d, whole) { ExpectedMedia = d.MediaFacts };
            if (kind == CheckKind.Speed) { check.ReadOnly = SpeedReadOnly(d); }
            // Clearing checkShown lets TickCheck file this run once it finishes.
            checkShown = false;
            Mark(check, d.Number);
            // As a background thread, the read-only check does not keep the process alive once the
            // window closes.
            new Thread(check.Run) { IsBackground = true, Name = "DriveSweep check" }.Start();
            Render();
        }

        /// <summary>The same drive as now, settled: no longer reading. null if the drive is gone.</summary>
        async Task<Disk> Settled(Disk d, int ms)
        {
            // The deadline is fixed when the call starts, so polling stops after ms milliseconds
            // at most, whatever the drive is doing.
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            for (;;)
            {
                // The drive is looked up again by Id on each pass, so the caller gets the
                // refreshed Disk instance or null once it is gone.
                var now = disks.FirstOrDefault(x => x.Id == d.Id);
                if (now == null || !Reading(now) || DateTime.Now >= until) { return now; }
                // Polls every 200 ms.
                await Task.Delay(200);
            }
        }

        async void StartEraseCheck(Disk d, StepKind kind, string title)
        {
            if (d == null || Busy || demo || !admin || starting) { return; }
            // A protected drive is refused with a notice naming the reason, before any dialog.
            if (d.Protected != null) { Notice("DriveSweep will not erase " + StickName(d) + ". " + d.Protected + ".", true); Render(); return; }
            // Same rule as Format: wait for any fact read on this drive to finish rather than failing the promise below.
            if (Reading(d))
            {
                // starting blocks every other Start button while the wait runs; the finally clears
                // it even if the wait throws.
                starting = true; this.Render();
                try { d = await Settled(d, 10000); } finally { starting = false; }
                // The drive may have gone, or another operation may have begun, during the wait.
                if (d == null || Busy) { this.Render(); return; }
            }
            // Media facts and the known-empty flag are captured before the confirmation so Recheck
            // can tell whether the drive changed while the dialog was open.
            string facts = d.MediaFacts;
            bool known = d.KnownEmpty;
            var stack = Ui.Col(8, Identity(d));
            foreach (var f in ContentAlerts(d, StickName(d)))
            {
                stack.Children.Add(f);
            }
            // The user has to type Token(d), for example "E" or "DISK 3", before the erase goes
            // ahead; cancelling returns with nothing changed.
            if (!Dialogs.ConfirmTyped(this, title + "?",
                "Everything on " + StickName(d) + " will be lost, and it is left with no partition table: format it afterwards to use it.",
                Token(d), "Erase and test", stack)) { return; }
            starting = true; this.Render(); (Disk current, string notice) r;
            try { r = await Recheck(d, facts, known); } finally { starting = false; }
            // A notice from Recheck means the drive is no longer what was confirmed, so the erase
            // stops here.
            if (r.notice != null) { Notice(r.notice, true); this.Render(); return; }
            // Checked again after the await, since a job may have started in the meantime.
            if (Busy || (job != null && !job.IsFinished)) { this.Render(); return; }
            var plan = Plan.Check(kind, d.Number, d.Size, History.SpeedsFor(d));
            // The job carries the captured media facts as ExpectedMedia.
            job = new Job(plan, d, plan.CheckName) { Counting = true, ExpectedMedia = facts };
            // Resets the finished-window state so CheckDoneView shows this job once it ends.
            jobDisk = d; jobDismissed = false; jobFinalRendered = false; jvMode = null;
            Mark(job, d.Number);
            // A foreground thread keeps the process alive until the erase and test finish, even if
            // the window closes.
            new Thread(job.Run) { IsBackground = false, Name = "DriveSweep check" }.Start();
            Render();
        }

        /// <summary>Changes only what has to change between ticks, so the page below doesn't flicker.</summary>
        void RenderCheckLive()
        {
            var c = check;
            // Returns early when no check is running or the card is not showing its live controls.
            if (c == null || ckBar == null) { return; }
            ckPhase.Text = c.Abandoned ? "Given up: waiting for Windows to let go of the stick. You can close DriveSweep." : c.Phase;
            double left = c.SecondsLeft();
            var parts = new List<string>();
            // The byte count is left out for file system and speed checks, and the rate is left
            // out for file system checks.
            if (c.Total > 0 && c.Kind != CheckKind.FileSystem && c.Kind != CheckKind.Speed) { parts.Add(Sizes.Short(c.Done) + " of " + Sizes.Short(c.Total)); }
            if (c.Bps > 0 && c.Kind != CheckKind.FileSystem) { parts.Add(Sizes.Speed(c.Bps)); }
            // A negative time left means there is no estimate; estimates at or above the upper
            // bound are not shown either.
            if (left >= 0 && left < 315000000) { parts.Add(MinSec(left) + " left · done " + Ui.ClockIn(left)); }
            ckBytes.Text = string.Join(" · ", parts);
            // A speed check measures its progress in time: 30 s elapsed with 90 s left gives 30 /
            // 120 = 0.25. The 0.001 floor keeps the divisor above zero at the very start.
            double target = c.Kind == CheckKind.Speed && left >= 0
                ? c.Elapsed / Math.Max(0.001, c.Elapsed + left)
                : c.Fraction;
            // The bar never runs backwards on the same check.
            if (!ReferenceEquals(ckFracFor, c)) { ckFracFor = c; ckFrac = 0; }
            // Taking the maximum holds the bar in place if the new fraction comes out lower.
            ckFrac = Math.Max(ckFrac, Ui.Clamp01(target));
            ckBar.Child = Ui.Progress(ckFrac, 6);

            // The Windows watchdog: the notice and its Give up button show after a minute.
            if (ckWatch != null)
            {
                double stale = Stale(c);
                // An abandoned check never shows the watchdog again.
                bool show = stale >= 60 && !c.Abandoned;
                ckWatch.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (show)
                {
                    ckWatchText.Text = WatchText(stale, c.WaitingFor);
                }
            }
        }

        /// <summary>
        /// Below 120 s the silence is given in rounded seconds, so 75.4 becomes "75 s"; from 120 s
        /// on, Ui.Dur formats it. The wait reason is added only when there is one.
        /// </summary>
        internal static string WatchText(double stale, string waitingFor) =>
            "Windows has not answered for " + (stale < 120 ? Math.Round(stale) + " s" : Ui.Dur(stale))
            + (string.IsNullOrEmpty(waitingFor) ? "" : " (waiting for: " + waitingFor + ")")
            + ". Unplug the stick if it does not continue.";

        void OnGiveUpCheck()
        {
            var c = check;
            // Returns without asking when there is no check, or it has finished or was already
            // abandoned.
            if (c == null || c.IsFinished || c.Abandoned) { return; }
            if (!Dialogs.Confirm(this, "Give up on the " + CheckRun.Name(c.Kind).ToLowerInvariant() + "?",
                "DriveSweep stops waiting for Windows. The check only reads, so the stick is as it was. "
                + "Unplug the stick; you can close DriveSweep afterwards.", "Give up")) { return; }
            if (c.IsFinished) { return; }    // it finished while the dialog was up
            // Abandoning is a state on the CheckRun, which RenderCheckLive reads to change the
            // phase text and hide the watchdog.
            c.Abandon();
            Render();
        }

        /// <summary>Called from the tick: notices the check finishing and keeps the card live.</summary>
        void TickCheck()
        {
            var c = check;
            if (c == null) { return; }
            // checkShown makes the filing below happen once for each finished run, even though the
            // tick keeps calling.
            if (c.IsFinished && !checkShown)
            {
                checkShown = true;
                // Stored against the device and the media fact, so the result is shown for what the drive is now.
                if (!results.TryGetValue(c.Target.Id, out var m) || !Disks.SameMedia(m.Item1, c.Target.MediaFacts))
                { m = (c.Target.MediaFacts, new Dictionary<CheckKind, CheckRun>()); results[c.Target.Id] = m; }
                // A new run of the same kind replaces the previous one.
                m.Item2[c.Kind] = c;
                CheckFinished(c);
                // On the Check page the result renders at once; elsewhere the render is left to
                // RenderSoon.
                if (workspace == "Check") { Render(); } else { RenderSoon(); }
                return;
            }
            if (!c.IsFinished)
            {
                // A running check keeps checkShown clear so that its end is noticed.
                checkShown = false;
                if (workspace == "Check") { RenderCheckLive(); }
            }
        }

        #region The finished window

        /// <summary>A finished check or test, in the same window the format uses.</summary>
        UIElement CheckDoneView(Job j)
        {
            var root = new StackPanel { Margin = new Thickness(24, 22, 24, 24) };
            // The test kind comes from the first quick probe or capacity test step in the plan;
            // any other plan counts as a full check.
            var kind = j.Plan.Steps.FirstOrDefault(s => s.Kind == StepKind.QuickProbe || s.Kind == StepKind.CapacityTest)?.Kind;
            bool quick = kind == StepKind.QuickProbe;

            // The banner colour is red only when something is broken or the drive is unreliable;
            // a stick that tests clean and full is the success a formatted stick gets.
            bool stopped = j.StoppedText != null;
            bool unreliable = j.Probe != null && j.Probe.Unreliable;
            // Bad sectors count only after a full capacity test has run.
            bool bad = !quick && j.CapacityTested && j.BadSectors > 0;
            // The verdict follows a fixed order: stopped, then unreliable, then unreadable
            // sectors, then the quick or full success.
            string verdict = stopped ? (j.FakeSuspected ? "Stopped: the stick is fake" : "Stopped")
                : unreliable ? "The stick is unreliable"
                : bad ? Sizes.Count(j.BadSectors) + " unreadable sectors"
                : quick ? "No sign of fake capacity" : "Real capacity: all of it works";
            // A stop is red only when the stick was already found to be fake; otherwise it shows
            // as a warning.
            var vb = stopped ? (j.FakeSuspected ? Ui.RedFg : Ui.WarnText) : (unreliable || bad) ? Ui.RedFg : Ui.GreenText;

            // The check mark appears only for a success.
            var verdictRow = Ui.Row(10, (stopped || unreliable || bad) ? null : Circle(Ui.Green, "✓", Ui.OnPart), Ui.T(verdict, 22, vb, FontWeights.SemiBold));
            var sub = stopped
                ? (j.FakeSuspected ? "The test had already found that this stick wraps around: it is fake. "
                   + "Its real size is not known because the test did not finish, so it is remembered as fake with an unknown real size. "
                   + "Don't use it for anything important. " : "") + j.StoppedText
                : unreliable ? j.Probe.BadSpots + " of " + j.Probe.Spots + " test blocks came back wrong, spread over the stick. "
                    + "That is a worn or broken stick rather than a fake one. Don't use it for anything important."
                : bad ? "Every sector was written and read back. Some could not be read: don't use the stick for anything important."
                : quick ? "All " + j.Probe.Spots + " test blocks came back right, spread over the whole " + Sizes.Exact(jobDisk.Size)
                    + ". Most fake sticks fail this. Only the full check proves every sector."
                : "Every sector of the " + Sizes.Exact(jobDisk.Size) + " was written and read back without errors.";
            root.Children.Add(verdictRow);
            root.Children.Add(Ui.M(Ui.Wrap(sub, 14, Ui.Text2), 0, 8, 0, 0));

            // The facts. Each included only when it is data rather than a placeholder.
            var rows = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            void fact(string k, string v) => rows.Children.Add(Ui.KV(k, v));
            fact("Check", j.Plan.CheckName + " · took " + Ui.Dur(j.Elapsed));
            // A stopped full test reports how far it read back cleanly, when that is above zero.
            if (stopped && !quick && j.TestedUpTo > 0) { fact("Read back without problems", "the first " + Sizes.Short(j.TestedUpTo)); }
            // The write speed drops its " MB/s" unit so the pair reads as one figure, for example
            // "20 / 30 MB/s".
            if (j.MeasuredWrite > 0) { fact("Measured write / read", Sizes.Speed(j.MeasuredWrite).Replace(" MB/s", "") + " / " + Sizes.Speed(j.MeasuredRead)); }
            // Every outcome leaves the stick blank, so this row is always shown.
            fact("The stick now", "Blank: no partition table");
            root.Children.Add(rows);

            var footer = Ui.Row(10,
                quick && !stopped && !unreliable ? Ui.Btn("Run the full check…", RunFullAfterQuick, "") : null,
                Ui.Btn("Back to Memory check", () => { jobDismissed = true; selId = null; workspace = "Check"; Render(); }, ""),
                Ui.Btn("Format…", () => { jobDismissed = true; removed = null; workspace = "Format"; Render(); }, "primary"));
            footer.HorizontalAlignment = HorizontalAlignment.Right;
            root.Children.Add(Ui.M(footer, 0, 20, 0, 0));
            return root;
        }

        /// <summary>The quick test after a clean one: the confirmation, then the full test, on the same stick.</summary>
        async void RunFullAfterQuick()
        {
            var was = jobDisk;
            jobDismissed = true;
            // The page switches to Check and the drive list is reloaded before the stick is looked
            // up again.
            workspace = "Check"; await LoadAsync();         // the stick's new identity arrives with the next refresh
            // The stick is found again with SameDevice rather than by Id, since the erase changed
            // how it identifies.
            var drive = disks.FirstOrDefault(x => SameDevice(x, was));
            if (drive == null) { Notice(StickName(was) + " is no longer connected.", true); RenderSoon(); return; }
            selId = drive.Id; removed = null; Render();
            // This goes through the full erase path, confirmation included, on the refreshed
            // drive.
            StartEraseCheck(drive, StepKind.CapacityTest, "Full real size check");
        }

        #endregion

        #region Names and profiles

        static string CustomName(string preset)
        {
            // "Current layout" and "Untitled" are not used as a base name, so either gives plain
            // "Custom layout".
            if (!string.IsNullOrEmpty(preset) && preset != "Current layout" && preset != "Untitled")
            {
                return "Custom layout, based on " + preset;
            }
            return "Custom layout";
        }

        static string StickName(Disk d)
        {
            if (d == null) { return "this stick"; }
            // A letter of 0 means no drive letter, so the disk number names it: "Disk 3" or "E:".
            return d.Letter == 0 ? "Disk " + d.Number : d.Letter + ":";
        }

        /// <summary>What has to be typed to confirm a destructive action on this stick.</summary>
        static string Token(Disk d)
        {
            if (d == null) { return ""; }
            // The typed token follows the same choice but in a different form: "DISK 3", or the
            // letter alone.
            return d.Letter == 0 ? "DISK " + d.Number : d.Letter.ToString();
        }

        long TotalFor(Disk d, Profile p)
        {
            // With no drive the profile's design total is used, or the fixed default when that is
            // not above zero.
            if (d == null) { return p.DesignTotal > 0 ? p.DesignTotal : 62700000000L; }
            long usable = Layout.Usable(d.Size, p.Scheme, d.LogicalSector);
            // A size limit applies only to the drive whose Key it was set for.
            if (fmt.Limit > 0 && fmt.LimitKey == d.Key)
            {
                // The limit, less 2 MiB, is cut to whole MB by integer division and
                // multiplication, then floored at 16 MB; it can only lower the usable size.
                usable = Math.Min(usable, Math.Max(16 * Sizes.MB, (fmt.Limit - 2 * Sizes.MiB) / Sizes.MB * Sizes.MB));
            }
            return usable;
        }

        static string LastFile { get { return Path.Combine(History.Folder, "last-profile.txt"); } }
        static string LastProfile()
        {
            // A missing file or a read error gives null; the saved name is trimmed of surrounding
            // whitespace.
            try { return File.Exists(LastFile) ? File.ReadAllText(LastFile).Trim() : null; }
            catch (Exception) { return null; }
        }

        List<Profile> Profiles()
        {
            // Profiles are read once and cached in the profiles field; when none load, the
            // built-ins are used.
            if (profiles == null)
            {
                profiles = Profile.All();
                if (profiles.Count == 0) { profiles = Profile.BuiltIns(); }
                // Naming them: "two of my profiles are not in the list" is unanswerable as a bug report.
                string sk = string.Join("; ", Profile.Skipped);
                // The notice repeats only when the list of skipped profiles differs from the one
                // last shown, and never in demo mode.
                if (!demo && sk != "" && sk != skippedShown)
                {
                    skippedShown = sk;
                    Notice("A saved profile could not be used and was left out: " + sk + ".", true);
                }
            }
            return profiles;
        }

        void LoadPreset(string name, Disk d)
        {
            // An unknown name falls back to the first built-in profile; the page edits the copy
            // returned by Clone.
            var p = (Profiles().FirstOrDefault(x => x.Name == name) ?? Profile.BuiltIns()[0]).Clone();
            if (!demo)
            {
                // Remembers the chosen name for LastProfile; a failure to write it is ignored and
                // the profile still loads.
                try { Directory.CreateDirectory(History.Folder); File.WriteAllText(LastFile, p.Name); }
                catch (Exception) { }
            }
            // A pending verify choice overrides the profile's setting once and is then cleared.
            if (fmt.WantVerify != null) { p.Verify = fmt.WantVerify; fmt.WantVerify = null; }
            fmt.Preset = p.Name; fmt.Modified = false;
            AdaptTo(p, d);
        }

        /// <summary>The stick's own setup, so a portable one edits what it shipped with.</summary>
        bool LoadCurrent(Disk d, bool quiet = false, bool first = false)
        {
            string why;
            // FromDisk returns null when it cannot build a profile, and can give a reason through
            // why even when it succeeds.
            var p = Profile.FromDisk(d, out why);
            if (p == null)
            {
                // A failure is reported only when neither quiet nor first is set; then a generic
                // message stands in if no reason was given.
                if (!quiet && !first) { Notice(why ?? "The drive's layout could not be read.", true); }
                return false;
            }
            fmt.Preset = "Current layout"; fmt.Modified = false; fmt.Sel = 0;
            AdaptTo(p, d);
            // A reason on success is shown as a notice that is not an error.
            if (why != null && !quiet) { Notice(why, false); }
            return true;
        }

        #endregion
    }
}
