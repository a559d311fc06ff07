/*
 * Walks the repositories in order and, for each one, finds the blobs of its non-empty file
 * revisions, groups them by data file and hands them to DumpBlobs for the cloud staging folder.
 * Progress lives in one Status object guarded by mProgressLock: Dump updates it from the working
 * thread while GetStatus may be called from another thread to draw progress. GetStatus returns a
 * copy made under the lock, so readers never see a half-updated status.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetConvert
{
    internal class JetToCloudBlobs
    {
        internal void Dump(
            uint orgId, List<RepositoryRow> repositories, StorageFiles storageFiles, 
            UploadToCloud uploadToCloud, string writeCacheBasePath)
        {
            // Repositories are processed one at a time; a failure in any step stops the loop and
            // leaves later repositories undone.
            for (int i = 0; i < repositories.Count; i++)
            {
                RepId repId = new RepId(repositories[i].Id, repositories[i].DeprecatedModuleId);

                // Repository numbers shown are 1-based: the first of 3 reports as 1 of 3.
                UpdateStatus(i + 1, repositories.Count, repId.ToString(), false, "Extracting blobs");

                HashSet<int> revisionsObjIds = ReadFileRevisions.ReadNonEmptyFileRevisionsIds(
                    storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

                List<BlobIndex> blobIndexes = BlobReader.ReadOffsetsFromIndexByObjectId(
                    revisionsObjIds, storageFiles.GetRepositoryBlobIndexFile(orgId, repId));

                // Counted before grouping, so rows with the missing-data offset are included in
                // TotalBlobs although GroupByFileNumber drops them.
                IncreaseTotalBlobsProgress(blobIndexes.Count);

                Dictionary<uint, List<BlobIndex>> indexesByFilename = BlobReader.GroupByFileNumber(
                    blobIndexes, storageFiles.BlobDataFileSize);

                UpdateStatus(i + 1, repositories.Count, repId.ToString(), false, "Writing to cache");

                DumpBlobs.ForCloud(
                    orgId, repId, indexesByFilename, storageFiles, uploadToCloud, writeCacheBasePath);
            }

            // With an empty repository list this reports 0 of 0 and finished.
            UpdateStatus(repositories.Count, repositories.Count, string.Empty, true, "Finished");
        }

        void IncreaseTotalBlobsProgress(int count)
        {
            lock (mProgressLock)
            {
                mStatus.TotalBlobs += count;
            }
        }

        /// <summary>
        /// Copies every field inside the lock; returning mStatus itself would let callers read
        /// fields while UpdateStatus is changing them.
        /// </summary>
        internal Status GetStatus()
        {
            lock (mProgressLock)
            {
                return new Status(
                    mStatus.CurrentRepNumber,
                    mStatus.TotalRepNumber,
                    mStatus.CurrentRep,
                    mStatus.HasFinished,
                    mStatus.CurrentPhase,
                    mStatus.TotalBlobs);
            }
        }

        /// <summary>
        /// Replaces all fields except TotalBlobs, which only IncreaseTotalBlobsProgress changes and
        /// which accumulates across repositories.
        /// </summary>
        internal void UpdateStatus(
            int current,
            int total,
            string name,
            bool bHasFinished,
            string phase)
        {
            lock (mProgressLock)
            {
                mStatus.CurrentRepNumber = current;
                mStatus.TotalRepNumber = total;
                mStatus.CurrentRep = name;
                mStatus.HasFinished = bHasFinished;
                mStatus.CurrentPhase = phase;
            }
        }

        Status mStatus = new Status(0, 0, string.Empty, false, string.Empty, 0);
        object mProgressLock = new object();

        /// <summary>
        /// Plain mutable holder; instances handed out by GetStatus are snapshots and do not track
        /// later updates.
        /// </summary>
        internal class Status
        {
            internal int CurrentRepNumber;
            internal int TotalRepNumber;
            internal string CurrentRep;
            internal bool HasFinished;
            internal string CurrentPhase;
            internal int TotalBlobs;

            public Status(
                int currentRepNumber,
                int totalRepNumber,
                string currentRep,
                bool hasFinished,
                string currentPhase,
                int totalBlobs)
            {
                CurrentRepNumber = currentRepNumber;
                TotalRepNumber = totalRepNumber;
                CurrentRep = currentRep;
                HasFinished = hasFinished;
                CurrentPhase = currentPhase;
                TotalBlobs = totalBlobs;
            }
        }
    }
}
