/*
 * Models one page of purge history: the total entry count, the start and limit of the returned
 * window, and the entries themselves. Each entry records a purge's id, status, author, repository,
 * start and finish times, and revision and storage totals per file extension. StatusEnum maps each
 * stage to a display string through EnumMember.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class PurgeHistoryResponse
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        /// <summary>
        /// Nullable, so the paging window can be absent; Total is not nullable and reads 0 when
        /// missing.
        /// </summary>
        [JsonProperty("start")]
        public int? Start { get; set; }

        [JsonProperty("limit")]
        public int? Limit { get; set; }

        [JsonProperty("history")]
        public PurgeHistoryEntry[] History { get; set; }

        public class PurgeHistoryEntry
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
            /// Both timestamps are nullable, so a null or missing value stays null rather than
            /// becoming DateTime.MinValue.
            /// </summary>
            [JsonProperty("startedUtcTimeStamp")]
            public DateTime? StartedUtcTimeStamp { get; set; }

            [JsonProperty("finishedUtcTimeStamp")]
            public DateTime? FinishedUtcTimeStamp { get; set; }

            [JsonProperty("fileTypes")]
            public FileType[] FileTypes { get; set; }
        }

        public class FileType
        {
            [JsonProperty("extension")]
            public string Extension { get; set; }

            /// <summary>
            /// Typed long here, while PurgeReportResponse.FileType uses int for the same key.
            /// </summary>
            [JsonProperty("numRevisions")]
            public long NumRevisions { get; set; }

            [JsonProperty("storageSizeInBytes")]
            public long StorageSizeInBytes { get; set; }
        }

        /// <summary>
        /// StringEnumConverter uses each EnumMember value as the wire string, so Purging is written
        /// as "Purging..." and that string reads back as Purging. The byte base caps the enum at
        /// 256 members; the seven members here take the values 0 to 6.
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
