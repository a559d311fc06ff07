/*
 * Carries an optional tube configuration over the Plastic protocol. The wire layout is the method
 * version, a presence flag, then the user name, password, server and port. Deserialize must read
 * the fields in exactly the order Serialize writes them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class PlasticTubeConfigurationResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (TubeConfiguration == null)
            {
                writer.WriteBool(false);
                return;
            }

            writer.WriteBool(true);
            writer.WriteString(TubeConfiguration.UserName);
            writer.WriteString(TubeConfiguration.Password);
            writer.WriteString(TubeConfiguration.Server);
            writer.WriteInt32(TubeConfiguration.Port);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            bool hasConfig = reader.ReadBoolean();
            // When the flag is false, TubeConfiguration is left untouched, so it stays null on a
            // new instance.
            if (!hasConfig)
                return;

            // The constructor sets Port to TUBE_SERVER_PORT, but the value read from the stream
            // replaces it.
            TubeConfiguration = new PlasticTubeConfiguration(null, null, null);
            TubeConfiguration.UserName = reader.ReadString();
            TubeConfiguration.Password = reader.ReadString();
            TubeConfiguration.Server = reader.ReadString();
            TubeConfiguration.Port = reader.ReadInt32();
        }

        public byte Version = 1;

        public PlasticTubeConfiguration TubeConfiguration;
    }
}
