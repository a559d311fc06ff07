/*
 * Checks that each live branch row has a head changeset that still exists, and suggests a
 * replacement head where it does not. ValidateHeads turns a path into one or more repositories.
 * For each one, every changeset row, deleted ones included, and every live branch row are read
 * straight from their memory-mapped data files. A row whose Id is -1 counts as deleted throughout.
 * A replacement head is searched first up the parent chain of deleted changesets, then among the
 * branch's newest childless changesets, and last at the changeset the branch started from.
 */
using System;
using System.Collections.Generic;

using DatalayerFs;
using DatalayerFs.Serializers;

using Codice.CM.Server.SilentActiveAlertChannel;

namespace Codice.CM.Loader.JetTool
{
    internal static class Branch
    {
        internal static void ValidateHeads(string basePath)
        {
            // A path that is not itself a repository is treated as a folder holding repositories.
            basePath = System.IO.Path.GetFullPath(basePath);
            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                ValidateHeadsOnRepository(basePath);
                return;
            }

            List<string> repBasePaths = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);
            if (repBasePaths.Count == 0)
            {
                // Write, not WriteLine, so this message ends without a line break.
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string repBasePath in repBasePaths)
            {
                ValidateHeadsOnRepository(repBasePath);
            }
        }

        static void ValidateHeadsOnRepository(string repBasePath)
        {
            Console.WriteLine("Analyzing repository '{0}'...", repBasePath);

            // Deleted rows are needed here, because GetValidHeadForBranch walks through them to
            // reach a live ancestor.
            List<ChangesetRow> csets = Changeset.ReadAllChangesets(repBasePath, true);
            HashSet<int> existingCsetIds = GetExistingChangesetIds(csets);
            Dictionary<int, ChangesetRow> deletedCsetsByChangesetId = GetDeletedCsetsByChangesetId(csets);
            List<BranchRow> branches = ReadAllBranches(repBasePath);

            foreach (BranchRow br in branches)
            {
                // Only heads missing from the live set are reported; valid heads print nothing.
                if (existingCsetIds.Contains(br.ChangesetId))
                    continue;

                // No line break here: the verdict after GetValidHeadForBranch is appended to the
                // same output line.
                Console.Write(deletedCsetsByChangesetId.ContainsKey(br.ChangesetId)
                    ? "Branch {0} head {1} is a deleted cset."
                    : "Branch {0} head {1} doesn't exist.",
                    br.Id, br.ChangesetId);

                int head = GetValidHeadForBranch(br.Id, br.ChangesetId, existingCsetIds, deletedCsetsByChangesetId, csets);

                if (head == -1)
                {
                    Console.WriteLine(" No valid head has been found for the branch.");
                    continue;
                }
                Console.WriteLine(" The cset {0} is the valid head", head);
            }
        }

        /// <summary>
        /// Returns the replacement head, or -1 when none qualifies. Example: head 7 is deleted with
        /// parent 6, 6 is deleted with parent 5, and 5 is live, so the loop walks 7, 6, 5 and
        /// returns 5.
        /// </summary>
        static int GetValidHeadForBranch(int brId, int currentHead, HashSet<int> existingCsetIds,
            Dictionary<int, ChangesetRow> deletedCsetsByChangesetId, List<ChangesetRow> csets)
        {
            while (deletedCsetsByChangesetId.TryGetValue(currentHead, out ChangesetRow deletedCs))
            {
                currentHead = deletedCs.ParentId;
            }

            if (existingCsetIds.Contains(currentHead))
                return currentHead;

            List<ChangesetRow> childless = GetBranchCsetsWithoutChildren(brId, csets);
            if (childless.Count == 0)
            {
                // A branch with no live changesets of its own falls back to the changeset it was
                // created from, if that one is live.
                int baseCset = GetBranchBase(brId, csets);
                if (!existingCsetIds.Contains(baseCset))
                    return -1;
                return baseCset;
            }

            if (childless.Count == 1)
                return childless[0].ChangesetId;

            // With several tips, sorting ascending by TimeStamp puts the newest last, so that one
            // wins. Among equal timestamps the pick is not fixed, since List.Sort is not stable.
            childless.Sort(new CsetDateComparer());

            return childless[childless.Count - 1].ChangesetId;
        }

        class CsetDateComparer : IComparer<ChangesetRow>
        {
            public int Compare(ChangesetRow x, ChangesetRow y)
            {
                return x.TimeStamp.CompareTo(y.TimeStamp);
            }
        }

        /// <summary>
        /// Finds the parent of a branch changeset that is not itself on the branch, taking the
        /// first such row in file order; deleted rows are included. Example: branch changesets 10
        /// (parent 3) and 11 (parent 10) give the set {10, 11}, and 3 is not in it, so 3 is
        /// returned. With no branch changesets, -1 comes back.
        /// </summary>
        static int GetBranchBase(int brId, List<ChangesetRow> csets)
        {
            List<ChangesetRow> branchCsets = new List<ChangesetRow>();
            HashSet<int> parents = new HashSet<int>();
            foreach (ChangesetRow cs in csets)
            {
                if (cs.BranchId != brId)
                    continue;
                branchCsets.Add(cs);
                // Despite its name, this set holds the branch's own changeset ids.
                parents.Add(cs.ChangesetId);
            }

            foreach (ChangesetRow cs in branchCsets)
            {
                if (!parents.Contains(cs.ParentId))
                    return cs.ParentId;
            }

            return -1;
        }

        /// <summary>
        /// Returns the live changesets of the branch that no other live changeset on the same
        /// branch names as parent. Example: 10 (parent 3), 11 and 12 (both parent 10) collect
        /// parents {3, 10}, so 11 and 12 are returned. Children on other branches do not count.
        /// </summary>
        static List<ChangesetRow> GetBranchCsetsWithoutChildren(int brId, List<ChangesetRow> csets)
        {
            List<ChangesetRow> branchCsets = new List<ChangesetRow>();
            HashSet<int> parents = new HashSet<int>();
            foreach (ChangesetRow cs in csets)
            {
                if (cs.Id == -1)
                    continue;
                if (cs.BranchId != brId)
                    continue;
                branchCsets.Add(cs);
                parents.Add(cs.ParentId);
            }

            List<ChangesetRow> childless = new List<ChangesetRow>();
            foreach (ChangesetRow cs in branchCsets)
            {
                if (!parents.Contains(cs.ChangesetId))
                    childless.Add(cs);
            }
            return childless;   
        }

        static HashSet<int> GetExistingChangesetIds(List<ChangesetRow> csets)
        {
            HashSet<int> existingCsetIds = new HashSet<int>();
            foreach (var cs in csets)
            {
                if (cs.Id != -1)
                    existingCsetIds.Add(cs.ChangesetId);
            }
            return existingCsetIds;
        }

        static Dictionary<int, ChangesetRow> GetDeletedCsetsByChangesetId(List<ChangesetRow> csets)
        {
            Dictionary<int, ChangesetRow> deletedCsetsByChangesetId = new Dictionary<int, ChangesetRow>();
            foreach (var cs in csets)
            {
                if (cs.Id == -1)
                    deletedCsetsByChangesetId[cs.ChangesetId] = cs;
            }
            return deletedCsetsByChangesetId;
        }

        internal unsafe static List<BranchRow> ReadAllBranches(string repBasePath)
        {
            IMemoryMappedStorageFile file = OpenFile(GetBranchDataFilePath(repBasePath));
            try
            {
                long fileLength;
                byte* pRead = file.AcquireReadPointer(out fileLength);
                try
                {
                    List<BranchRow> rows = new List<BranchRow>();
                    // Records start after a 10-byte header and sit 52 bytes apart, the record size
                    // passed to Build in OpenFile; each one is copied out of the mapped memory as
                    // a BranchRow.
                    for (long iFilePos = 10; iFilePos < fileLength; iFilePos += 52)
                    {
                        BranchRow row = *(BranchRow*)(pRead + iFilePos);
                        if (row.Id != -1)
                            rows.Add(row);
                    }
                    return rows;
                }
                finally
                {
                    // The nested finally blocks release the read pointer before the file is
                    // closed, also when reading throws.
                    file.ReleaseReadPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }

        static IMemoryMappedStorageFile OpenFile(string filePath)
        {
            return MemoryMappedStorageFile.Build(filePath, 1, 52,
                JetMode.Standard, null, null, SilentActiveAlertTopic.Instance);
        }

        private static string GetBranchDataFilePath(string repBasePath)
        {
            return System.IO.Path.Combine(repBasePath, "branches", "branches.dat");
        }
    }
}
