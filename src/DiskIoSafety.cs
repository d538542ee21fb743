using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Galnevan
{
    public class Vol
    {
        public ulong Size, Free;
        public uint Cluster;
        public uint? Serial;
        public string Path = "", FileSystem = "", Label = "", HealthStatus = "";
    }

    public class Content
    {
        public long Files, Folders, Bytes, Recycled;
        public DateTime? Latest;
        public bool Incomplete, Unreadable, TimedOut;
        public int SkippedDirs;
        public string BootFiles;
        /// <summary>
        /// Complete needs a full walk: one skipped folder, a timeout or an unreadable spot makes it
        /// false.
        /// </summary>
        public bool Complete { get { return !Incomplete && !Unreadable && !TimedOut && SkippedDirs == 0; } }
        /// <summary>
        /// Empty is only claimed when the walk was complete, so a partial listing never reads as
        /// empty.
        /// </summary>
        public bool Empty { get { return Complete && Files == 0 && Folders == 0 && Recycled == 0; } }
    }

    public class StickGoneError : GuardError
    {
        public StickGoneError(string m) : base(m) { }

        public static StickGoneError Removed(string why)
        {
            return new StickGoneError("The stick was removed or swapped (" + why + "). Nothing more was written to it.");
        }

        public static StickGoneError From(int win32, string lockProblem, string doing, long at)
        {
            string where = doing + " at " + Sizes.Short(at);
            // When the lock already names a problem, that reason is shown in place of the Win32
            // text.
            if (lockProblem != null) return Removed(lockProblem + ", while " + where);
            return Removed(Native.ErrorText(win32) + ", while " + where);
        }
    }

    // The stick reset while the job was working on it, and it could not be shown to be the same stick afterwards.
    public class StickResetError : StickGoneError
    {
        public StickResetError(string m) : base(m) { }

        public static string During(string what)
        {
            return "The stick reset " + what + " (it disconnected for a moment: Windows saw its media change count move).";
        }
    }

    public static class IoError
    {
        /// <summary>Win32 errors that mean the disk is gone.</summary>
        public static bool Gone(int win32)
        {
            switch (win32)
            {
                // These codes count as disk-gone; any other failure is not treated as removal.
                case 6:    // ERROR_INVALID_HANDLE
                case Native.ERROR_NOT_READY:
                case 55:   // ERROR_DEV_NOT_EXIST
                case 433:  // ERROR_NO_SUCH_DEVICE
                case Native.ERROR_MEDIA_CHANGED:
                case 1112: // ERROR_NO_MEDIA_IN_DRIVE
                case 1167: // ERROR_DEVICE_NOT_CONNECTED
                case 1617: // ERROR_DEVICE_REMOVED
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// A handle to the disk itself that stays open for the whole job.
    ///
    /// Look() compares the disk number and the media change count with the ones seen when it was opened.
    /// </summary>
    public sealed class DiskLock : IDisposable
    {
        public readonly uint Number;
        private readonly SafeFileHandle h;
        public readonly bool HasCount;
        public uint ChangeCount { get; private set; }
        private bool closed;

        private DiskLock(uint number, SafeFileHandle h, bool hasCount, uint count)
        {
            Number = number; this.h = h; HasCount = hasCount; ChangeCount = count;
        }

        public static DiskLock Open(uint number)
        {
            var h = Native.OpenQuery(number);
            if (h.IsInvalid) throw StickGoneError.Removed("disk " + number + " could not be opened: " + Native.LastError());
            try
            {
                int code;
                uint? got = Native.DeviceNumber(h, out code);
                if (!got.HasValue) throw StickGoneError.Removed("Windows did not report the disk number: " + Native.ErrorText(code));
                if (got.Value != number) throw StickGoneError.Removed("disk " + number + " is now disk " + got.Value);
                // count keeps the value read at open; Look compares later counts with it.
                bool hasCount; bool waited = false; uint count = 0;
                for (int n = 0; ; n++)
                {
                    bool has;
                    if (Native.CheckVerify(h, out count, out has, out code)) { hasCount = has; break; }
                    // A not-ready disk gets one wake attempt, up to 20 s to spin up and 15 s of
                    // retries.
                    if (code == Native.ERROR_NOT_READY && !waited)
                    {
                        waited = true;
                        if (Wake(h, number, out count, out has, out code)) { hasCount = has; break; }
                    }
                    // A disk that cannot report a change count is accepted with HasCount false;
                    // later Looks can then only see reported changes.
                    if (Native.Unsupported(code)) { hasCount = false; count = 0; break; }
                    // Up to three media-changed replies, 200 ms apart, are taken as settling after
                    // plug-in; a fourth fails the open.
                    if (code == Native.ERROR_MEDIA_CHANGED && n < 3) { Thread.Sleep(200); continue; }
                    throw StickGoneError.Removed(code == Native.ERROR_MEDIA_CHANGED ? "the media keeps changing" : "the media is not ready: " + Native.ErrorText(code));
                }
                return new DiskLock(number, h, hasCount, count);
            }
            catch
            {
                // The handle is closed on every failure so no half-opened lock leaks.
                h.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Same == same device and count. Gone == the device numbering moved, or the media went away or stopped
        /// reporting its state. Reset == a new count, or Windows reported a media change.
        /// </summary>
        public DiskState Look(out string why, out uint count)
        {
            count = ChangeCount; why = null;
            // A disposed lock always reads as Gone, never Same.
            if (closed) { why = "the job closed the disk"; return DiskState.Gone; }
            int code;
            uint? num = Native.DeviceNumber(h, out code);
            if (!num.HasValue) { why = "the device is gone (" + Native.ErrorText(code) + ")"; return DiskState.Gone; }
            if (num.Value != Number) { why = "disk " + Number + " is now disk " + num.Value; return DiskState.Gone; }
            bool reported = false;
            bool waited = false;
            for (int n = 0; ; n++)
            {
                bool now;
                uint c;
                var ok = Native.CheckVerify(h, out c, out now, out code);
                if (!ok && code == Native.ERROR_NOT_READY && !waited)
                {
                    waited = true;
                    ok = Wake(h, Number, out c, out now, out code);
                }
                if (ok)
                {
                    // Only a disk that reported a count at open, and still reports one, can show a
                    // Reset by a moved count.
                    if (HasCount && now && c != ChangeCount) { count = c; why = "the media change count moved from " + ChangeCount + " to " + c; return DiskState.Reset; }
                    // A media-changed reply that later cleared still counts as a reset, even with
                    // the count unchanged.
                    if (reported) { count = HasCount && now ? c : ChangeCount; why = "Windows reported a media change"; return DiskState.Reset; }
                    return DiskState.Same;
                }
                if (Native.Unsupported(code))
                {
                    // A disk that had a count and lost it is treated as gone, not reset.
                    if (HasCount) { why = "the media no longer reports its state"; return DiskState.Gone; }
                    if (reported) { why = "Windows reported a media change"; return DiskState.Reset; }
                    return DiskState.Same;
                }
                // Each media-changed reply is retried up to three times, 200 ms apart, before the
                // disk is declared gone.
                if (code == Native.ERROR_MEDIA_CHANGED && n < 3)
                {
                    reported = true;
                    Thread.Sleep(200);
                    continue;
                }
                why = code == Native.ERROR_MEDIA_CHANGED ? "the media changed" : "the media is not ready (" + Native.ErrorText(code) + ")";
                return DiskState.Gone;
            }
        }

        /// <summary>Null while usable; otherwise the reason.</summary>
        public string Problem()
        {
            string why; uint c;
            var s = Look(out why, out c);
            return s == DiskState.Same ? null : why;
        }

        /// <summary>
        /// Opens the disk and reads its first sector so it spins up (bounded by a 20 s timeout), then repeats the verify
        /// for up to 15 s while the media still reports that it is not ready.
        /// </summary>
        private static bool Wake(SafeFileHandle q, uint number, out uint count, out bool hasCount, out int err)
        {
            bool has = false; uint cc = 0; int code = Native.ERROR_NOT_READY;
            try
            {
                Timed.Run(() =>
                {
                    using (var w = Native.CreateFile(@"\\.\PhysicalDrive" + number, Native.GENERIC_READ, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero))
                    {
                        if (!w.IsInvalid)
                        {
                            int c;
                            // The sector is read only when the new handle reports the same disk
                            // number, so a renumbered disk is never read.
                            if (Native.DeviceNumber(w, out c) == number) Native.ReadAt(w, 0, 4096);
                        }
                    }
                },
                20000, "the disk to spin up");
            }
            catch (AbandonedError) { throw; }
            catch (Exception) { }
            for (var t = Stopwatch.StartNew(); ; )
            {
                if (Native.CheckVerify(q, out cc, out has, out code)) { count = cc; hasCount = has; err = 0; return true; }
                // Retries stop on the first error other than not-ready, or after 15 s.
                if (code != Native.ERROR_NOT_READY || t.ElapsedMilliseconds >= 15000) { count = cc; hasCount = has; err = code; return false; }
                Thread.Sleep(1000);
            }
        }

        /// <summary>Adopt a count the job treats as its own.</summary>
        public void Accept(uint count)
        {
            // Later Looks compare with this count, so a reset the job caused itself stops showing
            // as a reset.
            ChangeCount = count;
        }

        /// <summary>
        /// Sends IOCTL_DISK_UPDATE_PROPERTIES so the kernel rereads the disk's partition table.
        /// </summary>
        public void UpdateProperties()
        {
            if (closed) return;
            uint ret;
            Native.DeviceIoControl(h, 0x70140u, IntPtr.Zero, 0, null, 0, out ret, IntPtr.Zero);   // IOCTL_DISK_UPDATE_PROPERTIES
        }

        public void Dispose()
        {
            closed = true;
            h.Dispose();
        }
    }

    /// <summary>
    /// The stick for one job: its disk identity, its disk handle, and a check that
    /// everything is still that stick. Build and replace sessions use this path.
    /// </summary>
    public sealed class Tracked : IDisposable
    {
        public readonly Disk Target;
        public readonly uint Number;
        private readonly Action<string> log;
        private DiskLock lk;
        private string uniqueId;
        private long lastCheck;            // Stopwatch ticks of the last Check; Interlocked
        /// <summary>
        /// Set while a reset is handled, so a Problem call made from OnReset or Revalidate reports
        /// the reset and does not recurse.
        /// </summary>
        private bool inReset;              // one reset conversation at a time

        // Returns a reason to stop after a reset, or null to let Revalidate decide.
        public Func<string> OnReset;

        private readonly bool destructive;

        /// <summary>
        /// Null or empty means no media-facts comparison is made after a reset.
        /// </summary>
        public string KnownFacts;   // the media facts compared after a reset; empty when the target reported none.
        public int Resets;

        private Tracked(Disk target, bool destructive, Action<string> log)
        {
            Target = target; Number = target.Number; uniqueId = target.UniqueId ?? ""; this.destructive = destructive;
            this.log = log ?? (_ => { });
        }

        public bool HasChangeCount { get { return lk != null && lk.HasCount; } }

        public static Tracked Open(Disk target, string expectedMedia, bool destructive, Action<string> log = null)
        {
            if (target == null) throw new GuardError("No stick selected.");
            if (destructive && target.Protected != null) throw new GuardError(target.Protected + ". DiskSweep never erases it.");
            var t = new Tracked(target, destructive, log);
            try
            {
                // Before the lock any mismatch is a GuardError saying nothing was written, not a
                // removal.
                t.Match(t.Query(), true);     // catches a swap before we ever touch the stick
                t.lk = DiskLock.Open(t.Number);
                // After the lock, a unique-id change on the same path is accepted only while the
                // lock does not read Gone.
                t.Match(t.Query(), false);    // the partition table may already have changed by then
                t.CheckPnp();                 // the second identity proof that survives a partition-table refresh
                if (destructive)
                {
                    // Checked only for destructive jobs, after the identity checks.
                    string mine = OwnDisks.Why(t.Number);
                    if (mine != null) throw new GuardError(mine + ". DiskSweep never erases it.");
                }

                // Compare media facts only when the caller already has them; either way they become the baseline for the next reset.
                t.KnownFacts = string.IsNullOrEmpty(expectedMedia) ? target.MediaFacts : expectedMedia;
                if (!string.IsNullOrEmpty(expectedMedia))
                {
                    var now = Disks.ListOne(t.Number);
                    if (now == null) throw StickGoneError.Removed("disk " + t.Number + " is no longer listed");
                    if (!Disks.SameMedia(expectedMedia, now.MediaFacts))
                    {
                        t.log("media facts changed: " + expectedMedia + " -> " + now.MediaFacts);
                        throw new GuardError("The stick or card in this slot is not the one you chose (its partitions or volumes changed). Nothing was written. Check it and start again.");
                    }
                }
                // Runs one full Look so lastCheck is set and a reset right after opening is
                // handled at once.
                t.Check();
                t.log("holding disk " + t.Number + (t.lk.HasCount ? ", media change count " + t.lk.ChangeCount : ", no media change count"));
                return t;
            }
            catch
            {
                // Disposing closes the disk lock if it was opened; the exception is rethrown
                // unchanged.
                t.Dispose();
                throw;
            }
        }

        private ManagementObject Query()
        {
            try
            {
                return Wmi.Query("SELECT * FROM MSFT_Disk WHERE Number = " + Number).FirstOrDefault();
            }
            catch (SwError e) when (!(e is GuardError) && !(e is NoAnswerError) && !(e is AbandonedError))
            {
                // A failed query does not prove the disk went away.
                throw new GuardError("Windows could not confirm that disk " + Number + " is still the stick you chose (" + e.Message + "). Nothing more was written.", e);
            }
        }

        public static string Unsafe(ManagementBaseObject d)
        {
            bool? system = Wmi.Bn(Wmi.Prop(d, "IsSystem")), boot = Wmi.Bn(Wmi.Prop(d, "IsBoot"));
            if (system == true || boot == true) return "This is the computer's own disk";
            // An unknown system or boot flag refuses the disk the same as a true one.
            if (system == null || boot == null) return "Windows did not say whether it uses this disk";
            if (!Disks.Accepted(Wmi.U16(Wmi.Prop(d, "BusType")))) return "This disk is not on USB or SD";
            return null;
        }

        private void Match(ManagementObject d, bool beforeLock)
        {
            string during = beforeLock ? "The stick is no longer there, or another one took its place. Nothing was written. Select it again." : null;
            if (d == null) { if (during != null) throw new GuardError(during); throw StickGoneError.Removed("disk " + Number + " is gone"); }
            var why = new System.Collections.Generic.List<string>();
            if (Wmi.U64(Wmi.Prop(d, "Size")) != Target.Size) why.Add("size " + Wmi.U64(Wmi.Prop(d, "Size")));
            // Size and serial must match exactly; the device path counts only when both sides
            // report one.
            if (Wmi.S(Wmi.Prop(d, "SerialNumber")) != Target.Serial) why.Add("serial '" + Wmi.S(Wmi.Prop(d, "SerialNumber")) + "'");
            string path = Wmi.S(Wmi.Prop(d, "Path"));
            bool samePath = path != "" && Target.Path != "" && string.Equals(path, Target.Path, StringComparison.OrdinalIgnoreCase);
            if (path != "" && Target.Path != "" && !samePath) why.Add("device path");
            string id = Wmi.S(Wmi.Prop(d, "UniqueId"));
            if (id != uniqueId)
            {
                string reason; uint c;
                // A new unique id is adopted only after the lock, on the same path, with the disk
                // not gone; otherwise it is a mismatch.
                if (!beforeLock && samePath && lk != null && lk.Look(out reason, out c) != DiskState.Gone)
                {
                    log("unique id changed after a partition table change: " + uniqueId + " -> " + id);
                    uniqueId = id;
                }
                else why.Add("unique id");
            }
            if (why.Count > 0)
            {
                log("identity mismatch on disk " + Number + ": " + string.Join(", ", why.ToArray()));
                if (during != null) throw new GuardError(during);
                throw StickGoneError.Removed("disk " + Number + " is now another disk: " + string.Join(", ", why.ToArray()));
            }
            // A destructive job also refuses the computer's own disk; every job needs USB or SD.
            if (destructive)
            {
                string pol = Unsafe(d);
                if (pol != null) throw new GuardError(pol + ". DiskSweep never formats it.");
            }
            else if (!Disks.Accepted(Wmi.U16(Wmi.Prop(d, "BusType")))) throw new GuardError("This disk is not on USB or SD.");
        }

        /// <summary>Win32_DiskDrive.PNPDeviceID survives the MSFT_Disk unique id change a partition table write makes,
        /// so a swap in that window is caught here.</summary>
        private void CheckPnp()
        {
            // An empty recorded PNP id skips this check.
            if (Target.PnpId == "") return;
            try
            {
                var d = Wmi.QueryCimv2("SELECT Index, PNPDeviceID FROM Win32_DiskDrive WHERE Index = " + Number).FirstOrDefault();
                string now = d == null ? "" : Wmi.S(Wmi.Prop(d, "PNPDeviceID"));
                // An empty current PNP id is not a mismatch; only a different non-empty one fails.
                if (now != "" && !now.Equals(Target.PnpId, StringComparison.OrdinalIgnoreCase))
                    throw new GuardError("Disk " + Number + " is now another device. Nothing was written. Select the stick again.");
            }
            catch (GuardError) { throw; }
            catch (AbandonedError) { throw; }
            catch (Exception e) { log("PNP device id not checked: " + e.Message); }
        }

        /// <summary>null while the stick is still reachable; otherwise why not</summary>
        public string Problem()
        {
            if (lk == null) return "not opened";
            string why; uint count;
            var s = lk.Look(out why, out count);
            if (s == DiskState.Same) return null;
            // Gone is returned as a reason at once with no reset handling; Check turns it into a
            // removal error.
            if (s == DiskState.Gone) return why;
            if (inReset) return "the stick reset (" + why + ")";
            inReset = true;
            try
            {
                log("the stick reset: " + why);
                // OnReset, when set, replaces Revalidate entirely; its null result means go on.
                var trouble = OnReset?.Invoke() ?? Revalidate();
                if (trouble != null) { log("stopped after the reset: " + trouble); throw new StickResetError(trouble); }
                // The count is adopted only after the reset was judged the same stick, so a failed
                // judgment is seen again next time.
                lk.Accept(count);
                Resets++;
                log("same device" + (Target.AmbiguousIdentity ? " and same media" : "") + " after the reset: going on at media change count " + count);
                return null;
            }
            finally { inReset = false; }
        }

        private string Revalidate()
        {
            // The device identity is checked again; a card swapped in the same slot is caught by its media facts.
            Match(Query(), false);
            string known = KnownFacts; string now = null;
            // Facts are listed again only when the known facts are distinctive; otherwise now
            // stays null.
            if (!string.IsNullOrEmpty(known) && Disks.Distinctive(known)) { now = Disks.ListOne(Number)?.MediaFacts; log("media facts after the reset: " + (now ?? "(disk not listed)") + ", expected " + known); }
            return SameCardAfterReset(Target.AmbiguousIdentity, known, now);
        }

        /// <summary>The same-physical-card judgment Revalidate applies after a reset. nowFacts is null when the disk can no longer be listed
        /// or was not asked. Returns the reason to stop, or null to go on.</summary>
        public static string SameCardAfterReset(bool ambiguous, string knownFacts, string nowFacts)
        {
            bool known = !string.IsNullOrEmpty(knownFacts) && Disks.Distinctive(knownFacts);
            string swap = StickResetError.During("while DiskSweep was working on it") + " The card or stick in the slot no longer looks like the one DiskSweep was working on. Nothing more was written. Check it and start again.";
            if (ambiguous)
            {
                // For a reader that can't tell cards apart, a reset with no distinctive known
                // facts always stops the job.
                if (!known) return StickResetError.During("while DiskSweep was working on it") + " This reader can't tell cards apart, and nothing on the card identifies it at this point, so DiskSweep stopped. Nothing more was written. Check the card and start again.";
                if (nowFacts == null || !Disks.SameCard(knownFacts, nowFacts)) return swap;
                return null;
            }
            // A changed report is a changed card, unless there is nothing distinctive to compare.
            if (!known || nowFacts == null || !Disks.Distinctive(nowFacts)) return null;
            if (!Disks.SameCard(knownFacts, nowFacts)) return swap;
            return null;
        }

        public void Check()
        {
            string why = Problem();
            // The time is recorded even when the check fails, so CheckSoon waits 100 ms before
            // trying again.
            Interlocked.Exchange(ref lastCheck, Stopwatch.GetTimestamp());
            if (why != null)
            {
                log("disk check failed: " + why);
                throw StickGoneError.Removed(why);
            }
        }

        /// <summary>Check, unless one ran within the last 100 ms.</summary>
        public void CheckSoon()
        {
            long lt = Interlocked.Read(ref lastCheck);
            // (now - last) ticks * 1000 / Frequency gives ms; the 100 ms throttle limits repeated
            // IOCTL calls.
            if ((Stopwatch.GetTimestamp() - lt) * 1000 / Stopwatch.Frequency >= 100) Check();
        }

        public ManagementObject Fresh()
        {
            Check();
            var d = Query();
            Match(d, false);
            return d;
        }

        /// <summary>Tell the kernel the partition table changed (wipe, restore, zero). Errors are ignored.</summary>
        public void UpdateProperties() { try { if (lk != null) lk.UpdateProperties(); } catch (Exception) { } }

        public SafeFileHandle OpenRaw(bool write, bool unbuffered)
        {
            Check();
            // Checked on both sides of the open: a swap before it fails the first check, one
            // during it is caught by the number and the second check.
            var h = Native.OpenDisk(Number, write, unbuffered);
            int code;
            uint? got = Native.DeviceNumber(h, out code);
            // A null number also fails here, since null never equals Number.
            if (got != Number)
            {
                h.Dispose();
                throw StickGoneError.Removed(got == null ? "the disk could not be identified (" + Native.ErrorText(code) + ")" : "disk " + Number + " is now disk " + got);
            }
            // The new handle is closed if the second check throws, so the caller never gets a
            // handle to an unchecked disk.
            try { Check(); }
            catch { h.Dispose(); throw; }
            return h;
        }

        /// <summary>
        /// True if an extent of the volume lies on this disk, false if it lies only on other disks, null if the
        /// extents could not be read. An offset other than MaxValue narrows the check to the extent starting there.
        /// </summary>
        public bool? VolumeIsOnDisk(string volume, ulong offset = ulong.MaxValue)
        {
            var e = Native.VolumeExtents(volume);
            // An empty extent list gives null, not false, so "unknown" is never read as "on
            // another disk".
            if (e.Count == 0) return null;
            // Item1 is taken as the disk number and Item2 as the starting offset; MaxValue skips
            // the offset test.
            return e.Any(x => x.Item1 == Number && (offset == ulong.MaxValue || x.Item2 == (long)offset ));
        }

        public void Dispose()
        {
            // Later Problem calls return "not opened" once lk is null.
            if (lk != null) lk.Dispose();
            lk = null;
        }
    }

    /// <summary>
    /// Progress and wait tracking for a job the watchdog can abandon. Abandoning marks the job, lets it clean up, and keeps
    /// cancelling the bound thread's synchronous I/O.
    /// </summary>
    public abstract class Watched : IWatch
    {
        private long lastTicks = DateTime.Now.Ticks;
        protected void Touch() { Interlocked.Exchange(ref lastTicks, DateTime.Now.Ticks); }
        public DateTime LastProgress { get { return new DateTime(Interlocked.Read(ref lastTicks)); } }
        /// <summary>
        /// WaitingSince reads this clock, which is separate from LastProgress; a null wait keeps
        /// the old time but the property then returns null.
        /// </summary>
        private long waitTicks;   // timed separately from the silence clock: each wait changes it
        private volatile string waitingFor;
        public string WaitingFor { get { return waitingFor; } }
        public DateTime? WaitingSince { get { long t = Interlocked.Read(ref waitTicks); return waitingFor == null || t <= 0 ? null : new DateTime(t); } }
        void IWatch.Waiting(string what)
        {
            if (what != null) Interlocked.Exchange(ref waitTicks, DateTime.Now.Ticks);
            waitingFor = what;
            Touch();
        }
        public bool Abandoned { get { return abandoned; } }
        bool IWatch.Abandoned { get { return abandoned; } }
        private volatile bool abandoned;
        private readonly object threadLock = new object();
        private nint threadHandle;
        private Thread thread;
        private Timer canceller;
        protected abstract void OnAbandon();
        public void Abandon()
        {
            // Set first so the worker's ThrowIfAbandoned sees it before cleanup starts.
            abandoned = true;
            OnAbandon();
            lock (threadLock)
            {
                // A background thread won't keep the process alive if it stays stuck in I/O.
                try { if (thread != null) thread.IsBackground = true; } catch (Exception) { }   // the thread may be gone
                CancelIo();
                // Keep cancelling while the worker is still inside one command.
                if (canceller == null && threadHandle != IntPtr.Zero)
                    canceller = new Timer(_ => CancelIo(), null, 500, 500);
            }
        }
        private void CancelIo()
        {
            // Under threadLock, so the handle cannot be closed by Unbind while it is in use here.
            lock (threadLock) { try { if (threadHandle != IntPtr.Zero) Native.CancelSynchronousIo(threadHandle); } catch (Exception) { } }
        }
        protected void ThrowIfAbandoned()
        {
            if (abandoned) throw new AbandonedError();
        }
        /// <summary>Bind to the calling thread and capture its real (non-pseudo) handle for cancelling its I/O.</summary>
        protected void Bind()
        {
            lock (threadLock)
            {
                thread = Thread.CurrentThread;
                // OpenThread gives a real handle other threads can pass to CancelSynchronousIo; a
                // failed open leaves zero, and then no cancelling is done.
                try { threadHandle = Native.OpenThread(Native.THREAD_TERMINATE, false, Native.GetCurrentThreadId()); }
                catch (Exception) { threadHandle = IntPtr.Zero; }
            }
            Timed.Watch = this;
            Touch();
        }
        /// <summary>Unbind. Dispose the canceller timer under lock and close the borrowed thread handle.</summary>
        protected void Unbind()
        {
            // Cleared before the lock, so Timed has stopped reporting waits here before the handle
            // is closed.
            Timed.Watch = null;
            lock (threadLock)
            {
                canceller?.Dispose(); canceller = null;    // one disposer, no double-dispose
                try { if (threadHandle != IntPtr.Zero) Native.CloseHandle(threadHandle); }
                catch (Exception) { }
                threadHandle = IntPtr.Zero;
            }
        }
    }
}
