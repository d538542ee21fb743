using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using static Galnevan.Sizes;

namespace Galnevan {
/// <summary>
/// What the drive is to be made like. 
/// 
/// A profile is a list of partitions. Each knows its own size. The list is
/// the order they are on the disk. The tail is the space at the end of the
/// disk that no partition has.
/// 
/// Superfloppy is a scheme, not a partition: a FAT32 file system on the
/// whole drive, with no partition table at all.
/// 
/// A profile is either built in or saved: built-in profiles are here; a
/// saved one is a file in the profiles folder.
/// </summary>
[DataContract]
public class Profile {
    [DataMember] public string Name = "Untitled";
    [DataMember] public string Scheme = "GPT";       // GPT | MBR | Superfloppy
    [DataMember] public string Erase = "Quick";      // Quick | TRIM | Full | Secure
    [DataMember] public string Verify = "None";      // None | Read-back | Bad-block | Real size check
    public const string RealSize = "Real size check";
    [DataMember] public long Tail;
    [DataMember] public bool TailFill;
    /// <summary>
    /// Runs after reading a saved file, so a profile saved under the earlier verify name loads as
    /// the real size check.
    /// </summary>
    [OnDeserialized] void OldNames(StreamingContext c) {
        if (Verify == "Fake-size check") Verify = RealSize;  // the earlier name
    }
    [DataMember] public long DesignTotal;
    [DataMember] public int NextId = 1;

    public bool Superfloppy { get { return Scheme == "Superfloppy"; } }

    [DataMember] public List<PartSpec> Parts = new List<PartSpec>();

    /// <summary>
    /// Total is the layout's full span: every partition plus the tail.
    /// </summary>
    public long Allocated { get { return Parts.Sum(p => p.Size); } }
    public long Total { get { return Allocated + Tail; } }
    public bool BuiltIn;

    /// <summary>
    /// The stash is a set-aside copy of the parts and tail; Clone copies it, and Save leaves it
    /// out.
    /// </summary>
    public List<PartSpec> Stash;
    public long StashTail;
    public bool StashTailFill;

    public const long Fat32Default = 32000000000L;
    public const ulong BigDisk = 130560000000UL;

    /// <summary>The partition or empty space the rest of the drive is put into, if any.</summary>
    public string FillName {
        get {
            if (TailFill) return "the empty space at the end";
            var p = Parts.FirstOrDefault(x => x.Fill);
            return p == null ? null : p.Name;
        }
    }

    public Profile Clone() {
        // MemberwiseClone shares the lists, so Parts and Stash are copied part by part; otherwise
        // editing the clone would change this profile.
        var p = (Profile)MemberwiseClone();
        p.Parts = Parts.Select(x => x.Clone()).ToList();
        p.Stash = Stash == null ? null : Stash.Select(x => x.Clone()).ToList();
        return p;
    }

    private static Profile Make(string name, string scheme, string erase, string verify, long tail, bool tailFill, params Tuple<string, string, long, bool>[] parts) {
        // Sizes in Make are in MB; the FAT32 layout is a 32,000 MB partition with 30,700 MB of
        // tail that takes the rest.
        var p = new Profile { Name = name, Scheme = scheme, Erase = erase, Verify = verify, Tail = tail * MB, TailFill = tailFill, BuiltIn = true };
        foreach (var x in parts) p.Parts.Add(new PartSpec { Id = p.NextId++, Name = x.Item1, Fs = x.Item2, Size = x.Item3 * MB, Fill = x.Item4 });
        p.DesignTotal = p.Total;
        return p;
    }

    public static List<Profile> BuiltIns() {
        return new List<Profile> {
            Make("FAT32", "MBR", "Quick", "None", 30700, true,
                Tuple.Create("FAT32", "FAT32", 32000L, false)),
            Make("exFAT", "MBR", "Quick", "None", 0, false,
                Tuple.Create("EXFAT", "exFAT", 62700L, true)),
        };
    }

