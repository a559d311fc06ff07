/*
 * Turns each replication call made through the interface into one remote request that goes to the
 * single server given at construction. Most methods follow the same path: build a request message
 * from the arguments, create an empty response message, pass both to the invoke method with a
 * method code, then return one field of the response. The class keeps no state besides the two
 * readonly fields, and it does not check that calls come in any particular order. The GetObjectId,
 * GetObjectIdsFromGuids, KeepTransactionAlive, RestoreTransactionAlive and ContactServer calls
 * throw at once and send nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IReplicationHandler, used by a server to replicate with another one: each
    /// call is one request and response with the remote server.
    /// </summary>
    public class ReplicationHandlerProxy : IReplicationHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Neither argument is checked. A null invokeMethod only shows up later, as a
        /// NullReferenceException on the first call that uses it.
        /// </summary>
        public ReplicationHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The repository info, branch Guid and replication parameters go into one
        /// StartGetPackageMessage. The result is the Guid found in the GuidMessage after Invoke
        /// returns.
        /// </summary>
        Guid IReplicationHandler.StartGetPackage(RepositoryInfo repInfo, Guid branch, ReplicationParameters replicationParameters)
        {
            StartGetPackageMessage request = new StartGetPackageMessage();
            request.RepInfo = repInfo;
            request.Branch = branch;
            request.ReplicationParameters = replicationParameters;

            // The response is created empty and handed to Invoke. The value read from it
            // afterwards is whatever it holds once Invoke returns.
            GuidMessage response = new GuidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.StartGetPackage, request, response);

            return response.Guid;
        }

        /// <summary>
        /// The only input is the repository id. Like the other Start calls, it returns the Guid
        /// from a GuidMessage response.
        /// </summary>
        Guid IReplicationHandler.StartImportPackage(RepId repId)
        {
            StartImportPackageMessage request = new StartImportPackageMessage();
            request.RepId = repId;

            GuidMessage response = new GuidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.StartImportPackage, request, response);

            return response.Guid;
        }

        /// <summary>
        /// Nothing is returned to the caller. The VoidMessage still gives Invoke a response object
        /// for the call.
        /// </summary>
        void IReplicationHandler.ImportPackage(RepId dstRepId, EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable, long timespan)
        {
            ImportPackageMessage request = new ImportPackageMessage();
            request.DstRepId = dstRepId;
            request.TranslationMode = translationMode;
            request.TranslationTable = translationTable;
            request.Timespan = timespan;

            // VoidMessage has no field that this class reads. It is used wherever the interface
            // method returns void.
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ImportPackage, request, response);
        }

        /// <summary>
        /// The bFetchACLs argument goes into FetchAcls. Source credentials travel with the request,
        /// so the server that receives it gets them too.
        /// </summary>
        Guid IReplicationHandler.StartFetch(RepositoryInfo srcRepInfo, BranchInfo srcBranchInfo, RepId dstRepId, Credentials srcAuth, bool bFetchACLs, EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable)
        {
            StartFetchMessage request = new StartFetchMessage();
            request.SrcRepInfo = srcRepInfo;
            request.SrcBranchInfo = srcBranchInfo;
            request.DstRepId = dstRepId;
            request.SrcAuth = srcAuth;
            request.FetchAcls = bFetchACLs;
            request.TranslationMode = translationMode;
            request.TranslationTable = translationTable;

            GuidMessage response = new GuidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.StartFetch, request, response);

            return response.Guid;
        }

        /// <summary>
        /// The same flag name as in StartFetch is stored in FetchAcls. bCheckConflicts goes into
        /// CheckConflicts, a field StartFetch does not set.
        /// </summary>
        Guid IReplicationHandler.StartPush(RepId srcRepId, BranchInfo srcBranchInfo, RepositoryInfo dstRepInfo, Credentials dstAuth, bool bFetchACLs, bool bCheckConflicts, EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable)
        {
            StartPushMessage request = new StartPushMessage();
            request.SrcRepId = srcRepId;
            request.SrcBranchInfo = srcBranchInfo;
            request.DstRepInfo = dstRepInfo;
            request.DstAuth = dstAuth;
            request.FetchAcls = bFetchACLs;
            request.CheckConflicts = bCheckConflicts;
            request.TranslationMode = translationMode;
            request.TranslationTable = translationTable;

            GuidMessage response = new GuidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.StartPush, request, response);

            return response.Guid;
        }

        /// <summary>
        /// Returns the PendingChangesets object from the response exactly as Invoke leaves it. No
        /// post-processing is done here.
        /// </summary>
        PendingChangesets IReplicationHandler.GetPendingChangesets(RepId srcRepId, Guid srcBranch, RepositoryInfo dstRepInfo, Credentials dstAuth)
        {
            GetPendingChangesetsMessage request = new GetPendingChangesetsMessage();
            request.SrcRepId = srcRepId;
            request.SrcBranch = srcBranch;
            request.DstRepInfo = dstRepInfo;
            request.DstAuth = dstAuth;

            PendingChangesetsResponseMessage response = new PendingChangesetsResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetPendingChangesets, request, response);

            return response.PendingChangesets;
        }

        /// <summary>
        /// Reads one chunk of size bytes at offset for the given Guid. The offset is an int, so for
        /// example offset 0 with size 65536 asks for the first 65536 bytes.
        /// </summary>
        byte[] IReplicationHandler.GetPackage(Guid tr, int offset, int size)
        {
            GetPackageMessage request = new GetPackageMessage();
            request.Guid = tr;
            request.Offset = offset;
            request.Size = size;

            ByteArrayMessage response = new ByteArrayMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetPackage, request, response);

            return response.ByteArray;
        }

        /// <summary>
        /// Uploads the data array at the given offset. The array is placed in the request as given,
        /// with no length check here.
        /// </summary>
        void IReplicationHandler.SendPackage(Guid tr, int offset, byte[] data)
        {
            SendPackageMessage request = new SendPackageMessage();
            request.Guid = tr;
            request.Offset = offset;
            request.Data = data;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SendPackage, request, response);
        }

        /// <summary>
        /// Uses the same GetPackageMessage and PlasticMethods.GetPackage code as GetPackage. The
        /// only difference is a long offset, which the message's Offset field also takes, so
        /// offsets above int.MaxValue reach the request unchanged.
        /// </summary>
        byte[] IReplicationHandler.GetBigPackage(Guid tr, long offset, int size)
        {
            GetPackageMessage request = new GetPackageMessage();
            request.Guid = tr;
            request.Offset = offset;
            request.Size = size;

            ByteArrayMessage response = new ByteArrayMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetPackage, request, response);

            return response.ByteArray;
        }

        /// <summary>
        /// Uses the same SendPackageMessage and PlasticMethods.SendPackage code as SendPackage,
        /// except that the offset is a long.
        /// </summary>
        void IReplicationHandler.SendBigPackage(Guid tr, long offset, byte[] data)
        {
            SendPackageMessage request = new SendPackageMessage();
            request.Guid = tr;
            request.Offset = offset;
            request.Data = data;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SendPackage, request, response);
        }

        /// <summary>
        /// Sends only the Guid and returns the ReplicationStatus object that the response holds
        /// after Invoke.
        /// </summary>
        ReplicationStatus IReplicationHandler.GetStatus(Guid tr)
        {
            GetStatusMessage request = new GetStatusMessage();
            request.Guid = tr;

            ReplicationStatusResponseMessage response = new ReplicationStatusResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetStatus, request, response);

            return response.ReplicationStatus;
        }

        /// <summary>
        /// Here the request is a GuidMessage, the same type the Start calls use as their response.
        /// Only the method code tells Cancel and Finish apart.
        /// </summary>
        void IReplicationHandler.Cancel(Guid tr)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = tr;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.Cancel, request, response);
        }

        /// <summary>
        /// Finish sends the same GuidMessage shape as Cancel, but with the PlasticMethods.Finish
        /// code.
        /// </summary>
        void IReplicationHandler.Finish(Guid tr)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = tr;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.Finish, request, response);
        }

        /// <summary>
        /// The DataPacket goes into the request together with the Guid, the repository id and the
        /// bCheckDataExists flag. Nothing is returned.
        /// </summary>
        void IReplicationHandler.ReplicationSetObjectData(Guid tr, RepId repId, DataPacket data, bool bCheckDataExists)
        {
            ReplicationSetObjectDataMessage request = new ReplicationSetObjectDataMessage();
            request.Guid = tr;
            request.RepId = repId;
            request.Data = data;
            request.CheckDataExists = bCheckDataExists;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ReplicationSetObjectData, request, response);
        }

        /// <summary>
        /// Asks for the Guid of the numeric object id objId in the given repository.
        /// </summary>
        Guid IReplicationHandler.GetObjectGuid(RepId repId, long objId)
        {
            GetObjectGuidMessage request = new GetObjectGuidMessage();
            request.RepId = repId;
            request.ObjId = objId;

            GuidMessage response = new GuidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetObjectGuid, request, response);

            return response.Guid;
        }

        /// <summary>
        /// These have no request message in this protocol version.
        /// </summary>
        long IReplicationHandler.GetObjectId(RepId repId, Guid objGuid)
        {
            // Throws before anything is sent. The code carried by the exception is
            // PlasticMethods.Unknow.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.Unknow);
        }

        /// <summary>
        /// Also throws without a server round trip. Here the exception carries the
        /// GetObjectIdsFromGuids method code.
        /// </summary>
        List<long> IReplicationHandler.GetObjectIdsFromGuids(RepId repId, List<Guid> guids)
        {
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.GetObjectIdsFromGuids);
        }

        ReplicatedBranchChangesets IReplicationHandler.GetChangesetsOnBranch(RepId repId, Guid brId)
        {
            GetChangesetsOnBranchMessage request = new GetChangesetsOnBranchMessage();
            request.RepId = repId;
            request.Guid = brId;

            ReplicatedBranchChangesetsResponseMessage response = new ReplicatedBranchChangesetsResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetChangesetsOnBranch, request, response);

            return response.BranchChangesets;
        }

        ReplicatedChangesetInfo IReplicationHandler.ResolveChangeset(RepId repId, Guid csId)
        {
            ResolveChangesetMessage request = new ResolveChangesetMessage();
            request.RepId = repId;
            request.Guid = csId;

            ReplicatedChangesetInfoResponseMessage response = new ReplicatedChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ResolveChangeset, request, response);

            return response.ChangesetInfo;
        }

        /// <summary>
        /// Both the object id list and the result are untyped IList values, so the element types
        /// are not checked here.
        /// </summary>
        IList IReplicationHandler.GetReplicationSourcesForObjects(RepId repId, IList objIds)
        {
            GetReplicationSourcesForObjectsMessage request = new GetReplicationSourcesForObjectsMessage();
            request.RepId = repId;
            request.ObjIds = objIds;

            ReplicationSourceInfoListResponseMessage response = new ReplicationSourceInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetReplicationSourcesForObjects, request, response);

            return response.ReplicationSourceList;
        }

        /// <summary>
        /// The Guid argument is stored in the request's TransactionId field, not in a field named
        /// Guid as in the other calls.
        /// </summary>
        IList IReplicationHandler.GetPushedFileRevisions(Guid tr)
        {
            GetPushedFileRevisionsMessage request = new GetPushedFileRevisionsMessage();
            request.TransactionId = tr;

            RevisionInfoArrayResponseMessage response = new RevisionInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetPushedFileRevisions, request, response);

            return response.RevisionInfos;
        }

        /// <summary>
        /// The server has no operation behind these.
        /// </summary>
        void IReplicationHandler.KeepTransactionAlive()
        {
            // KeepTransactionAlive, RestoreTransactionAlive and ContactServer each throw
            // MethodNotFoundException with their own method code and send nothing.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.KeepTransactionAlive);
        }

        void IReplicationHandler.RestoreTransactionAlive()
        {
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.RestoreTransactionAlive);
        }

        /// <summary>
        /// The server argument is not used because the method throws straight away.
        /// </summary>
        void IReplicationHandler.ContactServer(string server)
        {
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.ContactServer);
        }

        /// <summary>
        /// The BranchesFilter is passed through as given. The heads come back wrapped in a
        /// SerializedBranchesHeads object.
        /// </summary>
        SerializedBranchesHeads IReplicationHandler.GetBranchesHeads(RepId repId, BranchesFilter filter)
        {
            GetBranchesHeadsMessage request = new GetBranchesHeadsMessage();
            request.RepId = repId;
            request.Filter = filter;

            SerializedBranchesHeadsResponseMessage response = new SerializedBranchesHeadsResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetBranchesHeads, request, response);

            return response.BranchesHeads;
        }

        /// <summary>
        /// Sends a set of changeset Guids and returns the Guids from the response.
        /// </summary>
        SerializedGuids IReplicationHandler.GetExistingCsets(RepId repId, SerializedGuids csGuids)
        {
            GetExistingCsetsMessage request = new GetExistingCsetsMessage();
            request.RepId = repId;
            request.Guids = csGuids;

            SerializedGuidsResponseMessage response = new SerializedGuidsResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetExistingCsets, request, response);

            return response.Guids;
        }

        /// <summary>
        /// The request carries no excluded replication source, so the server excludes none.
        /// </summary>
        SerializedBranchesCandidates IReplicationHandler.GetBranchesCandidates(RepId repId, SerializedGuids branches, Guid excludedReplicationSource)
        {
            GetBranchesCandidatesMessage request = new GetBranchesCandidatesMessage();
            request.RepId = repId;
            request.Branches = branches;

            SerializedBranchesCandidatesResponseMessage response = new SerializedBranchesCandidatesResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetBranchesCandidates, request, response);

            return response.BranchesCandidates;
        }

        /// <summary>
        /// Sends a candidates set and gets back another SerializedBranchesCandidates object, read
        /// from the same response type that GetBranchesCandidates uses.
        /// </summary>
        SerializedBranchesCandidates IReplicationHandler.FilterBranchesCandidates(RepId repId, SerializedBranchesCandidates branchesCandidates)
        {
            FilterBranchesCandidatesMessage request = new FilterBranchesCandidatesMessage();
            request.RepId = repId;
            request.BranchesCandidates = branchesCandidates;

            SerializedBranchesCandidatesResponseMessage response = new SerializedBranchesCandidatesResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FilterBranchesCandidates, request, response);

            return response.BranchesCandidates;
        }

        /// <summary>
        /// Wraps the serialized request object in GetNewObjectsInfoMessage and returns the
        /// serialized response object without changing it.
        /// </summary>
        SerializedSyncNewObjectsInfoResponse IReplicationHandler.GetNewObjectsInfo(RepId repId, SerializedSyncNewObjectsInfoRequest objectsInfoRequest)
        {
            GetNewObjectsInfoMessage request = new GetNewObjectsInfoMessage();
            request.RepId = repId;
            request.ObjectsInfoRequest = objectsInfoRequest;

            SerializedSyncNewObjectsInfoResponseResponseMessage response = new SerializedSyncNewObjectsInfoResponseResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetNewObjectsInfo, request, response);

            return response.ObjectsInfoResponse;
        }

        /// <summary>
        /// Both the local and the remote repository info go in one request, along with the remote
        /// credentials and the filter.
        /// </summary>
        SerializedReplicationSyncStatus IReplicationHandler.GetReplicationSyncStatus(RepositoryInfo repInfo, RepositoryInfo remoteRepInfo, Credentials remoteAuth, BranchesFilter filter)
        {
            GetReplicationSyncStatusMessage request = new GetReplicationSyncStatusMessage();
            request.RepInfo = repInfo;
            request.RemoteRepInfo = remoteRepInfo;
            request.RemoteAuth = remoteAuth;
            request.Filter = filter;

            SerializedReplicationSyncStatusResponseMessage response = new SerializedReplicationSyncStatusResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetReplicationSyncStatus, request, response);

            return response.ReplicationSyncStatus;
        }

        /// <summary>
        /// Gives callers the same IInvokeMethod instance this proxy uses for every call.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Every Invoke call receives this server as its target.
        /// </summary>
        readonly PlasticServer mServer;
        /// <summary>
        /// This is the only channel used for remote calls, and it is shared with anyone who calls
        /// GetInvokeMethod.
        /// </summary>
        readonly IInvokeMethod mInvokeMethod;
    }
}
