/*
 * Carries file names with their sizes as the version byte, a 32-bit count, and then for each entry
 * its name string followed by an unsigned 64-bit size. Deserialize reads them in that order and
 * rejects a negative count.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class FileWithSizeListResponseMessage : INetworkMessage
    {
        internal byte Version;
        internal List<FileWithSize> FilesWithSize;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(FilesWithSize.Count);

            foreach (FileWithSize fileWithSize in FilesWithSize)
            {
                writer.WriteString(fileWithSize.Name);
                writer.WriteUInt64(fileWithSize.Size);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int count = reader.ReadInt32();

            if (count < 0)
                throw new InvalidDataException("Invalid file count: " + count);

            FilesWithSize = new List<FileWithSize>();

            for (int i = 0; i < count; i++)
                FilesWithSize.Add(new FileWithSize(reader.ReadString(), reader.ReadUInt64()));
        }
    }
}
