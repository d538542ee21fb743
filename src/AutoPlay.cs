using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Galnevan
{
    // Stops Windows AutoPlay from taking the stick while the program works on it.
    //
    //  - the policy is only set when it was not already 1;
    //  - the recorded state is written to a file before the first write. After a crash
    //    the original is put back on the next start.
    public static class AutoPlay
    {
        private const string KeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\AutoplayHandlers";
        private const string ValueName = "DisableAutoplay";
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string name);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, int msg, uint action, IntPtr info);

        /// <summary>
        /// RegisterWindowMessage returns 0 on failure, and 0 means no message is used.
        /// </summary>
        private static int Register()
        {
            try { return RegisterWindowMessage("QueryCancelAutoPlay"); }
            catch (Exception) { return 0; }
        }

        private static readonly object Gate = new object();
        private static int holds;
        private static bool changed;
        private static DateTime blockUntil = DateTime.MinValue;
        private static System.Threading.Timer timer;

        public static readonly int Message = Register();

        // true while stick work is holding the policy and for a moment after the last
        // one ended
        public static bool Blocked
        {
            get { lock (Gate) return holds > 0 || DateTime.UtcNow < blockUntil; }
        }

        // The marker carries the value from before and every process that has
        // registered itself as a holder. Whoever finds no marker records the value
        // from before; everyone else only adds themselves.
        private static string MarkerFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "autoplay-formateraren-galnevan.txt"); }
        }

        // lets the AutoPlay message reach the window from lower privilege
        public static void AllowThrough(IntPtr hwnd)
        {
            try
            {
                if (Message != 0) ChangeWindowMessageFilterEx(hwnd, Message, 1/*MSGFLT_ALLOW*/, IntPtr.Zero);
            }
            catch (Exception) { }
        }

        // Holders stack; the setting is restored after the last one releases.
        public static void Hold()
        {
            lock (Gate)
            {
                // A restore scheduled by an earlier Release is cancelled, so the policy stays set
                // while held again.
                if (timer != null) { timer.Dispose(); timer = null; }
                // Only the first hold touches the marker and the registry, and later holds only
                // count. The count rises even if that work fails.
                if (holds++ > 0) return;
                try
                {
                    using (Store.Lock(MarkerFile, 3000))
                    {
                        int me = Me;
                        string existing = File.Exists(MarkerFile) ? File.ReadAllText(MarkerFile) : null;
                        if (existing == null)
                        {
                            object v = null;
                            using (var k = Registry.CurrentUser.OpenSubKey(KeyPath)) v = k != null ? k.GetValue(ValueName) : null;
                            // already disabled: nothing to change and nothing to put back
                            if (v is int && (int)v == 1) return;
                            // A missing value is recorded as "saknas" and later deleted. Returning
                            // above leaves changed false, so nothing is restored.
                            File.WriteAllText(MarkerFile, FormatMarker(v is int ? ((int)v).ToString() : "saknas", new List<int> { me }));
                        }
                        else
                        {
                            // The recorded value is kept, not re-read, since the registry may
                            // already hold the 1 set by an earlier holder.
                            var read = ParseMarker(existing);
                            string before = read.Item1;
                            List<int> holders = read.Item2;
                            // holders whose process is gone are stale
                            holders = holders.Where(h => h == me || Alive(h)).ToList();
                            if (!holders.Contains(me)) holders.Add(me);
                            File.WriteAllText(MarkerFile, FormatMarker(before, holders));
                        }
                        using (var k = Registry.CurrentUser.CreateSubKey(KeyPath))
                            k.SetValue(ValueName, 1, RegistryValueKind.DWord);
                        // Set only after both the marker and the registry were written. Any
                        // exception leaves it false.
                        changed = true;
                    }
                }
                catch (Exception) { }
            }
        }

        // holds the setting for a grace period and then gives it back
        public static void Release(int ms = 10000)
        {
            lock (Gate)
            {
                // Surplus releases at zero are ignored. Only the last release schedules the
                // restore.
                if (holds == 0 || --holds > 0) return;
                blockUntil = DateTime.UtcNow.AddMilliseconds(ms);
                if (timer != null) timer.Dispose();
                // One-shot timer. The callback checks holds again because disposing it in Hold may
                // not stop a callback already running.
                timer = new System.Threading.Timer(delegate(object _)
                {
                    lock (Gate) { if (holds == 0 && changed) Restore(); }
                }, null, ms, System.Threading.Timeout.Infinite);
            }
        }

        public static void Exit()
        {
            // Restores at once, without the grace period and regardless of holds left in this
            // process.
            lock (Gate) { if (changed) Restore(); }
        }

        public static void RecoverAfterCrash()
        {
            lock (Gate)
            {
                // Runs under this process's new PID, so only live holders from other processes
                // keep the value at 1.
                try { if (File.Exists(MarkerFile)) Restore(); }
                catch (Exception) { }
            }
        }

        private static int Me { get { return Process.GetCurrentProcess().Id; } }

        // Only trust a recorded holder while it still looks like one of us; PIDs get reused.
        private static bool Alive(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    if (p.HasExited) return false;
                    var n = p.ProcessName.ToLowerInvariant();
                    // A PID counts only while its process name contains one of these fragments.
                    // Anything else is treated as gone.
                    return n.Contains("disksweep") || n.Contains("sticksweep") || n.Contains("memsweep") || n.Contains("formater") || n.Contains("galnevan") || n.Contains("swtest");
                }
            }
            catch (Exception) { return false; }
        }

        // Marker line: "<before>|<firstHolder>|<holder>,<holder>". Public so the
        // format can be pinned down by a test
        public static (string, List<int>) ParseMarker(string text)
        {
            // Null or empty text gives "saknas" and no holders. "0|12|34,12,x" gives ("0", [12,
            // 34]), with duplicates, non-positive and unparsable entries dropped.
            string[] p = (text ?? "").Trim().Split('|');
            string before = p.Length > 0 && p[0] != "" ? p[0] : "saknas";
            List<int> holders = new List<int>();
            int h; if (p.Length > 1 && int.TryParse(p[1].Trim(), out h) && h > 0) holders.Add(h);
            if (p.Length > 2) foreach (string f in p[2].Split(','))
                    if (int.TryParse(f.Trim(), out h) && h > 0 && !holders.Contains(h)) holders.Add(h);
            return (before, holders);
        }

        public static string FormatMarker(string before, IList<int> holders)
        {
            // An empty list writes 0 as first holder, which ParseMarker drops again. ("1", [5, 6])
            // gives "1|5|6".
            string t = before + "|" + (holders.Count > 0 ? holders[0] : 0);
            if (holders.Count > 1) t += "|" + string.Join(",", holders.Skip(1));
            return t;
        }

        private static void Restore()
        {
            // Cleared first, so a failed restore is not retried by Exit or the timer.
            changed = false;
            try
            {
                using (Store.Lock(MarkerFile, 3000))
                {
                    if (!File.Exists(MarkerFile)) return;
                    var read = ParseMarker(File.ReadAllText(MarkerFile));
                    string before = read.Item1;
                    List<int> holders = read.Item2;
                    // somebody else might still be holding - our own holder entry goes and
                    // the value is put back once the last one is gone
                    int me = Me;
                    holders = holders.Where(h => h != me && Alive(h)).ToList();
                    // Others still hold, so only the marker is rewritten and the registry stays at
                    // 1.
                    if (holders.Count > 0) { File.WriteAllText(MarkerFile, FormatMarker(before, holders)); return; }
                    using (var k = Registry.CurrentUser.CreateSubKey(KeyPath))
                    {
                        if (before == "saknas") k.DeleteValue(ValueName, false);
                        else { int v; if (int.TryParse(before, out v)) k.SetValue(ValueName, v, RegistryValueKind.DWord); }
                    }
                    // Deleted only after the registry is restored. On an exception the marker
                    // stays for RecoverAfterCrash.
                    File.Delete(MarkerFile);
                }
            }
            catch (Exception) { }
        }
    }
}
