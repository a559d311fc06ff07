/*
 * Serves the replication sync interface from the local server by forwarding each request to a
 * server replication handler. Each forwarded call adds the organization id, repository id,
 * transaction id, user and client machine captured at construction. All fields are readonly, so
 * one instance stays bound to a single repository, transaction and caller for its whole life.
 */
namespace Codice.CM.Server.Replication
{
    using System;
    using System.Collections.Generic;

    using Codice.CM.Common.Replication;
    using Codice.CM.Interfaces;
    using Codice.CM.Common;
    using Codice.LogWrapper;

    internal class LocalReplicationSyncProvider : IReplicationSyncProvider
    {
        /// <summary>
        /// Values are stored as given, with no checks; repInfo must not be null, because every
        /// forwarding method reads mRepInfo.Id.
        /// </summary>
        internal LocalReplicationSyncProvider(
            uint orgId,
            Common.RepositoryInfo repInfo,
            IServerReplicationHandler replHandler,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            mOrgId = orgId;
            mRepInfo = repInfo;
            mReplHandler = replHandler;
            mTrId = trId;
            mUser = user;
            mClientMachine = clientMachine;
        }

        List<BranchHead> IReplicationSyncProvider.GetBranchesHeads(BranchesFilter filter)
        {
            // Only this method logs failures. It writes the message at error level and the stack
            // trace at debug level, then uses a bare throw so the caller receives the original
            // exception with its stack intact.
            try
            {
                return mReplHandler.GetBranchesHeads(
                    mOrgId, mRepInfo.Id, filter, mTrId, mUser, mClientMachine);
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("There was an error invoking GetBranchesHeads. {0}", ex.Message);
                mLog.DebugFormat(ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Exceptions from the handler reach the caller here without being logged, as in the other
        /// forwarding methods.
        /// </summary>
        List<Guid> IReplicationSyncProvider.GetExistingCsets(List<Guid> csetGuids)
        {
            return mReplHandler.GetExistingCsets(
                mOrgId, mRepInfo.Id, csetGuids, mTrId, mUser, mClientMachine);
        }

        List<BranchCandidates> IReplicationSyncProvider.GetBranchesCandidates(
            List<Guid> branches, Guid excludedReplicationSource)
        {
            return mReplHandler.GetBranchesCandidates(
                mOrgId, mRepInfo.Id, branches,
                excludedReplicationSource, mTrId, mUser, mClientMachine);
        }

        List<BranchCandidates> IReplicationSyncProvider.FilterCandidates(
            List<BranchCandidates> branchesCandidates)
        {
            // A null or empty list returns null, not an empty list, and the handler is never
            // called, so callers must handle null.
            if (branchesCandidates == null || branchesCandidates.Count == 0)
                return null;

            return mReplHandler.FilterBranchesCandidates(
                mOrgId, mRepInfo.Id, branchesCandidates, mTrId, mUser, mClientMachine);
        }

        SyncNewObjectsInfoResponse IReplicationSyncProvider.GetNewObjectsInfo(SyncNewObjectsInfoRequest request)
        {
            return mReplHandler.GetNewObjectsInfo(
                mOrgId, mRepInfo.Id, request, mTrId, mUser, mClientMachine);
        }

        RepositoryInfo IReplicationSyncProvider.GetRepositoryInfo()
        {
            // Returns the same object passed to the constructor; it does not query the repository
            // again.
            return mRepInfo;
        }

        readonly uint mOrgId;
        readonly Common.RepositoryInfo mRepInfo;
        readonly IServerReplicationHandler mReplHandler;

        readonly Guid mTrId;
        readonly SEID mUser;
        readonly string mClientMachine;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
