/*
 * Lists the users and groups on a personal access token allow list, as JSON string arrays.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public class PersonalAccessTokensAllowList
    {
        /// <summary>
        /// A missing key leaves the list null, while an explicit null fails deserialization.
        /// </summary>
        [JsonProperty("users", Required = Required.DisallowNull)]
        public List<string> Users { get; set; }

        [JsonProperty("groups", Required = Required.DisallowNull)]
        public List<string> Groups { get; set; }
    }
}
