/*
 * Checks that every branch's head points at a live changeset, and suggests a replacement when it
 * does not. For each repository, ValidateHeadsOnRepository loads all changesets, including deleted
 * ones. It splits them into a set of live ids and a map of deleted rows, then reads the branch
 * rows. It runs GetValidHeadForBranch for each branch whose head is not live. Results are only
 * printed to the console; no file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DatalayerFs;
using DatalayerFs.Serializers;

using Codice.CM.Server;

namespace Codice.CM.Loader.JetTool
{
    internal static class Branch
    {
        /// <summary>
        /// Sorts ascending by TimeStamp, so the newest row ends last; List.Sort is unstable, so
        /// rows with equal timestamps may come in either order.
        /// </summary>
        class CsetDateComparer : IComparer<ChangesetRow>
        {
            public int Compare(ChangesetRow x, ChangesetRow y)
            {
                return x.TimeStamp.CompareTo(y.TimeStamp);
            }
        }

        /// <summary>
        /// The path is made absolute before it is tested. A repository path is checked alone;
        /// otherwise each repository found below it is checked. A search that finds none only
        /// prints a message.
        /// </summary>
        internal static void ValidateHeads(string basePath)
        {
            basePath = Path.GetFullPath(basePath);
            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                ValidateHeadsOnRepository(basePath);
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
                ValidateHeadsOnRepository(repPath);
            }
        }

        private static void ValidateHeadsOnRepository(string repBasePath)
        {
            Console.WriteLine("Analyzing repository '{0}'...", repBasePath);

            // Deleted rows are kept so that a deleted head can be told apart from a missing one,
            // and so that the walk can go back through deleted parents.
            List<ChangesetRow> csets = Changeset.ReadAllChangesets(repBasePath, true);
            HashSet<int> existingCsetIds = GetExistingChangesetIds(csets);
            Dictionary<int, ChangesetRow> deletedCsetsByChangesetId = GetDeletedCsetsByChangesetId(csets);

            List<BranchRow> branches = Branch.ReadAllBranches(repBasePath);
            foreach (BranchRow branch in branches)
            {
                if (existingCsetIds.Contains(branch.ChangesetId))
                    continue;

                // there is an error on this branch
                Console.Write(deletedCsetsByChangesetId.ContainsKey(branch.ChangesetId) ?
                    "Branch {0} head {1} is a deleted cset." : "Branch {0} head {1} doesn't exist.", branch.Id, branch.ChangesetId);

                // try to find a valid head for the branch
                int validHead = Branch.GetValidHeadForBranch(branch.Id, branch.ChangesetId, existingCsetIds, deletedCsetsByChangesetId, csets);
                // The report above uses Write, so this outcome completes the same console line; -1
                // means no candidate was found.
                if (validHead == -1)
                {
                    Console.WriteLine(" No valid head has been found for the branch.");
                    continue;
                }
                Console.WriteLine(" The cset {0} is the valid head", validHead);
            }
        }

        /// <summary>
        /// Follows ParentId while the id names a deleted row: head 7 deleted with parent 5, then 5
        /// deleted with parent 3, with 3 live, gives 3. If that chain ends on an id that is not
        /// live, it falls back to the branch's live changesets that have no child on the branch.
        /// When there are none of those, it falls back to the branch base. Returns -1 when no live
        /// candidate is found.
        /// </summary>
        private static int GetValidHeadForBranch(
            int brId, 
            int currentHead, 
            HashSet<int> existingCsetIds,
            Dictionary<int, ChangesetRow> deletedCsetsByChangesetId,
            List<ChangesetRow> csets)
        {
            ChangesetRow deletedCset;
            while (deletedCsetsByChangesetId.TryGetValue(currentHead, out deletedCset))
            {
                // continue iterating with the parent of the deleted changeset
                currentHead = deletedCset.ParentId;
            }

            if (existingCsetIds.Contains(currentHead))
                return currentHead;

            List<ChangesetRow> branchCsetsWithoutChildren = Branch.GetBranchCsetsWithoutChildren(brId, csets);
            // No live changesets remain on the branch, so only its base can serve, and only when
            // that base is live.
            if (branchCsetsWithoutChildren.Count == 0)
            {
                // it means the branch is empty
                int brBase = Branch.GetBranchBase(brId, csets);
                if (!existingCsetIds.Contains(brBase))
                    return -1;
                return brBase;
            }

            if (branchCsetsWithoutChildren.Count == 1)
                return branchCsetsWithoutChildren[0].ChangesetId;

            // in case we have multiple, take the most recent one
            branchCsetsWithoutChildren.Sort(new Branch.CsetDateComparer());
            return branchCsetsWithoutChildren[branchCsetsWithoutChildren.Count - 1].ChangesetId;
        }

        /// <summary>
        /// Returns the ParentId of the first branch row, in file order, whose parent is not on the
        /// branch. Deleted rows count too, since Id is not checked. Rows 10 (parent 4) and 11
        /// (parent 10) give 4. Returns -1 when the branch has no rows or every parent is on it.
        /// </summary>
        private static int GetBranchBase(int brId, List<ChangesetRow> csets)
        {
            List<ChangesetRow> branchCsets = new List<ChangesetRow>();
            HashSet<int> branchCsetIds = new HashSet<int>();
            foreach (ChangesetRow cset in csets)
            {
                if (cset.BranchId != brId)
                    continue;
                branchCsets.Add(cset);
                branchCsetIds.Add(cset.ChangesetId);
            }

            foreach (ChangesetRow branchCset in branchCsets)
            {
                if (branchCsetIds.Contains(branchCset.ParentId))
                    continue;
                return branchCset.ParentId;
            }
            return -1;
        }

        /// <summary>
        /// Only parents named by live rows of this same branch count, so a changeset whose children
        /// are all on other branches is still returned. Rows 10, 11 (parent 10) and 12 (parent 10)
        /// give 11 and 12.
        /// </summary>
        private static List<ChangesetRow> GetBranchCsetsWithoutChildren(int brId, List<ChangesetRow> csets)
        {
            List<ChangesetRow> branchCsets = new List<ChangesetRow>();
            HashSet<int> parentCsetIds = new HashSet<int>();
            foreach (ChangesetRow cset in csets)
            {
                if (cset.Id == -1)
                    continue; // deleted

                if (cset.BranchId != brId)
                    continue;

                branchCsets.Add(cset);
                parentCsetIds.Add(cset.ParentId);
            }

            List<ChangesetRow> branchCsetsWithoutChildren = new List<ChangesetRow>();
            foreach (ChangesetRow branchCset in branchCsets)
            {
                if (parentCsetIds.Contains(branchCset.ChangesetId))
                    continue;
                branchCsetsWithoutChildren.Add(branchCset);
            }

            return branchCsetsWithoutChildren;
        }

        private static HashSet<int> GetExistingChangesetIds(List<ChangesetRow> csets)
        {
            HashSet<int> result = new HashSet<int>();
            foreach (ChangesetRow cset in csets)
            {
                if (cset.Id == -1)
                    continue;
                result.Add(cset.ChangesetId);
            }
            return result;
        }

        private static Dictionary<int, ChangesetRow> GetDeletedCsetsByChangesetId(List<ChangesetRow> csets)
        {
            Dictionary<int, ChangesetRow> result = new Dictionary<int, ChangesetRow>();
            foreach (ChangesetRow cset in csets)
            {
                if (cset.Id != -1)
                    continue;
                result[cset.ChangesetId] = cset;
            }
            return result;
        }

        /// <summary>
        /// Reads 52-byte records from byte 10 onward, skipping rows whose Id is -1. Dereferencing
        /// copies each row out of the mapped memory, so the list stays valid after the pointer is
        /// released. The finally blocks release the pointer before closing the file, even when an
        /// exception is thrown.
        /// </summary>
        internal static unsafe List<BranchRow> ReadAllBranches(string repBasePath)
        {
            IMemoryMappedStorageFile file = OpenFile(GetBranchDataFilePath(repBasePath));
            try
            {
                long lenght;
                byte* pStart = file.AcquireReadPointer(out lenght);
                try
                {
                    List<BranchRow> result = new List<BranchRow>();
                    long position = 10;
                    while (position < lenght)
                    {
                        BranchRow* pBranchRow = (BranchRow*)(new IntPtr(pStart + position));

                        if (pBranchRow->Id != -1)
                        {
                            result.Add(*pBranchRow);
                        }

                        position += 52;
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
        /// The record size given here must match the 52-byte step used in ReadAllBranches.
        /// </summary>
        private static IMemoryMappedStorageFile OpenFile(string filePath)
        {
            return MemoryMappedStorageFile.Build(
                filePath,
                1,
                52,
                JetMode.Standard,
                null,
                null,
                SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);
        }

        private static string GetBranchDataFilePath(string repBasePath)
        {
            return Path.Combine(repBasePath, "branches", "branches.dat");
        }
    }
}
