/*
 * Exposes the server's item operations through the IItemHandler contract by forwarding every call
 * to one injected IServerItemHandler. Each method turns the organization name on
 * CmCallContext.Current into an id, using Organizations.GetOrganizationIdFromName with the result
 * of Organizations.GetIfConfigured(), and passes it first. The caller's arguments follow
 * unchanged, then the current transaction, user and machine name from the same call context. A few
 * methods add something: the CheckIn overloads also pass the author, Diff fills one extra slot
 * with null, and LockItems upgrades its lock source. The handler field is the only state, and
 * nothing here catches exceptions, so anything thrown reaches the caller.
 */
using System;
using System.Collections.Generic;


using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Purge;
using System.Collections;

namespace Codice.CM.Server.ExternalHandlerAdapters
{
    using Serialization = Codice.CM.Common.Serialization;
    using Tree = Codice.CM.Common.Tree;

    /// <summary>
    /// Every IItemHandler member is implemented explicitly, so these methods can be reached only
    /// through a reference typed as IItemHandler. The constructor is the only public member, and
    /// none of the methods keeps anything between calls.
    /// </summary>
    public class ItemHandlerServerAdapter : Codice.CM.Interfaces.IItemHandler
    {
        /// <summary>
        /// Takes the server-side handler that receives every forwarded call; this instance has no
        /// other collaborator.
        /// </summary>
        public ItemHandlerServerAdapter(
            Codice.CM.Interfaces.IServerItemHandler serverItemHandler)
        {
            // The handler is stored without a null check. A null passed here shows up as a
            // NullReferenceException on the first forwarded call, not at construction.
            mServerItemHandler = serverItemHandler;
        }

