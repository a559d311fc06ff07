using System;
using System.Collections;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Replication contract; most long-running operations return a transaction Guid that later
    /// calls use to poll, transfer data, cancel or finish.
    /// </summary>
    public interface IReplicationHandler
    {
        /// <summary>
        /// Starts building a package for one branch; the returned Guid is the handle for
        /// GetPackage, GetStatus, Cancel and Finish.
        /// </summary>
        Guid StartGetPackage(
           RepositoryInfo repInfo,
           Guid branch,
           ReplicationParameters replicationParameters);
        Guid StartImportPackage(long repId);
        void ImportPackage(
           long dstRepId,
           EnumReplicationSEIDTranslationMode translationMode,
           SEIDTranslationTable translationTable,
           long timespan);
        Guid StartFetch(
           RepositoryInfo srcRepInfo,
           BranchInfo srcBranchInfo,
           long dstRepId,
           SerializedCredentials srcAuth,
           bool bFetchACLs,
           EnumReplicationSEIDTranslationMode translationMode,
           SEIDTranslationTable translationTable);
        Guid StartPush(
           long srcRepId,
           BranchInfo srcBranchInfo,
           RepositoryInfo dstRepInfo,
           SerializedCredentials dstAuth,
           bool bFetchACLs,
           bool bCheckConflicts,
           EnumReplicationSEIDTranslationMode translationMode,
           SEIDTranslationTable translationTable);
        PendingChangesets GetPendingChangesets(
           long srcRepId,
           Guid srcBranch,
           RepositoryInfo dstRepInfo,
           SerializedCredentials dstAuth);
        /// <summary>
        /// Reads the package in chunks of up to size bytes starting at offset, within the
        /// transaction named by tr.
        /// </summary>
        byte[] GetPackage(
           Guid tr,
           int offset,
           int size);
        /// <summary>
        /// Uploads one chunk of package data at offset for the transaction tr.
        /// </summary>
        void SendPackage(
           Guid tr,
           int offset,
           byte[] data);
        /// <summary>
        /// Reports progress for the transaction tr.
        /// </summary>
        ReplicationStatus GetStatus(Guid tr);
        /// <summary>
        /// Cancel and Finish both end the transaction tr; only Finish is the normal completion.
        /// </summary>
        void Cancel(Guid tr);
        void Finish(Guid tr);
        void ReplicationSetObjectData(Guid tr, long repId, DataPacket data);
        /// <summary>
        /// GetObjectGuid and GetObjectId map between the local numeric id and the Guid of the same
        /// object.
        /// </summary>
        Guid GetObjectGuid(long repId, long objId);
        long GetObjectId(long repId, Guid objGuid);
        ReplicatedBranchChangesets GetChangesetsOnBranch(long repId, Guid brId);
        ReplicatedChangesetInfo ResolveChangeset(long repId, Guid csId);
        IList GetReplicationSourcesForObjects(long repId, IList objIds);
        IList GetPushedFileRevisions(Guid tr);
        void KeepTransactionAlive();
        void RestoreTransactionAlive();
        SerializedBranchesHeads GetBranchesHeads(long repId, BranchesFilter filter);
        SerializedGuids GetExisitingCsets(long repId, SerializedGuids csGuids);
        SerializedBranchesCandidates GetBranchesCandidates(long repId, SerializedGuids branches, Guid excludedReplicationSource);
        SerializedBranchesCandidates FilterBranchesCandidates(long repId, SerializedBranchesCandidates branchesCandidates);
        SerializedSyncNewObjectsInfoResponse GetNewObjectsInfo(long repId, SerializedSyncNewObjectsInfoRequest request);
        SerializedReplicationSyncStatus GetReplicationSyncStatus(RepositoryInfo repInfo, RepositoryInfo remoteRepInfo, Credentials remoteAuth, BranchesFilter filter);
    }
}
