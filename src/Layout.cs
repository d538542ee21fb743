using System;
using System.Collections.Generic;
using System.Linq;

namespace Galnevan
{
    /// <summary>
    /// Pure layout math: the drag curve, magnetic snapping, snap-to-even-GB, fill-the-disk scaling and the
    /// editing operations (SetSize/SetTail/SetFill/SetTailFill/Move/Add/Remove/SetScheme), plus fitting a
    /// profile to a device of another size. No WPF or I/O.
    /// </summary>
    public static class Layout
    {
        // ---- limits ----

        /// <summary>Smallest partition (16 MB).</summary>
        public const long Min = 16000000L;

        public static int MaxParts(string scheme)
        {
            switch (scheme)
            {
                case "MBR": return 4;
                case "GPT": return 8;
                default: return 1;
            }
        }

        public static long Usable(ulong diskSize, string scheme, uint sector = 512)
        {
            if (scheme == "Superfloppy")
                return (long)diskSize / Sizes.MB * Sizes.MB;
            long u = (long)diskSize - 2097152L;
            if (scheme == "MBR")
                u = Math.Min(u, MbrMax(sector));
            return Math.Max(0, u / Sizes.MB * Sizes.MB);
        }

        public static long MbrMax(uint sector = 512) => 4294967296L * Math.Max(512u, sector) - 2097152L;
        public static long Fat32Max(uint sector = 512) => (long)uint.MaxValue * Math.Max(512u, sector);

        // ---- snapping ----

        /// <summary>Rounding step for a drag: 1 MB, 10 MB or 100 MB depending on the size.</summary>
        private static long FineStep(long v) => v >= 1000000000 ? (v >= 10000000000 ? 100000000 : 10000000) : 1000000;

        /// <summary>Rounding a drag/edit endpoint to that step.</summary>
        public static long Fine(long v)
        {
            long q = FineStep(v);
            return (long)Math.Round((double)v / q) * q;
        }

        /// <summary>The even-size grid a snapped drag can land on.</summary>
        private static long EvenStep(long v) => v >= 1000000000 ? (v >= 10000000000 ? (v >= 100000000000 ? 10000000000L : 5000000000L) : 1000000000L) : 100000000L;
        private static long Round(long v, long step) => (long)Math.Round((double)v / step) * step;

        public static long RoundMb(long v) => Math.Max(0L, (long)Math.Round(v / 1e6) * Sizes.MB);

        public static double Weight(long size) => Math.Sqrt(Math.Max(0L, size) / 1e6);

        private static readonly long[] Magnets =
        {
            1000000000L, 2000000000L, 4000000000L, 8000000000L, 16000000000L, 32000000000L,
            64000000000L, 128000000000L, 256000000000L, 512000000000L, 1000000000000L, 2000000000000L
        };

        // ---- drag curve ----

        /// <summary>
        /// Size of partition A when its divider sits at fraction frac of the pair's span: A and its successor
        /// share sum, and the divider position follows sqrt(A)/(sqrt(A)+sqrt(sum-A)). The size is found by
        /// bisection and rounded to the fine step. For the tail, a divider close to the end (or a size within
        /// one fine step of it) gives the whole span. When snapping, a magnet size within 18 px wins, else the
        /// nearer of the even-step sizes for A or its neighbour.
        /// </summary>
        public static long DragSplit(long sum, double frac, double variablePx, bool isTail, bool snap)
        {
            frac = Math.Max(0.0, Math.Min(1.0, frac));
            long lo = Min;
            // A non-tail pair must leave Min for the successor; the tail may shrink to zero, so A
            // can take the whole sum.
            long maxA = sum - (isTail ? 0 : Min);
            // When the pair has no room beyond the minimum, A stays at Min rather than bisecting
            // an empty range.
            if (maxA <= lo)
                return lo;
            // Divider position for size a: sqrt(a)/(sqrt(a)+sqrt(sum-a)). It rises monotonically
            // from 0 at a=0 to 1 at a=sum, which the bisection below relies on.
            Func<double, double> dividerAt = (a) => { double s = Math.Sqrt(a); return s / (s + Math.Sqrt(Math.Max(0, sum - a))); };
            double lo2 = lo, hi2 = maxA;
            // Fifty halvings shrink the interval by 2^50, far below one byte for any disk size, so
            // the result is exact before Fine rounds it.
            for (int i = 0; i < 50; i++)
            {
                double mid = (lo2 + hi2) / 2;
                if (dividerAt(mid) < frac) lo2 = mid; else hi2 = mid;
            }
            long sizeA = Fine((long)((lo2 + hi2) / 2));
            // For the tail, a divider less than 12 px from the end, or a size within one fine step
            // of the span, returns the whole span so the tail collapses to zero.
            if (isTail && ((1 - frac) * variablePx < 12 || maxA - sizeA >= 0 && maxA - sizeA < FineStep(sizeA)))
                return maxA;
            if (snap)
            {
                long snapA = Round(sizeA, EvenStep(sizeA));
                long sizeB = sum - sizeA;
                // snapB rounds the neighbour's size to its own even step, so the grid follows
                // whichever side is being read.
                long snapB = sum - Round(sizeB, EvenStep(sizeB));
                long magnet = -1;
                // Magnets only count within 18 px of the pointer; the nearest one wins.
                double magnetDist = 18;
                foreach (long m in Magnets)
                    foreach (long ca in isTail ? new[] { m } : new[] { m, sum - m })
                    {
                        if (ca < lo || ca > maxA) continue;
                        double d = Math.Abs(dividerAt(ca) - frac) * variablePx;
                        if (d < magnetDist) { magnetDist = d; magnet = ca; }
                    }
                // Without a magnet, the nearer of the even-step sizes for A and for its neighbour
                // is taken, with no distance limit.
                if (magnet < 0)
                {
                    magnetDist = double.MaxValue;
                    foreach (long ca in isTail ? new[] { snapA } : new[] { snapA, snapB })
                    {
                        if (ca < lo || ca > maxA) continue;
                        double d = Math.Abs(dividerAt(ca) - frac) * variablePx;
                        if (d < magnetDist) { magnetDist = d; magnet = ca; }
                    }
                }
                if (magnet >= 0)
                    sizeA = magnet;
            }
            // Snapped values may round past the bounds; this clamp keeps A within [Min, maxA].
            return Math.Max(lo, Math.Min(maxA, sizeA));
        }

