using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// What a centreline says about itself once you stop reading the polyline as road and start
    /// reading it as a racing line: which parts of a track are flat out and which are brakes-on,
    /// how long the long straight is, how tight the tightest corner is.
    ///
    /// Three thresholds, all *design free* (no force, no mass, no player behaviour):
    ///   - 70 m and up is "fast" — a driver can be on the throttle;
    ///   - 30–70 m is "medium" — a corner you manage rather than commit to;
    ///   - below 30 m is "slow" — braking into it.
    ///
    /// Straight is the part where nothing turns: radius of 200 m and above. It is disjoint from
    /// the three curvature classes, so each station lands in exactly one bucket.
    /// </summary>
    public readonly struct TrackProfile
    {
        /// <summary>Radius above which a driver can be on the throttle through a corner.</summary>
        public const float FastRadiusMeters = 70f;

        /// <summary>Radius below which a corner rewards braking earlier rather than harder.</summary>
        public const float SlowRadiusMeters = 30f;

        /// <summary>
        /// Radius from which the centreline is, to the sampling's resolution, a straight.
        /// </summary>
        public const float StraightRadiusMeters = 200f;

        /// <summary>Arclength between samples, in metres.</summary>
        public const float StepMeters = 2f;

        /// <summary>
        /// How many consecutive samples a bend, a straight or a change of turning sense has to
        /// last before it counts.
        /// </summary>
        public const int SustainedSamples = 3;

        public TrackProfile(
            float lengthMeters,
            int corners,
            float straightFraction,
            float fastFraction,
            float mediumFraction,
            float slowFraction,
            float longestStraightMeters,
            float tightestRadiusMeters,
            int directionChanges)
        {
            LengthMeters = lengthMeters;
            Corners = corners;
            StraightFraction = straightFraction;
            FastFraction = fastFraction;
            MediumFraction = mediumFraction;
            SlowFraction = slowFraction;
            LongestStraightMeters = longestStraightMeters;
            TightestRadiusMeters = tightestRadiusMeters;
            DirectionChanges = directionChanges;
        }

        /// <summary>Arclength of the measured centreline.</summary>
        public float LengthMeters { get; }

        /// <summary>Number of distinct corners — sustained bends broken by a sustained straight.</summary>
        public int Corners { get; }

        /// <summary>Fraction of the lap a driver is not turning at all.</summary>
        public float StraightFraction { get; }

        /// <summary>Fraction of the lap spent in a bend a driver can be on the throttle through.</summary>
        public float FastFraction { get; }

        /// <summary>Fraction spent in a bend you manage rather than commit to.</summary>
        public float MediumFraction { get; }

        /// <summary>Fraction spent in a bend that wants braking before it wants turning.</summary>
        public float SlowFraction { get; }

        /// <summary>
        /// Arclength of the single longest run of straight stations, in metres.
        /// </summary>
        public float LongestStraightMeters { get; }

        /// <summary>
        /// Smallest radius anywhere on the lap, in metres — the hairpin's size.
        /// Zero when the lap never turns at all (a straight line is not a corner).
        /// </summary>
        public float TightestRadiusMeters { get; }

        /// <summary>
        /// Reversals of turning sense inside the bends. A new sense only counts once it has held
        /// for <see cref="SustainedSamples"/> consecutive samples, so a single noisy sample does
        /// not make a reversal.
        /// </summary>
        public int DirectionChanges { get; }

        /// <summary>
        /// Samples the ribbon's curvature every <see cref="StepMeters"/> along its length and
        /// turns it into a profile.
        /// </summary>
        public static TrackProfile Measure(TrackRibbon ribbon)
        {
            // Null or zero-length ribbons give default, which has every field at zero.
            if (ribbon == null || ribbon.LengthMeters <= 0f)
            {
                return default;
            }

            // At least two samples. A 300.6 m lap gives round(150.3) = 150 samples.
            int count = Mathf.Max(2, Mathf.RoundToInt(ribbon.LengthMeters / StepMeters));
            // The step is rounded to fit the length exactly (300.6 / 150 = 2.004 m). The last
            // sample falls one step short of the end, so a closed lap's start is not sampled
            // twice.
            float step = ribbon.LengthMeters / count;

            int straightSamples = 0;
            int fastSamples = 0;
            int mediumSamples = 0;
            int slowSamples = 0;

            // Stays infinite until a sample turns, and is reported as 0.
            float tightestRadius = float.PositiveInfinity;

            float longestStraight = 0f;
            float runMeters = 0f;
            // Stays -1 until the first bend. From then on it holds the straight metres that opened
            // the lap.
            float leadingStraight = -1f;    // straight run before the first bend, joined to the last at the lap's end

            int directionChanges = 0;
            int corners = 0;

            int sense = 0;                  // -1 / 0 / +1, held through straights
            bool inCorner = false;

            int bendRun = 0;                // consecutive bend samples
            int straightRun = 0;            // consecutive straight samples

            int oppositeSense = 0;
            int oppositeCount = 0;

            for (int i = 0; i < count; i++)
            {
                float curvature = ribbon.CurvatureAt(i * step);
                float magnitude = Mathf.Abs(curvature);
                // Curvature at or below 1e-6 counts as an infinite radius, so the sample is
                // straight.
                float radius = magnitude > 1e-6f ? 1f / magnitude : float.PositiveInfinity;

                if (radius < tightestRadius)
                {
                    tightestRadius = radius;
                }

                // Every station lands in exactly one band, so the fractions sum to 1.
                if (radius >= StraightRadiusMeters)
                {
                    // inCorner only clears after SustainedSamples straight samples in a row, so a
                    // short gap between bends does not split one corner into two.
                    bendRun = 0;
                    straightRun++;
                    if (straightRun >= SustainedSamples)
                    {
                        inCorner = false;
                    }

                    straightSamples++;
                    runMeters += step;

                    if (runMeters > longestStraight)
                    {
                        longestStraight = runMeters;
                    }
                    continue;
                }

                // Only the first bend records the leading straight.
                if (leadingStraight < 0f)
                {
                    leadingStraight = runMeters;
                }
                runMeters = 0f;
                straightRun = 0;
                bendRun++;
                // A corner counts after three consecutive bend samples, about 6 m at 2 m steps. A
                // one- or two-sample blip never counts.
                if (!inCorner && bendRun >= SustainedSamples)
                {
                    inCorner = true;
                    corners++;
                }

                // Bands: [70, 200) is fast, [30, 70) is medium, and below 30 is slow.
                if (radius >= FastRadiusMeters)
                {
                    fastSamples++;
                }
                else if (radius >= SlowRadiusMeters)
                {
                    mediumSamples++;
                }
                else
                {
                    slowSamples++;
                }

                // A curvature-sign flip needs the new side to outlast a single noisy sample.
                int raw = curvature > 0f ? 1 : -1;
                if (raw == sense)
                {
                    oppositeCount = 0;
                    oppositeSense = 0;
                }
                else
                {
                    // Straight samples skip this block, so an opposite run is not reset by a
                    // straight between bends. A sample back on the held side resets it.
                    oppositeCount = raw == oppositeSense ? oppositeCount + 1 : 1;
                    oppositeSense = raw;

                    if (oppositeCount >= SustainedSamples)
                    {
                        if (sense != 0)
                        {
                            directionChanges++;
                        }
                        sense = raw;
                        oppositeCount = 0;
                        oppositeSense = 0;
                    }
                }

                // The first bend sample sets the sense at once, so the lap's first bend never
                // counts as a change.
                if (sense == 0)
                {
                    sense = raw;
                }
            }

            // On a closed lap, the straight across the start joins the last run. For example, 40 m
            // at the end plus 60 m at the start gives 100 m. With no bend at all, runMeters
            // already covers the lap.
            if (ribbon.IsClosed && leadingStraight > 0f && runMeters + leadingStraight > longestStraight)
            {
                longestStraight = runMeters + leadingStraight;
            }

            return new TrackProfile(
                lengthMeters: ribbon.LengthMeters,
                corners: corners,
                straightFraction: straightSamples / (float)count,
                fastFraction: fastSamples / (float)count,
                mediumFraction: mediumSamples / (float)count,
                slowFraction: slowSamples / (float)count,
                longestStraightMeters: longestStraight,
                tightestRadiusMeters: float.IsInfinity(tightestRadius) ? 0f : tightestRadius,
                directionChanges: directionChanges);
        }

        public override string ToString()
        {
            return $"{LengthMeters:F0}m  {Corners} curvas  recta {StraightFraction:P0}  rapida {FastFraction:P0}  "
                 + $"media {MediumFraction:P0}  lenta {SlowFraction:P0}  "
                 + $"maior recta {LongestStraightMeters:F0}m  mais apertada R{TightestRadiusMeters:F0}m  "
                 + $"{DirectionChanges} trocas de mao";
        }
    }
}
