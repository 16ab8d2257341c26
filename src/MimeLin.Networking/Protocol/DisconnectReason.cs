namespace MimeLin.Networking.Protocol
{
    /// <summary>Why a connection ended or was refused; one byte on the wire.</summary>
    public enum DisconnectReason : byte
    {
        /// <summary>
        /// The numbers are the bytes on the wire. Existing values must not be renumbered or reused;
        /// add new ones at the end.
        /// </summary>
        None = 0,
        ServerClosed = 1,
        ClientRequested = 2,
        ServerTimedOut = 3,
        ServerShutdown = 4,
        ProtocolMismatch = 5,
        /// <summary>The join token does not parse, is not signed with this server's secret, or names another player or match.</summary>
        InvalidToken = 6,
        TokenExpired = 7,
        /// <summary>The challenge answer is missing, late or wrong.</summary>
        AuthenticationFailed = 8,
        DuplicatePlayerId = 9,
        ReconnectWindowExpired = 10,
        ServerFull = 11,
    }
}
