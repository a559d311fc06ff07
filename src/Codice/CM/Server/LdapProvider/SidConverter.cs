/*
 * Converts between the text form and the binary form of a SID. ConvertToSbyteSid parses the text
 * through ConvertToByteSid and then reinterprets the bytes as signed. ConvertToStringSid checks
 * the declared length and rebuilds the text, reading the big-endian authority and the
 * little-endian sub-authorities. Malformed input gives null in both directions rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Codice.CM.Server.LdapProvider
{
    /// <summary>
    /// Converts a security identifier between its text form ("S-1-5-21-...") and the binary form
    /// that Active Directory stores in objectSid: a revision byte, a sub-authority count byte, a
    /// 6-byte big-endian identifier authority and 4-byte little-endian sub-authorities.
    /// </summary>
    internal static class SidConverter
    {
        /// <summary>
        /// Null when sid is not a valid SID text.
        /// </summary>
        internal static sbyte[] ConvertToSbyteSid(string sid)
        {
            byte[] bytes = ConvertToByteSid(sid);
            if (bytes == null)
                return null;

            // BlockCopy copies the bits as they are, so a byte above 127 becomes negative: 0xF4
            // turns into -12, and the length is unchanged.
            sbyte[] result = new sbyte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }

        /// <summary>
        /// Null when rawData is not a valid binary SID.
        /// </summary>
        internal static string ConvertToStringSid(byte[] rawData)
        {
            // A SID with no sub-authorities is exactly the 8-byte header, so that is the smallest
            // input accepted.
            if (rawData == null || rawData.Length < HEADER_LENGTH)
                return null;

            int subAuthorityCount = rawData[1];
            // The count byte declares how many 4-byte sub-authorities follow. For example, a count
            // of 2 needs at least 8 + 8 = 16 bytes, and trailing bytes past that are ignored.
            if (rawData.Length < HEADER_LENGTH + subAuthorityCount * 4)
                return null;

            // Bytes 2 to 7 are folded big-endian, so 00 00 00 00 00 05 gives 5, which is the "5"
            // in "S-1-5-21".
            ulong authority = 0;
            for (int i = 2; i < HEADER_LENGTH; i++)
                authority = (authority << 8) | rawData[i];

            StringBuilder result = new StringBuilder();
            result.AppendFormat(CultureInfo.InvariantCulture, "S-{0}-{1}", rawData[0], authority);

            for (int i = 0; i < subAuthorityCount; i++)
            {
                // ToLittleEndian swaps the bytes only on a big-endian machine, so BitConverter
                // reads the stored little-endian value the same way on any CPU. For example, 15 00
                // 00 00 reads as 21.
                uint subAuthority = BitConverter.ToUInt32(
                    ToLittleEndian(rawData, HEADER_LENGTH + i * 4), 0);
                result.AppendFormat(CultureInfo.InvariantCulture, "-{0}", subAuthority);
            }

            return result.ToString();
        }

        static byte[] ConvertToByteSid(string sid)
        {
            if (string.IsNullOrEmpty(sid))
                return null;

            // "S-1" splits into only two parts and is rejected, while "S-1-5" has three parts and
            // gives an 8-byte SID with no sub-authorities; the leading "s" may be lowercase.
            string[] parts = sid.Split('-');
            if (parts.Length < 3 || !parts[0].Equals("S", StringComparison.OrdinalIgnoreCase))
                return null;

            byte revision;
            ulong authority;
            // NumberStyles.None rejects signs, spaces and hex, so "-", "+5" or " 5" all fail. The
            // authority must also fit the 6 bytes the header holds.
            if (!byte.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out revision) ||
                !ulong.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out authority) ||
                authority > MAX_AUTHORITY)
            {
                return null;
            }

            // The count has to fit the single count byte, so more than 255 sub-authorities is
            // rejected.
            int subAuthorityCount = parts.Length - 3;
            if (subAuthorityCount > byte.MaxValue)
                return null;

            List<byte> result = new List<byte>(HEADER_LENGTH + subAuthorityCount * 4);
            result.Add(revision);
            result.Add((byte)subAuthorityCount);

            // Shifts 40, 32, ..., 0 emit the six authority bytes, most significant first:
            // authority 5 gives 00 00 00 00 00 05.
            for (int shift = 40; shift >= 0; shift -= 8)
                result.Add((byte)(authority >> shift));

            for (int i = 3; i < parts.Length; i++)
            {
                uint subAuthority;
                if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out subAuthority))
                    return null;

                // Each sub-authority is appended low byte first, so 21 is stored as 15 00 00 00.
                // This is done by shifting, so it does not depend on the machine's byte order.
                result.Add((byte)subAuthority);
                result.Add((byte)(subAuthority >> 8));
                result.Add((byte)(subAuthority >> 16));
                result.Add((byte)(subAuthority >> 24));
            }

            return result.ToArray();
        }

        static byte[] ToLittleEndian(byte[] data, int offset)
        {
            byte[] result = new byte[4];
            Array.Copy(data, offset, result, 0, 4);

            if (!BitConverter.IsLittleEndian)
                Array.Reverse(result);

            return result;
        }

        /// <summary>
        /// One revision byte, one count byte and six authority bytes.
        /// </summary>
        const int HEADER_LENGTH = 8;
        /// <summary>
        /// The largest value that fits in the 6 authority bytes, 2^48 - 1.
        /// </summary>
        const ulong MAX_AUTHORITY = 0xFFFFFFFFFFFF;
    }
}
