/*
 * Asks about a list of changeset GUIDs in one repository. Serialize writes the version byte, the
 * RepId and the GUID list. Deserialize reads them in that order and rejects any version other than
 * 0.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetExistingCsetsMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public SerializedGuids Guids;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            Guids.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // A fresh SerializedGuids built with null is filled by its own Deserialize, which must
            // run right after the RepId so the stream stays aligned.
            Guids = new SerializedGuids(null);
            Guids.Deserialize(reader);
        }
    }
}
