/*
 * Builds the WPF element trees for the format screen's side pieces and for the start screen shown
 * when no drive is picked. These pieces are a save row, a collapsible list of plan steps, a banner
 * about fitting a profile to a stick of another size, a small proportional bar of a profile, and
 * wording and tags for capacity test results. Each element is built fresh from the shared fmt
 * state and from fields such as disks, loading and demo. Click handlers change that state and then
 * call Render() or Go(), so the screen is rebuilt from state rather than edited in place.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Galnevan
{
    public partial class MainWindow : Window
    {
        /// <summary>The save row for a profile that isn't on a stick.</summary>
        FrameworkElement ProfileActionRow(Disk d)
        {
            // The save button is offered with or without a stick, so a profile can be stored
            // before any drive is connected.
            var save = Ui.Btn("Save profile…", () => SaveProfile(), "primary",
                "Saves the layout and settings under a name, so you can pick it for any stick");
            // d may be null here. StickName is only reached when a disk exists. Otherwise the hint
            // says why formatting is blocked while the profile is being edited.
            var hint = Ui.T(d == null ? "Insert a stick to format with it."
                : "Turn off \"Edit profile\" to format " + StickName(d) + ".", 13, Ui.Text2);
            var r = Ui.Row(12, hint, save);
            // Right alignment keeps the hint and the button together at the right edge instead of
            // stretching across the panel.
            r.HorizontalAlignment = HorizontalAlignment.Right;
            return r;
        }

        /// <summary>Saves what's on screen as a profile, under the name given.</summary>
        void SaveProfile()
        {
            // The suggested name is "My profile" once the layout has been changed, and the
            // preset's own name when nothing was changed.
            var name = Dialogs.Ask(this, "Save as profile", "Name for this profile:",
                fmt.Modified ? "My profile" : fmt.Preset);
            // Cancelling or entering only blanks leaves everything as it was: nothing is written
            // and fmt is not touched.
            if (string.IsNullOrWhiteSpace(name)) return;
            // The profile is saved from a clone, so renaming it does not alter fmt.Prof if saving
            // then fails.
            var p = fmt.Prof.Clone();
            p.Name = name.Trim();
            // Records the clone's current total as the size the layout was designed for.
            p.DesignTotal = p.Total;
            // On failure the error is shown and the method returns before any fmt field changes,
            // so the screen keeps treating the layout as modified.
            try { p.Save(); }
            catch (Exception e) { Notice("Could not save the profile: " + e.Message, true); Render(); return; }
            // Clears the stored profile list, which was built before this profile was written.
            profiles = null;
            fmt.Preset = p.Name;
            // Source gets its own clone, so later edits to fmt.Prof do not move the baseline that
            // Modified and the adapt banner compare against.
            fmt.Source = p.Clone();
            fmt.Modified = false;
            Notice("Saved \"" + p.Name + "\". It is in Saved profiles on this PC.", false);
            Render();
        }

        // ---------------- plan commands ----------------------------------------
        FrameworkElement Commands(Plan plan)
        {
            // The chevron and the label change with fmt.ShowCmd, so they are rebuilt too.
            var body = new StackPanel();
            // The header has two parts: the toggle label, and the plan summary with a note added
            // whenever plan.Internal is above zero.
            var row = Ui.Row(14,
                Ui.T(fmt.ShowCmd ? "▾ Hide commands" : "▸ Show commands", 13, Ui.Muted),
                Ui.T(plan.Summary + (plan.Internal > 0 ? " (Windows can't do them)" : ""), 13, Ui.Text2));
            // The whole header acts as one flat button. It flips ShowCmd and re-renders, and that
            // rebuilds this element with the other chevron.
            body.Children.Add(Ui.Flat(new Border { Padding = new Thickness(24, 10, 24, 10), Child = row },
                () => { fmt.ShowCmd = !fmt.ShowCmd; Render(); }));
            if (fmt.ShowCmd)
            {
                // The step list is only built while the commands are shown.
                var list = new StackPanel { Margin = new Thickness(24, 0, 24, 14) };
                // Steps are numbered from 1 and padded to two digits: i = 0 shows "01" and i = 9
                // shows "10". Past 99 the number simply grows to three digits.
                for (int i = 0; i < plan.Steps.Count; i++)
                {
                    var s = plan.Steps[i];
                    // DriveSweep steps are done by the program itself rather than by a Windows
                    // tool, so they get the warning colour and a tooltip that gives the step's
                    // reason.
                    var internalStep = s.Tool == "DriveSweep";
                    // Each row holds the step number, a badge with the tool, and the command in
                    // monospace. Only DriveSweep steps add a tooltip; for other steps the null
                    // slot is passed on to Ui.Row.
                    list.Children.Add(Ui.M(Ui.Row(12,
                        Ui.T((i + 1).ToString("00"), 12, Ui.LabelFg, mono: true),
                        Ui.Badge(s.Tool, internalStep ? Ui.A("#DA9E3F", 0.2) : Ui.A("#FFFFFF", 0.08),
                            internalStep ? Ui.WarnText : Ui.B("#B9BBC2")),
                        Ui.T(s.Command, 12.5, Ui.Text, mono: true),
                        internalStep ? Ui.Tip(Ui.T("DriveSweep does this internally", 12, Ui.Text2), s.Why) : null),
                        0, 4, 0, 4));
                }
                body.Children.Add(list);
            }
            // The top border draws a divider between the command strip and the content above it.
            return new Border { Background = Ui.TitleBg, BorderBrush = Ui.Divider,
                BorderThickness = new Thickness(0, 1, 0, 0), Child = body };
        }

        // ---------------- smaller stick: the choices the checker gives us ------
        FrameworkElement AdaptBanner(Disk d)
        {
            // a is the fit check's result and src is the profile as designed. fmt.Prof is the
            // layout as it will land on this stick. The code reads a.Kind without a null check, so
            // the banner must only be requested while fmt.Adapt is set.
            var a = fmt.Adapt;
            var src = fmt.Source;
            // The design size is shown twice: as the sold-as size and as the exact byte count.
            var designS = Sizes.SoldAs((ulong)src.Total) + " (" + Sizes.ExactNumber((ulong)src.Total) + ")";
            var stickS = Sizes.Stick(d.Size);

            // When the profile cannot fit, the user must choose one of three adaptations before
            // anything else is shown.
            if (a.Kind == Layout.AdaptKind.DoesNotFit)
            {
                var col = new StackPanel();
                col.Children.Add(Ui.T("This profile doesn't fit " + StickName(d), 14, Ui.WarnText, FontWeights.SemiBold));
                col.Children.Add(Ui.M(Ui.Wrap(a.Cause + ". Choose how to adapt it:", 13, Ui.WarnText), 0, 4, 0, 10));
                var cards = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
                foreach (var opt in new[] {
                    ("proportions", "Keep the proportions", "Every partition is scaled to " + stickS + "."),
                    ("fixed", "Fixed partitions first", "Fixed ones get what they can; the fill partition keeps at least 1 GB."),
                    ("edit", "Edit the layout myself", "Opens the editor with this stick; the saved profile is untouched.")})
                {
                    // The card whose key equals fmt.NoFit is drawn highlighted.
                    bool picked = fmt.NoFit == opt.Item1;
                    // Previews are recomputed from src on every render. The "edit" card has no
                    // preview, so its MiniBar slot is null.
                    Profile prev = opt.Item1 == "proportions" ? Layout.Proportional(src, fmt.Total) :
                        (opt.Item1 == "fixed" ? Layout.FixedFirst(src, fmt.Total) : null);
                    var card = Ui.Col(6,
                        Ui.T(opt.Item2, 13.5, picked ? Ui.OnTint : Ui.Text, FontWeights.SemiBold),
                        Ui.Wrap(opt.Item3, 12, Ui.Text2),
                        prev != null ? MiniBar(prev, 22) : null);
                    var choice = opt.Item1;
                    cards.Children.Add(Ui.Flat(new Border
                    {
                        Child = card, Padding = new Thickness(12, 10, 12, 12), Margin = new Thickness(0, 0, 10, 0),
                        CornerRadius = new CornerRadius(6), Background = picked ? Ui.AccentA(0.14) : Ui.A("#FFFFFF", 0.04),
                        BorderBrush = picked ? Ui.Accent : Ui.A("#FFFFFF", 0.08), BorderThickness = new Thickness(1)
                    }, () =>
                    {
                        // Both layouts are rebuilt from src, not from the current fmt.Prof, so
                        // switching between cards never compounds one scaling on another. "edit"
                        // clears fmt.Adapt, which stops the banner, and marks the layout modified.
                        // Sel goes back to 0 because the partition list may have been replaced.
                        fmt.NoFit = choice;
                        if (choice == "proportions") fmt.Prof = Layout.Proportional(src, fmt.Total);
                        else if (choice == "fixed") fmt.Prof = Layout.FixedFirst(src, fmt.Total);
                        else { fmt.Adapt = null; fmt.Modified = true; }
                        fmt.Sel = 0;
                        Render();
                    }));
                }
                col.Children.Add(cards);
                return new Border { Background = Ui.WarnBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(16, 12, 16, 14), Child = col };
            }

            // True when the profile ends with a fill and every change is either that tail or
            // unchanged. For example, changes [Data unchanged, tail 20 GB → 12 GB] give true; if
            // Data also changed, the result is false. An empty change list also counts as true.
            var onlyFillChanged = src.TailFill && a.Changes.All(c => c.IsTail || !c.Changed);
            // A layout that fits, where only the fill moved or there is a single partition, gets a
            // one-line banner instead of the full comparison.
            if (a.Kind == Layout.AdaptKind.Fits && (onlyFillChanged || src.Parts.Count == 1))
            {
                // Only the fill partition (or nothing) moved: one line says it all.
                var r = a.Changes.FirstOrDefault(c => c.Changed) ?? a.Changes[0];
                var what = onlyFillChanged ? "only the empty space at the end changes: " + Sizes.Short(r.Before) + " → " + Sizes.Short(r.After) + ". All partitions keep their size."
                    : r.Name + " is " + Sizes.Short(r.After) + " instead of " + Sizes.Short(r.Before) + ".";
                var one = Ui.Wrap("Made for a " + designS + " stick. On " + StickName(d) + " (" + stickS + ") " + what, 13, Ui.OnTint);
                // The ✕ only hides the banner by clearing fmt.Adapt. fmt.Prof stays adapted.
                var x = Ui.Flat(Ui.M(Ui.T("✕", 12, Ui.Text2), 8, 0, 0, 0), () => { fmt.Adapt = null; Render(); }, "Hide");
                return new Border
                {
                    Background = Ui.AccentA(0.08), BorderBrush = Ui.AccentA(0.3), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8, 12, 8),
                    Child = Ui.Grid("*,auto", one, x)
                };
            }

            // The full banner is used for larger sticks and for fits where partitions other than
            // the tail changed.
            var col2 = new StackPanel();
            // For a larger stick the extra space is left empty. Otherwise the fill partition is
            // named, or "nothing" if there is none, and shrinks or grows depending on whether
            // fmt.Total is below src.Total.
            col2.Children.Add(Ui.Wrap(a.Kind == Layout.AdaptKind.Larger
                ? "This profile was made for a " + designS + " stick. " + StickName(d) + " is " + stickS + ": the extra space stays empty at the end."
                : "This profile was made for a " + designS + " stick. " + StickName(d) + " is " + stickS + ": " +
                  (src.FillName ?? "nothing") + " " + (fmt.Total < src.Total ? "shrinks" : "grows") + "; everything else keeps its size.", 13.5, Ui.OnTint));
            // The designed layout is drawn at 0.45 opacity above the adapted one, so the two bars
            // can be compared directly.
            var before = Ui.Col(6,
                Ui.Row(10, Ui.M(Ui.T("As designed · " + designS, 11.5, Ui.Text2), 0, 0, 0, 0)),
                MiniBar(src, 22, 0.45),
                Ui.M(Ui.T("On this stick · " + stickS, 11.5, Ui.Text2), 0, 4, 0, 0),
                MiniBar(fmt.Prof, 22));
            col2.Children.Add(Ui.M(before, 0, 10, 0, 0));
            var rows = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            // There is one row per partition. Changed rows get a tint and brighter size text, and
            // a badge marks each row as fill or fixed.
            foreach (var c in a.Changes)
            {
                rows.Children.Add(new Border
                {
                    Background = c.Changed ? Ui.AccentA(0.1) : Brushes.Transparent,
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3, 8, 3),
                    Child = Ui.Grid("*,auto,auto",
                        Ui.T(c.Name, 13, Ui.Text),
                        Ui.M(Ui.T(Sizes.Short(c.Before) + "  →  " + Sizes.Short(c.After), 12.5, c.Changed ? Ui.Text : Ui.Text2, mono: true), 0, 0, 14, 0),
                        Ui.Badge(c.Fill ? "fills" : "fixed", Ui.A("#FFFFFF", 0.06), Ui.Text2))
                });
            }
            col2.Children.Add(rows);
            // The two buttons do the same thing: each clears fmt.Adapt and re-renders, keeping the
            // adapted fmt.Prof. Only their labels and styles differ.
            col2.Children.Add(Ui.M(Ui.HA(Ui.Row(10,
                Ui.Btn("Edit before formatting", () => { fmt.Adapt = null; Render(); }),
                Ui.Btn("Use adapted layout", () => { fmt.Adapt = null; Render(); }, "primary")), HorizontalAlignment.Right), 0, 10, 0, 0));
            return new Border
            {
                Background = Ui.AccentA(0.08), BorderBrush = Ui.AccentA(0.3), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(16, 12, 16, 14), Child = col2
            };
        }

        /// <summary>A proportional strip of a profile, used by the adaptation choices.</summary>
        static FrameworkElement MiniBar(Profile p, double h, double opacity = 1)
        {
            // The bar is a MapPanel with a 2-pixel gap between cells and the given height and
            // opacity.
            var bar = new MapPanel { Height = h, Gap = 2, Opacity = opacity };
            foreach (var part in p.Parts)
            {
                var cell = new Border
                {
                    Background = Ui.Part(part.Id, 0.74, 0.13), CornerRadius = new CornerRadius(3),
                    Child = Ui.M(Ui.T(part.Name + " " + Sizes.Short(part.Size), 11, Ui.OnPart, FontWeights.SemiBold), 6, 0, 4, 0)
                };
                // Each partition's cell is given Layout.Weight of its size as its share of the
                // strip.
                MapPanel.Set(cell, Layout.Weight(part.Size), 60);
                bar.Children.Add(cell);
            }
            // The tail cell is always added, even when Tail is 0. In that case its label is empty
            // and its share is Layout.Weight(0).
            var tail = new Border
            {
                Background = Ui.Stripes(), CornerRadius = new CornerRadius(3),
                Child = Ui.M(Ui.T(p.Tail > 0 ? "Empty " + Sizes.Short(p.Tail) : "", 11, Ui.Text2), 6, 0, 4, 0)
            };
            MapPanel.Set(tail, Layout.Weight(p.Tail), 0);
            bar.Children.Add(tail);
            return bar;
        }

        // ---------------- empty states -----------------------------------------
        UIElement EmptyView()
        {
            // Two star columns split the width 1.1 : 1 between the centred prompt and the
            // recently-seen list.
            var grid = new Grid { MinHeight = 560 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The picture is three stacked circles with a stick outline drawn on a small canvas in
            // the middle. Pos places each rectangle on that canvas.
            var art = new Grid { Width = 190, Height = 190 };
            art.Children.Add(new System.Windows.Shapes.Ellipse { Fill = Ui.AccentA(0.05) });
            art.Children.Add(new System.Windows.Shapes.Ellipse { Width = 156, Height = 156, Fill = Ui.AccentA(0.07) });
            art.Children.Add(new System.Windows.Shapes.Ellipse { Width = 122, Height = 122, Fill = Ui.B("#1F2329"), Stroke = Ui.AccentA(0.2) });
            var s = new Canvas { Width = 40, Height = 74 };
            s.Children.Add(new System.Windows.Shapes.Rectangle { Width = 16, Height = 12, Stroke = Ui.Accent, StrokeThickness = 2, RadiusX = 1, RadiusY = 1 }.Pos(12, 0));
            s.Children.Add(new System.Windows.Shapes.Rectangle { Width = 36, Height = 62, Stroke = Ui.Accent, StrokeThickness = 2, RadiusX = 5, RadiusY = 5 }.Pos(2, 11));
            art.Children.Add(s);

            var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = Ui.Accent, Margin = new Thickness(0, 0, 8, 0) };
            // The heading and the text depend on whether any drives are listed: with drives it
            // asks for a choice, without drives it asks for a stick.
            var text = Ui.Col(0,
                Ui.HA(art, HorizontalAlignment.Center),
                Ui.M(Ui.HA(Ui.T(disks.Count > 0 ? "Choose a drive" : "Insert a USB stick", 26, Ui.Text, FontWeights.SemiBold), HorizontalAlignment.Center), 0, 14, 0, 0),
                Ui.M(Centered(Ui.Wrap(disks.Count > 0
                    ? "Pick one of the drives on the left to see everything about it."
                    : "Everything about it shows up here the moment it's connected. Internal and system disks are never listed.", 14, Ui.Text2), 340), 0, 8, 0, 0),
                Ui.M(Ui.HA(Ui.Row(0, dot,
                    Ui.T(loading ? "Reading drives…" : disks.Count > 0 ? Sizes.Count(disks.Count) + (disks.Count == 1 ? " drive connected" : " drives connected") : "Waiting for a USB stick…", 13, Ui.Text2)), HorizontalAlignment.Center), 0, 20, 0, 0),
                Ui.M(Ui.HA(Ui.Btn("Edit format profiles without a stick", () =>
                    { selId = null; removed = null; fmt.TargetId = "none"; fmt.ProfileMode = true; Go("Format"); }), HorizontalAlignment.Center), 0, 16, 0, 0));
            text.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(text);

            var side = new StackPanel { Margin = new Thickness(24, 24, 24, 24) };
            var openLog = Ui.Flat(Ui.T("Open History", 13, Ui.B("#86C5FA")), () => Go("History"));
            side.Children.Add(Ui.Grid("*,auto", Ui.Label("Recently seen"), openLog));
            var list = new StackPanel();
            // Demo mode lists sample sticks instead of the stored history. At most the first six
            // entries are shown.
            var recent = (demo ? Demo.Sticks() : History.Sticks()).Take(6).ToList();
            // An empty history gets a single explanatory row instead of the list.
            if (recent.Count == 0)
                list.Children.Add(new Border { Padding = new Thickness(16, 14, 16, 14), Child = Ui.Wrap("No sticks yet. Sticks you insert are remembered here with their test results.", 13, Ui.Text2) });
            for (int i = 0; i < recent.Count; i++)
            {
                var r = recent[i];
                var name = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14 };
                name.Inlines.Add(new System.Windows.Documents.Run(r.Name) { FontWeight = FontWeights.SemiBold, Foreground = Ui.Text });
                // A stick found to be fake shows its sold-as size with the real capacity measured.
                // Every other stick shows its normal size text.
                name.Inlines.Add(new System.Windows.Documents.Run(" · " + (r.Capacity == "fake"
                    ? Sizes.SoldAs(r.Size) + " (" + Sizes.ExactNumber((ulong)r.RealCapacity) + " real)"
                    : Sizes.Stick(r.Size))) { Foreground = Ui.Text2 });
                var tag = CapacityTag(r.Capacity);
                // The time shown is the last action's time. It falls back to LastSeen while
                // LastActionAt still holds DateTime.MinValue.
                var info = Ui.Grid("*,auto",
                    Ui.Col(2, name, Ui.Wrap(r.LastAction + " " + History.Ago(r.LastActionAt == DateTime.MinValue ? r.LastSeen : r.LastActionAt), 12.5, Ui.Text2)),
                    Ui.VA(Ui.M(tag, 12, 0, 0, 0), VerticalAlignment.Center));
                // A divider is drawn above every row except the first, so the list has no line at
                // its top edge.
                list.Children.Add(new Border { Padding = new Thickness(16, 10, 16, 10), BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, i == 0 ? 0 : 1, 0, 0), Child = info });
            }
            side.Children.Add(Ui.M(Ui.Box(list, Ui.Card, 8, new Thickness(0)), 0, 10, 0, 0));
            side.Children.Add(Ui.M(Ui.Wrap("Sticks are recognised by serial number, so test results and measured speed come back when you insert them again.", 12.5, Ui.LabelFg), 0, 12, 0, 0));
            var aside = new Border { BorderBrush = Ui.Divider, BorderThickness = new Thickness(1, 0, 0, 0), Child = side };
            Grid.SetColumn(aside, 1);
            grid.Children.Add(aside);
            return grid;
        }

        /// <summary>
        /// Sets the passed TextBlock's alignment and width in place and returns that same object
        /// for use inline.
        /// </summary>
        static FrameworkElement Centered(TextBlock t, double width)
        {
            t.TextAlignment = TextAlignment.Center;
            t.MaxWidth = width;
            t.HorizontalAlignment = HorizontalAlignment.Center;
            return t;
        }
        // ---------------- history ------------------------------------------------

        /// <summary>What a stick's capacity field means, in words, with how sure we are.</summary>
        internal static string CapacityWords(StickRecord r, Disk d)
        {
            // The Withheld check comes before the capacity switch, so a withheld result hides any
            // stored verdict.
            if (r == null) return "Not tested";
            if (r.Withheld != null) return "Not known for this card (uncertain: this reader can't tell cards apart)";
            switch (r.Capacity)
            {
                case "verified": return "Verified";
                // Uncertain only adds a note. The verdict itself is still reported as fake.
                case "fake": return "Fake: " + Sizes.Short(r.RealCapacity) + " real" +
                        (r.Uncertain ? " (uncertain: this reader can't tell cards apart)" : "");
                case "suspected": return "Fake: real size not known" + (r.Uncertain ? " (uncertain: this reader can't tell cards apart)" : "");
                case "probed": return "Quick check passed";
                case "partial": return "Partly tested";
                // Any capacity string not listed, including null, reads as "Not tested".
                default: return "Not tested";
            }
        }

        /// <summary>A status tag for a test result and how it was made.</summary>
        internal static Border CapacityTag(string cap)
        {
            switch (cap)
            {
                // Each tag pairs an icon, a short label, a colour and a tooltip that explains the
                // result.
                case "verified": return Ui.Status("\uE73E", "Real size verified", Ui.GreenText, "Memory check wrote and read back the whole stick: it holds what it claims.");
                case "fake":
                // "fake" and "suspected" share one tag. The difference between them appears only
                // in CapacityWords.
                case "suspected": return Ui.Status("\uE711", "Fake capacity", Ui.RedFg, "Memory check found that the stick holds less than it claims.");
                case "partial": return Ui.Status("\uE7BA", "Size partly checked", Ui.WarnText, "Memory check was stopped before the end: the part it reached was fine.");
                case "probed": return Ui.Status("\uE73E", "Quick size check passed", Ui.GreenText, "The quick real size check found no sign of a fake stick.");
                // Unknown or missing values get no icon and a muted tag. The tooltip notes that a
                // speed test does not count as a capacity check.
                default: return Ui.Status(null, "Size not checked", Ui.Muted, "Memory check has not tested this stick's real size. A speed test measures speed only.");
            }
        }

    }
}
