/*
 * Reads and writes an organization's profile template, the list of properties that user profiles
 * can fill in. Storage itself is delegated to TemplateStorage. Saving puts the explanatory comment
 * block defined here in front of the JSON. The file is "profiletemplate.conf" in the
 * organization's profiles folder.
 */
using System.IO;
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.WebApi.Controllers.Profile
{
    public static class ProfileTemplateStorage
    {
        public static void Save(List<TemplateEntry> entry, string filePath)
        {
            TemplateStorage.Save(entry, FileDescriptionComment, filePath);
        }

        public static List<TemplateEntry> Load(string filePath)
        {
            // A missing file yields an empty list rather than an error, as TemplateStorage handles
            // it.
            return TemplateStorage.Load(filePath);
        }

        public static string GetFilePath(uint orgId)
        {
            // The path depends only on the organization id, so each organization has one template
            // shared by all its users.
            return Path.Combine(
                 ProfilesFolderPath.Get(orgId),
                "profiletemplate.conf");
        }

        /// <summary>
        /// The header uses CRLF line endings and shows the accepted shape in three cases: plain
        /// properties, a "group" entry whose items are nested properties, and a "string" entry
        /// whose items list the allowed options.
        /// </summary>
        public const string FileDescriptionComment = "/*\r\n" +
"This file contains the profile template that will be use to fill the user profile properties.\r\n" +
"The format of the file is standard json.\r\n" +
"\r\n" +
"Examples:\r\n" +
"\r\n" +
"== How to define two basic properties ==\r\n" +
"\r\n" +
"[\r\n" +
"{\r\n" +
"  \"name\": \"email\",\r\n" +
"  \"displayName\": \"Email\",\r\n" +
"  \"type\": \"email\",\r\n" +
"  \"description\": \"the user email\"\r\n" +
"},\r\n" +
"{\r\n" +
"  \"name\": \"slack_user\",\r\n" +
"  \"displayName\": \"Slack username\",\r\n" +
"  \"type\": \"string\",\r\n" +
"  \"description\": \"username in slack\"\r\n" +
"}\r\n" +
"]\r\n" +
"\r\n" +
"== How to define a group with two properties ==\r\n" +
"\r\n" +
"[\r\n" +
"{\r\n" +
"  \"name\": \"slack_props\",\r\n" +
"  \"displayName\": \"Slack Properties\",\r\n" +
"  \"type\": \"group\",\r\n" +
"  \"description\": \"Properties to configure the slack account\",\r\n" +
"  \"items\":\r\n" +
"  [\r\n" +
"    {\r\n" +
"      \"name\": \"slack_user\",\r\n" +
"      \"displayName\": \"Slack username\",\r\n" +
"      \"type\": \"string\",\r\n" +
"      \"description\": \"The username in slack\"\r\n" +
"    },\r\n" +
"    {\r\n" +
"      \"name\": \"slack_channel\",\r\n" +
"      \"displayName\": \"Slack notifications channel\",\r\n" +
"      \"type\": \"string\",\r\n" +
"      \"description\": \"The slack channel to perform common notifications\"\r\n" +
"    }\r\n" +
"  ]\r\n" +
"}\r\n" +
"]\r\n" +
"\r\n" +
"== How to define a string field restricting the options that can be selected ==\r\n" +
"[\r\n" +
"{\r\n" +
"  \"name\": \"notifications\",\r\n" +
"  \"displayName\": \"Action notifications\",\r\n" +
"  \"type\": \"string\",\r\n" +
"  \"description\": \"What actions do you want to be notified\",\r\n" +
"  \"items\":\r\n" +
"  [\r\n" +
"    {\r\n" +
"      \"name\": \"build_failed\",\r\n" +
"      \"displayName\": \"The build failed\",\r\n" +
"    },\r\n" +
"    {\r\n" +
"      \"name\": \"tests_failed\",\r\n" +
"      \"displayName\": \"Some tests failed\",\r\n" +
"    },\r\n" +
"    {\r\n" +
"      \"name\": \"all\",\r\n" +
"      \"displayName\": \"All\",\r\n" +
"    }\r\n" +
"  ]\r\n" +
"}\r\n" +
"]\r\n" +
"\r\n" +
"*/\r\n";
    }
}
