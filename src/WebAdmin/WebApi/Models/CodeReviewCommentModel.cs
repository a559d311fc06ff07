using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Ids left out of the JSON keep the -1 set by the constructor rather than 0. Id, RevisionId,
    /// ChangesetId and BranchChangesetId have no such default and stay 0.
    /// </summary>
    public class CodeReviewCommentModel
    {
        public CodeReviewCommentModel()
        {
            // -1 marks a comment that is not on an item.
            ItemId = -1;
            ReviewId = -1;
            ReviewId = -1;
            // -1 means a top-level comment with no parent.
            ParentCommentId = -1;
            // -1 means the item is the current version, not merged.
            AppliedInChangesetId = -1;
        }

        /// <summary>
        /// Comment ID.
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// Comment GUID.
        /// </summary>
        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        /// <summary>
        /// Enum: 0 - "Comment" 1 - "Change" 2 - "Question" 3 - "Conversation" 4 - "Timeline" 5 - "Script" 6 - "Discarded" 100 - "Description" 101 - "Status Under review" 102 - "Status Rework required" 103 - "Status Reviewed" 104 - "Requested reviewer" 105 - "Re-requested reviewer"
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public CodeReviewCommentType Type;

        /// <summary>
        /// Stored in a byte, so values must stay within 0 to 255. Without EnumMember attributes the
        /// converter writes the member name, for example "StatusUnderReview", so renaming a member
        /// changes the JSON.
        /// </summary>
        public enum CodeReviewCommentType : byte
        {
            Comment = 0,
            Change = 1,
            Question = 2,
            Conversation = 3,
            Timeline = 4,
            Script = 5,
            Discarded = 6,
            /// <summary>
            /// Values from 100 up hold the description, status changes and reviewer requests. Keep
            /// them apart from the 0 to 6 comment kinds.
            /// </summary>
            Description = 100,
            StatusUnderReview = 101,
            StatusReworkRequired = 102,
            StatusReviewed = 103,
            RequestedReviewer = 104,
            ReRequestedReviewer = 105
        }

        /// <summary>
        /// Author of the comment.
        /// </summary>
        [JsonProperty("owner", Required = Required.DisallowNull)]
        public string Owner { get; set; }

        /// <summary>
        /// Comment creation time.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Item ID.
        /// </summary>
        [JsonProperty("itemId")]
        public long ItemId { get; set; }

        /// <summary>
        /// Name of item.
        /// </summary>
        public string ItemName { get; set; }

        /// <summary>
        /// Revision ID. Deprecated.
        /// </summary>
        [JsonProperty("revisionId")]
        public long RevisionId { get; set; }

        /// <summary>
        /// Specification of item revision.
        /// </summary>
        [JsonProperty("locationSpec")]
        public string LocationSpec { get; set; }

        /// <summary>
        /// Text of comment.
        /// </summary>
        [JsonProperty("commentText")]
        public string CommentText { get; set; }

        /// <summary>
        /// Review ID.
        /// </summary>
        [JsonProperty("reviewId")]
        public long ReviewId { get; set; }

        /// <summary>
        /// ID of parent comment. -1 means there is no parent comment.
        /// </summary>
        [JsonProperty("parentCommentId")]
        public long ParentCommentId { get; set; }

        /// <summary>
        /// Changeset ID.
        /// </summary>
        [JsonProperty("changesetId")]
        public long ChangesetId { get; set; }

        /// <summary>
        /// If item is merged then this field is set to ID of changeset in parent branch of sourceBranch, where original item was updated. -1 means that item is considered current version (not merged).
        /// </summary>
        [JsonProperty("appliedInChangesetId")]
        public long AppliedInChangesetId { get; set; }

        /// <summary>
        /// If comment is made on item in other branch, this field contains the root branch changeset per review's sourceBranch, otherwise it is equal to `changesetId`.
        /// </summary>
        [JsonProperty("branchChangesetId")]
        public long BranchChangesetId { get; set; }
    }
}
