/*
 * Turns replication requests read from a binary stream into calls on a replication handler, and
 * wraps each result in a response message. Handles accepts a method when its numeric id falls
 * within a fixed inclusive range, and ProcessMessage then picks one private method per request
 * kind. Each of those methods reads its request, signals through IStubReadFinished that reading is
 * done, and calls the handler. Every handler call gets the organization id resolved from the
 * current call context, the caller's user or credentials, and the machine name; many calls also
 * get the current transaction. The only state is three readonly fields set in the constructor.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using System;
using System.Collections.Generic;
using Codice.CM.Common.Serialization.Replication;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes the replication requests another server or a client sends (packages, object data,
    /// branch heads and candidates, status) and calls IServerReplicationHandler. Requests about a
    /// replication operation name it by the Guid that started it.
    /// </summary>
    internal class ReplicationHandlerStub : IStub
    {
        /// <summary>
        /// Stores both dependencies and builds the method range. No other member of this class
        /// assigns these fields, so the range bounds stay as set here unless code holding the
        /// MethodRange changes them.
        /// </summary>
        internal ReplicationHandlerStub(IServerReplicationHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mReplicationHandler = handler;
            mGetOrganizationId = getOrganizationId;
            // Contains compares enum values numerically with both ends included. A new replication
            // method is accepted by Handles only if its numeric id lies between these two bounds;
            // a case added to the switch for an id outside them is never reached through Handles.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.Cancel;
            mMethodRange.End = PlasticMethods.GetMaxPackageVersionSupported;
        }

        /// <summary>
        /// Returns true exactly when Begin &lt;= method &lt;= End. For example, both Cancel and
        /// GetMaxPackageVersionSupported return true, because both ends of the range are included.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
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
            // Every case returns directly, so the order of the cases has no effect. Each request
            // kind maps to a private method with the same name, except that GetPackage and
            // SendPackage reach the handler's GetBigPackage and SendBigPackage.
            switch (method)
            {
                case PlasticMethods.Cancel:
                    return Cancel(reader, finished);

                case PlasticMethods.FilterBranchesCandidates:
                    return FilterBranchesCandidates(reader, finished);

                case PlasticMethods.Finish:
                    return Finish(reader, finished);

                case PlasticMethods.GetBranchesCandidates:
                    return GetBranchesCandidates(reader, finished);

                case PlasticMethods.GetBranchesHeads:
                    return GetBranchesHeads(reader, finished);

                case PlasticMethods.GetChangesetsOnBranch:
                    return GetChangesetsOnBranch(reader, finished);

                case PlasticMethods.GetExistingCsets:
                    return GetExistingCsets(reader, finished);

                case PlasticMethods.GetNewObjectsInfo:
                    return GetNewObjectsInfo(reader, finished);

                case PlasticMethods.GetObjectGuid:
                    return GetObjectGuid(reader, finished);

                case PlasticMethods.GetPackage:
                    return GetPackage(reader, finished);

                case PlasticMethods.GetPendingChangesets:
                    return GetPendingChangesets(reader, finished);

                case PlasticMethods.GetPushedFileRevisions:
                    return GetPushedFileRevisions(reader, finished);

                case PlasticMethods.GetReplicationSourcesForObjects:
                    return GetReplicationSourcesForObjects(reader, finished);

                case PlasticMethods.GetReplicationSyncStatus:
                    return GetReplicationSyncStatus(reader, finished);

                case PlasticMethods.GetStatus:
                    return GetStatus(reader, finished);

                case PlasticMethods.ImportPackage:
                    return ImportPackage(reader, finished);

                case PlasticMethods.ReplicationSetObjectData:
                    return ReplicationSetObjectData(reader, finished);

                case PlasticMethods.ResolveChangeset:
                    return ResolveChangeset(reader, finished);

                case PlasticMethods.SendPackage:
                    return SendPackage(reader, finished);

                case PlasticMethods.StartImportPackage:
                    return StartImportPackage(reader, finished);

                case PlasticMethods.StartGetPackage:
                    return StartGetPackage(reader, finished);

                case PlasticMethods.StartFetch:
                    return StartFetch(reader, finished);

                case PlasticMethods.StartPush:
                    return StartPush(reader, finished);

                case PlasticMethods.GetMaxPackageVersionSupported:
                    return GetMaxPackageVersionSupported(reader, finished);

                // Also reached for any id outside the range if ProcessMessage is called without
                // checking Handles first.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads only the Guid of the operation to stop. The handler gets the user and machine name
        /// but no transaction. An empty VoidMessage is returned only after the handler returns; if
        /// the handler throws, the exception leaves this method instead.
        /// </summary>
        INetworkMessage Cancel(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            // Notify comes after the whole request has been read from the reader and before the
            // handler runs. Whatever waits on it is therefore released before the handler's work,
            // which may take a while. The same order holds in every request method below.
            finished.Notify();

            mReplicationHandler.Cancel(
                GetOrgId(),
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Hands the deserialized candidates' Data to the handler as is. It then wraps the filtered
        /// result in a new SerializedBranchesCandidates for the response.
        /// </summary>
        INetworkMessage FilterBranchesCandidates(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            FilterBranchesCandidatesMessage requestMsg = new FilterBranchesCandidatesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedBranchesCandidatesResponseMessage rspMessage = new SerializedBranchesCandidatesResponseMessage();
            rspMessage.BranchesCandidates = new SerializedBranchesCandidates(mReplicationHandler.FilterBranchesCandidates(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchesCandidates.Data,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()));
            return rspMessage;
        }

        /// <summary>
        /// Has the same shape as Cancel: only the operation Guid is read, no transaction is passed,
        /// and an empty VoidMessage is returned.
        /// </summary>
        INetworkMessage Finish(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mReplicationHandler.Finish(
                GetOrgId(),
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Copies the requested branch Guids into a new List&lt;Guid&gt;, so the handler works on
        /// its own list and not on the message's Data. The fourth handler argument is always
        /// Guid.Empty, because this request carries no value for it.
        /// </summary>
        INetworkMessage GetBranchesCandidates(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetBranchesCandidatesMessage requestMsg = new GetBranchesCandidatesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedBranchesCandidatesResponseMessage rspMessage = new SerializedBranchesCandidatesResponseMessage();
            rspMessage.BranchesCandidates = new SerializedBranchesCandidates(mReplicationHandler.GetBranchesCandidates(
                GetOrgId(),
                requestMsg.RepId,
                new List<Guid>(requestMsg.Branches.Data),
                Guid.Empty,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()));
            return rspMessage;
        }

        /// <summary>
        /// Passes the request's Filter to the handler unchanged and wraps the returned heads in
        /// SerializedBranchesHeads.
        /// </summary>
        INetworkMessage GetBranchesHeads(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetBranchesHeadsMessage requestMsg = new GetBranchesHeadsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedBranchesHeadsResponseMessage rspMessage = new SerializedBranchesHeadsResponseMessage();
            rspMessage.BranchesHeads = new SerializedBranchesHeads(mReplicationHandler.GetBranchesHeads(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Filter,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()));
            return rspMessage;
        }

        /// <summary>
        /// Assigns the handler result directly to the response, with no serialized wrapper, unlike
        /// the candidates and heads methods above.
        /// </summary>
        INetworkMessage GetChangesetsOnBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetsOnBranchMessage requestMsg = new GetChangesetsOnBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ReplicatedBranchChangesetsResponseMessage rspMessage = new ReplicatedBranchChangesetsResponseMessage();
            rspMessage.BranchChangesets = mReplicationHandler.GetChangesetsOnBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Guid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// As in GetBranchesCandidates, the Guids are copied into a new List&lt;Guid&gt; before the
        /// handler call. The result is wrapped in SerializedGuids.
        /// </summary>
        INetworkMessage GetExistingCsets(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetExistingCsetsMessage requestMsg = new GetExistingCsetsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedGuidsResponseMessage rspMessage = new SerializedGuidsResponseMessage();
            rspMessage.Guids = new SerializedGuids(mReplicationHandler.GetExistingCsets(
                GetOrgId(),
                requestMsg.RepId,
                new List<Guid>(requestMsg.Guids.Data),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()));
            return rspMessage;
        }

        /// <summary>
        /// Passes the request's ObjectsInfoRequest.Data to the handler and wraps the answer in
        /// SerializedSyncNewObjectsInfoResponse.
        /// </summary>
        INetworkMessage GetNewObjectsInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetNewObjectsInfoMessage requestMsg = new GetNewObjectsInfoMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedSyncNewObjectsInfoResponseResponseMessage rspMessage = new SerializedSyncNewObjectsInfoResponseResponseMessage();
            rspMessage.ObjectsInfoResponse = new SerializedSyncNewObjectsInfoResponse(mReplicationHandler.GetNewObjectsInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjectsInfoRequest.Data,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()));
            return rspMessage;
        }

        /// <summary>
        /// Uses GuidMessage as the response type, the same type the Start methods use, but here it
        /// carries the Guid of the object named by ObjId in repository RepId.
        /// </summary>
        INetworkMessage GetObjectGuid(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectGuidMessage requestMsg = new GetObjectGuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            GuidMessage rspMessage = new GuidMessage();
            rspMessage.Guid = mReplicationHandler.GetObjectGuid(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Returns the bytes the handler gives for the Offset and Size requested within the
        /// operation named by the Guid. No transaction is passed; the data travels back as a plain
        /// ByteArrayMessage.
        /// </summary>
        INetworkMessage GetPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetPackageMessage requestMsg = new GetPackageMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ByteArrayMessage rspMessage = new ByteArrayMessage();
            rspMessage.ByteArray = mReplicationHandler.GetBigPackage(
                GetOrgId(),
                requestMsg.Offset,
                requestMsg.Size,
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Passes the source repository and branch together with the destination repository info
        /// and its DstAuth, so the handler can reach the destination side with the caller's
        /// authentication data.
        /// </summary>
        INetworkMessage GetPendingChangesets(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetPendingChangesetsMessage requestMsg = new GetPendingChangesetsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            PendingChangesetsResponseMessage rspMessage = new PendingChangesetsResponseMessage();
            rspMessage.PendingChangesets = mReplicationHandler.GetPendingChangesets(
                GetOrgId(),
                requestMsg.SrcRepId,
                requestMsg.SrcBranch,
                requestMsg.DstRepInfo,
                requestMsg.DstAuth,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Sets the response Version from the request's MaxResponseVersion before the handler call,
        /// so the response version follows what the request asked for. The operation is named by
        /// the request's TransactionId, and the call context's transaction is not passed.
        /// </summary>
        INetworkMessage GetPushedFileRevisions(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetPushedFileRevisionsMessage requestMsg = new GetPushedFileRevisionsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RevisionInfoArrayResponseMessage rspMessage = new RevisionInfoArrayResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.RevisionInfos = mReplicationHandler.GetPushedFileRevisions(
                GetOrgId(),
                requestMsg.TransactionId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Passes the request's ObjIds and RepId to the handler and returns its list in a
        /// ReplicationSourceInfoListResponseMessage without a wrapper.
        /// </summary>
        INetworkMessage GetReplicationSourcesForObjects(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetReplicationSourcesForObjectsMessage requestMsg = new GetReplicationSourcesForObjectsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ReplicationSourceInfoListResponseMessage rspMessage = new ReplicationSourceInfoListResponseMessage();
            rspMessage.ReplicationSourceList = mReplicationHandler.GetReplicationSourcesForObjects(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Passes both the local and the remote repository info, plus RemoteAuth and the request's
        /// Filter. The handler result is wrapped in SerializedReplicationSyncStatus.
        /// </summary>
        INetworkMessage GetReplicationSyncStatus(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetReplicationSyncStatusMessage requestMsg = new GetReplicationSyncStatusMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SerializedReplicationSyncStatusResponseMessage rspMessage = new SerializedReplicationSyncStatusResponseMessage();
            rspMessage.ReplicationSyncStatus = new SerializedReplicationSyncStatus(mReplicationHandler.GetReplicationSyncStatus(
                GetOrgId(),
                requestMsg.RepInfo,
                requestMsg.RemoteRepInfo,
                requestMsg.RemoteAuth,
                requestMsg.Filter,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()));
            return rspMessage;
        }

        /// <summary>
        /// Reads a Source and the operation Guid and returns the handler's status object directly.
        /// No transaction is passed, as in the other calls that name an operation by its Guid.
        /// </summary>
        INetworkMessage GetStatus(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetStatusMessage requestMsg = new GetStatusMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ReplicationStatusResponseMessage rspMessage = new ReplicationStatusResponseMessage();
            rspMessage.ReplicationStatus = mReplicationHandler.GetStatus(
                GetOrgId(),
                requestMsg.Source,
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Uses the caller's full credentials and full version rather than just the user name, and
        /// passes the translation mode, translation table and Timespan from the request. The reply
        /// is an empty VoidMessage.
        /// </summary>
        INetworkMessage ImportPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ImportPackageMessage requestMsg = new ImportPackageMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mReplicationHandler.ImportPackage(
                GetOrgId(),
                requestMsg.DstRepId,
                requestMsg.TranslationMode,
                requestMsg.TranslationTable,
                requestMsg.Timespan,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetCredentials(),
                CmCallContext.Current.GetMachineName(),
                CmCallContext.Current.GetFullVersion());

            return new VoidMessage();
        }

        /// <summary>
        /// Passes the CheckDataExists flag from the request through to the handler along with the
        /// data and the operation Guid. Returns VoidMessage once the handler is done.
        /// </summary>
        INetworkMessage ReplicationSetObjectData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ReplicationSetObjectDataMessage requestMsg = new ReplicationSetObjectDataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mReplicationHandler.ReplicationSetObjectData(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Data,
                requestMsg.CheckDataExists,
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Looks up a changeset by Guid in repository RepId and returns the handler's info object
        /// directly.
        /// </summary>
        INetworkMessage ResolveChangeset(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ResolveChangesetMessage requestMsg = new ResolveChangesetMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ReplicatedChangesetInfoResponseMessage rspMessage = new ReplicatedChangesetInfoResponseMessage();
            rspMessage.ChangesetInfo = mReplicationHandler.ResolveChangeset(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Guid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The writing counterpart of GetPackage: the request's Data is handed to SendBigPackage at
        /// the given Offset for the operation named by the Guid. No transaction is passed, and an
        /// empty VoidMessage is returned.
        /// </summary>
        INetworkMessage SendPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SendPackageMessage requestMsg = new SendPackageMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mReplicationHandler.SendBigPackage(
                GetOrgId(),
                requestMsg.Offset,
                requestMsg.Data,
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// The Guid returned here names the new import operation in the client's later requests.
        /// </summary>
        INetworkMessage StartImportPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            StartImportPackageMessage requestMsg = new StartImportPackageMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            GuidMessage rspMessage = new GuidMessage();
            rspMessage.Guid = mReplicationHandler.StartImportPackage(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Like the other start methods that take credentials, it passes GetCredentials and
        /// GetFullVersion instead of the bare user name.
        /// </summary>
        INetworkMessage StartGetPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            StartGetPackageMessage requestMsg = new StartGetPackageMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The message carries no package version limit, so the server maximum (-1) applies.
            GuidMessage rspMessage = new GuidMessage();
            rspMessage.Guid = mReplicationHandler.StartGetPackage(
                GetOrgId(),
                requestMsg.RepInfo,
                requestMsg.Branch,
                requestMsg.ReplicationParameters,
                -1,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetCredentials(),
                CmCallContext.Current.GetMachineName(),
                CmCallContext.Current.GetFullVersion());
            return rspMessage;
        }

        /// <summary>
        /// Maps the request's boolean to the handler's option type: true becomes
        /// FetchOptions.FetchAcls and false becomes FetchOptions.None. Returns the Guid of the
        /// started fetch.
        /// </summary>
        INetworkMessage StartFetch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            StartFetchMessage requestMsg = new StartFetchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            GuidMessage rspMessage = new GuidMessage();
            rspMessage.Guid = mReplicationHandler.StartFetch(
                GetOrgId(),
                requestMsg.SrcRepInfo,
                requestMsg.SrcBranchInfo,
                requestMsg.DstRepId,
                requestMsg.SrcAuth,
                requestMsg.FetchAcls ? FetchOptions.FetchAcls : FetchOptions.None,
                requestMsg.TranslationMode,
                requestMsg.TranslationTable,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetCredentials(),
                CmCallContext.Current.GetMachineName(),
                CmCallContext.Current.GetFullVersion());
            return rspMessage;
        }

        /// <summary>
        /// Unlike StartFetch, passes FetchAcls to the handler as a plain bool, together with
        /// CheckConflicts. Returns the Guid that names the push in later requests.
        /// </summary>
        INetworkMessage StartPush(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            StartPushMessage requestMsg = new StartPushMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            GuidMessage rspMessage = new GuidMessage();
            rspMessage.Guid = mReplicationHandler.StartPush(
                GetOrgId(),
                requestMsg.SrcRepId,
                requestMsg.SrcBranchInfo,
                requestMsg.DstRepInfo,
                requestMsg.DstAuth,
                requestMsg.FetchAcls,
                requestMsg.CheckConflicts,
                requestMsg.TranslationMode,
                requestMsg.TranslationTable,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetCredentials(),
                CmCallContext.Current.GetMachineName(),
                CmCallContext.Current.GetFullVersion());
            return rspMessage;
        }

        /// <summary>
        /// The request body is an empty VoidMessage, yet it is still deserialized so that the
        /// reader has consumed it before Notify is called. The handler's value is returned as an
        /// Int32Message.
        /// </summary>
        INetworkMessage GetMaxPackageVersionSupported(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            Int32Message rspMessage = new Int32Message();
            rspMessage.Int32 = mReplicationHandler.GetMaxPackageVersionSupported(
                GetOrgId(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Resolves the organization again on every call from the current call context. Each
        /// request method passes it as the first handler argument, so with C#'s left-to-right
        /// evaluation it runs after Notify and before the other context lookups in that call.
        /// </summary>
        uint GetOrgId()
        {
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// Set only in the constructor and read by Handles.
        /// </summary>
        readonly MethodRange mMethodRange;
        /// <summary>
        /// Receives every decoded request. Each private method above makes one call on it.
        /// </summary>
        readonly IServerReplicationHandler mReplicationHandler;
        /// <summary>
        /// Maps the call context's organization to the numeric id that every handler call takes.
        /// </summary>
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
