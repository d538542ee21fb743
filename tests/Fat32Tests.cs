/*
 * Formats FAT32 images in temporary files, runs the external fsck.fat checker on them, and asks
 * Fat32.Problem which sizes it refuses.
 */
using Xunit;

namespace Galnevan.Tests
{
    public class Fat32Tests
    {
        [Theory]
        [InlineData(33L << 30, 512, 1L << 20, "BIG DATA")]   // a partition above 32 GiB
        [InlineData(300L << 20, 4096, 0L, "")]               // a superfloppy on a 4 KiB-sector stick
        public void Fat32ImageIsAcceptedByFsckFat(long bytes, int sector, long diskOffset, string label)
        {
            // The 1 MiB DiskOffset places the partition as if it began 1 MiB into a disk. The
            // superfloppy case starts at 0.
            using var t = new FileTarget(bytes, sector) { DiskOffset = diskOffset };
            var layout = Fat32.Make(t, new FatOptions { Label = label });
            Assert.True(layout.Clusters >= Fat32.MinClusters);
            // -n lets fsck.fat report without changing the image, and -v makes it print the FAT
            // width, which the next lines check.
            var (code, output) = t.Run("fsck.fat", "-n -v");
            Assert.True(code == 0, output);
            Assert.Contains("32 bit entries", output);
            // Boot-sector bytes 28 to 31 are FAT's hidden-sector count. With 512-byte sectors and
            // a 1 MiB offset this is 1048576 / 512 = 2048. The superfloppy case expects 0.
            Assert.Equal((uint)(diskOffset / sector), System.BitConverter.ToUInt32(t.Read(28, 4), 0));
        }

        [Theory]
        [InlineData(64L << 20, 512, 0L, null)]
        [InlineData(32L << 20, 512, 0L, "too small")]          // under 65525 clusters
        [InlineData(256L << 20, 4096, 0L, "too small")]        // 4 KiB clusters at the least
        [InlineData(1L << 40, 512, 512L, "Too many clusters")]
        [InlineData(3L << 40, 512, 32768L, "too large")]        // past 2^32 sectors
        [InlineData(1L << 30, 512, 3000L, "power of two")]
        public void ProblemRefusesWhatFat32CannotHold(long bytes, int sector, long cluster, string expected)
        {
            // A zero cluster size is passed in most cases, and the 64 MiB case with 0 is accepted.
            // The refusals come from size alone, except 3000, which is not a power of two.
            string why = Fat32.Problem(bytes, sector, cluster);
            // In the 256 MiB case, 256 MiB / 4 KiB is 65536 clusters, barely above 65525 before
            // the FATs take any room. The 1 TiB case in 512-byte clusters gives 2^31 clusters. The
            // 3 TiB case is 3 × 2^31 sectors of 512 bytes.
            if (expected == null) Assert.Null(why); else Assert.Contains(expected, why);
        }
    }
}
