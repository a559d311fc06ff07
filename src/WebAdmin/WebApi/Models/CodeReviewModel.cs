using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Code review information
    /// </summary>
    public class CodeReviewModel
    {
        /// <summary>
        /// Review ID
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// Object to be review
        /// </summary>
        [JsonProperty("object")]
        public CodeReviewObject Object { get; set; }

        /// <summary>
        /// Assignee of this review
        /// </summary>
        [JsonProperty("assignee")]
        public string Assignee { get; set; }

        /// <summary>
        /// Review owner
        /// </summary>
        [JsonProperty("owner", Required = Required.DisallowNull)]
        public string Owner { get; set; }

        /// <summary>
        /// Review creation time
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Timestamp of the last change in review conversation. Used as **pseudo ID** for Update Codereview comment. It is also used to track updates of the company review conversation. If the value of the obtained timestamp is lesser in database, then a concurent editing occured and Conflict Exception is thrown, otherwise update will be accepted by server.
        /// </summary>
        [JsonProperty("modifiedTimestamp")]
        public DateTime ModifiedTimestamp { get; set; }

        /// <summary>
        /// Enum: "Under review" "Reviewed" "Rework required"
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("status")]
        public StatusEnum Status { get; set; }

        /// <summary>
        /// Each member is sent as its EnumMember string, for example "Rework required", so changing
        /// a Value changes the wire format. The numbers 0 to 2 matter only where the enum is stored
        /// as a number. UpdateCodeReviewerModel and CodeReviewerModel share this enum.
        /// </summary>
        public enum StatusEnum
        {
            /// <summary>
            /// Zero is also the default, so a review or reviewer whose status is never set reads as
            /// "Under review".
            /// </summary>
            [EnumMember(Value = "Under review")]
            UnderReview = 0,

            [EnumMember(Value = "Reviewed")]
            Reviewed = 1,

            [EnumMember(Value = "Rework required")]
            ReworkRequired = 2
        }

        /// <summary>
        /// Review title. It's mandatory.
        /// </summary>
        [JsonProperty("title", Required = Required.DisallowNull)]
        public string Title { get; set; }

        /// <summary>
        /// Review description. Obsolete.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// This has no JsonProperty, so its JSON name comes from the serializer's naming settings,
        /// and renaming the property changes the key.
        /// </summary>
        public CodeReviewCommentModel DescriptionComment { get; set; }

        /// <summary>
        /// Number of comments received for this review.
        /// </summary>
        [JsonProperty("commentsCount")]
        public int CommentsCount { get; set; }

        /// <summary>
        /// Number of issues raised in this review.
        /// </summary>
        [JsonProperty("issuesCount")]
        public int? IssuesCount { get; set; }

        /// <summary>
        /// Number of unanswered questions raised in this review.
        /// </summary>
        [JsonProperty("unansweredQuestionsCount")]
        public int? UnansweredQuestionsCount { get; set; }

        /// <summary>
        /// Number of user comments, if user is null - total number of user comments.
        /// </summary>
        [JsonProperty("userCommentsCount")]
        public int? UserCommentsCount { get; set; }

        /// <summary>
        /// List of comments for the given review.
        /// </summary>
        [JsonProperty("comments")]
        public IEnumerable<CodeReviewCommentModel> Comments { get; set; }

        /// <summary>
        /// Reviewer **status** was introduced in API version 10.0.15.9206
        /// </summary>
        [JsonProperty("reviewers")]
        public IEnumerable<CodeReviewerModel> Reviewers { get; set; }

        /// <summary>
        /// Flag which tells if changeset on destinationBranch target could be merged into sourceBranch after review completion (`Status` == `Reviewed`)
        /// </summary>
        [JsonProperty("mergeAllowed")]
        public bool? MergeAllowed { get; set; }

        /// <summary>
        /// Descriptive information about merge failure
        /// </summary>
        [JsonProperty("mergeIssues")]
        public string MergeIssues { get; set; }

        /// <summary>
        /// Descriptive information whether changeset can be merged. It literally contains `Yes` or `No` if the change can be completed since `Status` is not set to `Reviewed`
        /// </summary>
        [JsonProperty("mergeInfo")]
        public MergeInfoModel[] MergeInfo { get; set; }

        /// <summary>
        /// Name of repository where review object is located.
        /// </summary>
        public string RepositoryName { get; set; }
    }

    /// <summary>
    /// Positional record, so Newtonsoft builds it through the constructor and the parameter names
    /// are the JSON keys.
    /// </summary>
    public record CodeReviewCountModel(string RepositoryName, int AssignedToMe, DateTime LastActivity);
}
