/*
 * Holds thirteen drift-driver tuning values as one value and converts them to and from
 * position-indexed arrays. FromFractions maps each entry of a 0..1 array through the matching
 * GenomeAxis. ToFractions goes back through ToValues and GenomeAxis.FractionOf. Because every
 * conversion works by index, the order of the fields, the constructor parameters, ToValues and
 * Axes must stay the same. Each axis's published value equals the matching field of Published, and
 * each published fraction lands on it: alvo_deg at 0.5 gives 10 + 0.5 * 50 = 35.
 */
using System;
using System.Globalization;
using MimeLin.Simulation.Course;

namespace MimeLin.Simulation.Sweep
{
    /// <summary>
    /// Os parâmetros de <see cref="DriftIntent"/> postos à frente de um ficheiro.
    /// </summary>
    /// <remarks>
    /// <c>Published</c> reproduz <c>DriftIntent</c> campo a campo e cada eixo traz as
    /// fronteiras para ler o ficheiro de volta (<see cref="GenomeAxis"/>).
    /// </remarks>
    public readonly struct DriverGenome
    {
        /// <summary>
        /// Used as the loop bound in every conversion, so it must equal the number of fields and of
        /// Axes entries.
        /// </summary>
        public const int Length = 13;

        public readonly float DriftTargetDegrees;
        public readonly float DriftCornerCurvature;
        public readonly float DriftLeadMeters;
        public readonly float HandbrakeSeconds;
        public readonly float CooldownSeconds;
        public readonly float ReentryFraction;
        public readonly float EntryMetersPerSecond;
        public readonly float MinimumEntryMetersPerSecond;
        public readonly float SlideHorizonSeconds;
        public readonly float ReachMeters;
        public readonly float HalfFanDegrees;
        public readonly float LateralMargin;
        public readonly float LookaheadSeconds;

        public DriverGenome(
            float driftTargetDegrees,
            float driftCornerCurvature,
            float driftLeadMeters,
            float handbrakeSeconds,
            float cooldownSeconds,
            float reentryFraction,
            float entryMetersPerSecond,
            float minimumEntryMetersPerSecond,
            float slideHorizonSeconds,
            float reachMeters,
            float halfFanDegrees,
            float lateralMargin,
            float lookaheadSeconds)
        {
            DriftTargetDegrees = driftTargetDegrees;
            DriftCornerCurvature = driftCornerCurvature;
            DriftLeadMeters = driftLeadMeters;
            HandbrakeSeconds = handbrakeSeconds;
            CooldownSeconds = cooldownSeconds;
            ReentryFraction = reentryFraction;
            EntryMetersPerSecond = entryMetersPerSecond;
            MinimumEntryMetersPerSecond = minimumEntryMetersPerSecond;
            SlideHorizonSeconds = slideHorizonSeconds;
            ReachMeters = reachMeters;
            HalfFanDegrees = halfFanDegrees;
            LateralMargin = lateralMargin;
            LookaheadSeconds = lookaheadSeconds;
        }

        /// <summary>Os valores que o jogo publica.</summary>
        public static DriverGenome Published => new(
            driftTargetDegrees: 35f,
            driftCornerCurvature: 0.025f,
            driftLeadMeters: 18f,
            handbrakeSeconds: 0.3f,
            cooldownSeconds: 3f,
            reentryFraction: 0.5f,
            entryMetersPerSecond: 13f,
            minimumEntryMetersPerSecond: 10f,
            slideHorizonSeconds: 1f,
            reachMeters: 24f,
            halfFanDegrees: 60f,
            lateralMargin: 0.7f,
            lookaheadSeconds: 0.8f);

        /// <summary>
        /// Every fraction is clamped to 0..1 before interpolation, so the result is always
        /// WithinBounds. Entries past index 12 are ignored.
        /// </summary>
        public static DriverGenome FromFractions(float[] fractions)
        {
            if (fractions == null || fractions.Length < Length)
            {
                // Null arrays and arrays with fewer than Length entries are rejected with an
                // ArgumentException.
                throw new ArgumentException($"o genoma tem {Length} eixos", nameof(fractions));
            }

            return new DriverGenome(
                Axes[0].Value(fractions[0]),
                Axes[1].Value(fractions[1]),
                Axes[2].Value(fractions[2]),
                Axes[3].Value(fractions[3]),
                Axes[4].Value(fractions[4]),
                Axes[5].Value(fractions[5]),
                Axes[6].Value(fractions[6]),
                Axes[7].Value(fractions[7]),
                Axes[8].Value(fractions[8]),
                Axes[9].Value(fractions[9]),
                Axes[10].Value(fractions[10]),
                Axes[11].Value(fractions[11]),
                Axes[12].Value(fractions[12]));
        }

        /// <summary>
        /// Values outside an axis range clamp to 0 or 1. FromFractions(ToFractions()) therefore
        /// returns the same genome only when it is WithinBounds. Published HandbrakeSeconds 0.3 on
        /// 0.1..0.8 gives 0.2 / 0.7 ≈ 0.2857.
        /// </summary>
        public float[] ToFractions()
        {
            float[] values = ToValues();
            float[] result = new float[Length];
            for (int index = 0; index < Length; index++)
            {
                result[index] = Axes[index].FractionOf(values[index]);
            }

            return result;
        }

        /// <summary>
        /// This order defines the index shared with Axes, ToFractions, WithinBounds and ToString.
        /// </summary>
        public float[] ToValues() => new[]
        {
            DriftTargetDegrees,
            DriftCornerCurvature,
            DriftLeadMeters,
            HandbrakeSeconds,
            CooldownSeconds,
            ReentryFraction,
            EntryMetersPerSecond,
            MinimumEntryMetersPerSecond,
            SlideHorizonSeconds,
            ReachMeters,
            HalfFanDegrees,
            LateralMargin,
            LookaheadSeconds
        };

        /// <summary>
        /// Both ends are inclusive. NaN fails every comparison, so a NaN value makes the genome out
        /// of bounds.
        /// </summary>
        public bool WithinBounds
        {
            get
            {
                float[] values = ToValues();
                for (int index = 0; index < Length; index++)
                {
                    if (!Axes[index].Contains(values[index]))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Arguments are positional and follow DriftIntent's parameter order, which puts dt fourth
        /// and the minimum entry speed before the entry speed.
        /// </summary>
        public DriftIntent Intent(float dt) => new(
            DriftTargetDegrees,
            DriftCornerCurvature,
            DriftLeadMeters,
            dt,
            HandbrakeSeconds,
            CooldownSeconds,
            ReentryFraction,
            MinimumEntryMetersPerSecond,
            EntryMetersPerSecond,
            SlideHorizonSeconds);

        /// <summary>
        /// Writes space-separated name=value pairs, such as "alvo_deg=35 curva_1_m=0.025". Values
        /// have up to four decimals with no trailing zeros. Invariant culture keeps the decimal
        /// point a dot on every machine, so the text can be parsed back. The 220 is only the
        /// builder's initial capacity.
        /// </summary>
        public override string ToString()
        {
            float[] values = ToValues();
            var builder = new System.Text.StringBuilder(220);
            for (int index = 0; index < Length; index++)
            {
                builder
                    .Append(index == 0 ? string.Empty : " ")
                    .Append(Axes[index].Name)
                    .Append('=')
                    .Append(values[index].ToString("0.####", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// As faixas de cada eixo.
        /// </summary>
        public static readonly GenomeAxis[] Axes =
        {
            new("alvo_deg", 10f, 60f, 35f),
            new("curva_1_m", 0.005f, 0.04f, 0.025f),
            new("antecipacao_m", 0f, 40f, 18f),
            new("alavanca_s", 0.1f, 0.8f, 0.3f),
            new("arrefecimento_s", 0.3f, 4f, 3f),
            new("reentrada", 0f, 1f, 0.5f),
            new("entrada_ms", 8f, 20f, 13f),
            new("entrada_min_ms", 4f, 16f, 10f),
            new("horizonte_s", 0.2f, 2f, 1f),
            new("alcance_m", 16f, 48f, 24f),
            new("leque_deg", 30f, 90f, 60f),
            new("margem", 0.4f, 1f, 0.7f),
            new("mira_s", 0.3f, 2f, 0.8f),
        };
    }
}