        // ---- editing operations ----

        /// <summary>Move the divider after part k; its successor (or the tail) takes the rest of the pair.</summary>
        public static void ApplyDrag(Profile p, int k, long newA)
        {
            bool tailSucc = k == p.Parts.Count - 1;
            long pair = p.Parts[k].Size + (tailSucc ? p.Tail : p.Parts[k + 1].Size);
            p.Parts[k].Size = newA;
            if (tailSucc) p.Tail = pair - newA; else p.Parts[k + 1].Size = pair - newA;
        }

        /// <summary>Outside a drag the numbers stay exact (up to MB resolution).</summary>
        public static void SetSize(Profile p, int i, long size)
        {
            if (p.Superfloppy) return;
            size = Math.Max(Min, RoundMb(size));
            var ps = p.Parts;
            long delta = size - ps[i].Size;
            var succ = i + 1 < ps.Count ? ps[i + 1] : null;
            // Growth is capped by the tail plus what the successor can give above Min. Example:
            // tail 0, successor 100 MB, Min 16 MB gives at most 84 MB.
            delta = Math.Min(delta, p.Tail + (succ != null ? succ.Size - Min : 0));
            if (delta >= 0)
            {
                // Growth comes from the tail first and only then from the successor; shrinking
                // always returns the space to the tail.
                if (delta <= p.Tail) p.Tail -= delta;
                else { succ.Size -= delta - p.Tail; p.Tail = 0; }
            }
            else p.Tail -= delta;
            ps[i].Size += delta;
        }

        public static void SetTail(Profile p, long size)
        {
            if (p.Superfloppy) return;
            var last = p.Parts[p.Parts.Count - 1];
            // The tail can only grow by what the last partition has above Min, and never drops
            // below zero.
            size = Math.Max(0, Math.Min(RoundMb(size), p.Tail + last.Size - Min));
            last.Size -= size - p.Tail;
            p.Tail = size;
        }

        public static void SetFill(Profile p, int i, bool fill)
        {
            for (int j = 0; j < p.Parts.Count; j++)
                p.Parts[j].Fill = (j == i) ? fill : (!fill && p.Parts[j].Fill);
            // A filling partition and a filling tail exclude each other.
            if (fill) p.TailFill = false;
        }

        public static void SetTailFill(Profile p, bool fill)
        {
            if (p.Superfloppy) return;
            p.TailFill = fill;
            if (fill) foreach (var x in p.Parts) x.Fill = false;
        }

