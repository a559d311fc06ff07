/*
 * Requests data for one object. It sends the version byte, the repository id, the object id as
 * Int64, the data type narrowed to Int16 and the segment as UInt64, and Deserialize reads them
 * back in that same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetObjectDataMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal long ObjId;
        internal EnumDataType DataType;
        internal ulong Segment;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjId);
            // The enum travels as Int16. Deserialize casts the short straight back, so an unknown
            // number still becomes an EnumDataType value with no check.
            writer.WriteInt16((short)DataType);
            writer.WriteUInt64(Segment);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
            DataType = (EnumDataType)reader.ReadInt16();
            Segment = reader.ReadUInt64();
        }
    }
}
