using System.Text;

namespace MimeLin.Client.Session
{
    /// <summary>
    /// A room's join code as a player types it: spaces and dashes dropped, letters upper-cased.
    /// </summary>
    public static class JoinCode
    {
        /// <summary>
        /// The code in the form the directory knows it, or false when what was typed cannot be one:
        /// empty, or holding anything but letters and digits.
        /// </summary>
        public static bool TryNormalize(string typed, out string code)
        {
            // Set before any exit, so every false return leaves code empty rather than half-built.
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
                if (!char.IsLetterOrDigit(c))
                {
                    return false;
                }
                builder.Append(char.ToUpperInvariant(c));
            }

            // Input of only spaces and dashes, such as " - ", strips to nothing and is refused.
            if (builder.Length == 0)
            {
                return false;
            }

            code = builder.ToString();
            return true;
        }
    }
}
