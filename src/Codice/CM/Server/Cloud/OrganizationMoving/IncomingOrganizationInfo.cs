/*
 * Holds the state of one organization being received, in a form that round-trips through JSON. It
 * carries the organization's identifiers, its source node, the blob key of its metadata bundle,
 * its current status and goal, and a list of timestamped status changes. Both enums are written by
 * name through StringEnumConverter, so renaming a member changes the stored text, while reordering
 * members does not. AddHistory is the shown way to change status, and it keeps Status in step with
 * the entry just appended.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public class IncomingOrganizationInfo
    {
        [JsonProperty("organizationId")]
        public uint OrganizationId { get; set; }

        [JsonProperty("unityOrganizationId")]
        public string UnityOrganizationId { get; set; }

        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        [JsonProperty("sourceNodeName")]
        public string SourceNodeName { get; set; }

        [JsonProperty("sourceNodeUri")]
        public string SourceNodeUri { get; set; }

        [JsonProperty("metadataBundleBlobKey")]
        public string MetadataBundleBlobKey { get; set; }

        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public IncomingStatus Status { get; set; }

        [JsonProperty("goal")]
        [JsonConverter(typeof(StringEnumConverter))]
        public QueuedOrganizationGoal Goal { get; set; }

        [JsonProperty("history")]
        public List<IncomingHistoryEntry> History { get; set; }

        /// <summary>
        /// Sets Status before appending, so after this call the current status matches the newest
        /// entry. History is not initialized here, so it must already hold a list (for example from
        /// deserialization); a null list makes the Add throw.
        /// </summary>
        public void AddHistory(IncomingHistoryEntry history)
        {
            Status = history.Status;
            History.Add(history);
        }

        /// <summary>
        /// Stored as member names, not numbers, so existing JSON files depend on these spellings.
        /// </summary>
        public enum IncomingStatus
        {
            Enqueued,
            DownloadingBundle,
            ExpandingBundle,
            BuildingBlobList,
            BlobListBuilt,
            Syncing,
            CheckingIntegrity,
            Synced,
            Errored,
        }

        public class IncomingHistoryEntry
        {
            [JsonProperty("status")]
            [JsonConverter(typeof(StringEnumConverter))]
            public IncomingStatus Status { get; set; }

            [JsonProperty("timestamp")]
            public DateTime UtcTimestamp { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            /// <summary>
            /// The caller supplies the timestamp instead of this method reading the clock. The
            /// message defaults to null when omitted.
            /// </summary>
            public static IncomingHistoryEntry Create(
                IncomingStatus status,
                DateTime utcNow,
                string message = null)
            {
                return new IncomingHistoryEntry
                {
                    Status = status,
                    UtcTimestamp = utcNow,
                    Message = message
                };
            }
        }
    }
}
