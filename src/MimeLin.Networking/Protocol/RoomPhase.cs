namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// The room's phase as <see cref="RoomStatePayload.LifecycleState"/> carries it: the server's
    /// match state byte, of which the client reads these.
    /// </summary>
    public enum RoomPhase : byte
    {
        /// <summary>The lobby: players join, pick teams and get ready.</summary>
        AcceptingPlayers = 3,
        /// <summary>Start granted; cars are held on the grid until it runs out.</summary>
        Countdown = 4,
        /// <summary>
        /// Match state bytes other than 3, 4 and 5 have no member here.
        /// </summary>
        Running = 5,
    }
}
