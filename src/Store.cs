using System; using System.IO; using System.Threading;

namespace Galnevan
{
    // Small shared files (the history, saved profiles, the AutoPlay marker): a lock across processes, a read that tells a missing file from a bad one, and a write that never leaves a half-written file.
    public static class Store
    {
        // Held is false when the lock could not be had in time; Problem then says why, and the caller goes on without it.
        public sealed class FileLock : IDisposable
        {
            FileStream file; public bool Held => file != null; public string Problem;
            internal FileLock(FileStream f, string problem) { file = f; Problem = problem; }
            public void Dispose() { try { file?.Dispose(); } catch (Exception) { } file = null; }
        }

        // The lock is the file path + ".lock", held open with no sharing and deleted on close; a crashed holder's handle is closed by the system, so a leftover file never blocks.
        public static FileLock Lock(string path, int ms)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms); string why = "timed out";
            try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); } catch (Exception e) { why = e.Message; }
            while (true)
            {
                try { return new FileLock(new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose), null); }
                catch (IOException e) { why = e.Message; } // Another process holds it.
                catch (UnauthorizedAccessException e) { why = e.Message; } // A lock file being deleted by its last holder.
                catch (Exception e) { return new FileLock(null, e.Message); }
                if (DateTime.UtcNow >= end) return new FileLock(null, why);
                Thread.Sleep(50);
            }
        }

        // The whole file, or null when it does not exist; any other failure throws. Other readers and writers are never blocked.
        public static byte[] Read(string path)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var m = new MemoryStream()) { f.CopyTo(m); return m.ToArray(); }
                }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
                catch (IOException) when (i < 4) { Thread.Sleep(100); } // A writer replacing the file right now.
            }
        }

        // Written beside the file as .tmp and flushed, then swapped in; the previous file is kept as path + ".bak". The folder is made when missing.
        public static void Write(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // A name of its own, so two writers without the lock never share a temporary file.
            string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { f.Write(data, 0, data.Length); f.Flush(true); }
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
            }
            catch (Exception) { try { File.Delete(tmp); } catch (Exception) { } throw; }
        }

        // Changes whenever the file is written: its time and length; (MinValue, -1) when missing, (MinValue, -2) when it cannot be looked at.
        public static (DateTime, long) Stamp(string path)
        {
            try { var f = new FileInfo(path); return f.Exists ? (f.LastWriteTimeUtc, f.Length) : (DateTime.MinValue, -1L); }
            catch (Exception) { return (DateTime.MinValue, -2L); }
        }

        // A damaged file is moved aside as path + ".damaged-<time>", so nothing writes over it; the new path, or null when it could not be moved.
        public static string Quarantine(string path)
        {
            try
            {
                string to = path + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // A name already taken by an earlier damaged file gets a number.
                string free = to; for (int n = 2; File.Exists(free); n++) free = to + "-" + n;
                File.Move(path, free); return free;
            }
            catch (Exception) { return null; }
        }
    }
}
