/*
 * Maps each HashAlgorithmType value to an uppercase label for display, with None giving an empty
 * string.
 */
using System;

namespace Codice.Utils
{
    /// <summary>
    /// Display names for the <see cref="HashAlgorithmType"/> enum.
    /// </summary>
    public static class HashAlgorithmTypeDisplay
    {
        public static string GetDisplayName(HashAlgorithmType type)
        {
            switch (type)
            {
                case HashAlgorithmType.None:
                    return string.Empty;
                case HashAlgorithmType.Md5:
                    return "MD5";
                case HashAlgorithmType.Sha1:
                    return "SHA1";
                case HashAlgorithmType.Xxhash128:
                    return "XXH128";
                case HashAlgorithmType.Sha256:
                    return "SHA256";
                case HashAlgorithmType.GitSha1Oid:
                    return "GIT-OID";
                default:
                    // Values outside the enum, such as a cast integer, yield an empty string
                    // rather than a number.
                    if (!Enum.IsDefined(typeof(HashAlgorithmType), type))
                        return string.Empty;

                    // Defined members without a case above fall back to their enum name in
                    // uppercase invariant form.
                    return type.ToString().ToUpperInvariant();
            }
        }
    }
}
