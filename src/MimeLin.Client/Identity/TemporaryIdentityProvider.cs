using System;

namespace MimeLin.Client.Identity
{
    /// <summary>
    /// Creates or restores the temporary match/showcase identity.
    ///
    /// Creation generates a random player identifier and high-entropy secret for a bounded TTL so a player
    /// can be told apart within a match. It is a creation/restore/expiry boundary, <b>not</b> an
    /// account, device-identity or anti-cheat contract.
    ///
    /// Restore (so the same identity comes back, within its TTL) depends on the store the caller
    /// supplies. The decision, expiry check and regeneration policy are plain code.
    /// </summary>
    public sealed class TemporaryIdentityProvider
    {
        /// <summary>Raw entropy for the generated player identifier (hex-encoded, so twice this length).</summary>
        private const int PlayerIdBytes = 8;

        /// <summary>Raw entropy for the generated secret (base64-encoded).</summary>
        private const int SecretBytes = 32;

        private readonly ITemporaryIdentityStore _store;
        private readonly IIdentitySecretSource _secretSource;
        /// <summary>
        /// Returns Unix seconds. Creation and expiry times are stored and compared on this scale.
        /// </summary>
        private readonly Func<long> _unixClock;
        /// <summary>
        /// Not validated. Zero or negative makes a new identity unusable even at its own creation
        /// time, so every call regenerates. The default 14400 s is 4 hours: created at 1000, it
        /// expires at 15400.
        /// </summary>
        private readonly int _ttlSeconds;

        /// <summary>
        /// False when the previous call returned a restored identity and no new one was generated;
        /// useful for telemetry and for tests to assert restore vs regeneration without parsing values.
        /// </summary>
        public bool LastCallGeneratedNewIdentity { get; private set; }

        public TemporaryIdentityProvider(
            ITemporaryIdentityStore store,
            IIdentitySecretSource secretSource,
            Func<long> unixClock,
            int ttlSeconds = 14400)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }
            if (secretSource == null)
            {
                throw new ArgumentNullException("secretSource");
            }
            if (unixClock == null)
            {
                throw new ArgumentNullException("unixClock");
            }

            _store = store;
            _secretSource = secretSource;
            _unixClock = unixClock;
            _ttlSeconds = ttlSeconds;
        }

        /// <summary>
        /// Returns the stored identity if it is still usable (not expired, not blank), otherwise
        /// generates and stores a fresh one. A stored-but-expired or implausible identity is discarded
        /// rather than carried forward, so regeneration is deterministic on the clock input.
        /// </summary>
        public TemporaryPlayerIdentity GetOrCreate()
        {
            // Read once so the usability check and the new identity's timestamps use the same
            // instant.
            long now = _unixClock();

            TemporaryPlayerIdentity stored;
            // The null check covers a store that reports success but yields no identity.
            if (_store.TryLoad(out stored) && stored != null && stored.IsUsableAt(now))
            {
                LastCallGeneratedNewIdentity = false;
                return stored;
            }

            // A stale/expired or blank stored identity must be forgotten before a new one is saved so
            // a later restore cannot resurrect it under a clock that has moved on.
            _store.Clear();

            // Saving after Clear means the store ends holding only the new identity.
            TemporaryPlayerIdentity created = Generate(now);
            _store.Save(created);
            LastCallGeneratedNewIdentity = true;
            return created;
        }

        /// <summary>
        /// Clears the stored identity without generating a replacement. Intended for tests and for a
        /// showcase "reset identity" boundary.
        /// </summary>
        public void Forget()
        {
            _store.Clear();
        }

        private TemporaryPlayerIdentity Generate(long nowUnixSeconds)
        {
            byte[] idBytes = new byte[PlayerIdBytes];
            byte[] secretBytes = new byte[SecretBytes];
            // Fill order matters for a deterministic source: the first bytes become the id, the
            // next the secret.
            _secretSource.Fill(idBytes);
            _secretSource.Fill(secretBytes);

            // 8 bytes give 16 lowercase hex characters, so ids are always 18 characters long.
            string playerId = "p-" + ToHex(idBytes);
            // 32 bytes encode to 44 base64 characters, ending in one '=' pad.
            string secret = Convert.ToBase64String(secretBytes);
            return new TemporaryPlayerIdentity(
                playerId,
                secret,
                nowUnixSeconds,
                nowUnixSeconds + _ttlSeconds,
                1);
        }

        private static string ToHex(byte[] value)
        {
            char[] buffer = new char[value.Length * 2];
            for (int i = 0; i < value.Length; i++)
            {
                // For example, 0xA7 splits into high 10 and low 7, which gives "a7".
                int high = value[i] >> 4;
                int low = value[i] & 0x0F;
                buffer[i * 2] = (char)(high < 10 ? '0' + high : 'a' + (high - 10));
                buffer[i * 2 + 1] = (char)(low < 10 ? '0' + low : 'a' + (low - 10));
            }

            return new string(buffer);
        }
    }
}