        /// <summary>
        /// Make the profile add up to total: a filling tail or the first fill partition takes the difference,
        /// else the tail; what is still missing comes off the partitions from the end.
        /// </summary>
        public static void Fit(Profile p, long total)
        {
            long delta = total - p.Total;
            if (delta == 0) return;
            var fill = p.Parts.FirstOrDefault(x => x.Fill);
            // A superfloppy is one partition covering the whole total with no tail.
            if (p.Superfloppy) { p.Parts[0].Size = total; p.Tail = 0; return; }
            if (p.TailFill && p.Tail + delta >= 0) { p.Tail += delta; return; }
            // The fill partition only absorbs the change while it stays at least Min; otherwise
            // the tail tries next.
            if (fill != null && fill.Size + delta >= Min) { fill.Size += delta; return; }
            if (p.Tail + delta >= 0) { p.Tail += delta; return; }
            // Shrinking beyond the tail takes space from the last partition backwards, each kept
            // at Min; if every partition is at Min, need stays positive and the total is not
            // reached.
            long need = -delta - p.Tail; p.Tail = 0;
            for (int i = p.Parts.Count - 1; i >= 0 && need > 0; i--)
            {
                long take = Math.Min(need, p.Parts[i].Size - Min);
                p.Parts[i].Size -= take; need -= take;
            }
        }

        public static void Move(Profile p, int from, int to)
        {
            if (from == to || from < 0 || to < 0 || from >= p.Parts.Count || to >= p.Parts.Count)
                return;
            var x = p.Parts[from];
            p.Parts.RemoveAt(from);
            p.Parts.Insert(to, x);
        }

        /// <summary>Halve the selected partition into a new exFAT one after it.</summary>
        public static int Add(Profile p, int sel)
        {
            if (p.Parts.Count >= MaxParts(p.Scheme)) return -1;
            var x = p.Parts[sel];
            long half = Fine(x.Size / 2);
            // Both halves must be at least Min; otherwise nothing changes and -1 is returned.
            if (half < Min || x.Size - half < Min) return -1;
            x.Size -= half;
            p.Parts.Insert(sel + 1, new PartSpec { Id = p.NextId++, Name = "EXFAT", Fs = "exFAT", Size = half });
            return sel + 1;
        }

        /// <summary>Delete the selected partition, its space going to the previous one or, for the first, to the next.</summary>
        public static int Remove(Profile p, int sel)
        {
            if (p.Parts.Count <= 1) return sel;
            var x = p.Parts[sel];
            p.Parts.RemoveAt(sel);
            // The space goes to the previous partition, or for index 0 to the partition that moved
            // into slot 0.
            p.Parts[Math.Max(0, sel - 1)].Size += x.Size;
            if (x.Fill) p.Parts[Math.Max(0, sel - 1)].Fill = true;
            return Math.Max(0, sel - 1);
        }

        /// <summary>
        /// Switch partitioning layout. Superfloppy turns the table into one FAT32 partition over the whole disk
        /// and remembers the table; switching back restores it. MBR is capped at four partitions.
        /// </summary>
        public static int SetScheme(Profile p, string scheme, int sel)
        {
            if (p.Scheme == scheme) return sel;
            if (scheme == "Superfloppy")
            {
                // remember the table so switching back puts it all back
                p.Stash = p.Parts.Select(x => x.Clone()).ToList(); p.StashTail = p.Tail; p.StashTailFill = p.TailFill;
                long total = p.Total;
                // the partition in focus is kept instead of falling back to the first
                var x = p.Parts[Math.Min(sel, p.Parts.Count - 1)].Clone();
                x.Size = total; x.Fill = true; x.Hidden = false;
                if (x.Fs != "FAT32") x.Fs = "FAT32";       // a superfloppy has no choice of filesystem
                p.Parts = new List<PartSpec> { x };
                p.Tail = 0; p.TailFill = false; p.Scheme = scheme;
                return 0;
            }
            // The stash is only restored when the target scheme can hold it: GPT always, MBR with
            // at most four partitions.
            if (p.Superfloppy && p.Stash != null && (scheme == "GPT" || p.Stash.Count <= 4))
            {
                // put back what Superfloppy stashed, then fit it to the current total
                long total = p.Total; p.Parts = p.Stash; p.Tail = p.StashTail; p.TailFill = p.StashTailFill;
                p.Stash = null; p.Scheme = scheme;
                Fit(p, total);
                return 0;
            }
            if (scheme == "MBR" && p.Parts.Count > 4)
                return sel;   // MBR can't hold more than four partitions
            p.Scheme = scheme;
            return sel;
        }

