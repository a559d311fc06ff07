/*
 * Reads changesets.dat, a file mapped into memory and walked as 53-byte records from byte 10; a
 * row Id of -1 marks a deleted changeset. The loaders return either copied rows or live changeset
 * ids. The diagnostics print deleted rows, changesets whose root revision is absent from the
 * revision ids, and changesets whose owner is missing or empty in seids.dat. The entry points that
 * take a base path handle one repository or every repository found under it. Each pass acquires a
 * read pointer and walks the records, then releases the pointer and closes the file in nested
 * finally blocks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using DatalayerFs;
using DatalayerFs.Serializers;
using Codice.CM.Server;

namespace Codice.CM.Loader.JetTool
{
    internal static class Changeset
    {
        /// <summary>
        /// Collects the ChangesetId of every live row; duplicates collapse in the set. A file with
        /// no records past byte 10 gives an empty set.
        /// </summary>
        internal static unsafe HashSet<int> LoadIndexedChangesetIds(string repBasePath)
        {
            IMemoryMappedStorageFile file = OpenFile(GetChangesetDataFilePath(repBasePath));
            try
            {
                long lenght;
                byte* pStart = file.AcquireReadPointer(out lenght);
                try
                {
                    HashSet<int> result = new HashSet<int>();
                    long position = 10;
                    while (position < lenght)
                    {
                        ChangesetRow* pChangesetRow = (ChangesetRow*)(new IntPtr(pStart + position));
                        if (pChangesetRow->Id != -1)
                        {
                            result.Add(pChangesetRow->ChangesetId);
                        }

                        position += 53;
                    }
                    return result;
                }
                finally
                {
                    file.ReleaseReadPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Pass true to keep deleted rows, which the head check in Branch relies on.
        /// </summary>
        internal static List<ChangesetRow> ReadAllChangesets(string repBasePath, bool bIncludeDeleted)
        {
            return ReadAllChangesetsFromFile(GetChangesetDataFilePath(repBasePath), bIncludeDeleted);
        }

        /// <summary>
        /// Rows are copied by dereferencing, so the returned list does not depend on the mapped
        /// memory after release. With bIncludeDeleted false, rows whose Id is -1 are skipped.
        /// </summary>
        internal static unsafe List<ChangesetRow> ReadAllChangesetsFromFile(string filePath, bool bIncludeDeleted)
        {
            IMemoryMappedStorageFile file = OpenFile(filePath);
            try
            {
                long lenght;
                byte* pStart = file.AcquireReadPointer(out lenght);
                try
                {
                    List<ChangesetRow> result = new List<ChangesetRow>();
                    long position = 10;
                    while (position < lenght)
                    {
                        ChangesetRow* pChangesetRow = (ChangesetRow*)(new IntPtr(pStart + position));
                        if (bIncludeDeleted || pChangesetRow->Id != -1)
                        {
                            result.Add(*pChangesetRow);
                        }

                        position += 53;
                    }
                    return result;
                }
                finally
                {
                    file.ReleaseReadPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Resolves the path to absolute form, then lists deleted rows for that repository or for
        /// each repository below it. A search that finds none only prints a message.
        /// </summary>
        internal static void LookForDeleted(string basePath)
        {
            basePath = Path.GetFullPath(basePath);
            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                LookForDeletedOnRepository(basePath);
                return;
            }

            List<string> repPaths = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);
            if (repPaths.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string repPath in repPaths)
            {
                LookForDeletedOnRepository(repPath);
            }
        }

        /// <summary>
        /// Checks only live changesets against the security ids read from seids.dat. It then prints
        /// every id with its data, so the reported owners can be compared with the full list.
        /// </summary>
        internal static void ValidateChangesetOwnersOnRepository(string repoBasePath)
        {
            List<ChangesetRow> csets = Changeset.ReadAllChangesets(repoBasePath, false);
            string path = Path.Combine(repoBasePath, "security", "seids.dat");
            List<SeidRow> seids =
                Seid.ReadSeids(LockedStorageFile.Build(path, 1, SilentActiveAlertChannel.SilentActiveAlertTopic.Instance));

            Dictionary<int, SeidRow> seidsById = new Dictionary<int, SeidRow>();
            foreach (SeidRow s in seids)
            {
                // Dictionary.Add throws ArgumentException if two rows in seids.dat share an Id.
                seidsById.Add(s.Id, s);
            }

            for(int i = 0; i < csets.Count; i++)
            {
                ChangesetRow cs = csets[i];
                // TimeStamp is read as DateTime ticks and printed as a day only, alongside the
                // changeset GUID.
                if (!seidsById.TryGetValue(cs.OwnerId, out SeidRow ownerSeid))
                {
                    Console.WriteLine("Missing owner {0} in cs:{1} ({2})",
                        cs.OwnerId, ChangesetRow.GetGuid(ref cs),
                        new DateTime(cs.TimeStamp).ToString("yyyy-MM-dd"));
                    continue;
                }

                // An owner that exists but has empty data is reported separately from a missing
                // one.
                if (ownerSeid.Data == string.Empty)
                {
                    Console.WriteLine("Empty owner {0} in cs:{1} ({2})",
                        cs.OwnerId, ChangesetRow.GetGuid(ref cs),
                        new DateTime(cs.TimeStamp).ToString("yyyy-MM-dd"));

                }
            }

            // A blank line separates the per-changeset reports from the owner list.
            Console.WriteLine();
            Console.WriteLine("List of owners:");
            foreach (SeidRow s in seids)
            {
                Console.WriteLine("\t{0}: {1}", s.Id, s.Data);
            }
        }

        /// <summary>
        /// Same dispatch as LookForDeleted: one repository, or each one found under the absolute
        /// path.
        /// </summary>
        internal static void ValidateRootRevisions(string basePath)
        {
            basePath = Path.GetFullPath(basePath);
            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                ValidateRootRevisionsOnRepository(basePath);
                return;
            }

            List<string> repPaths = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);
            if (repPaths.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string repPath in repPaths)
            {
                ValidateRootRevisionsOnRepository(repPath);
            }
        }

        /// <summary>
        /// Loads the revision id set first, then walks the changeset records in place without
        /// copying rows. It counts live changesets whose RootRevId is not in that set.
        /// </summary>
        private static unsafe void ValidateRootRevisionsOnRepository(string repBasePath)
        {
            HashSet<int> indexedRevIds = Revision.LoadIndexedRevisionIds(repBasePath);

            IMemoryMappedStorageFile file = OpenFile(GetChangesetDataFilePath(repBasePath));
            try
            {
                int countMissingRootRevs = 0;
                long lenght;
                byte* pStart = file.AcquireReadPointer(out lenght);
                try
                {
                    long position = 10;
                    while (position < lenght)
                    {
                        ChangesetRow* pChangesetRow = (ChangesetRow*)(new IntPtr(pStart + position));
                        if (pChangesetRow->Id != -1 &&
                            !indexedRevIds.Contains(pChangesetRow->RootRevId))
                        {
                            Console.WriteLine("Changeset {0} - Missing root revision {1}",
                                pChangesetRow->ChangesetId, pChangesetRow->RootRevId);
                            countMissingRootRevs++;
                        }
                        position += 53;
                    }
                    Console.Write("TOTAL changesets with missing root revision: " + countMissingRootRevs);
                }
                finally
                {
                    file.ReleaseReadPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Walks the records in place and prints each row whose Id is -1 along with its byte
        /// offset, then prints the total.
        /// </summary>
        private static unsafe void LookForDeletedOnRepository(string repBasePath)
        {
            IMemoryMappedStorageFile file = OpenFile(GetChangesetDataFilePath(repBasePath));
            try
            {
                int totalDeleted = 0;
                long lenght;
                byte* pStart = file.AcquireReadPointer(out lenght);
                try
                {
                    long position = 10;
                    while (position < lenght)
                    {
                        ChangesetRow* pChangesetRow = (ChangesetRow*)(new IntPtr(pStart + position));
                        if (pChangesetRow->Id == -1)
                        {
                            // The two middle values come from the preceding 53-byte record, read
                            // as ints at its offsets 0 and 36. They exist only when position is at
                            // least 63, so not for the first record at byte 10, where none is
                            // printed instead. The casts to object let both branches of each
                            // conditional share a type.
                            Console.WriteLine(
                                "Deleted changeset at {0} (previous objid:{1}, csetId:{2}) - csId:{3}, parent:{4}, rootrev:{5}, branch:{6}, date:{7}, state:{8}",
                                position,
                                position >= 10 + 53 ? (object)*(int*)(pStart + position - 53) : "none",
                                position >= 10 + 53 ? (object)*(int*)(pStart + position - 53 + 36) : "none",
                                pChangesetRow->ChangesetId,
                                pChangesetRow->ParentId,
                                pChangesetRow->RootRevId,
                                pChangesetRow->BranchId,
                                new DateTime(pChangesetRow->TimeStamp),
                                (ChangesetRow.ChangesetState)pChangesetRow->State);
                            totalDeleted++;
                        }
                        position += 53;
                    }
                    Console.Write("TOTAL deleted changesets: " + totalDeleted);
                }
                finally
                {
                    file.ReleaseReadPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// The record size given here must match the 53-byte step used by every walk in this class.
        /// </summary>
        private static IMemoryMappedStorageFile OpenFile(string filePath)
        {
            return MemoryMappedStorageFile.Build(
                filePath,
                1,
                53,
                JetMode.Standard,
                null,
                null,
                SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);
        }

        private static string GetChangesetDataFilePath(string repBasePath)
        {
            return Path.Combine(repBasePath, "changesets", "changesets.dat");
        }
    }
}
