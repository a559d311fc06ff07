/*
 * Looks up a marker by name in a repository. The fields are written as version byte, RepId and
 * name string, read back in the same order, and only version 0 is accepted.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMarkerInfoByNameMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string MarkerName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The name is the last field, so it is read last, after the RepId.
            writer.WriteString(MarkerName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerName = reader.ReadString();
        }
    }
}
