using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using HA = System.Windows.HorizontalAlignment;
using VA = System.Windows.VerticalAlignment;

namespace Galnevan
{
    public partial class MainWindow : Window
    {
        // ------------------------------------------------------------------ Format

        /// <summary>
        /// A boundary between two partitions in the bar: a 12 px handle over the seam,
        /// inside a wider hit area. Dragging it moves the split between this partition
        /// and the next one (or the empty space at the end).
        /// </summary>
        FrameworkElement Handle(int k)
        {
            Border b = new Border { Width = 12, Height = 34, CornerRadius = new CornerRadius(4),
                Background = Ui.B("#F1F1F3"), BorderBrush = Ui.B("#1C1D20"), BorderThickness = new Thickness(1.5),
                HorizontalAlignment = HA.Right, VerticalAlignment = VA.Center,
                Margin = new Thickness(0, 0, -5, 0), Cursor = Cursors.SizeWE };
            // The hit area is 22 px wide and offset by 10 px, so it sits centred on the seam. This
            // makes the 12 px handle easier to grab.
            Border hit = new Border { Width = 22, Background = Brushes.Transparent,
                HorizontalAlignment = HA.Right, Margin = new Thickness(0, 0, -10, 0),
                Cursor = Cursors.SizeWE, Child = b };
            // This is per-handle drag state, captured by the three handlers below. bA and bB are
            // the minimum widths held back on each side (96 px for a partition, 0 for the empty
            // tail). V is the pixel width left to share once those are taken out.
            bool drag = false; double x0 = 0, wA0 = 0, V = 1, bA = 96, bB = 96;
            long S = 0, lastStop = 0; bool isTail = false;
            hit.MouseLeftButtonDown += (s, e) =>
            {
                // The press is marked handled so that the row and map beneath don't also treat it
                // as a selection click.
                e.Handled = true;
                Profile t = fmt.Prof; lastStop = t.Parts[k].Size;
                isTail = k == t.Parts.Count - 1;
                double[] ww = fmtMap.Widths(fmtMap.ActualWidth);
                // When the right-hand side is the empty tail, it reserves no minimum width, so bB
                // drops to 0.
                wA0 = ww[k]; double wB0 = ww[k + 1]; bB = isTail ? 0 : 96;
                // This is floored at 1 so that wA / V never divides by zero when both segments are
                // already at their minimum.
                V = Math.Max(1, wA0 + wB0 - bA - bB);
                // S is the byte total shared by the two sides. A drag only moves the split inside
                // S and never changes the stick's total allocation.
                S = t.Parts[k].Size + (isTail ? t.Tail : t.Parts[k + 1].Size);
                // Capturing the mouse keeps move and up events arriving even when the pointer
                // leaves the narrow hit area.
                x0 = e.GetPosition(fmtMap).X; drag = true; fmt.Sel = k; hit.CaptureMouse();
            };
            hit.MouseMove += (s, e) =>
            {
                if (!drag) return;
                // This is the left segment's new pixel width above its 96 px minimum, counted from
                // where the press happened. wA / V then gives the fraction of S handed to the left
                // side.
                double wA = wA0 - bA + e.GetPosition(fmtMap).X - x0;
                long splitNew = Layout.DragSplit(S, wA / V, V, isTail, fmt.Snap);
                // lastStop starts at the partition's size at press time, so the tick only sounds
                // when a snapped drag actually crosses to a new stop.
                if (fmt.Snap && splitNew != lastStop) Chime.Tick();
                lastStop = splitNew;
                Layout.ApplyDrag(fmt.Prof, k, splitNew);
                // Any adaptation computed for the profile no longer fits once sizes are changed by
                // hand, so it is cleared.
                fmt.Modified = true; fmt.Adapt = null;
                LiveMap();                      // widths and captions, nothing else changes
            };
            hit.MouseLeftButtonUp += (s, e) =>
            {
                if (!drag) return;
                // Any pending confirmation is reset, because the layout it confirmed has changed.
                drag = false; hit.ReleaseMouseCapture(); fmt.Confirm = "";
                Render();                       // caches and the summary catch up
            };
            return hit;
        }

