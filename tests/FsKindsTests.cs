/*
 * Tests the table of file-system kinds: whether a size fits, how a volume label is trimmed, and
 * how a typed name maps to a kind's id.
 */
using Xunit;

namespace Galnevan.Tests
{
    public class FsKindsTests
    {
        [Theory]
        [InlineData("FAT12", 128L << 20, 0L, "FAT12 holds at most")]
        [InlineData("exFAT", 1L << 30, 3000L, "power of two")]
        [InlineData("ZFS", 1L << 30, 0L, "Unknown file system")]
        [InlineData("Raw", 0L, 0L, null)]
        public void ProblemRefusesWhatTheFileSystemCannotHold(string id, long bytes, long cluster, string expected)
        {
            // The sector size is always 512. The Raw case passes zero bytes and is still expected
            // to pass.
            string why = FsKinds.Problem(id, bytes, 512, cluster);
            if (expected == null) Assert.Null(why); else Assert.Contains(expected, why);
        }

        [Theory]
        [InlineData("FAT32", "my holiday stick", "MY HOLIDAY")]
        [InlineData("NTFS", "say \"cheese\"", "say cheese")]
        [InlineData("exFAT", "a:b\"c*d", "abcd")]
        [InlineData("ext4", "ünïcödé-lâbel-long", "ünïcödé-lâb")]
        [InlineData("FAT", null, "")]
        public void LabelIsCutToWhatTheFileSystemAllows(string id, string name, string expected)
        {
            // FAT32 upper-cases the label and keeps 11 characters. "MY HOLIDAY " then loses its
            // trailing space. The ext4 case keeps 11 characters, which take 16 UTF-8 bytes, since
            // each accented letter takes two. The next "e" would make 17. A null name gives an
            // empty label.
            Assert.Equal(expected, FsKinds.Get(id).Label(name));
        }

        [Theory]
        [InlineData("fat16", "FAT")]
        [InlineData("EXFAT", "exFAT")]
        [InlineData("raw", "Raw")]
        [InlineData("HFS+ (Mac)", "HFS+")]
        [InlineData("zfs", null)]
        public void NormalGivesTheIdOrNull(string name, string expected)
        {
            // Matching ignores case and any trailing note in brackets. FAT16 maps to the shared
            // "FAT" id, and an unknown name gives null.
            Assert.Equal(expected, FsKinds.Normal(name));
        }
    }
}
