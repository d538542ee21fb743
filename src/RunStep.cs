using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Runtime.Serialization.Json;
using Microsoft.Win32.SafeHandles;

namespace Galnevan
{
	// After a failed write or read: if the device is gone, the run says so
	// instead of failing again and again.
	static class RawIo
	{
		/// <summary>
		/// Returns normally while the device is still present, so the caller records the failure
		/// and goes on.
		/// </summary>
		public static void AfterFailure(IRawDisk disk, string doing, long at)
		{
			int code = disk.LastError;
			string named = disk.Gone();                 // the OS gone-notice: precise
			if (named != null || IoError.Gone(code))    // else the error code itself
				throw StickGoneError.From(code, named, doing, at);
		}
	}

	// Result of the quick check: numbered blocks written to spots over the
	// stick, then read back.
	public class ProbeResult
	{
		public bool Fake;             // counterfeit or unreliable
		public bool Wraps;            // blocks map on top of each other
		public bool Unreliable;       // fails, but too little to call it wrap or fake size
		public bool Stopped;
		public long Real;             // largest readable byte count found

		public int    Spots;
		public int    BadSpots;       // spots that failed or returned the wrong data
		public int    FailedIo;       // reads or writes that returned an error
		public int    FailedWrites;   // writes that failed (after the retry)
		public long   FirstWriteFail = -1;  // byte offset, -1 if every write worked
		public bool   FailsPast;      // writes fail from some point to the end
		public bool   WriteLocked;    // a block below the failing area no longer takes writes though it took them before: the hardware, not an area of flash
		public int    Mismatches;
		public ulong  WrapGcd;        // smallest repeat distance seen, in sectors;
		                              // zero if no repeat was seen
		public bool   WrapSeen { get { return WrapGcd != 0; } }
		public long   FirstBad = -1;
		public double WriteBps, ReadBps;
	}

	public static class QuickProbe
	{
		public const int BlockSize = 131072;   // 256 sectors
		public const int SpreadSpots = 64;
		const long MiB = 1048576;

		// 64 spots crossing the whole stick, plus each of them folded into
		// every power-of-two span from 16 MiB up to the size. Spots that land
		// on the same place are kept once.
		public static List<long> Offsets(long size)
		{
			SortedSet<long> all = new SortedSet<long>();
			// This is the last block-aligned start that still fits a whole block. A stick smaller
			// than one block gives no spots.
			long lastSpot = (size - BlockSize) / BlockSize * BlockSize;
			if (size < BlockSize) return new List<long>();

			List<long> step = new List<long>();
			for (int k = 1; k <= SpreadSpots; k++)
			{
				// k starts at 1, so the 64th spot is lastSpot itself.
				long o = (long)((double)lastSpot * k / SpreadSpots) / BlockSize * BlockSize;
				step.Add(o); all.Add(o);
			}
			foreach (long o in step)
				for (long h = 16 * MiB; h < size; h <<= 1)
					all.Add(o % h / BlockSize * BlockSize);
			// Offset 0 is always tested.
			all.Add(0);
			return all.ToList();
		}

		// rough total: writes, read-backs and roughly 4 ms per access
		public static double Seconds(ulong size, Speeds sp)
		{
			// Speeds are floored at 1e6 so a zero speed cannot make the estimate unbounded.
			return Offsets((long)size).Count * (BlockSize / Math.Max(1e6, sp.Write) + BlockSize / Math.Max(1e6, sp.Read) + 0.004);
		}