        /// <summary>
        /// Fit a profile to a device of another size. Close enough: fit it as it is. Otherwise a fill partition or
        /// filling tail takes the difference if the fixed sizes fit, a larger device without fill grows the tail,
        /// and if nothing fits the sizes are scaled proportionally and the cause is reported.
        /// </summary>
        public static Adaptation Adapt(Profile src, long total, string stickName)
        {
            var a = new Adaptation();
            var p = src.Clone();
            long orig = src.Total;
            // Within 100 MB, or 0.5% of the new total if that is larger, the layout counts as the
            // same. Example: 64 GB gives 320 MB of slack.
            if (Math.Abs(orig - total) <= Math.Max(100_000_000, total / 200))
            {
                Fit(p, total);
                a.Kind = AdaptKind.Same; a.Result = p; Changes(a, src, p); return a;
            }
            if (p.Superfloppy) { p.Parts[0].Size = total; a.Kind = AdaptKind.Fits; a.Result = p; Changes(a, src, p); return a; }
            long fixedSum = p.Parts.Where(x => !x.Fill).Sum(x => x.Size) + (p.TailFill ? 0 : p.Tail);
            bool hasVariable = p.TailFill || p.Parts.Any(x => x.Fill);
            // A filling partition needs at least Min left over; a filling tail may end up at zero.
            if (hasVariable && fixedSum + (p.TailFill ? 0 : Min) <= total)
            {
                if (p.TailFill) p.Tail = total - p.Allocated;
                else p.Parts.First(x => x.Fill).Size = total - fixedSum;
                a.Kind = AdaptKind.Fits;
            }
            else if (!hasVariable && total >= orig)
            {
                p.Tail += total - orig; a.Kind = AdaptKind.Larger;
            }
            else
            {
                a.Kind = AdaptKind.DoesNotFit;
                var big = p.Parts.Where(x => !x.Fill).OrderByDescending(x => x.Size).FirstOrDefault();
                a.Cause = big != null
                    ? $"{big.Name} is fixed at {Sizes.Short(big.Size)}, but {stickName} has only {Sizes.Short(total)} for everything"
                    : $"The fixed sizes add up to {Sizes.Short(fixedSum)}, but {stickName} has only {Sizes.Short(total)}";
                // In the no-fit case the result is rebuilt from src, so edits to p above are
                // discarded.
                p = Proportional(src, total);
            }
            a.Result = p; Changes(a, src, p);
            return a;
        }

        /// <summary>Sizes by the ratio, rounded; the rounding difference goes to the tail if it has space, else to the biggest partition.</summary>
        public static Profile Proportional(Profile src, long total)
        {
            var p = src.Clone();
            // Max(1, ...) prevents division by zero for an empty source.
            double f = (double)total / Math.Max(1, src.Total);
            foreach (var x in p.Parts) x.Size = Math.Max(Min, RoundMb((long)(x.Size * f)));
            p.Tail = RoundMb((long)(p.Tail * f));
            long delta = total - p.Total;
            var big = p.Parts.OrderByDescending(x => x.Size).First();
            // The rounding remainder goes to the tail only if it already has space and stays
            // non-negative; otherwise the biggest partition takes it, kept at Min.
            if (p.Tail + delta >= 0 && p.Tail > 0) p.Tail += delta;
            else big.Size = Math.Max(Min, big.Size + delta);
            return p;
        }

        /// <summary>Sizes first, tail last; the Fill partition takes the remainder.</summary>
        public static Profile FixedFirst(Profile src, long total)
        {
            var p = src.Clone();
            var fill = p.Parts.FirstOrDefault(x => x.Fill);
            // With a fill partition, up to 1 GB (or half the total if smaller) is held back for it
            // before the fixed sizes are placed.
            long budget = total - (fill != null ? Math.Min(Sizes.GB, total / 2) : 0);
            foreach (var x in p.Parts.Where(x => !x.Fill))
            {
                x.Size = Math.Max(Min, Math.Min(x.Size, budget));
                budget -= x.Size;
                // Once the budget is spent, later partitions still get Min, so the sum may exceed
                // total; Fit below trims it.
                if (budget < Min) budget = Min;
            }
            p.Tail = p.TailFill ? 0 : Math.Min(p.Tail, Math.Max(0, budget));
            if (fill != null)
                fill.Size = Math.Max(Min, total - p.Parts.Where(x => !x.Fill).Sum(x => x.Size) - p.Tail);
            Fit(p, total);
            return p;
        }

        private static void Changes(Adaptation a, Profile before, Profile after)
        {
            foreach (var x in after.Parts)
            {
                // Partitions are matched by Id, so reordering keeps their before sizes; a new
                // partition shows Before as 0.
                var b = before.Parts.FirstOrDefault(y => y.Id == x.Id);
                a.Changes.Add(new Change { Name = x.Name, Before = b?.Size ?? 0, After = x.Size, Fill = x.Fill });
            }
            // a superfloppy has no tail row
            if (!after.Superfloppy && (before.Tail > 0 || after.Tail > 0 || after.TailFill))
                a.Changes.Add(new Change { Name = "Empty space at end", Before = before.Tail, After = after.Tail, Fill = after.TailFill, IsTail = true });
        }

        public enum AdaptKind { Same, Fits, Larger, DoesNotFit }
        public class Change { public string Name; public long Before, After; public bool Fill, IsTail; public bool Changed => Before != After; }
        public class Adaptation
        {
            public AdaptKind Kind;
            public Profile Result;
            public string Cause = "";
            public List<Change> Changes = new List<Change>();
        }
    }
}
