/*
 * Holds the record of one drive from one start. NeuralTrial.Drive builds it; when a network has
 * already been abandoned, NeuralTrial.Run builds it instead. When the run did not finish, Seconds
 * holds the time budget. LegalSeconds holds the finish time, or otherwise the time until the first
 * departure.
 */
namespace MimeLin.Simulation.Neural
{
    /// <summary>One attempt from one start: how far it got, how long it took, and how it drove.</summary>
    public readonly struct NeuralRun
    {
        public readonly float StartFraction;
        public readonly float CourseMeters;
        public readonly bool Finished;
        public readonly float Seconds;
        public readonly float ProjectedSeconds;
        public readonly float ProgressMeters;
        public readonly float LegalSeconds;
        public readonly float LegalMeters;
        public readonly int Departures;
        public readonly float MeanOffsetMeters;
        public readonly float MeanSlipDegrees;
        public readonly float LateralFraction;
        public readonly int HandbrakeTicks;
        public readonly bool Abandoned;

        /// <summary>
        /// The parameter order puts legalMeters before legalSeconds, the reverse of the field
        /// order; positional callers must follow the parameters.
        /// </summary>
        public NeuralRun(float startFraction, float courseMeters, bool finished, float seconds,
            float projectedSeconds, float progressMeters, float legalMeters, float legalSeconds,
            int departures, float meanOffsetMeters, float meanSlipDegrees, float lateralFraction,
            int handbrakeTicks, bool abandoned = false)
        {
            LegalMeters = legalMeters;
            LegalSeconds = legalSeconds;
            // Abandoned records from Run carry zero distances and the budget as both times,
            // because they were never driven.
            Abandoned = abandoned;
            StartFraction = startFraction;
            CourseMeters = courseMeters;
            Finished = finished;
            Seconds = seconds;
            ProjectedSeconds = projectedSeconds;
            ProgressMeters = progressMeters;
            Departures = departures;
            MeanOffsetMeters = meanOffsetMeters;
            MeanSlipDegrees = meanSlipDegrees;
            LateralFraction = lateralFraction;
            HandbrakeTicks = handbrakeTicks;
        }
    }
}
