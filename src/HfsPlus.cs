using System;
using System.Collections.Generic;
using System.Text;

namespace Galnevan {
  // HFS+ (Mac OS Extended, journaled), laid out as Apple's volume format describes it: boot blocks
  // and the volume header in the first 1536 bytes, then the allocation bitmap, the journal info
  // block and the journal, the extents overflow, catalog and attributes B-trees, and the alternate
  // volume header 1024 bytes before the end. Every field is big-endian.
  public static class HfsPlus {
    const long MiB = 1L << 20;
    // Nodes in the three B-trees; the header node's map covers (nodeSize - 256) * 8 nodes, which the
    // tree sizes below stay under.
    const int ExtentsNode = 4096, CatalogNode = 8192, AttributesNode = 8192;
    const uint RootParent = 1, RootFolder = 2, FirstUserId = 16;

    // 4 KB, as newfs_hfs gives, doubled only where 32-bit block numbers would not reach the end.
    public static int DefaultBlockSize(long bytes) {
      int bs = 4096;
      while (bytes / bs > uint.MaxValue) bs *= 2;
      return bs;
    }

    // A volume name HFS+ takes: no colons or control characters, at most 255 UTF-16 units once
    // decomposed, as it is stored.
    public static string Label(string name) {
      var s = new StringBuilder();
      foreach (char c in name ?? "") if (c != ':' && !char.IsControl(c)) s.Append(c);
      string t = s.ToString().Trim();
      while (t.Length > 0 && t.Normalize(NormalizationForm.FormD).Length > 255)
        t = t.Substring(0, t.Length - (t.Length > 1 && char.IsLowSurrogate(t[t.Length - 1]) ? 2 : 1));
      return t;
    }

    // Why a size is refused, or null when it fits.
    public static string Check(long bytes, int sector, HfsOptions o) {
      try {
        Plan(bytes, sector, o);
        return null;
      } catch (FsError e) {
        return e.Message;
      }
    }

    public static HfsLayout Plan(long bytes, int sector, HfsOptions o) {
      o = o ?? new HfsOptions();
      switch (sector) { case 512: case 1024: case 2048: case 4096: break;
        default: throw new FsError("HFS+ needs 512, 1024, 2048 or 4096 byte sectors."); }
      bytes -= bytes % sector;
      // The journal alone takes 8 MB, so a journaled volume below 32 MB would be mostly journal.
      if (bytes < (o.Journaled ? 32 * MiB : MiB)) throw new FsError(o.Journaled
        ? "The partition is too small for HFS+ (it needs at least 32 MB)." : "The partition is too small for HFS+ (it needs at least 1 MB).");
      int bs = o.BlockSize > 0 ? o.BlockSize : DefaultBlockSize(bytes);
      if ((bs & (bs - 1)) != 0 || bs < sector || bs > 65536)
        throw new FsError("The HFS+ block size must be a power of two from the sector size up to 64 KB.");
      if (bytes / bs > uint.MaxValue) throw new FsError("The partition is too large for HFS+ with this block size.");
      var L = new HfsLayout { Bytes = bytes, Sector = sector, BlockSize = bs, Journaled = o.Journaled,
        CaseSensitive = o.CaseSensitive, TotalBlocks = (uint)(bytes / bs), Name = Name(o),
        ExtentsNodeSize = ExtentsNode, CatalogNodeSize = CatalogNode, AttributesNodeSize = AttributesNode,
        // Files grow in 64 KB steps by default, or one block where blocks are larger.
        DataClump = (uint)Math.Max(bs, 65536), RsrcClump = (uint)Math.Max(bs, 65536), NextCatalogId = FirstUserId };
      // The boot blocks and the volume header fill the first 1536 bytes; the bitmap starts in the
      // block after them and holds one bit a block.
      L.BitmapStart = (uint)((1536 + bs - 1) / bs);
      L.BitmapBlocks = Blocks((L.TotalBlocks + 7L) / 8, bs);
      uint next = L.BitmapStart + L.BitmapBlocks;
      if (o.Journaled) {
        // 8 MB and 8 MB more for every 100 GB, up to 512 MB, as newfs_hfs sizes it.
        L.JournalBytes = 8 * MiB * (1 + Math.Min(64, bytes / (100 * Sizes.GiB)));
        L.JournalInfoBlock = next;
        L.JournalStart = next + 1;
        L.JournalBlocks = Blocks(L.JournalBytes, bs);
        next = L.JournalStart + L.JournalBlocks;
      }
      // The catalog and attributes trees get a thousandth of the volume (256 KB to 64 MB), the
      // extents tree half of that.
      long tree = Math.Max(256 * 1024, Math.Min(64 * MiB, bytes >> 10));
      L.ExtentsStart = next;    L.ExtentsBlocks = Blocks(tree / 2, bs);  next += L.ExtentsBlocks;
      L.CatalogStart = next;    L.CatalogBlocks = Blocks(tree, bs);      next += L.CatalogBlocks;
      L.AttributesStart = next; L.AttributesBlocks = Blocks(tree, bs);   next += L.AttributesBlocks;
      L.NextAllocation = next;
      // The last block, which holds the alternate volume header, is in use as well.
      if (next >= L.TotalBlocks) throw new FsError("The partition is too small for HFS+.");
      L.FreeBlocks = L.TotalBlocks - next - 1;
      foreach (var w in Writes(L, o)) { L.BytesWritten += w.Len; if (w.Data == null) L.BytesZeroed += w.Len; }
      return L;
    }

