/*
 * Defines the JSON shape of an organizations usage snapshot. Newtonsoft attributes give every
 * member a fixed camelCase name. Nested classes describe per-user and per-organization info.
 * NetworkTraffic and OperationsCount are reused at both levels.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Codice.CM.Server.Cloud
{
    public class OrganizationsUsageSnapshot
    {
        /// <summary>
        /// Newtonsoft writes a Dictionary&lt;string, T&gt; as a JSON object whose property names
        /// are the dictionary keys.
        /// </summary>
        [JsonProperty(PropertyName = "organizationUsages")]
        public Dictionary<string, OrganizationUsage> OrganizationUsages { get; set; }

        public class OrganizationUsage
        {
            [JsonProperty(PropertyName = "organizationId")]
            public uint OrganizationId { get; set; }

            [JsonProperty(PropertyName = "organizationName")]
            public string OrganizationName { get; set; }

            /// <summary>
            /// One entry per user, each with its own traffic and operation counts.
            /// </summary>
            [JsonProperty(PropertyName = "usersInfo")]
            public List<UserInfo> UsersInfo { get; set; }

            [JsonProperty(PropertyName = "organizationInfo")]
            public OrganizationUsageInfo OrganizationInfo { get; set; }

            public class UserInfo
            {
                [JsonProperty(PropertyName = "email")]
                public string Email { get; set; }

                [JsonProperty(PropertyName = "network")]
                public NetworkTraffic Network { get; set; }

                [JsonProperty(PropertyName = "operationsCount")]
                public OperationsCount OperationsCount { get; set; }
            }

            public class OrganizationUsageInfo
            {
                /// <summary>
                /// Splits storage into a metadata part and a data part.
                /// </summary>
                [JsonProperty(PropertyName = "size")]
                public OrganizationSize Size { get; set; }

                [JsonProperty(PropertyName = "network")]
                public NetworkTraffic Network { get; set; }

                [JsonProperty(PropertyName = "objectsCount")]
                public ObjectsCount ObjectsCount { get; set; }

                [JsonProperty(PropertyName = "operationsCount")]
                public OperationsCount OperationsCount { get; set; }
            }

            /// <summary>
            /// Inbound and outbound byte totals. The same class is used for users and for the
            /// organization.
            /// </summary>
            public class NetworkTraffic
            {
                [JsonProperty(PropertyName = "inbound")]
                public ulong Inbound { get; set; }

                [JsonProperty(PropertyName = "outbound")]
                public ulong Outbound { get; set; }
            }

            public class OrganizationSize
            {
                [JsonProperty(PropertyName = "metadata")]
                public ulong Metadata { get; set; }

                [JsonProperty(PropertyName = "data")]
                public ulong Data { get; set; }
            }

            /// <summary>
            /// Object counts are uint here, while RepositoryPartialUsage keeps them as int.
            /// </summary>
            public class ObjectsCount
            {
                [JsonProperty(PropertyName = "branches")]
                public uint Branches { get; set; }

                [JsonProperty(PropertyName = "changesets")]
                public uint Changesets { get; set; }

                [JsonProperty(PropertyName = "revisions")]
                public uint Revisions { get; set; }

                /// <summary>
                /// The JSON name is filesOver100Mb. Readers of the JSON must use this exact casing.
                /// </summary>
                [JsonProperty(PropertyName = "filesOver100Mb")]
                public uint FilesOver100Mb { get; set; }
            }

            /// <summary>
            /// Its seven counters line up with the seven operation counters in UserPartialUsage and
            /// RepositoryPartialUsage.
            /// </summary>
            public class OperationsCount
            {
                [JsonProperty(PropertyName = "pull")]
                public uint Pull { get; set; }

                [JsonProperty(PropertyName = "push")]
                public uint Push { get; set; }

                [JsonProperty(PropertyName = "checkin")]
                public uint Checkin { get; set; }

                [JsonProperty(PropertyName = "diff")]
                public uint Diff { get; set; }

                [JsonProperty(PropertyName = "merge")]
                public uint Merge { get; set; }

                [JsonProperty(PropertyName = "branchExplorer")]
                public uint BranchExplorer { get; set; }

                [JsonProperty(PropertyName = "deleteChangeset")]
                public uint DeleteChangeset { get; set; }
            }
        }
    }
}
