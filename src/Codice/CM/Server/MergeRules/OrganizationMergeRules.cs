/*
 * Reads and writes an organization's rule array as indented UTF-8 JSON at the given path. A
 * missing file or a file holding JSON null both read as an empty array.
 */
using System.IO;
using System.Text;

using Newtonsoft.Json;

namespace Codice.CM.Server.MergeRules
{
    public class OrganizationMergeRules
    {
        public static void Write(
            MergeRule[] rules,
            string rulesConfigPath)
        {
            File.WriteAllText(
                rulesConfigPath,
                JsonConvert.SerializeObject(rules, mSerializerSettings),
                Encoding.UTF8);
        }

        public static MergeRule[] Read(
            string rulesConfigPath)
        {
            if (!File.Exists(rulesConfigPath))
                return System.Array.Empty<MergeRule>();

            return JsonConvert.DeserializeObject<MergeRule[]>(
                File.ReadAllText(rulesConfigPath, Encoding.UTF8),
                mSerializerSettings) ?? System.Array.Empty<MergeRule>();
        }

        /// <summary>
        /// Null properties are left out on write, so they come back as null when the file is read.
        /// </summary>
        static readonly JsonSerializerSettings mSerializerSettings =
            new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.Indented
            };
    }
}
