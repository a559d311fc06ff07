/*
 * Saves and loads organization settings as indented UTF-8 JSON at a given path. Both directions
 * use one shared serializer configuration.
 */
using Newtonsoft.Json;

using System.IO;
using System.Text;

namespace Codice.CM.Server.Settings
{
    public static class OrganizationSettingsFile
    {
        /// <summary>
        /// Ignoring nulls keeps unset sections, such as an absent mergeRequest block, out of the
        /// written file.
        /// </summary>
        private static readonly JsonSerializerSettings mSerializerSettings =
            new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented
            };

        public static void Write(OrganizationSettings settings, string settingsConfigPath)
        {
            File.WriteAllText(
                settingsConfigPath,
                JsonConvert.SerializeObject(settings, mSerializerSettings),
                Encoding.UTF8);
        }

        public static OrganizationSettings Read(string settingsConfigPath)
        {
            // A missing file, or one whose JSON is the literal null, yields default settings, so
            // callers get an object rather than null.
            if (!File.Exists(settingsConfigPath))
            {
                return new OrganizationSettings();
            }

            return JsonConvert.DeserializeObject<OrganizationSettings>(
                File.ReadAllText(settingsConfigPath, Encoding.UTF8),
                mSerializerSettings) ?? new OrganizationSettings();
        }
    }
}