        /// <summary>
        /// Forwards newRule and dryRun untouched. The adapter neither parses the rule text nor
        /// branches on the flag, so both reach the server handler exactly as given.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.AddLockRule(
            RepId repId, string newRule, bool dryRun)
        {
            // C# evaluates arguments left to right, so the organization lookup runs before the
            // transaction, user and machine name are read; if the lookup throws, the later context
            // reads and the server call never happen.
            mServerItemHandler.AddLockRule(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                newRule,
                dryRun,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The segments array goes on as the caller's own reference, not a copy. The volume Guid,
        /// comment and baseFileName follow in that order before the context values.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.ArchiveData(
            RepId repId, ArchiveSegment[] segments, Guid volume,
            string comment, string baseFileName)
        {
            // Same forwarding shape as AddLockRule: organization id first, caller arguments in
            // declared order, then transaction, user and machine name.
            mServerItemHandler.ArchiveData(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, segments, volume,
                comment, baseFileName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Takes no RepId. Only mergeSource sits between the organization id and the context
        /// values, and the MergeResult comes back exactly as the server handler returns it.
        /// </summary>
        MergeResult Codice.CM.Interfaces.IItemHandler.CalculateMerge(MergeSource mergeSource)
        {
            return mServerItemHandler.CalculateMerge(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                mergeSource,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The parameter is an item id, not a revision id; it is passed with the new type and
        /// nothing here checks that the item exists.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.ChangeRevisionType(
            RepId repId,
            long itemId,
            EnumRevisionType type)
        {
            mServerItemHandler.ChangeRevisionType(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                itemId,
                type,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Unlike most methods here, both CheckIn overloads also read the author from the call
        /// context. The author goes after options and before the transaction, so a check-in carries
        /// author and user as two separate context values.
        /// </summary>
        CheckInResult Codice.CM.Interfaces.IItemHandler.CheckIn(
            RepId repId, long brId,
            Common.Tree.ChangedNode changedTree,
            CheckinSource ciSource, CheckinOptions options)
        {
            // changedTree, ciSource and options go through as the caller's references; the adapter
            // does not look inside the changed tree before the server handler sees it.
            return mServerItemHandler.CheckIn(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId,
                changedTree, ciSource, options,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// This overload differs from the one above only in passing rootRevId where that one passes
        /// changedTree; C# picks the matching server overload at compile time from the static type
        /// of that argument.
        /// </summary>
        CheckInResult Codice.CM.Interfaces.IItemHandler.CheckIn(
            RepId repId, long brId,
            long rootRevId,
            CheckinSource ciSource,
            CheckinOptions options)
        {
            return mServerItemHandler.CheckIn(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId,
                rootRevId,
                ciSource,
                options,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The bool result is passed back unchanged; the adapter gives true or false no extra
        /// meaning and does not retry on false.
        /// </summary>
        bool Codice.CM.Interfaces.IItemHandler.DeleteChangeset(
            RepId repId, long changesetId)
        {
            return mServerItemHandler.DeleteChangeset(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                changesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Passes a literal null in the slot right after flags. IItemHandler callers of Diff
        /// therefore cannot fill that server parameter; the other arguments keep their declared
        /// order.
        /// </summary>
        DiffResult Codice.CM.Interfaces.IItemHandler.Diff(
            RepId repId, long srcCsetId, long dstCsetId, DiffModifiers flags)
        {
            return mServerItemHandler.Diff(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, srcCsetId, dstCsetId, flags, null,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Both changed trees and cloakedInfo are forwarded as given, including any nulls from the
        /// caller. Nothing here checks that srcCsetId and dstCsetId match the trees passed with
        /// them.
        /// </summary>
        DiffResult Codice.CM.Interfaces.IItemHandler.DiffWithChanges(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            Common.Tree.ChangedNode srcChangedTree,
            Common.Tree.ChangedNode dstChangedTree,
            DiffModifiers flags,
            MergeCloakedInfo cloakedInfo)
        {
            return mServerItemHandler.DiffWithChanges(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, srcCsetId, dstCsetId,
                srcChangedTree, dstChangedTree, flags, cloakedInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The names list is passed by reference. An empty or null list gets no special handling
        /// here, so whatever the server handler does with it decides the packet returned.
        /// </summary>
        Serialization.DataPacket Codice.CM.Interfaces.IItemHandler.DownloadBindingsFiles(
            RepId repId, List<string> names)
        {
            return mServerItemHandler.DownloadBindingsFiles(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, names,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The purge methods below take a Guid purgeId and no RepId. The adapter stores no ids, so
        /// a caller has to keep the Guid returned here to use it with them.
        /// </summary>
        Guid Codice.CM.Interfaces.IItemHandler.RegisterPurgeRequest(
            RepId repId,
            List<PurgeFileTypeRequest> fileTypes)
        {
            return mServerItemHandler.RegisterPurgeRequest(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                fileTypes,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Purge requests are addressed only by organization and purgeId here; no repository is
        /// passed, and the bool from the server handler comes back unchanged.
        /// </summary>
        bool Codice.CM.Interfaces.IItemHandler.TryUnregisterPurgeRequest(
            Guid purgeId)
        {
            return mServerItemHandler.TryUnregisterPurgeRequest(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                purgeId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// options is forwarded as given; the PurgeReport object is returned without filtering or
        /// copying.
        /// </summary>
        PurgeReport Codice.CM.Interfaces.IItemHandler.GetPurgeReport(
            Guid purgeId, PurgeReportOptions options)
        {
            return mServerItemHandler.GetPurgeReport(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                purgeId,
                options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// start, limit and sort are passed without range checks; a negative start or a zero limit
        /// reaches the server handler unchanged, and so does null options.
        /// </summary>
        PurgeHistoryResult Codice.CM.Interfaces.IItemHandler.GetPurgeHistory(
            int start, int limit, OrderType sort, PurgeHistoryOptions options)
        {
            return mServerItemHandler.GetPurgeHistory(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                start, limit, sort, options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Returns the server handler's bool directly. A false result is not turned into an
        /// exception or retried here.
        /// </summary>
        bool Codice.CM.Interfaces.IItemHandler.TryExecutePurge(Guid purgeId)
        {
            return mServerItemHandler.TryExecutePurge(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                purgeId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The query string is forwarded verbatim, with no escaping, trimming or validation in this
        /// layer, and nothing is returned to the caller.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.ExecuteQuery(RepId repId, string query)
        {
            mServerItemHandler.ExecuteQuery(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, query,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The result is typed object, so callers must know which concrete type the server handler
        /// produces for their Query and cast it themselves.
        /// </summary>
        object Codice.CM.Interfaces.IItemHandler.ExecuteSimpleQuery(RepId repId, Query query)
        {
            return mServerItemHandler.ExecuteSimpleQuery(
               Organizations.GetOrganizationIdFromName(
                   Organizations.GetIfConfigured(),
                   CmCallContext.Current.GetOrganization()),
               repId, query,
               CmCallContext.Current.GetCurrentTransaction(),
               CmCallContext.Current.GetUser(),
               CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// repIds and queries go on as two separate arrays. Their lengths are not compared here, so
        /// two RepIds with three queries reach the server handler as they are.
        /// </summary>
        object[] Codice.CM.Interfaces.IItemHandler.ExecuteSimpleQuery(
            RepId[] repIds, Query[] queries)
        {
            return mServerItemHandler.ExecuteSimpleQuery(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repIds,
                queries,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Takes no RepId; revInfo is the only caller value, framed by the organization id and the
        /// context values.
        /// </summary>
        AnnotateNode Codice.CM.Interfaces.IItemHandler.GetAnnotate(RevisionInfo revInfo)
        {
            return mServerItemHandler.GetAnnotate(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                revInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The four identifiers repId, brId, itemId and revId are forwarded in declared order; the
        /// last three are all long, so swapping two of them would still compile.
        /// </summary>
        AnnotateNode Codice.CM.Interfaces.IItemHandler.GetAnnotateGraphForBranchDifferences(
            RepId repId, long brId, long itemId, long revId)
        {
            return mServerItemHandler.GetAnnotateGraphForBranchDifferences(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId, itemId, revId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Mirrors the branch variant above but with a changeset id in the second slot; csetId,
        /// itemId and revId are all long and keep their declared order.
        /// </summary>
        AnnotateNode Codice.CM.Interfaces.IItemHandler.GetAnnotateGraphForChangesetDifferences(
            RepId repId, long csetId, long itemId, long revId)
        {
            return mServerItemHandler.GetAnnotateGraphForChangesetDifferences(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, csetId, itemId, revId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The time window is given as UTC tick counts, not DateTime values. Nothing here checks
        /// that utcStartTicks is not after utcEndTicks.
        /// </summary>
        BranchExplorerData Codice.CM.Interfaces.IItemHandler.GetBranchExplorer(
            RepId repId, long utcStartTicks, long utcEndTicks,
            BranchExplorerOptions options)
        {
            return mServerItemHandler.GetBranchExplorer(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, utcStartTicks, utcEndTicks, options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The seven caller arguments, including the cloaking rule list and mount path, keep their
        /// declared order; cloakedRules is passed by reference, so the adapter does not copy it.
        /// </summary>
        Common.Tree.TreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetCloakedTree(
            RepId repId, long csetNumber, string cmpath,
            TreeOptions treeOptions, List<string> cloakedRules,
            string mountPath, CloakedOptions cloakedOptions)
        {
            return mServerItemHandler.GetChangesetCloakedTree(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, csetNumber, cmpath,
                treeOptions, cloakedRules,
                mountPath, cloakedOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Same argument layout as GetChangesetCloakedTree except that a RevSpec replaces the
        /// changeset number, so choosing between the two is up to the caller.
        /// </summary>
        Common.Tree.TreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
            RepId repId, RevSpec revSpec, string cmPath,
            TreeOptions treeOptions, List<string> cloakedRules,
            string mountPath, CloakedOptions cloakedOptions)
        {
            return mServerItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revSpec, cmPath,
                treeOptions, cloakedRules,
                mountPath, cloakedOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Looks a changeset up by its number. The Guid overload below shares the name, and the
        /// compiler picks between them from the static type of the second argument.
        /// </summary>
        ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetChangesetInfo(RepId repId, long csNumber)
        {
            return mServerItemHandler.GetChangesetInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, csNumber,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Guid-based lookup; the server overload is again picked at compile time, so a long passed
        /// here would never reach this path.
        /// </summary>
        ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetChangesetInfo(RepId repId, Guid csGuid)
        {
            return mServerItemHandler.GetChangesetInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, csGuid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The number-based batch takes and returns List, while the Guid-based overload below uses
        /// IList; each result passes through unchanged.
        /// </summary>
        List<ChangesetInfo> Codice.CM.Interfaces.IItemHandler.GetChangesetsInfo(
            RepId repId, List<long> csNumbers)
        {
            return mServerItemHandler.GetChangesetsInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, csNumbers,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Guid batch lookup; the csets list is forwarded by reference and its order or duplicates
        /// are left to the server handler.
        /// </summary>
        IList<ChangesetInfo> Codice.CM.Interfaces.IItemHandler.GetChangesetsInfo(
            RepId repId, IList<Guid> csets)
        {
            return mServerItemHandler.GetChangesetsInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, csets,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// cmpath and options follow repId and csetNumber. The adapter does not normalize the path
        /// string before forwarding it.
        /// </summary>
        Common.Tree.TreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetTree(
            RepId repId, long csetNumber, string cmpath, TreeOptions options)
        {
            return mServerItemHandler.GetChangesetTree(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, csetNumber, cmpath, options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Takes a revision id instead of a changeset number; nothing here resolves which changeset
        /// that revision belongs to.
        /// </summary>
        Common.Tree.TreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetTreeForRevision(
            RepId repId, long revId, TreeOptions options)
        {
            return mServerItemHandler.GetChangesetTreeForRevision(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revId, options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// RevSpec form of the revision-based tree request; the spec is forwarded unparsed.
        /// </summary>
        Common.Tree.TreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetTreeForRevisionByRevSpec(
            RepId repId, RevSpec revSpec, TreeOptions options)
        {
            return mServerItemHandler.GetChangesetTreeForRevisionByRevSpec(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revSpec, options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Takes no RepId; mergeSource and itemId are the only caller values, as in CalculateMerge.
        /// </summary>
        Common.Tree.TreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetTreeForVirtualRevision(
            MergeSource mergeSource, long itemId)
        {
            return mServerItemHandler.GetChangesetTreeForVirtualRevision(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                mergeSource, itemId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// brId is passed as given; whether a branch with no changesets yields null or an error is
        /// decided by the server handler.
        /// </summary>
        ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetFirstChangesetOnBranch(
            RepId repId, long brId)
        {
            return mServerItemHandler.GetFirstChangesetOnBranch(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// repId and itemId are forwarded together; the ItemInfo is returned as is.
        /// </summary>
        ItemInfo Codice.CM.Interfaces.IItemHandler.GetItemInfo(RepId repId, long itemId)
        {
            return mServerItemHandler.GetItemInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, itemId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Returns a SelectorContent rather than a TreeNode, unlike the changeset-based cloaked
        /// tree calls above; the cloaking arguments keep the same order as those calls.
        /// </summary>
        Tree.SelectorContent Codice.CM.Interfaces.IItemHandler.GetLastChangesetCloakedTreeOnBranch(
            RepId repId, long brId, string cmpath,
            TreeOptions treeOptions, List<string> cloakedRules,
            string mountPath, CloakedOptions cloakedOptions)
        {
            return mServerItemHandler.GetLastChangesetCloakedTreeOnBranch(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId, cmpath,
                treeOptions, cloakedRules, mountPath, cloakedOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Same shape as GetFirstChangesetOnBranch; only the server method called differs.
        /// </summary>
        ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetLastChangesetOnBranch(
            RepId repId, long brId)
        {
            return mServerItemHandler.GetLastChangesetOnBranch(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Non-cloaked counterpart of GetLastChangesetCloakedTreeOnBranch and also returns
        /// SelectorContent.
        /// </summary>
        Tree.SelectorContent Codice.CM.Interfaces.IItemHandler.GetLastChangesetTreeOnBranch(
            RepId repId, long brId, string cmpath, TreeOptions options)
        {
            return mServerItemHandler.GetLastChangesetTreeOnBranch(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId, cmpath, options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The itemIds array is passed by reference; the returned string array is handed back
        /// without any check on its length.
        /// </summary>
        string[] Codice.CM.Interfaces.IItemHandler.GetLastItemNames(RepId repId, long[] itemIds)
        {
            return mServerItemHandler.GetLastItemNames(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, itemIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Takes a repository name string, not a RepId, and forwards it unchanged; it is the only
        /// method here that identifies the repository that way.
        /// </summary>
        LockRule Codice.CM.Interfaces.IItemHandler.GetLockRule(string repname)
        {
            return mServerItemHandler.GetLockRule(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repname,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// fromUtcTicks is unsigned, so a caller cannot express a negative starting point; zero is
        /// passed like any other value.
        /// </summary>
        IList<MergeLink> Codice.CM.Interfaces.IItemHandler.GetMergeLinks(
            RepId repId, ulong fromUtcTicks)
        {
            return mServerItemHandler.GetMergeLinks(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, fromUtcTicks,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Only repId and the context values are forwarded; the adapter adds no caching of the
        /// newest changeset.
        /// </summary>
        ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetNewestChangesetForRepository(RepId repId)
        {
            return mServerItemHandler.GetNewestChangesetForRepository(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Returns the non-generic IList, so element types are not checked at compile time. size is
        /// an int passed unchanged, negative or zero included.
        /// </summary>
        IList Codice.CM.Interfaces.IItemHandler.GetNewRepositoryIds(RepId repId, int size)
        {
            return mServerItemHandler.GetNewRepositoryIds(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                size,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Same shape as the other branch queries; the result list comes back without filtering.
        /// </summary>
        IList<ChangesetInfo> Codice.CM.Interfaces.IItemHandler.GetNotMergedHeadsOnBranch(
            RepId repId, long brId)
        {
            return mServerItemHandler.GetNotMergedHeadsOnBranch(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// segment is an unsigned index; revId, dataType and segment are forwarded in that order
        /// without bounds checks.
        /// </summary>
        Serialization.DataPacket Codice.CM.Interfaces.IItemHandler.GetObjectData(
            RepId repId,
            long revId,
            EnumDataType dataType,
            ulong segment)
        {
            return mServerItemHandler.GetObjectData(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revId, dataType, segment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// objIds is forwarded by reference; the Guid array returned is not matched against the
        /// input length here.
        /// </summary>
        Guid[] Codice.CM.Interfaces.IItemHandler.GetObjectGuids(RepId repId, long[] objIds)
        {
            return mServerItemHandler.GetObjectGuids(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, objIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// revIds, types and segments go on as three separate arrays. Their lengths are not
        /// compared, so three revIds with two segments reach the server handler as they are.
        /// </summary>
        Serialization.DataPacket Codice.CM.Interfaces.IItemHandler.GetObjectsData(
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments)
        {
            return mServerItemHandler.GetObjectsData(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revIds, types, segments,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// brId is forwarded as given; the ChangesetInfo returned is passed back without checks.
        /// </summary>
        ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetParentChangesetForBranch(
            RepId repId, long brId)
        {
            return mServerItemHandler.GetParentChangesetForBranch(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Takes only repId and csetId; unlike GetChangesetTree, no path or TreeOptions are passed.
        /// </summary>
        Common.Tree.TreeNode Codice.CM.Interfaces.IItemHandler.GetPartialChangesetTree(
            RepId repId, long csetId)
        {
            return mServerItemHandler.GetPartialChangesetTree(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, csetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// directoryRevisionId is forwarded as given; the ChildItem array comes back unchanged.
        /// </summary>
        ChildItem[] Codice.CM.Interfaces.IItemHandler.GetRevisionChildren(
            RepId repId, long directoryRevisionId)
        {
            return mServerItemHandler.GetRevisionChildren(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, directoryRevisionId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Keyed by item id, not revision id; the HistoryBase array is returned as produced.
        /// </summary>
        HistoryBase[] Codice.CM.Interfaces.IItemHandler.GetRevisionHistory(
            RepId repId, long itemId)
        {
            return mServerItemHandler.GetRevisionHistory(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, itemId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Single-revision lookup; see GetRevisionsInfo for the batch form.
        /// </summary>
        RevisionInfo Codice.CM.Interfaces.IItemHandler.GetRevisionInfo(
            RepId repId, long revisionId)
        {
            return mServerItemHandler.GetRevisionInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revisionId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// objId, type and changeType go on in declared order; the adapter does not check that
        /// objId fits the given ObjectType.
        /// </summary>
        RevisionMerge[] Codice.CM.Interfaces.IItemHandler.GetRevisionMerges(
            RepId repId,
            long objId,
            ObjectType type,
            MergeChangeType changeType)
        {
            return mServerItemHandler.GetRevisionMerges(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, objId, type, changeType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The revisionIds list is passed by reference; duplicates and ordering are left to the
        /// server handler.
        /// </summary>
        List<RevisionInfo> Codice.CM.Interfaces.IItemHandler.GetRevisionsInfo(
            RepId repId, List<long> revisionIds)
        {
            return mServerItemHandler.GetRevisionsInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revisionIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// baseCsets and heads are both IList&lt;long&gt;, so swapping them would compile; they
        /// must stay in this order.
        /// </summary>
        IList<ChangesetInfo> Codice.CM.Interfaces.IItemHandler.GetUnlinkedFromBaseChangesets(
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads)
        {
            return mServerItemHandler.GetUnlinkedFromBaseChangesets(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, baseCsets, heads,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Only repId identifies the request; the list of files with sizes is returned unchanged.
        /// </summary>
        List<FileWithSize> Codice.CM.Interfaces.IItemHandler.ListBindingsFiles(RepId repId)
        {
            return mServerItemHandler.ListBindingsFiles(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// options goes through as the caller set it, unlike LockItems below, which always passes
        /// LockOptions.None.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.LockExtendedItems(
            RepId repId, ExtendedLockRepSource lockSource, LockOptions options)
        {
            mServerItemHandler.LockExtendedItems(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, lockSource, options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void Codice.CM.Interfaces.IItemHandler.LockItems(
            RepId repId, LockRepSource lockSource)
        {
            // The legacy lock source is converted by Lock.LockRepSourceUpgrader before forwarding,
            // and the call goes to the server's LockExtendedItems with LockOptions.None. The
            // conversion runs after the organization lookup, so if that lookup throws, no
            // conversion happens.
            mServerItemHandler.LockExtendedItems(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                Lock.LockRepSourceUpgrader
                    .UpgradeLockRepSourceToExtendedLockRepSource(lockSource),
                LockOptions.None,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// comment and triggersGuid are forwarded untouched; the MergeToResult comes back as is.
        /// Like CalculateMerge, it takes no RepId.
        /// </summary>
        MergeToResult Codice.CM.Interfaces.IItemHandler.MergeTo(
            MergeSource mergeSource,
            string comment,
            Guid triggersGuid)
        {
            return mServerItemHandler.MergeTo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                mergeSource,
                comment,
                triggersGuid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// changesetId and branchId are both long and keep this order; swapping them would still
        /// compile.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.MoveChangeset(
            RepId repId, long changesetId, long branchId)
        {
            mServerItemHandler.MoveChangeset(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, changesetId, branchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The revIds array is passed by reference; an empty array gets no special handling here.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.RemoveFilesData(RepId repId, long[] revIds)
        {
            mServerItemHandler.RemoveFilesData(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The adapter does not test whether the repository is empty; it forwards the unsigned tick
        /// value and leaves that check to the server handler.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.ResetRepositoryDateIfEmpty(
            RepId repId, ulong utcTimeTicks)
        {
            mServerItemHandler.ResetRepositoryDateIfEmpty(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, utcTimeTicks,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The RevSpec is forwarded unparsed and the RevisionInfo returned unchanged.
        /// </summary>
        RevisionInfo Codice.CM.Interfaces.IItemHandler.ResolveRevSpec(
            RepId repId, RevSpec spec)
        {
            return mServerItemHandler.ResolveRevSpec(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, spec,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// data and segment are forwarded for a single revision; SetObjectsData below is the array
        /// form.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.SetObjectData(
            RepId repId,
            long revId,
            BaseObjectDataInfo data,
            ulong segment)
        {
            mServerItemHandler.SetObjectData(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revId, data, segment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// revIds, data and segments are separate arrays whose lengths are not compared here; they
        /// reach the server handler as given.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.SetObjectsData(
            RepId repId,
            long[] revIds,
            BaseObjectDataInfo[] data,
            ulong[] segments)
        {
            mServerItemHandler.SetObjectsData(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, revIds, data, segments,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Takes one serialized DataPacket instead of parallel arrays; the packet is forwarded
        /// without being opened here.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.SetObjectsDataPacket(
            RepId repId, Serialization.DataPacket packet)
        {
            mServerItemHandler.SetObjectsDataPacket(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, packet,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Unlike Diff, no null slot is added after flags; cmPath sits between dstCsetId and flags.
        /// </summary>
        DiffResult Codice.CM.Interfaces.IItemHandler.SubtreeDiff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            string cmPath,
            DiffModifiers flags)
        {
            return mServerItemHandler.SubtreeDiff(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, srcCsetId, dstCsetId, cmPath, flags,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Unlike both CheckIn overloads, no author is read from the call context; problems come
        /// back as a returned CheckinException array rather than a CheckInResult.
        /// </summary>
        Tree.CheckinException[] Codice.CM.Interfaces.IItemHandler.TryCheckIn(
            RepId repId, long brId,
            Codice.CM.Common.Tree.ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options)
        {
            return mServerItemHandler.TryCheckIn(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brId, changedTree, tryCiSource, options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }


        /// <summary>
        /// revIds is forwarded by reference; nothing is returned to the caller.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.UnarchiveData(
            RepId repId,
            long[] revIds)
        {
            mServerItemHandler.UnarchiveData(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                revIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }


        /// <summary>
        /// The lockItems array, workspace Guid and lockType are forwarded in declared order after
        /// brId.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.EditLockedItems(
            RepId repId,
            long brId,
            LockRepItem[] lockItems,
            Guid wkGuid,
            EditLockType lockType)
        {
            mServerItemHandler.EditLockedItems(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                brId,
                lockItems,
                wkGuid,
                lockType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// repObjInfo is forwarded unchanged; nothing is returned to the caller.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.UpdateObject(
            RepId repId, RepObjectInfo repObjInfo)
        {
            mServerItemHandler.UpdateObject(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, repObjInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The file object, carrying its data and size, is forwarded as one argument; listing and
        /// download go through ListBindingsFiles and DownloadBindingsFiles.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.UploadBindingsFile(
            RepId repId,
            ObjectDataInfoWithSize file)
        {
            mServerItemHandler.UploadBindingsFile(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                file,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Readonly, so it can be set only in the constructor; every forwarded call above goes
        /// through this one reference.
        /// </summary>
        readonly Codice.CM.Interfaces.IServerItemHandler mServerItemHandler;
    }
}
