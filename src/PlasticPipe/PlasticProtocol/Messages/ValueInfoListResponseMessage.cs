/*
 * Returns a list of value infos as the method version followed by a count-prefixed list. Null
 * entries are sent as id 0 and come back as null.
 */
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ValueInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        public List<ValueInfo> Values;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeValueInfoList.Serialize(Values, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Values = SerializeValueInfoList.Deserialize(reader);
        }
    }
}
