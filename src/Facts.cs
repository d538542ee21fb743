/*
 * Gathers three separate readings about one disk: its USB link, its write protection and its
 * health counters. Each reading runs through Timed.Run with its own millisecond limit and its own
 * fallback when it throws, so one failing part does not spoil the others. Protection combines the
 * disk's read-only flag, a writability query sent to the physical drive and registry policy
 * values, while Health is read from the storage WMI classes. Both classes turn their fields into
 * display text, and Health also into a level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Galnevan
{
    /// <summary>
    /// Text and Advice test Policy first, then Media, then Attribute, so a policy block outranks a
    /// locked stick when both are set. Unknown only shows when none of the three holds, and Any
    /// ignores it.
    /// </summary>
    public class Protection
    {
        public bool Media;          // the stick/card itself refuses writes
        public bool Attribute;      // Windows has the read-only bit set
        public bool Policy;         // machine policy
        public bool Unknown;

        public bool Any { get { return Media || Attribute || Policy; } }
        public string Text
        {
            get
            {
                if (Policy) return "Blocked on this PC";
                if (Media) return "On (the stick itself)";
                if (Attribute) return "On (set in Windows)";
                if (Unknown) return "Unknown";
                return "Off";
            }
        }
        public string Advice
        {
            get
            {
                if (Policy) return "A Windows policy blocks writing to USB drives on this PC (common on managed work PCs). Ask IT, or use another PC.";
                if (Media) return "The stick refuses writes. Slide the lock switch on the card or adapter to unlocked and reinsert it. A stick that locks itself is often worn out.";
                if (Attribute) return "Windows has the disk marked read-only. Formatting clears it.";
                // Advice is empty both for Off and for Unknown.
                return "";
            }
        }
    }

    public class Health
    {
        public bool Reported;              // the drive answered with its counters
        public bool Unknown;               // Windows did not answer in time
        public string Status = "";         // Healthy | Warning | Unhealthy
        public string Media = "";          // SSD | HDD
        public int? Temperature, TemperatureMax;
        public int? Wear;
        public ulong? ReadErrors, WriteErrors;
        public uint? PowerOnHours;

        public string Text
        {
            get
            {
                if (Unknown) return "Unknown (Windows did not answer)";
                if (!Reported) return "Not reported";
                // Status stays empty when HealthWord gets a code it does not list, so the text
                // falls back to "Reported". For example, Status "Healthy", Wear 12 and Temperature
                // 35 give "Healthy · 12 % worn · 35 °C"; a temperature of 0 or below is left out.
                var parts = new List<string> { Status != "" ? Status : "Reported" };
                if (Wear.HasValue) parts.Add(Wear.Value + " % worn");
                if (Temperature.HasValue && Temperature.Value > 0) parts.Add(Temperature.Value + " °C");
                return string.Join(" · ", parts);
            }
        }
        // 0 = nothing to say, 1 = healthy, 2 = worth a look, 3 = do not trust it
        public int Level
        {
            get
            {
                if (!Reported) return 0;
                if (Status == "Unhealthy") return 3;
                // Missing counters count as zero. Wear 85 with Status "Healthy" still gives 2, and
                // so does a single uncorrected read or write error.
                if (Status == "Warning" || (Wear ?? 0) >= 80 || (ReadErrors ?? 0) + (WriteErrors ?? 0) > 0) return 2;
                return 1;
            }
        }
    }

    public class Facts
    {
        public Link Link = new Link();
        public Protection Protection = new Protection();
        public Health Health = new Health();
        public DateTime When = DateTime.Now;

        /// <summary>
        /// A Link failure keeps a reason in Why, telling a NoAnswerError apart from any other
        /// error. Protection and Health fall back to Unknown instead. Health gets twice the time of
        /// the others, plus an extra "wmi" argument.
        /// </summary>
        public static Facts Read(Disk d)
        {
            var f = new Facts();
            try { f.Link = Timed.Run(() => Usb.Read(d), 5000, "the USB connection"); }
            catch (Exception ex) { f.Link = new Link { Why = ex is NoAnswerError ? "Windows did not answer" : "Could not read" }; }
            try { f.Protection = Timed.Run(() => ReadProtection(d), 5000, "write protection"); }
            catch (Exception) { f.Protection = new Protection { Unknown = true }; }
            try { f.Health = Timed.Run(() => ReadHealth(d), 10000, "the health counters", "wmi"); }
            catch (Exception) { f.Health = new Health { Unknown = true }; }
            return f;
        }

        private const uint IOCTL_DISK_IS_WRITABLE = 0x70024;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle h, uint code,
            IntPtr inBuf, uint inSize, IntPtr outBuf, uint outSize, out uint got, IntPtr ov);

        // Access 0: the disk is opened only to ask the question, not to read or write it.
        private static Protection ReadProtection(Disk d)
        {
            // Attribute starts from the disk's read-only flag and is cleared below when the medium
            // itself reports write protection, so Text names only the stick in that case.
            var p = new Protection { Attribute = d.ReadOnly };
            using (var h = Native.CreateFile(@"\\.\PhysicalDrive" + d.Number, 0, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) p.Unknown = true;   // refusing to open it says nothing
                else
                {
                    uint got;
                    // Media is set only when the call fails with error 19. Success, or a failure
                    // with any other code, leaves the medium marked writable.
                    if (!DeviceIoControl(h, IOCTL_DISK_IS_WRITABLE, IntPtr.Zero, 0, IntPtr.Zero, 0, out got, IntPtr.Zero)
                        && Marshal.GetLastWin32Error() == 19)   // ERROR_WRITE_PROTECT
                    {
                        p.Media = true;
                        p.Attribute = false;
                    }
                }
            }
            // Policy is read even when the drive could not be opened, since it does not depend on
            // the handle.
            p.Policy = PolicyBlocksWrites();
            return p;
        }

        private static bool PolicyBlocksWrites()
        {
            // A missing key or value counts as off, and so does any read or conversion error. Only
            // a value of exactly 1 turns the check on.
            bool On(RegistryKey root, string path, string name)
            {
                try { using (var k = root.OpenSubKey(path)) return k != null && Convert.ToInt32(k.GetValue(name, 0)) == 1; }
                catch (Exception) { return false; }
            }
            // The checks stop at the first one that is on. They cover the machine-wide storage
            // policy, Deny_Write for one removable-storage class in both machine and user policy,
            // and Deny_All in both.
            return On(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies", "WriteProtect")
                || On(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", "Deny_Write")
                || On(Registry.CurrentUser, @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", "Deny_Write")
                || On(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices", "Deny_All")
                || On(Registry.CurrentUser, @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices", "Deny_All");
        }

        // The MSFT_PhysicalDisk of the disk number and its MSFT_StorageReliabilityCounter.
        // "Not reported" is a verdict of its own when neither answers.
        private static Health ReadHealth(Disk d)
        {
            var h = new Health();
            // The disk number is matched against DeviceId as a string. When no row comes back, the
            // Health returned has Reported false and reads "Not reported".
            var pd = Wmi.Query(@"SELECT * FROM MSFT_PhysicalDisk WHERE DeviceId = '" + d.Number + "'").FirstOrDefault();
            if (pd == null) return h;
            ushort hs = Wmi.U16(Wmi.Prop(pd, "HealthStatus"));
            ushort mt = Wmi.U16(Wmi.Prop(pd, "MediaType"));
            // Only MediaType 4 and 3 get a word; every other code leaves Media empty.
            h.Media = mt == 4 ? "SSD" : mt == 3 ? "HDD" : "";
            foreach (ManagementObject rc in pd.GetRelated(@"MSFT_StorageReliabilityCounter"))
            {
                int? I(string n) { var v = Wmi.Prop(rc, n); return v == null ? null : Convert.ToInt32(v); }
                ulong? L(string n) { var v = Wmi.Prop(rc, n); return v == null ? null : Convert.ToUInt64(v); }
                h.Temperature = I("Temperature");
                h.TemperatureMax = I("TemperatureMax");
                h.Wear = I("Wear");
                h.ReadErrors = L("ReadErrorsUncorrected");
                h.WriteErrors = L("WriteErrorsUncorrected");
                var ph = Wmi.Prop(rc, "PowerOnHours");
                h.PowerOnHours = ph == null ? null : Convert.ToUInt32(ph);
                // Counters count as an answer only if one of these holds: the temperature is above
                // 0, or Wear, PowerOnHours or ReadErrors has a value. WriteErrors alone does not
                // make the drive reported.
                h.Reported = h.Temperature > 0 || h.Wear.HasValue || h.PowerOnHours.HasValue || h.ReadErrors.HasValue;
                break;   // one counter object per medium
            }
            // A Warning or Unhealthy verdict marks the drive reported even without counters. A
            // Healthy code of 0 alone does not, and the Status word is filled in only once the
            // drive is reported.
            if (hs == 1 || hs == 2) h.Reported = true;   // a verdict is still an answer
            if (h.Reported) h.Status = HealthWord(hs);
            return h;
        }

        // A HealthStatus of MSFT_PhysicalDisk or MSFT_Volume in words; any other code is empty.
        internal static string HealthWord(ushort hs) { return hs == 2 ? "Unhealthy" : hs == 1 ? "Warning" : hs == 0 ? "Healthy" : ""; }
    }
}
