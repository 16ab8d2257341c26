using System.Security.Cryptography;
namespace MimeLin.Networking.Protocol
{
    /// <summary>Byte comparison whose time does not depend on where the inputs first differ.</summary>
    public static class CryptoCompare
    {
        public static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            // A null on either side, even on both, compares as not equal, and so do inputs of
            // different lengths.
            return left != null && right != null && CryptographicOperations.FixedTimeEquals(left, right);
        }
    }
}
