/*
 * Formats FAT12, FAT16 and ext2/3/4 images and runs fsck.fat or e2fsck on each. It also checks the
 * size reasons the writers give and the bounds that FsWrite enforces.
 */
using Xunit;

namespace Galnevan.Tests
{
    public class FsWriterTests
    {
        [Theory]
        [InlineData(FatKind.Fat12, 8L << 20, 512)]
        [InlineData(FatKind.Fat16, 256L << 20, 512)]
        public void FatImageIsAcceptedByFsckFat(FatKind kind, long bytes, int sector)
        {
            using var t = new FileTarget(bytes, sector);
            // The label is given in lower case to show that the formatter changes it.
            var layout = FatFs.Make(t, new FatOptions { Kind = kind, Label = "stick one" });
            Assert.Equal(kind, layout.Kind);
            var (code, output) = t.Run("fsck.fat", "-n -v");
            Assert.True(code == 0, output);
            // Offset 43 holds the 11-byte volume label of a FAT12/16 boot sector. "stick one" is
            // upper-cased and padded with spaces to 11.
            Assert.Equal("STICK ONE  ", System.Text.Encoding.ASCII.GetString(t.Read(43, 11)));
        }

        [Theory]
        [InlineData(ExtKind.Ext2, 64L << 20)]
        [InlineData(ExtKind.Ext3, 128L << 20)]
        [InlineData(ExtKind.Ext4, 1L << 30)]
        [InlineData(ExtKind.Ext4, 64L << 20, 1024, 64L << 20)]   // eight inodes a group by the ratio
        public void ExtImageIsAcceptedByE2fsck(ExtKind kind, long bytes, int blockSize = 0, long inodeRatio = 0)
        {
            using var t = new FileTarget(bytes);
            // A zero BlockSize or InodeRatio is what the first three cases pass, so those cases
            // use the writer's own choice.
            var r = ExtFs.Make(t, new ExtOptions { Kind = kind, Label = "data", BlockSize = blockSize, InodeRatio = inodeRatio });
            Assert.True(r.BytesWritten > 0);
            // -f forces a full check even on a clean file system, and -n keeps e2fsck from
            // changing anything.
            var (code, output) = t.Run("e2fsck", "-fn");
            Assert.True(code == 0, output);
        }

        [Fact]
        public void ChecksGiveTheReasonForASizeTheFileSystemCannotHold()
        {
            Assert.Null(FatFs.Check(64L << 20, 512, new FatOptions { Kind = FatKind.Fat16 }));
            // FAT16 is refused at 5 GiB with a reason naming 4 GB.
            Assert.Contains("4 GB", FatFs.Check(5L << 30, 512, new FatOptions { Kind = FatKind.Fat16 }));
            Assert.Null(ExtFs.Check(64L << 20, new ExtOptions { Kind = ExtKind.Ext4 }, 512));
            // ExtFs.Check takes the sector size as its last argument, unlike FatFs.Check. 64 KiB
            // is refused as too small for ext4.
            Assert.Contains("too small", ExtFs.Check(64L << 10, new ExtOptions { Kind = ExtKind.Ext4 }, 512));
        }

        [Fact]
        public void WritesOutsideThePartitionOrOffASectorAreRefused()
        {
            using var t = new FileTarget(1L << 20);
            // The zero range starts 512 bytes before the end and runs 1024, so it would pass the
            // end by 512.
            Assert.Throws<FsError>(() => FsWrite.Zero(t, (1L << 20) - 512, 1024));
            // Offset 100 is not a multiple of the 512-byte sector.
            Assert.Throws<FsError>(() => FsWrite.At(t, 100, new byte[512]));
        }
    }
}
