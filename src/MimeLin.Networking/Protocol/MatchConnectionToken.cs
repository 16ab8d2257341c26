using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Signed proof that a join request was issued for a chosen match and player. The
    /// server accepts only a current, untampered token; a request without a valid
    /// token seats nobody.
    ///
    /// What a token does and does not prove: it binds (match, player, times) under a
    /// shared secret, so a request cannot be re-aimed at another room or another
    /// player and a token cannot outlive its time window. It does <em>not</em> prove
    /// which person holds the player id.
    /// </summary>
    public readonly struct MatchConnectionToken
    {
        /// <summary>
        /// Bumping it invalidates every token signed under the previous value.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// A '.' never appears in base64url text or in an integer, so splitting on it recovers the
        /// fields unambiguously.
        /// </summary>
        private const char FieldSeparator = '.';

        public readonly string PlayerId;
        public readonly string MatchId;
        public readonly long IssuedAtUnixSeconds;
        public readonly long ExpiresAtUnixSeconds;
        /// <summary>
        /// When the identity behind the token expires. Signed, so a token cannot
        /// be given a longer identity lifetime than it was issued with.
        /// </summary>
        public readonly long IdentityExpiresAtUnixSeconds;
        public readonly byte[] Signature;

        public MatchConnectionToken(
            string playerId,
            string matchId,
            long issuedAtUnixSeconds,
            long expiresAtUnixSeconds,
            long identityExpiresAtUnixSeconds,
            byte[] signature)
        {
            PlayerId = playerId;
            MatchId = matchId;
            IssuedAtUnixSeconds = issuedAtUnixSeconds;
            ExpiresAtUnixSeconds = expiresAtUnixSeconds;
            IdentityExpiresAtUnixSeconds = identityExpiresAtUnixSeconds;
            Signature = signature;
        }

        /// <summary>True once a player id and a signature are present; says nothing about validity.</summary>
        public bool IsPresent => !string.IsNullOrEmpty(PlayerId) && Signature != null && Signature.Length > 0;

        /// <summary>True when the access window has closed at that moment.</summary>
        public bool IsExpiredAt(long nowUnixSeconds)
        {
            // Expiry is inclusive: at exactly ExpiresAtUnixSeconds the token is already expired.
            return nowUnixSeconds >= ExpiresAtUnixSeconds;
        }

        /// <summary>True once the identity behind the token has expired too.</summary>
        public bool IsIdentityExpiredAt(long nowUnixSeconds)
        {
            return nowUnixSeconds >= IdentityExpiresAtUnixSeconds;
        }

        /// <summary>
        /// Parses a hello's trailing token. Returns false rather than guessing when the
        /// shape is wrong: a malformed token is not an empty one, and the difference is
        /// the point of failing closed.
        /// </summary>
        public static bool TryDecode(string encoded, out MatchConnectionToken token)
        {
            token = default(MatchConnectionToken);
            if (string.IsNullOrEmpty(encoded))
            {
                return false;
            }

            // The layout is schema.player.match.issuedAt.expiresAt.identityExpiresAt.signature.
            // The ids and the signature are base64url, and the times are invariant decimal Unix
            // seconds.
            string[] parts = encoded.Split(FieldSeparator);
            if (parts.Length != 7)
            {
                return false;
            }

            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int schema)
                || schema != SchemaVersion)
            {
                return false;
            }

            if (!long.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long issuedAt)
                || !long.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out long expiresAt)
                || !long.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out long identityExpiresAt))
            {
                return false;
            }

            // Base64url lets an id hold any UTF-8 text, '.' included. An empty part decodes
            // successfully to an empty array; the token then fails IsPresent, and Validate reports
            // Malformed.
            if (!Base64Url.TryDecode(parts[1], out byte[] playerId)
                || !Base64Url.TryDecode(parts[2], out byte[] matchId)
                || !Base64Url.TryDecode(parts[6], out byte[] signature))
            {
                return false;
            }

            // No signature or time is checked here, so a decoded token still has to pass
            // MatchTokenAuthority.Validate.
            token = new MatchConnectionToken(
                Encoding.UTF8.GetString(playerId),
                Encoding.UTF8.GetString(matchId),
                issuedAt,
                expiresAt,
                identityExpiresAt,
                signature);
            return true;
        }
    }

    /// <summary>
    /// Issues and checks match tokens under one shared secret.
    /// </summary>
    public sealed class MatchTokenAuthority
    {
        /// <summary>
        /// Five minutes.
        /// </summary>
        public const int DefaultLifetimeSeconds = 300;

        private readonly byte[] _secret;

        public MatchTokenAuthority(string secret)
        {
            if (string.IsNullOrEmpty(secret))
            {
                throw new ArgumentException("A match token secret is required.", nameof(secret));
            }
            // The key is the UTF-8 bytes of the secret, so the issuer and the validator must hold
            // the identical string.
            _secret = Encoding.UTF8.GetBytes(secret);
        }

        public MatchConnectionToken Issue(
            string playerId,
            string matchId,
            long nowUnixSeconds,
            long identityExpiresAtUnixSeconds,
            int lifetimeSeconds = DefaultLifetimeSeconds)
        {
            if (string.IsNullOrEmpty(playerId))
            {
                throw new ArgumentException("A token needs a player id.", nameof(playerId));
            }

            // The room window is never longer than the identity's remaining life.
            long expiresAt = nowUnixSeconds + lifetimeSeconds;
            // Example: now 1000 with lifetime 300 gives 1300, and an identity expiring at 1200
            // pulls that down to 1200.
            if (identityExpiresAtUnixSeconds < expiresAt)
            {
                expiresAt = identityExpiresAtUnixSeconds;
            }

            // All five fields are signed, so editing any id or time in the encoded token breaks
            // the signature.
            byte[] signature = Sign(playerId, matchId, nowUnixSeconds, expiresAt, identityExpiresAtUnixSeconds);
            return new MatchConnectionToken(
                playerId, matchId, nowUnixSeconds, expiresAt, identityExpiresAtUnixSeconds, signature);
        }

        /// <summary>
        /// Returns <see cref="TokenValidation.Valid"/> only for a present, current token
        /// naming this room and player. Presence is checked here so a caller cannot pass
        /// "no token" and have it treated as authority.
        /// </summary>
        public TokenValidation Validate(
            in MatchConnectionToken token,
            string expectedMatchId,
            string expectedPlayerId,
            long nowUnixSeconds)
        {
            if (!token.IsPresent)
            {
                return TokenValidation.Malformed;
            }

            byte[] expected = Sign(
                token.PlayerId, token.MatchId, token.IssuedAtUnixSeconds,
                token.ExpiresAtUnixSeconds, token.IdentityExpiresAtUnixSeconds);
            // The signature is recomputed from the token's own fields and checked first. The
            // mismatch and expiry results below are therefore only reported for tokens this secret
            // signed.
            if (!CryptoCompare.FixedTimeEquals(expected, token.Signature))
            {
                return TokenValidation.BadSignature;
            }

            // These two differ from a bad signature because the signature is genuine:
            // the token was simply issued for somewhere or someone else.
            if (!string.Equals(token.PlayerId, expectedPlayerId, StringComparison.Ordinal))
            {
                return TokenValidation.PlayerMismatch;
            }
            if (!string.Equals(token.MatchId, expectedMatchId, StringComparison.Ordinal))
            {
                return TokenValidation.WrongMatch;
            }

            // Identity expiry is checked first as the more specific reason. Issue never sets the
            // access window past it, so for an issued token an expired identity means the access
            // window has closed too.
            if (token.IsIdentityExpiredAt(nowUnixSeconds))
            {
                return TokenValidation.IdentityExpired;
            }

            if (token.IsExpiredAt(nowUnixSeconds))
            {
                return TokenValidation.Expired;
            }

            return TokenValidation.Valid;
        }

        /// <summary>
        /// Example: schema 1, player "p1", match "m", issued 1000 and both expiries 1200 signs
        /// "1|2:p1|1:m|1000|1200|1200".
        /// </summary>
        private byte[] Sign(
            string playerId,
            string matchId,
            long issuedAt,
            long expiresAt,
            long identityExpiresAt)
        {
            // Each id is prefixed with its length, so no choice of ids can make two
            // different tokens sign the same text.
            string signed = MatchConnectionToken.SchemaVersion.ToString(CultureInfo.InvariantCulture) + "|"
                            + (playerId ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture)
                            + ":" + playerId + "|"
                            + (matchId ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture)
                            + ":" + matchId + "|"
                            + issuedAt.ToString(CultureInfo.InvariantCulture) + "|"
                            + expiresAt.ToString(CultureInfo.InvariantCulture) + "|"
                            + identityExpiresAt.ToString(CultureInfo.InvariantCulture);

            using (var hmac = new HMACSHA256(_secret))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(signed));
            }
        }
    }
}
