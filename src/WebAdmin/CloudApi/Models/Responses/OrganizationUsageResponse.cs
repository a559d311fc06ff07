/*
 * Lists an organization's repositories with their sizes and a total, plus an error.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationUsageResponse
    {
        /// <summary>
        /// The setter is internal, yet JsonProperty lets Newtonsoft assign it during
        /// deserialization.
        /// </summary>
        [JsonProperty("organizationName")]
        public string OrganizationName { get; internal set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        /// <summary>
        /// Public field; nothing here checks it against the sum of the repository sizes.
        /// </summary>
        [JsonProperty("total")]
        public ulong Total;

        /// <summary>
        /// Starts as an empty list, so an omitted key gives no entries instead of null.
        /// </summary>
        [JsonProperty("repositories")]
        public List<Repository> Repositories = new List<Repository>();

        public class Repository
        {
            [JsonProperty("name")]
            public string Name;

            [JsonProperty("size")]
            public ulong Size;
        }
    }
}
