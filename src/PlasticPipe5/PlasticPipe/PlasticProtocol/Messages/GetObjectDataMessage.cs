/*
 * Request for one object's data of a given type and segment. It is written as a version header,
 * repository id, object id, data type and segment, and Deserialize reads the fields back in
 * exactly the order Serialize writes them.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectDataMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long ObjId;
        public EnumDataType DataType;
        public ulong Segment;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(ObjId);
            // The data type travels as a 16-bit value, so its enum values must fit in a short; the
            // reader casts the same short back.
            writer.WriteShort((short)DataType);
            writer.WriteUlong(Segment);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
            DataType = (EnumDataType)reader.ReadInt16();
            Segment = reader.ReadUInt64();
        }
    }
}
