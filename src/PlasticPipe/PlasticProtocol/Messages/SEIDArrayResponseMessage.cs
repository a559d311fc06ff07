/*
 * Network message carrying an array of SEIDs: Serialize writes a method version byte and then the
 * array, and Deserialize reads them back in that order, taking the version through
 * MethodVersion.DeserializeCheckVersionZero.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SEIDArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public SEID[] SEIDArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedSecurityObjectManager.SerializeSEIDArray(
                SEIDArray, writer);
        }
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            SEIDArray = SerializedSecurityObjectManager.DeserializeSEIDArray(
                reader);
        }
    }
}
