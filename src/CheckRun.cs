/*
 * Runs one check on a stick (speed test, surface scan, file system check or fingerprint) on a
 * worker thread, and publishes progress through public fields that the window reads while it runs.
 * Run opens a Tracked handle on the target and dispatches on Kind. Its finally block always
 * releases the handle, the busy flag and the keep-awake request, then writes the log and history
 * through Record, and only then sets IsFinished. Every check loop calls Tick to show it is alive,
 * to stop when abandoned and to let the tracker look at the stick. I/O failures go through IoFail,
 * so a vanished stick raises a different error than a single bad read. Results end up in Verdict,
 * Level and Rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Galnevan
{
    /// <summary>
    /// Touch, Bind, Unbind, ThrowIfAbandoned, Abandoned and OnAbandon are not declared here and
    /// come from Watched; one instance serves one check and Run is called once.
    /// </summary>
    public class CheckRun : Watched
    {
        public readonly CheckKind Kind;
        public readonly Disk Target;
        public readonly bool Whole;
        /// <summary>
        /// Volatile because the window thread sets CancelRequested and reads IsFinished while the
        /// worker runs; IsFinished is written last in Run, so a reader that sees true also sees the
        /// final Verdict and Rows.
        /// </summary>
        public volatile bool CancelRequested, IsFinished;
        // Speed test details.
        public bool ReadOnly;
        // The media facts to open the stick with; the disk's own when not set.
        public string ExpectedMedia;
        // Measured speeds, written to the stick's record.
        public double WriteBps, ReadBps;
        public DateTime Started, Finished;
        /// <summary>
        /// Severity from 0 to 3, higher is worse: 3 marks errors and makes Record store the job as
        /// not ok, 2 a warning, 1 a good result, 0 a neutral one.
        /// </summary>
        public int Level;
        /// <summary>
        /// Set when a cancel request ends a check early; Record then keeps the measured speeds out
        /// of the stick's record.
        /// </summary>
        public bool Stopped;
        public string ReportPath;
        /// <summary>
        /// Non-null only when Run caught an exception; it blocks the job from counting as ok.
        /// </summary>
        public string Error;

        /// <summary>
        /// Opened at the start of Run and disposed in its finally; every check method assumes it is
        /// set.
        /// </summary>
        Tracked trk;
        /// <summary>
        /// 4 MiB: the transfer size for sequential reads and writes and the aligned buffer size;
        /// test sizes are rounded down to whole multiples of it.
        /// </summary>
        const int Block = 4194304;
        /// <summary>
        /// Upper bound in seconds for each sequential phase, so a slow stick still finishes the
        /// speed test in bounded time.
        /// </summary>
        const double SeqCap = 30;
        /// <summary>
        /// Length in seconds of each random small-access phase.
        /// </summary>
        const double IopsSecs = 5;
        const string TempName = "DiskSweep speed test.tmp";
        /// <summary>
        /// CleanLeftovers deletes both names, the current TempName and a second one.
        /// </summary>
        static readonly string[] LeftoverNames = { "DiskSweep speed test.tmp", "MemSweep speed test.tmp" };

        public CheckRun(CheckKind kind, Disk target, bool whole = false)
        {
            // A speed test starts read-only when writing looks risky; ReadOnly is a public field,
            // so a caller may still change it before Run.
            Kind = kind; Target = target; Whole = whole;
            if (kind == CheckKind.Speed) ReadOnly = WriteTestRisky(target);
        }

        // Writing a test file to a stick whose real size was never checked could overwrite the owner's files.
        public static bool WriteTestRisky(Disk d)
        {
            StickRecord rec = null;
            // A history that cannot be read counts as risky, so no test file is written on a
            // guess.
            try { rec = History.VerdictFor(d); } catch (Exception) { return true; }
            return WriteTestRisky(d, rec);
        }
        // The decision itself, for callers that already hold a verdict.
        public static bool WriteTestRisky(Disk d, StickRecord rec)
        {
            if (d == null) return true;
            // Checked first, so a verified or probed capacity allows writing even when the stick
            // holds files.
            if (rec != null && !rec.Uncertain && (rec.Capacity == "verified" || rec.Capacity == "probed")) return false;
            // A fake or suspected capacity is risky even on an empty stick, because the written
            // data could wrap onto existing areas.
            if (rec != null && (rec.Capacity == "fake"
                || rec.Capacity == "suspected")) return true;
            // Without a verdict either way, writing is risky only if some partition has a file
            // system whose content is unknown or not empty; a stick with no file systems at all
            // gives false.
            return d.Data.Any(p => p.FileSystem != "" && (p.Content == null || !p.Content.Empty));
        }

        public double Fraction;
        public long Done, Total;
        /// <summary>
        /// Current transfer rate in bytes per second during the active phase; SecondsLeft divides
        /// remaining bytes by it.
        /// </summary>
        public double Bps;
        // Kept by the worker so the window can ask how long is left at any moment.
        readonly Stopwatch spClock = new Stopwatch();
        // 0 nothing running, 1 sequential write, 2 sequential read, 3 small reads, 4 small writes, 5 direct read.
        volatile int spPhase;
        /// <summary>
        /// Planned byte count for phase 1 (test file size) or phase 5 (direct read size).
        /// </summary>
        long spSize;

        // The volume with the most free space for the test file, or null when none has room; size is how much to test.
        public static Part SpeedVolume(Disk d, out long size)
        {
            // Only mounted volumes with a file system and at least 96 MiB free qualify; the one
            // with the most free space wins.
            var best = d.Data.Where(p => p.Root != null && p.Vol != null && p.FileSystem != "" && p.Vol.Free >= 96UL << 20)
                .OrderByDescending(p => p.Vol.Free).FirstOrDefault();
            // With a volume, size is min(512 MiB, free minus 32 MiB) rounded down to a Block
            // multiple, e.g. 200 MiB free gives 168 MiB (42 blocks); without one it is the raw
            // read size, min(disk size, 1 GiB) rounded down.
            size = best == null ? (long)Math.Min(d.Size, 1UL << 30) / Block * Block : Math.Min(512L << 20, (long)best.Vol.Free - (32L << 20)) / Block * Block;
            return best;
        }

        // Roughly how many seconds a check will take from the stick's known speeds; max is the most the speed test can take.
        public static double Estimate(CheckKind kind, Disk d, Speeds sp, bool usb2, out double max, bool whole = true, bool readOnly = false)
        {
            double writeBps = sp.Write, readBps = sp.Read;
            // Unmeasured speeds on a USB 2 port are capped at 8 MB/s write and 22 MB/s read; every
            // rate then gets a 100 kB/s floor so the divisions below stay finite.
            if (!sp.Measured && usb2) { writeBps = Math.Min(writeBps, 8e6); readBps = Math.Min(readBps, 22e6); }
            writeBps = Math.Max(writeBps, 100000); readBps = Math.Max(readBps, 100000);
            max = 0;
            switch (kind)
            {
                case CheckKind.Speed:
                    long size;
                    // Mirrors Speed: the read-only or no-volume case reads up to 1 GiB directly,
                    // bounded by SeqCap, plus 2 seconds.
                    if (readOnly || SpeedVolume(d, out size) == null)
                    {
                        size = (long)Math.Min(d.Size, 1UL << 30) / Block * Block;
                        max = 32;
                        return Math.Min(SeqCap, size / readBps) + 2;
                    }
                    // Writing stops at SeqCap, so reading covers only what could be written in
                    // that time. Example: 512 MiB at 10 MB/s write takes 53.7 s, capped to 30 s,
                    // giving 300 MB; reading that at 20 MB/s takes 15 s; total 30 + 15 + 10 + 3 =
                    // 58 s, where the 10 matches the two IopsSecs phases.
                    double writing = Math.Min(SeqCap, size / writeBps);
                    double reading = Math.Min(SeqCap, Math.Min(size, writeBps * writing) / readBps);
                    max = 73;
                    return writing + reading + 10 + 3;
                case CheckKind.Surface:
                    // A surface scan reads every byte once.
                    return d.Size / readBps;
                case CheckKind.Fingerprint:
                    // The fingerprint reads the used bytes of every mounted volume, plus the whole
                    // disk when whole is set.
                    double used = d.Data.Where(p => p.Vol != null).Sum(p => (double)(p.Vol.Size - p.Vol.Free));
                    return (whole ? d.Size / readBps : 0) + used / readBps + 2;
                default:
                    // File system checks and any other kind get a flat 60 seconds.
                    return 60;
            }
        }

        /// <summary>
        /// Returns -1 when no estimate is possible. It works from spClock (time in the current
        /// phase) and Bps (the current rate), so the window can call it at any time.
        /// </summary>
        public double SecondsLeft()
        {
            if (IsFinished) return 0;
            double elapsed = spClock.Elapsed.TotalSeconds, r = Bps;
            switch (Kind)
            {
                case CheckKind.Speed:
                switch (spPhase)
                {
                    // Phase 1 runs for at most SeqCap seconds; the read back takes at most as long as the write.
                    case 1: if (r <= 0) return -1;
                        // Remaining write time, bounded by what is left of SeqCap and by the bytes
                        // still to write.
                        var more = Math.Max(0, Math.Min(SeqCap - elapsed, (spSize - Done) / r));
                        var written = Math.Min(spSize, Done + more * r);

                        // Adds the read back, estimated at 2.5 times the write rate and bounded by
                        // SeqCap, 10 s for the two small-access phases, and 1. Example: r 10 MB/s,
                        // 10 s elapsed, 100 MB done of 512 MiB gives 20 s more, 300 MB written, 12
                        // s reading, 43 s in all.
                        return more + Math.Min(SeqCap, written / (r * 2.5)) + 10 + 1;
                    // Phase 2 is bounded by the same SeqCap seconds.
                    case 2: return (r > 0 ? Math.Max(0, Math.Min(SeqCap - elapsed, (Total - Done) / r)) : Math.Max(0, SeqCap - elapsed)) + 10 + 1;
                    // Phases 3-4 hold at most 5 seconds of work each.
                    case 3: return Math.Max(0, IopsSecs - elapsed) + IopsSecs + 1;
                    // The last phase of a write test, so only its own remaining time counts.
                    case 4: return Math.Max(0, IopsSecs - elapsed) + 1;
                    // The direct read has no phases after it.
                    case 5: return r > 0 ? Math.Max(0, Math.Min(SeqCap - elapsed, (Total - Done) / r)) : Math.Max(0, SeqCap - elapsed);
                    default: return -1;
                }
                case CheckKind.Surface:
                // The fingerprint's Total includes the whole-stick bytes and the file bytes, so
                // one division covers both of its stages.
                case CheckKind.Fingerprint: if (r <= 0 || Total <= Done) return -1; return (Total - Done) / r;
            }

            return -1;
        }

        public static string Name(CheckKind k)
        {
            // Any kind not listed, including Fingerprint itself, gets "Fingerprint".
            switch (k) { case CheckKind.FileSystem: return "File system check"; case CheckKind.Surface: return "Surface scan"; case CheckKind.Speed: return "Speed test"; default: return "Fingerprint"; }
        }
        /// <summary>
        /// Phase is the current step shown in the window; Verdict is the one-line result that
        /// Record also stores.
        /// </summary>
        public string Phase = "", Verdict = "";
        public List<CheckRow> Rows = new List<CheckRow>();
        public List<string> Details = new List<string>();

        /// <summary>
        /// Keeps counting until IsFinished, then stays fixed at Finished minus Started.
        /// </summary>
        public double Elapsed { get { return ((IsFinished ? Finished : DateTime.Now) - Started).TotalSeconds; } }

        readonly List<string> log = new List<string>();
        /// <summary>
        /// Locked because OnAbandon can log from another thread while the worker logs; Record
        /// copies the list under the same lock.
        /// </summary>
        void Log(string s) { lock (log) log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s); }
        /// <summary>
        /// Copy holds the full text, such as a complete hash, when Value is shortened; Record logs
        /// Copy in preference.
        /// </summary>
        void Row(string k, string v, int level = 0, string copy = null) { Rows.Add(new CheckRow { Key = k, Value = v, Level = level, Copy = copy }); }
        /// <summary>
        /// Loops notice the flag at their next check, so the run stops between blocks rather than
        /// mid-transfer.
        /// </summary>
        protected override void OnAbandon() { CancelRequested = true; Log("abandoned by the user"); }

        public void Run()
        {
            // Bind comes before anything else, so the Unbind in finally always has something to
            // undo.
            Started = DateTime.Now; Bind();
            Log("DiskSweep " + Name(Kind) + (Whole ? " (whole stick)" : "") + (Kind == CheckKind.Speed && ReadOnly ? " (read only)" : "") + " -> disk " + Target.Number + " " + Target.Name + " " + Sizes.Stick(Target.Size) + " SN " + Target.Serial);
            // Keeps the system from sleeping during the check; the finally block restores plain
            // ES_CONTINUOUS.
            Native.SetThreadExecutionState(Native.ES_CONTINUOUS | Native.ES_SYSTEM_REQUIRED);
            // The disk is marked busy for the whole run and cleared in finally, even after a
            // failure.
            Disks.SetBusy(Target.Number, true);
            try
            {
                // ExpectedMedia, when set, replaces the disk's own media facts as the identity the
                // tracker holds the stick to.
                trk = Tracked.Open(Target, ExpectedMedia ?? Target.MediaFacts, false, Log);
                switch (Kind)
                {
                    case CheckKind.Speed: Speed(); break;
                    case CheckKind.Surface: Surface(); break;
                    case CheckKind.FileSystem: FileSystem(); break;
                    case CheckKind.Fingerprint: Fingerprint(); break;
                }
            }
            catch (Exception e) { Error = e is SwError ? e.Message : e.GetType().Name + ": " + e.Message; Verdict = "Could not finish: " + Error; Level = 3; Log("ERROR: " + Error); }
            finally
            {
                // Order matters: the stick is released before Finished is set, Finished comes
                // before Record so the stored duration is final, and IsFinished comes last so the
                // window never sees a finished run without its record.
                Unbind();
                trk?.Dispose();
                Disks.SetBusy(Target.Number, false);
                Native.SetThreadExecutionState(Native.ES_CONTINUOUS);
                Finished = DateTime.Now;
                Record();
                IsFinished = true;
            }
        }

        void Record()
        {
            // Any failure here is swallowed, so a history problem cannot replace the result or
            // keep IsFinished from being set.
            try
            {
                Log("result: " + Verdict);
                foreach (var row in Rows) Log("  " + row.Key + ": " + (row.Copy ?? row.Value));
                // Named by time, disk number and kind, e.g. a surface scan of disk 2 ends in
                // "-disk2-surface.log".
                var file = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-disk" + Target.Number + "-" + Kind.ToString().ToLowerInvariant() + ".log";
                // The Details (chkdsk output) follow the log lines, each with a "  | " prefix.
                lock (log) History.WriteLog(file, log.Concat(Details.Select(x => "  | " + x)).ToList());
                History.AddJob(new JobRecord { When = Started, Key = Target.Key, Name = Target.Name, Size = Target.Size,
                    Profile = "Memory check: " + Name(Kind), Result = Verdict, Seconds = Elapsed, Ok = Error == null && Level < 3, Log = file });
                // Speeds go to the stick's record only after a normal finish (no error, no stop,
                // no abandon) and above 100 kB/s. A read-only test leaves WriteBps at 0 and so
                // keeps the stored write speed, and a surface scan's average also updates ReadBps.
                bool ok = Error == null && !Stopped && !Abandoned;
                History.Update(Target, r => { r.LastAction = Name(Kind) + ": " + Verdict; r.LastActionAt = DateTime.Now;
                    if (ok && WriteBps > 100000) r.WriteBps = WriteBps;
                    if (ok && ReadBps > 100000) r.ReadBps = ReadBps; });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fraction is clamped to 1 and is 0 when total is 0; Collect uses (0, 0) while listing
        /// files, when no total is known yet.
        /// </summary>
        void Progress(long done, long total, string phase) { Done = done; Total = total; Phase = phase; Fraction = total > 0 ? Math.Min(1.0, (double)done / total) : 0; Touch(); }

        /// <summary>
        /// Called on every loop step: it shows the worker is alive, stops an abandoned run by
        /// exception, and gives the tracker a chance to look at the stick.
        /// </summary>
        void Tick() { Touch(); ThrowIfAbandoned(); trk.CheckSoon(); }

        /// <summary>
        /// Returns rather than throws, so each caller decides. Callers compare the exact type with
        /// SwError: a plain SwError is an ordinary read failure they may tolerate, while anything
        /// else (abandon, stick gone) is rethrown.
        /// </summary>
        Exception IoFail(string doing, long at, int err, string plain)
        {
            if (Abandoned) return new AbandonedError();
            string problem = trk.Problem();
            // The stick counts as gone when the tracker reports a problem or the error code alone
            // says so; err is 0 when the call succeeded but moved fewer bytes.
            return problem != null || IoError.Gone(err) ? StickGoneError.From(err, problem, doing, at) : new SwError(plain + " at " + Sizes.Short(at) + ": " + Native.ErrorText(err));
        }

        public static string SpeedClass(double writeBps)
        {
            // Decimal megabytes, e.g. 25e6 bytes per second is 25 and gives the Class 10 / U1
            // line.
            var mb = writeBps / 1e6;
            if (mb >= 90) return "V90 level (90 MB/s write)";
            if (mb >= 60) return "V60 level (60 MB/s write)";
            if (mb >= 30) return "U3 / V30 level (30 MB/s write)";
            if (mb >= 10) return "Class 10 / U1 level (10 MB/s write)";
            return "Below Class 10: slow for video";
        }

        public static string AppClass(double readIops, double writeIops)
        {
            // Both rates must reach a level, e.g. 5000 reads with 1000 writes per second gives
            // only A1.
            if (readIops >= 4000 && writeIops >= 2000) return "A2 level";
            if (readIops >= 1500 && writeIops >= 500) return "A1 level";
            return "Below A1";
        }

        // Test files left behind by an earlier run that did not finish.
        void CleanLeftovers()
        {
            // Only mounted partitions with a file system can hold a test file.
            foreach (var part in Target.Data.Where(x => x.Root != null && x.FileSystem != ""))
            {
                string root = part.Root;
                try
                {
                    // A volume the tracker reports as no longer on this stick is skipped, so
                    // nothing is deleted from another drive that took over its root.
                    if (trk.VolumeIsOnDisk(root, ulong.MaxValue) == false) continue;
                    // Both known names are tried on every volume.
                    var paths = LeftoverNames.Select(n => root.TrimEnd('\\') + "\\" + n).ToList();
                    // Bounded to 5 seconds so a stalled stick cannot hang the cleanup.
                    Timed.Run(() =>
                    {
                        foreach (var f in paths)
                            if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); Log("removed a leftover " + f); }
                    }, 5000, "removing an old test file", null);
                }
                catch (Exception e) when (!(e is AbandonedError)) { Log("leftover test file not removed: " + e.Message); }
            }
        }

        void Speed()
        {
            // chosen is true here, which later tells the user the write test was skipped on
            // purpose.
            if (ReadOnly) { Log("read-only speed test (writing could be risky on this stick)"); RawReadSpeed(true); return; }
            // Runs before SpeedVolume measures free space, so an old test file does not shrink the
            // test.
            CleanLeftovers();
            long size;
            var vol = SpeedVolume(Target, out size);
            // With no volume that has room for a test file, the stick is read directly instead (up to 1 GB).
            if (vol == null) { RawReadSpeed(false); return; }
            // Checked again just before writing, so a drive letter that now belongs to another
            // disk is never written to.
            if (trk.VolumeIsOnDisk(vol.Root, ulong.MaxValue) == false) throw new GuardError("Drive " + vol.Root + " is no longer on this stick. Nothing was written. Select the stick again.");
            // Lets SecondsLeft know the planned size during phase 1.
            spSize = size;
            var path = vol.Root.TrimEnd('\\') + "\\" + TempName;
            Log("temporary file " + path + " (" + size + " bytes)");
            // Write-through and no buffering keep the system cache from inflating the speeds.
            // Delete-on-close removes the file however the run ends, and share mode 0 keeps others
            // out. Unbuffered I/O needs aligned memory and sector-multiple sizes, hence
            // AlignedBuffer and whole Blocks.
            using (var h = Native.CreateFile(path, Native.GENERIC_READ | Native.GENERIC_WRITE, 0, IntPtr.Zero, Native.CREATE_ALWAYS, Native.FILE_FLAG_WRITE_THROUGH | Native.FILE_FLAG_NO_BUFFERING | Native.FILE_FLAG_DELETE_ON_CLOSE | Native.FILE_ATTRIBUTE_HIDDEN, IntPtr.Zero))
            using (var buf = new Native.AlignedBuffer(Block))
            {
                if (h.IsInvalid) throw new SwError("Could not create a test file on the stick (" + Native.LastError() + "). Is it write-protected?");
                // A random pattern, so the stick cannot compress it.
                var rnd = new Random(); var pat = new byte[Block]; rnd.NextBytes(pat);
                // Filled once; every write sends the same 4 MiB pattern.
                System.Runtime.InteropServices.Marshal.Copy(pat, 0, buf.Ptr, Block);
                var clock = Stopwatch.StartNew();
                // clock measures the rate within this method; spClock is the phase timer that
                // SecondsLeft reads.
                spPhase = 1; spClock.Restart();
                long pos = 0;
                // Stops at the planned size or after SeqCap seconds, whichever comes first, so
                // written can be less than size.
                while (pos < size && clock.Elapsed.TotalSeconds < SeqCap)
                {
                    Tick();
                    if (CancelRequested) { Stopped = true; Verdict = "Stopped"; return; }
                    uint wrote;
                    bool ok = Native.WriteFilePtr(h, buf.Ptr, Block, out wrote, IntPtr.Zero);
                    // A short write is treated as a failure; err is 0 when the call itself
                    // succeeded.
                    if (!ok || wrote != Block)
                        throw IoFail("writing the test file", pos, ok ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Write failed");
                    // Progress totals size * 2, so the write fills the first half of the bar.
                    pos += Block; Progress(pos, size * 2, "Writing a " + Sizes.Short(size) + " test file"); Bps = pos / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                }
                // Flushed before the write time is taken, so data still pending counts in the
                // write speed.
                Native.FlushFileBuffers(h);
                long written = pos;
                WriteBps = written / Math.Max(0.001, clock.Elapsed.TotalSeconds); // kept to write down on the stick's card
                // Back to offset 0 to read the file that was just written.
                Native.Seek(h, 0);
                clock.Restart(); spPhase = 2; spClock.Restart();
                pos = 0;
                // Reads only what was actually written, again bounded by SeqCap.
                while (pos < written && clock.Elapsed.TotalSeconds < SeqCap)
                {
                    Tick();
                    if (CancelRequested) { Stopped = true; Verdict = "Stopped"; return; }
                    uint got;
                    bool ok = Native.ReadFilePtr(h, buf.Ptr, Block, out got, IntPtr.Zero);
                    if (!ok || got != Block)
                        throw IoFail("reading the test file", pos, ok ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Read failed");
                    // Continues the bar from written out of written * 2, which keeps it consistent
                    // when the write stopped early.
                    pos += Block; Progress(written + pos, written * 2, "Reading it back"); Bps = pos / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                }
                ReadBps = pos / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                // At least 4 KB, or the logical sector size if that is larger. slots is the number
                // of such positions inside the written data, so random accesses stay inside the
                // test file.
                int io = (int)Math.Max(4096u, Target.LogicalSector);
                long slots = written / io;
                // 5 seconds each.
                spPhase = 3; spClock.Restart();
                // Reuses the same rnd and the same open handle; the file still exists because it
                // is deleted only on close.
                double readIops = Iops(h, buf, io, slots, false, rnd);
                spPhase = 4; spClock.Restart();
                // Skipped when a cancel came during the read phase.
                double writeIops = CancelRequested ? 0 : Iops(h, buf, io, slots, true, rnd);
                if (CancelRequested) { Stopped = true; Verdict = "Stopped"; return; }
                // The unit is removed from the first figure so the verdict states it once.
                Verdict = Sizes.Speed(WriteBps).Replace(" MB/s", "") + " / " + Sizes.Speed(ReadBps) + " write / read";
                // At least 10 MB/s write counts as good (1), slower as a warning (2).
                Level = WriteBps >= 10e6 ? 1 : 2;
                Row("Write", Sizes.Speed(WriteBps), WriteBps >= 10e6 ? 1 : 2);
                Row("Read", Sizes.Speed(ReadBps));
                Row("Video class", SpeedClass(WriteBps), WriteBps >= 10e6 ? 1 : 2);
                Row("Small files (4 KB)", Math.Round(readIops) + " read / " + Math.Round(writeIops) + " write per second · " + AppClass(readIops, writeIops));
                Row("Tested with", Sizes.Short(written) + " temporary file, deleted afterwards");
            }
        }

        double Iops(Microsoft.Win32.SafeHandles.SafeFileHandle h, Native.AlignedBuffer buf, int io, long slots, bool write, Random rnd)
        {
            // No slots means the written data was smaller than one access; the rate is 0.
            if (slots <= 0) return 0;
            var clock = Stopwatch.StartNew();
            int done = 0;
            while (clock.Elapsed.TotalSeconds < IopsSecs)
            {
                // Tick only every 16 accesses, to keep its overhead out of the measured rate.
                if (done % 16 == 0) Tick();
                if (CancelRequested) return 0;
                // Picks a whole slot and scales it to bytes, e.g. slots 1000 and NextDouble 0.4567
                // give slot 456 at offset 1,867,776.
                long at = (long)(rnd.NextDouble() * slots) * io;
                Native.Seek(h, at);
                uint moved;
                if (!(write ? Native.WriteFilePtr(h, buf.Ptr, (uint)io, out moved, IntPtr.Zero) : Native.ReadFilePtr(h, buf.Ptr, (uint)io, out moved, IntPtr.Zero)))
                {
                    var error = IoFail(write ? "writing" : "reading", at, System.Runtime.InteropServices.Marshal.GetLastWin32Error(), (write ? "Small write" : "Small read") + " failed");
                    // A stick-gone or abandon error is thrown; a plain failure ends the phase, and
                    // the rate uses only the accesses completed before it.
                    if (error.GetType() != typeof(SwError)) throw error; Log(error.Message + "; the rate counts the accesses before it"); break;
                }
                done++;
                // Progress here is tenths of a second out of 50, so the bar fills over the
                // 5-second phase.
                if (done % 50 == 0) Progress((long)(clock.Elapsed.TotalSeconds * 10), 50, write ? "Small random writes" : "Small random reads");
            }

            // Accesses per second over the actual elapsed time, which may be under 5 s after a
            // failure.
            return done / Math.Max(0.001, clock.Elapsed.TotalSeconds);
        }

        // The read-only branch of the speed test: up to 1 GB read directly from the stick, nothing written.
        void RawReadSpeed(bool chosen)
        {
            // Up to 1 GiB, rounded down to whole Blocks.
            long take = (long)(Math.Min(Target.Size, 1UL << 30) / Block) * Block;
            Microsoft.Win32.SafeHandles.SafeFileHandle h;
            // Opening the raw disk may fail without administrator rights. That plain SwError is
            // turned into a result, while guard, abandon and no-answer errors still end the run.
            try { h = trk.OpenRaw(false, true); }
            catch (SwError e) when (!(e is GuardError) && !(e is AbandonedError) && !(e is NoAnswerError))
            {
                // A warning, not a failure: the stick may be fine, it just was not measured.
                Verdict = "Not measured: reading the stick directly needs administrator rights"; Level = 2;
                Row("Read", "Not measured: " + e.Message + ". Start DiskSweep as administrator.", 2);
                // chosen separates a write test skipped on purpose from one skipped for lack of a
                // usable volume.
                Row("Write", chosen ? "Not measured: writing a test file could overwrite files on a stick whose real size was never checked." : "Not measured: the stick has no file system with free space.", 2);
                return;
            }
            using (h)
            using (var buf = new Native.AlignedBuffer(Block))
            {
                var clock = Stopwatch.StartNew();
                // spSize is set so SecondsLeft can follow phase 5.
                spPhase = 5; spSize = take; spClock.Restart();
                long pos = 0;
                // Reads sequentially from offset 0 without seeking; the handle's position advances
                // with each read.
                while (pos < take && clock.Elapsed.TotalSeconds < SeqCap)
                {
                    Tick();
                    if (CancelRequested) { Stopped = true; Verdict = "Stopped"; return; }
                    uint n;
                    bool ok = Native.ReadFilePtr(h, buf.Ptr, Block, out n, IntPtr.Zero);
                    if (!ok || n != Block)
                        throw IoFail("reading", pos, ok ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Read failed");
                    pos += Block; Progress(pos, take, "Reading from the stick"); Bps = pos / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                }
                ReadBps = pos / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                // Neutral level 0, because a read speed alone says nothing good or bad about the
                // stick.
                Verdict = Sizes.Speed(ReadBps) + " read"; Level = 0;
                Row("Read", Sizes.Speed(ReadBps));
                Row("Write", chosen ? "Not measured: writing a test file could overwrite files on a stick whose real size was never checked. Run the quick real size check first, or allow the write test." : "Not measured: the stick has no file system with free space. Format it first, or run the full real size check (it measures both).", 2);
            }
        }

        void Surface()
        {
            var sector = Target.LogicalSector;
            // Rounded down to whole logical sectors, e.g. 1,000,000,100 bytes with 512-byte
            // sectors gives 1,000,000,000.
            long whole = (long)(Target.Size / sector) * sector;
            long bad = 0, slow = 0;
            var badAt = new List<long>(); var slowAt = new List<long>();
            double avg = 0;
            using (var h = trk.OpenRaw(false, true))
            using (var buf = new Native.AlignedBuffer(Block))
            {
                var clock = Stopwatch.StartNew();
                var each = new Stopwatch();
                long pos = 0;
                while (pos < whole)
                {
                    Tick();
                    if (CancelRequested) { Stopped = true; break; }
                    // The last block may be shorter than Block but is still a whole number of
                    // sectors.
                    uint n = (uint)Math.Min(Block, whole - pos);
                    each.Restart();
                    // Each block is addressed explicitly, so a failed read cannot shift the
                    // positions of later blocks.
                    Native.Seek(h, pos);
                    uint got;
                    bool ok = Native.ReadFilePtr(h, buf.Ptr, n, out got, IntPtr.Zero);
                    int err = ok ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    bool good = ok && got == n;
                    // Holds seconds, which the threshold on the slow-spot test below uses.
                    double ms = each.Elapsed.TotalSeconds;
                    if (!good)
                    {
                        var error = IoFail("reading", pos, err, "Read failed");
                        // Only a plain read failure is counted here; stick-gone and abandon errors
                        // stop the scan.
                        if (error.GetType() != typeof(SwError)) throw error;
                        // The block is unreadable as a whole: read it in 64 KB pieces to count individual sectors.
                        for (long pieceAt = 0; pieceAt < n; pieceAt += 65536)
                        {
                            Tick();
                            if (CancelRequested) { Stopped = true; break; }
                            // 64 KB pieces narrow a failing 4 MiB block down to the ranges that
                            // really fail.
                            uint m = (uint)Math.Min(65536, n - pieceAt);
                            Native.Seek(h, pos + pieceAt);
                            uint got2;
                            bool sok = Native.ReadFilePtr(h, buf.Ptr, m, out got2, IntPtr.Zero);
                            int serr = sok ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                            if (!sok || got2 != m)
                            {
                                var pieceError = IoFail("reading", pos + pieceAt, serr, "Read failed");
                                // Bad sectors are counted as m / sector per failed piece, and at
                                // most the first 20 positions are kept.
                                if (pieceError.GetType() != typeof(SwError)) throw pieceError; bad += m / sector; if (badAt.Count < 20) badAt.Add(pos + pieceAt);
                            }
                        }
                        Log("unreadable area in " + pos + "-" + (pos + n) + " (" + Native.ErrorText(err) + ")");
                        // A stop inside the piece loop also ends the outer loop.
                        if (Stopped) break;
                    }
                    else
                    {
                        // Slow means over 1 second and over 8 times the running average, e.g. an
                        // average of 0.1 s flags blocks over 1.0 s. Slow blocks stay out of the
                        // average so a stall does not raise the baseline. The first good block
                        // seeds the average, then each adds 5%.
                        if (avg > 0 && ms > Math.Max(1.0, avg * 8)) { slow++; if (slowAt.Count < 20) slowAt.Add(pos); }
                        else avg = avg == 0 ? ms : avg * 0.95 + ms * 0.05;
                    }
                    // Advances past unreadable blocks too, so one bad area does not end the scan.
                    pos += n;
                    Progress(pos, whole, "Reading every sector");
                    Bps = pos / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                }
                // Includes the time spent on unreadable areas and slow blocks.
                ReadBps = pos / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                Row("Read", Sizes.Short(pos) + " of " + Sizes.Short(whole) + (Stopped ? " (stopped)" : ""), 0);
                Row("Unreadable sectors", bad == 0 ? "None" : Sizes.Count(bad) + " (first at " + string.Join(", ", badAt.Take(5).Select(x => Sizes.Short(x))) + ")", bad == 0 ? 1 : 3);
                Row("Slow spots", slow == 0 ? "None" : slow + " (at " + string.Join(", ", slowAt.Take(5).Select(x => Sizes.Short(x))) + ")", slow == 0 ? 1 : 2);
                Row("Average read speed", Sizes.Speed(ReadBps));
            }
            // Precedence: bad sectors first, then a stop, then slow spots, else every sector
            // readable.
            Verdict = bad > 0 ? Sizes.Count(bad) + " unreadable sectors" + (Stopped ? " (stopped)" : "") : Stopped ? "No problems in the first " + Sizes.Short(Done) : slow > 0 ? "Readable, " + slow + " slow spots" : "Every sector readable";
            // Bad sectors are errors (3); slow spots or a stop are warnings (2).
            Level = bad > 0 ? 3 : slow > 0 || Stopped ? 2 : 1;
        }

        public static (string Text, int Level) ChkdskResult(int code)
        {
            // Exit codes 0 and 2 are clean, 3 is ambiguous, and any other code is a warning
            // showing the code.
            switch (code)
            {
                case 0: return ("No errors found", 1);
                case 2: return ("No errors (some cleanup possible)", 1);
                case 3: return ("Errors found, or the check could not run", 3);
                default: return ("Unexpected result (" + code + ")", 2);
            }
        }

        /// <summary>
        /// Lower-case English and Swedish phrases, matched case-insensitively anywhere in the
        /// output.
        /// </summary>
        static readonly string[] CouldNotRun = { "access denied", "cannot open volume", "cannot run", "not available for raw",
            "sufficient privileges", "type of the file system is raw", "invalid drive", "cannot be checked",
            "is in use by another process", "the parameter is incorrect", "cannot find the",
            "åtkomst nekad", "går inte att öppna", "kan inte köras", "inte tillgängligt för raw",
            "filsystemstypen är raw", "ogiltig enhet", "används av en annan process" };
        /// <summary>
        /// Phrases chkdsk prints when it ran and found damage.
        /// </summary>
        static readonly string[] FoundProblems = { "found problems", "errors found", "found errors", "corrupt", "hittade problem", "fel hittades", "hittade fel", "skadad" };
        /// <summary>
        /// Phrases chkdsk prints when it ran and found nothing.
        /// </summary>
        static readonly string[] FoundNone = { "found no problems", "no further action is required", "hittade inga problem", "ingen ytterligare åtgärd" };
        // chkdsk exits with 3 both when it found errors and when it could not run; its output says which.
        public static (string Text, int Level) ChkdskResult(int code, string output)
        {
            // Null output is treated as empty, which falls through to plain "Could not run".
            string o = output ?? "";
            // Only exit code 3 needs the output; all other codes keep their fixed meaning.
            if (code == 0 || code == 2) return ChkdskResult(code);
            if (code != 3) return ChkdskResult(code);
            bool gave = CouldNotRun.Any(k => o.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
            bool ran = FoundProblems.Any(k => o.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
            bool none = FoundNone.Any(k => o.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
            // "..KB in bad sectors" is chkdsk describing what it found, not what it could not reach.
            bool details = Regex.IsMatch(o, @"\d\s*[kK]B\b") || ran || none;
            // Any could-not-run phrase overrides found-problem, found-none and size details, so a
            // run that gave up is never reported as clean or broken.
            if (ran && !gave) return ("Errors found", 3);
            if (none && !gave) return ("No errors found", 1);
            if (details && !gave) return ("Errors found", 3);
            // The last non-blank line is shown, cut to 140 characters, as the likely reason.
            string last = (o.Split('\n').Select(x => x.Trim()).LastOrDefault(x => x != "") ?? "");
            if (last.Length > 140) last = last.Substring(0, 140) + "…";
            return ("Could not run" + (last != "" ? ": " + last : ""), 2);
        }

        void FileSystem()
        {
            // Only FAT, FAT32, exFAT and NTFS volumes with a root can be passed to chkdsk.
            var fs = Target.Data.Where(p => p.Root != null && (p.FileSystem == "FAT32" || p.FileSystem == "exFAT" || p.FileSystem == "NTFS" || p.FileSystem == "FAT")).ToList();
            if (fs.Count == 0) { Verdict = "No file system Windows can check"; Level = 2; Row("File systems", "None that Windows can read", 2); return; }
            // level starts at 1 (good) and only rises, through Math.Max, as volumes report worse.
            int level = 1, done = 0;
            foreach (var p in fs)
            {
                Tick();
                if (CancelRequested) { Stopped = true; break; }
                // A drive letter gives "E:", otherwise the volume root path with one trailing
                // backslash.
                var root = p.Letter != 0 ? p.Letter + ":" : p.Root.TrimEnd('\\') + "\\";
                // A volume no longer on this stick is reported and skipped, never checked.
                if (trk.VolumeIsOnDisk(p.Root, ulong.MaxValue) == false) { Row(root + " " + p.FileSystem, "Not checked: the volume is no longer on this stick", 2); level = Math.Max(level, 2); continue; }
                // done++ counts volumes started, so the bar shows how many are finished or under
                // way.
                Progress(done++, fs.Count, "Checking " + root + " (" + p.FileSystem + ")");
                // Run without switches, so chkdsk only reports and repairs nothing.
                var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "chkdsk.exe"), "\"" + root + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
                  // chkdsk prints in the OEM code page.
                  StandardOutputEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage) };
                var output = new StringBuilder();
                using (var process = new Process { StartInfo = info })
                {
                    // Output arrives on pool threads, hence the lock; Touch on each line shows the
                    // worker is alive during a long chkdsk.
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (output) output.AppendLine(e.Data); Touch(); } };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) { lock (output) output.AppendLine(e.Data); Touch(); } };
                    process.Start();
                    process.BeginOutputReadLine(); process.BeginErrorReadLine();
                    // Polls every 250 ms, so a cancel or abandon kills chkdsk quickly; a failed
                    // kill is ignored.
                    while (!process.WaitForExit(250))
                        if (CancelRequested || Abandoned) { try { process.Kill(); } catch (Exception) { } Stopped = true; break; }
                    // A stop ends the whole loop, so remaining volumes are not checked.
                    if (Stopped) break;
                    // The second wait without a timeout lets the asynchronous output handlers
                    // finish before the text is read.
                    process.WaitForExit();
                    string text; lock (output) text = output.ToString();
                    var result = ChkdskResult(process.ExitCode, text);
                    level = Math.Max(level, result.Level);
                    Row(root + " " + p.FileSystem, result.Text, result.Level);
                    Details.Add("chkdsk " + root + " (exit " + process.ExitCode + ")");
                    // Keeps the last 30 non-blank lines; splitting on carriage return keeps only
                    // the final state of lines that chkdsk overwrote in place.
                    foreach (var line in text.Split('\n').Select(x => x.Split('\r').Last().TrimEnd()).Where(x => x.Trim() != "").Reverse().Take(30).Reverse())
                        Details.Add(line);
                }
            }
            // Marks the bar complete even after a stop.
            Progress(fs.Count, fs.Count, "");
            Level = Stopped ? 2 : level;
            // Recognised by the text that ChkdskResult and the not-checked row put in Value, so
            // those prefixes must stay in step.
            bool someUnchecked = Rows.Any(r => r.Value.StartsWith("Could not run") || r.Value.StartsWith("Not checked"));
            // Precedence: stopped, then errors, then anything unchecked, then warnings, else
            // clean.
            Verdict = Stopped ? "Stopped" : level >= 3 ? "Errors found" : someUnchecked ? "Could not check everything" : level == 2 ? "Check the details" : "No errors found";
            if (level >= 3) Row("Repair", "Windows can repair it: right-click the drive in Explorer, Properties, Tools, Check. Copy anything important first.", 2);
            if (someUnchecked) Row("Could not run", "chkdsk needs administrator rights, and a file system Windows can open. Start DiskSweep as administrator and close programs using the stick.", 2);
        }

        /// <summary>
        /// Lower-case hex without separators, the usual SHA-256 notation.
        /// </summary>
        static string Hex(byte[] h) => BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
        /// <summary>
        /// Eight upper-case hex digits split after four, e.g. 0x1A2B3C4D gives "1A2B-3C4D"; null
        /// gives "unknown".
        /// </summary>
        static string SerialText(uint? s) => s != null ? s.Value.ToString("X8").Insert(4, "-") : "unknown";

        /// <summary>
        /// What Collect left out of one volume; the file list itself goes into the caller's list.
        /// </summary>
        sealed class Collected
        {
            public int Skipped;
            public bool Capped;
            public bool SystemVolumeInformation;
            public readonly List<string> SkippedNames = new List<string>();
        }

        /// <summary>
        /// Limit on files across all volumes together, not per volume.
        /// </summary>
        public const long FingerprintMaxFiles = 1000000;

        // Writes a report with the SHA-256 of every file (and, when asked, of every sector), and notes what was left out
        // or what changed during the run.
        void Fingerprint()
        {
            // Built in memory and written only at the end, so a stopped or failed run leaves no
            // report.
            var report = new StringBuilder();
            report.AppendLine("DiskSweep fingerprint");
            report.AppendLine("Made:        " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + " on " + Environment.MachineName);
            report.AppendLine("Stick:       " + Target.Name + " · " + Sizes.Exact(Target.Size) + " (" + Target.Size + " bytes, " + Target.Size / Target.LogicalSector + " sectors of " + Target.LogicalSector + " B)");
            report.AppendLine("Serial:      " + (Target.Serial != "" ? Target.Serial : "-") + (Target.Vid != "" ? " · VID " + Target.Vid + " / PID " + Target.Pid : ""));
            report.AppendLine("Algorithm:   SHA-256");
            report.AppendLine();

            // Volumes the fingerprint can include: every partition Windows can read that is still on this stick.
            var volumes = new List<Part>();
            var excluded = new List<string>();
            foreach (var part in Target.Data)
            {
                // Label used both in the report and in the rows for partitions left out.
                string what = "Partition " + part.Number + " (" + part.Kind + ", " + Sizes.Short((long)part.Size) + ")";
                // Partitions without a mounted file system are left out of the file hashes but
                // listed.
                if (part.Root == null || part.FileSystem == "") { excluded.Add(what + ": Windows cannot read its files"); continue; }
                // A partition whose volume moved to another disk is left out, so another drive is
                // never fingerprinted.
                if (trk.VolumeIsOnDisk(part.Root, ulong.MaxValue) == false) { excluded.Add(what + ": no longer on this stick"); continue; }
                volumes.Add(part);
            }

            // Serial of every included volume, up front, so that a swap during the run is visible afterwards.
            var serials = new Dictionary<Part, uint?>();
            // Read before any listing or hashing, so a swap during the run shows up as a changed
            // serial at the end.
            foreach (var p in volumes) serials[p] = SerialOf(p.Root);

            // What is to be hashed: every regular file, in path order, plus everything the reading skipped and why.
            var files = new List<(Part P, FileInfo F)>();
            int skippedFolders = 0;
            bool capped = false;
            var skippedFolderNames = new List<string>();
            var skippedVolumeInfo = new List<string>();
            foreach (var part in volumes)
            {
                if (CancelRequested) { Stopped = true; Verdict = "Stopped"; return; }
                // Passes the remaining budget, so the file cap spans all volumes.
                var collected = Collect(part, files, FingerprintMaxFiles - files.Count);
                skippedFolders += collected.Skipped;
                capped |= collected.Capped;
                // Skipped folders are prefixed with the drive letter or partition number, so names
                // from different volumes can be told apart.
                skippedFolderNames.AddRange(collected.SkippedNames.Select(x => (part.Letter != 0 ? part.Letter + ":" : "Partition " + part.Number) + "\\" + x));
                if (collected.SystemVolumeInformation) skippedVolumeInfo.Add("System Volume Information on " + (part.Letter != 0 ? part.Letter + ":" : "partition " + part.Number) + " (Windows' own files there: restore points, search index, settings; Windows changes them by itself)");
                // Collect sets Stopped on a cancel while listing; the run ends without a report.
                if (Stopped) { Verdict = "Stopped"; return; }
            }
            // Sizes are read again here; a file that can no longer be queried counts as 0 bytes.
            long fileBytes = files.Sum(x => { try { return x.F.Length; } catch (Exception) { return 0L; } });

            // Rounded down to whole sectors, the same way Surface does.
            long wholeBytes = Whole ? (long)(Target.Size / Target.LogicalSector) * Target.LogicalSector : 0;
            // total covers both stages, so one bar runs from the sector read through the file
            // hashes.
            long total = wholeBytes + fileBytes, hashed = 0;
            var clock = Stopwatch.StartNew();
            // Hashing every sector takes long on a large stick, so it is only done when asked for.
            if (Whole)
                using (var fullHash = SHA256.Create())
                using (var h = trk.OpenRaw(false, true))
                using (var buf = new Native.AlignedBuffer(Block))
                {
                    // The hash works on managed arrays, so each block is copied out of the aligned
                    // buffer.
                    var data = new byte[Block];
                    long at = 0;
                    while (at < wholeBytes)
                    {
                        Tick();
                        if (CancelRequested) { Stopped = true; Verdict = "Stopped"; return; }
                        uint n = (uint)Math.Min(Block, wholeBytes - at);
                        uint got;
                        bool ok = Native.ReadFilePtr(h, buf.Ptr, n, out got, IntPtr.Zero);
                        // Any unreadable block makes the whole-stick hash impossible, so the run
                        // fails with a pointer to the surface scan; stick-gone and abandon errors
                        // keep their own type.
                        if (!ok || got != n)
                        {
                            var error = IoFail("reading", at, ok ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Unreadable");
                            if (error.GetType() != typeof(SwError)) throw error;
                            throw new SwError("Unreadable at " + Sizes.Short(at) + ": the whole-stick fingerprint can't be made. Run the surface scan.");
                        }
                        System.Runtime.InteropServices.Marshal.Copy(buf.Ptr, data, 0, (int)n);
                        fullHash.TransformBlock(data, 0, (int)n, null, 0);
                        at += n; hashed += n; Progress(hashed, total, "Reading every sector"); Bps = hashed / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                    }
                    // Finalises the hash over everything fed in with TransformBlock.
                    fullHash.TransformFinalBlock(new byte[0], 0, 0);
                    string whole = Hex(fullHash.Hash);
                    report.AppendLine("Whole stick: " + whole);
                    report.AppendLine();
                    // The row shows the first 16 hex digits; Copy keeps the full hash for logging
                    // and copying.
                    Row("Whole stick", whole.Substring(0, 16) + "…", 1, whole);
                }

            // Every file that has to be hashed: error-isolated per file, progress bounded.
            int unreadable = 0;
            // One hash object serves every file; Initialize resets it before each.
            using (var h = SHA256.Create())
            {
                // 1 MiB read buffer.
                var data = new byte[Sizes.MiB];
                foreach (var part in volumes)
                {
                    // Prefix removed from each path so the report lists paths relative to the
                    // volume.
                    string top = part.Root.TrimEnd('\\') + "\\";
                    report.AppendLine("Volume " + (part.Letter != 0 ? part.Letter + ": " : "") + (part.Label != "" ? "\"" + part.Label + "\" " : "") + part.FileSystem + " · serial " + SerialText(serials[part]));
                    report.AppendLine("sha256	bytes	modified (UTC)	path");
                    // Files arrive in Collect's sorted path order, so the report lines follow a
                    // fixed order.
                    foreach (var (_, file) in files.Where(x => x.P == part))
                    {
                        Tick();
                        if (CancelRequested) { Stopped = true; Verdict = "Stopped"; return; }
                        // A path outside the volume prefix is kept whole.
                        string rel = file.FullName.StartsWith(top, StringComparison.OrdinalIgnoreCase) ? file.FullName.Substring(top.Length) : file.FullName;
                        long len = 0;
                        try
                        {
                            // The length is read first, so an unreadable line still shows it when
                            // it was known.
                            len = file.Length;
                            h.Initialize();
                            // FileShare.ReadWrite lets files still open in other programs be read.
                            using (var f = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan))
                            { int got;
                                // Cancel is checked after every 1 MiB, so even a huge file stops
                                // promptly.
                                while ((got = f.Read(data, 0, data.Length)) > 0) { Tick(); if (CancelRequested) { Stopped = true; Verdict = "Stopped"; return; } h.TransformBlock(data, 0, got, null, 0); hashed += got; Progress(hashed, total, "Hashing files"); Bps = hashed / Math.Max(0.001, clock.Elapsed.TotalSeconds); } }
                            h.TransformFinalBlock(new byte[0], 0, 0);
                            report.AppendLine(Hex(h.Hash) + "\t" + len + "\t" + file.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + rel);
                        }
                        catch (Exception e) when (!(e is SwError))
                        {
                            unreadable++; report.AppendLine("UNREADABLE (" + e.GetType().Name + ")\t" + len + "\t\t" + rel);
                        }
                    }
                    report.AppendLine();
                }
            }

            // Compare the same volume serials again.
            var changed = new List<string>();
            foreach (var p in volumes)
            {
                // Serials are compared again; a change from a value to null also counts as
                // changed.
                var now = SerialOf(p.Root);
                if (now != serials[p]) changed.Add((p.Letter != 0 ? p.Letter + ":" : "Partition " + p.Number) + " serial " + SerialText(serials[p]) + " -> " + SerialText(now));
            }
            // One more tracker check before the report is written.
            trk.Check();

            // Unlike incomplete below, this includes changed serials, so a swap always puts the
            // NOT COMPLETE block in the report.
            bool notComplete = excluded.Count > 0 || skippedFolders > 0 || capped || changed.Count > 0;
            if (notComplete)
            {
                report.AppendLine("NOT COMPLETE");
                foreach (var x in excluded) report.AppendLine("Not included: " + x);
                if (skippedFolders > 0)
                {
                    report.AppendLine("Not included: " + skippedFolders + " folders that could not be listed");
                    foreach (var x in skippedFolderNames.Take(20)) report.AppendLine("  " + x);
                    if (skippedFolderNames.Count > 20) report.AppendLine("  and " + (skippedFolderNames.Count - 20) + " more");
                }
                if (capped) report.AppendLine("Not included: files after the first " + Sizes.Count(FingerprintMaxFiles));
                foreach (var x in changed) report.AppendLine("CHANGED DURING THE RUN: " + x);
            }
            // Written outside the NOT COMPLETE block, so System Volume Information alone never
            // makes the fingerprint incomplete.
            foreach (var x in skippedVolumeInfo) report.AppendLine("Not included: " + x);
            report.AppendLine("Included: $RECYCLE.BIN (deleted files), where it could be read.");
            Directory.CreateDirectory(Reports);
            // Named by time and serial (or disk number), cleaned by Safe so the name is a valid
            // file name.
            ReportPath = Path.Combine(Reports, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Safe(Target.Serial != "" ? Target.Serial : "disk" + Target.Number) + "-fingerprint.txt");
            // UTF-8 without a byte order mark.
            File.WriteAllText(ReportPath, report.ToString(), new UTF8Encoding(false));
            Row("Files", Sizes.Count(files.Count) + " files · " + Sizes.Short(fileBytes) + (unreadable > 0 ? " · " + unreadable + " unreadable" : ""), unreadable > 0 ? 3 : 1);
            // Left-out partitions are noted as covered by the whole-stick hash when one was made.
            foreach (var x in excluded) Row("Not included", x + (Whole ? " (its sectors are in the whole-stick hash)" : ""), 2);
            if (skippedFolders > 0) Row("Not included", skippedFolders + " folders could not be listed" + (skippedFolderNames.Count > 0 ? " (" + string.Join(", ", skippedFolderNames.Take(3)) + (skippedFolderNames.Count > 3 ? ", …" : "") + ")" : ""), 2);
            foreach (var x in skippedVolumeInfo) Row("Not included", x + (Whole ? " (its sectors are in the whole-stick hash)" : ""));
            if (capped) Row("Not included", "Files after the first " + Sizes.Count(FingerprintMaxFiles), 2);
            foreach (var x in changed) Row("Changed during the run", x + ": the stick was swapped or written to. Make the fingerprint again.", 3);
            // Tells the user how to get a sector-level fingerprint next time.
            if (!Whole) Row("Whole stick", "Not hashed (choose \"Whole stick + files\" for a sector-level fingerprint)");
            // The report path is the value and also the copy text.
            Row("Report", ReportPath, 0, ReportPath);
            // Changed serials are left out of this one and decide the verdict on their own.
            bool incomplete = excluded.Count > 0 || skippedFolders > 0 || capped;
            Verdict = changed.Count > 0 ? "The stick changed during the run: not a valid fingerprint" : (Whole ? "Whole stick + " : "") + Sizes.Count(files.Count) + " files hashed" + (unreadable > 0 ? ", " + unreadable + " unreadable" : "") + (incomplete ? ", not complete" : "");
            // A changed stick or unreadable files are errors; anything left out is a warning.
            Level = changed.Count > 0 || unreadable > 0 ? 3 : incomplete ? 2 : 1;
        }

        // The volume's own serial number, or null when Windows cannot say within 5 seconds, so the report still gets written.
        static uint? SerialOf(string root)
        {
            // Bounded to 5 seconds; any failure or timeout gives null, but abandonment still
            // propagates.
            try { return Timed.Run(() => Native.VolumeSerial(root), 5000, "the volume serial", null); }
            catch (AbandonedError) { throw; } catch (Exception) { return null; }
        }

        /// <summary>
        /// Fingerprint reports sit in a "reports" folder under the history folder.
        /// </summary>
        public static string Reports { get { return Path.Combine(History.Folder, "reports"); } }
        /// <summary>
        /// Letters, digits and dashes stay; everything else becomes an underscore, e.g. "AB 12/3"
        /// gives "AB_12_3".
        /// </summary>
        static string Safe(string s) { return new string(s.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray()); }

        // Every regular file under the volume, found iteratively so a deep tree cannot run out of stack. Directories that
        // cannot be listed are named; reparse points are not followed, and System Volume Information is left out and noted.
        Collected Collect(Part p, List<(Part, FileInfo)> files, long max)
        {
            // Results are gathered in found and added to files only after sorting, so the caller's
            // list stays in per-volume path order.
            var got = new Collected();
            var found = new List<(Part, FileInfo)>();
            // An explicit stack gives a depth-first walk with no recursion.
            var folders = new Stack<string>();
            var top = p.Root.TrimEnd('\\') + "\\";
            folders.Push(top);
            long seen = 0;
            // Ends when every folder is listed or the file cap is hit.
            while (folders.Count > 0 && !got.Capped)
            {
                string dir = folders.Pop();
                try
                {
                    foreach (var e in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        // Every 256 entries the loop ticks, checks cancel and shows the running
                        // file count.
                        if (++seen % 256 == 0)
                        {
                            Tick();
                            if (CancelRequested) { Stopped = true; return got; }
                            // Total 0 leaves the bar at 0 while only the file count text changes.
                            Progress(0, 0, "Listing files: " + Sizes.Count(files.Count + found.Count));
                        }
                        if (e is DirectoryInfo d)
                        {
                            // Links and junctions are not followed, so the walk cannot leave the
                            // volume or loop.
                            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            // Only the top-level System Volume Information is skipped; a folder of
                            // that name deeper down is still listed.
                            if (dir == top && d.Name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) { got.SystemVolumeInformation = true; continue; }
                            folders.Push(d.FullName);
                        }
                        else if (e is FileInfo fi)
                        {
                            // Hitting the cap stops this folder, and the outer loop then ends too.
                            if (found.Count >= max) { got.Capped = true; break; }
                            found.Add((p, fi));
                        }
                    }
                }
                catch (SwError) { throw; }
                catch (Exception e)
                {
                    // A folder that cannot be listed is counted and named relative to the volume,
                    // then the walk goes on.
                    got.Skipped++;
                    got.SkippedNames.Add(dir.StartsWith(top, StringComparison.OrdinalIgnoreCase) ? dir.Substring(top.Length) : dir);
                    Log("folder not listed: " + dir + " (" + e.GetType().Name + ")");
                }
            }
            // Case-insensitive by full path, so the stack's visiting order does not affect the
            // report.
            found.Sort((a, b) => string.Compare(a.Item2.FullName, b.Item2.FullName, StringComparison.OrdinalIgnoreCase));
            files.AddRange(found);
            return got;
        }
    }
}
