/*
 * Builds the checks, warnings and confirm controls shown before a disk is erased and formatted.
 * ChooseFs changes one partition's file system and then brings its name, cluster size, hidden flag
 * and size into line with it. Alerts collects the warning elements for a disk and profile, pulling
 * in ContentAlerts, StatusProblem and BatteryPanel, and sets a ref flag that ActionRow uses to
 * keep the format button disabled. Several methods read and write the shared fmt state (Confirm,
 * Prof, StartAnyway, Limit) and call Edited or Render after a change so the view is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Galnevan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Switches partition k of profile p to file system f and adjusts the name, cluster size,
        /// hidden flag and size to match. When AutoName accepts the current name, the name becomes
        /// the new kind's label, or empty for Raw. Otherwise the current name is passed through the
        /// new kind's Label.
        /// </summary>
        private void ChooseFs(Profile p, int k, string f, int sector)
        {
            var part = p.Parts[k];
            // This is read before Fs is overwritten. It is true only when the old file system was
            // one Windows doesn't mount and was not "Raw". The Hidden update below uses it to clear Hidden only
            // when that file system caused it, so a partition the user hid on purpose stays
            // hidden.
            bool wasForcedHidden = !FsKinds.Get(part.Fs).WindowsMounts && part.Fs != "Raw";
            part.Fs = f;
            part.Name = AutoName(part.Name) ? (f == "Raw" ? "" : FsKinds.Get(f).Label(f)) : FsKinds.Get(f).Label(part.Name);
            // FAT32 keeps its cluster only up to 65536. FAT and FAT12 keep theirs up to 32768, and
            // FAT also keeps exactly 65536. For example, FAT with 65536 is kept, FAT12 with 65536
            // is reset to 0, and FAT with 49152 is reset to 0.
            if (f == "FAT32" && part.Cluster > 65536L) part.Cluster = 0;
            if ((f == "FAT" || f == "FAT12") && part.Cluster > 32768L &&
                (f != "FAT" || part.Cluster != 65536L)) part.Cluster = 0;
            // Any other file system whose Maker is not Windows drops its cluster setting. FAT and
            // FAT12 are exempted by name, so their checks above decide.
            if (FsKinds.Get(f).Maker != FsMaker.Windows && f != "FAT" && f != "FAT12") part.Cluster = 0;
            var newFacts = FsKinds.Get(f);
            // A file system Windows doesn't mount forces Hidden on, except for Raw. Switching back
            // to a mounted kind clears Hidden only if the old kind had forced it.
            if (!newFacts.WindowsMounts && f != "Raw") part.Hidden = true;
            else if (wasForcedHidden) part.Hidden = false;
            string note = null;
            // Clamp gives the largest size f allows for this size, sector and cluster. The
            // partition is shrunk only when that is smaller. The note then reads the size back
            // from the profile after Layout.SetSize, so it reports the size the layout actually
            // holds.
            long fits = Clamp(f, part.Size, sector, part.Cluster);
            if (fits < part.Size)
            {
                Layout.SetSize(p, k, fits);
                note = f + " holds at most " + Sizes.Short(fits) + ", so partition " + (k + 1) + " is now " + Sizes.Short(p.Parts[k].Size) + ".";
            }
            Edited(false);
            if (note != null) Notice(note, false);
            Render();
        }

        /// <summary>
        /// True only on battery, with a known (non-negative) time left that is under the estimate
        /// plus a 20% margin. For example, an estimate of 1000 s gives a limit of 1200 s, so 1100 s
        /// left counts as short.
        /// </summary>
        private static bool BatteryShort(double estSec, Power pw)
        {
            return pw.OnBattery && pw.SecondsLeft >= 0 && pw.SecondsLeft < estSec * 1.2;
        }

        /// <summary>
        /// Returns the alerts in display order. The method only ever sets blocked to true and never
        /// clears it, so the caller must pass it in as false. A null disk gives an empty list and
        /// leaves blocked untouched.
        /// </summary>
        private List<FrameworkElement> Alerts(Disk d, Profile p, Plan plan, Power pw, ref bool blocked)
        {
            var a = new List<FrameworkElement>();
            if (d == null) return a;
            var stickName = StickName(d);
            if (d.Protected != null) { a.Add(Ui.Alert("DriveSweep will not format " + stickName + ". " + d.Protected + ".", true)); blocked = true; }
            if (d.LooksExternal) a.Add(Ui.Alert(ExternalText, false));
            a.AddRange(ContentAlerts(d, stickName));
            if (d.Offline) a.Add(Ui.Alert(d.OfflineText, false));
            var state = StatusProblem(d);
            if (state != null) a.Add(Ui.Alert(state, false));
            if (Limited(d))
            {
                // When the limit is uncertain, both the fake-stick messages get an extra clause.
                var unsure = fmt.LimitUncertain ? " (uncertain: this reader can't tell cards apart, so this may be another card; a real size check tells)" : "";
                // A real capacity under 64 MiB blocks the format. For example, a limit of 32 MiB
                // blocks, while a limit of 8 GiB only warns that the layout stays inside it.
                if (fmt.Limit < 64 * Sizes.MiB)
                {
                    a.Add(Ui.Alert("This stick is fake and holds almost nothing (" + Sizes.Short(fmt.Limit) + " real)" + unsure + ". Don't use it for evidence.", true, null));
                    blocked = true;
                }
                else a.Add(Ui.Alert("This stick is fake: only " + Sizes.Short(fmt.Limit) + " of " + Sizes.Exact(d.Size) + " works" + unsure + ". The layout stays inside the real capacity, with MBR.", false));
            }
            if (!admin) { a.Add(Ui.Alert("DriveSweep is not running as administrator, so it can't format. Close it and start it again with \"Run as administrator\".", true)); blocked = true; }
            if (d.ReadOnly) { a.Add(Ui.Alert(stickName + " is write-protected. If it has a lock switch, slide it to unlocked and reinsert it.", true)); blocked = true; }
            // In demo mode no history record is looked up, so neither history warning can appear.
            var record = demo ? null : History.VerdictFor(d);
            // Both history warnings are skipped when the profile itself runs a real size check.
            // The "fake" one is also skipped when the stick is already limited, because the
            // warning above covers it.
            if (p.Verify != "Real size check" && record != null && record.Capacity == "fake" && !Limited(d))
                a.Add(Ui.Alert("This stick failed a real size check before" + (record.Uncertain ? " (uncertain: this reader can't tell cards apart)" : "") + ". Format it to its real size, or throw it away.", false, null));
            if (p.Verify != "Real size check" && record != null && record.Capacity == "suspected")
                a.Add(Ui.Alert("This stick wrapped around in a real size check before, so it is fake" + (record.Uncertain ? " (uncertain: this reader can't tell cards apart)" : "") + ". Its real size is not known: run the full real size check first, or throw it away.", false, null));
            // Compares the disk size, less 2 MiB, with the largest span MBR reaches at this
            // logical sector size. The alert only informs and doesn't block.
            if (p.Scheme == "MBR" && (long)(d.Size - 2097152UL) > Layout.MbrMax(d.LogicalSector)) a.Add(Ui.Alert("MBR only reaches the first " + Sizes.Short(Layout.MbrMax(d.LogicalSector)) + " of this disk. The rest stays empty. Choose GPT to use all of it.", false));
            // An oversized FAT32 partition blocks here. ProfileAlerts shows the same check without
            // blocking.
            foreach (var s32 in p.Parts.Where(x => x.Fs == "FAT32" && x.Size > Layout.Fat32Max(d.LogicalSector)))
            { a.Add(Ui.Alert("FAT32 can be " + Sizes.Short(Layout.Fat32Max(d.LogicalSector)) + " at most. Make " + s32.Name + " smaller, or choose exFAT.", true)); blocked = true; }
            foreach (var w in p.Parts)
            {
                // Each partition is checked at its aligned size. A partition without a name is
                // named by its 1-based position.
                var why = FsKinds.Problem(w.Fs, Plan.Aligned(w.Size), (int)d.LogicalSector, w.Cluster);
                if (why != null) { a.Add(Ui.Alert((w.Name == "" ? "Partition " + (p.Parts.IndexOf(w) + 1) : w.Name) + ": " + why, true)); blocked = true; }
            }
            // Gathers the distinct file systems, other than Raw, that Windows doesn't mount, so
            // several partitions of one kind produce one alert.
            var raw = p.Parts.Where(x => !FsKinds.Get(x.Fs).WindowsMounts && x.Fs != "Raw").Select(x => x.Fs).Distinct().ToList();
            if (raw.Count > 0) a.Add(Ui.Alert("Windows cannot read " + string.Join(" or ", raw) + ": " + (raw.Count == 1 ? "that partition gets" : "those partitions get") + " no drive letter on this PC. " + (raw.Any(f => f.StartsWith("ext")) ? "Linux, Raspberry Pi and Android read ext. " : "") + (raw.Contains("HFS+") ? "Every Mac reads HFS+. " : ""), false));
            if (p.Parts.Any(x => x.Fs == "ReFS")) a.Add(Ui.Alert("Only some Windows editions can create ReFS (Pro for Workstations, Enterprise, Server). If this one cannot, the format stops with a clear message and the stick is left empty.", false));
            if (p.Superfloppy) a.Add(Ui.Alert("Superfloppy (no partition table) is experimental here: some PCs and devices won't read it.", false));
            // Short formats of 60 s or less get no battery check. When the battery is short and
            // Start anyway has not been chosen, the panel blocks the format. A reminder appears
            // only for formats over 600 s when the battery is enough. Between those two cases
            // nothing is shown.
            if (pw.OnBattery && plan.Est > 60)
            {
                if (BatteryShort(plan.Est, pw) && !fmt.StartAnyway) { blocked = true; a.Add(BatteryPanel(plan, pw, d)); }
                else if (plan.Est > 600 && !BatteryShort(plan.Est, pw)) a.Add(Ui.Alert("This PC is running on battery (" + pw.Percent + "%, lasts ~" + Ui.Dur(pw.SecondsLeft) + "). Enough for this format, but connect the charger to be safe.", false));
            }
            return a;
        }

        /// <summary>
        /// Status holds comma-separated parts, which are trimmed. Any part not in the accepted list
        /// is reported. For example, "OK, Degraded" gives "Windows reports … as Degraded." A null
        /// or empty status gives null.
        /// </summary>
        private static string StatusProblem(Disk d)
        {
            // "Offline" is accepted here because Alerts reports it on its own.
            var ok = new[] { "", "OK", "Online", "Offline" };
            var bad = (d.Status ?? "").Split(',').Select(x => x.Trim()).Where(x => !ok.Contains(x)).ToList();
            return bad.Count == 0 ? null : "Windows reports " + StickName(d) + " as " + string.Join(", ", bad) + ".";
        }

        /// <summary>
        /// While the contents are still being read, this returns a single alert and skips every
        /// other check.
        /// </summary>
        internal List<FrameworkElement> ContentAlerts(Disk d, string stickName)
        {
            var a = new List<FrameworkElement>();
            if (Reading(d))
            {
                a.Add(Ui.Alert("Reading what " + stickName + " holds… Until that is done, assume it holds data.", false));
                return a;
            }
            long files = d.Files, folders = d.Folders;
            long recycled = d.Parts.Sum(x => x.Content?.Recycled ?? 0);
            if (files > 0 || folders > 0 || recycled > 0)
            {
                int holding = d.Parts.Count(x => (x.Content?.Files ?? 0) > 0);
                // The file count is reported first, folders only when there are no files, and
                // Recycle Bin items are appended. For example, 0 files, 3 folders and 2 recycled
                // gives "3 folders, and 2 deleted files in the Recycle Bin".
                var what = files > 0
                    ? (d.Incomplete ? "at least " : "") + Sizes.Count(files) + (files == 1 ? " file" : " files") + " (" + Sizes.Short(d.Bytes) + ")" + (holding > 1 ? " in " + holding + " partitions" : "")
                    : folders > 0 ? (d.Incomplete ? "at least " : "") + Sizes.Count(folders) + (folders == 1 ? " folder" : " folders") : "";
                if (recycled > 0) what += (what != "" ? ", and " : "") + Sizes.Count(recycled) + " deleted " + (recycled == 1 ? "file" : "files") + " in the Recycle Bin";
                a.Add(Ui.Alert(stickName + " contains " + what + ". Everything on it will be erased.", true));
            }
            // Data areas with no file system count as unreadable unless their sniffed contents are
            // all zeros.
            var unreadable = d.Data.Where(x => x.FileSystem == "" && x.Sniffed != Sniff.Zeros).ToList();
            if (unreadable.Count > 0)
                a.Add(Ui.Alert(stickName + " has " + (unreadable.Count == 1 ? "a partition" : unreadable.Count + " partitions") + " Windows can't read (" + string.Join(", ", unreadable.Select(x => x.Kind).Distinct()) + "). Everything on " + (unreadable.Count == 1 ? "it" : "them") + " will be erased.", true));
            // With no partitions, a not-blank sniff names what was found. A null sniff means the
            // sectors could not be read. Any other non-zero result means only part of them was
            // read. An all-zeros sniff adds nothing.
            if (d.Parts.Count == 0 && Sniff.NotBlank(d.Sniffed))
                a.Add(Ui.Alert(stickName + " has no partition table Windows knows, but it is not blank: " + d.Sniffed + ". That will be erased.", true));
            else if (d.Parts.Count == 0 && d.Sniffed == null)
                a.Add(Ui.Alert(stickName + " shows no partitions, but its sectors could not be read" + (admin ? "" : " (that needs administrator)") + ". Assume it holds data.", false));
            else if (d.Parts.Count == 0 && d.Sniffed != Sniff.Zeros)
                a.Add(Ui.Alert(stickName + " shows no partitions, but not all of its sectors could be read. Assume it holds data.", false));
            if (d.Parts.Count > 0 && d.GapsZero == false)
                a.Add(Ui.Alert(stickName + " holds data outside its partitions. That will be erased.", true));
            // These are partitions that have a file system but whose contents are missing or
            // incomplete. They are named by drive letter, then label, then number. Only the first
            // partition's content supplies the reason.
            var unread = d.Parts.Where(x => x.FileSystem != "" && (x.Content == null || !x.Content.Complete)).ToList();
            if (unread.Count > 0)
            {
                var which = string.Join(", ", unread.Select(x => x.Letter != 0 ? x.Letter + ":" : x.Label != "" ? x.Label : "partition " + x.Number).Distinct());
                a.Add(Ui.Alert("Could not read everything on " + which + Why(unread[0].Content) + ": assume it holds data.", false));
            }
            if (d.Note != null) a.Add(Ui.Alert(d.Note, false));
            var notes = d.Parts.Where(x => x.Note != null).ToList();
            foreach (var x in notes) a.Add(Ui.Alert("Partition " + x.Number + ": " + x.Note, false));
            // The "empty" OK appears only when nothing else was added. A disk or partition note
            // therefore prevents it, even on a known-empty disk.
            if (a.Count == 0) a.Add(d.KnownEmpty ? Ui.Ok(stickName + " is empty: nothing will be lost.")
                : Ui.Alert("What " + stickName + " holds is not fully known: assume it holds data.", false));
            return a;
        }

        /// <summary>
        /// The checks run in order and the first match wins. With none, the reason falls back to a
        /// file count that ran out of time.
        /// </summary>
        private static string Why(Content c)
        {
            if (c == null) return " (it has no drive letter or path to read)";
            if (c.TimedOut) return " (it stopped answering)";
            if (c.Unreadable) return " (Windows could not open it)";
            if (c.SkippedDirs > 0) return " (" + Sizes.Count(c.SkippedDirs) + (c.SkippedDirs == 1 ? " folder" : " folders") + " could not be listed)";
            return " (too many files to count in time)";
        }

        /// <summary>
        /// Gives a one-line summary for the identity card. Unlike ContentAlerts, it ignores
        /// folders, so a disk with folders but no files reads "unknown contents".
        /// </summary>
        internal static string ContentsLine(Disk d)
        {
            if (Reading(d)) return "contents being read";
            if (d.KnownEmpty) return "empty";
            long files = d.Files;
            long recycled = d.Parts.Sum(x => x.Content?.Recycled ?? 0);
            if (files > 0) return (d.Incomplete ? "at least " : "") + Sizes.Count(files) + (files == 1 ? " file" : " files") + " (" + Sizes.Short(d.Bytes) + ")";
            if (recycled > 0) return Sizes.Count(recycled) + " deleted " + (recycled == 1 ? "file" : "files") + " in the Recycle Bin";
            return "unknown contents";
        }

        /// <summary>
        /// Joins the distinct descriptions of data Windows can't read, or returns null when there
        /// is none.
        /// </summary>
        private static string SniffedText(Disk d)
        {
            var bits = new List<string>();
            if (d.Parts.Count == 0 && Sniff.NotBlank(d.Sniffed)) bits.Add(d.Sniffed);
            foreach (var x in d.Data.Where(x => x.FileSystem == "" && Sniff.NotBlank(x.Sniffed))) bits.Add(x.Sniffed);
            if (d.Parts.Count > 0 && d.GapsZero == false) bits.Add("data outside the partitions");
            bits = bits.Distinct().ToList();
            return bits.Count == 0 ? null : string.Join(", ", bits);
        }

        internal FrameworkElement Identity(Disk d)
        {
            var p = new StackPanel();
            // The model is appended only when the name doesn't already contain it, ignoring case.
            var sub = d.Model != "" && d.Name.IndexOf(d.Model, StringComparison.OrdinalIgnoreCase) < 0 ? " (" + d.Model + ")" : "";
            p.Children.Add(Ui.Wrap(StickName(d) + "   " + d.Name + sub + " · " + Sizes.SoldAs(d.Size), 14, Ui.Text, FontWeights.SemiBold));
            var labels = d.Parts.Select(x => x.Label).Where(x => x != "").Distinct().ToList();
            var bits = new List<string>();
            if (labels.Count > 0) bits.Add((labels.Count == 1 ? "label " : "labels ") + string.Join(", ", labels));
            bits.Add(ContentsLine(d));
            // A serial longer than 12 characters shows as an ellipsis and its last 8 characters.
            // For example, a 20-character serial shows only its tail.
            if (d.Serial != "") bits.Add("SN " + (d.Serial.Length > 12 ? "…" + d.Serial.Substring(d.Serial.Length - 8) : d.Serial));
            p.Children.Add(Ui.M(Ui.Wrap(string.Join(" · ", bits), 12.5, Ui.Text2), 0, 3, 0, 0));
            if (d.LooksExternal) p.Children.Add(Ui.M(Ui.Wrap("This looks like an external hard drive or SSD.", 12.5, Ui.WarnText, FontWeights.SemiBold), 0, 3, 0, 0));
            string sniffed = SniffedText(d);
            if (sniffed != null) p.Children.Add(Ui.M(Ui.Wrap("Holds data Windows can't read: " + sniffed + ".", 12.5, Ui.WarnText), 0, 3, 0, 0));
            return p;
        }

        /// <summary>
        /// need is the estimate plus 20%, in minutes. have is the time left, in minutes. scale is
        /// the larger of the two plus 10%, so both fit on the bar. For example, an estimate of 3000
        /// s gives need 60, and with have 40 the scale is 66, so the bar fills about 0.61 and the
        /// mark sits at about 0.91.
        /// </summary>
        private FrameworkElement BatteryPanel(Plan plan, Power pw, Disk d)
        {
            double need = plan.Est * 1.2 / 60, have = pw.SecondsLeft / 60, scale = Math.Max(need, have) * 1.1;
            var meter = new Grid { Height = 12, Margin = new Thickness(0, 4, 0, 0) };
            meter.Children.Add(new Border { Background = Ui.A("#FFFFFF", .08), CornerRadius = new CornerRadius(6) });
            meter.Children.Add(new Border { Background = Ui.RedIcon, CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 }.TagFraction(have / scale, false));
            meter.Children.Add(new Border { Width = 3, Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left }.TagFraction(need / scale, true));
            // Each Border's fraction is read from its Tag and turned into pixels on resize. The
            // 3-wide mark is moved by its left margin, and the bar is resized by its width. The
            // background has no double Tag and is skipped.
            meter.SizeChanged += (s, e) =>
            {
                foreach (var b in meter.Children.OfType<Border>())
                {
                    if (!(b.Tag is double f)) continue;
                    if (b.Width == 3) b.Margin = new Thickness(meter.ActualWidth * f, -3, 0, -3);
                    else b.Width = meter.ActualWidth * f;
                }
            };
            // Offers Quick erase only when the current erase is not Quick and a Quick plan, with
            // the same 20% margin, fits the battery.
            bool quickHelps = plan.Profile.Erase != "Quick" && Plan.Build(QuickVersion(plan.Profile), d.Number, d.Size, History.SpeedsFor(d), 0L).Est * 1.2 < pw.SecondsLeft;
            var row = Ui.Row(10, quickHelps ? Ui.Btn("Use Quick erase instead", () => { fmt.Prof.Erase = "Quick"; Edited(true); }) : null,
                Ui.Btn("Start anyway…", () =>
                {
                    // After confirmation, StartAnyway stops Alerts from blocking on the next
                    // Render, and the panel is no longer shown.
                    if (Dialogs.Confirm(this, "Start on battery?", "If the battery runs out mid-format, the stick can be left unusable. DriveSweep pauses long steps when the battery gets low, but it is safer to plug in the charger.", "Start anyway"))
                    { fmt.StartAnyway = true; Render(); }
                }));
            var body = Ui.Col(6, Ui.T("The battery won't last the whole format", 14, Ui.RedFg, FontWeights.SemiBold),
                Ui.Wrap("This format needs about " + Ui.Dur(plan.Est) + ". The battery has about " + Ui.Dur(pw.SecondsLeft) + " left. If power runs out mid-format, the stick can be left unusable. Plug in the charger: this panel goes away by itself.", 13, Ui.RedFg), meter,
                Ui.T("bar = battery time · white mark = time needed", 11, Ui.Text2), Ui.M(row, 0, 6, 0, 0));
            return new Border
            {
                Background = Ui.RedBg,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 12, 16, 12),
                Child = body,
            };
        }

        private static Profile QuickVersion(Profile p) { var q = p.Clone(); q.Erase = "Quick"; return q; }

        /// <summary>
        /// The format button is enabled only when the typed text matches the disk token after Norm,
        /// nothing blocks, and no start is in progress.
        /// </summary>
        private FrameworkElement ActionRow(Disk d, Profile p, bool blocked)
        {
            string tok = Token(d);
            bool enabled = Norm(fmt.Confirm) == Norm(tok) && !blocked && !starting;
            var box = Ui.Key(Ui.Input(fmt.Confirm, null, 70), "confirm");
            box.IsEnabled = !starting;
            fmtGo = Ui.Key(Ui.Btn(starting ? "Checking " + StickName(d) + " once more…" : "Erase and format " + StickName(d), StartJobClick, enabled ? "danger" : ""), "go");
            fmtGo.IsEnabled = enabled;
            if (!enabled) { fmtGo.Background = Ui.BtnBg; fmtGo.Foreground = Ui.Disabled; }
            // Each edit stores the typed text together with the disk's id, media facts and
            // known-empty state. The button state is then recomputed without a full Render.
            box.TextChanged += (s, e) =>
            {
                fmt.Confirm = box.Text;
                fmt.ConfirmId = d.Id;
                fmt.ConfirmFacts = d.MediaFacts;
                fmt.ConfirmEmpty = d.KnownEmpty;
                bool en = Norm(fmt.Confirm) == Norm(tok) && !blocked && !starting;
                fmtGo.IsEnabled = en;
                fmtGo.Background = en ? Ui.Danger : Ui.BtnBg;
                fmtGo.Foreground = en ? Brushes.White : Ui.Disabled;
                fmtGo.FontWeight = FontWeights.SemiBold;
            };
            // Enter starts the job only if the button is currently enabled, so it obeys the same
            // rule.
            box.KeyDown += (s, e) => { if (e.Key == Key.Return && fmtGo.IsEnabled) StartJobClick(); };
            var typing = Ui.Row(10, Dialogs.TypeLabel(tok), Dialogs.TokenBox(box, tok), fmtGo);
            typing.HorizontalAlignment = HorizontalAlignment.Right;
            var identity = Identity(d);
            UIElement content;
            // Wide layouts put the identity and the typing row side by side. Narrow layouts stack
            // them.
            if (!Narrow)
                content = Ui.Grid("*,auto", Ui.VA(identity, VerticalAlignment.Center), Ui.M(Ui.VA(typing, VerticalAlignment.Center), 16, 0, 0, 0));
            else
                content = Ui.Col(10, identity, typing);
            return Ui.Box(content, Ui.Card, 8, new Thickness(16, 12, 16, 12), d.LooksExternal ? Ui.Warn : null);
        }

        /// <summary>
        /// Removes spaces, trims, drops trailing colons and uppercases. For example, "d :" and "D:"
        /// both become "D". Null becomes "".
        /// </summary>
        private static string Norm(string s) { return (s ?? "").Replace(" ", "").Trim().TrimEnd(':').ToUpperInvariant(); }

        /// <summary>
        /// Lets the user choose which partition, if any, absorbs a size difference, or whether the
        /// empty space at the end does. Superfloppy returns early with a fixed line instead.
        /// </summary>
        private FrameworkElement ProfileSizing(Profile p)
        {
            var col = new StackPanel();
            col.Children.Add(Ui.Label("When a stick is another size", null));
            col.Children.Add(Ui.M(Ui.Wrap("Saved in the profile. Decides how the layout fits sticks larger or smaller than " + Sizes.Short(p.Total) + ". Formatting the stick that is in now doesn't depend on it.", 12.5, Ui.Text2), 0, 4, 0, 10));
            if (p.Superfloppy)
            {
                col.Children.Add(Ui.Wrap("Superfloppy: one file system over the whole stick, whatever its size.", 13, Ui.Text));
                return Ui.Box(col, Ui.Card, 8, new Thickness(18, 14, 18, 14));
            }
            var wrap = new WrapPanel();
            // "Nothing" counts as selected when neither a partition nor the end space fills.
            bool empty = !p.TailFill && !p.Parts.Any(x => x.Fill);
            for (int k = 0; k < p.Parts.Count; k++)
            {
                // i is a per-iteration copy. The click lambda captures it, because the loop
                // variable k is shared by all iterations.
                int i = k;
                var part = p.Parts[k];
                // The chip actions change fmt.Prof, not the p passed in, and then call Edited.
                wrap.Children.Add(Ui.M(Chip((k + 1) + ". " + (string.IsNullOrEmpty(part.Name) ? "(no name)" : part.Name), part.Fill, () => { Layout.SetFill(fmt.Prof, i, true); Edited(true); }, false, "This partition grows or shrinks; the others keep their size"), 0, 0, 6, 6));
            }
            wrap.Children.Add(Ui.M(Chip("Empty space at end", p.TailFill, () => { Layout.SetTailFill(fmt.Prof, true); Edited(true); }, false, "The partitions keep their size; the empty space after them grows or shrinks (e.g. a small FAT32 partition for an old device)"), 0, 0, 6, 6));
            // Clears fill on every partition and on the end space.
            wrap.Children.Add(Ui.M(Chip("Nothing", empty, () => { for (int k = 0; k < fmt.Prof.Parts.Count; k++) Layout.SetFill(fmt.Prof, k, false); Layout.SetTailFill(fmt.Prof, false); Edited(true); }, false, "Every size stays as it is"), 0, 0, 6, 6));
            col.Children.Add(Ui.Grid("auto,*", Ui.M(Ui.VA(Ui.T("Grows or shrinks", 13, Ui.Muted), VerticalAlignment.Top), 0, 5, 16, 0), wrap));
            string name = p.FillName;
            col.Children.Add(Ui.M(Ui.Wrap(name != null
                ? "On a larger or smaller stick, " + name + " grows or shrinks; everything else keeps its size."
                : "Nothing grows: on larger sticks the extra space stays empty, and the profile doesn't fit sticks smaller than " + Sizes.Short(p.Total) + ".", 12.5, Ui.Text2), 0, 6, 0, 0));
            return Ui.Box(col, Ui.Card, 8, new Thickness(18, 14, 18, 14));
        }

        /// <summary>
        /// Gives profile-only warnings that never block. The FAT32 size check runs only when a disk
        /// supplies a sector size.
        /// </summary>
        private List<FrameworkElement> ProfileAlerts(Disk d, Profile p)
        {
            var a = new List<FrameworkElement>();
            if (d != null)
                foreach (var s32 in p.Parts.Where(x => x.Fs == "FAT32" && x.Size > Layout.Fat32Max(d.LogicalSector)))
                    a.Add(Ui.Alert("FAT32 can be " + Sizes.Short(Layout.Fat32Max(d.LogicalSector)) + " at most. Make " + s32.Name + " smaller, or choose exFAT.", false));
            if (p.Superfloppy) a.Add(Ui.Alert("Superfloppy (no partition table) is experimental here: some PCs and devices won't read it.", false));
            return a;
        }
    }
}
