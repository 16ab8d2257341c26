namespace MimeLin.Networking.Protocol
{
    /// <summary>Why the server refused a start request; the byte after a StartRefused event.</summary>
    public enum StartRefusedReason : byte
    {
        /// <summary>
        /// Zero, so a default or unset reason byte reads as Unknown.
        /// </summary>
        Unknown = 0,
        NotHost = 1,
        NotEnoughPlayers = 2,
        /// <summary>Someone seated has not reported ready (still loading).</summary>
        NotReady = 3,
        WrongPhase = 4,
    }

    /// <summary>Why the server refused a team request; the byte after a TeamRefused event.</summary>
    public enum TeamRefusedReason : byte
    {
        /// <summary>
        /// Zero, so a default reason byte reads as UnknownTeam.
        /// </summary>
        UnknownTeam = 0,
        TeamFull = 1,
        WrongPhase = 2,
        AlreadyOnTeam = 3,
    }
}
