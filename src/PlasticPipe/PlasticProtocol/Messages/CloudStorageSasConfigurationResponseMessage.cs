/*
 * Uses the same wire layout as the plain cloud storage response, but carries a shared access
 * signature and a data folder URL. The layout is a version byte, a presence flag plus an optional
 * string for each value, then the encryption flag, and Deserialize reads it back in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CloudStorageSasConfigurationResponseMessage : INetworkMessage
    {
        public byte Version = 1;

        public CloudStorageSasConfiguration CloudConfiguration;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // CloudConfiguration must be non-null here. A missing SharedAccessSignature is sent as
            // a false flag with no string after it.
            writer.WriteBool(CloudConfiguration.SharedAccessSignature != null);

            if (CloudConfiguration.SharedAccessSignature != null)
                writer.WriteString(CloudConfiguration.SharedAccessSignature);

            //this writes true or false always, client is expecting it
            writer.WriteBool(CloudConfiguration.DataFolderUrl != null);

            if (CloudConfiguration.DataFolderUrl != null)
                writer.WriteString(CloudConfiguration.DataFolderUrl);

            writer.WriteBool(
                CloudConfiguration.IsEncrytionNeeded);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            CloudConfiguration = new CloudStorageSasConfiguration();

            bool bNameSet = reader.ReadBoolean();

            if (bNameSet)
                CloudConfiguration.SharedAccessSignature = reader.ReadString();

            // Despite its name, bEnvSet is the presence flag for DataFolderUrl. When it is false,
            // nothing follows it and the encryption flag is read next.
            bool bEnvSet = reader.ReadBoolean();

            if (bEnvSet)
                CloudConfiguration.DataFolderUrl = reader.ReadString();

            CloudConfiguration.IsEncrytionNeeded = reader.ReadBoolean();
        }
    }
}
