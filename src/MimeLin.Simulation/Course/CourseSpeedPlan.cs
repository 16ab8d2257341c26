using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation.Course
{
    /// <summary>
    /// Quanto o carro pode ir a cada ponto da volta sem sair da fita: teto de curva pela
    /// curvatura do caminho e uma varredura para trás que antecipa as freadas; a banca lê o teto
    /// por <see cref="TargetAt"/>.
    /// </summary>
    public sealed class CourseSpeedPlan
    {
        /// <summary>De quanto em quanto metro a volta é medida para virar o mapa de velocidade.</summary>
        public const float SampleSpacingMeters = 1f;

        /// <summary>Folga do teto de curva: o carro só usa essa fração do grip disponível.</summary>
        public const float DefaultLateralMargin = 0.7f;

        /// <summary>
        /// Ritmo de freio que o planejador assume: o mesmo que o piloto usa para trocar o gás pelo
        /// freio.
        /// </summary>
        public const float DefaultBrakingMetersPerSecondSquared = 4f;
        private const float StraightCurvature = 0.001f;

        private readonly float[] _speeds;
        private readonly bool _closed;
        private readonly float _lengthMeters;

        public CourseSpeedPlan(
            CourseRoute route,
            float maximumMetersPerSecond,
            float lateralMetersPerSecondSquared,
            float brakingMetersPerSecondSquared = DefaultBrakingMetersPerSecondSquared)
        {
            _closed = route.IsClosed;
            _lengthMeters = route.LengthMeters;
            // There are at least 4 samples, covering both ends. A 100 m lap gives 101 samples 1 m
            // apart.
            int count = Mathf.Max(4, Mathf.CeilToInt(_lengthMeters / SampleSpacingMeters) + 1);
            float step = _lengthMeters / (count - 1);
            _speeds = new float[count];
            for (int i = 0; i < count; i++)
            {
                // The curvature floor keeps the division finite. On a straight with 6.867 m/s² of
                // grip the cap is about 82.9 m/s before the maximum applies.
                float curvature = Mathf.Max(StraightCurvature, Mathf.Abs(route.CurvatureAt(i * step)));
                // The curve cap is v = sqrt(a / k). With a = 6.867 and k = 0.02 that is about 18.5
                // m/s.
                _speeds[i] = Mathf.Min(maximumMetersPerSecond, Mathf.Sqrt(lateralMetersPerSecondSquared / curvature));
            }

            // Duas passadas em volta fechada: a segunda leva o freio da primeira curva
            // através da emenda do fim da volta.
            int passes = _closed ? 2 : 1;
            for (int pass = 0; pass < passes; pass++)
            {
                // This backward pass limits each sample so the car can brake to the next one at
                // the planned rate. With the next sample at 10 m/s, 4 m/s² and 1 m, the limit is
                // sqrt(108), about 10.4 m/s.
                for (int i = count - 2; i >= 0; i--)
                {
                    _speeds[i] = Mathf.Min(
                        _speeds[i],
                        Mathf.Sqrt((_speeds[i + 1] * _speeds[i + 1]) + (2f * brakingMetersPerSecondSquared * step)));
                }

                if (_closed)
                {
                    // On a circuit the last sample is limited by the first, which carries braking
                    // across the seam. The second pass then spreads it further back.
                    _speeds[count - 1] = Mathf.Min(
                        _speeds[count - 1],
                        Mathf.Sqrt((_speeds[0] * _speeds[0]) + (2f * brakingMetersPerSecondSquared * step)));
                }
            }

            SampleCount = count;
            StepMeters = step;
        }

        /// <summary>Quantos pontos da volta o mapa traz.</summary>
        public int SampleCount { get; }

        /// <summary>A distância entre dois pontos do mapa, em metros.</summary>
        public float StepMeters { get; }

        /// <summary>O grip de curva do <paramref name="car"/>, na folga do plano.</summary>
        public static float LateralAccelerationOf(VehicleDefinition car, float margin = DefaultLateralMargin)
            => (car == null ? 9.81f : car.FrictionCoefficient * 9.81f) * margin;

        /// <summary>O teto de velocidade da volta ali, entre os pontos do mapa.</summary>
        public float TargetAt(float distanceMeters)
        {
            // A circuit wraps the distance and an open route clamps it. The result, in steps, is
            // then interpolated between the two neighbouring samples.
            float force = (_closed ? Mathf.Repeat(distanceMeters, _lengthMeters) : Mathf.Clamp(distanceMeters, 0f, _lengthMeters)) / StepMeters;
            int lower = Mathf.Clamp(Mathf.FloorToInt(force), 0, _speeds.Length - 1);
            int upper = Mathf.Min(lower + 1, _speeds.Length - 1);
            return Mathf.Lerp(_speeds[lower], _speeds[upper], force - lower);
        }

        /// <summary>O teto mais baixo da volta.</summary>
        public float SlowestMetersPerSecond
        {
            get
            {
                float slowest = float.MaxValue;
                for (int i = 0; i < _speeds.Length; i++)
                {
                    slowest = Mathf.Min(slowest, _speeds[i]);
                }

                return slowest;
            }
        }

        /// <summary>A média dos tetos da volta.</summary>
        public float MeanMetersPerSecond
        {
            get
            {
                double sum = 0d;
                for (int i = 0; i < _speeds.Length; i++)
                {
                    sum += _speeds[i];
                }

                // The array always holds at least 4 samples, so the mean never divides by zero.
                return (float)(sum / _speeds.Length);
            }
        }
    }
}
