/*
 * Three ways to turn a NeuralResult into one score. Each accepts a departure allowance.
 * SpeedFitness and PaceCreditFitness return the worst time for runs that all finish within the
 * allowance. Otherwise they return Barrier plus a capped time, and Individual.Qualified treats
 * anything at or above Barrier as not qualified.
 */
using UnityEngine;

namespace MimeLin.Simulation.Neural
{
    public sealed class PaceFitness : IFitness
    {
        public static readonly PaceFitness Instance = new PaceFitness();

        public const float FloorCoverage = 0.02f;

        public string Describe => "ritmo: tempo a dividir pela cobertura ao quadrado";

        public float Score(in NeuralResult result, int departureAllowance)
        {
            // A run is gated only when both are true: it exceeds the allowance and it did not all
            // finish. Either condition alone still goes to the pace formula.
            if (result.WorstDepartures > departureAllowance && !result.AllFinished)
                return SpeedFitness.Barrier + Mathf.Min(result.WorstProjectedSeconds, SpeedFitness.Ceiling);

            // Coverage is floored at 0.02, so the divisor is at least 0.0004. Example: 60 legal
            // seconds at half coverage scores 60 / 0.25 = 240.
            float coverage = Mathf.Max(FloorCoverage, Mathf.Clamp01(result.WorstProgressFraction));
            float seconds = result.WorstLegalSeconds;

            // A zero legal time returns a fixed 110000, which is above Barrier.
            if (seconds <= 0f)
                return 110000f;

            return seconds / (coverage * coverage);
        }
    }

    public sealed class PaceCreditFitness : IFitness
    {
        public static readonly PaceCreditFitness Instance = new PaceCreditFitness();

        /// <summary>Teto do crédito, em segundos.</summary>
        public const float MaximumCreditSeconds = 4000f;

        public string Describe => "velocidade com credito parcial por ritmo, pesado pela cobertura ao quadrado";

        public float Score(in NeuralResult result, int departureAllowance)
        {
            if (result.AllFinished && result.WorstDepartures <= departureAllowance)
                return result.WorstSeconds;

            // Example: a projected 3000 s at coverage 0.5 earns 0.25 * 4000 = 1000 credit, scoring
            // 100000 + 2000. Coverage of about 0.87 or more cuts the credited part to zero.
            float projected = Mathf.Min(result.WorstProjectedSeconds, SpeedFitness.Ceiling);
            float coverage = Mathf.Clamp01(result.WorstProgressFraction);
            return SpeedFitness.Barrier + Mathf.Max(0f, projected - coverage * coverage * MaximumCreditSeconds);
        }
    }

    public sealed class SpeedFitness : IFitness
    {
        public static readonly SpeedFitness Instance = new SpeedFitness();

        public const float Barrier = 100000f;

        public const float Ceiling = 10000f;

        public string Describe => "velocidade: o pior tempo projectado, com o portao como patamar";

        public float Score(in NeuralResult result, int departureAllowance)
        {
            if (result.AllFinished && result.WorstDepartures <= departureAllowance)
                return result.WorstSeconds;

            // The projected time is capped at Ceiling, so a failing run scores at most 110000.
            return Barrier + Mathf.Min(result.WorstProjectedSeconds, Ceiling);
        }
    }
}
