using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Galnevan
{
    /// <summary>
    /// Lists the removable disks Windows knows (USB, SD and MMC), with their
    /// partitions, volumes and identity. The data comes from WMI's storage classes
    /// (MSFT_Disk, MSFT_Partition, MSFT_Volume) and Win32_DiskDrive, plus a few
    /// native reads for what WMI does not deliver.
    /// </summary>
    public static class Disks
    {
        /// <summary>Lab mode also lists file-backed virtual disks (VHDs), so the app
        /// can be tested without real sticks.</summary>
        public static bool Lab;

        private const ushort BusUsb = 7;
        private const ushort BusSd = 12;
        private const ushort BusMmc = 13;
        private const ushort BusFileBackedVirtual = 15;

        private const ushort StyleNone = 0;
        private const ushort StyleMbr = 1;
        private const ushort StyleGpt = 2;

        private const ushort MbrExtended = 5;
        private const ushort MbrExtendedLba = 15;

        private const ushort StOnline = 0xD010;
        private const ushort StNotReady = 0xD011;
        private const ushort StNoMedia = 0xD012;
        private const ushort StOffline = 0xD013;
        private const ushort StFailed = 0xD014;

        public static bool Accepted(ushort bus)
        {
            return bus == BusUsb || bus == BusSd || bus == BusMmc || (Lab && bus == BusFileBackedVirtual);
        }

        // Disks with an operation in flight: a rescan skips their slow reads and
        // their volume serial reads.
        private static readonly Dictionary<uint, int> busy = new Dictionary<uint, int>();

        public static void SetBusy(uint number, bool on)
        {
            lock (busy)
            {
                int v; busy.TryGetValue(number, out v);
                // Counts nest, so two overlapping operations on one disk keep it busy until both
                // end. A stray extra "off" stops at zero rather than going negative, and the entry
                // is removed at zero so IsBusy sees only live counts.
                v = Math.Max(0, v + (on ? 1 : -1));
                if (v == 0) busy.Remove(number); else busy[number] = v;
            }
            // The disk's state is about to change or has just changed, so any cached raw reads of
            // it are dropped in either direction.
            RawCache.Forget(number);
        }

        public static bool IsBusy(uint number)
        {
            lock (busy) return busy.ContainsKey(number);
        }

        /// <summary>
        /// Words in a friendly name or model that mark a card reader or a generic
        /// mass storage adaptor: a match makes the disk's identity ambiguous.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ReaderName =
            new System.Text.RegularExpressions.Regex(@"reader|sd/mmc|\bsd\b|sdxc|sdhc|micro ?sd|\bmmc\b|multi[- ]?card|card|\bcf\b|\bxd\b|\bms\b|memory ?stick|storage device|mass storage",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Raw sector reads are nearly the whole cost of a scan. Their results are kept
        /// for a short while, keyed by disk number, path, size, media change count and
        /// media facts, so the same card in the same state is not read again.
        ///
        /// Nothing else is cached.
        /// </summary>
        internal static class RawCache
        {
            // Anything older is read again.
            private const int KeepMs = 30000;
            private static readonly Dictionary<string, Tuple<long, SlowResult>> Items =
                new Dictionary<string, Tuple<long, SlowResult>>();
            private static readonly Stopwatch Clock = Stopwatch.StartNew();

            public static string Key(Disk d)
            {
                // The media change count and the media facts are part of the key, so a swapped or
                // rewritten card misses the cache even under the same disk number. A null
                // MediaChangeCount adds an empty field, so disks whose count is unknown can share
                // an entry while the rest of the key agrees.
                return d.Number + "|" + d.Path + "|" + d.Size + "|" + d.MediaChangeCount + "|" + d.MediaFacts;
            }

            public static SlowResult Get(string key)
            {
                lock (Items)
                {
                    Tuple<long, SlowResult> t;
                    // An entry older than KeepMs is treated as absent here but left in place. Put
                    // is what sweeps stale entries.
                    return Items.TryGetValue(key, out t) && Clock.ElapsedMilliseconds - t.Item1 < KeepMs ? t.Item2 : null;
                }
            }

            public static void Put(string key, SlowResult r)
            {
                lock (Items)
                {
                    // Every Put first removes all expired entries, so the dictionary holds only
                    // what the last 30 seconds added.
                    foreach (var s in Items.Where(x => Clock.ElapsedMilliseconds - x.Value.Item1 >= KeepMs).Select(x => x.Key).ToList())
                        Items.Remove(s);
                    Items[key] = Tuple.Create(Clock.ElapsedMilliseconds, r);
                }
            }

            /// <summary>Throws away everything remembered about a disk.</summary>
            public static void Forget(uint number)
            {
                lock (Items)
                    foreach (var k in Items.Keys.Where(k => k.StartsWith(number + "|")).ToList())
                        Items.Remove(k);
            }
        }

        /// <summary>Lists the disks, and optionally reads their contents and raw
        /// sectors within a shared time budget.</summary>
        public static List<Disk> List(bool readContent, bool readBootCode = true, int slowMs = 8000)
        {
            var disks = ListFast();
            if (readContent || readBootCode)
            {
                // Every disk's slow reads start at once; each then gets what is left
                // of the budget.
                var runs = disks.Select(d => BeginSlow(d, readContent, readBootCode, slowMs)).ToList();
                var clock = Stopwatch.StartNew();
                foreach (var r in runs)
                {
                    EndSlow(r, Math.Max(0, slowMs - (int)clock.ElapsedMilliseconds));
                }
            }
            return disks;
        }

        /// <summary>One disk only, without disturbing the others.</summary>
        public static Disk ListOne(uint number)
        {
            return ListFast(number, true).FirstOrDefault();
        }

        public static List<Disk> ListFast(uint? only = null, bool serialsOfBusy = false)
        {
            var vols = new Dictionary<string, Vol>(StringComparer.OrdinalIgnoreCase);
            string volumeNote = null;
            try
            {
                foreach (var o in Wmi.Query("SELECT * FROM MSFT_Volume"))
                    try
                    {
                        var v = new Vol
                        {
                            Path = Wmi.S(Wmi.Prop(o, "Path")),
                            FileSystem = NormalFs(Wmi.S(Wmi.Prop(o, "FileSystem"))),
                            Label = Wmi.S(Wmi.Prop(o, "FileSystemLabel")),
                            Size = Wmi.U64(Wmi.Prop(o, "Size")),
                            Free = Wmi.U64(Wmi.Prop(o, "SizeRemaining")),
                            Cluster = Wmi.U32(Wmi.Prop(o, "AllocationUnitSize")),
                            // In the words used for the disk's health; no status leaves it empty.
                            HealthStatus = Wmi.Prop(o, "HealthStatus") is object hs ? Facts.HealthWord(Wmi.U16(hs)) : "",
                        };
                        // The path is the key that partitions' AccessPaths are later looked up by,
                        // so a volume without a path cannot be attached and is dropped. One bad
                        // volume row is skipped without losing the others.
                        if (v.Path != "") vols[v.Path] = v;
                    }
                    catch (Exception) { }
            }
            catch (Exception ex) { volumeNote = "Windows did not list the volumes (" + ex.Message + "): file systems are unknown."; }

            // The PnP device id and the media type come from Win32_DiskDrive: one
            // query serves the whole list by disk number.
            var drives = new Dictionary<uint, Tuple<string, string>>();
            try
            {
                // With a single disk requested, the WMI queries are narrowed to that number so the
                // other disks are not queried at all.
                string where = only.HasValue ? " WHERE Index = " + only.Value : "";
                foreach (var o in Wmi.QueryCimv2("SELECT Index, PNPDeviceID, MediaType FROM Win32_DiskDrive" + where))
                    drives[Wmi.U32(Wmi.Prop(o, "Index"))] = Tuple.Create(Wmi.S(Wmi.Prop(o, "PNPDeviceID")), Wmi.S(Wmi.Prop(o, "MediaType")));
            }
            catch (Exception) { }

            var parts = new Dictionary<uint, List<ManagementObject>>();
            bool partsMissing = false;
            try
            {
                string pwhere = only.HasValue ? " WHERE DiskNumber = " + only.Value : "";
                foreach (var o in Wmi.Query("SELECT * FROM MSFT_Partition" + pwhere))
                {
                    uint n = Wmi.U32(Wmi.Prop(o, "DiskNumber"));
                    List<ManagementObject> l;
                    if (!parts.TryGetValue(n, out l)) parts[n] = l = new List<ManagementObject>();
                    l.Add(o);
                }
            }
            catch (Exception) { partsMissing = true; }

            // The disks Windows itself depends on. A failure here costs only that mark.
            Dictionary<uint, string> own;
            try { own = OwnDisks.Compute(); }
            catch (Exception) { own = new Dictionary<uint, string>(); }

            var disks = new List<Disk>();
            string q = "SELECT * FROM MSFT_Disk" + (only.HasValue ? " WHERE Number = " + only.Value : "");
            foreach (var o in Wmi.Query(q))
            {
                Disk u = null;
                try
                {
                    ushort bus = Wmi.U16(Wmi.Prop(o, "BusType"));
                    // Only USB, SD and MMC disks, and in lab mode file-backed virtual disks, are
                    // ever listed. Internal drives are never listed.
                    if (!Accepted(bus)) continue;
                    var status = Wmi.U16s(Wmi.Prop(o, "OperationalStatus"));
                    // Readers' empty slots and disks without media are left out before any further
                    // work is done on them.
                    if (Hide(status, Wmi.U64(Wmi.Prop(o, "Size")))) continue;
                    u = new Disk
                    {
                        Number = Wmi.U32(Wmi.Prop(o, "Number")),
                        Name = Tidy(Wmi.S(Wmi.Prop(o, "FriendlyName"))),
                    };
                    Fill(u, o, status);
                    Tuple<string, string> drv;
                    if (drives.TryGetValue(u.Number, out drv)) { u.PnpId = drv.Item1; u.MediaType = drv.Item2; }
                    // Without a Win32_DiskDrive row, the device id is taken from the disk's path.
                    if (u.PnpId == "") u.PnpId = PnpFromPath(u.Path);
                    try
                    {
                        uint parent;
                        // The parent's number is not used. A failure only leaves UsbId at whatever
                        // it was, so the reader-sharing check in Classify cannot see this disk.
                        u.UsbId = Native.UsbParentId(u.PnpId, out parent);
                    }
                    catch (Exception) { }

                    List<ManagementObject> my = null;
                    if (partsMissing)
                    {
                        try { my = Wmi.Query("SELECT * FROM MSFT_Partition WHERE DiskNumber = " + u.Number); }
                        catch (Exception ex) { u.Note = "Windows did not list the partitions (" + ex.Message + ")."; }
                    }
                    else parts.TryGetValue(u.Number, out my);

                    foreach (var p in my ?? new List<ManagementObject>())
                    {
                        var pp = ReadPart(p, vols);
                        if (pp != null) u.Parts.Add(pp);
                    }
                    // Partitions are ordered by offset so that the position-based indexes used by
                    // the slow reads and the facts string line up between scans.
                    u.Parts.Sort((a, b) => a.Offset.CompareTo(b.Offset));

                    if (volumeNote != null && u.Note == null) u.Note = volumeNote;
                }
                catch (Exception ex)
                {
                    // A disk that throws is still listed, with its number, a note and the
                    // Unreadable mark. BeginSlow later refuses to read a disk with that mark.
                    if (u == null) u = new Disk { Number = Wmi.U32(Wmi.Prop(o, "Number")) };
                    u.Note = Plan.Brand + " could not read this disk: " + ex.Message;
                    if (u.Protected == null) u.Protected = Unreadable;
                }
                if (u.Name == "") u.Name = "USB drive";
                string mine;
                // Marks of Windows' own disks apply only when nothing is set yet, so a more
                // specific reason already given by Fill or the error path wins.
                if (own.TryGetValue(u.Number, out mine) && u.Protected == null) u.Protected = mine;
                disks.Add(u);
            }
            disks.Sort((a, b) => a.Number.CompareTo(b.Number));
            // The order of these steps matters. QuickNative fills volume serials and the media
            // change count, which the facts below need, and MakeIdsUnique groups by Id after
            // Classify has run, so facts and fingerprints are computed last.
            QuickNative(disks, serialsOfBusy);
            Classify(disks);
            MakeIdsUnique(disks);
            foreach (var d in disks)
            {
                d.MediaFacts = MediaFactsOf(d);
                d.MediaFingerprint = Fingerprint(d.MediaFacts);
            }
            return disks;
        }

        private static string Unreadable { get { return Plan.Brand + " could not read this disk"; } }

        private static void Fill(Disk u, ManagementObject d, ushort[] status)
        {
            u.Vendor = Wmi.S(Wmi.Prop(d, "Manufacturer"));
            u.Model = Wmi.S(Wmi.Prop(d, "Model"));
            u.Serial = Wmi.S(Wmi.Prop(d, "SerialNumber"));
            u.UniqueId = Wmi.S(Wmi.Prop(d, "UniqueId"));
            u.Firmware = Wmi.S(Wmi.Prop(d, "FirmwareVersion"));
            u.Path = Wmi.S(Wmi.Prop(d, "Path"));
            u.DiskGuid = Wmi.S(Wmi.Prop(d, "Guid")).Trim('{', '}');
            u.MbrSignature = Wmi.U32(Wmi.Prop(d, "Signature"));
            u.Size = Wmi.U64(Wmi.Prop(d, "Size"));
            // WMI can report 0 for a sector size. Flooring at 512 keeps Align and the raw read
            // lengths from dividing by zero or reading nothing.
            u.LogicalSector = Math.Max(512u, Wmi.U32(Wmi.Prop(d, "LogicalSectorSize")));
            u.PhysicalSector = Math.Max(512u, Wmi.U32(Wmi.Prop(d, "PhysicalSectorSize")));
            u.Style = Wmi.U16(Wmi.Prop(d, "PartitionStyle"));
            u.BusType = Wmi.U16(Wmi.Prop(d, "BusType"));
            u.ReadOnly = Wmi.B(Wmi.Prop(d, "IsReadOnly"));
            u.Offline = Wmi.B(Wmi.Prop(d, "IsOffline"));
            u.OfflineReason = Wmi.U16(Wmi.Prop(d, "OfflineReason"));
            u.Status = StatusText(status);
            u.IsSystem = Wmi.Bn(Wmi.Prop(d, "IsSystem"));
            u.IsBoot = Wmi.Bn(Wmi.Prop(d, "IsBoot"));
            // A null IsSystem or IsBoot counts as protection too: a disk Windows says nothing
            // about is treated like one it depends on.
            if (u.IsSystem == true || u.IsBoot == true) u.Protected = "Windows runs from this drive";
            else if (u.IsSystem == null || u.IsBoot == null) u.Protected = "Windows did not say whether it uses this drive";
        }

        private static Part ReadPart(ManagementObject p, Dictionary<string, Vol> vols)
        {
            var pp = new Part();
            try
            {
                pp.Number = Wmi.U32(Wmi.Prop(p, "PartitionNumber"));
                pp.Offset = Wmi.U64(Wmi.Prop(p, "Offset"));
                pp.Size = Wmi.U64(Wmi.Prop(p, "Size"));
                pp.MbrType = Wmi.U16(Wmi.Prop(p, "MbrType"));
                pp.GptType = Wmi.S(Wmi.Prop(p, "GptType")).Trim('{', '}').ToLowerInvariant();
                pp.Active = Wmi.B(Wmi.Prop(p, "IsActive"));
                pp.Hidden = Wmi.B(Wmi.Prop(p, "IsHidden"));
                pp.NoDefaultLetter = Wmi.B(Wmi.Prop(p, "NoDefaultDriveLetter"));
                pp.Letter = Wmi.Letter(Wmi.Prop(p, "DriveLetter"));
                // An extended MBR container only holds logical partitions and has no file system
                // of its own, so it is left out. Its fields are read first only because the type
                // is among them.
                if (pp.MbrType == MbrExtended || pp.MbrType == MbrExtendedLba) return null;
                foreach (var ap in Wmi.Strings(Wmi.Prop(p, "AccessPaths")))
                {
                    Vol v;
                    if (vols.TryGetValue(ap, out v)) pp.Vol = v;
                }
            }
            catch (Exception ex) { pp.Note = "Could not read this partition: " + ex.Message; }
            return pp;
        }

        // Windows reports an unformatted or unrecognised volume as "RAW" or
        // "Unknown": both mean no file system.
        public static string NormalFs(string fs)
        {
            fs = (fs ?? "").Trim();
            if (fs.Equals("RAW", StringComparison.OrdinalIgnoreCase) ||
                fs.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) return "";
            if (fs.Equals("exfat", StringComparison.OrdinalIgnoreCase)) return "exFAT";
            return fs;
        }

        /// <summary>Windows' own short summary of a disk's operational status ("OK",
        /// "Offline", "No Media"...). Values without a known meaning are left out.</summary>
        public static string StatusText(ushort[] status)
        {
            var names = new List<string>();
            foreach (ushort s in status ?? new ushort[0])
            {
                string n;
                switch (s)
                {
                    case 2: n = "OK"; break;
                    case 3: n = "Degraded"; break;
                    case 5: n = "Predictive failure"; break;
                    case 6: n = "Error"; break;
                    case 10: n = "Stopped"; break;
                    case 13: n = "Lost communication"; break;
                    case StOnline: n = "Online"; break;
                    case StNotReady: n = "Not Ready"; break;
                    case StNoMedia: n = "No Media"; break;
                    case StOffline: n = "Offline"; break;
                    case StFailed: n = "Failed"; break;
                    default: continue;
                }
                if (!names.Contains(n)) names.Add(n);
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Hides a disk without media in it, and a disk of size zero whose status
        /// says nothing beyond OK or Online (such as a card reader's empty slot).
        /// </summary>
        public static bool Hide(ushort[] status, ulong size)
        {
            status = status ?? new ushort[0];
            if (status.Contains(StNoMedia)) return true;
            // Any status other than Online, OK or 0 counts as something to show. Example: a
            // zero-size disk reporting only Online (0xD010) is hidden, while one reporting Not
            // Ready (0xD011) is listed so the user sees the state.
            bool alive = status.Any(s => s != StOnline && s != 0x0002 && s != 0);
            return size == 0 && !alive;
        }

        public static string OfflineText(ushort reason)
        {
            switch (reason)
            {
                case 1: return "Windows keeps this disk offline by policy (common on managed work PCs). Ask IT, or bring it online in Disk Management.";
                case 4: return "Windows took this disk offline because another disk has the same disk ID (a cloned disk, or two identical cards). Remove the other disk, or let DiskSweep erase this one: that gives it a new ID.";
                case 5: return "Windows took this disk offline: not enough resources. Close programs, reinsert the stick and try again.";
                case 6: return "Windows took this disk offline after writes to it failed. The stick may be failing.";
                case 7: return "Windows took this disk offline because its data needs checking.";
                default: return "Windows keeps this disk offline.";
            }
        }

        private static string Tidy(string name)
        {
            foreach (string suffix in new[] { " USB Device", " SCSI Disk Device", " USB" })
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - suffix.Length);
            return name.Trim();
        }

        /// <summary>
        /// Derives a PnP device id from an MSFT_Disk path such as
        /// @"\\?\usbstor#disk&amp;...#{guid}": the part before the interface GUID,
        /// with '#' turned back into '\'.
        /// </summary>
        public static string PnpFromPath(string path)
        {
            if (String.IsNullOrEmpty(path)) return "";
            string s = path;
            // Both prefixes are four characters long, so one Substring removes either.
            if (s.StartsWith("\\\\?\\") || s.StartsWith("\\\\.\\")) s = s.Substring(4);
            int i = s.LastIndexOf("#{", StringComparison.Ordinal);
            if (i < 0) return "";
            s = s.Substring(0, i);
            // A path with no '#' before the GUID has no bus, device and instance parts, so it
            // yields no id.
            if (!s.Contains("#")) return "";
            return s.Replace('#', '\\').ToUpperInvariant();
        }

        /// <summary>
        /// The native reads WMI does not deliver, each disk on its own worker: the
        /// media change count and the volume serials (not for busy disks unless asked).
        /// Whatever has not answered within 2.5 seconds in total stays unknown.
        /// </summary>
        private static void QuickNative(List<Disk> list, bool serialsOfBusy)
        {
            var jobs = new List<Tuple<Disk, Timed.Handle, Dictionary<string, uint>>>();
            foreach (var d in list)
            {
                // Reading volume serials goes through the volume, so disks with an operation in
                // flight are skipped unless the caller asks for them.
                var paths = serialsOfBusy || !IsBusy(d.Number)
                    ? d.Parts.Where(p => p.Vol != null && p.Vol.Path != "" && p.FileSystem != "").Select(p => p.Vol.Path).ToList()
                    : new List<string>();
                var serials = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
                uint number = d.Number;
                var h = Timed.Start<uint?>("quick:" + d.Number + ":" + d.Path, delegate
                {
                    uint? changeCount = null;
                    try
                    {
                        using (Microsoft.Win32.SafeHandles.SafeFileHandle h2 = Native.OpenQuery(number))
                        {
                            uint v; bool hasCount = false; int code;
                            // The count is kept only when CheckVerify both succeeds and says the
                            // value is valid. Otherwise MediaChangeCount stays null.
                            if (!h2.IsInvalid && Native.CheckVerify(h2, out v, out hasCount, out code) && hasCount)
                                changeCount = v;
                        }
                    }
                    catch (Exception) { }
                    foreach (var path in paths)
                    {
                        uint? sn = Native.VolumeSerial(path);
                        // The worker can still be running after the wait below gives up, so writes
                        // to serials and the read in the wait loop share this lock.
                        if (sn != null) lock (serials) serials[path] = sn.Value;
                    }
                    return changeCount;
                });
                jobs.Add(Tuple.Create(d, h, serials));
            }
            var sw = Stopwatch.StartNew();
            foreach (var j in jobs)
            {
                uint? r;
                try
                {
                    // All workers started together, and this wait uses what is left of a 2.5
                    // second total. Example: if the first disk takes 2000 ms, each later disk gets
                    // at most 500 ms more. Serials that arrived in time are applied even when the
                    // count did not.
                    if (j.Item2.Wait(Math.Max(0, 2500 - (int)sw.ElapsedMilliseconds), out r))
                    {
                        j.Item1.MediaChangeCount = r;
                    }
                }
                catch (Exception) { }
                lock (j.Item3)
                    foreach (var p in j.Item1.Parts)
                    {
                        uint sn;
                        if (p.Vol != null && j.Item3.TryGetValue(p.Vol.Path, out sn)) p.Vol.Serial = sn;
                    }
            }
        }

        /// <summary>Marks what the disks of a list say about themselves and each other:
        /// shared readers, ambiguous identities and external drives.</summary>
        public static void Classify(List<Disk> list)
        {
            foreach (var d in list)
            {
                //Two listed disks behind the same USB device are slots of one reader.
                d.SharedUsb = d.UsbId != "" && list.Count(x => String.Equals(x.UsbId, d.UsbId, StringComparison.OrdinalIgnoreCase)) > 1;
                // Any one signal is enough to mark the identity ambiguous: an SD or MMC bus, a
                // missing serial, a shared USB parent, or a reader-like name or model.
                d.AmbiguousIdentity = d.BusType == BusSd || d.BusType == BusMmc || d.Serial == "" || d.SharedUsb
                    || ReaderName.IsMatch(d.Name + " " + d.Model);
                string mt = d.MediaType ?? "";
                // An external drive is either a USB disk of at least 1 TB (10^12 bytes) or one
                // whose media type text contains "external" or "fixed".
                d.LooksExternal = d.BusType == BusUsb && d.Size >= 1000000000000UL
                    || mt.IndexOf("external", StringComparison.OrdinalIgnoreCase) >= 0
                    || mt.IndexOf("fixed", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Disks that share the same ID cannot be told apart. A cloned drive or a
        /// card reader that reports the same serial for every slot produces this;
        /// such groups get distinct suffixes from the device id, or else from the
        /// disk number.
        /// </summary>
        public static void MakeIdsUnique(List<Disk> list)
        {
            // Suffixes are reset first, so a disk that no longer shares its Id loses the suffix it
            // got in an earlier pass.
            foreach (var d in list) d.IdSuffix = "";
            foreach (var grp in list.GroupBy(d => d.Id).Where(g => g.Count() > 1).ToList())
            {
                var same = grp.ToList();
                //The device id is what tells sibling slots apart when their vendors
                //report the same serial: use it when every disk has a distinct one.
                bool byPath = same.All(d => d.PnpId != "")
                    && same.Select(d => d.PnpId.ToUpperInvariant()).Distinct().Count() == same.Count;
                // The suffix is all-or-nothing for a group. If any member lacks a PnP id or two
                // members share one, the whole group falls back to "|#" and the disk number, which
                // only stays stable while the disk keeps its number.
                foreach (var d in same) d.IdSuffix = byPath ? "|" + d.PnpId : "|#" + d.Number;
            }
        }

        // ==================================================================
        // Media identity. A drive letter, a card-reader slot and a disk
        // number do not tell one card from another; the partition layout,
        // the disk id and the volume serials do.
        // ==================================================================

        /// <summary>
        /// A stable text form of everything that identifies a card's media:
        /// size, partition style and the disk's GUID or signature, and for every
        /// partition its extent, type and file system, plus the volume serial
        /// where one is known ("?" otherwise). Partitions are sorted by offset.
        /// </summary>
        public static string MediaFactsOf(Disk d)
        {
            // The "v1|" prefix is required by ParseFacts. Changing field names or order changes
            // every fingerprint and breaks comparisons with stored facts.
            var s = new StringBuilder("v1|size=" + d.Size + "|style=" + d.Style + "|id=");
            s.Append(d.Style == StyleGpt ? (d.DiskGuid ?? "").ToLowerInvariant()
                : d.Style == StyleMbr ? d.MbrSignature.ToString("X8") : "");
            foreach (var p in d.Parts.OrderBy(p => p.Offset))
                s.Append("|p=").Append(p.Offset).Append(':').Append(p.Size).Append(':')
                 .Append(p.GptType != "" ? p.GptType : p.MbrType.ToString("X2")).Append(':')
                 .Append(p.FileSystem).Append(':')
                 .Append(p.Vol != null && p.Vol.Serial != null ? p.Vol.Serial.Value.ToString("X8") : "?");
            return s.ToString();
        }

        /// <summary>A short stable fingerprint of a facts string: the first 16 hex
        /// digits of its SHA-256 hash (identity decisions compare the full facts).</summary>
        public static string Fingerprint(string facts)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(facts ?? ""))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }

        private static bool ParseFacts(string f, out string head, out List<string[]> parts)
        {
            head = null; parts = new List<string[]>();
            // A string without the version prefix is rejected, so callers fall back to their own
            // rules for it.
            if (string.IsNullOrEmpty(f) || !f.StartsWith("v1|")) return false;
            var tok = f.Split('|');
            // The head keeps the "v1" token, so two heads compare equal only when size, style and
            // id all match.
            head = string.Join("|", tok.Where(x => !x.StartsWith("p=")));
            // offset:size:partition-type:filesystem:volserial
            foreach (var t in tok.Where(x => x.StartsWith("p=")))
            {
                var a = t.Substring(2).Split(':');
                // A partition field with the wrong number of parts makes the whole string
                // unparseable rather than shortening the layout.
                if (a.Length != 5) return false;
                parts.Add(a);
            }
            return true;
        }

        /// <summary>
        /// Two partition layouts are the same card when every partition is at the
        /// same place with the same type, the file systems agree where both are
        /// known, and the volume serials agree where both are known. A side that
        /// could not be read ("?") is not held against the other.
        /// </summary>
        public static bool SameMedia(string a, string b)
        {
            if (a == null || b == null) return false;
            string ha, hb; List<string[]> pa, pb;
            // Unparseable strings count as the same only when they are equal and nonempty.
            if (!ParseFacts(a, out ha, out pa) || !ParseFacts(b, out hb, out pb)) return a == b && a != "";
            if (ha != hb || pa.Count != pb.Count) return false;
            for (int i = 0; i < pa.Count; i++)
            {
                // Offset, size and partition type must match exactly. Partitions are compared
                // pairwise in the order the facts list them.
                for (int k = 0; k < 3; k++) if (pa[i][k] != pb[i][k]) return false;
                // An empty file system on either side is not held against the other, since it may
                // be one that could not be read.
                if (pa[i][3] != "" && pb[i][3] != "" && pa[i][3] != pb[i][3]) return false;
                if (pa[i][4] != "?" && pb[i][4] != "?" && pa[i][4] != pb[i][4]) return false;
            }
            return true;
        }

        public static bool SameMedia(Disk a, Disk b)
        {
            return a != null && b != null && SameMedia(a.MediaFacts, b.MediaFacts);
        }

        /// <summary>
        /// Whether two facts strings describe the same card: the sizes must agree,
        /// and no known nonzero volume serial may differ at the same offset. With
        /// a disk id, the ids decide; without one, at least one serial must match.
        /// </summary>
        public static bool SameCard(string known, string now)
        {
            string Field(string head, string name)
            {
                return head.Split('|').FirstOrDefault(x => x.StartsWith(name + "="))?.Substring(name.Length + 1) ?? "";
            }

            string a, b; List<string[]> pa, pb;
            if (!ParseFacts(known, out a, out pa) || !ParseFacts(now, out b, out pb)) return false;
            if (Field(a, "size") != Field(b, "size")) return false;
            string ia = Field(a, "id"), ib = Field(b, "id");
            bool serialSeen = false;
            foreach (var x in pa) foreach (var y in pb)
            {
                // Only partitions at the same offset are compared. Unknown serials and all-zero
                // serials such as "00000000" carry no identity and are skipped.
                if (x[0] != y[0] || x[4] == "?" || y[4] == "?" || x[4].Trim('0') == "" || y[4].Trim('0') == "") continue;
                // One known nonzero serial that differs at the same offset rules out the same
                // card, even when the disk ids agree.
                if (x[4] != y[4]) return false;
                serialSeen = true;
            }
            // An id made only of zeros and dashes counts as no id. Example: a GPT id "0000...-..."
            // or an MBR signature "00000000" falls back to requiring at least one matching serial.
            return ia.Trim('0', '-') != "" ? ia == ib : serialSeen;
        }

        /// <summary>
        /// Whether a facts string identifies anything: it needs a nonzero disk id
        /// or at least one known nonzero volume serial.
        /// </summary>
        public static bool Distinctive(string facts)
        {
            string h; List<string[]> pa;
            if (!ParseFacts(facts, out h, out pa)) return false;
            string id = h.Split('|').FirstOrDefault(x => x.StartsWith("id="))?.Substring(3) ?? "";
            // Same rule as SameCard: zeros and dashes alone are not an id.
            if (id.Trim('0', '-') != "") return true;
            return pa.Any(p => p[4] != "?" && p[4].Trim('0') != "");
        }

        /// <summary>The slow reads of one disk, waited for in full.</summary>
        public static bool ReadSlow(Disk d, bool content = true, bool raw = true, int ms = 8000, bool fresh = true)
        {
            // A direct call reads fresh by default, bypassing RawCache, while BeginSlow on its own
            // defaults to using the cache.
            return EndSlow(BeginSlow(d, content, raw, ms, fresh), ms);
        }

        /// <summary>
        /// One disk's slow reads: started by BeginSlow on a worker of their own,
        /// collected by EndSlow.
        /// </summary>
        public sealed class SlowRun
        {
            internal Disk Disk;
            internal Timed.Handle Handle;
            internal SlowResult Result;
            internal bool Content;       //wanted: partition maps, contents, volume serials
            internal bool Raw;           //wanted: disk's own first bytes, raw partitions, gaps
            internal bool Skipped;

            /// <summary>False only while a worker is still running for this disk.</summary>
            public bool Ready { get { return Skipped || Handle == null || Handle.Skipped || Handle.Finished; } }
            public Disk Target { get { return Disk; } }
        }

        /// <summary>
        /// Everything the worker has found by the time it stops. Every write happens
        /// under a lock on this object.
        /// </summary>
        internal sealed class SlowResult
        {
            public string DiskSniff;
            public bool? BootCodeZero;
            //What a used card's unallocated gaps hold: null where they were not read
            //or the answer was neither zeros nor data
            public bool? GapsZero;
            public bool RawComplete;
            public bool RawTimedOut;
            public readonly Dictionary<int, Content> Content = new Dictionary<int, Content>();
            public readonly Dictionary<int, string> PartSniff = new Dictionary<int, string>();
            public readonly Dictionary<int, uint> Serials = new Dictionary<int, uint>();
            public readonly Dictionary<int, byte[]> Maps = new Dictionary<int, byte[]>();
        }

        public static SlowRun BeginSlow(Disk d, bool content, bool raw, int ms, bool fresh = false)
        {
            var r = new SlowRun { Disk = d, Content = content, Raw = raw, Result = new SlowResult() };
            // A busy disk or one that could not be read is not touched.
            if (IsBusy(d.Number) || d.Protected == Unreadable) { r.Skipped = true; return r; }
            var res = r.Result;
            // The worker works on copies of the partition fields and indexes, never on the Disk
            // itself. The indexes follow d.Parts order, which EndSlow walks the same way.
            var parts = d.Parts.Select((p, i) => (i, p.Root, p.FileSystem, (long)p.Offset, (long)p.Size, p.IsMsr)).ToList();
            uint number = d.Number;
            ushort style = d.Style;
            long dsize = (long)d.Size;
            uint sec = d.LogicalSector;
            bool anyFs = d.Parts.Any(p => p.FileSystem != "");
            var clock = Stopwatch.StartNew();

            var extents = parts.Select(p => (p.Item4, p.Item5)).ToList();
            // Gaps are sampled only on a partitioned disk with at least 16 MiB unallocated.
            bool gaps = style != StyleNone && d.Unallocated >= Disk.GapLimit;
            // Raw partitions are those without a file system that are not MSR and have a nonzero
            // size.
            var rawParts = parts.Where(p => p.Item3 == "" && !p.Item6 && p.Item5 > 0).Select(p => (p.Item1, p.Item4, p.Item5)).ToList();

            // The raw reads run on a worker of their own with their own share of the
            // time, and a complete result is cached (see RawCache).
            string rawKey = RawCache.Key(d);
            string rawWorker = "raw:" + d.Number + ":" + d.Path;
            // The raw reads get the budget less 1.5 s, kept between 1 and 5 seconds. Example: the
            // default 8000 ms gives 5000 ms, and a 2000 ms budget still gets 1000 ms.
            int rawMs = Math.Max(1000, Math.Min(5000, ms - 1500));
            r.Handle = Timed.Start<bool>("slow:" + d.Number + ":" + d.Path, delegate
            {
                if (raw)
                {
                    var fromCache = fresh ? null : RawCache.Get(rawKey);
                    if (fromCache == null)
                    {
                        var rt = Timed.Start<SlowResult>(rawWorker, delegate
                        {
                            var q = new SlowResult();
                            RawFacts(number, style, dsize, sec, anyFs, rawParts, gaps ? extents : null, q);
                            return q;
                        });
                        bool ok = false;
                        try { ok = rt.Wait(rawMs, out fromCache); }
                        catch (Exception) { fromCache = null; }
                        if (!ok || fromCache == null)
                        {
                            // A result that came back empty without a timeout clears the data but
                            // does not count as timed out.
                            lock (res) res.RawTimedOut = !ok;
                            fromCache = null;
                        }
                        else if (fromCache.RawComplete) RawCache.Put(rawKey, fromCache);
                    }
                    if (fromCache != null) lock (res)
                    {
                        res.BootCodeZero = fromCache.BootCodeZero;
                        res.DiskSniff = fromCache.DiskSniff;
                        res.GapsZero = fromCache.GapsZero;
                        foreach (var kv in fromCache.PartSniff) res.PartSniff[kv.Key] = kv.Value;
                    }
                }

                if (content) foreach (var p in parts.Where(p => p.Item2 != null && p.Item3 != ""))
                {
                    // Half a second is held back from the budget, and a partition starts only when
                    // more than 200 ms remain. The map gets at most a third of what is left, up to
                    // 1.5 s.
                    int left = ms - 500 - (int)clock.ElapsedMilliseconds;
                    if (left <= 200) break;
                    int budget = Math.Min(1500, left / 3);
                    var map = VolMap.Read(p.Item2, budget);
                    if (map != null) lock (res) res.Maps[p.Item1] = map;
                    left = ms - 500 - (int)clock.ElapsedMilliseconds;
                    if (left <= 200) break;
                    var c = ReadContent(p.Item2, Math.Min(4000, left));
                    uint? sn = Native.VolumeSerial(p.Item2);
                    lock (res)
                    {
                        res.Content[p.Item1] = c;
                        if (sn != null) res.Serials[p.Item1] = sn.Value;
                    }
                }
                return true;
            });
            return r;
        }

        public static bool EndSlow(SlowRun run, int ms)
        {
            var d = run.Disk;
            if (run.Skipped)
            {
                d.SlowSkipped = true;
                return false;
            }
            bool clean;
            try
            {
                bool done;
                // The worker's own result is not used. Clean means it finished within the wait. A
                // throw counts as clean, so whatever the worker stored is still applied.
                clean = run.Handle.Wait(ms, out done);
            }
            catch (Exception) { clean = true; }
            var res = run.Result;
            lock (res)
            {
                for (int i = 0; i < d.Parts.Count; i++)
                {
                    var pp = d.Parts[i];
                    Content c;
                    if (res.Content.TryGetValue(i, out c)) pp.Content = c;
                    else if (run.Content && pp.Root != null && pp.FileSystem != "") pp.Content = new Content { TimedOut = !clean, Incomplete = true };
                    byte[] m;
                    if (res.Maps.TryGetValue(i, out m)) pp.Map = m;
                    uint sn;
                    // A serial from this worker is used only when the quick pass did not already
                    // find one.
                    if (res.Serials.TryGetValue(i, out sn) && pp.Vol != null && pp.Vol.Serial == null) pp.Vol.Serial = sn;
                    string s;
                    if (res.PartSniff.TryGetValue(i, out s)) pp.Sniffed = s;
                }
                if (run.Raw)
                {
                    // Boot code is only meaningful on a partitioned disk, so it stays unknown when
                    // the disk has no partition style.
                    d.BootCodeZero = d.Style == StyleNone ? null : res.BootCodeZero;
                    d.Sniffed = res.DiskSniff;
                    d.GapsZero = res.GapsZero;
                }
            }
            d.SlowDone = clean;
            d.SlowTimedOut = !clean;
            if (!clean && d.Note == null) d.Note = "The stick did not answer in time: what it holds is not fully known.";
            // The raw timeout note applies only when the main worker finished cleanly and no other
            // note is set.
            if (clean && run.Raw && res.RawTimedOut && d.Note == null) d.Note = "The stick did not answer in time when its sectors were read: what it holds is not fully known.";
            return clean;
        }

        /// <summary>
        /// Reads on a handle of its own: whether a partitioned disk's boot code is
        /// all zeros, what the start, end and middle of an unformatted disk or
        /// partition hold, and whether the unused gaps hold zeros.
        /// </summary>
        private static void RawFacts(uint number, ushort style, long size, uint sec, bool anyFs, List<(int, long, long)> rawParts, List<(long, long)> extents, SlowResult res)
        {
            try
            {
                // Read access, shared for reading and writing, open existing.
                var h = Native.CreateFile(@"\\.\PhysicalDrive" + number, Native.GENERIC_READ, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, IntPtr.Zero, Native.OPEN_EXISTING, 0u, IntPtr.Zero);
                using (h)
                {
                    if (h.IsInvalid) return;
                    int code;
                    uint? dn = Native.DeviceNumber(h, out code);
                    // A handle is trusted only when the device number reported through it matches
                    // the disk number asked for. A mismatch or unknown number reads nothing.
                    if (dn != number) return;

                    bool complete = true;
                    Func<long, int, byte[]> rd = delegate(long off, int len)
                    {
                        var b = Native.ReadAt(h, off, len);
                        // Any failed read marks the result incomplete, which keeps it out of
                        // RawCache.
                        if (b == null) complete = false;
                        return b;
                    };
                    // The first 256 KiB and the last 1 MiB of a stretch; where both
                    // are zeros, spots in its middle decide.
                    Func<long, long, string> sniff = delegate(long off, long len)
                    {
                        // Both lengths are sector aligned and capped at the length of the stretch.
                        // Example: a 100 KiB stretch with 512-byte sectors reads the same 100 KiB
                        // as head and tail, while large stretches read 256 KiB at the front and 1
                        // MiB at the end.
                        int head = (int)Math.Min(262144L, Align(len, sec));
                        int tail = (int)Math.Min(Sizes.MiB, Align(len, sec));
                        byte[] first = null, last = null;
                        if (head > 0)
                        {
                            first = Native.ReadAt(h, Align(off, sec), head);
                            last = tail > 0 ? Native.ReadAt(h, Align(off + len - tail, sec), tail) : null;
                        }
                        if (first == null || last == null) complete = false;
                        string kind = Sniff.Identify(first, last, len);
                        if (kind != Sniff.Zeros) return kind;
                        var middle = Sniff.MiddleSpotsOf(off, len, sec);
                        return Sniff.Middle(kind, middle.Select(p => rd(p, 65536)).ToList(), middle.Count);
                    };

                    if (style != StyleNone)
                    {
                        var bc = rd(0, (int)sec);
                        if (bc != null)
                        {
                            bool allZero = true;
                            // Only the first 446 bytes count: on MBR the partition table and
                            // signature follow them.
                            for (int i = 0; i < 446 && i < bc.Length; i++) if (bc[i] != 0) { allZero = false; break; }
                            lock (res) res.BootCodeZero = allZero;
                        }
                    }
                    // The whole disk is sampled when it has no partition table or no partition
                    // with a file system.
                    if (style == StyleNone || !anyFs)
                    {
                        string x = sniff(0, size);
                        lock (res) res.DiskSniff = x;
                    }
                    foreach (var rp in rawParts)
                    {
                        string x = sniff(rp.Item2, rp.Item3);
                        lock (res) res.PartSniff[rp.Item1] = x;
                    }
                    if (extents != null)
                    {
                        var spots = GapSpots(size, extents, sec);
                        if (spots.Count > 0)
                        {
                            string verdict = Sniff.Middle(Sniff.Zeros, spots.Select(p => rd(p, 65536)).ToList(), spots.Count);
                            // A mixed or unclear verdict gives null, not false.
                            lock (res) res.GapsZero = verdict == Sniff.Zeros ? true : verdict == Sniff.DataNoFs ? false : null;
                        }
                    }
                    lock (res) res.RawComplete = complete;
                }
            }
            catch (Exception) { }
        }

        /// <summary>Up to eight sample points spread evenly over the unused gaps of
        /// at least 1 MiB between the first and the last MiB of the disk, each gap
        /// without its last 64 KiB, aligned to the sector size.</summary>
        public static List<long> GapSpots(long size, IEnumerable<(long, long)> parts, uint sec)
        {
            const long MiB = 1048576L;
            // Empty partitions are ignored, and overlapping ones only push the cursor forward.
            var order = parts.Where(p => p.Item2 > 0).OrderBy(p => p.Item1).ToList();
            var holes = new List<(long, long)>();
            // The first MiB is never counted as a gap, since it holds the partition tables.
            long cur = MiB;
            foreach (var p in order)
            {
                if (p.Item1 - cur >= MiB) holes.Add((cur, p.Item1));
                cur = Math.Max(cur, p.Item1 + p.Item2);
            }
            // The last MiB is excluded too, since it can hold a backup table.
            if (size - MiB - cur >= MiB) holes.Add((cur, size - MiB));
            // Each gap starts on the next sector boundary and stops 64 KiB early, so a 64 KiB
            // sample read never runs past the gap.
            var segs = holes.Select(g => (Align(g.Item1 + sec - 1, sec), g.Item2 - 65536L)).Where(g => g.Item2 > g.Item1).ToList();
            long budget = segs.Sum(g => g.Item2 - g.Item1);
            var spots = new List<long>();
            if (budget <= 0) return spots;
            for (int i = 0; i < 8; i++)
            {
                // Targets are eighths of the total gap length, mapped into the gaps in order.
                // Example: two 10 MiB gaps take four spots each.
                long target = (long)((double)budget * i / 8);
                foreach (var g in segs) if (target < g.Item2 - g.Item1)
                {
                    long s = Align(g.Item1 + target, sec);
                    // An aligned spot that was already taken ends this round, so fewer than eight
                    // spots can come back.
                    if (spots.Contains(s)) break;
                    spots.Add(s);
                    break;
                }
                else target -= g.Item2 - g.Item1;
            }
            return spots;
        }

        private static long Align(long v, uint sec)
        {
            // Rounds down. Example: 1000 with 512-byte sectors becomes 512.
            return v / sec * sec;
        }

        /// <summary>Files and folders whose presence on a volume's root marks it
        /// bootable, with the name reported for each; the first match wins.</summary>
        private static readonly Tuple<string, string>[] BootMarks = {
            Tuple.Create(@"EFI\BOOT", @"EFI\BOOT"), Tuple.Create("bootmgr", "Windows bootmgr"),
            Tuple.Create(@"boot\grub", "GRUB"), Tuple.Create("syslinux.cfg", "syslinux"),
            Tuple.Create("syslinux", "syslinux"), Tuple.Create("isolinux", "isolinux"),
            Tuple.Create("casper", "Ubuntu installer"), Tuple.Create("start4.elf", "Raspberry Pi"),
            Tuple.Create("start.elf", "Raspberry Pi"), Tuple.Create("bootcode.bin", "Raspberry Pi"),
            Tuple.Create("kernel8.img", "Raspberry Pi"), Tuple.Create("kernel_2712.img", "Raspberry Pi"),
        };

        /// <summary>Walks a volume within a time and entry budget: counts files,
        /// folders, bytes and recycled files, notes the latest change and the first
        /// boot mark on the root. The recycle bin's contents count as recycled;
        /// System Volume Information and reparse points are not walked.</summary>
        public static Content ReadContent(string root, int maxMs = 4000, long maxEntries = 200000L)
        {
            var c = new Content();
            var sw = Stopwatch.StartNew();
            var pending = new Stack<Tuple<string, bool>>();
            pending.Push(Tuple.Create(root, false));
            bool top = true;
            long entries = 0;
            while (pending.Count > 0 && !c.Incomplete)
            {
                // The checks happen before each folder, and inside the loop every 64 entries, so a
                // slow volume stops soon after the time budget runs out.
                if (sw.ElapsedMilliseconds > maxMs || entries >= maxEntries) { c.Incomplete = true; break; }
                var cur = pending.Pop();
                string dir = cur.Item1;
                bool recycled = cur.Item2;
                try
                {
                    var di = new DirectoryInfo(dir);
                    foreach (var e in di.EnumerateFileSystemInfos())
                    {
                        if (++entries >= maxEntries || entries % 64 == 0 && sw.ElapsedMilliseconds > maxMs) { c.Incomplete = true; break; }
                        var d = e as DirectoryInfo;
                        if (d != null)
                        {
                            if (top && d.Name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) continue;
                            // Everything under the recycle bin at the root counts as recycled,
                            // however deep it lies.
                            bool inRecycleBin = recycled || top && d.Name.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase);
                            if (!inRecycleBin) c.Folders++;
                            // A reparse point (a mount point, junction or symlink) leads elsewhere: it is not walked.
                            if ((d.Attributes & FileAttributes.ReparsePoint) == 0) pending.Push(Tuple.Create(d.FullName, inRecycleBin));
                        }
                        else
                        {
                            var f = e as FileInfo;
                            if (f == null) continue;
                            if (recycled) { c.Recycled++; continue; }
                            c.Files++;
                            try
                            {
                                c.Bytes += f.Length;
                                if (c.Latest == null || f.LastWriteTime > c.Latest.Value) c.Latest = f.LastWriteTime;
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception)
                {
                    // Failing to read the root marks the whole volume unreadable. Failing on a
                    // subfolder only counts it as skipped.
                    if (top) c.Unreadable = true; else c.SkippedDirs++;
                }
                top = false;
            }
            foreach (var bm in BootMarks)
            {
                // Boot marks get up to one second beyond the walk's own budget.
                if (sw.ElapsedMilliseconds > maxMs + 1000) break;
                try { if (Directory.Exists(Path.Combine(root, bm.Item1)) || File.Exists(Path.Combine(root, bm.Item1))) { c.BootFiles = bm.Item2; break; } } catch (Exception) { }
            }
            return c;
        }
    }
}
