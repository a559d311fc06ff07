/*
 * Requests changeset information by GUID: a version byte, the repository id and the GUID, both
 * directions going through SerializedObjectManager so they use the same GUID encoding. Deserialize
 * reads the version through DeserializeCheckVersionZero.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetChangesetInfoByGuidMessage : INetworkMessage
    {
        internal byte Version;
        internal Codice.CM.Common.RepId RepId;
        internal Guid GUID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(GUID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            GUID = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
