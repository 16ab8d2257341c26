using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation.Driver
{
    /// <summary>O que a varredura acha do que sobra de asfalto em cada raio do leque.</summary>
    public readonly struct CorridorReading
    {
        /// <summary>Falso quando nenhum raio enxergou asfalto.</summary>
        public readonly bool HasCorridor;

        /// <summary>Graus do raio escolhido, em relação à frente do carro.</summary>
        public readonly float HeadingDegrees;

        /// <summary>Metros de asfalto contínuo ao longo desse raio, limitados pelo alcance.</summary>
        public readonly float ClearMeters;

        /// <summary>O mesmo medido reto para a frente, independente do raio escolhido.</summary>
        public readonly float AheadMeters;

        public CorridorReading(bool hasCorridor, float headingDegrees, float clearMeters, float aheadMeters)
        {
            HasCorridor = hasCorridor;
            HeadingDegrees = headingDegrees;
            ClearMeters = clearMeters;
            AheadMeters = aheadMeters;
        }

        public override string ToString() => HasCorridor
            ? $"pista a {HeadingDegrees:0.0}deg, {ClearMeters:0.0}m livres ({AheadMeters:0.0}m em frente)"
            : "sem pista";
    }

    /// <summary>
    /// O leque de raios do dirigente por asfalto: direções fixas num plano horizontal, cada uma
    /// andada em degraus fixos até acabar a superfície de corrida, consultando o chão a cada degrau.
    /// </summary>
    public sealed class SurfaceCorridorSense
    {
        /// <summary>Quantos raios, incluindo o da frente; ímpar, para haver sempre um raio central.</summary>
        public const int DefaultRays = 9;

        /// <summary>Meia abertura do leque, em graus contados da frente para cada lado.</summary>
        public const float DefaultHalfFanDegrees = 60f;

        /// <summary>Alcance por raio, em metros; passa disso o raio devolve o que achou.</summary>
        public const float DefaultReachMeters = 24f;

        /// <summary>Distância entre os degraus que consultam o chão, em metros.</summary>
        public const float DefaultStepMeters = 0.5f;

        private const float ProbeHeightMeters = 2f;

        private const float ProbeDepthMeters = 4f;

        private readonly float[] _rayDegrees;
        private readonly float[] _clearMeters;
        private readonly float[] _scores;
        private float _reachMeters;
        private readonly float _stepMeters;

        /// <summary>Foco do leque: 1 é reto, mais junta os raios em volta da frente.</summary>
        public const float DefaultConcentration = 1f;

        /// <summary>Alcance por raio; pode ser mudado sem refazer o leque.</summary>
        public float ReachMeters { get => _reachMeters; set => _reachMeters = Mathf.Max(_stepMeters, value); }

        /// <summary>A direção para a frente que o leque usou na última leitura.</summary>
        public Vector3 LastForward { get; private set; } = Vector3.forward;

        /// <summary>A direção para a direita que o leque usou na última leitura.</summary>
        public Vector3 LastRight { get; private set; } = Vector3.right;
        /// <param name="concentration">
        /// Como os raios se abrem: 1 é espaçamento igual, &gt;1 junta mais em volta da frente,
        /// &lt;1 espalha para as bordas; as pontas do leque não mudam.
        /// </param>
        public SurfaceCorridorSense(
            int rays = DefaultRays,
            float halfFanDegrees = DefaultHalfFanDegrees,
            float reachMeters = DefaultReachMeters,
            float stepMeters = DefaultStepMeters,
            float concentration = DefaultConcentration)
        {
            // There are at least 3 rays, and an even count is raised by one so a ray sits at
            // exactly 0°. For example, rays = 4 gives 5.
            int count = Mathf.Max(3, rays);
            _rayDegrees = new float[(count & 1) == 1 ? count : count + 1];
            _clearMeters = new float[_rayDegrees.Length];
            _scores = new float[_rayDegrees.Length];
            _reachMeters = Mathf.Max(stepMeters, reachMeters);
            // A floor on the step keeps ClearAlong from running a huge number of probes per ray.
            _stepMeters = Mathf.Max(0.05f, stepMeters);
            int half = (_rayDegrees.Length - 1) / 2;
            // The focus is clamped to 0.25–4 before it is used as an exponent.
            float focus = Mathf.Clamp(concentration, 0.25f, 4f);
            for (int i = 0; i < _rayDegrees.Length; i++)
            {
                // With 9 rays, half is 4. Index 6 gives 0.5, which is 30° at focus 1 and 15° at
                // focus 2. Indexes 0 and 8 stay at ±60° for any focus, because 1 to any power is
                // 1.
                float signed = (i - half) / (float)half;
                _rayDegrees[i] = halfFanDegrees * Mathf.Sign(signed) * Mathf.Pow(Mathf.Abs(signed), focus);
            }
        }

        /// <summary>
        /// Desloca a origem da varredura para o lado, em metros ao longo da direita do carro.
        /// </summary>
        public float LateralOffsetMeters { get; set; }

        /// <summary>Quantos raios o leque tem.</summary>
        public int Rays => _rayDegrees.Length;

        /// <summary>Graus do raio <paramref name="index"/> contados da frente do carro.</summary>
        public float RayDegrees(int index) => _rayDegrees[index];

        /// <summary>
        /// Metros de asfalto contínuo do raio <paramref name="index"/> na última leitura, limitados
        /// pelo alcance e interrompidos no primeiro degrau fora da pista.
        /// </summary>
        public float ClearMeters(int index) => _clearMeters[index];

        /// <summary>Onde o leque abriu a última leitura, para depuração.</summary>
        public Vector3 LastOrigin { get; private set; }

        /// <summary>
        /// Qual superfície conta de asfalto: <see cref="SurfaceKind.Track"/> e <see cref="SurfaceKind.Apron"/>.
        /// </summary>
        public static bool IsRacingSurface(SurfaceKind surface)
            => surface == SurfaceKind.Asphalt || surface == SurfaceKind.RunoffAsphalt;

        /// <summary>
        /// Superfície marcada responde pela própria marca; chão com contato e sem marca conta como
        /// asfalto; sem contato, não conta.
        /// </summary>
        public static bool IsRacingSurface(in GroundHit hit)
            => hit.HasContact && (!hit.HasSurface || IsRacingSurface(hit.Surface));

        /// <summary>
        /// Até onde, lateralmente, o asfalto livre chega de um lado do carro: a maior distância
        /// perpendicular à frente entre os raios daquele lado, na última <see cref="Read"/>.
        /// </summary>
        public float LateralExtentMeters(bool rightSide)
        {
            float extent = 0f;
            for (int i = 0; i < _rayDegrees.Length; i++)
            {
                float degrees = _rayDegrees[i];
                // The 0° ray belongs to neither side.
                if (rightSide ? degrees > 0f : degrees < 0f)
                {
                    // componente lateral (seno) do comprimento livre desse raio
                    float lateral = _clearMeters[i] * Mathf.Abs(Mathf.Sin(degrees * Mathf.Deg2Rad));
                    if (lateral > extent)
                    {
                        extent = lateral;
                    }
                }
            }

            return extent;
        }

        /// <summary>
        /// Quanto tem de asfalto na direção <paramref name="degrees"/>, pelo raio de leque mais perto.
        /// </summary>
        public float ClearTowards(float degrees)
        {
            int nearest = 0;
            for (int i = 1; i < _rayDegrees.Length; i++)
            {
                // A strict less-than keeps the lower index when two rays are equally near.
                if (Mathf.Abs(_rayDegrees[i] - degrees) < Mathf.Abs(_rayDegrees[nearest] - degrees))
                {
                    nearest = i;
                }
            }

            return _clearMeters[nearest];
        }

        /// <summary>
        /// Varre o leque a partir do meio do entre-eixos e escolhe o raio com mais asfalto livre;
        /// com uma direção no <paramref name="hint"/>, pesa cada raio pelo cosseno até ela.
        /// </summary>
        public CorridorReading Read(
            in CarState state,
            VehicleDefinition car,
            IGroundProbe ground,
            in DriverDirectionHint hint)
        {
            // Clearing first means an early return leaves zeros, not the previous reading, for
            // ClearMeters, ClearTowards and LateralExtentMeters.
            for (int i = 0; i < _clearMeters.Length; i++)
            {
                _clearMeters[i] = 0f;
                _scores[i] = 0f;
            }

            if (car == null || ground == null)
            {
                return new CorridorReading(false, 0f, 0f, 0f);
            }

            // The fan opens half a wheelbase ahead of the body origin, which is mid-wheelbase.
            Vector3 origin = state.BodyOrigin(car) + state.Rotation * Vector3.forward * (car.Wheelbase * 0.5f);
            if (Mathf.Abs(LateralOffsetMeters) > 0.0001f)
            {
                origin += state.Rotation * Vector3.right * LateralOffsetMeters;
            }
            Vector3 forward = Flatten(state.Rotation * Vector3.forward);
            Vector3 right = Flatten(state.Rotation * Vector3.right);
            // A car pointing straight up or down has no horizontal heading, so it reports no
            // corridor and leaves the Last* properties untouched.
            if (forward.sqrMagnitude < 0.000001f || right.sqrMagnitude < 0.000001f)
            {
                return new CorridorReading(false, 0f, 0f, 0f);
            }

            LastOrigin = origin;
            LastForward = forward;
            LastRight = right;

            int center = (_clearMeters.Length - 1) / 2;
            int chosen = center;
            bool goalAhead = hint.HasHeading;
            // Atan2(x, z) measures yaw from +z toward +x, the same sense as positive ray degrees.
            // DeltaAngle turns the hint into a relative angle in −180..180. For example, yaw 90°
            // and hint 120° give +30°.
            float goalDegrees = goalAhead
                ? Mathf.DeltaAngle(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, hint.HeadingDegrees)
                : 0f;
            for (int i = 0; i < _clearMeters.Length; i++)
            {
                float radians = _rayDegrees[i] * Mathf.Deg2Rad;
                Vector3 direction = forward * Mathf.Cos(radians) + right * Mathf.Sin(radians);
                _clearMeters[i] = ClearAlong(origin, direction, ground);
                // Rays more than 90° from the goal score zero. For example, a ray at 30° with the
                // goal at −60° has cos 90° = 0.
                _scores[i] = goalAhead
                    ? _clearMeters[i] * Mathf.Max(0f, Mathf.Cos((_rayDegrees[i] - goalDegrees) * Mathf.Deg2Rad))
                    : _clearMeters[i];
                // The search starts at the center ray, and on equal scores the ray nearer straight
                // ahead wins.
                if (_scores[i] > _scores[chosen]
                    || (_scores[i] == _scores[chosen]
                        && Mathf.Abs(_rayDegrees[i]) < Mathf.Abs(_rayDegrees[chosen])))
                {
                    chosen = i;
                }
            }

            // Com destino e nenhum raio pontuando: fica o raio mais perto do destino que ainda
            // enxerga asfalto; sem nenhum, a leitura diz que não há pista.
            if (goalAhead && _scores[chosen] <= 0f)
            {
                chosen = -1;
                for (int i = 0; i < _clearMeters.Length; i++)
                {
                    if (_clearMeters[i] <= 0f)
                    {
                        continue;
                    }

                    if (chosen < 0
                        || Mathf.Abs(_rayDegrees[i] - goalDegrees) < Mathf.Abs(_rayDegrees[chosen] - goalDegrees))
                    {
                        chosen = i;
                    }
                }

                if (chosen < 0)
                {
                    // The straight-ahead distance is still reported even when there is no
                    // corridor.
                    return new CorridorReading(false, 0f, 0f, _clearMeters[center]);
                }
            }

            bool hasCorridor = _clearMeters[chosen] > 0f;
            return new CorridorReading(
                hasCorridor,
                _rayDegrees[chosen],
                _clearMeters[chosen],
                _clearMeters[center]);
        }

        private float ClearAlong(Vector3 origin, Vector3 direction, IGroundProbe ground)
        {
            float covered = 0f;
            // The walk stops at the first probe that misses or lands off racing surface and
            // returns the last good distance. For example, with a step of 0.5 and a failing probe
            // at 3.5, the result is 3.0.
            while (covered < _reachMeters)
            {
                // The last step is clipped to the reach, so a reach of 24.2 probes at 24.0 and
                // then 24.2.
                float end = Mathf.Min(covered + _stepMeters, _reachMeters);
                Vector3 point = origin + direction * end;
                // Each probe starts 2 m above the origin's height and reaches 6 m down. Ground
                // counts only if it lies between 2 m above and 4 m below the fan origin.
                if (!ground.Probe(
                        new Vector3(point.x, origin.y + ProbeHeightMeters, point.z),
                        Vector3.down,
                        ProbeHeightMeters + ProbeDepthMeters,
                        out GroundHit hit)
                    || !IsRacingSurface(hit))
                {
                    return covered;
                }

                covered = end;
            }

            return covered;
        }

        private static Vector3 Flatten(Vector3 direction)
        {
            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            // A near-zero vector is returned as is, without dividing by its tiny length; Read
            // checks for it.
            return flat.sqrMagnitude < 0.000001f ? flat : flat.normalized;
        }
    }
}