        /// <summary>
        /// During a drag only the widths and captions of the map are updated, not the
        /// whole Format tab.
        /// </summary>
        void LiveMap()
        {
            Profile t = fmt.Prof;
            for (int i = 0; i < fmtSegs.Count; i++)
            {
                (Border bar, TextBlock cap, PartSpec spec) = fmtSegs[i];
                // A row with a null spec is the empty space at the end. It shows Tail and reserves
                // no minimum width.
                long show = spec != null ? spec.Size : t.Tail;
                // When the tail is zero or negative, it gets no caption instead of a "0" label.
                cap.Text = spec == null && show <= 0 ? "" : Sizes.Short(show);
                // This relies on the map's children being in the same order as fmtSegs.
                MapPanel.Set(fmtMap.Children[i], Layout.Weight(show), spec != null ? 96 : 0);
            }
            if (fmtAlloc != null) fmtAlloc.Text = AllocText(t);
            fmtMap.InvalidateArrange();
        }

        /// <summary>
        /// This uses the singular "partition" only for a count of exactly 1. The empty part is
        /// added only when Tail is positive.
        /// </summary>
        static string AllocText(Profile p) =>
            p.Parts.Count + (p.Parts.Count == 1 ? " partition · " : " partitions · ")
            + Sizes.Short(p.Allocated) + " allocated" + (p.Tail > 0 ? " · " + Sizes.Short(p.Tail) + " empty" : "");

        /// <summary>The 0 … stick-size line above the map.</summary>
        FrameworkElement ScaleLine(Profile p)
        {
            fmtAlloc = Ui.HA(Ui.T(AllocText(p), 12, Ui.Text2, null, true), HA.Center);
            return Ui.Grid("auto,*,auto",
                Ui.T("0", 12, Ui.Text2, null, true), fmtAlloc,
                Ui.T(Sizes.Short(p.Total), 12, Ui.Text2, null, true));
        }

