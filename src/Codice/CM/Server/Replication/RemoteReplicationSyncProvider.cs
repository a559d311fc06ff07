/*
 * Answers replication sync queries for one repository by forwarding them to a replication handler.
 * The constructor fixes the repository, credentials, transaction id and organization, and it
 * resolves the handler once; later calls reuse all of these. Each query method wraps its arguments
 * in a serialized request type and hands the handler call to RunRemoteCall as a lambda. It then
 * unwraps the Data of the serialized response. GetRepositoryInfo is the one member that makes no
 * remote call.
 */
namespace Codice.CM.Server.Replication
{
    using System;
    using System.Collections.Generic;

    using Codice.CM.Common.Replication;
    using Codice.CM.Common.Serialization.Replication;
    using Codice.CM.Interfaces;
    using Codice.CM.Common;
    using Codice.LogWrapper;

    /// <summary>
    /// Sends sync queries to the replication handler on repInfo.Server, which ServiceLocator
    /// reaches locally or remotely. Each call goes through RunRemoteCall with the stored
    /// organization, credentials and transaction.
    /// </summary>
    internal class RemoteReplicationSyncProvider : IReplicationSyncProvider
    {
        internal RemoteReplicationSyncProvider(
            Common.RepositoryInfo repInfo, Common.Credentials auth, Guid trId)
        {
            mRepInfo = repInfo;
            mAuth = auth;
            mTrId = trId;
            // The organization is parsed from the server string once and reused for every call.
            mOrganization = ServerOrganizationParser.GetOrganizationFromServer(repInfo.Server);
            // The handler is looked up once here under the "ReplicationHandler" service name, so
            // every later query goes to the same server that was given at construction.
            mReplHandler = ServiceLocator.GetServiceLocallyOrRemotely<IReplicationHandler>(
                mRepInfo.Server, "ReplicationHandler", ServiceGarage.Get());
        }

        List<BranchHead> IReplicationSyncProvider.GetBranchesHeads(BranchesFilter filter)
        {
            // Organization, credentials and transaction id go to RunRemoteCall together with the
            // handler call, which only supplies the repository id and the filter.
            SerializedBranchesHeads serializedHeads = RunRemoteCall.Run<
                SerializedBranchesHeads>(
                    mOrganization,
                    mAuth,
                    mTrId,
                    () => mReplHandler.GetBranchesHeads(mRepInfo.Id, filter));

            // A null serialized response becomes null instead of an empty list. Every method here
            // follows this rule.
            return serializedHeads == null ? null : serializedHeads.Data;
        }

        List<Guid> IReplicationSyncProvider.GetExistingCsets(List<Guid> csetGuids)
        {
            // The caller's GUID list is wrapped in SerializedGuids before it is sent.
            SerializedGuids guids = RunRemoteCall.Run<SerializedGuids>(
                mOrganization,
                mAuth,
                mTrId,
                () => mReplHandler.GetExistingCsets(
                    mRepInfo.Id,
                    new SerializedGuids(csetGuids)));

            // Unlike the other methods, this builds a new list from the response data. If Data
            // itself is null, the List constructor throws ArgumentNullException.
            return guids == null ? null : new List<Guid>(guids.Data);
        }

        List<BranchCandidates> IReplicationSyncProvider.FilterCandidates(
            List<BranchCandidates> branchesCandidates)
        {
            // Null or empty input returns null without a remote round trip, the same as the local
            // provider.
            if (branchesCandidates == null || branchesCandidates.Count == 0)
                return null;

            // Both the candidates sent and the filtered result travel as
            // SerializedBranchesCandidates.
            SerializedBranchesCandidates serializedCandidates =
                RunRemoteCall.Run<SerializedBranchesCandidates>(
                    mOrganization,
                    mAuth,
                    mTrId,
                    () => mReplHandler.FilterBranchesCandidates(
                        mRepInfo.Id,
                        new SerializedBranchesCandidates(branchesCandidates)));

            return serializedCandidates == null ? null : serializedCandidates.Data;
        }

        List<BranchCandidates> IReplicationSyncProvider.GetBranchesCandidates(
            List<Guid> branches, Guid excludedReplicationSource)
        {
            // The branch GUIDs are wrapped for transport, while the excluded replication source
            // GUID is passed as it is.
            SerializedBranchesCandidates serializedCandidates =
                RunRemoteCall.Run<SerializedBranchesCandidates>(
                    mOrganization,
                    mAuth,
                    mTrId,
                    () => mReplHandler.GetBranchesCandidates(
                        mRepInfo.Id,
                        new SerializedGuids(branches),
                        excludedReplicationSource));

            return serializedCandidates == null ? null : serializedCandidates.Data;
        }

        SyncNewObjectsInfoResponse IReplicationSyncProvider.GetNewObjectsInfo(SyncNewObjectsInfoRequest request)
        {
            // The request is wrapped in its serialized form, and the response is unwrapped through
            // Data.
            SerializedSyncNewObjectsInfoResponse serializedNewObjectInfo =
                RunRemoteCall.Run<SerializedSyncNewObjectsInfoResponse>(
                    mOrganization,
                    mAuth,
                    mTrId,
                    () => mReplHandler.GetNewObjectsInfo(mRepInfo.Id,
                        new SerializedSyncNewObjectsInfoRequest(request)));

            return serializedNewObjectInfo == null ? null : serializedNewObjectInfo.Data;
        }

        RepositoryInfo IReplicationSyncProvider.GetRepositoryInfo()
        {
            // Returns the stored repository info without a remote call.
            return mRepInfo;
        }

        /// <summary>
        /// Every field is readonly and set only in the constructor, so an instance always targets
        /// one repository, one organization and one transaction.
        /// </summary>
        readonly Common.RepositoryInfo mRepInfo;
        readonly Common.Credentials mAuth;
        readonly string mOrganization;
        readonly IReplicationHandler mReplHandler;

        /// <summary>
        /// This transaction id goes with every remote call, so all queries from one provider share
        /// it.
        /// </summary>
        readonly Guid mTrId;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
