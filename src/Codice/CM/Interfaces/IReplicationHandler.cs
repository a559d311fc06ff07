/*
 * Declares the server-side replication contract. StartGetPackage, StartImportPackage, StartFetch
 * and StartPush each return a Guid. The per-transfer calls (package chunks, GetStatus, Cancel,
 * Finish, ReplicationSetObjectData, GetPushedFileRevisions) take a Guid tr. Other members
 * translate object ids and Guids within a repository, look up changesets and branch heads, and
 * work out synchronization candidates and status between two repositories.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace Codice.CM.Interfaces
{
    public interface IReplicationHandler
    {
        /// <summary>
        /// The package is not returned here, only a Guid; its data moves through the chunked calls
        /// below, which take a Guid tr.
        /// </summary>
        Guid StartGetPackage(
           RepositoryInfo repInfo,
           Guid branch,
           ReplicationParameters replicationParameters);
        Guid StartImportPackage(RepId repId);
        /// <summary>
        /// Returns nothing and takes no Guid, unlike StartImportPackage. It shares the SEID
        /// translation mode and table pair with StartFetch and StartPush.
        /// </summary>
        void ImportPackage(
           RepId dstRepId,
           EnumReplicationSEIDTranslationMode translationMode,
           SEIDTranslationTable translationTable,
           long timespan);
        Guid StartFetch(
           RepositoryInfo srcRepInfo,
           BranchInfo srcBranchInfo,
           RepId dstRepId,
           Credentials srcAuth,
           bool bFetchACLs,
           EnumReplicationSEIDTranslationMode translationMode,
           SEIDTranslationTable translationTable);
        /// <summary>
        /// Mirrors StartFetch: the source is a local RepId and the destination a RepositoryInfo
        /// with dstAuth. It adds bCheckConflicts.
        /// </summary>
        Guid StartPush(
           RepId srcRepId,
           BranchInfo srcBranchInfo,
           RepositoryInfo dstRepInfo,
           Credentials dstAuth,
           bool bFetchACLs,
           bool bCheckConflicts,
           EnumReplicationSEIDTranslationMode translationMode,
           SEIDTranslationTable translationTable);
        PendingChangesets GetPendingChangesets(
           RepId srcRepId,
           Guid srcBranch,
           RepositoryInfo dstRepInfo,
           Credentials dstAuth);
        /// <summary>
        /// offset is an int here, so the position in a package cannot pass Int32.MaxValue bytes;
        /// size stays an int in both variants.
        /// </summary>
        byte[] GetPackage(
           Guid tr,
           int offset,
           int size);
        void SendPackage(
           Guid tr,
           int offset,
           byte[] data);
        /// <summary>
        /// GetBigPackage and SendBigPackage are GetPackage and SendPackage with a 64-bit offset.
        /// </summary>
        byte[] GetBigPackage(
           Guid tr,
           long offset,
           int size);
        void SendBigPackage(
           Guid tr,
           long offset,
           byte[] data);
        ReplicationStatus GetStatus(Guid tr);
        void Cancel(Guid tr);
        void Finish(Guid tr);
        void ReplicationSetObjectData(Guid tr, RepId repId, DataPacket data, bool bCheckDataExists);
        /// <summary>
        /// GetObjectGuid and GetObjectId translate in opposite directions within one repository;
        /// GetObjectIdsFromGuids does the Guid-to-id lookup for a whole list.
        /// </summary>
        Guid GetObjectGuid(RepId repId, long objId);
        long GetObjectId(RepId repId, Guid objGuid);
        List<long> GetObjectIdsFromGuids(RepId repId, List<Guid> guids);
        ReplicatedBranchChangesets GetChangesetsOnBranch(RepId repId, Guid brId);
        ReplicatedChangesetInfo ResolveChangeset(RepId repId, Guid csId);
        IList GetReplicationSourcesForObjects(RepId repId, IList objIds);
        IList GetPushedFileRevisions(Guid tr);
        /// <summary>
        /// Unlike the per-transfer calls above, KeepTransactionAlive and RestoreTransactionAlive
        /// take no Guid tr.
        /// </summary>
        void KeepTransactionAlive();
        void RestoreTransactionAlive();
        void ContactServer(string server);
        SerializedBranchesHeads GetBranchesHeads(RepId repId, BranchesFilter filter);
        SerializedGuids GetExistingCsets(RepId repId, SerializedGuids csGuids);
        /// <summary>
        /// FilterBranchesCandidates takes this call's result type as its input, so its output can
        /// be passed straight to it.
        /// </summary>
        SerializedBranchesCandidates GetBranchesCandidates(RepId repId, SerializedGuids branches, Guid excludedReplicationSource);
        SerializedBranchesCandidates FilterBranchesCandidates(RepId repId, SerializedBranchesCandidates branchesCandidates);
        SerializedSyncNewObjectsInfoResponse GetNewObjectsInfo(RepId repId, SerializedSyncNewObjectsInfoRequest request);
        SerializedReplicationSyncStatus GetReplicationSyncStatus(RepositoryInfo repInfo, RepositoryInfo remoteRepInfo, Credentials remoteAuth, BranchesFilter filter);
    }
}
