using System.Text.Json.Serialization;

namespace Codice.CM.Server
{
    /// <summary>
    /// Represents a Changed Item.
    /// </summary>
    public class ChangedItem
    {
        /// <summary>
        /// Type of change between the items.
        /// </summary>
        [JsonPropertyName("changeType")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ChangeKind ChangeType;

        /// <summary>
        /// Type of item
        /// </summary>
        [JsonPropertyName("itemType")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ItemKind ItemType;

        /// <summary>
        /// Path of the item.
        /// </summary>
        [JsonPropertyName("path")]
        public string Path;

        /// <summary>
        /// Full name of the branch holding the item's revision; empty when the branch cannot be
        /// resolved.
        /// </summary>
        [JsonPropertyName("branchName")]
        public string FullBranchName;

        /// <summary>
        /// Changeset of the revision reported for the item, taken from the checkin result when it
        /// has the item.
        /// </summary>
        [JsonPropertyName("changesetId")]
        public long ChangesetId;

        /// <summary>
        /// Path of the source item in case of <see cref="ChangeKind.Moved"/>
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("sourcePath")]
        public string SourcePath;

        /// <summary>
        /// Branch of the move source; set only on Moved records, otherwise omitted from JSON.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("sourceBranchName")]
        public string SourceFullBranchName;

        /// <summary>
        /// Nullable so it is omitted from JSON for records other than Moved; a non-nullable long
        /// would always be written, as 0.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("sourceChangesetId")]
        public long? SourceChangesetId;

        /// <summary>
        /// Type of change performed to a repository element.
        /// </summary>
        public enum ChangeKind : byte
        {
            /// <summary>
            /// Element added.
            /// </summary>
            Added,

            /// <summary>
            /// Content of a file element previously added.
            /// </summary>
            Changed,

            /// <summary>
            /// Copied element.
            /// </summary>
            Copied,

            /// <summary>
            /// Deleted element.
            /// </summary>
            Deleted,

            /// <summary>
            /// Moved element.
            /// </summary>
            Moved,
        }

        /// <summary>
        /// Type of element of a repository.
        /// </summary>
        public enum ItemKind : byte
        {
            /// <summary>
            /// File element.
            /// </summary>
            File,

            /// <summary>
            /// Symlink element.
            /// </summary>
            Symlink,

            /// <summary>
            /// Directory element.
            /// </summary>
            Directory
        }
    }
}