    public static HfsLayout Make(IBlockTarget t, HfsOptions o) {
      o = o ?? new HfsOptions();
      HfsLayout L = Plan(t.Length, t.SectorSize, o);
      foreach (var w in Writes(L, o)) {
        if (w.Data == null) FsWrite.Zero(t, w.Off, w.Len); else FsWrite.At(t, w.Off, w.Data);
      }
      t.Flush();
      return L;
    }

    static string Name(HfsOptions o) {
      string n = Label(o.Label);
      return n == "" ? "Untitled" : n;
    }

    static uint Blocks(long bytes, int bs) => (uint)((bytes + bs - 1) / bs);

    // Everything Make writes, in order; Data null means zeros. Plan sums the same list, so what it
    // reports is what Make writes.
    static List<(long Off, long Len, byte[] Data)> Writes(HfsLayout L, HfsOptions o) {
      var w = new List<(long Off, long Len, byte[] Data)>();
      int bs = L.BlockSize, sec = L.Sector;
      long vol = L.Bytes;

      // --- no old file system left to be found: the first and the last meg zeroed first ---
      long head = Math.Min(vol, MiB);
      w.Add((0, head, null));
      long tail = Math.Min(MiB, vol - head);
      tail -= tail % sec;
      if (tail > 0) w.Add((vol - tail, tail, null));

      // --- the allocation bitmap: every block up to NextAllocation is in use, and the last ---
      long bmAt = L.BitmapStart * bs;
      w.Add((bmAt, L.BitmapBlocks * bs, null));
      var first = new byte[((L.NextAllocation + 7L) / 8 + bs - 1) / bs * bs];      // whole blocks
      for (uint b = 0; b < L.NextAllocation; b++) first[b >> 3] |= (byte)(0x80 >> (int)(b & 7));
      uint last = L.TotalBlocks - 1;
      long lastAt = last / 8 / bs * bs;
      if (lastAt < first.Length) first[last >> 3] |= (byte)(0x80 >> (int)(last & 7));
      w.Add((bmAt, first.Length, first));
      if (lastAt >= first.Length) {
        var end = new byte[bs];
        end[last / 8 - lastAt] = (byte)(0x80 >> (int)(last & 7));
        w.Add((bmAt + lastAt, bs, end));
      }

      DateTimeOffset now = o.Now ?? DateTimeOffset.Now;
      uint gmt = Date(now.UtcDateTime);

      // --- the journal info block and an empty journal (start == end) ---
      if (L.Journaled) {
        var jib = new byte[bs];
        B32(jib, 0, 1);                                     // the journal lies in this file system
        B64(jib, 36, L.JournalStart * (ulong)bs);
        B64(jib, 44, (ulong)L.JournalBytes);
        w.Add((L.JournalInfoBlock * bs, bs, jib));
        var jh = new byte[bs];
        B32(jh, 0, 0x4A4E4C78);                             // "JNLx"
        B32(jh, 4, 0x12345678);                             // the byte order the journal is written in
        B64(jh, 8, (ulong)sec); B64(jh, 16, (ulong)sec);    // start and end: just past this header
        B64(jh, 24, (ulong)L.JournalBytes);
        B32(jh, 32, 16384);                                 // block list header size
        B32(jh, 40, (uint)sec);                             // header size
        B32(jh, 36, Checksum(jh, 44));
        w.Add((L.JournalStart * bs, bs, jh));
      }

      // --- the three B-trees: zeroed, then their header nodes, and the catalog's one leaf ---
      string name = L.Name.Normalize(NormalizationForm.FormD);
      Tree(w, L.ExtentsStart, L.ExtentsBlocks, bs, ExtentsNode, 10, 2, 0, null);
      Tree(w, L.AttributesStart, L.AttributesBlocks, bs, AttributesNode, 266, 6, 0, null);
      Tree(w, L.CatalogStart, L.CatalogBlocks, bs, CatalogNode, 516, 6,
        L.CaseSensitive ? 0xBC : 0xCF, CatalogLeaf(name, gmt));

      // --- the volume header and its alternate, last, once all they describe is on disk ---
      var vh = VolumeHeader(L, o, now, gmt);
      long at = 1024 - 1024 % sec, alt = vol - 1024 - (vol - 1024) % sec;
      byte[] s1 = new byte[sec], s2 = new byte[sec];
      vh.CopyTo(s1, 1024 - at);
      vh.CopyTo(s2, vol - 1024 - alt);
      w.Add((alt, sec, s2));
      w.Add((at, sec, s1));
      return w;
    }

