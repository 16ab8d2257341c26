using System;
using System.Security.Cryptography;
using System.Text;
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// The join authenticator. The server sends a 16-byte challenge; the client keys
    /// HMAC with its match token signature and signs the challenge followed by the
    /// length-prefixed player and match ids. A recorded join therefore cannot be
    /// replayed: the next challenge has different bytes, so the proof does not match.
    /// </summary>
    public static class ConnectionProof
    {
        /// <summary>HMAC-SHA256 output.</summary>
        public const int SizeInBytes = 32;

        /// <param name="tokenSignature">
        /// The match token's signature, used as the key. Empty is refused: that
        /// would make the proof forgeable by anyone.
        /// </param>
        public static byte[] Compute(byte[] tokenSignature, byte[] nonce, string playerId, string matchId)
        {
            if (tokenSignature == null || tokenSignature.Length == 0)
            {
                throw new ArgumentException(
                    "A proof needs the token signature as its key.", nameof(tokenSignature));
            }
            if (nonce == null || nonce.Length != 16)
            {
                throw new ArgumentException("A proof needs the full challenge nonce.", nameof(nonce));
            }

            // The length prefixes keep the ids from running together: player "ab" in match "c"
            // gives "connect|2:ab|1:c". The lengths count UTF-16 characters, not UTF-8 bytes. A
            // null id adds length 0 and no text, the same as an empty one.
            byte[] identity = Encoding.UTF8.GetBytes(string.Format(
                "connect|{0}:{1}|{2}:{3}",
                (playerId ?? string.Empty).Length,
                playerId,
                (matchId ?? string.Empty).Length,
                matchId));
            // The nonce comes first, then the identity bytes, and both sides must build the
            // message in this order.
            var message = new byte[nonce.Length + identity.Length];
            Buffer.BlockCopy(nonce, 0, message, 0, nonce.Length);
            Buffer.BlockCopy(identity, 0, message, nonce.Length, identity.Length);

            using (var mac = new HMACSHA256(tokenSignature))
            {
                return mac.ComputeHash(message);
            }
        }

        /// <summary>
        /// Server-side check. Compared in fixed time, so a failure learns nothing
        /// about how many leading bytes were right.
        /// </summary>
        public static bool Verify(byte[] candidate, byte[] tokenSignature, byte[] nonce, string playerId, string matchId)
        {
            // A wrong-sized candidate is rejected before any HMAC work. An empty signature or a
            // nonce that is not 16 bytes still throws from Compute instead of returning false.
            if (candidate == null || candidate.Length != SizeInBytes)
            {
                return false;
            }

            return CryptoCompare.FixedTimeEquals(Compute(tokenSignature, nonce, playerId, matchId), candidate);
        }
    }
}
