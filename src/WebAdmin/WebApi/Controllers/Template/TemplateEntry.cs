/*
 * Holds the JSON shape of one template entry. Json.NET requires name, displayName and type to be
 * present when reading. Items nests child entries, both for groups and for lists of allowed
 * options.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Controllers.Template
{
    public class TemplateEntry
    {
        /// <summary>
        /// The parameterless constructor lets Json.NET create instances before setting properties.
        /// </summary>
        public TemplateEntry()
        {
        }

        public TemplateEntry(
            string name,
            string displayName,
            string type,
            string description,
            List<TemplateEntry> items)
        {
            Name = name;
            DisplayName = displayName;
            Type = type;
            Description = description;
            Items = items;
        }

        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty("displayName", Required = Required.Always)]
        public string DisplayName { get; set; }

        [JsonProperty("type", Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Items is left null for plain properties. TemplateEntryFinder recurses into it only when
        /// it is set.
        /// </summary>
        [JsonProperty("items")]
        public List<TemplateEntry> Items { get; set; }
    }
}
