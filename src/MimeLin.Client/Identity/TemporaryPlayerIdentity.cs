namespace MimeLin.Client.Identity
{
    /// <summary>
    /// The temporary match/showcase identity: a random player identifier and secret, good until it
    /// expires. Not an account.
    /// </summary>
    public sealed class TemporaryPlayerIdentity
    {
        /// <summary>
        /// Values are stored without checks. Blank or null fields are caught later by IsUsableAt.
        /// </summary>
        public TemporaryPlayerIdentity(string playerId, string secret, long createdAtUnixSeconds,
            long expiresAtUnixSeconds, int version)
        {
            PlayerId = playerId;
            Secret = secret;
            CreatedAtUnixSeconds = createdAtUnixSeconds;
            ExpiresAtUnixSeconds = expiresAtUnixSeconds;
            Version = version;
        }

        public string PlayerId { get; }
        public string Secret { get; }
        public long CreatedAtUnixSeconds { get; }
        public long ExpiresAtUnixSeconds { get; }

        /// <summary>The format of the record, for a store that keeps it.</summary>
        public int Version { get; }

        /// <summary>Whether the identity can still be used at this time: not blank and not expired.</summary>
        public bool IsUsableAt(long nowUnixSeconds)
        {
            // Strict less-than, so the identity is already expired at ExpiresAtUnixSeconds.
            // Created at 1000 with a 14400 s TTL, it is usable through 15399.
            return !string.IsNullOrEmpty(PlayerId) && !string.IsNullOrEmpty(Secret)
                && nowUnixSeconds < ExpiresAtUnixSeconds;
        }
    }
}
