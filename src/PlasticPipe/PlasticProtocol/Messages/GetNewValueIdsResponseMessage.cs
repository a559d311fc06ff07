/*
 * Returns a list of 32-bit value ids as an Int32 count followed by each id as a UInt32. For
 * example, [7, 9] is written as 2, 7, 9. Values must not be null when serializing.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetNewValueIdsResponseMessage : INetworkMessage
    {
        public byte Version;
        public List<uint> Values;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(Values.Count);
            for(int i = 0; i < Values.Count; ++i)
            {
                writer.WriteUInt32(Values[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int valuesCount = reader.ReadInt32();
            Values = new List<uint>();

            // A count of 0 or less leaves the loop unrun, so the result is an empty list, not
            // null.
            for(int i = 0; i < valuesCount; ++i)
            {
                Values.Add(reader.ReadUInt32());
            }
        }
    }
}
