/*
 * Describes one external file or directory entry with path, kind, revision, optional size and
 * checksum, using camelCase names.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

using System.Text.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ExternalItemEntry
    {
        public string Path { get; set; }
        public ItemType Type { get; set; }
        public string Revision { get; set; }
        public long? Size { get; set; }
        public string Checksum { get; set; }

        /// <summary>
        /// Fully qualified because both imported namespaces define JsonConverter; with both
        /// attributes, either serializer writes Type as File or Dir.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        public enum ItemType
        {
            File,
            Dir
        }
    }
}
