using System;

namespace Codice.Utils
{
    /// <summary>
    /// A Guid as 22 URL-safe characters: its Base64 form without the padding.
    /// </summary>
    public static class ShortGuid
    {
        public static string Get(Guid guid)
        {
            return Convert.ToBase64String(guid.ToByteArray())
                .Replace('/', '_')
                .Replace('+', '-')
                .Substring(0, 22);
        }
    }
}
