/*
 * Carries summed tree, database and data sizes, plus an optional error.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class CalculateOrganizationsUsageSummaryResponse
    {
        /// <summary>
        /// These properties are internal, yet JsonProperty lets Newtonsoft read and write them;
        /// code outside the assembly cannot reach them.
        /// </summary>
        [JsonProperty("treeSize")]
        internal ulong TreeSize { get; set; }

        [JsonProperty("databaseSize")]
        internal ulong DatabaseSize { get; set; }

        [JsonProperty("dataSize")]
        internal ulong DataSize { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
