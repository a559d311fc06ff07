/*
 * Routes item, changeset, tree, merge, lock, bindings-file and purge requests through one
 * transaction pattern before handing them to inner handlers. Each method first sets up the
 * transaction for the organisation, and for the repository when one is given. It then calls the
 * matching method on mItemHandler, or on mRepHandler for the repository-existence check, with the
 * same arguments, and calls OnSuccess only after that call returns. Any exception is passed with
 * the transaction id to OnError, and whatever OnError returns is thrown. This includes one from
 * the read-only check that some write methods run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public partial class TransactionInterceptor : BaseInterceptor,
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
        IServerCloudWorkspaceHandler,
        IServerSubscriptionHandler,
        IInitServices
    {
        /// <summary>
        /// Runs one query against a single repository. The declared result type is object, so the
        /// concrete type is whatever mItemHandler.ExecuteSimpleQuery returns, handed back without
        /// any conversion here.
        /// </summary>
        public object ExecuteSimpleQuery(
            uint orgId,
            RepId repId,
            Query query,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Transaction setup runs before the try. If it throws, the exception reaches the
            // caller directly: OnError is not called for trId and OnSuccess is never reached.
            OnInitRepId(orgId, repId, trId);

            // The log line is written before the query runs, so it appears even when the query
            // later fails.
            mOperationsLog.InfoFormat(
                "Execute simple query for repository {0}", repId);

            try
            {
                // trId, user and clientMachine are forwarded unchanged, so the inner handler works
                // under the same transaction id that was just initialised.
                object resultQuery = mItemHandler.ExecuteSimpleQuery(
                    orgId, repId, query, trId, user, clientMachine);

                // OnSuccess is reached only when the handler returned without throwing. The result
                // is held in a local so that OnSuccess can run before it is returned.
                OnSuccess(trId);
                return resultQuery;
            }
            catch (Exception ex)
            {
                // OnError receives the caught exception and the transaction id and returns the
                // exception that is thrown next. The catch rethrows whatever comes back, so the
                // caller may see a different object from the one caught.
                ex = OnError(
                    ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Differs from the single-repository ExecuteSimpleQuery only in forwarding the direction
        /// value and in returning the typed QueryResultWithOffset instead of object.
        /// </summary>
        public QueryResultWithOffset ExecuteSimpleQueryWithOffsetResult(
            uint orgId,
            RepId repId,
            Query query,
            EnumQueryDirection direction,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            // The message says "with offset" so that these entries can be told apart from plain
            // simple-query entries in the operations log.
            mOperationsLog.InfoFormat(
                "Execute simple query (with offset) for repository {0}", repId);

            try
            {
                // direction sits between query and trId, matching the position the inner handler's
                // signature expects.
                QueryResultWithOffset result =
                    mItemHandler.ExecuteSimpleQueryWithOffsetResult(
                        orgId, repId, query, direction, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(
                    ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Batch form: repIds and queries are forwarded as whole arrays, and how they are paired is
        /// left to mItemHandler. The result is an object array rather than a single object.
        /// </summary>
        public object[] ExecuteSimpleQuery(
            uint orgId,
            RepId[] repIds,
            Query[] queries,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Only the first repository id initialises the transaction. An empty repIds array
            // throws IndexOutOfRangeException here, and a null one throws NullReferenceException.
            // Both happen before the try, so neither is handed to OnError.
            OnInitRepId(orgId, repIds[0], trId);

            // Unlike the single-repository overloads, this message carries no repository id and no
            // count.
            mOperationsLog.InfoFormat(
                "Execute multiple simple query for multiple repositories");

            try
            {
                object[] resultQuery = mItemHandler.ExecuteSimpleQuery(
                    orgId, repIds, queries, trId, user, clientMachine);

                OnSuccess(trId);
                return resultQuery;
            }
            catch (Exception ex)
            {
                ex = OnError(
                        ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Changes the type of the revision identified by itemId to the given EnumRevisionType. It
        /// is a write, so the read-only check runs before the handler call.
        /// </summary>
        public void ChangeRevisionType(
            uint orgId,
            RepId repId,
            long itemId,
            EnumRevisionType type,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                // If this check throws, mItemHandler.ChangeRevisionType is never called. Because
                // the check sits inside the try, its exception goes through OnError like any
                // failure of the change itself.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (ownerRepId) => GetBackupDatabaseName(
                        orgId, ownerRepId, user, clientMachine, mRepHandler));

                // Reached only after the read-only check has returned normally.
                mItemHandler.ChangeRevisionType(
                    orgId, repId, itemId, type, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Write path with the same check-then-delegate order as ChangeRevisionType. The whole
        /// RepObjectInfo is handed on as received.
        /// </summary>
        public void UpdateObject(
            uint orgId,
            RepId repId,
            RepObjectInfo repObjInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                // The backup database name is supplied as a lambda, so GetBackupDatabaseName runs
                // only if the checker invokes it. It then receives the owner repository id the
                // checker passes in, not the repId captured here.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (ownerRepId) => GetBackupDatabaseName(
                        orgId, ownerRepId, user, clientMachine, mRepHandler));

                // The handler gets the same repId that was checked, so the check and the update
                // apply to one repository.
                mItemHandler.UpdateObject(
                    orgId, repId, repObjInfo, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Resolves a RevSpec into a RevisionInfo. No write check is made: the method only
        /// initialises, delegates and reports success.
        /// </summary>
        public RevisionInfo ResolveRevSpec(
            uint orgId,
            RepId repId,
            RevSpec spec,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                RevisionInfo resolveRevSpec = mItemHandler.ResolveRevSpec(
                    orgId, repId, spec, trId, user, clientMachine);

                OnSuccess(trId);
                return resolveRevSpec;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Looks up one changeset by its number. The overload further down does the same lookup by
        /// changeset GUID.
        /// </summary>
        public ChangesetInfo GetChangesetInfo(
            uint orgId,
            RepId repId,
            long csNumber,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                ChangesetInfo changesetInfo = mItemHandler.GetChangesetInfo(
                    orgId, repId, csNumber, trId, user, clientMachine);

                OnSuccess(trId);
                return changesetInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Batch lookup by changeset numbers returning List&lt;ChangesetInfo&gt;. The overload
        /// taking IList&lt;Guid&gt; further down returns IList&lt;ChangesetInfo&gt; instead.
        /// </summary>
        public List<ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            RepId repId,
            List<long> csNumbers,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                // The list comes back exactly as the handler built it, so ordering and the
                // handling of duplicate or unknown numbers follow mItemHandler.
                List<ChangesetInfo> changesetsInfo = mItemHandler.GetChangesetsInfo(
                    orgId, repId, csNumbers, trId, user, clientMachine);

                OnSuccess(trId);
                return changesetsInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// GUID-based counterpart of GetChangesetInfo. Overload resolution picks this one when a
        /// Guid rather than a long is passed as the third argument.
        /// </summary>
        public ChangesetInfo GetChangesetInfo(
            uint orgId,
            RepId repId,
            Guid csGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                ChangesetInfo changesetInfo = mItemHandler.GetChangesetInfo(
                    orgId, repId, csGuid, trId, user, clientMachine);

                OnSuccess(trId);
                return changesetInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Merge entry points take a MergeSource instead of a RepId. The repository used for the
        /// transaction comes from source.repInfo.Id.
        /// </summary>
        public MergeResult CalculateMerge(
            uint orgId,
            MergeSource source,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // source.repInfo.Id is read before the try. A null source or a null repInfo therefore
            // throws NullReferenceException without reaching OnError.
            OnInitRepId(orgId, source.repInfo.Id, trId);

            try
            {
                MergeResult mergeResult = mItemHandler.CalculateMerge(
                    orgId, source, trId, user, clientMachine);

                OnSuccess(trId);
                return mergeResult;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Follows the same steps as CalculateMerge but returns CalculateMergeResult rather than
        /// MergeResult. Like it, this method makes no read-only check.
        /// </summary>
        public CalculateMergeResult InternalCalculateMergeToForXlink(
            uint orgId,
            MergeSource source,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, source.repInfo.Id, trId);

            try
            {
                CalculateMergeResult mergeResult = mItemHandler.
                    InternalCalculateMergeToForXlink(orgId, source, trId, user, clientMachine);

                OnSuccess(trId);
                return mergeResult;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Performs the merge with a comment and a triggersGuid. Unlike CalculateMerge, it runs the
        /// read-only check first, against the source repository.
        /// </summary>
        public MergeToResult MergeTo(
            uint orgId,
            MergeSource source,
            string comment,
            Guid triggersGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, source.repInfo.Id, trId);

            try
            {
                // The check uses source.repInfo.Id, the same repository that initialised the
                // transaction.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    source.repInfo.Id,
                    trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (ownerRepId) => GetBackupDatabaseName(
                        orgId, ownerRepId, user, clientMachine, mRepHandler));

                // Reached only when the check did not throw. The MergeToResult is returned after
                // OnSuccess.
                MergeToResult result = mItemHandler.MergeTo(
                    orgId, source, comment, triggersGuid, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Same sequence as MergeTo, with an additional EncryptionSettings value forwarded to the
        /// inner merge.
        /// </summary>
        public MergeToResult InternalMergeToWithEncryption(
            uint orgId,
            MergeSource source,
            string comment,
            Guid triggersGuid,
            EncryptionSettings encryptionSettings,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, source.repInfo.Id, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    source.repInfo.Id,
                    trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (ownerRepId) => GetBackupDatabaseName(
                        orgId, ownerRepId, user, clientMachine, mRepHandler));

                // encryptionSettings is passed between triggersGuid and trId. Every other argument
                // matches MergeTo.
                MergeToResult result = mItemHandler.InternalMergeToWithEncryption(
                    orgId,
                    source,
                    comment,
                    triggersGuid,
                    encryptionSettings,
                    trId,
                    user,
                    clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the tree of the changeset with the given number, filtered by cmpath and shaped
        /// by options. The root TreeNode comes straight from mItemHandler.
        /// </summary>
        public TreeNode GetChangesetTree(
            uint orgId,
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                TreeNode resultTree = mItemHandler.GetChangesetTree(
                    orgId, repId, csetNumber, cmpath, options, trId, user, clientMachine);

                OnSuccess(trId);
                return resultTree;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Cloaked variant of GetChangesetTree. cloakedRules, mountPath and cloakedOptions are
        /// forwarded alongside the tree options, and how they change the tree is decided in
        /// mItemHandler.
        /// </summary>
        public TreeNode GetChangesetCloakedTree(
            uint orgId,
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                // Argument order is repository, changeset, path, tree options, cloak inputs, and
                // then the transaction and caller values last, as in every other call here.
                TreeNode resultTree = mItemHandler.GetChangesetCloakedTree(
                    orgId, repId, csetNumber,
                    cmpath, treeOptions, cloakedRules, mountPath,
                    cloakedOptions, trId, user, clientMachine);

                OnSuccess(trId);
                return resultTree;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the first changeset of branch brId.
        /// </summary>
        public ChangesetInfo GetFirstChangesetOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                ChangesetInfo resChangeset = mItemHandler.GetFirstChangesetOnBranch(
                    orgId, repId, brId, trId, user, clientMachine);

                OnSuccess(trId);
                return resChangeset;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Takes a parameter named id rather than brId. It is forwarded in the same position the
        /// branch id occupies in the neighbouring branch lookups.
        /// </summary>
        public ChangesetInfo GetParentChangesetForBranch(
            uint orgId, RepId repId, long id, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                ChangesetInfo res = mItemHandler.GetParentChangesetForBranch(
                    orgId, repId, id, trId, user, clientMachine);

                OnSuccess(trId);
                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Counterpart of GetFirstChangesetOnBranch that asks the handler for the last changeset of
        /// branch brId.
        /// </summary>
        public ChangesetInfo GetLastChangesetOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                ChangesetInfo resChangeset = mItemHandler.GetLastChangesetOnBranch(
                    orgId, repId, brId, trId, user, clientMachine);

                OnSuccess(trId);
                return resChangeset;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Needs no branch or changeset number: only the repository is sent to the handler.
        /// </summary>
        public ChangesetInfo GetNewestChangesetForRepository(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                ChangesetInfo resChangeset = mItemHandler.GetNewestChangesetForRepository(
                    orgId, repId, trId, user, clientMachine);

                OnSuccess(trId);
                return resChangeset;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Tree lookup keyed by a revision id instead of a changeset number. It takes options but
        /// no path.
        /// </summary>
        public TreeNode GetChangesetTreeForRevision(
            uint orgId,
            RepId repId,
            long revId,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                TreeNode resultTree = mItemHandler.GetChangesetTreeForRevision(
                    orgId, repId, revId, options, trId, user, clientMachine);

                OnSuccess(trId);
                return resultTree;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Same as GetChangesetTreeForRevision, but the revision is given as a RevSpec that the
        /// handler resolves.
        /// </summary>
        public TreeNode GetChangesetTreeForRevisionByRevSpec(
            uint orgId,
            RepId repId,
            RevSpec revSpec,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                TreeNode resultTree = mItemHandler.GetChangesetTreeForRevisionByRevSpec(
                    orgId, repId, revSpec, options, trId, user, clientMachine);

                OnSuccess(trId);
                return resultTree;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Cloaked counterpart of GetChangesetTreeForRevisionByRevSpec. It adds cmPath and the
        /// three cloak inputs.
        /// </summary>
        public TreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            uint orgId,
            RepId repId,
            RevSpec revSpec,
            string cmPath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                TreeNode resultTree = mItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                    orgId, repId, revSpec,
                    cmPath, treeOptions, cloakedRules, mountPath,
                    cloakedOptions, trId, user, clientMachine);

                OnSuccess(trId);
                return resultTree;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Partial tree for csetId. Neither path nor options are passed, so what "partial" covers
        /// is fixed inside mItemHandler.
        /// </summary>
        public TreeNode GetPartialChangesetTree(
            uint orgId,
            RepId repId,
            long csetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                TreeNode resultTree = mItemHandler.GetPartialChangesetTree(
                    orgId, repId, csetId, trId, user, clientMachine);

                OnSuccess(trId);
                return resultTree;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Builds a tree from a MergeSource and an itemId rather than a stored changeset. The
        /// transaction repository again comes from mergeSource.repInfo.Id.
        /// </summary>
        public TreeNode GetChangesetTreeForVirtualRevision(
            uint orgId,
            MergeSource mergeSource,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, mergeSource.repInfo.Id, trId);

            try
            {
                TreeNode resultTree = mItemHandler.GetChangesetTreeForVirtualRevision(
                    orgId, mergeSource, itemId, trId, user, clientMachine);

                OnSuccess(trId);
                return resultTree;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Maps an array of object ids to an array of GUIDs. The array is returned exactly as the
        /// handler produced it.
        /// </summary>
        public Guid[] GetObjectGuids(
            uint orgId,
            RepId repId,
            long[] objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                Guid[] result = mItemHandler.GetObjectGuids(
                    orgId, repId, objIds, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Takes a repository name, not a RepId, so the transaction is started with OnInit, which
        /// needs only orgId and trId.
        /// </summary>
        public LockRule GetLockRule(
            uint orgId,
            string repname,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // OnInit returns a Guid, as CheckRepositoryExists shows. Here that value is discarded,
            // and the caller's trId is used for OnSuccess and OnError.
            OnInit(orgId, trId);

            try
            {
                LockRule result = mItemHandler.GetLockRule(
                    orgId, repname, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Passes newRule and the dryRun flag to the handler, which decides what a dry run leaves
        /// out. The method goes straight from initialisation to the handler call.
        /// </summary>
        public void AddLockRule(
            uint orgId,
            RepId repId,
            string newRule,
            bool dryRun,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                mItemHandler.AddLockRule(
                    orgId, repId, newRule, dryRun, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Forwards the lock source and lock options as received. Nothing is returned, so success
        /// is signalled only by not throwing.
        /// </summary>
        public void LockExtendedItems(
            uint orgId,
            RepId repId,
            ExtendedLockRepSource lockSource,
            LockOptions lockOptions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                mItemHandler.LockExtendedItems(orgId,
                    repId,
                    lockSource,
                    lockOptions,
                    trId,
                    user,
                    clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Forwards branch brId, the items array, wkGuid and editLockType together to the handler
        /// in one call.
        /// </summary>
        public void EditLockedItems(uint orgId,
            RepId repId, long brId,
            LockRepItem[] items,
            Guid wkGuid,
            EditLockType editLockType,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                // No result is produced, so OnSuccess follows the handler call directly.
                mItemHandler.EditLockedItems(orgId, repId, brId, items, wkGuid, editLockType, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Returns a SelectorContent rather than a bare TreeNode, built from the last changeset of
        /// branch brId.
        /// </summary>
        public SelectorContent GetLastChangesetTreeOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                SelectorContent resultContent = mItemHandler.GetLastChangesetTreeOnBranch(
                    orgId, repId, brId, cmpath, options, trId, user, clientMachine);

                OnSuccess(trId);
                return resultContent;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Cloaked counterpart of GetLastChangesetTreeOnBranch. It also returns SelectorContent.
        /// </summary>
        public SelectorContent GetLastChangesetCloakedTreeOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                SelectorContent resultContent = mItemHandler.GetLastChangesetCloakedTreeOnBranch(
                    orgId, repId, brId, cmpath, treeOptions, cloakedRules, mountPath,
                    cloakedOptions, trId, user, clientMachine);

                OnSuccess(trId);
                return resultContent;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Requests size new ids for the repository. It calls the write check first, so no ids are
        /// obtained when the check throws.
        /// </summary>
        public List<long> GetNewRepositoryIds(
            uint orgId,
            RepId repId,
            int size,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (ownerRepId) => GetBackupDatabaseName(
                        orgId, ownerRepId, user, clientMachine, mRepHandler));

                // size is forwarded as given, so the outcome for zero or negative values depends
                // on mItemHandler.
                List<long> resultIds = mItemHandler.GetNewRepositoryIds(
                    orgId, repId, size, trId, user, clientMachine);

                OnSuccess(trId);
                return resultIds;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// GUID-based batch lookup. Only the element type of the input list and the IList return
        /// type set it apart from the List&lt;long&gt; overload.
        /// </summary>
        public IList<ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            RepId repId,
            IList<Guid> csets,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                IList<ChangesetInfo> changesetsInfo = mItemHandler.GetChangesetsInfo(
                    orgId, repId, csets, trId, user, clientMachine);

                OnSuccess(trId);
                return changesetsInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Returns, as a list, the head changesets of branch brId that the handler reports as not
        /// merged.
        /// </summary>
        public IList<ChangesetInfo> GetNotMergedHeadsOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                IList<ChangesetInfo> resChangesets =
                    mItemHandler.GetNotMergedHeadsOnBranch(
                        orgId, repId, brId, trId, user, clientMachine);

                OnSuccess(trId);
                return resChangesets;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Takes two lists of changeset ids, baseCsets and heads. The overload below adds
        /// ChangesetWalkOptions and returns a ChangesetWalkResult instead of a list.
        /// </summary>
        public IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            uint orgId,
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                IList<ChangesetInfo> resChangesets =
                    mItemHandler.GetUnlinkedFromBaseChangesets(
                        orgId, repId, baseCsets, heads, trId, user, clientMachine);

                OnSuccess(trId);
                return resChangesets;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Extended form: the options value is passed between heads and trId, and the handler's
        /// ChangesetWalkResult is returned unchanged.
        /// </summary>
        public ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            uint orgId,
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                ChangesetWalkResult resChangesets =
                    mItemHandler.GetUnlinkedFromBaseChangesets(
                        orgId, repId, baseCsets, heads,
                        options,
                        trId, user, clientMachine);

                OnSuccess(trId);
                return resChangesets;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// fromUtcTicks is forwarded as a raw ulong, with no conversion to a DateTime here.
        /// </summary>
        public IList<MergeLink> GetMergeLinks(
            uint orgId,
            RepId repId,
            ulong fromUtcTicks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                IList<MergeLink> resLinks = mItemHandler.GetMergeLinks(
                    orgId, repId, fromUtcTicks, trId, user, clientMachine);

                OnSuccess(trId);
                return resLinks;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Queries merges for one object, selected by objId together with its ObjectType and
        /// MergeChangeType.
        /// </summary>
        public RevisionMerge[] GetRevisionMerges(
            uint orgId,
            RepId repId,
            long objId,
            ObjectType type,
            MergeChangeType changeType,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                RevisionMerge[] resMerges = mItemHandler.GetRevisionMerges(
                    orgId, repId, objId, type, changeType, trId, user, clientMachine);

                OnSuccess(trId);
                return resMerges;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Lists the bindings files of the repository with their sizes.
        /// </summary>
        public List<FileWithSize> ListBindingsFiles(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                List<FileWithSize> list = mItemHandler.ListBindingsFiles(
                    orgId, repId, trId, user, clientMachine);

                OnSuccess(trId);
                return list;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Uploads one bindings file, described with its size, to the repository. Nothing is
        /// returned.
        /// </summary>
        public void UploadBindingsFile(
            uint orgId,
            RepId repId,
            ObjectDataInfoWithSize file,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                mItemHandler.UploadBindingsFile(
                    orgId, repId, file, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Downloads the named bindings files and returns them packed in one DataPacket.
        /// </summary>
        public DataPacket DownloadBindingsFiles(
            uint orgId,
            RepId repId,
            List<string> names,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                DataPacket packet = mItemHandler.DownloadBindingsFiles(
                    orgId, repId, names, trId, user, clientMachine);

                OnSuccess(trId);
                return packet;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Registers a purge for the given file types and returns the Guid produced by the handler.
        /// The purge methods that follow are addressed by a Guid purgeId and take no repository.
        /// </summary>
        public Guid RegisterPurgeRequest(
            uint orgId,
            RepId repId,
            List<PurgeFileTypeRequest> fileTypes,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                Guid result = mItemHandler.RegisterPurgeRequest(
                    orgId, repId, fileTypes, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// The purge id alone identifies the request, so setup uses OnInit with no repository. The
        /// handler's bool is returned as is.
        /// </summary>
        public bool TryUnregisterPurgeRequest(
            uint orgId,
            Guid purgeId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInit(orgId, trId);

            try
            {
                bool result = mItemHandler.TryUnregisterPurgeRequest(
                    orgId, purgeId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Builds a report for one purge id, shaped by options. Like the other purge-id methods, it
        /// starts the transaction without a repository.
        /// </summary>
        public PurgeReport GetPurgeReport(
            uint orgId,
            Guid purgeId,
            PurgeReportOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInit(orgId, trId);

            try
            {
                PurgeReport result = mItemHandler.GetPurgeReport(
                    orgId, purgeId, options, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Paging values start, limit and sort are forwarded with options. Any range checking on
        /// them happens in mItemHandler.
        /// </summary>
        public PurgeHistoryResult GetPurgeHistory(
            uint orgId,
            int start,
            int limit,
            OrderType sort,
            PurgeHistoryOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInit(orgId, trId);

            try
            {
                PurgeHistoryResult result = mItemHandler.GetPurgeHistory(
                    orgId, start, limit, sort, options, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Mirrors TryUnregisterPurgeRequest in shape, but calls the handler's TryExecutePurge.
        /// </summary>
        public bool TryExecutePurge(
            uint orgId,
            Guid purgeId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInit(orgId, trId);

            try
            {
                bool result = mItemHandler.TryExecutePurge(
                    orgId, purgeId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Unlike every other method here, this one takes no trId. It asks OnInit to start one from
        /// Constants.IMPLICIT_TRANSACTION and uses the returned Guid for OnSuccess and OnError.
        /// </summary>
        public bool CheckRepositoryExists(
            uint orgId,
            string repositoryName,
            SEID user,
            string clientMachine)
        {
            // OnInit's return value is kept here because it is the only transaction id this method
            // has.
            Guid trId = OnInit(
                orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat(
                "Check repository exists {0}", repositoryName);

            try
            {
                // The one handler call in these methods made on mRepHandler instead of
                // mItemHandler. The repository is identified by name, not by RepId.
                bool exists = mRepHandler.CheckRepositoryExists(
                    orgId, repositoryName, user, clientMachine);

                OnSuccess(trId);
                return exists;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }
    }
}
