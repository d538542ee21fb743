using System; using System.IO; using System.Linq; using System.Collections.Generic; using System.Diagnostics; using System.Runtime.Serialization.Json;

namespace Galnevan
{
    // History is remembered, never trusted. The write-speed figure here is only used to estimate: the pass always reports what was actually measured. A remembered verdict is only passed on for the disk or card it was recorded for.
    public static class History
    {
        // Our own file: no other product's shared folder is used for this.
        // Chosen once per process; UseFolder changes it.
        static string folder; public static string LastProblem;
        public static string Folder { get {
            if (folder != null) return folder; var ap = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); var dir = Path.Combine(ap, "DiskSweep"); // One-time move from an earlier folder name, so history is not lost on rename (same machine).
            // Only the most recent old folder found is copied, and only when the new folder does
            // not exist yet.
            try { if (!Directory.Exists(dir)) foreach (string old in new[]{"Galnevan","MemSweep"}) // from the most recent name to the first
                    { var o = Path.Combine(ap, old); if (!Directory.Exists(o)) continue; CopyOver(o, dir); break; } }
            catch (Exception) { } return folder = dir;
        } }
        // Readers re-check the file's stamp at most once a second; writes and clears refresh the cache themselves.
        static readonly Stopwatch Since = Stopwatch.StartNew(); static long stampAt=long.MinValue;
        // Copy the whole old folder beside the new name, then move it into place, so the journal and the logs move too and a copy cut short never takes the new name.
        static void CopyOver(string from, string to)
        { string staged=to+".copying-"+Guid.NewGuid().ToString("N").Substring(0,8);
          // Directory.Move fails if the new folder appeared meanwhile; the staged copy is then
          // deleted and the old folder stays as it was.
          try { CopyDir(from,staged); Directory.Move(staged,to); } catch (Exception) { try { if (Directory.Exists(staged)) Directory.Delete(staged,true); } catch (Exception) { } } // A copy left half-made is deleted.
        }

        /// <summary>
        /// Resetting pending and readOnly drops this folder's unsaved changes and its damaged-file
        /// guard; the next read loads the new folder.
        /// </summary>
        public static void UseFolder(string path) { lock (Gate) { folder = path; cache = null; pending.Clear(); readOnly = false; stampAt=long.MinValue; } }
        static void CopyDir(string from, string to)
        { Directory.CreateDirectory(to); foreach (var f in Directory.GetFiles(from)) { string n=Path.GetFileName(f); if (n.EndsWith(".lock",StringComparison.OrdinalIgnoreCase) || n.EndsWith(".tmp",StringComparison.OrdinalIgnoreCase)) continue; // The old process's lock and an interrupted save: neither belongs in the new home.
              // Existing files are never overwritten.
              try { File.Copy(f,Path.Combine(to,n),false); } catch (IOException) { } } // A file in use is skipped.
          foreach (var d in Directory.GetDirectories(from)) CopyDir(d,Path.Combine(to,Path.GetFileName(d))); }

        static string FilePath => Path.Combine(Folder, "history.json");
        public static string Logs => Path.Combine(Folder, "logs");

        // cache is what this process believes the file holds. It is reloaded when the file's stamp shows that another writer has saved.
        static readonly object Gate = new object(); static HistoryFile cache; static (DateTime, long) stamp;
        static readonly List<Action<HistoryFile>> pending = new List<Action<HistoryFile>>(); // Changes made while a save is running; applied again at the next save, not lost.
        static bool saving, readOnly;

        static HistoryFile Current()
        {
            if (cache != null && readOnly) return cache; // Damaged and could not be moved aside: this session must not write over what is in place.
            // Within a second of the last stat the cache is returned without touching the file, so
            // a burst of reads costs one stat.
            if (cache != null && stampAt!=long.MinValue && Since.ElapsedMilliseconds-stampAt<1000) return cache; // A recent stat vouches for the cache.
            if (cache != null) stampAt=Since.ElapsedMilliseconds;
            // An unchanged stamp means no other writer has saved since this process last loaded or
            // wrote.
            if (cache != null && Store.Stamp(FilePath).Equals(stamp)) return cache;
            var h = LoadDisk(out var st, out bool ok);
            // A failed read never replaces a loaded cache with the backup or an empty history.
            if (!ok && cache != null) return cache; // File in use right now; keep what is in memory.
            // Pending changes are replayed onto the reloaded file, so a reload between a change
            // and its save does not hide that change from readers.
            foreach (var a in pending) a(h); // Changes still waiting for a save land in what is now on disk.
            // When the file could not be read the stamp is set to a value no real stamp takes, so
            // the next check after the one-second window reloads.
            Normalize(h); cache = h; stamp = ok ? st : (DateTime.MinValue, -3); return cache;
        }

