/*
 * Runs the full and quick real-size checks on simulated sticks and compares the verdicts with
 * known answers. Each SimDisk is built with a claimed Size and, when it is fake, a Real size and a
 * way of failing past it. Full always calls FullCheck.Decide after FullCheck.Run, because the
 * tests only read Fake, Wraps and Real after that.
 */
using System;
using Xunit;

namespace Galnevan.Tests
{
    // The real-size checks as the program runs them, on a disk held in memory.
    public class CheckTests
    {
        const long MiB = 1048576;

        /// <summary>
        /// Checks the whole claimed size with 512-byte sectors, a progress callback that ignores
        /// its four arguments, and a stop callback that always answers false.
        /// </summary>
        static FullResult Full(SimDisk d)
        {
            var r = FullCheck.Run(d, d.Size, 512, 0x5EED, (int)MiB, (_, _, _, _) => { }, () => false, retryDelayMs: 0);
            FullCheck.Decide(r, 512);
            return r;
        }

        [Theory]
        [InlineData(0L, false, false, 32 * MiB)]        // genuine
        [InlineData(8 * MiB, false, true, 8 * MiB)]     // wraps around past 8 MiB
        [InlineData(8 * MiB, true, false, 8 * MiB)]     // drops what is written past 8 MiB
        [InlineData(8 * MiB, false, true, 8 * MiB, 24 * MiB)]   // wraps, and locks itself where writes fail
        public void FullCheckFindsTheRealSize(long real, bool drops, bool wraps, long found, long failWritesFrom = -1)
        {
            // LockOnWriteFail is set only when a failing start is given, so in the fourth case
            // writes fail from 24 MiB on. That stick is still expected to be found wrapping at 8
            // MiB.
            var r = Full(new SimDisk { Size = 32 * MiB, Real = real, Drops = drops, FailWritesFrom = failWritesFrom, LockOnWriteFail = failWritesFrom >= 0 });
            // A zero Real marks a genuine stick, so only the first case is expected to be
            // fake-free.
            Assert.Equal(real != 0, r.Fake);
            Assert.Equal(wraps, r.Wraps);
            Assert.Equal(found, r.Real);
        }

        [Fact]
        public void FullCheckStopsWithStickGoneWhenThePulledStickFails()
        {
            // FailAfter = 10 makes the stick vanish partway through the check, and Full must end
            // with StickGoneError rather than return a verdict.
            var d = new SimDisk { Size = 32 * MiB, FailAfter = 10 };
            var e = Assert.Throws<StickGoneError>(() => Full(d));
            Assert.Contains("the device is gone", e.Message);
        }

        [Theory]
        [InlineData(0L, false)]
        [InlineData(16 * MiB, true)]
        public void QuickProbeTellsAGenuineDiskFromAWrappingOne(long real, bool fake)
        {
            var d = new SimDisk { Size = 128 * MiB, Real = real };
            var r = QuickProbe.Run(d, d.Size, 512, 0x5EED, (_, _, _, _) => { }, () => false);
            Assert.Equal(fake, r.Fake);
            Assert.Equal(fake, r.Wraps);
            // A genuine stick reports its full claimed size of 128 MiB. A fake one reports the 16
            // MiB it really holds.
            Assert.Equal(fake ? real : d.Size, r.Real);
        }
    }
}
