/*
 * Tests how a profile becomes a plan of steps: Windows cmdlets around the program's own steps,
 * problems named per partition, and layouts fitted to another stick size. Also tests saving,
 * listing and deleting custom profiles. Profiles are saved in the folder History uses, so the
 * class shares the "History folder" collection.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Galnevan.Tests
{
    // What a profile becomes on a stick: the plan of steps, its problems, and the layout fitted to another size.
    [Collection("History folder")]
    public class PlanTests
    {
        const long MiB = 1048576;

        /// <summary>
        /// Builds a profile with a single partition. NextId++ gives the first partition the
        /// profile's starting id and advances the counter for any later parts.
        /// </summary>
        static Profile One(string scheme, string fs, long size, string name = "STICK")
        {
            var p = new Profile { Name = "Test", Scheme = scheme };
            p.Parts.Add(new PartSpec { Id = p.NextId++, Name = name, Fs = fs, Size = size });
            return p;
        }

        [Fact]
        public void BuiltInProfileGivesWindowsStepsAroundTheOwnWipeAndCheck()
        {
            // Clone leaves the built-in profile unchanged when Erase and Verify are set.
            var p = Profile.BuiltIns().Single(x => x.Name == "exFAT").Clone();
            p.Erase = "Secure"; p.Verify = Profile.RealSize;
            var plan = Plan.Build(p, 3, 64_000_000_000, new Speeds());
            Assert.Equal(new[] { StepKind.Clear, StepKind.SecureWipe, StepKind.CapacityTest, StepKind.Initialize,
                StepKind.CreatePartition, StepKind.Format, StepKind.Assign }, plan.Steps.Select(s => s.Kind));
            Assert.Equal(new[] {
                "Clear-Disk -Number 3 -RemoveData -RemoveOEM",
                "wipe --random --then-zero",
                "verify --real-size-check",
                "Initialize-Disk -Number 3 -PartitionStyle MBR",
                "New-Partition -DiskNumber 3 -UseMaximumSize -MbrType 0x07",
                "Format-Volume -FileSystem exFAT -NewFileSystemLabel \"EXFAT\"",
                "Add-PartitionAccessPath -AssignDriveLetter" }, plan.Steps.Select(s => s.Command));
            // The expected 2 matches the two commands here that are not PowerShell cmdlets: the
            // wipe and the real-size check.
            Assert.Equal(2, plan.Internal);
        }

        /// <summary>
        /// FAT32 at 40 GiB is given to the program's large-FAT32 step, ext4 to its own formatter,
        /// and a superfloppy to its own writer.
        /// </summary>
        [Theory]
        [InlineData("MBR", "FAT32", 40L << 30, StepKind.FormatLargeFat32, "fat32 --large -L STICK")]
        [InlineData("GPT", "ext4", 1L << 30, StepKind.FormatOwn, "mkfs.ext4 -L \"STICK\"")]
        [InlineData("Superfloppy", "FAT32", 8L << 30, StepKind.Superfloppy, "write-superfloppy --fat32 -L STICK")]
        public void WhatWindowsCannotMakeIsAnOwnStep(string scheme, string fs, long size, StepKind kind, string command)
        {
            var plan = Plan.Build(One(scheme, fs, size), 1, 64_000_000_000, new Speeds());
            // Steps whose Tool is Plan.Brand are the program's own, and exactly one is expected
            // per case.
            var own = plan.Steps.Where(s => s.Tool == Plan.Brand).ToList();
            Assert.Equal(kind, Assert.Single(own).Kind);
            Assert.Equal(command, own[0].Command);
            Assert.DoesNotContain(plan.Steps, s => s.Kind == StepKind.Format);
            // Only the superfloppy case has no Initialize step, since it is written with no
            // partition table.
            Assert.Equal(scheme == "Superfloppy", !plan.Steps.Any(s => s.Kind == StepKind.Initialize));
        }

        [Fact]
        public void ProblemsNameThePartitionThatCannotHoldItsFileSystem()
        {
            // Partition 1 puts FAT32 at 3 TiB and partition 3 puts FAT12 at 1 GiB, each beyond
            // what that file system holds. Partition 2 uses exFAT at 1 GiB, which fits.
            var p = One("GPT", "FAT32", 3L << 40, "BIG");
            p.Parts.Add(new PartSpec { Id = p.NextId++, Name = "OK", Fs = "exFAT", Size = 1L << 30 });
            p.Parts.Add(new PartSpec { Id = p.NextId++, Name = "TINY", Fs = "FAT12", Size = 1L << 30 });
            var problems = Plan.Build(p, 1, 4UL << 40, new Speeds()).Problems(512);
            Assert.Equal(2, problems.Count);
            Assert.StartsWith("partition 1 (BIG): FAT32 can be ", problems[0]);
            // Problems are numbered by position, so the fitting exFAT partition leaves a gap
            // between 1 and 3.
            Assert.StartsWith("partition 3 (TINY): ", problems[1]);
            // A check-only plan has no partitions, so it reports no problems even on a 4 TiB
            // stick.
            Assert.Empty(Plan.Check(StepKind.QuickProbe, 1, 4UL << 40, new Speeds()).Problems(512));
        }

        [Fact]
        public void AdaptFitsAProfileToASmallerAndALargerStick()
        {
            var p = One("GPT", "FAT32", 1_000_000_000, "BOOT");
            p.Parts.Add(new PartSpec { Id = p.NextId++, Name = "DATA", Fs = "exFAT", Size = 7_000_000_000, Fill = true });

            // On 4 GB the fixed 1 GB BOOT stays, and DATA fills the remaining 3 GB.
            var smaller = Layout.Adapt(p, 4_000_000_000, "this stick");
            Assert.Equal(Layout.AdaptKind.Fits, smaller.Kind);
            Assert.Equal(new[] { 1_000_000_000L, 3_000_000_000L }, smaller.Result.Parts.Select(x => x.Size));

            var larger = Layout.Adapt(p, 16_000_000_000, "this stick");
            // On 16 GB, DATA grows to 16 − 1 = 15 GB.
            Assert.Equal(new[] { 1_000_000_000L, 15_000_000_000L }, larger.Result.Parts.Select(x => x.Size));

            p.Parts[1].Fill = false;
            var grown = Layout.Adapt(p, 16_000_000_000, "this stick");
            Assert.Equal(Layout.AdaptKind.Larger, grown.Kind);
            // Once DATA is fixed, 16 GB leaves 16 − 1 − 7 = 8 GB unused as the tail.
            Assert.Equal(8_000_000_000, grown.Result.Tail);

            var tooSmall = Layout.Adapt(p, 4_000_000_000, "this stick");
            Assert.Equal(Layout.AdaptKind.DoesNotFit, tooSmall.Kind);
            Assert.StartsWith("DATA is fixed at", tooSmall.Cause);
            // The fixed 1 + 7 = 8 GB does not fit in 4 GB. The cause names DATA, and Total stays
            // at the stick's 4 GB.
            Assert.Equal(4_000_000_000, tooSmall.Result.Total);
        }

        [Fact]
        public void ACustomProfileIsSavedListedAndDeleted()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ds-profiles-" + Guid.NewGuid().ToString("N"));
            // Profiles are saved under the folder History is given, so this keeps the test's files
            // out of the real settings folder.
            History.UseFolder(dir);
            try
            {
                var p = One("GPT", "ext4", 2L << 30, "linux");
                p.Name = "Lab stick";
                p.Save();
                var saved = Profile.All().Single(x => x.Name == "Lab stick");
                Assert.False(saved.BuiltIn);
                Assert.Equal("ext4", saved.Parts.Single().Fs);
                Assert.Equal(2L << 30, saved.Parts[0].Size);

                // A file that is not valid JSON is placed among the saved profiles.
                File.WriteAllText(Path.Combine(Profile.Folder, "broken.json"), "{ not json");
                Assert.Equal(new[] { "Lab stick" }, Profile.LoadSaved().Select(x => x.Name));
                // The broken file is skipped, moved aside under a new name, and reported once in
                // Skipped.
                Assert.StartsWith("broken.json: damaged, moved to broken.json.", Assert.Single(Profile.Skipped));

                Profile.Delete("Lab stick");
                Assert.DoesNotContain(Profile.All(), x => x.Name == "Lab stick");
                // After the delete, only the built-in profiles are left.
                Assert.Equal(Profile.BuiltIns().Count, Profile.All().Count);
            }
            finally { History.UseFolder(null); try { Directory.Delete(dir, true); } catch (IOException) { } }
        }
    }
}
