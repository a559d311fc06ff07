/*
 * One page of a Graph list response: the items in Value and, when more pages remain, the link to
 * the next page.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Codice.CM.Server.Saml
{
    public class GraphApiListResponse<T>
    {
        [JsonProperty("@odata.nextLink")]
        public string NextPageLink { get; set; }

        /// <summary>
        /// Filled from the JSON value array, because Newtonsoft matches property names
        /// case-insensitively.
        /// </summary>
        public List<T> Value { get; set; }
    }
}
