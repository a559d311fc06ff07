/*
 * Reports usage for the repositories of one organization, which is identified by a numeric id.
 * Each RepositoryUsage row holds ids, a kind and a status as enums read from strings, storage
 * sizes in bytes, object and operation counts, and traffic in bytes. The counters match those in
 * OrganizationUsagePerProject.UsageData, but here the sizes stay split and there is no computed
 * storage total.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationUsagePerRepositoryResponse
    {
        [JsonProperty("organizationId")]
        public uint OrganizationId { get; set; }

        [JsonProperty("repositories")]
        public List<RepositoryUsage> RepositoryUsages { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        public class RepositoryUsage
        {
            [JsonProperty("repId")]
            public uint RepId { get; set; }

            /// <summary>
            /// Nullable; stays null when projectId is missing or null.
            /// </summary>
            [JsonProperty("projectId")]
            public Guid? ProjectId { get; set; }

            [JsonProperty("repModuleId")]
            public uint RepModuleId { get; set; }

            /// <summary>
            /// StringEnumConverter with CamelCaseNamingStrategy reads and writes enum member names
            /// in camelCase, so a member named FooBar travels as "fooBar"; an unknown string fails
            /// deserialization.
            /// </summary>
            [JsonProperty("type")]
            [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter), typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
            public RepoType RepType { get; set; }

            /// <summary>
            /// Uses the same converter setup as RepType, so both enums use camelCase strings on the
            /// wire.
            /// </summary>
            [JsonProperty("status")]
            [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter), typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
            public RepositoryStatus Status { get; set; }

            /// <summary>
            /// Database and data sizes are kept separate; their sum gives the total storage.
            /// </summary>
            [JsonProperty("databaseSizeInBytes")]
            public ulong DatabaseSizeInBytes { get; set; }

            [JsonProperty("dataSizeInBytes")]
            public ulong DataSizeInBytes { get; set; }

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

            /// <summary>
            /// This key is spelled with a capital D; Newtonsoft falls back to a case-insensitive
            /// match when reading but writes the name exactly as given.
            /// </summary>
            [JsonProperty("DeletedChangesetsCount")]
            public uint DeletedChangesetsCount { get; set; }

            /// <summary>
            /// Traffic values are ulong byte counts and read as 0 when missing.
            /// </summary>
            [JsonProperty("sentBytes")]
            public ulong SentBytes { get; set; }

            [JsonProperty("receivedBytes")]
            public ulong ReceivedBytes { get; set; }
        }
    }
}
