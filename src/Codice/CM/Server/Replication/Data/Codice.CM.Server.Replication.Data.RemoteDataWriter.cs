/*
 * Sends data packets to a remote repository inside the replication transaction given at
 * construction. Each non-null packet goes through IReplicationHandler.ReplicationSetObjectData,
 * wrapped by RunRemoteCall with credential refresh for the remote organization. A null packet
 * returns without any remote call.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Replication.Data
{
    internal class RemoteDataWriter : IReplicationDataWriter
    {
        internal RemoteDataWriter(
            string remoteOrganization,
            RepId remoteRepId,
            System.Guid trId,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            IReplicationHandler replicationHandler)
        {
            mRemoteOrganization = remoteOrganization;
            mRemoteRepId = remoteRepId;
            mTrId = trId;
            mRemoteCredentials = remoteCredentials;
            mReplicationHandler = replicationHandler;
        }

        public void WriteObjectsData(Codice.CM.Common.Serialization.DataPacket packet)
        {
            // A null packet, such as a read that produced nothing, is skipped silently.
            if (packet == null)
            {
                return;
            }

            // The call uses mTrId, not an implicit transaction, so the write joins the replication
            // transaction started elsewhere under that id.
            RunRemoteCall.RunAndRefreshCredentials(mRemoteOrganization,
                mRemoteCredentials, mTrId,
                () => mReplicationHandler.ReplicationSetObjectData(
                    mTrId, mRemoteRepId, packet, false));
        }

        readonly string mRemoteOrganization;
        readonly RepId mRemoteRepId;
        readonly System.Guid mTrId;
        readonly RunRemoteCall.RemoteCredentials mRemoteCredentials;
        readonly IReplicationHandler mReplicationHandler;
    }
}
