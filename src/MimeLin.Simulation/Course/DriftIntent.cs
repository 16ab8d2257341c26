using UnityEngine;

namespace MimeLin.Simulation.Course
{
    /// <summary>
    /// A decisão de drift do piloto: quanto o carro deve atravessar nas curvas e quando puxar o
    /// freio de mão, mantido por um tempo em cada entrada. Fora das curvas o alvo é zero.
    /// </summary>
    public sealed class DriftIntent
    {
        /// <summary>Ângulo de derrapagem que o piloto quer nas curvas, em graus.</summary>
        public const float DefaultTargetDegrees = 35f;

        /// <summary>Curvatura a partir da qual o trecho conta como curva.</summary>
        public const float DefaultCornerCurvature = 0.025f;

        /// <summary>Quanto à frente a curvatura é lida, para abrir a traseira antes de chegar na curva.</summary>
        public const float DefaultLeadMeters = 18f;

        /// <summary>Tempo do freio de mão em cada entrada.</summary>
        public const float DefaultHandbrakeSeconds = 0.3f;

        /// <summary>Tempo mínimo entre duas entradas.</summary>
        public const float DefaultCooldownSeconds = 3f;

        /// <summary>Fração do alvo abaixo da qual o deslize medido permite uma nova entrada.</summary>
        public const float DefaultReentryFraction = 0.5f;

        /// <summary>Velocidade abaixo da qual o piloto não entra em drift.</summary>
        public const float DefaultMinimumEntryMetersPerSecond = 10f;

        /// <summary>Velocidade que o piloto pede quando há curva pela frente.</summary>
        public const float DefaultEntryMetersPerSecond = 13f;

        /// <summary>Horizonte, em segundos, do deslocamento lateral que o drift pede; o alvo encolhe
        /// quando o lado de fora da curva não tem esse espaço livre.</summary>
        public const float DefaultSlideHorizonSeconds = 1f;
        private readonly float _targetDegrees;
        private readonly float _cornerCurvature;
        private readonly float _leadMeters;
        private readonly int _handbrakeTicks;
        private readonly int _cooldownTicks;
        private readonly float _reentryFraction;
        private readonly float _minimumEntryMetersPerSecond;
        private readonly float _entryMetersPerSecond;
        private readonly float _slideHorizonSeconds;
        private int _pullTicks;
        private int _sinceEntry;
        public DriftIntent(
            float targetDegrees = DefaultTargetDegrees,
            float cornerCurvature = DefaultCornerCurvature,
            float leadMeters = DefaultLeadMeters,
            float dt = 1f / 120f,
            float handbrakeSeconds = DefaultHandbrakeSeconds,
            float cooldownSeconds = DefaultCooldownSeconds,
            float reentryFraction = DefaultReentryFraction,
            float minimumEntryMetersPerSecond = DefaultMinimumEntryMetersPerSecond,
            float entryMetersPerSecond = DefaultEntryMetersPerSecond,
            float slideHorizonSeconds = DefaultSlideHorizonSeconds)
        {
            // Only the magnitude is kept; the sign comes from the curvature on each tick.
            _targetDegrees = Mathf.Abs(targetDegrees);
            _cornerCurvature = Mathf.Max(0.0001f, cornerCurvature);
            _leadMeters = Mathf.Max(0f, leadMeters);
            // Seconds become ticks, with at least 1. At 1/120 s, 0.3 s gives 36 ticks and 3 s
            // gives 360.
            _handbrakeTicks = Mathf.Max(1, Mathf.RoundToInt(handbrakeSeconds / Mathf.Max(0.0001f, dt)));
            _cooldownTicks = Mathf.Max(1, Mathf.RoundToInt(cooldownSeconds / Mathf.Max(0.0001f, dt)));
            _reentryFraction = Mathf.Clamp01(reentryFraction);
            _minimumEntryMetersPerSecond = minimumEntryMetersPerSecond;
            _entryMetersPerSecond = Mathf.Max(0f, entryMetersPerSecond);
            _slideHorizonSeconds = Mathf.Max(0f, slideHorizonSeconds);

            // Começa com a espera já cumprida, para a primeira entrada não esperar.
            _sinceEntry = int.MaxValue;
        }

        /// <summary>O horizonte do deslocamento lateral usado pela decisão.</summary>
        public float SlideHorizonSeconds => _slideHorizonSeconds;

        /// <summary>O alvo do piloto agora, em graus (o sinal segue a curva).</summary>
        public float TargetDegrees { get; private set; }

