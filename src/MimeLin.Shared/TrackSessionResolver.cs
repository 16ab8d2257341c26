using System;
using MimeLin.Core;

namespace MimeLin.Shared
{
    /// <summary>
    /// Turns a track pick into a <see cref="TrackSessionDescriptor"/> from the catalogue, and
    /// checks a descriptor another side sent against this side's catalogue.
    /// </summary>
    public static class TrackSessionResolver
    {
        /// <summary>The descriptor of a catalogue track; throws when this side cannot run it.</summary>
        public static TrackSessionDescriptor Resolve(string trackId, string layoutId)
        {
            // The arena needs no catalogue entry or surface map.
            if (string.IsNullOrEmpty(trackId) || trackId == TrackCatalog.ArenaId)
            {
                return TrackSessionDescriptor.Arena;
            }

            TrackCompatibility found = Find(trackId, layoutId, out TrackSurfaceMap map);
            if (found != TrackCompatibility.Compatible)
            {
                // The exception carries the compatibility, so callers can act on the reason
                // without parsing the message.
                throw new TrackSessionException(found, $"cannot resolve track '{trackId}' layout '{layoutId}': {found}");
            }

            // A null layout is stored as empty, so a later Validate of this descriptor looks up
            // the empty layout rather than null.
            return new TrackSessionDescriptor(trackId, layoutId ?? string.Empty, map.GeometryRevision, map.ContentHash);
        }

        /// <summary>Whether this side's copy of the track is the one the descriptor names.</summary>
        public static TrackCompatibility Validate(in TrackSessionDescriptor descriptor)
        {
            if (descriptor.IsArena)
            {
                return TrackCompatibility.Compatible;
            }

            TrackCompatibility found = Find(descriptor.TrackId, descriptor.LayoutId, out TrackSurfaceMap map);
            if (found != TrackCompatibility.Compatible)
            {
                return found;
            }

            // Revision is checked before the hash, so a copy that differs in both reports a
            // revision mismatch.
            if (map.GeometryRevision != descriptor.GeometryRevision)
            {
                return TrackCompatibility.TrackRevisionMismatch;
            }

            return map.ContentHash != descriptor.SimulationBakeHash
                ? TrackCompatibility.TrackBakeHashMismatch
                : TrackCompatibility.Compatible;
        }

        private static TrackCompatibility Find(string trackId, string layoutId, out TrackSurfaceMap map)
        {
            // The map is null on every result except Compatible.
            map = null;
            int index = TrackCatalog.IndexOf(trackId);
            if (index < 0)
            {
                return TrackCompatibility.UnknownTrack;
            }

            TrackDefinition track = TrackCatalog.At(index);
            if (!track.HasLayout(layoutId))
            {
                return TrackCompatibility.UnknownLayout;
            }

            map = track.SurfaceMap;
            // A known track and layout with no surface map counts as a failed bake load.
            return map == null ? TrackCompatibility.TrackBakeLoadFailed : TrackCompatibility.Compatible;
        }
    }

    /// <summary>A session asked for a track this side cannot run.</summary>
    public sealed class TrackSessionException : Exception
    {
        public TrackSessionException(TrackCompatibility compatibility, string message) : base(message)
        {
            Compatibility = compatibility;
        }

        public TrackCompatibility Compatibility { get; }
    }
}
