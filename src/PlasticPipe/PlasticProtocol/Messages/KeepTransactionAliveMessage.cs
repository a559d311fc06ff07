/*
 * Keep-alive message that carries only a version byte. Version 1 is the default, and reading
 * accepts 0 or 1.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class KeepTransactionAliveMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
        }

        /// <summary>
        /// No other data follows, so either version produces a one-byte payload.
        /// </summary>
        public byte Version = 1;
    }
}
