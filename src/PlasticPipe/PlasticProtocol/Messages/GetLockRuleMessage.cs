/*
 * Sends a repository name as a versioned message: the version, then the RepName string, read back
 * in the same order.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetLockRuleMessage : INetworkMessage
    {
        public string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepName = reader.ReadString();
        }

        public byte Version = 0;
    }
}
