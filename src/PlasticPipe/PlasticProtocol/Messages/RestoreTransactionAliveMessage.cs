/*
 * Carries a version byte and, for version 1, a 32-bit timeout. Version 1 is the default, and a
 * version 0 stream leaves TimeOut at -1.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RestoreTransactionAliveMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The timeout is written only for version 1, so a version 0 message is a single byte.
            if (Version == 1)
                writer.WriteInt32(TimeOut);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            // TimeOut is reset before the version check, so a version 0 read always ends with -1
            // rather than a stale value.
            TimeOut = -1;
            if (Version == 1)
            {
                TimeOut = reader.ReadInt32();
            }
        }

        public byte Version = 1;
        public int TimeOut = -1;
    }
}
