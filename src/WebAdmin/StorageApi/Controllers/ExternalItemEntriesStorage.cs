/*
 * Reads and writes a list of external item entries as JSON, wrapped in an object with a single
 * entries property, camelCase, indented, with null values omitted.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

using WebAdmin.StorageApi.Controllers.Models;
using System.Text.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers
{
    public static class ExternalItemEntriesStorage
    {
        internal const string FILE_NAME = "references.json";
        /// <summary>
        /// Same name with a leading slash, in the form ReadExternalItemEntries uses to find the
        /// file in a changeset tree.
        /// </summary>
        internal const string FILE_PATH = "/references.json";

        public static void Serialize(List<ExternalItemEntry> entries, Stream stream)
        {
            ExternalDatasetContent content = new()
            {
                Entries = entries
            };

            JsonSerializer.Serialize(stream, content, JsonSerializerOptions);
        }

        public static List<ExternalItemEntry> Deserialize(Stream stream)
        {
            ExternalDatasetContent content =
                JsonSerializer.Deserialize<ExternalDatasetContent>(stream, JsonSerializerOptions);

            // A JSON document that is the literal null yields null here, not an empty list.
            return content?.Entries;
        }

        public class ExternalDatasetContent
        {
            public List<ExternalItemEntry> Entries { get; set; }
        }

        static readonly JsonSerializerOptions JsonSerializerOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }
}
