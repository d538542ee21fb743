using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using SD = System.Diagnostics;

namespace Galnevan {

static class Dialogs {
    /// <summary>
    /// Never drops below zero, even if closes outnumber opens.
    /// </summary>
    public static int Open;                         // how many dialogs are up
    /// <summary>
    /// The counter is decremented in finally so an exception from ShowDialog cannot leave it
    /// raised.
    /// </summary>
    static void ShowModal(Window w) { Open++; try { w.ShowDialog(); } finally { Open = Math.Max(0, Open - 1); } }

    static Window Shell(Window owner, string title, UIElement body, double width = 520) {
        var w = new Window {
            Owner = owner, Title = title, Width = width, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None, Background = Ui.Card, BorderBrush = Ui.A("#FFFFFF", 0.14), BorderThickness = new Thickness(1),
            ShowInTaskbar = false, FontFamily = Ui.Font, Foreground = Ui.Text
        };
        var sp = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        sp.Children.Add(Ui.M(Ui.Semi(title, 18), 0, 0, 0, 10));
        sp.Children.Add(body);
        w.Content = sp;
        // DragMove throws when the button is no longer down by the time it runs; the catch
        // swallows that.
        w.MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch { } };
        return w;
    }
    static StackPanel Buttons(params Button[] bs) { var p = Ui.Row(10, bs); p.HorizontalAlignment = HorizontalAlignment.Right; p.Margin = new Thickness(0, 18, 0, 0); return p; }

    public static void Message(Window owner, string title, string text) {
        Window w = null;
        var ok = Ui.Btn("OK", () => w.Close(), paint: "primary");
        // Both Enter and Escape close the message.
        ok.IsDefault = true; ok.IsCancel = true;
        w = Shell(owner, title, Ui.Col(0, Ui.Wrap(text, 14, Ui.Muted), Buttons(ok)), 520);
        ShowModal(w);
    }

    public static bool Confirm(Window owner, string title, string text, string yes) {
        Window w = null; bool result = false;
        var no = Ui.Btn("Cancel", () => w.Close()); no.IsCancel = true;
        var go = Ui.Btn(yes, () => { result = true; w.Close(); }, paint: "danger");
        w = Shell(owner, title, Ui.Col(0, Ui.Wrap(text, 14, Ui.Muted), Buttons(no, go)), 520);
        // Focus starts on Cancel, so a stray Enter does not confirm the destructive action.
        w.Loaded += (s, e) => no.Focus();
        ShowModal(w);
        return result;
    }

    public static TextBlock TypeLabel(string token) => new TextBlock {
        FontSize = 16, Foreground = Ui.Text, VerticalAlignment = VerticalAlignment.Center,
        Inlines = { "Type ", new Run(token) { FontWeight = FontWeights.Bold, FontSize = 20, Foreground = Ui.Text }, " to confirm" }
    };

    public static FrameworkElement TokenBox(TextBox box, string token) {
        box.FontSize = 20; box.FontWeight = FontWeights.SemiBold; box.TextAlignment = TextAlignment.Center;
        box.VerticalContentAlignment = VerticalAlignment.Center;
        // A ghost of the token, drawn at the exact size and position the typed text uses.
        var ghost = new TextBlock { Text = token, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Ui.Disabled, Opacity = 0.55,
                                    IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        ghost.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (s, e) => ghost.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        return new Grid { VerticalAlignment = VerticalAlignment.Center, Children = { box, ghost } };
    }

    // who is what is about to be destroyed, shown so the action is recognisable rather than only nameable.
    public static bool ConfirmTyped(Window owner, string title, string text, string token, string yes, UIElement who = null) {
        bool result = false;
        ShowModal(BuildConfirmTyped(owner, title, text, token, yes, who, () => result = true));
        return result;
    }

    // Split out so the window can be built without being shown.
    public static Window BuildConfirmTyped(Window owner, string title, string text, string token, string yes, UIElement who, Action confirmed) {
            Window w = null;
            var b = Ui.Btn("Cancel", () => w.Close()); b.IsCancel = true;
            var go = Ui.Btn(yes, () => { confirmed(); w.Close(); }, paint: "danger");
            // The destructive button starts disabled and greyed, and is only coloured once the
            // typed text matches.
            go.IsEnabled = false;
            go.Background = Ui.BtnBg; go.Foreground = Ui.Disabled;
            var box = Ui.Input("", null, 70); box.TextChanged += (s, e) => {
                // Both sides go through Norm, so "e:", "E" and " E " all match a token of "E:".
                bool ok = Norm(box.Text) == Norm(token);
                go.IsEnabled = ok;
                go.Background = ok ? Ui.Danger : Ui.BtnBg;
                go.Foreground = ok ? Brushes.White : Ui.Disabled;
            };
            // Enter confirms only while the token matches, mirroring the button's enabled state.
            box.KeyDown += (s, e) => { if (e.Key == Key.Return && go.IsEnabled) { confirmed(); w.Close(); } };
            var field = Ui.Row(10, TypeLabel(token), TokenBox(box, token));
            field.Margin = new Thickness(0, 14, 0, 0);
            // The exact drive, rendered the same way the rails show it. Surfacing it only as
            // words in a sentence is how a wrong disk gets confirmed without being seen.
            var target = who == null ? null : new Border { Child = who, Background = Ui.A("#FFFFFF", 0.04),
                BorderBrush = Ui.CardBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 12, 0, 0) };
            w = Shell(owner, title, Ui.Col(0, Ui.Wrap(text, 14, Ui.Muted), target, field, Buttons(b, go)), 560);
            w.Loaded += (s, e) => box.Focus();
        return w;
    }

