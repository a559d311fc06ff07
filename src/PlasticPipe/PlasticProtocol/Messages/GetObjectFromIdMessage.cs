/*
 * Requests an object by its numeric id within a repository. It is written as a version byte, then
 * the RepId, then a 64-bit object id.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectFromIdMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long ObjectId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(ObjectId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // ReadInt64 pairs with the WriteLong used in Serialize, and both move eight bytes, so
            // the widths stay aligned.
            ObjectId = reader.ReadInt64();
        }
    }
}
