namespace MimeLin.Simulation.Sweep
{
    /// <summary>
    /// Uma corrida de um arquétipo a partir de uma semente de partida.
    /// </summary>
    public readonly struct SeedRun
    {
        /// <summary>Em que fração do percurso a corrida começou.</summary>
        public readonly float StartFraction;

        /// <summary>A que estação da fita, em metros, isso corresponde.</summary>
        public readonly float StartStationMeters;

        /// <summary>O comprimento do percurso.</summary>
        public readonly float CourseMeters;

        /// <summary>Se a corrida acabou dentro do tempo.</summary>
        public readonly bool Finished;

        /// <summary>O tempo que a corrida levou.</summary>
        public readonly float Seconds;

        /// <summary>Quantas vezes o carro saiu da fita.</summary>
        public readonly int Departures;

        /// <summary>Até onde o carro andou.</summary>
        public readonly float DistanceMeters;

        /// <summary>
        /// Mean and peak slip angles, in degrees.
        /// </summary>
        public readonly float MeanSlipDegrees;
        public readonly float PeakSlipDegrees;

        /// <summary>A fração do tempo em condução lateral.</summary>
        public readonly float LateralFraction;
        /// <summary>
        /// Kept as a fraction and printed times 100, so 0.125 shows as 12.5%.
        /// </summary>
        public readonly float SpinFraction;

        /// <summary>Quantas vezes o carro entrou em condução lateral.</summary>
        public readonly int Entries;

        /// <summary>Se a corrida foi abandonada.</summary>
        public readonly bool Abandoned;

        /// <summary>O tempo projetado para o percurso inteiro.</summary>
        public readonly float ProjectedSeconds;

        /// <summary>
        /// The parameter order differs from the field order: projectedSeconds comes right after
        /// seconds, before departures.
        /// </summary>
        public SeedRun(float startFraction, float startStationMeters, float courseMeters, bool finished,
            float seconds, float projectedSeconds, int departures, float distanceMeters, float meanSlipDegrees,
            float peakSlipDegrees, float lateralFraction, float spinFraction, int entries, bool abandoned)
        {
            StartFraction = startFraction;
            StartStationMeters = startStationMeters;
            CourseMeters = courseMeters;
            Finished = finished;
            Seconds = seconds;
            ProjectedSeconds = projectedSeconds;
            Departures = departures;
            DistanceMeters = distanceMeters;
            MeanSlipDegrees = meanSlipDegrees;
            PeakSlipDegrees = peakSlipDegrees;
            LateralFraction = lateralFraction;
            SpinFraction = spinFraction;
            Entries = entries;
            Abandoned = abandoned;
        }

        /// <summary>
        /// A run that did not finish prints the distance it reached instead of its times.
        /// </summary>
        public override string ToString() =>
            $"{StartFraction * 100f:0}% -> " +
            (Finished ? $"acabou em {Seconds:F1}s (projectado {ProjectedSeconds:F1}s)" : $"PRESO aos {DistanceMeters:F0}m") +
            $", saiu {Departures}x, lateral {LateralFraction * 100f:F1}%, " +
            $"piao {SpinFraction * 100f:F1}%, deriva media {MeanSlipDegrees:F2}deg";
    }

    /// <summary>O que conta para a classificação: se todas as sementes acabaram, o pior tempo e as piores saídas.</summary>
    public readonly struct FinishMetrics
    {
        /// <summary>Se cada semente acabou dentro do tempo.</summary>
        public readonly bool AllFinished;

        /// <summary>O tempo da semente mais lenta.</summary>
        public readonly float WorstSeconds;

        /// <summary>O maior número de saídas da fita numa semente.</summary>
        public readonly int WorstDepartures;

        public FinishMetrics(bool allFinished, float worstSeconds, int worstDepartures)
        {
            AllFinished = allFinished;
            WorstSeconds = worstSeconds;
            WorstDepartures = worstDepartures;
        }
    }

