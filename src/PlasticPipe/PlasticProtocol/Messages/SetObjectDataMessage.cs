/*
 * Stores data for one object, sent as the version byte, the repository id, the Int64 object id,
 * the data info and a UInt64 segment. Deserialize reads them in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SetObjectDataMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal long ObjId;
        internal BaseObjectDataInfo Data;
        internal ulong Segment;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjId);
            // The data info layout lives in ItemHandlerMessagesSerialization.Data. Deserialize
            // uses the matching single-item reader, so both ends share one format.
            ItemHandlerMessagesSerialization.Data.SerializeSingleBaseObjectDataInfo(Data, writer);
            writer.WriteUInt64(Segment);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
            Data = ItemHandlerMessagesSerialization.Data.DeserializeSingleBaseObjectDataInfo(reader);
            Segment = reader.ReadUInt64();
        }
    }
}
