/*
 * Builds a list of blob segments for each repository of an organization, to download or delete
 * during an organization move. Each list is written to that repository's pending-blobs file for
 * the given operation. Build reads the Available and Deleted repositories and passes each one to
 * BuildBlobListForRepository. That method does a full build when the operation has no backup blob
 * index, and otherwise a differential build that compares the backup files against the current
 * revision and blob-index files. Both paths split revisions into fixed-size segments through
 * DivideRevisionInBlobsToProcess, and Build closes all organization files when it ends, whether it
 * finishes, fails or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;

using DatalayerFs.FindConditions;
using DatalayerFs.OrganizationMoving.Serializers;
using DatalayerFs.Serializers;

namespace DatalayerFs.OrganizationMoving
{
    public sealed class BuildBlobListForOrganizationMoving(
        StorageFiles storageFiles)
    {
        /// <summary>
        /// Repositories are handled one after another. Cancellation is checked only between
        /// repositories, so a repository already being built finishes first. The finally block
        /// closes the organization's storage files even when a repository build throws or the token
        /// is cancelled.
        /// </summary>
        public void Build(
            uint orgId,
            string operationId,
            CancellationToken cancellationToken)
        {
            try
            {
                // Only repositories in the Available or Deleted state are included, and the list
                // is fully read before the loop starts.
                List<RepId> repIds = RepositoryReader
                    .Read(
                        new FindByRepositoryStates(
                            [
                                RepositoryState.Available,
                                RepositoryState.Deleted
                            ]),
                        mStorageFiles.GetRepositoriesFile(orgId))
                    .Select(row => new RepId(row.Id, row.DeprecatedModuleId))
                    .ToList();

                foreach (RepId repId in repIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    BuildBlobListForRepository(
                        orgId,
                        operationId,
                        repId);
                }
            }
            finally
            {
                mStorageFiles.CloseAllOrganizationFiles(orgId);
            }
        }

        void BuildBlobListForRepository(
            uint orgId,
            string operationId,
            RepId repId)
        {
            // The backup blob index path depends on operationId, so whether it exists decides if
            // this operation has earlier saved state to compare against.
            string oldSavedBlobIndex = mStorageFiles.Paths
                .GetRepositoryBlobIndexBackupFile(orgId, repId, operationId);

            if (!File.Exists(oldSavedBlobIndex))
            {
                // Means the whole organization is new, meaning we need to process all the revisions and download their content.
                BuildBlobListForNewRepository(
                    mStorageFiles.GetRepositoryRevisionsDataFile(orgId, repId),
                    mStorageFiles.GetRepositoryPendingBlobsListFile(orgId, repId, operationId));

                return;
            }


            // Means we need to process in a differential way (only process the revisions that have been created after the last time we saved the server context data).
            BuildBlobListForAlreadyExistingRepository(
                mStorageFiles.GetRepositoryRevisionsDataBackupFile(orgId, repId, operationId),
                mStorageFiles.GetRepositoryBlobIndexBackupFile(orgId, repId, operationId),
                mStorageFiles.GetRepositoryRevisionsDataFile(orgId, repId),
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mStorageFiles.GetRepositoryPendingBlobsListFile(orgId, repId, operationId));
        }

        /// <summary>
        /// Every text or binary revision in the revisions file is split into segments marked
        /// Download and Pending, and nothing is marked Delete on this path. A revision of size 0
        /// yields no segments.
        /// </summary>
        public static void BuildBlobListForNewRepository(
            IMemoryMappedStorageFile revisionsDataFile,
            IMemoryMappedStorageFile resultFile)
        {
            List<RevisionRow> revisions = RevisionReader.Read(
                new FindTextOrBinaryRevisionsCondition(),
                revisionsDataFile);

            List<BlobInLocalStorage> blobsToProcess = [
                .. revisions.Select(
                    b => DivideRevisionInBlobsToProcess(b, BlobInLocalStorage.LocalBlobAction.Download))
                        .SelectMany(t => t)];

            // Here in this case all revisions are new, and we don't care about deleted ones.
            BlobInLocalStorageWriter.Write(
                blobsToProcess,
                resultFile);
        }

        /// <summary>
        /// Compares the backup (old) files with the current (new) ones and writes four groups to
        /// resultFile. These are segments of newly created revisions, segments of deleted revisions
        /// marked Delete, segments of revisions whose blob index is newly archived, and segments of
        /// revisions whose archived index was removed.
        /// </summary>
        public static void BuildBlobListForAlreadyExistingRepository(
            IMemoryMappedStorageFile oldRevisionsDataFile,
            IMemoryMappedStorageFile oldBlobIndexFile,
            IMemoryMappedStorageFile newRevisionsDataFile,
            IMemoryMappedStorageFile newBlobIndexFile,
            IMemoryMappedStorageFile resultFile)
        {
            List<RevisionRow> revisionsBeingCreated = RevisionReader.ReadNew(
                new FindTextOrBinaryRevisionsCondition(),
                oldRevisionsDataFile,
                newRevisionsDataFile);

            // blobsToProcess are the ones with the contents that are new in this cloudserver.
            List<BlobInLocalStorage> blobsToProcess = [
                .. revisionsBeingCreated.Select(
                    r => DivideRevisionInBlobsToProcess(r, BlobInLocalStorage.LocalBlobAction.Download))
                        .SelectMany(t => t)];

            // Holds the object ids of newly created revisions, so that a revision that is both new
            // and newly archived is listed only once.
            HashSet<int> newObjdIds = new(blobsToProcess.Select(b => b.ObjectId));

            List<RevisionRow> revisionsBeingDeleted = RevisionReader.ReadDeleted(
                new FindTextOrBinaryRevisionsCondition(),
                oldRevisionsDataFile,
                newRevisionsDataFile);

            IEnumerable<BlobInLocalStorage> deletedBlobs = revisionsBeingDeleted
                .Select(r => DivideRevisionInBlobsToProcess(r, BlobInLocalStorage.LocalBlobAction.Delete))
                .SelectMany(t => t);

            List<BlobIndex> newArchivedBlobIndexes = BlobInRemoteStorageReader.ReadNew(
                new FindArchivedBlobIndexCondition(),
                oldBlobIndexFile,
                newBlobIndexFile);

            // Archived blob indexes are mapped back to their revisions by object id, which are
            // looked up in the current revisions file.
            HashSet<int> newArchivedBlobObjdIds = new(newArchivedBlobIndexes.Select(b => b.ObjectId));

            // newArchivedBlobIndexes contains the archived blobs that are new in this cloudserver.
            List<RevisionRow> revisionsOfNewArchivedBlobIndexes = RevisionReader.Read(
                new FindByRevisionIds(newArchivedBlobObjdIds),
                newRevisionsDataFile);

            // blobsToProcess are the ones with the contents that are new in this cloudserver.
            IEnumerable<BlobInLocalStorage> newArchivedBlobsToProcess = revisionsOfNewArchivedBlobIndexes
                .Where(r => !newObjdIds.Contains(r.Id))
                .Select(r => DivideRevisionInBlobsToProcess(r, BlobInLocalStorage.LocalBlobAction.Download))
                .SelectMany(t => t);


            List<BlobIndex> deletedArchivedBlobIndexes = BlobInRemoteStorageReader.ReadDeleted(
                new FindArchivedBlobIndexCondition(),
                oldBlobIndexFile,
                newBlobIndexFile);

            // Revisions for removed archived indexes are also looked up in the current revisions
            // file, so a revision deleted along with its index adds no rows here. The rows that
            // are found get the Download action.
            HashSet<int> deletedArchivedBlobObjdIds = new(deletedArchivedBlobIndexes.Select(b => b.ObjectId));

            // deletedArchivedBlobIndexes contains the archived blobs that have been deleted in this cloudserver.
            List<RevisionRow> revisionsOfDeletedArchivedBlobIndexes = RevisionReader.Read(
                new FindByRevisionIds(deletedArchivedBlobObjdIds),
                newRevisionsDataFile);

            IEnumerable<BlobInLocalStorage> deletedArchivedBlobsToProcess = revisionsOfDeletedArchivedBlobIndexes
                .Select(r => DivideRevisionInBlobsToProcess(r, BlobInLocalStorage.LocalBlobAction.Download))
                .SelectMany(t => t);

            // The groups are joined in a fixed order. Deleted revisions are not checked against
            // the other groups.
            List<BlobInLocalStorage> result = [.. blobsToProcess.Concat(deletedBlobs).Concat(newArchivedBlobsToProcess).Concat(deletedArchivedBlobsToProcess)];

            BlobInLocalStorageWriter.Write(result, resultFile);
        }

        /// <summary>
        /// This is an iterator, so segments are produced only as the caller enumerates them.
        /// </summary>
        static IEnumerable<BlobInLocalStorage> DivideRevisionInBlobsToProcess(
            RevisionRow revision,
            BlobInLocalStorage.LocalBlobAction action)
        {
            // This is a ceiling division. For example, a size of 10,000,000 gives (10,000,000 +
            // 4,194,303) / 4,194,304 = 3 segments, sized 4,194,304, 4,194,304 and 1,611,392.
            ulong numSegments = (ulong)(revision.Size + SEGMENT_SIZE_IN_BYTES - 1) / SEGMENT_SIZE_IN_BYTES;
            long remainingSize = revision.Size;

            for (ulong i = 0; i < numSegments; i++)
            {
                yield return new BlobInLocalStorage(
                    revision.Id,
                    i,
                    remainingSize > SEGMENT_SIZE_IN_BYTES ? SEGMENT_SIZE_IN_BYTES : (int)remainingSize,
                    action,
                    BlobInLocalStorage.LocalBlobStatus.Pending);

                // After the last segment remainingSize can drop below zero, but the loop is
                // bounded by numSegments, not by remainingSize.
                remainingSize -= SEGMENT_SIZE_IN_BYTES;
            }
        }

        /// <summary>
        /// Selects revision rows whose Type is TYPE_TEXT or TYPE_BINARY. Revisions of any other
        /// type appear in none of the blob lists.
        /// </summary>
        sealed class FindTextOrBinaryRevisionsCondition : IFindCondition<RevisionRow>
        {
            public bool Matches(
                ref RevisionRow current)
            {
                return current.Type == TYPE_TEXT || current.Type == TYPE_BINARY;
            }
            const byte TYPE_TEXT = 1;
            const byte TYPE_BINARY = 2;
        }

        /// <summary>
        /// Selects blob index rows whose Type equals TYPE_ARCHIVED, and is used to compare archived
        /// entries between the old and new index files.
        /// </summary>
        sealed class FindArchivedBlobIndexCondition : IFindCondition<BlobIndex>
        {
            public bool Matches(
                ref BlobIndex current)
            {
                return current.Type == TYPE_ARCHIVED;
            }
            const byte TYPE_ARCHIVED = 1;
        }


        readonly StorageFiles mStorageFiles = storageFiles;

        /// <summary>
        /// 4194304 bytes is 4 MiB, the size of every segment except possibly the last one of a
        /// revision.
        /// </summary>
        const int SEGMENT_SIZE_IN_BYTES = 4194304;
    }
}
