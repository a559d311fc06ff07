/*
 * Checks and reads a repository's revisions.dat data file and revisions.idx index file, both
 * fixed-size-row files mapped into memory. Each file is walked from a fixed header offset one row
 * at a time, and rows whose id is -1 are treated as deleted and skipped. ValidateIndex and
 * LookForDeleted accept either a single repository directory or a parent directory and run once
 * per repository found. Validation reads all live revisions and index entries with their byte
 * offsets and reports duplicate ids in each. It then checks that each index entry points at the
 * offset of the revision it names and that each revision has an entry. Results go to the console
 * only; nothing is written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static Codice.CM.Server.SilentActiveAlertChannel;
using Codice.Utils;
using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    internal static class Revision
    {
        /// <summary>
        /// Rows start right after this header: the first row sits at offset 10, the second data row
        /// at 84 and the second index row at 22.
        /// </summary>
        private const long HEADER_SIZE = 10;
        /// <summary>
        /// Used both as the walk stride and as the row size given to MemoryMappedStorageFile.Build;
        /// rows are copied by casting to RevisionRow, so that struct's layout has to describe these
        /// 74 bytes.
        /// </summary>
        private const int REVISION_ROW_SIZE = 74;
        /// <summary>
        /// Each 12-byte entry is read as IdOffsetIndexRow, which pairs a revision id with the
        /// data-file offset of that revision.
        /// </summary>
        private const int INDEX_ROW_SIZE = 12;
        private const string REP_INTERNALS_DIR_NAME = "revisions";
        private const string REVISIONS_DATA_FILE = "revisions.dat";
        private const string REVISIONS_INDEX_FILE = "revisions.idx";
        private const int REVISIONS_DATA_FILE_VERSION = 3;
        // The index is on version 3 since its upgrades (UpgradeRevision.IndexUpgrades); its rows
        // kept their layout.
        private const int REVISIONS_INDEX_FILE_VERSION = 3;

        internal static void ValidateIndex(string basePath)
        {
            // An absolute path lets Path.GetFileName in IsRepositoryPath see the real folder name
            // even for inputs like ".".
            basePath = Path.GetFullPath(basePath);

            // A directory whose name contains rep_ and that has a branches subfolder is checked
            // alone; otherwise its rep_ children are checked.
            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                ValidateIndexOnRepository(basePath);
                return;
            }

            List<string> repositoryPaths = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);
            if (repositoryPaths.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string path in repositoryPaths)
            {
                ValidateIndexOnRepository(path);
            }
        }

        /// <summary>
        /// Returns every live revision row in file order and drops rows marked deleted with id -1.
        /// The read pointer is released before the file is closed, each in its own finally, so both
        /// happen even when reading throws.
        /// </summary>
        internal static unsafe List<RevisionRow> LoadRevisions(string repBasePath)
        {
            IMemoryMappedStorageFile dataFile = OpenDataFile(repBasePath);

            try
            {
                byte* dataPtr = dataFile.AcquireReadPointer(out long dataFileLength);

                try
                {
                    List<RevisionRow> revs = new List<RevisionRow>();

                    long offset = HEADER_SIZE;
                    while (offset < dataFileLength)
                    {
                        // Dereferencing copies the row out of the mapping, so the returned rows
                        // stay usable after the pointer is released and the file closed.
                        RevisionRow row = *(RevisionRow*)(dataPtr + offset);

                        if (row.Id != -1)
                        {
                            revs.Add(row);
                        }

                        offset += REVISION_ROW_SIZE;
                    }

                    return revs;
                }
                finally
                {
                    dataFile.ReleaseReadPointer();
                }
            }
            finally
            {
                dataFile.Close();
            }
        }

        internal static void LookForDeleted(string basePath)
        {
            basePath = Path.GetFullPath(basePath);

            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                LookForDeletedOnRepository(basePath);
                return;
            }

            List<string> repositoryPaths = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);
            if (repositoryPaths.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string path in repositoryPaths)
            {
                LookForDeletedOnRepository(path);
            }
        }

        /// <summary>
        /// Collects the ids of live index entries; a repeated id is kept only once, so duplicates
        /// cannot be seen in this result.
        /// </summary>
        internal static unsafe HashSet<int> LoadIndexedRevisionIds(string repBasePath)
        {
            IMemoryMappedStorageFile indexFile = OpenIndexFile(repBasePath);

            try
            {
                byte* indexPtr = indexFile.AcquireReadPointer(out long indexFileLength);
                try
                {
                    HashSet<int> ids = new HashSet<int>();

                    long offset = HEADER_SIZE;
                    while (offset < indexFileLength)
                    {
                        IdOffsetIndexRow row = *(IdOffsetIndexRow*)(indexPtr + offset);
                        if (row.Id != -1)
                        {
                            ids.Add(row.Id);
                        }

                        offset += INDEX_ROW_SIZE;
                    }

                    return ids;
                }
                finally
                {
                    indexFile.ReleaseReadPointer();
                }
            }
            finally
            {
                indexFile.Close();
            }
        }

        /// <summary>
        /// Both files are read completely before any check runs, and each reader closes its file
        /// before returning.
        /// </summary>
        private static void ValidateIndexOnRepository(string repBasePath)
        {
            Console.WriteLine("Analyzing repository '{0}'...", repBasePath);

            // Read all the revisions
            List<RowWithOffset<RevisionRow>> revs = ReadAllRevisionsWithOffset(repBasePath);

            // Looking for duplicated revisions
            VerifyDuplicatedRevisions(revs);

            // Read all the index entries
            List<RowWithOffset<IdOffsetIndexRow>> indexEntries = ReadIndexEntriesWithOffset(repBasePath);

            // Looking for duplicated index entries
            VerifyDuplicatedIndexEntries(indexEntries);

            // Verify the index content is ok
            VerifyIndexContent(indexEntries, revs);
        }

        /// <summary>
        /// Reports each row whose id is -1, with its byte offset and remaining fields, and ends
        /// with a count.
        /// </summary>
        private static unsafe void LookForDeletedOnRepository(string repBasePath)
        {
            Console.WriteLine("Looking for deleted revisions at repository '{0}'...", repBasePath);

            IMemoryMappedStorageFile dataFile = OpenDataFile(repBasePath);

            try
            {
                uint totalDeleted = 0;
                byte* dataPtr = dataFile.AcquireReadPointer(out long dataFileLength);

                try
                {
                    long offset = HEADER_SIZE;
                    while (offset < dataFileLength)
                    {
                        RevisionRow row = *(RevisionRow*)(dataPtr + offset);

                        if (row.Id == -1)
                        {
                            // Reads the first four bytes of the preceding row, which are printed
                            // as its revision id; for a deleted row at 158 this reads offset 84.
                            // The first row at offset 10 has no predecessor, so -1 is printed, and
                            // a deleted predecessor also shows -1.
                            int prevRow = offset > HEADER_SIZE ? *(int*)(dataPtr + offset - REVISION_ROW_SIZE) : -1;
                            Console.WriteLine(
                                "Deleted revision at {0} (previous revid:{1}) - type:{2}, item:{3}, cset:{4}, parent:{5}, size:{6}", 
                                offset, prevRow, row.Type, row.ItemId, row.ChangesetId, row.ParentId, row.Size);

                            totalDeleted++;
                        }

                        offset += REVISION_ROW_SIZE;
                    }

                    Console.Write("TOTAL deleted revisions: " + totalDeleted);
                }
                finally
                {
                    dataFile.ReleaseReadPointer();
                }
            }
            finally
            {
                dataFile.Close();
            }
        }

        /// <summary>
        /// Keeps the first row seen for each id and reports every later row with that id against
        /// that first one. For example, id 5 at offsets 10, 158 and 232 prints the pairs 10 &amp;
        /// 158 and 10 &amp; 232.
        /// </summary>
        private static unsafe void VerifyDuplicatedRevisions(List<RowWithOffset<RevisionRow>> revs)
        {
            Console.WriteLine("Looking for duplicated revisions...");

            Dictionary<int, RowWithOffset<RevisionRow>> processed = new Dictionary<int, RowWithOffset<RevisionRow>>();

            for (int i = 0; i < revs.Count; i++)
            {
                RowWithOffset<RevisionRow> currentRow = revs[i];

                RowWithOffset<RevisionRow> prevRow;
                if (!processed.TryGetValue(currentRow.Row.Id, out prevRow))
                {
                    processed.Add(currentRow.Row.Id, currentRow);
                    continue;
                }

                Console.WriteLine(
                    "Duplicated revision {0} at offeset {1} & {2} info:", currentRow.Row.Id, prevRow.Offset, currentRow.Offset);
                Console.WriteLine(
                    "  - Guid {0} & {1}", 
                    RevisionRow.GetGuid(ref prevRow.Row), 
                    RevisionRow.GetGuid(ref currentRow.Row));
                Console.WriteLine(
                    "  - Item {0} & {1}", prevRow.Row.ItemId, currentRow.Row.ItemId);
                Console.WriteLine(
                    "  - Parent {0} & {1}", prevRow.Row.ParentId, currentRow.Row.ParentId);
                Console.WriteLine(
                    "  - Changeset {0} & {1}", prevRow.Row.ChangesetId, currentRow.Row.ChangesetId);
                Console.WriteLine(
                    "  - Type {0} & {1}", prevRow.Row.Type, currentRow.Row.Type);
                Console.WriteLine(
                    "  - Size {0} & {1}", prevRow.Row.Size, currentRow.Row.Size);
                // Each hash is decoded with the algorithm stored on its own row.
                Console.WriteLine(
                    "  - Hash {0} & {1}",
                    RevisionHash.GetHashFromPByte(
                        prevRow.Row.Hash, (HashAlgorithmType)prevRow.Row.HashAlgorithm),
                    RevisionHash.GetHashFromPByte(
                        currentRow.Row.Hash, (HashAlgorithmType)currentRow.Row.HashAlgorithm));
            }
        }

        /// <summary>
        /// Uses the same first-seen scheme as VerifyDuplicatedRevisions, but prints only offsets.
        /// </summary>
        private static void VerifyDuplicatedIndexEntries(List<RowWithOffset<IdOffsetIndexRow>> entries)
        {
            Console.WriteLine("Looking for duplicated revision index entries...");

            Dictionary<int, RowWithOffset<IdOffsetIndexRow>> processed = new Dictionary<int, RowWithOffset<IdOffsetIndexRow>>();

            for (int i = 0; i < entries.Count; i++)
            {
                RowWithOffset<IdOffsetIndexRow> currentRow = entries[i];

                RowWithOffset<IdOffsetIndexRow> prevRow;
                if (!processed.TryGetValue(currentRow.Row.Id, out prevRow))
                {
                    processed.Add(currentRow.Row.Id, currentRow);
                    continue;
                }

                Console.WriteLine(
                    "Duplicated index entry for rev {0} at offeset {1} & {2}.", currentRow.Row.Id, prevRow.Offset, currentRow.Offset);
            }
        }

        /// <summary>
        /// Maps each live revision's data-file offset to its id, then checks every index entry
        /// against that map. An entry is wrong when its target offset holds no live revision, which
        /// includes a deleted row, or holds a revision with another id; for example, entry 7-&gt;84
        /// is wrong if the row at 84 has id 9. Every revision offset that no entry targeted is then
        /// reported as missing.
        /// </summary>
        private static void VerifyIndexContent(
            List<RowWithOffset<IdOffsetIndexRow>> indexEntries,
            List<RowWithOffset<RevisionRow>> revs)
        {
            Console.WriteLine("Validating revision index content...");

            Dictionary<long, int> pairOffetRevId = new Dictionary<long, int>();

            foreach (RowWithOffset<RevisionRow> rev in revs)
            {
                // Offsets are unique because each comes from a distinct step of the walk, so Add
                // cannot meet a duplicate key.
                pairOffetRevId.Add(rev.Offset, rev.Row.Id);
            }

            HashSet<long> processedIndexOffsets = new HashSet<long>();
            foreach (RowWithOffset<IdOffsetIndexRow> indexEntry in indexEntries)
            {
                // The target is recorded even for a wrong entry, so a revision referenced only by
                // a wrong-id entry is not also reported as missing.
                processedIndexOffsets.Add(indexEntry.Row.Offset);

                int revId;
                if (!pairOffetRevId.TryGetValue(indexEntry.Row.Offset, out revId))
                {
                    Console.WriteLine(
                        "Wrong index entry {0}->{1} at {2}. No revision at {1}.",
                        indexEntry.Row.Id, indexEntry.Row.Offset, indexEntry.Offset);
                    continue;
                }

                if (revId != indexEntry.Row.Id)
                {
                    Console.WriteLine(
                        "Wrong index entry {0}->{1} at {2}. The revision at {1} is {3}.",
                        indexEntry.Row.Id, indexEntry.Row.Offset, indexEntry.Offset, revId);
                }
            }

            foreach (KeyValuePair<long, int> pair in pairOffetRevId)
            {
                if (!processedIndexOffsets.Contains(pair.Key))
                {
                    Console.WriteLine(
                        "Missing index entry for revision {0} at {1}.",
                        pair.Value, pair.Key);
                }
            }
        }

        /// <summary>
        /// Works like LoadRevisions but keeps each row's byte offset, which the duplicate report
        /// prints and VerifyIndexContent matches against index targets.
        /// </summary>
        private static unsafe List<RowWithOffset<RevisionRow>> ReadAllRevisionsWithOffset(string repBasePath)
        {
            IMemoryMappedStorageFile dataFile = OpenDataFile(repBasePath);

            try
            {
                byte* dataPtr = dataFile.AcquireReadPointer(out long dataFilelength);

                try
                {
                    List<RowWithOffset<RevisionRow>> revs = new List<RowWithOffset<RevisionRow>>();

                    long offset = HEADER_SIZE;

                    while (offset < dataFilelength)
                    {
                        RowWithOffset<RevisionRow> rowWithOffset = new RowWithOffset<RevisionRow>();
                        rowWithOffset.Row = *(RevisionRow*)(dataPtr + offset);

                        if (rowWithOffset.Row.Id != -1)
                        {
                            rowWithOffset.Offset = offset;
                            revs.Add(rowWithOffset);
                        }

                        offset += REVISION_ROW_SIZE;
                    }

                    return revs;
                }
                finally
                {
                    dataFile.ReleaseReadPointer();
                }
            }
            finally
            {
                dataFile.Close();
            }
        }

        /// <summary>
        /// Offset here is the entry's own position in revisions.idx, while Row.Offset is the
        /// data-file position it points to.
        /// </summary>
        private static unsafe List<RowWithOffset<IdOffsetIndexRow>> ReadIndexEntriesWithOffset(string repBasePath)
        {
            IMemoryMappedStorageFile indexFile = OpenIndexFile(repBasePath);

            try
            {
                byte* indexFilePtr = indexFile.AcquireReadPointer(out long indexFileLength);

                try
                {
                    List<RowWithOffset<IdOffsetIndexRow>> entries = new List<RowWithOffset<IdOffsetIndexRow>>();

                    long offset = HEADER_SIZE;

                    while (offset < indexFileLength)
                    {
                        RowWithOffset<IdOffsetIndexRow> rowWithOffset = new RowWithOffset<IdOffsetIndexRow>();
                        rowWithOffset.Row = *(IdOffsetIndexRow*)(indexFilePtr + offset);

                        if (rowWithOffset.Row.Id != -1)
                        {
                            rowWithOffset.Offset = offset;
                            entries.Add(rowWithOffset);
                        }

                        offset += INDEX_ROW_SIZE;
                    }

                    return entries;
                }
                finally
                {
                    indexFile.ReleaseReadPointer();
                }
            }
            finally
            {
                indexFile.Close();
            }
        }

        /// <summary>
        /// Builds the mapped view of revisions/revisions.dat with the data-file version and row
        /// size; callers own the returned file and must close it.
        /// </summary>
        private static IMemoryMappedStorageFile OpenDataFile(string repBasePath)
        {
            return MemoryMappedStorageFile.Build(Path.Combine(
                repBasePath, REP_INTERNALS_DIR_NAME, REVISIONS_DATA_FILE), REVISIONS_DATA_FILE_VERSION, REVISION_ROW_SIZE, 
                JetMode.Standard, null, null, SilentActiveAlertTopic.Instance);
        }

        /// <summary>
        /// Same as OpenDataFile, but for revisions.idx with the index version and the 12-byte row
        /// size.
        /// </summary>
        private static IMemoryMappedStorageFile OpenIndexFile(string repBasePath)
        {
            return MemoryMappedStorageFile.Build(Path.Combine(
                repBasePath, REP_INTERNALS_DIR_NAME, REVISIONS_INDEX_FILE), REVISIONS_INDEX_FILE_VERSION, INDEX_ROW_SIZE, 
                JetMode.Standard, null, null, SilentActiveAlertTopic.Instance);
        }
    }
}
