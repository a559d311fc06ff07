/*
 * Rewrites line endings in single-byte text, writing each CR, LF or CR LF pair as the configured
 * end-of-line bytes. Convert takes buffers one after another and remembers a trailing CR, so a CR
 * LF pair split across two buffers still becomes one line ending. No bytes are held back, so Flush
 * has nothing to emit.
 */
using System;
using System.IO;
using System.Text;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Download.AutoEol
{
    internal class SingleByteEolConverter : IEolConverter
    {
        internal SingleByteEolConverter(EolConversion conversion)
        {
            mNewEol = BuildEol(conversion);
        }

        public void Convert(
            byte[] data,
            int dataLength,
            Stream writer)
        {
            for (int i = 0; i < dataLength; ++i)
            {
                byte currentByte = data[i];

                // An LF right after a CR completes a pair whose ending was already written at the
                // CR, so the LF is dropped. Example: a CR LF b with an LF target becomes a LF b.
                if (currentByte == LINE_FEED)
                {
                    if (mbConsumeNextCharIfLineFeed)
                    {
                        mbConsumeNextCharIfLineFeed = false;
                        continue;
                    }

                    writer.Write(mNewEol, 0, mNewEol.Length);
                    continue;
                }

                if (currentByte == CARRIAGE_RETURN)
                {
                    // A CR is written as a line ending at once; the flag only swallows an LF that
                    // may follow, even one in the next buffer. Two CRs in a row give two line
                    // endings.
                    mbConsumeNextCharIfLineFeed = true;
                    writer.Write(mNewEol, 0, mNewEol.Length);
                    continue;
                }

                mbConsumeNextCharIfLineFeed = false;
                writer.WriteByte(currentByte);
            }
        }

        public void Flush(
            Stream writer,
            out byte[] flushedData,
            out int flushedDataLength)
        {
            flushedData = null;
            flushedDataLength = 0;
        }

        internal static Exception BuildNotSupportedConversion(EolConversion conversion)
        {
            return new Exception(
                string.Format("Not supported eol conversion {0}", conversion));
        }

        byte[] BuildEol(EolConversion conversion)
        {
            switch (conversion)
            {
                case EolConversion.CR:
                    return new byte[] { CARRIAGE_RETURN };
                case EolConversion.LF:
                    return new byte[] { LINE_FEED };
                case EolConversion.CRLF:
                    return new byte[] { CARRIAGE_RETURN, LINE_FEED };
                case EolConversion.Auto:
                    // Auto uses the platform newline, encoded as UTF-8 bytes.
                    return UTF8Encoding.UTF8.GetBytes(Environment.NewLine);
                default:
                    throw BuildNotSupportedConversion(conversion);
            }
        }

        internal const byte CARRIAGE_RETURN = (byte)13;
        internal const byte LINE_FEED = (byte)10;

        byte[] mNewEol;
        bool mbConsumeNextCharIfLineFeed;
    }
}
