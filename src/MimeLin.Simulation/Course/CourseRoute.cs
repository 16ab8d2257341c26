using MimeLin.Core;
using MimeLin.Core.Tracks;
using UnityEngine;

namespace MimeLin.Simulation.Course
{
    /// <summary>
    /// A linha de um layout do plano de pista como percurso medido: estação, ponto, direção e
    /// curvatura ao longo da fita.
    /// </summary>
    /// <remarks>
    /// Lê a <see cref="TrackRibbon"/> sem copiá-la. Num circuito a estação volta a zero depois
    /// da volta.
    /// </remarks>
    public sealed class CourseRoute
    {
        private readonly TrackRibbon _ribbon;

        /// <summary>
        /// The constructor is private, so routes come only from For, which never passes a null
        /// ribbon.
        /// </summary>
        private CourseRoute(
            TrackRibbon ribbon, string trackId, string layoutId, Vector3 startPosition,
            float startHeadingDegrees, float knownLengthMetres)
        {
            _ribbon = ribbon;
            TrackId = trackId;
            LayoutId = layoutId;
            StartPosition = startPosition;
            StartHeadingDegrees = startHeadingDegrees;
            KnownLengthMeters = knownLengthMetres;
        }

        public string TrackId { get; }
        public string LayoutId { get; }

        /// <summary>Âncora de largada declarada pelo layout, no plano de jogo.</summary>
        public Vector3 StartPosition { get; }

        /// <summary>Para que lado essa âncora olha, em graus.</summary>
        public float StartHeadingDegrees { get; }

        /// <summary>Comprimento declarado pelo layout, em metros.</summary>
        public float KnownLengthMeters { get; }

        /// <summary>O comprimento da volta, pela mesma conta da <see cref="TrackRibbon"/>.</summary>
        public float LengthMeters => _ribbon.LengthMeters;

        /// <summary>Pista em volta fechada (<c>true</c>) ou de ponta a ponta (<c>false</c>).</summary>
        public bool IsClosed => _ribbon.IsClosed;

        public float WidthMeters => _ribbon.WidthMeters;
        public float HalfWidthMeters => _ribbon.HalfWidthMeters;
        public float SampleSpacingMeters => _ribbon.SampleSpacingMeters;

        /// <summary>A própria <see cref="TrackRibbon"/> por baixo da rota.</summary>
        public TrackRibbon Ribbon => _ribbon;

        /// <summary>A rota de um layout que o plano de pista declara.</summary>
        /// <param name="track">Plano de pista que o jogo lê.</param>
        /// <param name="layoutId">Layout do plano, ou <c>null</c> para o primeiro declarado.</param>
        /// <returns>Rota desse layout, ou <c>null</c> sem plano, layout ou fita.</returns>
        public static CourseRoute For(TrackDefinition track, string layoutId = null)
        {
            if (track == null)
            {
                return null;
            }

            // A given layout id always wins. With none given and no layouts declared, the null or
            // empty id goes through and geometry.Layout decides.
            string requested = !string.IsNullOrEmpty(layoutId) || track.LayoutIds.Count == 0
                ? layoutId
                : track.LayoutIds[0];

            // The definition's id is passed as the track id, so it takes precedence over the
            // geometry's own.
            return For(track.Geometry, requested, track.Id);
        }

        /// <summary>A rota do layout pedido de uma geometria de pista.</summary>
        /// <param name="geometry">A geometria da pista.</param>
        /// <param name="layoutId">Layout da geometria.</param>
        /// <param name="trackId">Id da pista; sem ele, vale o da geometria.</param>
        /// <returns>Rota do layout, ou <c>null</c> quando o layout não existe ou a fita não sai.</returns>
        public static CourseRoute For(TrackGeometry geometry, string layoutId, string trackId = null)
        {
            if (geometry == null)
            {
                return null;
            }

            TrackLayout layout = geometry.Layout(layoutId);
            if (layout == null)
            {
                return null;
            }

            TrackRibbon ribbon = TrackRibbon.For(geometry, layout.Id);
            if (ribbon == null)
            {
                return null;
            }

            return new CourseRoute(
                ribbon,
                trackId ?? geometry.TrackId,
                layout.Id,
                new Vector3(layout.StartPosition.x, 0f, layout.StartPosition.y),
                layout.StartHeadingDegrees,
                layout.KnownLengthMetres);
        }