        // What the file holds now: a damaged file is set aside and named in LastProblem, so an empty history can be explained, and the next save does not write over it.
        static HistoryFile LoadDisk(out (DateTime, long) st, out bool ok)
        {
            ok = true; st = Store.Stamp(FilePath);
            byte[] data;
            // Reads from the backup only for display; ok stays false, so no save writes this over
            // the unreadable file.
            try { data = Store.Read(FilePath); } catch (Exception e) { ok=false; LastProblem="history.json could not be read: "+e.Message; return Normalize(Bak() ?? new HistoryFile()); } // Unreadable: say so; never overwrite a file that might be fine.
            if (data == null) { var b = Bak(); if (b != null) LastProblem="history.json was missing: its backup (history.json.bak) is used."; return Normalize(b ?? new HistoryFile()); }
            var h = Parse(data); if (h != null) return Normalize(h);
            // A file that fails to parse is set aside first, so the next save cannot destroy the
            // only copy.
            string dead = Store.Quarantine(FilePath);
            if (dead == null) { readOnly = true; LastProblem="history.json is damaged and could not be moved aside: DiskSweep does not write over it (nothing new is saved this session)."; } // Writing over it would destroy it with no backup.
            else LastProblem="history.json was damaged and was moved to "+Path.GetFileName(dead)+".";
            // The stamp is taken again because the file has just been moved away.
            st = Store.Stamp(FilePath); return Normalize(Bak() ?? new HistoryFile());
        }
        static HistoryFile Bak() { try { return Parse(Store.Read(FilePath + ".bak")); } catch (Exception) { return null; } } // The previous state; may be a version or two old, which is better than empty.
        static HistoryFile Parse(byte[] data)
        {
            if (data==null || data.Length==0) return null;
            try { using (var s = new MemoryStream(data)) return new DataContractJsonSerializer(typeof(HistoryFile)).ReadObject(s) as HistoryFile; }
            catch (Exception) { return null; }
        }
        static byte[] Serialize(HistoryFile h)
        { using (var s = new MemoryStream()) { new DataContractJsonSerializer(typeof(HistoryFile)).WriteObject(s,h); return s.ToArray(); } }

        // The file is hand-editable, so missing or out-of-range fields are restored before the app reads them: a truncated or hand-mangled file must not crash the app.
        internal static HistoryFile Normalize(HistoryFile h)
        {
            h = h ?? new HistoryFile();
            h.Sticks = (h.Sticks ?? new List<StickRecord>()).Where(s => s != null).ToList();
            h.Jobs = (h.Jobs ?? new List<JobRecord>()).Where(j => j != null).ToList();
            foreach (var r in h.Sticks)
            {
                r.Key = r.Key ?? ""; r.Name = r.Name ?? ""; r.LastAction = r.LastAction ?? ""; r.MediaFacts = r.MediaFacts ?? "";
                if (String.IsNullOrEmpty(r.Capacity)) r.Capacity = "untested";
                if (r.RealCapacity < 0) r.RealCapacity = 0;
                if (Double.IsNaN(r.WriteBps) || Double.IsInfinity(r.WriteBps) || r.WriteBps<0) r.WriteBps=0; // An impossible speed is treated as none.
                if (Double.IsNaN(r.ReadBps) || Double.IsInfinity(r.ReadBps) || r.ReadBps<0) r.ReadBps=0;
                // Cards without media facts or with no verdict can never be matched or passed on,
                // so they are dropped; the newest eight are kept.
                r.Cards = (r.Cards ?? new List<CardVerdict>()).Where(x => x != null && !String.IsNullOrEmpty(x.MediaFacts) && !String.IsNullOrEmpty(x.Capacity) && x.Capacity != "untested").OrderByDescending(x => x.When).Take(MaxCards).ToList();
                foreach (var c in r.Cards) if (c.RealCapacity < 0) c.RealCapacity = 0;
            }
            foreach (var j in h.Jobs)
            { j.Key = j.Key ?? ""; j.Name = j.Name ?? ""; j.Profile = j.Profile ?? ""; j.Result = j.Result ?? ""; j.Log = j.Log ?? ""; }
            // Caps keep the file bounded: the 200 most recently seen sticks and the 500 newest
            // jobs survive.
            if (h.Sticks.Count > 200) h.Sticks = h.Sticks.OrderByDescending(s => s.LastSeen).Take(200).ToList();
            if (h.Jobs.Count > 500) h.Jobs = h.Jobs.OrderByDescending(j => j.When).Take(500).ToList();
            return h;
        }

