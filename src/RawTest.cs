using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace Galnevan
{
	public class FullResult
	{
		public long   Size;
		public bool   Stopped;
		public bool   Fake, Wraps, FailsPast;
		public long   Real;                    // real capacity found

		public long   Written;                 // bytes written before the test stopped or gave up
		public long   ReadUpTo;                // read-back stopped here
		public long   WriteFailed;             // sectors that failed to write (after the retry)
		public long   Mismatch, Unreadable;    // sectors read back wrong / unreadable
		public long   Bad { get { return WriteFailed + Mismatch + Unreadable; } }

		public ulong  WrapGcd;                 // smallest repeat distance seen, in sectors
		public bool   WrapSeen { get { return WrapGcd != 0; } }
		public bool   WriteLocked;             // the block below the failing area no longer
		                                       // takes writes though it took them before:
		                                       // the hardware, not an area of flash
		public string StoppedIn = "";          // "write" or "read" if cancelled
		public long   WriteFailFrom = -1;      // from here on every write failed
		public long   FirstMismatch = -1, FirstUnreadable = -1;
		public long   WriteWorksAgainAt = -1;  // when trying past a write failure: the writes were getting through again here

		public double WriteBps, ReadBps;
		public bool   FailsToEnd { get { return WriteFailFrom >= 0 && !WriteLocked && WriteWorksAgainAt < 0; } }
	}

	public static class FullCheck
	{
		const long MiB = 1048576;

		// Writes the numbered pattern over every sector from 0, retrying a failed
		// write once, then reads everything back. Once giveUp bytes in a row
		// fail to write, writing stops there.
		// tick keeps the UI thread responsive during blocking I/O.
		public static FullResult Run(IRawDisk disk, long size, uint sec, ulong seed, int block,
		                             Action<string, long, long, double> progress, Func<bool> cancel,
		                             Action tick = null, Action<string> log = null, int retryDelayMs = 500,
		                             long giveUp = 64 * MiB, FullResult into = null)
		{
			// Fields are updated in place, so a caller holding the object sees progress live.
			FullResult r = into ?? new FullResult();   // live copy for the progress line
			r.Size = size;
			// Written and Real start at the full size; Written is lowered only on cancel or
			// give-up.
			r.Written = size;
			r.Real = size;
			byte[] buf = new byte[block];
			HashSet<long> writeFailed = new HashSet<long>();
			long failRun = -1;
			Action<string> safeLog = log ?? (x => { });
			Stopwatch sw = Stopwatch.StartNew();

			long pos = 0;
			while (pos < size)
			{
				if (tick != null) tick(); if (cancel()) { r.Stopped = true; r.StoppedIn = "write"; r.Written = pos; return r; }
				// The last block may be shorter than block.
				int n = (int)Math.Min(block, size - pos);
				Pattern.Fill(buf, n, pos / sec, sec, seed);
				bool ok = disk.Write(pos, buf, n);
				if (!ok)
				{
					RawIo.AfterFailure(disk, "writing", pos);
					if (retryDelayMs > 0) System.Threading.Thread.Sleep(retryDelayMs);
					ok = disk.Write(pos, buf, n);
					if (!ok) RawIo.AfterFailure(disk, "writing", pos);
				}
				if (!ok)
				{
					safeLog("write failed at " + pos + ": " + Native.ErrorText(disk.LastError));
					writeFailed.Add(pos);
					r.WriteFailed += n / sec;
					if (failRun < 0) failRun = pos;
					// With 1 MiB blocks, giving up takes 64 failed blocks in a row. Written
					// includes the failing run.
					if (pos + n - failRun >= giveUp) { r.WriteFailFrom = failRun; r.Written = pos + n; break; }
				}
				else
					failRun = -1;
				pos += n;
				progress("write", pos, size, 0.5 * pos / size);
			}
			// A failing run that reaches the end without hitting giveUp is still recorded.
			if (failRun >= 0 && r.WriteFailFrom < 0) r.WriteFailFrom = failRun;

			// A false return means cancelled, so the read-back is skipped.
			if (r.WriteFailFrom >= 0 && !AfterWriteFailures(disk, r, size, sec, seed, block, buf, cancel, tick, safeLog))
				return r;

			disk.Flush();
			r.WriteBps = r.Written / Math.Max(0.001, sw.Elapsed.TotalSeconds);
			sw.Restart();

			pos = 0;
			while (pos < r.Written)
			{
				if (tick != null) tick(); if (cancel()) { r.Stopped = true; r.StoppedIn = "read"; r.ReadUpTo = pos; return r; }
				int n = (int)Math.Min(block, r.Written - pos);
				// Blocks that failed to write are already counted and are not read. The keys match
				// because both passes step by block from 0.
				if (!writeFailed.Contains(pos))
				{
					if (!disk.Read(pos, buf, n))
					{
						RawIo.AfterFailure(disk, "reading", pos);
						r.Unreadable += n / sec;
						if (r.FirstUnreadable < 0) { r.FirstUnreadable = pos; safeLog("first unreadable block at " + pos + ": " + Native.ErrorText(disk.LastError)); }
					}
					else
					{
						long firstLba = pos / sec;
						for (int s = 0; s < n; s += (int)sec)
						{
							ulong got = BitConverter.ToUInt64(buf, s);
							ulong fill = BitConverter.ToUInt64(buf, s + 8);
							ulong want = (ulong)(firstLba + s / sec);
							if (got != want || fill != seed)
							{
								r.Mismatch++;
								// a repeating area has copies a fixed distance apart;
								// the gcd over all readings converges to that distance
								if (fill == seed && got > want)
									r.WrapGcd = Gcd(r.WrapGcd, got - want);
								if (r.FirstMismatch < 0)
								{
									r.FirstMismatch = pos + s;
									safeLog("first mismatch at " + r.FirstMismatch + " (found LBA " + got + (fill == seed ? "" : ", other data") + ")");
								}
							}
						}
					}
				}
				pos += n;
				progress("read", pos, r.Written, 0.5 + 0.5 * pos / Math.Max(1, r.Written));
			}
			r.ReadUpTo = r.Written;
			r.ReadBps = r.Written / Math.Max(0.001, sw.Elapsed.TotalSeconds);
			return r;
		}

		// After writes start failing: one write right below the failing area
		// (if that fails too, the stick has locked itself), then writes at
		// eight spots spread across what is left, plus the very end. The first
		// spot that takes a write shows a broken area rather than the end.
		// returns false if asked to stop
		static bool AfterWriteFailures(IRawDisk disk, FullResult r, long size, uint sec, ulong seed,
		                               int block, byte[] buf, Func<bool> cancel, Action tick, Action<string> log)
		{
			long failFrom = r.WriteFailFrom;
			if (failFrom > 0)                  // right below the failing area
			{
				if (tick != null) tick();
				long pos = Math.Max(0, failFrom - block) / sec * sec;
				// For example, with failFrom at 10 MiB and a 1 MiB block, 9–10 MiB is written. If
				// failFrom is below block, the write starts at 0 with n = failFrom.
				int n = (int)(failFrom - pos);     // as much as fits before the failing block, nothing from it on
				Pattern.Fill(buf, n, pos / sec, sec, seed);
				if (!disk.Write(pos, buf, n))
				{
					RawIo.AfterFailure(disk, "writing", pos);
					r.WriteLocked = true;
					log("the block below the failing area no longer takes writes either (" + Native.ErrorText(disk.LastError) + "): the stick locked itself");
				}
			}
			if (r.Written >= size || r.WriteLocked) return true;
			List<long> spots = new List<long>();
			// lo rounds Written up to a block boundary, and hi is the start of the last block.
			long lo = (r.Written + block - 1) / block * block, hi = (size - 1) / block * block;
			for (int k = 0; k < 8; k++)
			{
				long pos = lo + (long)((double)(hi - lo) * k / 8) / block * block;
				if (pos >= r.Written && pos < size && !spots.Contains(pos)) spots.Add(pos);
			}
			if (!spots.Contains(hi) && hi >= r.Written) spots.Add(hi);   // the very end always
			foreach (long pos in spots)
			{
				if (tick != null) tick(); if (cancel()) { r.Stopped = true; r.StoppedIn = "write"; return false; }
				int n = (int)Math.Min(block, size - pos);
				Pattern.Fill(buf, n, pos / sec, sec, seed);
				// The first write that succeeds ends the probing.
				if (disk.Write(pos, buf, n)) { r.WriteWorksAgainAt = pos; log("writes work again at " + pos + ": a broken area, not the end"); break; }
				RawIo.AfterFailure(disk, "writing", pos);
			}
			return true;
		}

		// Judges a finished run. A write failure that does not reach the end,
		// or starts in the first MiB, sizes nothing. A repeated area sizes a
		// wrap; mostly wrong sectors from the first mismatch on size a fake
		// stick there; writes failing to the end size it where they start.
		public static void Decide(FullResult r, uint sec)
		{
			r.Fake = r.Wraps = r.FailsPast = false;
			r.Real = r.Size;
			if (r.Stopped) return;

			long span = r.Size;
			long quit = span;

			if (r.WriteFailFrom >= 0)
			{
				// A failure starting below 1 MiB, or one that doesn't reach the end, doesn't size
				// the stick; a wrap or wrong sectors found on read-back still do.
				if (r.FailsToEnd && r.WriteFailFrom >= MiB) quit = r.WriteFailFrom;
			}
			if (r.WrapGcd > 0 && (long)(r.WrapGcd * sec) < span - span / 100)
			{
				r.Fake = r.Wraps = true;
				// the real capacity is the repeat distance, at most where writes failed
				r.Real = Math.Min((long)r.WrapGcd * sec, quit) / MiB * MiB;
				return;
			}
			// mostly wrong sectors from the first mismatch to where writes
			// failed: the real size ends at the first mismatch
			if (r.FirstMismatch >= 0 && r.FirstMismatch < quit
				&& quit - r.FirstMismatch > span / 100
				&& r.Mismatch * sec >= 0.9 * (quit - r.FirstMismatch - r.Unreadable * sec))
			{
				r.Fake = true;
				r.Real = r.FirstMismatch / MiB * MiB;
				return;
			}
			// writes failed from some point to the end: the capacity ends there
			if (quit < span - span / 100)
			{
				r.Fake = r.FailsPast = true;
				r.Real = quit / MiB * MiB;
			}
		}

		static ulong Gcd(ulong a, ulong b) { while (b != 0) { ulong t = a % b; a = b; b = t; } return a; }
	}
}
