/*
 * Wraps an item handler and adds trigger runs, security handling and multi-instance bookkeeping
 * around its operations. Most members pass their arguments unchanged to mItemHandler inside a try
 * block. On CmSecurityException they call OnRepositorySecurityException with the organization and
 * repository, then rethrow. Check-in, try-checkin, merge calculation, merge-to and changeset
 * deletion also call TriggerManager or the before/after check-in steps around the delegated call,
 * passing the method call registered on the current thread. On a multi-instance server, write
 * operations register their trId with MultiIntanceRunningOperation, and changeset lookups by
 * number use that registry to decide whether to answer locally or ask the other instances first.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using Codice.CM.Interfaces;

using PlasticPipe.Server;

namespace Codice.CM.Server
{
    /// <summary>
    /// Handler responsible for intercepting calls and running triggers.
    /// </summary>
    public partial class TriggerInterceptor : BaseInterceptor,
        IServerItemHandler,
        IServerRepositoryHandler,
        IServerBranchHandler,
        IServerMarkerHandler,
        IServerLinkHandler,
        IServerSecurityHandler,
        IServerInfoHandler,
        IServerReplicationHandler,
        IServerAttributeHandler,
        IServerTriggerHandler,
        IServerReviewHandler,
        IServerLockHandler,
        IInternalServerHandler,
        IForwardHandler,
        IServerCloudWorkspaceHandler,
        IServerSubscriptionHandler
    {
        /// <summary>
        /// Computes the differences between two changesets by delegating to mItemHandler; no
        /// triggers run. Like the other forwarders here, it only adds the security-exception hook.
        /// </summary>
        public DiffResult Diff(
            uint orgId, RepId repId,
            long srcCsetId, long dstCsetId,
            DiffModifiers flags,
            DiffExcludedPaths excludedPaths,
            Guid trId,
            SEID user, string clientMachine)
        {
            // Only CmSecurityException is caught here; any other exception from the item handler
            // reaches the caller without going through the repository security hook.
            try
            {
                return mItemHandler.Diff(
                    orgId, repId,
                    srcCsetId, dstCsetId,
                    flags,
                    excludedPaths,
                    trId,
                    user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                // The hook gets the same organization, repository, user and machine as the failed
                // call, so it can attribute the denial to that request.
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                // A bare throw rethrows the original exception with its stack trace, so the hook
                // only observes the failure and the caller still sees it.
                throw;
            }
        }

        /// <summary>
        /// Same forwarding as Diff, but also passes the caller's changed trees for both sides and
        /// the cloaked-path info to the handler unchanged.
        /// </summary>
        public DiffResult DiffWithChanges(
            uint orgId, RepId repId,
            long srcCsetId, long dstCsetId,
            ChangedNode srcChangedTree,
            ChangedNode dstChangedTree,
            DiffModifiers flags,
            MergeCloakedInfo cloakedInfo,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.DiffWithChanges(
                    orgId, repId,
                    srcCsetId, dstCsetId,
                    srcChangedTree,
                    dstChangedTree,
                    flags, cloakedInfo,
                    trId,
                    user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Diff limited to the cmPath subtree; flags and transaction are passed through and no
        /// triggers run.
        /// </summary>
        public DiffResult SubtreeDiff(
            uint orgId, RepId repId,
            long srcCsetId, long dstCsetId,
            string cmPath,
            DiffModifiers flags,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.SubtreeDiff(
                    orgId, repId,
                    srcCsetId, dstCsetId,
                    cmPath,
                    flags, trId,
                    user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Archives the given segments into the volume by delegating; no triggers run for archive
        /// or unarchive.
        /// </summary>
        public void ArchiveData(
            uint orgId, RepId repId,
            ArchiveSegment[] segments,
            Guid volume, string comment, string baseFileName,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.ArchiveData(orgId,
                    repId, segments, volume, comment, baseFileName, trId, user,
                    clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Reverses ArchiveData for the listed revision ids through the item handler.
        /// </summary>
        public void UnarchiveData(
            uint orgId, RepId repId,
            long[] revIds,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.UnarchiveData(orgId,
                    repId, revIds, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Single-revision lookup; GetRevisionsInfo below is the batched form and shares the same
        /// exception handling.
        /// </summary>
        public RevisionInfo GetRevisionInfo(
            uint orgId, RepId repId,
            long revisionId,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetRevisionInfo(orgId,
                    repId, revisionId, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        public List<RevisionInfo> GetRevisionsInfo(
            uint orgId,
            RepId repId,
            List<long> revisionIds,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetRevisionsInfo(
                    orgId,
                    repId, revisionIds, trId, user,
                    clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Reads one data segment of a revision; GetObjectsData takes parallel arrays of revisions,
        /// types and segments and delegates them as a unit.
        /// </summary>
        public DataPacket GetObjectData(
            uint orgId, RepId repId,
            long revId, EnumDataType dataType, ulong segment,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetObjectData(orgId, repId,
                    revId, dataType, segment, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        public DataPacket GetObjectsData(
            uint orgId, RepId repId,
            long[] revIds, EnumDataType[] types, ulong[] segments,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetObjectsData(orgId, repId,
                    revIds, types, segments, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Writes revision data through the item handler. No add-item triggers run here; those run
        /// only on the check-in paths.
        /// </summary>
        public void SetObjectData(
            uint orgId, RepId repId,
            long revId, BaseObjectDataInfo data, ulong segment,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.SetObjectData(orgId, repId,
                    revId, data, segment, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        public void SetObjectsData(
            uint orgId, RepId repId,
            long[] revIds, BaseObjectDataInfo[] datas, ulong[] segments,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.SetObjectsData(orgId, repId,
                    revIds, datas, segments, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Writes a whole DataPacket in one delegated call instead of parallel arrays.
        /// </summary>
        public void SetObjectsDataPacket(
            uint orgId, RepId repId,
            DataPacket packet,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.SetObjectsDataPacket(orgId, repId,
                    packet, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Removes stored file data for the given revisions by delegation, with no before or after
        /// triggers.
        /// </summary>
        public void RemoveFilesData(
            uint orgId, RepId repId,
            long[] revIds,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.RemoveFilesData(orgId,
                    repId, revIds, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Lists the children of a directory revision through the item handler.
        /// </summary>
        public ChildItem[] GetRevisionChildren(
            uint orgId, RepId repId,
            long directoryRevisionId,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetRevisionChildren(
                    orgId,
                    repId, directoryRevisionId, trId, user,
                    clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Runs the add-item before triggers on the changed tree and the client's comment, then
        /// delegates the legacy-hash try-checkin. Unlike CheckIn, it registers no multi-instance
        /// operation and runs no after-checkin step.
        /// </summary>
        public CheckinException[] TryCheckInLegacyHashSupport(
            uint orgId,
            RepId repId, long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // The boolean result of the lookup is ignored, so currentCall is handed to the
                // triggers with whatever value the lookup left in it.
                PlasticMethodCall currentCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out currentCall);

                // Triggers run before the item handler. If they throw, the try-checkin is never
                // attempted, and a CmSecurityException from them also reaches the security hook.
                TriggerManager.RunAddItemBeforeTriggers(
                    orgId,
                    repId,
                    changedTree,
                    tryCiSource.comment,
                    user,
                    clientMachine,
                    currentCall);

                return mItemHandler.TryCheckInLegacyHashSupport(
                        orgId,
                        repId, brId, changedTree, tryCiSource, options, trId, user,
                        clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Same sequence as TryCheckInLegacyHashSupport: add-item before triggers first, then the
        /// regular try-checkin on the item handler.
        /// </summary>
        public CheckinException[] TryCheckIn(
            uint orgId,
            RepId repId, long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall currentCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out currentCall);

                TriggerManager.RunAddItemBeforeTriggers(
                    orgId,
                    repId,
                    changedTree,
                    tryCiSource.comment,
                    user,
                    clientMachine,
                    currentCall);

                return mItemHandler.TryCheckIn(
                    orgId,
                    repId, brId, changedTree, tryCiSource, options, trId, user,
                    clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Check-in used internally by a server-side merge-to, reachable only through the
        /// IInternalServerHandler interface. It passes a null author and uses the non-legacy path.
        /// It does not register trId as a multi-instance operation.
        /// </summary>
        CheckInResult IInternalServerHandler.InternalCheckInForServerMergeTo(
            uint orgId,
            RepId repId, long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            Guid triggerTransaction,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // An empty trigger transaction falls back to trId. For example, Guid.Empty with trId T
            // makes the after-checkin step use T, as the public CheckIn does.
            if (triggerTransaction.Equals(Guid.Empty))
                triggerTransaction = trId;
            
            return DoCheckIn(orgId, repId, brId, changedTree, ciSource, options,
                triggerTransaction, null, trId, user, clientMachine,
                false);
        }

        /// <summary>
        /// Uses trId as the trigger transaction and routes through DoCheckIn with legacy hash
        /// support enabled.
        /// </summary>
        public CheckInResult CheckInLegacyHashSupport(
            uint orgId, RepId repId, long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user, string clientMachine)
        {
            Guid triggerTransaction = trId;

            // On a multi-instance server, registering trId marks this operation as known to this
            // instance. Changeset lookups carrying the same trId are then answered locally, and
            // this instance answers forward requests from other instances for it.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                MultiIntanceRunningOperation.RegisterOperation(trId);
            }

            return DoCheckIn(orgId, repId, brId, changedTree, ciSource, options,
                triggerTransaction, author, trId, user, clientMachine,
                true);
        }

        /// <summary>
        /// Public check-in: registers the operation when multi-instance, then runs the full
        /// trigger-wrapped path in DoCheckIn with legacy hash support off.
        /// </summary>
        public CheckInResult CheckIn(
            uint orgId, RepId repId, long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user, string clientMachine)
        {
            Guid triggerTransaction = trId;
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                MultiIntanceRunningOperation.RegisterOperation(trId);
            }

            return DoCheckIn(orgId, repId, brId, changedTree, ciSource, options,
                triggerTransaction, author, trId, user, clientMachine,
                false);
        }

        /// <summary>
        /// Shared check-in path. It runs the before-checkin step, performs the check-in on the item
        /// handler, notifies about new changesets, then runs the after-checkin step and stores its
        /// result in HasAfterTrigger. The notification and the after step happen only when the
        /// check-in returns without throwing.
        /// </summary>
        CheckInResult DoCheckIn(uint orgId, RepId repId,
            long brId, ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            Guid triggerTransaction,
            SEID author,
            Guid trId, SEID user, string clientMachine,
            bool legacyHashSupport)
        {
            try
            {
                // A null pendingMergeLinks container becomes an empty array, so the before and
                // after steps always receive an array, never null.
                PendingMergeLink[] pendingMergeLinks =
                    ciSource.pendingMergeLinks != null
                        ? ciSource.pendingMergeLinks.Data
                        : new PendingMergeLink[0];
                // The before step gets trId, while the after step below gets triggerTransaction.
                // They differ only when InternalCheckInForServerMergeTo passes a non-empty trigger
                // transaction.
                ProcessBeforeCheckin(orgId, repId, brId, changedTree, ciSource.comment, pendingMergeLinks,
                    trId, user, clientMachine);

                // The flag chooses between the legacy-hash and regular check-in on the item
                // handler; both receive the same arguments.
                CheckInResult ret = legacyHashSupport ? mItemHandler.CheckInLegacyHashSupport(orgId,
                        repId, brId, changedTree, ciSource, options, author, trId, user,
                        clientMachine) : mItemHandler.CheckIn(orgId,
                        repId, brId, changedTree, ciSource, options, author, trId, user,
                        clientMachine);

                // Mergebot notification uses the real trId and runs before the after-checkin step.
                MergebotTriggerNotifier.NotifyNewChangesets(orgId, repId, brId, trId, user, clientMachine);

                // The after step receives the check-in result and the merge links computed above.
                // Its boolean return is written back into the result returned to the caller.
                ret.HasAfterTrigger = ProcessAfterCheckin(orgId,
                    repId, brId, triggerTransaction,
                    changedTree, ret, ciSource.comment, pendingMergeLinks);
                return ret;
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Check-in from an existing root revision instead of a changed tree. It registers the
        /// operation when multi-instance, but runs no before or after check-in triggers and does
        /// not go through DoCheckIn.
        /// </summary>
        public CheckInResult CheckIn(
            uint orgId,
            RepId repId, long brId, long rootRevId,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                MultiIntanceRunningOperation.RegisterOperation(trId);
            }

            try
            {
                return mItemHandler.CheckIn(
                    orgId,
                    repId, brId, rootRevId, ciSource, options, author, trId, user,
                    clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Delegated history lookup for an item, with the standard security rethrow.
        /// </summary>
        public HistoryBase[] GetRevisionHistory(
            uint orgId, RepId repId,
            long itemId,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetRevisionHistory(orgId,
                    repId, itemId, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Annotates a revision. The repository passed to the security hook comes from
        /// revInfo.RepId because this call takes no separate repository id.
        /// </summary>
        public AnnotateNode GetAnnotate(
            uint orgId,
            RevisionInfo revInfo,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetAnnotate(
                    orgId,
                    revInfo, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, revInfo.RepId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Annotate graph restricted to differences on a branch;
        /// GetAnnotateGraphForChangesetDifferences below does the same for a single changeset.
        /// </summary>
        public AnnotateNode GetAnnotateGraphForBranchDifferences(
            uint orgId, RepId repId, long brId,
            long itemId, long revId,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetAnnotateGraphForBranchDifferences(orgId,
                    repId, brId, itemId, revId, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        public AnnotateNode GetAnnotateGraphForChangesetDifferences(
            uint orgId, RepId repId, long csetId,
            long itemId, long revId,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetAnnotateGraphForChangesetDifferences(
                    orgId,
                    repId, csetId, itemId, revId, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Item metadata lookup by id; GetLastItemNames below resolves names for several item ids
        /// in one delegated call.
        /// </summary>
        public ItemInfo GetItemInfo(
            uint orgId, RepId repId,
            long itemId,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetItemInfo(orgId,
                    repId, itemId, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        public string[] GetLastItemNames(
            uint orgId, RepId repId,
            long[] itemIds,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetLastItemNames(orgId, repId,
                    itemIds, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Executes a query string through the item handler and returns nothing; results, if any,
        /// are not passed back here.
        /// </summary>
        public void ExecuteQuery(
            uint orgId, RepId repId,
            string query,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.ExecuteQuery(
                    orgId,
                    repId, query, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Branch explorer data for the time window given as UTC tick values, passed through
        /// unchanged.
        /// </summary>
        public BranchExplorerData GetBranchExplorer(
            uint orgId, RepId repId,
            long utcStartTicks, long utcEndTicks,
            BranchExplorerOptions options,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetBranchExplorer(
                    orgId,
                    repId, utcStartTicks, utcEndTicks, options,
                    trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Runs one query against one repository and returns the handler's result untyped.
        /// </summary>
        public object ExecuteSimpleQuery(
            uint orgId, RepId repId,
            Query query,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.ExecuteSimpleQuery(
                    orgId,
                    repId, query, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Query variant that also takes a direction and returns a result with offset, for paging
        /// through results.
        /// </summary>
        public QueryResultWithOffset ExecuteSimpleQueryWithOffsetResult(
            uint orgId, RepId repId,
            Query query,
            EnumQueryDirection direction,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.ExecuteSimpleQueryWithOffsetResult(orgId, repId,
                    query, direction, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Runs several queries over several repositories in one call.
        /// </summary>
        public object[] ExecuteSimpleQuery(
            uint orgId,
            RepId[] repIds,
            Query[] queries,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.ExecuteSimpleQuery(
                    orgId,
                    repIds, queries, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                // The hook is told about the first repository only, or RepId.Invalid for an empty
                // array. For example, with three repositories it always reports repIds[0],
                // whichever query raised the exception.
                OnRepositorySecurityException(orgId,
                    repIds.Length != 0 ? repIds[0] : RepId.Invalid, ex,
                    user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Changes the revision type of an item through the handler; no triggers run.
        /// </summary>
        public void ChangeRevisionType(
            uint orgId, RepId repId,
            long itemId, EnumRevisionType type,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.ChangeRevisionType(
                    orgId,
                    repId, itemId, type, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Looks up a changeset by number in a fixed order. A single-instance server always answers
        /// locally. So does a multi-instance server when trId is implicit or registered here.
        /// Otherwise each other instance's forward handler is asked in turn, and the first non-null
        /// answer wins. If none answers, the lookup falls back to local. For example, if another
        /// instance registered T during its check-in, this instance does not know T, so that
        /// instance answers.
        /// </summary>
        ChangesetInfo IServerItemHandler.GetChangesetInfo(
            uint orgId, RepId repId, long csNumber,
            Guid trId,
            SEID user, string clientMachine)
        {
            // DoGetChangesetInfoByNumber receives mItemHandler explicitly as the handler to query.
            if (!ServerConf.Get().IsMultiInstanceServer())
                return DoGetChangesetInfoByNumber(orgId, repId, csNumber,
                    trId, user, clientMachine, mItemHandler);

            if (TransactionManager.IsImplicitTransaction(trId) ||
                MultiIntanceRunningOperation.IsKnownOperation(trId))
                return DoGetChangesetInfoByNumber(orgId, repId, csNumber,
                    trId, user, clientMachine, mItemHandler);

            // Instances are tried in the order the service garage returns them, and the loop stops
            // at the first hit.
            foreach (IForwardHandler forward in
                ServiceGarage.Get().GetForwardServiceFromOtherInstances())
            {
                ChangesetInfo info = forward.TryGetChangesetInfo(repId, csNumber);
                if (info != null)
                    return info;
            }

            return DoGetChangesetInfoByNumber(orgId, repId, csNumber,
                trId, user, clientMachine, mItemHandler);
        }

        /// <summary>
        /// Called by other instances during the forwarding above. The organization, transaction,
        /// user and machine come from the current call context rather than from parameters.
        /// </summary>
        ChangesetInfo IForwardHandler.TryGetChangesetInfo(RepId repId, long csNumber)
        {
            uint orgId = GetCurrentOrganizationIdFromCallContext();
            Guid trId = CmCallContext.Current.GetCurrentTransaction();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();
            // Returning null for an unknown transaction tells the asking instance to try the next
            // one. No security catch wraps this path.
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return null;

            return DoGetChangesetInfoByNumber(orgId, repId, csNumber,
                trId, user, clientMachine, mItemHandler);
        }

        /// <summary>
        /// Batched changeset lookup by numbers, forwarded without the multi-instance forwarding
        /// logic used by the single-number lookup.
        /// </summary>
        public List<ChangesetInfo> GetChangesetsInfo(
            uint orgId, RepId repId,
            List<long> csNumbers,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetsInfo(
                    orgId,
                    repId, csNumbers, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Lookup by changeset GUID. It goes straight to the item handler and skips the
        /// multi-instance forwarding.
        /// </summary>
        public ChangesetInfo GetChangesetInfo(
            uint orgId, RepId repId,
            Guid csGuid,
            Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetInfo(orgId, repId,
                    csGuid, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Private lookup by changeset id, used by DeleteChangeset. It has its own security catch,
        /// so a denial here goes through the hook before the caller's catch sees it.
        /// </summary>
        ChangesetInfo GetChangesetInfo(
            uint orgId, RepId repId,
            long changesetId,
            Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetInfo(
                    orgId, repId, changesetId,
                    trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Updates repository object info through the item handler, with no triggers.
        /// </summary>
        public void UpdateObject(
            uint orgId, RepId repId,
            RepObjectInfo repObjInfo,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.UpdateObject(orgId, repId,
                    repObjInfo, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Resolves a revision spec to revision info by delegation.
        /// </summary>
        public RevisionInfo ResolveRevSpec(
            uint orgId,
            RepId repId,
            RevSpec spec,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.ResolveRevSpec(orgId,
                    repId, spec, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex,
                    user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Computes the merge first. Before-merge triggers then run only when the StartingMerge
        /// option is set, and they receive the computed result. If the triggers throw, the result
        /// is not returned.
        /// </summary>
        public MergeResult CalculateMerge(
            uint orgId,
            MergeSource mergeSource,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                MergeResult res = mItemHandler.CalculateMerge(
                    orgId,
                    mergeSource, trId, user, clientMachine);

                // Without StartingMerge, the result is returned immediately and no triggers or
                // call lookup happen.
                if (!MergeOptionsChecker.IsOptionSet(
                        mergeSource.mergeOptions, MergeOptions.StartingMerge))
                    return res;

                PlasticMethodCall currentCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out currentCall);

                TriggerManager.RunBeforeMergeTriggers(
                    orgId, mergeSource, res, trId,
                    user, clientMachine,
                    currentCall);
                return res;
            }
            catch (CmSecurityException ex)
            {
                // The repository for the security hook comes from the merge source's repository
                // info.
                OnRepositorySecurityException(orgId, mergeSource.repInfo.Id, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Unlike CalculateMerge, this always runs the before-merge-to triggers after the
        /// calculation, with no merge-option check. The triggers do not receive the calculated
        /// result.
        /// </summary>
        public CalculateMergeResult InternalCalculateMergeToForXlink(
            uint orgId,
            MergeSource mergeSource,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                CalculateMergeResult res = mItemHandler.InternalCalculateMergeToForXlink(
                    orgId,
                    mergeSource, trId, user, clientMachine);

                PlasticMethodCall currentCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out currentCall);

                TriggerManager.RunBeforeMergeToTriggers(
                    orgId, mergeSource, trId,
                    user, clientMachine,
                    currentCall);

                return res;
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, mergeSource.repInfo.Id, ex,
                    user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Registers the operation when multi-instance, optionally runs before-merge-to triggers,
        /// then performs the merge through the item handler. The registration happens before the
        /// try, so it still applies if the triggers or the merge throw.
        /// </summary>
        public MergeToResult MergeTo(
            uint orgId,
            MergeSource mergeSource,
            string comment,
            Guid triggersGuid,
            Guid trId,
            SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                MultiIntanceRunningOperation.RegisterOperation(trId);
            }

            try
            {
                //We run the triggers only if we are starting the merge not on the solving conflicts phase
                if (mergeSource.PreviousSolvedConflicts == null)
                {
                    PlasticMethodCall currentCall;
                    CallLog.TryGetMethodCallRegisteredOnCurrentThread(out currentCall);
                    
                    TriggerManager.RunBeforeMergeToTriggers(
                        orgId, mergeSource, trId,
                        user, clientMachine,
                        currentCall);
                }

                // triggersGuid is passed to the item handler unchanged; the trigger call above is
                // keyed by trId instead.
                return mItemHandler.MergeTo(
                    orgId,
                    mergeSource, comment, triggersGuid, trId, user,
                    clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, mergeSource.repInfo.Id, ex,
                    user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Same flow as MergeTo, except the encryption settings are also forwarded to the item
        /// handler's encrypted merge-to.
        /// </summary>
        public MergeToResult InternalMergeToWithEncryption(uint orgId,
            MergeSource mergeSource,
            string comment,
            Guid triggersGuid,
            EncryptionSettings encryptionSettings,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                MultiIntanceRunningOperation.RegisterOperation(trId);
            }

            try
            {
                //We run the triggers only if we are starting the merge not on the solving conflicts phase
                if (mergeSource.PreviousSolvedConflicts == null) 
                {
                    PlasticMethodCall currentCall;
                    CallLog.TryGetMethodCallRegisteredOnCurrentThread(out currentCall);
                    
                    TriggerManager.RunBeforeMergeToTriggers(
                        orgId, mergeSource, trId,
                        user, clientMachine,
                        currentCall);
                } 

                return mItemHandler.InternalMergeToWithEncryption(orgId,
                    mergeSource, comment, triggersGuid, encryptionSettings,
                    trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, mergeSource.repInfo.Id, ex,
                    user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Moves a changeset to another branch by delegation; no triggers run, unlike
        /// DeleteChangeset.
        /// </summary>
        public void MoveChangeset(
            uint orgId, RepId repId,
            long changesetId, long branchId,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.MoveChangeset(
                    orgId,
                    repId, changesetId, branchId, trId, user,
                    clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Deletes a changeset with before and after remove-changeset triggers around the delete.
        /// The changeset is read first so that both trigger runs receive the same ChangesetInfo
        /// object.
        /// </summary>
        public bool DeleteChangeset(
            uint orgId, RepId repId,
            long changesetId,
            Guid trId,
            SEID user, string clientMachine)
        {
            try
            {
                // The read must come before the delete so the after triggers still receive the
                // changeset's details.
                ChangesetInfo changeset = GetChangesetInfo(
                    orgId,
                    repId, changesetId, trId, user, clientMachine);

                // One call lookup is shared by both trigger runs.
                PlasticMethodCall currentCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out currentCall);

                // If a before trigger throws, the delete is not attempted.
                TriggerManager.RunRemoveChangesetTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    changeset, trId, user, clientMachine,
                    currentCall);

                bool isSuccess = mItemHandler.DeleteChangeset(
                    orgId,
                    repId, changesetId, trId, user, clientMachine);

                // After triggers run whenever the delete returns, whether isSuccess is true or
                // false. They are skipped only when the delete throws.
                TriggerManager.RunRemoveChangesetTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    changeset, trId, user, clientMachine,
                    currentCall);

                return isSuccess;
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }
    }
}
