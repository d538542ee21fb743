/*
 * Builds the Format screen's partition table, starts an erase or check job, and draws the job's
 * screens. A start click first checks the typed confirmation and the drive's state on the UI
 * thread. Recheck then looks the drive up again off the UI thread, and only then does StartJob run
 * the Job on its own thread. While the job runs, JobView picks one screen from the job's flags and
 * records it in jvMode. RenderJobLive uses jvMode to update the named jv* controls in place, and
 * calls Render to rebuild the view when the job moves to a different screen.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galnevan
{
	public partial class MainWindow
	{
		/// <summary>
		/// Lays out one header row and then one row per partition, in the order of d.Parts. Row
		/// numbers count from 1 because the header takes row 0.
		/// </summary>
		private FrameworkElement PartTable(Disk d)
		{
			var g = new Grid();
			// Puts an element in a column and row of the grid being built; every cell goes through
			// this helper.
			void Put(FrameworkElement e, int col, int r)
			{
				Grid.SetColumn(e, col);
				Grid.SetRow(e, r);
				g.Children.Add(e);
			}
			string[] heads = { "#", "Label", "Type", "FS", "Size", "Used", "Cluster", "Offset", "Shown" };
			// Widths above 10 are fixed pixels and the rest are star weights. The "#" column is 40
			// px wide, and the others share the remaining width in proportion, so Type (2.6) gets
			// about three times the width of Size (0.9).
			double[] widths = { 40, 1.1, 2.6, 0.9, 0.9, 0.9, 0.8, 0.9, 0.8 };
			foreach (double w in widths)
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 10 ? new GridLength(w) : new GridLength(w, GridUnitType.Star) });
			g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			for (int c = 0; c < heads.Length; c++)
			{
				var h = Ui.Label(heads[c]);
				// Only the first column gets an 18 px left inset, which matches the row numbers
				// below it.
				h.Margin = new Thickness(c == 0 ? 18 : 0, 12, 8, 12);
				Put(h, c, 0);
			}
			int row = 0;
			foreach (var p in d.Parts)
			{
				row++;
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				// The divider sits in the same row as that partition's cells and spans every
				// column, so its top border separates this row from the one above.
				var line = new Border { BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 1, 0, 0) };
				Grid.SetRow(line, g.RowDefinitions.Count - 1);
				Grid.SetColumnSpan(line, heads.Length);
				g.Children.Add(line);
				// Slots 0 and 2 stay null because the row number and the type text are built
				// separately below. Used is shown only when the volume reports a size above zero.
				// Offsets of at least 1 MiB are shown in MiB (1048576 → "1 MiB") and smaller ones
				// in KiB (32256 → "31 KiB"), both rounded down by the shift. The last column shows
				// the drive letter, "hidden" when the partition has no default letter or is
				// hidden, or "no" otherwise.
				var cells = new [] {
					null, p.Label == "" ? "-" : p.Label, null, p.FileSystem == "" ? "-" : p.FileSystem,
					Sizes.Short((long)p.Size), p.Vol != null && p.Vol.Size > 0 ? Sizes.Short((long)p.Used) : "-",
					p.Vol != null && p.Vol.Cluster > 0 ? Sizes.Cluster(p.Vol.Cluster) : "-",
					p.Offset >= Sizes.MiB ? (p.Offset >> 20) + " MiB" : (p.Offset >> 10) + " KiB",
					p.Letter != 0 ? (p.Letter + ":") : (p.NoDefaultLetter || p.Hidden ? "hidden" : "no"),
				};
				var num = Ui.T(row.ToString(), 13, Ui.Text2);
				Put(Ui.M(num, 18, 12, 0, 12), 0, row);
				var name = Ui.T(cells[1], 13, Ui.Text, FontWeights.SemiBold);
				Put(Ui.M(name, 0, 12, 8, 12), 1, row);
				// Without a GPT type, the type text and kind share one line. With a GPT type, the
				// kind goes on a line of its own only when there is no file system.
				var typ = Ui.Wrap(p.GptType == "" ? (p.TypeText + "  " + p.Kind) : ((p.FileSystem == "" ? (p.Kind + "\n") : "") + p.TypeText), 11.5, Ui.Text2);
				typ.FontFamily = Ui.Mono;
				Put(Ui.M(typ, 0, 10, 12, 10), 2, row);
				// This runs after the block has been added to the grid; it changes the same
				// object, so the note still shows.
				if (p.Note != null) typ.Text += "\n" + p.Note;
				Put(Ui.M(Ui.T(cells[3], 12.5, Ui.Text, null, true), 0, 12, 8, 12), 3, row);
				Put(Ui.M(Ui.T(cells[4], 12.5, Ui.Text, null, true), 0, 12, 8, 12), 4, row);
				Put(Ui.M(Ui.T(cells[5], 12.5, Ui.Text, null, true), 0, 12, 8, 12), 5, row);
				Put(Ui.M(Ui.T(cells[6], 12.5, Ui.Text, null, true), 0, 12, 8, 12), 6, row);
				Put(Ui.M(Ui.T(cells[7], 12.5, Ui.Text, null, true), 0, 12, 8, 12), 7, row);
				// A partition with no letter gets the secondary colour, so that only mounted
				// partitions stand out.
				Put(Ui.M(Ui.T(cells[8], 12.5, p.Letter != 0 ? Ui.Text : Ui.Text2, null, true), 0, 12, 8, 12), 8, row);
			}
			return Ui.Box(g, Ui.Card, 8, new Thickness(0, 0, 0, 4));
		}

		private void StartJobClick() { StartJob(); }

		/// <summary>
		/// Returns quietly when nothing is selected, no profile is chosen, a start is already under
		/// way, or a job is still running.
		/// </summary>
		internal async Task StartJob()
		{
			var d = Selected;
			if (d == null || fmt.Prof == null || starting || (job != null && !job.IsFinished)) return;
			if (check != null && !check.IsFinished)
			{
				Notice("A memory check is running on " + StickName(check.Target) + ". Wait for it, or stop it under Memory check.", true);
				Render();
				return;
			}
			// The typed text has to match the drive's token after both are normalised, so a
			// confirmation typed for another drive starts nothing.
			if (Norm(fmt.Confirm) != Norm(Token(d))) return;
			if (d.Protected != null)
			{
				Notice("DriveSweep will not format " + StickName(d) + ". " + d.Protected + ".", true);
				Render();
				return;
			}
			// The facts and the empty flag captured when the user typed the confirmation apply
			// only if they belong to this same drive. Otherwise the drive's current facts are
			// used.
			bool confirmedThisDrive = fmt.ConfirmId == d.Id && fmt.ConfirmFacts != null;
			string facts = confirmedThisDrive ? fmt.ConfirmFacts : d.MediaFacts;
			bool needEmpty = confirmedThisDrive && fmt.ConfirmEmpty || d.KnownEmpty;
			// The confirmation was given while the drive looked empty, and that is no longer
			// known. The typed text is cleared, so it has to be typed again after another look.
			if (confirmedThisDrive && fmt.ConfirmEmpty && !d.KnownEmpty)
			{
				fmt.Confirm = "";
				Notice(StickName(d) + " was shown as empty when you typed the confirmation, but that is no longer certain. Nothing was erased. Look at it again before you erase it.", true);
				Render();
				return;
			}
			// Setting starting before the await makes a second click return at the guard above
			// while the recheck is still running. The finally block clears it even if Recheck
			// throws.
			starting = true;
			Render();
			(Disk fresh, string refusal) r;
			try { r = await Recheck(d, facts, needEmpty); }
			finally { starting = false; }
			if (r.refusal != null)
			{
				fmt.Confirm = "";
				Notice(r.refusal, true);
				Render();
				return;
			}
			// Selection, workspace, busy state or the typed text may have changed during the
			// await. In any of those cases the job does not start; the view is only redrawn.
			if (Selected == null || Selected.Id != d.Id || workspace != "Format" || Busy || Norm(fmt.Confirm) != Norm(Token(d)))
			{
				Render();
				return;
			}
			// The profile is cloned, so later edits on the form do not change the running plan.
			// The limit applies only when it was set for this drive's key; otherwise 0 is passed.
			Plan plan = Plan.Build(fmt.Prof.Clone(), d.Number, d.Size, History.SpeedsFor(d), fmt.LimitKey == d.Key ? fmt.Limit : 0);
			this.job = new Job(plan, d, fmt.Modified ? CustomName(fmt.Preset) : fmt.Preset)
			{
				Counting = true,
				ExpectedMedia = facts,
				ContinueOnBattery = fmt.StartAnyway,
			};
			jobDisk = d;
			jobDismissed = false;
			jobFinalRendered = false;
			jvMode = null;
			fmt.Confirm = "";
			fmt.ConfirmFacts = null;
			Mark(this.job, d.Number);
			// The thread is not a background thread, so the process keeps running until the job's
			// Run method returns, even if every window is closed.
			new System.Threading.Thread(this.job.Run) { IsBackground = false, Name = "DriveSweep job" }.Start();
			Render();
		}

		/// <summary>
		/// Returns the freshly read disk with a null refusal, or a null disk with a message saying
		/// why nothing was erased. Demo mode skips the check.
		/// </summary>
		private async Task<(Disk fresh, string refusal)> Recheck(Disk d, string facts, bool needEmpty)
		{
			if (demo) return (d, null);
			// The number and name are copied into locals before Task.Run, so the worker only uses
			// these values and needEmpty.
			uint number = d.Number;
			string name = StickName(d);
			var get = Task.Run(() =>
			{
				Disk found = Disks.ListOne(number);
				// A slow read of the contents is needed only when emptiness has to be proven
				// again.
				if (found != null && needEmpty) Disks.ReadSlow(found, true, true, 6000, true);
				return found;
			});
			Disk latest;
			try
			{
				// Waits at most 20000 ms. When the delay wins, the lookup task is left running and
				// its result is never used.
				if (await Task.WhenAny(get, Task.Delay(20000)) != get)
					return (null, "Windows did not answer when DriveSweep checked " + name + " once more. Nothing was erased. Remove the stick, insert it again and try again.");
				latest = await get;
			}
			catch (Exception ex) { return (null, "Could not check " + name + " once more (" + ex.Message + "). Nothing was erased."); }
			// The drive must be the same device with the same unique id and the same path (case
			// ignored). Any difference refuses the start.
			if (latest == null || !SameDevice(latest, d) || latest.UniqueId != d.UniqueId || !string.Equals(latest.Path, d.Path, StringComparison.OrdinalIgnoreCase))
				return (null, name + " is no longer the drive you chose (it was removed, or another one took its place). Nothing was erased.");
			if (!Disks.SameMedia(facts, latest.MediaFacts))
				return (null, "The card or the partitions in " + name + " changed after you confirmed. Nothing was erased. Look at it again and type the confirmation again.");
			if (latest.Protected != null)
				return (null, "DriveSweep will not erase " + name + ". " + latest.Protected + ".");
			// When the drive reports files, their contents are named; otherwise the message only
			// says the contents are uncertain.
			if (needEmpty && !latest.KnownEmpty)
				return (null, name + " was shown as empty, but now " + (latest.Files > 0 ? ("it holds " + ContentsLine(latest)) : "what it holds is not certain") + ". Nothing was erased. Look at it again before you erase it.");
			return (latest, null);
		}

		/// <summary>
		/// The order of the checks matters. Abandoned comes before countdown, because a job can be
		/// abandoned without having finished. Cancelled-before-start comes before the generic
		/// finished screens. jvMode is set on every path so that RenderJobLive knows which controls
		/// exist.
		/// </summary>
		private UIElement JobView(out string label, out string title, out UIElement right)
		{
			Job j = job;
			string name = StickName(jobDisk) + " " + jobDisk.Name;
			right = null;
			if (!j.IsFinished && j.Abandoned)
			{
				jvMode = "abandoned";
				label = "Given up";
				title = "Waiting for Windows to let go of " + StickName(jobDisk);
				return AbandonedView(j);
			}
			if (!j.IsFinished && j.Counting)
			{
				jvMode = "countdown";
				label = j.Plan.CheckOnly ? "Memory check" : "Formatting";
				title = j.ProfileName + " → " + name;
				return CountdownView(j);
			}
			if (j.IsFinished && j.CancelledBeforeStart)
			{
				jvMode = "done";
				label = "Cancelled";
				title = "Nothing was written to " + StickName(jobDisk);
				return CancelledView(j);
			}
			if (!j.IsFinished)
			{
				jvMode = "progress";
				label = j.Plan.CheckOnly ? "Memory check" : "Formatting";
				title = j.ProfileName + " → " + name;
				jvCancel = Ui.Btn(j.Plan.CheckOnly ? "Stop…" : "Cancel…", OnCancelClicked, "danger-outline");
				right = jvCancel;
				var prog = ProgressView(j);
				// Fills the newly created progress controls at once, so the first frame does not
				// show them empty.
				RenderJobLive();
				return prog;
			}
			jvMode = "done";
			if (j.FakeDetected)
			{
				label = "Fake capacity found";
				title = "This stick is fake";
				return FakeView(j);
			}
			if (j.Error != null)
			{
				label = j.Plan.CheckOnly ? "Check failed" : "Format failed";
				title = j.Plan.CheckOnly ? (j.Plan.CheckName + " could not finish") : (StickName(jobDisk) + " was not formatted");
				return FailedView(j);
			}
			if (j.Plan.CheckOnly)
			{
				label = "Memory check";
				title = j.Plan.CheckName + " · " + name;
				return CheckDoneView(j);
			}
			// '\0' stands for no letter, so the title falls back to the stick's name.
			char letter = j.After != null ? j.After.Letter : '\0';
			label = j.StoppedText != null ? "Format stopped" : "Format finished";
			// A stopped format with LeaveBlank says the stick has no partition table; any other
			// stopped format says it is usable. With letter E this reads "E: is usable", or "E: is
			// ready" when the format finished.
			title = j.StoppedText != null
				? (j.Mode == CancelMode.LeaveBlank ? (StickName(jobDisk) + " has no partition table") : ((letter != 0 ? (letter + ":") : StickName(jobDisk)) + " is usable"))
				: (letter != 0 ? (letter + ": is ready") : (StickName(jobDisk) + " is ready"));
			return DoneView(j);
		}

		private UIElement AbandonedView(Job j)
		{
			var sp = new StackPanel { Margin = new Thickness(24, 28, 24, 24) };
			sp.Children.Add(Ui.T("Given up", 22, Ui.WarnText, FontWeights.SemiBold));
			sp.Children.Add(Ui.M(Ui.Wrap("DriveSweep stopped waiting: Windows or the stick did not answer. Nothing more is written to " + StickName(jobDisk) + ". " + (j.Erased ? "The stick was already partly erased: it is probably unusable until a format succeeds. " : "The stick was not erased. ") + "Unplug it. You can close DriveSweep now; if Windows keeps hanging, restart the PC.", 14, Ui.Text2), 0, 8, 0, 0));
			return sp;
		}

		private string CountdownText(Job j)
		{
			return (j.Plan.CheckOnly ? (j.Plan.CheckName + " of ") : "Formatting ") + StickName(jobDisk) + (j.Plan.CheckOnly ? "" : (" with " + j.ProfileName)) + " starts in " + j.CountdownLeft + (j.CountdownLeft == 1 ? " second." : " seconds.");
		}

		/// <summary>One glide per second: the number drops while it fades in and out again. Without client area animations the number stays still.</summary>
		private static void Glide(TextBlock t)
		{
			// Each glide moves the number from 16 px above its place to 30 px below it over 960
			// ms, easing in. Meanwhile the opacity rises from 0 to 1 by 160 ms, holds until 520 ms
			// and falls to 0 at 940 ms. The number is invisible for the last 20 ms before the next
			// tick.
			if (!SystemParameters.ClientAreaAnimation) return;
			var move = t.RenderTransform as TranslateTransform;
			if (move == null) t.RenderTransform = move = new TranslateTransform();
			const double glideMs = 960;
			move.BeginAnimation(TranslateTransform.YProperty,
				new System.Windows.Media.Animation.DoubleAnimation(-16, 30, TimeSpan.FromMilliseconds(glideMs))
				{
					EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn },
				});
			var fade = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(glideMs) };
			foreach (var kv in new[] { new { t = 0, v = 0.0 }, new { t = 160, v = 1.0 }, new { t = 520, v = 1.0 }, new { t = 940, v = 0.0 } })
				fade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(kv.v, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(kv.t))));
			t.BeginAnimation(OpacityProperty, fade);
		}

		private UIElement CountdownView(Job j)
		{
			// Nothing left yet shows the full count on the first frame, before the job has begun
			// counting down.
			jvCount = new TextBlock { Text = (j.CountdownLeft > 0 ? j.CountdownLeft : j.CountdownSeconds).ToString(), FontFamily = Ui.Display, FontSize = 140, FontWeight = FontWeights.Light, Foreground = Ui.Text, HorizontalAlignment = HorizontalAlignment.Center };
			jvCountText = Ui.Wrap(CountdownText(j), 18, Ui.Text);
			// The first glide waits for Loaded, when the element is in the visual tree. Later
			// glides are started by RenderJobLive whenever the number changes.
			jvCount.Loaded += (s, e) => Glide(jvCount);
			jvCountText.HorizontalAlignment = HorizontalAlignment.Center;
			jvCountText.TextAlignment = TextAlignment.Center;
			var cancel = Ui.Btn("Cancel", OnCancelClicked, "primary");
			cancel.FontSize = 15;
			cancel.Padding = new Thickness(28, 8, 28, 9);
			cancel.HorizontalAlignment = HorizontalAlignment.Center;
			var id = Identity(jobDisk);
			id.HorizontalAlignment = HorizontalAlignment.Center;
			var sp = Ui.Col(0, jvCount, jvCountText, Ui.M(id, 0, 10, 0, 0),
				Ui.M(Ui.HA(Ui.T("Nothing has been written yet. Cancel or Esc stops it.", 14, Ui.Text2), HorizontalAlignment.Center), 0, 8, 0, 0),
				Ui.M(cancel, 0, 26, 0, 0));
			sp.Margin = new Thickness(24, 40, 24, 40);
			// The focus call is queued at Input priority rather than run now, because the panel
			// has not been placed in the window yet.
			Dispatcher.BeginInvoke(new Action(() => cancel.Focus()), System.Windows.Threading.DispatcherPriority.Input);
			return sp;
		}

		private UIElement CancelledView(Job j)
		{
			var sp = new StackPanel { Margin = new Thickness(24, 28, 24, 24) };
			sp.Children.Add(Ui.Row(10, Circle(Ui.Green, "✓", Ui.OnPart), Ui.T("Cancelled in time", 20, Ui.GreenText, FontWeights.SemiBold)));
			sp.Children.Add(Ui.M(Ui.Wrap(j.StoppedText, 14, Ui.Text2), 0, 8, 0, 0));
			// Each button sets jobDismissed before switching workspace and reloading.
			var row = Ui.Row(10, Ui.Btn("Inspect the stick", () => { jobDismissed = true; workspace = "Inspect"; Load(); }),
				j.Plan.CheckOnly
					? Ui.Btn("Back to Memory check", () => { jobDismissed = true; workspace = "Check"; Load(); }, "primary")
					: Ui.Btn("Back to Format", () => { jobDismissed = true; workspace = "Format"; Load(); }, "primary"));
			row.HorizontalAlignment = HorizontalAlignment.Right;
			sp.Children.Add(Ui.M(row, 0, 20, 0, 0));
			return sp;
		}

		private UIElement ProgressView(Job j)
		{
			UIElement Stat(string caption, TextBlock value)
			{
				return Ui.M(Ui.Col(4, Ui.Label(caption), value), 0, 0, 30, 6);
			}
			// These controls are kept in fields so that RenderJobLive can update their text on
			// every tick without rebuilding the view.
			jvPct = new TextBlock { FontFamily = Ui.Display, VerticalAlignment = VerticalAlignment.Bottom };
			jvElapsed = Ui.T("", 15, Ui.Text, FontWeights.Bold, true);
			jvRemain = Ui.T("", 15, Ui.Text, FontWeights.Bold, true);
			jvDoneAt = Ui.T("", 15, Ui.Text, FontWeights.Bold, true);
			jvStep = Ui.T("", 15, Ui.Text, FontWeights.Bold, true);
			var stats = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
			foreach (UIElement s in new[] { Stat("Elapsed", jvElapsed), Stat("Remaining", jvRemain), Stat("Done at", jvDoneAt), Stat("Current step", jvStep) })
				stats.Children.Add(s);
			var head = Ui.Grid("auto,*", jvPct, Ui.M(stats, 30, 0, 0, 0));
			jvBar = new Border { Margin = new Thickness(0, 18, 0, 0) };
			jvNote = Ui.Wrap("", 13, Ui.Text2);
			jvBattery = Ui.Btn("Continue on battery", OnContinueOnBattery, "", "Go on although the battery may not last");
			// The battery button and the watch banner start collapsed; RenderJobLive shows them
			// when their conditions hold.
			jvBattery.Visibility = Visibility.Collapsed;
			jvWatchText = Ui.Wrap("", 13.5, Ui.WarnText);
			var giveUp = Ui.Btn("Give up", OnGiveUp, "danger-outline", "Stop waiting for Windows; nothing more is written");
			jvWatch = new Border { Background = Ui.WarnBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 14, 10), Visibility = Visibility.Collapsed, Margin = new Thickness(0, 14, 0, 0),
				Child = Ui.Grid("*,auto", jvWatchText, Ui.M(Ui.VA(giveUp, VerticalAlignment.Center), 14, 0, 0, 0)) };
			var sp = Ui.Col(0, head, jvBar, Ui.M(Ui.Grid("*,auto", jvNote, Ui.M(Ui.VA(jvBattery, VerticalAlignment.Center), 14, 0, 0, 0)), 0, 16, 0, 0), jvWatch, Ui.M(SoundSwitch(), 0, 12, 0, 0));
			var top = new Border { Padding = new Thickness(24, 22, 24, 20), BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 0, 0, 1), Child = sp };
			jvSteps = new StackPanel();
			return Ui.Col(0, top, new Border { Padding = new Thickness(12, 18, 12, 24), Child = Ui.Col(10, Ui.M(Ui.Label("Steps"), 12, 0, 0, 0), jvSteps) });
		}

		private void RenderJobLive()
		{
			Job j = job;
			if (j == null || jvMode == null) return;
			if (jvMode == "countdown")
			{
				// Once counting stops, or the job ends or is abandoned, the countdown screen is
				// out of date, so the full view is rebuilt.
				if (!j.Counting || j.IsFinished || j.Abandoned) { Render(); return; }
				// The glide restarts only when the shown number actually changes, so repeated
				// calls within the same second do not restart the animation.
				if (jvCount != null && jvCount.Text != j.CountdownLeft.ToString())
				{
					jvCount.Text = j.CountdownLeft.ToString();
					Glide(jvCount);
				}
				if (jvCountText != null) jvCountText.Text = CountdownText(j);
				return;
			}
			if (jvMode == "abandoned")
			{
				if (j.IsFinished) Render();
				return;
			}
			// A job that ended or was abandoned during progress needs a different screen, so the
			// view is rebuilt instead of updated.
			if ((j.IsFinished || j.Abandoned) && jvMode == "progress") { Render(); return; }
			if (jvMode != "progress" || jvPct == null) return;
			// Rounding down means 0.999 shows 99 %; 100 appears only when Overall reaches 1.
			double o = Math.Floor(Ui.Clamp01(j.Overall) * 100);
			jvPct.Inlines.Clear();
			jvPct.Inlines.Add(new System.Windows.Documents.Run(o.ToString("0")) { FontSize = 64, FontWeight = FontWeights.Light, Foreground = Ui.Text });
			jvPct.Inlines.Add(new System.Windows.Documents.Run("%") { FontSize = 26, Foreground = Ui.Text2 });
			jvElapsed.Text = Ui.Dur(j.Elapsed);
			double rem = j.Remaining;
			jvRemain.Text = "~" + Ui.Dur(rem);
			jvDoneAt.Text = "~" + Ui.ClockIn(rem);
			// Before the first step, Current is -1, and Math.Max makes the display read "1 of N"
			// instead of "0 of N".
			jvStep.Text = Math.Max(1, j.Current + 1) + " of " + j.Plan.Steps.Count;
			jvBar.Child = Ui.Progress(j.Overall, 10, null, null, j.Paused);
			Power power = demo ? new Power() : Power.Now();
			jvNote.Text = j.Paused
				? j.PauseText + " Continues automatically when the charger is connected."
				: "Don't remove the stick. Keep this window open until it's done." + (power.HasBattery ? " Don't close the laptop lid: the PC may go to sleep." : "");
			jvNote.Foreground = j.Paused ? Ui.WarnText : Ui.Text2;
			if (jvBattery != null) jvBattery.Visibility = (j.Paused && !j.ContinueOnBattery) ? Visibility.Visible : Visibility.Collapsed;
			if (jvWatch != null)
			{
				double lag = Stale(j);
				// The warning appears after 60 seconds without progress, and not while paused or
				// abandoned.
				bool show = lag >= 60 && !j.Abandoned && !j.Paused;
				jvWatch.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
				if (show) jvWatchText.Text = WatchText(lag, j.WaitingFor);
			}
			if (jvCancel != null)
			{
				// The cancel button follows the state of the current step. During a verify
				// read-back it offers to skip verification. On a step that is not long it is
				// disabled as "Finishing…". Once a cancel has been asked for, it shows
				// "Stopping…".
				Step cur = j.Current >= 0 && j.Current < j.Plan.Steps.Count ? j.Plan.Steps[j.Current] : null;
				if (j.CancelRequested) { jvCancel.Content = "Stopping…"; jvCancel.IsEnabled = false; }
				else if (cur != null && cur.Kind == StepKind.VerifyReadBack) { jvCancel.Content = "Skip verification"; jvCancel.IsEnabled = true; }
				else if (cur != null && !cur.Long) { jvCancel.Content = "Finishing…"; jvCancel.IsEnabled = false; }
				else { jvCancel.Content = j.Plan.CheckOnly ? "Stop…" : "Cancel…"; jvCancel.IsEnabled = true; }
			}
			// The steps list is rebuilt from scratch on every call, in the layout chosen by
			// normalMode.
			jvSteps.Children.Clear();
			for (int i = 0; i < j.Plan.Steps.Count; i++)
				jvSteps.Children.Add(normalMode ? StepRowNarrow(j, i) : StepRow(j, i));
		}

		private void OnContinueOnBattery()
		{
			Job j = job;
			// Does nothing unless a running job is paused.
			if (j == null || j.IsFinished || !j.Paused) return;
			if (!Dialogs.Confirm(this, "Continue on battery?", "If the battery runs out before the " + (j.Plan.CheckOnly ? "check" : "format") + " is done, the stick can be left unusable. It is safer to plug in the charger.", "Continue on battery")) return;
			j.ContinueOnBattery = true;
			RenderJobLive();
		}

		private void OnGiveUp()
		{
			Job j = job;
			if (j == null || j.IsFinished || j.Abandoned) return;
			string what = j.Plan.CheckOnly ? "check" : "format";
			if (!Dialogs.Confirm(this, "Give up on the " + what + "?",
				"DriveSweep stops waiting for Windows and writes nothing more to the stick. " + (j.Erased ? "The stick was already partly erased: it is probably unusable until it is formatted again. " : "") + "Unplug the stick before you use it again. You can close DriveSweep afterwards.", "Give up")) return;
			// The dialog is modal and the job keeps running on its own thread meanwhile, so the
			// job may have finished before the user answered.
			if (j.IsFinished) return;
			j.Abandon();
			Render();
		}
	}
}
