/*
 * Holds one organization's storage, traffic, object and operation figures, both for the
 * organization as a whole and for each project. UsageData is the record shape used at both levels.
 * In ProjectUsages the dictionary key carries the project GUID, while each UsageData also has its
 * own nullable ProjectId.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationUsagePerProject
    {
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        [JsonProperty("organizationUsage")]
        public UsageData OrganizationUsage { get; set; }

        /// <summary>
        /// Newtonsoft parses each JSON property name into a Guid key, so a name that is not a valid
        /// GUID fails deserialization.
        /// </summary>
        [JsonProperty("projectUsages")]
        public Dictionary<Guid, UsageData> ProjectUsages { get; set; }

        public class UsageData
        {
            /// <summary>
            /// Nullable; stays null when the key is absent or null.
            /// </summary>
            [JsonProperty("projectId")]
            public Guid? ProjectId { get; set; }

            [JsonProperty("databaseSizeInBytes")]
            public ulong DatabaseSizeInBytes { get; set; }

            [JsonProperty("dataSizeInBytes")]
            public ulong DataSizeInBytes { get; set; }

            /// <summary>
            /// Computed, not stored: with 300 database bytes and 700 data bytes it reports 1000. It
            /// is written on serialization, but it has no setter, so an incoming storageBytes value
            /// is not kept. In an unchecked context the ulong sum wraps past ulong.MaxValue.
            /// </summary>
            [JsonProperty("storageBytes")]
            public ulong StorageBytes => DatabaseSizeInBytes + DataSizeInBytes;

            [JsonProperty("sentBytes")]
            public ulong SentBytes { get; set; }

            [JsonProperty("receivedBytes")]
            public ulong ReceivedBytes { get; set; }

            /// <summary>
            /// Counts are uint and read as 0 when the key is absent.
            /// </summary>
            [JsonProperty("objectsCount")]
            public uint ObjectsCount { get; set; }

            [JsonProperty("changesetsCount")]
            public uint ChangesetsCount { get; set; }

            [JsonProperty("branchesCount")]
            public uint BranchesCount { get; set; }

            [JsonProperty("revisionsCount")]
            public uint RevisionsCount { get; set; }

            [JsonProperty("filesOver100MBCount")]
            public uint FilesOver100MBCount { get; set; }

            [JsonProperty("checkinsCount")]
            public uint CheckinsCount { get; set; }

            [JsonProperty("pushesCount")]
            public uint PushesCount { get; set; }

            [JsonProperty("pullsCount")]
            public uint PullsCount { get; set; }

            [JsonProperty("diffsCount")]
            public uint DiffsCount { get; set; }

            [JsonProperty("mergesCount")]
            public uint MergesCount { get; set; }

            [JsonProperty("branchExplorersCount")]
            public uint BranchExplorersCount { get; set; }

            [JsonProperty("deletedChangesetsCount")]
            public uint DeletedChangesetsCount { get; set; }
        }
    }
}