    /// <summary>O perfil de condução de um arquétipo, que decide em que faixa do arquivo ele cai.</summary>
    public readonly struct BehaviourMetrics
    {
        /// <summary>A fração de condução lateral que decide a faixa.</summary>
        public readonly float LateralFraction;

        /// <summary>A fração de condução lateral média das sementes.</summary>
        public readonly float MeanLateralFraction;

        public readonly float MeanSlipDegrees;
        public readonly float PeakSlipDegrees;
        public readonly float SpinFraction;

        /// <summary>Quantas entradas em condução lateral houve.</summary>
        public readonly int Entries;

        /// <summary>
        /// The first fraction picks the band and the second is only reported, so the two can
        /// differ.
        /// </summary>
        public BehaviourMetrics(float lateralFraction, float meanLateralFraction, float meanSlipDegrees,
            float peakSlipDegrees, float spinFraction, int entries)
        {
            LateralFraction = lateralFraction;
            MeanLateralFraction = meanLateralFraction;
            MeanSlipDegrees = meanSlipDegrees;
            PeakSlipDegrees = peakSlipDegrees;
            SpinFraction = spinFraction;
            Entries = entries;
        }
    }

    /// <summary>O critério de classificação de um arquétipo.</summary>
    public static class ArchetypeRanking
    {
        /// <summary>Quantas saídas da fita se toleram por omissão.</summary>
        public const int DefaultDepartureAllowance = 0;

        /// <summary>Se todas as sementes acabaram sem passar das saídas toleradas.</summary>
        public static bool Qualifies(in FinishMetrics metrics, int departureAllowance)
            => metrics.AllFinished && metrics.WorstDepartures <= departureAllowance;

        /// <summary>O pior tempo, ou infinito se não se qualificou.</summary>
        public static float Seconds(in FinishMetrics metrics, int departureAllowance)
            => Qualifies(metrics, departureAllowance) ? metrics.WorstSeconds : float.PositiveInfinity;

        /// <summary>Porque é que um arquétipo ficou como ficou.</summary>
        public static string Explain(in FinishMetrics metrics, int departureAllowance)
        {
            // Checked in the same order as Qualifies. A run that failed to finish is reported as
            // such even if it also went over the allowance.
            if (!metrics.AllFinished) return "nao completou o percurso em alguma semente";
            // With the default allowance of zero, one departure in any seed is enough to
            // disqualify.
            if (metrics.WorstDepartures > departureAllowance)
                return $"saiu {metrics.WorstDepartures}x contra {departureAllowance} tolerada(s)";
            // Reached only when the archetype qualifies, so this time is the one Seconds returns.
            return $"pior semente {metrics.WorstSeconds:F1}s, saiu {metrics.WorstDepartures}x";
        }
    }

    /// <summary>
    /// O resultado de pôr um genoma à prova.
    /// </summary>
    public sealed class ArchetypeTrialResult
    {
        public readonly DriverGenome Genome;
        public readonly FinishMetrics Finish;
        public readonly BehaviourMetrics Behaviour;

        /// <summary>As corridas de cada semente; a primeira é a do percurso inteiro.</summary>
        public readonly SeedRun[] Seeds;

        public ArchetypeTrialResult(in DriverGenome genome, in FinishMetrics finish, in BehaviourMetrics behaviour,
            SeedRun[] seeds)
        {
            Genome = genome;
            Finish = finish;
            Behaviour = behaviour;
            // The array is kept by reference and not copied, so later changes by the caller show
            // up here. Seeds[0] must be the full-course run, since FullCourseSeconds reads only
            // that element. It ignores departures, so it can be finite for a result that does not
            // qualify.
            Seeds = seeds;
        }

        /// <summary>O tempo da primeira semente, ou infinito se ela não acabou.</summary>
        public float FullCourseSeconds
            => Seeds == null || Seeds.Length == 0 || !Seeds[0].Finished
                ? float.PositiveInfinity
                : Seeds[0].Seconds;

        /// <summary>
        /// This delegates to ArchetypeRanking, so results and bare metrics are judged by the same
        /// rule.
        /// </summary>
        public bool Qualifies(int departureAllowance) => ArchetypeRanking.Qualifies(Finish, departureAllowance);

        /// <summary>
        /// Results that do not qualify get positive infinity, so an ascending sort puts them after
        /// every finite time.
        /// </summary>
        public float Seconds(int departureAllowance) => ArchetypeRanking.Seconds(Finish, departureAllowance);

        public override string ToString()
            => $"pior {Finish.WorstSeconds:F1}s, saiu {Finish.WorstDepartures}x, " +
               $"lateral {Behaviour.LateralFraction * 100f:F1}% " +
               $"(media {Behaviour.MeanLateralFraction * 100f:F1}%), " +
               $"piao {Behaviour.SpinFraction * 100f:F1}%, " +
               $"deriva media {Behaviour.MeanSlipDegrees:F2}deg, {Behaviour.Entries} entradas";
    }
}