    /// <summary>
    /// Sizes a built-in layout to the drive: FAT32 to 32 GB (or the most FAT32
    /// can hold on a big drive), or exFAT to the whole drive. exFAT becomes GPT
    /// where the drive is larger than MBR can reach. totalFor gives the total
    /// space for the layout on this drive.
    /// </summary>
    public static Profile ForDisk(Profile src, ulong diskSize, uint sector, Func<Profile, long> totalFor) {
        // Only the two built-in one-partition layouts are resized; anything else is returned as
        // given, not copied.
        if (!src.BuiltIn || src.Parts.Count != 1 || (src.Name != "FAT32" && src.Name != "exFAT")) return src;
        var p = src.Clone(); var part = p.Parts[0];
        // The 2 MiB taken off the drive before comparing with the MBR limit is the room left
        // outside the partition.
        if (p.Name == "exFAT" && diskSize > 0 && (long)(diskSize - 2 * MiB) > Layout.MbrMax(sector))
            p.Scheme = "GPT";
        long total = totalFor(p);
        // FAT32 stops at 32 GB on drives up to BigDisk and at the FAT32 maximum, rounded down to
        // whole MB, beyond; exFAT has no cap.
        long cap = p.Name == "FAT32"
            ? diskSize == 0 || diskSize <= BigDisk ? Fat32Default
              : Layout.Fat32Max(sector) / MB * MB
            : long.MaxValue;
        // When the total fits under the cap the partition takes all of it; otherwise the cap is
        // the partition and the rest becomes a filling tail, so exactly one of the two fills.
        if (total <= cap) { part.Size = total; part.Fill = true; p.Tail = 0; p.TailFill = false; }
        else { part.Size = cap; part.Fill = false; p.Tail = total - cap; p.TailFill = true; }
        p.DesignTotal = total;
        return p;
    }

    /// <summary>
    /// A layout read from the drive, for starting a custom one: its partitions,
    /// their file systems, volume names, cluster sizes and hidden flags.
    ///
    /// Takes a <see cref="Disk"/>: reading the partition table is not this class's
    /// business. What a file system calls itself is, so that much is.
    /// </summary>
    public static Profile FromDisk(Disk d, out string note) {
        note = null;
        if (d == null) return null;
        // Empty entries are dropped and the rest put in disk order, since a profile's list is its
        // disk order.
        var parts = d.Data.Where(x => x.Size != 0).OrderBy(x => x.Offset).ToList();
        if (parts.Count == 0) { note = "The drive has no partitions to start from."; return null; }
        var p = new Profile { Name = CurrentName,
            Scheme = d.Style == 2 ? "GPT" : "MBR", Erase = "Quick", Verify = "None" };
        if (parts.Count > Layout.MaxParts(p.Scheme)) {
            note = "The drive has more partitions than " + p.Scheme + " allows here.";
            return null;
        }
        var cant = new List<string>();
        bool gap = false;
        ulong end = 0;
        foreach (var x in parts) {
            // Anything more than 2 MiB between one partition's end and the next one's start counts
            // as a gap; the profile closes it, since partitions follow one another.
            if (end > 0 && x.Offset > end + 2 * MiB) gap = true;
            end = x.Offset + x.Size;

            string fs = FsOf(x);
            // A partition whose content can't be made again is kept as Raw so the layout keeps its
            // place and size, and is named in the note by its position.
            if (fs == null) { cant.Add((x.FileSystem != "" ? x.FileSystem : x.Sniffed ?? "unknown content") + " (partition " + (p.Parts.Count + 1) + ")"); fs = "Raw"; }

            var k = FsKinds.Get(fs);
            p.Parts.Add(new PartSpec { Id = p.NextId++, Fs = fs,
                Size = (long)x.Size / MiB * MiB,
                Name = x.Label != "" ? x.Label : fs == "Raw" ? "" : fs,
                // the attributes Explorer puts on a drive the user has hidden; they live
                // on the partition, so they belong to the partition
                Hidden = k.WindowsMounts && (x.Hidden || x.NoDefaultLetter),
                Cluster = x.Vol != null && x.Vol.Cluster > 0 && k.Maker == FsMaker.Windows ? x.Vol.Cluster : 0
            });
        }
        long usable = Layout.Usable(d.Size, p.Scheme, d.LogicalSector);
        // A layout from a larger drive may not fit; it is shrunk to the usable space before the
        // tail is worked out.
        if (p.Allocated > usable) Layout.Fit(p, usable);
        p.Tail = Math.Max(0, usable - p.Allocated);
        // Exactly one thing takes the rest: the tail if there is any, otherwise the last
        // partition.
        if (p.Tail > 0) p.TailFill = true; else p.Parts[p.Parts.Count - 1].Fill = true;
        p.DesignTotal = p.Total;

        var notes = new List<string>();
        if (cant.Count > 0)
            notes.Add("Can't be made again, kept as Raw: " + string.Join(", ", cant) + ".");
        if (gap) notes.Add("Gaps between the partitions are closed up.");
        note = notes.Count > 0 ? string.Join(" ", notes) : null;
        return p;
    }