        /// <summary>O meio da linha, deslocado <paramref name="offsetMeters"/> metros para o lado dela.</summary>
        public Vector3 PointAt(float distanceMeters, float offsetMeters = 0f)
        {
            Vector2 point = _ribbon.PointAt(distanceMeters, offsetMeters);

            return new Vector3(point.x, 0f, point.y);
        }

        /// <summary>Para que lado a linha aponta ali, no sentido de Unity (graus de guinada, 0 = norte, crescendo no sentido do relógio).</summary>
        public float HeadingDegreesAt(float distanceMeters)
        {
            Vector2 forward = _ribbon.ForwardAt(distanceMeters);

            // Atan2(x, y) measures yaw from +z toward +x. Forward (1, 0) gives 90 and (0, -1)
            // gives 180.
            return Mathf.Atan2(forward.x, forward.y) * Mathf.Rad2Deg;
        }

        /// <summary>A curvatura da linha ali: a mesma que o <see cref="CourseSpeedPlan"/> usa.</summary>
        public float CurvatureAt(float distanceMeters) => _ribbon.CurvatureAt(distanceMeters);

        /// <summary>Estação dentro da volta; uma pista de ponta a ponta não dá a volta nenhuma.</summary>
        public float Wrap(float distanceMeters) => _ribbon.Wrap(distanceMeters);

        /// <summary>
        /// Quanto se anda indo de uma estação até a outra, pela menor volta quando a pista é em
        /// volta e pela diferença de verdade quando não é.
        /// </summary>
        public float Delta(float fromMeters, float toMeters)
        {
            // On a circuit the shorter way round is taken. With length 100, going from 95 to 5
            // gives -90, which becomes +10.
            float delta = toMeters - fromMeters;
            if (!IsClosed)
            {
                return delta;
            }

            float length = LengthMeters;
            if (delta > length * 0.5f)
            {
                delta -= length;
            }
            else if (delta < -length * 0.5f)
            {
                delta += length;
            }

            return delta;
        }

        /// <summary>
        /// Projeta uma posição do mundo na fita: estação e deslocamento lateral.
        /// </summary>
        public bool TryProject(Vector3 world, out float distanceMeters, out float offsetMeters)
        {
            // Only x and z reach the ribbon; height is ignored.
            return _ribbon.TryProject(new Vector2(world.x, world.z), out distanceMeters, out offsetMeters);
        }

        /// <summary>
        /// Se a direção declarada da largada concorda com a da fita no início, dentro de
        /// <see cref="HeadingAgreementDegrees"/>.
        /// </summary>
        public bool StartHeadingAgreesWithRoute(out float differenceDegrees)
        {
            // DeltaAngle wraps into [-180, 180], so a start heading of 359 against 1 gives 2 and
            // still agrees.
            differenceDegrees = Mathf.DeltaAngle(StartHeadingDegrees, HeadingDegreesAt(0f));

            return Mathf.Abs(differenceDegrees) <= HeadingAgreementDegrees;
        }

        /// <summary>Tolerância, em graus, entre a direção da largada e a da fita.</summary>
        public const float HeadingAgreementDegrees = 2f;

        public override string ToString()
            => $"{TrackId}/{LayoutId}: {LengthMeters:0.0}m "
                + $"{(IsClosed ? "em volta" : "de ponta a ponta")}, {WidthMeters:0.0}m de largura, "
                + $"partindo de {StartHeadingDegrees:0.0}deg";
    }
}
