/*
 * Builds the Inspect page for one disk as a WPF element tree: notes, a header with badges and the
 * size figure, a proportional partition map with legend and content notes, a real-capacity strip,
 * three info cards, a partition table and a footer action row. InspectView is the entry point and
 * calls the other methods, which each return a detached element. The capacity record is fetched
 * once and passed to both Hero and CapacityStrip, so the header and the strip show the same
 * verdict. The footer row is not part of the returned column: it is stored in the inspFooter
 * field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Management;

namespace Galnevan {
  public partial class MainWindow : Window {
    // ===== Inspect =====
    UIElement InspectView(Disk d) {
      // Local helper that stacks a small label above a badge with 5 units of spacing. It builds
      // the header chips.
      UIElement BadgeCol(string label, string value) => Ui.Col(5, Ui.Label(label), Ui.Badge(value));
      var col = new StackPanel { Margin = new Thickness(32, 24, 32, 32) };
      // rec may be null, meaning there is no capacity record, and every later use checks for that.
      // In demo mode the record comes from DemoRecord instead of history.
      StickRecord rec = demo ? DemoRecord(d) : History.VerdictFor(d);

      // notes
      var notes = new StackPanel();
      // Each note gets an 8-unit bottom margin. They appear in a fixed order: protection reason,
      // external-drive hint, offline text, status problem, then the disk's own note.
      if (d.Protected != null) notes.Children.Add(Ui.M(Ui.Alert("DriveSweep will not erase or format this drive: " + d.Protected + ".", true), 0, 0, 0, 8));
      if (d.LooksExternal) notes.Children.Add(Ui.M(Ui.Alert("This looks like an external hard drive or SSD, not a USB stick or memory card.", false), 0, 0, 0, 8));
      if (d.Offline) notes.Children.Add(Ui.M(Ui.Alert(d.OfflineText, false), 0, 0, 0, 8));
      var problem = StatusProblem(d);
      if (problem != null) notes.Children.Add(Ui.M(Ui.Alert(problem, false), 0, 0, 0, 8));
      if (d.Note != null) notes.Children.Add(Ui.M(Ui.Alert(d.Note, false), 0, 0, 0, 8));
      // The notes stack is added only when it holds at least one alert, so a disk with no notes
      // gets no empty 12-unit gap above the header.
      if (notes.Children.Count > 0) col.Children.Add(Ui.M(notes, 0, 0, 0, 12));

      // header: title + chips + badges
      var chips = new WrapPanel();
      // The partition count comes from d.Data, not d.Parts. d.Data is also the set the volume card
      // and the fallback text draw from.
      foreach (var chip in new UIElement[] { BadgeCol("Interface", d.Interface), BadgeCol("Write-protect", d.ReadOnly ? "On" : "Off"), BadgeCol("Partition table", d.StyleName), BadgeCol("Partitions", d.Data.Count().ToString()) }) {
        chips.Children.Add(Ui.M((FrameworkElement)chip, 0, 0, 12, 0));
      }
      // Missing parts are nulls and are filtered out before joining. For example, letter E, disk
      // 3, an empty VID and serial "ABC" give "E:\  ·  Disk 3  ·  SN ABC".
      string pos = string.Join("  ·  ", new[] {
        d.Letter != 0 ? d.Letter + ":\\" : null, "Disk " + d.Number,
        d.Vid != "" ? "VID " + d.Vid + " / PID " + d.Pid : null,
        d.Serial != "" ? "SN " + d.Serial : null }.Where(x => x != null));
      TextBlock title = Ui.Wrap(d.Name, 40, Ui.Text, FontWeights.SemiBold);
      var left = Ui.Col(0, chips, Ui.M(title, 0, 10, 0, 0), Ui.M(Ui.T(pos, 12.5, Ui.Text2, null, true), 0, 2, 0, 0));
      var hero = Hero(d.Size, rec, true);
      // The "*,auto" columns let the title block take the remaining width, while the size figure
      // keeps its own width and sits at the bottom.
      col.Children.Add(Ui.Grid("*,auto", left, Ui.VA(hero, VerticalAlignment.Bottom)));

      // map + legend
      col.Children.Add(Ui.M(InspectMap(d), 0, 22, 0, 0));
      col.Children.Add(Ui.M(Legend(d), 0, 10, 0, 0));
      foreach (var n in InspectContentNotes(d)) col.Children.Add(Ui.M(n, 0, 10, 0, 0));
      col.Children.Add(Ui.M(CapacityStrip(d, rec), 0, 22, 0, 0));

      // three info blocks
      var grid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
      for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
      // The volume card shows the largest partition that has a volume. LINQ ordering is stable, so
      // equal sizes resolve to the earlier entry in d.Data. If no partition has a volume, this is
      // null and the card falls back to text.
      var volumePart = d.Data.Where(p => p.Vol != null).OrderByDescending(p => p.Size).FirstOrDefault();

      // Measured is filled only when a record has a positive write speed, and it is greyed
      // otherwise. " MB/s" is removed from the read figure so the unit appears once. Real capacity
      // shortens the long "uncertain" phrase, turns red for fake or suspected and green for
      // verified.
      var left3 = InfoCard("Device",
        Ui.KV("Vendor", d.Vendor != "" ? d.Vendor : "Unknown", d.Vendor == "" ? Ui.Text2 : null, true),
        Ui.KV("Model", d.Model != "" ? d.Model : d.Name, null, true),
        Ui.KV("Interface", d.Interface + (d.Vid != "" ? " (" + d.Vid + ":" + d.Pid + ")" : ""), null, true),
        Ui.KV("Firmware", d.Firmware != "" ? d.Firmware : "-", null, true),
        Ui.KV("Measured", rec != null && rec.WriteBps > 0 ? Sizes.Speed(rec.ReadBps).Replace(" MB/s", "") + " / " + Sizes.Speed(rec.WriteBps) + " r/w" : "not measured", rec != null && rec.WriteBps > 0 ? null : Ui.Text2, true),
        Ui.KV("Real capacity", CapacityWords(rec, d).Replace(" (uncertain: this reader can't tell cards apart)", " (uncertain)"), (rec?.Capacity == "fake" || rec?.Capacity == "suspected") ? Ui.RedFg : rec?.Capacity == "verified" ? Ui.GreenText : null, true));

      // With no partitions, All returns true, so the Alignment row checks the
      // count first and shows "-" rather than "OK".
      bool aligned = d.Parts.All(p => p.Offset % Sizes.MiB == 0);
      // Physical sectors of 1024 bytes or more are shown in KB, so 4096 gives "4 KB" and 512 stays
      // "512 B". Total sectors is the size divided by the logical sector size: 32,010,928,128 /
      // 512 = 62,521,344. BootCodeZero is a nullable bool, and null is shown as unknown because
      // reading it needs admin.
      var mid = InfoCard("Disk layout",
        Ui.KV("Partition table", d.Style == 2 ? "GPT + protective MBR" : d.Style == 1 ? "MBR" : d.LooksBlank ? "None (blank)" : "None", null, true),
        Ui.KV(d.Style == 2 ? "Disk GUID" : "MBR signature", d.Style == 2 ? ShortGuid(d.DiskGuid) : d.Style == 1 ? d.MbrSignature.ToString("X8") : "-", null, true),
        Ui.KV("Sector size", d.LogicalSector + " B log / " + (d.PhysicalSector >= 1024 ? (d.PhysicalSector / 1024) + " KB" : d.PhysicalSector + " B") + " phys", null, true),
        Ui.KV("Alignment", d.Parts.Count == 0 ? "-" : aligned ? "1 MiB · OK" : "Not 1 MiB aligned", aligned || d.Parts.Count == 0 ? null : Ui.WarnText, true),
        Ui.KV("Boot code (MBR)", d.Style != 0 ? (d.BootCodeZero == true ? "None (zeroed)" : d.BootCodeZero == false ? "Present" : "Unknown (needs admin)") : "-", null, true),
        Ui.KV("Total sectors", Sizes.Count((long)(d.Size / d.LogicalSector)), null, true));

      // This text is used only when no volume was found. With no partitions, the branches run from
      // most to least certain: reading in progress, known blank, sniffed content, partly read,
      // unknown. With partitions but no readable volume, the distinct kinds from d.Data are
      // listed.
      string txt = d.Parts.Count == 0
        ? (Reading(d) ? "No partitions. Reading what the stick holds…" : d.KnownEmpty ? "No partitions: the stick is blank." : Sniff.NotBlank(d.Sniffed) ? "No partitions, but it is not blank: " + d.Sniffed + "." : d.Sniffed != null ? "No partitions, and no partition table or file system found, but not all of it could be read: whether it is blank is not known." : "No partitions. Whether it is blank is not known" + (admin ? "." : " (reading it needs administrator)."))
        : "No volume Windows can read" + (d.Data.Any() ? ": " + string.Join(", ", d.Data.Select(p => p.Kind).Distinct()) + "." : ".");
      // The volume serial is printed as 8 hex digits with a dash after the fourth, so 0x1A2B3C4D
      // gives "1A2B-3C4D". Replacing " GB / " drops the first unit when both sizes print in GB.
      // Files turns to the warning colour when the listing is incomplete.
      var right = volumePart == null
        ? InfoCard("Volume", Ui.M(Ui.Wrap(txt, 13, Ui.Text2), 0, 4, 0, 0))
        : InfoCard("Volume " + (volumePart.Letter != 0 ? volumePart.Letter + ": " : "") + volumePart.Label,
            Ui.KV("File system", volumePart.FileSystem, null, true),
            Ui.KV("Cluster size", Sizes.Cluster(volumePart.Vol.Cluster), null, true),
            Ui.KV("Volume serial", volumePart.Vol.Serial.HasValue ? volumePart.Vol.Serial.Value.ToString("X8").Insert(4, "-") : "-", null, true),
            Ui.KV("Used / free", (Sizes.Short((long)volumePart.Used) + " / " + Sizes.Short((long)volumePart.Vol.Free)).Replace(" GB / ", " / "), null, true),
            Ui.KV("Files", FilesText(volumePart.Content), volumePart.Content != null && !volumePart.Content.Complete ? Ui.WarnText : null, true),
            Ui.KV("Health", volumePart.Vol.HealthStatus != "" ? volumePart.Vol.HealthStatus : "-", null, true));

      // left3 stays in the default column 0. The margins give the outer cards 8 units toward the
      // middle and the middle card 8 on each side, so each gap between cards is 16.
      Grid.SetColumn(mid, 1);
      Grid.SetColumn(right, 2);
      left3.Margin = new Thickness(0, 0, 8, 0); mid.Margin = new Thickness(8, 0, 8, 0); right.Margin = new Thickness(8, 0, 0, 0);
      grid.Children.Add(left3); grid.Children.Add(mid); grid.Children.Add(right);
      col.Children.Add(grid);

      // The partition table is added only when there are partitions. Without them, the map and the
      // volume card already explain the state.
      if (d.Parts.Count > 0) col.Children.Add(Ui.M(PartTable(d), 0, 18, 0, 0));
      if (d.ReadOnly) col.Children.Add(Ui.M(Ui.Alert("The stick is write-protected. If it has a lock switch, slide it to unlocked and reinsert it.", true), 0, 16, 0, 0));

      // footer actions
      bool eject = CanEject(d, out string ejectHow);
      // CanEject also returns ejectHow, which is passed to the button. In demo mode the button is
      // enabled whatever CanEject says.
      var ejectBtn = Ui.Btn("Eject", () => Eject(d), "", ejectHow);
      ejectBtn.IsEnabled = eject || demo;
      // Any exception from building the report or from the clipboard is swallowed, so a failure
      // shows no notice and does not re-render. The format button clears fmt.TargetId before
      // switching to the Format view.
      var row = Ui.Row(10, Ui.Btn("Copy report", () => { try { Clipboard.SetText(Report(d)); Notice("Report copied.", false); Render(); } catch (Exception) { } }, "", null), ejectBtn,
        Ui.Key(Ui.Btn("Format with profile…", () => { fmt.TargetId = null; Go("Format"); }, "primary"), "inspect:format"));
      row.HorizontalAlignment = HorizontalAlignment.Right;
      inspFooter = new Border { Background = Ui.Side, BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(24, 10, 24, 10), Child = row };
      return col;
    }
    /// <summary>
    /// Null content gives "-". Unreadable takes precedence over a timeout, and a timeout shows "did
    /// not answer" only when no files were counted. For example, an incomplete listing with 120
    /// files, 8 folders and 3 recycled gives "at least 120 in 8 folders + 3 deleted", with number
    /// formatting from Sizes.Count.
    /// </summary>
    static string FilesText(Content c) => c == null ? "-" :
      c.Unreadable ? "could not be read" : c.TimedOut && c.Files == 0 ? "did not answer" :
      ((c.Complete ? "" : "at least ") + Sizes.Count(c.Files) + " in " + Sizes.Count(c.Folders) + " folders") +
      (c.Recycled > 0 ? " + " + Sizes.Count(c.Recycled) + " deleted" : "");

    // Notes under the map: what is on the stick that Windows cannot read.
    // Signatures and partial listings.
    List<FrameworkElement> InspectContentNotes(Disk d) {
      // While the disk is still being read, only the reading note is returned, so sniff results
      // and partial-listing alerts wait until reading ends.
      var o = new List<FrameworkElement>();
      if (Reading(d)) { o.Add(Ui.Info("Reading what " + StickName(d) + " holds…")); return o; }
      var ext = SniffedText(d);
      if (ext != null) o.Add(Ui.Alert("Holds data Windows can't read: " + ext + ". It may be a disk from a Mac or Linux, or encrypted. Formatting erases it.", false));
      // Selects partitions that have a file system but an incomplete listing. Each is named by
      // letter, then label, then number, with duplicates removed. The reason text comes from the
      // first one only.
      var cut = d.Parts.Where(x => x.FileSystem != "" && x.Content != null && !x.Content.Complete).ToList();
      if (cut.Count > 0) o.Add(Ui.Alert("Could not read everything on " + string.Join(", ", cut.Select(x => x.Letter != 0 ? x.Letter + ":" : (x.Label != "" ? x.Label : "partition " + x.Number)).Distinct()) + Why(cut[0].Content) + ": it may hold more than is shown.", false));
      return o;
    }
    /// <summary>
    /// Returns an empty string unless BusType is 7. Otherwise it returns the VID.
    /// </summary>
    static string UsbKind(Disk d) { if (d.BusType != 7) return ""; return "VID " + d.Vid; }
    /// <summary>
    /// GUIDs of 12 characters or fewer are uppercased whole. Longer ones keep the first and last
    /// four characters around an ellipsis, so "3f2504e0-…-0305e82c3301" gives "3F25…3301".
    /// </summary>
    static string ShortGuid(string g) => string.IsNullOrEmpty(g) ? "-" : (g.Length <= 12 ? g.ToUpperInvariant() : g.Substring(0, 4).ToUpperInvariant() + "…" + g.Substring(g.Length - 4).ToUpperInvariant());

    /// <summary>
    /// The large figure is the sold size in decimal units, followed by the exact byte-based figure
    /// in brackets. With sub false, only that line is returned, without the tooltip line.
    /// </summary>
    FrameworkElement Hero(ulong size, StickRecord rec = null, bool sub = true) {
      long sold = Sizes.SoldAsGb(size);
      var num = new TextBlock { FontFamily = Ui.Display, HorizontalAlignment = HorizontalAlignment.Right };
      num.Inlines.Add(new Run(Sizes.SoldNumber(sold)) { FontSize = 64, FontWeight = FontWeights.Light, Foreground = Ui.Text });
      num.Inlines.Add(new Run(" " + Sizes.SoldUnit(sold)) { FontSize = 26, Foreground = Ui.Text2 });
      num.Inlines.Add(new Run(" (" + Sizes.ExactNumber(size) + ")") { FontSize = 26, Foreground = Ui.LabelFg });
      if (!sub) return num;
      var tip = Ui.Tip(Ui.HA(Ui.T("Sold as " + Sizes.SoldAs(size) + " · exactly " + Sizes.Exact(size) + " · Explorer shows " + Sizes.Explorer(size), 13, Ui.Text2), HorizontalAlignment.Right),
        "Sticks are sold in decimal GB (1 GB = 1 000 000 000 bytes). Windows Explorer counts binary GB (1 073 741 824 bytes) but still writes GB, so the same stick looks smaller there.");
      return Ui.Col(0, num, tip);
    }
    FrameworkElement InfoCard(string title, params UIElement[] rows) {
      var col = new StackPanel(); col.Children.Add(Ui.M(Ui.Label(title), 0, 0, 0, 8));
      foreach (var r in rows) col.Children.Add(r);
      return Ui.Box(col, Ui.Card, 8, new Thickness(18, 14, 18, 12));
    }

    /// <summary>
    /// With no partitions, a single striped placeholder block describes the state. Otherwise each
    /// partition becomes a block weighted by Layout.Weight of its size. The counter i starts at 1,
    /// and hues cycle every 8 partitions, so a ninth partition reuses the first hue.
    /// </summary>
    FrameworkElement InspectMap(Disk d) {
      var canvas = new MapPanel { Height = 92, Gap = 2 };
      int i = 0;
      if (d.Parts.Count == 0) {
        string note = Reading(d) ? "No partition table · reading…" : d.LooksBlank ? "Blank: no partition table" : Sniff.NotBlank(d.Sniffed) ? "No partition table · " + d.Sniffed : "No partition table · contents not known";
        var blk = new Border { Background = Ui.Stripes(), CornerRadius = new CornerRadius(4), Child = Ui.M(Ui.T(note, 14, Ui.Text2), 16, 0, 0, 0) };
        MapPanel.Set(blk, 1, 0); canvas.Children.Add(blk);
        return canvas;
      }
      foreach (var p in d.Parts) {
        i++;
        var brush = Ui.Part(i);
        double hue = Ui.Hues[(i - 1) % 8];
        // The label wins. Otherwise MSR and EFI partitions get those names, then the file system,
        // then the partition kind.
        string name = p.Label != "" ? p.Label : p.IsMsr ? "MSR" : p.IsEsp ? "EFI" : (p.FileSystem != "" ? p.FileSystem : p.Kind);
        string tip = name + " · " + p.Kind + " · " + Sizes.Short((long)p.Size) + (p.Note != null ? "\n" + p.Note : "");
        FrameworkElement inner;
        // Only partitions with a volume of nonzero size get a header bar and a block map of used
        // space. All others become a plain coloured tile whose tooltip holds the details.
        if (p.Vol != null && p.Vol.Size > 0) {
          var g = new Grid { ClipToBounds = true };
          g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
          g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
          var head = new Grid { Background = brush };
          head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
          head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
          head.Children.Add(Ui.M(Ui.VA(Ui.Row(8, Ui.T(name, 14, Ui.OnPart, FontWeights.Bold), p.FileSystem != "" ? Ui.FsChip(p.FileSystem, Ui.OnPart, Ui.A("#0D1420", 0.45)) : null), VerticalAlignment.Center), 10, 0, 8, 0));
          // The used/free figures appear in the header only for partitions larger than 4 GiB (2^32
          // bytes).
          if (p.Size > 4294967296UL) {
            var stat = Ui.M(Ui.VA(Ui.T(Sizes.Short((long)p.Used) + " used · " + Sizes.Short((long)p.Vol.Free) + " free", 12.5, Ui.OnPart, null, true), VerticalAlignment.Center), 0, 0, 10, 0);
            Grid.SetColumn(stat, 1); head.Children.Add(stat);
          }
          g.Children.Add(head);
          var volSize = p.Vol.Size;
          // When p.Map is null, the block map gets no real layout, and the tooltip says lit
          // squares show only how much is used, filled from the start. For n squares, each stands
          // for volSize / n: 16 GiB over 256 squares is 64 MiB each.
          bool real = p.Map != null;
          var bm = new BlockMap {
            Map = p.Map, Used = p.Used, Size = volSize, On = brush, Off = new SolidColorBrush(Ui.Oklch(0.34, 0.045, hue)),
            TipFor = (n) => tip + "\nEach square is " + Sizes.Short((long)(volSize / (ulong)n)) + " · " + Sizes.Short((long)p.Used) + " used" + (real ? "\nLit squares hold data, where it actually sits on the drive." : "\nWhere the data sits could not be read, so the lit squares show how much, from the start.")
          };
          var body = new Border { Background = new SolidColorBrush(Ui.Oklch(0.25, 0.03, hue)), Child = bm, Padding = new Thickness(6) };
          Grid.SetRow(body, 1); g.Children.Add(body);
          inner = g;
        } else {
          var g = new Grid { ClipToBounds = true, Background = brush };
          var col = Ui.Col(6, Ui.T(name, 15, Ui.OnPart, FontWeights.Bold), Ui.Row(8, p.FileSystem != "" ? Ui.FsChip(p.FileSystem, Ui.OnPart, Ui.A("#0D1420", 0.45)) : null, Ui.T(Sizes.Short((long)p.Size), 12.5, Ui.OnPart, null, true)));
          col.Margin = new Thickness(12, 10, 8, 0);
          g.Children.Add(col);
          inner = Ui.Tip(g, tip);
        }
        var blkb = new Border { Child = inner, CornerRadius = new CornerRadius(3), ClipToBounds = true };
        // The second argument is 140 for partition blocks, 40 for the unallocated block and 0 for
        // the blank placeholder.
        MapPanel.Set(blkb, Layout.Weight((long)p.Size), 140); canvas.Children.Add(blkb);
      }
      // Unallocated space of Disk.GapLimit (16 MiB) or less is not drawn. This keeps the usual
      // alignment gaps out of the map, and the legend uses the same threshold.
      if (d.Unallocated > Disk.GapLimit) {
        var blkb = Ui.Tip(new Border { Background = Ui.Stripes(), CornerRadius = new CornerRadius(3) }, "Unallocated · " + Sizes.Short((long)d.Unallocated));
        MapPanel.Set(blkb, Layout.Weight((long)d.Unallocated), 40); canvas.Children.Add(blkb);
      }
      return canvas;
    }
    /// <summary>
    /// The legend numbers partitions with the same counter as the map, so each swatch matches its
    /// map colour. Names fall back to the kind only, without the MSR/EFI names the map uses.
    /// </summary>
    FrameworkElement Legend(Disk d) {
      var lg = new WrapPanel();
      int i = 0;
      foreach (var p in d.Parts) {
        i++; string name = p.Label != "" ? p.Label : p.Kind;
        lg.Children.Add(Ui.M(Ui.Row(6,
          new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = Ui.Part(i) },
          Ui.T(name + " - " + (p.FileSystem != "" ? p.FileSystem + ", " : "") + Sizes.Short((long)p.Size), 13, Ui.Text2)), 0, 0, 22, 0));
      }
      // Uses the same GapLimit threshold as the map, so a gap is either listed in both or in
      // neither.
      if (d.Unallocated > Disk.GapLimit) lg.Children.Add(Ui.Row(6, new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = Ui.B("#3A3B40") }, Ui.T("Unallocated · " + Sizes.Short((long)d.Unallocated), 13, Ui.Text2)));
      return lg;
    }
    /// <summary>
    /// Heuristic warnings built from the lowercased name, vendor and model. Generic names count
    /// only on sticks sold as 64 GB or more. Sizes of 1000 GB or more count only on bus type 7 when
    /// DriveName does not match.
    /// </summary>
    static List<string> FakeSigns(Disk d) {
      var s = new List<string>();
      string blob = (d.Name + " " + d.Vendor + " " + d.Model).ToLowerInvariant();
      if ((blob.Contains("generic") || blob.Contains("usb flash disk") || blob.Contains("udisk") || blob.Contains("flash drive") || blob.Trim() == "usb disk") && Sizes.SoldAsGb(d.Size) >= 64) s.Add("a generic vendor name on a large stick");
      if (Sizes.SoldAsGb(d.Size) >= 1000 && d.BusType == 7 && !DriveName.IsMatch(blob)) s.Add("a capacity that is rare for a USB stick");
      return s;
    }
    /// <summary>
    /// The branch order decides which verdict wins. A withheld result comes first, then an
    /// uncertain fake, suspected, verified, a certain fake, partial and probed. The name-based
    /// signs are used only when no record matched.
    /// </summary>
    FrameworkElement CapacityStrip(Disk d, StickRecord rec) {
      string t, body; Brush bg = Ui.Card, fg = Ui.Text;
      var signs = FakeSigns(d);
      if (rec != null && rec.Withheld != null) {
        t = "Real capacity: uncertain"; body = "A card in this reader was " + (rec.Withheld == "verified" ? "verified" : rec.Withheld == "probed" ? "quick-checked" : "tested") + " before, but this reader can't tell cards apart, so this may be another card. Test it under Memory check to be sure.";
        bg = Ui.WarnBg; fg = Ui.WarnText;
      } else if (rec != null && rec.Capacity == "fake" && rec.Uncertain) {
        t = "Fake: " + Sizes.Short(rec.RealCapacity) + " real (uncertain)"; body = "A card in this reader failed a real size check before. This reader can't tell cards apart: this may be another card, but it is treated as fake until a real size check passes. Test it under Memory check.";
        fg = Ui.RedFg; bg = Ui.RedBg;
      } else if (rec != null && rec.Capacity == "suspected") {
        t = "Fake: real size not known" + (rec.Uncertain ? " (uncertain)" : ""); body = (rec.Uncertain ? "A card in this reader" : "This stick") + " wrapped around in a real size check that did not finish (data written later showed up in an earlier spot), so it is fake. Its real size is not known: run the full real size check under Memory check, or throw it away.";
        fg = Ui.RedFg; bg = Ui.RedBg;
      } else if (rec != null && rec.Capacity == "verified") {
        t = "Verified " + Sizes.Exact(d.Size); body = "A full write test confirmed that every byte works."; fg = Ui.GreenText;
      } else if (rec != null && rec.Capacity == "fake") {
        t = "Fake: " + Sizes.Short(rec.RealCapacity) + " real"; body = "A write test found that only " + Sizes.Short(rec.RealCapacity) + " of the claimed " + Sizes.Exact(d.Size) + " holds data. Format it to the real size or throw it away."; fg = Ui.RedFg; bg = Ui.RedBg;
      } else if (rec != null && rec.Capacity == "partial") {
        t = "Partly tested"; body = "No problems in the first " + Sizes.Short(rec.RealCapacity) + ". Only a full write test can prove the whole " + Sizes.Exact(d.Size) + " is real.";
      } else if (rec != null && rec.Capacity == "probed") {
        t = "Quick check passed"; body = "Test blocks spread over the whole stick came back right: no sign of fake capacity. Only the full check proves every sector."; fg = Ui.GreenText;
      } else if (signs.Count > 0) {
        t = "Real capacity not tested yet"; body = "This stick shows signs of fake capacity (" + string.Join(", ", signs) + "). Test it under Memory check before you use it.";
        bg = Ui.WarnBg; fg = Ui.WarnText;
      } else {
        t = "Real capacity not tested yet"; body = "No warning signs. Only a write test can prove the full " + Sizes.Exact(d.Size) + " is real. Test it under Memory check if you are not sure the stick is genuine.";
      }
      return Ui.Box(Ui.Col(2, Ui.Label("Real capacity"), Ui.T(t, 15, fg, FontWeights.SemiBold), Ui.Wrap(body, 13, Ui.Text2)), bg, 8, new Thickness(18, 12, 18, 12));
    }
  }
}
