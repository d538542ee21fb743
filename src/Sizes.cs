using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Galnevan {
/// <summary>
/// How drive sizes are written out: as the drive is sold, exactly, and as
/// Explorer writes them. Flash is sold in powers of two, hard drives in
/// round decimal sizes.
/// </summary>
public static class Sizes {
    public const long MB = 1000000L, GB = 1000000000L;
    public const long MiB = 1048576L, GiB = 1073741824L;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // the capacities a drive is sold as, in GB, flash style and disk style
    private static readonly long[] Flash = { 1, 2, 4, 8, 16, 32, 64, 128, 256, 512,
        1000, 2000, 4000, 8000 };
    private static readonly long[] Disk = { 32, 60, 64, 80, 100, 120, 128, 160, 240,
        250, 256, 320, 400, 480, 500, 512, 640, 750, 800, 960,
        1000, 1200, 1500, 1600, 1920, 2000, 2500, 3000, 3200, 3840,
        4000, 5000, 6000, 6400, 7680, 8000, 10000, 12000, 14000, 15360,
        16000, 18000, 20000, 22000, 24000, 26000, 28000, 30000, 32000 };       // GB

    /// <summary>The nominal size a drive belongs to, whether it was sold as flash or as a disk.</summary>
    public static long SoldAsGb(ulong bytes) {
        // Disk sizes are tried first and allow 0.2% over: 500.5 GB is sold as 500. Otherwise the
        // smallest flash size that holds it: 61.9 GB is 64.
        double gb = bytes / 1e9;
        foreach (var d in Disk) if (gb >= d && gb <= d * 1.002) return d;
        foreach (var f in Flash) if (gb <= f * 1.0001) return f;
        // Beyond 8 TB and the disk list, the size is just rounded to whole GB.
        return (long)Math.Round(gb);
    }
    /// <summary>
    /// From 1000 GB it is written in TB: 1500 becomes "1.5".
    /// </summary>
    public static string SoldNumber(long gb) { return gb < 1000 ? gb.ToString(Inv) : (gb / 1000.0).ToString("0.##", Inv); }
    public static string SoldUnit(long gb) { return gb < 1000 ? "GB" : "TB"; }
    public static string SoldAs(ulong bytes) { long gb = SoldAsGb(bytes); return SoldNumber(gb) + " " + SoldUnit(gb); }
    /// <summary>
    /// Below 100 GB one decimal is kept: 61,865,984,000 bytes is "61.9"; above, whole GB.
    /// </summary>
    public static string ExactNumber(ulong bytes) { double gb = bytes / 1e9; return gb.ToString(gb < 100 ? "0.0" : "0", Inv); }

    /// <summary>An exact byte count as a short number of MB, GB or TB: 10240 MB becomes 10.24 GB.</summary>
    public static string Exact(ulong bytes) { return Short((long)bytes); }

    /// <summary>An exact byte count as Explorer writes it, in 1024×1024 units: 61,865,984,000 becomes 57.6 GB.</summary>
    public static string Explorer(ulong bytes) {
        double gb = bytes / 1073741824.0;
        return (gb >= 1 ? gb.ToString(gb >= 100 ? "0" : "0.0", Inv) + " GB"
                        : (bytes / 1048576.0).ToString("0", Inv) + " MB");
    }

    /// <summary>The drive's name on the box and its exact size in GB, for the log: 64 GB (64.0).</summary>
    public static string Stick(ulong bytes) { return SoldAs(bytes) + " (" + ExactNumber(bytes) + ")"; }

    public static string Short(long bytes) {
        if (bytes == 0) return "0 MB";
        double mb = bytes / 1e6;
        // Under 10 TB two decimals are kept, then trailing zeros trimmed: 1.50 TB becomes "1.5
        // TB".
        if (mb >= 1e6) { double tb = mb / 1e6; return Trim(tb.ToString(tb >= 10 ? "0.0" : "0.00", Inv)) + " TB"; }
        if (mb >= 1000) { double gb = mb / 1000; return Trim(gb.ToString(gb >= 10 ? "0.0" : "0.00", Inv)) + " GB"; }
        // Below 1 MB counts go to KB; 0 is written as "0 MB", not "0 KB".
        if (mb >= 1) return Math.Round(mb).ToString("0", Inv) + " MB";
        return Math.Round(bytes / 1000.0).ToString("0", Inv) + " KB";
    }
    private static string Trim(string s) { return s.Contains(".") ? s.TrimEnd('0').TrimEnd('.') : s; }

    public static long? Parse(string t) {
        // A comma is read as a decimal point, so "1,5 GB" is 1.5 GB; a bare number is taken as MB.
        var m = Regex.Match((t ?? "").Trim().Replace(',', '.'), @"^([\d.]+)\s*(k|kb|m|mb|g|gb|t|tb)?$", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        double n;
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, Inv, out n)) return null;
        string u = m.Groups[2].Success && m.Groups[2].Value != "" ? m.Groups[2].Value.Substring(0, 1).ToLowerInvariant() : "m";
        // Units are decimal: "2 g" is 2,000,000,000 bytes, not GiB.
        double per = u == "k" ? 1000.0 : u == "g" ? 1e9 : u == "t" ? 1e12 : 1e6;     // bytes
        return (long)Math.Round(n * per);
    }

    /// <summary>An allocation unit, written in binary units.</summary>
    public static string Cluster(long bytes) {
        if (bytes <= 0) return "Default";
        if (bytes >= MiB) return (bytes / MiB) + " MB";
        if (bytes >= 1024) return (bytes / 1024) + " KB";
        return bytes + " bytes";
    }

    public static string Duration(double sec) {
        string pl(long n, string w) { return n + " " + w + (n == 1 ? "" : "s"); }
        // Under a minute, never less than "1 second"; 3,660 seconds is "1 hour 1 minute".
        if (sec < 60) return pl(Math.Max(1, (long)Math.Round(sec)), "second");
        long min = (long)Math.Round(sec / 60);
        if (min < 60) return pl(min, "minute");
        return pl(min / 60, "hour") + (min % 60 != 0 ? " " + pl(min % 60, "minute") : "");
    }

    public static string Speed(double bytesPerSec) {
        double mb = bytesPerSec / 1e6;
        return mb.ToString(bytesPerSec >= 1e8 ? "0" : "0.0", Inv) + " MB/s";
    }

    /// <summary>A count with its digits grouped by spaces: "1 234".</summary>
    public static string Count(long n) { return n.ToString("#,0", Inv).Replace(",", " "); }
}
}
