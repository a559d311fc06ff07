using System.Collections.Generic;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Grouped changes in merged objects
    /// </summary>
    public class DiffRefactorGroup
    {
        /// <summary>
        /// All changes which are marked as `merged`. These changes don't influence the resulting scene
        /// </summary>
        [JsonProperty("merged")]
        public IEnumerable<DiffRevisionModel> Merged { get; set; }

        /// <summary>
        /// All changes which are marked as `changed`. These changes could influence the resulting scene, but contain semantic change like content changed in file or changed Guid of Unity object (but not the component)
        /// </summary>
        [JsonProperty("changed")]
        public IEnumerable<DiffRevisionModel> Changed { get; set; }

        /// <summary>
        /// All changes which are marked as `added`. These changes influence the resulting scene as they mean object creation
        /// </summary>
        [JsonProperty("added")]
        public IEnumerable<DiffRevisionModel> Added { get; set; }

        /// <summary>
        /// All changes which are marked as `moved`. These changes don't influence the resulting scene, but items were moved in project tree
        /// </summary>
        [JsonProperty("moved")]
        public IEnumerable<DiffRevisionModel> Moved { get; set; }

        /// <summary>
        /// All changes which are marked as `deleted`. These changes influence the resulting scene as they mean deletion of items
        /// </summary>
        [JsonProperty("deleted")]
        public IEnumerable<DiffRevisionModel> Deleted { get; set; }
    }
}
