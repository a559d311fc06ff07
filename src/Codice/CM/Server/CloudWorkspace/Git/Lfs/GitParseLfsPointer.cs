/*
 * Recognizes a Git LFS pointer in a blob's bytes and extracts its SHA-256 oid and object size. A
 * candidate must fall within a fixed length window and start with the exact spec version line. The
 * lines after it are scanned in order, each must end in LF, and parsing stops with success as soon
 * as both an oid line and a size line have been accepted. The span overload does the work; the
 * array overload only wraps a slice.
 */
using System;
using System.Buffers.Text;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.Utils;

namespace Codice.CM.Server.CloudWorkspace.Git.Lfs
{
    static class GitParseLfsPointer
    {
        internal static bool TryParseLfsPointer(
            byte[] buffer,
            int start,
            int count,
            out GitLfsPointer lfsPointer)
        {
            ReadOnlySpan<byte> candidate = new ReadOnlySpan<byte>(buffer, start, count);
            return TryParseLfsPointer(candidate, out lfsPointer);
        }

        internal static bool TryParseLfsPointer(
            ReadOnlySpan<byte> candidateContent,
            out GitLfsPointer lfsPointer)
        {
            // The out value is set before any early return, so callers see an empty oid and size
            // -1 on failure. An oid equal to HashInfo.Empty and a size of -1 also serve as the
            // "not seen yet" markers checked after every line.
            lfsPointer = new GitLfsPointer(HashInfo.Empty, -1);

            HashInfo oid = HashInfo.Empty;
            long size = -1;

            // Blobs shorter than 120 bytes, or 1024 bytes and longer, are rejected without their
            // content being examined.
            if (candidateContent.Length < MIN_POINTER_SIZE ||
                candidateContent.Length >= BLOB_SIZE_CUTOFF)
                return false;

            if (!candidateContent.StartsWith(LFS_VERSION_LINE_BYTES))
                return false;

            ReadOnlySpan<byte> pointerData =
                candidateContent[LFS_VERSION_LINE_BYTES.Length..];

            while (!pointerData.IsEmpty)
            {
                int lineEnd = pointerData.IndexOf((byte)'\n');
                if (lineEnd < 0)
                 return false;

                ReadOnlySpan<byte> line = pointerData[..lineEnd];
                pointerData = pointerData[(lineEnd + 1)..];

                // Lines with other keys are skipped. A repeated oid or size line replaces the
                // earlier value as long as the other field has not been seen yet.
                if (line.StartsWith(OID_LINE_PREFIX_BYTES))
                {
                    ReadOnlySpan<byte> oidValue = line[OID_LINE_PREFIX_BYTES.Length..];
                    if (oidValue.Length != OID_HEX_LENGTH)
                        return false;

                    foreach (byte hexByte in oidValue)
                    {
                        if (!IsLowerHexByte(hexByte))
                            return false;
                    }

                    oid = new HashInfo(HashAlgorithmType.Sha256, ParseHexBytes(oidValue));
                }
                else if (line.StartsWith(SIZE_LINE_PREFIX_BYTES))
                {
                    ReadOnlySpan<byte> sizeValue = line[SIZE_LINE_PREFIX_BYTES.Length..];

                    if (sizeValue.IsEmpty)
                        return false;

                    // Rejects redundant leading zeros: "0" is accepted but "012" is not.
                    if (sizeValue.Length > 1 && sizeValue[0] == (byte)'0')
                        return false;

                    if (!TryParseDecimalLong(sizeValue, out size))
                        return false;
                }

                // Success is returned here, so lines after the second required one are never read
                // or validated.
                if (!oid.Equals(HashInfo.Empty) && size != -1)
                {
                    lfsPointer = new GitLfsPointer(oid, size);
                    return true;
                }
            }

            return false;
        }

        // Non-negative decimal only ('0'-'9'); anything unparseable fails. The caller enforces the
        // canonical-size rule (no redundant leading zeros for every value except the single '0').
        static bool TryParseDecimalLong(ReadOnlySpan<byte> bytes, out long value)
        {
            // Accumulates digits left to right. For "9223372036854775808" the last step sees value
            // 922337203685477580 > (long.MaxValue - 8) / 10 = 922337203685477579 and fails instead
            // of wrapping; with a final 7 it yields long.MaxValue.
            value = 0;
            foreach (byte b in bytes)
            {
                if (b < '0' || b > '9')
                    return false;

                long digit = b - '0';

                // Check before multiplying or adding so the accumulator never wraps.
                if (value > (long.MaxValue - digit) / 10)
                    return false;

                value = value * 10 + digit;
            }
            return true;
        }

        // OIDs are lower-case hex per the git-lfs spec; an upper-case or otherwise malformed hex
        // digit in the oid value fails the whole pointer rather than being normalized.
        static bool IsLowerHexByte(byte b)
        {
            return (b >= (byte)'0' && b <= (byte)'9') ||
                   (b >= (byte)'a' && b <= (byte)'f');
        }

        // Caller guarantees hex.Length is even and every byte is a lower-case hex digit.
        static byte[] ParseHexBytes(ReadOnlySpan<byte> hex)
        {
            byte[] bytes = new byte[hex.Length / 2];

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(
                    (NibbleFromAscii(hex[i * 2]) << 4) |
                     NibbleFromAscii(hex[(i * 2) + 1]));
            }

            return bytes;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static int NibbleFromAscii(byte b)
        {
            // ASCII digits have bit 6 clear, so only their low four bits count: '7' (0x37) gives
            // 7. Lower-case letters have bit 6 set, which adds 9: 'a' (0x61) gives 1 + 9 = 10 and
            // 'f' (0x66) gives 6 + 9 = 15.
            return (b & 0x0F) + (b >> 6) * 9;
        }

        const int MIN_POINTER_SIZE = 120;
        const int BLOB_SIZE_CUTOFF = 1024;
        const int OID_HEX_LENGTH = 64;

        static ReadOnlySpan<byte> OID_LINE_PREFIX_BYTES => "oid sha256:"u8;
        static ReadOnlySpan<byte> SIZE_LINE_PREFIX_BYTES => "size "u8;

        static readonly byte[] LFS_VERSION_LINE_BYTES =
            "version https://git-lfs.github.com/spec/v1\n"u8.ToArray();
    }
}
