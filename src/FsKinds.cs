using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Galnevan
{
    /// <summary>
    /// One file system the program offers: its partition types, who makes it, whether Windows
    /// mounts it, its label rules and its size limit.
    /// </summary>
    public sealed class FsKind
    {
        public string Id;
        /// <summary>MBR partition type byte.</summary>
        public byte Mbr;
        /// <summary>GPT partition type, lower case without braces.</summary>
        public string Gpt = FsKinds.BasicData;
        public FsMaker Maker;
        /// <summary>False: Windows gives it no drive letter.</summary>
        public bool WindowsMounts;
        /// <summary>What Windows reports as the volume's file system; "" when it can't read it.</summary>
        public string WindowsName = "";
        /// <summary>False: the label is stored in capitals.</summary>
        public bool LabelAnyCase = true;
        public int LabelMax;
        /// <summary>One line about it, under the chips.</summary>
        public string Long;
        /// <summary>The largest partition; 0 means no cap.</summary>
        public long Max;

        /// <summary>
        /// The name as a valid label for this file system. No double quote ever comes through,
        /// since Plan puts the label in quotes in a command.
        /// </summary>
        public string Label(string name)
        {
            string s = (name ?? "").Replace("\"", "");
            switch (Id)
            {
                case "FAT32": case "FAT": case "FAT12": return FatFs.Label11(s).TrimEnd();
                // ext counts the label in UTF-8 bytes.
                case "ext2": case "ext3": case "ext4": return FsGlue.Utf8Max(Plain(s, ""), LabelMax);
                case "exFAT": return Cut(Plain(s, "*/:<>?\\|"), LabelMax);
                case "HFS+": return HfsPlus.Label(s);
                default: return Cut(Plain(s, ""), LabelMax);
            }
        }

        /// <summary>Drops control characters and the ones listed.</summary>
        static string Plain(string s, string drop)
        {
            var b = new StringBuilder();
            foreach (char c in s) if (!char.IsControl(c) && drop.IndexOf(c) < 0) b.Append(c);
            return b.ToString();
        }

        /// <summary>Cuts to max characters, never between the halves of a surrogate pair.</summary>
        static string Cut(string s, int max)
        {
            if (s.Length <= max) return s;
            return s.Substring(0, char.IsHighSurrogate(s[max - 1]) ? max - 1 : max);
        }
    }

    /// <summary>The descriptor table of the file systems, in the order of the chips.</summary>
    public static class FsKinds
    {
        public const string BasicData = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";
        const string Linux = "0fc63daf-8483-4772-8e79-3d69d8477de4";

        /// <summary>The size check of the file systems this program writes itself
        /// (FsGlue.Check, set by FsGlue.Register); null leaves it out.</summary>
        public static Func<string, long, int, long, string> OwnCheck;

        public static readonly IReadOnlyList<FsKind> All = new[]
        {
            new FsKind { Id = "FAT32", Mbr = 0x0C, Maker = FsMaker.Windows, WindowsMounts = true, WindowsName = "FAT32",
                LabelAnyCase = false, LabelMax = 11,
                Long = "Works with almost everything: PCs, Macs, cameras, TVs, car radios. Files can be at most 4 GB." },
            new FsKind { Id = "exFAT", Mbr = 0x07, Maker = FsMaker.Windows, WindowsMounts = true, WindowsName = "exFAT",
                LabelMax = 11, Long = "For large cards and sticks and files over 4 GB. Windows, Macs and newer devices." },
            new FsKind { Id = "NTFS", Mbr = 0x07, Maker = FsMaker.Windows, WindowsMounts = true, WindowsName = "NTFS",
                LabelMax = 32, Long = "Windows' own file system. Macs only read it, and many devices cannot." },
            new FsKind { Id = "ReFS", Mbr = 0x07, Maker = FsMaker.Windows, WindowsMounts = true, WindowsName = "ReFS",
                LabelMax = 32, Long = "Windows' resilient file system. Only some Windows editions create it, and little else reads it." },
            new FsKind { Id = "UDF", Mbr = 0x07, Maker = FsMaker.FormatCom, WindowsMounts = true, WindowsName = "UDF",
                LabelMax = 32, Long = "UDF 2.01, as on optical discs. Windows, Macs and Linux read it." },
            new FsKind { Id = "FAT", Mbr = 0x06, Maker = FsMaker.Own, WindowsMounts = true, WindowsName = "FAT",
                LabelAnyCase = false, LabelMax = 11,
                Long = "FAT16, for old equipment that cannot read FAT32. At most 2 GB." },
            // The largest whole-MiB size FatFs takes as FAT12 at every sector size.
            new FsKind { Id = "FAT12", Mbr = 0x01, Maker = FsMaker.Own, WindowsMounts = true, WindowsName = "FAT",
                LabelAnyCase = false, LabelMax = 11, Max = 127 * Sizes.MiB,
                Long = "For very small media and the oldest devices." },
            new FsKind { Id = "ext2", Mbr = 0x83, Gpt = Linux, Maker = FsMaker.Own, LabelMax = 16,
                Max = ExtFs.MaxBytes(ExtKind.Ext2), Long = "Linux without a journal, so fewer writes to the flash. Windows cannot read it." },
            new FsKind { Id = "ext3", Mbr = 0x83, Gpt = Linux, Maker = FsMaker.Own, LabelMax = 16,
                Max = ExtFs.MaxBytes(ExtKind.Ext3), Long = "Linux with a journal. Windows cannot read it." },
            new FsKind { Id = "ext4", Mbr = 0x83, Gpt = Linux, Maker = FsMaker.Own, LabelMax = 16,
                Max = ExtFs.MaxBytes(ExtKind.Ext4), Long = "Linux's usual file system, for Raspberry Pi and Android too. Windows cannot read it." },
            new FsKind { Id = "HFS+", Mbr = 0xAF, Gpt = "48465300-0000-11aa-aa11-00306543ecac", Maker = FsMaker.Own,
                LabelMax = 255, Long = "Mac OS Extended (journaled). Every Mac reads it; Windows cannot." },
            new FsKind { Id = "Raw", Mbr = 0x07, Maker = FsMaker.None, LabelMax = 32,
                Long = "No file system: the space is kept, and left empty." },
        };

        /// <summary>Other names Windows, the sniffer and older profiles give them.</summary>
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "FAT16", "FAT" }, { "HFS+ (Mac)", "HFS+" }, { "hfsplus", "HFS+" }, { "HFS Plus", "HFS+" },
        };

        /// <summary>The kind of that id; an unknown id gets Raw, so this is never null.</summary>
        public static FsKind Get(string id)
        {
            return All.FirstOrDefault(k => k.Id == id) ?? All.First(k => k.Id == "Raw");
        }

        /// <summary>The id for a name in any case, or an alias; null when unknown.</summary>
        public static string Normal(string s)
        {
            s = (s ?? "").Trim();
            FsKind k = All.FirstOrDefault(x => x.Id.Equals(s, StringComparison.OrdinalIgnoreCase));
            if (k != null) return k.Id;
            return Aliases.TryGetValue(s, out string id) ? id : null;
        }

        /// <summary>
        /// Why a partition of this aligned size, sector size and cluster can't have this file
        /// system, or null when it can.
        /// </summary>
        public static string Problem(string id, long bytes, int sector, long cluster)
        {
            FsKind k = All.FirstOrDefault(x => x.Id == id);
            if (k == null) return "Unknown file system '" + id + "'.";
            if (k.Maker == FsMaker.None) return null;
            if (bytes <= 0) return "The partition is too small for " + id + ".";
            if (k.Max > 0 && bytes > k.Max) return id + " holds at most " + Sizes.Short(k.Max) + ".";
            if (k.Maker == FsMaker.Windows && cluster > 0)
            {
                long most = id == "FAT32" ? 65536 : id == "exFAT" ? 32 * Sizes.MiB : id == "NTFS" ? 2 * Sizes.MiB : 65536;
                if ((cluster & (cluster - 1)) != 0 || cluster < sector || cluster > most)
                    return id + " needs a cluster size that is a power of two, at least one sector and at most " + Sizes.Cluster(most) + ".";
            }
            return OwnCheck?.Invoke(id, bytes, sector, cluster);
        }
    }
}
