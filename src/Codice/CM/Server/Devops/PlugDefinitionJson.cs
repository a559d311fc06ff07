/*
 * Converts plug definitions to and from JSON with Json.NET, using settings built once in the
 * static constructor. Serializing writes indented text with camel-case property names, while
 * deserializing reads a whole file, and both directions share a custom converter for plug types.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.IO;

namespace Codice.CM.Server.Devops
{
    internal static class PlugDefinitionJson
    {
        internal static string Serialize(PlugDefinition plug)
        {
            return JsonConvert.SerializeObject(plug, Formatting.Indented, mSerializerSettings);
        }

        internal static PlugDefinition Deserialize(string definitionFilePath)
        {
            return JsonConvert.DeserializeObject<PlugDefinition>(
                File.ReadAllText(definitionFilePath), mDeserializerSettings);
        }

        static PlugDefinitionJson()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.Converters = new[] { new PlugTypeToJsonConverter() };
            settings.ContractResolver = new DefaultContractResolver()
            {
                NamingStrategy = new CamelCaseNamingStrategy(),
            };
            mSerializerSettings = settings;

            // A separate settings object without the camel-case resolver is used here; Json.NET
            // matches property names case-insensitively by default, so camel-case files still map
            // back.
            settings = new JsonSerializerSettings();
            settings.Converters = new[] { new PlugTypeToJsonConverter() };
            mDeserializerSettings = settings;
        }

        static JsonSerializerSettings mSerializerSettings;
        static JsonSerializerSettings mDeserializerSettings;
    }
}
