/*
 * Defines the shape in which a changeset is written as JSON. Most properties carry a JsonProperty
 * attribute that fixes their camel-case name in the JSON.
 */
using System;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// A changeset as the REST API returns it. CanBeDeleted, MergeInfo and AttributeValues stay
    /// null unless the caller asked for them.
    /// </summary>
    public class ChangesetModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("changesetId")]
        public int ChangesetId { get; set; }

        /// <summary>
        /// Required.DisallowNull makes Newtonsoft.Json raise an error when this value is null,
        /// whether it is being written or read. The property can be missing, but it can't be null.
        /// </summary>
        [JsonProperty("repositoryId", Required = Required.DisallowNull)]
        public string RepositoryId { get; set; }

        [JsonProperty("parentChangesetId")]
        public int ParentChangesetId { get; set; }

        [JsonProperty("branch")]
        public string Branch { get; set; }

        [JsonProperty("branchId")]
        public long BranchId { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        /// <summary>
        /// Same rule as RepositoryId: a null type is an error, not an omitted field.
        /// </summary>
        [JsonProperty("type", Required = Required.DisallowNull)]
        public string Type { get; set; }

        [JsonProperty("hasCodeReview")]
        public bool HasCodeReview { get; set; }

        [JsonProperty("codeReviewsCount")]
        public int CodeReviewsCount { get; set; }

        [JsonProperty("codeReviewIds")]
        public long[] CodeReviewIds { get; set; }

        [JsonProperty("labels")]
        public string[] Labels { get; set; }

        /// <summary>
        /// Nullable so that "not computed" (null) can be told apart from false.
        /// </summary>
        [JsonProperty("canBeDeleted")]
        public bool? CanBeDeleted { get; set; }

        [JsonProperty("mergeInfo")]
        public MergeInfoModel[] MergeInfo { get; set; }

        /// <summary>
        /// This property has no JsonProperty attribute, so its JSON name comes from the serializer
        /// settings instead of an attribute.
        /// </summary>
        public AttributeValueModel[] AttributeValues { get; set; }
    }
}
