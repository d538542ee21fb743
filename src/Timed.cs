using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Galnevan
{
    /// <summary>
    /// Calls into Windows that may never come back (a hung stick, a stuck WMI query), run on a
    /// background thread and waited for only so long. A call that does not answer in time is
    /// left running; the waiter goes on.
    /// </summary>
    public static class Timed
    {
        /// <summary>The job or check of this thread (set by Watched.Bind): told what is being waited for, and
        /// asked whether the run was abandoned.</summary>
        [ThreadStatic] private static IWatch watch;
        public static IWatch Watch { get { return watch; } set { watch = value; } }

        // The latest call under each key. A key's calls run one at a time only in the sense that a call
        // that still hangs keeps the next one from starting.
        private static readonly Dictionary<string, Handle> lanes = new Dictionary<string, Handle>();

        /// <summary>One call on its worker thread.</summary>
        public sealed class Handle
        {
            private readonly ManualResetEventSlim done = new ManualResetEventSlim(false);
            private object result;
            private ExceptionDispatchInfo error;
            // The waiter gave up on it: while it runs on, it hangs.
            internal volatile bool GaveUp;

            /// <summary>Nothing was started: an earlier call under the same key still runs.</summary>
            public bool Skipped { get; private set; }
            /// <summary>The call has returned or thrown.</summary>
            public bool Finished { get { return done.IsSet; } }

            internal static Handle NotStarted() { return new Handle { Skipped = true }; }

            internal void Go(Func<object> f, string name)
            {
                var t = new Thread(() =>
                {
                    try { result = f(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                }) { IsBackground = true, Name = name };
                t.Start();
            }

            internal bool WaitDone(int ms) { return done.Wait(Math.Max(0, ms)); }

            internal object Result()
            {
                if (error != null) error.Throw();
                return result;
            }

            /// <summary>True with the call's result when it finished within ms; false when it did not, or
            /// was skipped. The call's own exception comes out as it was.</summary>
            public bool Wait<T>(int ms, out T result)
            {
                result = default(T);
                if (Skipped || !WaitDone(ms)) return false;
                result = (T)Result();
                return true;
            }
        }

        /// <summary>Starts f on a worker unless an earlier call under key has not finished yet (Skipped).</summary>
        public static Handle Start<T>(string key, Func<T> f)
        {
            lock (lanes)
            {
                Handle old;
                if (key != null && lanes.TryGetValue(key, out old) && !old.Finished) return Handle.NotStarted();
                var h = new Handle();
                if (key != null) lanes[key] = h;
                h.Go(() => f(), "Timed " + key);
                return h;
            }
        }

        public static void Run(Action a, int ms, string what, string key = null)
        {
            Run<object>(() => { a(); return null; }, ms, what, key);
        }

        /// <summary>
        /// Runs f and waits up to ms for it, telling Watch what it waits for. Past the time it throws NoAnswerError,
        /// on an abandoned run AbandonedError; f's own exception comes out as it was. Under a key, a call is
        /// refused at once while an earlier one there still hangs.
        /// </summary>
        public static T Run<T>(Func<T> f, int ms, string what, string key = null)
        {
            var w = Watch;
            if (w != null && w.Abandoned) throw new AbandonedError();
            Handle h;
            lock (lanes)
            {
                Handle old;
                if (key != null && lanes.TryGetValue(key, out old) && old.GaveUp && !old.Finished)
                    throw new NoAnswerError("Windows has not answered an earlier call yet (" + what + ")");
                h = new Handle();
                if (key != null) lanes[key] = h;
                h.Go(() => f(), "Timed " + what);
            }
            if (w != null) w.Waiting(what);
            try
            {
                var clock = Stopwatch.StartNew();
                while (!h.WaitDone(Math.Min(200, ms - (int)clock.ElapsedMilliseconds)))
                {
                    if (w != null && w.Abandoned) { h.GaveUp = true; throw new AbandonedError(); }
                    if (clock.ElapsedMilliseconds >= ms)
                    {
                        h.GaveUp = true;
                        throw new NoAnswerError("Windows did not answer within " + Math.Round(ms / 1000.0, 1) + " s (" + what + ")");
                    }
                }
            }
            finally { if (w != null) w.Waiting(null); }
            return (T)h.Result();
        }
    }
}
