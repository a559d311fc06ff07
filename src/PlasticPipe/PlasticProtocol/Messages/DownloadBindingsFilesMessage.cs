/*
 * Names binding files of one repository. The layout is the version byte, the repository id, a
 * 32-bit count, and then each file name as a string. Deserialize reads the same fields in the same
 * order.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class DownloadBindingsFilesMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal List<string> FileNames;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // FileNames must be non-null here; an empty list writes a count of 0 and no names.
            writer.WriteInt32(FileNames.Count);

            foreach (string fileName in FileNames)
            {
                writer.WriteString(fileName);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int count = reader.ReadInt32();

            // A negative count is rejected before any name is read, and a count of 0 leaves an
            // empty list.
            if (count < 0)
                throw new InvalidDataException("Invalid file name count: " + count);

            FileNames = new List<string>();

            for (int i = 0; i < count; i++)
                FileNames.Add(reader.ReadString());
        }
    }
}
