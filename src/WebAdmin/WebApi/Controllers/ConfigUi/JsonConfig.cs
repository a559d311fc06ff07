/*
 * Reads a JSON object into the entry tree and writes the tree back out. ReadJsonObject recurses
 * into nested objects; strings keep their raw text, JSON null becomes a null value, and numbers,
 * booleans and arrays become their compact JSON text. BuildJsonObject writes every leaf back as a
 * JSON string, so a number 5 read in as "5" is written out as the string "5", not as 5.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using WebAdmin.WebApi.Controllers.Config;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// Converts between a JSON object and the entry tree: nested objects are groups and every
    /// other value is a leaf kept as text.
    /// </summary>
    public static class JsonConfig
    {
        public static List<ConfigEntry> ReadJsonObject(JObject jsonObject)
        {
            List<ConfigEntry> result = new List<ConfigEntry>();

            foreach (JProperty property in jsonObject.Properties())
            {
                // Only objects become groups; arrays stay leaves and are kept as text.
                if (property.Value.Type == JTokenType.Object)
                {
                    result.Add(new ConfigEntry(
                        property.Name, ReadJsonObject((JObject)property.Value)));
                    continue;
                }

                result.Add(new ConfigEntry(property.Name, GetText(property.Value)));
            }

            return result;
        }

        public static JObject BuildJsonObject(List<ConfigEntry> entries)
        {
            JObject result = new JObject();

            if (entries == null)
                return result;

            foreach (ConfigEntry entry in entries)
            {
                if (entry.Items != null)
                {
                    // Assigning by name means that of two entries with the same name at one level,
                    // the last one wins.
                    result[entry.Name] = BuildJsonObject(entry.Items);
                    continue;
                }

                // A string becomes a JSON string value, and a null Value becomes JSON null.
                result[entry.Name] = entry.Value;
            }

            return result;
        }

        static string GetText(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.String:
                    return (string)value;
                default:
                    // Formatting.None gives compact text: the array [1, 2] becomes "[1,2]" and
                    // true becomes "true".
                    return value.ToString(Newtonsoft.Json.Formatting.None);
            }
        }
    }
}
