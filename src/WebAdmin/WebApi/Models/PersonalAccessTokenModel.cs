using Newtonsoft.Json;
using System;

#pragma warning disable // Disable all warnings

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Describes a personal access token. No property here sets Required, so a missing id or date
    /// deserializes to its type's default value, and a missing owner or description stays null;
    /// LastSeen alone is nullable.
    /// </summary>
    public class PersonalAccessTokenModel
    {
        /// <summary>
        /// Id of the token.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Owner of the personal access token.
        /// </summary>
        [JsonProperty("owner")]
        public string Owner { get; set; }

        /// <summary>
        /// Description of the personal access token.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Creation date of the personal access token.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Validity date of the personal access token.
        /// </summary>
        [JsonProperty("validUntil")]
        public DateTime ValidUntil { get; set; }

        /// <summary>
        /// Last activity date of the personal access token.
        /// </summary>
        [JsonProperty("lastSeen")]
        public DateTime? LastSeen { get; set; }
    }
}
