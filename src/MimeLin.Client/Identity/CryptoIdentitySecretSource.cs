using System.Security.Cryptography;

namespace MimeLin.Client.Identity
{
    /// <summary>
    /// Entropy from the platform's cryptographic random number generator.
    /// </summary>
    public sealed class CryptoIdentitySecretSource : IIdentitySecretSource
    {
        public void Fill(byte[] destination)
        {
            // Fills every byte of the caller's buffer, whatever its length.
            RandomNumberGenerator.Fill(destination);
        }
    }
}
