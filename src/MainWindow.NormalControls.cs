/*
 * Builds the WPF controls of the normal formatting view. These are a drive card that opens a list
 * of drives, a file-system segment bar with its description, a size row whose custom box feeds
 * PickSize, warnings, and a footer. The footer either leads from Format to a timed confirmation
 * or, in one-click mode, formats straight away. Most handlers only change window state such as
 * selId, nFs, nSize or nConfirmId and then call Render. NormalStart is the path that starts real
 * work: it rechecks the drive against the media facts recorded earlier, builds a plan and runs the
 * job on its own thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using System.Threading;

namespace Galnevan
{
    public partial class MainWindow : Window
    {
        FrameworkElement DrivePicker(Disk d, List<Disk> sticks)
        {
            // The index is -1 when no drive is selected or the selected one is no longer listed.
            // Only the "n of m" label reads it, and only when it is 0 or more.
            int index = d == null ? -1 : sticks.FindIndex(x => x.Id == d.Id);
            // The card becomes a menu only when there is something to choose: more than one drive,
            // or none selected. A single drive that is already selected gives a plain card.
            bool choose = sticks.Count > 1 || d == null;
            string problem = d == null ? null : NormalBlock(d);
            // The accent look (colored border, wider left padding, side bar and the "→ fs" hint)
            // needs a usable drive and one-click mode turned off.
            bool normal = d != null && problem == null && !Settings.OneClick;

            FrameworkElement text;
            // With no drive, the heading names the removed drive if removed is set, or else asks
            // the user to choose. The count line reads, for example, "1 drive found" or "3 drives
            // found".
            if (d == null)
                text = Ui.Col(2, Ui.T(removed != null ? StickName(removed) + " was removed" : "Choose a drive", 14, Ui.Text, FontWeights.SemiBold),
                    Ui.T(sticks.Count + (sticks.Count == 1 ? " drive" : " drives") + " found", 12, Ui.Text2));
            else
            {
                var nameLine = Ui.T(d.Name, 14, Ui.Text, FontWeights.SemiBold);
                Grid titleRow = Ui.Grid("auto,*,auto", Ui.T(StickName(d), 14, Ui.Text, FontWeights.Bold, upper: true), Ui.M(nameLine, 8, 0, 0, 0),
                    normal ? Ui.M(Ui.T("→  " + nFs, 12, FsBrush(nFs), FontWeights.Bold, false), 8, 0, 0, 0) : null);
                // A block reason from NormalBlock takes the place of the content summary and turns
                // the line to the warning color. Otherwise the line shows "reading…" until the
                // drive has been read, then ContentShort.
                var what = Ui.T(Sizes.SoldAs(d.Size) + " · " + (problem ?? (Reading(d) ? "reading…" : ContentShort(d))),
                    12, problem != null ? Ui.WarnText : Ui.Text2);
                what.ToolTip = what.Text;
                text = Ui.Col(3, titleRow, what);
            }

            // The right side holds a "2 of 3" style position, shown only with several drives and
            // the selected one among them, plus the chevron. It is empty when the card is not a
            // menu.
            StackPanel right = choose
                ? Ui.Row(8, sticks.Count > 1 && index >= 0 ? Ui.T((index + 1) + " of " + sticks.Count, 12, Ui.Text2) : null, Chevron())
                : null;

            // With no drive, the image column gets a zero-width border and the text has no left
            // margin, so the heading starts at the card's padding.
            var card = new Border
            {
                Padding = new Thickness(normal ? 14 : 10, 8, 12, 8), CornerRadius = new CornerRadius(8), MinHeight = 62,
                Background = Ui.A("#FFFFFF", 0.04),
                BorderBrush = normal ? FsBrush(nFs) : Ui.A("#FFFFFF", 0.1),
                BorderThickness = new Thickness(normal ? 1.5 : 1),
                Child = Ui.Grid("auto,*,auto", d != null ? DeviceImage(DeviceKind(d), 56, 44) : new Border { Width = 0 },
                                                Ui.M(Ui.VA(text, VerticalAlignment.Center), d == null ? 0 : 10, 0, 8, 0), right) };
            // For a "I sure want that drive" accent, we put the bar in the
            // same area as the card (Grid: card + bar).
            FrameworkElement accent = card;
            // The bar overlays the card's left edge in the same Grid cell. Its rounded left
            // corners match the card's radius of 8. The card's left padding of 14 instead of 10
            // keeps the content clear of the 5-pixel bar.
            if (normal) accent = new Grid{Children = { card, new Border{Width=5, Background=FsBrush(nFs), CornerRadius = new CornerRadius(8,0,0,8), HorizontalAlignment = HorizontalAlignment.Left} }};

            if (!choose) return Ui.Key(accent, "ndrive");

            // MenuButton passes a close action to the callback, and DriveList hands it to every
            // item so that picking an item shuts the menu.
            return Ui.Key(MenuButton(accent, "drive", close => DriveList(d, sticks, close), "Choose the drive"),"ndrive");
        }

        /// <summary>
        /// Builds one menu item per drive in the order of sticks, with the current drive marked. A
        /// drive with a block reason gets no action and shows its reason. Picking another drive
        /// selects it and clears removed and nConfirmId, so a pending confirmation never carries
        /// over to a different drive. Picking the current drive only closes the menu and
        /// re-renders.
        /// </summary>
        internal UIElement DriveList(Disk d, List<Disk> sticks, Action close)
        {
            var panel = new StackPanel();
            foreach (Disk x in sticks)
            {
                string problem = NormalBlock(x);
                var headRow = Ui.Row(8,
                    Ui.T(StickName(x), 13, Ui.Text, FontWeights.Bold, upper: true),
                    Ui.T(Sizes.SoldAs(x.Size), 12, Ui.Text, FontWeights.SemiBold),
                    Ui.T(x.Name, 13, Ui.Text));
                // The sub line follows the same rule as the drive card: block reason in warning
                // color, then "reading…", then the content summary.
                var sub = Ui.T(problem ?? (Reading(x) ? "reading…" : ContentShort(x)), 11.5, problem != null ? Ui.WarnText : Ui.Text2);
                var item = Ui.Grid("auto,*",
                    DeviceImage(DeviceKind(x), 44, 34),
                    Ui.M(Ui.VA(Ui.Col(2, headRow, sub), VerticalAlignment.Center), 10, 0, 0, 0));
                string id = x.Id;
                panel.Children.Add(MenuItem(item, d != null && x.Id == d.Id, problem != null ? null : () => { close(); if (selId != id) { selId = id; removed = null; nConfirmId = null; } Render(); }, problem));
            }
            return panel;
        }

        FrameworkElement FormatSegments(Disk d)
        {
            // Makes one equal-width column per entry of NormalFs, in that order.
            var row = new UniformGrid { Columns = NormalFs.Length };
            foreach (string fs in NormalFs)
            {
                bool chosen = nFs == fs;
                // A null value means this file system can be used on d. Otherwise it holds the
                // reason it can't.
                string why = NormalProblem(d, fs);
                var dot = new Ellipse
                {
                    Width = 7, Height = 7, Fill = FsBrush(fs),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var line = Ui.Row(6, dot,
                    Ui.T(fs, 13, chosen ? Ui.Text : Ui.B("#C9CCD2"), chosen ? FontWeights.SemiBold : FontWeights.Normal, upper: false));
                line.HorizontalAlignment = HorizontalAlignment.Center;
                var piece = new Border
                {
                    Height = 36, CornerRadius = new CornerRadius(6),
                    Child = line,
                    Background = chosen ? Ui.A(FsColors[fs], 0.2) : Brushes.Transparent,
                    BorderBrush = chosen ? FsBrush(fs) : Brushes.Transparent,
                    BorderThickness = new Thickness(1.5)
                };
                string id = fs;
                // A blocked file system gets no action and shows its reason as the tooltip, unless
                // it is the chosen one. The chosen segment stays clickable, and clicking it only
                // sets the same nFs and re-renders. Usable segments show their NormalText
                // description.
                var button = NoRing(Ui.Flat(piece, why == null || chosen ? () => { nFs = id; Render(); } : null, why ?? NormalText[fs]));
                // Only blocked segments that are not chosen are dimmed.
                if (why != null && !chosen) button.Opacity = 0.35;
                button.Margin = new Thickness(1, 0, 1, 0);
                row.Children.Add(Ui.Key(button, "nfs:" + id));
            }
            return new Border
            {
                Background = Ui.A("#FFFFFF", 0.04), BorderBrush = Ui.A("#FFFFFF", 0.1),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(2), Child = row
            };
        }

        FrameworkElement FormatAbout(Disk d)
        {
            string bad = NormalProblem(d, nFs);
            // "Current" appears only when the drive holds exactly one partition whose file system
            // equals FsKinds' Windows name for nFs, ignoring case. For example, a single "fat32"
            // partition counts when FAT32 is chosen. A drive with two partitions never shows it.
            bool alreadyThere = d.Data.Count() == 1 && string.Equals(d.Data.First().FileSystem, FsKinds.Get(nFs).WindowsName, StringComparison.OrdinalIgnoreCase);
            var lead = Ui.Wrap(NormalText[nFs], 12, Ui.Text2);
            // The "Recommended" badge goes with FAT32 only, on the left of the description.
            var headLine = Ui.Grid("auto,*,auto", nFs == "FAT32" ? Ui.M(Ui.VA(Ui.Badge("Recommended", Ui.AccentTint, Ui.OnTint), VerticalAlignment.Top), 0, 0, 8, 0) : null,lead,
                       alreadyThere ? Ui.M(Ui.VA(Ui.T("Current", 11.5, Ui.GreenText, FontWeights.SemiBold), VerticalAlignment.Top), 8, 1, 0, 0) : null);
            // The red line holds the reason nFs can't be used on this drive, and only appears when
            // there is one.
            var panel = Ui.Col(6, headLine, bad != null ? Ui.Wrap(bad, 12.5, Ui.RedFg, FontWeights.SemiBold) : null);
            panel.Margin = new Thickness(2, 10, 2, 0);
            panel.MinHeight = 34;
            return panel;
        }
        FrameworkElement SizeRow(Disk d)
        {
            // "custom" shows the editable box. Any other mode is a preset shown by its SizeLabel
            // inside a menu button.
            string mode = SizeMode(d); long whole = Whole(d);
            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            UIElement extra = null;
            if (mode == "custom")
            {
                TextBox sizeBox = SizeBox(d, whole);
                right.Children.Add(Ui.VA(sizeBox, VerticalAlignment.Center));
                right.Children.Add(Ui.M(Ui.VA(Ui.T("GB", 13, Ui.Text2), VerticalAlignment.Center), 6, 0, 4, 0));
                right.Children.Add(MenuButton(new Border { Padding = new Thickness(8, 8, 2, 8), Child = Chevron() }, "size", SizeItems, "Whole stick, 32 GB or another size"));
                // The warning flash shows for 3 seconds after nFlashAt, and only for the drive
                // named by nFlashId. Each Render inside that window rebuilds it and starts the
                // blink again.
                if (nFlashId == d.Id && (DateTime.Now - nFlashAt).TotalSeconds < 3)
                {
                    // The border gets a new brush with the warning color's value. The opacity
                    // animation then runs on this box's border alone, not on the shared
                    // Ui.WarnText brush.
                    var hl = new SolidColorBrush(((SolidColorBrush)Ui.WarnText).Color);
                    sizeBox.BorderBrush = hl; sizeBox.BorderThickness = new Thickness(2);
                    // Opacity goes from 1 to 0.15 over 220 ms and back, three times, which is
                    // about 1.3 s of blinking.
                    hl.BeginAnimation(Brush.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0.15, TimeSpan.FromMilliseconds(220)) { AutoReverse = true, RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3) });
                    extra = Ui.HA(Ui.T(nFlashText, 12.5, Ui.WarnText, FontWeights.SemiBold), HorizontalAlignment.Right);
                }
            }
            else
            {
                var line = Ui.Row(8, Ui.T(SizeLabel(mode, whole), 13, Ui.Text, FontWeights.SemiBold), Chevron());
                right.Children.Add(Ui.Key(MenuButton(new Border { Padding = new Thickness(8, 6, 2, 6), Child = line }, "size", SizeItems, "Whole stick, 32 GB or another size"),"nsizemenu"));
            }
            var row = Ui.Grid("auto,*", Ui.VA(Ui.T("Size", 13, Ui.Text2), VerticalAlignment.Center), right);
            row.MinHeight = 34;
            var panel = Ui.Col(4, row, extra);
            return new Border { BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 1, 0, 1), Padding = new Thickness(0, 6, 0, 6), Child = panel };
        }

        TextBox SizeBox(Disk d, long whole)
        {
            string id = d.Id;
            string typed;
            DispatcherTimer pause = null;
            // Typed text is kept in nSize by drive id, so a rebuilt box comes back with what the
            // user typed.
            TextBox box = Ui.Input(nSize.TryGetValue(id, out typed) ? typed : "", text => {
                nSize[id] = text;
                // pause is still null until the timer below is created, so the check covers a
                // callback that fires before then. Afterwards each edit pushes the timer back to a
                // full 500 ms.
                if (pause != null) { pause.Stop(); pause.Interval = TimeSpan.FromMilliseconds(500); pause.Start();}
                }, 80, true);
            // Seven characters fit the longest text the pattern allows: four digits, a separator
            // and two decimals, as in 1234,56.
            box.MaxLength = 7;
            // A period and a comma also count: computers write 0.5, Poles write 0,5
            box.PreviewTextInput += (s, e) =>
            {
                string cur = box.Text;
                // The check runs on the text as it would be after the input replaces the
                // selection. With "12" and the caret at the end, typing "," gives "12," and
                // passes, because zero decimals are allowed. "12345" or "1.234" is refused.
                // Deleting raises no text input, so deletions are never checked here.
                string after = cur.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, e.Text);
                e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(after, @"^\d{1,4}([.,]\d{0,2})?$");
            };
            DataObject.AddPastingHandler(box, (s, e) =>
            {
                // A paste is checked on its own, not merged with the current text. It is cancelled
                // unless it matches the pattern by itself.
                string pasted = ((e.DataObject.GetData(typeof(string)) as string) ?? "").Trim();
                if (!System.Text.RegularExpressions.Regex.IsMatch(pasted, @"^\d{1,4}([.,]\d{0,2})?$"))
                    e.CancelCommand();
            });
            Ui.Key(box, "nsize");
            Ui.Tip(box, "A number is GB, for example 8 or 0.5.");

            pause = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // The tick stops the timer first, so PickSize runs once, 500 ms after the last change,
            // with the box's current text.
            pause.Tick += (s, e) => { pause.Stop(); PickSize(id, box.Text); };
            box.TextChanged += (s, e) => { pause.Stop(); pause.Start(); };
            // Stopping on unload keeps a pending tick from calling PickSize for a box that is
            // gone.
            box.Unloaded += (s, e) => pause.Stop();
            // Once, when the drive's drawn, in the low priority: it shouldn't dispute the drawing with anything.
            if (!nSize.ContainsKey(id)) Dispatcher.BeginInvoke(new Action(() => {
                // By the time this runs, the user may have selected another drive. In that case
                // the prefill is dropped.
                if (Selected?.Id != id) return;
                // In GB as the box takes it, rounded up so that reading it back gives the whole planned size.
                string meant = (Math.Ceiling(PlannedSize(Selected, nFs) / 1e7) / 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                // The box is filled only if it is still empty when this runs, so text the user has
                // typed is never overwritten.
                if (!string.IsNullOrEmpty(box.Text)) return;
                box.Text = meant; box.CaretIndex = box.Text.Length;
            }), DispatcherPriority.Background);
            return box;
        }

        FrameworkElement Warnings(Disk d, bool oneClick)
        {
            // Alerts follow a fixed order. The two blocking ones, missing administrator rights and
            // write protection, come first and are marked bad. The erase notices follow.
            var warn = new StackPanel();
            void line(string s, bool bad) { warn.Children.Add(Ui.Alert(s, bad)); }
            if (!admin) line("DriveSweep is not running as administrator, so it can't format. Close it and start it again with \"Run as administrator\".", true);
            if (d.ReadOnly) line(StickName(d) + " is write-protected. If it has a lock switch, slide it to unlocked and reinsert it.", true);
            // If we don't know what's on it, we don't repeat it: the reading next to the drive already says that.
            if (!d.KnownEmpty && !Reading(d)) line("Everything on " + StickName(d) + " will be erased: " + ContentsLine(d) + ".", false);
            // With more than one partition, a separate line says how many there are.
            if (d.Data.Count() > 1) line(StickName(d) + " has " + d.Data.Count() + " partitions. All of them will be erased.", false);
            if (oneClick) line("One-click is on: Format! erases " + StickName(d) + " at once, without asking.", false); 
            // Returns null when there is nothing to warn about, rather than an empty panel.
            return warn.Children.Count > 0 ? warn : null;
        }

        /// <summary>
        /// Wraps the footer: a top divider on the side background with fixed padding, shared by the
        /// format bar and the confirm bar.
        /// </summary>
        static Border Bottom(UIElement child)
        {
            return new Border
            {
                BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 1, 0, 0),
                Background = Ui.Side, Padding = new Thickness(20, 14, 20, 16),
                Child = child
            };
        }
        UIElement FormatBar(Disk d)
        {
            string bad = NormalProblem(d, nFs);
            Border brandMark = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(7),
                Background = Brand.Base,
                Child = Brand.Symbol(24, Brand.Base, false),
                Margin = new Thickness(0, 0, 12, 0)
            };
            StackPanel drive = Ui.Col(1,
                Ui.T("Format " + StickName(d) + " as " + nFs, 16, Ui.OnPart, FontWeights.Bold),
                Ui.T(SizeLine(d, nFs), 12, Ui.OnPart));
            Button button = new Button
            {
                Content = Ui.Row(0, brandMark, Ui.VA(drive, VerticalAlignment.Center)),
                Style = (Style)FindResource("Btn"),
                Background = Ui.Accent,
                BorderBrush = Ui.Accent,
                Padding = new Thickness(12, 9, 16, 9),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FocusVisualStyle = null,
            };
            button.Click += (s, e) =>
            {
                // This click doesn't format anything. It snapshots the drive id, media facts, file
                // system and time. The confirm bar and its erase button use these values, so what
                // gets erased is what was on screen at this click.
                nConfirmId = d.Id; nConfirmFacts = d.MediaFacts; nConfirmFs = nFs; nConfirmAt = DateTime.Now;
                Render();
            };
            // The button needs a usable file system, admin rights, a writable drive, no running
            // job or start, and a drive that has finished reading.
            button.IsEnabled = bad == null && admin && !d.ReadOnly && !Busy && !starting && !Reading(d);
            if (!button.IsEnabled) button.Opacity = 0.45;
            // The tooltip explains only a file-system problem or an unfinished read. The other
            // disabled cases have no tooltip here.
            Ui.Tip(button, bad ?? (Reading(d) ? "Wait until " + StickName(d) + " has been read" : null));
            return Bottom(Ui.Key(button, "ngo"));
        }

        UIElement NormalConfirmBar(Disk d)
        {
            // The file system comes from the confirmation snapshot. It falls back to the live
            // choice only if no snapshot was taken.
            string fs = nConfirmFs ?? nFs;
            long size = PlannedSize(d, fs), whole = Whole(d);
            var back = Ui.Btn("Back", () => { nConfirmId = null; Render(); });
            // nConfirmFacts is read before nConfirmId is cleared. NormalStart then gets the file
            // system and facts from the Format click and rechecks the drive against them.
            var erase = Ui.Btn("Erase and format " + StickName(d), () => { string f = nConfirmFacts; nConfirmId = null; NormalStart(d, fs, f); }, "primary");
            back.HorizontalAlignment = erase.HorizontalAlignment = HorizontalAlignment.Stretch;
            back.Padding = erase.Padding = new Thickness(12, 9, 12, 9);
            // They've already seen the question once: a double click + Enter would otherwise skip it
            double waitms = GetDoubleClickTime() + 400 - (DateTime.Now - nConfirmAt).TotalMilliseconds;
            erase.IsEnabled = waitms <= 0 && admin && !d.ReadOnly;
            if (waitms > 0)
            {
                var wake = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(waitms) };
                // After one tick the button is enabled again, but only if the window is still
                // admin and the drive is still writable at that moment.
                wake.Tick += (s, e) => { wake.Stop(); if (erase.IsEnabled != (admin && !d.ReadOnly)) erase.IsEnabled = admin && !d.ReadOnly; };
                wake.Start();
            }
            var buttons = Ui.Grid("*,10,2*", back, null, erase);
            // Erase goes in the wide third column, past the 10-pixel gap.
            Grid.SetColumn(erase, 2);
            var panel = Ui.Col(10,
                Ui.T("Format " + StickName(d) + " " + d.Name + "?", 15, Ui.Text, FontWeights.SemiBold),
                Ui.Alert("Everything on " + StickName(d) + " will be erased and cannot be recovered.", true),
                Ui.Col(0,
                    Ui.KV("Now", d.KnownEmpty ? "Empty" : ContentsLine(d), d.KnownEmpty ? null : Ui.WarnText),
                    Ui.KV("Becomes", fs + " · " + (size >= whole - Sizes.MiB ? "whole stick · " + Sizes.Short(whole) : Sizes.Short(size) + " of " + Sizes.Short(whole)), FsBrush(fs)),
                    Ui.KV("Name", NormalLabel(fs) + " · MBR")),
                buttons);
            // Focus moves to Back once the bar is laid out, so keyboard input lands on Back and
            // not on erase.
            Dispatcher.BeginInvoke(new Action(() => back.Focus()), DispatcherPriority.Background);
            return Bottom(panel);
        }
        private FrameworkElement OneClickRow(Disk d, string fs)
        {
            string bad = NormalProblem(d, fs);
            // Reading is left out here and added on the button's own condition, so only the button
            // waits for the read.
            bool ok = bad == null && admin && !d.ReadOnly && !Busy && !starting;
            var title = Ui.Row(8, Ui.T(fs, 14, Ui.Text, FontWeights.Bold), fs == "FAT32" ? Ui.Badge("Recommended", Ui.AccentTint, Ui.OnTint) : null);
            var lines = Ui.Col(2, title, Ui.Wrap(bad ?? SizeLine(d, fs), 11.5, bad != null ? Ui.RedFg : FsBrush(fs), FontWeights.SemiBold));
            lines.VerticalAlignment = VerticalAlignment.Center;
            lines.ToolTip = NormalText[fs];
            // Format! goes through OneClickFormat's freshness check, not straight to NormalStart.
            var btn = Ui.Btn("Format!",() => { OneClickFormat(d,fs);},"primary");
            btn.IsEnabled = ok && !Reading(d);
            btn.Padding = new Thickness(14,8,14,8);
            Ui.Tip(btn, bad ?? (Reading(d) ? "Wait until " + StickName(d) + " has been read" : "Erases " + StickName(d) + " and formats it as " + fs + " at once"));
           
            var identity = new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = FsBrush(fs), Margin = new Thickness(0, 2, 12, 2) };
            var content = Ui.Grid("auto,*,auto", identity, lines, Ui.M(Ui.VA(btn, VerticalAlignment.Center), 12, 0, 0, 0));
            
            var row = new Border
            {
                Background = Ui.A("#FFFFFF", 0.04), BorderBrush = Ui.A("#FFFFFF", 0.08), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8),
                Child = content,
                Opacity = bad != null ? 0.6 : 1
            };
            return Ui.Key(row, "noc:" + fs);
        }

        /// <summary>
        /// Picks the image name. The "ssd" test comes first, so an external drive, one larger than
        /// NormalMax or one reported as fixed media shows as "ssd" even if its name mentions a
        /// card.
        /// </summary>
        static string DeviceKind(Disk x)
        {
            string name = (x.Name + " " + x.Model + " " + x.Vendor).ToLowerInvariant();
            if (x.LooksExternal || x.Size > NormalMax || x.MediaType.IndexOf("fixed", StringComparison.OrdinalIgnoreCase) >= 0)
                return "ssd";
            // Bus types 12 and 13 or card-like words in the name, model or vendor mean "card". A
            // bare "sd" counts only together with card, reader or mmc.
            if (x.BusType == 12 || x.BusType == 13 || (name.Contains("sd") && (name.Contains("card") || name.Contains("reader") || name.Contains("mmc")))
                || name.Contains("card reader") || name.Contains("microsd") || name.Contains("sdxc") || name.Contains("sdhc"))
                return "card";
            return "stick";
        }

        /// <summary>
        /// Each kind is loaded once and cached in deviceImages, failures included.
        /// </summary>
        static UIElement DeviceImage(string kind, double w, double h)
        {
            BitmapImage image;
            if (!deviceImages.TryGetValue(kind, out image))
            {
                try
                {
                    image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri("pack://application:,,,/Images/" + kind + "@2x.png");
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    // The bitmap is fully loaded at EndInit and frozen, so one cached bitmap can
                    // be shared by every Image that shows it.
                    image.Freeze();
                }
                catch (Exception) { image = null; }
                // A failed load is cached as null, so it is not tried again and every later call
                // gives the blank box.
                deviceImages[kind] = image;
            }
            // The blank border keeps the same size, so the layout doesn't shift when an image is
            // missing.
            if (image == null) return new Border { Width = w, Height = h };
            var view = new Image { Source = image, Width = w, Height = h, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(view, BitmapScalingMode.HighQuality);
            return view;
        }

        void OneClickFormat(Disk d, string fs)
        {
            // Display we've actually seen, and in the meantime no stray click or key got to Format!.
            if (!Settings.OneClick ||  Selected?.Id!= d.Id) return;
            // The click is refused unless nSeenKey equals the drive's id and media facts joined by
            // "|" and at least 1.5 s have passed since nSeenAt. A refused click gets a notice and
            // a re-render, and the user must click again.
            if ((DateTime.Now - nSeenAt).TotalMilliseconds < 1500 || nSeenKey != d.Id + "|" + d.MediaFacts)
            {                
                Notice(StickName(d) + " just appeared or changed. Check it, then click Format! again.", true);
                Render();
                return;
            }
            NormalStart(d, fs, d.MediaFacts);
        }
        /// <summary>
        /// Because the method is async void, every failure is caught inside it and shown as a
        /// notice. That also covers faults from Recheck.
        /// </summary>
        async void NormalStart(Disk d, string fs, string facts)
        {
            try
            {
                // Returns silently on a null drive, or while a start or a job is already under
                // way, so a repeated click does nothing.
                if (d == null || starting || Busy) return;
                if (!admin || d.ReadOnly || NormalBlock(d) != null || NormalProblem(d, fs) != null) { Render(); return; }
                // Setting starting and rendering disables the Format buttons while the recheck
                // runs, since they test starting.
                starting = true; Render();
                (Disk fresh, string why) = await Recheck(d, facts ?? d.MediaFacts, false);
                // The recheck is compared against the facts from the confirmation, or the drive's
                // current facts when none were passed.
                starting = false;
                if (why != null) { Notice(why, true); Render(); return; }
                // After the await, the user may have selected another drive, left normal mode, or
                // another job may be busy. The start is then dropped.
                if (Selected?.Id != d.Id || !normalMode || Busy) { Render(); return; }
                var reference = History.SpeedsFor(d);
                // The plan is built from NormalProfile with the planned size, the drive's number
                // and size, and past speeds from History.
                var p = Plan.Build(NormalProfile(d, fs, PlannedSize(d, fs)), d.Number, d.Size, reference, 0);
                job = new Job(p, d, fs) { Counting = false, ExpectedMedia = (facts ?? d.MediaFacts) };
                // Resets the job view flags so the new job is shown from its start.
                jobDisk = d; jobDismissed = false; jobFinalRendered = false; jvMode = null;
                Mark(job, d.Number);
                // The thread is foreground, so the process keeps running until job.Run returns.
                new Thread(job.Run) { IsBackground = false, Name = "DriveSweep job" }.Start();
                Render();
            }
            catch (Exception fault)
            {
                // Clears starting so the buttons come back after a failed start.
                starting = false;
                Notice("Could not start: " + fault.Message, true);
                Render();
            }
        }
    }
}
