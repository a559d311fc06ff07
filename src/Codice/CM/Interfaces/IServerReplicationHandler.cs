/*
 * Declares the server side of replication as one interface that inherits
 * Codice.CM.Server.ICmService. Every method takes the organization id first, then a transaction
 * Guid and the client machine name. Four calls take Credentials and a short client version where
 * the rest take the caller's SEID: StartGetPackage, ImportPackage, StartFetch and StartPush.
 * Package bytes move in chunks through GetBigPackage and SendBigPackage, each addressed by offset.
 * GetStatus, Cancel and Finish take no repository or branch, only the ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    public interface IServerReplicationHandler : Codice.CM.Server.ICmService
    {
        /// <summary>
        /// Returns a Guid rather than package data. It takes the caller's highest supported package
        /// version as an int, the same type that GetMaxPackageVersionSupported returns.
        /// </summary>
        Guid StartGetPackage(
            uint orgId,
            RepositoryInfo repInfo,
            Guid branch,
            ReplicationParameters replicationParams,
            int maxPackageVersionSupported,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion);

        int GetMaxPackageVersionSupported(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        ReplicationStatus GetStatus(
            uint orgId,
            ReplicationStatus.RequestSource source,
            Guid trId,
            SEID user,
            string clientMachine);

        void Cancel(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The offset is a long and the size an int. A package can therefore be larger than int
        /// range, while each returned chunk stays within the length a byte array can hold.
        /// </summary>
        byte[] GetBigPackage(
            uint orgId,
            long offset,
            int size,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Upload counterpart of GetBigPackage. The chunk length is the length of the data array,
        /// and it is placed at a long offset.
        /// </summary>
        void SendBigPackage(
            uint orgId,
            long offset,
            byte[] data,
            Guid trId,
            SEID user,
            string clientMachine);

        Guid StartImportPackage(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the SEID translation mode and translation table as a pair. StartFetch and
        /// StartPush take the same pair. The timespan is a raw long, not a TimeSpan.
        /// </summary>
        void ImportPackage(
            uint orgId,
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion);

        Guid GetObjectGuid(
            uint orgId,
            RepId repId,
            long objId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Batch counterpart of GetObjectGuid, with the types reversed: a list of Guids goes in and
        /// a list of long ids comes out.
        /// </summary>
        List<long> GetObjectIdsFromGuids(
            uint orgId,
            RepId repId,
            List<Guid> guids,
            Guid trId,
            SEID user,
            string clientMachine);

        ReplicatedBranchChangesets GetChangesetsOnBranch(
            uint orgId,
            RepId repId,
            Guid brId,
            Guid trId,
            SEID user,
            string clientMachine);

        ReplicatedChangesetInfo ResolveChangeset(
            uint orgId,
            RepId repId,
            Guid csId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The source is a full RepositoryInfo and BranchInfo with its own Credentials, while the
        /// destination is only a RepId. StartPush mirrors this: a RepId source, and a
        /// RepositoryInfo destination with its Credentials.
        /// </summary>
        Guid StartFetch(
            uint orgId,
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion);

        Guid StartPush(
            uint orgId,
            RepId srcRepId,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion);

        PendingChangesets GetPendingChangesets(
            uint orgId,
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            Guid trId,
            SEID user,
            string clientMachine);

        void Finish(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        void ReplicationSetObjectData(
            uint orgId,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Both the object ids going in and the result coming out are non-generic IList, so the
        /// signature does not fix the element types.
        /// </summary>
        IList GetReplicationSourcesForObjects(
            uint orgId,
            RepId repId,
            IList objIds,
            Guid trId,
            SEID user,
            string clientMachine);

        List<RevisionInfo> GetPushedFileRevisions(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        List<BranchHead> GetBranchesHeads(
            uint orgId,
            RepId repId,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine);

        List<Guid> GetExistingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Excludes one replication source, given as a single Guid. FilterBranchesCandidates takes
        /// a List&lt;BranchCandidates&gt;, the same type this method returns.
        /// </summary>
        List<BranchCandidates> GetBranchesCandidates(
            uint orgId,
            RepId repId,
            List<Guid> branches,
            Guid excludedReplicationSource,
            Guid trId,
            SEID user,
            string clientMachine);

        List<BranchCandidates> FilterBranchesCandidates(
            uint orgId,
            RepId repId,
            List<BranchCandidates> branchesCandidates,
            Guid trId,
            SEID user,
            string clientMachine);

        SyncNewObjectsInfoResponse GetNewObjectsInfo(
            uint orgId,
            RepId repId,
            SyncNewObjectsInfoRequest request,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes a local and a remote RepositoryInfo, with Credentials only for the remote one and
        /// an optional branch filter.
        /// </summary>
        ReplicationSyncStatus GetReplicationSyncStatus(
            uint orgId,
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine);

        List<PushedFile> GetPushedFiles(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        void ContactServer(
            uint orgId,
            string server,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
