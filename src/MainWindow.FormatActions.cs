using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galnevan
{
    public partial class MainWindow : Window
    {
        // ---- after a format ----

        /// <summary>Leaves the finished job for a workspace on the stick it formatted; 1 is Inspect.</summary>
        void SelectSection(int section)
        {
            jobDismissed = true;
            var d = disks.FirstOrDefault(x => SameDevice(x, jobDisk));
            if (d != null) { selId = d.Id; removed = null; }
            workspace = "Inspect";
            // The new partitions show once the list is read again.
            Render();
            Load();
        }

        /// <summary>The Format workspace with this profile loaded, ready for the next stick.</summary>
        void StartFormat(Profile p)
        {
            jobDismissed = true; workspace = "Format"; removed = null;
            fmt = new FormatState { Preset = p.Name };
            AdaptTo(p.Clone(), Selected);
            Render();
            Load();
        }

        // ---- Format: profiles ----

        /// <summary>Drops the edits: the profile, or the stick's own layout, comes back as loaded.</summary>
        void ResetEdits(Disk d)
        {
            // Edit mode blanks Preset; the profile that was loaded keeps its name in Source.
            string name = fmt.Preset != "" ? fmt.Preset : fmt.Source?.Name ?? "";
            if (name != "Current layout" || d == null || !LoadCurrent(d)) LoadPreset(name, d);
            Render();
        }

        void ConfirmDelete(string name, Action build = null, Action rebuild = null, Action doDelete = null)
        {
            // The profile is shown first, so it is clear which one goes.
            build?.Invoke();
            if (Dialogs.Confirm(this, "Delete \"" + name + "\"?", "The saved profile is removed from this PC. Sticks already formatted with it are not changed.", "Delete"))
                doDelete?.Invoke();
            (rebuild ?? Render)();
        }

        void DeleteProfile(string name)
        {
            Profile.Delete(name);
            profiles = null;
            // What is on screen stays, but it no longer matches a saved profile.
            if (fmt.Preset == name) fmt.Modified = true;
            Notice("Deleted \"" + name + "\".");
        }

        // ---- Normal mode: size ----

        /// <summary>Takes the typed size, and flashes a warning when the stick or the file system can't hold it.</summary>
        void PickSize(string id, string text)
        {
            nSize[id] = text; nConfirmId = null;
            var d = disks.FirstOrDefault(x => x.Id == id);
            if (d != null)
            {
                long want = WantedSize(d), whole = Whole(d), planned = PlannedSize(d, nFs);
                // The box counts in hundredths of a GB, so less than 10 MB over is the same size.
                if (want - whole >= 10000000) Flash(id, StickName(d) + " holds " + Sizes.Short(whole));
                else if (want - planned >= 10000000) Flash(id, nFs + " can be " + Sizes.Short(planned) + " at most");
            }
            RenderSoon();
        }

        string SizeLabel(string mode, long whole)
        {
            return mode == "32" ? "32 GB" : "Whole stick · " + Sizes.Short(whole);
        }

        UIElement SizeItems(Action close)
        {
            var panel = new StackPanel();
            var d = Selected;
            if (d == null) return panel;
            string id = d.Id, mode = SizeMode(d);
            long whole = Whole(d);
            void Item(string m, string text, string sub) => panel.Children.Add(MenuItem(
                Ui.Col(2, Ui.T(text, 13, Ui.Text, FontWeights.SemiBold), Ui.T(sub, 11.5, Ui.Text2)),
                mode == m, () => { close(); nSizeMode[id] = m; nConfirmId = null; Render(); }));
            Item("whole", "Whole stick", Sizes.Short(whole));
            // 32 GB is offered only when the stick is larger.
            if (whole > 32000000000L) Item("32", "32 GB", "The rest stays empty");
            Item("custom", "Another size…", "A number in GB");
            return panel;
        }
    }
}
