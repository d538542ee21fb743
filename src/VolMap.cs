using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Galnevan
{
    /// <summary>Which parts of a volume hold data, as BlockMap draws it.</summary>
    public static class VolMap
    {
        private const uint FSCTL_GET_VOLUME_BITMAP = 0x9006F;
        private const int ERROR_MORE_DATA = 234;
        private const int Cells = 4096;

        /// <summary>
        /// The volume's allocation bitmap from Windows, reduced to up to 4096 cells from its start to its end, each
        /// 0 when free, else 1..255 by how much of it is in use. Null when it cannot be read within budgetMs.
        /// </summary>
        public static byte[] Read(string root, int budgetMs)
        {
            if (string.IsNullOrEmpty(root)) return null;
            var clock = Stopwatch.StartNew();
            string v = root.TrimEnd('\\');
            if (v.Length == 2 && v[1] == ':') v = @"\\.\" + v;
            try
            {
                using (var h = Native.CreateFile(v, Native.GENERIC_READ, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    if (h.IsInvalid) return null;
                    // VOLUME_BITMAP_BUFFER: the starting cluster, the clusters from there to the end, then one bit each.
                    var buf = new byte[16 + (1 << 20)];
                    long total = -1, lcn = 0;
                    long[] used = null;
                    int n = 0;
                    while (true)
                    {
                        if (clock.ElapsedMilliseconds > budgetMs) return null;
                        uint got;
                        bool ok = Native.Ioctl(h, FSCTL_GET_VOLUME_BITMAP, BitConverter.GetBytes(lcn), 8, buf, (uint)buf.Length, out got, IntPtr.Zero);
                        if (!ok && Marshal.GetLastWin32Error() != ERROR_MORE_DATA) return null;
                        long start = BitConverter.ToInt64(buf, 0), size = BitConverter.ToInt64(buf, 8);
                        if (total < 0)
                        {
                            total = start + size;
                            if (total <= 0) return null;
                            n = (int)Math.Min(Cells, total);
                            used = new long[n];
                        }
                        long bits = Math.Min(size, Math.Max(0, (long)got - 16) * 8);
                        if (bits <= 0) break;
                        for (long i = 0; i < (bits + 7) / 8; i++)
                        {
                            byte b = buf[16 + i];
                            if (b == 0) continue;
                            long c = start + i * 8;
                            // The last byte may run past the volume's end: only its real clusters count.
                            if (c + 8 > total) b &= (byte)((1 << (int)(total - c)) - 1);
                            used[Math.Min(n - 1, c * n / total)] += BitOperations.PopCount(b);
                        }
                        lcn = start + bits;
                        if (ok || lcn >= total) break;
                    }
                    var map = new byte[n];
                    for (int i = 0; i < n; i++)
                    {
                        long cell = (i + 1) * total / n - i * total / n;
                        if (used[i] > 0) map[i] = (byte)Math.Max(1, Math.Min(255, used[i] * 255 / Math.Max(1, cell)));
                    }
                    return map;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
