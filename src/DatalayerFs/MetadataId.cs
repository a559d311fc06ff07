using System.IO;

using Codice.CM.Common.Serialization;

using DatalayerFs;

namespace Codice.CM.Storage
{
    /// <summary>
    /// The metadata id file of a uvcs connection: one Int32 after the file header, holding the id
    /// of the connection's current metadata set.
    /// </summary>
    internal static class MetadataId
    {
        internal static void Init(int id, LockedStorageFile file)
        {
            Sequencer.InitIdFile(id, file);
        }

        /// <summary>
        /// Stores the stored id plus one and returns it.
        /// </summary>
        internal static int GetNextId(LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();

            try
            {
                int nextId = Read(writer.GetInnerStream()) + 1;

                writer.Seek(LockedStorageFile.DATA_OFFSET, SeekOrigin.Begin);
                writer.WriteInt32(nextId);

                return nextId;
            }
            finally
            {
                file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        static int Read(Stream stream)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            try
            {
                reader.Seek(LockedStorageFile.DATA_OFFSET, SeekOrigin.Begin);
                return reader.ReadInt32();
            }
            finally
            {
                reader.Close(true);
            }
        }
    }
}
