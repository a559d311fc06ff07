/*
 * Reads a repository's changeset data file and runs console checks over its rows. Records are 53
 * bytes long after a 10-byte header and are read in place as ChangesetRow through a memory-mapped
 * read pointer; a row whose Id is -1 is a deleted one. The loaders return the live ids, or the
 * rows with or without deleted ones, for other checks such as the branch-head validation. The
 * check entry points take either a repository path or a folder holding repositories, and report
 * deleted changesets, changesets whose root revision is missing, and changesets whose owner is
 * missing or empty.
 */
using System;
using System.Collections.Generic;

using DatalayerFs;
using DatalayerFs.Serializers;
using Codice.CM.Server.SilentActiveAlertChannel;

namespace Codice.CM.Loader.JetTool
{
    internal static class Changeset
    {
        /// <summary>
        /// Returns the ChangesetIds of live rows only; duplicate ids collapse in the set.
        /// </summary>
        internal unsafe static HashSet<int> LoadIndexedChangesetIds(string repBasePath)
        {
            IMemoryMappedStorageFile file = OpenFile(GetChangesetDataFilePath(repBasePath));
            try
            {
                long fileLength;
                byte* pRead = file.AcquireReadPointer(out fileLength);
                try
                {
                    HashSet<int> ids = new HashSet<int>();
                    // Same layout as OpenFile declares: a 10-byte header, then one 53-byte record
                    // per step.
                    for (long iFilePos = 10;
                            iFilePos < fileLength;
                            iFilePos += 53)
                    {
                        ChangesetRow row = *(ChangesetRow*)(pRead + iFilePos);
                        if (row.Id != -1)
                            ids.Add(row.ChangesetId);
                    }
                    return ids;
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
        /// With bIncludeDeleted set, rows with Id -1 are returned as well, in file order; callers
        /// that follow parents through deleted changesets rely on this.
        /// </summary>
        internal static List<ChangesetRow> ReadAllChangesets(string repBasePath, bool bIncludeDeleted)
        {
            return ReadAllChangesetsFromFile(GetChangesetDataFilePath(repBasePath), bIncludeDeleted);
        }

        internal unsafe static List<ChangesetRow> ReadAllChangesetsFromFile(string filePath, bool bIncludeDeleted)
        {
            IMemoryMappedStorageFile file = OpenFile(filePath);
            try
            {
                long fileLength;
                byte* pRead = file.AcquireReadPointer(out fileLength);
                try
                {
                    List<ChangesetRow> rows = new List<ChangesetRow>();
                    for (long iFilePos = 10;
                            iFilePos < fileLength;
                            iFilePos += 53)
                    {
                        ChangesetRow row = *(ChangesetRow*)(pRead + iFilePos);
                        if (bIncludeDeleted || row.Id != -1)
                            rows.Add(row);
                    }
                    return rows;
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
        /// A repository path is scanned directly; otherwise every repository found under the path
        /// is scanned in turn.
        /// </summary>
        internal static void LookForDeleted(string basePath)
        {
            basePath = System.IO.Path.GetFullPath(basePath);
            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                LookForDeletedOnRepository(basePath);
                return;
            }

            List<string> repBasePaths = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);
            if (repBasePaths.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach(string repBasePath in repBasePaths)
            {
                LookForDeletedOnRepository(repBasePath);
            }
        }

        /// <summary>
        /// Reports live changesets whose owner id has no entry in security/seids.dat, or whose
        /// entry has empty Data, then lists every owner entry. Unlike the other checks, it takes
        /// only a repository path.
        /// </summary>
        internal static void ValidateChangesetOwnersOnRepository(string repoBasePath)
        {
            // Deleted changesets are left out, so their owners are not checked.
            List<ChangesetRow> csets = ReadAllChangesets(repoBasePath, false);

            string seidsPath = System.IO.Path.Combine(repoBasePath, "security", "seids.dat");
            List<SeidRow> seids = Seid.ReadSeids(LockedStorageFile.Build(seidsPath, 1, SilentActiveAlertTopic.Instance));

            Dictionary<int, SeidRow> ownersById = new Dictionary<int, SeidRow> ();
            foreach (SeidRow seid in seids)
            {
                // Dictionary.Add throws if two entries share an Id, which stops the whole check.
                ownersById.Add(seid.Id, seid);
            }

            for (int i=0; i<csets.Count; i++)
            {
                var cs = csets[i];
                if (!ownersById.TryGetValue(cs.OwnerId, out SeidRow owner))
                {
                    // TimeStamp is read as DateTime ticks and shown as a date only.
                    Console.WriteLine("Missing owner {0} in cs:{1} ({2})", cs.OwnerId,
                        ChangesetRow.GetGuid(ref cs), new DateTime(cs.TimeStamp).ToString("yyyy-MM-dd"));
                    continue;
                }
                // An entry that exists but has empty Data is reported apart from a missing one.
                if (owner.Data == string.Empty)
                {
                    Console.WriteLine("Empty owner {0} in cs:{1} ({2})", cs.OwnerId,
                        ChangesetRow.GetGuid(ref cs), new DateTime(cs.TimeStamp).ToString("yyyy-MM-dd"));
                }
            }

            Console.WriteLine();
            Console.WriteLine("List of owners:");
            foreach (SeidRow seid in seids)
            {
                Console.WriteLine("\t{0}: {1}", seid.Id, seid.Data);
            }
        }

        internal static void ValidateRootRevisions(string basePath)
        {
            basePath = System.IO.Path.GetFullPath(basePath);
            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                ValidateRootRevisionsOnRepository(basePath);
                return;
            }

            List<string> repBasePaths = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);
            if (repBasePaths.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string repBasePath in repBasePaths)
            {
                ValidateRootRevisionsOnRepository(repBasePath);
            }
        }

        /// <summary>
        /// Checks the RootRevId of each live changeset against the ids from the revision index,
        /// then prints a total.
        /// </summary>
        static unsafe void ValidateRootRevisionsOnRepository(string repBasePath)
        {
            // All revision ids are loaded before the scan, so each row needs only a set lookup.
            HashSet<int> revids = Revision.LoadIndexedRevisionIds(repBasePath);

            IMemoryMappedStorageFile file = OpenFile(GetChangesetDataFilePath(repBasePath));
            try
            {
                int brokenCsets = 0;
                long fileLength;
                byte* pRead = file.AcquireReadPointer(out fileLength);
                try
                {
                    for (long iFilePos = 10;
                            iFilePos < fileLength;
                            iFilePos += 53)
                    {
                        ChangesetRow row = *(ChangesetRow*)(pRead + iFilePos);
                        // Deleted rows are skipped, so their root revisions are never checked.
                        if (row.Id == -1)
                            continue;

                        if (!revids.Contains(row.RootRevId))
                        {
                            Console.WriteLine("Changeset {0} - Missing root revision {1}",
                                row.ChangesetId, row.RootRevId);
                            brokenCsets++;
                        }
                    }
                    // Printed once, without a line break, even when the total is zero.
                    Console.Write("TOTAL changesets with missing root revision: " + brokenCsets);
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
        /// Prints one line per deleted row, with the row's byte offset in the file, and then a
        /// total.
        /// </summary>
        static unsafe void LookForDeletedOnRepository(string repBasePath)
        {
            IMemoryMappedStorageFile file = OpenFile(GetChangesetDataFilePath(repBasePath));
            try
            {
                int deletedCsets = 0;
                long fileLength;
                byte* pRead = file.AcquireReadPointer(out fileLength);
                try
                {
                    for (long iFilePos = 10;
                            iFilePos < fileLength;
                            iFilePos += 53)
                    {
                        ChangesetRow row = *(ChangesetRow*)(pRead + iFilePos);
                        // Here the test is the reverse of the other scans: only deleted rows are
                        // reported. The printed offset counts from the start of the file, header
                        // included. The threshold 63 is 10 + 53, the offset of the second record.
                        if (row.Id != -1)
                            continue;

                        // The "previous" values come from the record 53 bytes before this one: its
                        // first int and the int 36 bytes into it. The first record has none, so -1 is shown.
                        Console.WriteLine("Deleted changeset at {0} (previous objid:{1}, csetId:{2}) - csId:{3}, parent:{4}, rootrev:{5}, branch:{6}, date:{7}, state:{8}",
                            iFilePos, iFilePos >= 63 ? *(int*)(pRead + (iFilePos - 53)) : -1,
                            iFilePos >= 63 ? *(int*)(pRead + (iFilePos - 53) + 36) : -1,
                            row.ChangesetId, row.ParentId, row.RootRevId, row.BranchId,
                            new DateTime(row.TimeStamp), (ChangesetRow.ChangesetState)row.State);
                        deletedCsets++;
                    }
                    Console.Write("TOTAL deleted changesets: " + deletedCsets);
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
        /// The record size 53 must match the stride of every scan loop in this class.
        /// </summary>
        static IMemoryMappedStorageFile OpenFile(string filePath)
        {
            return MemoryMappedStorageFile.Build(filePath, 1, 53,
                JetMode.Standard, null, null, SilentActiveAlertTopic.Instance );
        }
        /// <summary>
        /// The data file sits at changesets/changesets.dat under the repository folder.
        /// </summary>
        static string GetChangesetDataFilePath(string repBasePath)
        {
            return System.IO.Path.Combine(repBasePath, "changesets", "changesets.dat");
        }
    }
}
