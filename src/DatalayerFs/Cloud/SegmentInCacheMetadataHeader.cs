/*
 * Writes the fixed-size header that precedes a cached segment's data. In order, it holds a
 * version, the object id, the compression, the segment number, a last-segment flag and the data
 * size.
 */
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Cloud
{
    public static class SegmentInCacheMetadataHeader
    {
        /// <summary>
        /// The sizes add up as 2 + 8 + 2 + 8 + 4 = 24 bytes for the numeric fields, which leaves
        /// one byte for the flag.
        /// </summary>
        public const int METADATA_SIZE = 25;

        public static void Write(
            long objectId, short compression, ulong segment, bool bIsLast, int dataSize, Stream stream)
        {
            // The stream stays open: the callers write the segment's data after the header.
            PlasticBinaryWriter writer = new PlasticBinaryWriter(
                stream, new System.Text.UTF8Encoding(false, true), true);

            try
            {
                writer.WriteInt16( 1 ); // version
                writer.WriteInt64(objectId);
                writer.WriteInt16(compression);
                writer.WriteUInt64(segment);
                writer.WriteBool(bIsLast);
                writer.WriteInt32(dataSize);
                writer.Flush();
            }
            finally
            {
                writer.Close();
            }
        }
    }
}
