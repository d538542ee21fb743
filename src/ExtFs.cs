/*
 * Builds a blank ext2, ext3 or ext4 file system on an IBlockTarget. Geo.Compute checks the options
 * and size and derives the geometry, or throws FsError with a message for the user. Builder.Layout
 * then places every group's tables, the root and lost+found blocks and the journal in a BlockMap.
 * Prepare turns that layout into a list of zeroed ranges and block writes, sorted and checked for
 * overlap, and Emit sends them through a Writer with the primary superblock written last. Check
 * and Plan run only the first stages, so a caller can validate a size or preview the result
 * without writing anything; Make runs all three steps in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Galnevan
{
    public static class ExtFs
    {
        /// <summary>
        /// One mebibyte in bytes; the size unit used for the limits, the journal, the wipes and the
        /// Writer's buffers.
        /// </summary>
        public const long MiB = 1L << 20;

        /// <summary>
        /// The same for every kind: 4096 * 2048 bytes, that is 8 MiB.
        /// </summary>
        public static long MinBytes(ExtKind kind)
        {
            return 4096L * 2048L;
        }

        /// <summary>
        /// The same for every kind: 16 TiB minus one 4 KiB block. Compute allows up to 4095 bytes
        /// more, because it rounds the size down to whole 4 KiB anyway.
        /// </summary>
        public static long MaxBytes(ExtKind kind)
        {
            return 16L * 1024 * 1024 * MiB - 4096;
        }

        /// <summary>
        /// Partitions under 512 MiB get 1024-byte blocks and larger ones 4096-byte blocks, but
        /// never less than the sector size. For example, 100 MiB on a disk with 4096-byte sectors
        /// gets 4096.
        /// </summary>
        public static int DefaultBlockSize(long bytes, int sectorSize = 512)
        {
            return Math.Max(bytes < 512L * MiB ? 1024 : 4096, sectorSize);
        }

        /// <summary>
        /// Returns null when the geometry can be worked out, else the FsError message. Only
        /// Geo.Compute runs here, so a failure that shows up later in Layout is not reported by
        /// this method; a null options object is treated as the defaults.
        /// </summary>
        public static string Check(long bytes, ExtOptions o, int sectorSize = 512)
        {
            try
            {
                Geo.Compute(bytes, sectorSize, o ?? new ExtOptions());
                return null;
            }
            catch (FsError e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// The three Builder steps must run in this order: Layout fills the block map, Prepare
        /// builds the write plan from it, and Emit writes that plan. The plan is sized from the
        /// target's own length and sector size. Emit's result carries the byte counts actually
        /// written, so Prepare's return value is not used here.
        /// </summary>
        public static ExtResult Make(IBlockTarget t, ExtOptions o)
        {
            if (t == null) throw new ArgumentNullException("t");
            o = o ?? new ExtOptions();
            var g = Geo.Compute(t.Length, t.SectorSize, o);
            var b = new Builder(g, o);
            b.Layout();
            b.Prepare(t.Length, t.SectorSize);
            return b.Emit(t);
        }

        /// <summary>
        /// Runs everything except Emit, so nothing touches a disk. The returned counts are those
        /// the plan promises, as Prepare totals them.
        /// </summary>
        public static ExtResult Plan(long bytes, ExtOptions o, int sectorSize = 512)
        {
            o = o ?? new ExtOptions();
            var g = Geo.Compute(bytes, sectorSize, o);
            var b = new Builder(g, o);
            b.Layout();
            return b.Prepare(bytes, sectorSize);
        }

        /// <summary>
        /// Formats a byte count with two decimals, truncated rather than rounded, and drops
        /// trailing zeros. For example, 1572864 bytes gives i = 1, scale = 1048576 and hundredths =
        /// 150, so the result is "1.5 MiB". Values under 1 KiB come out as a fraction of a KiB.
        /// </summary>
        static string Sizes(long b)
        {
            var units = new[] { "KiB", "MiB", "GiB", "TiB" };
            var i = b >= 1024 * 1024 * MiB ? 3 :
                b >= 1024 * MiB ? 2 : b >= MiB ? 1 : 0;
            var scale = 1024L << (10 * i);
            var hundredths = (long)((decimal)b * 100 / scale);
            var s = (hundredths / 100).ToString(CultureInfo.InvariantCulture);
            if (hundredths % 100 != 0)
                s += "." + (hundredths % 100).ToString("00", CultureInfo.InvariantCulture)
                    .TrimEnd('0');
            return s + " " + units[i];
        }

        /// <summary>
        /// Holds the geometry and feature flags that Compute derives. Every later stage reads it
        /// and none changes it. Blocks counts whole blocks from block 0, and group g covers Bpg
        /// blocks starting at Fdb + g * Bpg; the last group may be shorter.
        /// </summary>
        internal sealed class Geo
        {
            public ExtKind Kind;
            public int Bs;
            public int LogBs;
            public int Fdb;
            public int Bpg;
            public int Ipg;
            public int Ibpg;
            public int DescSize;
            public int DescPerBlock;
            public int LogFlex;
            /// <summary>
            /// Each inode takes 256 bytes in the inode table. The field offsets in NewInode and
            /// InodeCsum rely on this.
            /// </summary>
            public const int InodeSize = 256;
            /// <summary>
            /// Inodes 1 to 11 are reserved and counted as used in group 0; 11 is also the inode of
            /// lost+found.
            /// </summary>
            public const int FirstIno = 11;

            public long Blocks;
            public long Groups;
            public long DescBlocks;
            public long Inodes;
            public long Reserved;
            public long JournalBlocks;
            public bool Csum;
            public bool Flex;
            public bool Extents;
            public bool Journal;
            public bool Is64;
            public uint Compat, Incompat, RoCompat;
            public byte[] Label;

            /// <summary>
            /// For example, with 1024-byte blocks Fdb is 1 and Bpg is 8192, so group 2 starts at
            /// block 16385.
            /// </summary>
            public long GroupFirst(long g) { return Fdb + g * Bpg; }

            /// <summary>
            /// Every group but the last has Bpg blocks. The last group gets whatever remains after
            /// the full groups, which Compute keeps either at zero or large enough to hold its
            /// metadata.
            /// </summary>
            public long GroupBlocks(long g)
            {
                return g != Groups - 1 ? Bpg : Blocks - Fdb - (Groups - 1) * Bpg;
            }

            public long GroupLast(long g) { return GroupFirst(g) + GroupBlocks(g) - 1; }
            /// <summary>
            /// Assumes b &gt;= Fdb; it inverts GroupFirst with integer division.
            /// </summary>
            public long GroupOf(long b) { return (b - Fdb) / Bpg; }

            /// <summary>
            /// Groups 0 and 1 and the odd powers of 3, 5 and 7 carry a superblock copy. For
            /// example, 25 does and 15 does not.
            /// </summary>
            public bool HasSuper(long g)
            {
                if (g <= 1) return true;
                if ((g & 1) == 0) return false;
                return IsPow(g, 3) || IsPow(g, 5) || IsPow(g, 7);
            }

            /// <summary>
            /// Multiplies n up until it reaches or passes g. For example, g = 25 and n = 5 step
            /// through 5 and 25, which gives true; g = 15 and n = 3 step through 3, 9 and 27, which
            /// gives false.
            /// </summary>
            static bool IsPow(long g, long n)
            {
                long p = n;
                while (p < g) p *= n;
                return p == g;
            }

            public long BaseMeta(long g)
            {
                // Blocks fixed at the start of a group: one superblock plus the whole descriptor
                // table in groups that have a copy, and none otherwise. BlockMap starts every
                // group with this many blocks used.
                return HasSuper(g) ? 1 + DescBlocks : 0;
            }

            // Works out the file system geometry the way mke2fs does, or throws FsError
            // with the reason it cannot be made.
            public static Geo Compute(long bytes, int sector, ExtOptions o)
            {
                // Checks are ordered from the plain option errors to the size-dependent ones, so
                // the user sees the simplest reason first.
                var g = new Geo();
                g.Kind = o.Kind;
                if (o.Kind != ExtKind.Ext2 && o.Kind != ExtKind.Ext3 && o.Kind != ExtKind.Ext4)
                    throw new FsError("Unknown file system kind.");
                if (sector != 512 && sector != 4096)
                    throw new FsError("Sector size " + sector + " is not supported (only 512 and 4096 bytes).");

                var label = o.Label ?? "";
                // The limit is counted in UTF-8 bytes, so a label of 16 characters with an
                // accented letter is already too long. Control characters are rejected character
                // by character below.
                g.Label = Encoding.UTF8.GetBytes(label);
                if (g.Label.Length > 16)
                    throw new FsError("The label \"" + label + "\" is too long: ext labels can hold at most 16 bytes ("
                        + g.Label.Length + " used).");
                foreach (var c in label)
                    if (c < ' ' || c == 0x7f) throw new FsError("The label contains a control character. Use letters, digits and punctuation only.");

                // The NaN test is needed because every comparison with NaN is false, so NaN would
                // pass the range tests on its own.
                if (o.ReservedPercent < 0 || o.ReservedPercent > 50 || double.IsNaN(o.ReservedPercent))
                    throw new FsError("Reserved blocks must be between 0 and 50 percent.");

                var kindName = o.Kind.ToString().ToLowerInvariant();
                if (bytes < MinBytes(o.Kind))
                    throw new FsError("The partition is too small for " + kindName + ": it has " + Sizes(bytes)
                        + " and needs at least " + Sizes(MinBytes(o.Kind)) + ".");
                // Up to 4095 bytes past MaxBytes are allowed, because the size is rounded down to
                // whole 4 KiB below and so lands at or under the limit.
                if (bytes > MaxBytes(o.Kind) + 4095)
                    throw new FsError("The partition is too large for " + kindName + " here: it has " + Sizes(bytes)
                        + " and the limit is 16 TiB minus 4 KiB.");

                var bs = o.BlockSize;
                // A BlockSize of 0 means "choose one". Any explicit value must be 1024, 2048 or
                // 4096 and at least the sector size, so a 1024-byte block on a 4096-byte-sector
                // disk is refused.
                if (bs == 0) bs = DefaultBlockSize(bytes, sector);
                if (bs != 1024 && bs != 2048 && bs != 4096)
                    throw new FsError("Block size " + bs + " is not supported (use 1024, 2048 or 4096).");
                if (bs < sector) throw new FsError("Block size " + bs + " is smaller than the disk's sector size ("
                    + sector + " bytes). Use a block size of at least " + sector + ".");

                g.Bs = bs;
                // LogBs is log2(bs / 1024), the form in which the superblock stores the block
                // size.
                g.LogBs = bs == 1024 ? 0 : bs == 2048 ? 1 : 2;
                // With 1024-byte blocks, block 0 holds the boot area and the superblock sits in
                // block 1, so groups start at block 1. With larger blocks, the superblock fits
                // inside block 0.
                g.Fdb = bs == 1024 ? 1 : 0;
                g.Journal = o.Kind != ExtKind.Ext2;
                // Only ext4 gets checksums, extents and flex groups, and only ext4 can be 64-bit.
                g.Csum = g.Extents = g.Flex = o.Kind == ExtKind.Ext4;
                g.Is64 = o.Kind == ExtKind.Ext4 && o.Use64Bit;
                // A LogFlex of 4 packs the tables of 16 groups together; 0 turns the packing off.
                g.LogFlex = g.Flex ? 4 : 0;
                g.DescSize = g.Is64 ? 64 : 32;
                // For example, 4096-byte blocks hold 128 descriptors of 32 bytes, or 64 of 64
                // bytes.
                g.DescPerBlock = bs / g.DescSize;

                // Round the size down to whole 4 KiB and refuse more blocks than a 32-bit
                // block number can reach.
                var blocks = bytes / 4096 * (4096 / bs);
                // The block count comes from whole 4 KiB units, so it is always a multiple of 4096
                // / bs. For example, 10000 bytes with 1024-byte blocks gives 2 * 4 = 8 blocks.
                if (blocks > uint.MaxValue)
                    throw new FsError("The partition is too large for " + kindName + " with " + bs
                        + "-byte blocks (at most " + Sizes(uint.MaxValue * bs) + ").");
                var fsSize = blocks * bs;

                // The inode ratio, and so the number of inodes.
                var ratio = o.InodeRatio;
                // With no ratio given, the default ratio follows the size: 8192 under 3 MiB, 4096
                // under 512 MiB, 16384 under 4 TiB and 32768 above, never below the block size.
                // For example, a 100 MiB file system gets one inode per 4096 bytes.
                if (ratio == 0)
                {
                    if (fsSize < 3 * MiB) ratio = 8192;
                    else if (fsSize < 512 * MiB) ratio = 4096;
                    else if (fsSize < 4L * 1024 * 1024 * MiB) ratio = 16384;
                    else ratio = 32768;
                    if (ratio < bs) ratio = bs;
                }
                if (ratio < bs || ratio > 64 * MiB)
                    throw new FsError("Bytes per inode must be between the block size (" + bs + ") and 64 MiB.");

                // The inode count is capped at 32 bits. It is refused when the inode tables alone
                // would fill the whole partition.
                var numInodes = blocks * bs / ratio;
                if (numInodes > 0xffffffffL) numInodes = 0xffffffff;
                if (numInodes * InodeSize >= blocks * bs)
                    throw new FsError("Too many inodes for this size. Use a higher bytes-per-inode value.");

                // Group sizes (as ext2fs_initialize() picks them); a last group too small for
                // its meta-data plus 50 blocks is dropped.
                var oldBlocks = blocks;
                // A group is as large as one bitmap block can describe, 8 blocks per byte. For
                // example, 1024-byte blocks give 8192 blocks per group. The loop may shrink this
                // in steps of 8.
                var blocksPerGroup = bs * 8;
                var inPerBlock = bs / InodeSize;
                // Keeps the inodes per group below 65536 minus one table block's worth.
                var maxTable = 65536 - inPerBlock;
                long groups, descBlocks;
                int ipgTry, ibpgTry;
                // Each pass works out the groups, descriptors and inodes for the current blocks
                // and blocksPerGroup. It repeats when too many inodes per group force smaller
                // groups, or when a short last group is dropped.
                for (; ; )
                {
                    // A partial last group counts as a group. For example, 8192 blocks with Fdb =
                    // 1 and 8192 per group give (8191 + 8191) / 8192 = 1 group.
                    groups = (blocks - g.Fdb + blocksPerGroup - 1) / blocksPerGroup;
                    if (groups == 0) throw new FsError("The partition is too small for " + kindName + ".");
                    descBlocks = (groups + g.DescPerBlock - 1) / g.DescPerBlock;

                    // At least 12 inodes, so the reserved inodes 1 to 11 and one more always
                    // exist.
                    var raw = Math.Max(numInodes, 12);
                    var ipg = (raw + groups - 1) / groups;
                    // More inodes per group than one bitmap block can track: the group shrinks by
                    // 8 blocks and the block count is restored. Both matter because an earlier
                    // pass may have dropped a partial group, and more groups spread the inodes
                    // thinner.
                    if (ipg > bs * 8)
                    {
                        if (blocksPerGroup >= 256) { blocksPerGroup -= 8; blocks = oldBlocks; continue; }
                        throw new FsError("Too many inodes for this size. Use a higher bytes-per-inode value.");
                    }
                    // Rounds the inodes per group up to whole inode-table blocks and then down to
                    // a multiple of 8. For example, 1024-byte blocks and 1000 inodes give 250
                    // table blocks and exactly 1000 inodes. With 4096-byte blocks and 8192 inodes,
                    // the table has 512 blocks.
                    ipgTry = (int)Math.Min(ipg, maxTable);
                    ibpgTry = (ipgTry * InodeSize + bs - 1) / bs;
                    ipgTry = ibpgTry * bs / InodeSize;
                    // Group 0 holds the reserved inodes 1 to 11, so a group has at least 16.
                    if (ipgTry < 16) ipgTry = 16;
                    ipgTry &= ~7;
                    ibpgTry = (ipgTry * InodeSize + bs - 1) / bs;
                    // Keeps the total inode count within 32 bits by lowering the inodes per group
                    // to a multiple of the inodes in a table block (at least 8).
                    if (ipgTry * groups > 0xffffffffL)
                    {
                        ipgTry = (int)((0xffffffffL / groups) & ~(Math.Max(inPerBlock, 8) - 1));
                        ibpgTry = ipgTry * InodeSize / bs;
                    }
                    // A descriptor table larger than three quarters of a group would leave too
                    // little room.
                    if (descBlocks > blocksPerGroup * 3 / 4)
                        throw new FsError("The partition is too large for " + kindName + " with " + bs
                            + "-byte blocks. Use 4096-byte blocks.");
                    // A group must hold its superblock copy, its descriptors, both bitmaps and its
                    // inode table.
                    if (3 + ibpgTry + descBlocks > blocksPerGroup)
                        throw new FsError("Too many inodes for this size. Use a higher bytes-per-inode value.");

                    g.Bpg = blocksPerGroup;
                    g.Groups = groups;
                    g.DescBlocks = descBlocks;
                    // What the last group needs: two bitmaps and its inode table, plus a
                    // superblock copy and descriptors when it carries them. The block count is
                    // trimmed to whole groups whenever a partial last group falls short of this
                    // plus 50. For example, with 4096-byte blocks, a 64-block inode table and
                    // 32768 + 100 blocks, group 1 needs 68, so 100 is under 118 and those 100
                    // blocks are dropped. The next pass then ends with one group and no remainder.
                    var needed = 2 + ibpgTry + (g.HasSuper(groups - 1) ? 1 + descBlocks : 0);
                    var rem = (blocks - g.Fdb) % blocksPerGroup;
                    // With a single group there is nothing to drop back to, so a too-small
                    // partition is an error.
                    if (groups == 1 && rem != 0 && rem < needed)
                        throw new FsError("The partition is too small for " + kindName + ".");
                    if (rem == 0 || rem >= needed + 50) break;
                    blocks -= rem;
                }

                g.Blocks = blocks;
                g.Bpg = blocksPerGroup;
                g.Groups = groups;
                g.DescBlocks = descBlocks;
                g.Ipg = ipgTry;
                g.Ibpg = ibpgTry;
                g.Inodes = ipgTry * groups;
                // Truncated toward zero. For example, 5 percent of 2621440 blocks is 131072.
                g.Reserved = (long)(o.ReservedPercent * blocks / 100);
                if (g.Reserved >= blocks)
                    throw new FsError("Too many reserved blocks.");

                // The file system features.
                g.Compat = 0x0008 | 0x0020;                    // ext_attr, dir_index
                g.Incompat = 0x0002;                           // filetype
                g.RoCompat = 0x0001 | 0x0002;                  // sparse_super, large_file
                if (g.Journal) g.Compat |= 0x0004;             // has_journal
                if (o.Kind == ExtKind.Ext4)
                {
                    g.Incompat |= 0x0040 | 0x0200;             // extent, flex_bg
                    if (g.Is64) g.Incompat |= 0x0080;          // 64bit
                    g.RoCompat |= 0x0008 | 0x0020 | 0x0040 | 0x0400;   // huge_file, dir_nlink, extra_isize, metadata_csum
                }

                // The journal.
                if (g.Journal)
                {
                    long j;
                    // With no journal size given, the size comes from a table by block count and
                    // is capped at 256 MiB. For example, 262144 blocks of 4096 bytes get 8192
                    // blocks, that is 32 MiB.
                    if (o.JournalMiB == 0)
                    {
                        j = MkfsJournalBlocks(blocks);
                        if (j < 0) throw new FsError("The partition is too small for a journal ("
                            + kindName + "). Use ext2 or a larger partition.");
                        // A default journal has at most 256 MiB.
                        j = Math.Min(j, 256 * MiB / bs);
                    }
                    else
                    {
                        if (o.JournalMiB < 0 || o.JournalMiB > 4096)
                            throw new FsError("The journal size must be between 4 and 4096 MiB.");
                        // Converts MiB to blocks. For example, 64 MiB with 4096-byte blocks is
                        // 16384 blocks.
                        j = o.JournalMiB * MiB / bs;
                    }
                    // This floor of 1024 blocks is what rejects the smallest explicit sizes; for
                    // example, 1 MiB with 4096-byte blocks is only 256 blocks.
                    if (j < 1024)
                        throw new FsError("The journal must have at least 1024 blocks ("
                            + Sizes(1024L * bs) + " with " + bs + "-byte blocks).");
                    if (o.JournalMiB != 0)
                    {
                        // For an explicit size only, the free space is estimated group by group:
                        // the group's blocks minus its superblock and descriptors, and, without
                        // flex groups, minus its own bitmaps and inode table. With flex groups
                        // those tables may sit elsewhere, so they are not subtracted. The journal
                        // may take at most half of this estimate.
                        long free = 0;
                        for (var grp = 0L; grp < groups; grp++)
                            free += g.GroupBlocks(grp) - g.BaseMeta(grp)
                                - (g.Flex ? 0 : 2 + ibpgTry);
                        if (j > free / 2)
                            throw new FsError("The journal (" + Sizes(j * bs) + ") is too large for this partition: at most half of the free space may be journal.");
                    }
                    if (!g.Extents)
                    {
                        // Without extents, the journal is mapped by 12 direct pointers and single,
                        // double and triple indirect blocks of bs / 4 pointers each. For example,
                        // 1024-byte blocks give p = 256 and a maximum of 12 + 256 + 65536 +
                        // 16777216 blocks.
                        var p = bs / 4;
                        var maxBlocks = 12 + p + p * p + (long)p * p * p;
                        if (j > maxBlocks)
                            throw new FsError("The journal is too large for " + kindName + " with " + bs
                                + "-byte blocks (at most " + Sizes(maxBlocks * bs) + ").");
                    }
                    // Stays 0 for ext2, which has no journal.
                    g.JournalBlocks = j;
                }
                return g;
            }

            static long MkfsJournalBlocks(long blocks)
            {
                // Journal blocks by file system size in blocks; -1 means under 2048 blocks, which
                // is too small to hold any journal.
                if (blocks < 2048) return -1;
                if (blocks < 32768) return 1024;
                if (blocks < 262144) return 4096;
                if (blocks < 524288) return 8192;
                if (blocks < 4194304) return 16384;
                if (blocks < 8388608) return 32768;
                if (blocks < 16777216) return 65536;
                if (blocks < 33554432) return 131072;
                return 262144;
            }

            /// <summary>
            /// The feature names for the result, in a fixed order. They are derived from the
            /// journal bit, the kind and the Extents, Is64 and Flex flags rather than from all
            /// three masks.
            /// </summary>
            public string FeatureText()
            {
                var names = new List<string>();
                if ((Compat & 0x0004) != 0) names.Add("has_journal");
                names.Add("ext_attr");
                names.Add("dir_index");
                names.Add("filetype");
                if (Extents) names.Add("extent");
                if (Is64) names.Add("64bit");
                if (Flex) names.Add("flex_bg");
                names.Add("sparse_super");
                names.Add("large_file");
                if (Kind == ExtKind.Ext4)
                {
                    names.Add("huge_file");
                    names.Add("dir_nlink");
                    names.Add("extra_isize");
                    names.Add("metadata_csum");
                }
                return string.Join(" ", names);
            }
        }

        // Which blocks of the new file system are in use. A group keeps only the count of
        // blocks used from its start as long as its blocks are taken in order; a full bitmap
        // is made for it once they are not.
        internal sealed class BlockMap
        {
            /// <summary>
            /// Per group, the bitmap is null until the group's allocations stop being a single run
            /// from its start.
            /// </summary>
            readonly Geo g;
            readonly byte[][] bits;          // the group's bitmap, where one has been made
            /// <summary>
            /// Per group, the count of blocks used from the group's first block onward. Only valid
            /// while bits[grp] is null.
            /// </summary>
            readonly long[] prefix;
            /// <summary>
            /// Bitmaps of full-size groups that have only a prefix in use, keyed by the prefix
            /// length, so equal bitmaps are built once and returned as the same array. Callers must
            /// not change what Bitmap returns.
            /// </summary>
            readonly Dictionary<long, byte[]> shared = new Dictionary<long, byte[]>();

            public BlockMap(Geo g)
            {
                this.g = g;
                bits = new byte[g.Groups][];
                prefix = new long[g.Groups];
                // Every group starts with its superblock copy and descriptors in use.
                for (var x = 0L; x < g.Groups; x++) prefix[x] = g.BaseMeta(x);
            }

            public bool Touched(long grp)
            {
                // True once anything beyond the fixed start of the group has been allocated.
                // Prepare leaves a bitmap uninitialized only for groups where this is false.
                return bits[grp] != null || prefix[grp] != g.BaseMeta(grp);
            }

            /// <summary>
            /// Turns a group's prefix count into a real bitmap with bits 0 to prefix - 1 set, and
            /// keeps it from then on. The array covers Bpg bits, not a whole block.
            /// </summary>
            byte[] Real(long grp)
            {
                var b = bits[grp];
                if (b != null) return b;
                b = new byte[g.Bpg / 8];
                for (var i = prefix[grp]; i-- > 0;) b[i >> 3] |= (byte)(1 << (int)(i & 7));
                return bits[grp] = b;
            }

            public void Mark(long b, long n)
            {
                // Rejects runs before the first group or past the last block.
                if (b < g.Fdb || n < 0 || b + n > g.Blocks) throw new FsError("Internal error: block allocation outside the file system.");
                // A run may cross group boundaries, so it is split into one piece per group. A
                // piece that starts exactly where the group's prefix ends just lengthens the
                // prefix. Any other piece builds the bitmap and sets bits one by one, failing if a
                // block is already set. For example, with a prefix of 3, marking blocks 3 to 7 of
                // the group makes the prefix 8. Marking block 20 next makes a bitmap with bits 0
                // to 7 and 20 set.
                while (n > 0)
                {
                    var grp = g.GroupOf(b);
                    var o = b - g.GroupFirst(grp);
                    var count = Math.Min(n, g.GroupBlocks(grp) - o);
                    if (bits[grp] == null && o == prefix[grp]) prefix[grp] += count;
                    else
                    {
                        var m = Real(grp);
                        for (var x = o; x < o + count; x++)
                        {
                            var mask = 1 << (int)(x & 7);
                            if ((m[x >> 3] & mask) != 0) throw new FsError("Internal error: a block was allocated twice.");
                            m[x >> 3] |= (byte)mask;
                        }
                    }
                    b += count; n -= count;
                }
            }

            // The last used block in b..b+n-1, or -1.
            public long LastUsed(long b, long n)
            {
                // Searches backward from the end of the range, one group at a time. A prefix-only
                // group answers at once from its prefix. A group with a bitmap skips whole zero
                // bytes, taking the shortcut only from the last bit of a byte when all eight bits
                // are in range. GetFreeBlocks uses the result to jump past the last block that
                // blocks a run.
                var last = b + n - 1;
                while (last >= b)
                {
                    var grp = g.GroupOf(last);
                    var first = g.GroupFirst(grp);
                    var start = Math.Max(b, first);
                    var m = bits[grp];
                    if (m == null)
                    {
                        var cut = first + prefix[grp] - 1;        // the last block of the meta-data
                        if (cut >= start) return Math.Min(last, cut);
                    }
                    else for (var x = last; x >= start; x--)
                    {
                        var o = x - first;
                        if ((o & 7) == 7 && x - 7 >= start && m[o >> 3] == 0) { x -= 7; continue; }
                        if ((m[o >> 3] & (1 << (int)(o & 7))) != 0) return x;
                    }
                    // Continues in the previous group, at its last block.
                    last = first - 1;
                }
                return -1;
            }

            // The first block in [from, to] whose state is want; -1 if there is none.
            public long Find(long from, long to, bool want)
            {
                // The range is clipped to the blocks of the file system. Starting before Fdb would
                // make GroupOf negative.
                if (from < g.Fdb) from = g.Fdb;
                if (to > g.Blocks - 1) to = g.Blocks - 1;
                for (var grp = g.GroupOf(from); from <= to; grp++)
                {
                    var first = g.GroupFirst(grp);
                    var end = Math.Min(to, g.GroupLast(grp));
                    var m = bits[grp];
                    // In a prefix-only group the used blocks are exactly first to cut - 1. A used
                    // block is found only if from itself lies before cut. A free block is the
                    // later of from and cut, if that is still within the range.
                    if (m == null)
                    {
                        var cut = first + prefix[grp];            // the first block past the meta-data
                        if (want ? from < cut : Math.Max(from, cut) <= end) return want ? from : Math.Max(from, cut);
                    }
                    else
                    {
                        // In a bitmap, a byte with all eight bits in the unwanted state is skipped
                        // whole. This happens only when x is at the byte's first bit and the whole
                        // byte lies within the range.
                        byte skip = want ? (byte)0x00 : (byte)0xff;
                        for (var x = from; x <= end; x++)
                        {
                            var o = x - first;
                            if ((o & 7) == 0 && x + 7 <= end && m[o >> 3] == skip) { x += 7; continue; }
                            if (((m[o >> 3] & (1 << (int)(o & 7))) != 0) == want) return x;
                        }
                    }
                    from = g.GroupLast(grp) + 1;
                }
                return -1;
            }

            /// <summary>
            /// Counts only the bits of the group's real blocks, so the padding bits that Bitmap
            /// sets past a short last group are not counted.
            /// </summary>
            public long UsedIn(long grp)
            {
                var m = bits[grp];
                if (m == null) return prefix[grp];
                long n = 0;
                for (long blocks = g.GroupBlocks(grp), i = 0L; i < blocks; i++)
                    if ((m[i >> 3] & (1 << (int)(i & 7))) != 0) n++;
                return n;
            }

            public long Free(long grp) { return g.GroupBlocks(grp) - UsedIn(grp); }

            /// <summary>
            /// Returns a full block of bitmap data. Bits past the group's own blocks are set, so a
            /// short last group, or a group shrunk below bs * 8 blocks, never shows those blocks as
            /// free. The cache is used only for full-size groups that have no bitmap, where the
            /// prefix length alone determines the contents.
            /// </summary>
            public byte[] Bitmap(long grp)
            {
                var m = bits[grp];
                var plain = g.GroupBlocks(grp) == g.Bs * 8L;
                byte[] b;
                if (m == null && plain && shared.TryGetValue(prefix[grp], out b)) return b;
                b = new byte[g.Bs];
                if (m != null) Buffer.BlockCopy(m, 0, b, 0, m.Length);
                else for (var i = 0L; i < prefix[grp]; i++) b[i >> 3] |= (byte)(1 << (int)(i & 7));
                for (var i = g.GroupBlocks(grp); i < g.Bs * 8L; i++) b[i >> 3] |= (byte)(1 << (int)(i & 7));
                if (m == null && plain) shared[prefix[grp]] = b;
                return b;
            }
        }

        // Lays out the blank file system the way mke2fs does - group tables, the root and
        // lost+found directories and the journal - then plans every write (Prepare) and
        // carries the plan out (Emit).
        sealed class Builder
        {
            /// <summary>
            /// The fields below are filled by Layout and read by Prepare and Emit, so one Builder
            /// serves one build, in that order.
            /// </summary>
            readonly Geo g;
            readonly ExtOptions o;
            readonly BlockMap map;

            /// <summary>
            /// The single block of the root directory.
            /// </summary>
            long rootBlock;
            /// <summary>
            /// The blocks of lost+found, in logical order.
            /// </summary>
            readonly List<long> lpfBlocks = new List<long>();
            /// <summary>
            /// For a journal without extents, the single, double and triple indirect blocks named
            /// in its inode, 0 when not needed.
            /// </summary>
            long jIndBlock, jDindBlock, jTindBlock;
            /// <summary>
            /// For a journal with extents, its extents in logical order.
            /// </summary>
            readonly List<Extent> jExt = new List<Extent>();
            long jEtb = -1;                  // the journal's extent leaf, -1 if none
            /// <summary>
            /// For a journal without extents, its data blocks in logical order. jInd pairs each
            /// index block with the pointer array written into it.
            /// </summary>
            readonly List<long> jData = new List<long>();
            readonly List<KeyValuePair<long, long[]>> jInd = new List<KeyValuePair<long, long[]>>();

            long overheadBlocks;
            /// <summary>
            /// Per group: the block bitmap, inode bitmap and first inode-table block that
            /// AllocateGroupTable chose.
            /// </summary>
            readonly long[] bbm, ibm, itab;
            /// <summary>
            /// The i_block bytes of the journal inode. JournalInode sets them and Superblock copies
            /// them, so JournalInode must run first.
            /// </summary>
            byte[] journalIblock;
            List<long[]> wipes;
            long freeTotal, kbytes, total, totalZeros, sbBytes;
            readonly byte[] uuid, hashSeed;
            byte[] emptyInodeBitmap;
            readonly List<Item> items = new List<Item>();
            readonly long now;
            readonly uint seed;

            public Builder(Geo g, ExtOptions o)
            {
                this.g = g;
                this.o = o;
                map = new BlockMap(g);
                bbm = new long[g.Groups]; ibm = new long[g.Groups]; itab = new long[g.Groups];
                // A new random UUID and hash seed unless the options give them. They are kept in
                // the byte order written to disk.
                uuid = RfcBytes(o.Uuid ?? Guid.NewGuid());
                hashSeed = RfcBytes(o.HashSeed ?? Guid.NewGuid());
                // The Now option replaces the clock. A local time is converted to UTC before the
                // seconds since 1970 are taken, and times before 1970 become 0.
                var t = o.Now != null ? o.Now() : DateTime.UtcNow;
                if (t.Kind != DateTimeKind.Utc) t = t.ToUniversalTime();
                now = (long)(t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                if (now < 0) now = 0;
                // Every group, inode, bitmap and directory checksum below starts from this crc32c
                // of the UUID.
                seed = Crc32c.Raw(0xffffffff, uuid, 0, 16);    // the metadata checksum seed
            }

            static byte[] RfcBytes(Guid id)                    // the UUID in RFC 4122 byte order
            {
                // Guid.ToByteArray stores the first three fields little-endian. Reversing each of
                // them gives the big-endian RFC 4122 order, and Result reverses them back.
                var b = id.ToByteArray();
                return new[] { b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15] };
            }

            // Looks for num free blocks from start on, wrapping to the first data block unless
            // finish lies past start, and returns the first block of the run, or -1 when the
            // search reaches finish without finding one.
            long GetFreeBlocks(long start, long finish, long num)
            {
                // A start of 0 means the first group's start. A finish of 0 means finish equals
                // start, so the search may wrap all the way round. A num of 0 is treated as 1.
                var block = start == 0 ? g.Fdb : start;
                if (finish == 0) finish = start;
                if (num == 0) num = 1;
                var range = g.Blocks - num + 1;
                for (var i = 0; i < 50000000; i++)
                {
                    // When the run would pass the last block, the search fails if finish lies
                    // ahead of start; otherwise it wraps to Fdb.
                    if (block + num - 1 >= g.Blocks)
                    {
                        if (finish > start) return -1;
                        block = g.Fdb;
                    }
                    // No used block in the candidate run means it is free. Otherwise the search
                    // jumps to just after the last used block. For example, start 100 with num 3
                    // and block 101 used moves on to 102. It gives up when that jump carries it
                    // across finish.
                    var used = map.LastUsed(block, num);
                    if (used < 0) return block;
                    var next = used + 1;
                    var end = Math.Min(next, range);
                    if (block < finish && finish <= end) return -1;
                    block = next;
                }
                throw new FsError("Internal error: the block search did not end.");
            }

            // Picks where the next table of the flexbg that holds group grp goes: after
            // startBlk when there is room there, else within the flexbg's groups, first for
            // the whole remaining size (at most a quarter of a group), then for a single
            // element, then from the start of the disk; 0 if nothing is free.
            long FlexbgOffset(long grp, long startBlk, long remGrp, long elemSize)
            {
                // Flex groups are aligned: group 17 with LogFlex 4 belongs to the flexbg of groups
                // 16 to 31, which starts at GroupFirst(16).
                var flexbgSize = 1L << g.LogFlex;
                var flexBg = grp / flexbgSize;
                var count = remGrp * elemSize;
                // The first try looks for room for every remaining group's piece at once, but
                // never more than a quarter of a group.
                if (count > g.Bpg / 4) count = g.Bpg / 4;
                long new_blk;
                // Tries directly after the previous group's piece first, so the tables of a flexbg
                // stay contiguous.
                if (startBlk != 0 && startBlk < g.Blocks && (new_blk = GetFreeBlocks(startBlk, startBlk + count, elemSize)) >= 0)
                    return new_blk;
                startBlk = g.GroupFirst(flexbgSize * flexBg);
                var lastGrp = Math.Min(grp | (flexbgSize - 1), g.Groups - 1);
                var end = g.GroupLast(lastGrp);
                if ((new_blk = GetFreeBlocks(startBlk, end, count)) >= 0) return new_blk;
                if ((new_blk = GetFreeBlocks(startBlk, end, elemSize)) >= 0) return new_blk;
                if ((new_blk = GetFreeBlocks(0, end, elemSize)) >= 0) return new_blk;
                return 0;
            }

            void AllocateGroupTable(long grp)
            {
                // Without flex groups, each search starts at the group's first block, so both
                // bitmaps and the inode table land right after the superblock copy and
                // descriptors. With flex groups, a flexbg's block bitmaps sit together, then its
                // inode bitmaps, then its inode tables. This depends on the previous group's
                // entries, so groups must be allocated in order.
                var ofs = g.GroupFirst(grp);
                var end = g.GroupLast(grp);
                long flexbgSize = 0, lastGrp = 0, remGrps = 0, tableOffset = 0;
                if (g.Flex)                    // the flexbg boundaries
                {
                    flexbgSize = 1L << g.LogFlex;
                    lastGrp = Math.Min(grp | (flexbgSize - 1), g.Groups - 1);
                    remGrps = lastGrp - grp + 1;
                }
                var start = ofs;
                long new_blk;
                if (flexbgSize != 0)           // the block bitmaps of a flexbg go together
                {
                    long gStart = 0;
                    // tableOffset is the gap left after a flexbg's first block bitmap for the
                    // block bitmaps of the others. In a partial last flexbg it is the number of
                    // groups actually in it. For example, with 20 groups and flexbgs of 16, group
                    // 16 starts the last flexbg, lastGrp is 19 and the gap is 4.
                    tableOffset = flexbgSize;
                    if (grp % flexbgSize != 0) gStart = bbm[grp - 1] + 1;
                    else if (lastGrp == g.Groups - 1)
                    {
                        tableOffset = lastGrp & (flexbgSize - 1);    // the leftover of a partial flexbg
                        tableOffset = tableOffset == 0 ? flexbgSize : tableOffset + 1;
                    }
                    start = FlexbgOffset(grp, gStart, remGrps, 1);
                    end = g.GroupLast(lastGrp);
                }
                new_blk = GetFreeBlocks(start, end, 1);
                // If the flexbg search finds nothing, a second search starts at the group's own
                // first block.
                if (new_blk < 0) new_blk = GetFreeBlocks(ofs, end, 1);
                if (new_blk < 0) throw new FsError("Internal error: no room for the block bitmap of group " + grp + ".");
                map.Mark(new_blk, 1);
                bbm[grp] = new_blk;

                if (flexbgSize != 0)               // let the inode bitmap go after the block bitmaps
                {
                    // The first group of a flexbg puts its inode bitmap tableOffset blocks after
                    // its block bitmap. Later groups follow the previous group's inode bitmap.
                    var iStart = grp % flexbgSize != 0 ? ibm[grp - 1] + 1 : bbm[grp] + tableOffset;
                    start = FlexbgOffset(grp, iStart, remGrps, 1);
                    end = g.GroupLast(lastGrp);
                }
                new_blk = GetFreeBlocks(start, end, 1);
                if (new_blk < 0) new_blk = GetFreeBlocks(ofs, end, 1);
                if (new_blk < 0) throw new FsError("Internal error: no room for the inode bitmap of group " + grp + ".");
                map.Mark(new_blk, 1);
                ibm[grp] = new_blk;

                if (flexbgSize != 0)               // and the inode tables after all the bitmaps
                {
                    var iStart = grp % flexbgSize != 0 ? itab[grp - 1] + g.Ibpg : ibm[grp] + tableOffset;
                    start = FlexbgOffset(grp, iStart, remGrps, g.Ibpg);
                    end = g.GroupLast(lastGrp);
                }
                // The inode table needs Ibpg contiguous blocks and has no second search from the
                // group's start.
                new_blk = GetFreeBlocks(start, end, g.Ibpg);
                if (new_blk < 0) throw new FsError("Internal error: no room for the inode table of group " + grp + ".");
                map.Mark(new_blk, g.Ibpg);
                itab[grp] = new_blk;
            }

            long NewBlock(long goal)
            {
                // Takes the first free block at or after goal, then wraps to search the blocks
                // before it. A goal of 0 or past the end means Fdb.
                if (goal <= 0 || goal >= g.Blocks) goal = g.Fdb;
                var b = map.Find(goal, g.Blocks - 1, false);
                if (b < 0 && goal > g.Fdb) b = map.Find(g.Fdb, goal - 1, false);
                if (b < 0) throw new FsError("The partition is too small: no free block left while creating the file system.");
                map.Mark(b, 1);
                return b;
            }

            long InodeGoal(long ino)
            {
                // The goal for an inode's data is the first block of its group, or with flex
                // groups the first block of its flexbg. For example, with Ipg 8192, inodes 2 and
                // 11 both aim at group 0.
                var grp = (ino - 1) / g.Ipg; if (g.LogFlex != 0) grp &= ~((1L << g.LogFlex) - 1);
                return g.GroupFirst(grp);
            }

            long MidpointJournalBlock()
            {
                // Picks the group near the middle of the file system where the journal starts. For
                // example, 64 groups with Fdb 0 and flexbgs of 16 give mid 32. That is already a
                // flexbg start, so groups 32 and 33 are compared and the one with more free blocks
                // wins. Small file systems compare the middle group with its neighbours.
                var mid = g.GroupOf((g.Blocks - g.Fdb) / 2);
                var flexSize = 1L << g.LogFlex;
                long end, start;
                if (g.LogFlex != 0 && mid > flexSize)
                {
                    mid &= ~(flexSize - 1);
                    while (mid < g.Groups && map.Free(mid) == 0) mid++;      // skip groups with no free block
                    // When every group from the flexbg start on is full, the search falls back to
                    // group 0.
                    if (mid == g.Groups) mid = 0;
                    start = mid;
                }
                else start = mid > 0 ? mid - 1 : mid;
                end = mid + 1 < g.Groups ? mid + 1 : mid;
                mid = start;
                for (var grp = start + 1; grp <= end; grp++) if (map.Free(grp) > map.Free(mid)) mid = grp;
                return g.GroupFirst(mid);
            }

            public void Layout()
            {
                // Order matters here. The group tables are placed first, and only they are counted
                // as overhead before the root, lost+found and journal blocks are taken.
                for (var grp = 0L; grp < g.Groups; grp++) AllocateGroupTable(grp);

                // Every group's meta-data counts as overhead.
                for (var grp = 0L; grp < g.Groups; grp++) overheadBlocks += map.UsedIn(grp);

                // The blocks of the root directory (inode 2, near its group) and of
                // lost+found (inode 11).
                rootBlock = NewBlock(InodeGoal(2));
                // lost+found grows one block at a time, each placed after the last, until it is 16
                // KiB and at least two blocks, within 12 blocks. With 4096-byte blocks it gets 4
                // blocks. With 1024-byte blocks, the loop ends after 11 additions at 12 blocks,
                // which still fits 12 direct pointers.
                lpfBlocks.Add(NewBlock(InodeGoal(Geo.FirstIno)));
                {
                    var lpfSize = 0;
                    for (var f = 1; f < 12; f++)
                    {
                        lpfSize += g.Bs;
                        if (lpfSize >= 0x4000 && lpfSize >= 2 * g.Bs) break;
                        lpfBlocks.Add(NewBlock(lpfBlocks[lpfBlocks.Count - 1]));
                    }
                }
                // ext2 stops here, with no journal blocks placed.
                if (!g.Journal) return;

                // The journal counts as overhead too.
                overheadBlocks += g.JournalBlocks;

                if (g.Extents)
                {
                    // Extents of at most 32768 blocks, from the middle of the file system on.
                    var goal = MidpointJournalBlock();
                    // The journal starts at the first free block from the chosen group on.
                    var b = map.Find(goal, g.Blocks - 1, false); if (b >= 0) goal = b;
                    var start = goal; var done = 0L; var left = g.JournalBlocks;
                    // The most extents one leaf block holds, after its 12-byte header. For
                    // example, 4096-byte blocks give (4096 - 12) / 12 = 340.
                    var limit = (g.Bs - 12) / 12;
                    // Each pass takes the next free block and extends the run until a used block,
                    // the wanted length of at most 32768, or the end of the file system. For
                    // example, a 16384-block journal in an empty area becomes a single extent.
                    while (left > 0)
                    {
                        var wanted = Math.Min(left, 0x8000);
                        if (start <= 0 || start >= g.Blocks) start = g.Fdb;
                        var b0 = map.Find(start, g.Blocks - 1, false);
                        if (b0 < 0) b0 = map.Find(g.Fdb, g.Blocks - 1, false);
                        if (b0 < 0) throw new FsError("The partition is too small for the journal.");
                        var used = map.Find(b0, Math.Min(b0 + wanted - 1, g.Blocks - 1), true);
                        var len = (used >= 0 ? used : Math.Min(b0 + wanted - 1, g.Blocks - 1) + 1) - b0;
                        map.Mark(b0, len);
                        // The inode holds up to 4 extents. A fifth one calls for a leaf block,
                        // which is searched from just before the first extent. From then on, every
                        // extent is written to the leaf.
                        if (jExt.Count == 4 && jEtb < 0)
                            jEtb = NewBlock(jExt[0].P - 1);          // a leaf block for the overflow
                        if (jExt.Count >= limit)
                            throw new FsError("Internal error: the journal is too fragmented.");
                        jExt.Add(new Extent { L = done, P = b0, N = len });
                        done += len; left -= len; start = b0 + len;
                        if (start >= g.Blocks) start = g.Fdb;
                    }
                    return;
                }

                // p pointers fit in an index block. Logical blocks 12 onward go through the single
                // indirect block, from 12 + p through the double one, and from 12 + p + p * p
                // through the triple one. For example, 4096-byte blocks give p = 1024, and the
                // double indirect range starts at 1036.
                var p = g.Bs / 4;
                var sDindBlocks = 12L + p;
                var sTindBlocks = 12L + p + p * p;
                var goal2 = InodeGoal(8);                               // the journal inode
                long[] ind = null, dind = null; long[] tind = null;
                // Each index block is taken from the goal just before the data it maps, and each
                // block becomes the next goal. Index and data blocks therefore alternate in one
                // ascending chain.
                for (var b = 0L; b < g.JournalBlocks; b++)
                {
                    if (b == 12) { jIndBlock = goal2 = NewBlock(goal2); ind = NewInd(jIndBlock); }
                    else if (b == sDindBlocks) { jDindBlock = goal2 = NewBlock(goal2); dind = NewInd(jDindBlock); }
                    else if (b == sTindBlocks) { jTindBlock = goal2 = NewBlock(goal2); tind = NewInd(jTindBlock); }
                    if (b >= sTindBlocks)
                    {
                        var tindIndex = b - sTindBlocks;
                        // In the triple range, every p * p logical blocks need a new double
                        // indirect block under the triple one, and every p blocks a new single
                        // indirect block under it.
                        if (tindIndex % (p * p) == 0) { tind[tindIndex / (p * p)] = goal2 = NewBlock(goal2); dind = NewInd(tind[tindIndex / (p * p)]); }
                        if (tindIndex % p == 0) { dind[tindIndex / p % p] = goal2 = NewBlock(goal2); ind = NewInd(dind[tindIndex / p % p]); }
                    }
                    else if (b >= sDindBlocks && (b - sDindBlocks) % p == 0)
                    {
                        dind[(b - sDindBlocks) / p] = goal2 = NewBlock(goal2);
                        ind = NewInd(dind[(b - sDindBlocks) / p]);
                    }
                    var block = goal2 = NewBlock(goal2);
                    jData.Add(block);
                    if (b >= sTindBlocks) ind[(b - sTindBlocks) % p] = block;
                    else if (b >= sDindBlocks) ind[(b - sDindBlocks) % p] = block;
                    else if (b >= 12) ind[b - 12] = block;
                }
            }

            long[] NewInd(long block)
            {
                // Registers an index block with its pointer array. The array is filled in while
                // Layout places data, and Prepare writes it out.
                var b = new long[g.Bs / 4];
                jInd.Add(new KeyValuePair<long, long[]>(block, b));
                return b;
            }

            /* ---- the on-disk layouts (ext2_fs.h and the ext4 structures) ------------- */

            static void P16(byte[] b, int o, long v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
            static void P32(byte[] b, int o, long v)
            {
                b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24);
            }
            static void P64(byte[] b, int o, long v) { P32(b, o, v); P32(b, o + 4, v >> 32); }
            static void B32(byte[] b, int o, long v)     // big-endian, for the journal superblock
            {
                b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
            }

            /// <summary>
            /// crc32c continued from the UUID seed over the inode number in 4 little-endian bytes,
            /// followed by 4 zero bytes.
            /// </summary>
            uint CsumInoSeed(long ino)
            {
                var b = new byte[8]; P32(b, 0, ino);
                return Crc32c.Raw(seed, b, 0, 8);
            }

            void Times(byte[] ino, int field, int extra, bool withExtra)
            {
                P32(ino, field, now);
                // The low 32 bits of the time go in the main field, and bits 32 and 33 of the time
                // go in the low bits of the extra field. The extra bits are 0 for any time that
                // fits in a signed 32-bit value.
                if (withExtra) P32(ino, extra, (now - (int)now) >> 32 & 3);   // the extra bits after the 2038 epoch
            }

            /// <summary>
            /// Builds a 256-byte inode. The size and the block count are split into low and high
            /// parts, and the block count is in 512-byte units, so one 4096-byte block gives 8. The
            /// extra size of 32 makes the fields from 128 to 159 valid, among them the creation
            /// time and the high half of the checksum.
            /// </summary>
            byte[] NewInode(int mode, long uid, long gid, long size, int links, long blocks, uint flags, byte[] iblock)
            {
                var ino = new byte[Geo.InodeSize];
                P16(ino, 0, mode);
                P16(ino, 2, uid & 0xffff);
                P32(ino, 4, size);
                Times(ino, 8, 140, true);                      // atime
                Times(ino, 12, 132, true);                     // ctime
                Times(ino, 16, 136, true);                     // mtime
                P16(ino, 24, gid & 0xffff);
                P16(ino, 26, links);
                var sectors = blocks * (g.Bs / 512);
                P32(ino, 28, sectors);
                P32(ino, 32, flags);
                // The 60-byte i_block, either an extent root or 15 block pointers.
                if (iblock != null) Buffer.BlockCopy(iblock, 0, ino, 40, 60);
                P32(ino, 108, size >> 32);
                P16(ino, 116, sectors >> 32);
                P16(ino, 120, uid >> 16);
                P16(ino, 122, gid >> 16);
                P16(ino, 128, 32);                             // extra_isize
                Times(ino, 144, 148, true);                    // crtime
                return ino;
            }

            // The inode checksum: crc32c over the inode with its checksum fields zero, the low
            // half at 0x7c and, when the extra size holds it, the high half at 0x82.
            void InodeCsum(long ino, byte[] b)
            {
                // Must run after every other field is set, since the CRC covers the whole inode.
                // The checksum fields are cleared first because they lie inside the bytes being
                // hashed. The high half is used only when the extra size reaches past offset 0x82.
                if (!g.Csum) return;
                b[0x7c] = b[0x7d] = 0;
                var extra = (b[0x80] | (b[0x81] << 8)) >= 4;
                if (extra) { b[0x82] = b[0x83] = 0; }
                var c = Crc32c.Raw(CsumInoSeed(ino), b, 0, b.Length);
                P16(b, 0x7c, c & 0xffff);
                if (extra) P16(b, 0x82, c >> 16);
            }

            byte[] ExtentRoot(IList<Extent> ex)
            {
                // A 12-byte header with the entry count, room for 4 entries and depth 0, followed
                // by up to 4 extents of 12 bytes. More than 4 extents would overrun the 60 bytes.
                var b = new byte[60];
                P16(b, 0, 0xf30a); P16(b, 2, ex.Count); P16(b, 4, 4); P16(b, 6, 0);
                for (var i = 0; i < ex.Count; i++) PutExtent(b, 12 + 12 * i, ex[i]);
                return b;
            }

            static void PutExtent(byte[] b, int o, Extent e)
            {
                // The length field is 16 bits, which is why Layout keeps journal extents at 32768
                // blocks or fewer. The physical block is split into a high 16-bit and a low 32-bit
                // part.
                P32(b, o, e.L);
                P16(b, o + 4, e.N);
                P16(b, o + 6, e.P >> 32);
                P32(b, o + 8, e.P);
            }

            // The i_block contents for a directory's blocks.
            byte[] SmallMap(IList<long> blocks)
            {
                // Contiguous blocks merge into one extent. For example, blocks 500, 501, 502 and
                // 700 become extents starting at logical 0 (block 500, 3 blocks) and logical 3
                // (block 700, 1 block).
                if (g.Extents)
                {
                    var ex = new List<Extent>();
                    for (var i = 0; i < blocks.Count; i++)
                    {
                        if (ex.Count > 0 && ex[ex.Count - 1].P + ex[ex.Count - 1].N == blocks[i])
                        {
                            var e = ex[ex.Count - 1]; e.N++; ex[ex.Count - 1] = e;
                        }
                        else ex.Add(new Extent { L = i, P = blocks[i], N = 1 });
                    }
                    if (ex.Count > 4) throw new FsError("Internal error: a directory is too fragmented.");
                    return ExtentRoot(ex);
                }
                // Without extents, only the 12 direct pointers are used.
                if (blocks.Count > 12) throw new FsError("Internal error: a directory is too large.");
                var iblock = new byte[60];
                for (var i = 0; i < blocks.Count; i++) P32(iblock, 4 * i, blocks[i]);
                return iblock;
            }

            static void Dirent(byte[] b, int o, long ino, int recLen, string name, int type)
            {
                // The name is copied one char per byte, so it must be ASCII. recLen must reach to
                // the next entry or to the end of the entries.
                P32(b, o, ino);                       // inode
                P16(b, o + 4, recLen);                // rec_len
                b[o + 6] = (byte)name.Length;         // name_len
                b[o + 7] = (byte)type;                // file_type
                for (var i = 0; i < name.Length; i++) b[o + 8 + i] = (byte)name[i];
            }

            // The 12-byte metadata checksum entry that ends a directory block with
            // metadata_csum on (rec_len 12, name_len 0 and file_type 0xde).
            void DirTail(byte[] b, long dirIno)
            {
                // Must run after the entries are written, since the CRC covers the whole block
                // before the tail. It is seeded with the directory's own inode number.
                if (!g.Csum) return;
                var e = g.Bs - 12;
                P32(b, e, 0); P16(b, e + 4, 12); b[e + 6] = 0; b[e + 7] = 0xde;
                P32(b, e + 8, Crc32c.Raw(CsumInoSeed(dirIno), b, 0, e));
            }

            /// <summary>
            /// Where the last entry's rec_len must end: before the 12-byte tail when checksums are
            /// on.
            /// </summary>
            int DirEnd { get { return g.Csum ? g.Bs - 12 : g.Bs; } }

            // Inode 2 is the root directory, inode 11 lost+found; file type 2 is a directory.
            byte[] RootDirBlock()
            {
                // "." and ".." take 12 bytes each: an 8-byte header plus the name padded to 4
                // bytes. lost+found takes the rest, so a 4096-byte block with a tail gives it 4084
                // - 24 = 4060.
                var b = new byte[g.Bs];
                Dirent(b, 0, 2, 12, ".", 2);
                Dirent(b, 12, 2, 12, "..", 2);
                Dirent(b, 24, Geo.FirstIno, DirEnd - 24, "lost+found", 2);
                DirTail(b, 2);
                return b;
            }

            byte[] LpfDirBlock(bool first)
            {
                // Only the first block holds . and ..; the others hold one empty entry.
                var b = new byte[g.Bs];
                // The first block's ".." entry and the other blocks' empty entry each run to
                // DirEnd. An entry with inode 0 marks the block as free space.
                if (first)
                {
                    Dirent(b, 0, Geo.FirstIno, 12, ".", 2);
                    Dirent(b, 12, 2, DirEnd - 12, "..", 2);
                }
                else Dirent(b, 0, 0, DirEnd, "", 0);
                DirTail(b, Geo.FirstIno);
                return b;
            }

            byte[] JournalSuper()
            {
                // The journal superblock fields are big-endian, unlike the rest of the file
                // system. The journal length is given in blocks.
                var b = new byte[g.Bs];
                B32(b, 0, 0xC03B3998L);               // the journal superblock magic
                B32(b, 4, 4);                         // a v2 superblock
                B32(b, 12, g.Bs);
                B32(b, 16, g.JournalBlocks);
                B32(b, 20, 1);                        // a log with the space from the first block
                B32(b, 24, 1);
                Buffer.BlockCopy(uuid, 0, b, 48, 16);
                B32(b, 64, 1);                        // one filesystem sharing the journal
                return b;
            }

            // Inodes 1 to 11 of group 0: the bad blocks inode (times only), the root
            // directory, the journal and lost+found; the other reserved inodes stay zero.
            byte[] FirstInodes()
            {
                // Room for inodes 1 to 11 rounded up to whole blocks. For example, 11 * 256 = 2816
                // bytes take 3 blocks of 1024, or one block of 4096.
                var b = new byte[(Geo.FirstIno * Geo.InodeSize + g.Bs - 1) / g.Bs * g.Bs];
                for (var ino = 1; ino <= Geo.FirstIno; ino++)
                {
                    byte[] i;
                    switch (ino)
                    {
                        case 1:
                            i = new byte[Geo.InodeSize];
                            P32(i, 8, now); P32(i, 12, now); P32(i, 16, now);
                            break;
                        case 2:
                            // The root is a directory with mode 755 and the owner from the
                            // options, 3 links, 1 block, and the extents flag when extents are on.
                            i = NewInode(0x4000 | 0x1ed, o.RootUid, o.RootGid, g.Bs, 3, 1, g.Extents ? 0x80000u : 0, SmallMap(new[] { rootBlock }));
                            break;
                        case 8:
                            // The journal inode has to be built before Superblock runs, because
                            // Superblock copies journalIblock.
                            i = g.Journal ? JournalInode() : new byte[Geo.InodeSize];
                            break;
                        case Geo.FirstIno:
                            // lost+found, its size covering all its blocks.
                            i = NewInode(0x4000 | 0x1c0, 0, 0, lpfBlocks.Count * (long)g.Bs, 2, lpfBlocks.Count, g.Extents ? 0x80000u : 0, SmallMap(lpfBlocks));
                            break;
                        default:
                            i = new byte[Geo.InodeSize];
                            break;
                    }
                    // With checksums on, every one of the 11 inodes gets its checksum, including
                    // the all-zero ones.
                    InodeCsum(ino, i);
                    Buffer.BlockCopy(i, 0, b, (ino - 1) * Geo.InodeSize, Geo.InodeSize);
                }
                return b;
            }

            // The journal inode, with its i_blocks: JOURNAL_BLOCKS for the data, plus a block
            // for every indirect block or extent leaf needed to map it.
            byte[] JournalInode()
            {
                // Also stores the i_block in journalIblock for the superblock's backup copy.
                long mapBlocks;
                if (g.Extents)
                {
                    // With 4 extents or fewer, they sit in the inode. Otherwise the inode holds a
                    // header of depth 1 with one index entry pointing at the leaf block, which
                    // holds all the extents.
                    if (jEtb < 0) journalIblock = ExtentRoot(jExt);
                    else
                    {
                        journalIblock = new byte[60];
                        for (var i = 1; i < 4; i++) PutExtent(journalIblock, 12 + 12 * i, jExt[i]);
                        P16(journalIblock, 0, 0xf30a); P16(journalIblock, 2, 1); P16(journalIblock, 4, 4); P16(journalIblock, 6, 1);
                        P32(journalIblock, 12, 0);           // the index entry from logical block 0
                        P32(journalIblock, 16, jEtb);
                        P16(journalIblock, 20, jEtb >> 32);
                        P16(journalIblock, 22, 0);
                    }
                    // A leaf block, or each index block, adds one block to the inode's block
                    // count.
                    mapBlocks = jEtb >= 0 ? 1 : 0;
                }
                else
                {
                    journalIblock = new byte[60];
                    // The first 12 data blocks go in the direct pointers, and the three index
                    // block numbers follow.
                    for (var i = 0; i < 12 && i < jData.Count; i++) P32(journalIblock, 4 * i, jData[i]);
                    P32(journalIblock, 48, jIndBlock);
                    P32(journalIblock, 52, jDindBlock);
                    P32(journalIblock, 56, jTindBlock);
                    mapBlocks = jInd.Count;
                }
                // A regular file with mode 600, one link, and the size of the whole journal.
                return NewInode(0x8000 | 0x180, 0, 0, g.JournalBlocks * g.Bs, 1, g.JournalBlocks + mapBlocks,
                                g.Extents ? 0x80000u : 0, journalIblock);
            }

            byte[] JournalLeaf()
            {
                // The header allows (bs - 12) / 12 entries, and the checksum follows the last
                // possible entry. For example, 4096-byte blocks give 340 entries and a checksum at
                // byte 4092, seeded with inode 8.
                var b = new byte[g.Bs];
                var max = (g.Bs - 12) / 12;
                P16(b, 0, 0xf30a); P16(b, 2, jExt.Count); P16(b, 4, max); P16(b, 6, 0);
                for (var i = 0; i < jExt.Count; i++) PutExtent(b, 12 + 12 * i, jExt[i]);
                var tail = 12 + 12 * max;
                P32(b, tail, Crc32c.Raw(CsumInoSeed(8), b, 0, tail));
                return b;
            }

            byte[] Superblock(long freeBlocks, long kbytes, long grp)
            {
                // One 1024-byte superblock for group grp. Only the primary (grp 0) gets a state of
                // 1, and backups get 0 there. The free inode count is every inode but the 11
                // reserved ones.
                var b = new byte[1024];
                P32(b, 0, g.Inodes);
                P32(b, 4, g.Blocks);
                P32(b, 8, g.Reserved);
                P32(b, 12, freeBlocks);
                P32(b, 16, g.Inodes - Geo.FirstIno);
                P32(b, 20, g.Fdb);
                P32(b, 24, g.LogBs); P32(b, 28, g.LogBs);
                P32(b, 32, g.Bpg); P32(b, 36, g.Bpg);                // blocks and clusters per group
                P32(b, 40, g.Ipg);
                P32(b, 48, now);                                     // last write time
                P16(b, 54, 0xffff);                                  // max mounts between checks
                P16(b, 56, 0xef53);
                P16(b, 58, grp == 0 ? 1 : 0);                        // the state: valid
                P16(b, 60, 1);                                       // on error: continue
                P32(b, 64, now);                                     // last check
                P32(b, 76, 1);                                       // the dynamic revision
                P32(b, 84, Geo.FirstIno);
                P16(b, 88, Geo.InodeSize);                           // the inode size
                // The group number is capped at 65535 because the field is 16 bits.
                P16(b, 90, Math.Min(grp, 0xffff));                   // this group's copy
                P32(b, 92, g.Compat);
                P32(b, 96, g.Incompat);
                P32(b, 100, g.RoCompat);
                Buffer.BlockCopy(uuid, 0, b, 104, 16);
                Buffer.BlockCopy(g.Label, 0, b, 120, g.Label.Length);
                if (g.Journal) P32(b, 224, 8);                       // the journal inode
                Buffer.BlockCopy(hashSeed, 0, b, 236, 16);
                b[252] = 1;                                          // the default directory hash
                if (g.Journal) b[253] = 1;                           // the journal inode is backed up here
                P16(b, 254, g.Is64 ? 64 : 0);
                P32(b, 256, 12);                                     // the default mount options
                P32(b, 264, now);                                    // creation time
                if (g.Journal)
                {
                    Buffer.BlockCopy(journalIblock, 0, b, 268, 60);  // i_block of the journal inode
                    P32(b, 328, g.JournalBlocks * g.Bs >> 32);       // the journal size, high then low
                    P32(b, 332, g.JournalBlocks * g.Bs);
                }
                P32(b, 336, g.Blocks >> 32);
                P32(b, 340, g.Reserved >> 32);
                P32(b, 344, freeBlocks >> 32);
                P16(b, 348, 32); P16(b, 350, 32);                    // the minimum and wanted extra inode size
                P32(b, 352, 1);                                      // flags: signed directory hash
                b[372] = (byte)g.LogFlex;
                if (g.Csum) b[373] = 1;                              // the checksum type: crc32c
                // The kilobytes written are filled in only when positive, which Prepare makes
                // happen for ext4 only.
                if (kbytes > 0) P64(b, 376, kbytes);
                // The overhead counted in Layout, plus the blocks before group 0.
                P32(b, 584, overheadBlocks + g.Fdb);
                b[628] = (byte)(now >> 32); b[630] = (byte)(now >> 32); b[631] = (byte)(now >> 32);
                // Must be the last step, since the CRC covers the first 1020 bytes.
                if (g.Csum)
                    P32(b, 1020, Crc32c.Raw(0xffffffff, b, 0, 1020));
                return b;
            }

            void Put(long block, byte[] data, int offset = 0, long count = -1) // blocks and their data
            {
                // By default, the whole blocks of data from offset. Runs of zero blocks are
                // dropped, so callers may pass empty runs.
                if (count < 0) count = (data.Length - offset) / g.Bs;
                if (count > 0) items.Add(new Item { Block = block, Count = count, Data = data, Offset = offset });
            }

            /// <summary>
            /// A run of blocks to be zeroed on disk, written as an item without data.
            /// </summary>
            void Zero(long block, long count)
            {
                if (count > 0) items.Add(new Item { Block = block, Count = count });
            }

            public ExtResult Prepare(long length, int sec)
            {
                // The length is rounded down to whole sectors for the wipes.
                if (length < g.Blocks * g.Bs) throw new FsError("Internal error: the file system is larger than the partition.");
                var usable = length - length % sec;
                wipes = new List<long[]>();

                // The first and the last MiB, and the place of group 1's superblock for every
                // block size from 1 KiB to 64 KiB, so that no old file system is found there;
                // a range is skipped when it does not fit.
                wipes.Add(new[] { 0L, Math.Min(MiB, usable) });
                // The tail wipe starts on a sector boundary, 1 MiB before the end or at 0, and
                // ends at the usable length. Emit reads wipes[1][1] to check that the target still
                // has that length.
                var tail = Math.Max(0, usable - MiB);
                tail -= tail % sec;
                wipes.Add(new[] { tail, usable });
                for (var bs = 1024; bs <= 64 * 1024; bs *= 2)
                {
                    // Byte offset of group 1's superblock for a block size of bs: the start of
                    // block bs * 8, plus one block when bs is 1024. The wipe covers the 4 KiB
                    // around it, plus 4 KiB more if the 1 KiB superblock crosses into the next
                    // page. For example, bs 1024 gives offset 8389632, which falls inside the 4
                    // KiB wipe from 8388608 to 8392704.
                    var end = (long)bs * (bs * 8 + (bs == 1024 ? 1 : 0));
                    var start = end - (end % 4096);
                    var e = start + 4096;
                    if (end + 1024 > e) e += 4096;
                    if (e <= usable) wipes.Add(new[] { start, e });
                }

                // The group descriptors, and the bitmaps of the groups that need them.
                var free = new long[g.Groups];
                // Free counts are taken after Layout, so they exclude the group tables,
                // directories and journal.
                freeTotal = 0;
                for (var i = 0L; i < g.Groups; i++) { free[i] = map.Free(i); freeTotal += free[i]; }
                var desc = new byte[g.DescBlocks * g.Bs];
                for (var i = 0L; i < g.Groups; i++)
                {
                    var d = (int)(i * g.DescSize);
                    // With checksums on, a block bitmap is left unwritten and marked uninitialized
                    // only if the group holds nothing but its fixed start and is not the last
                    // group. Every group but 0 gets its inode bitmap and inode table marked
                    // uninitialized.
                    var uninit = g.Csum && i != g.Groups - 1 && !map.Touched(i);
                    var itUninit = g.Csum && i != 0;
                    // Group 0 already uses inodes 1 to 11.
                    var unused = i == 0 ? g.Ipg - Geo.FirstIno : g.Ipg;
                    P32(desc, d, bbm[i]); P32(desc, d + 4, ibm[i]); P32(desc, d + 8, itab[i]);
                    P16(desc, d + 12, free[i]);
                    P16(desc, d + 14, unused);
                    P16(desc, d + 16, i == 0 ? 2 : 0);                  // used_dirs: root and lost+found
                    if (g.Csum)
                    {
                        P16(desc, d + 18, (itUninit ? 1 : 0) | (uninit ? 2 : 0));
                        P16(desc, d + 28, unused);
                    }
                    if (g.Is64)
                    {
                        P32(desc, d + 32, bbm[i] >> 32); P32(desc, d + 36, ibm[i] >> 32); P32(desc, d + 40, itab[i] >> 32);
                        P16(desc, d + 44, free[i] >> 16);
                        P16(desc, d + 46, unused >> 16);
                        if (g.Csum) P16(desc, d + 50, unused >> 16);
                    }
                    if (!uninit)
                    {
                        // The block bitmap; its checksum covers the bits of a full group.
                        var bm = map.Bitmap(i);
                        // The returned array may be shared with other groups, and it is only read
                        // from here on.
                        Put(bbm[i], bm);
                        if (g.Csum)
                        {
                            // The checksum covers Bpg / 8 bytes, so the padding bytes of the block
                            // are left out.
                            var c = Crc32c.Raw(seed, bm, 0, g.Bpg / 8);
                            P16(desc, d + 24, c & 0xffff);
                            if (g.Is64) P16(desc, d + 56, c >> 16);
                        }
                    }
                    if (!itUninit)
                    {
                        // The inode bitmap: group 0 has inodes 1 to 11 in use, and the bits
                        // past a group's inodes are set.
                        var ib = i == 0 ? null : emptyInodeBitmap;
                        // Groups other than 0 all have the same empty inode bitmap, so it is built
                        // once and reused. The bits from Ipg to the end of the block are set.
                        if (ib == null)
                        {
                            ib = new byte[g.Bs];
                            if (i == 0) for (var x = 0; x < Geo.FirstIno; x++) ib[x >> 3] |= (byte)(1 << (x & 7));
                            for (var x = g.Ipg; x < g.Bs * 8L; x++) ib[x >> 3] |= (byte)(1 << (x & 7));
                            if (i != 0) emptyInodeBitmap = ib;
                        }
                        Put(ibm[i], ib);
                        if (g.Csum)
                        {
                            // The checksum covers Ipg / 8 bytes.
                            var c = Crc32c.Raw(seed, ib, 0, g.Ipg / 8);
                            P16(desc, d + 26, c & 0xffff);
                            if (g.Is64) P16(desc, d + 58, c >> 16);
                        }
                    }
                    if (g.Csum)
                    {
                        // crc32c from the UUID seed over the 4-byte little-endian group number
                        // and the descriptor, its own two bytes still zero.
                        var b = new byte[4]; P32(b, 0, i);
                        // This must come after the bitmap checksums are stored in the descriptor,
                        // since they are part of the bytes hashed.
                        var c = Crc32c.Raw(seed, b, 0, 4);
                        c = Crc32c.Raw(c, desc, d, g.DescSize);
                        P16(desc, d + 30, c & 0xffff);
                    }
                }

                // The first inodes of group 0; without checksums the rest of group 0's inode
                // table and every other group's are zeroed.
                var first = FirstInodes();
                // Without checksums, every inode table is zeroed on disk, except the blocks that
                // hold inodes 1 to 11. With checksums, the tables past those blocks are not
                // written at all.
                var fb = first.Length / g.Bs;
                Put(itab[0], first);
                if (!g.Csum)
                {
                    Zero(itab[0] + fb, g.Ibpg - fb);
                    for (var i = 1L; i < g.Groups; i++) Zero(itab[i], g.Ibpg);
                }

                Put(rootBlock, RootDirBlock());
                for (var i = 0; i < lpfBlocks.Count; i++) Put(lpfBlocks[i], LpfDirBlock(i == 0));

                if (g.Journal)
                {
                    // The journal superblock goes in the first journal block, and every other
                    // journal block is zeroed.
                    var journalFirst = g.Extents ? jExt[0].P : jData[0];
                    Put(journalFirst, JournalSuper());
                    if (g.Extents)
                    {
                        // The rest of the journal is zeroed.
                        for (var i = 0; i < jExt.Count; i++)
                        {
                            if (i == 0) Zero(jExt[0].P + 1, jExt[0].N - 1);
                            else Zero(jExt[i].P, jExt[i].N);
                        }
                        if (jEtb >= 0) Put(jEtb, JournalLeaf());
                    }
                    else
                    {
                        // Merges contiguous data blocks into single zero runs, starting at index
                        // 1, since index 0 holds the journal superblock. The first Zero call has a
                        // count of 0 and adds nothing. For example, blocks 1001, 1002 and 1005
                        // give runs (1001, 2) and (1005, 1).
                        long run = -1, rl = 0;
                        for (var i = 1; i < jData.Count; i++)
                        {
                            if (run >= 0 && jData[i] == run + rl) rl++;
                            else { Zero(run, rl); run = jData[i]; rl = 1; }
                        }
                        Zero(run, rl);
                        foreach (var ind in jInd)
                        {
                            var b = new byte[g.Bs];
                            for (var i = 0; i < ind.Value.Length; i++) P32(b, 4 * i, ind.Value[i]);
                            Put(ind.Key, b);
                        }
                    }
                }

                // The primary superblock region starts at byte 0 and covers blocks 0 and 1 with
                // 1024-byte blocks, or block 0 otherwise, and is at least one sector. For example,
                // 1024-byte blocks on 4096-byte sectors give 4096 bytes.
                var sb = g.Bs == 1024 ? 2L : 1;
                sbBytes = Math.Max(sb * g.Bs, sec);

                // The total is summed before the backups are planned, because the backups store
                // the kilobyte count taken from it. The backup superblocks and descriptor tables
                // the next loop will add are counted here in advance. Group 0's superblock is
                // already inside sbBytes.
                total = sbBytes;
                totalZeros = 0;
                foreach (var w in wipes) { total += w[1] - w[0]; totalZeros += w[1] - w[0]; }
                foreach (var it in items)
                {
                    total += it.Count * g.Bs;
                    if (it.Data == null) totalZeros += it.Count * g.Bs;
                }
                for (var i = 0L; i < g.Groups; i++)
                    if (g.HasSuper(i)) total += (i == 0 ? 0 : g.Bs) + g.DescBlocks * g.Bs;

                // The kilobytes written, as ext4 records them.
                kbytes = g.Kind == ExtKind.Ext4 ? 1 + (total >> 10) : 0;

                // The backup superblocks and the group descriptor tables.
                for (var i = 0L; i < g.Groups; i++)
                {
                    // Each group with a superblock copy gets a full block holding the 1024-byte
                    // superblock, then the descriptor table. Group 0 gets only the descriptors, as
                    // its superblock goes in the prefix.
                    if (!g.HasSuper(i)) continue;
                    var gf = g.GroupFirst(i);
                    if (i != 0)
                    {
                        var backup = new byte[g.Bs];
                        Buffer.BlockCopy(Superblock(freeTotal, kbytes, i), 0, backup, 0, 1024);
                        Put(gf, backup);
                    }
                    Put(gf + 1, desc);
                }

                // Items are sorted by block and none may start before the end of the previous one
                // or inside the primary region, which Emit writes last. Wipes are not checked,
                // since Emit writes them first and the items overwrite them.
                items.Sort(delegate (Item x, Item y) { return x.Block.CompareTo(y.Block); });
                var prev = sb;
                foreach (var it in items)
                {
                    if (it.Block < prev) throw new FsError("Internal error: two parts of the new file system overlap (block " + it.Block + ").");
                    prev = it.Block + it.Count;
                }
                if (prev > g.Blocks) throw new FsError("Internal error: the new file system would end past its last block.");

                // The plan must add up to the total it promises.
                var written = 0L;
                // Recounts the final plan and checks it against the total that went into the
                // kilobyte count.
                foreach (var it in items) written += it.Count * g.Bs;
                foreach (var w in wipes) written += w[1] - w[0];
                if (written + sbBytes != total)
                    throw new FsError("Internal error: the write plan does not add up.");
                return Result(total, totalZeros);
            }

            ExtResult Result(long written, long zeros)
            {
                var r = new ExtResult();
                r.Kind = g.Kind;
                r.BlockSize = g.Bs;
                r.Blocks = g.Blocks;
                r.Groups = g.Groups;
                r.Inodes = g.Inodes;
                r.InodesPerGroup = g.Ipg;
                r.FreeBlocks = freeTotal;
                r.JournalBlocks = g.JournalBlocks;
                r.ReservedBlocks = g.Reserved;
                r.Features = g.FeatureText();
                // Without a UUID in the options, the random one is turned back into a Guid by
                // reversing the byte swap RfcBytes made.
                r.Uuid = o.Uuid ?? new Guid(new[] { uuid[3], uuid[2], uuid[1], uuid[0], uuid[5], uuid[4],
                    uuid[7], uuid[6], uuid[8], uuid[9], uuid[10], uuid[11], uuid[12], uuid[13], uuid[14], uuid[15] });
                r.BytesWritten = written;
                r.ZeroBytesWritten = zeros;
                return r;
            }

            public ExtResult Emit(IBlockTarget t)
            {
                var result = new ExtResult();
                var w = new Writer(t, total, o.Progress, result);
                // The target must still reach the end of the tail wipe.
                if (t.Length - t.Length % t.SectorSize < wipes[1][1])
                    throw new FsError("Internal error: the target is not the size the plan was made for.");
                // Wipes go first and are flushed before any item is written. Items that overlap a
                // wipe, such as the group 1 superblock region, are therefore written after it.
                foreach (var wipe in wipes) w.Zero(wipe[0], wipe[1] - wipe[0]);
                w.Flush();
                foreach (var it in items)
                {
                    if (it.Data == null) w.Zero(it.Block * g.Bs, it.Count * g.Bs);
                    else w.Data(it.Block * g.Bs, it.Data, it.Offset, (int)(it.Count * g.Bs));
                }
                w.Flush();
                // The primary superblock goes last, at byte 1024 of the first blocks.
                var prefix = new byte[sbBytes];
                // The primary superblock is written last, inside a zeroed region. For example,
                // with 4096-byte blocks the region's bytes 0 to 1023 and 2048 to 4095 are zeros.
                // With 1024-byte blocks, block 0 is zeros and block 1 holds the superblock.
                Buffer.BlockCopy(Superblock(freeTotal, kbytes, 0), 0, prefix, 1024, 1024);
                w.Data(0, prefix, 0, prefix.Length);
                w.Flush();
                // Reports the bytes the Writer actually counted, not the planned total.
                return Result(result.BytesWritten, result.ZeroBytesWritten);
            }

            sealed class Item
            {
                /// <summary>
                /// One run of the plan: Count blocks from Block, taken from Data at Offset, or
                /// zeros when Data is null.
                /// </summary>
                public long Block;
                public long Count;
                public byte[] Data;        // null for a run to write as zeros
                public int Offset;
            }
        }

        // Writes to the target: consecutive data is gathered in a 1 MiB buffer, zeros go out
        // in pieces of up to 1 MiB, and progress is reported every 8 MiB and at each flush.
        sealed class Writer
        {
            /// <summary>
            /// res counts the bytes written as they go out. buf holds pending data that starts at
            /// byte bufAt, which is -1 when buf is empty.
            /// </summary>
            readonly IBlockTarget t;
            readonly long total;
            readonly Action<long, long> progress;
            readonly ExtResult res;
            readonly byte[] buf = new byte[MiB];
            readonly byte[] zeros = new byte[MiB];
            long bufAt = -1;
            int bufLen;
            long lastReport;

            public Writer(IBlockTarget t, long total, Action<long, long> progress, ExtResult res)
            {
                this.t = t;
                this.total = total;
                this.progress = progress;
                this.res = res;
            }

            void Report(bool always = false)
            {
                if (progress == null) return;
                // Reports only after 8 MiB more have been written or when the total is reached,
                // unless asked to always report.
                if (!always && res.BytesWritten - lastReport < 8 * MiB && res.BytesWritten != total) return;
                lastReport = res.BytesWritten;
                progress(res.BytesWritten, total);
            }

            void Drain()
            {
                if (bufLen == 0) return;
                // FsWrite.At is given the buffered bytes at their offset before the counters move
                // on.
                FsWrite.At(t, bufAt, buf, 0, bufLen);
                res.BytesWritten += bufLen;
                bufLen = 0;
                bufAt = -1;
                Report();
            }

            public void Data(long offset, byte[] data, int index, int count)
            {
                while (count > 0)
                {
                    // Data joins the buffer only when it continues the buffered bytes exactly and
                    // there is room. Otherwise the buffer is written first. For example, 1.5 MiB
                    // written in one contiguous call fills the buffer with 1 MiB, drains it, then
                    // buffers the last 0.5 MiB.
                    if (bufLen > 0 && (bufAt + bufLen != offset || bufLen == buf.Length)) Drain();
                    if (bufLen == 0) bufAt = offset;
                    var n = Math.Min(count, buf.Length - bufLen);
                    Buffer.BlockCopy(data, index, buf, bufLen, n);
                    bufLen += n; offset += n; index += n; count -= n;
                }
            }

            public void Zero(long offset, long count)
            {
                if (count <= 0) return;
                // Pending data is written before the zeros, so the writes keep the order the
                // caller gave.
                Drain();
                while (count > 0)
                {
                    // One shared 1 MiB zero buffer is reused for every piece.
                    var n = (int)Math.Min(count, zeros.Length);
                    FsWrite.At(t, offset, zeros, 0, n);
                    res.BytesWritten += n;
                    res.ZeroBytesWritten += n;
                    offset += n; count -= n;
                    Report();
                }
            }

            public void Flush()
            {
                // Writes any buffered data, flushes the target, and always reports progress.
                Drain();
                t.Flush();
                Report(true);
            }
        }

        struct Extent
        {
            /// <summary>
            /// PutExtent writes L as the 32-bit field at offset 0, N as the 16-bit field at 4, and
            /// P split across offsets 6 and 8.
            /// </summary>
            public long L, P, N;
        }
    }
}
