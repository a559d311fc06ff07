/*
 * Marks a stream as binary when the bytes it reads from the current position into the caller's
 * buffer contain a zero, unless they start with a UTF-16 byte order mark or the UTF-32 big-endian
 * one.
 */
using System.IO;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Looks at the start of a stream: a NUL byte outside a UTF-16/UTF-32 text marks it binary.
    /// </summary>
    internal static class BinaryStreamDetector
    {
        internal static bool IsBinary(Stream stream, byte[] buffer)
        {
            int read = 0;
            int n;
            // Read may return fewer bytes than asked for, so the loop reads again until the buffer
            // is full or the stream ends; the stream is left advanced.
            while (read < buffer.Length &&
                   (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += n;
            }

            if (HasUnicodeBom(buffer, read))
                return false;

            for (int i = 0; i < read; i++)
            {
                if (buffer[i] == 0)
                    return true;
            }

            return false;
        }

        static bool HasUnicodeBom(byte[] buffer, int length)
        {
            if (length < 2)
                return false;

            // FF FE marks UTF-16 little-endian, and it also begins the UTF-32 little-endian mark,
            // so both are caught here.
            if (buffer[0] == 0xFF && buffer[1] == 0xFE)
                return true;

            if (buffer[0] == 0xFE && buffer[1] == 0xFF)
                return true;

            return length >= 4 &&
                buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0xFE && buffer[3] == 0xFF;
        }
    }
}
