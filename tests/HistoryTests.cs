/*
 * Tests History, the per-stick store kept in a folder: verdicts, speeds and jobs are flushed, then
 * read back by pointing History at the folder again. A damaged main file is renamed aside and the
 * backup read instead. Older settings folders are copied to the current one. Store.Lock times out
 * instead of throwing. The tests switch History's shared folder, so the "History folder"
 * collection runs them one at a time with the other classes that do the same.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Galnevan.Tests
{
    // What is remembered about a stick survives a restart, in any time zone, and a damaged file is kept, not lost.
    [CollectionDefinition("History folder", DisableParallelization = true)]
    public class HistoryFolder { }

    [Collection("History folder")]
    public class HistoryTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, so no earlier run's files are read back.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ds-history-" + Guid.NewGuid().ToString("N"));
        readonly Disk disk = new Disk { Number = 2, Name = "Test stick", Serial = "AA0011", Size = 8_000_000_000 };

        /// <summary>
        /// Every test starts with History pointed at its own empty folder.
        /// </summary>
        public HistoryTests() { History.UseFolder(dir); }
        /// <summary>
        /// Handing History null before deleting the folder stops it from using the folder being
        /// removed. An IOException from the delete is ignored.
        /// </summary>
        public void Dispose() { History.UseFolder(null); try { Directory.Delete(dir, true); } catch (IOException) { } }

        static void EastOfUtc(Action a)
        {
            // The serializer refuses an unset date east of UTC; Stockholm is one hour east in December.
            var tz = Environment.GetEnvironmentVariable("TZ");
            // ClearCachedData is called after each TZ change, because otherwise TimeZoneInfo.Local
            // can keep the zone it first read.
            Environment.SetEnvironmentVariable("TZ", "Europe/Stockholm"); TimeZoneInfo.ClearCachedData();
            // The finally block restores the previous TZ even when an assertion inside fails.
            try { a(); } finally { Environment.SetEnvironmentVariable("TZ", tz); TimeZoneInfo.ClearCachedData(); }
        }

        [Fact]
        public void AVerdictAndSpeedsWrittenAfterAJobAreReadBackInANewLoad()
        {
            var started = new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Local);
            EastOfUtc(() =>
            {
                // Only the capacity verdict and speeds are set. LastActionAt is left unset, which
                // is the case the time-zone note is about.
                History.Update(disk, r => { r.Capacity = "verified"; r.RealCapacity = 8_000_000_000; r.WriteBps = 25e6; r.ReadBps = 80e6; });
                History.AddJob(new JobRecord { When = started, Key = disk.Key, Name = disk.Name, Size = disk.Size, Result = "No problems", Ok = true });
                // Flush takes a timeout in milliseconds and returns false on failure. LastProblem
                // is then shown as the assertion message.
                Assert.True(History.Flush(5000), History.LastProblem);
                // Pointing History at the same folder again drops what is in memory, so everything
                // below is read from disk.
                History.UseFolder(dir);

                var v = History.VerdictFor(disk);
                Assert.Equal("verified", v.Capacity);
                // The unset LastActionAt must come back as DateTime.MinValue, not shifted by the
                // hour east of UTC.
                Assert.Equal(DateTime.MinValue, v.LastActionAt);
                var sp = History.SpeedsFor(disk);
                Assert.True(sp.Measured);
                Assert.Equal((25e6, 80e6), (sp.Write, sp.Read));
                // The local start time must round-trip exactly, kind included.
                Assert.Equal(started, History.Jobs().Single().When);
            });
            Assert.Null(History.LastProblem);
        }

        [Fact]
        public void ADamagedHistoryFileIsSetAsideAndTheBackupRead()
        {
            // Two flushes of different states give History a backup to fall back on when the main
            // file is cut short.
            History.Update(disk, r => r.Capacity = "fake");
            Assert.True(History.Flush(5000));
            History.Update(disk, r => r.LastAction = "Formatted");
            Assert.True(History.Flush(5000));
            string file = Path.Combine(dir, "history.json");
            // The JSON is cut off partway through the first stick, so it cannot be parsed.
            File.WriteAllText(file, "{\"Sticks\":[{\"Key\":");

            History.UseFolder(dir);
            // Capacity "fake" was set before both flushes, so it holds whichever copy is read.
            Assert.Equal("fake", History.Get(disk.Key).Capacity);
            // The damaged file is kept with a "damaged-" suffix, and exactly one such file is
            // expected.
            var dead = Directory.GetFiles(dir, "history.json.damaged-*").Single();
            // The damaged file keeps its contents unchanged rather than being rewritten.
            Assert.Equal("{\"Sticks\":[{\"Key\":", File.ReadAllText(dead));
            Assert.Contains(Path.GetFileName(dead), History.LastProblem);
        }

        [Fact]
        public void TheMostRecentEarlierFolderIsCopiedToTheNewName()
        {
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Moves the default config location into the test folder, so History.UseFolder(null)
            // looks for the earlier folders there.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            try
            {
                // Both earlier folders are made. The "Galnevan" one is written second and is the
                // one expected to be copied.
                foreach (var (old, text) in new[] { ("MemSweep", "first"), ("Galnevan", "recent") })
                {
                    Directory.CreateDirectory(Path.Combine(dir, old));
                    File.WriteAllText(Path.Combine(dir, old, "history.json"), text);
                }
                // Null selects the default folder, and the copy from the earlier folder happens
                // here.
                History.UseFolder(null);
                Assert.Equal("recent", File.ReadAllText(Path.Combine(History.Folder, "history.json")));
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }
        }

        [Fact]
        public void AHeldLockMakesTheNextWaitAndGiveUpWithoutThrowing()
        {
            // The lock is taken in a subfolder the test never creates.
            string file = Path.Combine(dir, "x", "marker.txt");
            using (var first = Store.Lock(file, 1000))
            {
                Assert.True(first.Held);
                // While the first lock is held, the second waits 100 ms. It then reports Held
                // false with a Problem instead of throwing.
                using (var second = Store.Lock(file, 100)) { Assert.False(second.Held); Assert.NotNull(second.Problem); }
            }
            // Once the first lock is disposed, the same path can be locked again.
            using (var again = Store.Lock(file, 100)) Assert.True(again.Held);
        }

        /// <summary>
        /// The three strings differ only where it matters: Known and Other match except for their
        /// last field, while Plain has style 0, an empty id and a "?" last field.
        /// </summary>
        const string Known = "v1|size=100|style=2|id=0f00ba11|p=1048576:98:ebd0a0a2:FAT32:1234ABCD";
        const string Other = "v1|size=100|style=2|id=0f00ba11|p=1048576:98:ebd0a0a2:FAT32:5678ABCD";
        const string Plain = "v1|size=100|style=0|id=|p=1048576:98:0C:FAT32:?";

        [Theory]
        [InlineData(true, Known, Known, null)]
        [InlineData(true, Known, Other, "no longer looks like")]
        [InlineData(true, Known, null, "no longer looks like")]
        [InlineData(true, Plain, Plain, "can't tell cards apart")]
        [InlineData(false, Known, Other, "no longer looks like")]
        [InlineData(false, Known, null, null)]
        [InlineData(false, Plain, Other, null)]
        public void AfterAResetOnlyTheSameCardGoesOn(bool ambiguous, string known, string now, string stop)
        {
            // With an ambiguous reset, a card must match exactly, and a missing or Plain
            // description stops the job. Without one, only a changed description stops it, so a
            // null now, or a Plain card, goes on.
            var why = Tracked.SameCardAfterReset(ambiguous, known, now);
            if (stop == null) Assert.Null(why); else Assert.Contains(stop, why);
        }
    }
}
