/*
 * Sends an optional webadmin address as a leading flag. When an address is present, its Int32 port
 * and its IsHttps flag follow.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class WebadminAddressMessage : INetworkMessage
    {
        public byte Version;
        public WebadminAddress WebadminAddress;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (WebadminAddress == null)
            {
                // Unlike the presence flags in the other messages here, this flag is true when the
                // value is absent.
                writer.WriteBool(true);
                return;
            }

            writer.WriteBool(false);
            writer.WriteInt32(WebadminAddress.Port);
            writer.WriteBool(WebadminAddress.IsHttps);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            bool bNull = reader.ReadBoolean();

            if (bNull)
            {
                // WebadminAddress is set to null explicitly so a reused instance does not keep an
                // earlier address.
                WebadminAddress = null;
                return;
            }

            WebadminAddress = new WebadminAddress(
                reader.ReadInt32(),
                reader.ReadBoolean());
        }
    }
}