    // The cancel decision made explicit: what already happened is shown as the state it is actually
    // left in, and the action that leaves the stick formatted is the one that says it is recommended.
    public static CancelMode CancelFormat(Window owner, Job j, Step cur) {
        Window w = null; CancelMode result = CancelMode.None;
        // Only a capacity test counts as the long step; every other step gets the erasing wording.
        bool longStep = cur.Kind == StepKind.CapacityTest;
        // Quick-format is preselected to match the option that starts checked, so pressing Stop
        // without touching the radios still formats.
        CancelMode mode = CancelMode.QuickFormat;
        var body = new StackPanel();
        body.Children.Add(Ui.Wrap(longStep
            ? "The test has already overwritten part of the stick, and the old data can't be recovered. Stopping now leaves no partition table."
            : "Old data is already partly destroyed and can't be recovered. Stopping now leaves no partition table.", 14, Ui.Muted));
        // A test that stops early has scanned a part of the stick and found nothing, and the tool
        // records it only as partly tested; a result needs a run to the end. Saying so here is what stops a partly
        // tested stick being complained about later as though it had been checked and passed.
        if (longStep && j.Phase.StartsWith("Phase 2") && j.StepDone > 0)
            body.Children.Add(Ui.M(Ui.Wrap((j.BadSectors == 0 ? "No problems found in the first " : "Problems found in the first ") + Sizes.Short(j.StepDone)
                + ". A stopped test is recorded only as partly tested: only a test that runs to the end gives the stick a result.", 13.5,
                j.BadSectors == 0 ? Ui.GreenText : Ui.WarnText), 0, 10, 0, 0));
        var opts = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        // Clamped at zero, so a StepDone beyond the reported size cannot give a negative
        // remainder. For example a 32 GB stick with 8 GB erased leaves 24 GB.
        long restErase = Math.Max(0, (long)j.Target.Size - j.StepDone);
        opts.Children.Add(Opt("Stop and quick-format (recommended)",
            "Stops now and runs the profile's partition and quick-format steps (about 10 seconds), so the stick is usable."
            + (!longStep && j.StepDone > 0 ? " About " + Sizes.Short(restErase) + " of the stick still holds old data." : ""),
            CancelMode.QuickFormat, true, m => mode = m));
        opts.Children.Add(Opt("Stop and leave it unformatted",
            "Stops now. The stick has no partition table until it is formatted again, and what was not erased yet is still on it.",
            CancelMode.LeaveBlank, false, m => mode = m));
        body.Children.Add(opts);
        // Keep formatting is both default and cancel, so Enter, Escape and closing all leave the
        // job running; result stays None.
        var keep = Ui.Btn("Keep formatting", () => w.Close(), paint: "primary"); keep.IsDefault = true; keep.IsCancel = true;
        var stop = Ui.Btn("Stop", () => { result = mode; w.Close(); }, paint: "danger-outline");
        body.Children.Add(Buttons(keep, stop));
        // The title names the bad-block scan only when the profile's Verify is exactly
        // "Bad-block"; every other long step is called the real size check.
        w = Shell(owner, longStep ? "Stop the " + (j.Plan.Profile.Verify == "Bad-block" ? "bad-block scan" : "real size check") + "?" : "Stop erasing?", body, 560);
        w.Loaded += (s, e) => keep.Focus();
        ShowModal(w);
        return result;
    }

    static RadioButton Opt(string title, string desc, CancelMode m, bool on, Action<CancelMode> pick) {
        // Every option shares the group "cancel", so checking one clears the other.
        var r = new RadioButton { IsChecked = on, Foreground = Ui.Text, GroupName = "cancel", Margin = new Thickness(0, 0, 0, 10) };
        r.Content = Ui.Col(2, Ui.T(title, 14, Ui.Text, FontWeights.SemiBold), Ui.Wrap(desc, 12.5, Ui.Text2));
        r.Checked += (s, e) => pick(m);
        return r;
    }

    // Normalises what a person may reasonably type: spaces, a trailing colon, letter case.
    internal static string Norm(string x) => (x ?? "").Replace(" ", "").Trim().TrimEnd(':').ToUpperInvariant();

    public static string Ask(Window owner, string title, string prompt, string value) {
        Window w = null; string result = null;
        var box = Ui.Input(value, null, 0); box.FontFamily = Ui.Font; box.FontSize = 14;
        var cancel = Ui.Btn("Cancel", () => w.Close()); cancel.IsCancel = true;
        // A null return means the dialog was cancelled or closed; an empty string means an empty
        // value was saved.
        var save = Ui.Btn("Save", () => { result = box.Text; w.Close(); }, paint: "primary"); save.IsDefault = true;
        w = Shell(owner, title, Ui.Col(8, Ui.T(prompt, 13.5, Ui.Muted, null, false), box, Buttons(cancel, save)), 440);
        w.Loaded += (s, e) => { box.Focus(); box.SelectAll(); };
        ShowModal(w);
        return result;
    }
}
}
