/*
 * Returns a SerializedGuids object as a versioned response: a version byte, then the object's own
 * serialized body.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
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
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // The instance is created with a null argument and then filled from the stream by its
            // own Deserialize.
            Guids = new SerializedGuids(null);
            Guids.Deserialize(reader);
        }
    }
}
