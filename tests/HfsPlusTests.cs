using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Galnevan.Tests
{
    public class HfsPlusTests
    {
        // The 4096-byte row writes the headers as whole 4 KB sectors and keeps the bitmap's last bit
        // in a block of its own.
        [Theory]
        [InlineData(64L << 20, 512)]
        [InlineData(300L << 20, 4096)]
        public void HfsPlusImageIsAcceptedByHpfsckAndCarriesTheLabel(long bytes, int sector)
        {
            // hpfsck reads a leaf's record offsets unswapped on little-endian machines and gives up
            // on any above the node size; 80 characters put the thread record at 0x10E, which passes.
            string label = new string('M', 80);
            using var t = new FileTarget(bytes, sector);
            FsGlue.Make("HFS+", t, label, 0);
            // hpfsck and hpmount never learn the image's size and look for the alternate header at
            // byte 512, where a Mac's own volumes hold zeros too; a copy is put there for them.
            t.Write(512, t.Read(1024, 512), 0, 512);
            var (code, output) = t.Run("hpfsck", "");
            Assert.True(code == 0, output);
            Assert.Contains("Checking files and directories in catalog", output);

            // hpmount keeps the mounted image in ~/.hfsplusvolume; hppwd then shows "/" and the
            // root folder's name, which is the volume name.
            string home = Path.Combine(Path.GetTempPath(), "galnevan-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            try
            {
                Assert.Equal(0, Hp(home, "hpmount", "-r " + t.Path).Code);
                var (pwdCode, pwd) = Hp(home, "hppwd", "");
                Assert.True(pwdCode == 0, pwd);
                Assert.Equal("/" + label, pwd.Trim());
            }
            finally { Directory.Delete(home, true); }
        }

        [Fact]
        public void HfsPlusRefusesASizeTooSmallAndFsGlueAnIdItCannotMake()
        {
            Assert.Contains("too small", FsGlue.Check("HFS+", 16L << 20, 512, 0));
            using var t = new FileTarget(1L << 20);
            Assert.Throws<FsError>(() => FsGlue.Make("NTFS", t, "x", 0));
        }

        static (int Code, string Output) Hp(string home, string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            psi.Environment["HOME"] = home;
            var p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }
}
