using System;

namespace Galnevan
{
    // The options and results of the own FAT12/16 and ext2/3/4 writers. HfsOptions and HfsLayout
    // stand at the end of FatFs.cs.
    public sealed class FatOptions
    {
        /// <summary>Auto picks FAT12 below 16 MiB, else FAT16.</summary>
        public FatKind Kind;
        /// <summary>0 means the smallest cluster that fits.</summary>
        public uint ClusterBytes;
        public string Label = "";
        /// <summary>The time stamped on the label; null means now.</summary>
        public DateTime? Now;
        /// <summary>Null means a serial mixed from the clock.</summary>
        public uint? Serial;
    }

    public sealed class ExtOptions
    {
        public ExtKind Kind;
        public string Label = "";
        /// <summary>0 picks 1 KiB below 512 MiB, else 4 KiB.</summary>
        public int BlockSize;
        public double ReservedPercent = 5;
        public bool Use64Bit;
        /// <summary>Bytes per inode; 0 picks it from the size.</summary>
        public long InodeRatio;
        /// <summary>0 picks the journal size from the size of the file system.</summary>
        public long JournalMiB;
        /// <summary>Null means random.</summary>
        public Guid? Uuid, HashSeed;
        /// <summary>Null means the UTC clock.</summary>
        public Func<DateTime> Now;
        public uint RootUid, RootGid;
        /// <summary>Bytes done and bytes in all, as the writer goes.</summary>
        public Action<long, long> Progress;
    }

    public sealed class ExtResult
    {
        public ExtKind Kind;
        public int BlockSize, InodesPerGroup;
        public long Blocks, Groups, Inodes, FreeBlocks, JournalBlocks, ReservedBlocks;
        public string Features = "";
        public Guid Uuid;
        /// <summary>Every byte written, zeros included.</summary>
        public long BytesWritten, ZeroBytesWritten;
    }
}
