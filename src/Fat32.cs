using System;
using System.Text;
using static Galnevan.FatFs;

namespace Galnevan {
  // FAT32 written by this program: for partitions above 32 GiB, which Format-Volume refuses, and
  // for a superfloppy (one FAT32 over the whole stick, no partition table). 32 reserved sectors
  // hold the boot sector, FSInfo and their backups at 6 and 7; then two tables, then the clusters,
  // the first of which is the root directory.
  public static class Fat32 {
    // From 65525 clusters it is FAT32; entries are 28 bits, and the checkers stop a little below.
    public const long MinClusters = 65525, MaxClusters = 0x0FFFFFF0;
    const uint Reserved = 32, RootCluster = 2;

    // Why a partition can't be FAT32, or null when it fits. Cluster 0 is the default size.
    public static string Problem(long bytes, int sector, long cluster) {
      try {
        Plan(bytes, sector, new FatOptions { ClusterBytes = (uint)Math.Min(Math.Max(0, cluster), uint.MaxValue) });
        return null;
      } catch (FsError e) {
        return e.Message;
      }
    }

    // The cluster Format uses when none is asked for; the cut points are decimal, as in the
    // window's table (MainWindow.DefaultCluster).
    public static uint DefaultCluster(long bytes) {
      return bytes <= 64 * Sizes.MB ? 512U : bytes <= 128 * Sizes.MB ? 1024U : bytes <= 256 * Sizes.MB ? 2048U :
             bytes <= 8 * Sizes.GB ? 4096U : bytes <= 16 * Sizes.GB ? 8192U : bytes <= 32 * Sizes.GB ? 16384U : 32768U;
    }

    // The layout for `bytes` bytes in `sector`-byte sectors: the cluster size and the table size.
    public static Layout Plan(long bytes, int sector, FatOptions o) {
      switch (sector) { case 512: case 1024: case 2048: case 4096: break;
        default: throw new FsError("FAT32 needs 512, 1024, 2048 or 4096 byte sectors."); }
      long total = bytes / sector;
      if (total > uint.MaxValue) throw new FsError("The partition is too large for FAT32. Make it smaller, or choose exFAT.");
      uint cluster = o.ClusterBytes;
      if (cluster > 0) {
        if (cluster % (uint)sector != 0 || (cluster & (cluster - 1)) != 0 || cluster > 65536)
          throw new FsError("The FAT32 cluster size must be a power of two, a whole number of sectors and at most 64 KB.");
      } else {
        // The default, but never below a sector, and smaller while it leaves too few clusters.
        cluster = Math.Max(DefaultCluster(bytes), (uint)sector);
        while (cluster > sector && Clusters(total, cluster / (uint)sector, sector, out _) < MinClusters) cluster /= 2;
      }
      uint spc = cluster / (uint)sector;
      long clusters = Clusters(total, spc, sector, out uint fatSectors);
      if (clusters < MinClusters)
        throw new FsError("The partition is too small for FAT32 (it needs 65525 clusters: about 33 MB at least, more with larger clusters or sectors). Choose FAT.");
      if (clusters > MaxClusters)
        throw new FsError("Too many clusters for FAT32. Choose a larger cluster size.");
      return new Layout { Sector = (uint)sector, Spc = spc, FatSectors = fatSectors, TotalSectors = (uint)total,
        DataStart = Reserved + 2 * fatSectors, Clusters = (uint)clusters };
    }

    // The clusters that fit with tables big enough for them, found by iteration as in FatFs.Plan.
    static long Clusters(long total, uint spc, int sector, out uint fatSectors) {
      fatSectors = 1;
      long clusters = 0;
      for (int pass = 0; pass < 64; pass++) {
        long data = Reserved + 2L * fatSectors;
        if (data + spc > total) return 0;
        clusters = (total - data) / spc;
        // Four bytes an entry, the two reserved entries included.
        long need = ((clusters + 2) * 4 + sector - 1) / sector;
        if (need <= fatSectors) break;
        fatSectors = (uint)need;
      }
      return clusters;
    }

