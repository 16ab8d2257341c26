using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Simulation.Course
{
    /// <summary>
    /// Onde o carro está no <see cref="CourseRoute"/>: estação, deslocamento lateral e voltas.
    /// </summary>
    /// <remarks>
    /// A projeção não procura o mais perto da pista inteira: só o que cabe no trecho um pouco atrás
    /// (<see cref="LookBackMeters"/>) e à frente (<see cref="LookAheadMeters"/>) da última estação,
    /// para que uma pista que passa perto de si mesma não faça a estação saltar.
    /// </remarks>
    public sealed class CourseProgress
    {
        /// <summary>Quanto a projeção alcança atrás do último estado.</summary>
        public const float LookBackMeters = 3f;

        /// <summary>Quanto a projeção alcança à frente do último estado.</summary>
        public const float LookAheadMeters = 12f;

        /// <summary>
        /// Numa pista de ponta a ponta, a que distância do fim a prova conta como terminada.
        /// </summary>
        public const float FinishLineMeters = 5f;

        private readonly CourseRoute _route;
        private float _station;
        private float _offset;
        private bool _seeded;

        public CourseProgress(CourseRoute route)
        {
            _route = route;
            _station = 0f;
            _offset = 0f;
        }

        /// <summary>Qual fita está sendo medida.</summary>
        public CourseRoute Route => _route;

        /// <summary>Estação dentro da volta atual.</summary>
        public float StationMeters => _station;

        /// <summary>Quanto o carro está para o lado esquerdo da linha do meio.</summary>
        public float OffsetMeters => _offset;

        /// <summary>Voltas inteiras contadas.</summary>
        public int LapsCompleted { get; private set; }

        /// <summary>Distância percorrida do grid, contando as voltas (circuito) ou o trecho todo (linha reta).</summary>
        public float DistanceMeters => LapsCompleted * _route.LengthMeters + _station;

        /// <summary>Num circuito, terminado depois de uma volta completa; numa linha reta, perto do fim da fita.</summary>
        public bool Finished => _route.IsClosed ? LapsCompleted > 0 : _station >= _route.LengthMeters - FinishLineMeters;

        /// <summary>Parte do percurso feita, um por volta num circuito.</summary>
        public float Fraction => _route.LengthMeters > 0f ? DistanceMeters / _route.LengthMeters : 0f;

        /// <summary>Coloca a medida no ponto certo logo de início, de onde o carro já está.</summary>
        public void SeedAt(Vector3 worldPosition)
        {
            // When the projection fails, station and offset stay at zero but the state still
            // counts as seeded, so later ticks search around station zero.
            if (_route.TryProject(worldPosition, out float station, out float offset))
            {
                _station = _route.Wrap(station);
                _offset = offset;
            }

            _seeded = true;
        }

        /// <summary>
        /// Um tick à frente: acha a estação mais perto da posição dentro da janela em volta da
        /// última estação e conta a volta quando a estação passa da linha de chegada para a frente.
        /// </summary>
        public void Advance(Vector3 worldPosition)
        {
            // The window search needs a previous station, so the first call only seeds from a
            // projection over the whole route and returns without counting anything.
            if (!_seeded)
            {
                SeedAt(worldPosition);

                return;
            }

            Vector2 world = new Vector2(worldPosition.x, worldPosition.z);
            // Spacing has a 0.05 m floor so the step counts stay bounded. At 1 m spacing the loop
            // tries 3 steps back and 12 ahead, 16 points in all.
            float spacing = Mathf.Max(0.05f, _route.SampleSpacingMeters);
            int behind = Mathf.CeilToInt(LookBackMeters / spacing);
            int ahead = Mathf.CeilToInt(LookAheadMeters / spacing);
            float bestStep = 0f;
            float bestDistanceSquared = float.MaxValue;
            // The comparison is strict, so on a tie the earliest step, the one furthest back, is
            // kept.
            for (int step = -behind; step <= ahead; step++)
            {
                float distance = step * spacing;
                Vector3 point = _route.PointAt(_station + distance, 0f);
                float dx = point.x - world.x;
                float dz = point.z - world.y;
                float distanceSquared = dx * dx + dz * dz;
                if (distanceSquared < bestDistanceSquared)
                {
                    bestDistanceSquared = distanceSquared;
                    bestStep = distance;
                }
            }

            // On an open route the station is clamped to the ends of the ribbon instead of
            // wrapped.
            float newStation = _route.IsClosed
                ? _route.Wrap(_station + bestStep)
                : Mathf.Clamp(_station + bestStep, 0f, _route.LengthMeters);
            // A lap counts only when the step went forward and the wrapped station came out below
            // the old one, meaning the seam was crossed forward. A backward crossing leaves the
            // count as it is.
            if (_route.IsClosed && bestStep > 0f && newStation < _station)
            {
                LapsCompleted += 1;
            }

            _station = newStation;
            _offset = OffsetAt(_station, world);
        }

        /// <summary>Quanto o carro está do lado esquerdo da linha do meio naquela estação.</summary>
        private float OffsetAt(float station, Vector2 world)
        {
            Vector3 point = _route.PointAt(station, 0f);
            float radians = _route.HeadingDegreesAt(station) * Mathf.Deg2Rad;
            // With 0 = north and clockwise heading, forward is (sin, cos) and the left normal is
            // (-cos, sin). At heading 0 the left normal is (-1, 0), so a positive result means
            // left of the centreline.
            Vector2 leftNormal = new Vector2(-Mathf.Cos(radians), Mathf.Sin(radians));
            return (world.x - point.x) * leftNormal.x + (world.y - point.z) * leftNormal.y;
        }

        public override string ToString()
        {
            string lap = LapsCompleted > 0 ? $", {LapsCompleted} volta(s)" : "";

            return $"{DistanceMeters:0.0}m de {_route.LengthMeters:0.0} "
                + $"({Fraction * 100f:0.0}%), {_offset:+0.0;-0.0}m do meio" + lap;
        }
    }
}
