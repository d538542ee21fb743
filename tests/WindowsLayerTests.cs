/*
 * Tests for timed calls, keyed workers and the stretch sniffer. The Timed tests hold a call on a
 * gate that is always set in a finally block, so no worker stays blocked, and Timed.Watch is
 * static, so it is reset there too. The Sniff tests build a 256 KiB head and a 1 MiB tail for a 64
 * MiB stretch with Stretch, then check the name Identify gives it and how Middle judges the part
 * between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Galnevan;
using Xunit;

namespace Galnevan.Tests
{
    public class WindowsLayerTests
    {
        /// <summary>
        /// Reports every run as abandoned and ignores Waiting, so Timed.Run ends with
        /// AbandonedError.
        /// </summary>
        private sealed class Gave : IWatch
        {
            public void Waiting(string what) { }
            public bool Abandoned { get { return true; } }
        }

        // A hung call gives NoAnswerError in about its time, an abandoned run AbandonedError, and the call's own
        // exception comes out with its type.
        [Theory]
        [InlineData("hangs", typeof(NoAnswerError))]
        [InlineData("throws", typeof(GuardError))]
        [InlineData("abandoned", typeof(AbandonedError))]
        public void TimedRunEndsAsTheCallDid(string how, Type expected)
        {
            // Holds the "hangs" and "abandoned" calls for up to 10 s, well past the 300 ms limit.
            var gate = new ManualResetEventSlim();
            Func<int> f = () =>
            {
                if (how == "throws") throw new GuardError("not the same stick");
                gate.Wait(10000);
                return 1;
            };
            // Set only for the abandoned case and reset to null in finally, because later runs
            // read the same static watch.
            if (how == "abandoned") Timed.Watch = new Gave();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var e = Record.Exception(() => Timed.Run(f, 300, "a test call"));
                Assert.NotNull(e);
                Assert.Equal(expected, e.GetType());
                // The 3000 ms bound shows the run ended near its 300 ms limit rather than after
                // the call's 10 s wait.
                Assert.True(clock.ElapsedMilliseconds < 3000);
            }
            finally { Timed.Watch = null; gate.Set(); }
            // After the failures, a plain call still returns its own value.
            Assert.Equal(7, Timed.Run(() => 7, 1000, "a quick call"));
        }

        // A worker still running under a key keeps the next Start from starting another.
        [Fact]
        public void TimedStartSkipsWhileTheKeyStillRuns()
        {
            var gate = new ManualResetEventSlim();
            // First blocks on the gate, so it is still running under the key when second starts.
            var first = Timed.Start("test:hung", () => { gate.Wait(10000); return true; });
            var second = Timed.Start("test:hung", () => true);
            bool r;
            Assert.True(second.Skipped);
            // A skipped start gives no result, even with a zero wait.
            Assert.False(second.Wait(0, out r));
            // First is still blocked, so a 50 ms wait fails.
            Assert.False(first.Wait(50, out r));
            gate.Set();
            Assert.True(first.Wait(5000, out r) && r && first.Finished);
            // Once first has finished, the key is free and a new start runs.
            Assert.False(Timed.Start("test:hung", () => true).Skipped);
        }

        /// <summary>
        /// With 512-byte sectors, the 64 MiB stretch ends at LBA 131071.
        /// </summary>
        private const int Sec = 512;
        private const long Len = 64L << 20;

        private static void Put(byte[] b, int at, string s) { Encoding.ASCII.GetBytes(s).CopyTo(b, at); }
        /// <summary>
        /// BitConverter uses the host's byte order, so on a little-endian host this writes the low
        /// size bytes of v.
        /// </summary>
        private static void Put(byte[] b, int at, long v, int size) { BitConverter.GetBytes(v).Take(size).ToArray().CopyTo(b, at); }

        /// <summary>
        /// Writes the signature, header size 92, the header's own LBA, the LBA of its entries, and
        /// 128 entries of 128 bytes each.
        /// </summary>
        private static void GptHeader(byte[] b, int at, long my, long entries)
        {
            Put(b, at, "EFI PART");
            Put(b, at + 12, 92, 4);
            Put(b, at + 24, my, 8);
            Put(b, at + 72, entries, 8);
            Put(b, at + 80, 128, 4);
            Put(b, at + 84, 128, 4);
        }

        private static (byte[], byte[]) Stretch(string what)
        {
            // Head is the first 256 KiB of the stretch and tail is its last 1 MiB.
            byte[] head = new byte[256 << 10], tail = new byte[1 << 20];
            switch (what)
            {
                case "data at the start": new Random(1).NextBytes(head); break;
                case "data at the end": new Random(2).NextBytes(tail); break;
                // A null tail is how an unreadable end reaches Identify.
                case "end not read": tail = null; break;
                case "erased": head = head.Select(_ => (byte)0xFF).ToArray(); tail = tail.Select(_ => (byte)0xFF).ToArray(); break;
                case "empty MBR":
                    Put(head, 440, 0x1234ABCD, 4);
                    head[510] = 0x55; head[511] = 0xAA;
                    break;
                case "empty GPT":
                    // A protective MBR, the header at LBA 1 with one entry at LBA 2, and the backup at the end.
                    head[446 + 4] = 0xEE; Put(head, 446 + 8, 1, 4); Put(head, 446 + 12, 0xFFFFFFFF, 4);
                    head[510] = 0x55; head[511] = 0xAA;
                    GptHeader(head, Sec, 1, 2);
                    // The entry and both headers hold nonzero bytes, yet the expected name is
                    // still "zeros", so an empty table does not count as data.
                    new Random(3).NextBytes(new Span<byte>(head, 2 * Sec, 128));
                    // last is 131071, so the backup header goes in the tail's final sector and its
                    // entries at LBA 131039, 33 sectors from the end.
                    long last = Len / Sec - 1;
                    GptHeader(tail, tail.Length - Sec, last, last - 32);
                    new Random(4).NextBytes(new Span<byte>(tail, tail.Length - 33 * Sec, 128));
                    break;
                // The FAT32 label sits at offset 82 and the FAT16 label at 54; FAT16 is expected
                // to be named just "FAT".
                case "FAT32": head[510] = 0x55; head[511] = 0xAA; Put(head, 3, "MSDOS5.0"); Put(head, 82, "FAT32   "); break;
                case "FAT16": head[510] = 0x55; head[511] = 0xAA; Put(head, 3, "MSDOS5.0"); Put(head, 54, "FAT16   "); break;
                case "NTFS": head[510] = 0x55; head[511] = 0xAA; Put(head, 3, "NTFS    "); break;
                case "exFAT": head[510] = 0x55; head[511] = 0xAA; Put(head, 3, "EXFAT   "); break;
            }
            return (head, tail);
        }

        // What Disks.RawFacts is told about a stretch: the strings Part.Kind, LooksBlank and the window compare.
        [Theory]
        [InlineData("zeros", "zeros")]
        [InlineData("empty MBR", "zeros")]
        [InlineData("empty GPT", "zeros")]
        [InlineData("data at the start", "unknown data")]
        [InlineData("data at the end", "data without a file system")]
        [InlineData("end not read", "zeros at the start (end not readable)")]
        [InlineData("erased", "0xFF (erased flash)")]
        [InlineData("FAT32", "FAT32")]
        [InlineData("FAT16", "FAT")]
        [InlineData("NTFS", "NTFS")]
        [InlineData("exFAT", "exFAT")]
        public void SniffNamesTheStretch(string what, string expected)
        {
            var (head, tail) = Stretch(what);
            Assert.Equal(expected, Sniff.Identify(head, tail, Len));
            // NotBlank is false only for the two results that begin with "zeros".
            Assert.Equal(expected != "zeros" && expected != "zeros at the start (end not readable)", Sniff.NotBlank(Sniff.Identify(head, tail, Len)));
        }

        // The middle of a blank-looking stretch: data anywhere makes it data, a failed read leaves it unknown.
        [Theory]
        [InlineData("zeros", "zeros")]
        [InlineData("data", "data without a file system")]
        [InlineData("unread", "no partition table or file system found")]
        public void SniffJudgesTheMiddle(string spot, string expected)
        {
            var spots = Sniff.MiddleSpotsOf(1 << 20, Len, Sec);
            Assert.InRange(spots.Count, 2, 8);
            // Each spot is sector-aligned, lies past the head (1.25 MiB), and its 64 KiB read ends
            // by 64 MiB, where the tail begins.
            Assert.All(spots, p => Assert.True(p % Sec == 0 && p >= (1 << 20) + (256 << 10) && p + 65536 <= (1 << 20) + Len - (1 << 20)));
            var reads = spots.Select(_ => new byte[65536]).ToList();
            // One nonzero byte in the fourth read is enough to make the stretch data.
            if (spot == "data") reads[3][100] = 7;
            if (spot == "unread") reads[3] = null;
            Assert.Equal(expected, Sniff.Middle("zeros", reads, spots.Count));
            // A 1 MiB stretch starting at 0 is covered by the head and tail, so it has no middle
            // spots.
            Assert.Empty(Sniff.MiddleSpotsOf(0, 1 << 20, Sec));
        }
    }
}
