/*
 * Shapes one item's diff or merge result on a branch as JSON, sorting its revisions into five
 * collections by kind of change. Newtonsoft maps each property to the key in its attribute, and
 * any collection the JSON omits stays null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public class DiffMergeGroup
    {

        [JsonProperty("itemId")]
        public long ItemId { get; set; }

        [JsonProperty("branchName")]
        public string BranchName { get; set; }

        [JsonProperty("branchId")]
        public long BranchId { get; set; }

        /// <summary>
        /// DisallowNull lets the key be absent but rejects an explicit null value during
        /// deserialization.
        /// </summary>
        [JsonProperty("repoName", Required = Required.DisallowNull)]
        public string RepoName { get; set; }

        [JsonProperty("changed")]
        public IEnumerable<DiffRevisionModel> Changed { get; set; }

        [JsonProperty("merged")]
        public IEnumerable<DiffRevisionModel> Merged { get; set; }

        [JsonProperty("added")]
        public IEnumerable<DiffRevisionModel> Added { get; set; }

        [JsonProperty("moved")]
        public IEnumerable<DiffRevisionModel> Moved { get; set; }

        [JsonProperty("deleted")]
        public IEnumerable<DiffRevisionModel> Deleted { get; set; }
    }
}
