/*
 * Keeps a running count, sum and maximum since the last Reset, plus a ring buffer of the newest
 * samples from which percentiles are computed by sorting a copy.
 */
using System;
using System.Globalization;

namespace MimeLin.Shared
{
    /// <summary>
    /// Durations in milliseconds: count, mean and maximum over every sample since the last reset,
    /// percentiles over the newest <c>capacity</c> samples.
    /// </summary>
    public sealed class Histogram
    {
        private readonly double[] _samples;
        private double _sum;

        public Histogram(string name, int capacity)
        {
            Name = name;
            // A capacity below 1 is raised to 1, so the ring always has at least one slot.
            _samples = new double[Math.Max(1, capacity)];
        }

        public string Name { get; }

        public long Count { get; private set; }

        public double Max { get; private set; }

        public double Mean => Count > 0 ? _sum / Count : 0d;

        public void Add(double milliseconds)
        {
            // The slot is the count modulo capacity; with capacity 4, the fifth sample overwrites
            // slot 0.
            _samples[Count % _samples.Length] = milliseconds;
            Count++;
            _sum += milliseconds;
            Max = Math.Max(Max, milliseconds);
        }

        public void Reset()
        {
            // The ring keeps its old values, but with Count back at 0 new samples fill it from
            // slot 0, and Percentile reads only the first Count slots.
            Count = 0;
            _sum = 0d;
            Max = 0d;
        }

        /// <summary>The value below which the share <paramref name="fraction"/> of the kept samples lie.</summary>
        public double Percentile(double fraction)
        {
            int kept = (int)Math.Min(Count, _samples.Length);
            if (kept == 0)
            {
                return 0d;
            }
            var sorted = new double[kept];
            Array.Copy(_samples, sorted, kept);
            Array.Sort(sorted);
            // Nearest rank without interpolation: with 10 kept samples, 0.95 picks index 9 and 0.5
            // picks index 5; the clamp keeps a fraction of 1 in range.
            return sorted[Math.Min(kept - 1, (int)(fraction * kept))];
        }

        public string ToJson()
        {
            return "{\"count\":" + Count + ",\"meanMs\":" + F(Mean) + ",\"p50Ms\":" + F(Percentile(0.5))
                + ",\"p95Ms\":" + F(Percentile(0.95)) + ",\"p99Ms\":" + F(Percentile(0.99)) + ",\"maxMs\":" + F(Max) + "}";
        }

        public override string ToString()
        {
            return $"{Name,-10} n {Count}   mean {F(Mean)}   p95 {F(Percentile(0.95))}   p99 {F(Percentile(0.99))}   max {F(Max)} ms";
        }

        private static string F(double value) => value.ToString("F3", CultureInfo.InvariantCulture);
    }
}
