using System;
using System.Diagnostics;
using System.IO;
using System.Media;

namespace Galnevan
{
    public static class Chime
    {
        // Kept referenced: SoundPlayer must not be collected while it plays.
        private static SoundPlayer player;

        /// <summary>A short synthesized two-note chime, rising when ok falling when not. Built in memory, no file.</summary>
        public static byte[] Wav(bool ok)
        {
            // Both chimes are built on first use and cached, so later calls return the same array.
            if (ok) return good ?? (good = Make(new[] { 659.25, 987.77 }));   // E5 then B5
            return bad ?? (bad = Make(new[] { 493.88, 329.63 }));             // B4 then E4
        }

        // Cached: synthesized once, played after every run.
        private static byte[] good, bad;

        private static SoundPlayer tick;
        private static long lastTick;

        /// <summary>Plays a soft tick, at most once every 28 ms.</summary>
        public static void Tick()
        {
            try
            {
                long now = Stopwatch.GetTimestamp();
                // Stopwatch.Frequency * 28 / 1000 is the tick count of 28 ms; with a 10 MHz timer
                // that is 280000 ticks. Calls inside that window return without sound.
                if (now - lastTick < Stopwatch.Frequency * 28 / 1000) return;
                lastTick = now;
                // One player and one stream are loaded once and replayed, so a burst of ticks
                // builds no new buffers.
                if (tick == null) { tick = new SoundPlayer(new MemoryStream(Click())); tick.Load(); }
                tick.Play();
            }
            catch (Exception) { }   // Sound is optional.
        }

        /// <summary>A very soft short tick: a brief hiss and two quickly fading tones. 22 ms, with a 0.3 ms fade-in.</summary>
        public static byte[] Click()
        {
            // 970 samples at 44100 Hz is about 22 ms.
            const int n = 970;   // 22 ms
            // A fixed seed makes the hiss the same on every run, so the click always sounds the
            // same.
            var rnd = new Random(7);
            var mix = new double[n];
            double lp = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                // A one-pole low-pass on white noise: each step moves lp 55% of the way toward a
                // new random value in -1..1.
                lp += 0.55 * (rnd.NextDouble() * 2 - 1 - lp);                 // soft hiss, low passed, dying within a few ms
                mix[i] = (lp * 0.9 * Math.Exp(-t / 0.0016)
                       + Math.Sin(2 * Math.PI * 3100 * t) * 0.5 * Math.Exp(-t / 0.004)
                       + Math.Sin(2 * Math.PI * 1250 * t) * 0.25 * Math.Exp(-t / 0.006))
                       * Math.Min(1.0, t / 0.0003);  // 0.3 ms fade-in
            }
            // The click peaks at 0.5 of full scale, a little above the chimes' 0.42.
            return Pcm(mix, 44100, 0.5);
        }

        public static void Play(bool ok)
        {
            try
            {
                // Assigning the field keeps the newest player referenced while it plays; an
                // earlier one is dropped.
                player = new SoundPlayer(new MemoryStream(Wav(ok)));
                player.Play();   // async: returns at once
            }
            catch (Exception)
            {
                // Sound is optional.
            }
        }

        private static byte[] Make(double[] notes)
        {
            int rate = 44100;
            // Notes start 0.16 s apart and the last rings 1.10 s, so two notes give 44100 * 1.26 =
            // 55566 samples.
            int total = (int)(rate * (0.16 * (notes.Length - 1) + 1.10));
            var mix = new double[total];
            for (int n = 0; n < notes.Length; n++)
            {
                int start = (int)(rate * 0.16 * n);
                double f = notes[n];
                // Each note runs to the end of the buffer, so earlier notes keep ringing under
                // later ones.
                for (int i = 0; start + i < total; i++)
                {
                    double t = i / (double)rate;
                    double attack = Math.Min(1.0, t / 0.006);
                    double decay = Math.Exp(-t / 0.32);                       // slow ring, a tuning-fork decay
                    double tone = Math.Sin(2 * Math.PI * f * t)
                                + 0.28 * Math.Sin(2 * Math.PI * f * 2 * t) * Math.Exp(-t / 0.12)
                                + 0.08 * Math.Sin(2 * Math.PI * f * 3 * t) * Math.Exp(-t / 0.06);
                    // Notes are summed, so the mix can exceed 1; Pcm scales it back by its peak.
                    mix[start + i] += tone * attack * decay;
                }
            }
            return Pcm(mix, rate, 0.42);
        }

        private static byte[] Pcm(double[] mix, int rate, double level)
        {
            int total = mix.Length;

            double peak = 0;
            foreach (double v in mix) peak = Math.Max(peak, Math.Abs(v));
            // Normalizing to the peak puts the loudest sample at exactly level; an all-silent mix
            // gets norm 0 instead of dividing by zero.
            double norm = peak > 0 ? level / peak : 0;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
                // RIFF size is the 36 header bytes after this field plus 2 bytes per 16-bit mono
                // sample.
                w.Write(36 + total * 2);
                w.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
                w.Write(16);
                w.Write((short)1);                          // PCM
                w.Write((short)1);                          // mono
                w.Write(rate);
                // Byte rate is rate * 2 and block align is 2, both following from 16-bit mono.
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
                w.Write(total * 2);
                for (int i = 0; i < total; i++)
                {
                    // Linear fade-out over the last 400 samples so the tail ends on zero, not mid-cycle.
                    double fade = i > total - Math.Min(400, total / 4) ? (total - i) / (double)Math.Min(400, total / 4) : 1.0;
                    // Clamping keeps rounding from overflowing a short; at 1.0 the sample is
                    // 32767.
                    double v = Math.Max(-1.0, Math.Min(1.0, mix[i] * norm * fade));
                    w.Write((short)Math.Round(v * 32767));
                }
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
