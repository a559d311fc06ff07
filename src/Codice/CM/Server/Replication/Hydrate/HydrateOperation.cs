/*
 * Works out which file revisions of a branch are present locally without data and can be filled
 * from a remote repository. CalculateHydrateInfo runs a fixed sequence: list the changesets,
 * collect the file revisions in their trees, drop those that have data locally, map local ids to
 * remote ids through GUIDs, drop those the remote lacks, then lock the changesets that still hold
 * a revision to hydrate. It returns null whenever a step leaves nothing or a cancellation is seen,
 * and otherwise returns the revisions with the translator. Progress goes to the caller's delegate
 * at each stage.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication.Hydrate
{
    /// <summary>
    /// Result of CalculateHydrateInfo: the revisions left after every filter, plus the translator
    /// used to map their ids.
    /// </summary>
    internal class HydrateInfo
    {
        internal List<RevisionInfo> RevisionsToHydrate;
        internal HydrateObjectIdTranslator Translator;
    }

    internal class HydrateOperation
    {
        internal delegate void UpdateSatusDelegate(ReplicationStatus status);

        /// <summary>
        /// Each filter shrinks revsById in place, so the order matters: the local data check runs
        /// before the remote GUID lookup and reduces what is sent to the remote. The lock is taken
        /// only after all filtering, on the changesets that still contain a remaining revision.
        /// </summary>
        internal static HydrateInfo CalculateHydrateInfo(
            uint localOrgId,
            RepId localRepId,
            string remoteOrganization,
            RepositoryInfo remoteRepInfo,
            BranchInfo brInfo,
            Guid trId,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            IReplicationHandler remoteReplicationHandler,
            CancelToken cancelToken,
            UpdateSatusDelegate statusUpdater)
        {
            UpdateStatus(EnumReplicationStatus.CalculatingInitialChangeset, 0, statusUpdater);
            List<ChangesetInfo> csetsToCheck = GetChangesetToCheckForHydration(localOrgId, localRepId, brInfo);
            if (csetsToCheck.Count == 0 || cancelToken.IsCanceled())
            {
                return null;
            }

            Dictionary<long, RevisionInfo> revsById = new Dictionary<long, RevisionInfo>();
            Dictionary<ChangesetInfo, HashSet<long>> revIdsByCset 
                = new Dictionary<ChangesetInfo, HashSet<long>>(csetsToCheck.Count);

            UpdateStatus(EnumReplicationStatus.FetchingRevisions, 0, statusUpdater);
            // If cancellation stops the loop partway, the check that follows returns null, so a
            // partial index is never used.
            CalculateLoadedRevisions(localOrgId, localRepId, csetsToCheck, revsById, revIdsByCset, trId, cancelToken, statusUpdater);
            if (revsById.Count == 0 || cancelToken.IsCanceled())
            {
                return null;
            }

            FilterRevisionWithData(localOrgId, localRepId, revsById);
            if (revsById.Count == 0 || cancelToken.IsCanceled())
            {
                return null;
            }

            UpdateStatus(EnumReplicationStatus.ReconcilingObjects, 0, statusUpdater);
            HydrateObjectIdTranslator translator = BuildHydrateTranslator(localOrgId, localRepId,
                         remoteOrganization, remoteRepInfo, revsById.Values, remoteCredentials, remoteReplicationHandler, cancelToken);
            // A null translator means cancellation was seen between the two lookups; a remote that
            // lacks GUID resolution throws instead.
            if (translator == null)
            {
                return null;
            }

            FilterNotExistingRevisionOnRemote(revsById, translator);
            if (revsById.Count == 0 || cancelToken.IsCanceled())
            {
                return null;
            }

            TransactionManager.Get().Locker.LockChangesetsInReplication(
                localOrgId,
                localRepId,
                GetChangesetsToHydrate(revIdsByCset, revsById.Keys),
                trId);

            HydrateInfo result = new HydrateInfo();
            result.RevisionsToHydrate = new List<RevisionInfo>(revsById.Values);
            result.Translator = translator;
            return result;
        }

        /// <summary>
        /// A positive branch id selects every changeset on that branch; otherwise only the
        /// changeset numbered brInfo.Changeset is looked up.
        /// </summary>
        static List<ChangesetInfo> GetChangesetToCheckForHydration(
            uint orgId, RepId repId, BranchInfo brInfo)
        {
            if (brInfo.Id > 0)
            {
                return DataQueryFactory.Get().GetChangesetsOnBranch(
                    orgId, repId, brInfo.Id);
            }

            //detached HEADS
            List<long> csetIds = new List<long>();
            csetIds.Add(brInfo.Changeset);
            return DataQueryFactory.Get().
                FindChangesetsByNumber(orgId, repId, csetIds);
        }

        /// <summary>
        /// Loads one changeset tree from the root path for each changeset and records its file
        /// revisions. The progress value is the number of changesets processed so far. Cancellation
        /// returns early, skipping the timing log.
        /// </summary>
        private static void CalculateLoadedRevisions(
            uint orgId,
            RepId repId,
            List<ChangesetInfo> csetsToCheck,
            Dictionary<long, RevisionInfo> revsById,
            Dictionary<ChangesetInfo, HashSet<long>> revIdsByCset,
            Guid trId,
            CancelToken cancelToken,
            UpdateSatusDelegate statusUpdater)
        {
            int initialTick = Environment.TickCount;
            int count = 0;

            foreach (ChangesetInfo cset in csetsToCheck)
            {
                if (cancelToken.IsCanceled())
                {
                    return;
                }

                TreeNode csetTree = DataQueryFactory.Get().GetChangesetTree(
                    orgId, repId, cset.ChangesetId, false, "/", trId);

                HashSet<long> revIdsInCset = new HashSet<long>();
                revIdsByCset.Add(cset, revIdsInCset);

                HydrateFilesFinder.FindFileRevisionsOnTree(csetTree, revsById, revIdsInCset);
                UpdateStatus(EnumReplicationStatus.FetchingRevisions, ++count, statusUpdater);
            }

            mLog.DebugFormat("Hydrate - Process {0} changesets trees: {1}ms", count, Environment.TickCount - initialTick);
        }

        /// <summary>
        /// Revisions that already have data in the local blob store need no hydration, so they are
        /// removed from the index.
        /// </summary>
        private static void FilterRevisionWithData(uint orgId, RepId repId,
                                                   Dictionary<long, RevisionInfo> revsById)
        {
            List<long> revIdsWithData = DataQueryFactory.GetBlobQuery()
                .GetRevisionIdsWithData(orgId, repId, revsById.Keys);

            foreach (long revIdWithData in revIdsWithData)
            {
                revsById.Remove(revIdWithData);
            }
        }

        /// <summary>
        /// Two timed steps: resolve local GUIDs, then ask the remote for the ids of those GUIDs.
        /// Cancellation is checked after each step and yields null.
        /// </summary>
        static HydrateObjectIdTranslator BuildHydrateTranslator(uint localOrgId, RepId localRepId,
           string remoteOrganization, RepositoryInfo remoteRepInfo, ICollection<RevisionInfo> revisionsToHydrate,
           RunRemoteCall.RemoteCredentials remoteCredentials, IReplicationHandler remoteReplicationHandler, CancelToken cancelToken)
        {
            int currentTick = Environment.TickCount;

            Dictionary<long, Guid> guidByRevId = GetLocalRevisionIdGuidMapping(
                localOrgId, localRepId, revisionsToHydrate);

            mLog.DebugFormat("Hydrate - Calculate local guids for {0} revisions to hydrate: {1}ms", revisionsToHydrate.Count, Environment.TickCount - currentTick);

            if (cancelToken.IsCanceled())
            {
                return null;
            }

            currentTick = Environment.TickCount;

            Dictionary<Guid, long> revIdByGuid = GetRemoteGuidRevIdMapping(
                remoteOrganization, remoteRepInfo, guidByRevId.Values, remoteCredentials, remoteReplicationHandler);

            mLog.DebugFormat("Hydrate - Calculate remote ids for {0} revisions to hydrate: {1}ms", revisionsToHydrate.Count, Environment.TickCount - currentTick);

            if (cancelToken.IsCanceled())
            {
                return null;
            }

            return HydrateObjectIdTranslator.Build(guidByRevId, revIdByGuid);
        }

        /// <summary>
        /// Ids are collected first and removed afterwards, because removing from a dictionary while
        /// enumerating its Keys throws.
        /// </summary>
        private static void FilterNotExistingRevisionOnRemote(Dictionary<long, RevisionInfo> revsById,
                                                              HydrateObjectIdTranslator translator)
        {
            List<long> revIdsToRemove = new List<long>();
            foreach (long revId in revsById.Keys)
            {
                if (translator.IsRevisionOnRemote(revId))
                    continue;

                revIdsToRemove.Add(revId);
            }
            if (revIdsToRemove.Count == 0)
                return;

            foreach (long revId in revIdsToRemove)
            {
                revsById.Remove(revId);
            }
        }

        /// <summary>
        /// Example: if changeset A holds {1, 2}, changeset B holds {3}, and only revision 2 remains
        /// to hydrate, only A is returned.
        /// </summary>
        private static List<ChangesetInfo> GetChangesetsToHydrate(
            Dictionary<ChangesetInfo, HashSet<long>> revIdsByCset, ICollection<long> revIdsToHydrate)
        {
            List<ChangesetInfo> result = new List<ChangesetInfo>();
            foreach (KeyValuePair<ChangesetInfo, HashSet<long>> entry in revIdsByCset)
            {
                if (ContainsRevisionsToHydrate(entry.Value, revIdsToHydrate))
                    result.Add(entry.Key);
            }
            return result;
        }

        /// <summary>
        /// Revisions already carrying a GUID are mapped directly. The rest are resolved in one
        /// batch query whose result array is read by position, so it must line up index for index
        /// with the ids sent.
        /// </summary>
        private static Dictionary<long, Guid> GetLocalRevisionIdGuidMapping(
            uint orgId, RepId repId, ICollection<RevisionInfo> revs)
        {
            Dictionary<long, Guid> dstObjGuidBySrcRevId = new Dictionary<long, Guid>(revs.Count);
            List<long> revisionsWithNoGuid = new List<long>();

            foreach (RevisionInfo revInfo in revs)
            {
                if (revInfo.GUID == Guid.Empty)
                {
                    revisionsWithNoGuid.Add(revInfo.Id);
                    continue;
                }

                dstObjGuidBySrcRevId.Add(revInfo.Id, revInfo.GUID);
            }

            if (revisionsWithNoGuid.Count == 0)
                return dstObjGuidBySrcRevId;

            Guid[] dstObjGuids = DataQueryFactory.Get().GetGuidsFromObjectIds(
                orgId, repId, revisionsWithNoGuid.ToArray());

            for (int i = 0; i < revisionsWithNoGuid.Count; i++)
            {
                dstObjGuidBySrcRevId[revisionsWithNoGuid[i]] = dstObjGuids[i];
            }

            return dstObjGuidBySrcRevId;
        }

        /// <summary>
        /// The GUIDs are copied into a list so that the same order serves both the remote call and
        /// the pairing with the returned ids, which are matched by position.
        /// </summary>
        static Dictionary<Guid, long> GetRemoteGuidRevIdMapping(string remoteOrganization, RepositoryInfo remoteRepInfo,
            ICollection<Guid> revGuids, RunRemoteCall.RemoteCredentials remoteCredentials, IReplicationHandler remoteReplicationHandler)
        {
            Dictionary<Guid, long> revIdsByGuid = new Dictionary<Guid, long>(revGuids.Count);
            try
            {
                List<Guid> guids = new List<Guid>(revGuids);
                List<long> revIds = RunRemoteCall.RunAndRefreshCredentials(
                    remoteOrganization, remoteCredentials, Constants.IMPLICIT_TRANSACTION,
                    () => remoteReplicationHandler.GetObjectIdsFromGuids(remoteRepInfo.Id, guids));

                for (int i = 0; i < guids.Count; i++)
                {
                    revIdsByGuid[guids[i]] = revIds[i];
                }

                return revIdsByGuid;
            }
            catch (Exception ex)
            {
                // Only a not-supported-method error is converted: into a CmException carrying the
                // remote server. Every other error propagates unchanged.
                if (!NotSupportedMethod.IsNotSupportedMethodError(ex))
                    throw;

                mLog.DebugFormat("Hydrate - Remote server doesn't support block GUID resolution. Block call error: {0}", ex.Message);
                throw new CmException("FETCH_WITH_NO_DATA_NOT_SUPPORTED", remoteRepInfo.Server);
            }
        }

        /// <summary>
        /// Linear scan over the ids to hydrate, returning at the first one found in the changeset's
        /// set.
        /// </summary>
        static bool ContainsRevisionsToHydrate(HashSet<long> csetRevIds, ICollection<long> revIdsToHydrate)
        {
            foreach (long revId in revIdsToHydrate)
            {
                if (csetRevIds.Contains(revId))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a new status object for each report and invokes the delegate synchronously; the
        /// delegate must not be null.
        /// </summary>
        private static void UpdateStatus(
          EnumReplicationStatus status,
          long progress,
          UpdateSatusDelegate statusUpdater)
        {
            ReplicationStatus currentStatus = new ReplicationStatus();
            currentStatus.Status = status;
            currentStatus.Progress = progress;
            statusUpdater.Invoke(currentStatus);
        }

        private static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
