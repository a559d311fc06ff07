/*
 * Rewrites line endings in UTF-16 text of either byte order, reading two-byte code units. Each CR,
 * LF or CR LF pair is written as the end-of-line in the same byte order. A buffer may split a code
 * unit, so a leftover odd byte is kept in mOffset and paired with the first byte of the next
 * Convert call. Flush writes that byte unchanged if the input ends with it. The CR flag also
 * carries across calls, so a split CR LF pair becomes one ending.
 */
using System;
using System.IO;
using System.Text;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Download.AutoEol
{
    internal class Utf16Converter : IEolConverter
    {
        public Utf16Converter(EolConversion conversion, bool bIsBigEndian)
        {
            mbIsBigEndian = bIsBigEndian;
            mNewEol = BuildEol(conversion, bIsBigEndian);
        }

        public void Convert(
            byte[] data,
            int dataLength,
            Stream writer)
        {
            int i = 0;

            // Completes the code unit whose first byte ended the previous buffer.
            if (mbHasOffset)
            {
                ConvertChar(mOffset, data[0], writer);
                i++;
            }

            // The loop stops at lenghtToRead so that a final unpaired byte is not read.
            int lenghtToRead = GetLengthToRead(dataLength);

            for (; i < lenghtToRead; i += 2)
            {
                ConvertChar(data[i], data[i + 1], writer);
            }

            if (lenghtToRead == dataLength)
            {
                mbHasOffset = false;
                return;
            }

            // The last byte has no partner yet, so it is kept for the next call or for Flush.
            mOffset = data[dataLength - 1];
            mbHasOffset = true;
        }

        public void Flush(
            Stream writer,
            out byte[] flushedData,
            out int flushedDataLength)
        {
            if (!mbHasOffset)
            {
                flushedData = null;
                flushedDataLength = 0;
                return;
            }

            // The dangling byte is both written to the stream and handed back to the caller.
            flushedData = new byte[] { mOffset };
            flushedDataLength = 1;
            writer.WriteByte(mOffset);
        }

        void ConvertChar(
            byte byte0,
            byte byte1,
            Stream writer)
        {
            // firstByte is always the low-order byte and secondByte the high-order one. CR and LF
            // are therefore recognised as 13 or 10 with a zero high byte in either byte order.
            byte firstByte = mbIsBigEndian ? byte1 : byte0;
            byte secondByte = mbIsBigEndian ? byte0 : byte1;

            if (firstByte == SingleByteEolConverter.LINE_FEED &&
                secondByte == (byte)0)
            {
                if (mbConsumeNextCharIfLineFeed)
                {
                    mbConsumeNextCharIfLineFeed = false;
                    return;
                }

                writer.Write(mNewEol, 0, mNewEol.Length);
                return;
            }

            if (firstByte == SingleByteEolConverter.CARRIAGE_RETURN &&
                secondByte == (byte)0)
            {
                mbConsumeNextCharIfLineFeed = true;
                writer.Write(mNewEol, 0, mNewEol.Length);
                return;
            }

            // Other code units are written back unchanged, in their original byte order.
            mbConsumeNextCharIfLineFeed = false;
            writer.WriteByte(byte0);
            writer.WriteByte(byte1);
        }

        /// <summary>
        /// Returns the index where pairing stops. With a pending byte, reading starts at 1, so an
        /// even length leaves its last byte over and an odd length is used up. Example: a pending
        /// byte and 4 new bytes give 3, pairing bytes 1 and 2 and keeping byte 3. No pending byte
        /// and 5 new bytes give 4, keeping byte 4.
        /// </summary>
        int GetLengthToRead(int dataLength)
        {
            if (dataLength % 2 == 0)
            {
                return mbHasOffset ? dataLength - 1 : dataLength;
            }

            return mbHasOffset ? dataLength : dataLength - 1;
        }

        static byte[] BuildEol(EolConversion conversion, bool bIsBigEndian)
        {
            switch (conversion)
            {
                case EolConversion.CR:
                    return bIsBigEndian ? new byte[] { (byte)0, (byte)13 } :
                        new byte[] { (byte)13, (byte)0 };
                case EolConversion.LF:
                    return bIsBigEndian ? new byte[] { (byte)0, (byte)10 } :
                        new byte[] { (byte)10, (byte)0 };
                case EolConversion.CRLF:
                    return bIsBigEndian ? new byte[] { (byte)0, (byte)13, (byte)0, (byte)10 } :
                        new byte[] { (byte)13, (byte)0, (byte)10, (byte)0 };
                case EolConversion.Auto:
                    return bIsBigEndian ?
                        UnicodeEncoding.BigEndianUnicode.GetBytes(Environment.NewLine) :
                        UnicodeEncoding.Unicode.GetBytes(Environment.NewLine);
                default:
                    throw SingleByteEolConverter.BuildNotSupportedConversion(conversion);
            }
        }

        bool mbIsBigEndian;
        byte[] mNewEol;
        byte mOffset;
        bool mbHasOffset;
        bool mbConsumeNextCharIfLineFeed;
    }
}
