/*
 * Carries a source repository and branch together with the destination repository's info and
 * credentials. The fields are written as version byte, source RepId, branch GUID, destination
 * RepositoryInfo and credentials. Deserialize mirrors that order exactly and rejects any version
 * other than 0.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetPendingChangesetsMessage : INetworkMessage
    {
        public byte Version;

        public RepId SrcRepId;
        public Guid SrcBranch;
        public RepositoryInfo DstRepInfo;
        public Credentials DstAuth;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(SrcRepId, writer);
            SerializedObjectManager.SerializeGUID(SrcBranch, writer);
            // The same false flag is passed to DeserializeRepositoryInfo, so both sides agree on
            // the repository-info layout.
            ObjectSerialization.SerializeRepositoryInfo(
                DstRepInfo, false, writer);
            // The credentials come last in the stream, so they are read only after the repository
            // info has been fully consumed.
            SerializedSecurityObjectManager.SerializeCredentials(
                DstAuth, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SrcRepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcBranch = SerializedObjectManager.DeserializeGUID(reader);
            DstRepInfo = ObjectSerialization.DeserializeRepositoryInfo(
                false, reader);
            DstAuth = SerializedSecurityObjectManager.DeserializeCredentials(
                reader);
        }
    }
}
