/*
 * Carries a data buffer with its length, compression type, storage type, owning object id and
 * segment number; DataLen defaults to -1.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public class ObjectData
    {
        public byte[] Data;
        public int DataLen = -1;
        public short CompressionType;
        public RevisionDataType DataType;
        public long FIdObject;
        public ulong Segment;
        public bool bLast;
    }
}
