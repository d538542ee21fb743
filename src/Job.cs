/*
 * Carries out a Plan's steps against one disk on a worker thread while the window reads the public
 * fields for progress. Run keeps the PC awake, marks the disk busy, holds AutoPlay, optionally
 * counts down, opens the tracked disk, then Steps hands each step through Do to raw wiping,
 * capacity tests, the own file-system writers, a layout check, or a PowerShell line built by Line.
 * Long loops call Tick to feed the watchdog, honour abandonment and pause on battery. Record
 * writes the log and history at the end unless the countdown was cancelled. All disk and Windows
 * access goes through the OpenDisk, OpenPart and PowerShell delegates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Galnevan
{
    // Carries out one Plan on one stick, step by step, on its own thread. The window polls the fields.
    public class Job : Watched
    {
        // Bytes. When set, and only on a virtual disk, the capacity test sees a stick whose real size ends here.
        public static long SimulateFakeAt;

        public readonly Plan Plan;
        public readonly Disk Target;
        public readonly string ProfileName;
        // The media facts the user confirmed; the disk's own when not set.
        public string ExpectedMedia;
        // Show a countdown before anything is written.
        public bool Counting;
        /// <summary>
        /// CountdownLeft runs down from this in whole seconds and is added to Remaining while
        /// Counting is set.
        /// </summary>
        public readonly int CountdownSeconds = 10;
        public int CountdownLeft;
        /// <summary>
        /// These flags are shared between the job thread and the window, so they are volatile; the
        /// job loops read CancelRequested, SkipVerify and ContinueOnBattery on each pass.
        /// </summary>
        public volatile bool CancelRequested, IsFinished, SkipVerify, ContinueOnBattery, Paused;
        public CancelMode Mode;
        /// <summary>
        /// Index of the running step; -1 before the first one, which Overall reads as 0 and
        /// Remaining as only the countdown and estimates.
        /// </summary>
        public volatile int Current = -1;
        public DateTime Started, Finished;
        public bool CancelledBeforeStart, Erased, FakeDetected, FakeSuspected, CapacityTested, CapacityPartial;
        public string StoppedText, Error, PauseText = "", Phase = "", VerifyText = "";
        // Progress within the current phase, and of the whole step.
        public long StepDone, StepTotal;
        /// <summary>
        /// StepFraction is 0 to 1 within the current step; Bps is bytes per second over the current
        /// phase.
        /// </summary>
        public double StepFraction, Bps;
        public long BadSectors, RealCapacity, TestedUpTo;
        public double MeasuredWrite, MeasuredRead;
        public FullResult Full;
        public ProbeResult Probe;
        // The disk as listed after the job.
        public Disk After;

        // What the steps go through; the real stick by default, a test sets its own.
        internal Func<IRawDisk> OpenDisk;
        internal Func<long, long, IBlockTarget> OpenPart;
        internal Func<string, string> PowerShell;

        Tracked trk;
        /// <summary>
        /// 4 MiB: the largest single raw transfer and the size of RawDisk's aligned buffer, so no
        /// one Read or Write may pass more than this.
        /// </summary>
        const int Block = 4194304;
        readonly Stopwatch stepClock = new Stopwatch();
        // The partitions New-Partition made, by index into the profile's parts.
        readonly Dictionary<int, (uint Number, long Offset, long Size)> made = new Dictionary<int, (uint, long, long)>();
        /// <summary>
        /// Every access locks the list; Record copies it under the same lock before writing the log
        /// file.
        /// </summary>
        readonly List<string> log = new List<string>();
        /// <summary>
        /// Time of the last battery check; PauseOnBattery asks for the power state at most every 5
        /// seconds.
        /// </summary>
        DateTime powerAt;

        public Job(Plan plan, Disk disk, string profileName)
        {
            Plan = plan; Target = disk; ProfileName = profileName;
            // The lambda reads trk when it is called, not now, so it uses the Tracked that Run
            // opens after the countdown.
            OpenDisk = () => new RawDisk(trk);
            OpenPart = (offset, length) => new PartTarget(this, offset, length);
            PowerShell = RunPowerShell;
        }

        /// <summary>
        /// Elapsed stops growing once IsFinished is set, because Finished is used instead of the
        /// current time.
        /// </summary>
        public double Elapsed { get { return ((IsFinished ? Finished : DateTime.Now) - Started).TotalSeconds; } }

        /// <summary>
        /// A step with no or a tiny estimate still gets half a second's share of the progress bar.
        /// </summary>
        static double Weight(Step s) { return Math.Max(s.Est, 0.5); }
        double Fraction(Step s)
        {
            // A long step, or one that reports progress, uses its reported fraction clamped to
            // 0..1; otherwise time is measured against the estimate and capped at 0.9, so a 4 s
            // step after 2 s shows 0.5 and after 10 s still shows 0.9.
            if (s.Long || StepFraction > 0 || !stepClock.IsRunning) return Math.Max(0, Math.Min(1, StepFraction));
            return Math.Min(0.9, stepClock.Elapsed.TotalSeconds / Weight(s));
        }
        public double Overall
        {
            get
            {
                // Current is read once, since the job thread may move it between the checks below.
                int c = Current;
                if (IsFinished) return 1;
                if (c < 0) return 0;
                var st = Plan.Steps;
                // Weights of the finished steps plus the done share of the current one, over all
                // weights: weights 1, 2, 1 with step 1 half done give (1 + 1) / 4 = 0.5.
                return (st.Take(c).Sum(Weight) + Weight(st[c]) * Fraction(st[c])) / st.Sum(Weight);
            }
        }
        public double Remaining
        {
            get
            {
                int c = Current;
                if (IsFinished) return 0;
                // The estimates of later steps that are not skipped, plus the countdown seconds
                // still to go while counting.
                double rest = Plan.Steps.Skip(c + 1).Where(x => x.State != "skipped").Sum(x => x.Est) + (Counting ? CountdownLeft : 0);
                if (c < 0) return rest;
                double f = Fraction(Plan.Steps[c]), t = stepClock.Elapsed.TotalSeconds;
                // Once 2% is done with the clock running, the rest is extrapolated from the time
                // so far, so 30 s at 25% gives 90 s more; before that the unfinished share of the
                // estimate is used.
                return rest + (stepClock.IsRunning && f >= 0.02 ? t * (1 - f) / f : Plan.Steps[c].Est * (1 - f));
            }
        }

        // The verdict of a check plan, in the words the check view uses.
        public string CheckOutcome
        {
            get
            {
                // The order sets precedence: an error outranks a stop, a stop outranks a fake
                // verdict, and bad sectors count only for a full check; a Probe result means the
                // quick check ran.
                if (Error != null) return "Could not finish: " + Error;
                if (StoppedText != null) return FakeSuspected ? "Stopped: the stick is fake" : "Stopped";
                if (FakeDetected) return "Fake: " + Sizes.Short(RealCapacity) + " real";
                if (Probe != null && Probe.Unreliable) return "The stick is unreliable";
                if (Full != null && BadSectors > 0) return Sizes.Count(BadSectors) + " unreadable sectors";
                return Probe != null ? "No sign of fake capacity" : "Real capacity: all of it works";
            }
        }

        /// <summary>
        /// The size rounded down to whole logical sectors: 1000 bytes with 512-byte sectors gives
        /// 512.
        /// </summary>
        long DiskBytes { get { return (long)(Target.Size / Target.LogicalSector * Target.LogicalSector); } }

        void Log(string s) { lock (log) log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s); }
        /// <summary>
        /// Only the flag is set here; the running loop stops at its next check of CancelRequested.
        /// </summary>
        protected override void OnAbandon() { CancelRequested = true; Log("abandoned by the user"); }

        public void Run()
        {
            // Started is set now and set again when a countdown ends, so Elapsed covers only the
            // work.
            Started = DateTime.Now; Bind();
            Log("DiskSweep " + (Plan.CheckOnly ? Plan.CheckName : "format with " + ProfileName) + " -> disk " + Target.Number + " " + Target.Name + " " + Sizes.Stick(Target.Size)
                + " SN " + Target.Serial + (Target.Vid != "" ? " VID " + Target.Vid + " PID " + Target.Pid : "") + " · " + Plan.Summary);
            foreach (var s in Plan.Steps) Log("  " + s.Tool + ": " + s.Command);
            // Keeps the system from sleeping until the finally resets the state to ES_CONTINUOUS
            // alone.
            Native.SetThreadExecutionState(Native.ES_CONTINUOUS | Native.ES_SYSTEM_REQUIRED);
            Disks.SetBusy(Target.Number, true);
            AutoPlay.Hold();
            try
            {
                // A cancelled countdown returns before the disk is opened; the finally still runs
                // and, with CancelledBeforeStart set, skips Record.
                if (Counting && Countdown()) return;
                trk = Tracked.Open(Target, ExpectedMedia ?? Target.MediaFacts, true, Log);
                Steps();
                trk.Check();
                // Windows mounts the new volumes a moment later.
                for (int k = 0; k < 10; k++)
                {
                    After = Disks.ListOne(Target.Number);
                    // Re-lists up to 10 times, 500 ms apart, until the disk is gone, has a drive
                    // letter, or no Assign step finished that would give it one.
                    if (After == null || After.Letter != '\0' || !Plan.Steps.Any(x => x.Kind == StepKind.Assign && x.State == "done")) break;
                    Thread.Sleep(500);
                }
            }
            catch (Exception e)
            {
                // SwError texts are shown as they are; any other exception gets its type name in
                // front.
                Error = e is SwError ? e.Message : e.GetType().Name + ": " + e.Message; Log("ERROR: " + Error);
                // A failed full check still flags a fake when the wrap it saw repeats before 99%
                // of the disk: with a 16 GB disk and a wrap every 8 GB, 8 GB is below 15.84 GB.
                if (Full != null && Full.WrapSeen && (long)Full.WrapGcd * Target.LogicalSector < DiskBytes - DiskBytes / 100) FakeSuspected = true;
            }
            finally
            {
                // The setup is undone in reverse order, and each call runs whether the work
                // succeeded, stopped or threw.
                Unbind();
                trk?.Dispose();
                AutoPlay.Release();
                Disks.SetBusy(Target.Number, false);
                Native.SetThreadExecutionState(Native.ES_CONTINUOUS);
                Finished = DateTime.Now;
                // Record runs before IsFinished is set, so the window sees the job as finished
                // only after the history is written.
                if (!CancelledBeforeStart) Record();
                IsFinished = true;
            }
        }

        // True when cancelled before anything was written.
        bool Countdown()
        {
            // Each second is ten 100 ms slices, so a cancel is seen within a tenth of a second and
            // the watchdog is fed throughout.
            for (CountdownLeft = CountdownSeconds; CountdownLeft > 0; CountdownLeft--)
                for (int k = 0; k < 10; k++)
                {
                    Touch();
                    if (CancelRequested || Abandoned)
                    {
                        CancelledBeforeStart = true; Log("cancelled during the countdown");
                        StoppedText = "You cancelled before anything was written. The stick is as it was.";
                        return true;
                    }
                    Thread.Sleep(100);
                }
            // The countdown is dropped from Remaining, and the clock restarts so the countdown is
            // not counted as work.
            Counting = false; Started = DateTime.Now;
            return false;
        }

        // Every step in turn. A stop in a long step, or a fake stick, ends the work; QuickFormat still lays out and formats.
        internal void Steps()
        {
            bool stopped = false;
            for (int i = 0; i < Plan.Steps.Count; i++)
            {
                var s = Plan.Steps[i];
                Current = i;
                // After a fake verdict every later step is skipped. After a stop, check plans and
                // modes other than QuickFormat skip everything; QuickFormat still runs the short
                // layout and format steps but no long step or read-back check.
                string skip = FakeDetected ? "skipped: the stick is fake"
                    : stopped && (Plan.CheckOnly || Mode != CancelMode.QuickFormat || s.Long || s.Kind == StepKind.VerifyReadBack) ? "skipped: stopped" : null;
                if (skip != null) { s.State = "skipped"; s.Note = skip; continue; }
                s.State = "running"; Phase = ""; StepDone = StepTotal = 0; StepFraction = Bps = 0;
                // Any step but the read-back check marks the stick as touched, even if the step
                // then fails.
                if (s.Kind != StepKind.VerifyReadBack) Erased = true;
                stepClock.Restart();
                // A step that set its own state, such as stopped or skipped, keeps it; an
                // exception marks the step failed and goes up to Run, ending the job.
                try { Do(s); if (s.State == "running") s.State = "done"; }
                catch { s.State = "failed"; throw; }
                finally { stepClock.Stop(); s.Seconds = stepClock.Elapsed.TotalSeconds; Log(s.State + " " + s.Command + " (" + s.Seconds.ToString("0.0") + " s)" + (s.Note != "" ? ": " + s.Note : "")); }
                // Once set, stopped stays set for all later steps.
                stopped |= s.State == "stopped";
                trk?.CheckSoon();
            }
        }

        void Do(Step s)
        {
            switch (s.Kind)
            {
                case StepKind.ZeroFill: case StepKind.SecureWipe: Wipe(s); break;
                case StepKind.CapacityTest: Capacity(s); break;
                case StepKind.QuickProbe: Quick(s); break;
                case StepKind.Superfloppy: Own(s, 0, DiskBytes); break;
                // The offset and size come from an earlier CreatePartition step for the same part,
                // which filled made.
                case StepKind.FormatLargeFat32: case StepKind.FormatOwn: Own(s, made[s.Part].Offset, made[s.Part].Size); break;
                case StepKind.VerifyReadBack: Verify(s); break;
                default: Windows(s); break;
            }
        }

        /// <summary>
        /// Order matters: feed the watchdog, throw if abandoned, check the stick, then perhaps wait
        /// for power.
        /// </summary>
        void Tick() { Touch(); ThrowIfAbandoned(); trk?.CheckSoon(); PauseOnBattery(); }

        // Long steps wait for the charger when the battery would not last.
        void PauseOnBattery()
        {
            // Checks power at most every 5 seconds, and never once the user chose to go on
            // battery.
            if (ContinueOnBattery || (DateTime.Now - powerAt).TotalSeconds < 5) return;
            powerAt = DateTime.Now;
            var pw = Power.Now();
            // On battery with a runtime known, it pauses when that is under 1.2 times Remaining:
            // 600 s of work needs 720 s. With no runtime, it pauses only at a known charge of 20%
            // or less; a negative percent never pauses.
            if (!pw.OnBattery || (pw.SecondsLeft >= 0 ? pw.SecondsLeft >= Remaining * 1.2 : pw.Percent < 0 || pw.Percent > 20)) return;
            PauseText = "Paused: the PC is on battery (" + pw.Percent + " %).";
            Log(PauseText); Paused = true;
            // The watchdog is fed while the job waits for power, so a pause never reads as Windows not answering.
            try { while (!ContinueOnBattery && !CancelRequested && !Abandoned && Power.Now().OnBattery) { Touch(); Thread.Sleep(1000); } }
            finally { Paused = false; Touch(); }
            // Leaving the wait through abandonment throws here; a cancel is left to the caller's
            // loop to see.
            ThrowIfAbandoned();
        }

        void Stopped(Step s, long done, string what)
        {
            // The note measures progress against the whole disk, whatever the step covered.
            s.State = "stopped"; s.Note = "after " + Sizes.Short(done) + " of " + Sizes.Short(DiskBytes);
            bool erase = s.Kind == StepKind.ZeroFill || s.Kind == StepKind.SecureWipe;
            // Check plans and other modes leave the stick without a table; QuickFormat goes on to
            // format it, and an erase also says how much old data was not overwritten.
            StoppedText = "Stopped during the " + what + " after " + Sizes.Short(done) + (Plan.CheckOnly || Mode != CancelMode.QuickFormat
                ? ". The stick has no partition table: format it to use it."
                : "; quick-formatted instead so it is usable." + (erase ? " About " + Sizes.Short(Math.Max(0, DiskBytes - done)) + " still holds old data." : ""));
            Log("stopped by the user: " + s.Note);
        }

        static ulong Seed()
        {
            // A zero seed would let an all-zero sector 0 pass as LBA 0.
            ulong seed = 0;
            while (seed == 0) seed = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8), 0);
            return seed;
        }

        // Zeros over every sector; a secure wipe writes a random pass first.
        void Wipe(Step s)
        {
            long size = DiskBytes;
            bool secure = s.Kind == StepKind.SecureWipe;
            var disk = OpenDisk();
            try
            {
                // One buffer is reused for every block; it is cleared at the start of each pass so
                // the zeros pass never writes leftover random data.
                var buf = new byte[Block];
                var rnd = new Random();
                var clock = Stopwatch.StartNew();
                // A secure wipe counts two full passes, so halfway through its second pass shows
                // 75%.
                StepTotal = secure ? 2 * size : size;
                // Zero-fill starts at pass 1, so only the zeros pass runs; a secure wipe adds pass
                // 0 with random data.
                for (int pass = secure ? 0 : 1; pass < 2; pass++)
                {
                    Phase = !secure ? "Writing zeros" : pass == 0 ? "Pass 1 of 2: random data" : "Pass 2 of 2: zeros";
                    Array.Clear(buf, 0, Block);
                    for (long pos = 0; pos < size; pos += Block)
                    {
                        Tick();
                        // In the zeros pass of a secure wipe the random pass already covered the
                        // whole disk, so the full size counts as done and no old data is reported
                        // left.
                        if (CancelRequested) { Stopped(s, secure && pass == 1 ? size : pos, secure ? "secure erase" : "full erase"); return; }
                        // The last block may be short when the size is not a multiple of Block.
                        int n = (int)Math.Min(Block, size - pos);
                        if (pass == 0) rnd.NextBytes(buf);
                        // One retry after RawIo.AfterFailure; a second failure ends the step with
                        // the Windows error text.
                        if (!disk.Write(pos, buf, n))
                        {
                            RawIo.AfterFailure(disk, "writing", pos);
                            if (!disk.Write(pos, buf, n)) { RawIo.AfterFailure(disk, "writing", pos); throw new SwError("Write failed at " + Sizes.Short(pos) + ": " + Native.ErrorText(disk.LastError)); }
                        }
                        // In the second secure pass the finished random pass is counted in full
                        // before this pass's position.
                        StepDone = (secure && pass == 1 ? size : 0) + pos + n;
                        StepFraction = (double)StepDone / StepTotal; Bps = StepDone / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                    }
                }
                // The measured write speed is the running average of the last pass, kept after a
                // flush.
                disk.Flush();
                MeasuredWrite = Bps;
            }
            finally { (disk as IDisposable)?.Dispose(); trk?.UpdateProperties(); }
        }

        // Every sector written with a numbered pattern and read back (FullCheck).
        void Capacity(Step s)
        {
            long size = DiskBytes; uint sec = Target.LogicalSector;
            var disk = OpenDisk();
            Full = new FullResult();
            try
            {
                // The wrap is applied only to a virtual disk, and only when SimulateFakeAt is set.
                var seen = SimulateFakeAt > 0 && Target.IsVirtual ? new WrapAt(disk, SimulateFakeAt) : disk;
                var clock = Stopwatch.StartNew(); string last = "write";
                FullCheck.Run(seen, size, sec, Seed(), Block, (phase, pos, total, frac) =>
                {
                    // The clock restarts when the phase changes, so Bps is the speed of the
                    // current phase alone.
                    if (phase != last) { last = phase; clock.Restart(); }
                    Phase = phase == "write" ? "Phase 1 of 2: writing test pattern · then reading it back" : "Phase 2 of 2: reading it back and comparing";
                    StepDone = pos; StepTotal = total; StepFraction = frac; BadSectors = Full.Bad;
                    Bps = pos / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                }, () => CancelRequested, Tick, Log, into: Full);
                // FullCheck.Decide fills in the verdict fields of Full read below.
                FullCheck.Decide(Full, sec);
            }
            finally { (disk as IDisposable)?.Dispose(); trk?.UpdateProperties(); }
            CapacityTested = true; CapacityPartial = Full.Stopped; FakeDetected = Full.Fake; RealCapacity = Full.Real; BadSectors = Full.Bad;
            MeasuredWrite = Full.WriteBps; MeasuredRead = Full.ReadBps;
            Log("real size check: " + (Full.Fake ? "fake, " + Full.Real + " bytes real" : "no fake found") + ", " + Full.Bad + " bad sectors" + (Full.Stopped ? ", stopped in " + Full.StoppedIn : ""));
            if (!Full.Stopped) return;
            // A stopped check still flags a suspected fake when the wrap it saw repeats before 99%
            // of the size.
            FakeSuspected = Full.WrapSeen && (long)Full.WrapGcd * sec < size - size / 100;
            // The test is trusted only up to the lowest of the read position, the first mismatch
            // and the first unreadable sector; negative values mean not found and are left out.
            TestedUpTo = new[] { Full.ReadUpTo, Full.FirstMismatch, Full.FirstUnreadable }.Where(x => x >= 0).Min();
            // A stop during reading counts what was read; during writing, what was written.
            Stopped(s, Full.StoppedIn == "read" ? Full.ReadUpTo : Full.Written, Plan.Profile.Verify == "Bad-block" ? "bad-block scan" : "real size check");
        }

        // Numbered blocks at spots over the stick (QuickProbe).
        void Quick(Step s)
        {
            long size = DiskBytes;
            var disk = OpenDisk();
            Probe = new ProbeResult();
            try
            {
                var seen = SimulateFakeAt > 0 && Target.IsVirtual ? new WrapAt(disk, SimulateFakeAt) : disk;
                QuickProbe.Run(seen, size, Target.LogicalSector, Seed(), (frac, text, done, total) => { StepFraction = frac; Phase = text; StepDone = done; StepTotal = total; },
                    () => CancelRequested, Tick, Probe);
            }
            finally { (disk as IDisposable)?.Dispose(); trk?.UpdateProperties(); }
            // When no fake is found, the whole sector-rounded size counts as real.
            CapacityTested = true; CapacityPartial = Probe.Stopped; FakeDetected = Probe.Fake; RealCapacity = Probe.Fake ? Probe.Real : size;
            Log("quick real size check: " + Probe.BadSpots + " of " + Probe.Spots + " spots bad" + (Probe.Fake ? ", fake, " + Probe.Real + " bytes real" : "") + (Probe.Unreliable ? ", unreliable" : ""));
            if (!Probe.Stopped) return;
            FakeSuspected = Probe.WrapSeen && (long)Probe.WrapGcd * Target.LogicalSector < size - size / 100;
            // The probe reports no byte position, so the amount done is the fraction of the disk
            // size.
            Stopped(s, (long)(StepFraction * size), "quick real size check");
        }

        // A file system this program writes itself: FAT32 (large or over the whole stick) or an own kind.
        void Own(Step s, long offset, long length)
        {
            // s.Part indexes the profile's partitions; a superfloppy step is given the whole disk
            // as the target area.
            var spec = Plan.Profile.Parts[s.Part];
            var t = OpenPart(offset, length);
            try
            {
                // An own kind goes through FsGlue by its id; otherwise FAT32 is made directly,
                // with a negative cluster size clamped to 0.
                if (s.Kind == StepKind.FormatOwn) FsGlue.Make(FsKinds.Get(spec.Fs).Id, t, Plan.Label(spec), spec.Cluster);
                else Fat32.Make(t, new FatOptions { Label = Plan.Label(spec), ClusterBytes = (uint)Math.Max(0, spec.Cluster) });
                t.Flush();
            }
            finally { (t as IDisposable)?.Dispose(); trk?.UpdateProperties(); }
        }

        // The MBR types New-Partition's -MbrType takes: FAT12, FAT16, Extended, Huge, IFS and FAT32.
        static readonly string[] NewPartitionTypes = { "0x01", "0x04", "0x05", "0x06", "0x07", "0x0C" };

        // The Command that Plan shows, made to run: aimed at this disk and at the partition New-Partition made,
        // with every quoted text single-quoted so that PowerShell expands nothing in it.
        string Line(Step s)
        {
            // Double-quoted texts become single-quoted with inner quotes doubled, so "Bob's"
            // becomes 'Bob''s'.
            string cmd = Regex.Replace(s.Command, "\"([^\"]*)\"", m => "'" + m.Groups[1].Value.Replace("'", "''") + "'");
            // Adds the disk and partition number only once this step's part has been made.
            string p = s.Part >= 0 && made.ContainsKey(s.Part) ? " -DiskNumber " + Plan.DiskNumber + " -PartitionNumber " + made[s.Part].Number : "";
            switch (s.Kind)
            {
                // A disk already RAW is not cleared; the 'already blank' output is picked up by
                // Windows as the step's note.
                case StepKind.Clear: return "if ((Get-Disk -Number " + Plan.DiskNumber + ").PartitionStyle -ne 'RAW') { " + cmd + " -Confirm:$false } else { 'already blank' }";
                case StepKind.CreatePartition:
                    // New-Partition's -MbrType takes only the MbrType enumeration; any other type is made as IFS, then set by Set-Partition.
                    var t = Regex.Match(cmd, " -MbrType (0x[0-9A-F]{2})");
                    string retype = "";
                    // A type outside the list, say 0x1B, is created as 0x07, and Set-Partition
                    // sets 0x1B once the partition exists.
                    if (t.Success && Array.IndexOf(NewPartitionTypes, t.Groups[1].Value) < 0)
                    { cmd = cmd.Replace(t.Value, " -MbrType 0x07"); retype = "; Set-Partition -DiskNumber " + Plan.DiskNumber + " -PartitionNumber $p.PartitionNumber -MbrType " + t.Groups[1].Value; }
                    // Writes number|offset|size as the last output line, which Windows parses into
                    // made.
                    return "$p = " + cmd + retype + "; \"$($p.PartitionNumber)|$($p.Offset)|$($p.Size)\"";
                case StepKind.Format: return "Get-Partition" + p + " | " + cmd + " -Force -Confirm:$false | Out-Null";
                // format.com is given the volume path and a Y on standard input to answer its
                // prompt; a non-zero exit code is turned into an error.
                case StepKind.FormatUdf: return "$v = (Get-Partition" + p + " | Get-Volume).Path; 'Y' | & " + cmd.Replace("format.com", "format.com $v") + "; if ($LASTEXITCODE) { throw \"format.com ended with $LASTEXITCODE\" }";
                // Hiding also removes any drive letter the partition still has.
                case StepKind.Hide: return cmd.Replace("Set-Partition", "Set-Partition" + p) + "; $q = Get-Partition" + p + "; if ($q.DriveLetter -match '[A-Z]') { $q | Remove-PartitionAccessPath -AccessPath ($q.DriveLetter + ':\\') }";
                // A letter is assigned only when there is none, and the final letter is printed
                // for the step's note.
                case StepKind.Assign: return "$q = Get-Partition" + p + "; if ($q.DriveLetter -notmatch '[A-Z]') { $q | " + cmd + "; $q = Get-Partition" + p + " }; \"$($q.DriveLetter)\"";
                default: return cmd;
            }
        }

        static string Verb(Step s)
        {
            // Parts are counted from 0 inside and from 1 in the text shown to the user.
            string n = "partition " + (s.Part + 1);
            switch (s.Kind)
            {
                case StepKind.Clear: return "clear the disk";
                case StepKind.Initialize: return "write the partition table";
                case StepKind.CreatePartition: return "create " + n;
                case StepKind.Format: return "format " + n;
                case StepKind.FormatUdf: return "create UDF on " + n;
                case StepKind.Hide: return "hide " + n;
                // Assign and every kind not listed above fall through to this wording.
                default: return "give " + n + " a drive letter";
            }
        }

        void Windows(Step s)
        {
            // The stick is checked to be the same one before anything runs against it.
            trk?.Check();
            string output;
            ((IWatch)this).Waiting(s.Command.Split(' ')[0]);
            try { output = PowerShell(Line(s)); }
            catch (SwError e) when (e.GetType() == typeof(SwError)) { throw new SwError("Windows could not " + Verb(s) + ": " + e.Message); }
            finally { ((IWatch)this).Waiting(null); }
            // Only the last output line carries a result; earlier lines are ignored.
            string last = (output ?? "").Trim().Split('\n').Last().Trim();
            if (s.Kind == StepKind.CreatePartition)
            {
                var f = last.Split('|');
                // The parsed partition number, offset and size are what later Format, Hide and
                // Assign lines and Own use for this part.
                made[s.Part] = (uint.Parse(f[0]), long.Parse(f[1]), long.Parse(f[2]));
                s.Note = "partition " + f[0];
            }
            else if (s.Kind == StepKind.Assign && last.Length == 1 && char.IsLetter(last[0])) s.Note = last + ":";
            else if (s.Kind == StepKind.Clear && last == "already blank") s.Note = last;
            // A new table or partition changes the media facts that a reset is judged by.
            if (trk != null && (s.Kind == StepKind.Clear || s.Kind == StepKind.Initialize || s.Kind == StepKind.CreatePartition))
                trk.KnownFacts = Disks.ListOne(Plan.DiskNumber)?.MediaFacts ?? trk.KnownFacts;
        }

        // Windows PowerShell, non-interactive; its error text becomes the SwError's message.
        string RunPowerShell(string line)
        {
            // Stop makes any cmdlet error reach the catch, which writes the message to standard
            // error and exits 1; progress output is silenced.
            string script = "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; try { " + line + " } catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
            // The script is passed Base64-encoded as UTF-16LE, so no quoting of the command line
            // is needed.
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            var output = new StringBuilder(); var errors = new StringBuilder();
            Log("powershell: " + line);
            using (var p = new Process { StartInfo = info })
            {
                // Both streams are read asynchronously, so a full pipe cannot block the process
                // while it is being waited on.
                p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // No Touch while waiting: the watchdog is there to notice a cmdlet that hangs.
                while (!p.WaitForExit(250))
                    if (Abandoned) { try { p.Kill(); } catch (Exception) { } throw new AbandonedError(); }
                // The wait without a timeout makes sure the asynchronous output handlers have
                // finished before the text is read.
                p.WaitForExit();
                string err; lock (errors) err = errors.ToString().Trim();
                if (err != "") Log("powershell error: " + err);
                // A non-zero exit becomes an SwError carrying the error text, or the exit code
                // when there is none.
                if (p.ExitCode != 0) throw new SwError(err != "" ? err : "PowerShell ended with " + p.ExitCode);
                lock (output) return output.ToString();
            }
        }

        // Lists the disk again and compares its layout with the profile.
        void Verify(Step s)
        {
            Disk d = null;
            // Waits up to about 5 seconds for Windows to list all the profile's partitions, unless
            // the user chose to skip the check.
            for (int k = 0; k < 10 && !SkipVerify; k++)
            {
                Touch(); ThrowIfAbandoned();
                d = Disks.ListOne(Plan.DiskNumber);
                if (d != null && (Plan.Profile.Superfloppy || d.Data.Count() >= Plan.Profile.Parts.Count)) break;
                Thread.Sleep(500);
            }
            // A skip chosen while waiting leaves no verdict.
            if (SkipVerify) { s.State = "skipped"; VerifyText = ""; return; }
            // Differs returns null when the layout matches; only then is the match text used.
            VerifyText = Differs(d) ?? "Layout matches the profile: " + (Plan.Profile.Superfloppy ? "one FAT32 over the whole stick" : Plan.Profile.Parts.Count + " partitions on " + Plan.Profile.Scheme);
            s.Note = VerifyText;
        }

        string Differs(Disk d)
        {
            var p = Plan.Profile;
            if (d == null) return "The stick could not be listed again";
            // Windows shows a superfloppy as one partition of its own making, so only its file system is compared.
            if (p.Superfloppy) return d.Data.Any(x => x.FileSystem == "FAT32") ? null : "Windows finds no FAT32 file system on the stick";
            // The table style must be exactly the profile's scheme name.
            if (d.StyleName != p.Scheme) return "The partition table is " + d.StyleName + ", not " + p.Scheme;
            // Partitions are compared in disk order against the profile's list order.
            var parts = d.Data.OrderBy(x => x.Offset).ToList();
            if (parts.Count != p.Parts.Count) return "The stick has " + parts.Count + " partitions, the profile " + p.Parts.Count;
            for (int i = 0; i < parts.Count; i++)
            {
                var spec = p.Parts[i]; var k = FsKinds.Get(spec.Fs);
                // A last partition that takes the rest of the stick, with no tail and no size
                // limit, is not checked for size.
                bool rest = i == parts.Count - 1 && p.Tail == 0 && !(Plan.Limit > 0);
                // Sizes may differ from the aligned profile size by up to 1 MiB.
                if (!rest && Math.Abs((long)parts[i].Size - Plan.Aligned(spec.Size)) > Sizes.MiB)
                    return "Partition " + (i + 1) + " is " + Sizes.Short((long)parts[i].Size) + ", not " + Sizes.Short(Plan.Aligned(spec.Size));
                // The file system is compared only for kinds that have a name in Windows and
                // partitions not hidden, ignoring case.
                if (k.WindowsName != "" && !spec.Hidden && !string.Equals(parts[i].FileSystem, k.WindowsName, StringComparison.OrdinalIgnoreCase))
                    return "Partition " + (i + 1) + " holds " + (parts[i].FileSystem != "" ? parts[i].FileSystem : "no file system Windows reads") + ", not " + k.WindowsName;
            }
            return null;
        }

        internal void Record()
        {
            try
            {
                foreach (var s in Plan.Steps) Log("  " + s.State.PadRight(8) + s.Tool + ": " + s.Command + (s.Note != "" ? "  (" + s.Note + ")" : "") + " " + s.Seconds.ToString("0.0") + " s");
                // The result line gives precedence in this order: error, fake, stop, then success;
                // check plans use CheckOutcome.
                string result = Plan.CheckOnly ? CheckOutcome : Error != null ? "Failed: " + Error : FakeDetected ? "Fake: " + Sizes.Short(RealCapacity) + " real"
                    : StoppedText != null ? "Stopped: " + StoppedText : "Formatted";
                Log("result: " + result);
                // The name is the start time, the disk number and the kind, as in
                // ...-disk3-check.log.
                var file = Started.ToString("yyyyMMdd-HHmmss") + "-disk" + Target.Number + (Plan.CheckOnly ? "-check" : "-format") + ".log";
                lock (log) History.WriteLog(file, log.ToList());
                History.AddJob(new JobRecord { When = Started, Key = Target.Key, Name = Target.Name, Size = Target.Size,
                    Profile = Plan.CheckOnly ? "Memory check: " + Plan.CheckName : ProfileName, Result = result, Seconds = Elapsed,
                    Ok = Error == null && !FakeDetected && !Abandoned, Log = file });
                // A stop, unlike above, counts against ok here.
                bool ok = Error == null && StoppedText == null && !Abandoned;
                // A stopped full check records the part it reached as "partial"; any other stopped test no verdict, only a wrap it had already seen.
                string cap = FakeDetected ? "fake" : FakeSuspected ? "suspected" : Full != null && Full.Stopped && TestedUpTo > 0 ? "partial" : !ok ? null
                    : Full != null && !Full.Stopped ? "verified" : Probe != null && !Probe.Stopped && !Probe.Unreliable ? "probed" : null;
                string action = Plan.CheckOnly ? Plan.CheckName + ": " + CheckOutcome : FakeDetected ? "Real size check failed" : ok ? "Formatted with " + ProfileName : result;
                // Values are taken before the update callback, which may run elsewhere.
                string start = ExpectedMedia ?? Target.MediaFacts, end = After?.MediaFacts;
                long real = cap == "partial" ? TestedUpTo : RealCapacity; double w = MeasuredWrite, rd = MeasuredRead;
                var now = DateTime.Now;
                History.Update(Target, r =>
                {
                    r.LastAction = action; r.LastActionAt = now;
                    // A fake is stored as at least 1 byte so it never reads as zero; verified
                    // stores the full listed size and partial the tested extent.
                    if (cap != null) { r.Capacity = cap; r.RealCapacity = cap == "fake" ? Math.Max(1, real) : cap == "verified" ? (long)Target.Size : cap == "partial" ? real : 0; r.MediaFacts = end ?? r.MediaFacts; }
                    // Speeds are kept only for a good run and above 100 kB/s.
                    if (ok && w > 100000) r.WriteBps = w;
                    if (ok && rd > 100000) r.ReadBps = rd;
                    // A partial result is passed on as no verdict, with the tested extent as the
                    // real size.
                    History.CardsAfterJob(r, cap == "partial" ? null : cap, real, Target.Size, start, end, now);
                });
            }
            catch (Exception) { }
        }

        // The stick itself, through the unbuffered handle Tracked opens: whole sectors only, false on a failed read or write.
        sealed class RawDisk : IRawDisk, IDisposable
        {
            readonly Tracked trk;
            readonly SafeFileHandle h;
            /// <summary>
            /// Data goes through this aligned buffer of Block bytes, so one transfer may not pass
            /// that size.
            /// </summary>
            readonly Native.AlignedBuffer buf = new Native.AlignedBuffer(Block);
            int err;

            public RawDisk(Tracked trk)
            {
                this.trk = trk;
                // If opening the handle fails, the buffer is freed before the error goes on.
                try { h = trk.OpenRaw(true, true); }
                catch { buf.Dispose(); throw; }
            }
            public bool Write(long offset, byte[] b, int n) { return Write(offset, b, 0, n); }
            /// <summary>
            /// The caller's bytes are copied into the aligned buffer first, then written from
            /// there.
            /// </summary>
            public bool Write(long offset, byte[] b, int index, int n) { Marshal.Copy(b, index, buf.Ptr, n); return Io(offset, n, true); }
            public bool Read(long offset, byte[] b, int n)
            {
                // On failure the caller's buffer is left untouched.
                if (!Io(offset, n, false)) return false;
                Marshal.Copy(buf.Ptr, b, 0, n);
                return true;
            }
            bool Io(long offset, int n, bool write)
            {
                uint done;
                Native.Seek(h, offset);
                // True only when the call succeeded and moved all n bytes; err keeps the Win32
                // error for the caller, or 0.
                bool ok = write ? Native.WriteFilePtr(h, buf.Ptr, (uint)n, out done, IntPtr.Zero) : Native.ReadFilePtr(h, buf.Ptr, (uint)n, out done, IntPtr.Zero);
                err = ok ? 0 : Marshal.GetLastWin32Error();
                return ok && done == n;
            }
            public void Flush() { Native.FlushFileBuffers(h); }
            public int LastError { get { return err; } }
            /// <summary>
            /// Gone reports whatever problem the tracker sees with the stick.
            /// </summary>
            public string Gone() { return trk.Problem(); }
            public void Dispose() { h.Dispose(); buf.Dispose(); }
        }

        // A partition, or the whole stick, for the own file-system writers. Checks the stick is still the same one before every write.
        sealed class PartTarget : IBlockTarget, IDisposable
        {
            readonly Job job;
            readonly RawDisk raw;
            public long Length { get; }
            public int SectorSize { get; }
            public long DiskOffset { get; }

            public PartTarget(Job job, long offset, long length)
            {
                this.job = job; DiskOffset = offset; SectorSize = (int)job.Target.LogicalSector;
                // The usable length is rounded down to whole sectors.
                Length = length / SectorSize * SectorSize;
                // Each target opens its own raw handle through the job's tracker.
                raw = new RawDisk(job.trk);
            }
            public void Write(long offset, byte[] buffer, int index, int count)
            {
                // Every write must lie within the partition and start and end on sector
                // boundaries.
                if (offset < 0 || offset + count > Length || offset % SectorSize != 0 || count % SectorSize != 0)
                    throw new FsError("A write at " + offset + " (" + count + " bytes) does not fit the partition.");
                job.Touch(); job.ThrowIfAbandoned();
                // The stick is checked to be the same one before each write reaches it.
                job.trk.Check();
                // Large writes go in Block-sized chunks to fit the raw buffer; unlike the wipe, a
                // failed chunk is not retried.
                for (int k = 0; k < count; k += Block)
                {
                    int n = Math.Min(Block, count - k);
                    long at = DiskOffset + offset + k;
                    if (raw.Write(at, buffer, index + k, n)) continue;
                    RawIo.AfterFailure(raw, "writing", at);
                    throw new SwError("Write failed at " + Sizes.Short(at) + ": " + Native.ErrorText(raw.LastError));
                }
            }
            public void Flush() { raw.Flush(); }
            public void Dispose() { raw.Dispose(); }
        }

        // Job.SimulateFakeAt: offsets past the real size wrap around onto the stick, the way SimDisk maps them.
        sealed class WrapAt : IRawDisk
        {
            readonly IRawDisk d;
            readonly long real;
            public WrapAt(IRawDisk d, long real) { this.d = d; this.real = real; }
            /// <summary>
            /// Offsets past the real size fold back onto the start: with real 8 GB, 10 GB maps to 2
            /// GB, and anything below 8 GB is unchanged.
            /// </summary>
            long Map(long at) { return at >= real ? at % real : at; }
            public bool Write(long offset, byte[] buf, int n) { return d.Write(Map(offset), buf, n); }
            public bool Read(long offset, byte[] buf, int n) { return d.Read(Map(offset), buf, n); }
            public void Flush() { d.Flush(); }
            public int LastError { get { return d.LastError; } }
            public string Gone() { return d.Gone(); }
        }
    }
}
