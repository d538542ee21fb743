/*
 * Starts the application in one of several modes chosen from the command-line switches. The
 * screenshot and self-test switches run their job and return before the single-instance check, the
 * crash handlers or any main window. Otherwise, a copy that fails the single-instance check hands
 * focus to the running copy and quits. A copy that passes installs crash handlers, warms history
 * in the background and opens the main window, behind a splash unless the run is unattended. The
 * interactive flag set on that path decides what OnExit cleans up and whether it forces the
 * process to end.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Galnevan
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced and owned for the life of the
        /// process.
        /// </summary>
        static System.Threading.Mutex single;
        bool interactive;

        /// <summary>
        /// Returns true when this copy may run: it created the mutex, it got the mutex at once, or
        /// the holder ended without releasing it. Any other failure also returns true, so a broken
        /// check never blocks startup.
        /// </summary>
        static bool TakeSingleInstance()
        {
            try
            {
                bool first;
                single = new System.Threading.Mutex(true, "Local\\DiskSweep-single-instance", out first);
                if (first) return true;
                // A zero timeout only tests the mutex and never waits, so a running holder makes
                // this return false straight away.
                try { return single.WaitOne(0); }
                catch (System.Threading.AbandonedMutexException) { return true; }
            }
            catch (Exception) { return true; }
        }

        // A second copy raises the running window instead of opening its own.
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string cls, string title);

        /// <summary>
        /// Looks for another process with this executable's name that has a main window, disposing
        /// each Process object as it goes, and brings that window forward. Every failure is ignored
        /// because this copy shuts down right after.
        /// </summary>
        static void ActivateOther()
        {
            try
            {
                var me = Process.GetCurrentProcess();
                IntPtr w = IntPtr.Zero;
                foreach (var p in Process.GetProcessesByName(me.ProcessName))
                    using (p)
                        if (p.Id != me.Id && p.MainWindowHandle != IntPtr.Zero)
                        { w = p.MainWindowHandle; break; }
                // MainWindowHandle can be zero; FindWindow looks the window up by its title.
                if (w == IntPtr.Zero) w = FindWindow(null, "DriveSweep");
                if (w == IntPtr.Zero) return;
                if (IsIconic(w)) ShowWindowAsync(w, 9);    // SW_RESTORE - but never unmaximize one that is up
                SetForegroundWindow(w);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps "ExceptionType: message" to the time its dialog was last shown, so the same fault
        /// pops up at most once a minute.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, DateTime> shown =
            new System.Collections.Generic.Dictionary<string, DateTime>();
        /// <summary>
        /// Set while a crash dialog is open; MessageBox pumps messages, so without this flag
        /// another UI exception could open a second dialog on top.
        /// </summary>
        static bool showing;

        /// <summary>
        /// Serialises Log, since exceptions can be logged from the UI thread and from pool threads.
        /// </summary>
        static readonly object logGate = new object();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Plan.Brand = "DriveSweep";
            FsGlue.Register();
            // chkdsk's output is read in the OEM code page, which .NET has only with this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string[] args = e.Args;
            Disks.Lab = args.Contains("--lab");

            int i = Array.IndexOf(args, "--shots");
            if (i >= 0 && i + 1 < args.Length)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                try { Demo.Shots(args[i + 1]); }
                catch (Exception ex) { File.WriteAllText(Path.Combine(args[i + 1], "error.txt"), ex.ToString()); }
                Shutdown();
                return;
            }

            i = Array.IndexOf(args, "--shot-real");
            if (i >= 0 && i + 1 < args.Length)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                try { Demo.RealShots(args[i + 1]); }
                catch (Exception ex) { File.WriteAllText(Path.Combine(args[i + 1], "error.txt"), ex.ToString()); }
                Shutdown();
                return;
            }

            i = Array.IndexOf(args, "--selftest");
            if (i >= 0 && i + 3 < args.Length)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                int ci = Array.IndexOf(args, "--cancel-at");
                // Defaults to 0.0 when --cancel-at is missing or has no value after it; invariant
                // parsing accepts "0.5" in any locale.
                double cancelAt = ci >= 0 && ci + 1 < args.Length ? double.Parse(args[ci + 1], CultureInfo.InvariantCulture) : 0.0;
                CancelMode cancel = args.Contains("--blank") ? CancelMode.LeaveBlank : CancelMode.QuickFormat;
                int sf = Array.IndexOf(args, "--simulate-fake");
                if (sf >= 0 && sf + 1 < args.Length)
                    Job.SimulateFakeAt = (long)(double.Parse(args[sf + 1], CultureInfo.InvariantCulture) * Sizes.MB) / 4194304L * 4194304L;
                // Needs three values after --selftest; the fourth and fifth fall back to Quick and
                // None when they are absent or when the next token is another switch.
                SelfTest.Run(args[i + 1], uint.Parse(args[i + 2]), args[i + 3],
                    i + 4 < args.Length && !args[i + 4].StartsWith("--") ? args[i + 4] : "Quick",
                    i + 5 < args.Length && !args[i + 5].StartsWith("--") ? args[i + 5] : "None",
                    cancelAt, cancel, args.Contains("--then-real-size"));
                return;
            }

            int probe = Array.IndexOf(args, "--window-probe");
            // A probe run with a target turns settings persistence off.
            if (probe >= 0 && probe + 1 < args.Length) Settings.Persist = false;
            // Smoke and probe runs skip the single-instance check, so they can run beside an open
            // copy.
            bool unattended = args.Contains("--smoke") || probe >= 0;
            if (!unattended && !TakeSingleInstance())
            {
                ActivateOther();
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown();
                return;
            }

            // Set only after every early return, so OnExit confines AutoPlay.Exit and the forced
            // process exit to normal windowed runs.
            interactive = true;
            // Marking UI exceptions handled keeps the app alive; only this handler passes true, so
            // only UI-thread faults can raise a dialog.
            DispatcherUnhandledException += (s, ev) => { ev.Handled = true; Crash(ev.Exception, true); };
            AppDomain.CurrentDomain.UnhandledException += (s, ev) => Crash(ev.ExceptionObject as Exception, false);
            TaskScheduler.UnobservedTaskException += (s, ev) => { ev.SetObserved(); Crash(ev.Exception, false); };
            Task.Run(() =>
            {
                // Runs on the thread pool with every failure dropped, so history loading cannot
                // delay or break startup.
                try
                {
                    _ = History.Folder;
                    History.Sticks();
                }
                catch (Exception) { }
            });
            AutoPlay.RecoverAfterCrash();

            var w = new MainWindow(false);
            this.MainWindow = w;
            SessionEnding += (s, ev) => w.OnSessionEnding(ev);

            if (probe >= 0 && probe + 1 < args.Length)
            {
                w.Show();
                Demo.WindowProbe(w, args[probe + 1]);
            }
            else if (unattended || args.Contains("--no-splash"))
            {
                w.Show();
            }
            else
            {
                var splash = new Splash();
                // The main window stays hidden until the splash raises Done from its timer, a
                // click or a key.
                splash.Done += () => { w.Show(); w.Activate(); };
                splash.Show();
            }

            i = Array.IndexOf(args, "--smoke");
            if (i >= 0 && i + 1 < args.Length)
            {
                // After 8 seconds the smoke run captures the window at 1320×860 to the given path,
                // writing any exception to that path plus ".txt", then approves exit and shuts
                // down.
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                t.Tick += (s, ev) =>
                {
                    t.Stop();
                    try { Demo.Snap(w, args[i + 1], 1320, 860, false); }
                    catch (Exception ex) { File.WriteAllText(args[i + 1] + ".txt", ex.ToString()); }
                    w.ApproveExit();
                    Shutdown();
                };
                t.Start();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // History is flushed on every exit path. Interactive runs then call Environment.Exit
            // with the same code, which ends the process even if foreground threads are still
            // running.
            base.OnExit(e);
            if (interactive)
            {
                try { AutoPlay.Exit(); }
                catch (Exception) { }
            }
            try { History.Flush(3000); }
            catch (Exception) { }
            if (!interactive) return;
            Environment.Exit(e.ApplicationExitCode);
        }

        internal static void Log(Exception e)
        {
            // Appends one line per exception: local timestamp, brand name, version and the
            // exception's full text. A null exception writes nothing, and any I/O error is
            // swallowed.
            if (e == null) return;
            try
            {
                lock (logGate)
                {
                    var log = Path.Combine(History.Folder, "crash.log");
                    Directory.CreateDirectory(History.Folder);
                    var fi = new FileInfo(log);
                    // Past 4 << 20 bytes (4194304), the log is copied over crash.log.1 and then
                    // deleted, so one older file is kept and the next append starts a fresh log.
                    if (fi.Exists && fi.Length > 4 << 20)
                    {
                        try { File.Copy(log, log + ".1", true); File.Delete(log); }
                        catch (Exception) { }
                    }
                    File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        + " " + Brand.Name + " " + Galnevan.MainWindow.Version + " " + e + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        void Crash(Exception e, bool onUiThread)
        {
            // Every exception is logged, but a dialog follows only for a UI-thread exception, only
            // when none is open and only if the same type and message were not shown in the last
            // 60 seconds. The same error at 0 s and at 30 s gives one dialog; a repeat at 75 s
            // gives a second one.
            Log(e);
            if (!onUiThread || e == null || showing) return;
            var key = e.GetType().Name + ": " + e.Message;
            DateTime t;
            if (shown.TryGetValue(key, out t) && (DateTime.Now - t).TotalSeconds < 60) return;
            shown[key] = DateTime.Now;
            // Cleared in finally, so a MessageBox that throws cannot block later dialogs.
            showing = true;
            try
            {
                MessageBox.Show("Something went wrong: " + e.Message
                    + "\n\n" + Brand.Name + " keeps running. Details are in " + History.Folder + "\\crash.log.",
                    Brand.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception) { }
            finally { showing = false; }
        }

        public App()
        {
        }
    }
}
