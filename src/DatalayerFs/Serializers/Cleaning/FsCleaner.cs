/*
 * Produces cleaned copies of every metadata file of one organization and then swaps them in.
 * CleanDatalayerFs walks the available repositories and calls CleanRepository for each one, then
 * handles the organization-level ACL and trigger files. Each cleaner reads an original file and
 * writes to the matching file in a parallel ".clean" tree. Add records the original/copy path pair
 * in the shared cleaned list as each copy is handed to a cleaner. After all files are closed, the
 * copies are moved over the originals and the clean tree is deleted. Inside a repository the
 * cleaners share one ReferencedObjectsCache, so the order of their calls matters.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace DatalayerFs.Serializers.Cleaning
{
    /// <summary>
    /// Rewrites the metadata files of an organization without their deleted rows and without the
    /// rows that point to dropped objects. The cleaned copies are written under a sibling folder
    /// of the storage base and then moved over the originals, once every file is closed.
    /// </summary>
    public static class FsCleaner
    {
        /// <summary>
        /// The trailing separators are trimmed so the suffix makes a sibling folder. For example,
        /// "/data/org/" becomes "/data/org.clean" rather than "/data/org/.clean" inside the base.
        /// </summary>
        public static void CleanDatalayerFs(uint orgId, StorageFiles storageFiles)
        {
            string cleanBasePath = storageFiles.Paths.GetBaseDirectory().TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".clean";

            // A clean tree left by a run that did not finish is removed, so no stale copies are
            // mixed into this run.
            if (Directory.Exists(cleanBasePath))
                Directory.Delete(cleanBasePath, true);

            // cleanFiles has the same file layout as storageFiles, rooted at the clean path, so
            // each src getter has a matching dst getter.
            StorageFiles cleanFiles = storageFiles.BuildForBasePath(cleanBasePath);
            // The copies are created only inside database folders that exist.
            Directory.CreateDirectory(cleanFiles.Paths.GetRepositoriesDirectory(orgId));
            // In each pair, Key is the original path and Value is the copy that will replace it.
            List<KeyValuePair<string, string>> cleaned = new List<KeyValuePair<string, string>>();

            try
            {
                List<RepositoryRow> repositories = RepositoryReader.ReadAll(
                    storageFiles.GetRepositoriesFile(orgId));

                foreach (RepositoryRow row in repositories)
                {
                    // Repositories that are not Available are skipped. None of their files are
                    // added to cleaned, so their originals are never replaced.
                    if (row.State != (byte)RepositoryState.Available)
                        continue;

                    RepId repId = new RepId(row.Id, row.DeprecatedModuleId);

                    mLog.InfoFormat("Cleaning repository {0} of organization {1}", repId, orgId);
                    // The repository's metadata folder must exist in the clean tree before its
                    // cleaners create copies in it.
                    Directory.CreateDirectory(cleanFiles.Paths.GetRepositoryBaseMetadataPath(orgId, repId));
                    CleanRepository(orgId, repId, storageFiles, cleanFiles, cleaned);
                }

                // The organization-level ACL and trigger files are cleaned after all repositories.
                // Add runs as an argument, so each pair is recorded before its cleaner starts; if
                // a cleaner throws, the moves below are never reached.
                AclCleaner.CleanAclEntriesFile(
                    storageFiles.GetRepositoriesAclEntryFile(orgId),
                    Add(cleaned, storageFiles.GetRepositoriesAclEntryFile(orgId),
                        cleanFiles.GetRepositoriesAclEntryFile(orgId)));

                AclCleaner.CleanAclInheritanceEntriesFile(
                    storageFiles.GetRepositoriesAclInheritanceEntryFile(orgId),
                    Add(cleaned, storageFiles.GetRepositoriesAclInheritanceEntryFile(orgId),
                        cleanFiles.GetRepositoriesAclInheritanceEntryFile(orgId)));

                TriggerCleaner.CleanTriggersFile(
                    storageFiles.GetRepositoriesTriggersFile(orgId),
                    Add(cleaned, storageFiles.GetRepositoriesTriggersFile(orgId),
                        cleanFiles.GetRepositoriesTriggersFile(orgId)));
            }
            finally
            {
                // Both sets of files are closed even when cleaning throws. The originals and
                // copies have to be closed before the moves below can replace one with the other.
                cleanFiles.CloseAllFiles();
                storageFiles.CloseAllFiles();
            }

            // Only reached when every file was cleaned, so a failure leaves the originals as they
            // were.
            foreach (KeyValuePair<string, string> file in cleaned)
                File.Move(file.Value, file.Key, true);

            // Removes the clean tree, from which the moves have taken every recorded copy.
            Directory.Delete(cleanBasePath, true);
        }

        static void CleanRepository(
            uint orgId,
            RepId repId,
            StorageFiles src,
            StorageFiles dst,
            List<KeyValuePair<string, string>> cleaned)
        {
            // Changesets go first: the later files keep only the rows whose changesets, revisions,
            // attributes or reviews were kept before them.
            ReferencedObjectsCache referenced = new ReferencedObjectsCache();

            // Every cleaner below gets the same referenced cache. Moving a call above the cleaner
            // that records the ids it checks would make it drop rows that should stay.
            ChangesetCleaner.CleanChangesetsFile(
                src.GetRepositoryChangesetsFile(orgId, repId),
                Add(cleaned, src.GetRepositoryChangesetsFile(orgId, repId),
                    dst.GetRepositoryChangesetsFile(orgId, repId)),
                referenced);

            // The branch data and branch names files are cleaned together, and a pair is recorded
            // for each one.
            BranchCleaner.CleanBranchesFiles(
                src.GetRepositoryBranchesFile(orgId, repId),
                src.GetRepositoryBranchNamesFile(orgId, repId),
                Add(cleaned, src.GetRepositoryBranchesFile(orgId, repId),
                    dst.GetRepositoryBranchesFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryBranchNamesFile(orgId, repId),
                    dst.GetRepositoryBranchNamesFile(orgId, repId)),
                referenced);

            // Only the original data file is passed in, yet pairs for both the data and index
            // copies are recorded. The index copy is therefore written from the revision data
            // alone.
            RevisionCleaner.CleanRevisionFiles(
                src.GetRepositoryRevisionsDataFile(orgId, repId),
                Add(cleaned, src.GetRepositoryRevisionsDataFile(orgId, repId),
                    dst.GetRepositoryRevisionsDataFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryRevisionsIndexFile(orgId, repId),
                    dst.GetRepositoryRevisionsIndexFile(orgId, repId)),
                referenced);

            // Unlike revisions, both the original child item data file and its index are read
            // here.
            TreeCleaner.CleanTreesFiles(
                src.GetRepositoryChildItemDataFile(orgId, repId),
                src.GetRepositoryChildItemIndexFile(orgId, repId),
                Add(cleaned, src.GetRepositoryChildItemDataFile(orgId, repId),
                    dst.GetRepositoryChildItemDataFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryChildItemIndexFile(orgId, repId),
                    dst.GetRepositoryChildItemIndexFile(orgId, repId)),
                referenced);

            // Attribute definitions and their names are cleaned together with the shared cache.
            AttributeCleaner.CleanAttributesFiles(
                src.GetRepositoryAttributesFile(orgId, repId),
                src.GetRepositoryAttributeNamesFile(orgId, repId),
                Add(cleaned, src.GetRepositoryAttributesFile(orgId, repId),
                    dst.GetRepositoryAttributesFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryAttributeNamesFile(orgId, repId),
                    dst.GetRepositoryAttributeNamesFile(orgId, repId)),
                referenced);

            // Attribute realizations and their values are cleaned as one step.
            AttributeRealizationCleaner.CleanAttributeRealizationsFiles(
                src.GetRepositoryAttributeRealizationsFile(orgId, repId),
                src.GetRepositoryAttributeRealizationValuesFile(orgId, repId),
                Add(cleaned, src.GetRepositoryAttributeRealizationsFile(orgId, repId),
                    dst.GetRepositoryAttributeRealizationsFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryAttributeRealizationValuesFile(orgId, repId),
                    dst.GetRepositoryAttributeRealizationValuesFile(orgId, repId)),
                referenced);

            // Reviews, review users and review titles are three files handled in one call.
            ReviewCleaner.CleanReviewFiles(
                src.GetRepositoryReviewsFile(orgId, repId),
                src.GetRepositoryReviewUsersFile(orgId, repId),
                src.GetRepositoryReviewTitlesFile(orgId, repId),
                Add(cleaned, src.GetRepositoryReviewsFile(orgId, repId),
                    dst.GetRepositoryReviewsFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryReviewUsersFile(orgId, repId),
                    dst.GetRepositoryReviewUsersFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryReviewTitlesFile(orgId, repId),
                    dst.GetRepositoryReviewTitlesFile(orgId, repId)),
                referenced);

            // Review comments and their specs are cleaned after reviews, in the order the existing
            // comment requires.
            ReviewCommentCleaner.CleanReviewCommentsFiles(
                src.GetRepositoryReviewCommentsFile(orgId, repId),
                src.GetRepositoryReviewCommentSpecsFile(orgId, repId),
                Add(cleaned, src.GetRepositoryReviewCommentsFile(orgId, repId),
                    dst.GetRepositoryReviewCommentsFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryReviewCommentSpecsFile(orgId, repId),
                    dst.GetRepositoryReviewCommentSpecsFile(orgId, repId)),
                referenced);

            // The three replication files are cleaned in one call: log mappings, log and sources.
            ReplicationCleaner.CleanReplicationFiles(
                src.GetRepositoryReplicationLogMappingFile(orgId, repId),
                src.GetRepositoryReplicationLogFile(orgId, repId),
                src.GetRepositoryReplicationSourcesFile(orgId, repId),
                Add(cleaned, src.GetRepositoryReplicationLogMappingFile(orgId, repId),
                    dst.GetRepositoryReplicationLogMappingFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryReplicationLogFile(orgId, repId),
                    dst.GetRepositoryReplicationLogFile(orgId, repId)),
                Add(cleaned, src.GetRepositoryReplicationSourcesFile(orgId, repId),
                    dst.GetRepositoryReplicationSourcesFile(orgId, repId)),
                referenced);

            // The repository ACL cleaners take no referenced cache, unlike every call above them.
            AclCleaner.CleanAclEntriesFile(
                src.GetRepositoryAclEntryFile(orgId, repId),
                Add(cleaned, src.GetRepositoryAclEntryFile(orgId, repId),
                    dst.GetRepositoryAclEntryFile(orgId, repId)));

            AclCleaner.CleanAclInheritanceEntriesFile(
                src.GetRepositoryAclInheritanceEntryFile(orgId, repId),
                Add(cleaned, src.GetRepositoryAclInheritanceEntryFile(orgId, repId),
                    dst.GetRepositoryAclInheritanceEntryFile(orgId, repId)));
        }

        /// <summary>
        /// Records that the cleaned copy replaces the original, and returns the copy.
        /// </summary>
        static IMemoryMappedStorageFile Add(
            List<KeyValuePair<string, string>> cleaned,
            IMemoryMappedStorageFile original,
            IMemoryMappedStorageFile copy)
        {
            // Returning the copy lets each call go inline as the cleaner's output argument while
            // also recording the swap.
            cleaned.Add(new KeyValuePair<string, string>(original.FilePath, copy.FilePath));
            return copy;
        }

        /// <summary>
        /// This is the same as the overload above, for LockedStorageFile copies instead of
        /// memory-mapped ones.
        /// </summary>
        static LockedStorageFile Add(
            List<KeyValuePair<string, string>> cleaned,
            LockedStorageFile original,
            LockedStorageFile copy)
        {
            cleaned.Add(new KeyValuePair<string, string>(original.FilePath, copy.FilePath));
            return copy;
        }

        /// <summary>
        /// The logger is shared by all cleaning runs of this class.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
