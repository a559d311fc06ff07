using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Detailed object diff
    /// </summary>
    public class ExtendedDiffModel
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
        /// Revision ID of destination object
        /// </summary>
        [JsonProperty("sourceId")]
        public long SourceId { get; set; }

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
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("objectType")]
        public DiffObject ObjectType { get; set; }

        /// <summary>
        /// Name of the repository which object belongs to
        /// </summary>
        [JsonProperty("repository", Required = Required.DisallowNull)]
        public string Repository { get; set; }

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

        /// <summary>
        /// All changes which are marked as `fsProtectionChanged`. These changes don't influence the resulting scene, but items have their filesystem flags changed
        /// </summary>
        [JsonProperty("fsProtectionChanged")]
        public IEnumerable<DiffRevisionModel> FsProtectionChanged { get; set; }

        /// <summary>
        /// Grouped changes between merged objects
        /// </summary>
        [JsonProperty("refactorGroups")]
        public IEnumerable<DiffRefactorGroup> RefactorGroups { get; set; }

        /// <summary>
        /// All changes in target object both scene-affecting and mergeable. Unlike `merged`, it don't contain items which changes in source object don't influence target as they were reverted by target change.
        /// </summary>
        [JsonProperty("mergeGroups")]
        public IEnumerable<DiffMergeGroup> MergeGroups { get; set; }
    }
}