        /// <summary>A fração do freio de mão para este tick.</summary>
        public float Handbrake { get; private set; }

        /// <summary>O sinal da curva enquanto o freio de mão está puxado; zero no resto.</summary>
        public float AimBiasFraction { get; private set; }

        /// <summary>Quantas vezes o freio de mão já foi puxado nesta prova.</summary>
        public int Entries { get; private set; }

        /// <summary>Piso de velocidade pedido quando há curva pela frente; zero fora dela.</summary>
        public float SpeedFloorMetersPerSecond { get; private set; }

        /// <summary>
        /// Um tick de decisão: o alvo segue a curvatura à frente, limitado pelo espaço livre do lado
        /// de fora; o freio de mão é puxado quando há curva, a espera passou, o carro anda depressa
        /// o bastante e o deslize medido ainda não chegou à fração de reentrada do alvo.
        /// </summary>
        /// <param name="route">A volta medida.</param>
        /// <param name="stationMeters">Onde o carro está nela.</param>
        /// <param name="delayedSlipDegrees">O ângulo de deslize que o carro tinha um instante antes.</param>
        /// <param name="speedMetersPerSecond">A velocidade do carro.</param>
        /// <param name="clearLeftMeters">Espaço livre à esquerda, em metros.</param>
        /// <param name="clearRightMeters">Espaço livre à direita, em metros.</param>
        public void Update(CourseRoute route, float stationMeters, float delayedSlipDegrees, float speedMetersPerSecond, float clearLeftMeters = float.PositiveInfinity, float clearRightMeters = float.PositiveInfinity)
        {
            // The curvature is read the lead distance ahead, so the tail can open before the
            // corner.
            float curvature = route.CurvatureAt(route.Wrap(stationMeters + _leadMeters));
            bool inCorner = Mathf.Abs(curvature) >= _cornerCurvature;

            // Espaço do lado de fora contra o deslocamento lateral que o drift pede no horizonte.
            float outcome = curvature >= 0f ? clearRightMeters : clearLeftMeters;
            // This is the lateral travel the slide needs. At 15 m/s, sin 35° × 1 s is about 8.6 m,
            // and 4.3 m free gives clearance 0.5 and a 17.5° target. The 0.01 floor covers zero
            // speed or a zero horizon.
            float gap = Mathf.Max(0.01f, speedMetersPerSecond * Mathf.Sin(_targetDegrees * Mathf.Deg2Rad) * _slideHorizonSeconds);
            // The default infinite clearance clamps to 1, which gives the full target.
            float clearance = Mathf.Clamp01(outcome / gap);
            TargetDegrees = inCorner ? Mathf.Sign(curvature) * _targetDegrees * clearance : 0f;
            SpeedFloorMetersPerSecond = inCorner ? _entryMetersPerSecond : 0f;

            // During a pull the cooldown counter does not advance, so the cooldown runs from the
            // end of the pull.
            if (_pullTicks > 0)
            {
                _pullTicks--;
                Handbrake = 1f;
                // The sign follows the curvature on each tick of the pull, so it can change
                // mid-pull.
                AimBiasFraction = Mathf.Sign(curvature);

                return;
            }

            Handbrake = 0f;
            AimBiasFraction = 0f;
            // This guard keeps the int.MaxValue start from overflowing.
            if (_sinceEntry < int.MaxValue)
            {
                _sinceEntry++;
            }

            // Below 0.5 clearance the outside has less than half the room the slide needs, so no
            // entry is made.
            if (!inCorner || _sinceEntry < _cooldownTicks || speedMetersPerSecond < _minimumEntryMetersPerSecond || clearance < 0.5f)
            {
                return;
            }

            // Slip is measured toward the curve, so slip the other way gives a negative product
            // and never blocks. At 35° and 0.5 the entry is skipped from 17.5° of slip toward the
            // curve.
            if (delayedSlipDegrees * Mathf.Sign(curvature) >= _targetDegrees * _reentryFraction)
            {
                return; // já derrapa o bastante para o lado da curva
            }

            // The entry tick already pulls, then the handbrake stays on for _handbrakeTicks more
            // ticks, 37 in all at the defaults.
            _pullTicks = _handbrakeTicks;
            _sinceEntry = 0;
            Entries++;
            Handbrake = 1f;
            AimBiasFraction = Mathf.Sign(curvature);
        }

        public override string ToString()
            => $"alvo {TargetDegrees:+0;-0;0}deg, alavanca {Handbrake:0.0}, "
                + $"volante {AimBiasFraction:+0.0;-0.0;0.0}, {Entries} entradas";
    }
}
