/*
 * Converts between the 40-character lowercase hex form of a SHA and its 20-byte raw form. Decoding
 * uses a lookup table built once in the static constructor, and encoding uses a digit string.
 */
using System;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public static class ShaConverter
    {
        /// <summary>
        /// The table is indexed by character code minus '0', so it spans '0' to 'f'; digits map to
        /// 0-9 and lowercase a-f map to 10-15.
        /// </summary>
        static ShaConverter()
        {
            reverseHexDigits = new byte[(int)'f' - (int)'0' + 1];
            for (int i = (int)'0'; i <= (int)'9'; ++i)
                reverseHexDigits[i - (int)'0'] = (byte)(i - (int)'0');
            for (int i = (int)'a'; i <= (int)'f'; ++i)
                reverseHexDigits[i - (int)'0'] = (byte)(i - (int)'a' + 10);
        }

        /// <summary>
        /// Fills a caller-supplied 20-byte array, two hex characters per byte, high nibble first;
        /// for example, 1f gives 16 + 15 = 31. An odd-length string gets a trailing 0, so abc
        /// becomes bytes 0xab and 0xc0.
        /// </summary>
        public static void GetBytes(string sha, byte[] bytes)
        {
            if (bytes.Length != RAW_SIZE)
                throw new ArgumentException("bytes");

            if ((sha.Length & 1) == 1) sha += '0';

            for (int i = 0; i < sha.Length; ++i)
            {
                int h = ByteConverter(sha[i++]) << 4, l = ByteConverter(sha[i]);
                // i has already advanced to the second character of the pair, so i >> 1 is the
                // byte index: characters 0 and 1 go to byte 0.
                bytes[i >> 1] = (byte)(h + l);
            }
        }

        internal static byte[] GetBytes(string sha)
        {
            byte[] retData = new byte[RAW_SIZE];
            GetBytes(sha, retData);
            return retData;
        }

        /// <summary>
        /// Writes each byte as its high then low nibble in lowercase hex, so 0xab becomes ab. Null
        /// or a length other than 20 throws ArgumentException.
        /// </summary>
        internal static string GetSha(byte[] id)
        {
            if (id == null || id.Length != RAW_SIZE)
                throw new ArgumentException("id");

            char[] chArray = new char[SHA_SIZE];

            for (int i = 0; i < SHA_SIZE; ++i)
            {
                int j = i >> 1;
                byte b = (byte)(id[j] >> 4);
                chArray[i++] = hexDigits[b];
                b = (byte)(id[j] & 15);
                chArray[i] = hexDigits[b];
            }

            return new string(chArray);
        }

        static byte ByteConverter(int i)
        {
            return reverseHexDigits[i - 48];
        }

        const string hexDigits = "0123456789abcdef";
        internal const int RAW_SIZE = 20;
        const int SHA_SIZE = 40;
        static readonly byte[] reverseHexDigits;
    }
}
