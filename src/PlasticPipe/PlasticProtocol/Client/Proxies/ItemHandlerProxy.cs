/*
 * Performs item, changeset, merge, lock and data operations on the client by turning each
 * interface call into one remote request. Most methods follow the same path. They build a request
 * message from the arguments and create an empty response message of the type the reply is read
 * into. They then pass both, with a PlasticMethods id, to the IInvokeMethod given at construction
 * together with the PlasticServer, and return the field the response holds once Invoke returns.
 * The server and invoker are the only state and every call shares them; nothing is kept between
 * calls, so no call order is needed. A few operations instead throw MethodNotFoundException before
 * anything is sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IItemHandler: each call is one request and response with the server.
    /// </summary>
    public class ItemHandlerProxy : IItemHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Stores the server and invoker that every later call hands to Invoke. Neither is checked
        /// for null here, so a null only shows up once the first operation runs.
        /// </summary>
        public ItemHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Sends the new rule with the dry-run flag exactly as given. No value comes back, and
        /// nothing here catches, so any exception from Invoke reaches the caller unchanged.
        /// </summary>
        void IItemHandler.AddLockRule(RepId repId, string newRule, bool dryRun)
        {
            AddLockRuleMessage request = new AddLockRuleMessage();
            request.RepId = repId;
            request.NewRule = newRule;
            request.DryRun = dryRun;

            // Invoke takes a response object even when the reply has no payload, so an empty
            // VoidMessage fills that slot in every void operation of this class.
            VoidMessage response = new VoidMessage();

            // The PlasticMethods value names the remote operation the request is sent as. The same
            // pairing of method id, request type and response type is repeated in every served
            // method below.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.AddLockRule, request, response);
        }

        /// <summary>
        /// Segments, volume Guid, comment and base file name go out in one request. The reply
        /// carries nothing, so success is only signalled by Invoke returning.
        /// </summary>
        void IItemHandler.ArchiveData(RepId repId, ArchiveSegment[] segments, Guid volume, string comment, string baseFileName)
        {
            ArchiveDataMessage request = new ArchiveDataMessage();
            request.RepId = repId;
            request.Segments = segments;
            request.Volume = volume;
            request.Comment = comment;
            request.BaseFileName = baseFileName;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ArchiveData, request, response);
        }

        /// <summary>
        /// The merge is described entirely by the MergeSource, with no separate RepId argument. The
        /// result comes back in a MergeResultResponseMessage.
        /// </summary>
        MergeResult IItemHandler.CalculateMerge(MergeSource mergeSource)
        {
            CalculateMergeMessage request = new CalculateMergeMessage();
            request.MergeSource = mergeSource;

            MergeResultResponseMessage response = new MergeResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CalculateMerge, request, response);

            // Returns whatever the response holds after Invoke returns; the proxy neither checks
            // nor transforms it.
            return response.MergeResult;
        }

        /// <summary>
        /// Sends the item id and the new revision type for that item. No value is returned.
        /// </summary>
        void IItemHandler.ChangeRevisionType(RepId repId, long itemId, EnumRevisionType type)
        {
            ChangeRevisionTypeMessage request = new ChangeRevisionTypeMessage();
            request.RepId = repId;
            request.ItemId = itemId;
            request.RevisionType = type;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ChangeRevisionType, request, response);
        }

        /// <summary>
        /// This overload sends a changed tree and goes out as CheckInChangedTree. The overload
        /// below sends only a root revision id and goes out as CheckIn; both answer with the same
        /// CheckInResult response type.
        /// </summary>
        CheckInResult IItemHandler.CheckIn(RepId repId, long brId, ChangedNode changedTree, CheckinSource ciSource, CheckinOptions options)
        {
            CheckInChangedTreeMessage request = new CheckInChangedTreeMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.ChangedTree = changedTree;
            request.CiSource = ciSource;
            request.Options = options;

            CheckInResultResponseMessage response = new CheckInResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckInChangedTree, request, response);

            return response.CheckInResult;
        }

        /// <summary>
        /// Check-in from an existing root revision id instead of a changed tree. Apart from that
        /// field and the method id, the request carries the same branch, source and options as the
        /// overload above.
        /// </summary>
        CheckInResult IItemHandler.CheckIn(RepId repId, long brId, long rootRevId, CheckinSource ciSource, CheckinOptions options)
        {
            CheckInMessage request = new CheckInMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.RootRevId = rootRevId;
            request.CiSource = ciSource;
            request.Options = options;

            CheckInResultResponseMessage response = new CheckInResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckIn, request, response);

            return response.CheckInResult;
        }

        /// <summary>
        /// Returns the bool the server answers with, read from BoolResponseMessage.Response. The
        /// proxy gives true or false no meaning of its own.
        /// </summary>
        bool IItemHandler.DeleteChangeset(RepId repId, long changesetId)
        {
            DeleteChangesetMessage request = new DeleteChangesetMessage();
            request.RepId = repId;
            request.ChangesetId = changesetId;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteChangeset, request, response);

            return response.Response;
        }

        /// <summary>
        /// Diffs two changesets by id under the given flags. The answer is a
        /// DiffResultResponseMessage, shared with DiffWithChanges.
        /// </summary>
        DiffResult IItemHandler.Diff(RepId repId, long srcCsetId, long dstCsetId, DiffModifiers flags)
        {
            DiffMessage request = new DiffMessage();
            request.RepId = repId;
            request.SrcCsetId = srcCsetId;
            request.DstCsetId = dstCsetId;
            request.Flags = flags;

            DiffResultResponseMessage response = new DiffResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.Diff, request, response);

            return response.DiffResult;
        }

        /// <summary>
        /// Like Diff, but the request also carries source and destination changed trees plus
        /// cloaked info. It goes out as DiffWithChanges and reuses the DiffResult response type.
        /// </summary>
        DiffResult IItemHandler.DiffWithChanges(RepId repId, long srcCsetId, long dstCsetId, ChangedNode srcChangedTree, ChangedNode dstChangedTree, DiffModifiers flags, MergeCloakedInfo cloakedInfo)
        {
            DiffWithChangesMessage request = new DiffWithChangesMessage();
            request.RepId = repId;
            request.SrcCsetId = srcCsetId;
            request.DstCsetId = dstCsetId;
            request.SrcChangedTree = srcChangedTree;
            request.DstChangedTree = dstChangedTree;
            request.Flags = flags;
            request.CloakedInfo = cloakedInfo;

            DiffResultResponseMessage response = new DiffResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DiffWithChanges, request, response);

            return response.DiffResult;
        }

        /// <summary>
        /// The whole list of names goes out in one request, and the answer is a single DataPacket
        /// rather than one per name.
        /// </summary>
        DataPacket IItemHandler.DownloadBindingsFiles(RepId repId, List<string> names)
        {
            DownloadBindingsFilesMessage request = new DownloadBindingsFilesMessage();
            request.RepId = repId;
            request.FileNames = names;

            DataPacketMessage response = new DataPacketMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DownloadBindingsFiles, request, response);

            return response.DataPacket;
        }

        /// <summary>
        /// The purge calls have no response messages in this protocol version: the server
        /// answers them as methods it does not serve, and so does the proxy.
        /// </summary>
        Guid IItemHandler.RegisterPurgeRequest(RepId repId, List<PurgeFileTypeRequest> fileTypes)
        {
            // Thrown before any request is built, so the server is never contacted. The
            // PlasticMethods id is cast explicitly to ushort for the exception.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.RegisterPurgeRequest);
        }

        bool IItemHandler.TryUnregisterPurgeRequest(Guid purgeId)
        {
            // Like RegisterPurgeRequest, this throws with its own method id and sends nothing, so
            // the Guid is never looked at.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.TryUnregisterPurgeRequest);
        }

        PurgeReport IItemHandler.GetPurgeReport(Guid purgeId, PurgeReportOptions options)
        {
            // Throws with the GetPurgeReport id before any message exists; the options argument is
            // not read.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.GetPurgeReport);
        }

        PurgeHistoryResult IItemHandler.GetPurgeHistory(int start, int limit, OrderType sort, PurgeHistoryOptions options)
        {
            // Throws with the GetPurgeHistory id. The paging values start and limit and the sort
            // order are not read.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.GetPurgeHistory);
        }

        bool IItemHandler.TryExecutePurge(Guid purgeId)
        {
            // Throws with the TryExecutePurge id, so a purge can never be run through this proxy.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.TryExecutePurge);
        }

        /// <summary>
        /// Sends the query text for the repository. The method returns void, so callers get no data
        /// back from it, only an exception if Invoke throws.
        /// </summary>
        void IItemHandler.ExecuteQuery(RepId repId, string query)
        {
            ExecuteQueryMessage request = new ExecuteQueryMessage();
            request.RepId = repId;
            request.Query = query;

            ExecuteQueryResultResponseMessage response = new ExecuteQueryResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteQuery, request, response);
        }

        /// <summary>
        /// The result is typed object, so the caller must know what shape the query yields and cast
        /// it.
        /// </summary>
        object IItemHandler.ExecuteSimpleQuery(RepId repId, Query query)
        {
            ExecuteSimpleQueryMessage request = new ExecuteSimpleQueryMessage();
            request.RepId = repId;
            request.Query = query;

            QueryResultResponseMessage response = new QueryResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteSimpleQuery, request, response);

            return response.QueryResult;
        }

        /// <summary>
        /// Both arrays go out in one ExecuteSimpleQueries request, and the answers come back as one
        /// object array, so several queries cost a single round trip.
        /// </summary>
        object[] IItemHandler.ExecuteSimpleQuery(RepId[] repIds, Query[] queries)
        {
            ExecuteSimpleQueriesMessage request = new ExecuteSimpleQueriesMessage();
            request.RepIds = repIds;
            request.Queries = queries;

            QueryResultArrayResponseMessage response = new QueryResultArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteSimpleQueries, request, response);

            return response.QueryResults;
        }

        /// <summary>
        /// Annotation is asked for with the RevisionInfo alone, and the annotate tree comes back as
        /// the Node of the response.
        /// </summary>
        AnnotateNode IItemHandler.GetAnnotate(RevisionInfo revInfo)
        {
            GetAnnotateMessage request = new GetAnnotateMessage();
            request.RevisionInfo = revInfo;

            AnnotateNodeResponseMessage response = new AnnotateNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAnnotate, request, response);

            return response.Node;
        }

        /// <summary>
        /// Branch variant of the annotate graph. It sends branch, item and revision ids, while the
        /// changeset variant below sends a changeset id in place of the branch id.
        /// </summary>
        AnnotateNode IItemHandler.GetAnnotateGraphForBranchDifferences(RepId repId, long brId, long itemId, long revId)
        {
            GetAnnotateGraphForBranchDifferencesMessage request = new GetAnnotateGraphForBranchDifferencesMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.ItemId = itemId;
            request.RevId = revId;

            AnnotateNodeResponseMessage response = new AnnotateNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAnnotateGraphForBranchDifferences, request, response);

            return response.Node;
        }

        /// <summary>
        /// Changeset variant of the annotate graph. It shares AnnotateNodeResponseMessage with the
        /// two annotate calls above.
        /// </summary>
        AnnotateNode IItemHandler.GetAnnotateGraphForChangesetDifferences(RepId repId, long csetId, long itemId, long revId)
        {
            GetAnnotateGraphForChangesetDifferencesMessage request = new GetAnnotateGraphForChangesetDifferencesMessage();
            request.RepId = repId;
            request.CsetId = csetId;
            request.ItemId = itemId;
            request.RevId = revId;

            AnnotateNodeResponseMessage response = new AnnotateNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAnnotateGraphForChangesetDifferences, request, response);

            return response.Node;
        }

        /// <summary>
        /// The time window is sent as UTC ticks typed long, exactly as given. No check here that
        /// start precedes end.
        /// </summary>
        BranchExplorerData IItemHandler.GetBranchExplorer(RepId repId, long utcStartTicks, long utcEndTicks, BranchExplorerOptions options)
        {
            GetBranchExplorerMessage request = new GetBranchExplorerMessage();
            request.RepId = repId;
            request.UtcStartTicks = utcStartTicks;
            request.UtcEndTicks = utcEndTicks;
            request.Options = options;

            BranchExplorerDataResponseMessage response = new BranchExplorerDataResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetBranchExplorer, request, response);

            return response.BranchExplorerData;
        }

        /// <summary>
        /// Sends the changeset number, path, tree options, cloaked rules, mount path and cloaked
        /// options, and gets back a serialized TreeNode.
        /// </summary>
        TreeNode IItemHandler.GetChangesetCloakedTree(RepId repId, long csetNumber, string cmpath, TreeOptions treeOptions, List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            GetChangesetCloakedTreeMessage request = new GetChangesetCloakedTreeMessage();
            request.RepId = repId;
            request.CsetNumber = csetNumber;
            request.CmPath = cmpath;
            request.TreeOptions = treeOptions;
            request.CloakedRules = cloakedRules;
            request.MountPath = mountPath;
            request.CloakedOptions = cloakedOptions;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetCloakedTree, request, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Same as the cloaked tree call above, but the revision is named by a RevSpec instead of a
        /// changeset number.
        /// </summary>
        TreeNode IItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(RepId repId, RevSpec revSpec, string cmPath, TreeOptions treeOptions, List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            GetChangesetCloakedTreeForRevisionByRevSpecMessage request = new GetChangesetCloakedTreeForRevisionByRevSpecMessage();
            request.RepId = repId;
            request.RevSpec = revSpec;
            request.CmPath = cmPath;
            request.TreeOptions = treeOptions;
            request.CloakedRules = cloakedRules;
            request.MountPath = mountPath;
            request.CloakedOptions = cloakedOptions;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec, request, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Looks up a changeset by number. It goes out as GetChangesetInfoByNumber, while the GUID
        /// overload below goes out as GetChangesetInfoByGuid; both read CsetInfo from the same
        /// response type.
        /// </summary>
        ChangesetInfo IItemHandler.GetChangesetInfo(RepId repId, long csNumber)
        {
            GetChangesetInfoByCsetNumberMessage request = new GetChangesetInfoByCsetNumberMessage();
            request.RepId = repId;
            request.CsetNumber = csNumber;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetInfoByNumber, request, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// GUID overload of the changeset lookup; the Guid goes into the request's GUID field.
        /// </summary>
        ChangesetInfo IItemHandler.GetChangesetInfo(RepId repId, Guid csGuid)
        {
            GetChangesetInfoByGuidMessage request = new GetChangesetInfoByGuidMessage();
            request.RepId = repId;
            request.GUID = csGuid;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetInfoByGuid, request, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// The request of changesets by number has no message in this protocol version.
        /// </summary>
        List<ChangesetInfo> IItemHandler.GetChangesetsInfo(RepId repId, List<long> csNumbers)
        {
            // Throws before sending anything, so asking for several changesets by number always
            // fails here. Only the GUID overload below reaches the server.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.GetChangesetsInfoByNumber);
        }

        /// <summary>
        /// Sends all GUIDs in one request and returns the list read from
        /// ChangesetInfoListResponseMessage.
        /// </summary>
        IList<ChangesetInfo> IItemHandler.GetChangesetsInfo(RepId repId, IList<Guid> csets)
        {
            GetChangesetsInfoByGuidMessage request = new GetChangesetsInfoByGuidMessage();
            request.RepId = repId;
            request.GUIDS = csets;

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetsInfoByGuid, request, response);

            return response.ChangesetsInfo;
        }

        /// <summary>
        /// Sends the changeset number, path and tree options, and returns the serialized TreeNode.
        /// </summary>
        TreeNode IItemHandler.GetChangesetTree(RepId repId, long csetNumber, string cmpath, TreeOptions options)
        {
            GetChangesetTreeMessage request = new GetChangesetTreeMessage();
            request.RepId = repId;
            request.CsetNumber = csetNumber;
            request.CmPath = cmpath;
            request.TreeOptions = options;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetTree, request, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Tree for the changeset given by a revision id. Note the options go into Options here,
        /// not TreeOptions as in GetChangesetTree.
        /// </summary>
        TreeNode IItemHandler.GetChangesetTreeForRevision(RepId repId, long revId, TreeOptions options)
        {
            GetChangesetTreeForRevisionMessage request = new GetChangesetTreeForRevisionMessage();
            request.RepId = repId;
            request.RevId = revId;
            request.Options = options;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetTreeForRevision, request, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Same as GetChangesetTreeForRevision, but the revision is named by a RevSpec instead of
        /// an id.
        /// </summary>
        TreeNode IItemHandler.GetChangesetTreeForRevisionByRevSpec(RepId repId, RevSpec revSpec, TreeOptions options)
        {
            GetChangesetTreeForRevisionByRevSpecMessage request = new GetChangesetTreeForRevisionByRevSpecMessage();
            request.RepId = repId;
            request.RevSpec = revSpec;
            request.Options = options;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetTreeForRevisionByRevSpec, request, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Carries a MergeSource and an item id, with no RepId argument of its own, and answers
        /// with a TreeNode like the other tree calls.
        /// </summary>
        TreeNode IItemHandler.GetChangesetTreeForVirtualRevision(MergeSource mergeSource, long itemId)
        {
            GetChangesetTreeForVirtualRevisionMessage request = new GetChangesetTreeForVirtualRevisionMessage();
            request.MergeSource = mergeSource;
            request.ItemId = itemId;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetTreeForVirtualRevision, request, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Sends only the repository and branch ids, and returns the changeset info the server
        /// picks for that branch.
        /// </summary>
        ChangesetInfo IItemHandler.GetFirstChangesetOnBranch(RepId repId, long brId)
        {
            GetFirstChangesetOnBranchMessage request = new GetFirstChangesetOnBranchMessage();
            request.RepId = repId;
            request.BranchId = brId;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetFirstChangesetOnBranch, request, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// Sends repository and item ids, and returns the ItemInfo read from the response.
        /// </summary>
        ItemInfo IItemHandler.GetItemInfo(RepId repId, long itemId)
        {
            GetItemInfoMessage request = new GetItemInfoMessage();
            request.RepId = repId;
            request.ItemId = itemId;

            ItemInfoResponseMessage response = new ItemInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetItemInfo, request, response);

            return response.ItemInfo;
        }

        /// <summary>
        /// Unlike the changeset tree calls, this one answers with a SelectorContent, read from
        /// SerializedSelectorContentResponseMessage, instead of a TreeNode.
        /// </summary>
        SelectorContent IItemHandler.GetLastChangesetCloakedTreeOnBranch(RepId repId, long brId, string cmpath, TreeOptions treeOptions, List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            GetLastChangesetCloakedTreeOnBranchMessage request = new GetLastChangesetCloakedTreeOnBranchMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.CmPath = cmpath;
            request.TreeOptions = treeOptions;
            request.CloakedRules = cloakedRules;
            request.MountPath = mountPath;
            request.CloakedOptions = cloakedOptions;

            SerializedSelectorContentResponseMessage response = new SerializedSelectorContentResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLastChangesetCloakedTreeOnBranch, request, response);

            return response.SelectorContent;
        }

        /// <summary>
        /// Same request shape as GetFirstChangesetOnBranch, sent under the GetLastChangesetOnBranch
        /// id.
        /// </summary>
        ChangesetInfo IItemHandler.GetLastChangesetOnBranch(RepId repId, long brId)
        {
            GetLastChangesetOnBranchMessage request = new GetLastChangesetOnBranchMessage();
            request.RepId = repId;
            request.BranchId = brId;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLastChangesetOnBranch, request, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// Non-cloaked counterpart of the call above; it also answers with a SelectorContent.
        /// </summary>
        SelectorContent IItemHandler.GetLastChangesetTreeOnBranch(RepId repId, long brId, string cmpath, TreeOptions options)
        {
            GetLastChangesetTreeOnBranchMessage request = new GetLastChangesetTreeOnBranchMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.CmPath = cmpath;
            request.TreeOptions = options;

            SerializedSelectorContentResponseMessage response = new SerializedSelectorContentResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLastChangesetTreeOnBranch, request, response);

            return response.SelectorContent;
        }

        /// <summary>
        /// All item ids go out in one request, and a string array comes back read from
        /// StringArrayResponseMessage.Response.
        /// </summary>
        string[] IItemHandler.GetLastItemNames(RepId repId, long[] itemIds)
        {
            GetLastItemNamesMessage request = new GetLastItemNamesMessage();
            request.RepId = repId;
            request.ItemIds = itemIds;

            StringArrayResponseMessage response = new StringArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLastItemNames, request, response);

            return response.Response;
        }

        /// <summary>
        /// One of the calls keyed by a repository name string instead of a RepId.
        /// </summary>
        LockRule IItemHandler.GetLockRule(string repname)
        {
            GetLockRuleMessage request = new GetLockRuleMessage();
            request.RepName = repname;

            LockRuleResponseMessage response = new LockRuleResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLockRule, request, response);

            return response.LockRule;
        }

        /// <summary>
        /// The start point is sent as UTC ticks typed ulong, unlike the long ticks of
        /// GetBranchExplorer.
        /// </summary>
        IList<MergeLink> IItemHandler.GetMergeLinks(RepId repId, ulong fromUtcTicks)
        {
            GetMergeLinksMessage request = new GetMergeLinksMessage();
            request.RepId = repId;
            request.FromUtcTicks = fromUtcTicks;

            MergeLinkListResponseMessage response = new MergeLinkListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMergeLinks, request, response);

            return response.MergeLinks;
        }

        /// <summary>
        /// Needs only the repository id and returns a single ChangesetInfo.
        /// </summary>
        ChangesetInfo IItemHandler.GetNewestChangesetForRepository(RepId repId)
        {
            GetNewestChangesetForRepositoryMessage request = new GetNewestChangesetForRepositoryMessage();
            request.RepId = repId;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetNewestChangesetForRepository, request, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// The requested count is sent as given, and the answer is a non-generic IList, so callers
        /// must cast its elements.
        /// </summary>
        IList IItemHandler.GetNewRepositoryIds(RepId repId, int size)
        {
            GetNewRepositoryIdsMessage request = new GetNewRepositoryIdsMessage();
            request.RepId = repId;
            request.Size = size;

            NewRepositoryIdsResponseMessage response = new NewRepositoryIdsResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetNewRepositoryIds, request, response);

            return response.NewRepositoryIds;
        }

        /// <summary>
        /// Returns a list of changeset infos for the branch, read from the same list response type
        /// as GetChangesetsInfo.
        /// </summary>
        IList<ChangesetInfo> IItemHandler.GetNotMergedHeadsOnBranch(RepId repId, long brId)
        {
            GetNotMergedHeadsOnBranchMessage request = new GetNotMergedHeadsOnBranchMessage();
            request.RepId = repId;
            request.BranchId = brId;

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetNotMergedHeadsOnBranch, request, response);

            return response.ChangesetsInfo;
        }

        /// <summary>
        /// The revision id is sent in the request's ObjId field, with the data type and segment
        /// number as given. The data comes back as one DataPacket.
        /// </summary>
        DataPacket IItemHandler.GetObjectData(RepId repId, long revId, EnumDataType dataType, ulong segment)
        {
            GetObjectDataMessage request = new GetObjectDataMessage();
            request.RepId = repId;
            request.ObjId = revId;
            request.DataType = dataType;
            request.Segment = segment;

            DataPacketMessage response = new DataPacketMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetObjectData, request, response);

            return response.DataPacket;
        }

        /// <summary>
        /// Sends an array of object ids in one request and returns the Guid array read from
        /// GuidArrayResponseMessage.
        /// </summary>
        Guid[] IItemHandler.GetObjectGuids(RepId repId, long[] objIds)
        {
            GetObjectGuidsMessage request = new GetObjectGuidsMessage();
            request.RepId = repId;
            request.ObjIds = objIds;

            GuidArrayResponseMessage response = new GuidArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetObjectGuids, request, response);

            return response.GUIDs;
        }

        /// <summary>
        /// Revision ids, data types and segments go out as three separate arrays in one request,
        /// and the proxy does not compare their lengths. The answer is a single DataPacket for all
        /// of them.
        /// </summary>
        DataPacket IItemHandler.GetObjectsData(RepId repId, long[] revIds, EnumDataType[] types, ulong[] segments)
        {
            GetObjectsDataMessage request = new GetObjectsDataMessage();
            request.RepId = repId;
            request.RevIds = revIds;
            request.Types = types;
            request.Segments = segments;

            DataPacketMessage response = new DataPacketMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetObjectsData, request, response);

            return response.DataPacket;
        }

        /// <summary>
        /// Same request shape as the other branch lookups, sent under the
        /// GetParentChangesetForBranch id.
        /// </summary>
        ChangesetInfo IItemHandler.GetParentChangesetForBranch(RepId repId, long brId)
        {
            GetParentChangesetForBranchMessage request = new GetParentChangesetForBranchMessage();
            request.RepId = repId;
            request.BranchId = brId;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetParentChangesetForBranch, request, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// Takes a changeset id rather than a changeset number, and returns a serialized TreeNode.
        /// </summary>
        TreeNode IItemHandler.GetPartialChangesetTree(RepId repId, long csetId)
        {
            GetPartialChangesetTreeMessage request = new GetPartialChangesetTreeMessage();
            request.RepId = repId;
            request.CsetId = csetId;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetPartialChangesetTree, request, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Sends a directory revision id and returns the ChildItem array from the response.
        /// </summary>
        ChildItem[] IItemHandler.GetRevisionChildren(RepId repId, long directoryRevisionId)
        {
            GetRevisionChildrenMessage request = new GetRevisionChildrenMessage();
            request.RepId = repId;
            request.DirectoryRevisionId = directoryRevisionId;

            ChildItemArrayResponseMessage response = new ChildItemArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRevisionChildren, request, response);

            return response.ChildItems;
        }

        /// <summary>
        /// Sends an item id and returns its history as a HistoryBase array.
        /// </summary>
        HistoryBase[] IItemHandler.GetRevisionHistory(RepId repId, long itemId)
        {
            GetRevisionHistoryMessage request = new GetRevisionHistoryMessage();
            request.RepId = repId;
            request.ItemId = itemId;

            HistoryBaseArrayResponseMessage response = new HistoryBaseArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRevisionHistory, request, response);

            return response.History;
        }

        /// <summary>
        /// Single-revision lookup. It shares RevisionInfoResponseMessage with ResolveRevSpec.
        /// </summary>
        RevisionInfo IItemHandler.GetRevisionInfo(RepId repId, long revisionId)
        {
            GetRevisionInfoMessage request = new GetRevisionInfoMessage();
            request.RepId = repId;
            request.RevisionId = revisionId;

            RevisionInfoResponseMessage response = new RevisionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRevisionInfo, request, response);

            return response.RevisionInfo;
        }

        /// <summary>
        /// The object type and merge change type go out with the object id. Merges come back as a
        /// RevisionMerge array.
        /// </summary>
        RevisionMerge[] IItemHandler.GetRevisionMerges(RepId repId, long objId, ObjectType type, MergeChangeType changeType)
        {
            GetRevisionMergesMessage request = new GetRevisionMergesMessage();
            request.RepId = repId;
            request.ObjId = objId;
            request.ObjectType = type;
            request.MergeChangeType = changeType;

            SerializedRevisionMergesResponseMessage response = new SerializedRevisionMergesResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRevisionMerges, request, response);

            return response.RevisionMerges;
        }

        /// <summary>
        /// Batch form of GetRevisionInfo. All ids go in one request and a list comes back read from
        /// RevisionInfoArrayResponseMessage.
        /// </summary>
        List<RevisionInfo> IItemHandler.GetRevisionsInfo(RepId repId, List<long> revisionIds)
        {
            GetRevisionsInfoMessage request = new GetRevisionsInfoMessage();
            request.RepId = repId;
            request.RevisionIds = revisionIds;

            RevisionInfoArrayResponseMessage response = new RevisionInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRevisionsInfo, request, response);

            return response.RevisionInfos;
        }

        /// <summary>
        /// Both the base changeset list and the head list go out in one request, and the answer is
        /// a changeset info list.
        /// </summary>
        IList<ChangesetInfo> IItemHandler.GetUnlinkedFromBaseChangesets(RepId repId, IList<long> baseCsets, IList<long> heads)
        {
            GetUnlinkedFromBaseChangesetMessage request = new GetUnlinkedFromBaseChangesetMessage();
            request.RepId = repId;
            request.BaseCsets = baseCsets;
            request.Heads = heads;

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetUnlinkedFromBaseChangesets, request, response);

            return response.ChangesetsInfo;
        }

        /// <summary>
        /// The listing of bindings files has no request message in this protocol version.
        /// </summary>
        List<FileWithSize> IItemHandler.ListBindingsFiles(RepId repId)
        {
            // Throws before anything is sent. Uploading and downloading bindings files do go
            // through this proxy, but listing them does not.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.ListBindingsFiles);
        }

        /// <summary>
        /// Locking sends a LockRepSource; the extended source has no message in this protocol
        /// version.
        /// </summary>
        void IItemHandler.LockExtendedItems(RepId repId, ExtendedLockRepSource lockSource, LockOptions options)
        {
            // Throws before anything is sent, so the lock source and options are never read. Only
            // the LockRepSource overload below reaches the server.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.LockItems);
        }

        /// <summary>
        /// Sends the LockRepSource under the LockItems id. No value comes back.
        /// </summary>
        void IItemHandler.LockItems(RepId repId, LockRepSource lockSource)
        {
            LockItemsMessage request = new LockItemsMessage();
            request.RepId = repId;
            request.LockSource = lockSource;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.LockItems, request, response);
        }

        /// <summary>
        /// Sends the merge source with a comment and the triggers Guid, and returns the
        /// MergeToResult read from the response.
        /// </summary>
        MergeToResult IItemHandler.MergeTo(MergeSource mergeSource, string comment, Guid triggersGuid)
        {
            MergeToMessage request = new MergeToMessage();
            request.MergeSource = mergeSource;
            request.Comment = comment;
            request.TriggersGuid = triggersGuid;

            MergeToResultResponseMessage response = new MergeToResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.MergeTo, request, response);

            return response.MergeToResult;
        }

        /// <summary>
        /// Sends the changeset id and the target branch id. Nothing is returned.
        /// </summary>
        void IItemHandler.MoveChangeset(RepId repId, long changesetId, long branchId)
        {
            MoveChangesetMessage request = new MoveChangesetMessage();
            request.RepId = repId;
            request.ChangesetId = changesetId;
            request.BranchId = branchId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.MoveChangeset, request, response);
        }

        /// <summary>
        /// The revision ids go into the request's ObjIds field, and the reply is empty.
        /// </summary>
        void IItemHandler.RemoveFilesData(RepId repId, long[] revIds)
        {
            RemoveFilesDataMessage request = new RemoveFilesDataMessage();
            request.RepId = repId;
            request.ObjIds = revIds;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RemoveFilesData, request, response);
        }

        /// <summary>
        /// Only the repository id and ticks are sent. Whether the repository counts as empty is
        /// decided on the far side of Invoke, not here.
        /// </summary>
        void IItemHandler.ResetRepositoryDateIfEmpty(RepId repId, ulong utcTimeTicks)
        {
            ResetRepositoryDateIfEmptyMessage request = new ResetRepositoryDateIfEmptyMessage();
            request.RepId = repId;
            request.UtcTimeTicks = utcTimeTicks;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ResetRepositoryDateIfEmpty, request, response);
        }

        /// <summary>
        /// Resolves a RevSpec to a RevisionInfo, read from the same response type as
        /// GetRevisionInfo.
        /// </summary>
        RevisionInfo IItemHandler.ResolveRevSpec(RepId repId, RevSpec spec)
        {
            ResolveRevSpecMessage request = new ResolveRevSpecMessage();
            request.RepId = repId;
            request.Spec = spec;

            RevisionInfoResponseMessage response = new RevisionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ResolveRevSpec, request, response);

            return response.RevisionInfo;
        }

        /// <summary>
        /// The revision id goes into ObjId alongside the data and segment number. No value comes
        /// back.
        /// </summary>
        void IItemHandler.SetObjectData(RepId repId, long revId, BaseObjectDataInfo data, ulong segment)
        {
            SetObjectDataMessage request = new SetObjectDataMessage();
            request.RepId = repId;
            request.ObjId = revId;
            request.Data = data;
            request.Segment = segment;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetObjectData, request, response);
        }

        /// <summary>
        /// Batch form of SetObjectData. The id, data and segment arrays go out as given in one
        /// request, with no length check here.
        /// </summary>
        void IItemHandler.SetObjectsData(RepId repId, long[] revIds, BaseObjectDataInfo[] data, ulong[] segments)
        {
            SetObjectsDataMessage request = new SetObjectsDataMessage();
            request.RepId = repId;
            request.ObjIds = revIds;
            request.Data = data;
            request.Segments = segments;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetObjectsData, request, response);
        }

        /// <summary>
        /// Sends a whole DataPacket in the request's Data field, in contrast to the per-object
        /// arrays of SetObjectsData.
        /// </summary>
        void IItemHandler.SetObjectsDataPacket(RepId repId, DataPacket packet)
        {
            SetObjectsDataPacketMessage request = new SetObjectsDataPacketMessage();
            request.RepId = repId;
            request.Data = packet;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetObjectsDataPacket, request, response);
        }

        /// <summary>
        /// The subtree diff has no request message in this protocol version.
        /// </summary>
        DiffResult IItemHandler.SubtreeDiff(RepId repId, long srcCsetId, long dstCsetId, string cmPath, DiffModifiers flags)
        {
            // Throws before anything is sent. Diff and DiffWithChanges above are the diff calls
            // that reach the server.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.SubtreeDiff);
        }

        /// <summary>
        /// Unlike CheckIn, this returns an array of CheckinException read from the response rather
        /// than a CheckInResult.
        /// </summary>
        CheckinException[] IItemHandler.TryCheckIn(RepId repId, long brId, ChangedNode changedTree, TryCheckinSource tryCiSource, TryCheckinOptions options)
        {
            TryCheckInMessage request = new TryCheckInMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.ChangedTree = changedTree;
            request.TryCiSource = tryCiSource;
            request.Options = options;

            CheckInExceptionArrayResponseMessage response = new CheckInExceptionArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.TryCheckIn, request, response);

            return response.CheckInExceptionArray;
        }

        /// <summary>
        /// Sends the revision ids in the request's RevIds field. Nothing is returned.
        /// </summary>
        void IItemHandler.UnarchiveData(RepId repId, long[] revIds)
        {
            UnarchiveDataMessage request = new UnarchiveDataMessage();
            request.RepId = repId;
            request.RevIds = revIds;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UnarchiveData, request, response);
        }

        /// <summary>
        /// Sends the branch id, the lock items, the workspace Guid and the edit lock type in one
        /// request, with an empty reply.
        /// </summary>
        void IItemHandler.EditLockedItems(RepId repId, long brId, LockRepItem[] lockItems, Guid wkGuid, EditLockType lockType)
        {
            EditLockedItemsMessage request = new EditLockedItemsMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.LockItems = lockItems;
            request.WorkspaceGuid = wkGuid;
            request.EditLockType = lockType;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.EditLockedItems, request, response);
        }

        /// <summary>
        /// Sends the RepObjectInfo for the repository, and the reply carries no value.
        /// </summary>
        void IItemHandler.UpdateObject(RepId repId, RepObjectInfo repObjInfo)
        {
            UpdateObjectMessage request = new UpdateObjectMessage();
            request.RepId = repId;
            request.RepObjectInfo = repObjInfo;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateObject, request, response);
        }

        /// <summary>
        /// Uploads one file per call, while DownloadBindingsFiles fetches several by name in one
        /// call.
        /// </summary>
        void IItemHandler.UploadBindingsFile(RepId repId, ObjectDataInfoWithSize file)
        {
            UploadBindingsFileMessage request = new UploadBindingsFileMessage();
            request.RepId = repId;
            request.File = file;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UploadBindingsFile, request, response);
        }

        /// <summary>
        /// Returns the same invoker given to the constructor, so code holding this object as an
        /// IPlasticProtocolProxy can reach the invoker the operations use.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Target server passed to every Invoke call. It is readonly, so it is fixed for the
        /// proxy's whole life.
        /// </summary>
        readonly PlasticServer mServer;
        /// <summary>
        /// Invoker used by every served operation and exposed through GetInvokeMethod. It is set
        /// once in the constructor.
        /// </summary>
        readonly IInvokeMethod mInvokeMethod;
    }
}
