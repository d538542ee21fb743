/*
 * Turns a disk number, size, speed figures and a profile into an ordered list of steps, each
 * marked as done by Windows (a PowerShell or format.com command) or by the app itself under the
 * Brand name, with a reason, an explanation and a time estimate. Check builds a short plan that
 * clears the stick and runs one capacity test, while Build walks the profile: clear, optional
 * erase, optional capacity test, then either one superfloppy step or a partition table with
 * create, format and drive-letter steps per partition, and finally an optional read-back. Problems
 * checks the profile's sizes against file-system limits. The static estimate helpers repeat the
 * figures Build uses so they can be shown before a plan exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galnevan
{
public class Plan
{
	public List<Step> Steps = new List<Step>();
	public Profile    Profile;
	public uint       DiskNumber;
	public ulong      DiskSize;
	public long       Limit;
	public string     CheckName = "";

	public bool       CheckOnly;     // built by 'Check'

	/// <summary>
	/// Sum of every step's estimate; for example, a write pass of 400 and a read pass of 200 add to
	/// 600 on top of the small fixed figures.
	/// </summary>
	public double Est      { get { return Steps.Sum(s => s.Est); } }
	public int    Internal { get { return Steps.Count(s => s.Tool == Brand); } }
	/// <summary>
	/// With 7 steps of which 2 carry the Brand tool this reads "7 steps: 5 by Windows, 2 by
	/// DiskSweep".
	/// </summary>
	public string Summary  { get { return Steps.Count + " steps: " + (Steps.Count - Internal) + " by Windows, " + Internal + " by " + Brand; } }
	public static double QuickSeconds { get { return 5; } }

	// A real size check: Windows takes the partition table off, then the
	// stick is tested, either at sampled spots or over every sector.
	public static Plan Check(StepKind kind, uint diskNumber, ulong diskSize, Speeds sp)
	{
		// Only the clone is given these settings; the steps below are added directly and never go
		// through Build.
		Profile p = Profile.BuiltIns()[0].Clone();  // any profile will do
		p.Verify = "None";  p.Erase = "Quick";
		Plan plan = new Plan { Profile = p, DiskNumber = diskNumber, DiskSize = diskSize, CheckOnly = true };

		plan.Steps.Add(new Step { Kind = StepKind.Clear, Tool = "Windows",
			Command = "Clear-Disk -Number " + diskNumber + " -RemoveData -RemoveOEM", Est = 3,
			Explain = "Removes the partition table and every partition." });

		// Any kind other than QuickProbe gets the full check.
		if (kind == StepKind.QuickProbe)
		{
			plan.CheckName = "Quick real size check";
			plan.Steps.Add(new Step { Kind = StepKind.QuickProbe, Tool = Brand, Why = "Windows has no capacity test",
				Command = "verify --quick-real-size-check",
				Est = QuickProbe.Seconds(diskSize, sp),
				Explain = "Writes a numbered test block to about a thousand spots over the whole stick, then reads them back. A fake stick returns the wrong blocks." });
		}
		else
		{
			plan.CheckName = "Full real size check";
			// One write pass plus one read pass over the whole size: 8e9 bytes at Write 2e7 and
			// Read 4e7 gives 400 + 200 = 600.
			plan.Steps.Add(new Step { Kind = StepKind.CapacityTest, Tool = Brand, Why = "Windows has no capacity or surface test",
				Command = "verify --real-size-check",
				Est = diskSize / sp.Write + diskSize / sp.Read,
				Explain = "Writes a unique pattern to every sector, then reads everything back. Proves the real capacity and finds unreadable sectors." });
		}
		return plan;
	}

	/// <summary>
	/// Only file systems listed here get a Format-Volume step; one that matches none of the other
	/// format branches either gets no format step at all.
	/// </summary>
	static readonly Dictionary<string, string> FsArg = new Dictionary<string, string>
	{
		{ "exFAT", "exFAT" }, { "FAT32", "FAT32" }, { "NTFS", "NTFS" }, { "ReFS", "ReFS" },
	};

	public static string Brand = "DiskSweep";     // app name

	public static Plan Build(Profile p, uint diskNumber, ulong diskSize, Speeds sp, long limit = 0)
	{
		Plan plan = new Plan { Profile = p, DiskNumber = diskNumber, DiskSize = diskSize, Limit = limit };
		string dn = diskNumber.ToString();

		Add(StepKind.Clear, "Clear-Disk -Number " + dn + " -RemoveData -RemoveOEM", 3,
			"Removes the partition table and every partition.");

		// Any other Erase value adds no step, since Clear-Disk already ran; Secure costs two full
		// write passes.
		if (p.Erase == "Full")
			Own(StepKind.ZeroFill, "wipe --zero", "Windows has no progress or speed for a full wipe",
				diskSize / sp.Write, "Writes zeros over every sector of the stick.");
		else if (p.Erase == "Secure")
			Own(StepKind.SecureWipe, "wipe --random --then-zero", "Windows only writes one pass of zeros",
				2 * diskSize / sp.Write, "One pass of random data, then one of zeros. On flash, spare blocks may still hold old data.");

		// Both options add the same step kind and estimate; only the command text differs.
		if (p.Verify == "Real size check" || p.Verify == "Bad-block")
			Own(StepKind.CapacityTest, p.Verify == "Real size check" ? "verify --real-size-check" : "verify --bad-block",
				"Windows has no capacity or surface test", diskSize / sp.Write + diskSize / sp.Read,
				"Detects counterfeit capacity: every sector gets a unique pattern, so a stick that wraps around fails on read-back.");

		// A superfloppy uses only the first partition's spec, writes no partition table and adds
		// no per-partition steps.
		if (p.Superfloppy)
		{
			PartSpec s = p.Parts[0];
			Own(StepKind.Superfloppy, "write-superfloppy --fat32 -L " + Label(s), "Windows always creates a partition table",
				4, "One FAT32 file system over the whole stick, no partition table.", 0);
		}
		else
		{
			Add(StepKind.Initialize, "Initialize-Disk -Number " + dn + " -PartitionStyle " + p.Scheme, 2,
				"Writes a new " + p.Scheme + " partition table.");

			for (int i = 0; i < p.Parts.Count; i++)
			{
				PartSpec s = p.Parts[i];
				FsKind k = FsKinds.Get(s.Fs);
				// Only the last partition takes all remaining space, and only when no tail is kept
				// and no limit is set; otherwise the size goes out rounded down to whole MiB, so
				// 1,000,000,000 bytes becomes "-Size 953MB".
				bool last = i == p.Parts.Count - 1 && p.Tail == 0 && !(limit > 0);
				string size = last ? "-UseMaximumSize" : "-Size " + (Aligned(s.Size) / Sizes.MiB) + "MB";

				// MBR gets a two-digit hex type, so 7 becomes "0x07". On GPT, -GptType is left out
				// when the kind's type is the basic data GUID.
				string typeArg = p.Scheme == "MBR" ? " -MbrType 0x" + k.Mbr.ToString("X2")
					: k.Gpt != FsKinds.BasicData ? " -GptType \"{" + k.Gpt + "}\"" : "";

				Add(StepKind.CreatePartition, "New-Partition -DiskNumber " + dn + " " + size + typeArg, 2,
					"Creates partition " + (i + 1) + " (" + s.Name + ").", i);

				string cluster = s.Cluster > 0 ? " -AllocationUnitSize " + s.Cluster : "";
				// 34359738368 is 32 GiB; this test comes before the Maker checks, so a large FAT32
				// always goes to the own formatter.
				bool bigFat = s.Fs == "FAT32" && Aligned(s.Size) > 34359738368L;

				if (bigFat)
					Own(StepKind.FormatLargeFat32, "fat32 --large -L " + Label(s), "Windows refuses FAT32 above 32 GB",
						4, "Writes the FAT32 boot sector, FSInfo, both FATs and the root directory itself.", i);
				else if (k.Maker == FsMaker.Own)
					Own(StepKind.FormatOwn, OwnCommand(k.Id) + " -L \"" + Label(s) + "\"" + (s.Cluster > 0 ? " -c " + s.Cluster : ""),
						OwnWhy(k.Id), OwnSeconds(k.Id, s.Size, sp),
						"Writes the " + k.Id + " file system on partition " + (i + 1) + " itself, then checks the disk is still the same one before every write.", i);
				else if (k.Maker == FsMaker.FormatCom)
					Add(StepKind.FormatUdf, "format.com /FS:UDF /R:2.01 /Q /V:\"" + Label(s) + "\"", 10,
						"Windows' format.com creates UDF 2.01 on partition " + (i + 1) + ".", i);
				else if (FsArg.ContainsKey(s.Fs))
					Add(StepKind.Format, "Format-Volume -FileSystem " + FsArg[s.Fs] + " -NewFileSystemLabel \"" + Label(s) + "\"" + cluster,
						s.Fs == "NTFS" || s.Fs == "ReFS" ? 6 : 4, "Quick format of partition " + (i + 1) + ".", i);

				// Raw partitions can be hidden but never get a drive letter; on MBR hiding
				// rewrites the partition type to its hidden counterpart.
				if (k.WindowsMounts || s.Fs == "Raw")
				{
					if (s.Hidden)
					{
						Add(StepKind.Hide, p.Scheme == "GPT" ? "Set-Partition -NoDefaultDriveLetter $true"
							: "Set-Partition -MbrType 0x" + HiddenMbr(s.Fs).ToString("X2"), 1,
							"Stored on the stick: no drive letter on any PC.", i);
					}
					else if (s.Fs != "Raw")
						Add(StepKind.Assign, "Add-PartitionAccessPath -AssignDriveLetter", 2,
							"Windows gives the partition the next free letter.", i);
				}
			}
		}

		// Read-back comes last so it sees every partition and file system created above.
		if (p.Verify == "Read-back")
			Own(StepKind.VerifyReadBack, "verify --read-back", "Windows has no verify step",
				5, "Re-reads the partition table and file systems and compares them with the profile.");

		return plan;

		// Both local functions append to the captured plan; part -1 marks a step that is not tied
		// to one partition.
		void Add(StepKind kind, string cmd, double est, string explain = "", int part = -1)
		{
			plan.Steps.Add(new Step { Kind = kind, Tool = "Windows", Command = cmd, Est = est, Explain = explain, Part = part });
		}

		void Own(StepKind kind, string cmd, string why, double est, string explain = "", int part = -1)
		{
			plan.Steps.Add(new Step { Kind = kind, Tool = Brand, Command = cmd, Why = why, Est = est, Explain = explain, Part = part });
		}
	}

	/// <summary>
	/// Rounds down to a whole MiB: 1,000,000,000 gives 953 × 1048576 = 999,292,928.
	/// </summary>
	public static long Aligned(long bytes) { return bytes / Sizes.MiB * Sizes.MiB; }
	public static string Label(PartSpec x) { return FsKinds.Get(x.Fs).Label(x.Name); }

	/// <summary>
	/// Used for the MBR Hide step; the code is chosen from the partition's file system name.
	/// </summary>
	public static byte HiddenMbr(string fs)
	{
		switch (fs)
		{
			case "FAT32": return 0x1C;   // Hidden FAT32 (LBA)
			case "FAT":   return 0x16;   // Hidden FAT16
			case "FAT12": return 0x11;   // Hidden FAT12
			default:      return 0x17;   // Hidden HPFS/NTFS - exFAT and anything else
		}
	}

	/// <summary>
	/// Ids not listed become "mkfs." plus the id, so "ext2" gives "mkfs.ext2".
	/// </summary>
	static string OwnCommand(string id)
	{
		switch (id)
		{
			case "FAT": return "mkfs.fat -F 16";
			case "FAT12": return "mkfs.fat -F 12";
			case "HFS+": return "newfs_hfs -J";   // journaled
			default: return "mkfs." + id;
		}
	}

	static string OwnWhy(string id)
	{
		if (id == "FAT" || id == "FAT12")
			return "Windows picks FAT12 or FAT16 by itself; " + Brand + " writes exactly the one chosen";
		return "Windows cannot create " + id;
	}

	// Checks each partition of the profile against the limits of its file
	// system for the given sector size.
	public List<string> Problems(int sector)
	{
		List<string> list = new List<string>();
		// A plan from Check has no partitions of its own to judge, so it always reports none.
		if (Profile == null || CheckOnly) return list;

		for (int i = 0; i < Profile.Parts.Count; i++)
		{
			PartSpec s = Profile.Parts[i];
			long bytes = Aligned(s.Size);
			// Sector sizes below 512 are treated as 512 for the FAT32 limit.
			long fatMax = Layout.Fat32Max((uint)Math.Max(512, sector));

			// The FAT32 maximum is tested first; a superfloppy checks only FAT32 through
			// Fat32.Problem, while other file systems there report nothing.
			string p = s.Fs == "FAT32" && bytes > fatMax
				? "FAT32 can be " + Sizes.Short(fatMax) + " at most."
				: Profile.Superfloppy ? (s.Fs == "FAT32" ? Fat32.Problem(bytes, sector, s.Cluster) : null)
				: FsKinds.Problem(s.Fs, bytes, sector, s.Cluster);

			if (p != null)
				list.Add("partition " + (i + 1) + (string.IsNullOrEmpty(s.Name) ? "" : " (" + s.Name + ")") + ": " + p);
		}

		return list;
	}

	// A few seconds plus the bytes the formatter writes; where that is not
	// known, a rough share of the partition size.
	static double OwnSeconds(string id, long bytes, Speeds sp)
	{
		// Asks for the bytes the formatter writes on the aligned size with 512-byte sectors; zero
		// or less falls back to a guess.
		long need = FsGlue.BytesToWrite(id, Aligned(bytes), 512);
		if (need <= 0)
			need = id == "FAT" || id == "FAT12" ? 2 * Sizes.MiB : id == "ext2" ? bytes / 500 : bytes / 500 + 128 * Sizes.MiB;
		return 3 + need / sp.Write;
	}

	/// <summary>
	/// Same figures as Build's erase steps; Quick and any unknown value give QuickSeconds.
	/// </summary>
	public static double EraseSeconds(string erase, ulong size, Speeds sp)
	{
		switch (erase)
		{
			case "Full":    return size / sp.Write;
			case "Secure":  return 2 * size / sp.Write;
			default:        return QuickSeconds;
		}
	}

	/// <summary>
	/// Any value other than Read-back or None, unknown strings included, gets the full
	/// write-plus-read estimate.
	/// </summary>
	public static double VerifySeconds(string verify, ulong size, Speeds sp)
	{
		switch (verify)
		{
			case "Read-back":      return 5;
			case "None":           return 0;
			default:               return size / sp.Write + size / sp.Read;  // real size / bad-block
		}
	}
}
}
