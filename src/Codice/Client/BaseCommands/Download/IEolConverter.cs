/*
 * Converts line endings of a data buffer into a stream; Flush hands back remaining data and its
 * length through out parameters.
 */
using System.IO;

namespace Codice.Client.BaseCommands.Download
{
    internal interface IEolConverter
    {
        void Convert(byte[] data, int dataLength, Stream writer);

        void Flush(
            Stream writer, out byte[] flushedData, out int flushedDataLength);
    }
}
