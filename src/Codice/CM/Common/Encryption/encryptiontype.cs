/*
 * Converts between the three AES values of EnumCompressionType and the text names stored in key
 * files.
 */
namespace Codice.CM.Common.Encryption
{
    internal static class EncryptionType
    {
        /// <summary>
        /// Matches case-insensitively, so "aes256" also works. Any other text yields None, which
        /// callers must treat as invalid. A null argument throws NullReferenceException.
        /// </summary>
        internal static EnumCompressionType FromString(string encryption)
        {
            if (encryption.Equals(AES_128_KEY, System.StringComparison.OrdinalIgnoreCase))
            {
                return EnumCompressionType.Aes128;
            }

            if (encryption.Equals(AES_192_KEY, System.StringComparison.OrdinalIgnoreCase))
            {
                return EnumCompressionType.Aes192;
            }

            if (encryption.Equals(AES_256_KEY, System.StringComparison.OrdinalIgnoreCase))
            {
                return EnumCompressionType.Aes256;
            }

            return EnumCompressionType.None;
        }

        /// <summary>
        /// Only the three AES values have names. Any other value throws, so every name it returns
        /// round-trips through FromString.
        /// </summary>
        internal static string ToString(EnumCompressionType encryption)
        {
            switch (encryption)
            {
                case EnumCompressionType.Aes128:
                    return AES_128_KEY;
                case EnumCompressionType.Aes192:
                    return AES_192_KEY;
                case EnumCompressionType.Aes256:
                    return AES_256_KEY;
                default:
                    throw new System.NotSupportedException(string.Format(
                        "Unsupported encryption type {0}.", encryption));
            }
        }

        const string AES_128_KEY = "AES128";
        const string AES_192_KEY = "AES192";
        const string AES_256_KEY = "AES256";
    }
}