        // A change: applied to the current state inside the lock, then queued for the background save, so another writer's record is never overwritten by one made here and nothing done this session is quietly dropped.
        static T Change<T>(Func<HistoryFile, T> change)
        {
            T answer;
            lock (Gate)
            {
                var h = Current(); answer = change(h); Normalize(h);
                // The queued change runs again on whatever the save loop reads from disk, so it
                // must give the same result when applied twice or to a newer state; the record it
                // captures is not reused.
                pending.Add(x => change(x));
                if (!saving) { saving = true; new System.Threading.Thread(SaveLoop) { IsBackground = true, Name = "DiskSweep history" }.Start(); }
            }
            return answer;
        }

        // Waiting changes are applied to the file on disk and written as one, under the file's lock, so another DiskSweep's save is not lost.
        static void SaveLoop()
        {
            int attempts = 0;
            while (true)
            {
                List<Action<HistoryFile>> batch;
                // Only a snapshot of pending is taken; RemoveRange later drops exactly that many
                // from the front, since new changes are only ever appended.
                lock (Gate) { if (pending.Count == 0 || readOnly) { saving = false; System.Threading.Monitor.PulseAll(Gate); break; } batch = pending.ToList(); }
                try
                {
                    using (var held = Store.Lock(FilePath, 5000))
                    {
                        HistoryFile h; bool ok;
                        lock (Gate) h = LoadDisk(out _, out ok);
                        // A failed read throws, so the save retries instead of writing a backup or
                        // empty history over a file that may be fine.
                        if (!ok) throw new IOException("history.json is locked"); foreach (var a in batch) a(h); Normalize(h); if (!readOnly) Store.Write(FilePath, Serialize(h));
                        // Changes queued while this save was writing stay in pending and are
                        // replayed onto the saved state, so the cache never drops them; they are
                        // written on the next turn of the loop.
                        lock (Gate) { pending.RemoveRange(0, Math.Min(batch.Count, pending.Count)); foreach (var a in pending) a(h); Normalize(h); cache = h; stamp = Store.Stamp(FilePath);
                            LastProblem = readOnly ? LastProblem : held.Held ? null : "History was saved without its lock file (" + held.Problem + "). If another DiskSweep saved at the same moment, one change may be missing."; }
                    }
                    attempts = 0;
                }
                catch (Exception e)
                {
                    LastProblem = "History not saved: " + e.Message;
                    // After five failures the loop stops; pending is kept, so the next Change
                    // starts a new loop that writes them too.
                    if (++attempts >= 5) { lock (Gate) { saving = false; System.Threading.Monitor.PulseAll(Gate); } break; } // Try again; if still failing, the next change will try again then.
                    // Back-off grows with each attempt: 500, 1000, 1500 and 2000 ms.
                    System.Threading.Thread.Sleep(500 * attempts);
                }
            }
        }

