/*
 * JSON model holding two string lists, users and groups.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public class PersonalAccessTokensAllowList
    {
        /// <summary>
        /// DisallowNull makes Json.NET reject an explicit null, but an omitted key still leaves the
        /// list null.
        /// </summary>
        [JsonProperty("users", Required = Required.DisallowNull)]
        public List<string> Users { get; set; }

        [JsonProperty("groups", Required = Required.DisallowNull)]
        public List<string> Groups { get; set; }
    }
}
