/*
 * Rewrites line endings in UTF-32 text of either byte order, reading four-byte code units. Each
 * CR, LF or CR LF pair is written as the end-of-line in the same byte order. A buffer may end
 * partway through a code unit, so up to three leftover bytes are kept in mOffset and counted in
 * mOffesetLength. The next Convert call first completes that unit with its leading bytes, and
 * Flush writes any remainder unchanged. The CR flag also carries across calls, so a split CR LF
 * pair still gives one ending.
 */
using System;
using System.IO;
using System.Text;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Download.AutoEol
{
    internal class Utf32Converter : IEolConverter
    {
        public Utf32Converter(EolConversion conversion, bool bIsBigEndian)
        {
            mbIsBigEndian = bIsBigEndian;
            mNewEol = BuildEol(conversion, bIsBigEndian);
        }

        public void Convert(
            byte[] data,
            int dataLength,
            Stream writer)
        {
            // Fewer than four bytes in total cannot form a code unit, so they are only buffered.
            // Example: 2 pending bytes plus 1 new byte leave 3 pending and write nothing.
            if (!AreEnoughBytesToProcessAChar(dataLength))
            {
                AppendDataToOffset(data, dataLength);
                return;
            }

            int index;

            // index then points past the bytes used to complete the pending unit: 4 minus the
            // pending count, or 0 when nothing is pending.
            ProcessOffset(data, dataLength, writer, out index);

            int lenghtToRead = GetLengthToRead(dataLength);

            for (; index < lenghtToRead; index += 4)
            {
                byte byte0 = data[index];
                byte byte1 = data[index + 1];
                byte byte2 = data[index + 2];
                byte byte3 = data[index + 3];
                ConvertChar(byte0, byte1, byte2, byte3, writer);
            }

            // The remainder is 0 to 3 bytes, which fits mOffset.
            mOffesetLength = dataLength - lenghtToRead;

            if (mOffesetLength == 0)
                return;

            Array.Copy(
                data,
                lenghtToRead,
                mOffset,
                0,
                mOffesetLength);
        }

        public void Flush(
            Stream writer,
            out byte[] flushedData,
            out int flushedDataLength)
        {
            // Hands back the internal buffer itself; only its first flushedDataLength bytes are
            // meaningful.
            flushedData = mOffset;
            flushedDataLength = mOffesetLength;

            if (mOffesetLength == 0)
                return;

            writer.Write(
                mOffset,
                0,
                mOffesetLength);
        }

        bool AreEnoughBytesToProcessAChar(int dataLength)
        {
            return (dataLength + mOffesetLength) >= 4;
        }

        void AppendDataToOffset(
            byte[] data,
            int dataLength)
        {
            Array.Copy(
                data,
                0,
                mOffset,
                mOffesetLength,
                dataLength);

            mOffesetLength += dataLength;
        }

        void ProcessOffset(
            byte[] data,
            int dataLength,
            Stream writer,
            out int startIndex)
        {
            if (mOffesetLength == 0)
            {
                startIndex = 0;
                return;
            }

            // Each case takes just enough bytes from data to reach four; for example, 3 pending
            // bytes need only data[0].
            switch (mOffesetLength)
            {
                case 3:
                    ConvertChar(
                        mOffset[0],
                        mOffset[1],
                        mOffset[2],
                        data[0],
                        writer);
                    startIndex = 1;
                    break;
                case 2:
                    ConvertChar(
                        mOffset[0],
                        mOffset[1],
                        data[0],
                        data[1],
                        writer);
                    startIndex = 2;
                    break;
                case 1:
                    ConvertChar(
                        mOffset[0],
                        data[0],
                        data[1],
                        data[2],
                        writer);
                    startIndex = 3;
                    break;
                default:
                    startIndex = 0;
                    break;
            }
        }

        void ConvertChar(
            byte byte0,
            byte byte1,
            byte byte2,
            byte byte3,
            Stream writer)
        {
            // firstByte is always the low-order byte and secondByte the high-order one, and the
            // two middle bytes must be zero. Only 13 or 10 with three zero bytes therefore counts
            // as CR or LF.
            byte firstByte = mbIsBigEndian ? byte3 : byte0;
            byte secondByte = mbIsBigEndian ? byte0 : byte3;

            if (firstByte == SingleByteEolConverter.LINE_FEED &&
                byte1 == (byte)0 &&
                byte2 == (byte)0 &&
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
                byte1 == (byte)0 &&
                byte2 == (byte)0 &&
                secondByte == (byte)0)
            {
                mbConsumeNextCharIfLineFeed = true;
                writer.Write(mNewEol, 0, mNewEol.Length);
                return;
            }

            mbConsumeNextCharIfLineFeed = false;
            writer.WriteByte(byte0);
            writer.WriteByte(byte1);
            writer.WriteByte(byte2);
            writer.WriteByte(byte3);
        }

        /// <summary>
        /// Returns the index after the last whole code unit, counting the pending bytes as if they
        /// came before data. Example: 1 pending byte and 10 new bytes leave (10 + 1) % 4 = 3 over,
        /// so reading stops at 7. data[0..2] complete the pending unit, data[3..6] form one unit
        /// and data[7..9] are kept.
        /// </summary>
        int GetLengthToRead(int dataLength)
        {
            int lastBytesEnteredByTheUser = (dataLength + mOffesetLength) % 4;
            return dataLength - lastBytesEnteredByTheUser;
        }

        static byte[] BuildEol(EolConversion conversion, bool bIsBigEndian)
        {
            switch (conversion)
            {
                case EolConversion.CR:
                    return bIsBigEndian ?
                        new byte[] { (byte)0, (byte)0, (byte)0, (byte)13 } :
                        new byte[] { (byte)13, (byte)0, (byte)0, (byte)0 };
                case EolConversion.LF:
                    return bIsBigEndian ?
                        new byte[] { (byte)0, (byte)0, (byte)0, (byte)10 } :
                        new byte[] { (byte)10, (byte)0, (byte)0, (byte)0 };
                case EolConversion.CRLF:
                    return bIsBigEndian ?
                        new byte[] { (byte)0, (byte)0, (byte)0, (byte)13, (byte)0, (byte)0, (byte)0, (byte)10 } :
                        new byte[] { (byte)13, (byte)0, (byte)0, (byte)0, (byte)10, (byte)0, (byte)0, (byte)0 };
                // Auto encodes the platform newline in UTF-32 with the matching byte order.
                case EolConversion.Auto:
                    return bIsBigEndian ?
                        new UTF32Encoding(true, false).GetBytes(Environment.NewLine) :
                        UTF32Encoding.UTF32.GetBytes(Environment.NewLine);
                default:
                    throw SingleByteEolConverter.BuildNotSupportedConversion(conversion);
            }
        }

        bool mbIsBigEndian;
        byte[] mNewEol;
        int mOffesetLength;
        bool mbConsumeNextCharIfLineFeed;
        /// <summary>
        /// Holds at most three bytes, the largest remainder once whole four-byte units are taken.
        /// </summary>
        byte[] mOffset = new byte[3];
    }
}
