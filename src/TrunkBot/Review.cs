/*
 * Holds one review's identifiers, title and status as read-only values, and answers whether the
 * status is Deleted or Reviewed.
 */
using System;

namespace TrunkBot
{
    /// <summary>
    /// A code review of a branch, with its status as the server names it ("Under review",
    /// "Reviewed", "Rework required" or "Deleted").
    /// </summary>
    public class Review
    {
        public readonly string Repository;
        public readonly int ReviewId;
        public readonly int BranchId;
        /// <summary>
        /// Kept as the raw server string, so the status checks depend on its exact wording apart
        /// from letter case.
        /// </summary>
        public readonly string ReviewStatus;
        public readonly string ReviewTitle;

        public Review(
            string repository,
            int reviewId,
            int branchId,
            string reviewStatus,
            string reviewTitle)
        {
            Repository = repository;
            ReviewId = reviewId;
            BranchId = branchId;
            ReviewStatus = reviewStatus;
            ReviewTitle = reviewTitle;
        }

        public bool IsDeleted()
        {
            return HasStatus(DELETED_STATUS);
        }

        public bool IsReviewed()
        {
            // Only an exact "Reviewed" counts, so "Under review" and "Rework required" both return
            // false.
            return HasStatus(REVIEWED_STATUS);
        }

        bool HasStatus(string status)
        {
            // Ordinal and case-insensitive, so "reviewed" matches "Reviewed", while a null
            // ReviewStatus matches neither status and gives false.
            return string.Equals(ReviewStatus, status, StringComparison.OrdinalIgnoreCase);
        }

        const string DELETED_STATUS = "Deleted";
        const string REVIEWED_STATUS = "Reviewed";
    }
}
