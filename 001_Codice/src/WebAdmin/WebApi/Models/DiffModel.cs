using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Object diff between revisions. Note that paths to name, revision and specification of revision are actually JSON pointers but arranged as `path` and `specPath`. If last part of JSON path is numeric, then is considered to be specification of revision. Otherwise the value of `name` and `revision` is determined as the last piece of the JSON path.
    /// </summary>
    public class DiffModel
    {
        /// <summary>
        /// Author of newer revision
        /// </summary>
        [JsonProperty("author", Required = Required.DisallowNull)]
        public string Author { get; set; }

        /// <summary>
        /// Comment of the newer revision
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Creation time of the newer revision
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Name and revision of source version of the object
        /// </summary>
        [JsonProperty("source", Required = Required.DisallowNull)]
        public string Source { get; set; }

        /// <summary>
        /// Name and revision of destination version of the object
        /// </summary>
        [JsonProperty("destination", Required = Required.DisallowNull)]
        public string Destination { get; set; }

        /// <summary>
        /// Revision ID of destination object
        /// </summary>
        [JsonProperty("destinationId")]
        public long DestinationId { get; set; }

        /// <summary>
        /// Type of the diffed object
        /// </summary>
        [JsonProperty("objectType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DiffObject ObjectType { get; set; }

        /// <summary>
        /// Name of the repository which object belongs to
        /// </summary>
        [JsonProperty("repository", Required = Required.DisallowNull)]
        public string Repository { get; set; }

        /// <summary>
        /// All applied diff categories
        /// </summary>
        [JsonProperty("diffs")]
        public IEnumerable<DiffCategoryModel> Diffs { get; set; }
    }
}
