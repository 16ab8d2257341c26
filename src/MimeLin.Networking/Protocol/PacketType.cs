namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// The header's packet type byte. Values 1..13 are known (<see cref="PacketHeader.IsKnownPacketType"/>).
    /// </summary>
    public enum PacketType : byte
    {
        /// <summary>
        /// Zero is not a member: a zero type byte falls outside the known range 1..13.
        /// </summary>
        ConnectRequest = 1,
        ConnectChallenge = 2,
        ConnectResponse = 3,
        ConnectAccepted = 4,
        InputBundle = 5,
        Ping = 6,
        Pong = 7,
        /// <summary>A <see cref="WorldSnapshot"/>, unreliable at the snapshot rate.</summary>
        WorldSnapshot = 8,
        FullStateSnapshot = 9,
        PaintDelta = 10,
        ReliableEvent = 11,
        /// <summary>
        /// The known range ends at 13, so a type added after ServerShutdown falls outside it.
        /// </summary>
        Disconnect = 12,
        /// <summary>The match is over and the server is going away; carries a <see cref="DisconnectPayload"/>.</summary>
        ServerShutdown = 13,
    }
}
