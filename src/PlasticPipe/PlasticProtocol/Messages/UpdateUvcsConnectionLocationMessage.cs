/*
 * Requests a change to a connection's name and path, identified by repository id and connection
 * Guid. After the version byte, fields go out in the order repository id, Guid, name, path, and
 * Deserialize reads them back in the same order, so a new field has to go into both methods at the
 * same position.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateUvcsConnectionLocationMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;

        public Guid Id;
        public string Name;
        public string Path;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Id = SerializedObjectManager.DeserializeGUID(reader);
            Name = reader.ReadString();
            Path = reader.ReadString();
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(Id, writer);
            writer.WriteString(Name);
            writer.WriteString(Path);
        }
    }
}
