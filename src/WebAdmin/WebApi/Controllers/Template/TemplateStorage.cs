/*
 * Saves and loads lists of template entries as JSON files. The caller's comment text is placed
 * before the JSON. Loading a missing file gives an empty list.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

using System.IO;

namespace WebAdmin.WebApi.Controllers.Template
{
    public static class TemplateStorage
    {
        public static void Save(
            List<TemplateEntry> entry,
            string fileComment,
            string filePath)
        {
            // Creates the target folder when it is missing, so a first save succeeds.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            // The settings write property names in camelCase and leave out null values. For
            // example, a plain property with no Items is written without an "items" key.
            string serializedEntry = JsonConvert.SerializeObject(entry, Formatting.Indented,
                mSerializerSettings);

            File.WriteAllText(filePath, fileComment + serializedEntry);
        }

        public static List<TemplateEntry> Load(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return new List<TemplateEntry>();
            }

            string fileContent = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<List<TemplateEntry>>(fileContent);
        }

        /// <summary>
        /// Shared by every Save. It is only read after it is initialized.
        /// </summary>
        static readonly JsonSerializerSettings mSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
            {
                NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
            },
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
