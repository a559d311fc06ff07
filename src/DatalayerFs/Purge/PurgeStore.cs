/*
 * Implements IPurgeStore over the organization's storage files and two PurgeQueue instances.
 * Saving a request writes the purge row and its file-type rows, then puts the purge on the
 * revision-discovery queue. Running a request marks the purge as queued with a timestamp and puts
 * it on the run queue. Deleting marks a purge Deleting and then removes its revision, file-type
 * and purge rows in that order. This applies both to one purge and to every purge of a deleted
 * repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Purge
{
    internal class PurgeStore : IPurgeStore
    {
        /// <summary>
        /// The SeidStore is built here from the sequences, SEID cache, activator and creation lock,
        /// and only it uses them.
        /// </summary>
        internal PurgeStore(
            PurgeQueue calculateRevisionsToPurgeQueue,
            PurgeQueue runPurgeQueue,
            ISequences sequences,
            StorageFiles storageFiles,
            PurgeExtensionCache purgeExtensionCache,
            SeidCache seidCache,
            SeidActivator seidActivator,
            ILockPerOrganization seidCreationLock)
        {
            mCalculateRevisionsToPurgeQueue = calculateRevisionsToPurgeQueue;
            mRunPurgeQueue = runPurgeQueue;
            mStorageFiles = storageFiles;
            mPurgeExtensionCache = purgeExtensionCache;

            mSeidStore = new(sequences, storageFiles, seidCache, seidActivator, seidCreationLock);
        }

        /// <summary>
        /// The rows are written before the enqueue, so the purge row exists when the discovery
        /// consumer takes the request.
        /// </summary>
        void IPurgeStore.SavePurgeRequest(
            uint orgId,
            RepId repId,
            Guid purgeId,
            List<PurgeFileTypeRequest> fileTypes,
            Codice.CM.Common.SEID owner)
        {
            WritePurge(orgId, repId, purgeId, owner, mStorageFiles, mSeidStore);
            WritePurgeFileTypes(orgId, purgeId, fileTypes, mPurgeExtensionCache, mStorageFiles);

            mCalculateRevisionsToPurgeQueue.Enqueue(orgId, purgeId);
        }

        /// <summary>
        /// Marking Deleting first makes TryPurge skip the purge while its rows are removed. A false
        /// from SetAsDeleting leaves everything untouched. The purge row goes last.
        /// </summary>
        bool IPurgeStore.TryDeletePurge(uint orgId, Guid purgeId)
        {
            if (!PurgeWriter.SetAsDeleting(
                    purgeId, mStorageFiles.GetPurgesFile(orgId)))
            {
                return false;
            }

            PurgeRevisionWriter.DeletePurgeRevisions(
                purgeId, mStorageFiles.GetPurgeRevisionsFile(orgId));

            PurgeFileTypeWriter.DeletePurgeFileTypes(
                purgeId, mStorageFiles.GetPurgeFileTypesFile(orgId));

            PurgeWriter.DeletePurge(
                purgeId, mStorageFiles.GetPurgesFile(orgId));

            return true;
        }

        /// <summary>
        /// The purge is enqueued only when QueuePurgeRequest succeeds, and the timestamp is stored
        /// as ticks.
        /// </summary>
        bool IPurgeStore.RunPurgeRequest(uint orgId, Guid purgeId, DateTime utcTimeStamp)
        {
            // Update status from scheduled to queued
            if (!PurgeWriter.QueuePurgeRequest(
                    purgeId,
                    utcTimeStamp.Ticks,
                    mStorageFiles.GetPurgesFile(orgId)))
            {
                return false;
            }

            mRunPurgeQueue.Enqueue(orgId, purgeId);
            return true;
        }

        /// <summary>
        /// Purges already Deleting are skipped. Each other purge is set to Deleting, using its
        /// current status as the expected one, and then its rows are removed.
        /// </summary>
        internal static void DeletePurgesForDeletedRepository(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            List<PurgeRow> purges = PurgeReader.ReadAll(
                new FindConditions.FindPurgeByRepId(repId),
                storageFiles.GetPurgesFile(orgId));

            for (int i = 0; i < purges.Count; i++)
            {
                PurgeRow purge = purges[i];

                if (purge.Status == (int)PurgeStatus.Deleting)
                    continue;

                // The id is read from the row itself.
                Guid purgeId = PurgeRow.GetId(ref purge);
                PurgeWriter.UpdatePurgeStatus(
                    purgeId,
                    (PurgeStatus)purge.Status,
                    PurgeStatus.Deleting,
                    storageFiles.GetPurgesFile(orgId));

                PurgeRevisionWriter.DeletePurgeRevisions(
                    purgeId, storageFiles.GetPurgeRevisionsFile(orgId));

                PurgeFileTypeWriter.DeletePurgeFileTypes(
                    purgeId, storageFiles.GetPurgeFileTypesFile(orgId));

                PurgeWriter.DeletePurge(
                    purgeId, storageFiles.GetPurgesFile(orgId));
            }
        }

        static void WritePurge(
            uint orgId,
            RepId repId,
            Guid purgeId,
            SEID owner,
            StorageFiles storageFiles,
            SeidStore seidStore)
        {
            // The creation time is now; the other times start at zero. The status
            // DiscoverRevisionsQueued matches the discovery queue that SavePurgeRequest enqueues
            // it on.
            PurgeRow purge = new(
                purgeId,
                repId.Id,
                repId.DeprecatedModuleId,
                creationTimeUtc: DateTime.UtcNow.Ticks,
                scheduleTimeUtc: 0,
                endTimeUtc: 0,
                ownerSeid: seidStore.GetOrCreateRepositoriesSeid(orgId, owner, UserCreationControl.Active.DontForce),
                status: (int)PurgeStatus.DiscoverRevisionsQueued);

            PurgeWriter.Write(purge, storageFiles.GetPurgesFile(orgId));
        }

        static void WritePurgeFileTypes(
            uint orgId,
            Guid purgeId,
            List<PurgeFileTypeRequest> fileTypes,
            PurgeExtensionCache purgeExtensionCache,
            StorageFiles storageFiles)
        {
            ThreadSafeBidirectionalCache<string, uint> orgPurgeExtensionCache =
                purgeExtensionCache.GetOrganizationCache(orgId);

            // New extensions are written with the organization's cache passed along, and the loop
            // below reads extension ids from that cache. An extension not found there throws
            // NotSupportedException before any file-type row is written.
            WriteNewExtensions(
                orgId,
                fileTypes,
                orgPurgeExtensionCache,
                storageFiles);

            List<PurgeFileTypeRow> purgeFileTypes = new(fileTypes.Count);
            foreach (PurgeFileTypeRequest fileType in fileTypes)
            {
                if (!orgPurgeExtensionCache.TryGetDirect(fileType.Extension, out uint extensionId))
                    throw new NotSupportedException($"Missing extension {fileType.Extension}.");

                // Each row holds the purge id, the extension id and the BeforeDateUtc cutoff as
                // ticks.
                purgeFileTypes.Add(new(purgeId, extensionId, fileType.BeforeDateUtc.Ticks));
            }

            PurgeFileTypeWriter.Write(
                purgeFileTypes, storageFiles.GetPurgeFileTypesFile(orgId));
        }

        /// <summary>
        /// Collects the extensions not yet in the cache. The HashSet passes each new name once even
        /// when repeated in the request, and nothing is written when every extension is already
        /// known.
        /// </summary>
        static void WriteNewExtensions(
            uint orgId,
            List<PurgeFileTypeRequest> fileTypes,
            ThreadSafeBidirectionalCache<string, uint> orgPurgeExtensionCache,
            StorageFiles storageFiles)
        {
            HashSet<string> newExtensions = new();
            foreach (PurgeFileTypeRequest request in fileTypes)
            {
                if (orgPurgeExtensionCache.ContainsDirectKey(request.Extension))
                    continue;

                newExtensions.Add(request.Extension);
            }

            if (newExtensions.Count == 0)
                return;

            NameWriter.Write(
                newExtensions,
                storageFiles.GetPurgeExtensionsFile(orgId),
                orgPurgeExtensionCache);
        }

        readonly PurgeQueue mCalculateRevisionsToPurgeQueue;
        readonly PurgeQueue mRunPurgeQueue;
        readonly StorageFiles mStorageFiles;
        readonly PurgeExtensionCache mPurgeExtensionCache;
        readonly SeidStore mSeidStore;
    }
}
