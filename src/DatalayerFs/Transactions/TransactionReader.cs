/*
 * Answers queries against one transaction's object files and branch-head file, which it locates
 * through TransactionFiles. Each query opens the type's memory-mapped file only if it exists,
 * hands it to the matching reader, and closes it in a finally block, so no file stays open after a
 * call. A missing file counts as no data: single-row reads return the row type's Empty value and
 * list reads return an empty list, except ReadChangesets, which returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.Transactions
{
    internal static class TransactionReader
    {
        internal static ChangesetRow ReadChangeset(
            IFindCondition<ChangesetRow> condition,
            Guid trId, TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile file;
            if (!transactedFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.Changeset, out file))
            {
                return ChangesetRow.Empty;
            }

            // The finally block closes the file even when the reader throws.
            try
            {
                return ChangesetReader.ReadFirst(condition, file);
            }
            finally
            {
                file.Close();
            }
        }

        internal static BranchRow ReadBranch(
            IFindCondition<BranchRow> condition,
            Guid trId, TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile file;
            if (!transactedFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.Branch, out file))
            {
                return BranchRow.Empty;
            }

            try
            {
                return BranchReader.ReadFirst(condition, file);
            }
            finally
            {
                file.Close();
            }
        }

        internal static List<BranchRow> ReadBranches(
            IFindCondition<BranchRow> condition,
            Guid trId, TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile file;
            if (!transactedFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.Branch, out file))
            {
                return new List<BranchRow>(0);
            }

            try
            {
                return BranchReader.Read(condition, file);
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Looks up the head recorded for brId; an absent entry gives false and brHead -1. Each
        /// call reads and parses the whole branch-heads file, so looking up several branches is
        /// cheaper through a single GetBranchHeads call.
        /// </summary>
        internal static bool TryGetBranchHead(
            int brId, Guid trId,
            TransactionFiles transactedFiles, out int brHead)
        {
            Dictionary<int, int> branchHeads = GetBranchHeads(trId, transactedFiles);

            if (branchHeads.TryGetValue(brId, out brHead))
                return true;

            brHead = -1;
            return false;
        }

        /// <summary>
        /// Reads the branch-heads file of pairs written by KeyValuePairSerializer, keyed by branch
        /// id; a missing file gives an empty dictionary. Asking for the path creates the
        /// transaction directory if it is absent.
        /// </summary>
        internal static Dictionary<int, int> GetBranchHeads(
            Guid trId, TransactionFiles transactedFiles)
        {
            string branchHeadsFile = transactedFiles.GetTransactedBranchHeadsFilePath(trId);

            if (!File.Exists(branchHeadsFile))
                return new Dictionary<int, int>(0);

            return KeyValuePairSerializer.Deserialize(branchHeadsFile);
        }

        /// <summary>
        /// Unlike the other readers, a missing changeset file yields null rather than an empty
        /// list, so callers must check for null.
        /// </summary>
        internal static List<ChangesetRow> ReadChangesets(
            Guid trId, TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile file;
            if (!transactedFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.Changeset, out file))
                return null;

            try
            {
                return ChangesetReader.ReadAll(file);
            }
            finally
            {
                file.Close();
            }
        }

        internal static AttributeRow ReadAttribute(
            IFindCondition<AttributeRow> condition,
            Guid trId, TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile file;
            if (!transactedFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.Attribute, out file))
            {
                return AttributeRow.Empty;
            }

            try
            {
                return AttributeReader.ReadFirst(condition, file);
            }
            finally
            {
                file.Close();
            }
        }

        internal static List<RevisionRow> ReadRevisions(
            IFindCondition<RevisionRow> condition,
            Guid trId, TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile file;
            if (!transactedFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.Revision, out file))
            {
                return new List<RevisionRow>(0);
            }

            try
            {
                return RevisionReader.Read(condition, file);
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// True if the review is among the transaction's new reviews or its review updates. The
        /// update file is opened only when the new-review file does not contain the review.
        /// </summary>
        internal static bool ExistsReviewInTransaction(int reviewId,
            TransactionFiles transactedFiles, Guid trId)
        {
            return ExistsNewReview(reviewId, transactedFiles, trId) ||
                ExistsReviewUpdate(reviewId, transactedFiles, trId);
        }

        internal static bool ExistsNewReview(int reviewId,
            TransactionFiles transactedFiles, Guid trId)
        {
            IMemoryMappedStorageFile file;
            if (!transactedFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.Review, out file))
            {
                return false;
            }

            return ExistsReviewInFile(reviewId, file);
        }

        internal static bool ExistsReviewUpdate(int reviewId,
            TransactionFiles transactedFiles, Guid trId)
        {
            IMemoryMappedStorageFile file;
            if (!transactedFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.ReviewUpdate, out file))
            {
                return false;
            }

            return ExistsReviewInFile(reviewId, file);
        }

        /// <summary>
        /// Takes ownership of file and closes it, which is why ExistsNewReview and
        /// ExistsReviewUpdate do not close it themselves. The review counts as found when ReadFirst
        /// returns a row that ReviewRow.IsEmpty does not flag; the row is passed by ref because
        /// IsEmpty takes it that way.
        /// </summary>
        static bool ExistsReviewInFile(int reviewId, IMemoryMappedStorageFile file)
        {
            try
            {
                var findReviewId = new FindByReviewId(reviewId);
                var row = ReviewReader.ReadFirst(findReviewId, file);

                return !ReviewRow.IsEmpty(ref row);
            }
            finally
            {
                file.Close();
            }
        }
    }
}