        /// <summary>
        /// The partition table: one row per partition with its size, file system and name.
        /// Columns "16,24,*,58,104,50,112" are a Grid of 16 px, 24 px, *, 58 px … (WPF writing).
        /// </summary>
        FrameworkElement PartList(Profile p, bool pm)
        {
            StackPanel rows = new StackPanel();
            rows.Children.Add(Ui.M(NameMin(Ui.Grid("16,24,*,58,104,50,112", null, null, Ui.Label("Name"), Ui.Label("FS"),
                Ui.M(Ui.HA(Ui.Label("Size"), HA.Right), right: 8), Ui.Label("Shown"), null)), 12, bottom: 8));

            for (int i = 0; i < p.Parts.Count; i++)
            {
                PartSpec s = p.Parts[i];
                bool sel = i == fmt.Sel;
                int idx = i;
                TextBlock handle = Ui.T("⋮⋮", 12, Ui.Disabled, null);
                Border badge = Ui.Num((i + 1).ToString(), Ui.Part(s.Id), size: 18);
                // The name, with a "grows" tag on the partition that takes the rest of the stick.
                FrameworkElement nameCol = Ui.Row(8,
                    Ui.T(string.IsNullOrEmpty(s.Name) ? "(no name)" : s.Name, 13.5, Ui.Text, FontWeights.SemiBold),
                    s.Fill && pm ? new Border
                    { Child = Ui.T("grows", 11, Ui.Text2, null, true), Background = Ui.A("#FFFFFF", 0.06),
                      CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 2) } : null);
                TextBlock fsCell = Ui.T(s.Fs, 13, Ui.Text);
                TextBox size = Ui.Input(Sizes.Short(s.Size), v =>
                {
                    long? b = Sizes.Parse(v);
                    if (b.HasValue && b.Value != fmt.Prof.Parts[idx].Size)
                    // Capped like the settings field.
                    { fmt.Sel = idx; Layout.SetSize(fmt.Prof, idx, Clamp(s.Fs, b.Value, TargetSector(), s.Cluster)); Edited(); }
                }, 96, true);
                // Superfloppy has one partition covering the stick: not split or resized.
                size.IsEnabled = !p.Superfloppy;
                TextBlock shown = Ui.T(s.Hidden ? "hidden" : (s.Fs == "Raw" ? "no" : "yes"), 13,
                                       s.Hidden ? Ui.WarnText : Ui.Text2);
                FrameworkElement tools = null;
                if (sel)
                {
                    tools = Ui.Row(4,
                        Mini("↑", i > 0, () => { Layout.Move(fmt.Prof, idx, idx - 1); fmt.Sel = idx - 1; Edited(); }, "Move up"),
                        Mini("↓", i < p.Parts.Count - 1, () => { Layout.Move(fmt.Prof, idx, idx + 1); fmt.Sel = idx + 1; Edited(); }, "Move down"),
                        Mini("✕", p.Parts.Count > 1, () => { fmt.Sel = Layout.Remove(fmt.Prof, idx); Edited(); }, "Remove (its space goes to the partition before it)", red: true));
                }
                Grid row = NameMin(Ui.Grid("16,24,*,58,104,50,112", handle, badge,
                    Ui.M(nameCol, left: 8), fsCell, Ui.M(Ui.HA(size, HA.Right), right: 8), shown, tools));
                Grid rb = new Grid();
                rb.Children.Add(new Border { Background = sel ? Ui.A("#FFFFFF", 0.08) : Brushes.Transparent,
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 7, 8, 7), Child = row });
                if (sel) rb.Children.Add(new Border { Width = 3, Background = Ui.Part(s.Id), HorizontalAlignment = HA.Left,
                    CornerRadius = new CornerRadius(1.5) });
                rb.MouseLeftButtonDown += (s2, e) =>
                {
                    // The textbox keeps its own clicks: clicking into a field must not also read as a row click.
                    if (fmt.Sel != idx && !(e.OriginalSource is TextBox)) { fmt.Sel = idx; Render(); }
                };
                rows.Children.Add(Ui.M(rb, bottom: 4));
            }

            // "+ Add partition", dashed; enabled while the scheme has room for another partition.
            int cap = Layout.MaxParts(p.Scheme);
            // cap comes from the scheme. A count already at or above it disables the Add button
            // and shows the reason as its tooltip.
            bool can = p.Parts.Count < cap;
            Grid add = new Grid { Height = 36 };
            add.Children.Add(new Rectangle { Stroke = Ui.A("#FFFFFF", 0.18), StrokeDashArray = new DoubleCollection { 3, 3 }, RadiusX = 6, RadiusY = 6 });
            add.Children.Add(Ui.M(Ui.T("+   Add partition", 13.5, can ? Ui.Text : Ui.Disabled), left: 14));
            rows.Children.Add(Ui.M(Ui.Flat(add, can ? new Action(() =>
            {
                // The new partition is split off the selected one.
                int k = Layout.Add(fmt.Prof, fmt.Sel);
                // Add returns a negative value when no split was made. In that case the selection
                // and the modified state are left as they were.
                if (k >= 0) { fmt.Sel = k; Edited(); }
            }) : null, can ? "Splits the selected partition in two"
                : (p.Superfloppy ? "Superfloppy has no partition table: one partition only"
                                 : p.Scheme + " allows up to " + cap + " partitions here")), top: 6));

