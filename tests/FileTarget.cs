/*
 * Backs a partition with a fresh temporary image file, so the formatters can write to it and
 * external checkers can read it. Writes and reads seek a single shared FileStream, so calls must
 * not overlap. Run flushes before it starts a tool, and Dispose closes the file and deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Galnevan.Tests
{
    /// <summary>A partition backed by a temporary image file.</summary>
    public sealed class FileTarget : IBlockTarget, IDisposable
    {
        /// <summary>
        /// One stream serves all reads and writes. Each call sets Position first, because the
        /// previous call left it elsewhere.
        /// </summary>
        readonly FileStream file;
        public string Path { get; }
        public long Length { get; }
        public int SectorSize { get; }
        /// <summary>
        /// Settable after construction, so a test can describe where the partition would sit on a
        /// disk without changing the image file.
        /// </summary>
        public long DiskOffset { get; set; }

        public FileTarget(long length, int sectorSize = 512)
        {
            // A new GUID in the name keeps parallel tests from sharing an image. CreateNew throws
            // rather than reuse a file that already exists.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "galnevan-" + Guid.NewGuid().ToString("N") + ".img");
            file = new FileStream(Path, FileMode.CreateNew, FileAccess.ReadWrite);
            // Sizes the image to the full partition length up front, so writes anywhere inside it
            // land in the file.
            file.SetLength(length);
            Length = length;
            SectorSize = sectorSize;
        }

        public void Write(long offset, byte[] buffer, int index, int count)
        {
            file.Position = offset;
            file.Write(buffer, index, count);
        }

        public void Flush() { file.Flush(); }

        public byte[] Read(long offset, int count)
        {
            var b = new byte[count];
            file.Position = offset;
            // ReadExactly throws if the file ends before count bytes, so a short read is never
            // returned.
            file.ReadExactly(b, 0, count);
            return b;
        }

        public void Dispose()
        {
            file.Dispose();
            // Deleted only after the stream is closed, so the file is no longer held open.
            File.Delete(Path);
        }

        /// <summary>Runs a checker on the image and returns its exit code and output.</summary>
        public (int Code, string Output) Run(string tool, string args)
        {
            // Flushed first, so the tool sees every byte written so far.
            file.Flush();
            // The image path is always appended as the last argument, after the given flags.
            var p = Process.Start(new ProcessStartInfo(tool, args + " " + Path)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            });
            // Standard output is read to its end before standard error, and the two are joined in
            // that order into one string.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // WaitForExit is needed before ExitCode can be read.
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }
}
