/*
 * Collects into one set the object ids stored in a repository's fixed-size binary tables, given
 * the repository's base folder. ReadAllExceptRevisions asks the nested Storage class for each
 * table's memory-mapped file and hands it, with that table's row size, to ReadTable. ReadTable
 * walks the mapped bytes row by row and adds each row's id to the set that all calls share.
 * Because the result is a set, the order in which tables are read does not change it, and a table
 * whose file is absent adds nothing.
 */
using System.Collections.Generic;
using System.IO;

using DatalayerFs;
using DatalayerFs.DataQueries.Replication;
using DatalayerFs.Serializers;

using static Codice.CM.Server.SilentActiveAlertChannel;

using IdGuidRow = Codice.CM.Loader.JetTool.DuplicatedGuid.IdGuidRow;

namespace Codice.CM.Loader.JetConvert
{
    /// <summary>
    /// Gathers object ids from ten repository tables, leaving out revisions, into one set, so an id
    /// present in several tables appears once.
    /// </summary>
    internal static class ReadObjectIds
    {
        internal static HashSet<int> ReadAllExceptRevisions(string basePath)
        {
            // Every ReadTable call below fills this one set. If none of the table files exist, it
            // is returned empty.
            HashSet<int> result = new HashSet<int>();

            // Each table goes through the same two steps: open it by its fixed path, then scan it
            // with the row size that matches the one it was opened with.
            IMemoryMappedStorageFile file = Storage.GetRepositoryItemsFile(basePath);
            ReadTable(result, ITEM_ROW_SIZE, file);

            file = Storage.GetRepositoryChangesetsFile(basePath);
            ReadTable(result, CHANGESET_ROW_SIZE, file);

            file = Storage.GetRepositoryBranchesFile(basePath);
            ReadTable(result, BRANCH_ROW_SIZE, file);

            file = Storage.GetRepositoryLabelsFile(basePath);
            ReadTable(result, LABEL_ROW_SIZE, file);

            file = Storage.GetRepositoryLinksFile(basePath);
            ReadTable(result, LINK_ROW_SIZE, file);

            // Link realizations use the same 44-byte row size as links.
            file = Storage.GetRepositoryLinkRealizationsFile(basePath);
            ReadTable(result, LINK_ROW_SIZE, file);

            file = Storage.GetRepositoryAttributesFile(basePath);
            ReadTable(result, ATTRIBUTE_ROW_SIZE, file);

            file = Storage.GetRepositoryAttributeRealizationsFile(basePath);
            ReadTable(result, ATTRIBUTE_REALIZATION_ROW_SIZE, file);

            file = Storage.GetRepositoryReviewsFile(basePath);
            ReadTable(result, REVIEW_ROW_SIZE, file);

            file = Storage.GetRepositoryReviewCommentsFile(basePath);
            ReadTable(result, REVIEW_COMMENT_ROW_SIZE, file);

            // Holds every id other than -1 found in any of the tables, with no record of which
            // table, or how many tables, held it.
            return result;
        }