            // The empty space after the last partition.
            if (!p.Superfloppy)
            {
                Border hatch = new Border { Width = 18, Height = 18, Background = Ui.Stripes(),
                    CornerRadius = new CornerRadius(3), BorderBrush = Ui.InputBorder, BorderThickness = new Thickness(1) };
                TextBox tSize = Ui.Input(Sizes.Short(p.Tail), v =>
                {
                    long? b = Sizes.Parse(v);
                    if (b.HasValue && b.Value != fmt.Prof.Tail) { Layout.SetTail(fmt.Prof, b.Value); Edited(); }
                }, 96, true);
                Border tFill = p.TailFill && pm ? new Border
                { Child = Ui.T("grows", 11, Ui.Text2, null, true), Background = Ui.A("#FFFFFF", 0.06),
                  CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 2),
                  HorizontalAlignment = HA.Left } : null;
                Grid trow = NameMin(Ui.Grid("16,24,*,58,104,50,112", null, hatch,
                    Ui.M(Ui.T("Empty space at end", 13.5, Ui.Text), left: 8), null,
                    Ui.M(Ui.HA(tSize, HA.Right), right: 8), null, tFill));
                rows.Children.Add(Ui.Tip(new Border { BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(12, 12, 8, 4), Margin = new Thickness(0, 12, 0, 0), Child = trow },
                    "Space left unused after the last partition."));
            }
            return rows;
        }

        /// <summary>
        /// Keeps the Name column at least 56 px wide, so in a narrow panel it gives way
        /// before the other columns do.
        /// </summary>
        static Grid NameMin(Grid g) { g.ColumnDefinitions[2].MinWidth = 56; return g; }

        FrameworkElement Mini(string glyph, bool enabled, Action a, string tip, bool red = false)
        {
            Button b = Ui.Flat(new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(4),
                Background = Ui.A("#FFFFFF", 0.07),
                Child = Ui.HA(Ui.T(glyph, 12, red ? Ui.RedFg : Ui.Text), HA.Center) }, enabled ? a : null, tip);
            // The button stays in the layout but is faded to 0.3 when disabled, so the tool row
            // keeps its shape.
            b.Opacity = enabled ? 1 : 0.3; return b;
        }

        FrameworkElement MiniToggle(string text, bool on, Action a) =>
            Ui.Flat(new Border { Padding = new Thickness(9, 3, 9, 4), CornerRadius = new CornerRadius(4),
                Background = on ? Ui.AccentTint : Brushes.Transparent,
                Child = Ui.T(text, 11.5, on ? Ui.OnTint : Ui.Text2, null, true) }, a);

        /// <summary>The target's logical sector size, for every limit and default.</summary>
        int TargetSector()
        {
            // With no target disk, 512-byte sectors are assumed for every limit and default.
            Disk sd = fmt.TargetId == "none" ? null : Selected;
            return sd != null ? (int)sd.LogicalSector : 512;
        }

        /// <summary>Settings for the selected partition: name, file system, size, cluster size, visibility.</summary>
        FrameworkElement PartSettings(Profile p)
        {
            // Sel may point past the end after a partition has been removed, so it is clamped to
            // the last partition.
            PartSpec sp = p.Parts[Math.Min(fmt.Sel, p.Parts.Count - 1)];
            int k = p.Parts.IndexOf(sp);
            int sector = TargetSector();
            Brush partBrush = Ui.Part(sp.Id);

            StackPanel panel = new StackPanel();
            panel.Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = partBrush,
                Margin = new Thickness(0, -4, 0, 12) });
            panel.Children.Add(Ui.M(Ui.Row(10, Ui.Num((k + 1).ToString(), partBrush, size: 18),
                Ui.Label("Partition " + (k + 1) + " settings")), bottom: 14));

            FsKind filesystem = FsKinds.Get(sp.Fs);
            // Own handlers rather than Ui.Input's callback: the name is stored on every
            // keystroke, and the tab is redrawn on leaving the field or pressing Enter.
            TextBox name = Ui.Input(sp.Name, null, 0, false);
            // File systems that store labels in capitals get the casing forced as the name is
            // typed, rather than converted afterwards.
            name.CharacterCasing = filesystem.LabelAnyCase ? CharacterCasing.Normal : CharacterCasing.Upper;
            name.MaxLength = filesystem.LabelMax;
            name.FontFamily = Ui.Font; name.FontWeight = FontWeights.SemiBold;
            // Only the model is updated here. A full Render on every keystroke would rebuild this
            // TextBox and take focus away from it.
            name.TextChanged += (s, e) => { sp.Name = name.Text; fmt.Modified = true; fmt.Confirm = ""; };
            name.LostKeyboardFocus += (s, e) => Render();
            name.KeyDown += (s, e) => { if (e.Key == Key.Return) Render(); };
            TextBox size = Ui.Input(Sizes.Short(sp.Size), v =>
            {
                long? b = Sizes.Parse(v);
                if (b.HasValue && b.Value != sp.Size)
                { Layout.SetSize(fmt.Prof, k, Clamp(sp.Fs, b.Value, sector, sp.Cluster)); Edited(); }
            }, 0, false);
            size.IsEnabled = !p.Superfloppy;
            // One row: the name field with its limit, the size field to its right.
            Grid nameSizeRow = new Grid();
            nameSizeRow.ColumnDefinitions.Add(new ColumnDefinition());
            nameSizeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            nameSizeRow.ColumnDefinitions.Add(new ColumnDefinition());
            string limit = filesystem.LabelMax + (filesystem.LabelAnyCase ? " characters" : " characters, capitals");
            long maxBytes = MaxFor(sp.Fs, sector, sp.Cluster);
            FrameworkElement nameCell = Ui.Col(7, Ui.T("Name · " + limit, 13, Ui.Muted), name);
            // A hint is shown only for a positive limit below about 3 TB. Larger or missing limits
            // get the generic example instead.
            FrameworkElement sizeCell = Ui.Col(7, Ui.T("Size" + ((maxBytes > 0 && maxBytes < 3000000000000L)
                ? " · " + sp.Fs + " at most " + Sizes.Short(maxBytes)
                : " · e.g. 125 MB or 2 GB"), 13, Ui.Muted), size);
            Grid.SetColumn(sizeCell, 2);
            nameSizeRow.Children.Add(nameCell);
            nameSizeRow.Children.Add(sizeCell);
            panel.Children.Add(nameSizeRow);

            panel.Children.Add(Ui.M(Ui.T("File system", 13, Ui.Muted), top: 16, bottom: 8));
            WrapPanel fsRow = new WrapPanel();
            foreach (FsKind kind in FsKinds.All)
            {
                string f = kind.Id;
                // Superfloppy offers FAT32 only.
                bool dis = p.Superfloppy && f != "FAT32";
                fsRow.Children.Add(PChip(f, sp.Fs == f, () => ChooseFs(p, k, f, sector), dis,
                    dis ? "Superfloppy supports FAT32 in this version" : kind.Long, partBrush));
            }
            panel.Children.Add(fsRow);
            panel.Children.Add(Ui.M(Ui.Wrap(filesystem.Long, 12, Ui.Text2), top: 2));

            // Problem and DefaultCluster both judge the aligned size, which is the size that will
            // actually be written.
            string note = FsKinds.Problem(sp.Fs, Plan.Aligned(sp.Size), sector, sp.Cluster);
            if (note != null) panel.Children.Add(Ui.M(Ui.Wrap(note, 12.5, Ui.RedFg, FontWeights.SemiBold), top: 6));

            WrapPanel detailRow = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            WrapPanel csBox = new WrapPanel();
            long def = DefaultCluster(sp.Fs, Plan.Aligned(sp.Size), sector);
            var sizes = new List<(string txt, long v, string say)>
            {
                ("Default" + (def > 0 ? " · " + Sizes.Cluster(def) : ""), 0,
                    "The usual size for this file system at this size" + (def > 0 ? " (" + Sizes.Cluster(def) + ")" : "") + ". Recommended."),
                ("4 KB",  4096,  "Least wasted space when there are many small files."),
                ("32 KB", 32768, "The usual size for FAT32 above 16 GB, and what many cameras and DVRs use."),
                ("128 KB", 131072, "The usual size for exFAT on cards of 64 GB and up. Good for video.")
            };
            // A cluster size above 128 KB set in the profile gets its own chip, so the current
            // value can still be seen as selected.
            if (sp.Cluster > 131072) sizes.Add((Sizes.Cluster(sp.Cluster), sp.Cluster, "Set in this profile."));
            foreach (var item in sizes)
            {
                string t = item.txt; long v = item.v; string say = item.say;
                // A chip is dimmed when it conflicts with the file system. Outside FAT, FAT12 and
                // FAT32, a file system Windows doesn't make accepts only Default (0). FAT32
                // accepts up to 64 KB, FAT and FAT12 up to 32 KB, and exFAT up to 32 MB.
                bool clash = (filesystem.Maker != FsMaker.Windows && sp.Fs != "FAT" && sp.Fs != "FAT12" && v != 0)
                             || (sp.Fs == "FAT32" && v > 65536) || ((sp.Fs == "FAT" || sp.Fs == "FAT12") && v > 32768)
                             || (sp.Fs == "exFAT" && v > (32L << 20));
                string clashTip = sp.Fs == "FAT32" ? "FAT32 allows at most 64 KB clusters"
                          : (sp.Fs == "FAT" || sp.Fs == "FAT12") ? "FAT allows at most 32 KB clusters on most devices"
                          : sp.Fs == "Raw" ? "No file system" : sp.Fs + ": the size is chosen for you";
                csBox.Children.Add(PChip(t, sp.Cluster == v,
                    () => { sp.Cluster = v; Edited(); }, clash, clash ? clashTip : say, partBrush));
            }
            csBox.MaxWidth = 340;
            TextBlock csHint = Ui.Wrap("The smallest piece of the stick a file can take. Leave it on Default unless a device asks for a size.",
                                       11.5, Ui.Text2);
            csHint.MaxWidth = 340;
            detailRow.Children.Add(Ui.M(Ui.Col(8, Ui.T("Cluster size", 13, Ui.Muted), csBox, csHint), right: 28));

            // A file system Windows cannot mount gets no drive letter, so the choice is fixed at Hidden.
            bool forcedHidden = !filesystem.WindowsMounts && sp.Fs != "Raw";
            string cant = "Windows cannot read " + sp.Fs + ": no drive letter on any Windows PC";
            detailRow.Children.Add(Ui.M(Ui.Col(8, Ui.T("Visible in Windows", 13, Ui.Muted),
                Ui.Row(0,
                    PChip("Visible", !forcedHidden && !sp.Hidden, () => { sp.Hidden = false; Edited(); }, forcedHidden,
                          forcedHidden ? cant : "Windows assigns the next free letter", partBrush),
                    PChip("Hidden", forcedHidden || sp.Hidden, () => { sp.Hidden = true; Edited(); }, forcedHidden || p.Superfloppy,
                          forcedHidden ? cant : "Stored on the stick: no drive letter on any Windows PC", partBrush))), right: 28));
            panel.Children.Add(detailRow);
            return panel;
        }

        /// <summary>A selectable chip, tinted in the partition's colour when chosen.</summary>
        static FrameworkElement PChip(string text, bool on, Action click, bool dis, string tip, Brush col)
        {
            var b = Ui.Flat(new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 5, 10, 6),
                Margin = new Thickness(0, 0, 6, 6), BorderThickness = new Thickness(1),
                Background = on ? Tint(col, 0.24) : Ui.A("#FFFFFF", 0.04),
                BorderBrush = on ? col : Ui.A("#FFFFFF", 0.07),
                Child = Ui.T(text, 12.5, on ? Ui.Text : Ui.Text2, on ? FontWeights.SemiBold : FontWeights.Normal, true) }, dis ? null : click, tip);
            // A disabled chip stays at full opacity while it is selected, so the forced choice can
            // still be read.
            b.Opacity = dis && !on ? 0.4 : 1;
            return b;
        }

        static Brush Tint(Brush b, double alpha)
        {
            // A brush that isn't a solid colour falls back to gray. The tint's alpha replaces the
            // colour's own alpha, so 0.24 becomes A = 61.
            Color c = (b as SolidColorBrush)?.Color ?? Colors.Gray;
            c.A = (byte)Math.Round(alpha * 255);
            // The brush is frozen because a new one is made on every call and never changed
            // afterwards.
            SolidColorBrush s = new SolidColorBrush(c); s.Freeze(); return s;
        }

        // ---------------------------------------------------------------- Logic

        /// <summary>What the cluster chips show for the selection by default (0): what Format will actually use.</summary>
        static long DefaultCluster(string fs, long bytes, int sector)
        {
            try
            {
                switch (fs)
                {
                    case "FAT32":
                        // Cut points are decimal, matching the size field: at most 64 MB gives 512
                        // B clusters, 8 GB gives 4 KB, 16 GB gives 8 KB, and anything above 32 GB
                        // gives 32 KB.
                        return bytes <= 64 * Sizes.MB ? 512 : bytes <= 128 * Sizes.MB ? 1024 : bytes <= 256 * Sizes.MB ? 2048 :
                               bytes <= 8 * Sizes.GB ? 4096 : bytes <= 16 * Sizes.GB ? 8192 : bytes <= 32 * Sizes.GB ? 16384 : 32768;
                    case "exFAT":
                        // For exFAT, 256 MB or less gets 4 KB clusters, up to 32 GB gets 32 KB,
                        // and anything larger gets 128 KB.
                        return bytes <= 256 * Sizes.MB ? 4096 : bytes <= 32 * Sizes.GB ? 32768 : 131072;
                    case "NTFS": case "ReFS": return 4096;            // clusters at 4 KiB
                    case "FAT12": case "FAT":
                        // FAT12 and FAT16 take their cluster size from a full layout plan, so the
                        // sector size matters here. A volume too small for the kind throws
                        // FsError, and the catch below turns that into 0.
                        return FatFs.Plan(bytes, sector, new FatOptions { Kind = fs == "FAT12" ? FatKind.Fat12 : FatKind.Fat16 })
                                    .ClusterBytes;
                    case "ext2": case "ext3": case "ext4":
                        return ExtFs.DefaultBlockSize(bytes, sector);
                    case "HFS+": return HfsPlus.DefaultBlockSize(bytes);
                    default: return 0;
                }
            }
            catch (FsError) { return 0; }      // too small for this file system
        }

        /// <summary>The most a partition of this file system may be, as the typed figure is clamped to it.</summary>
        static long MaxFor(string fs, int sector, long cluster) => fs switch
        {
            "FAT" => FatFs.Fat16Limit(sector, cluster == 65536 ? 65536u : 32768u),
            "FAT12" => FsKinds.Get("FAT12").Max,
            "FAT32" => Layout.Fat32Max((uint)sector),
            _ => FsKinds.Get(fs).Max
        };

        /// <summary>
        /// Caps a typed size to the most the file system allows, rounded down to a whole MiB.
        /// A limit of 0 or less means no cap.
        /// </summary>
        static long Clamp(string fs, long size, int sector, long cluster)
        {
            long max = MaxFor(fs, sector, cluster);
            // The cap is floored to a whole MiB. For example, a max of 2,147,483,647 bytes becomes
            // 2047 × 1,048,576 = 2,146,435,072, so the clamped size never goes over the limit.
            return max <= 0 || size <= max ? size : max / Sizes.MiB * Sizes.MiB;
        }

        /// <summary>Whether a name is a default one (blank, USB, EXPORT, PARTn or a file system's name) that may be replaced.</summary>
        static bool AutoName(string n)
        {
            // A null name counts as blank, and surrounding spaces are ignored before comparing.
            n = (n ?? "").Trim();
            if (n == "" || n.Equals("USB", StringComparison.OrdinalIgnoreCase) || n.Equals("EXPORT", StringComparison.OrdinalIgnoreCase)) return true;
            if (Regex.IsMatch(n, @"^PART\d+$", RegexOptions.IgnoreCase)) return true;
            // A name also counts as default when it matches a file system's id or its default
            // label, ignoring case.
            return FsKinds.All.Any(k => n.Equals(k.Id, StringComparison.OrdinalIgnoreCase) ||
                                        n.Equals(k.Label(k.Id), StringComparison.OrdinalIgnoreCase));
        }
    }
}
