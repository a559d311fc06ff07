/*
 * Returns ownership details for an object in a repository by flattening an ObjectInRepInfo into
 * four fields after the version byte. The fields are the repository id, object id, owner SEID and
 * FIdOwner, always in that fixed order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ObjectInRepInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public ObjectInRepInfo ObjectInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(ObjectInfo.RepId, writer);
            writer.WriteLong(ObjectInfo.Id);
            SerializedSecurityObjectManager.
                SerializeSEID(ObjectInfo.Owner, writer);
            writer.WriteLong(ObjectInfo.FIdOwner);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // A fresh ObjectInRepInfo is built on every read, so no instance the field held
            // earlier is altered. Its fields are then filled in the same order Serialize wrote
            // them.
            ObjectInfo = new ObjectInRepInfo();
            ObjectInfo.RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjectInfo.Id = reader.ReadInt64();
            ObjectInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
            ObjectInfo.FIdOwner = reader.ReadInt64();
        }
    }
}
