using System;
using System.Text;

namespace Galnevan {
  // FAT12 and FAT16: a boot sector that holds the BIOS Parameter Block, two file
  // allocation tables, then a fixed root directory and the data after.
  public static class FatFs {
    // In clusters: up to this many it is FAT12, from 4085 FAT16.
    public const int Fat12MaxClusters = 4084;
    public const int Fat16MinClusters = 4085, Fat16MaxClusters = 65524;

    // The largest partition FAT16 holds at the given cluster size: 65524
    // clusters after the boot sector, two full tables and a 512-entry root
    // directory.
    public static long Fat16Limit(int sector, uint clusterBytes = 32768) {
      // Two bytes per entry for 65524 clusters plus the two reserved entries, rounded up to whole
      // sectors; the root takes 512 entries of 32 bytes.
      long fatSectors = (65526L * 2 + sector - 1) / sector;
      long rootSectors = (16384L + sector - 1) / sector;
      return (1L + 2 * fatSectors + rootSectors) * sector + (long)Fat16MaxClusters * clusterBytes;
    }

    // Why a size is refused, or null when it fits.
    public static string Check(long bytes, int sector, FatOptions o) {
      try {
        Plan(bytes, sector, o);
        return null;
      } catch (FsError e) {
        return e.Message;
      }
    }

    // The layout for a partition of `bytes` bytes in `sector`-byte sectors:
    // FAT12 or FAT16, the smallest cluster size that fits, and the root
    // directory size.
    public static Layout Plan(long bytes, int sector, FatOptions o) {
      switch (sector) { case 512: case 1024: case 2048: case 4096: break;
        default: throw new FsError("FAT needs 512, 1024, 2048 or 4096 byte sectors."); }
      long total = bytes / sector;
      if (total > uint.MaxValue) throw new FsError("The partition is too large for FAT.");
      // Auto picks FAT12 below 16 MB and FAT16 from there.
      var kind = o.Kind == FatKind.Auto ? (bytes < 16 * Sizes.MiB ? FatKind.Fat12 : FatKind.Fat16) : o.Kind;
      // With 64 KB clusters FAT16 can address no more, whatever the options say.
      if (kind == FatKind.Fat16 && bytes > Fat16Limit(sector, 65536))
        throw new FsError("FAT (FAT16) holds at most 4 GB. Make the partition smaller, or choose FAT32 or exFAT.");
      // Between the 32 KB and 64 KB limits only an explicit 64 KB cluster size is accepted.
      if (kind == FatKind.Fat16 && bytes > Fat16Limit(sector) && o.ClusterBytes != 65536)
        throw new FsError("FAT (FAT16) holds at most 2 GB (above that it needs 64 KB clusters, which only Windows reads). Make the partition 2 GB or smaller.");
      uint maxBytes = o.ClusterBytes == 65536 ? 65536U : 32768U;
      uint[] trySpc;
      if (o.ClusterBytes > 0) {                           // a size the user insists on
        if ((o.ClusterBytes % (uint)sector) != 0 || (o.ClusterBytes & (o.ClusterBytes - 1)) != 0 || o.ClusterBytes > 65536)
          throw new FsError("The cluster size must be a power of two, a whole number of sectors and at most 64 KB.");
        trySpc = new[] { o.ClusterBytes / (uint)sector };
      } else {                                            // the smallest one that fits
        var l = new System.Collections.Generic.List<uint>();
        for (uint clusterBytes = (uint)sector; clusterBytes <= maxBytes; clusterBytes *= 2) l.Add(clusterBytes / (uint)sector);
        trySpc = l.ToArray();
      }
      // Small FAT12 volumes get 224 root entries, everything else 512.
      uint rootEntries = (uint)(kind == FatKind.Fat12 && bytes <= 4 * Sizes.MiB ? 224 : 512);
      uint rootSectors = (uint)(((long)rootEntries * 32 + sector - 1) / sector);
      // Rounds the entry count to fill whole sectors, e.g. 224 entries in 4096-byte sectors take 1
      // sector, which holds 128 entries.
      rootEntries = rootSectors * (uint)sector / 32;     // exact, so writing follows the same arithmetic
      string problem = null;
      foreach (uint spc in trySpc) {
        // The boot sector holds sectors per cluster in one byte, so 128 is the largest value used.
        if (spc > 128) continue;
        // The FAT size supporting `clusters` clusters, found by iteration: it
        // sets where the data starts, which sets how many clusters fit, which
        // can change the FAT size. The fixed point is reached in a few passes.
        uint fatSectors = 1;
        ulong clusters = 0;
        for (int pass = 0; pass < 64; pass++) {
          long data = 1 + 2L * fatSectors + rootSectors;
          // The tables and root alone fill the partition, so no clusters remain.
          if (data >= total) { clusters = 0; break; }
          clusters = (ulong)((total - data) / spc);
          // FAT12 packs two entries into three bytes, e.g. 100 clusters give (102 * 3 + 1) / 2 =
          // 153 bytes.
          ulong fatBytes = kind == FatKind.Fat12 ? ((clusters + 2) * 3 + 1) / 2 : (clusters + 2) * 2;
          uint need = (uint)((fatBytes + (ulong)sector - 1) / (ulong)sector);
          // The FAT only ever grows between passes, so stopping once it stops growing leaves a
          // table big enough for the clusters counted.
          if (need <= fatSectors) break;
          fatSectors = need;
        }
        if (clusters == 0) { problem = "The partition is too small for FAT."; continue; }
        if (kind == FatKind.Fat12 && clusters > Fat12MaxClusters)        { problem = "The partition is too large for FAT12 (about 127 MB at most). Choose FAT (FAT16)."; continue; }
        if (kind == FatKind.Fat16 && clusters > Fat16MaxClusters)        { problem = "The partition is too large for FAT16 with this cluster size."; continue; }
        // This is a break, not a continue: larger clusters only give fewer clusters, so no later
        // size can reach the FAT16 minimum.
        if (kind == FatKind.Fat16 && clusters < Fat16MinClusters)        { problem = "The partition is too small for FAT16 (about 2 MB at least, more with large clusters). Choose FAT12.";  break; }
        return new Layout { Kind = kind, Sector = (uint)sector, Spc = spc, RootEntries = rootEntries,
          RootSectors = rootSectors, FatSectors = fatSectors, TotalSectors = (uint)total,
          DataStart = 1 + 2 * fatSectors + rootSectors, Clusters = (uint)clusters };
      }
      throw new FsError(problem ?? "This size cannot get FAT.");
    }

