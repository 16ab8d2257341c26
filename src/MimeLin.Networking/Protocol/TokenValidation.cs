namespace MimeLin.Networking.Protocol
{
    /// <summary>What <see cref="MatchTokenAuthority.Validate"/> found about a token.</summary>
    public enum TokenValidation
    {
        /// <summary>
        /// Zero, so a default-initialised TokenValidation reads as Valid.
        /// </summary>
        Valid = 0,
        Malformed = 1,
        BadSignature = 2,
        PlayerMismatch = 3,
        WrongMatch = 4,
        IdentityExpired = 5,
        Expired = 6,
    }
}
