using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Galnevan
{
    /// <summary>
    /// Names what raw sectors hold: a file system's signature, zeros, erased flash or data. It reads
    /// nothing itself; Disks.RawFacts hands it the first 256 KiB and the last 1 MiB of a stretch,
    /// and 64 KiB from spots in its middle.
    /// </summary>
    public static class Sniff
    {
        public const string Zeros = "zeros";
        public const string ZerosAtStart = "zeros at the start (end not readable)";
        public const string Erased = "0xFF (erased flash)";
        public const string DataNoFs = "data without a file system";
        public const string Unknown = "unknown data";
        public const string NotFound = "no partition table or file system found";

        private const int Spot = 65536, Head = 262144, Tail = 1048576, Spots = 8;

        /// <summary>
        /// What a stretch of len bytes holds, judged from its first and last bytes (either null when the read
        /// failed). "zeros" only when both are all zero; a partition table alone does not count as content.
        /// </summary>
        public static string Identify(byte[] first, byte[] last, long len)
        {
            if (first == null && last == null) return null;
            string fs = first == null ? null : FileSystem(first);
            if (fs != null) return fs;
            if (first != null) first = WithoutTables(first);
            if (last != null) last = WithoutBackupGpt(last, len);
            bool headZero = first != null && All(first, 0), tailZero = last != null && All(last, 0);
            if (headZero && tailZero) return Zeros;
            if ((first == null || All(first, 0xFF)) && (last == null || All(last, 0xFF))) return Erased;
            if (headZero) return last == null ? ZerosAtStart : DataNoFs;
            if (first != null) return Unknown;
            // Only the end could be read.
            return tailZero ? NotFound : Unknown;
        }

        /// <summary>Up to eight sector-aligned byte offsets between the head and the tail of a stretch, each with
        /// 64 KiB inside it. Empty when the stretch has no middle.</summary>
        public static List<long> MiddleSpotsOf(long off, long len, uint sec)
        {
            var spots = new List<long>();
            long from = off + Head, to = off + len - Tail - Spot;
            if (sec == 0) sec = 512;
            if (to < from) return spots;
            for (int i = 0; i < Spots; i++)
            {
                long p = (from + (to - from) * i / (Spots - 1)) / sec * sec;
                if (p >= off && p + Spot <= off + len && !spots.Contains(p)) spots.Add(p);
            }
            return spots;
        }

        /// <summary>
        /// The verdict of count middle reads (nulls are failed reads) on a stretch first judged kind: any data
        /// makes it "data without a file system"; blank reads keep kind, unless some could not be read.
        /// </summary>
        public static string Middle(string kind, List<byte[]> reads, int count)
        {
            if (count == 0) return kind;
            reads = reads ?? new List<byte[]>();
            if (reads.Any(r => r != null && !All(r, 0) && !All(r, 0xFF))) return DataNoFs;
            return reads.Count < count || reads.Any(r => r == null) ? NotFound : kind;
        }

        /// <summary>True when a sniff found something that may be worth keeping, false when it found nothing (or
        /// nothing was read).</summary>
        public static bool NotBlank(string sniffed)
        {
            return sniffed != null && sniffed != Zeros && sniffed != ZerosAtStart && sniffed != NotFound;
        }

        // The signatures at the start of a stretch; the names are those Part.Kind shows and Profile reads back.
        private static string FileSystem(byte[] b)
        {
            if (At(b, 0, "LUKS\u00ba\u00be")) return "LUKS encrypted";
            if (At(b, 3, "-FVE-FS-")) return "BitLocker encrypted";
            if (At(b, 3, "NTFS    ")) return "NTFS";
            if (At(b, 3, "EXFAT   ")) return "exFAT";
            if (At(b, 3, "ReFS")) return "ReFS";
            if (Boot(b) && At(b, 82, "FAT32   ")) return "FAT32";
            if (Boot(b) && (At(b, 54, "FAT12   ") || At(b, 54, "FAT16   ") || At(b, 54, "FAT     "))) return "FAT";
            if (b.Length > 1081 && b[1080] == 0x53 && b[1081] == 0xEF)
            {
                uint compat = U32(b, 1024 + 0x5C), incompat = U32(b, 1024 + 0x60);
                // extents, 64bit or flex_bg make ext4; a journal without them ext3.
                return (incompat & 0x2C0) != 0 ? "ext4" : (compat & 0x4) != 0 ? "ext3" : "ext2";
            }
            if (At(b, 1024, "H+") || At(b, 1024, "HX")) return "HFS+ (Mac)";
            if (At(b, 32, "NXSB")) return "APFS (Mac)";
            if (At(b, 0, "XFSB")) return "XFS";
            if (At(b, 65600, "_BHRfS_M")) return "Btrfs";
            if (At(b, 4086, "SWAPSPACE2") || At(b, 4086, "SWAP-SPACE")) return "Linux swap";
            if (At(b, 34817, "NSR02") || At(b, 34817, "NSR03")) return "UDF";
            if (At(b, 32769, "CD001")) return "ISO 9660 (disc image)";
            return null;
        }

        private static bool Boot(byte[] b) { return b.Length >= 512 && b[510] == 0x55 && b[511] == 0xAA; }

        /// <summary>
        /// The head without an MBR (the 0x55AA sector whose four entries carry a valid status byte) and without a
        /// GPT header at LBA 1 (512- or 4096-byte sectors) and its entry array.
        /// </summary>
        private static byte[] WithoutTables(byte[] b)
        {
            b = (byte[])b.Clone();
            if (Boot(b) && Enumerable.Range(0, 4).All(i => b[446 + 16 * i] == 0 || b[446 + 16 * i] == 0x80))
                Array.Clear(b, 0, 512);
            foreach (int sec in new[] { 512, 4096 })
                if (At(b, sec, "EFI PART") && U64(b, sec + 24) == 1)
                {
                    long entries = (long)U64(b, sec + 72) * sec, size = (long)U32(b, sec + 80) * U32(b, sec + 84);
                    Clear(b, sec, sec);
                    Clear(b, entries, size);
                }
            return b;
        }

        /// <summary>The tail without the backup GPT: the header in the disk's last sector and the entries before
        /// it. Only on a stretch that ends where that header says the disk ends.</summary>
        private static byte[] WithoutBackupGpt(byte[] b, long len)
        {
            b = (byte[])b.Clone();
            foreach (int sec in new[] { 512, 4096 })
            {
                int hdr = b.Length - sec;
                if (hdr < 0 || !At(b, hdr, "EFI PART") || ((long)U64(b, hdr + 24) + 1) * sec != len) continue;
                long entries = hdr + ((long)U64(b, hdr + 72) - (long)U64(b, hdr + 24)) * sec;
                long size = (long)U32(b, hdr + 80) * U32(b, hdr + 84);
                Clear(b, hdr, sec);
                Clear(b, entries, size);
            }
            return b;
        }

        private static void Clear(byte[] b, long from, long count)
        {
            long a = Math.Max(0, from), z = Math.Min(b.Length, from + Math.Max(0, count));
            if (z > a) Array.Clear(b, (int)a, (int)(z - a));
        }

        private static bool All(byte[] b, byte v)
        {
            foreach (byte x in b) if (x != v) return false;
            return true;
        }

        private static bool At(byte[] b, int at, string s)
        {
            var sig = Encoding.Latin1.GetBytes(s);
            if (at < 0 || at + sig.Length > b.Length) return false;
            for (int i = 0; i < sig.Length; i++) if (b[at + i] != sig[i]) return false;
            return true;
        }

        private static uint U32(byte[] b, int at) { return at + 4 <= b.Length ? BitConverter.ToUInt32(b, at) : 0; }
        private static ulong U64(byte[] b, int at) { return at + 8 <= b.Length ? BitConverter.ToUInt64(b, at) : 0; }
    }
}