    public static Layout Make(IBlockTarget t, FatOptions o) {
      Layout L = Plan(t.Length, t.SectorSize, o);
      int sec = (int)L.Sector;
      string label = Label11(o.Label);
      DateTime now = o.Now ?? DateTime.Now;
      // Without a given serial, mixes both halves of the clock ticks with the tick count.
      uint serial = o.Serial ?? ((uint)now.Ticks ^ (uint)(now.Ticks >> 32) ^ (uint)Environment.TickCount);

      // --- boot sector with the BIOS Parameter Block ---
      var boot = new byte[sec];
      boot[0] = 0xEB; boot[1] = 0x3C; boot[2] = 0x90;     // jump past the parameter block to 0x3E
      Encoding.ASCII.GetBytes("MSWIN4.1").CopyTo(boot, 3);
      W16(boot, 11, (ushort)sec);
      boot[13] = (byte)L.Spc;
      W16(boot, 14, (ushort)L.Reserved);
      boot[16] = (byte)L.Fats;
      W16(boot, 17, (ushort)L.RootEntries);
      // The 16-bit total field is used below 65536 sectors; otherwise the 32-bit field at offset
      // 32 carries it.
      if (L.TotalSectors < 65536) W16(boot, 19, (ushort)L.TotalSectors); else W32(boot, 32, L.TotalSectors);
      boot[21] = 0xF8;                                    // fixed media
      W16(boot, 22, (ushort)L.FatSectors);
      W16(boot, 24, 63); W16(boot, 26, 255);              // sectors and heads per track
      // Counts the sectors between the start of the disk and this partition.
      W32(boot, 28, (uint)(t.DiskOffset / sec));          // hidden sectors before the partition
      boot[36] = 0x80; boot[38] = 0x29;                   // drive number, signature
      W32(boot, 39, serial);
      // An empty label is written as the padded string "NO NAME".
      Encoding.ASCII.GetBytes(label == "" ? "NO NAME    " : label).CopyTo(boot, 43);
      Encoding.ASCII.GetBytes(L.Kind == FatKind.Fat12 ? "FAT12   " : "FAT16   ").CopyTo(boot, 54);
      boot[62] = 0xCD; boot[63] = 0x18; boot[64] = 0xEB; boot[65] = 0xFE; // boot code: int 18h, then loop
      boot[510] = 0x55; boot[511] = 0xAA;

      // --- the two tables: media byte and the end of chain in the first entries ---
      var fat = new byte[sec];
      // The first entry carries the media byte 0xF8 to match offset 21; the rest of the first two
      // entries is all ones.
      if (L.Kind == FatKind.Fat12) { fat[0] = 0xF8; fat[1] = 0xFF; fat[2] = 0xFF; }
      else { fat[0] = 0xF8; fat[1] = 0xFF; fat[2] = 0xFF; fat[3] = 0xFF; }

      // --- the label sits in the root directory ---
      var root = new byte[sec];
      if (label != "") {
        Encoding.ASCII.GetBytes(label).CopyTo(root, 0);
        root[11] = 0x08;                                  // volume name
        // DOS time packs hours, minutes and seconds halved into 16 bits, so odd seconds round
        // down.
        W16(root, 22, (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2)));
        // DOS dates count years from 1980, so earlier clocks are clamped to 1980.
        W16(root, 24, (ushort)((Math.Max(1980, now.Year) - 1980 << 9) | (now.Month << 5) | now.Day));
      }
      // --- make the whole stick empty: zero everywhere a signature or a table
      //     may lie, then write what holds the file system ---
      // The first meg, or up to the end of the first cluster if that is further,
      // and the last meg of the partition.
      long head = Math.Min(t.Length, Math.Max(((long)L.DataStart + L.Spc) * sec, Sizes.MiB));
      FsWrite.Zero(t, 0, head);
      // The tail stops at the head, so the two cleared ranges never overlap, and it is cut to
      // whole sectors.
      long tail = Math.Min(Sizes.MiB, t.Length - head);
      tail -= tail % sec;
      if (tail > 0) FsWrite.Zero(t, t.Length - tail, tail);
      FsWrite.At(t, L.Reserved * sec, fat);
      FsWrite.At(t, (L.Reserved + L.FatSectors) * sec, fat);
      FsWrite.At(t, (L.Reserved + 2L * L.FatSectors) * sec, root);
      // The boot sector goes last, after everything it describes is already on disk.
      FsWrite.At(t, 0, boot);
      t.Flush();
      return L;
    }

