using System.IO;

using Codice.Client.BaseCommands.Download.AutoEol;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Download
{
    /// <summary>
    /// Converts the line endings of a downloaded text file as its data is written, and keeps
    /// the hash and size of the converted bytes, which are what ends on disk. The converter
    /// (single byte, UTF-16 or UTF-32) is chosen from the first data converted.
    /// </summary>
    internal class EolDataConverter
    {
        internal EolDataConverter(EolConversion conversion, HashAlgorithmType hashAlgorithmType)
        {
            mConversion = conversion;
            mHashProvider = new HashProvider(hashAlgorithmType);
        }

        /// <summary>
        /// output must hold twice dataLength bytes: every line ending may grow to two.
        /// </summary>
        internal void Convert(byte[] data, int dataLength, byte[] output, out int outputLength)
        {
            if (mConverter == null)
                mConverter = EolConverterBuilder.GetEolConverter(data, dataLength, mConversion);

            using (MemoryStream writer = new MemoryStream(output))
            {
                mConverter.Convert(data, dataLength, writer);
                outputLength = (int)writer.Position;
            }

            AddConverted(output, outputLength);
        }

        /// <summary>
        /// Writes what the converter still holds (half a character of a wide encoding).
        /// </summary>
        internal void Flush(Stream writer)
        {
            if (mConverter == null)
                return;

            byte[] flushedData;
            int flushedDataLength;
            mConverter.Flush(writer, out flushedData, out flushedDataLength);

            if (flushedDataLength > 0)
                AddConverted(flushedData, flushedDataLength);
        }

        internal HashInfo GetNewHash()
        {
            return mHashProvider.GetCalculatedHashCode();
        }

        internal long GetNewSize()
        {
            return mNewSize;
        }

        void AddConverted(byte[] data, int length)
        {
            mHashProvider.ComputeBytes(data, length);
            mNewSize += length;
        }

        IEolConverter mConverter;
        long mNewSize;

        readonly EolConversion mConversion;
        readonly HashProvider mHashProvider;
    }
}
