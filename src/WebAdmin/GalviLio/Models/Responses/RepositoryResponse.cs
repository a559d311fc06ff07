/*
 * Describes one repository in a response: its name, full name, owner, GUID and type.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Codice.CM.Common;

namespace WebAdmin.GalviLio.Models.Responses
{
    public class RepositoryResponse
    {
        /// <summary>
        /// The required modifier makes every object initializer set all five properties.
        /// </summary>
        [JsonProperty("name")]
        public required string Name { get; set; }

        [JsonProperty("fullName")]
        public required string FullName { get; set; }

        [JsonProperty("owner")]
        public required string Owner { get; set; }

        [JsonProperty("guid")]
        public required Guid Guid { get; set; }

        /// <summary>
        /// StringEnumConverter writes the RepositoryType as its member name rather than as its
        /// number.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public required RepositoryType Type { get; set; }
    }
}
