/*
 * Request that stores data for one object: version header, repository id, object id, the data info
 * and a segment number, read back in the same order.
 */
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SetObjectDataMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long ObjId;
        public BaseObjectDataInfo Data;
        public ulong Segment;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(ObjId);

            // The data info is written by a shared helper between the object id and the segment,
            // so the segment can only be read after the helper has consumed the whole data block.
            Serialization.ItemHandlerMessagesSerialization.Data
                .SerializeSingleBaseObjectDataInfo(Data, writer);

            writer.WriteUlong(Segment);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();

            Data = Serialization.ItemHandlerMessagesSerialization.Data
                .DeserializeSingleBaseObjectDataInfo(reader);

            Segment = reader.ReadUInt64();
        }
    }
}
