using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.Config
{
    /// <summary>
    /// One node of a stored configuration or user profile. A leaf holds a Value and no Items; a
    /// group holds its children in Items and no Value.
    /// </summary>
    public class ConfigEntry
    {
        public ConfigEntry(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public ConfigEntry(string name, List<ConfigEntry> items)
        {
            Name = name;
            Items = items;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public List<ConfigEntry> Items { get; set; }
    }
}
