/*
 * Serves the server side of repository replication and answers comparison queries between
 * repositories. Transfer requests (pull, push, fetch, import and data upload) go to the
 * ReplicatorDaemon singleton. The daemon tracks each transfer by the transaction Guid trId that
 * the caller supplies and that the start methods return unchanged. The caller then reuses that
 * trId for GetStatus, chunked package reads and writes, Finish or Cancel. Query requests are
 * answered directly from DataQueryFactory. The pending-changeset and sync-status queries also
 * reach a second repository, either in-process or through a remote IReplicationHandler wrapped in
 * RunRemoteCall.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using Codice.CM.Interfaces;

using Codice.CM.Data;

using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Server.Replication;
using Codice.CM.Server.Cloud;

using Codice.Client.Common;
using Codice.CM.Common.Serialization.Replication;
using PlasticPipe.Server;
using Codice.CM.Common.CloudRegion;

namespace Codice.CM.Server
{
    /// <summary>
    /// Acts as the IServerReplicationHandler service, takes part in an IChain of handlers, and
    /// follows the ICmService InitService/ShutdownService lifecycle.
    /// </summary>
    public class ReplicationHandler : IChain, IServerReplicationHandler, ICmService
    {
        /// <summary>
        /// Keeps only the first object offered under the IServerReplicationHandler interface name.
        /// Later offers and other interface names are ignored. The cast throws InvalidCastException
        /// if dst does not implement that interface.
        /// </summary>
        void IChain.Chain(
            object dst,
            string interfaceName)
        {
            if (interfaceName != "IServerReplicationHandler" ||
                mChained != null)
                return;

            mChained = (IServerReplicationHandler)dst;
        }

        public void InitService()
        {
            // The flag turns repeated calls into no-ops, so this instance registers the daemon as
            // a transaction resolver only once.
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;

            // This is the same daemon singleton that the transfer methods below queue their work
            // on.
            TransactionInterceptor.RegisterTransactionResolver(
                ReplicatorDaemon.Get());
        }

        public void ShutdownService()
        {
        }

        /// <summary>
        /// Records the pull for usage accounting, maps the branch Guid to an internal id and
        /// settles on a package version. It then queues the package build and returns at once with
        /// the caller's trId, without waiting for the build.
        /// </summary>
        Guid IServerReplicationHandler.StartGetPackage(
            uint orgId,
            RepositoryInfo repInfo,
            Guid branch,
            ReplicationParameters replicationParams,
            int maxPackageVersionSupported,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            ServerPartialUsage.AddPullOperation(
                orgId,
                repInfo.Id,
                credentials.User);

            // An empty branch Guid gives -1 and is still queued. A Guid that matches no branch
            // throws BR_NOT_FOUND before anything is queued, but after the pull has already been
            // counted.
            long brId = GetBrIdFromGuid(orgId, repInfo.Id, branch);

            PlasticMethodCall call;
            // The lookup's result is ignored; the daemon receives whatever call holds, whether or
            // not one was registered on this thread.
            CallLog.TryGetMethodCallRegisteredOnCurrentThread(out call);

            // -1 means the client stated no limit, so the server maximum is used. Otherwise the
            // lower value wins: with a server maximum of 5, a client value of 3 gives 3 and a
            // client value of 7 gives 5.
            int packageVersion = maxPackageVersionSupported == -1 ?
                PackageConst.MAX_SUPPORTED_VERSION :
                Math.Min(maxPackageVersionSupported, PackageConst.MAX_SUPPORTED_VERSION);

            ReplicatorDaemon.Get().QueueGetPackage(
                orgId,
                repInfo, 
                brId, 
                replicationParams, 
                call,
                trId, 
                credentials, 
                clientMachine,
                clientVersion,
                packageVersion);
            return trId;
        }

        int IServerReplicationHandler.GetMaxPackageVersionSupported(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Always the server constant, whatever the caller sends; StartGetPackage caps the
            // client's value against this same constant.
            return PackageConst.MAX_SUPPORTED_VERSION;
        }

        ReplicationStatus IServerReplicationHandler.GetStatus(
            uint orgId,
            ReplicationStatus.RequestSource source,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return ReplicatorDaemon.Get().GetStatus(
                trId, source, clientMachine);
        }

        void IServerReplicationHandler.Cancel(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            ReplicatorDaemon.Get().Cancel(trId, clientMachine);
        }

        byte[] IServerReplicationHandler.GetBigPackage(
            uint orgId,
            long offset, 
            int size, 
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Returns size bytes of the package built for trId, starting at offset, so a large
            // package is read in several calls with growing offsets.
            return ReplicatorDaemon.Get().GetPackage(
                trId, offset, size, clientMachine);
        }

        void IServerReplicationHandler.SendBigPackage(
            uint orgId,
            long offset, 
            byte[] data, 
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Writes an uploaded chunk for trId at offset directly through ServerPackageIO,
            // without going through ReplicatorDaemon.
            ServerPackageIO.WritePackageBytes(trId, offset, data);
        }

        Guid IServerReplicationHandler.StartImportPackage(
            uint orgId,
            RepId repId, 
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Counts the push, then ties repId to trId in the daemon before any import with that
            // trId is queued.
            ServerPartialUsage.AddPushOperation(orgId, repId, user);
            ReplicatorDaemon.Get().RegisterTransatedRepId(repId, trId);
            return trId;
        }

        void IServerReplicationHandler.ImportPackage(
            uint orgId,
            RepId repId, 
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan, 
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            PlasticMethodCall call;
            CallLog.TryGetMethodCallRegisteredOnCurrentThread(out call);

            // The timespan argument is a tick count; new TimeSpan(long) turns it back into a
            // duration.
            ReplicatorDaemon.Get().QueueImportPackage(
                orgId, repId, trId, translationMode, translationTable,
                new TimeSpan(timespan), 
                call,
                credentials, 
                clientMachine,
                clientVersion);
        }

        void IServerReplicationHandler.ReplicationSetObjectData(
            uint orgId,
            RepId repId, 
            DataPacket data, 
            bool bCheckDataExists, 
            Guid tr,
            SEID user,
            string clientMachine)
        {
            PlasticMethodCall call;
            // A first attempt keeps the client's bCheckDataExists. A retried call forces it to
            // true, whatever the client sent.
            if (CallLog.TryGetMethodCallRegisteredOnCurrentThread(out call)
                && call.IsMethodRetry)
            {
                // this is a retry of a previous operation
                bCheckDataExists = true;
            }

            // The transaction is registered as pending to finish before the daemon stores the
            // data.
            Datalayer.RegisterTransactionPendingToFinish(tr);

            ReplicatorDaemon.Get().SetData(orgId, tr, repId, data, bCheckDataExists, clientMachine);
        }

        void IServerReplicationHandler.Finish(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            ReplicatorDaemon.Get().Finish(trId, clientMachine);
        }

        Guid IServerReplicationHandler.GetObjectGuid(
            uint orgId,
            RepId repId,
            long objId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return DataQueryFactory.Get().GetGuidFromObjectId(
                orgId,
                repId, objId,
                ObjectType.Unknown);
        }

        /// <summary>
        /// Returns one id per input Guid, in input order, with -1 for any Guid that has no object.
        /// </summary>
        List<long> IServerReplicationHandler.GetObjectIdsFromGuids(
            uint orgId,
            RepId repId,
            List<Guid> guids, 
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Empty input returns an empty list without querying.
            if (guids.Count == 0)
                return new List<long>(0);

            List<long> ids = new List<long>(guids.Count);

            if (guids.Count == 1)
            {
                // A single Guid uses the single-object lookup; its result, -1 included, is
                // returned as is.
                ids.Add(DataQueryFactory.Get().GetObjectIdFromGuid(
                    orgId, repId, guids[0],
                    ObjectType.Unknown));
                return ids;
            }

            // Two or more Guids use one table query. Guids missing from the dictionary become -1:
            // for [a, b, c] with only a and c found, the result is [idA, -1, idC]. A repeated Guid
            // gets its id once per occurrence.
            Dictionary<Guid, long> guidsTable = 
                DataQueryFactory.Get().GetGuidTable(orgId, repId, guids);

            foreach(Guid guid in guids)
            {
                long id;
                if (!guidsTable.TryGetValue(guid, out id))
                    id = -1;

                ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// Combines three queries on the same branch Guid into one result: its replicated
        /// changesets, its parent changeset and its merge links.
        /// </summary>
        ReplicatedBranchChangesets IServerReplicationHandler.GetChangesetsOnBranch(
            uint orgId,
            RepId repId,
            Guid brId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CmAssert.AssertTrue(brId != Guid.Empty, "brId Guid can't be Guid.Empty");

            ReplicatedBranchChangesets brChangesetsInfos = 
                new ReplicatedBranchChangesets();

            brChangesetsInfos.ChangesetsOnBranch =
                DataQueryFactory.Get().GetReplicatedChangesetsOnBranch(
                    orgId,
                    repId, brId);

            brChangesetsInfos.ParentChangeset =
                DataQueryFactory.Get().GetParentChangesetForBranch(
                    orgId,
                    repId, brId);

            brChangesetsInfos.MergeLinks =
                DataQueryFactory.Get().GetMergeLinksOnBranch(
                    orgId,
                    repId, brId);

            return brChangesetsInfos;
        }

        /// <summary>
        /// Returns null when the Guid maps to no changeset id, or when no changeset is found for
        /// that id. Otherwise it builds the replicated info, with the parent given as a Guid.
        /// </summary>
        Codice.CM.Common.Replication.ReplicatedChangesetInfo IServerReplicationHandler.ResolveChangeset(
            uint orgId,
            RepId repId,
            Guid csId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CmAssert.AssertTrue(
                csId != Guid.Empty,
                "csId Guid can't be Guid.Empty");

            long id = DataQueryFactory.Get().GetObjectIdFromGuid(
                orgId,
                repId,
                csId,
                ObjectType.ChangeSet);

            if (id == -1)
                return null;

            ChangesetInfo csetInfo = 
                DataQueryFactory.Get().FindChangesetByObjectId(
                    orgId,
                    repId,
                    id);
            if (csetInfo == null)
                return null;

            // ParentId is looked up as a changeset number in this repository;
            // ResolveChangesetGUIDById gives its Guid, or Guid.Empty when no changeset has that
            // number.
            return ReplicatedChangesetInfoBuilder.Build(
                csetInfo,
                ResolveChangesetGUIDById(
                    orgId,
                    repId,
                    csetInfo.ParentId,
                    trId));
        }

        /// <summary>
        /// Checks the input, then queues a fetch from srcRepInfo into the local dstRepId and
        /// returns trId at once. A null srcBranchInfo skips the Guid assertion and is passed on to
        /// the daemon unchanged.
        /// </summary>
        Guid IServerReplicationHandler.StartFetch(
            uint orgId,
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            if (srcBranchInfo != null)
                CmAssert.AssertTrue(
                    srcBranchInfo.GUID != Guid.Empty,
                    "StartFetch: srcBranch Guid can't be Guid.Empty");

            // Throws after rolling back trId if the source names the same repository on this
            // server as dstRepId.
            CheckIsNotSameRep(orgId, srcRepInfo, dstRepId, trId);

            PlasticMethodCall call;
            CallLog.TryGetMethodCallRegisteredOnCurrentThread(out call);

            // The organization name is resolved here from orgId; see GetOrganizationName for the
            // zero case.
            ReplicatorDaemon.Get().QueueRemoteFetch(
                GetOrganizationName(orgId),
                orgId,
                srcRepInfo,
                srcBranchInfo, dstRepId, srcAuth, options,
                translationMode, translationTable, 
                call,
                trId,
                credentials, 
                clientMachine,
                clientVersion);
            return trId;
        }

        /// <summary>
        /// Does the same as StartFetch in the other direction: the local srcRepId is pushed to
        /// dstRepInfo after the same branch and same-repository checks.
        /// </summary>
        Guid IServerReplicationHandler.StartPush(
            uint orgId,
            RepId srcRepId, 
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo, 
            Credentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            if (srcBranchInfo != null)
                CmAssert.AssertTrue(
                    srcBranchInfo.GUID != Guid.Empty,
                    "StartPush: srcBranch Guid can't be Guid.Empty");

            CheckIsNotSameRep(orgId, dstRepInfo, srcRepId, trId);

            PlasticMethodCall call;
            CallLog.TryGetMethodCallRegisteredOnCurrentThread(out call);
            ReplicatorDaemon.Get().QueueRemotePush(
                orgId,
                srcRepId, srcBranchInfo, 
                dstRepInfo, dstAuth, bFetchAcLs, bCheckConflicts,
                translationMode, translationTable, 
                call,
                trId,
                credentials, 
                clientMachine,
                clientVersion);
            return trId;
        }

        IList IServerReplicationHandler.GetReplicationSourcesForObjects(
            uint orgId,
            RepId repId,
            IList objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return DataQueryFactory.Get().GetReplicationSourcesForObjects(
                orgId,
                repId, objIds);
        }

        /// <summary>
        /// Compares the changesets of srcBranch in the local repository with those of the branch
        /// with the same Guid in the destination. It then removes incoming changesets the local
        /// side already has and outgoing ones the destination already has.
        /// </summary>
        PendingChangesets IServerReplicationHandler.GetPendingChangesets(
            uint orgId,
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CmAssert.AssertTrue(srcBranch != Guid.Empty, "src Guid can't be Guid.Empty");
            ReplicatedChangesetInfo[] srcChangesets =
                DataQueryFactory.Get().GetReplicatedChangesetsOnBranch(
                    orgId,
                    srcRepId, srcBranch);

            // The destination organization is parsed from the server string and scopes both
            // RunRemoteCall invocations below.
            string dstOrg = ServerOrganizationParser.GetOrganizationFromServer(dstRepInfo.Server);
            IReplicationHandler dstRepliationHandler =
                ServiceLocator.GetServiceLocallyOrRemotely<IReplicationHandler>(
                    dstRepInfo.Server, "ReplicationHandler", null);

            // The destination is queried by the source branch Guid, so the branch must share that
            // Guid on both sides to match.
            ReplicatedChangesetInfo[] dstChangesets = RunRemoteCall.Run(
                    dstOrg,
                    dstAuth, trId, () =>
                    {
                        return dstRepliationHandler.GetChangesetsOnBranch(
                            dstRepInfo.Id,
                            srcBranch);
                    })
                .ChangesetsOnBranch;

            PendingChangesets pendingChanges =
                PackageChangesetsCalculator.CalculatePendingChangesets(
                    srcChangesets,
                    dstChangesets);

            // Incoming changesets are checked against the local repository. For example, incoming
            // {c1, c2, c3} with c2 already present locally leaves {c1, c3}.
            if (pendingChanges.Incoming.Length != 0)
            {
                List<Guid> existingCsetsFromRemote = DataQueryFactory.Get().GetExistingCsets(
                    orgId,
                    srcRepId,
                    GetChangesetGuids(pendingChanges.Incoming));

                pendingChanges.Incoming = FilterExistingCsets(
                    pendingChanges.Incoming, existingCsetsFromRemote);
            }

            // With nothing outgoing, the second remote call is skipped.
            if (pendingChanges.Outgoing.Length == 0)
                return pendingChanges;

            SerializedGuids existingCsetsFromDest =
                RunRemoteCall.Run(
                    dstOrg,
                    dstAuth, trId, () =>
                    {
                        return dstRepliationHandler.GetExistingCsets(
                            dstRepInfo.Id, new SerializedGuids(
                                GetChangesetGuids(pendingChanges.Outgoing)));
                    });

            // A null reply from the destination leaves the outgoing list unfiltered.
            if (existingCsetsFromDest == null)
                return pendingChanges;

            pendingChanges.Outgoing = FilterExistingCsets(
                    pendingChanges.Outgoing, new List<Guid>(existingCsetsFromDest.Data));

            return pendingChanges;
        }

        List<RevisionInfo> IServerReplicationHandler.GetPushedFileRevisions(
            uint orgId,
            Guid tr,
            SEID user,
            string clientMachine)
        {
            return ReplicatorDaemon.Get().GetPushedFileRevisions(tr, clientMachine);
        }

        /// <summary>
        /// Reads all branch heads when the filter has no included branches, otherwise only the
        /// included ones. It then drops excluded branches. The elapsed time is logged in finally,
        /// so it is recorded on every exit, exceptions included.
        /// </summary>
        List<BranchHead> IServerReplicationHandler.GetBranchesHeads(
            uint orgId,
            RepId repId,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Environment.TickCount counts milliseconds, so the difference logged at the end is
            // the call's duration.
            int start = Environment.TickCount;

            try
            {
                List<BranchHead> headsList = null;

                if (filter == null ||
                    filter.IncludedBranches == null ||
                    filter.IncludedBranches.Count == 0)
                {
                    headsList = DataQueryFactory.Get().GetBranchesHead(
                        orgId,
                        repId);
                }
                else
                {
                    headsList = DataQueryFactory.Get().GetBranchesHead(
                        orgId,
                        repId, filter.IncludedBranches);
                }

                // A null query result is passed back as null, not turned into an empty list.
                if (headsList == null)
                    return null;

                if (headsList.Count == 0 ||
                    filter == null ||
                    filter.ExcludedBranches == null ||
                    filter.ExcludedBranches.Count == 0)
                    return headsList;

                // Iterating backwards means RemoveAt never shifts an entry still to be visited.
                // The break removes each head at most once, even if an excluded Guid appears twice
                // in the filter.
                for (int i = headsList.Count - 1; i >= 0; i--)
                {
                    BranchHead head = headsList[i];

                    foreach (Guid excludedBranch in filter.ExcludedBranches)
                    {
                        if (head.Branch != excludedBranch)
                            continue;

                        headsList.RemoveAt(i);
                        break;
                    }
                }

                return headsList;
            }
            finally
            {
                mLog.DebugFormat(
                    "GetBranchesHeads time {0} ms",
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Null input returns null rather than an empty list. The timing is logged under the text
        /// FilterNonExistingCsets.
        /// </summary>
        List<Guid> IServerReplicationHandler.GetExistingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csGuids, 
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int start = Environment.TickCount;
            try
            {
                if (csGuids == null)
                    return null;

                return DataQueryFactory.Get().GetExistingCsets(
                    orgId,
                    repId,
                    csGuids);
            }
            finally
            {
                mLog.DebugFormat(
                    "FilterNonExistingCsets time {0} ms",
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Null input returns null; excludedReplicationSource is passed to the query unchanged.
        /// </summary>
        List<BranchCandidates> IServerReplicationHandler.GetBranchesCandidates(
            uint orgId,
            RepId repId,
            List<Guid> serializedBranches,
            Guid excludedReplicationSource,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int start = Environment.TickCount;
            try
            {
                if (serializedBranches == null)
                    return null;

                return DataQueryFactory.Get().GetBranchesCandidates(
                    orgId,
                    repId,
                    serializedBranches,
                    excludedReplicationSource);
            }
            finally
            {
                mLog.DebugFormat(
                    "GetBranchesCandidates time {0} ms",
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// For each candidate, keeps only the changesets the local repository lacks, dropping
        /// candidates with null Changesets or with nothing missing. Null or empty input returns
        /// null, but input whose candidates all drop out returns an empty list.
        /// </summary>
        List<BranchCandidates> IServerReplicationHandler.FilterBranchesCandidates(
            uint orgId,
            RepId repId,
            List<BranchCandidates> branchesCandidates,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int start = Environment.TickCount;
            try
            {
                if (branchesCandidates == null ||
                    branchesCandidates.Count == 0)
                    return null;

                List<BranchCandidates> filteredBranchesCandidates =
                    new List<BranchCandidates>();

                foreach (BranchCandidates candidate in branchesCandidates)
                {
                    if (candidate.Changesets == null)
                        continue;

                    // A copy is passed because GetMissingCsets may return its argument itself, so
                    // the new candidate never shares the caller's collection.
                    List<Guid> missingCsets = GetMissingCsets(
                        orgId,
                        repId,
                        new List<Guid>(candidate.Changesets));

                    if (missingCsets.Count == 0)
                        continue;

                    // A new candidate is built rather than editing the input one, so the caller's
                    // objects stay as they were.
                    BranchCandidates newCandidate = new BranchCandidates();

                    newCandidate.Branch = candidate.Branch;
                    newCandidate.Changesets = missingCsets;
                    filteredBranchesCandidates.Add(newCandidate);
                }

                return filteredBranchesCandidates;
            }
            finally
            {
                mLog.DebugFormat(
                    "FilterBranchesCandidates time {0} ms",
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Queries requested and new branches in one call, then splits the result by position. The
        /// first Branches.Count entries answer the requested branches; the remaining entries get a
        /// second query for their details. Returns null when the request is null, the query returns
        /// null, or both parts end up empty.
        /// </summary>
        SyncNewObjectsInfoResponse IServerReplicationHandler.GetNewObjectsInfo(
            uint orgId,
            RepId repId,
            SyncNewObjectsInfoRequest request, 
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int start = Environment.TickCount;
            try
            {
                if (request == null)
                    return null;

                // Requested branches go first and new ones after, because the split below works by
                // index.
                List<Guid> brIds = request.Branches == null ?
                    new List<Guid>() : new List<Guid>(request.Branches);

                if (request.NewBranches != null && request.NewBranches.Count > 0)
                    brIds.AddRange(request.NewBranches);

                IList<ServerSyncBranchInfo> branches =
                    DataQueryFactory.Get().GetSyncBranches(
                        orgId,
                        repId, brIds);

                if (branches == null)
                    return null;

                SyncNewObjectsInfoResponse newInfo =
                    new SyncNewObjectsInfoResponse();

                // For example, 3 requested and 2 new branches make brIds of length 5; if the query
                // returns 5 entries, indexes 0 to 2 fill Branches and 3 to 4 go to NewBranches.
                int reqBranches = (request.Branches == null) ? 0 : request.Branches.Count;

                if (reqBranches > 0)
                {
                    newInfo.Branches = new List<SyncBranchInfo>();

                    // Collect the first reqBranches
                    for (int i = 0; i < reqBranches; i++)
                    {
                        SyncBranchInfo branchInfo = branches[i];

                        // Null entries in the requested part are skipped, so a requested branch
                        // without data is simply absent from Branches.
                        if (branchInfo == null)
                            continue;

                        newInfo.Branches.Add(branchInfo);
                    }

                    // Empty parts become null so that the final check tests only for null.
                    if (newInfo.Branches.Count == 0)
                        newInfo.Branches = null;
                }

                // Collect new branches
                if (reqBranches != branches.Count)
                {
                    List<ServerSyncBranchInfo> newBranches = new List<ServerSyncBranchInfo>();

                    for (int i = reqBranches; i < branches.Count; i++)
                        newBranches.Add(branches[i]);

                    newInfo.NewBranches =
                        DataQueryFactory.Get().GetNewSyncBranchesInfo(
                            orgId,
                            repId, newBranches);

                    if (newInfo.NewBranches.Count == 0)
                        newInfo.NewBranches = null;
                }

                if (newInfo.Branches == null &&
                    newInfo.NewBranches == null)
                    return null;

                return newInfo;
            }
            finally
            {
                mLog.DebugFormat(
                    "GetNewObjectsInfo time {0} ms",
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Builds a provider for the local repInfo and one for remoteRepInfo, then has
        /// ReplicationSynchronizer compute the sync status under filter.
        /// </summary>
        ReplicationSyncStatus IServerReplicationHandler.GetReplicationSyncStatus(
            uint orgId,
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter,
            Guid trId, 
            SEID user,
            string clientMachine)
        {
            int start = Environment.TickCount;
            try
            {
                LocalReplicationSyncProvider localReplicationProvider =
                    new LocalReplicationSyncProvider(
                        orgId,
                        repInfo, this, trId, user, clientMachine);

                PlasticPipe.PlasticServer server = ServiceLocator.GetBuildPlasticServer().FromString(remoteRepInfo.Server);
                // For a cloud server, the organization region must be resolvable with the remote
                // user's credentials. Otherwise CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION is
                // thrown before any provider is built. The resolved region is not used further
                // here.
                if (server.IsCloud)
                {
                    bool isCloudOrganizationRegion = ServiceLocator.TryGetOrganizationRegion(
                        server, remoteAuth.User, out CloudOrganizationRegion cloudOrgRegion, out string exception);

                    if (!isCloudOrganizationRegion)
                        throw new CmException(
                            "CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
                            server.Organization, exception);
                }


                IReplicationSyncProvider remoteProvider =
                    GetRemoteProvider(orgId,
                        remoteRepInfo, remoteAuth, trId, user, clientMachine);

                ReplicationSynchronizer synchronizer =
                    new ReplicationSynchronizer(
                        localReplicationProvider, remoteProvider);

                return synchronizer.GetSynchronizationStatus(filter);
            }
            finally
            {
                mLog.DebugFormat(
                    "GetReplicationSyncStatus time {0} ms",
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// When the other repository is hosted on this same server, it is read through another
        /// LocalReplicationSyncProvider that calls back into this handler. Otherwise
        /// RemoteReplicationSyncProvider is given remoteAuth and trId.
        /// </summary>
        private IReplicationSyncProvider GetRemoteProvider(
            uint orgId,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth, 
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (ServerLocator.Get().IsSameServer(remoteRepInfo.Server))
            {
                return new LocalReplicationSyncProvider(
                     orgId,
                     remoteRepInfo, this, trId, user, clientMachine);
            }
            else
            {
                return new RemoteReplicationSyncProvider(
                     remoteRepInfo, remoteAuth, trId);
            }
        }

        List<PushedFile> IServerReplicationHandler.GetPushedFiles(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return ReplicatorDaemon.Get().GetPushedFiles(trId, clientMachine);
        }

        /// <summary>
        /// A null or empty server returns at once. Otherwise the named server's ReplicationHandler
        /// is called under the caller's SEID, with this server's configured SEID working mode, and
        /// is passed an empty server name.
        /// </summary>
        void IServerReplicationHandler.ContactServer(
            uint orgId,
            string server,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (string.IsNullOrEmpty(server))
                return;

            PlasticPipe.PlasticServer plasticServer = ServiceLocator.GetBuildPlasticServer().FromString(server);

            IReplicationHandler remoteReplicationHandler =
                ServiceLocator.GetRemoteService<IReplicationHandler>(plasticServer);

            string serverOrg = plasticServer.Organization;
            RunRemoteCall.Run(
                serverOrg,
                new Credentials(user, ServerConf.Get().GetSEIDWorkingMode()),
                trId,
                () =>
                {
                    remoteReplicationHandler.ContactServer(string.Empty);
                });
        }

        /// <summary>
        /// Returns the Guids from csets that the repository does not have. If none exist, it
        /// returns the input list itself. If the count of existing Guids equals the input count, it
        /// returns a new empty list; this shortcut compares counts only.
        /// </summary>
        List<Guid> GetMissingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csets)
        {
            List<Guid> existingCsets = DataQueryFactory.Get().GetExistingCsets(
                orgId,
                repId,
                csets);

            if (existingCsets.Count == 0)
                return csets;

            if (existingCsets.Count == csets.Count)
                return new List<Guid>();

            List<Guid> result = new List<Guid>();
            // Walks csets and existingCsets in step, skipping a cset when it equals the next
            // unmatched existing Guid. This matches when existingCsets keeps the relative order of
            // csets: [a, b, c, d] with existing [b, d] gives [a, c].
            int iExistingCsets = 0;
            foreach(Guid cset in csets)
            {
                if (iExistingCsets < existingCsets.Count &&
                    cset == existingCsets[iExistingCsets])
                {
                    iExistingCsets++;
                    continue;
                }

                result.Add(cset);
            }

            return result;
        }

        Guid ResolveChangesetGUIDById(
            uint orgId,
            RepId repId,
            long csId,
            Guid trId)
        {
            ChangesetInfo destCset = DataQueryFactory.Get().FindChangesetByNumber(
                orgId,
                repId,
                csId,
                trId);
            if (destCset == null)
                return Guid.Empty;

            return destCset.GUID;
        }

        /// <summary>
        /// Does nothing if repInfo is on another server or has a different name from the local
        /// repId. Otherwise it rolls back the explicit transaction trId and throws
        /// ERROR_CANT_REPLICATE_SAME_REPOSITORY.
        /// </summary>
        void CheckIsNotSameRep(
            uint orgId,
            RepositoryInfo repInfo,
            RepId repId,
            Guid trId)
        {
            if (!ServerSettings.Get().IsSameServer(repInfo.Server))
                return;

            RepositoryInfo srcRepInfo = 
                RepositoryQueryFactory.Get().GetRepositoryInfo(
                    orgId,
                    repId);

            if (repInfo.Name != srcRepInfo.Name)
                return;

            TransactionManager.Get().Explicit.Rollback(trId);
            throw new CmException("ERROR_CANT_REPLICATE_SAME_REPOSITORY");
        }

        /// <summary>
        /// -1 for an empty Guid stands for no branch. A non-empty Guid that matches no branch
        /// throws BR_NOT_FOUND with the Guid in the message.
        /// </summary>
        long GetBrIdFromGuid(
            uint orgId,
            RepId srcRepId,
            Guid srcBranch)
        {
            if (srcBranch == Guid.Empty)
                return -1;

            long brId = DataQueryFactory.Get().GetObjectIdFromGuid(
                orgId,
                srcRepId, srcBranch, ObjectType.Branch);

            if (brId == -1)
                throw new CmException("BR_NOT_FOUND",
                    string.Format("Guid: {0}", srcBranch));

            return brId;
        }

        /// <summary>
        /// Keeps the changesets whose GUID is not in existingCsets, in their original order. A null
        /// or empty existingCsets returns the same array instance.
        /// </summary>
        static ChangesetInfo[] FilterExistingCsets(
            ChangesetInfo[] csets,
            IList<Guid> existingCsets)
        {
            if (existingCsets == null || existingCsets.Count == 0)
                return csets;

            // The HashSet gives constant-time membership tests instead of a scan of the list for
            // every changeset.
            HashSet<Guid> existingCsetsHash =
                new HashSet<Guid>(existingCsets);

            List<ChangesetInfo> filteredCsets =
                new List<ChangesetInfo>(csets.Length - existingCsetsHash.Count);

            foreach(ChangesetInfo cset in csets)
            {
                if (existingCsetsHash.Contains(cset.GUID))
                    continue;

                filteredCsets.Add(cset);
            }

            return filteredCsets.ToArray();
        }

        /// <summary>
        /// Projects changesets to their Guids in the same order, as the existence queries take
        /// Guids.
        /// </summary>
        static List<Guid> GetChangesetGuids(ChangesetInfo[] csets)
        {
            List<Guid> csetGuids = new List<Guid>(csets.Length);

            foreach(ChangesetInfo cset in csets)
            {
                csetGuids.Add(cset.GUID);
            }

            return csetGuids;
        }

        static string GetOrganizationName(uint orgId)
        {
            // orgId 0 gives an empty name without looking at the configured organizations.
            if (orgId == 0)
                return string.Empty;

            return Organizations.GetOrganizationNameFromId(
                Organizations.GetIfConfigured(), orgId);
        }

        /// <summary>
        /// Set at most once, by IChain.Chain.
        /// </summary>
        Codice.CM.Interfaces.IServerReplicationHandler mChained;
        bool mbIsInitialized;

        /// <summary>
        /// Shared by all instances; the query methods send their debug timings to the Replication
        /// logger.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
