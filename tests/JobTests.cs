/*
 * Runs whole jobs built from a one-partition profile against a simulated disk. PowerShell lines
 * are collected, not run, and each test then inspects step states, notes and the lines sent.
 * StopAfter raises a cancel partway through a step, as the window would. Some tests also write to
 * History, so the class shares the "History folder" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Galnevan.Tests
{
    [Collection("History folder")]
    public class JobTests
    {
        const long MiB = 1048576;

        // A job on disk 3 for a one-partition profile (NTFS on GPT unless told), whose raw steps run on disk and whose
        // PowerShell lines are collected; New-Partition answers with partition 2.
        static Job On(IRawDisk disk, long size, string erase, string verify, List<string> lines, string fs = "NTFS", string scheme = "GPT")
        {
            // The partition is 2 MiB smaller than the disk. Its name holds an apostrophe and a
            // "$", to test how the label is quoted.
            var prof = new Profile { Scheme = scheme, Erase = erase, Verify = verify, Parts = { new PartSpec { Fs = fs, Name = "Bob's $HOME", Size = size - 2 * MiB } } };
            var plan = Plan.Build(prof, 3, (ulong)size, new Speeds());
            // The Disk size matches the plan's size. Tests that wrap the SimDisk pass the disk's
            // size in separately.
            return new Job(plan, new Disk { Number = 3, Size = (ulong)size }, "test")
            {
                // Only the line that begins "$p = New-Partition" gets an answer: partition 2, then
                // 1048576 and the partition size, separated by bars. Every other line gets an
                // empty string.
                ContinueOnBattery = true, OpenDisk = () => disk,
                PowerShell = line => { lines.Add(line); return line.StartsWith("$p = New-Partition") ? "2|1048576|" + (size - 2 * MiB) : ""; }
            };
        }

        /// <summary>
        /// Reads the state of the first step of a kind. First throws if the plan has no such step.
        /// </summary>
        static string State(Job j, StepKind k) => j.Plan.Steps.First(s => s.Kind == k).State;

        [Fact]
        public void ZeroFillOverwritesOldDataAndMeasuresTheWriteSpeed()
        {
            var sim = new SimDisk { Size = 32 * MiB };
            var old = Enumerable.Repeat((byte)0xAB, 4 * (int)MiB).ToArray();
            // Fills all 32 MiB with 0xAB in 4 MiB writes, so any byte the erase misses stays
            // nonzero.
            for (long at = 0; at < sim.Size; at += old.Length) sim.Write(at, old, old.Length);
            var j = On(sim, sim.Size, "Full", "None", new List<string>());

            j.Steps();

            Assert.Equal("done", State(j, StepKind.ZeroFill));
            var back = new byte[old.Length];
            for (long at = 0; at < sim.Size; at += old.Length)
            {
                Assert.True(sim.Read(at, back, back.Length));
                // IndexOfAnyExcept returns -1 when every byte in the chunk is zero.
                Assert.True(back.AsSpan().IndexOfAnyExcept((byte)0) < 0);
            }
            Assert.True(j.MeasuredWrite > 0);
        }

        [Fact]
        public void CapacityTestOnAWrappingStickFindsTheFakeAndSkipsTheLayout()
        {
            // The stick claims 64 MiB but really holds only the first 16 MiB.
            var sim = new SimDisk { Size = 64 * MiB, Real = 16 * MiB };
            var lines = new List<string>();
            var j = On(sim, sim.Size, "Quick", Profile.RealSize, lines);

            j.Steps();

            Assert.True(j.FakeDetected);
            Assert.Equal(16 * MiB, j.RealCapacity);
            Assert.Equal("done", State(j, StepKind.CapacityTest));
            // Every step after the capacity test must be skipped, so nothing is laid out on a fake
            // stick.
            Assert.All(j.Plan.Steps.SkipWhile(s => s.Kind != StepKind.CapacityTest).Skip(1), s => Assert.Equal("skipped", s.State));
            Assert.Single(lines);   // only Clear-Disk ran
            Assert.Null(j.Error);
            Assert.Null(j.StoppedText);
            // Current ends on the last step index even though the later steps were skipped.
            Assert.Equal(j.Plan.Steps.Count - 1, j.Current);
        }

        // Asks for a stop after a few writes (or reads), as the window does while a long step runs.
        sealed class StopAfter : IRawDisk
        {
            /// <summary>
            /// Left counts down on each write, or on each read when Reads is set.
            /// </summary>
            public SimDisk D; public Job J; public CancelMode Mode; public int Left = 3; public bool Reads;
            /// <summary>
            /// Mode is set before CancelRequested, so the job sees the mode once it sees the
            /// request. Left keeps falling below zero afterward, so the request is raised only
            /// once.
            /// </summary>
            void Count() { if (--Left == 0) { J.Mode = Mode; J.CancelRequested = true; } }
            /// <summary>
            /// The third call still goes through after raising the request.
            /// </summary>
            public bool Write(long offset, byte[] buf, int n) { if (!Reads) Count(); return D.Write(offset, buf, n); }
            public bool Read(long offset, byte[] buf, int n) { if (Reads) Count(); return D.Read(offset, buf, n); }
            public void Flush() { }
            public int LastError { get { return D.LastError; } }
            public string Gone() { return D.Gone(); }
        }

        [Theory]
        [InlineData(CancelMode.LeaveBlank)]
        [InlineData(CancelMode.QuickFormat)]
        public void StopInTheEraseEndsItStoppedAndTheModeDecidesTheRest(CancelMode mode)
        {
            var disk = new StopAfter { D = new SimDisk { Size = 64 * MiB }, Mode = mode };
            var lines = new List<string>();
            var j = On(disk, 64 * MiB, "Full", "Read-back", lines);
            disk.J = j;

            j.Steps();

            Assert.Equal("stopped", State(j, StepKind.ZeroFill));
            // The note is expected to report 12 MiB of 64 MiB. That is three writes of 4 MiB,
            // since the third write completes after raising the request.
            Assert.Equal("after " + Sizes.Short(12 * MiB) + " of " + Sizes.Short(64 * MiB), j.Plan.Steps.First(s => s.Kind == StepKind.ZeroFill).Note);
            Assert.NotNull(j.StoppedText);
            // A stopped erase skips the read-back in both modes.
            Assert.Equal("skipped", State(j, StepKind.VerifyReadBack));
            var layout = new[] { StepKind.Initialize, StepKind.CreatePartition, StepKind.Format, StepKind.Assign };
            if (mode == CancelMode.LeaveBlank)
            {
                Assert.All(layout, k => Assert.Equal("skipped", State(j, k)));
                // In LeaveBlank, Clear-Disk is the only PowerShell line sent.
                Assert.Single(lines);
            }
            else
            {
                Assert.All(layout, k => Assert.Equal("done", State(j, k)));
                // QuickFormat still lays the stick out, and its stop text warns that old data is
                // left in the unerased part.
                Assert.Contains("still holds old data", j.StoppedText);
            }
        }

        [Fact]
        public void PartitionStepAimsAtTheNewPartitionAndPassesTheLabelAsText()
        {
            var lines = new List<string>();
            var j = On(new SimDisk { Size = 64 * MiB }, 64 * MiB, "Quick", "None", lines);

            j.Steps();

            string format = lines.Single(l => l.Contains("Format-Volume"));
            // Partition 2 comes from the simulated New-Partition reply, not from a guess.
            Assert.StartsWith("Get-Partition -DiskNumber 3 -PartitionNumber 2 | Format-Volume", format);
            // In single quotes PowerShell expands nothing; a quote inside is written twice.
            var label = Regex.Match(format, "-NewFileSystemLabel '((?:[^']|'')*)'");
            // The pattern accepts any run of non-quote characters or doubled quotes between the
            // single quotes.
            Assert.True(label.Success);
            Assert.Equal("Bob's $HOME", label.Groups[1].Value.Replace("''", "'"));
            // No double quotes are allowed anywhere, since inside them PowerShell would expand
            // $HOME.
            Assert.DoesNotContain("\"", format);
        }

        [Fact]
        public void AFullCheckStoppedInItsReadBackRecordsThePartItReachedAsPartial()
        {
            // History is pointed at a temporary folder, because Record writes the verdict there.
            string dir = Path.Combine(Path.GetTempPath(), "ds-history-" + Guid.NewGuid().ToString("N"));
            History.UseFolder(dir);
            try
            {
                // With Reads set, the stop comes on the third read. That read happens in the
                // capacity check, since no erase step runs in this test.
                var disk = new StopAfter { D = new SimDisk { Size = 64 * MiB }, Reads = true };
                var j = On(disk, 64 * MiB, "Quick", Profile.RealSize, new List<string>());
                disk.J = j;

                j.Steps();
                j.Record();

                Assert.Equal("stopped", State(j, StepKind.CapacityTest));
                Assert.True(History.Flush(5000), History.LastProblem);
                History.UseFolder(dir);
                var v = History.VerdictFor(j.Target);
                Assert.Equal("partial", v.Capacity);
                // The partial verdict keeps the 12 MiB the check reached before it stopped.
                Assert.Equal(12 * MiB, v.RealCapacity);
            }
            finally { History.UseFolder(null); try { Directory.Delete(dir, true); } catch (IOException) { } }
        }

        [Fact]
        public void AnExt4PartitionOnMbrIsMadeWithATypeNewPartitionTakesThenGivenItsOwn()
        {
            var lines = new List<string>();
            var j = On(new SimDisk { Size = 64 * MiB }, 64 * MiB, "Quick", "None", lines, "ext4", "MBR");
            // Ext4 is written by the program's own formatter. OpenPart hands it a temporary image
            // of the partition's length instead of the simulated disk.
            j.OpenPart = (offset, length) => new FileTarget(length);

            j.Steps();

            Assert.Null(j.Error);
            // The plan shows the final type 0x83 as a single New-Partition command.
            Assert.Equal("New-Partition -DiskNumber 3 -UseMaximumSize -MbrType 0x83", j.Plan.Steps.First(s => s.Kind == StepKind.CreatePartition).Command);
            string create = lines.Single(l => l.Contains("New-Partition"));
            // The command actually sent creates the partition with type 0x07, then uses
            // Set-Partition to change it to 0x83 in the same line.
            Assert.StartsWith("$p = New-Partition -DiskNumber 3 -UseMaximumSize -MbrType 0x07; Set-Partition -DiskNumber 3 -PartitionNumber $p.PartitionNumber -MbrType 0x83;", create);
            Assert.Equal("done", State(j, StepKind.FormatOwn));
        }
    }
}
