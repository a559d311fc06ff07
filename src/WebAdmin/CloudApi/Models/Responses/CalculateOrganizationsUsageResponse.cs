/*
 * Models a usage report that covers several organizations and is read from JSON, with Newtonsoft
 * attributes fixing every wire key. Each dictionary entry holds an organization's name, per-user
 * figures and organization-level figures. The nested classes split those figures into network
 * traffic, stored size, object counts and operation counts. UserInfo and OrganizationUsageInfo
 * share NetworkTraffic and OperationsCount, so a change to either class alters both levels.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class CalculateOrganizationsUsageResponse
    {
        /// <summary>
        /// Keyed by strings taken as given from the payload, since no key format is enforced here;
        /// stays null when the payload omits the key.
        /// </summary>
        [JsonProperty("organizationUsages")]
        public Dictionary<string, OrganizationUsage> OrganizationUsages { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        /// <summary>
        /// One organization's figures, where UsersInfo lists activity per user email and
        /// OrganizationInfo carries the organization-level figures.
        /// </summary>
        public class OrganizationUsage
        {
            [JsonProperty("organizationName")]
            public string OrganizationName { get; set; }

            [JsonProperty("usersInfo")]
            public List<UserInfo> UsersInfo { get; set; }

            [JsonProperty("organizationInfo")]
            public OrganizationUsageInfo OrganizationInfo { get; set; }

            public class UserInfo
            {
                [JsonProperty("email")]
                public string Email { get; set; }

                [JsonProperty("network")]
                public NetworkTraffic Network { get; set; }

                [JsonProperty("operationsCount")]
                public OperationsCount OperationsCount { get; set; }
            }

            /// <summary>
            /// Organization-level figures; unlike UserInfo it also carries stored size and object
            /// counts.
            /// </summary>
            public class OrganizationUsageInfo
            {
                [JsonProperty("size")]
                public OrganizationSize Size { get; set; }

                [JsonProperty("network")]
                public NetworkTraffic Network { get; set; }

                [JsonProperty("objectsCount")]
                public ObjectsCount ObjectsCount { get; set; }

                [JsonProperty("operationsCount")]
                public OperationsCount OperationsCount { get; set; }
            }

            /// <summary>
            /// Byte counts are ulong, so they cannot hold a negative value and reach far past the
            /// long range.
            /// </summary>
            public class NetworkTraffic
            {
                [JsonProperty("inbound")]
                public ulong Inbound { get; set; }

                [JsonProperty("outbound")]
                public ulong Outbound { get; set; }
            }

            public class OrganizationSize
            {
                [JsonProperty("metadata")]
                public ulong Metadata { get; set; }

                [JsonProperty("data")]
                public ulong Data { get; set; }
            }

            /// <summary>
            /// Counts are uint, so a missing key leaves a count at 0 rather than null, and a
            /// missing key looks the same as a real zero.
            /// </summary>
            public class ObjectsCount
            {
                [JsonProperty("branches")]
                public uint Branches { get; set; }

                [JsonProperty("changesets")]
                public uint Changesets { get; set; }

                [JsonProperty("revisions")]
                public uint Revisions { get; set; }

                [JsonProperty("filesOver100Mb")]
                public uint FilesOver100Mb { get; set; }
            }

            /// <summary>
            /// Operation counters reused at both the user and the organization level.
            /// </summary>
            public class OperationsCount
            {
                [JsonProperty("pull")]
                public uint Pull { get; set; }

                [JsonProperty("push")]
                public uint Push { get; set; }

                [JsonProperty("checkin")]
                public uint Checkin { get; set; }

                [JsonProperty("diff")]
                public uint Diff { get; set; }

                [JsonProperty("merge")]
                public uint Merge { get; set; }

                [JsonProperty("branchExplorer")]
                public uint BranchExplorer { get; set; }

                [JsonProperty("deleteChangeset")]
                public uint DeleteChangeset { get; set; }
            }
        }
    }
}
