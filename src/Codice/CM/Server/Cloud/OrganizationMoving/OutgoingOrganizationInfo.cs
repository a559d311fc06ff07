/*
 * Defines the JSON stored for each outgoing organization: destination node, goal, current status
 * and a status history. Enums are written by name, so renaming an OutgoingStatus or goal member
 * changes the written text, and files written before the rename may no longer read back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public class OutgoingOrganizationInfo
    {
        [JsonProperty("organizationId")]
        public uint OrganizationId { get; set; }

        [JsonProperty("destinationNodeName")]
        public string DestinationNodeName { get; set; }

        [JsonProperty("destinationNodeUri")]
        public string DestinationNodeUri { get; set; }

        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public OutgoingStatus Status { get; set; }

        [JsonProperty("goal")]
        [JsonConverter(typeof(StringEnumConverter))]
        public QueuedOrganizationGoal Goal { get; set; }

        [JsonProperty("history")]
        public List<OutgoingHistoryEntry> History { get; set; }

        /// <summary>
        /// Keeps Status equal to the status of the latest appended entry. History must already be a
        /// list, because a null list throws here.
        /// </summary>
        public void AddHistory(OutgoingHistoryEntry history)
        {
            Status = history.Status;
            History.Add(history);
        }

        public class OutgoingHistoryEntry
        {
            [JsonProperty("status")]
            [JsonConverter(typeof(StringEnumConverter))]
            public OutgoingStatus Status { get; set; }

            /// <summary>
            /// The queue code fills this from DateTime.UtcNow.
            /// </summary>
            [JsonProperty("timestamp")]
            public DateTime UtcTimestamp { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        public enum OutgoingStatus
        {
            EnqueuedSource,
            CreatingBundle,
            UploadingBundle,
            EnqueuingDestination,
            EnqueuedDestination,
            DownloadingBundle,
            ExpandingBundle,
            BuildingBlobList,
            BlobListBuilt,
            Syncing,
            CheckingIntegrity,
            /// <summary>
            /// Synced and Errored are the only states from which the queue accepts a re-enqueue,
            /// and only Synced allows a Move.
            /// </summary>
            Synced,
            Errored,
        }
    }
}
