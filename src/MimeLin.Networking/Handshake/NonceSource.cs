using System.Security.Cryptography;
using MimeLin.Networking.Protocol;

namespace MimeLin.Networking.Handshake
{
    /// <summary>Where challenge nonces come from.</summary>
    public interface INonceSource
    {
        /// <summary>A fresh nonce of <see cref="ConnectChallengePayload.NonceSizeInBytes"/> bytes.</summary>
        byte[] NextNonce();
    }

    /// <summary>Nonces from the system's cryptographic random generator.</summary>
    public sealed class CryptoNonceSource : INonceSource
    {
        public byte[] NextNonce()
        {
            // The size comes from the payload constant so issued nonces match what the challenge
            // carries. A new array is returned on every call.
            var nonce = new byte[ConnectChallengePayload.NonceSizeInBytes];
            RandomNumberGenerator.Fill(nonce);
            return nonce;
        }
    }
}