    /// <summary>The name a layout read from the drive is given.</summary>
    public const string CurrentName = "Current layout";

    private static string FsOf(Part x) {
        string s = x.FileSystem != "" ? x.FileSystem : (x.Sniffed ?? "");
        if (s == "HFS+ (Mac)") return "HFS+";
        // a FAT partition under 16 MiB is taken as FAT12
        if (s == "FAT") return x.Size < 16 * MiB ? "FAT12" : "FAT";
        string f = FsKinds.Normal(s);
        return f != null && f != "Raw" ? f : null;      // unknown and raw both can't be made again
    }

    /// <summary>Where profiles are saved: a folder beside the history.</summary>
    public static string Folder { get { return Path.Combine(History.Folder, "profiles"); } }

    private static string FileFor(string name) {
        var b = new StringBuilder();
        // Characters a file name can't hold become underscores, so two names that differ only in
        // them share one file.
        foreach (char c in name) b.Append(Path.GetInvalidFileNameChars().Contains(c) ? '_' : c);
        return Path.Combine(Folder, b.ToString().Trim() + ".json");
    }

    /// <summary>Built-in profiles first, then the saved ones, with a saved profile replacing a built-in of the same name.</summary>
    public static List<Profile> All() {
        var all = BuiltIns();
        try {
            foreach (var p in LoadSaved()) {
                // Names match without regard to case, so a saved "fat32" replaces the built-in
                // FAT32.
                int i = all.FindIndex(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) all[i] = p; else all.Add(p);
            }
        } catch (Exception e) { Skipped.Add("profiles: " + e.Message); }
        return all;
    }

    /// <summary>Profiles that could not be read when the list was made.</summary>
    public static List<string> Skipped = new List<string>();

    /// <summary>
    /// Checks one profile and pins down what it can only be given one way:
    /// the word a drop-down sends becomes its spelling. Null is a reason
    /// to say no, given in why.
    /// </summary>
    public static Profile Validate(Profile p, string fallbackName, out string why) {
        why = null;
        if (p == null) { why = "empty file"; return null; }
        // A missing name falls back to the file's name, then to Untitled.
        p.Name = string.IsNullOrWhiteSpace(p.Name) ? fallbackName ?? "Untitled" : p.Name.Trim();
        if (p.Parts == null) { why = "no partitions"; return null; }
        p.Parts = p.Parts.Where(x => x != null).ToList();
        if (p.Parts.Count == 0) { why = "no partitions"; return null; }

        p.Scheme = Pick(p.Scheme, Schemes);
        if (p.Scheme == null) { why = "unknown partition scheme"; return null; }
        p.Erase = Pick(p.Erase, Erases) ?? "Quick";
        // The earlier verify name is mapped here too, for profiles that come in without passing
        // through deserialization.
        p.Verify = Pick(p.Verify == "Fake-size check" ? RealSize : p.Verify, Verifies) ?? "None";
        if (p.Parts.Count > Layout.MaxParts(p.Scheme)) { why = "too many partitions for " + p.Scheme; return null; }
        if (p.Tail < 0) p.Tail = 0;

        foreach (var x in p.Parts) {
            string fs = FsKinds.Normal(x.Fs);
            if (fs == null) { why = "unknown file system '" + x.Fs + "'"; return null; }
            x.Fs = fs;
            if (x.Size <= 0) { why = "a partition has no size"; return null; }
            x.Name = x.Name ?? "";
            if (x.Cluster < 0) x.Cluster = 0;
        }
        // Superfloppy has no partition table, so only one FAT32 file system can be made.
        if (p.Superfloppy && (p.Parts.Count != 1 || p.Parts[0].Fs != "FAT32")) { why = "a superfloppy is one FAT32 file system"; return null; }

        // Only the first filling partition keeps Fill; a filling partition beats a filling tail.
        if (p.Parts.Count(x => x.Fill) > 1) {
            bool set = false;
            foreach (var x in p.Parts) { if (x.Fill && set) x.Fill = false; set = set || x.Fill; }
        }
        if (p.TailFill && p.Parts.Any(x => x.Fill)) p.TailFill = false;

        int max = p.Parts.Max(x => x.Id);
        // Duplicate ids renumber every part from 1, and NextId is set past the highest, so new
        // parts never reuse an id.
        if (p.Parts.Select(x => x.Id).Distinct().Count() != p.Parts.Count) {
            int n = 1;
            foreach (var x in p.Parts) x.Id = n++;
            max = p.Parts.Count;
        }
        if (p.NextId <= max) p.NextId = max + 1;
        // A profile saved without a design total takes its current total.
        if (p.DesignTotal <= 0) p.DesignTotal = p.Total;
        return p;
    }

