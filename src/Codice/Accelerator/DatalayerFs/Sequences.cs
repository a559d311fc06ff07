using System.IO;

using Codice.CM.Common.Serialization;

using DatalayerFs;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// Counters for namespace and value ids, kept in their id files. Every allocation reads and
    /// writes the file under its write lock, so other instances sharing the files see it. Ids start
    /// at 1: 0 is never a valid id.
    /// </summary>
    internal class Sequences : ISequences
    {
        internal Sequences(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        public uint GetNextNamespacesObjectId()
        {
            return GetNextIds(mStorageFiles.GetNamespacesObjectIdFile(), 1);
        }

        public uint GetNextValueIds(uint orgId, uint namespaceId, uint count)
        {
            return GetNextIds(mStorageFiles.GetNamespaceValueIdFile(orgId, namespaceId), count);
        }

        /// <summary>
        /// Returns the stored counter and stores counter + count. Example: with 200 stored and
        /// count 5, it returns 200 and stores 205, so the caller owns 200 to 204.
        /// </summary>
        static uint GetNextIds(LockedStorageFile idFile, uint count)
        {
            PlasticBinaryWriter writer = idFile.AcquireBinaryWriterForEditFixedLengthFields();

            try
            {
                Stream stream = writer.GetInnerStream();
                uint currentValue = FIRST_ID;

                if (stream.Length > LockedStorageFile.DATA_OFFSET)
                {
                    currentValue = ReadId(stream);
                }
                else
                {
                    // A new file holds no counter yet, so its length grows to cover it.
                    writer.Seek(LENGTH_OFFSET, SeekOrigin.Begin);
                    writer.WriteInt64(LockedStorageFile.DATA_OFFSET + sizeof(uint));
                }

                writer.Seek(LockedStorageFile.DATA_OFFSET, SeekOrigin.Begin);
                writer.WriteUInt32(currentValue + count);

                return currentValue;
            }
            finally
            {
                idFile.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        static uint ReadId(Stream stream)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            try
            {
                reader.Seek(LockedStorageFile.DATA_OFFSET, SeekOrigin.Begin);
                return reader.ReadUInt32();
            }
            finally
            {
                reader.Close(true);
            }
        }

        readonly StorageFiles mStorageFiles;

        const uint FIRST_ID = 1;
        const long LENGTH_OFFSET = 2;
    }
}
