/*
 * Keeps one JSON file of profile values per user in the organization's profiles folder. Save
 * writes the nested ConfigEntry tree as one indented JSON object behind a comment header. Load
 * parses the file with JObject and hands it to JsonConfig.ReadJsonObject to rebuild the entries.
 * The file name comes from the SEID string.
 */
using System.Text;
using System.IO;
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.ConfigUi;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebAdmin.WebApi.Controllers.Profile
{
    public static class UserProfileStorage
    {
        public const string FileDescriptionComment = "/*\r\n" +
"This file contains the user profile information. The format of the file is standard json.\r\n" +
"\r\n" +
"Example:\r\n" +
"\r\n" +
"{\r\n" +
"  \"email\": \"jdoe@company.example\",\r\n" +
"  \"slack\": {\r\n" +
"    \"username\": \"jdoe\",\r\n" +
"    \"notifications\": {\r\n" +
"      \"on_build_failed\": \"true\",\r\n" +
"      \"on_tests_failed\": \"false\"\r\n" +
"    }\r\n" +
"  }\r\n" +
"}\r\n" +
"\r\n" +
"*/\r\n";

        public static void Save(List<ConfigEntry> entries, string filePath)
        {
            // The profiles folder is created on first save, so callers need not prepare it.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            var sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);

            // Disposing the writer at the end of this block flushes the JSON into sb, which must
            // happen before sb is read for the file contents.
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.Indented;

                WriteEntries(entries, writer);
            }

            File.WriteAllText(filePath, FileDescriptionComment + sb.ToString());
        }

        public static List<ConfigEntry> Load(string filePath)
        {
            // A user who has never saved a profile gets an empty list.
            if (!File.Exists(filePath))
            {
                return new List<ConfigEntry>();
            }

            string fileContent = File.ReadAllText(filePath);
            var jsonLoaded = JObject.Parse(fileContent);
            return JsonConfig.ReadJsonObject(jsonLoaded);
        }

        /// <summary>
        /// Characters that Windows does not allow in file names are replaced with '-'. For example,
        /// "a:b/c" becomes "a-b-c.conf". Different SEIDs that differ only in those characters
        /// therefore map to the same file.
        /// </summary>
        public static string GetFilePath(uint orgId, string seid)
        {
            char[] chars = { '/', '\\', '<', '>', ':', '"', '|', '?', '*' };
            string seidFileName = seid;
            if (seid.IndexOfAny(chars) != -1)
            {
                foreach (char c in chars)
                {
                    seidFileName = seidFileName.Replace(c, '-');
                }
            }

            return Path.Combine(
                ProfilesFolderPath.Get(orgId),
                seidFileName + ".conf");
        }

        /// <summary>
        /// Each entry becomes a property. An entry with null Items writes its Value, and one with
        /// Items becomes a nested object through recursion. An empty Items list gives {}.
        /// </summary>
        static void WriteEntries(List<ConfigEntry> entries, JsonWriter writer)
        {
            writer.WriteStartObject();

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                writer.WritePropertyName(entry.Name);

                if (entry.Items == null)
                {
                    writer.WriteValue(entry.Value);
                }
                else
                {
                    WriteEntries(entry.Items, writer);
                }
            }

            writer.WriteEndObject();
        }
    }
}
