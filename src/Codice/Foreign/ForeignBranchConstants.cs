using System.Text;

namespace Codice.Foreign
{
    /// <summary>
    /// Turns a branch or label name into a name git accepts as a reference (git-check-ref-format):
    /// every character git refuses ("~^:?*[\", spaces and control characters) becomes '_', and so
    /// do the second dot of "..", the brace of "@{", a trailing '.' and the dot of a trailing
    /// ".lock".
    /// </summary>
    public static class ForeignBranchConstants
    {
        public const char ESCAPE_CHARACTER = '_';

        public static string EscapeCharacters(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            StringBuilder result = new StringBuilder(name.Length);

            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];

                if (IsInvalidChar(c)
                    || (c == '.' && i > 0 && result[result.Length - 1] == '.')
                    || (c == '{' && i > 0 && result[result.Length - 1] == '@'))
                {
                    result.Append(ESCAPE_CHARACTER);
                    continue;
                }

                result.Append(c);
            }

            if (result[result.Length - 1] == '.')
                result[result.Length - 1] = ESCAPE_CHARACTER;

            string escaped = result.ToString();

            if (escaped.EndsWith(LOCK_SUFFIX))
                escaped = escaped.Substring(0, escaped.Length - LOCK_SUFFIX.Length)
                    + ESCAPE_CHARACTER + "lock";

            return escaped;
        }

        static bool IsInvalidChar(char c)
        {
            return c <= ' ' || c == 0x7F || INVALID_CHARS.IndexOf(c) != -1;
        }

        const string INVALID_CHARS = "~^:?*[\\";
        const string LOCK_SUFFIX = ".lock";
    }
}
