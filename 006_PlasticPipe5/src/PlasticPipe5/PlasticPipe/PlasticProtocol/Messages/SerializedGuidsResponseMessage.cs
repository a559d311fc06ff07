using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedGuidsResponseMessage : INetworkMessage   
    {
        public byte Version = 0;

        public SerializedGuids Guids;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Guids.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            Guids = new SerializedGuids(null);
            Guids.Deserialize(reader);
        }
    }
}
