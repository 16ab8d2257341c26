using MimeLin.Core;

namespace MimeLin.Shared
{
    /// <summary>
    /// Which track a session runs, and the revision and bake hash of the surface map it was
    /// resolved against, so a client can tell whether its copy of the track is the same one.
    /// An empty track id is the arena.
    /// </summary>
    public readonly struct TrackSessionDescriptor
    {
        public readonly string TrackId;
        public readonly string LayoutId;
        public readonly int GeometryRevision;
        public readonly ulong SimulationBakeHash;

        public TrackSessionDescriptor(string trackId, string layoutId, int revision, ulong bakeHash)
        {
            TrackId = trackId;
            LayoutId = layoutId;
            GeometryRevision = revision;
            SimulationBakeHash = bakeHash;
        }

        /// <summary>The arena: a flat floor, no map.</summary>
        public static TrackSessionDescriptor Arena => new TrackSessionDescriptor(string.Empty, string.Empty, 0, 0UL);

        /// <summary>
        /// An empty id and the catalogue's arena id both count as the arena.
        /// </summary>
        public bool IsArena => string.IsNullOrEmpty(TrackId) || TrackId == TrackCatalog.ArenaId;

        public override string ToString()
        {
            // The hash is printed as 16 upper-case hex digits with leading zeros.
            return IsArena ? TrackCatalog.ArenaId : $"{TrackId}/{LayoutId} r{GeometryRevision} {SimulationBakeHash:X16}";
        }
    }
}
