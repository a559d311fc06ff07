using System;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Reads one archived segment from its bucket file. The file holds the volume id (16 bytes)
    /// and then the segment: object id, compression, segment number, last-segment flag, data
    /// length and data. A bucket of another volume is refused.
    /// </summary>
    public class ExternalStorageDataReader
    {
        public ExternalStorageDataReader(string file)
        {
            mStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            mReader = new BinaryReader(mStream);
        }

        /// <summary>
        /// Throws when the bucket belongs to another volume or is cut short.
        /// </summary>
        public PacketFileReader.FileData Read(Guid volume)
        {
            PacketFileReader.FileData result = new PacketFileReader.FileData();

            if (Read(volume, ref result) != 0)
                throw new InvalidDataException(
                    string.Format("The bucket doesn't belong to volume {0}", volume));

            return result;
        }

        /// <summary>
        /// Returns 0 when data now holds the segment, 1 when the bucket is of another volume.
        /// </summary>
        public int Read(Guid volume, ref PacketFileReader.FileData data)
        {
            mStream.Position = 0;

            Guid bucketVolume = new Guid(mReader.ReadBytes(16));
            if (bucketVolume != volume)
                return 1;

            data.objId = mReader.ReadInt64();
            data.compression = mReader.ReadInt16();
            data.segment = mReader.ReadUInt64();
            data.bLastSegment = mReader.ReadBoolean();

            int length = mReader.ReadInt32();
            data.Data = mReader.ReadBytes(length);

            if (data.Data.Length != length)
                throw new EndOfStreamException();

            return 0;
        }

        public void Close()
        {
            mReader.Dispose();
            mStream.Dispose();
        }

        readonly FileStream mStream;
        readonly BinaryReader mReader;
    }
}
