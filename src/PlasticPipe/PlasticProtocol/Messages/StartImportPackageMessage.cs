/*
 * Asks to start a package import into one repository. It sends only a version byte and a RepId.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartImportPackageMessage : INetworkMessage    
    {
        public byte Version = 0;

        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // RepId is the only payload, so the whole body is the version plus whatever
            // SerializeRepId writes.
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
