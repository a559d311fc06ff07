/*
 * Carries out a queued purge for one organization. It moves the purge from PurgeQueued to Purging,
 * reads the purge revisions not yet marked purged and drops those with external data. The rest are
 * processed in chunks of 1000: each chunk is read from the repository, expanded into 4 MiB archive
 * segments and passed to IPurgeBlobs, then usage counters are adjusted and the revisions are
 * marked purged. Because of this marking, a repeated run continues with the revisions still
 * unpurged. TryPurge returns true when the request needs no more work and false when it should be
 * retried, which matches the callback PurgeQueue takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

using Codice.LogWrapper;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

namespace DatalayerFs.Purge
{
    internal class PurgeRevisions
    {
        /// <summary>
        /// FromStore receives one chunk's segments and the serialized marker built in TryPurge. The
        /// byte count it returns is added back to the repository usage.
        /// </summary>
        public interface IPurgeBlobs
        {
            ulong FromStore(
                uint orgId,
                RepId repId,
                List<ArchiveSegment> segments,
                byte[] purgedData);
        }

        internal PurgeRevisions(
            IPurgeBlobs purgeBlobs,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            mPurgeBlobs = purgeBlobs;
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
        }

        internal bool TryPurge(
            uint orgId,
            Guid purgeId,
            CancellationToken cancellationToken)
        {
            try
            {
                IMemoryMappedStorageFile purgesFile = mStorageFiles.GetPurgesFile(orgId);
                PurgeRow purge = PurgeReader.Read(purgeId, purgesFile);
                // A purge that no longer exists returns true so the queue drops the request.
                if (purge.Equals(PurgeRow.Empty))
                {
                    mLog.DebugFormat(
                        "Purge revisions from request {0} at {1} was ignored. Request not found.",
                        purgeId,
                        orgId);
                    return true;
                }

                // PurgeStore sets Deleting before removing a purge's rows, so true drops the
                // request.
                if (purge.Status == (int)PurgeStatus.Deleting)
                {
                    mLog.DebugFormat(
                        "Skip purge revisions request {0} at {1} because it's going to be deleted.",
                        purgeId,
                        orgId,
                        purge.Status);
                    return true;
                }

                // A purge whose revision discovery failed is set back to PurgeQueued so the status
                // change below can start it. On a multi-instance server this happens only if the
                // wait for a single instance succeeds within one minute. Otherwise the status
                // stays, the change below fails and false asks for a retry.
                if (purge.Status == (int)PurgeStatus.DiscoverRevisionsFailed)
                {
                    if (!ServerConf.Get().IsMultiInstanceServer() || WaitForSingleRunningInstance.TryWait(
                            TimeSpan.FromMinutes(WaitMinutesForSingleInstance),
                            new GetRunningInstances(),
                            cancellationToken))
                    {
                        PurgeWriter.UpdatePurgeStatus(
                            purgeId,
                            (PurgeStatus)purge.Status,
                            PurgeStatus.PurgeQueued,
                            purgesFile);
                    }
                }

                // UpdatePurgeStatus is given the expected current status and the new one. A false
                // result means the row was not in PurgeQueued, so this call does not start the
                // purge.
                if (!PurgeWriter.UpdatePurgeStatus(
                        purgeId,
                        PurgeStatus.PurgeQueued,
                        PurgeStatus.Purging,
                        purgesFile))
                {
                    // The row is read again because it may have been removed or marked Deleting
                    // since the first read. In that case true drops the request; any other status
                    // returns false so the request is retried.
                    purge = PurgeReader.Read(purgeId, purgesFile);
                    if (PurgeRow.IsEmpty(ref purge) ||
                        purge.Status == (int)PurgeStatus.Deleting)
                    {
                        mLog.DebugFormat(
                            "Skip purge revisions request {0} at {1} because it was deleted.",
                            purgeId,
                            orgId,
                            purge.Status);
                        return true;
                    }

                    mLog.DebugFormat(
                        "Skip purge revisions request {0} at {1} because its status {2} is not PurgeQueued",
                        purgeId,
                        orgId,
                        purge.Status);

                    return false;
                }

                RepId repId = new(purge.RepId, purge.RepModuleId);

                // Only revisions not yet marked purged are read, so an interrupted purge starts
                // again after the chunks already done.
                List<PurgeRevisionRow> purgeRevs = PurgeRevisionReader.ReadAll(
                    new FindPurgeRevisionByPurgeIdAndIsPurged(purgeId, bIsPurged: false),
                    mStorageFiles.GetPurgeRevisionsFile(orgId));

                // When no BlobIndexCache was given to the constructor, a new one is built for this
                // call.
                FilterRevisionsWithExternalData(
                    orgId,
                    repId,
                    purgeRevs,
                    mBlobIndexCache ?? BlobIndexCache.Build(
                        mStorageFiles,
                        new CachesContainer(),
                        bIsMultiInstanceServer: ServerConf.Get().IsMultiInstanceServer()));

                // One serialized marker is built for the whole purge and passed with every chunk.
                byte[] purgedDataStream = ExternalDataInfo.Create(
                    ExternalDataInfo.PURGE_VOLUME,
                    string.Empty,
                    string.Empty,
                    repId,
                    0).ToByteArray();

                // For example, 2500 revisions give chunks starting at 0, 1000 and 2000, and the
                // last chunk holds 500.
                for (int i = 0; i < purgeRevs.Count; i += RevChunkSize)
                {
                    // On cancellation the status goes back from Purging to PurgeQueued so a later
                    // run can start the purge again. Chunks already done stay marked purged.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        PurgeWriter.UpdatePurgeStatus(
                            purgeId, PurgeStatus.Purging, PurgeStatus.PurgeQueued, purgesFile);
                        return false;
                    }

                    IEnumerable<PurgeRevisionRow> purgeRevsChunk = purgeRevs.Skip(i).Take(RevChunkSize);
                    List<RevisionRow> revsToPurge = RevisionReader.Read(
                        new FindByRevisionIds(purgeRevsChunk.Select(r => r.RevisionId).ToHashSet()),
                        mStorageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

                    // When none of the chunk's revisions exist in the repository data, the chunk
                    // is skipped and its rows stay unpurged.
                    if (revsToPurge.Count == 0)
                        continue;

                    // Only revisions still present are charged to usage and marked purged.
                    purgeRevsChunk = FilterMissingRevisions(purgeRevsChunk, revsToPurge);

                    List<ArchiveSegment> segments = GetArchiveSegmentsForRevs(revsToPurge);

                    Purge(
                        orgId,
                        purgeId,
                        repId,
                        segments,
                        purgeRevsChunk,
                        purgedDataStream,
                        mPurgeBlobs,
                        mStorageFiles);
                }

                // Reached once every chunk is processed or skipped. The end time is stored as UTC
                // ticks.
                PurgeWriter.CompletePurge(
                    purgeId,
                    DateTime.UtcNow.Ticks,
                    purgesFile);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Purge revisions from request {0} at {1} failed due to error: {2}",
                    purgeId,
                    orgId,
                    ex.Message);

                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                // The count is kept in memory per purge id across calls, so it starts over when
                // the process restarts.
                if (!mNumErrorsForPurge.TryGetValue(purgeId, out int errorsForPurge))
                    errorsForPurge = 0;

                mNumErrorsForPurge[purgeId] = ++errorsForPurge;

                // On the sixth failure the count is 6, which is above MaxErrorsPerReSchedule of 5,
                // so the status moves from Purging to PurgeFailed and true drops the request.
                // Earlier failures, or a failed PurgeFailed update, set the status to PurgeQueued
                // and return false.
                if (errorsForPurge > MaxErrorsPerReSchedule
                    && TryUpdatePurgeRequestStatusOnError(orgId, purgeId, PurgeStatus.PurgeFailed, mStorageFiles))
                {
                    return true;
                }

                TryUpdatePurgeRequestStatusOnError(
                    orgId,
                    purgeId,
                    PurgeStatus.PurgeQueued,
                    mStorageFiles);

                return false;
            }
        }

        /// <summary>
        /// The status changes only from Purging, so a purge that never reached Purging keeps its
        /// status. Errors are logged and give false.
        /// </summary>
        static bool TryUpdatePurgeRequestStatusOnError(
            uint orgId,
            Guid purgeId,
            PurgeStatus status,
            StorageFiles storageFiles)
        {
            try
            {
                IMemoryMappedStorageFile purgesFile = storageFiles.GetPurgesFile(orgId);
                return PurgeWriter.UpdatePurgeStatus(
                    purgeId,
                    PurgeStatus.Purging,
                    status,
                    purgesFile);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Purge revisions from request {0} at {1} cannot be discarded due to error: {2}",
                    purgeId,
                    orgId,
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Usage loses the summed StorageSize of the chunk's revisions and gains what FromStore
        /// returns. The revisions are marked purged last.
        /// </summary>
        static void Purge(
            uint orgId,
            Guid purgeId,
            RepId repId,
            List<ArchiveSegment> segments,
            IEnumerable<PurgeRevisionRow> purgeRevs,
            byte[] purgedData,
            IPurgeBlobs purgeBlobs,
            StorageFiles storageFiles)
        {
            ulong bytesToStore =
                purgeBlobs.FromStore(
                    orgId,
                    repId,
                    segments,
                    purgedData);

            ServerPartialUsage.RemoveDataBytes(
                orgId,
                repId,
                (ulong)purgeRevs.Sum(r => r.StorageSize));

            ServerPartialUsage.AddDataBytes(
                orgId,
                repId,
                bytesToStore);

            PurgeRevisionWriter.SetRevisionsAsPurged(
                purgeId,
                purgeRevs.Select(r => r.RevisionId).ToHashSet(),
                storageFiles.GetPurgeRevisionsFile(orgId));
        }

        /// <summary>
        /// Each revision becomes one entry per 4 MiB segment, numbered from 0, with bLast set on
        /// the final one. A revision of size 0 gives no entries. The initial capacity allows one
        /// segment per revision.
        /// </summary>
        static List<ArchiveSegment> GetArchiveSegmentsForRevs(List<RevisionRow> revsToPurge)
        {
            List<ArchiveSegment> segmentsToPurge = new(revsToPurge.Count);

            foreach (RevisionRow revInfo in revsToPurge)
            {
                int totalSegments = GetTotalSegments(revInfo.Size);
                for (int segment = 0; segment < totalSegments; ++segment)
                {
                    segmentsToPurge.Add(new()
                    {
                        RevId = revInfo.Id,
                        Segment = (ulong)segment,
                        bLast = (segment == totalSegments - 1)
                    });
                }
            }

            return segmentsToPurge;
        }

        /// <summary>
        /// Removes in place every revision whose segment 0 appears in the repository's blob index
        /// as external data. Walking backwards keeps the unvisited indexes valid when RemoveAt
        /// shifts later items. One DataRequest is reused, with only objId changed.
        /// </summary>
        static void FilterRevisionsWithExternalData(
            uint orgId,
            RepId repId,
            List<PurgeRevisionRow> purgeRevs,
            BlobIndexCache blobIndexCache)
        {
            ThreadSafeCache<DataRequest, long> repBlobsCache =
                blobIndexCache.GetRepositoryCache(orgId, repId);

            DataRequest dataRequest = new();
            dataRequest.segment = 0;
            dataRequest.type = EnumDataType.enExternal;

            for (int i = purgeRevs.Count - 1; i >= 0; i--)
            {
                dataRequest.objId = purgeRevs[i].RevisionId;

                if (!repBlobsCache.Contains(dataRequest))
                    continue;

                purgeRevs.RemoveAt(i);
            }
        }

        /// <summary>
        /// When the counts match, the whole chunk is kept. Otherwise the result is a lazy filter
        /// that runs against existingRevIds each time it is enumerated.
        /// </summary>
        static IEnumerable<PurgeRevisionRow> FilterMissingRevisions(
            IEnumerable<PurgeRevisionRow> purgeRevsChunk, List<RevisionRow> revsToPurge)
        {
            if (purgeRevsChunk.Count() == revsToPurge.Count)
                return purgeRevsChunk;

            HashSet<int> existingRevIds = revsToPurge.Select(r => r.Id).ToHashSet();
            return purgeRevsChunk.Where(r => existingRevIds.Contains(r.RevisionId));
        }

        /// <summary>
        /// Rounds up: exactly 4 MiB gives 1, 4 MiB plus one byte gives 2, and 10 MiB gives 3.
        /// </summary>
        static int GetTotalSegments(long size)
        {
            return (int)((size + SegmentSize - 1) / SegmentSize);
        }

        const int RevChunkSize = 1000;
        /// <summary>
        /// This is the wait in the DiscoverRevisionsFailed path; PurgeQueue's disk loading waits
        /// five minutes under its own constant.
        /// </summary>
        const int WaitMinutesForSingleInstance = 1;
        const int MaxErrorsPerReSchedule = 5;
        const long SegmentSize = 4 * 1024 * 1024;

        readonly IPurgeBlobs mPurgeBlobs;
        readonly StorageFiles mStorageFiles;
        readonly BlobIndexCache mBlobIndexCache;
        /// <summary>
        /// Entries are added or updated on errors and never removed.
        /// </summary>
        readonly Dictionary<Guid, int> mNumErrorsForPurge = new();

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
