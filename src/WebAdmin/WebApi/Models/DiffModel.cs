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

    /// <summary>
    /// One named group of changed files. A null name is rejected when reading JSON.
    /// </summary>
    public class DiffCategoryModel
    {
        /// <summary>
        /// Category name
        /// </summary>
        [JsonProperty("name", Required = Required.DisallowNull)]
        public string Name { get; set; }

        /// <summary>
        /// List of changed files in this category
        /// </summary>
        [JsonProperty("files")]
        public IEnumerable<DiffRevisionModel> Files { get; set; }
    }

    /// <summary>
    /// One changed item. Type is written as the enum member name, so renaming a RevisionType member
    /// changes the JSON.
    /// </summary>
    public class DiffRevisionModel
    {
        /// <summary>
        /// Mount identifier
        /// </summary>
        [JsonProperty("mountId")]
        public Guid MountId { get; set; }

        /// <summary>
        /// Item identifier
        /// </summary>
        [JsonProperty("itemId")]
        public long ItemId { get; set; }

        /// <summary>
        /// Path to file
        /// </summary>
        [JsonProperty("path", Required = Required.DisallowNull)]
        public string Path { get; set; }

        /// <summary>
        /// Source path
        /// </summary>
        [JsonProperty("srcPath", Required = Required.DisallowNull)]
        public string SrcPath { get; set; }

        /// <summary>
        /// The source and destination fields below are nullable, so either side can be null.
        /// </summary>
        [JsonProperty("sourceRev")]
        public long? SourceRev { get; set; }

        [JsonProperty("sourceRevSize")]
        public long? SourceRevSize { get; set; }

        [JsonProperty("sourceChangeset")]
        public long? SourceChangeset { get; set; }

        [JsonProperty("sourceBranch")]
        public long? SourceBranch { get; set; }

        [JsonProperty("sourceBranchName")]
        public string SourceBranchName { get; set; }

        [JsonProperty("dstRev")]
        public long? DstRev { get; set; }

        [JsonProperty("dstRevSize")]
        public long? DstRevSize { get; set; }

        [JsonProperty("dstChangeset")]
        public long? DstChangeset { get; set; }

        [JsonProperty("dstBranch")]
        public long? DstBranch { get; set; }

        [JsonProperty("dstBranchName")]
        public string DstBranchName { get; set; }

        /// <summary>
        /// Unlike the source and destination fields, this is not nullable, so a missing key leaves
        /// it at DateTime.MinValue.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("repoName", Required = Required.DisallowNull)]
        public string RepoName { get; set; }

        /// <summary>
        /// Xlink info
        /// </summary>
        [JsonProperty("xlink")]
        public XlinkInfo Xlink { get; set; }

        /// <summary>
        /// Type of file (file, folder, xlink, label)
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public RevisionType Type { get; set; }

        /// <summary>
        /// Ignored by the serializer: it never appears in the JSON and keeps its default after
        /// reading.
        /// </summary>
        [JsonIgnore]
        public DiffNodeStatus Status { get; set; }

        [JsonProperty("diffInfo")]
        public TextDiffModel DiffInfo { get; set; }

        /// <summary>
        /// Path must not be null in JSON, while the three data strings may be. A missing srcCset or
        /// dstCset reads as 0.
        /// </summary>
        public class XlinkInfo
        {
            /// <summary>
            /// Xlink revision identifier
            /// </summary>
            [JsonProperty("id")]
            public Guid Id { get; set; }

            /// <summary>
            /// Xlink data
            /// </summary>
            [JsonProperty("data")]
            public string Data { get; set; }

            /// <summary>
            /// Left Xlink data
            /// </summary>
            [JsonProperty("leftData")]
            public string LeftData { get; set; }

            /// <summary>
            ///Right Xlink data
            /// </summary>
            [JsonProperty("rightData")]
            public string RightData { get; set; }

            /// <summary>
            /// Xlink path
            /// </summary>
            [JsonProperty("path", Required = Required.DisallowNull)]
            public string Path { get; set; }

            /// <summary>
            /// Source changeset identifier
            /// </summary>
            [JsonProperty("srcCset")]
            public long SrcCset { get; set; }

            /// <summary>
            /// Destination changeset identifier
            /// </summary>
            [JsonProperty("dstCset")]
            public long DstCset { get; set; }
        }
    }
}
