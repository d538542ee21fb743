/*
 * Drives the main window through a whole format job on a virtual disk, saving screenshots and a
 * text log to a directory, and then shuts the application down. It lists the disks, refuses any
 * disk that is not virtual, renders the Inspect and then the Format workspace with the chosen
 * profile, erase and verify settings, then confirms and starts the job. It polls every 250 ms
 * until the job finishes, and may request a cancel along the way. If asked, and if the first job
 * found a fake, a second job formats the stick at its real size. The log reaches result.txt in
 * every case, including refusal and exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SD = System.Diagnostics;

namespace Galnevan {
// Runs the real job code against a virtual disk so the interface can be checked
// end to end without a physical drive.
static class SelfTest {
    /// <summary>
    /// Because this is async void, a caller cannot await it; the run ends the application itself in
    /// the finally block.
    /// </summary>
    public static async void Run(string dir, uint disk, string profile, string erase, string verify, double cancelAt,
                                 CancelMode mode, bool thenRealSize = false) {
        // Underscores in the profile and verify arguments become spaces before they are used.
        profile = profile.Replace('_', ' '); verify = verify.Replace('_', ' ');
        var log = new StringBuilder();
        try {
            Directory.CreateDirectory(dir);
            Disks.Lab = true;
            var w = new MainWindow(false);
            w.normalMode = false;
            w.disks = Disks.List(true, true, 8000);
            var d = w.disks.FirstOrDefault(x => x.Number == disk);
            // Returning here still runs the finally block, so the refusal is written to result.txt
            // and the application shuts down.
            if (d == null || !d.IsVirtual) { log.AppendLine("Disk " + disk + " is not a virtual disk. Selftest refuses."); return; }
            w.selId = d.Id; w.workspace = "Inspect"; w.Render();
            Demo.Snap(w, Path.Combine(dir, "st-1-inspect.png"), 1320, 860);
            w.workspace = "Format"; w.fmt = new FormatState(); w.fmtLoad(profile);
            w.fmt.Prof.Erase = erase; w.fmt.Prof.Verify = verify;
            w.Render();
            Demo.Snap(w, Path.Combine(dir, "st-2-format.png"), 1320, 860);
            w.SelfConfirm();
            await w.StartJob();
            if (w.job == null) { log.AppendLine("Job did not start."); return; }
            var t0 = DateTime.Now; int shots = 0; var next = DateTime.Now.AddSeconds(1.5);
            while (!w.job.IsFinished) {
                await Task.Delay(250);
                // A cancel is requested at most once, because CancelRequested then blocks this
                // branch. It only fires during a step marked Long. For example, with cancelAt 5,
                // if 5 s pass during a short step, the cancel waits for the next long step.
                if (cancelAt > 0 && !w.job.CancelRequested) {
                    var el = (DateTime.Now - t0).TotalSeconds;
                    if (el >= cancelAt && w.job.Current >= 0 && w.job.Plan.Steps[w.job.Current].Long) {
                        w.job.Mode = mode; w.job.CancelRequested = true;
                        log.AppendLine("cancel requested at " + (DateTime.Now - t0).TotalSeconds.ToString("0.0") + " s in step " + (w.job.Current + 1) + " mode " + mode);
                    }
                }
                // The first screenshot comes about 1.5 s after the job starts, and later ones
                // follow every 2.5 s, up to four in total.
                if (DateTime.Now >= next && shots < 4) {
                    Demo.Snap(w, Path.Combine(dir, "st-3-progress-" + (++shots) + ".png"), 1320, 860);
                    next = DateTime.Now.AddSeconds(2.5);
                }
            }
            await Task.Delay(2500);
            w.Render();
            Demo.Snap(w, Path.Combine(dir, "st-4-end.png"), 1320, 860);
            // The fake-disk path, in a second job: re-format at the actual size.
            var prime = w.job;
            if (thenRealSize && prime.FakeDetected) {
                log.AppendLine("fake found at " + prime.RealCapacity + "; formatting to real size");
                Job.SimulateFakeAt = 0;
                w.SelfRealSize();
                await Task.Delay(3000);
                w.Render(); Demo.Snap(w, Path.Combine(dir, "st-5-realsize-format.png"), 1320, 860);
                w.SelfConfirm();
                await w.StartJob();
                while (w.job != null && !w.job.IsFinished) await Task.Delay(250);
                await Task.Delay(2500);
                w.Render();
                Demo.Snap(w, Path.Combine(dir, "st-6-realsize-end.png"), 1320, 860);
                log.AppendLine("first job:");
                foreach (var st in prime.Plan.Steps) log.AppendLine("  " + st.State.PadRight(8) + st.Command + (st.Note != "" ? "  (" + st.Note + ")" : ""));
                log.AppendLine("second job:");
                // From here prime is the second job, so the summary below reports that job. The
                // first job's steps have already been logged above.
                prime = w.job;
            }
            log.AppendLine("error: " + (prime.Error ?? "none") + " · fake " + prime.FakeDetected + " · stopped " + (prime.StoppedText ?? "-") + " · " + prime.Elapsed.ToString("0.0") + " s");
            foreach (var st in prime.Plan.Steps) log.AppendLine("  " + st.State.PadRight(8) + st.Command + (st.Note != "" ? "  (" + st.Note + ")" : ""));
        } catch (Exception ex) { log.AppendLine("EXCEPTION " + ex); }
        finally { try { File.WriteAllText(Path.Combine(dir, "result.txt"), log.ToString()); } catch { } Application.Current.Shutdown(); }
    }
}
}
