/*
 * Holds the standing a network earned over all its starts and folds two standings into one. Time
 * and departure figures keep the worse value and coverage keeps the lower one. Slip, offset and
 * lateral share are averaged, while handbrake ticks are summed. Fitness hands the whole standing
 * to an IFitness rule, which turns it into a single score.
 */
using UnityEngine;

namespace MimeLin.Simulation.Neural
{
    /// <summary>A network's standing over all its starts, each figure taken from the worst of them.</summary>
    public readonly struct NeuralResult
    {
        public readonly bool AllFinished;
        public readonly float WorstSeconds;
        public readonly float FullCourseSeconds;
        public readonly int WorstDepartures;
        public readonly float WorstProgressFraction;
        public readonly float WorstLegalSeconds;
        public readonly float WorstProjectedSeconds;
        public readonly float MeanOffsetMeters;
        public readonly float MeanSlipDegrees;
        public readonly float LateralFraction;
        public readonly int HandbrakeTicks;
        public readonly NeuralRun[] Runs;

        /// <summary>
        /// Arguments are positional, and the parameter order differs from the field order:
        /// worstProjectedSeconds comes before worstLegalSeconds here. Swapping them would compile
        /// silently.
        /// </summary>
        public NeuralResult(bool allFinished, float worstSeconds, float fullCourseSeconds, int worstDepartures,
            float worstProgressFraction, float worstProjectedSeconds, float worstLegalSeconds,
            float meanOffsetMeters, float meanSlipDegrees, float lateralFraction, int handbrakeTicks,
            NeuralRun[] runs)
        {
            WorstProjectedSeconds = worstProjectedSeconds;
            AllFinished = allFinished;
            WorstSeconds = worstSeconds;
            FullCourseSeconds = fullCourseSeconds;
            WorstDepartures = worstDepartures;
            WorstProgressFraction = worstProgressFraction;
            WorstLegalSeconds = worstLegalSeconds;
            MeanOffsetMeters = meanOffsetMeters;
            MeanSlipDegrees = meanSlipDegrees;
            LateralFraction = lateralFraction;
            HandbrakeTicks = handbrakeTicks;
            Runs = runs;
        }

        /// <summary>The worse of two standings, figure by figure; the behaviour figures are averaged.</summary>
        public static NeuralResult Worst(in NeuralResult a, in NeuralResult b)
        {
            // Averages are pairwise, so folding three standings weights them 1/4, 1/4 and 1/2.
            // Handbrake ticks add up, and Runs keeps only a's array; b's runs are not carried
            // over.
            return new NeuralResult(
                a.AllFinished && b.AllFinished,
                Mathf.Max(a.WorstSeconds, b.WorstSeconds),
                Mathf.Max(a.FullCourseSeconds, b.FullCourseSeconds),
                Mathf.Max(a.WorstDepartures, b.WorstDepartures),
                Mathf.Min(a.WorstProgressFraction, b.WorstProgressFraction),
                Mathf.Max(a.WorstProjectedSeconds, b.WorstProjectedSeconds),
                Mathf.Max(a.WorstLegalSeconds, b.WorstLegalSeconds),
                0.5f * (a.MeanOffsetMeters + b.MeanOffsetMeters),
                0.5f * (a.MeanSlipDegrees + b.MeanSlipDegrees),
                0.5f * (a.LateralFraction + b.LateralFraction),
                a.HandbrakeTicks + b.HandbrakeTicks,
                a.Runs);
        }

        public float Fitness(IFitness rule, int departureAllowance)
        {
            // The score comes entirely from the rule; this struct adds nothing to it.
            return rule.Score(in this, departureAllowance);
        }
    }
}
