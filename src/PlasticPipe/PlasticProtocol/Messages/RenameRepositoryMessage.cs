/*
 * Asks for a repository to be renamed. The target is identified by RepId and the new name follows
 * as a string, both behind a version byte and read back in that order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RenameRepositoryMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            NewName = reader.ReadString();
        }
    }
}
