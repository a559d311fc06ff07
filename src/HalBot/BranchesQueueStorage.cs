/*
 * Keeps a first-in, first-out queue of branches in a file with one JSON-serialized branch per
 * line, re-reading and rewriting the whole file on each operation so the file is the only copy of
 * the queue. Every method that reads or changes state takes the same per-instance lock, so file
 * edits and the last-job record never interleave within one instance. Dequeuing a branch, or
 * marking a release as in progress, replaces the in-memory record of the last job, whose time is
 * later used to measure how long the job took.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

using TrunkBot;

namespace HalBot
{
    /// <summary>
    /// The queue of branches a mergebot merges, kept in a text file (one JSON line a branch) so
    /// it outlives a restart. It also remembers, in memory, the job taken last: a branch or a
    /// release.
    /// </summary>
    internal class BranchesQueueStorage
    {
        /// <summary>
        /// A snapshot of the job taken last; for a release only Name (the build number), IsRelease
        /// and DequeuedTime are set.
        /// </summary>
        internal class LastDequeuedJob
        {
            internal string Name;
            internal string Owner;
            internal string Comment;
            internal bool IsRelease;
            /// <summary>
            /// Local time, set with DateTime.Now, so it can be subtracted from DateTime.Now to get
            /// an elapsed time.
            /// </summary>
            internal DateTime DequeuedTime;
        }

        internal BranchesQueueStorage(string filePath)
        {
            mFilePath = filePath;
        }

        internal void EnqueueBranch(Branch branch)
        {
            lock (mLock)
            {
                List<Branch> branches = Read();
                branches.Add(branch);
                Write(branches);
            }
        }

        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        internal Branch DequeueBranch()
        {
            lock (mLock)
            {
                List<Branch> branches = Read();

                if (branches.Count == 0)
                    return null;

                // The head of the list is the oldest entry because EnqueueBranch appends at the
                // end.
                Branch result = branches[0];
                branches.RemoveAt(0);
                Write(branches);

                mLastDequeuedJob = new LastDequeuedJob
                {
                    Name = result.FullName,
                    Owner = result.Owner,
                    Comment = result.Comment,
                    IsRelease = false,
                    DequeuedTime = DateTime.Now
                };

                return result;
            }
        }

        internal bool Contains(string repository, int branchId)
        {
            lock (mLock)
            {
                return Read().Any(b => IsBranch(b, repository, branchId));
            }
        }

        internal void RemoveBranch(string repository, int branchId)
        {
            lock (mLock)
            {
                List<Branch> branches = Read();

                // The file is rewritten only when at least one entry was removed; every match
                // goes, duplicates included.
                if (branches.RemoveAll(b => IsBranch(b, repository, branchId)) > 0)
                    Write(branches);
            }
        }

        internal void RemoveBranchByTaskNumber(string taskNumber, string branchPrefix)
        {
            lock (mLock)
            {
                List<Branch> branches = Read();

                if (branches.RemoveAll(b => IsTask(b, taskNumber, branchPrefix)) > 0)
                    Write(branches);
            }
        }

        /// <summary>
        /// Moves the branches of the task to the head of the queue.
        /// </summary>
        internal void PrioritizeBranch(string taskNumber, string branchPrefix)
        {
            lock (mLock)
            {
                List<Branch> branches = Read();
                List<Branch> prioritized = branches
                    .Where(b => IsTask(b, taskNumber, branchPrefix)).ToList();

                if (prioritized.Count == 0)
                    return;

                // Where and Except keep source order, so [A, B7, C, D7] with task 7 prioritized
                // becomes [B7, D7, A, C].
                Write(prioritized.Concat(branches.Except(prioritized)).ToList());
            }
        }

        internal List<Branch> GetQueuedBranches()
        {
            lock (mLock)
            {
                // Returns the freshly read list, so a caller changing it doesn't change the file.
                return Read();
            }
        }

        internal int GetQueuedBranchesCount()
        {
            lock (mLock)
            {
                return Read().Count;
            }
        }

        internal LastDequeuedJob GetLastDequeuedJob()
        {
            lock (mLock)
            {
                return mLastDequeuedJob;
            }
        }

        internal void SetReleaseInProgress(string buildNumber)
        {
            lock (mLock)
            {
                mLastDequeuedJob = new LastDequeuedJob
                {
                    Name = buildNumber,
                    IsRelease = true,
                    DequeuedTime = DateTime.Now
                };
            }
        }

        static bool IsBranch(Branch branch, string repository, int branchId)
        {
            return branch.Id == branchId &&
                string.Equals(branch.Repository, repository, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsTask(Branch branch, string taskNumber, string branchPrefix)
        {
            // The task number is taken from the branch's full name with the given prefix, then
            // compared ignoring case.
            return string.Equals(
                ProductBranch.GetTaskNumber(branch.FullName, branchPrefix),
                taskNumber,
                StringComparison.OrdinalIgnoreCase);
        }

        List<Branch> Read()
        {
            // A missing file is an empty queue; the first Write creates it.
            if (!File.Exists(mFilePath))
                return new List<Branch>();

            // Blank lines are skipped, so a trailing newline or an empty line doesn't produce a
            // null entry.
            return File.ReadAllLines(mFilePath)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => JsonConvert.DeserializeObject<Branch>(line))
                .ToList();
        }

        void Write(List<Branch> branches)
        {
            // Overwrites the file with all entries, one per line, in list order.
            File.WriteAllLines(mFilePath, branches.Select(b => JsonConvert.SerializeObject(b)));
        }

        readonly string mFilePath;
        readonly object mLock = new object();
        LastDequeuedJob mLastDequeuedJob;
    }
}
