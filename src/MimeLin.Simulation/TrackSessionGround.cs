using MimeLin.Core;
using MimeLin.Core.Tracks;
using MimeLin.Shared;
using MimeLin.Simulation.Paint;
using MimeLin.Vehicle.Simulation.Contact;

namespace MimeLin.Simulation
{
    /// <summary>
    /// O que é que um descritor de sessão quer dizer na altura de conduzir, de contactar o chão e de pintar. Numa arena o chão é um plano;
    /// numa pista é o mapa que o catálogo diz que ela tem, donde se lê o tipo de chão por baixo das rodas e o quadriculado da pintura.
    /// </summary>
    public static class TrackSessionGround
    {
        /// <summary>O chão de uma arena é um plano; o de uma pista, o mapa pintado que o catálogo diz que ela tem.</summary>
        public static IGroundProbe For(in TrackSessionDescriptor descriptor)
        {
            // An arena is a plane at height zero, bounded by the arena's half extent. It needs no
            // catalog lookup, so an arena descriptor never throws here.
            if (descriptor.IsArena) return new FlatGroundProbe(0f, ArenaDimensions.GroundHalfExtentMeters, true);

            // This is the one lookup here that throws on anything but Compatible. The paint,
            // region, ribbon and map lookups below fall back to empty or null instead.
            TrackCompatibility compatibility = TrackSessionResolver.Validate(descriptor);
            if (compatibility != TrackCompatibility.Compatible)
                throw new TrackSessionException(compatibility, $"cannot run a session on {descriptor}: {compatibility}");

            // This is reached only after validation returned Compatible for this descriptor.
            TrackDefinition entry = TrackCatalog.At(TrackCatalog.IndexOf(descriptor.TrackId));
            return new TrackGroundProbe(entry.SurfaceMap, 0f);
        }

        /// <summary>
        /// O quadriculado de pintura de uma sessão. Uma arena não tem pintura, por isso volta um quadriculado vazio; uma pista dá-lhe o do
        /// mapa dela.
        /// </summary>
        public static PaintGrid PaintGridFor(in TrackSessionDescriptor descriptor)
        {
            // Paint lookups return an empty grid rather than throwing, because painting runs
            // mid-session.
            if (descriptor.IsArena) return new PaintGrid();

            TrackSurfaceMap map = MapFor(descriptor);
            if (map == null) return new PaintGrid(); // Sem mapa não há onde pintar. Nunca lançar exceção na altura de pintar.

            // This is null for a track the catalog does not know; that case falls to the
            // map-covering grid below.
            var ribbon = RibbonFor(descriptor);

            // Uma pista que não se cruza por cima de si pinta no espaço da fita: o metro onde salpicaste tinta é o metro da pista, e não o
            // texel que calhou no mapa.
            return ribbon != null && !ribbon.FoldsOverItself
                ? new PaintGrid(new RibbonPaintSpace(ribbon, map, 0.1f))
                : PaintGrid.Covering(map, map.SideMeters, map.CentreMeters);
        }

        /// <summary>
        /// O quadriculado que o treino pinta nessa pista: a pegada inteira dela, centrada no mapa, com pelo menos
        /// <paramref name="floor"/> metros do centro à borda.
        /// </summary>
        public static PaintGrid PracticePaintGridFor(in TrackSessionDescriptor descriptor, float floor)
        {
            TrackDefinition track = TrackCatalog.At(TrackCatalog.IndexOf(descriptor.TrackId));
            TrackSurfaceMap map = MapFor(descriptor);
            // The grid's half size is never below floor. For example, a 40 m half extent with a 60
            // m floor gives a grid 120 m across.
            float half = UnityEngine.Mathf.Max(track.HalfExtentMeters, floor);
            // Without a map the grid is centred on the world origin.
            return PaintGrid.Covering(PaintableRegionFor(descriptor), half * 2f,
                map != null ? map.CentreMeters : UnityEngine.Vector2.zero);
        }

        /// <summary>
        /// A região pintável de uma sessão: o mapa da pista, ou a da arena quando não há mapa.
        /// </summary>
        public static IPaintableRegion PaintableRegionFor(in TrackSessionDescriptor descriptor)
        {
            if (descriptor.IsArena) return ArenaPaintableRegion.Instance;
            TrackSurfaceMap map = MapFor(descriptor);
            // The cast gives both branches of the conditional a common type.
            return map != null ? (IPaintableRegion)map : ArenaPaintableRegion.Instance;
        }

        /// <summary>
        /// O troço cujo traçado a sessão conduz, ou null numa arena ou numa pista que o catálogo não conhece.
        /// </summary>
        public static TrackRibbon RibbonFor(in TrackSessionDescriptor descriptor)
        {
            if (descriptor.IsArena) return null;
            int index = TrackCatalog.IndexOf(descriptor.TrackId);
            // An index of -1 means the catalog does not know the track; that gives null rather
            // than an exception.
            return index >= 0 ? TrackRibbon.For(TrackCatalog.At(index).Geometry, descriptor.LayoutId) : null;
        }

        /// <summary>O mapa da sessão, ou null numa arena (onde o chão é um plano e não se lê nenhum mapa).</summary>
        public static TrackSurfaceMap MapFor(in TrackSessionDescriptor descriptor)
        {
            if (descriptor.IsArena) return null;
            int index = TrackCatalog.IndexOf(descriptor.TrackId);
            // Same unknown-track rule as RibbonFor: null, never an exception.
            return index >= 0 ? TrackCatalog.At(index).SurfaceMap : null;
        }
    }
}
