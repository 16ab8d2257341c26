using System.Text;

namespace MimeLin.Client.Session
{
    /// <summary>
    /// A room's join code as a player types it: spaces and dashes dropped, letters upper-cased.
    /// </summary>
    public static class JoinCode
    {
        /// <summary>The longest code the directory hands out.</summary>
        public const int MaxLength = 16;

        /// <summary>
        /// The code in the form the directory knows it, or false when what was typed cannot be one:
        /// empty, too long, or holding anything but letters and digits.
        /// </summary>
        public static bool TryNormalize(string typed, out string code)
        {
            code = string.Empty;
            if (typed == null)
            {
                return false;
            }

            var builder = new StringBuilder(typed.Length);
            foreach (char c in typed)
            {
                if (char.IsWhiteSpace(c) || c == '-')
                {
                    continue;
                }
                if (!char.IsAsciiLetterOrDigit(c))
                {
                    return false;
                }
                builder.Append(char.ToUpperInvariant(c));
            }

            if (builder.Length == 0 || builder.Length > MaxLength)
            {
                return false;
            }

            code = builder.ToString();
            return true;
        }
    }
}
