/*
 * Answers the item-level calls on a repository. ProcessMessage picks a private method by the
 * PlasticMethods value, and that method reads its request message and calls Notify. It then calls
 * IServerItemHandler with the organization id, the request fields, and the transaction, user and
 * machine name of CmCallContext.Current. GetOrgId maps the call's organization name to its id
 * through IGetOrganizationId on every call. Before the handler runs, most responses with a
 * versioned layout copy MaxResponseVersion from the request into Version. TryCheckIn and
 * CheckInChangedTree also compare the request's own Version against a threshold to choose between
 * the handler's legacy-hash and current check-in methods.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using System.Collections.Generic;
using Codice.CM.Common.Tree;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes revision, changeset, tree, merge, diff, annotate and data requests and calls
    /// IServerItemHandler within the caller's transaction. The response version is the highest the
    /// caller said it reads, where the request says it.
    /// </summary>
    internal class ItemHandlerStub : IStub
    {
        /// <summary>
        /// Both collaborators are stored in readonly fields, so the stub itself carries nothing
        /// from one request to the next.
        /// </summary>
        internal ItemHandlerStub(IServerItemHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mItemHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.GetRevisionInfo;
            // The range bounds are GetRevisionInfo and SetObjectsDataPacket. Handles answers only
            // from this range, and ProcessMessage answers only from its switch.
            mMethodRange.End = PlasticMethods.SetObjectsDataPacket;
        }

        public bool Handles(PlasticMethods method)
        {
            // Only the range is consulted here, never the switch in ProcessMessage.
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Each method deserializes the whole request, calls Notify, then calls the handler.
        /// A method in the range without a case gets null back.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Each case passes the reader and the finished object on unchanged, and the selected
            // method reads the whole body itself.
            switch (method)
            {
                case PlasticMethods.GetRevisionInfo:
                    return GetRevisionInfo(reader, finished);

                case PlasticMethods.GetRevisionsInfo:
                    return GetRevisionsInfo(reader, finished);

                case PlasticMethods.GetObjectData:
                    return GetObjectData(reader, finished);

                case PlasticMethods.GetObjectsData:
                    return GetObjectsData(reader, finished);

                case PlasticMethods.SetObjectData:
                    return SetObjectData(reader, finished);

                case PlasticMethods.SetObjectsData:
                    return SetObjectsData(reader, finished);

                case PlasticMethods.RemoveFilesData:
                    return RemoveFilesData(reader, finished);

                case PlasticMethods.GetRevisionChildren:
                    return GetRevisionChildren(reader, finished);

                case PlasticMethods.CheckIn:
                    return CheckIn(reader, finished);

                case PlasticMethods.GetRevisionHistory:
                    return GetRevisionHistory(reader, finished);

                case PlasticMethods.GetItemInfo:
                    return GetItemInfo(reader, finished);

                case PlasticMethods.GetLastItemNames:
                    return GetLastItemNames(reader, finished);

                case PlasticMethods.ChangeRevisionType:
                    return ChangeRevisionType(reader, finished);

                case PlasticMethods.GetBranchExplorer:
                    return GetBranchExplorer(reader, finished);

                case PlasticMethods.ExecuteQuery:
                    return ExecuteQuery(reader, finished);

                case PlasticMethods.ResolveRevSpec:
                    return ResolveRevSpec(reader, finished);

                case PlasticMethods.UpdateObject:
                    return UpdateObject(reader, finished);

                case PlasticMethods.GetChangesetInfoByNumber:
                    return GetChangesetInfoByNumber(reader, finished);

                case PlasticMethods.GetChangesetInfoByGuid:
                    return GetChangesetInfoByGuid(reader, finished);

                case PlasticMethods.CalculateMerge:
                    return CalculateMerge(reader, finished);

                case PlasticMethods.MergeTo:
                    return MergeTo(reader, finished);

                case PlasticMethods.GetAnnotate:
                    return GetAnnotate(reader, finished);

                case PlasticMethods.GetAnnotateGraphForBranchDifferences:
                    return GetAnnotateGraphForBranchDifferences(reader, finished);

                case PlasticMethods.GetAnnotateGraphForChangesetDifferences:
                    return GetAnnotateGraphForChangesetDifferences(reader, finished);

                case PlasticMethods.ArchiveData:
                    return ArchiveData(reader, finished);

                case PlasticMethods.UnarchiveData:
                    return UnarchiveData(reader, finished);

                case PlasticMethods.GetFirstChangesetOnBranch:
                    return GetFirstChangesetOnBranch(reader, finished);

                case PlasticMethods.GetParentChangesetForBranch:
                    return GetParentChangesetForBranch(reader, finished);

                case PlasticMethods.GetLastChangesetOnBranch:
                    return GetLastChangesetOnBranch(reader, finished);

                case PlasticMethods.GetNewestChangesetForRepository:
                    return GetNewestChangesetForRepository(reader, finished);

                case PlasticMethods.GetChangesetTree:
                    return GetChangesetTree(reader, finished);

                case PlasticMethods.GetChangesetCloakedTree:
                    return GetChangesetCloakedTree(reader, finished);

                case PlasticMethods.GetLastChangesetTreeOnBranch:
                    return GetLastChangesetTreeOnBranch(reader, finished);

                case PlasticMethods.GetLastChangesetCloakedTreeOnBranch:
                    return GetLastChangesetCloakedTreeOnBranch(reader, finished);

                case PlasticMethods.GetChangesetTreeForRevision:
                    return GetChangesetTreeForRevision(reader, finished);

                case PlasticMethods.GetChangesetTreeForRevisionByRevSpec:
                    return GetChangesetTreeForRevisionByRevSpec(reader, finished);

                case PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec:
                    return GetChangesetCloakedTreeForRevisionByRevSpec(reader, finished);

                case PlasticMethods.GetPartialChangesetTree:
                    return GetPartialChangesetTree(reader, finished);

                case PlasticMethods.GetNewRepositoryIds:
                    return GetNewRepositoryIds(reader, finished);

                case PlasticMethods.Diff:
                    return Diff(reader, finished);

                case PlasticMethods.DiffWithChanges:
                    return DiffWithChanges(reader, finished);

                case PlasticMethods.MoveChangeset:
                    return MoveChangeset(reader, finished);

                case PlasticMethods.DeleteChangeset:
                    return DeleteChangeset(reader, finished);

                case PlasticMethods.ResetRepositoryDateIfEmpty:
                    return ResetRepositoryDateIfEmpty(reader, finished);

                case PlasticMethods.GetChangesetsInfoByGuid:
                    return GetChangesetsInfoByGuid(reader, finished);

                case PlasticMethods.GetNotMergedHeadsOnBranch:
                    return GetNotMergedHeadsOnBranch(reader, finished);

                case PlasticMethods.GetUnlinkedFromBaseChangesets:
                    return GetUnlinkedFromBaseChangesets(reader, finished);

                case PlasticMethods.GetMergeLinks:
                    return GetMergeLinks(reader, finished);

                case PlasticMethods.GetChangesetTreeForVirtualRevision:
                    return GetChangesetTreeForVirtualRevision(reader, finished);

                case PlasticMethods.GetObjectGuids:
                    return GetObjectGuids(reader, finished);

                case PlasticMethods.GetLockRule:
                    return GetLockRule(reader, finished);

                case PlasticMethods.AddLockRule:
                    return AddLockRule(reader, finished);

                case PlasticMethods.EditLockedItems:
                    return EditLockedItems(reader, finished);

                case PlasticMethods.LockItems:
                    return LockItems(reader, finished);

                case PlasticMethods.GetRevisionMerges:
                    return GetRevisionMerges(reader, finished);

                case PlasticMethods.DownloadBindingsFiles:
                    return DownloadBindingsFiles(reader, finished);

                case PlasticMethods.UploadBindingsFile:
                    return UploadBindingsFile(reader, finished);

                case PlasticMethods.SetObjectsDataPacket:
                    return SetObjectsDataPacket(reader, finished);

                case PlasticMethods.TryCheckIn:
                    return TryCheckIn(reader, finished);

                case PlasticMethods.CheckInChangedTree:
                    return CheckInChangedTree(reader, finished);

                case PlasticMethods.ExecuteSimpleQuery:
                    return ExecuteSimpleQuery(reader, finished);

                case PlasticMethods.ExecuteSimpleQueries:
                    return ExecuteSimpleQueries(reader, finished);

                default:
                    // ProcessMessage never calls Handles, so any value without a case, inside the
                    // range or not, returns null here.
                    return null;
            }
        }

        INetworkMessage GetRevisionInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The request carries RepId, RevisionId and the highest response version the caller
            // can read.
            GetRevisionInfoMessage requestMsg = new GetRevisionInfoMessage();
            requestMsg.Deserialize(reader);
            // Notify comes only after the full read. If Deserialize throws, neither Notify nor the
            // handler runs, and the exception leaves ProcessMessage because nothing here catches
            // it.
            finished.Notify();

            RevisionInfoResponseMessage rspMessage = new RevisionInfoResponseMessage();
            // Version is taken from the request rather than fixed in the stub, so the RevisionInfo
            // below is written in a layout the caller said it reads.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // Like every handler call in this class, it starts with the org id and ends with the
            // transaction, user and machine from CmCallContext.Current. Arguments are evaluated
            // left to right, so GetOrgId reads the call context first.
            rspMessage.RevisionInfo = mItemHandler.GetRevisionInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.RevisionId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetRevisionsInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Batch form of GetRevisionInfo: RevisionIds is passed whole, and the handler's array
            // goes back in RevisionInfoArrayResponseMessage.
            GetRevisionsInfoMessage requestMsg = new GetRevisionsInfoMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RevisionInfoArrayResponseMessage rspMessage = new RevisionInfoArrayResponseMessage();
            // Copied as in GetRevisionInfo, so the single and batch forms both follow the caller's
            // version.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.RevisionInfos = mItemHandler.GetRevisionsInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.RevisionIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetObjectData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // ObjId, DataType and Segment select the data. The handler's packet is returned in a
            // DataPacketMessage, which gets no Version from the request.
            GetObjectDataMessage requestMsg = new GetObjectDataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            DataPacketMessage rspMessage = new DataPacketMessage();
            rspMessage.DataPacket = mItemHandler.GetObjectData(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjId,
                requestMsg.DataType,
                requestMsg.Segment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetObjectsData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Batch read: RevIds, Types and Segments are passed as three separate arrays, exactly
            // as they were read.
            GetObjectsDataMessage requestMsg = new GetObjectsDataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            DataPacketMessage rspMessage = new DataPacketMessage();
            rspMessage.DataPacket = mItemHandler.GetObjectsData(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.RevIds,
                requestMsg.Types,
                requestMsg.Segments,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage SetObjectData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Write counterpart of GetObjectData: ObjId, Data and Segment go in, and only an empty
            // VoidMessage comes back once the handler returns.
            SetObjectDataMessage requestMsg = new SetObjectDataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mItemHandler.SetObjectData(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjId,
                requestMsg.Data,
                requestMsg.Segment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage SetObjectsData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Batch write: ObjIds, Data and Segments go to the handler as read, and the reply is
            // empty.
            SetObjectsDataMessage requestMsg = new SetObjectsDataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mItemHandler.SetObjectsData(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjIds,
                requestMsg.Data,
                requestMsg.Segments,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage RemoveFilesData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Only RepId and ObjIds are sent. A successful call returns nothing but an empty
            // VoidMessage.
            RemoveFilesDataMessage requestMsg = new RemoveFilesDataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mItemHandler.RemoveFilesData(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetRevisionChildren(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // DirectoryRevisionId is passed as the only selector, and the handler's child items go
            // back without a response version.
            GetRevisionChildrenMessage requestMsg = new GetRevisionChildrenMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChildItemArrayResponseMessage rspMessage = new ChildItemArrayResponseMessage();
            rspMessage.ChildItems = mItemHandler.GetRevisionChildren(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.DirectoryRevisionId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CheckIn(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Besides the caller's user, this call also passes GetAuthor from the call context,
            // placed before the transaction.
            CheckInMessage requestMsg = new CheckInMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            CheckInResultResponseMessage rspMessage = new CheckInResultResponseMessage();
            // Versioned from the request, the same way CheckInChangedTree sets its response.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // RepId, BranchId, RootRevId, CiSource and Options are passed in this order, and the
            // CheckInResult is returned as is.
            rspMessage.CheckInResult = mItemHandler.CheckIn(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.RootRevId,
                requestMsg.CiSource,
                requestMsg.Options,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetRevisionHistory(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // ItemId selects the item whose history is asked for.
            GetRevisionHistoryMessage requestMsg = new GetRevisionHistoryMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            HistoryBaseArrayResponseMessage rspMessage = new HistoryBaseArrayResponseMessage();
            // History is written in the caller's MaxResponseVersion.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.History = mItemHandler.GetRevisionHistory(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ItemId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetItemInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Only RepId and ItemId are read from the request, and ItemInfoResponseMessage gets no
            // version.
            GetItemInfoMessage requestMsg = new GetItemInfoMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ItemInfoResponseMessage rspMessage = new ItemInfoResponseMessage();
            rspMessage.ItemInfo = mItemHandler.GetItemInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ItemId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetLastItemNames(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // ItemIds go in, and a string array comes back in StringArrayResponseMessage.Response.
            GetLastItemNamesMessage requestMsg = new GetLastItemNamesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            StringArrayResponseMessage rspMessage = new StringArrayResponseMessage();
            rspMessage.Response = mItemHandler.GetLastItemNames(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ItemIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage ChangeRevisionType(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // ItemId and the new RevisionType go to the handler, and the reply is an empty
            // VoidMessage.
            ChangeRevisionTypeMessage requestMsg = new ChangeRevisionTypeMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mItemHandler.ChangeRevisionType(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ItemId,
                requestMsg.RevisionType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetBranchExplorer(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The two UTC tick values and Options are passed unchanged; the stub does no date
            // conversion or range check.
            GetBranchExplorerMessage requestMsg = new GetBranchExplorerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BranchExplorerDataResponseMessage rspMessage = new BranchExplorerDataResponseMessage();
            // Branch explorer data follows the caller's response version like the other versioned
            // responses.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.BranchExplorerData = mItemHandler.GetBranchExplorer(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.UtcStartTicks,
                requestMsg.UtcEndTicks,
                requestMsg.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage ExecuteQuery(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Only RepId and Query are read from the request and passed to ExecuteQuery.
            ExecuteQueryMessage requestMsg = new ExecuteQueryMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mItemHandler.ExecuteQuery(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Query,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new ExecuteQueryResultResponseMessage();
        }

        INetworkMessage ResolveRevSpec(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Spec is passed as read to the handler, which resolves it into a RevisionInfo.
            ResolveRevSpecMessage requestMsg = new ResolveRevSpecMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RevisionInfoResponseMessage rspMessage = new RevisionInfoResponseMessage();
            // Uses the same versioned response type as GetRevisionInfo, so both calls answer in
            // the same layout.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.RevisionInfo = mItemHandler.ResolveRevSpec(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Spec,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage UpdateObject(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // RepObjectInfo carries the object to update, and nothing but an empty reply comes
            // back.
            UpdateObjectMessage requestMsg = new UpdateObjectMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mItemHandler.UpdateObject(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.RepObjectInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetChangesetInfoByNumber(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // ForwardHandlerStub reads this same request type. Here the organization, transaction
            // and caller are added around RepId and CsetNumber.
            GetChangesetInfoByCsetNumberMessage requestMsg = new GetChangesetInfoByCsetNumberMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoResponseMessage rspMessage = new ChangesetInfoResponseMessage();
            // Calls the GetChangesetInfo overload that takes a changeset number;
            // GetChangesetInfoByGuid calls the overload that takes a GUID.
            rspMessage.CsetInfo = mItemHandler.GetChangesetInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.CsetNumber,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetChangesetInfoByGuid(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Same handler method name and response type as the by-number call; only the GUID
            // field differs.
            GetChangesetInfoByGuidMessage requestMsg = new GetChangesetInfoByGuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoResponseMessage rspMessage = new ChangesetInfoResponseMessage();
            rspMessage.CsetInfo = mItemHandler.GetChangesetInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.GUID,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CalculateMerge(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // MergeSource is the only request field passed.
            CalculateMergeMessage requestMsg = new CalculateMergeMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            MergeResultResponseMessage rspMessage = new MergeResultResponseMessage();
            // MergeResult is written in the caller's response version.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.MergeResult = mItemHandler.CalculateMerge(
                GetOrgId(),
                requestMsg.MergeSource,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage MergeTo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Adds a Comment and a TriggersGuid after the merge source, and the MergeToResult goes
            // back versioned.
            MergeToMessage requestMsg = new MergeToMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            MergeToResultResponseMessage rspMessage = new MergeToResultResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.MergeToResult = mItemHandler.MergeTo(
                GetOrgId(),
                requestMsg.MergeSource,
                requestMsg.Comment,
                requestMsg.TriggersGuid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetAnnotate(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The request carries a whole RevisionInfo rather than ids, and the handler's node
            // goes back in AnnotateNodeResponseMessage.
            GetAnnotateMessage requestMsg = new GetAnnotateMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            AnnotateNodeResponseMessage rspMessage = new AnnotateNodeResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.Node = mItemHandler.GetAnnotate(
                GetOrgId(),
                requestMsg.RevisionInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetAnnotateGraphForBranchDifferences(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // RepId, BranchId, ItemId and RevId are passed. The changeset variant below replaces
            // BranchId with CsetId and returns the same response type.
            GetAnnotateGraphForBranchDifferencesMessage requestMsg = new GetAnnotateGraphForBranchDifferencesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            AnnotateNodeResponseMessage rspMessage = new AnnotateNodeResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.Node = mItemHandler.GetAnnotateGraphForBranchDifferences(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.ItemId,
                requestMsg.RevId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetAnnotateGraphForChangesetDifferences(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Same shape as the branch variant, keyed by CsetId.
            GetAnnotateGraphForChangesetDifferencesMessage requestMsg = new GetAnnotateGraphForChangesetDifferencesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            AnnotateNodeResponseMessage rspMessage = new AnnotateNodeResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.Node = mItemHandler.GetAnnotateGraphForChangesetDifferences(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.CsetId,
                requestMsg.ItemId,
                requestMsg.RevId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage ArchiveData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Segments, Volume, Comment and BaseFileName go to the handler in that order, and the
            // reply is empty.
            ArchiveDataMessage requestMsg = new ArchiveDataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mItemHandler.ArchiveData(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Segments,
                requestMsg.Volume,
                requestMsg.Comment,
                requestMsg.BaseFileName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage UnarchiveData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Only RevIds are passed, and the reply is empty.
            UnarchiveDataMessage requestMsg = new UnarchiveDataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mItemHandler.UnarchiveData(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.RevIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetFirstChangesetOnBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // This and the next two branch queries share one shape: RepId and BranchId in, one
            // ChangesetInfo out, with no response version.
            GetFirstChangesetOnBranchMessage requestMsg = new GetFirstChangesetOnBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoResponseMessage rspMessage = new ChangesetInfoResponseMessage();
            rspMessage.CsetInfo = mItemHandler.GetFirstChangesetOnBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetParentChangesetForBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Same shape as GetFirstChangesetOnBranch, sent to GetParentChangesetForBranch.
            GetParentChangesetForBranchMessage requestMsg = new GetParentChangesetForBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoResponseMessage rspMessage = new ChangesetInfoResponseMessage();
            rspMessage.CsetInfo = mItemHandler.GetParentChangesetForBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetLastChangesetOnBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Same shape again, sent to GetLastChangesetOnBranch.
            GetLastChangesetOnBranchMessage requestMsg = new GetLastChangesetOnBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoResponseMessage rspMessage = new ChangesetInfoResponseMessage();
            rspMessage.CsetInfo = mItemHandler.GetLastChangesetOnBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetNewestChangesetForRepository(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Needs only RepId.
            GetNewestChangesetForRepositoryMessage requestMsg = new GetNewestChangesetForRepositoryMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoResponseMessage rspMessage = new ChangesetInfoResponseMessage();
            rspMessage.CsetInfo = mItemHandler.GetNewestChangesetForRepository(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetChangesetTree(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // CsetNumber, CmPath and TreeOptions are passed as read.
            GetChangesetTreeMessage requestMsg = new GetChangesetTreeMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNodeResponseMessage rspMessage = new SerializedTreeNodeResponseMessage();
            // The serialized tree node follows the caller's response version, as do all the tree
            // calls below.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.TreeNode = mItemHandler.GetChangesetTree(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.CsetNumber,
                requestMsg.CmPath,
                requestMsg.TreeOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetChangesetCloakedTree(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Adds CloakedRules, MountPath and CloakedOptions after the arguments that
            // GetChangesetTree takes.
            GetChangesetCloakedTreeMessage requestMsg = new GetChangesetCloakedTreeMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNodeResponseMessage rspMessage = new SerializedTreeNodeResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.TreeNode = mItemHandler.GetChangesetCloakedTree(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.CsetNumber,
                requestMsg.CmPath,
                requestMsg.TreeOptions,
                requestMsg.CloakedRules,
                requestMsg.MountPath,
                requestMsg.CloakedOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetLastChangesetTreeOnBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Same arguments as GetChangesetTree, but with BranchId in place of CsetNumber. It
            // answers with SerializedSelectorContentResponseMessage instead of a tree node.
            GetLastChangesetTreeOnBranchMessage requestMsg = new GetLastChangesetTreeOnBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedSelectorContentResponseMessage rspMessage = new SerializedSelectorContentResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.SelectorContent = mItemHandler.GetLastChangesetTreeOnBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.CmPath,
                requestMsg.TreeOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetLastChangesetCloakedTreeOnBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Cloaked variant of the branch call, adding the same three cloaking fields.
            GetLastChangesetCloakedTreeOnBranchMessage requestMsg = new GetLastChangesetCloakedTreeOnBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedSelectorContentResponseMessage rspMessage = new SerializedSelectorContentResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.SelectorContent = mItemHandler.GetLastChangesetCloakedTreeOnBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.CmPath,
                requestMsg.TreeOptions,
                requestMsg.CloakedRules,
                requestMsg.MountPath,
                requestMsg.CloakedOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetChangesetTreeForRevision(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // RevId and Options pick the tree here, instead of a changeset number and path.
            GetChangesetTreeForRevisionMessage requestMsg = new GetChangesetTreeForRevisionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNodeResponseMessage rspMessage = new SerializedTreeNodeResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.TreeNode = mItemHandler.GetChangesetTreeForRevision(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.RevId,
                requestMsg.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetChangesetTreeForRevisionByRevSpec(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Same as GetChangesetTreeForRevision, but with a RevSpec in place of RevId.
            GetChangesetTreeForRevisionByRevSpecMessage requestMsg = new GetChangesetTreeForRevisionByRevSpecMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNodeResponseMessage rspMessage = new SerializedTreeNodeResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.TreeNode = mItemHandler.GetChangesetTreeForRevisionByRevSpec(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.RevSpec,
                requestMsg.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetChangesetCloakedTreeForRevisionByRevSpec(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Combines the RevSpec selector with CmPath, TreeOptions and the three cloaking
            // fields.
            GetChangesetCloakedTreeForRevisionByRevSpecMessage requestMsg = new GetChangesetCloakedTreeForRevisionByRevSpecMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNodeResponseMessage rspMessage = new SerializedTreeNodeResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.TreeNode = mItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.RevSpec,
                requestMsg.CmPath,
                requestMsg.TreeOptions,
                requestMsg.CloakedRules,
                requestMsg.MountPath,
                requestMsg.CloakedOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetPartialChangesetTree(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Only CsetId is passed beyond RepId.
            GetPartialChangesetTreeMessage requestMsg = new GetPartialChangesetTreeMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNodeResponseMessage rspMessage = new SerializedTreeNodeResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.TreeNode = mItemHandler.GetPartialChangesetTree(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.CsetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetNewRepositoryIds(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Size is passed as read; the stub does not check it against zero or any limit.
            GetNewRepositoryIdsMessage requestMsg = new GetNewRepositoryIdsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            NewRepositoryIdsResponseMessage rspMessage = new NewRepositoryIdsResponseMessage();
            rspMessage.NewRepositoryIds = mItemHandler.GetNewRepositoryIds(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Size,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage Diff(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DiffMessage requestMsg = new DiffMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            DiffResultResponseMessage rspMessage = new DiffResultResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // Passes null where DiffWithChanges passes the request's CloakedInfo, so a plain Diff
            // sends the handler no cloaked info.
            rspMessage.DiffResult = mItemHandler.Diff(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.SrcCsetId,
                requestMsg.DstCsetId,
                requestMsg.Flags,
                null,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage DiffWithChanges(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Adds SrcChangedTree and DstChangedTree to the changeset pair, plus the CloakedInfo
            // read from the request.
            DiffWithChangesMessage requestMsg = new DiffWithChangesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            DiffResultResponseMessage rspMessage = new DiffResultResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.DiffResult = mItemHandler.DiffWithChanges(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.SrcCsetId,
                requestMsg.DstCsetId,
                requestMsg.SrcChangedTree,
                requestMsg.DstChangedTree,
                requestMsg.Flags,
                requestMsg.CloakedInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage MoveChangeset(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // ChangesetId and BranchId are passed, and the reply is empty.
            MoveChangesetMessage requestMsg = new MoveChangesetMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mItemHandler.MoveChangeset(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ChangesetId,
                requestMsg.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage DeleteChangeset(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteChangesetMessage requestMsg = new DeleteChangesetMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            // The handler's bool is returned unchanged in a BoolResponseMessage.
            rspMessage.Response = mItemHandler.DeleteChangeset(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage ResetRepositoryDateIfEmpty(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ResetRepositoryDateIfEmptyMessage requestMsg = new ResetRepositoryDateIfEmptyMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // UtcTimeTicks is passed as a raw tick count, with no conversion.
            mItemHandler.ResetRepositoryDateIfEmpty(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.UtcTimeTicks,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetChangesetsInfoByGuid(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetsInfoByGuidMessage requestMsg = new GetChangesetsInfoByGuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoListResponseMessage rspMessage = new ChangesetInfoListResponseMessage();
            // The List constructor copies the handler's result into a new list for the response.
            // It throws ArgumentNullException if that result is null.
            rspMessage.ChangesetsInfo = new List<ChangesetInfo>(mItemHandler.GetChangesetsInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.GUIDS,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()));
            return rspMessage;
        }

        INetworkMessage GetNotMergedHeadsOnBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetNotMergedHeadsOnBranchMessage requestMsg = new GetNotMergedHeadsOnBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoListResponseMessage rspMessage = new ChangesetInfoListResponseMessage();
            // Result copied into a new list, as in GetChangesetsInfoByGuid.
            rspMessage.ChangesetsInfo = new List<ChangesetInfo>(mItemHandler.GetNotMergedHeadsOnBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()));
            return rspMessage;
        }

        INetworkMessage GetUnlinkedFromBaseChangesets(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetUnlinkedFromBaseChangesetMessage requestMsg = new GetUnlinkedFromBaseChangesetMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoListResponseMessage rspMessage = new ChangesetInfoListResponseMessage();
            // BaseCsets and Heads both go to the handler, and the result is copied into a list as
            // in the calls above.
            rspMessage.ChangesetsInfo = new List<ChangesetInfo>(mItemHandler.GetUnlinkedFromBaseChangesets(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BaseCsets,
                requestMsg.Heads,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()));
            return rspMessage;
        }

        INetworkMessage GetMergeLinks(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMergeLinksMessage requestMsg = new GetMergeLinksMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            MergeLinkListResponseMessage rspMessage = new MergeLinkListResponseMessage();
            // FromUtcTicks is passed as read, and the handler's merge links are assigned to the
            // response directly, without a list copy.
            rspMessage.MergeLinks = mItemHandler.GetMergeLinks(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.FromUtcTicks,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetChangesetTreeForVirtualRevision(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetTreeForVirtualRevisionMessage requestMsg = new GetChangesetTreeForVirtualRevisionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNodeResponseMessage rspMessage = new SerializedTreeNodeResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // Takes a MergeSource and an ItemId rather than repository ids, and its tree node
            // follows the caller's response version.
            rspMessage.TreeNode = mItemHandler.GetChangesetTreeForVirtualRevision(
                GetOrgId(),
                requestMsg.MergeSource,
                requestMsg.ItemId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetObjectGuids(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectGuidsMessage requestMsg = new GetObjectGuidsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            GuidArrayResponseMessage rspMessage = new GuidArrayResponseMessage();
            // ObjIds go in, and the GUIDs come back in GuidArrayResponseMessage.
            rspMessage.GUIDs = mItemHandler.GetObjectGuids(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetLockRule(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLockRuleMessage requestMsg = new GetLockRuleMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            LockRuleResponseMessage rspMessage = new LockRuleResponseMessage();
            // This request names the repository by RepName, not by the RepId the other calls use.
            rspMessage.LockRule = mItemHandler.GetLockRule(
                GetOrgId(),
                requestMsg.RepName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage AddLockRule(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddLockRuleMessage requestMsg = new AddLockRuleMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // NewRule and DryRun are passed on, and the reply is empty whether DryRun is set or
            // not.
            mItemHandler.AddLockRule(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.NewRule,
                requestMsg.DryRun,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage LockItems(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            LockItemsMessage requestMsg = new LockItemsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The request's LockSource is converted by LockRepSourceUpgrader into the extended
            // form before LockExtendedItems receives it. LockOptions.None is always passed,
            // because the request carries no options.
            mItemHandler.LockExtendedItems(
                GetOrgId(),
                requestMsg.RepId,
                Codice.CM.Server.Lock.LockRepSourceUpgrader.UpgradeLockRepSourceToExtendedLockRepSource(
                    requestMsg.LockSource),
                LockOptions.None,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage EditLockedItems(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            EditLockedItemsMessage requestMsg = new EditLockedItemsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // BranchId, LockItems, WorkspaceGuid and EditLockType go to the handler in that order.
            mItemHandler.EditLockedItems(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.LockItems,
                requestMsg.WorkspaceGuid,
                requestMsg.EditLockType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetRevisionMerges(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionMergesMessage requestMsg = new GetRevisionMergesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedRevisionMergesResponseMessage rspMessage = new SerializedRevisionMergesResponseMessage();
            // ObjId, ObjectType and MergeChangeType are passed, and the result goes back
            // unversioned.
            rspMessage.RevisionMerges = mItemHandler.GetRevisionMerges(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjId,
                requestMsg.ObjectType,
                requestMsg.MergeChangeType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage DownloadBindingsFiles(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DownloadBindingsFilesMessage requestMsg = new DownloadBindingsFilesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            DataPacketMessage rspMessage = new DataPacketMessage();
            // FileNames go in, and one DataPacket comes back.
            rspMessage.DataPacket = mItemHandler.DownloadBindingsFiles(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.FileNames,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage UploadBindingsFile(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UploadBindingsFileMessage requestMsg = new UploadBindingsFileMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // One File per call, and the reply is empty.
            mItemHandler.UploadBindingsFile(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.File,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage SetObjectsDataPacket(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetObjectsDataPacketMessage requestMsg = new SetObjectsDataPacketMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Data is passed as a single packet. This method is the End of the constructor's
            // range.
            mItemHandler.SetObjectsDataPacket(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Data,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Senders older than the binary hash layout get the handler's legacy hash support.
        /// </summary>
        INetworkMessage TryCheckIn(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            TryCheckInMessage requestMsg = new TryCheckInMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The same response type serves both the legacy and the current path.
            CheckInExceptionArrayResponseMessage rspMessage =
                new CheckInExceptionArrayResponseMessage();

            // For example, a request of Version 2 takes the legacy path, while Version 3 or above
            // calls TryCheckIn. Both paths pass the same arguments.
            if (requestMsg.Version < TRY_CHECKIN_BINARY_HASH_VERSION)
            {
                rspMessage.CheckInExceptionArray = mItemHandler.TryCheckInLegacyHashSupport(
                    GetOrgId(),
                    requestMsg.RepId,
                    requestMsg.BranchId,
                    requestMsg.ChangedTree,
                    requestMsg.TryCiSource,
                    requestMsg.Options,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());
                // Returning here keeps the current TryCheckIn from running as well.
                return rspMessage;
            }

            rspMessage.CheckInExceptionArray = mItemHandler.TryCheckIn(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.ChangedTree,
                requestMsg.TryCiSource,
                requestMsg.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Senders older than the binary hash layout get the handler's legacy hash support.
        /// </summary>
        INetworkMessage CheckInChangedTree(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckInChangedTreeMessage requestMsg = new CheckInChangedTreeMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            CheckInResultResponseMessage rspMessage = new CheckInResultResponseMessage();
            // Version is set before the branch, so both paths answer in the caller's response
            // version.
            rspMessage.Version = requestMsg.MaxResponseVersion;

            // The threshold is the message's own BINARY_HASH_RESPONSE_SUPPORT_VERSION, not
            // TRY_CHECKIN_BINARY_HASH_VERSION from this class.
            if (requestMsg.Version <
                CheckInChangedTreeMessage.BINARY_HASH_RESPONSE_SUPPORT_VERSION)
            {
                // Like CheckIn, both paths pass GetAuthor before the transaction.
                rspMessage.CheckInResult = mItemHandler.CheckInLegacyHashSupport(
                    GetOrgId(),
                    requestMsg.RepId,
                    requestMsg.BranchId,
                    requestMsg.ChangedTree,
                    requestMsg.CiSource,
                    requestMsg.Options,
                    CmCallContext.Current.GetAuthor(),
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());
                return rspMessage;
            }

            // This CheckIn call takes a ChangedTree where the CheckIn method above passes a
            // RootRevId.
            rspMessage.CheckInResult = mItemHandler.CheckIn(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.ChangedTree,
                requestMsg.CiSource,
                requestMsg.Options,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The result is serialized as the kind of object the query asks for.
        /// </summary>
        INetworkMessage ExecuteSimpleQuery(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteSimpleQueryMessage requestMsg = new ExecuteSimpleQueryMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            QueryResultResponseMessage rspMessage = new QueryResultResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // The type is taken from the request's query, not from the handler's result, so it is
            // set before the handler runs.
            rspMessage.QueryResultType = requestMsg.Query.ObjectType;
            rspMessage.QueryResult = mItemHandler.ExecuteSimpleQuery(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Query,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage ExecuteSimpleQueries(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteSimpleQueriesMessage requestMsg = new ExecuteSimpleQueriesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            QueryResultArrayResponseMessage rspMessage = new QueryResultArrayResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // One type per query, in the same order. For example, three queries give
            // QueryResultTypes[0..2] from Queries[0..2], and zero queries give an empty array.
            rspMessage.QueryResultTypes = new EnumQueryObjectType[requestMsg.Queries.Length];

            for (int i = 0; i < requestMsg.Queries.Length; i++)
                rspMessage.QueryResultTypes[i] = requestMsg.Queries[i].ObjectType;

            // Calls the ExecuteSimpleQuery overload that takes the RepIds and Queries arrays; the
            // type array built above is not passed to it.
            rspMessage.QueryResults = mItemHandler.ExecuteSimpleQuery(
                GetOrgId(),
                requestMsg.RepIds,
                requestMsg.Queries,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        uint GetOrgId()
        {
            // Same lookup as in InfoHandlerStub: it maps the organization name of the current call
            // to an id.
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// TryCheckInMessage uses binary hashes from this version on.
        /// </summary>
        const byte TRY_CHECKIN_BINARY_HASH_VERSION = 3;

        /// <summary>
        /// Fixed at construction and read only by Handles.
        /// </summary>
        readonly MethodRange mMethodRange;
        readonly IServerItemHandler mItemHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
