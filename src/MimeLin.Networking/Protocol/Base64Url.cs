/*
 * Converts bytes to and from unpadded URL-safe Base64 by translating to and from the standard
 * alphabet that Convert uses.
 */
using System;
namespace MimeLin.Networking.Protocol
{
    /// <summary>URL-safe Base64 without padding, as used by match tokens.</summary>
    public static class Base64Url
    {
        public static string Encode(byte[] value)
        {
            if (value == null || value.Length == 0)
            {
                return string.Empty;
            }

            // Three bytes give four characters with no padding, while one byte gives two
            // characters once its two '=' are trimmed.
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>An empty input decodes to an empty array.</summary>
        public static bool TryDecode(string value, out byte[] decoded)
        {
            decoded = Array.Empty<byte>();
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            string padded = value.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length modulo 4: a length of 6 leaves 2, so "==" is
            // appended to reach 8.
            switch (padded.Length % 4)
            {
                case 2:
                    padded += "==";
                    break;
                case 3:
                    padded += "=";
                    break;
                case 1:
                    // A remainder of 1 cannot come from any byte count, so it is refused without
                    // parsing.
                    return false;
            }

            try
            {
                decoded = Convert.FromBase64String(padded);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
