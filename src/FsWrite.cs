using System;

namespace Galnevan
{
    /// <summary>
    /// The one way the own file-system writers reach a target: every write is checked to lie
    /// inside it on sector boundaries.
    /// </summary>
    public static class FsWrite
    {
        const int Chunk = 1 << 20;
        static readonly byte[] zeros = new byte[Chunk];

        public static void At(IBlockTarget t, long offset, byte[] bytes)
        {
            At(t, offset, bytes, 0, bytes.Length);
        }

        public static void At(IBlockTarget t, long offset, byte[] buffer, int index, int count)
        {
            Allowed(t, offset, count);
            if (count > 0) t.Write(offset, buffer, index, count);
        }

        /// <summary>Zeros from offset on, in chunks of at most a mebibyte.</summary>
        public static void Zero(IBlockTarget t, long offset, long count)
        {
            Allowed(t, offset, count);
            while (count > 0)
            {
                int n = (int)Math.Min(count, Chunk);
                t.Write(offset, zeros, 0, n);
                offset += n;
                count -= n;
            }
        }

        static void Allowed(IBlockTarget t, long offset, long count)
        {
            if (offset < 0 || count < 0 || offset + count > t.Length)
                throw new FsError("Internal error: a write at " + offset + " of " + count + " bytes falls outside the partition.");
            int sec = t.SectorSize;
            if (offset % sec != 0 || count % sec != 0)
                throw new FsError("Internal error: a write at " + offset + " of " + count + " bytes is not on a sector boundary.");
        }
    }
}