        /// <summary>
        /// Reads only the leading id of each row through IdGuidRow, so every table passed here must
        /// start its rows with that field. structSize must equal the on-disk row size or later rows
        /// are read misaligned. Rows start after a 10-byte header, and ids equal to -1 are skipped.
        /// </summary>
        unsafe static void ReadTable(
            HashSet<int> result, int structSize, IMemoryMappedStorageFile storageFile)
        {
            // The storage makes a table's file when the repository first writes to it: a table
            // with no file has no rows.
            if (!File.Exists(storageFile.FilePath))
                return;

            long fileSize;
            // fileSize is the mapped length in bytes and bounds the row loop. The pointer is used
            // only until ReleaseReadPointer below.
            byte* fileMapPtr = storageFile.AcquireReadPointer(out fileSize);

            try
            {
                // Row k starts at byte 10 + k * structSize. For an items file of 109 bytes with
                // stride 33, rows are read at offsets 10, 43 and 76, and the loop stops at 109. A
                // file holding only the 10-byte header yields no rows.
                for (int i = 10; i < fileSize; i += structSize)
                {
                    // Dereferencing copies the row out of the mapped memory at offset i, and only
                    // its Id is used afterwards.
                    IdGuidRow row = *((IdGuidRow*)(fileMapPtr + i));
                    // Rows whose id is -1 are skipped, so -1 never enters the result.
                    if (row.Id == INVALID_ID)
                        continue;

                    result.Add(row.Id);
                }
            }
            finally
            {
                // This runs in finally, so the read pointer is released even when reading or
                // adding throws.
                storageFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Id value that marks a row for ReadTable to ignore.
        /// </summary>
        const int INVALID_ID = -1;

        /// <summary>
        /// These sizes are used both as the read stride and as the row size given to Build, so the
        /// two always agree.
        /// </summary>
        const int ITEM_ROW_SIZE = 33;
        /// <summary>
        /// Row sizes in bytes. Different tables can share a size, as links and attributes both use
        /// 44.
        /// </summary>
        const int CHANGESET_ROW_SIZE = 53;
        const int BRANCH_ROW_SIZE = 52;
        const int LABEL_ROW_SIZE = 48;
        const int LINK_ROW_SIZE = 44;
        const int ATTRIBUTE_ROW_SIZE = 44;
        const int ATTRIBUTE_REALIZATION_ROW_SIZE = 52;
        const int REVIEW_ROW_SIZE = 61;
        const int REVIEW_COMMENT_ROW_SIZE = 69;

        /// <summary>
        /// Opens each table by a fixed folder and file name under basePath. Repository tables are
        /// built with version 1 and code review tables with version 3.
        /// </summary>
        static class Storage
        {
            internal static IMemoryMappedStorageFile GetRepositoryAttributeRealizationsFile(string basePath)
            {
                // Resolves to basePath/attributes/attributereals.dat. Path.GetFullPath makes a
                // relative basePath absolute against the current working directory, so every table
                // opened here gets an absolute path.
                string filePath = Path.Combine(basePath, "attributes", "attributereals.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REPOSITORY_VERSION, ATTRIBUTE_REALIZATION_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            internal static IMemoryMappedStorageFile GetRepositoryAttributesFile(string basePath)
            {
                string filePath = Path.Combine(basePath, "attributes", "attributes.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REPOSITORY_VERSION, ATTRIBUTE_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            internal static IMemoryMappedStorageFile GetRepositoryBranchesFile(string basePath)
            {
                string filePath = Path.Combine(basePath, "branches", "branches.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REPOSITORY_VERSION, BRANCH_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            internal static IMemoryMappedStorageFile GetRepositoryChangesetsFile(string basePath)
            {
                string filePath = Path.Combine(basePath, "changesets", "changesets.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REPOSITORY_VERSION, CHANGESET_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            internal static IMemoryMappedStorageFile GetRepositoryItemsFile(string basePath)
            {
                string filePath = Path.Combine(basePath, "items", "items.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REPOSITORY_VERSION, ITEM_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            internal static IMemoryMappedStorageFile GetRepositoryLabelsFile(string basePath)
            {
                string filePath = Path.Combine(basePath, "labels", "labels.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REPOSITORY_VERSION, LABEL_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            internal static IMemoryMappedStorageFile GetRepositoryLinkRealizationsFile(string basePath)
            {
                // Links and link realizations live in the same links folder and are opened with
                // the same row size.
                string filePath = Path.Combine(basePath, "links", "linkrealizations.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REPOSITORY_VERSION, LINK_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            internal static IMemoryMappedStorageFile GetRepositoryLinksFile(string basePath)
            {
                string filePath = Path.Combine(basePath, "links", "links.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REPOSITORY_VERSION, LINK_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            internal static IMemoryMappedStorageFile GetRepositoryReviewCommentsFile(string basePath)
            {
                // Both code review tables live under codereview and are opened with
                // REVIEWS_VERSION rather than REPOSITORY_VERSION.
                string filePath = Path.Combine(basePath, "codereview", "reviewcomments.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REVIEWS_VERSION, REVIEW_COMMENT_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            internal static IMemoryMappedStorageFile GetRepositoryReviewsFile(string basePath)
            {
                string filePath = Path.Combine(basePath, "codereview", "reviews.dat");

                return StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(filePath),
                    REVIEWS_VERSION, REVIEW_ROW_SIZE,
                    null, SilentActiveAlertTopic.Instance);
            }

            const int REPOSITORY_VERSION = 1;
            const int REVIEWS_VERSION = 3;
        }
    }
}
