/*
 * Passes tree, changeset, lock, purge, bindings and repository requests on to the item handler
 * (mItemHandler) or the repository handler (mRepHandler) and returns their results unchanged. Each
 * method wraps its handler call in a try block that catches only CmSecurityException. It reports
 * the exception through one of three hooks, chosen by how much repository context the call
 * carries, and then rethrows it with a bare throw so the caller still gets the original exception.
 * Repository creation, creation with a GUID and deletion also run before and after triggers around
 * the handler call. Those triggers share the method call registered on the current thread.
 * Renaming updates trigger and mergebot bookkeeping only after the handler has succeeded.
 */
using System.Xml.Serialization;

using Codice.CM.Common;
using System.Collections.Generic;
using Codice.Utils;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public partial class TriggerInterceptor : BaseInterceptor,
        IServerItemHandler, IServerRepositoryHandler, IServerBranchHandler, IServerMarkerHandler,
        IServerLinkHandler, IServerSecurityHandler, IServerInfoHandler, IServerReplicationHandler, IServerAttributeHandler,
        IServerTriggerHandler, IServerReviewHandler, IServerLockHandler, IInternalServerHandler, IForwardHandler, IServerCloudWorkspaceHandler,
        IServerSubscriptionHandler
    {
        /// <summary>
        /// Only CmSecurityException is intercepted; any other exception from the item handler
        /// leaves this method without being reported, and the same holds for every wrapper below.
        /// </summary>
        public void ResetRepositoryDateIfEmpty(uint orgId, RepId repId, ulong utcTimeTicks, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.ResetRepositoryDateIfEmpty(orgId, repId, utcTimeTicks, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                // The hook runs before the rethrow, so it records the failure against the
                // repository id the caller passed even though the caller still receives the
                // exception.
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                // A bare throw keeps the original stack trace; writing throw e here would reset
                // the trace to this frame.
                throw;
            }
        }

        /// <summary>
        /// The tree returned by the item handler is passed back as is; no filtering or copying
        /// happens at this level.
        /// </summary>
        public TreeNode GetChangesetTree(uint orgId, RepId repId, long csetNumber, string cmpath, TreeOptions options, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetTree(orgId, repId, csetNumber, cmpath, options, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// cloakedRules, mountPath and cloakedOptions are forwarded untouched, so how the rules
        /// shape the tree is decided entirely by the item handler.
        /// </summary>
        public TreeNode GetChangesetCloakedTree(uint orgId, RepId repId, long csetNumber, string cmpath, TreeOptions treeOptions, List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetCloakedTree(orgId, repId, csetNumber, cmpath, treeOptions, cloakedRules, mountPath, cloakedOptions, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// brId is forwarded without any check; an unknown branch id surfaces as whatever the item
        /// handler returns or throws.
        /// </summary>
        public ChangesetInfo GetLastChangesetOnBranch(uint orgId, RepId repId, long brId, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetLastChangesetOnBranch(orgId, repId, brId, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        public ChangesetInfo GetNewestChangesetForRepository(uint orgId, RepId repId, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetNewestChangesetForRepository(orgId, repId, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The tree is addressed by revision id rather than changeset number, but the failure is
        /// still reported against the repository passed in repId.
        /// </summary>
        public TreeNode GetChangesetTreeForRevision(uint orgId, RepId repId, long revId, TreeOptions options, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetTreeForRevision(orgId, repId, revId, options, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// revSpec is forwarded unresolved, so a security failure raised while the item handler
        /// resolves it is also reported against repId.
        /// </summary>
        public TreeNode GetChangesetTreeForRevisionByRevSpec(
            uint orgId, RepId repId, RevSpec revSpec, TreeOptions options,
            System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetTreeForRevisionByRevSpec(
                    orgId, repId, revSpec, options, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This combines the revSpec lookup above with the cloaking arguments of
        /// GetChangesetCloakedTree; all of them reach the item handler in the same order they
        /// arrive.
        /// </summary>
        public TreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            uint orgId, RepId repId, RevSpec revSpec, string cmPath,
            TreeOptions treeOptions, List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions,
            System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                    orgId, repId, revSpec, cmPath, treeOptions, cloakedRules, mountPath, cloakedOptions, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        public TreeNode GetPartialChangesetTree(uint orgId, RepId repId, long csetId, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetPartialChangesetTree(orgId, repId, csetId, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This call has no RepId parameter, so the repository used for reporting has to come from
        /// the merge source.
        /// </summary>
        public TreeNode GetChangesetTreeForVirtualRevision(uint orgId, MergeSource mergeSource, long itemId, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetTreeForVirtualRevision(orgId, mergeSource, itemId, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                // The repository id is read from mergeSource.repInfo only when a security
                // exception occurs, because that is the only repository reference this call
                // receives.
                OnRepositorySecurityException(orgId, mergeSource.repInfo.Id, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// objIds goes to the item handler as the same array reference; the returned Guid array
        /// comes from the handler.
        /// </summary>
        public System.Guid[] GetObjectGuids(uint orgId, RepId repId, long[] objIds, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetObjectGuids(orgId, repId, objIds, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The repository is named by string rather than by RepId, so a failure here is reported
        /// through the server-level hook with no repository attached.
        /// </summary>
        public LockRule GetLockRule(uint orgId, string repname, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetLockRule(orgId, repname, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// dryRun is forwarded as given; the reporting path is identical whichever value it holds.
        /// </summary>
        public void AddLockRule(uint orgId, RepId repId, string newRule, bool dryRun, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.AddLockRule(orgId, repId, newRule, dryRun, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// lockSource and options go straight to the item handler; this wrapper takes no part in
        /// deciding which items get locked.
        /// </summary>
        public void LockExtendedItems(uint orgId, RepId repId, ExtendedLockRepSource lockSource, LockOptions options, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.LockExtendedItems(orgId, repId, lockSource, options, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// wkGuid and editLockType are forwarded together with the branch id; any security failure
        /// is reported against repId, not against the branch.
        /// </summary>
        public void EditLockedItems(uint orgId, RepId repId, long brId, LockRepItem[] lockItems, System.Guid wkGuid, EditLockType editLockType, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.EditLockedItems(orgId, repId, brId, lockItems, wkGuid, editLockType, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This returns a SelectorContent rather than a bare TreeNode, but otherwise follows the
        /// same delegate, report and rethrow pattern as GetChangesetTree.
        /// </summary>
        public SelectorContent GetLastChangesetTreeOnBranch(uint orgId, RepId repId, long brId, string cmpath, TreeOptions options, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetLastChangesetTreeOnBranch(orgId, repId, brId, cmpath, options, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This is the cloaked counterpart of the method above; the cloaking arguments are passed
        /// through exactly as in GetChangesetCloakedTree.
        /// </summary>
        public SelectorContent GetLastChangesetCloakedTreeOnBranch(uint orgId, RepId repId, long brId, string cmpath, TreeOptions treeOptions, List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetLastChangesetCloakedTreeOnBranch(orgId, repId, brId, cmpath, treeOptions, cloakedRules, mountPath, cloakedOptions, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        public ChangesetInfo GetFirstChangesetOnBranch(uint orgId, RepId repId, long id, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetFirstChangesetOnBranch(orgId, repId, id, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        public ChangesetInfo GetParentChangesetForBranch(uint orgId, RepId repId, long id, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetParentChangesetForBranch(orgId, repId, id, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// size is not checked here, so zero or negative counts reach the item handler unchanged.
        /// </summary>
        public List<long> GetNewRepositoryIds(uint orgId, RepId repId, int size, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetNewRepositoryIds(orgId, repId, size, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// csets is identified by GUIDs rather than numeric ids; the list is handed over as the
        /// same reference.
        /// </summary>
        public IList<ChangesetInfo> GetChangesetsInfo(uint orgId, RepId repId, IList<System.Guid> csets, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetChangesetsInfo(orgId, repId, csets, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        public IList<ChangesetInfo> GetNotMergedHeadsOnBranch(uint orgId, RepId repId, long brId, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetNotMergedHeadsOnBranch(orgId, repId, brId, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Two overloads share this name. This one returns a plain list, while the one taking
        /// ChangesetWalkOptions returns a ChangesetWalkResult; both report failures the same way.
        /// </summary>
        public IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(uint orgId, RepId repId, IList<long> baseCsets, IList<long> heads, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetUnlinkedFromBaseChangesets(orgId, repId, baseCsets, heads, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// options is the only extra argument; baseCsets and heads are passed through as in the
        /// list-returning overload.
        /// </summary>
        public ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            uint orgId, RepId repId, IList<long> baseCsets, IList<long> heads, ChangesetWalkOptions options,
            System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetUnlinkedFromBaseChangesets(
                    orgId, repId, baseCsets, heads, options, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// fromUtcTicks is forwarded as a raw tick count; no conversion or range check happens
        /// here.
        /// </summary>
        public IList<MergeLink> GetMergeLinks(uint orgId, RepId repId, ulong fromUtcTicks, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetMergeLinks(orgId, repId, fromUtcTicks, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// objId, type and changeType travel together to the item handler, which alone interprets
        /// them.
        /// </summary>
        public RevisionMerge[] GetRevisionMerges(
            uint orgId, RepId repId, long objId, ObjectType type, MergeChangeType changeType,
            System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetRevisionMerges(
                    orgId, repId, objId, type, changeType,
                    trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The bindings calls that follow are all scoped to a repository, so each one reports
        /// through the repository hook.
        /// </summary>
        public List<FileWithSize> ListBindingsFiles(
            uint orgId, RepId repId, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.ListBindingsFiles(orgId, repId, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// file goes to the item handler as received; if the upload is refused for security
        /// reasons, nothing in this method undoes or retries it.
        /// </summary>
        public void UploadBindingsFile(uint orgId, RepId repId, ObjectDataInfoWithSize file, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                mItemHandler.UploadBindingsFile(orgId, repId, file, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The DataPacket returned by the item handler goes back to the caller as is.
        /// </summary>
        public DataPacket DownloadBindingsFiles(uint orgId, RepId repId, List<string> names, System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.DownloadBindingsFiles(orgId, repId, names, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Registration receives a repository, so failures here go through the repository hook; the
        /// Guid returned is produced by the item handler.
        /// </summary>
        public System.Guid RegisterPurgeRequest(
            uint orgId, RepId repId, List<PurgeFileTypeRequest> fileTypes,
            System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.RegisterPurgeRequest(
                    orgId, repId, fileTypes, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// From here the purge calls carry only a purgeId and no RepId, so security failures are
        /// reported at server level.
        /// </summary>
        public bool TryUnregisterPurgeRequest(
            uint orgId, System.Guid purgeId,
            System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.TryUnregisterPurgeRequest(
                    orgId, purgeId, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// options is forwarded untouched; the report object comes straight from the item handler.
        /// </summary>
        public PurgeReport GetPurgeReport(
            uint orgId, System.Guid purgeId, PurgeReportOptions options,
            System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetPurgeReport(
                    orgId, purgeId, options, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// start, limit and sort are not range-checked at this level; paging is entirely up to the
        /// item handler.
        /// </summary>
        public PurgeHistoryResult GetPurgeHistory(
            uint orgId, int start, int limit, OrderType sort, PurgeHistoryOptions options,
            System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.GetPurgeHistory(
                    orgId, start, limit, sort, options,
                    trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The boolean result of the item handler is returned unchanged; a false result is not
        /// treated as an error here.
        /// </summary>
        public bool TryExecutePurge(
            uint orgId, System.Guid purgeId,
            System.Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mItemHandler.TryExecutePurge(
                    orgId, purgeId, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// From here the calls go to the repository handler and take no transaction id.
        /// </summary>
        public RepositoryServerInfo GetRepositoryServerInfo(uint orgId, SEID user, string clientMachine)
        {
            try
            {
                return mRepHandler.GetRepositoryServerInfo(orgId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This check covers the whole repository server, so a failure is reported through the
        /// server-level hook.
        /// </summary>
        public System.Collections.IList CheckRepositoryServerDB(uint orgId, SEID user, string clientMachine)
        {
            try
            {
                return mRepHandler.CheckRepositoryServerDB(orgId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This differs from the server-wide check above only in taking repId, which also lets it
        /// report through the repository hook.
        /// </summary>
        public System.Collections.IList CheckRepositoryDB(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            try
            {
                return mRepHandler.CheckRepositoryDB(orgId, repId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Only a name is known, so the general hook receives RepId.Invalid and a null repository
        /// type.
        /// </summary>
        public bool CheckRepositoryExists(uint orgId, string repositoryName, SEID user, string clientMachine)
        {
            try
            {
                return mRepHandler.CheckRepositoryExists(orgId, repositoryName, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                // A null type tells the hook that the kind of repository is unknown.
                OnSecurityException(orgId, RepId.Invalid, null, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Creation runs before triggers, then the handler call, then after triggers, all inside
        /// one try block.
        /// </summary>
        public RepositoryInfo CreateRepository(
            uint orgId, string repositoryName, RepositoryType type, SEID author, SEID user, string clientMachine)
        {
            try
            {
                // The result of TryGetMethodCallRegisteredOnCurrentThread is discarded, so the
                // triggers run whether or not a call was registered; the same call value is shared
                // by both trigger runs.
                PlasticPipe.Server.PlasticMethodCall call;
                PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out call);
                // Before triggers get Guid.Empty because no GUID exists yet; if a trigger throws,
                // the handler call is skipped and no repository is created.
                TriggerManager.RunCreateRepositoryTriggers(
                    orgId, EnumTriggerEventType.before,
                    repositoryName, System.Guid.Empty, type,
                    user, clientMachine,
                    call);

                // author and user are separate arguments and both are forwarded to the repository
                // handler.
                RepositoryInfo repInfo = mRepHandler.CreateRepository(
                    orgId, repositoryName, type, author, user, clientMachine);

                // After triggers read the GUID from the returned RepositoryInfo, so they see the
                // GUID of the repository that was actually created.
                TriggerManager.RunCreateRepositoryTriggers(
                    orgId, EnumTriggerEventType.after,
                    repositoryName, repInfo.GUID, type,
                    user, clientMachine,
                    call);

                return repInfo;
            }
            catch (CmSecurityException e)
            {
                // No repository id exists yet, so RepId.Invalid is reported together with the
                // requested type; a CmSecurityException raised by a trigger is reported here as
                // well.
                OnSecurityException(orgId, RepId.Invalid, type, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This variant receives the GUID from the caller, so the before triggers get repGuid
        /// instead of Guid.Empty.
        /// </summary>
        public RepositoryInfo CreateRepositoryWithGuid(uint orgId, string repositoryName, System.Guid repGuid, RepositoryType type, SEID author, SEID user, string clientMachine)
        {
            try
            {
                PlasticPipe.Server.PlasticMethodCall call;
                PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out call);
                TriggerManager.RunCreateRepositoryTriggers(
                    orgId, EnumTriggerEventType.before,
                    repositoryName, repGuid, type,
                    user, clientMachine,
                    call);

                // The after triggers below read repInfo.GUID from this result rather than reusing
                // repGuid.
                RepositoryInfo repInfo = mRepHandler.CreateRepositoryWithGuid(
                    orgId, repositoryName, repGuid, type, author, user, clientMachine);

                TriggerManager.RunCreateRepositoryTriggers(
                    orgId, EnumTriggerEventType.after,
                    repositoryName, repInfo.GUID, type,
                    user, clientMachine,
                    call);

                return repInfo;
            }
            catch (CmSecurityException e)
            {
                // As in CreateRepository, the failure is reported with RepId.Invalid and the
                // requested type.
                OnSecurityException(orgId, RepId.Invalid, type, e, user, clientMachine);
                throw;
            }
        }

        public void AddRepository(uint orgId, string repositoryDb, string repositoryName, SEID author, SEID user, string clientMachine)
        {
            // This check sits outside the try, so the NotSupportedException is thrown before the
            // handler runs and never goes through any security hook.
            if (!CanAddRepository(repositoryName))
                throw new System.NotSupportedException(
                    "Repositories cannot be added in Plastic Cloud");

            try
            {
                mRepHandler.AddRepository(orgId, repositoryDb, repositoryName, author, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                // Even though a name is known, failures here are reported at server level with no
                // repository id.
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        public RepositoryInfo UndeleteRepository(uint orgId, System.Guid guid, string newName, SEID author, SEID user, string clientMachine)
        {
            // The repository is identified only by GUID and newName, so the reporting paths below
            // have to find the repository id themselves.
            try
            {
                return mRepHandler.UndeleteRepository(orgId, guid, newName, author, user, clientMachine);
            }
            catch (CmSecurityAclException e)
            {
                // The ACL variant carries its own RepId and is reported with it directly; this
                // clause comes before the general one so it is matched first.
                OnSecurityException(orgId, e.RepId, null, e, user, clientMachine);
                throw;
            }
            catch (CmSecurityException e)
            {
                 // For other security failures, the deleted repositories are searched by GUID to
                 // recover the id and type. If nothing is found, RepId.Invalid and a null type are
                 // reported.
                 RepositoryInfo repInfo = Data.RepositoryQueryFactory.Get().GetDeletedRepositoryInfoByGuid(orgId, guid);
                OnSecurityException(orgId, repInfo != null ? repInfo.Id : RepId.Invalid, repInfo?.Type,
                    e, user, clientMachine);
                throw;
            }
        }

        public void DeleteRepository(uint orgId, RepId repositoryId, SEID user, string clientMachine)
        {
            try
            {
                // The info is read before deletion so that both trigger runs get it. This read is
                // inside the try, so a security failure here is reported against repositoryId and
                // nothing is deleted.
                RepositoryInfo repInfo = DoGetRepositoryInfo(orgId, repositoryId, user, clientMachine);

                PlasticPipe.Server.PlasticMethodCall call;
                PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out call);
                // The triggers run with Constants.IMPLICIT_TRANSACTION because this method
                // receives no transaction id.
                TriggerManager.RunRemoveRepositoryTriggers(
                    orgId, EnumTriggerEventType.before,
                    repositoryId, repInfo,
                    Constants.IMPLICIT_TRANSACTION,
                    user, clientMachine, call);

                // If deletion throws, the after triggers never run, although the before triggers
                // have already run.
                mRepHandler.DeleteRepository(orgId, repositoryId, user, clientMachine);

                // The after triggers get the RepositoryInfo captured before deletion, since the
                // repository itself is gone by now.
                TriggerManager.RunRemoveRepositoryTriggers(
                    orgId, EnumTriggerEventType.after,
                    repositoryId, repInfo,
                    Constants.IMPLICIT_TRANSACTION,
                    user, clientMachine, call);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repositoryId, e, user, clientMachine);
                throw;
            }
        }

        public void RenameRepository(uint orgId, RepId repositoryId, string newName, SEID user, string clientMachine)
        {
            try
            {
                // The repository record is read before the rename; the value held in oldName is
                // what the trigger and mergebot updates receive below.
                var oldName = Data.RepositoryQueryFactory.Get().GetRepositoryInfo(
                    orgId, repositoryId);

                // The rename must succeed first; if it throws, neither of the updates that follow
                // runs.
                mRepHandler.RenameRepository(orgId, repositoryId, newName,
                    user, clientMachine);

                // These updates run only after a successful rename. A non-security exception from
                // either one propagates after the rename has already been applied.
                TriggerManager.UpdateRepositoryName(orgId, oldName, newName);
                MergebotTriggerNotifier.NotifyRepositoryRenamed(orgId, oldName, newName);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repositoryId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The hook receives RepId.Invalid together with the type that was asked for, since a list
        /// has no single repository.
        /// </summary>
        public RepositoryInfo[] GetRepositoryList(uint orgId, RepositoryType type, SEID user, string clientMachine)
        {
            try
            {
                return mRepHandler.GetRepositoryList(orgId, type, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, type, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This overload already has the id, so it reports through the repository hook without any
        /// extra lookup.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(uint orgId, RepId repositoryId, SEID user, string clientMachine)
        {
            try
            {
                return mRepHandler.GetRepositoryInfo(orgId, repositoryId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repositoryId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This follows the same two-clause scheme as UndeleteRepository, except that the fallback
        /// searches live repositories by name.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(uint orgId, string name, SEID user, string clientMachine)
        {
            try
            {
                return mRepHandler.GetRepositoryInfo(orgId, name, user, clientMachine);
            }
            catch (CmSecurityAclException e)
            {
                OnSecurityException(orgId, e.RepId, null, e, user, clientMachine);
                throw;
            }
            catch (CmSecurityException e)
            {
                // If the name does not match a repository, the report carries RepId.Invalid and a
                // null type.
                RepositoryInfo repInfo = Data.RepositoryQueryFactory.Get().GetRepositoryInfoByName(orgId, name);
                OnSecurityException(orgId, repInfo != null ? repInfo.Id : RepId.Invalid, repInfo?.Type,
                    e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This overload does the same by GUID, looking up live repositories rather than deleted
        /// ones.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(uint orgId, System.Guid guid, SEID user, string clientMachine)
        {
            try
            {
                return mRepHandler.GetRepositoryInfo(orgId, guid, user, clientMachine);
            }
            catch (CmSecurityAclException e)
            {
                OnSecurityException(orgId, e.RepId, null, e, user, clientMachine);
                throw;
            }
            catch (CmSecurityException e)
            {
                RepositoryInfo repInfo = Data.RepositoryQueryFactory.Get().GetRepositoryInfoByGuid(orgId, guid);
                OnSecurityException(orgId, repInfo != null ? repInfo.Id : RepId.Invalid, repInfo?.Type,
                    e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The algorithm value comes straight from the repository handler; no default is
        /// substituted here.
        /// </summary>
        public HashAlgorithmType GetRepositoryHashingAlgorithm(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            try
            {
                return mRepHandler.GetRepositoryHashingAlgorithm(orgId, repId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// algorithm is forwarded unchanged, and a security failure is reported against repId
        /// before being rethrown.
        /// </summary>
        public void SetRepositoryHashingAlgorithm(uint orgId, RepId repId, HashAlgorithmType algorithm, SEID user, string clientMachine)
        {
            try
            {
                mRepHandler.SetRepositoryHashingAlgorithm(orgId, repId, algorithm, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }
    }
}
