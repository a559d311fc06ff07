/*
 * Describes one personal access token for JSON: its Guid id, owner, description, creation and
 * expiry times, and when it was last seen.
 */
using Newtonsoft.Json;

using System;

namespace WebAdmin.WebApi.Models
{
    public class PersonalAccessTokenModel
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("validUntil")]
        public DateTime ValidUntil { get; set; }

        /// <summary>
        /// This is the only nullable time, so it can be written as JSON null.
        /// </summary>
        [JsonProperty("lastSeen")]
        public DateTime? LastSeen { get; set; }
    }
}
