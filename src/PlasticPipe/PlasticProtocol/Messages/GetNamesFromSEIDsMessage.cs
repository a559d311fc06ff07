/*
 * Request that resolves an array of SEIDs into names. The array travels as one unit after the
 * version byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetNamesFromSEIDsMessage : INetworkMessage
    {
        public byte Version;
        public SEID[] SEIDArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedSecurityObjectManager.SerializeSEIDArray(SEIDArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // SerializedSecurityObjectManager owns the array framing, so both directions must use
            // its paired array methods.
            SEIDArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);
        }
    }
}
