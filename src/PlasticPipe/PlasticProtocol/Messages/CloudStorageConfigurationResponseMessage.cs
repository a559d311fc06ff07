/*
 * Sends a cloud storage configuration as a version byte, then a presence flag and an optional
 * string for Credentials, the same for Container, and a final encryption flag. Deserialize reads
 * these fields back in the same order into a new configuration.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CloudStorageConfigurationResponseMessage : INetworkMessage
    {
        public byte Version = 1;

        public CloudStorageConfiguration CloudConfiguration;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // CloudConfiguration must be set before Serialize. The flag lets a null Credentials
            // round-trip as null instead of being written as a string.
            writer.WriteBool(CloudConfiguration.Credentials != null);

            if (CloudConfiguration.Credentials != null)
                writer.WriteString(CloudConfiguration.Credentials);

            //this writes true or false always, client is expecting it
            writer.WriteBool(CloudConfiguration.Container != null);

            if (CloudConfiguration.Container != null)
                writer.WriteString(CloudConfiguration.Container);

            writer.WriteBool(
                CloudConfiguration.IsEncrytionNeeded);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            CloudConfiguration = new CloudStorageConfiguration();

            // The flags are read in the order Serialize wrote them. A false flag leaves the
            // property as the new configuration set it.
            bool bNameSet = reader.ReadBoolean();

            if (bNameSet)
                CloudConfiguration.Credentials = reader.ReadString();

            bool bEnvSet = reader.ReadBoolean();

            if (bEnvSet)
                CloudConfiguration.Container = reader.ReadString();

            CloudConfiguration.IsEncrytionNeeded = reader.ReadBoolean();
        }
    }
}
