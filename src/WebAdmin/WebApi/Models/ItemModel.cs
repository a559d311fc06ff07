using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    // Is used to diplay Item Tree in application: information about files and directories on particular branch
    public class ItemModel
    {
        /// <summary>
        /// Current revision of the item in repository
        /// </summary>
        [JsonProperty("revision")]
        public long Revision { get; set; }

        /// <summary>
        /// Current revision GUID of the item in repository
        /// </summary>
        [JsonProperty("revisionGuid")]
        public Guid RevisionGuid { get; set; }

        /// <summary>
        /// Name of the file or directory
        /// </summary>
        [JsonProperty("item", Required = Required.DisallowNull)]
        public required string Item { get; set; }

        /// <summary>
        /// Size of revision
        /// </summary>
        [JsonProperty("size")]
        public long Size { get; set; }

        /// <summary>
        /// Branch where Item is located
        /// </summary>
        [JsonProperty("branch", Required = Required.DisallowNull)]
        public string Branch { get; set; }

        /// <summary>
        /// Unlike Branch, this has no null check, and a missing key reads as 0.
        /// </summary>
        [JsonProperty("branchId")]
        public long BranchId { get; set; }

        /// <summary>
        /// Current changeset id of the item in repository
        /// </summary>
        [JsonProperty("changeset")]
        public long Changeset { get; set; }

        /// <summary>
        /// Comment for the item
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// The owner of the current item version
        /// </summary>
        [JsonProperty("owner", Required = Required.DisallowNull)]
        public string Owner { get; set; }

        /// <summary>
        /// Date and time of last update
        /// </summary>
        [JsonProperty("date")]
        public DateTime? Date { get; set; }

        /// <summary>
        /// Name of the repository where object is located
        /// </summary>
        [JsonProperty("repository", Required = Required.DisallowNull)]
        public required string Repository { get; set; }

        /// <summary>
        /// Item visual type
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type", Required = Required.Always)]
        public RevisionType Type { get; set; }

        /// <summary>
        /// Undefined if item is a directory or a file. If item is xlink contains information about xlink
        /// </summary>
        [JsonProperty("children")]
        public IEnumerable<ItemModel> Children { get; set; }

        /// <summary>
        /// Type above uses Required.Always, so every nested child must also carry a non-null type.
        /// This flag stays null when absent, which is distinct from false.
        /// </summary>
        [JsonProperty("xLinkRelative")]
        public bool? XLinkRelative { get; set; }

        [JsonProperty("xLinkPath")]
        public string XLinkPath { get; set; }

        [JsonProperty("xLinkRoot")]
        public string XLinkRoot { get; set; }

        /// <summary>
        /// Lock and ItemId have no JsonProperty, so their JSON names follow the serializer
        /// settings. Both are null when not set.
        /// </summary>
        public LockModel Lock { get; set; }

        /// <summary>
        /// Item identifier in repository
        /// </summary>
        public long? ItemId { get; set; }
    }
}
