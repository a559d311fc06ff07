using Newtonsoft.Json;
using System;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// CodeReviewsCount and CodeReviewIds are set independently, and nothing here keeps the count
    /// equal to the array length. AttributeValues has no JsonProperty, so its name follows the
    /// serializer settings.
    /// </summary>
    public class LabelModel
    {
        /// <summary>
        /// Id and Changeset are int, unlike the long changesets in the other models, so a JSON
        /// value above int.MaxValue fails to read.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Label name in repository
        /// </summary>
        [JsonProperty("name", Required = Required.DisallowNull)]
        public string Name { get; set; }

        /// <summary>
        /// Repository identifier, where label is located
        /// </summary>
        [JsonProperty("repositoryId", Required = Required.DisallowNull)]
        public string RepositoryId { get; set; }

        /// <summary>
        /// Changeset identifier of the label
        /// </summary>
        [JsonProperty("changeset")]
        public int Changeset { get; set; }

        /// <summary>
        /// Date of creation
        /// </summary>
        [JsonProperty("date")]
        public DateTime Date { get; set; }

        /// <summary>
        /// Owner of the label
        /// </summary>
        [JsonProperty("owner", Required = Required.DisallowNull)]
        public string Owner { get; set; }

        /// <summary>
        /// May be null. Only name, repositoryId, owner and type reject null.
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Label type: global (for all repositories) or local
        /// </summary>
        [JsonProperty("type", Required = Required.DisallowNull)]
        public string Type { get; set; }

        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        /// <summary>
        /// Determine is label has code review
        /// </summary>
        [JsonProperty("hasCodeReview")]
        public bool HasCodeReview { get; set; }

        /// <summary>
        /// Contains amount of child CodeReviewModel-s (if there are any)
        /// </summary>
        [JsonProperty("codeReviewsCount")]
        public int CodeReviewsCount { get; set; }

        /// <summary>
        /// Contains ids of child CodeReviewModel-s (if there are any)
        /// </summary>
        [JsonProperty("codeReviewIds")]
        public long[] CodeReviewIds { get; set; }

        /// <summary>
        /// Customizable long attributes
        /// </summary>
        public AttributeValueModel[] AttributeValues { get; set; }
    }
}