    public static string Label11(string e) {
      var s = new StringBuilder();
      string up = (e ?? "").ToUpperInvariant();
      foreach (char c in up) {
        // Å, Ä and Ö fold to plain letters; any other character outside A-Z, 0-9, '-', '_' and
        // space is dropped.
        char m = c == 'Å' || c == 'Ä' ? 'A' : c == 'Ö' ? 'O' : c;
        if ((m >= 'A' && m <= 'Z') || (m >= '0' && m <= '9') || m == '-' || m == '_' || m == ' ') s.Append(m);
        if (s.Length == 11) break;
      }
      string t = s.ToString().TrimEnd();
      // Trailing spaces are trimmed first, so a label of only spaces becomes empty; any other
      // result is padded to the 11 bytes a FAT label takes.
      return t == "" ? "" : t.PadRight(11);
    }

    /// <summary>
    /// FAT fields are little-endian.
    /// </summary>
    internal static void W16(byte[] b, int i, ushort v) { b[i] = (byte)v; b[i + 1] = (byte)(v >> 8); }
    internal static void W32(byte[] b, int i, uint v)   { b[i] = (byte)v; b[i + 1] = (byte)(v >> 8); b[i + 2] = (byte)(v >> 16); b[i + 3] = (byte)(v >> 24); }

    public sealed class Layout {
      public FatKind Kind;
      public uint Sector, Spc, Reserved = 1, Fats = 2, RootEntries, FatSectors, RootSectors, TotalSectors, DataStart, Clusters;
      public long ClusterBytes => Spc * (long)Sector;
    }
  }

  public sealed class HfsOptions {
    public string Label = "Untitled";
    public int BlockSize;
    public DateTimeOffset? Now;

    public bool Journaled = true;
    public bool CaseSensitive;
    public ulong? VolumeId;
  }

  public sealed class HfsLayout {
    public long Bytes;
    public int Sector, BlockSize;
    public bool Journaled, CaseSensitive;
    public uint TotalBlocks, FreeBlocks, NextAllocation, NextCatalogId;
    public uint BitmapStart, BitmapBlocks;
    public uint JournalInfoBlock, JournalStart, JournalBlocks;
    public long JournalBytes;
    public uint ExtentsStart, ExtentsBlocks;
    public uint AttributesStart, AttributesBlocks;
    public uint CatalogStart, CatalogBlocks;
    public int ExtentsNodeSize, AttributesNodeSize, CatalogNodeSize;
    public uint DataClump, RsrcClump;
    public long BytesZeroed, BytesWritten;
    public string Name = "";
  }
}
