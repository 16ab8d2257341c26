/*
 * Enumerates six outcomes; Compatible, listed first, is the zero default value.
 */
namespace MimeLin.Shared
{
    public enum TrackCompatibility
    {
        Compatible,
        UnknownTrack,
        UnknownLayout,
        TrackRevisionMismatch,
        TrackBakeHashMismatch,
        TrackBakeLoadFailed
    }
}
