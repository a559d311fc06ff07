using System;
using System.IO;

namespace Codice.Utils
{
    /// <summary>
    /// Constructs git blob headers ("blob {size}\0") without string formatting.
    /// </summary>
    internal static class GitBlobHeader
    {
        /// <summary>
        /// Returns the header bytes: "blob {contentLength}\0"
        /// </summary>
        internal static byte[] Build(long contentLength)
        {
            // For 1234 this is 4, so the header is 5 + 4 + 1 = 10 bytes: "blob 1234\0".
            int digitCount = DecimalDigitCount(contentLength);
            // "blob " (5) + digits + null (1)
            byte[] header = new byte[5 + digitCount + 1];

            // "blob "
            header[0] = (byte)'b';
            header[1] = (byte)'l';
            header[2] = (byte)'o';
            header[3] = (byte)'b';
            header[4] = (byte)' ';

            // Write digits right-to-left
            if (contentLength == 0)
            {
                // Zero needs its own case because the digit loop below would write nothing for it.
                header[5] = (byte)'0';
            }
            else
            {
                // Starts at the last digit position and fills leftwards, so the most significant
                // digit lands at index 5.
                int digitPos = 5 + digitCount - 1;
                for (long remaining = contentLength; remaining > 0; remaining /= 10)
                    header[digitPos--] = (byte)('0' + (int)(remaining % 10));
            }

            // null terminator
            header[5 + digitCount] = 0;

            return header;
        }

        /// <summary>
        /// Writes the header directly to a stream without heap allocation.
        /// </summary>
        internal static void WriteGitBlobHeader(Stream destination, long contentLength)
        {
            // Produces the same bytes as Build, but digits go into a stack buffer sized by
            // DecimalDigitCount and are then written out.
            Span<byte> prefix = stackalloc byte[] { (byte)'b', (byte)'l', (byte)'o', (byte)'b', (byte)' ' };
            destination.Write(prefix);

            if (contentLength == 0)
            {
                destination.WriteByte((byte)'0');
            }
            else
            {
                int digitCount = DecimalDigitCount(contentLength);
                Span<byte> digits = stackalloc byte[digitCount];
                // Filling from the end keeps the digits in reading order. This consumes
                // contentLength, which is not needed after the loop.
                for (int i = digitCount - 1; i >= 0; i--)
                {
                    digits[i] = (byte)('0' + (contentLength % 10));
                    contentLength /= 10;
                }

                destination.Write(digits);
            }

            destination.WriteByte(0); // Null terminator for the git object format
        }

        static int DecimalDigitCount(long value)
        {
            // Returns 1 for zero, so the single '0' gets a slot.
            if (value == 0)
                return 1;

            int count = 0;
            for (; value > 0; value /= 10)
                count++;
            return count;
        }
    }
}