    // Writes FAT32 over the whole target; hidden sectors are its offset on the disk, 0 for a
    // superfloppy.
    public static Layout Make(IBlockTarget t, FatOptions o) {
      Layout L = Plan(t.Length, t.SectorSize, o);
      int sec = (int)L.Sector;
      string label = Label11(o.Label);
      DateTime now = o.Now ?? DateTime.Now;
      uint serial = o.Serial ?? ((uint)now.Ticks ^ (uint)(now.Ticks >> 32) ^ (uint)Environment.TickCount);

      // --- boot sector with the FAT32 BIOS Parameter Block ---
      var boot = new byte[sec];
      boot[0] = 0xEB; boot[1] = 0x58; boot[2] = 0x90;     // jump past the parameter block to 0x5A
      Encoding.ASCII.GetBytes("MSWIN4.1").CopyTo(boot, 3);
      W16(boot, 11, (ushort)sec);
      boot[13] = (byte)L.Spc;
      W16(boot, 14, (ushort)Reserved);
      boot[16] = 2;                                       // tables
      boot[21] = 0xF8;                                    // fixed media
      W16(boot, 24, 63); W16(boot, 26, 255);              // sectors and heads per track
      W32(boot, 28, (uint)(t.DiskOffset / sec));          // hidden sectors before the partition
      W32(boot, 32, L.TotalSectors);
      W32(boot, 36, L.FatSectors);
      W32(boot, 44, RootCluster);
      W16(boot, 48, 1);                                   // FSInfo sector
      W16(boot, 50, 6);                                   // backup boot sector
      boot[64] = 0x80; boot[66] = 0x29;                   // drive number, signature
      W32(boot, 67, serial);
      Encoding.ASCII.GetBytes(label == "" ? "NO NAME    " : label).CopyTo(boot, 71);
      Encoding.ASCII.GetBytes("FAT32   ").CopyTo(boot, 82);
      boot[90] = 0xCD; boot[91] = 0x18; boot[92] = 0xEB; boot[93] = 0xFE; // boot code: int 18h, then loop
      boot[510] = 0x55; boot[511] = 0xAA;

      // --- FSInfo: every cluster but the root's is free, the next free one follows it ---
      var info = new byte[sec];
      W32(info, 0, 0x41615252); W32(info, 484, 0x61417272);
      W32(info, 488, L.Clusters - 1); W32(info, 492, RootCluster + 1);
      W32(info, 508, 0xAA550000);

      // --- the tables: media byte, end of chain, and the root's one-cluster chain ---
      var fat = new byte[sec];
      W32(fat, 0, 0x0FFFFFF8); W32(fat, 4, 0x0FFFFFFF); W32(fat, 8, 0x0FFFFFFF);

      // --- the label sits in the root directory ---
      var root = new byte[sec];
      if (label != "") {
        Encoding.ASCII.GetBytes(label).CopyTo(root, 0);
        root[11] = 0x08;                                  // volume name
        W16(root, 22, (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2)));
        W16(root, 24, (ushort)((Math.Max(1980, now.Year) - 1980 << 9) | (now.Month << 5) | now.Day));
      }
      // --- make the whole stick empty as FatFs does: the tables and the root cluster, at least
      //     the first meg, and the last meg ---
      long end = t.Length - t.Length % sec;
      long head = Math.Min(end, Math.Max(((long)L.DataStart + L.Spc) * sec, Sizes.MiB));
      FsWrite.Zero(t, 0, head);
      long tail = Math.Min(Sizes.MiB, end - head);
      tail -= tail % sec;
      if (tail > 0) FsWrite.Zero(t, end - tail, tail);
      FsWrite.At(t, 1L * sec, info);
      FsWrite.At(t, 7L * sec, info);
      FsWrite.At(t, 6L * sec, boot);
      FsWrite.At(t, Reserved * sec, fat);
      FsWrite.At(t, ((long)Reserved + L.FatSectors) * sec, fat);
      FsWrite.At(t, L.DataStart * sec, root);
      // The boot sector goes last, after everything it describes is already on disk.
      FsWrite.At(t, 0, boot);
      t.Flush();
      return L;
    }

    public sealed class Layout {
      public uint Sector, Spc, FatSectors, TotalSectors, DataStart, Clusters;
      public long ClusterBytes => Spc * (long)Sector;
    }
  }
}