    /// <summary>
    /// The saved profiles as they are on disk. A file that cannot be read is
    /// not an error and not something to hide: it is put aside in Skipped,
    /// and a damaged one is moved out of the way.
    /// </summary>
    public static List<Profile> LoadSaved() {
        var list = new List<Profile>();
        var skipped = new List<string>();
        try {
            if (!Directory.Exists(Folder)) { Skipped = skipped; return list; }
            string[] files;
            // An unreadable folder listing counts as no files, and is reported in Skipped.
            try { files = Directory.GetFiles(Folder, "*.json"); } catch (Exception e) { files = new string[0]; skipped.Add("profiles folder: " + e.Message); }
            // Files load oldest first, so when two share a name the later one replaces it in All.
            foreach (var f in files.OrderBy(x => {
                try { return File.GetCreationTime(x); } catch (Exception) { return DateTime.MinValue; }
            })) {
                try {
                    Profile p = null;
                    var bytes = Store.Read(f);
                    try {
                        // A missing file reads as no bytes, which fails to parse and is set aside
                        // as damaged.
                        using (var ms = new MemoryStream(bytes ?? new byte[0]))
                            p = (Profile)new DataContractJsonSerializer(typeof(Profile)).ReadObject(ms);
                    } catch (Exception) {
                        string moved = Store.Quarantine(f);
                        skipped.Add(Path.GetFileName(f) + ": damaged" + (moved != null ? ", moved to " + Path.GetFileName(moved) : ""));
                        continue;
                    }
                    string why;
                    var v = Validate(p, Path.GetFileNameWithoutExtension(f), out why);
                    if (v != null) list.Add(v);
                    else skipped.Add(Path.GetFileName(f) + ": " + why);
                } catch (Exception e) { skipped.Add(Path.GetFileName(f) + ": " + e.Message); }
            }
        } catch (Exception e) { skipped.Add("profiles folder: " + e.Message); }
        // Skipped is replaced, not added to, so it holds only the latest load's problems.
        Skipped = skipped;
        return list;
    }

    private static readonly string[] Schemes = { "GPT", "MBR", "Superfloppy" };
    private static readonly string[] Erases = { "Quick", "TRIM", "Full", "Secure" };
    private static readonly string[] Verifies = { "None", "Read-back", "Bad-block", "Real size check" };
    private static string Pick(string v, string[] allowed) {
        return allowed.FirstOrDefault(a => a.Equals((v ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The stash is left out of what is saved.</summary>
    public void Save() {
        var p = Clone();
        p.Stash = null;
        using (var ms = new MemoryStream()) {
            new DataContractJsonSerializer(typeof(Profile)).WriteObject(ms, p);
            string f = FileFor(Name);
            // The lock waits up to 3000 ms so two writers don't interleave one file.
            using (Store.Lock(f, 3000))
                Store.Write(f, ms.ToArray());
        }
    }

    public static void Delete(string name) {
        // Deleting a profile that isn't there, or can't be deleted, is quietly ignored.
        try { File.Delete(FileFor(name)); } catch (Exception) { }
    }
}

/// <summary>
/// One partition in a profile: its name, file system, size, whether it takes
/// the rest of the drive, its cluster size (0 is the default) and whether it
/// is hidden.
/// </summary>
[DataContract]
public class PartSpec {
    [DataMember] public int Id;
    [DataMember] public string Name = "USB";
    [DataMember] public string Fs = "exFAT";
    [DataMember] public long Size;
    [DataMember] public bool Fill;
    [DataMember] public long Cluster;
    [DataMember] public bool Hidden;
    public PartSpec Clone() { return (PartSpec)MemberwiseClone(); }
}
}
