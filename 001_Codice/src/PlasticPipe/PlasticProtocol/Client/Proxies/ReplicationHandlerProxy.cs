using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client proxy for IReplicationHandler: each interface method fills one request message, makes
    /// one blocking InvokeMethod call on the transport against mServer, and returns a field of the
    /// paired response message. No state is kept between calls beyond the server and transport
    /// given at construction.
    /// </summary>
    public class ReplicationHandlerProxy : IReplicationHandler,
                                          IPlasticProtocolProxy
    {
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;

        /// <summary>
        /// Neither argument is checked here; a null server or transport only shows up on the first
        /// call.
        /// </summary>
        public ReplicationHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The Guid tr identifies a replication transaction started by StartFetch, StartPush,
        /// StartGetPackage or StartImportPackage, which all return a Guid from a GuidMessage reply.
        /// </summary>
        void IReplicationHandler.Cancel(Guid tr)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = tr;

            VoidMessage response = new VoidMessage();
            // The request and the response message types must match what the server expects for
            // PlasticMethods.Cancel; a mismatch corrupts the unpacking rather than failing at
            // compile time, so change both sides together.
            mInvokeMethod.Invoke(mServer, PlasticMethods.Cancel, request, response);
        }

        SerializedBranchesCandidates IReplicationHandler.FilterBranchesCandidates(long repId, SerializedBranchesCandidates branchesCandidates)
        {
            FilterBranchesCandidatesMessage request = new FilterBranchesCandidatesMessage();
            request.RepId = repId;
            request.BranchesCandidates = branchesCandidates;
            
            SerializedBranchesCandidatesResponseMessage response = new SerializedBranchesCandidatesResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FilterBranchesCandidates, request, response);
            
            // The value returned is whatever the transport deserialized into the response; if
            // InvokeMethod throws, no value is returned and the caller sees the exception.
            return response.BranchesCandidates;
        }

        void IReplicationHandler.Finish(Guid tr)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = tr;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.Finish, request, response);
        }

        SerializedBranchesCandidates IReplicationHandler.GetBranchesCandidates(long repId, SerializedGuids branches, Guid excludedReplicationSource)
        {
            GetBranchesCandidatesMessage request = new GetBranchesCandidatesMessage();
            request.RepId = repId;
            request.Branches = branches;
            request.ExcludedReplicationSource = excludedReplicationSource;

            SerializedBranchesCandidatesResponseMessage response = new SerializedBranchesCandidatesResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchesCandidates, request, response);

            return response.BranchesCandidates;
        }

        SerializedBranchesHeads IReplicationHandler.GetBranchesHeads(long repId, BranchesFilter filter)
        {
            GetBranchesHeadsMessage request = new GetBranchesHeadsMessage();
            request.RepId = repId;
            request.Filter = filter;

            SerializedBranchesHeadsResponseMessage response = new SerializedBranchesHeadsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchesHeads, request, response);
            
            return response.BranchesHeads;
        }

        ReplicatedBranchChangesets IReplicationHandler.GetChangesetsOnBranch(long repId, Guid brId)
        {
            GetChangesetsOnBranchMessage request = new GetChangesetsOnBranchMessage();
            request.RepId = repId;
            request.Guid = brId;

            ReplicatedBranchChangesetsResponseMessage response = new ReplicatedBranchChangesetsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetsOnBranch, request, response);
            
            return response.BranchChangesets;
        }

        /// <summary>
        /// The interface member is spelled GetExisitingCsets while the message and method constant
        /// use GetExistingCsets; the spelling must stay as the interface declares it for the
        /// explicit implementation to compile.
        /// </summary>
        SerializedGuids IReplicationHandler.GetExisitingCsets(long repId, SerializedGuids csGuids)
        {
            GetExistingCsetsMessage request = new GetExistingCsetsMessage();
            request.RepId = repId;
            request.Guids = csGuids;

            SerializedGuidsResponseMessage response = new SerializedGuidsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetExistingCsets, request, response);
            
            return response.Guids;
        }

        SerializedSyncNewObjectsInfoResponse IReplicationHandler.GetNewObjectsInfo(long repId, SerializedSyncNewObjectsInfoRequest request)
        {
            // The parameter named request is the payload, so the wire message is held in
            // requestMsg to avoid shadowing it.
            GetNewObjectsInfoMessage requestMsg = new GetNewObjectsInfoMessage();
            requestMsg.RepId = repId;
            requestMsg.ObjectsInfoRequest = request;

            SerializedSyncNewObjectsInfoResponseResponseMessage response = new SerializedSyncNewObjectsInfoResponseResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetNewObjectsInfo, requestMsg, response);
            
            return response.ObjectsInfoResponse;
        }

        Guid IReplicationHandler.GetObjectGuid(long repId, long objId)
        {
            GetObjectGuidMessage request = new GetObjectGuidMessage();
            request.RepId = repId;
            request.ObjId = objId;
            
            GuidMessage response = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectGuid, request, response);
            
            return response.Guid;
        }

        long IReplicationHandler.GetObjectId(long repId, Guid objGuid)
        {
            GetObjectIdMessage request = new GetObjectIdMessage();
            request.RepId = repId;
            request.Guid = objGuid;
            
            Int64ResponseMessage response = new Int64ResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectId, request, response);
            
            return response.Response;
        }

        /// <summary>
        /// Packages move in chunks addressed by transaction, byte offset and size, so a large
        /// package is read by repeated calls with a growing offset, for example offset 0 size 4096,
        /// then offset 4096 size 4096.
        /// </summary>
        byte[] IReplicationHandler.GetPackage(Guid tr, int offset, int size)
        {
            GetPackageMessage request = new GetPackageMessage();
            request.Guid = tr;
            request.Offset = offset;
            request.Size = size;
            
            ByteArrayMessage response = new ByteArrayMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPackage, request, response);
            
            return response.ByteArray;
        }

        PendingChangesets IReplicationHandler.GetPendingChangesets(long srcRepId, Guid srcBranch, RepositoryInfo dstRepInfo, SerializedCredentials dstAuth)
        {
            GetPendingChangesetsMessage request = new GetPendingChangesetsMessage();
            request.SrcRepId = srcRepId;
            request.SrcBranch = srcBranch;
            request.DstRepInfo = dstRepInfo;
            request.DstAuth = dstAuth;
            
            PendingChangesetsResponseMessage response = new PendingChangesetsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPendingChangesets, request, response);
            
            return response.PendingChangesets;
        }

        IList IReplicationHandler.GetPushedFileRevisions(Guid tr)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = tr;

            RevisionInfoArrayResponseMessage response = new RevisionInfoArrayResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPushedFileRevisions, request, response);

            // RevisionInfos is dereferenced without a check, so a reply with no revision array
            // would throw a NullReferenceException here instead of returning null.
            return response.RevisionInfos.Data;
        }

        IList IReplicationHandler.GetReplicationSourcesForObjects(long repId, IList objIds)
        {
            GetReplicationSourcesForObjectsMessage request = new GetReplicationSourcesForObjectsMessage();
            request.RepId = repId;
            request.ObjIds = objIds;
            
            ReplicationSourceInfoListResponseMessage response = new ReplicationSourceInfoListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetReplicationSourcesForObjects, request, response);
            
            return response.ReplicationSourceList;
        }

        /// <summary>
        /// Unlike GetPendingChangesets, which takes SerializedCredentials, this call takes plain
        /// Credentials for the remote side; the message field type must accept that form.
        /// </summary>
        SerializedReplicationSyncStatus IReplicationHandler.GetReplicationSyncStatus(
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter)
        {
            GetReplicationSyncStatusMessage request = new GetReplicationSyncStatusMessage();
            request.RepInfo = repInfo;
            request.RemoteRepInfo = remoteRepInfo;
            request.RemoteAuth = remoteAuth;
            request.Filter = filter;

            SerializedReplicationSyncStatusResponseMessage response = new SerializedReplicationSyncStatusResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetReplicationSyncStatus, request, response);

            return response.ReplicationSyncStatus;
        }

        ReplicationStatus IReplicationHandler.GetStatus(Guid tr)
        {
            GetStatusMessage request = new GetStatusMessage();
            request.Guid = tr;

            ReplicationStatusResponseMessage response = new ReplicationStatusResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetStatus, request, response);
            
            return response.ReplicationStatus;
        }

        /// <summary>
        /// The translation mode and table travel with the import so the server can remap SEIDs for
        /// the destination repository; timespan is forwarded unchanged.
        /// </summary>
        void IReplicationHandler.ImportPackage(long dstRepId, EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable, long timespan)
        {
            ImportPackageMessage request = new ImportPackageMessage();
            request.DstRepId = dstRepId;
            request.TranslationMode = translationMode;
            request.TranslationTable = translationTable;
            request.Timespan = timespan;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ImportPackage, request, response);
        }

        /// <summary>
        /// KeepTransactionAlive and RestoreTransactionAlive carry no transaction Guid, so they act
        /// on whatever transaction the server ties to this connection, not one named by the caller.
        /// </summary>
        void IReplicationHandler.KeepTransactionAlive()
        {
            VoidMessage request = new VoidMessage();

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.KeepTransactionAlive, request, response);
        }

        void IReplicationHandler.ReplicationSetObjectData(Guid tr, long repId, DataPacket data)
        {
            ReplicationSetObjectDataMessage request = new ReplicationSetObjectDataMessage();
            request.Guid = tr;
            request.RepId = repId;
            request.Data = data;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ReplicationSetObjectData, request, response);
        }

        ReplicatedChangesetInfo IReplicationHandler.ResolveChangeset(long repId, Guid csId)
        {
            ResolveChangesetMessage request = new ResolveChangesetMessage();
            request.RepId = repId;
            request.Guid = csId;
            
            ReplicatedChangesetInfoResponseMessage response = new ReplicatedChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ResolveChangeset, request, response);
            
            return response.ChangesetInfo;
        }

        void IReplicationHandler.RestoreTransactionAlive()
        {
            VoidMessage request = new VoidMessage();

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RestoreTransactionAlive, request, response);
        }

        /// <summary>
        /// The offset says where this chunk belongs in the package being sent; chunks are sent as
        /// separate calls, so the caller is responsible for covering every offset once.
        /// </summary>
        void IReplicationHandler.SendPackage(Guid tr, int offset, byte[] data)
        {
            SendPackageMessage request = new SendPackageMessage();
            request.Guid = tr;
            request.Offset = offset;
            request.Data = data;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.SendPackage, request, response);
        }

        /// <summary>
        /// The bool flag arrives as bFetchAcLs and is sent as FetchAcls; StartPush uses the same
        /// field for the same flag.
        /// </summary>
        Guid IReplicationHandler.StartFetch(
            RepositoryInfo srcRepInfo, BranchInfo srcBranchInfo, long dstRepId,
            SerializedCredentials srcAuth, bool bFetchAcLs,
            EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable)
        {
            StartFetchMessage request = new StartFetchMessage();
            request.SrcRepInfo = srcRepInfo;
            request.SrcBranchInfo = srcBranchInfo;
            request.DstRepId = dstRepId;
            request.SrcAuth = srcAuth;
            request.FetchAcls = bFetchAcLs;
            request.TranslationMode = translationMode;
            request.TranslationTable = translationTable;

            GuidMessage response = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.StartFetch, request, response);

            return response.Guid;
        }

        Guid IReplicationHandler.StartGetPackage(RepositoryInfo repInfo, Guid branch,
            ReplicationParameters replicationParameters)
        {
            StartGetPackageMessage request = new StartGetPackageMessage();
            request.RepInfo = repInfo;
            request.Branch = branch;
            request.ReplicationParameters = replicationParameters;

            GuidMessage response = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.StartGetPackage, request, response);
            
            return response.Guid;
        }

        Guid IReplicationHandler.StartImportPackage(long repId)
        {
            StartImportPackageMessage request = new StartImportPackageMessage();
            request.RepId = repId;

            GuidMessage response = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.StartImportPackage, request, response);
            
            return response.Guid;
        }

        /// <summary>
        /// StartPush differs from StartFetch in taking the source as a local repository id and the
        /// destination as RepositoryInfo with credentials, and in adding CheckConflicts.
        /// </summary>
        Guid IReplicationHandler.StartPush(
            long srcRepId, BranchInfo srcBranchInfo, RepositoryInfo dstRepInfo, 
            SerializedCredentials dstAuth,
            bool bFetchAcLs, bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable)
        {
            StartPushMessage request = new StartPushMessage();
            request.SrcRepId = srcRepId;
            request.SrcBranchInfo = srcBranchInfo;
            request.DstRepInfo = dstRepInfo;
            request.DstAuth = dstAuth;
            request.FetchAcls = bFetchAcLs;
            request.CheckConflicts = bCheckConflicts;
            request.TranslationMode = translationMode;
            request.TranslationTable = translationTable;

            GuidMessage response = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.StartPush, request, response);
            
            return response.Guid;
        }

        /// <summary>
        /// Exposes the same transport instance this proxy sends through, so callers share the
        /// connection rather than opening a new one.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }
    }
}
