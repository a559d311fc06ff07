/*
 * Converts plug definitions to and from JSON with Newtonsoft.Json. Both directions use
 * PlugTypeToJsonConverter. Serializing writes indented output with camelCase property names.
 * Deserializing uses default name resolution, which Newtonsoft matches case-insensitively, so
 * camelCase files still read back into the PlugDefinition members.
 */
using System.IO;
using Newtonsoft.Json;

namespace Codice.CM.Server.Devops
{
    static class MergebotDefinitionJson
    {
        internal static string Serialize(PlugDefinition mergebot)
        {
            return JsonConvert.SerializeObject(mergebot, Formatting.Indented, mSerializerSettings);
        }

        /// <summary>
        /// The whole file is read first; a missing file or invalid JSON throws, and nothing here
        /// catches it.
        /// </summary>
        internal static PlugDefinition Deserialize(string definitionFilePath)
        {
            return JsonConvert.DeserializeObject<PlugDefinition>(
                File.ReadAllText(definitionFilePath),
                mDeserializerSettings);
        }

        static MergebotDefinitionJson()
        {
            mSerializerSettings = new JsonSerializerSettings
            {
                Converters = new JsonConverter[]
                {
                    new PlugTypeToJsonConverter()
                },
                ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
                {
                    NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
                }
            };

            mDeserializerSettings = new JsonSerializerSettings
            {
                Converters = new JsonConverter[]
                {
                    new PlugTypeToJsonConverter()
                }
            };
        }

        static JsonSerializerSettings mSerializerSettings;
        static JsonSerializerSettings mDeserializerSettings;
    }
}
