/*
 * Requests the sync status between a local and a remote repository, with the remote credentials
 * and a BranchesFilter. The fields are written as version byte, local RepositoryInfo, remote
 * RepositoryInfo, credentials and filter. The filter goes through a per-message
 * SerializedSyncObjectManager, and Deserialize reads the same sequence with version 0 required.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetReplicationSyncStatusMessage : INetworkMessage
    {
        public byte Version;

        public RepositoryInfo RepInfo;
        public RepositoryInfo RemoteRepInfo;
        public Credentials RemoteAuth;
        public BranchesFilter Filter;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Both repository infos use the false flag, and Deserialize passes false for each in
            // the same order, so the two readers stay in step.
            ObjectSerialization.SerializeRepositoryInfo(RepInfo, false , writer);
            ObjectSerialization.SerializeRepositoryInfo(RemoteRepInfo, false, writer);
            SerializedSecurityObjectManager.SerializeCredentials(RemoteAuth, writer);
            serializedSyncObjectManager.SerializeBranchesFilter(Filter, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(
                false, reader);
            RemoteRepInfo = ObjectSerialization.DeserializeRepositoryInfo(
                false, reader);
            RemoteAuth = SerializedSecurityObjectManager.
                DeserializeCredentials(reader);
            Filter = serializedSyncObjectManager.DeserializeBranchesFilter(reader);
        }

      /// <summary>
      /// An instance helper used only for the filter. It is created together with the message, so
      /// it is ready in both directions.
      /// </summary>
      SerializedSyncObjectManager serializedSyncObjectManager =
         new SerializedSyncObjectManager();
   }
}
