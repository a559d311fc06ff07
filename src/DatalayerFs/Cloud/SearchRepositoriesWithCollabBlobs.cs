/*
 * Scans every repository of an organization for a non-empty collab revision blobs file.
 * HasBlobsInCollaborate stops at the first such repository. Search builds a MigrationRequest for
 * each one, with its revision count and the summed sizes of those revisions from the repository's
 * revisions data file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.Cloud
{
    public class SearchRepositoriesWithCollabBlobs
    {
        public static bool HasBlobsInCollaborate(uint orgId, StorageFiles storageFiles)
        {
            List<RepId> repIdsList = RepositoryQuery.GetRepIdList(orgId, null, storageFiles);

            foreach (RepId repId in repIdsList)
            {
                // Checking the path first skips repositories that have no collab file before any
                // attempt is made to open it.
                if (!File.Exists(storageFiles.Paths.GetRepositoryCollabRevisionBlobsFile(orgId, repId)))
                    continue;

                if (CollabRevisionBlobsReader.IsEmpty(storageFiles.GetRepositoryCollabRevisionBlobsFile(orgId, repId)))
                    continue;

                return true;
            }

            return false; 
        }

        public static List<StoreReposToMigrateBlobsFromCollab.MigrationRequest> Search(uint orgId, StorageFiles storageFiles)
        {
            var result = new List<StoreReposToMigrateBlobsFromCollab.MigrationRequest>();

            List<RepId> repIdsList = RepositoryQuery.GetRepIdList(orgId, null, storageFiles);

            foreach (RepId repId in repIdsList)
            {
                if (!File.Exists(storageFiles.Paths.GetRepositoryCollabRevisionBlobsFile(orgId, repId)))
                    continue;

                HashSet<int> revIdsInCollab =
                    CollabRevisionBlobsReader.ReadAll(
                        storageFiles.GetRepositoryCollabRevisionBlobsFile(orgId, repId));

                if (revIdsInCollab.Count == 0)
                    continue; // There're no blobs to be migrated in this repository

                List<RevisionRow> revisions = RevisionReader.Read(
                    new FindByRevisionIds(revIdsInCollab), 
                    storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

                // RevisionsCount is the number of ids in the collab file, while TotalBytes sums
                // only the rows RevisionReader returns. For example, ids {3, 5} with sizes 100 and
                // 250 give a count of 2 and 350 bytes.
                long totalBytes = revisions.Sum(r => r.Size);

                result.Add(new StoreReposToMigrateBlobsFromCollab.MigrationRequest(
                    orgId, repId, revIdsInCollab.Count, totalBytes));
            }

            return result;
        }
    }
}