    // A B-tree file: zeros, then node 0 (the header node) and, for the catalog, node 1 (its leaf),
    // written in whole blocks.
    static void Tree(List<(long Off, long Len, byte[] Data)> w, uint start, uint blocks, int bs,
                     int nodeSize, int maxKey, uint attributes, int compare, byte[] leaf) {
      long at = start * bs, size = blocks * bs;
      uint nodes = (uint)(size / nodeSize);
      w.Add((at, size, null));
      int wr = Math.Max(nodeSize, bs);
      var h = new byte[wr];
      h[8] = 1;                                             // header node
      B16(h, 10, 3);                                        // header, user data and map records
      if (leaf != null) {
        B16(h, 14, 1); B32(h, 16, 1); B32(h, 20, 2);        // depth 1, root node 1, 2 leaf records
        B32(h, 24, 1); B32(h, 28, 1);                       // first and last leaf
      }
      B16(h, 32, (ushort)nodeSize);
      B16(h, 34, (ushort)maxKey);
      B32(h, 36, nodes);
      B32(h, 40, nodes - (leaf == null ? 1u : 2u));
      B32(h, 46, (uint)size);                               // clump size
      h[51] = (byte)compare;
      B32(h, 52, attributes);                               // big keys, and variable index keys
      h[248] = (byte)(leaf == null ? 0x80 : 0xC0);          // the map: the nodes in use
      B16(h, nodeSize - 2, 14); B16(h, nodeSize - 4, 120); B16(h, nodeSize - 6, 248);
      B16(h, nodeSize - 8, (ushort)(nodeSize - 8));
      if (leaf != null && wr >= 2 * nodeSize) leaf.CopyTo(h, nodeSize);
      w.Add((at, wr, h));
      if (leaf != null && wr < 2 * nodeSize) w.Add((at + wr, wr, leaf));
    }

    // The catalog's leaf: the root folder, keyed by its parent (1) and the volume name, and the
    // root's thread, keyed by the root's id (2) and no name, which points back at both.
    static byte[] CatalogLeaf(string name, uint gmt) {
      var n = new byte[CatalogNode];
      n[8] = 0xFF; n[9] = 1;                                // leaf node, height 1
      B16(n, 10, 2);
      int p = 14;
      B16(n, CatalogNode - 2, (ushort)p);
      p = Key(n, p, RootParent, name);
      B16(n, p, 1);                                         // folder record
      B32(n, p + 8, RootFolder);
      for (int i = 12; i < 28; i += 4) B32(n, p + i, gmt);  // created, content, attributes, accessed
      B32(n, p + 36, 80);                                   // group admin
      B16(n, p + 42, 0x41ED);                               // a directory, rwxr-xr-x
      p += 88;
      B16(n, CatalogNode - 4, (ushort)p);
      p = Key(n, p, RootFolder, "");
      B16(n, p, 3);                                         // folder thread record
      B32(n, p + 4, RootParent);
      p = Uni(n, p + 8, name);
      B16(n, CatalogNode - 6, (ushort)p);                   // where the free space starts
      return n;
    }

