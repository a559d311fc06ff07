/*
 * Models a detailed report for one purge: its id, status, author, repository, finish time and a
 * three-level breakdown. FileTypes group items by extension, each Item is a path with its
 * revisions, and each Revision gives the changeset, comment, size, branch, author and creation
 * time. Its StatusEnum repeats the members and strings of PurgeHistoryResponse.StatusEnum but is a
 * separate type, so a value has to be converted by name or cast, not assigned across.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class PurgeReportResponse
    {
        [JsonProperty("purgeId")]
        public Guid PurgeId { get; set; }

        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public StatusEnum Status { get; set; }

        [JsonProperty("author")]
        public string Author { get; set; }

        [JsonProperty("repository")]
        public string Repository { get; set; }

        /// <summary>
        /// Unlike the properties above, this and FileTypes are public fields; Newtonsoft binds both
        /// kinds the same way.
        /// </summary>
        [JsonProperty("finishedUtcTimeStamp")]
        public DateTime? FinishedUtcTimeStamp;

        [JsonProperty("fileTypes")]
        public FileType[] FileTypes;

        public class FileType
        {
            [JsonProperty("extension")]
            public string Extension;

            /// <summary>
            /// Typed int here, while PurgeHistoryResponse.FileType uses long for the same key.
            /// </summary>
            [JsonProperty("numRevisions")]
            public int NumRevisions;

            [JsonProperty("storageSizeInBytes")]
            public long StorageSizeInBytes;

            [JsonProperty("items")]
            public Item[] Items;
        }

        public class Item
        {
            [JsonProperty("path")]
            public string Path;

            [JsonProperty("numRevisions")]
            public int NumRevisions;

            [JsonProperty("storageSizeInBytes")]
            public long StorageSizeInBytes;

            [JsonProperty("revisions")]
            public Revision[] Revisions;
        }

        public class Revision
        {
            [JsonProperty("changesetId")]
            public int ChangesetId;

            [JsonProperty("comment")]
            public string Comment;

            [JsonProperty("storageSizeInBytes")]
            public long StorageSizeInBytes;

            [JsonProperty("branch")]
            public string Branch;

            [JsonProperty("author")]
            public string Author;

            /// <summary>
            /// Not nullable, so a missing timestamp becomes DateTime.MinValue.
            /// </summary>
            [JsonProperty("createdOnUtcTimeStamp")]
            public DateTime CreatedOnUtcTimeStamp;
        }

        /// <summary>
        /// Uses the same wire strings as PurgeHistoryResponse.StatusEnum, e.g. PurgeFailed is
        /// "Purge failed".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum : byte
        {
            [EnumMember(Value = "Calculation queued")]
            CalculationQueued,

            [EnumMember(Value = "Calculating revisions...")]
            CalculatingRevisions,

            [EnumMember(Value = "Ready to purge")]
            ReadyToPurge,

            [EnumMember(Value = "Purge queued")]
            PurgeQueued,

            [EnumMember(Value = "Purging...")]
            Purging,

            [EnumMember(Value = "Purge complete")]
            PurgeCompleted,

            [EnumMember(Value = "Purge failed")]
            PurgeFailed
        }
    }
}