        // Remove the remembered history, on request: the file and its backups, and the saved logs. Returns what could not be removed, or null: an open file stops its own removal but never the whole one.
        public static string Clear()
        {
            // Flushing first means the cleared list is on disk before logs go, so a crash cannot
            // leave a history that points to deleted logs.
            Change(h => { h.Sticks.Clear(); h.Jobs.Clear(); return 0; }); bool saved = Flush(); // Cleared, then written out before the logs below are deleted.
            var left = new List<string>();
            try
            {
                if (Directory.Exists(Folder)) foreach (var f in Directory.GetFiles(Folder, "history.json.*")) // .lock and .tmp belong to saving and are left alone.
                    { if (f.EndsWith(".lock", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue; try { File.Delete(f); } catch (Exception) { left.Add(Path.GetFileName(f)); } }
                if (!saved) left.Add("the logs (the cleared list is not saved yet)");
                else if (Directory.Exists(Logs)) foreach (var f in Directory.GetFiles(Logs)) { try { File.Delete(f); } catch (Exception) { left.Add("logs\\" + Path.GetFileName(f)); } }
            }
            catch (Exception e) { left.Add(e.Message); }
            // A save failure is put first in the message, because the list itself is then still on
            // disk.
            if (LastProblem != null && LastProblem.StartsWith("History not saved")) left.Insert(0, "the list itself (" + LastProblem + ")"); // The cleared list could not be written.
            // At most four items are named; for example seven leftovers read "… and 3 more".
            return left.Count == 0 ? null : "Could not remove " + string.Join(", ", left.Take(4)) + (left.Count > 4 ? " and " + (left.Count - 4) + " more" : "") + ".";
        }

        // Waits at most ms milliseconds for a running save to finish. False means history could not be settled in the time given.
        public static bool Flush(int ms = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            // Wait releases Gate, so the save loop can finish; the remaining time is recomputed
            // after each wake, because a pulse can come before the deadline.
            lock (Gate) while (saving) { int left = (int)(end - DateTime.UtcNow).TotalMilliseconds; if (left <= 0) return false; System.Threading.Monitor.Wait(Gate, left); }
            // A loop that gave up after five failures also ends with saving false, so leftover
            // pending changes make this false.
            return pending.Count == 0;
        }

        /// <summary>
        /// Any failure inside a read gives the fallback and sets LastProblem instead of throwing to
        /// the interface.
        /// </summary>
        static T Read<T>(Func<HistoryFile, T> f, T fallback) { try { lock (Gate) return f(Current()); } catch (Exception e) { LastProblem = "History not read: " + e.Message; return fallback; } }

        public static List<StickRecord> Sticks() => Read(h => h.Sticks.OrderByDescending(s => s.LastSeen).Select(s => s.Copy()).ToList(), new List<StickRecord>());
        public static List<JobRecord> Jobs() => Read(h => h.Jobs.OrderByDescending(j => j.When).Select(j => j.Copy()).ToList(), new List<JobRecord>());
        public static StickRecord Get(string key) => Read(h => h.Sticks.FirstOrDefault(s => s.Key == key)?.Copy(), null);

        // A remembered verdict belongs to the disk it was measured on. Every reader asks this, never Get directly.
        public static StickRecord VerdictFor(Disk d) => d == null ? null : Trust(Get(d.Key), d);
        public static StickRecord Trust(StickRecord r, Disk d)
        {
            if (r == null || d == null) return r;
            var t = r.Copy(); t.Uncertain = false; t.Withheld = null;
            // A disk that may share its key with other cards needs a card-level match before a
            // good verdict is passed on.
            if (!d.AmbiguousIdentity) return t; // The disk identifies itself: the record is its own.
            // Per card: a card already remembered answers for itself. Weak media facts change nothing.
            if (Disks.Distinctive(d.MediaFacts))
            {
                // Only distinctive facts are compared, so two cards with the same generic facts
                // never share a verdict.
                var known = r.Cards.Where(x => Disks.SameMedia(x.MediaFacts, d.MediaFacts)).OrderByDescending(x => x.When).FirstOrDefault();
                if (known != null) { t.Capacity=known.Capacity; t.RealCapacity=known.RealCapacity; t.MediaFacts=known.MediaFacts; return t; }
            }
            if (t.Capacity=="untested" || t.Capacity=="") return t; // Nothing remembered to pass on.
            if (!String.IsNullOrEmpty(t.MediaFacts) && Disks.SameMedia(t.MediaFacts, d.MediaFacts) && Disks.Distinctive(d.MediaFacts)) return t; // This very card.
            t.Uncertain = true;
            if (t.Capacity == "fake" || t.Capacity == "suspected") return t; // A bad verdict is never hidden, only marked uncertain.
            // A good verdict for a card that may not be this one is shown as untested, with the
            // old verdict kept in Withheld.
            t.Withheld = t.Capacity; t.Capacity = "untested"; t.RealCapacity = 0; return t;
        }

        // The per-card records after a job: a verdict replaces the one for the card the job started on and is stored under what the card reports at the end; without a verdict the record only follows the card.
        public static void CardsAfterJob(StickRecord r, string cap, long real, ulong size, string startFacts, string endFacts, DateTime when)
        {
            if (r == null) return;
            var c = r.Cards ?? (r.Cards = new List<CardVerdict>());
            // The end facts decide where a new verdict is stored; a card that does not identify
            // itself at the end gets no per-card verdict.
            bool same = endFacts != null && Disks.Distinctive(endFacts);
            var mine = Disks.Distinctive(startFacts) ? c.Where(x => Disks.SameMedia(x.MediaFacts, startFacts)).OrderByDescending(x => x.When).FirstOrDefault() : null;
            if (cap != null)
            {
                if (mine != null) c.Remove(mine);
                // A fake card always records at least 1 byte real capacity, so a zero can mean
                // "not measured" elsewhere; a verified card records its full size.
                if (same) { c.RemoveAll(x => Disks.SameMedia(x.MediaFacts, endFacts)); c.Add(new CardVerdict { MediaFacts = endFacts, Capacity = cap, RealCapacity = cap == "fake" ? Math.Max(1, real) : cap == "verified" ? (long)size : 0, When = when }); } // Recorded only for a card that identifies itself at the end.
            }
            else if (mine != null && endFacts != null)
            {
                // Any other entry already under the end facts is removed first, so one card never
                // has two entries.
                if (same) { c.RemoveAll(x => x != mine && Disks.SameMedia(x.MediaFacts, endFacts)); mine.MediaFacts = endFacts; } else c.Remove(mine); // The record follows what the card reports at the END, so unplug-and-replug is not a second entry.
            }
            if (c.Count > MaxCards) r.Cards = c.OrderByDescending(x => x.When).Take(MaxCards).ToList(); // The most recently tested cards are kept.
        }
        public const int MaxCards = 8; // Remembered card verdicts a stick can carry.

        // The one path that touches a record: the key, name and size are taken from the disk and the change is applied in the same locked read-modify, so no caller writes back a copy older than what another DiskSweep saved meanwhile. The answer is the record as saved.
        public static StickRecord Update(Disk d, Action<StickRecord> change)
        {
            string key = d.Key, name = d.Name; ulong size = d.Size;
            // Key, name and size are read before Change, so the disk's values are captured in the
            // closure and are the same when the change is replayed.
            return Change(h => { var r = h.Sticks.FirstOrDefault(s => s.Key == key); if (r == null) h.Sticks.Add(r = new StickRecord { Key = key }); r.Name = name; r.Size = size; r.LastSeen = DateTime.Now; change?.Invoke(r); return r.Copy(); });
        }
        public static void Seen(Disk d)
        {
            var r = Get(d.Key);
            // A stick seen within the last five minutes is not written again, so repeated scans do
            // not each start a save.
            if (r != null && (DateTime.Now - r.LastSeen).TotalMinutes < 5) return;
            Update(d, x => { if (x.LastAction=="") { x.LastAction="Inspected"; x.LastActionAt=DateTime.Now; } }); // Never overwrite a real action.
        }
        public static int Forget(string nameContains)
        {
            int n = Change(h => h.Sticks.RemoveAll(s => s.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                         + h.Jobs.RemoveAll(j => j.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0));
            // Flush runs before returning, so the count matches what is on disk when the save
            // succeeds in time.
            Flush(); return n; // The removal is written out before the count is returned.
        }
        public static void AddJob(JobRecord j) { Change(h => { h.Jobs.Add(j); return 0; }); }

        public static string WriteLog(string name, IEnumerable<string> lines)
        {
            try { Directory.CreateDirectory(Logs); File.WriteAllLines(Path.Combine(Logs, name), lines, System.Text.Encoding.UTF8); return name; }
            catch (Exception) { return ""; }
        }

        // Remembered speeds, used only to estimate; a write speed above the threshold counts as measured.
        public static Speeds SpeedsFor(Disk d)
        {
            var s = new Speeds(); var r = d == null ? null : Get(d.Key);
            // Speeds at or below 100000 bytes per second are treated as not measured.
            if (r != null && r.WriteBps > 100000) { s.Write = r.WriteBps; s.Measured = true; }
            if (r != null && r.ReadBps > 100000) s.Read = r.ReadBps;
            if (d != null && d.IsVirtual && !s.Measured) { s.Write = 300e6; s.Read = 600e6; } // Unknown virtual disk: a middling guess.
            return s;
        }

        public static string Ago(DateTime t)
        {
            var now = DateTime.Now;
            // Only the same calendar day counts as today; older dates show day and month without
            // the year.
            if (t.Date == now.Date) return "today " + t.ToString("HH:mm");
            if (t.Date == now.Date.AddDays(-1)) return "yesterday " + t.ToString("HH:mm");
            return t.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
