using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// The required members must be set in object initializers. Separately, the JSON attributes
    /// reject a null name, owner or branch when reading.
    /// </summary>
    public class HistoryModel
    {
        /// <summary>
        /// Name of the revision
        /// </summary>
        [JsonProperty("name", Required = Required.DisallowNull)]
        public required string Name { get; set; }

        /// <summary>
        /// If there is a previous name, contains it, else is null
        /// </summary>
        [JsonProperty("prevName")]
        public string PrevName { get; set; }

        [JsonProperty("changeset")]
        public long Changeset { get; set; }

        [JsonProperty("owner", Required = Required.DisallowNull)]
        public required string Owner { get; set; }

        /// <summary>
        /// Date of change
        /// </summary>
        [JsonProperty("date")]
        public DateTime Date { get; set; }

        /// <summary>
        /// Branch where the change was done
        /// </summary>
        [JsonProperty("branch", Required = Required.DisallowNull)]
        public required string Branch { get; set; }

        [JsonProperty("branchId")]
        public long BranchId { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Revision and ParentRevision are plain longs, so a missing value reads as 0 rather than
        /// null.
        /// </summary>
        [JsonProperty("revision")]
        public long Revision { get; set; }

        /// <summary>
        /// Id of previous changeset
        /// </summary>
        [JsonProperty("parentRevision")]
        public long ParentRevision { get; set; }

        /// <summary>
        /// Type of file (file, folder, xlink)
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public HistoryType Type { get; set; }

        /// <summary>
        /// Size in bytes of revision
        /// </summary>
        [JsonProperty("size")]
        public long Size { get; set; }
    }
}
