using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Message to receive the SEIDs array of a user
    /// </summary>
    public class SEIDArrayResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this reply, sent before the count.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// SEID array
        /// </summary>
        public SEID[] SEIDArray;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A count prefix sizes the array on read; a null array throws here.
            writer.WriteInt(SEIDArray.Length);

            for (int i = 0; i < SEIDArray.Length; i++)
            {
                SerializedSecurityObjectManager.SerializeSEID(SEIDArray[i], writer);
            }
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            // The count is taken from the stream; zero yields an empty array.
            int count = reader.ReadInt32();
            SEIDArray = new SEID[count];

            for (int i = 0; i < count; i++)
            {
                SEIDArray[i] = SerializedSecurityObjectManager.DeserializeSEID(reader);
            }
        }
    }
}
