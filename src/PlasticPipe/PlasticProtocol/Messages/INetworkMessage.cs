/*
 * Contract for any message that writes itself to and reads itself back from the Plastic binary
 * stream.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface INetworkMessage
    {
        void Serialize(PlasticBinaryWriter writer);

        void Deserialize(PlasticBinaryReader reader);
    }
}
