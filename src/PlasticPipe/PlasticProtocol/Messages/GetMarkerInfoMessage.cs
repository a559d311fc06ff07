/*
 * Looks up a marker by its numeric id in a repository. The fields are written as version byte,
 * RepId and a 64-bit id, mirrored on read, and only version 0 is accepted.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMarkerInfoMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long MarkerId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Eight bytes, matched by ReadInt64 in Deserialize.
            writer.WriteInt64(MarkerId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
        }
    }
}
