// Stand-in for LitJWT.Base64 (LitJWT is not served on NuGet): decodes the base64url text of a
// JWT segment (no padding, '-' and '_'), and plain base64 as well, through System.Convert.
using System;

namespace LitJWT
{
    public static class Base64
    {
        /// <summary>
        /// The most bytes that length base64 or base64url chars can decode to.
        /// </summary>
        public static int GetMaxBase64DecodeLength(int length)
        {
            return (length + 3) / 4 * 3;
        }

        public static bool TryFromBase64Chars(
            ReadOnlySpan<char> chars, Span<byte> bytes, out int bytesWritten)
        {
            bytesWritten = 0;

            if (chars.Length % 4 == 1)
                return false;

            char[] normalized = new char[(chars.Length + 3) / 4 * 4];

            for (int i = 0; i < normalized.Length; i++)
            {
                if (i >= chars.Length)
                {
                    normalized[i] = '=';
                    continue;
                }

                char c = chars[i];
                normalized[i] = c == '-' ? '+' : c == '_' ? '/' : c;
            }

            return Convert.TryFromBase64Chars(normalized, bytes, out bytesWritten);
        }
    }
}
