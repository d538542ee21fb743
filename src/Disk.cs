using System.Collections.Generic;
using System.Linq;

namespace Galnevan
{
    // One drive on the machine.
    public class Disk
    {
        public uint Number;
        public ushort OfflineReason;
        public string Name = "";
        public string Vendor = "";
        public string Model = "";
        public string Serial = "";
        public string UniqueId = "";
        public string Firmware = "";
        public string PnpId = "";
        public string UsbId = "";
        public string DiskGuid = "";
        public const ulong GapLimit = 16 * 1024 * 1024;

        /// <summary>
        /// Falls back to UniqueId when there is no serial. Size is appended so that two drives with
        /// the same ID but different capacities still differ.
        /// </summary>
        public string Key { get { return (Serial != "" ? Serial : UniqueId) + "|" + Vid + Pid + "|" + Size; } }
        // The fuller identity: unique ID, serial and size, followed by IdSuffix.
        public string Id { get { return UniqueId + "|" + Serial + "|" + Size + IdSuffix; } }
        public string Vid { get { return Native.VidPid(UsbId).Item1; } }
        public string Pid { get { return Native.VidPid(UsbId).Item2; } }
        public string Path = "";
        public string MediaType = "";
        public string Status = "";
        public ulong Size;
        public uint LogicalSector = 512;
        public uint PhysicalSector = 512;
        public ushort Style;
        public string StyleName
        {
            get
            {
                switch (Style)
                {
                    case 1: return "MBR";
                    case 2: return "GPT";
                    default: return "None";
                }
            }
        }
        public ushort BusType;
        public List<Part> Parts = new List<Part>();
        // Partitions that can hold data: all but the Microsoft Reserved partition, which never
        // carries a file system.
        public IEnumerable<Part> Data
        {
            // Only Microsoft Reserved partitions are dropped here, so ESPs and recovery partitions
            // are still checked for content.
            get { return Parts.Where(p => !p.IsMsr); }
        }
        public bool ReadOnly;
        public bool Offline;
        public string OfflineText { get { return Offline ? Disks.OfflineText(OfflineReason) : null; } }
        public bool? IsSystem;
        public bool? IsBoot;
        public bool? BootCodeZero;
        public uint MbrSignature;
        public string Protected;
        public char Letter
        {
            // Gives the first partition's letter that is not zero, or the char zero when no
            // partition has a letter.
            get { return Parts.Select(p => p.Letter).FirstOrDefault(b => b != '\0'); }
        }
        public bool LooksExternal;
        public bool AmbiguousIdentity;
        public bool SharedUsb;
        public uint? MediaChangeCount;
        public string Sniffed;            // what a disk with no readable partition map holds
        public bool? GapsZero;
        public string Note;
        public bool SlowDone;
        public bool SlowTimedOut;
        public bool SlowSkipped;
        public string MediaFacts = "";
        public string MediaFingerprint = "";
        internal string IdSuffix = "";
        public bool IsVirtual
        {
            // Bus type 0x0F is the virtual bus; Interface shows these drives as lab disks.
            get { return BusType == 0x0F; }
        }
        public string Interface
        {
            get
            {
                switch (BusType)
                {
                    case 0x07: return "USB";
                    case 0x0C: return "SD";
                    case 0x0D: return "MMC";
                    case 0x0F: return "Virtual disk (lab)";
                    default: return "Bus " + BusType;
                }
            }
        }
        public long Files { get { return Parts.Sum(p => p.Content == null ? 0L : p.Content.Files); } }
        public long Folders { get { return Parts.Sum(p => p.Content == null ? 0L : p.Content.Folders); } }
        public long Bytes { get { return Parts.Sum(p => p.Content == null ? 0L : p.Content.Bytes); } }
        /// <summary>
        /// A partition with no Content is not counted as incomplete; only a scan that started and
        /// did not finish sets this.
        /// </summary>
        public bool Incomplete { get { return Parts.Any(p => p.Content != null && !p.Content.Complete); } }
        // A disk that reads as zeros and whose partitions hold nothing we know of.
        public bool LooksBlank { get { return Sniffed == Sniff.Zeros && Parts.All(p => p.FileSystem == "" && p.Sniffed == Sniff.Zeros); } }
        // True when no note was raised and every data partition was read and holds nothing,
        // with no unchecked space left outside the partitions.
        public bool KnownEmpty
        {
            get
            {
                // Any note at all blocks the empty verdict. A disk with no partitions counts only
                // when it looks blank.
                return Note == null && (Parts.Count > 0
                    ? Data.All(p => p.FileSystem != "" ? p.Content != null && p.Content.Empty
                                                        : p.Sniffed == Sniff.Zeros)
                      && (Unallocated < GapLimit || (GapsZero ?? false))
                    : LooksBlank);
            }
        }
        // Space outside every partition, less the room a partition table takes.
        public ulong Unallocated
        {
            get
            {
                // Summing in decimal means many large partition sizes cannot overflow a ulong
                // during the addition.
                ulong used = (ulong)Parts.Sum(p => (decimal)p.Size);
                // Partitioned disks are allowed 2 MiB for the partition table and its alignment.
                // For example, a 32 MiB GPT disk with 29 MiB in partitions shows 1 MiB
                // unallocated.
                ulong reserved = Style == 0 ? 0UL : 2UL * 1024 * 1024;
                // Returns zero rather than underflowing when the partitions plus the reserve fill
                // or exceed the disk.
                if (Size <= used + reserved) return 0;
                return Size - used - reserved;
            }
        }
        // What could make a computer boot from the disk: an EFI system partition, boot
        // files left on one, or a partition marked active the way an old MBR disk does.
        public string Bootable
        {
            get
            {
                // An ESP is reported first, even when it is empty, because firmware can still boot
                // from it.
                if (Parts.Any(p => p.IsEsp)) return "EFI system partition";
                // Takes the boot files found by the first partition whose content scan reported
                // any.
                string boot = Parts.Select(p => p.Content == null ? null : p.Content.BootFiles).FirstOrDefault(x => x != null);
                if (boot != null) return "boot files (" + boot + ")";
                if (Parts.Any(p => p.Active)) return "active partition";
                return null;
            }
        }
    }
}
