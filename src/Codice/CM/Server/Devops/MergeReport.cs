/*
 * Describes a merge report for JSON through Newtonsoft.Json property names: an optional timestamp
 * and branch id, a repository id, and a list of entries that each carry text, link, type and value
 * strings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.CM.Server.Devops
{
    public class MergeReport
    {
        [JsonProperty("timestamp")]
        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// Required.DisallowNull makes deserialization fail when the JSON holds an explicit null
        /// here, but the property may still be left out.
        /// </summary>
        [JsonProperty("repositoryId", Required = Required.DisallowNull)]
        public string RepositoryId { get; set; }

        [JsonProperty("branchId")]
        public int? BranchId { get; set; }

        [JsonProperty("properties")]
        public List<Entry> Properties { get; set; }

        public class Entry
        {
            [JsonProperty("text")]
            public string Text { get; set; }

            [JsonProperty("link")]
            public string Link { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }
    }
}
