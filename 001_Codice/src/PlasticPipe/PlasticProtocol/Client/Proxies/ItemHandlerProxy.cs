using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Proxy that turns each IItemHandler call into one request/response exchange with mServer over
    /// mInvokeMethod. Every method builds a request message, pairs it with an empty response
    /// message of the type the server's reply is read into, calls InvokeMethod, and then returns a
    /// field from that response. The request type, the PlasticMethods entry and the response type
    /// must match what the server expects for that method.
    /// </summary>
    public class ItemHandlerProxy : IItemHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Both references are stored as given and not checked here. Every call made later goes to
        /// this server over this transport, so a null here only shows up at the first remote call.
        /// </summary>
        public ItemHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region IItemHandler Members

        void IItemHandler.ArchiveData(long repId, ArchiveSegment[] segments, System.Guid volume, string comment, string baseFileName)
        {
            ArchiveDataMessage request = new ArchiveDataMessage();
            request.RepId = repId;
            request.Segments = segments;
            request.Volume = volume;
            request.Comment = comment;
            request.BaseFileName = baseFileName;

            VoidMessage response = new VoidMessage();

            // The VoidMessage is passed only so the transport has somewhere to read the reply. No
            // value comes back, so the call returns once InvokeMethod returns.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ArchiveData, request, response);
        }

        /// <summary>
        /// The whole merge source is sent and the server computes the merge; the result is whatever
        /// the reply holds in MergeResult.
        /// </summary>
        MergeResult IItemHandler.CalculateMerge(SerializedMergeSource mergeSource)
        {
            CalculateMergeMessage request = new CalculateMergeMessage();
            request.MergeSource = mergeSource;

            MergeResultResponseMessage response = new MergeResultResponseMessage();

            // The response object must exist before the call, because InvokeMethod fills it in
            // place rather than returning a new one.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CalculateMerge, request, response);

            return response.MergeResult;
        }

        void IItemHandler.ChangeRevisionType(long repId, long itemId, EnumRevisionType type)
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
        /// This overload identifies the tree to check in by its root revision id. The overload
        /// below sends a changed tree instead, and each uses its own PlasticMethods entry and
        /// request type.
        /// </summary>
        CheckInResult IItemHandler.CheckIn(long repId, long brId, long rootRevId, CheckinSource ciSource)
        {
            CheckInMessage request = new CheckInMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.RootRevId = rootRevId;
            request.CiSource = ciSource;

            CheckInResultResponseMessage response = new CheckInResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckIn, request, response);

            return response.CheckInResult;
        }

        /// <summary>
        /// Uses PlasticMethods.CheckInChangedTree rather than CheckIn. Reusing the other method id
        /// with this message type would send a request the server reads as the wrong shape.
        /// </summary>
        CheckInResult IItemHandler.CheckIn(long repId, long brId, SerializedTreeChangedNode changedTree, CheckinSource ciSource)
        {
            CheckInChangedTreeMessage request = new CheckInChangedTreeMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.ChangedTree = changedTree;
            request.CiSource = ciSource;

            CheckInResultResponseMessage response = new CheckInResultResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckInChangedTree, request, response);

            return response.CheckInResult;
        }

        /// <summary>
        /// The bool is the server's answer, read from BoolResponseMessage.Response.
        /// </summary>
        bool IItemHandler.DeleteChangeset(long repId, long changesetId)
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
        /// The two changesets are identified by id, and flags go through unchanged as DiffModifiers
        /// to shape the server's diff.
        /// </summary>
        DiffResult IItemHandler.Diff(long repId, long srcCsetId, long dstCsetId, DiffModifiers flags)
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
        /// The query is sent as a raw string, and the result comes back untyped as object, so
        /// callers must know what the query yields.
        /// </summary>
        object IItemHandler.ExecuteQuery(long repId, string query)
        {
            ExecuteQueryMessage request = new ExecuteQueryMessage();
            request.RepId = repId;
            request.Query = query;

            ExecuteQueryResultResponseMessage response = new ExecuteQueryResultResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteQuery, request, response);

            return response.QueryResult;
        }

        /// <summary>
        /// This overload batches several structured queries against several repositories in one
        /// round trip and returns one result array. The single-repository overload below uses a
        /// different method id and a different response type.
        /// </summary>
        object[] IItemHandler.ExecuteSimpleQuery(LongArray repIds, Query[] queries)
        {
            ExecuteSimpleQueriesMessage request = new ExecuteSimpleQueriesMessage();
            request.RepIds = repIds;
            request.Queries = queries;

            QueryResultArrayResponseMessage response = new QueryResultArrayResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteSimpleQueries, request, response);

            return response.QueryResults;
        }

        object IItemHandler.ExecuteSimpleQuery(long repId, Query query)
        {
            ExecuteSimpleQueryMessage request = new ExecuteSimpleQueryMessage();
            request.RepId = repId;
            request.Query = query;

            QueryResultResponseMessage response = new QueryResultResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteSimpleQuery, request, response);

            return response.QueryResult;
        }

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
        /// Looks up a changeset by its Guid. The overload below looks it up by changeset number,
        /// and each uses a separate PlasticMethods entry.
        /// </summary>
        ChangesetInfo IItemHandler.GetChangesetInfo(long repId, System.Guid csGuid)
        {
            GetChangesetInfoByGuidMessage request = new GetChangesetInfoByGuidMessage();
            request.RepId = repId;
            request.GUID = csGuid;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetInfoByGuid, request, response);

            return response.CsetInfo;
        }

        ChangesetInfo IItemHandler.GetChangesetInfo(long repId, long csNumber)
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
        /// All Guids travel in one request and one list comes back, which avoids one round trip per
        /// changeset.
        /// </summary>
        IList<ChangesetInfo> IItemHandler.GetChangesetsInfo(long repId, IList<System.Guid> csets)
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
        /// cmpath and options are forwarded so the server can limit which part of the tree it
        /// returns.
        /// </summary>
        SerializedTreeNode IItemHandler.GetChangesetTree(long repId, long csetNumber, string cmpath, TreeOptions options)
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

        SerializedTreeNode IItemHandler.GetChangesetTreeForRevision(long repId, long revId, TreeOptions options)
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
        /// A virtual revision has no stored id, so the merge source itself is sent for the server
        /// to compute the tree from, along with the item id.
        /// </summary>
        SerializedTreeNode IItemHandler.GetChangesetTreeForVirtualRevision(SerializedMergeSource mergeSource, long itemId)
        {
            GetChangesetTreeForVirtualRevisionMessage request = new GetChangesetTreeForVirtualRevisionMessage();
            request.MergeSource = mergeSource;
            request.ItemId = itemId;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetTreeForVirtualRevision, request, response);

            return response.TreeNode;
        }

        ChangesetInfo IItemHandler.GetFirstChangesetOnBranch(long repId, long brId)
        {
            GetFirstChangesetOnBranchMessage request = new GetFirstChangesetOnBranchMessage();
            request.RepId = repId;
            request.BranchId = brId;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetFirstChangesetOnBranch, request, response);

            return response.CsetInfo;
        }

        ItemInfo IItemHandler.GetItemInfo(long repId, long itemId)
        {
            GetItemInfoMessage request = new GetItemInfoMessage();
            request.RepId = repId;
            request.ItemId = itemId;

            ItemInfoResponseMessage response = new ItemInfoResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetItemInfo, request, response);

            return response.ItemInfo;
        }

        ChangesetInfo IItemHandler.GetLastChangesetOnBranch(long repId, long brId)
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
        /// Unlike the other tree calls, the reply here is read as SerializedSelectorContent rather
        /// than SerializedTreeNode.
        /// </summary>
        SerializedSelectorContent IItemHandler.GetLastChangesetTreeOnBranch(long repId, long brId, string cmpath, TreeOptions options)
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

        string[] IItemHandler.GetLastItemNames(long repId, LongArray itemIds)
        {
            GetLastItemNamesMessage request = new GetLastItemNamesMessage();
            request.RepId = repId;
            request.ItemIds = itemIds;

            StringArrayResponseMessage response = new StringArrayResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLastItemNames, request, response);

            return response.Response;
        }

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
        /// fromUtcTicks is an unsigned tick count in UTC; merge links are requested relative to
        /// that point in time.
        /// </summary>
        IList<MergeLink> IItemHandler.GetMergeLinks(long repId, ulong fromUtcTicks)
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
        /// size is the number of ids requested in one call. The reply comes back as a non-generic
        /// IList.
        /// </summary>
        IList IItemHandler.GetNewRepositoryIds(long repId, int size)
        {
            GetNewRepositoryIdsMessage request = new GetNewRepositoryIdsMessage();
            request.RepId = repId;
            request.Size = size;

            NewRepositoryIdsResponseMessage response = new NewRepositoryIdsResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetNewRepositoryIds, request, response);

            return response.NewRepositoryIds;
        }

        IList<ChangesetInfo> IItemHandler.GetNotMergedHeadsOnBranch(long repId, long brId)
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
        /// Object data is fetched one segment at a time. The caller chooses the segment index and
        /// the data type, and the reply is a single DataPacket.
        /// </summary>
        DataPacket IItemHandler.GetObjectData(long repId, long objId, EnumDataType dataType, ulong segment)
        {
            GetObjectDataMessage request = new GetObjectDataMessage();
            request.RepId = repId;
            request.ObjId = objId;
            request.DataType = dataType;
            request.Segment = segment;

            DataPacketMessage response = new DataPacketMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetObjectData, request, response);

            return response.DataPacket;
        }

        System.Guid[] IItemHandler.GetObjectGuids(long repId, LongArray objIds)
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
        /// This is the batched form of GetObjectData. revIds, types and segments are sent as
        /// parallel collections, and all the data comes back in one DataPacket.
        /// </summary>
        DataPacket IItemHandler.GetObjectsData(long repId, LongArray revIds, EnumDataType[] types, ULongArray segments)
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

        ChangesetInfo IItemHandler.GetParentChangesetForBranch(long repId, long brId)
        {
            GetParentChangesetForBranchMessage request = new GetParentChangesetForBranchMessage();
            request.RepId = repId;
            request.BranchId = brId;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetParentChangesetForBranch, request, response);

            return response.CsetInfo;
        }

        SerializedTreeNode IItemHandler.GetPartialChangesetTree(long repId, long csetId)
        {
            GetPartialChangesetTreeMessage request = new GetPartialChangesetTreeMessage();
            request.RepId = repId;
            request.CsetId = csetId;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetPartialChangesetTree, request, response);

            return response.TreeNode;
        }

        object IItemHandler.GetReleaseDiagramInfo(long repId, long utcStartTicks, long utcEndTicks, int stage)
        {
            return null;
        }

        /// <summary>
        /// Unlike its neighbours this method is public on the class, not an explicit IItemHandler
        /// implementation, so it can be called without casting to the interface. The start and end
        /// are given as UTC ticks.
        /// </summary>
        public BranchExplorerData GetBranchExplorer(long repId, long utcStartTicks, long utcEndTicks)
        {
            GetBranchExplorerMessage request = new GetBranchExplorerMessage();
            request.RepId = repId;
            request.UtcStartTicks = utcStartTicks;
            request.UtcEndTicks = utcEndTicks;

            BranchExplorerDataResponseMessage response = new BranchExplorerDataResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetBranchExplorer, request, response);

            return response.BranchExplorerData;
        }

        ChildItem[] IItemHandler.GetRevisionChildren(long repId, long directoryRevisionId)
        {
            GetRevisionChildrenMessage request = new GetRevisionChildrenMessage();
            request.RepId = repId;
            request.DirectoryRevisionId = directoryRevisionId;

            ChildItemArrayResponseMessage response = new ChildItemArrayResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRevisionChildren, request, response);

            return response.ChildItems;
        }

        HistoryBase[] IItemHandler.GetRevisionHistory(long repId, long itemId)
        {
            GetRevisionHistoryMessage request = new GetRevisionHistoryMessage();
            request.RepId = repId;
            request.ItemId = itemId;

            HistoryBaseArrayResponseMessage response = new HistoryBaseArrayResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRevisionHistory, request, response);

            return response.History;
        }

        RevisionInfo IItemHandler.GetRevisionInfo(long repId, long revisionId)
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
        /// The object is named by id plus ObjectType, and MergeChangeType narrows which merges the
        /// server reports.
        /// </summary>
        SerializedRevisionMerges IItemHandler.GetRevisionMerges(long repId, long objId, ObjectType type, MergeChangeType changeType)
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
        /// Uses the same request fields and response type as GetRevisionHistory, but a different
        /// method id, GetRevisionTree.
        /// </summary>
        HistoryBase[] IItemHandler.GetRevisionTree(long repId, long itemId)
        {
            GetRevisionTreeMessage request = new GetRevisionTreeMessage();
            request.RepId = repId;
            request.ItemId = itemId;

            HistoryBaseArrayResponseMessage response = new HistoryBaseArrayResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRevisionTree, request, response);

            return response.History;
        }

        /// <summary>
        /// Both lists are sent as they are, and the server decides which changesets are not linked
        /// to the given bases.
        /// </summary>
        IList<ChangesetInfo> IItemHandler.GetUnlinkedFromBaseChangesets(long repId, IList<long> baseCsets, IList<long> heads)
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
        /// The comment travels with the merge source so the server can record it with the merge it
        /// performs.
        /// </summary>
        MergeToResult IItemHandler.MergeTo(SerializedMergeSource mergeSource, string comment)
        {
            MergeToMessage request = new MergeToMessage();
            request.MergeSource = mergeSource;
            request.Comment = comment;

            MergeToResultResponseMessage response = new MergeToResultResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.MergeTo, request, response);

            return response.MergeToResult;
        }

        void IItemHandler.Obliterate(long repId, LongArray itemIds)
        {
            throw new System.NotImplementedException("Obliterate method is not called from the client.");
        }

        /// <summary>
        /// The interface method is RemoveObjectsData, but the message and method id are
        /// RemoveFilesData. Both must stay paired as shown.
        /// </summary>
        void IItemHandler.RemoveObjectsData(long repId, LongArray objIds)
        {
            RemoveFilesDataMessage request = new RemoveFilesDataMessage();
            request.RepId = repId;
            request.ObjIds = objIds;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RemoveFilesData, request, response);
        }

        /// <summary>
        /// The name says the server only acts when the repository is empty; this side sends the
        /// request unconditionally.
        /// </summary>
        void IItemHandler.ResetRepositoryDateIfEmpty(long repId, ulong utcTimeTicks)
        {
            ResetRepositoryDateIfEmptyMessage request = new ResetRepositoryDateIfEmptyMessage();
            request.RepId = repId;
            request.UtcTimeTicks = utcTimeTicks;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ResetRepositoryDateIfEmpty, request, response);
        }

        RevisionInfo IItemHandler.ResolveRevSpec(long repId, RevSpec spec)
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
        /// Upload counterpart of GetObjectData: one object's data for one segment index per call.
        /// </summary>
        void IItemHandler.SetObjectData(long repId, long objId, BaseObjectDataInfo data, ulong segment)
        {
            SetObjectDataMessage request = new SetObjectDataMessage();
            request.RepId = repId;
            request.ObjId = objId;
            request.Data = data;
            request.Segment = segment;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetObjectData, request, response);
        }

        /// <summary>
        /// objId, data and segment are parallel collections sent in one request and are not
        /// compared for length here.
        /// </summary>
        void IItemHandler.SetObjectsData(long repId, LongArray objId, BaseObjectDataInfo[] data, ULongArray segment)
        {
            SetObjectsDataMessage request = new SetObjectsDataMessage();
            request.RepId = repId;
            request.ObjIds = objId;
            request.Data = data;
            request.Segments = segment;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetObjectsData, request, response);
        }

        /// <summary>
        /// Unlike CheckIn, this returns the array of CheckinException the server reports for the
        /// tried check-in instead of a CheckInResult.
        /// </summary>
        CheckinException[] IItemHandler.TryCheckIn(long repId, long brId, SerializedTreeChangedNode changedTree, TryCheckinSource tryCiSource)
        {
            TryCheckInMessage request = new TryCheckInMessage();
            request.RepId = repId;
            request.BranchId = brId;
            request.ChangedTree = changedTree;
            request.TryCiSource = tryCiSource;

            CheckInExceptionArrayResponseMessage response = new CheckInExceptionArrayResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.TryCheckIn, request, response);

            return response.CheckInExceptionArray;
        }

        void IItemHandler.UnarchiveData(long repId, LongArray revIds)
        {
            UnarchiveDataMessage request = new UnarchiveDataMessage();
            request.RepId = repId;
            request.RevIds = revIds;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UnarchiveData, request, response);
        }

        void IItemHandler.UpdateObject(long repId, RepObjectInfo repObjInfo)
        {
            UpdateObjectMessage request = new UpdateObjectMessage();
            request.RepId = repId;
            request.RepObjectInfo = repObjInfo;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateObject, request, response);
        }

        #endregion

        #region IPlasticProtocolProxy Members

        /// <summary>
        /// Hands out the same transport this proxy uses, not a copy, so anything done to it affects
        /// later calls made through this proxy.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        #endregion

        PlasticServer mServer = null;
        IInvokeMethod mInvokeMethod = null;
    }
}
