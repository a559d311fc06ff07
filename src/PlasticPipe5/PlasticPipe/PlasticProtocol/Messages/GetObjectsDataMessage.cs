/*
 * Batch form of the object-data request: a version header and repository id, then revision ids, a
 * counted list of data types and the segments, each read back in write order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectsDataMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public LongArray RevIds;
        public EnumDataType[] Types;

        public ULongArray Segments;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            RevIds.Serialize(writer);

            // Types is written as a 32-bit count followed by one 16-bit value per entry; a null
            // array throws here, and nothing checks that its length matches RevIds or Segments.
            writer.WriteInt(Types.Length);
            for (int i = 0; i < Types.Length; i++)
            {
                writer.WriteShort((short)Types[i]);
            }

            Segments.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // The arrays are allocated fresh before reading, so any earlier contents of the
            // message are replaced rather than merged.
            RevIds = new LongArray();
            RevIds.Deserialize(reader);

            int numberOfItems = reader.ReadInt32();

            Types = new EnumDataType[numberOfItems];

            for (int i = 0; i < numberOfItems; i++)
            {
                Types[i] = (EnumDataType)reader.ReadInt16();
            }

            Segments = new ULongArray();
            Segments.Deserialize(reader);
        }
    }
}
