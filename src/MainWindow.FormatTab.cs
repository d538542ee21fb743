/*
 * Holds the format tab's state and builds its view. The open profile and its fit to the selected
 * stick live in the shared `fmt` object. Each `FormatView` call first runs `EnsureFormat`, which
 * loads a layout the first time or re-adapts the open profile when the target stick changes.
 * `AdaptTo` clamps a stick with a "fake" verdict to MBR inside its real capacity, then fits the
 * profile with `Layout.Adapt`. The view is then assembled: header chips, scheme/erase/verify
 * choices, the partition map, the list and settings panes, then alerts and actions. Every choice
 * goes through `Edited`, which marks the profile modified and re-renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Galnevan
{
    public partial class MainWindow : Window
    {
        // ---- format tab ----
        internal FormatState fmt = new FormatState();
        /// <summary>
        /// Pairs each map segment's border and size text with its partition. `FormatMap` clears and
        /// refills it on every build. The final entry is the empty tail, whose `PartSpec` is null.
        /// </summary>
        readonly List<(Border, TextBlock, PartSpec)> fmtSegs = new List<(Border, TextBlock, PartSpec)>();

        // window narrower than 1400 device-independent px: partition cards drop below the map
        internal bool Narrow => ActualWidth != double.NaN && ActualWidth < 1400;
        /// <summary>
        /// Null when no disk's `Id` matches `selId`.
        /// </summary>
        internal Disk Selected => disks.FirstOrDefault(d => d.Id == selId);

        // Adapts a profile to the target stick; a stick known to be fake is kept inside its real capacity.
        void AdaptTo(Profile src, Disk d)
        {
            // The write limit belongs to one stick's key. Moving to another stick, or to none,
            // drops it, so one fake stick's limit never clamps a different stick.
            if (d == null || d.Key != fmt.LimitKey) { fmt.Limit = 0; fmt.LimitKey = null; fmt.LimitUncertain = false; }
            // A verdict is looked up only outside demo mode and only while no limit is held.
            if (d != null && !demo && fmt.Limit == 0)
            {
                var v = History.VerdictFor(d);
                // `Math.Max(1, …)` keeps `Limit` above zero even when the real capacity is 0,
                // because `Limit > 0` is what marks the limit as active.
                if (v != null && v.Capacity == "fake") { fmt.Limit = Math.Max(1, v.RealCapacity); fmt.LimitKey = d.Key; fmt.LimitUncertain = v.Uncertain; }
            }

            if (fmt.Limit > 0 && d != null && fmt.LimitKey == d.Key) src = ForLimit(src);
            // An unedited profile is recast for this disk's size and logical sector size, with 512
            // and size 0 when there is no disk. `TotalFor` is handed over as the usable-space
            // callback. Edited profiles skip this and are only fitted by `Layout.Adapt` below.
            if (!fmt.Modified)
                src = Profile.ForDisk(src, d?.Size ?? 0, d?.LogicalSector ?? 512,
                    x => TotalFor(d, x));

            long total = TotalFor(d, src);
            var r = Layout.Adapt(src, total, d == null ? "this stick" : StickName(d));
            // `Source` keeps the profile as it was before fitting, so `EnsureFormat` can restart
            // from it on the next target change.
            fmt.Source = src;
            // Without a disk, or when the fit left the layout unchanged (`Same`), no adapt result
            // is kept, so the adapt banner stays hidden.
            fmt.Adapt = d == null || r.Kind == Layout.AdaptKind.Same ? null : r;
            fmt.NoFit = "proportions";
            fmt.Prof = r.Result; fmt.Total = total;
            // Clamps the selection into range: with Sel 5 and three partitions it becomes 2. With
            // no partitions, `Min` yields -1, which is then reset to 0.
            fmt.Sel = Math.Min(fmt.Sel, fmt.Prof.Parts.Count - 1); if (fmt.Sel < 0) fmt.Sel = 0;
            // `TargetId` records which stick the profile now fits ("none" for no stick).
            // `EnsureFormat` compares against it to detect a target change.
            fmt.Confirm = ""; fmt.StartAnyway = false; fmt.TargetId = d?.Id ?? "none";
        }

        // what a profile looks like inside the write limit: MBR only, at most four
        // partitions; a superfloppy gets its stashed layout back
        internal static Profile ForLimit(Profile src)
        {
            // A profile that is already MBR is returned as is, not cloned.
            if (src.Scheme == "MBR") return src;
            // Works on a clone so the caller's profile is left untouched.
            var p = src.Clone();
            if (p.Superfloppy && p.Stash != null)
            {
                // Restores the stashed multi-partition layout and its tail. The stash is consumed
                // here.
                p.Parts = p.Stash; p.Tail = p.StashTail; p.TailFill = p.StashTailFill; p.Stash = null;
            }
            while (p.Parts.Count > 4) Layout.Remove(p, p.Parts.Count - 1);
            // The scheme becomes MBR whatever it was before. Trimming above leaves at most four
            // partitions, which is the MBR limit.
            p.Scheme = "MBR";
            return p;
        }

        /// <summary>
        /// True only when the held limit was set for this very disk.
        /// </summary>
        bool Limited(Disk d) => d != null && fmt.Limit > 0 && fmt.LimitKey == d.Key;

        // Loads a layout the first time; on target change, adapts the open profile
        // to the new stick.
        void EnsureFormat(Disk d)
        {
            string target = d?.Id ?? "none";
            // First load: try the stick's current layout. If there is no stick, or that fails,
            // load a preset: none in demo mode, otherwise the last used profile or else the first
            // listed one.
            if (fmt.Prof == null)
            {
                if (d == null || !LoadCurrent(d, first: true))
                    LoadPreset(demo ? null : LastProfile() ?? Profiles()[0].Name, d);
                return;
            }
            // A pending verify choice is applied once a profile exists, then cleared so it applies
            // only once.
            if (fmt.WantVerify != null) { fmt.Prof.Verify = fmt.WantVerify; fmt.WantVerify = null; }
            // An unedited "Current layout" follows the stick: on a new target the new stick's real
            // layout is loaded instead of adapting the old one.
            if (fmt.TargetId != target && fmt.Preset == "Current layout" && !fmt.Modified && d != null && LoadCurrent(d, true))
                return;
            if (fmt.TargetId != target)
            {
                // Edits are kept and tagged with the total they were designed for. An unedited
                // profile restarts from its unfitted `Source`, so switching sticks repeatedly does
                // not fit an already-fitted layout again.
                var keep = fmt.Modified ? fmt.Prof.Clone() : (fmt.Source ?? fmt.Prof).Clone();
                if (fmt.Modified) keep.DesignTotal = fmt.Total;
                // `Modified` is saved around `AdaptTo` and restored, so adapting never changes
                // whether the profile counts as edited.
                bool m = fmt.Modified; AdaptTo(keep, d); fmt.Modified = m;
            }
        }

        /// <summary>
        /// Clears the confirmation text and the adapt banner on any edit. Pass `render: false` to
        /// update state without rebuilding the view.
        /// </summary>
        void Edited(bool render = true) { fmt.Modified = true; fmt.Confirm = ""; fmt.Adapt = null; if (render) Render(); }

        UIElement FormatView(Disk d, out UIElement headerRight)
        {
            // A "none" target means the profile is shown without a stick, so the selected disk is
            // ignored.
            if (fmt.TargetId == "none") d = null;
            EnsureFormat(d);
            var p = fmt.Prof;
            // No disk gives default speeds; demo mode uses fixed measured figures; otherwise the
            // stick's recorded speeds are used.
            var speeds = d == null ? new Speeds() : demo ? new Speeds { Write = 47_600_000, Read = 412_000_000, Measured = true } : History.SpeedsFor(d);
            // Without a disk the plan uses the profile total plus 2 MiB; for example, a 1 GiB
            // total plans for 1 GiB + 2 MiB.
            ulong size = d?.Size ?? (ulong)(fmt.Total + 2 * Sizes.MiB);
            var plan = Plan.Build(p, d?.Number ?? 0, size, speeds, 0);

            // header: battery + edit switch + profiles
            var hr = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 900 };
            var pw = demo ? new Power() : Power.Now();
            // The battery line turns red when `BatteryShort` holds for this estimate, and is green
            // otherwise.
            if (pw.OnBattery)
                hr.Children.Add(Ui.M(Ui.VA(Ui.Row(6, Ui.T("🔋", 13, Ui.Text2), Ui.T($"{pw.Percent}% · on battery",
                    12.5, BatteryShort(plan.Est, pw) ? Ui.RedFg : Ui.GreenText)), VerticalAlignment.Center), 0, 0, 22, 0));
            // With no stick the view is always in edit mode, and the switch is disabled.
            bool editing = fmt.ProfileMode || d == null;
            FrameworkElement sw = Ui.Switch(editing, () =>
            {
                // `editing` is captured at build time, so a click flips the state as shown on
                // screen.
                fmt.ProfileMode = !editing;
                // Leaving edit mode re-adapts the profile to the selected stick (a cleared
                // TargetId makes EnsureFormat adapt); entering it clears the preset so no profile
                // chip shows as active.
                if (fmt.ProfileMode) fmt.Preset = ""; else { fmt.TargetId = null; EnsureFormat(Selected); }
                Edited();
            }, disabled: d == null || starting,
               tip: d == null ? "No stick: only profiles can be edited"
                    : editing ? "On: you are changing a profile, nothing is formatted"
                    : "Turn on to change and save profiles; nothing is formatted while it is on");
            hr.Children.Add(Ui.M(Ui.Row(6, Ui.VA(sw, VerticalAlignment.Center),
                Ui.VA(Ui.T("Edit", 13, editing ? Ui.Accent : Ui.Text2, FontWeights.SemiBold), VerticalAlignment.Center)), 0, 0, 20, 0));
            hr.Children.Add(Ui.M(Ui.VA(Ui.Label("Profiles"), VerticalAlignment.Center), 0, 0, 8, 0));
            // The "Current layout" chip appears only when the stick has data partitions.
            if (d != null && d.Data.Any())
            {
                bool cur = !fmt.Modified && fmt.Preset == "Current layout";
                var curChip = Ui.T("Current layout", 13, cur ? Ui.OnTint : Ui.Text);
                var curPill = new Border { Child = curChip, Padding = new Thickness(12, 5, 12, 6), CornerRadius = new CornerRadius(14),
                    BorderBrush = cur ? Ui.Accent : Ui.InputBorder, BorderThickness = new Thickness(1),
                    Background = cur ? Ui.AccentA(0.25) : Brushes.Transparent, Margin = new Thickness(0, 2, 8, 2) };
                // Re-renders only if `LoadCurrent` reports success. The second argument is true
                // when the stick has more than one data partition.
                hr.Children.Add(Ui.Flat(curPill, () => { EnsureFormat(d); if (LoadCurrent(d, d.Data.Count() != 1)) Render(); },
                    "Start from " + StickName(d) + " as it is now: its partitions, sizes and file systems"));
            }

            foreach (var pr in Profiles())
            {
                // A chip shows as active only when its name is the loaded preset and nothing has
                // been edited since.
                bool on = !fmt.Modified && fmt.Preset == pr.Name;
                var chip = Ui.T(pr.Name, 13, on ? Ui.OnTint : Ui.Text);
                var pill = new Border { Child = chip, Padding = new Thickness(12, 5, 12, 6), CornerRadius = new CornerRadius(14),
                    BorderBrush = on ? Ui.Accent : Ui.InputBorder, BorderThickness = new Thickness(1),
                    Background = on ? Ui.AccentA(0.25) : Brushes.Transparent, Margin = new Thickness(0, 2, 8, 2) };
                string name = pr.Name; bool builtin = pr.BuiltIn;
                var btn = Ui.Flat(pill, () => { EnsureFormat(d); LoadPreset(name, d); Render(); },
                    builtin ? "Built-in profile" : "Your saved profile");
                if (builtin) hr.Children.Add(btn);
                else
                {
                    // Right-clicking a saved profile also opens the delete confirmation.
                    btn.MouseRightButtonUp += (s, e) => ConfirmDelete(name, build: () => { LoadPreset(name, d); }, doDelete: () => DeleteProfile(name));
                    var x = new Button { Content = Ui.T("✕", 10.5, on ? Ui.OnTint : Ui.Text2), Style = (Style)FindResource("Flat"),
                        Padding = new Thickness(5, 1, 3, 1), VerticalAlignment = VerticalAlignment.Center };
                    Ui.Tip(x, "Delete \"" + name + "\"");
                    // Marking the click handled stops it from bubbling up to the enclosing chip,
                    // which would otherwise load the profile.
                    x.Click += (s, e) => { e.Handled = true; ConfirmDelete(name, build: () =>
                    { EnsureFormat(d); LoadPreset(name, d); Render(); },
                        rebuild: null, doDelete: () => DeleteProfile(name)); };
                    pill.Padding = new Thickness(12, 5, 6, 6);
                    // The chip is detached from the pill before `Ui.Row` takes it, because a WPF
                    // element can have only one parent.
                    pill.Child = null;
                    pill.Child = Ui.Row(4, chip, x);
                    hr.Children.Add(btn);
                }
            }
            if (d != null && d.Data.Any())
                hr.Children.Add(Ui.M(Ui.VA(Ui.Btn("↺ Reset", () =>
                {
                    // Reset undoes edits first. Without edits, it reloads this stick's recorded
                    // provenance if there is one, and otherwise its current layout.
                    if (fmt.Modified) { ResetEdits(d); return; }
                    if (fmt.Prov is { } prov && prov.Target == d.Id) LoadCurrent(d, prov.Profile == "Personal", first: true);
                    else if (d.Data.Any()) LoadCurrent(d);
                    else LoadPreset(Profiles().Last().Name, d);
                    Render();
                }, "", "Back to how " + StickName(d) + " is laid out now"), VerticalAlignment.Center), 4, 0, 0, 0));
            headerRight = hr;

            var col = new StackPanel();

            bool pm = fmt.ProfileMode || d == null;
            if (pm) col.Children.Add(new Border
            {
                Padding = new Thickness(24, 8, 24, 8), BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 0, 0, 1),
                Background = Ui.AccentTintSoft,
                Child = Ui.T("Editing a profile: nothing is formatted. Save it, then use it on any stick.", 12.5, Ui.OnTint),
            });

            // ---- choices ----
            fmtTotal = Ui.T("~" + Ui.Dur(plan.Est), 15, Ui.Text, FontWeights.Bold, mono: true);
            // `fmtClock` must exist before `RefreshClock`, which returns early while it is null.
            fmtClock = Ui.T("", 12, Ui.Text2, mono: true);
            RefreshClock(plan.Est);

            // On a stick known to be fake, the GPT and Superfloppy chips are disabled.
            bool limited = Limited(d);
            // MBR is disabled while the profile has more than four partitions and is not a
            // superfloppy.
            var scheme = Ui.Row(6,
                Chip("GPT", p.Scheme == "GPT", () => SetScheme("GPT"), limited, limited ? "This stick is fake: only MBR inside its real capacity is safe" : null),
                Chip("MBR", p.Scheme == "MBR", () => SetScheme("MBR"), p.Parts.Count > 4 && !p.Superfloppy, "MBR allows at most 4 partitions"),
                Chip("Superfloppy", p.Superfloppy, () => SetScheme("Superfloppy"), limited,
                    limited ? "This stick is fake: only MBR inside its real capacity is safe" : "No partition table: one FAT32 file system over the whole stick. Some PCs and devices don't accept it."));
            // Each erase note shows the plan's estimated seconds, formatted by `Short`.
            var erase = Ui.Row(6,
                Chip("Quick", p.Erase == "Quick", () => { p.Erase = "Quick"; Edited(); },
                    tip: "Removes the partition table only", note: "~" + Short(Plan.EraseSeconds("Quick", size, speeds))),
                Chip("TRIM", false, null, disabled: true, tip: "Not supported by this version (most USB sticks can't do it either)", note: "n/a"),
                Chip("Full", p.Erase == "Full", () => { p.Erase = "Full"; Edited(); },
                    tip: "Writes zeros over every sector", note: "~" + Short(Plan.EraseSeconds("Full", size, speeds))),
                Chip("Secure", p.Erase == "Secure", () => { p.Erase = "Secure"; Edited(); },
                    tip: "Random data, then zeros. On flash, spare blocks may still hold old data: not a guarantee.",
                    note: "~" + Short(Plan.EraseSeconds("Secure", size, speeds))));
            // The "Real size check" chip stores that name in `Verify`, but its time note is
            // estimated under the plan key "Fake-size check".
            var verify = Ui.Row(6,
                Chip("None", p.Verify == "None", () => { p.Verify = "None"; Edited(); }, note: ""),
                Chip("Read-back", p.Verify == "Read-back", () => { p.Verify = "Read-back"; Edited(); }, tip: "Re-reads the layout and file systems afterwards", note: "+5 s"),
                Chip("Bad-block", p.Verify == "Bad-block", () => { p.Verify = "Bad-block"; Edited(); },
                    tip: "Writes and reads back the whole surface, counts unreadable sectors", note: "+" + Short(Plan.VerifySeconds("Bad-block", size, speeds))),
                Chip("Real size check", p.Verify == "Real size check", () => { p.Verify = "Real size check"; Edited(); },
                    tip: "Runs first, before the stick is formatted: every sector gets a unique pattern that is read back. The stick is then formatted as usual and ready to use. To test without formatting, use Memory check.",
                    note: "+" + Short(Plan.VerifySeconds("Fake-size check", size, speeds))));
            var timeBox = new Border { BorderBrush = Ui.Divider, BorderThickness = new Thickness(1, 0, 0, 0), Padding = new Thickness(20, 0, 0, 0),
                Child = Ui.Col(6, Ui.Label("Estimated total format time"), Ui.Row(14, fmtTotal, fmtClock))};
            var row1 = new WrapPanel();
            row1.Children.Add(Ui.M(Ui.Col(8, Ui.Label("Partition table"), scheme), 0, 0, 26, 0));
            row1.Children.Add(Ui.M(Ui.Col(8, Ui.Label("Erase method"), erase), 0, 0, 26, 0));
            row1.Children.Add(Ui.M(Ui.Col(8, Ui.Label("Verify after"), verify), 0, 0, 26, 0));
            // The time estimate is shown only when formatting a stick, not in profile mode.
            if (!pm) row1.Children.Add(timeBox);
            col.Children.Add(new Border { Padding = new Thickness(24, 18, 24, 6), BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 0, 0, 1), Child = row1 });

            // The adapt banner appears only after a fit that changed the layout, with a stick
            // present and outside profile mode.
            if (fmt.Adapt != null && d != null && !pm)
                col.Children.Add(Ui.M(AdaptBanner(d), 24, 16, 24, 0));

            // ---- map + settings ----
            var snap = new CheckBox { IsChecked = fmt.Snap, VerticalAlignment = VerticalAlignment.Center };
            snap.Checked += (s, e) => { fmt.Snap = true; };
            // Turning snapping off switches a partitioned MBR profile to GPT. Turning it on only
            // stores the flag and does not re-render.
            snap.Unchecked += (s, e) =>
            {
                fmt.Snap = false;
                if (p.Scheme == "MBR" && !p.Superfloppy) { SetScheme("GPT"); Render(); }
            };
            var snapRow = Ui.Row(6, snap, Ui.T("Snap to even sizes", 13, Ui.Text));
            var mapHead = Ui.Grid("auto,*,auto", Ui.Label("Partitions"),
                Ui.M(Ui.T(p.Superfloppy ? "One file system over the whole stick" : "Drag handles to resize · click a partition to edit", 13, Ui.Text2), 14, 0, 0, 0), snapRow);
            // Stacks the map header, the map, the scale line and any info notes.
            var mapCol = Ui.Col(0, mapHead, Ui.M(FormatMap(p), 0, 12, 0, 0), Ui.M(ScaleLine(p), 0, 14, 0, 0));
            foreach (var line in InfoLines(p, pm))
                mapCol.Children.Add(Ui.M(Ui.Info(line), 0, 8, 0, 0));
            col.Children.Add(new Border { Padding = new Thickness(24, 18, 24, 18), Child = mapCol });

            var rights = new Grid();
            var left = new Border { Padding = new Thickness(16, 14, 16, 18), BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 0, 1, 0), Child = PartList(p, pm) };
            var right = new Border { Padding = new Thickness(24, 14, 24, 18), Child = PartSettings(p) };
            // In a narrow window the list and settings stack in two rows, and the divider moves
            // from the right edge to the bottom.
            if (Narrow)
            {
                rights.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                rights.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                left.BorderThickness = new Thickness(0, 0, 0, 1);
                Grid.SetRow(right, 1);
            }
            else
            {
                rights.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rights.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(right, 1);
            }
            rights.Children.Add(left); rights.Children.Add(right);
            col.Children.Add(new Border { BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 1, 0, 1), Child = rights });

            // Profile sizing controls appear only in profile mode.
            if (pm) col.Children.Add(Ui.M(ProfileSizing(p), 24, 18, 24, 0));

            // actions + footer
            var footCol = new StackPanel { Margin = new Thickness(24, 16, 24, 16) };
            // `Alerts` sets this through `ref`; it is then passed to `ActionRow`.
            bool startGap = false;
            UIElement actions;
            if (pm)
            {
                foreach (var a in ProfileAlerts(d, p)) footCol.Children.Add(Ui.M(a, 0, 0, 0, 8));
                actions = ProfileActionRow(d);
            }
            else
            {
                foreach (var a in Alerts(d, p, plan, pw, ref startGap)) footCol.Children.Add(Ui.M(a, 0, 0, 0, 8));
                actions = ActionRow(d, p, startGap);
            }
            // The footer column is added only when there is at least one alert.
            if (footCol.Children.Count > 0) col.Children.Add(footCol);

            // The action footer is kept in `fmtFooter` rather than added to `col`.
            fmtFooter = new Border { Background = Ui.Side, BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(24, 10, 24, 10), Child = actions };
            if (!pm) col.Children.Add(Commands(plan));
            return col;
        }

        static string Short(double sec)
        {
            // Rounded to whole minutes before the hours are split off, so 59.6 min is "1 h 0 min".
            double min = Math.Round(sec / 60);
            // Under 59.5 s the result is whole seconds, at least 1: 0.2 s gives "1 s", 59.4 s
            // gives "59 s". 59.6 s rounds to 1 min; 5400 s gives "1 h 30 min".
            return sec < 59.5 ? Math.Max(1, Math.Round(sec)) + " s" :
                min < 60 ? min + " min" : Math.Floor(min / 60) + " h " + min % 60 + " min";
        }

        FrameworkElement Chip(string text, bool on, Action click, bool disabled = false, string tip = null, string note = null)
            => Ui.Chip(text, on, click, disabled, tip, note);

        void RefreshClock(double est = -1)
        {
            if (fmtClock == null) return;
            // A negative estimate means recompute from the selected stick. That path uses
            // `fmt.Total` as the size, without the 2 MiB that `FormatView` adds when there is no
            // disk.
            if (est < 0)
            {
                var d = Selected;
                if (fmt.Prof == null) return;
                var sp = d != null ? History.SpeedsFor(d) : new Speeds();
                est = Plan.Build(fmt.Prof, d?.Number ?? 0, d?.Size ?? (ulong)fmt.Total, sp, 0).Est;
            }
            // Shows the current time and the clock time once the estimate has elapsed.
            fmtClock.Text = "Now " + DateTime.Now.ToString("HH:mm") + " → done ~" + Ui.ClockIn(est);
        }

        void SetScheme(string s)
        {
            var p = fmt.Prof;
            // `Layout.SetScheme` returns the selection index to use after the scheme change.
            fmt.Sel = Layout.SetScheme(p, s, fmt.Sel);
            var d = fmt.TargetId == "none" ? null : Selected;
            // The usable total depends on the profile's scheme, so it is recomputed before
            // fitting.
            long nt = TotalFor(d, p);
            Layout.Fit(p, nt);
            fmt.Total = nt; Edited();
        }

        IEnumerable<string> InfoLines(Profile p, bool pm)
        {
            // Mentions MBR only for stashes of up to four partitions, matching the MBR limit.
            if (p.Superfloppy && p.Stash != null && p.Stash.Count > 1)
                yield return "Superfloppy uses the whole stick for one file system. Your " + p.Stash.Count + "-partition layout is kept and comes back if you switch to GPT" + (p.Stash.Count <= 4 ? " or MBR" : "") + ".";
            // The fill explanation is shown only in profile mode for partitioned profiles.
            if (!p.Superfloppy && pm)
            {
                string fn = p.FillName;
                yield return fn != null
                    ? "On sticks of other sizes, " + fn + " grows or shrinks; everything else keeps its size."
                    : "Nothing is set to fill remaining space: on larger sticks the extra space stays empty, and the profile won't fit sticks smaller than " + Sizes.Short(p.Total) + ".";
            }
        }

        FrameworkElement FormatMap(Profile p)
        {
            // The map is rebuilt from scratch on every render, and `fmtMap` is replaced with the
            // new panel.
            fmtSegs.Clear();
            fmtMap = new MapPanel { Height = 88 };
            for (int i = 0; i < p.Parts.Count; i++)
            {
                var s = p.Parts[i]; bool sel = i == fmt.Sel;
                // Copies the loop index, because a `for` variable is shared by every closure made
                // in the loop.
                int idx = i;
                var name = Ui.T(string.IsNullOrEmpty(s.Name) ? "(no name)" : s.Name, 15, Ui.OnPart, FontWeights.Bold);
                var size = Ui.T(Sizes.Short(s.Size), 12.5, Ui.OnPart, mono: true);
                var fsAndSize = new WrapPanel();
                fsAndSize.Children.Add(Ui.M(s.Fs == "Raw" ? Ui.Badge("Raw", Ui.A("#0D1420", 0.15), Ui.OnPart)
                    : Ui.FsChip(s.Fs, Ui.OnPart, Ui.A("#0D1420", 0.45)), 0, 0, 8, 4));
                fsAndSize.Children.Add(size);
                var pad = Ui.Col(9, Ui.Row(8, Ui.Num((i + 1).ToString(), Ui.B("#1C1D20"), Ui.Text, 18), name), fsAndSize);
                pad.Margin = new Thickness(12, 12, 14, 0);
                // The selected segment gets a stronger tint.
                var seg = new Border { Background = sel ? Ui.Part(s.Id, 0.8, 0.14) : Ui.Part(s.Id, 0.6, 0.07), Child = pad,
                    CornerRadius = new CornerRadius(3), ClipToBounds = true };
                var card = new Border { BorderBrush = sel ? Ui.B("#F1F1F3") : Brushes.Transparent, BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 2, 0) };
                card.Child = new Border { BorderBrush = sel ? Ui.Bg : Brushes.Transparent, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(3), Child = seg };
                var cell = new Grid();
                cell.Children.Add(card);
                if (sel) { var caret = Ui.Caret(); caret.HorizontalAlignment = HorizontalAlignment.Center; caret.VerticalAlignment = VerticalAlignment.Bottom; caret.Margin = new Thickness(0, 0, 0, -12); cell.Children.Add(caret); }
                // Clicking re-renders only when the selection actually changes.
                cell.MouseLeftButtonDown += (s2, e) => { if (fmt.Sel != idx) { fmt.Sel = idx; Render(); } };
                cell.Cursor = Cursors.Hand;
                // A superfloppy has a single file system over the whole stick, so it gets no
                // resize handles.
                if (!p.Superfloppy) cell.Children.Add(Handle(idx));
                // Earlier cells stack above later ones: the first cell gets 100, the next 99, and
                // so on.
                Panel.SetZIndex(cell, 100 - i);
                // Each cell's width comes from its size weight.
                MapPanel.Set(cell, Layout.Weight(s.Size), 96);
                fmtMap.Children.Add(cell);
                fmtSegs.Add((seg, size, s));
            }
            // With no tail, both labels are empty, but the striped segment is still added.
            var more = Ui.Col(4, Ui.T(p.Tail > 0 ? "Empty" : "", 14, Ui.Text2, FontWeights.SemiBold),
                Ui.T(p.Tail > 0 ? Sizes.Short(p.Tail) : "", 12.5, Ui.Text2, mono: true));
            more.Margin = new Thickness(18, 12, 8, 0);
            var t = new Border { Background = Ui.Stripes(), CornerRadius = new CornerRadius(3), Child = more,
                ClipToBounds = true, Margin = new Thickness(0, 4, 0, 4) };
            MapPanel.Set(t, Layout.Weight(p.Tail), 0);
            fmtMap.Children.Add(t);
            // `Children[1]` is the tail's size text. Its `PartSpec` is null because the tail is
            // not a partition.
            fmtSegs.Add((t, (TextBlock)more.Children[1], null));
            return fmtMap;
        }
    }
}