    static int Key(byte[] n, int p, uint parent, string name) {
      B16(n, p, (ushort)(6 + 2 * name.Length));
      B32(n, p + 2, parent);
      return Uni(n, p + 6, name);
    }

    static int Uni(byte[] n, int p, string s) {
      B16(n, p, (ushort)s.Length);
      for (int i = 0; i < s.Length; i++) B16(n, p + 2 + 2 * i, s[i]);
      return p + 2 + 2 * s.Length;
    }

    static byte[] VolumeHeader(HfsLayout L, HfsOptions o, DateTimeOffset now, uint gmt) {
      var v = new byte[512];
      B16(v, 0, (ushort)(L.CaseSensitive ? 0x4858 : 0x482B));  // "HX" or "H+"
      B16(v, 2, (ushort)(L.CaseSensitive ? 5 : 4));
      B32(v, 4, L.Journaled ? 0x2100u : 0x0100u);               // unmounted cleanly, journaled
      B32(v, 8, L.Journaled ? 0x4846534Au : 0x31302E30u);       // "HFSJ" or "10.0"
      B32(v, 12, L.JournalInfoBlock);
      B32(v, 16, Date(now.DateTime));                           // created, in local time
      B32(v, 20, gmt); B32(v, 28, gmt);                         // modified and checked
      B32(v, 40, (uint)L.BlockSize);
      B32(v, 44, L.TotalBlocks);
      B32(v, 48, L.FreeBlocks);
      B32(v, 52, L.NextAllocation);
      B32(v, 56, L.RsrcClump);
      B32(v, 60, L.DataClump);
      B32(v, 64, L.NextCatalogId);
      B64(v, 72, 1);                                            // names use the Mac Roman encoding
      // The volume id in finderInfo[6..7]: the one given, or eight random bytes.
      B64(v, 104, o.VolumeId ?? (ulong)Random.Shared.NextInt64());
      Fork(v, 112, L.BitmapStart, L.BitmapBlocks, L.BlockSize);
      Fork(v, 192, L.ExtentsStart, L.ExtentsBlocks, L.BlockSize);
      Fork(v, 272, L.CatalogStart, L.CatalogBlocks, L.BlockSize);
      Fork(v, 352, L.AttributesStart, L.AttributesBlocks, L.BlockSize);
      return v;
    }

    // A fork: logical size, clump size (its size), block count and its one extent.
    static void Fork(byte[] v, int p, uint start, uint blocks, int bs) {
      ulong size = blocks * (ulong)bs;
      B64(v, p, size);
      B32(v, p + 8, (uint)size);
      B32(v, p + 12, blocks);
      B32(v, p + 16, start);
      B32(v, p + 20, blocks);
    }

    // Seconds since the start of 1904.
    static uint Date(DateTime t) =>
      (uint)Math.Max(0, Math.Min(uint.MaxValue, (t - new DateTime(1904, 1, 1)).TotalSeconds));

    // The journal header's checksum over its first `n` bytes, with the checksum field still zero.
    static uint Checksum(byte[] b, int n) {
      int c = 0;
      for (int i = 0; i < n; i++) c = (c << 8) ^ (c + b[i]);
      return (uint)~c;
    }

    static void B16(byte[] b, int i, ushort v) { b[i] = (byte)(v >> 8); b[i + 1] = (byte)v; }
    static void B32(byte[] b, int i, uint v) { B16(b, i, (ushort)(v >> 16)); B16(b, i + 2, (ushort)v); }
    static void B64(byte[] b, int i, ulong v) { B32(b, i, (uint)(v >> 32)); B32(b, i + 4, (uint)v); }
  }
}
