/*
 * Describes one repository as JSON for Json.NET: its names, owner, GUID, type and deletion state.
 * Owner and deletion time may be left unset, while every other property is required.
 */
using System;

using Codice.CM.Common;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.GalviLio.Models.Responses
{
    public class ProjectRepositoryResponse
    {
        [JsonProperty("name")]
        public required string Name { get; set; }

        [JsonProperty("fullName")]
        public required string FullName { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("guid")]
        public required Guid Guid { get; set; }

        /// <summary>
        /// The type is read and written as its enum member name rather than as a number.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public required RepositoryType Type { get; set; }

        [JsonProperty("isDeleted")]
        public required bool IsDeleted { get; set; }

        [JsonProperty("deletedAt")]
        public DateTime? DeletedAt { get; set; }
    }
}
