using System;
using System.Text;

namespace Galnevan;

/// <summary>
/// The filesystems this version writes itself: the free space check, the
/// maker, and the size of what a quick format touches.
/// </summary>
public static class FsGlue
{
    /// <summary>Hook the free space check into the descriptor table.</summary>
    public static void Register()
    {
        FsKinds.OwnCheck = Check;
    }

    static FatOptions Fat(string id, long cluster, string label) => new FatOptions
    {
        Kind = id == "FAT12" ? FatKind.Fat12 : FatKind.Fat16,
        ClusterBytes = (uint)Math.Max(0, cluster),
        Label = label
    };

    static HfsOptions Hfs(long cluster, string label) => new HfsOptions
    {
        Label = HfsPlus.Label(string.IsNullOrWhiteSpace(label) ? "Untitled" : label),
        BlockSize = (int)Math.Max(0, cluster),
        Journaled = true
    };

    /// <summary>Free space check: the reason this system cannot be made for
    /// that card, or null when nothing stands in the way.</summary>
    public static string? Check(string id, long bytes, int sector, long cluster)
    {
        switch (id)
        {
            // "FAT" and "FAT12" share the FAT maker; Fat picks Fat12 only for "FAT12", otherwise
            // Fat16.
            case "FAT": case "FAT12": return FatFs.Check(bytes, sector, Fat(id, cluster, ""));
            case "HFS+": return HfsPlus.Check(bytes, sector, Hfs(cluster, ""));
            case "FAT32": return Fat32.Problem(bytes, sector, cluster);
        }
        // Any id not matched above falls to the ext check; an unknown id leaves why null.
        string? why = null; ExtCheck(id, bytes, sector, cluster, ref why); return why;
    }

    /// <summary>Make the filesystem. Throws FsError for a system this version
    /// cannot create.</summary>
    public static void Make(string id, IBlockTarget t, string label, long cluster)
    {
        switch (id)
        {
            case "FAT": case "FAT12": FatFs.Make(t, Fat(id, cluster, label)); return;
            case "HFS+": HfsPlus.Make(t, Hfs(cluster, label)); return;
        }
        // ExtMake sets done only for ext2, ext3 or ext4, so every other id throws here.
        bool done = false; ExtMake(id, t, label, cluster, ref done); if (!done) throw new FsError(id + " cannot be created by this version.");
    }

    /// <summary>Bytes an own build writes. Zero for a system this version does
    /// not build or when its plan fails.</summary>
    public static long BytesToWrite(string id, long bytes, int sector)
    {
        try
        {
            // HFS+ sizes its plan with block size zero, leaving the choice to the planner.
            if (id == "HFS+") return HfsPlus.Plan(bytes, sector, Hfs(0, "")).BytesWritten;
            // A fixed two mebibytes for FAT, not computed from the card size.
            if (id == "FAT" || id == "FAT12") return 2 * Sizes.MiB;
            // Stays zero for FAT32 and any id that is not ext, as the summary promises.
            long n = 0; ExtBytes(id, bytes, sector, ref n); return n;
        }
        catch (FsError) { return 0; }
    }

    // ---- own ext2/ext3/ext4 ---------------------------------------------

    static void ExtCheck(string id, long bytes, int sector, long cluster, ref string? why)
    {
        var k = ExtKindOf(id); if (k == null) return;
        why = ExtFs.Check(bytes, Ext(k.Value, cluster, ""), sector);
    }

    static void ExtMake(string id, IBlockTarget t, string label, long cluster, ref bool done)
    {
        var k = ExtKindOf(id); if (k == null) return;
        ExtFs.Make(t, Ext(k.Value, cluster, label)); done = true;
    }

    static void ExtBytes(string id, long bytes, int sector, ref long n)
    {
        var k = ExtKindOf(id); if (k != null)
            n = ExtFs.Plan(bytes, Ext(k.Value, 0, ""), sector).BytesWritten;
    }

    static ExtKind? ExtKindOf(string id) => id switch
    {
        "ext4" => ExtKind.Ext4, "ext3" => ExtKind.Ext3, "ext2" => ExtKind.Ext2, _ => null
    };

    static ExtOptions Ext(ExtKind k, long cluster, string label) => new ExtOptions
    {
        Kind = k,
        Label = Utf8Max(label ?? "", 16),
        BlockSize = (cluster == 1024 || cluster == 2048 || cluster == 4096) ? (int)cluster : 0,
        RootUid = 1000, RootGid = 1000
    };

    /// <summary>Cut to whole characters so a filesystem label never lands in
    /// the middle of a UTF-8 sequence.</summary>
    internal static string Utf8Max(string s, int max)
    {
        // Drops one character per pass until the UTF-8 length fits, e.g. a 20-byte label loses
        // chars until at most 16 bytes.
        while (Encoding.UTF8.GetByteCount(s) > max)
            s = s.Substring(0, s.Length
                - (char.IsLowSurrogate(s[s.Length - 1]) && s.Length > 1 ? 2 : 1));
        return s;
    }
}
