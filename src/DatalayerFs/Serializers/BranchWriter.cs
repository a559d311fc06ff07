/*
 * Writes and edits branch rows in the memory-mapped branches file, while branch names are stored
 * separately through NameWriter. Write first appends the names to get their offsets. It then
 * appends one BranchRow per branch, holding the name offset and owner id found at the same list
 * position. The Update methods scan rows from byte 10 in 52-byte steps under the edit pointer and
 * overwrite one field in place at its fixed offset. DeleteBranch finds the row through
 * BranchReader and passes its offset to ObjectRemover.
 */
using System;
using Codice.CM.Common;
using DatalayerFs.FindConditions;
using System.Collections.Generic;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers
{
    internal static class BranchWriter
    {
        internal static void Write(
            List<BranchInfo> branches,
            List<int> ownerIds,
            IMemoryMappedStorageFile branchesFile,
            LockedStorageFile namesFile)
        {
            // Names are written first because each row stores the offset its name got in
            // namesFile.
            List<long> branchNameOffsets = NameWriter.Write(
                GetBranchNames(branches), namesFile);

            WriteBranches(branches, branchNameOffsets, ownerIds, branchesFile);
        }

        /// <summary>
        /// Lets a caller write the names alone and pass the offsets to WriteBranches later.
        /// </summary>
        internal static List<long> WriteBranchNames(
            List<BranchInfo> branches,
            LockedStorageFile namesFile)
        {
            return NameWriter.Write(GetBranchNames(branches), namesFile);
        }

        /// <summary>
        /// branches, nameOffsets and ownerIds are read by index i, so both lists need at least
        /// branches.Count items.
        /// </summary>
        internal static unsafe void WriteBranches(
            List<BranchInfo> branches,
            List<long> nameOffsets,
            List<int> ownerIds,
            IMemoryMappedStorageFile branchesFile)
        {
            // Reserves exactly one 52-byte row per branch; three branches reserve 156 bytes.
            long bytesToWrite = branches.Count * BranchRow.StructSize;

            long localAppendOffset;
            byte* startPointer = branchesFile.AcquireAppendPointer(bytesToWrite, out localAppendOffset);

            try
            {
                BranchRow* branchPointer = (BranchRow*)(startPointer + localAppendOffset);
                // One local row is filled per branch and copied into the mapped range, then the
                // pointer moves on by one row.
                BranchRow branch = new BranchRow();

                for (int i = 0; i < branches.Count; i++)
                {
                    BranchInfo branchToWrite = branches[i];
                    branch.Id = (Int32)branchToWrite.Id;
                    WriteGuid.ToRowField(branchToWrite.GUID, branch.Guid);

                    branch.OwnerId = ownerIds[i];
                    branch.AclId = (Int32)branchToWrite.FIdAcl;

                    branch.Timestamp = branchToWrite.UtcTimeStamp.Ticks;
                    branch.NameOffset = nameOffsets[i];

                    branch.ParentId = (Int32)branchToWrite.ParentBranch;
                    branch.ChangesetId = (Int32)branchToWrite.Changeset;

                    *branchPointer = branch;
                    branchPointer++;
                }
            }
            catch
            {
                // Releasing with 0 reports no bytes written for a batch that failed part way.
                bytesToWrite = 0;
                throw;
            }
            finally
            {
                branchesFile.ReleaseAppendPointer(bytesToWrite);
            }
        }

        /// <summary>
        /// Sets ChangesetId on the first row with this Id and returns true. Returns false and logs
        /// a warning when no row matches.
        /// </summary>
        internal static unsafe bool UpdateBranchHead(
            Int32 branchId,
            Int32 newCset,
            IMemoryMappedStorageFile file)
        {
            long length;

            byte* startPointer = file.AcquireEditPointer(out length);
            try
            {
                for (long i = 10; i < length; i += BranchRow.StructSize)
                {
                    BranchRow currentBranch = *(BranchRow*)(startPointer + i);

                    if (currentBranch.Id < 0)
                        continue;

                    if (currentBranch.Id != branchId)
                        continue;

                    // Only the 4 bytes at ChangesetFieldOffset change: for the second row that is
                    // 10 + 52 + 48 = 110.
                    Int32* newHeadPointer = (Int32*)(startPointer + i + BranchRow.ChangesetFieldOffset);
                    *newHeadPointer = newCset;
                    return true;
                }

                mLog.WarnFormat("UpdateBranchHead: branch {0} not found.", branchId);
                return false;
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Overwrites the 8-byte NameOffset of the first row with this Id. This changes only the
        /// stored offset; writing the name itself is up to the caller.
        /// </summary>
        internal static unsafe void UpdateBranchName(
            int branchId,
            long newNameOffset,
            IMemoryMappedStorageFile branchesFile)
        {
            long length;

            byte* startPointer = branchesFile.AcquireEditPointer(out length);
            try
            {
                for (long i = 10; i < length; i += BranchRow.StructSize)
                {
                    BranchRow currentBranch = *(BranchRow*)(startPointer + i);

                    if (currentBranch.Id < 0)
                        continue;

                    if (currentBranch.Id != branchId)
                        continue;

                    Int64* newNameOffsetPointer = (Int64*)(startPointer + i + BranchRow.NameFieldOffset);
                    *newNameOffsetPointer = newNameOffset;
                    return;
                }

                mLog.WarnFormat("UpdateBranchName: branch {0} not found.", branchId);
            }
            finally
            {
                branchesFile.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Throws when no row has this Id; otherwise ObjectRemover deletes the row at the offset
        /// that FindBranchOffset returned.
        /// </summary>
        public static void DeleteBranch(int branchId,
            IMemoryMappedStorageFile file)
        {
            long oldOffset = BranchReader.FindBranchOffset(
                new FindByBranchId(branchId), file);

            if (oldOffset == -1)
                throw new System.Exception(string.Format("Branch ID {0} not found.", branchId));

            ObjectRemover.Delete(oldOffset, file);
        }

        /// <summary>
        /// Rewrites the Id, the first field at byte 0 of the row, on the first row with branchId.
        /// </summary>
        internal static unsafe void UpdateBranchId(
            int branchId,
            int newBranchId,
            IMemoryMappedStorageFile branchesFile)
        {
            long length;

            byte* startPointer = branchesFile.AcquireEditPointer(out length);
            try
            {
                for (long i = 10; i < length; i += BranchRow.StructSize)
                {
                    BranchRow currentBranch = *(BranchRow*)(startPointer + i);

                    if (currentBranch.Id < 0)
                        continue;

                    if (currentBranch.Id != branchId)
                        continue;

                    Int32* newBranchIdPointer = (Int32*)(startPointer + i);
                    *newBranchIdPointer = newBranchId;
                    return;
                }

                mLog.WarnFormat("UpdateBranchId: branch {0} not found.", branchId);
            }
            finally
            {
                branchesFile.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Sets the head on every matching row and returns nothing. condition must not be null,
        /// since Matches is called on it directly.
        /// </summary>
        internal static unsafe void UpdateBranchHeads(
            IFindCondition<BranchRow> condition,
            Int32 newCset,
            IMemoryMappedStorageFile file)
        {
            long length;

            byte* startPointer = file.AcquireEditPointer(out length);
            try
            {
                for (long i = 10; i < length; i += BranchRow.StructSize)
                {
                    BranchRow currentBranch = *(BranchRow*)(startPointer + i);

                    if (currentBranch.Id < 0)
                        continue;

                    if (!condition.Matches(ref currentBranch))
                        continue;

                    Int32* newHeadPointer = (Int32*)(startPointer + i + BranchRow.ChangesetFieldOffset);
                    *newHeadPointer = newCset;
                }
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Null names become empty strings, so NameWriter gets exactly one name per branch and the
        /// returned offsets stay aligned with the branches.
        /// </summary>
        static List<string> GetBranchNames(List<BranchInfo> branches)
        {
            List<string> result = new List<string>();
            foreach (BranchInfo branch in branches)
                result.Add(branch.Name == null ? string.Empty : branch.Name);
            return result;
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}