		public static ProbeResult Run(IRawDisk disk, long size, uint sec, ulong seed,
		                              Action<double, string, long, long> progress, Func<bool> cancel, Action tick = null, ProbeResult into = null)
		{
			ProbeResult r = into ?? new ProbeResult();
			List<long> offsets = Offsets(size);
			r.Spots = offsets.Count;

			byte[] buf = new byte[BlockSize];
			SortedSet<long> ioFailed = new SortedSet<long>();  // offsets where Read or Write failed
			SortedSet<long> writeFailed = new SortedSet<long>();   // the subset that failed to write
			SortedSet<long> readFailed = new SortedSet<long>();    // the subset that failed to read
			SortedSet<long> mismatched = new SortedSet<long>();    // Read succeeded but data wrong
			Stopwatch sw = Stopwatch.StartNew();

			for (int k = 0; k < offsets.Count; k++)
			{
				// Cancelling returns the partial result with Stopped set.
				if (tick != null) tick(); if (cancel()) { r.Stopped = true; return r; }
				long off = offsets[k];
				// The pattern is keyed by LBA, so read-back shows which position the data came
				// from.
				Pattern.Fill(buf, BlockSize, off / sec, sec, seed);
				if (!disk.Write(off, buf, BlockSize))
				{
					RawIo.AfterFailure(disk, "writing", off);
					if (!disk.Write(off, buf, BlockSize))   // one retry for a transient failure
					{
						RawIo.AfterFailure(disk, "writing", off);
						ioFailed.Add(off);
						writeFailed.Add(off);
					}
				}
				// writing is the first half of the progress
				progress(0.5 * (k + 1) / offsets.Count, "Writing a test block to " + offsets.Count + " spots", (k + 1) * (long)BlockSize, offsets.Count * (long)BlockSize);
			}

			// the last good spot below the first failed write is written once
			// more: if it no longer takes a write, the stick has locked itself
			long firstWriteFail = writeFailed.Count > 0 ? writeFailed.Min : -1;
			long lowerSpot = -1;
			if (firstWriteFail >= 0)
			{
				// This is the highest spot below the first failed write that took its write, or -1
				// if there is none.
				lowerSpot = offsets.Where(x => x < firstWriteFail && !writeFailed.Contains(x)).DefaultIfEmpty(-1).Max();
				if (lowerSpot >= 0)
				{
					if (tick != null) tick();
					Pattern.Fill(buf, BlockSize, lowerSpot / sec, sec, seed);
					if (!disk.Write(lowerSpot, buf, BlockSize))
					{
						RawIo.AfterFailure(disk, "writing", lowerSpot);
						r.WriteLocked = true;
					}
				}
			}
			// Flushing before the timing ends counts cached writes and makes the reads come from
			// the stick.
			disk.Flush();
			r.WriteBps = offsets.Count * (double)BlockSize / Math.Max(0.001, sw.Elapsed.TotalSeconds);
			sw.Restart();

			for (int k = 0; k < offsets.Count; k++)
			{
				if (tick != null) tick(); if (cancel()) { r.Stopped = true; return r; }
				long off = offsets[k];
				progress(0.5 + 0.5 * (k + 1) / offsets.Count, "Reading the blocks back", (k + 1) * (long)BlockSize, offsets.Count * (long)BlockSize);
				if (ioFailed.Contains(off)) continue;   // already a finding: do not read it again
				if (!disk.Read(off, buf, BlockSize))
				{
					RawIo.AfterFailure(disk, "reading", off);
					ioFailed.Add(off);
					readFailed.Add(off);
					continue;
				}
				long firstLba = off / sec;
				bool bad = false;
				// Only the first 16 bytes of each sector, the LBA and the seed, are compared.
				for (int p = 0; p < BlockSize; p += (int)sec)
				{
					ulong stored = BitConverter.ToUInt64(buf, p);
					ulong expect = (ulong)(firstLba + p / sec);
					ulong fill = BitConverter.ToUInt64(buf, p + 8);
					if (stored != expect || fill != seed)
					{
						bad = true;
						// a sector of this run holding a higher number than its
						// position is a copy from a repeated area; the gcd of
						// those distances converges to the area's size
						if (fill == seed && stored > expect)
							r.WrapGcd = Gcd(r.WrapGcd, stored - expect);
					}
				}
				if (bad) mismatched.Add(off);
			}
			r.ReadBps = offsets.Count * (double)BlockSize / Math.Max(0.001, sw.Elapsed.TotalSeconds);
			ulong wrapGcd = r.WrapGcd;

			r.FailedIo = ioFailed.Count;
			r.FailedWrites = writeFailed.Count;
			r.FirstWriteFail = firstWriteFail;
			r.Mismatches = mismatched.Count;
			r.BadSpots = ioFailed.Count + mismatched.Count;
			SortedSet<long> anyBad = new SortedSet<long>(ioFailed); anyBad.UnionWith(mismatched);
			r.FirstBad = anyBad.Count > 0 ? anyBad.Min : -1;
			// Real starts at the full size and is lowered only when the stick is judged fake.
			r.Real = size;

			// every write from the first failure to the end failed, nothing read
			// back wrong and no read below it failed: the stick ends there
			bool fail = firstWriteFail >= 0
				&& !r.WriteLocked
				&& lowerSpot >= 0
				&& writeFailed.Count >= 2   // one failure is a run of bad sectors, not the rest of the drive
				&& offsets.Where(x => x >= firstWriteFail).All(writeFailed.Contains)
				&& mismatched.Count == 0
				&& !readFailed.Any(x => x < firstWriteFail)
				&& firstWriteFail < size - size / 100;
			// If no spot at or above 1 MiB took a write, nothing is sized from the failure.
			bool failsPast = fail && lowerSpot + BlockSize >= MiB;

			if (wrapGcd > 0 && (long)(wrapGcd * sec) < size - size / 100)
			{
				// a wrap is definitive: the real size is the repeated area
				r.Fake = r.Wraps = true;
				// For example, a gcd of 15,000,000 sectors × 512 is 7,680,000,000 bytes, rounded
				// down to 7324 MiB (7,679,770,624 bytes).
				r.Real = (long)(wrapGcd * sec) / MiB * MiB;
			}
			else if (failsPast)
			{
				// the real size ends just above the last spot that took a write
				r.Fake = r.FailsPast = true;
				r.Real = (lowerSpot + BlockSize) / MiB * MiB;
			}
			else if (mismatched.Count > 0)
			{
				// no repeating pattern: if most spots from the first wrong one on
				// are wrong, the real size ends above the last good spot below it
				long first = mismatched.Min;
				int readable = offsets.Count(x => x >= first && !ioFailed.Contains(x));
				// Fake is called only when at least 80% of the readable spots from the first wrong
				// one on are wrong.
				if (mismatched.Count >= 0.8 * readable && first < size - size / 100)
				{
					r.Fake = true;
					long lastGood = offsets.Where(x => x < first && !anyBad.Contains(x)).DefaultIfEmpty(-1).Max();
					// If there is no good spot below, Real is 0.
					r.Real = lastGood < 0 ? 0 : (lastGood + BlockSize) / MiB * MiB;
				}
				else r.Unreliable = true;
			}

			// Failed I/O without a size finding marks the stick unreliable only.
			if (!r.Fake && ioFailed.Count > 0) r.Unreliable = true;
			return r;
		}

		static ulong Gcd(ulong a, ulong b) { while (b != 0) { ulong t = a % b; a = b; b = t; } return a; }
	}
}
