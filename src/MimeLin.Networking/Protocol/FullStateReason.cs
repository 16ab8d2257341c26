namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Why a full state was sent or asked for; one byte, in the order of
    /// <see cref="FullStateReasons"/>' names.
    /// </summary>
    public enum FullStateReason : byte
    {
        /// <summary>
        /// The byte values go on the wire and must follow the order of FullStateReasons' names, so
        /// any addition belongs at the end of both.
        /// </summary>
        Unspecified = 0,
        /// <summary>"bootstrap": the first full state after a join.</summary>
        Join = 1,
        Reconnect = 2,
        /// <summary>"territory_gap": a paint delta did not apply onto the held revision.</summary>
        RevisionGap = 3,
        ChecksumMismatch = 4,
        /// <summary>"explicit_recovery".</summary>
        ExplicitRequest = 5,
        ServerResync = 6,
    }
}
