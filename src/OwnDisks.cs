using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Galnevan
{
    /// <summary>
    /// The disks this PC depends on, which are never erased: the one Windows runs from, those
    /// holding a page file, and the one this program runs from. Every disk a volume spans counts.
    /// </summary>
    public static class OwnDisks
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathNameW(string path, StringBuilder mount, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPointW(string mount, StringBuilder volume, int size);

        /// <summary>Disk number and the reason it is the PC's own. Quick: no WMI.</summary>
        public static Dictionary<uint, string> Compute()
        {
            bool sure;
            return Collect(out sure);
        }

        /// <summary>
        /// Why the disk must not be erased, or null. Worked out afresh; when the Windows drive itself cannot be
        /// found, every disk is refused.
        /// </summary>
        public static string Why(uint number)
        {
            bool sure;
            Dictionary<uint, string> own;
            try { own = Collect(out sure); }
            catch (Exception) { own = new Dictionary<uint, string>(); sure = false; }
            string why;
            if (own.TryGetValue(number, out why)) return why;
            return sure ? null : "DriveSweep could not tell which drive Windows runs from";
        }

        // sure: the Windows drive was found on some disk.
        private static Dictionary<uint, string> Collect(out bool sure)
        {
            var own = new Dictionary<uint, string>();
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            sure = Mark(own, win != "" ? win : Environment.SystemDirectory, "Windows runs from this drive");
            foreach (var pf in PageFiles()) Mark(own, pf, "Windows keeps its page file on this drive");
            Mark(own, AppContext.BaseDirectory, "DriveSweep is running from this drive");
            return own;
        }

        // Marks the disks under the volume that holds path; false when they could not be found.
        private static bool Mark(Dictionary<uint, string> own, string path, string why)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                var mount = new StringBuilder(1024);
                var volume = new StringBuilder(1024);
                string vol = GetVolumePathNameW(path, mount, mount.Capacity)
                    && GetVolumeNameForVolumeMountPointW(mount.ToString(), volume, volume.Capacity)
                    ? volume.ToString() : Path.GetPathRoot(path);
                var extents = Native.VolumeExtents(vol);
                foreach (var e in extents)
                    if (!own.ContainsKey(e.Item1)) own[e.Item1] = why;
                return extents.Count > 0;
            }
            catch (Exception) { return false; }
        }

        // The page files Windows has in use, from \??\C:\pagefile.sys entries.
        private static List<string> PageFiles()
        {
            var list = new List<string>();
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"))
                {
                    var v = k == null ? null : k.GetValue("ExistingPageFiles") as string[];
                    foreach (var s in v ?? new string[0])
                    {
                        string p = s.StartsWith(@"\??\") ? s.Substring(4) : s;
                        if (p.Length >= 2 && p[1] == ':') list.Add(p);
                    }
                }
            }
            catch (Exception) { }
            return list;
        }
    }
}
