/*
 * Runs the window's timer work and rebuilds its whole interface from the current fields. Each tick
 * calls TickOnce, which moves background slow reads along, clears busy marks left by finished
 * work, refreshes job and check progress, updates the sidebar rows in place, and handles a
 * deferred close, notices and a render that was held back. Render rebuilds the sidebar, header,
 * body and footer through RenderOnce from workspace, normalMode, job, check and the selected disk.
 * It waits while the mouse is captured or a text box has focus, runs again when called from inside
 * itself, and puts keyboard focus back by Uid afterward. The slow-read lists, busy marks and
 * rowParts are shared between the tick path and the render path.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Galnevan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Queues every listed disk that Reading still reports as unfinished and that has no run
        /// yet, then polls once so the first runs start now instead of on the next tick.
        /// </summary>
        void StartSlow()
        {
            slowQueue.Clear();
            foreach (Disk d in disks)
                if (Reading(d) && !slowRuns.Any(r => r.Item1.Target == d))
                    slowQueue.Add(d);
            PollSlow();
        }

        /// <summary>
        /// Runs in two passes each tick: first it retires finished runs, then it starts queued
        /// disks. Render is asked for only when a run ended or a start failed.
        /// </summary>
        void PollSlow()
        {
            // Keeps idle ticks cheap once every disk has left the slow-read cycle.
            if (slowRuns.Count == 0 && slowQueue.Count == 0) return;
            bool changed = false;
            // Walks backward so RemoveAt does not shift entries that have not been visited yet.
            for (int i = slowRuns.Count - 1; i >= 0; i--)
            {
                (Disks.SlowRun run, DateTime deadline) = slowRuns[i];
                // A run ends once it is Ready or its deadline has passed. For example, a run
                // started at 12:00:00.000 is left alone until 12:00:08.600 unless it reports Ready
                // sooner.
                if (!run.Ready && (DateTime.Now < deadline)) continue;
                // EndSlow is called only while the disk is still listed, and an exception is
                // logged rather than stopping the pass. The run is removed from slowRuns in either
                // case.
                if (disks.Contains(run.Target)) { try { Disks.EndSlow(run, 0); } catch (Exception ex) { App.Log(ex); } changed = true; }
                slowRuns.RemoveAt(i);
            }
            for (int i = slowQueue.Count - 1; i >= 0; i--)
            {
                Disk d = slowQueue[i];
                // Disks that were removed by a reload drop out of the queue without starting.
                if (!disks.Contains(d)) { slowQueue.RemoveAt(i); continue; }
                // Matches by Number and Path rather than by instance, so a disk object replaced by
                // a reload still waits for an unfinished run on the same device. It stays queued
                // and is tried again on a later poll.
                if (slowRuns.Any(r => !r.Item1.Ready && r.Item1.Target.Number == d.Number && r.Item1.Target.Path == d.Path)) continue;
                // Dequeued before BeginSlow, so a start that throws is not retried from the queue.
                slowQueue.RemoveAt(i);
                // A failed start sets SlowTimedOut, which makes Reading false, so StartSlow will
                // not queue that disk again.
                try { slowRuns.Add((Disks.BeginSlow(d, true, true, 8000, false), DateTime.Now.AddMilliseconds(8600))); }
                catch (Exception ex) { App.Log(ex); d.SlowTimedOut = true; changed = true; }
            }
            if (changed) RenderSoon();
        }

        /// <summary>
        /// A disk counts as being read until any one of these three flags is set.
        /// </summary>
        internal static bool Reading(Disk d) { return !d.SlowDone && !d.SlowTimedOut && !d.SlowSkipped; }

        ////////////////////////////////////////////////////////////////////

        internal void Notice(string text, bool warn = false)
        {
            // Only stores the message. It shows at the next render, and TickOnce clears it after
            // noticeUntil: a warning set at 12:00:00 lasts until 12:00:10, a plain notice until
            // 12:00:07.
            notice = text;
            noticeBad = warn;
            noticeUntil = DateTime.Now.AddSeconds(warn ? 10 : 7);
        }

        // ---- state ----
        bool Busy { get { return job != null && !job.IsFinished || check != null && !check.IsFinished; } }

        /// <summary>
        /// Compares Number, Serial and Size instead of references, so a Disk object rebuilt by a
        /// later reload is still recognised as the job's or check's device. Either side null gives
        /// false.
        /// </summary>
        internal static bool SameDevice(Disk a, Disk b)
        {
            return a != null && b != null && a.Number == b.Number && a.Serial == b.Serial && a.Size == b.Size;
        }

        bool IsJobDisk(Disk d) { return job != null && !job.IsFinished && SameDevice(d, jobDisk); }
        bool IsCheckDisk(Disk d) { return check != null && !check.IsFinished && SameDevice(d, check.Target); }
        /// <summary>
        /// Disks.IsBusy reflects the flags that Mark sets. It is not consulted in demo mode, so
        /// only the job and check count there.
        /// </summary>
        bool IsBusyDisk(Disk d) { return IsJobDisk(d) || IsCheckDisk(d) || !demo && Disks.IsBusy(d.Number); }
        /// <summary>
        /// An empty UsbId never matches, so drives without one are never grouped with others. The
        /// comparison ignores case.
        /// </summary>
        static bool SameUsb(Disk a, Disk b) { return a != null && b != null && a.UsbId != "" && string.Equals(a.UsbId, b.UsbId, StringComparison.OrdinalIgnoreCase); }

        // A drive can be removed safely only when nothing is happening on any drive
        // in the same card reader or USB device.
        bool CanEject(Disk d, out string why)
        {
            // In demo mode eject is refused with why left null, so the button is disabled and its
            // tooltip falls back to the default text.
            why = null;
            if (demo) return false;
            // "checked" covers a running check and a check-only job; any other busy state reads as
            // being formatted. Here && binds tighter than ||.
            if (IsBusyDisk(d)) { why = "Can't eject while it is being " + ((IsCheckDisk(d) || IsJobDisk(d) && job.Plan.CheckOnly) ? "checked" : "formatted"); return false; }
            // Tests listed drives and also the job and check targets directly, so a target that is
            // no longer in disks still blocks its USB siblings.
            if (disks.Any(x => x != d && IsBusyDisk(x) && SameUsb(x, d)) || job != null && !job.IsFinished && SameUsb(jobDisk, d) || check != null && !check.IsFinished && SameUsb(check.Target, d))
            { why = "Can't eject now: it is in the same card reader or USB device as a drive that is being worked on"; return false; }
            // Checked after the busy tests, so a busy drive reports why it is busy rather than
            // that it is protected.
            if (d.Protected != null) { why = "DriveSweep doesn't eject this drive: " + d.Protected; return false; }
            return true;
        }

        // ---- safety: what is being read and written blocks ejection ----
        void Mark(Watched w, uint number) { if (demo) return; Disks.SetBusy(number, true); marks.Add((w, number)); }
        /// <summary>
        /// Clears each disk's busy flag once the Job or CheckRun that marked it has finished. Any
        /// other Watched type never counts as done, so its mark stays. Walks backward because
        /// entries are removed during the loop.
        /// </summary>
        void ReleaseMarks()
        {
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                (Watched w, uint number) = marks[i];
                bool done = w is Job j ? j.IsFinished : (w is CheckRun z && z.IsFinished);
                if (!done) continue;
                Disks.SetBusy(number, false);
                marks.RemoveAt(i);
            }
        }

        // How long since there was anything worth reporting.
        // Demo mode reports demoStale.
        double Stale(Watched w)
        {
            // No watched work means nothing is stale.
            if (w == null) return 0;
            // A negative demoStale falls through to the real clock even in demo mode.
            if (demo && demoStale >= 0) return demoStale;
            try
            {
                // Clamped so a LastProgress later than now yields 0 rather than a negative age.
                // Any exception here also yields 0.
                return Math.Max(0, (DateTime.Now - w.LastProgress).TotalSeconds);
            }
            catch (Exception) { return 0; }
        }

        void Tick()
        {
            // An exception ends the rest of this tick's steps but is logged instead of escaping to
            // the caller.
            try { TickOnce(); } catch (Exception ex) { App.Log(ex); }
        }

        void TickOnce()
        {
            // Slow reads and marks are settled first so that SubText and CanEject further down see
            // current state.
            PollSlow();
            ReleaseMarks();
            if (job != null && !jobDismissed)
            {
                // The live job view is refreshed in Format, Check or normal mode. Elsewhere the
                // job keeps running and only its finish is handled.
                if (workspace == "Format" || workspace == "Check" || normalMode)
                    RenderJobLive();
                // jobFinalRendered makes JobFinished and the reload run once per job, even though
                // IsFinished stays true on every later tick.
                if (job.IsFinished && !jobFinalRendered) { jobFinalRendered = true; JobFinished(job); Load(); }
            }
            TickCheck();
            UpdateRowsLive();
            UpdateShutdownBlock();

            // After a drive was taken out from under a job, give the work a few seconds to
            // notice (the stuck alert may take over the window), then close.
            if (closeWhenStopped != null)
            {
                bool finished = (job == null || job.IsFinished) && (check == null || check.IsFinished);
                // Closes once all work has stopped or 5 seconds have passed. For example, if the
                // close was requested at 12:00:00 and the job still runs at 12:00:05, the window
                // closes anyway.
                if (finished || (DateTime.Now - (DateTime)closeWhenStopped).TotalSeconds >= 5)
                {
                    // Only an unfinished check is abandoned here. The job is left as it is.
                    if (check != null && !check.IsFinished) check.Abandon();
                    closeWhenStopped = null;
                    exitApproved = true;
                    Close();
                    // Nothing else in the tick is needed once the window is closing.
                    return;
                }
            }

            // Clock now and then (Format only, and not while a job is shown); estimates in Check.
            if ((DateTime.Now - lastClock).TotalSeconds >= 15 && workspace == "Format")
                if (job == null || jobDismissed) { lastClock = DateTime.Now; RefreshClock(); }
            // estTicks advances on every tick in any workspace, so estimates run on every fourth
            // tick while Check is open. The first call after switching to Check may therefore come
            // sooner than four ticks.
            if (++estTicks % 4 == 0 && workspace == "Check")
            {
                UpdateEstimates();
            }
            // Re-renders so the expired banner actually disappears.
            if (notice != null && DateTime.Now > noticeUntil) { notice = null; RenderSoon(); }
            // Runs a render held back by CanRenderNow as soon as the user lets go.
            if (renderPending && CanRenderNow()) { renderPending = false; Render(); }
        }

        // ---- render ----
        internal void RenderSoon()
        {
            // Unlike Render, this defers while the user is interacting, and the timer picks it up
            // later.
            if (CanRenderNow()) Render();
            else renderPending = true;
        }

        // Do not rebuild the window under the mouse button or under a text box.
        bool CanRenderNow()
        {
            // The mouse held down, or the keyboard in a text box. The
            // confirmation box is exempt: it is re-read on every press, so the panel must
            // be able to rebuild around it while it is being typed into.
            return Mouse.Captured == null && !(Keyboard.FocusedElement is TextBox tb && tb.Uid != "confirm");

        }

        internal void Render()
        {
            // Re-entrancy is deferred, not dropped: a render triggered while one
            // is running (typing into a box replaces its focused element), and a render
            // that was held back because the mouse was down, must still happen — otherwise
            // the window keeps showing stale state until the next timer tick.
            if (rendering) { renderAgain = true; return; }
            // Clearing renderPending here means a deferred render is already satisfied by this
            // pass.
            rendering = true;
            renderPending = false;
            IInputElement focusNow = Keyboard.FocusedElement;
            string focusUid = null;
            // Only a focused element inside this window is remembered, and by Uid, since
            // RenderOnce replaces the element objects.
            try { if (focusNow is UIElement ue && IsAncestorOf(ue)) focusUid = ue.Uid; }
            catch (Exception) { }
            // -1 marks that the focus was not in a text box, so there is no caret position to
            // restore.
            int caret = (focusNow as TextBox)?.CaretIndex ?? -1;
            try
            {
                // A Render call made during RenderOnce only sets renderAgain. The loop then runs
                // RenderOnce again, so a change made mid-build is still drawn.
                do
                {
                    renderAgain = false;
                    // The finally below resets rendering even if this throws, so later renders are
                    // not blocked for good.
                    RenderOnce();
                } while (renderAgain);
            }
            finally { rendering = false; }
            // Input priority runs after the dispatcher's layout and render work, so the rebuilt
            // tree exists when focus is looked up.
            if (!string.IsNullOrEmpty(focusUid))
                Dispatcher.BeginInvoke(new Action(() => RestoreFocus(focusUid, caret)), DispatcherPriority.Input);
        }

        void RestoreFocus(string key, int caret)
        {
            try
            {
                // Nothing to do when the element with this Uid already has focus.
                if (Keyboard.FocusedElement is UIElement f && f.Uid == key && IsAncestorOf(f)) return;
                UIElement c = Find(root, key);
                if (c == null || !c.IsVisible || !c.Focusable) return;
                c.Focus();
                // The caret is clamped to the new text. Caret 12 in a text of 5 characters becomes
                // 5, and -1 puts it at the end.
                if (c is TextBox tb) tb.CaretIndex = caret >= 0 ? Math.Min(caret, tb.Text.Length) : tb.Text.Length;
            }
            catch (Exception) { }
        }

        static UIElement Find(DependencyObject o, string key)
        {
            // Depth-first over the logical tree, so with duplicate Uids the first one found wins.
            if (o is UIElement ue && ue.Uid == key) return ue;
            foreach (object child in LogicalTreeHelper.GetChildren(o))
                if (child is DependencyObject d) { UIElement f = Find(d, key); if (f != null) return f; }
            return null;
        }

        // The window's outline, and the glow when it is focused.
        void PaintFrame()
        {
            Color m = Brand.MintC;
            // Each mint channel is scaled to 72%, so a channel of 200 becomes 144.
            Color rail = Color.FromRgb((byte)(m.R * 0.72), (byte)(m.G * 0.72), (byte)(m.B * 0.72));
            // Nearly opaque while the window is active, much fainter otherwise.
            frame.BorderBrush = new SolidColorBrush(Color.FromArgb(IsActive ? (byte)230 : (byte)110, rail.R, rail.G, rail.B));
            bool maxed = WindowState == WindowState.Maximized;
            // A maximized window drops the border and the rounding.
            frame.BorderThickness = new Thickness(maxed ? 0 : 2);
            frame.CornerRadius = new CornerRadius(rounded && !maxed ? 8 : 0);
            ClipRoot();
        }

        // Everything inside the frame shares its corner radius, so the mint frame
        // never shows a square edge.
        void ClipRoot()
        {
            // Before the first layout ActualWidth is 0, so the clip waits for a later call.
            if (!rounded || WindowState == WindowState.Maximized || root.ActualWidth <= 0)
            { root.Clip = null; return; }
            // A radius of 6 matches the inside edge of the frame's 8 radius minus its 2 pixel
            // border.
            root.Clip = new RectangleGeometry(
                new Rect(0, 0, root.ActualWidth, root.ActualHeight), 6d, 6d);
        }

        void RenderOnce()
        {
            jvMode = null;
            Ui.SetTheme(normalMode ? "mint" : "orange");
            // The title icon is rebuilt only when the theme differs from the one it was last drawn
            // with.
            if (iconTheme != Ui.Theme) { iconTheme = Ui.Theme; titleIcon.Content = Brand.Symbol(18, Ui.TitleBg, false); }
            PaintFrame();
            RenderSidebar();
            RenderModeSwitch();
            sideCol.Width = new GridLength(normalMode ? 0 : 232);
            if (sideBox != null) sideBox.Visibility = normalMode ? Visibility.Collapsed : Visibility.Visible;

            // These footers are cleared before the views are built, so only a footer set during
            // this pass can reach footer.Content.
            fmtFooter = null;
            inspFooter = null;
            Disk d = Selected;
            UIElement content;
            string title, note;
            UIElement action = null;
            // The job view covers Format, Check only for a check-only job, and normal mode.
            // Dismissing the job hides it.
            bool jobOn = job != null && !jobDismissed && (workspace == "Format" || workspace == "Check" && job.Plan.CheckOnly || normalMode);
            nFooter = null;

            CloseMenuForRender();

            if (normalMode)
            {
                title = note = "";
                content = jobOn ? NormalJobView() : NormalView();
            }
            else if (workspace == "History")
            {
                title = "History";
                note = HistoryTitle();
                content = HistoryView();
            }
            else if (jobOn)
            {
                content = JobView(out title, out note, out action);
            }
            else
            {
                // A removed drive is shown when nothing is selected, except while Format targets
                // no drive for profile editing.
                if (d == null && removed != null
                    && !(workspace == "Format" && fmt.TargetId == "none"))
                { title = workspace == "Check" ? "Memory check" : workspace; note = StickName(removed) + " was removed"; content = RemovedView(removed); }
                else if (workspace == "Check")
                {
                    title = "Memory check";
                    note = d == null ? "No drive selected" : ((d.Letter != 0 ? d.Letter + ": " : "") + d.Name);
                    content = CheckView(d, out action);
                }
                else if (workspace == "Format")
                {
                    content = FormatView(d, out action);
                    // With no target drive, Format is always in profile editing.
                    bool profileEditing = fmt.ProfileMode || fmt.TargetId == "none" || d == null;
                    bool adapted = fmt.Modified || fmt.Preset == "Current layout";
                    // An unmodified preset on a drive gives "Format with profile" with the preset
                    // name as the note. A modified one gives "Format" with CustomName of the
                    // preset.
                    title = profileEditing ? "Edit profile" : (adapted ? "Format" : "Format with profile");
                    note = fmt.Prof == null ? ""
                                  : (!fmt.Modified ? fmt.Preset
                                         : (profileEditing ? "Unsaved profile" : CustomName(fmt.Preset)));
                }
                else if (d == null) { title = "Inspect"; note = "No drive selected"; content = EmptyView(); }
                else
                {
                    title = "Inspect";
                    // A disk with no partition style that is known to be empty, numbered 3, reads
                    // "Disk 3 (blank)".
                    note = d.Letter != 0 ? "Removable drive " + d.Letter + ":" :
                           ("Disk " + d.Number + (d.Style == 0 ? (d.KnownEmpty ? " (blank)" : " (no partition table)") : ""));
                    content = InspectView(d);
                }
            }

            titleText.Text = normalMode ? "DriveSweep" : "DriveSweep · " + (workspace == "Check" ? "Memory check" : workspace);
            footer.Content = normalMode ? nFooter : (jobOn ? null : (workspace == "Format" ? fmtFooter : (workspace == "Inspect" ? inspFooter : null)));
            header.Visibility = normalMode ? Visibility.Collapsed : Visibility.Visible;
            if (maxGlyph != null) maxGlyph.Visibility = normalMode ? Visibility.Collapsed : Visibility.Visible;

            var hg = new Grid();
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hg.ColumnDefinitions.Add(new ColumnDefinition());
            // The title and note go in the auto column, and the action is pushed right in the star
            // column. The cast requires the action to be a FrameworkElement.
            hg.Children.Add(Ui.Col(2, Ui.Label(title), Ui.Semi(note, 20)));
            if (action != null)
            {
                FrameworkElement fe = (FrameworkElement)action;
                fe.HorizontalAlignment = HorizontalAlignment.Right;
                fe.VerticalAlignment = VerticalAlignment.Center;
                fe.Margin = new Thickness(28, 0, 0, 0);
                Grid.SetColumn(fe, 1);
                hg.Children.Add(fe);
            }
            header.Child = hg;


            // The notice banner is stacked above whatever content this pass chose.
            if (notice != null) { var nb = new Border { Child = Ui.Wrap(notice, 13, noticeBad ? Ui.RedFg : Ui.GreenText), Background = noticeBad ? Ui.RedBg : Ui.GreenBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8, 14, 8), Margin = normalMode ? new Thickness(20, 14, 20, 0) : new Thickness(24, 16, 24, 0) }; content = new StackPanel { Children = { nb, content } }; }

            // The scroll offset is kept so that replacing the body does not jump back to the top.
            double pos = scroll.VerticalOffset;
            body.Content = content;
            scroll.ScrollToVerticalOffset(pos);
        }

        UIElement RemovedView(Disk gone)
        {
            var s = new StackPanel { Margin = new Thickness(32, 28, 32, 32) };
            s.Children.Add(Ui.T(StickName(gone) + " " + gone.Name + " was removed", 22, Ui.Text, FontWeights.SemiBold));
            // The last sentence depends on whether any other drives are still listed.
            s.Children.Add(Ui.M(Ui.Wrap("The " + Sizes.SoldAs(gone.Size) + " drive you had chosen is no longer connected. DriveSweep has not chosen another drive for you." + (disks.Count > 0 ? " Choose one on the left, or insert it again." : " Insert it again to go on."), 14, Ui.Text2), 0, 8, 0, 0));
            return s;
        }

        // -------- sidebar --------
        void RenderSidebar()
        {
            // rowParts is refilled by DriveRow, so UpdateRowsLive only touches rows that are
            // currently shown.
            sidebar.Children.Clear();
            rowParts.Clear();
            var hdr = Ui.M(new Grid(), 10, 0, 4, 4);
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var heading = Ui.Label("Drives"); heading.VerticalAlignment = VerticalAlignment.Center;
            hdr.Children.Add(heading);
            // Kept in a field so UpdateRowsLive can recolour it while loading without a rebuild.
            refreshIcon = new TextBlock { Text = "\uE72C", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13,
                Foreground = loading ? Ui.Accent : Ui.Muted, Padding = new Thickness(6, 4, 6, 4) };
            var refresh = Ui.Key(Ui.Flat(refreshIcon, () => Load(), "Read the drives again"), "refresh");
            Grid.SetColumn(refresh, 1);
            hdr.Children.Add(refresh);
            sidebar.Children.Add(hdr);
            if (disks.Count == 0)
            {
                var dash = new System.Windows.Shapes.Rectangle { StrokeDashArray = new DoubleCollection { 3, 3 },
                    Stroke = Ui.A("#FFFFFF", 0.18), StrokeThickness = 1, RadiusX = 6, RadiusY = 6 };
                var g = new Grid();
                g.Children.Add(dash);
                // "Looking" is shown only during the first load. Later empty loads say that none
                // are connected.
                g.Children.Add(new Border { Padding = new Thickness(10, 9, 10, 9), Child = Ui.T(loading && firstLoad ? "Looking for USB sticks…" : "No USB sticks connected", 12.5, Ui.Muted) });
                sidebar.Children.Add(g);
            }
            foreach (var d in disks) sidebar.Children.Add(DriveRow(d));
            sidebar.Children.Add(Ui.M(Ui.Label("Workspace"), 10, 26, 10, 8));
            foreach (var w in new[] { "Inspect", "Check", "Format", "History" })
            {
                bool on = workspace == w;
                var l = Ui.T(w == "Check" ? "Memory check" : w, 13.5, on ? Ui.OnTint : Ui.Muted, on ? FontWeights.SemiBold : FontWeights.Normal);
                var c = new Grid();
                c.Children.Add(new Border { Background = on ? Ui.AccentTint : Brushes.Transparent, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Child = l });
                if (on) c.Children.Add(new Border { Width = 3, Background = Ui.Accent, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 4, 0, 4) });
                // The "ws:" Uid lets RestoreFocus find the same workspace button after a rebuild.
                string wc = w; sidebar.Children.Add(Ui.Key(Ui.M(Ui.Flat(c, () => Go(wc)), 0, 0, 0, 3), "ws:" + w));
            }
            if (Disks.Lab) sidebar.Children.Add(Ui.M(Ui.Wrap("Lab mode: virtual disks are listed as sticks.", 11.5, Ui.WarnText), 10, 20, 10, 0));
            if (!admin) sidebar.Children.Add(Ui.M(Ui.Wrap("Not running as administrator: you can inspect sticks but not format them.", 11.5, Ui.WarnText), 10, 20, 10, 0));
            // Demo mode never shows a problem from history.
            var hist = demo ? null : History.LastProblem;
            if (hist != null) sidebar.Children.Add(Ui.Tip(Ui.M(Ui.Wrap(hist, 11, Ui.WarnText), 10, 16, 10, 0), "History and logs are kept in " + History.Folder));
            sidebar.Children.Add(Ui.M(Ui.HA(Ui.Flat(Ui.T("About DriveSweep " + Version, 11, Ui.Disabled), () => About.Show(this), "Version, contact and where your data is stored"), HorizontalAlignment.Left), 10, 24, 10, 0));
            sidebar.Children.Add(Ui.M(Ui.HA(Ui.Flat(Ui.T("Cymeren Productions AB", 10.5, Ui.Disabled), ShowCredits, "Credits"), HorizontalAlignment.Left), 10, 2, 10, 0));
        }

        FrameworkElement DriveRow(Disk d)
        {
            bool on = d.Id == selId;
            var num = Ui.T(d.Letter != 0 ? d.Letter + ":" : "#" + d.Number, 13, on ? Ui.OnTint : Ui.Text, FontWeights.SemiBold, true); num.Width = 30;
            var name = Ui.Wrap(d.Name, 13, Ui.Text); if (on) name.FontWeight = FontWeights.SemiBold;
            name.MaxHeight = 36;
            Brush subBrush; var sub = Ui.Wrap(SubText(d, on, out subBrush), 11, subBrush);
            var info = Ui.Col(1, name, sub);
            var eject = new Button { Content = Ui.HA(Ui.T("⏏", 12, Ui.Muted), HorizontalAlignment.Center), Style = (Style)FindResource("Btn"), Width = 26, Height = 26, Padding = new Thickness(0) };
            // The why text from CanEject becomes the tooltip, so a disabled button explains
            // itself.
            string why; eject.IsEnabled = CanEject(d, out why); Ui.Tip(eject, why ?? "Eject safely");
            // Marked handled so the click does not also reach the row's Pick around it.
            eject.Click += (s, e) => { e.Handled = true; Eject(d); };
            // Registered so UpdateRowsLive can refresh this row's subtitle and eject button
            // without a full render.
            rowParts.Add((d, sub, eject));
            var inner = Ui.Grid("30,*,auto", num, Ui.M(info, 4, 0, 6, 0), Ui.VA(eject, VerticalAlignment.Center));
            // Mint accent bar + tint + border for the selected drive.
            var rowG = new Grid();
            rowG.Children.Add(new Border { Background = on ? Ui.AccentTint : Brushes.Transparent, BorderBrush = on ? Ui.AccentA(0.65) : Brushes.Transparent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 7, 8), Child = inner });
            if (on) rowG.Children.Add(new Border { Width = 4, Background = Ui.Accent, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 7, 0, 7) });
            var b = Ui.M(Ui.Flat(rowG, () => Pick(d.Id)), 0, 0, 0, 4);
            return Ui.Key(b, "drive:" + d.Id);
        }

        /// <summary>
        /// Choosing a different drive clears any typed confirmation, so a confirmation cannot carry
        /// over to another drive.
        /// </summary>
        void Pick(string id)
        { if (id != selId) { fmt.Confirm = ""; fmt.ConfirmId = null; fmt.ConfirmFacts = null; }
          // History has no drive view, so picking a drive moves to Inspect.
          selId = id; removed = null; if (workspace == "History") workspace = "Inspect"; fmt.TargetId = null; Render(); }

        string SubText(Disk d, bool on, out Brush fg)
        {
            fg = Ui.Text2;
            string size = Sizes.SoldAs(d.Size);
            // Checks run in priority order: job, check, protected, format target, reading,
            // offline, contents. A job at Overall 0.437 reads "size · formatting 43%".
            if (IsJobDisk(d)) return size + " · " + (job.Abandoned ? "given up" : (job.Plan.CheckOnly ? "checking " : "formatting ") + Pct(job.Overall) + "%");
            if (IsCheckDisk(d)) return size + " · " + CheckRun.Name(check.Kind).ToLowerInvariant() + " " + Pct(check.Fraction) + "%";
            if (d.Protected != null) { fg = Ui.WarnText; return size + " · protected"; }
            if (workspace == "Format" && on) return size + " · format target";
            if (Reading(d)) return size + " · reading…";
            if (d.Offline) { fg = Ui.WarnText; return size + " · offline"; }
            return size + " · " + ContentShort(d);
        }

        /// <summary>
        /// Floors the value, so 0.999 shows 99 and 100 appears only at a full fraction. Values
        /// outside 0 to 1 are clamped.
        /// </summary>
        static string Pct(double f) { return Math.Floor(Ui.Clamp01(f) * 100).ToString("0"); }

        internal static string ContentShort(Disk d)
        {
            // A disk with no style and no parts reads as blank, as the sniffed text when there is
            // any, or as no partition table.
            if (d.Style == 0 && d.Parts.Count == 0) return d.KnownEmpty ? "blank" : (Sniff.NotBlank(d.Sniffed) ? d.Sniffed : "no partition table");
            // Uses a partition's Kind where its FileSystem is empty, and at most two distinct
            // names: "StyleName · A + B".
            var kinds = d.Data.Select(p => p.FileSystem == "" ? p.Kind : p.FileSystem).Distinct().Take(2).ToList();
            return d.StyleName + (kinds.Count > 0 ? " · " + string.Join(" + ", kinds) : "") + (d.KnownEmpty ? " · empty" : "");

        }

        void UpdateRowsLive()
        {
            if (refreshIcon != null) refreshIcon.Foreground = loading ? Ui.Accent : Ui.Muted;
            // Each property is assigned only when it changed, which avoids needless WPF
            // invalidation on every tick.
            foreach (var (d, sub, eject) in rowParts)
            {
                Brush fg;
                string s = SubText(d, d.Id == selId, out fg);
                if (sub.Text != s) sub.Text = s;
                // Brushes are compared by identity, matching the instances that SubText returns.
                if (!ReferenceEquals(sub.Foreground, fg)) sub.Foreground = fg;
                string why; bool can = CanEject(d, out why);
                string tip = why ?? "Eject safely";
                if (eject.IsEnabled != can) eject.IsEnabled = can;
                if (!Equals(eject.ToolTip, tip)) eject.ToolTip = tip;

            }
        }

        internal void Go(string w)
        { workspace = w; if (w == "Format") profiles = null; Render(); }

    }
}
