/*
 * Asks for the GUID of an object given its numeric id within a repository. The fields are written
 * as version byte, RepId and 64-bit id, read back in that order, with version 0 required.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectGuidMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ObjId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Eight bytes, matched by ReadInt64 on the reading side.
            writer.WriteInt64(ObjId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
        }
    }
}
