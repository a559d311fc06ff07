/*
 * Mutable JSON data model describing a branch, its head changeset, code reviews, merge info and
 * deletion flags; its properties hold data only. Name, RepositoryId, Owner and Type use
 * Required.DisallowNull, so Newtonsoft rejects an explicit null for them while still allowing them
 * to be absent.
 */
using System;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class BranchModel
    {
        /// <summary>
        /// Non-nullable value properties such as Id, HeadChangeset and Date take their type's
        /// default when the JSON omits them.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name", Required = Required.DisallowNull)]
        public string Name { get; set; }

        [JsonProperty("repositoryId", Required = Required.DisallowNull)]
        public string RepositoryId { get; set; }

        [JsonProperty("headChangeset")]
        public int HeadChangeset { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("owner", Required = Required.DisallowNull)]
        public string Owner { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("type", Required = Required.DisallowNull)]
        public string Type { get; set; }

        [JsonProperty("hasCodeReview")]
        public bool HasCodeReview { get; set; }

        [JsonProperty("codeReviewsCount")]
        public int CodeReviewsCount { get; set; }

        [JsonProperty("codeReviewIds")]
        public long[] CodeReviewIds { get; set; }

        [JsonProperty("headChangesetComment")]
        public string HeadChangesetComment { get; set; }

        [JsonProperty("canBeDeleted")]
        public bool CanBeDeleted { get; set; }

        [JsonProperty("canBeDeletedIncludingChangesets")]
        public bool CanBeDeletedIncludingChangesets { get; set; }

        [JsonProperty("changesetsCount")]
        public int ChangesetsCount { get; set; }

        [JsonProperty("status")]
        public int? Status { get; set; }

        [JsonProperty("isMain")]
        public bool IsMain { get; set; }

        [JsonProperty("mergeInfo")]
        public MergeInfoModel[] MergeInfo { get; set; }

        /// <summary>
        /// Initialized to the local time at construction, so a body without lastActivity keeps that
        /// time rather than a default date.
        /// </summary>
        [JsonProperty("lastActivity")]
        public DateTime LastActivity { get; set; } = DateTime.Now;

        /// <summary>
        /// Lacking a JsonProperty attribute, this and IsHidden use their C# names under the default
        /// contract resolver.
        /// </summary>
        public AttributeValueModel[] AttributeValues {  get; set; }

        public bool IsHidden
        {
            get;
            set;
        }
    }
}
