/*
 * Deserialized issue whose key and id are typed fields, while everything else stays in the raw
 * Fields JSON object. The properties read from Fields on every access, and object-valued fields
 * such as assignee and status are reduced to their name.
 */
using System.Runtime.CompilerServices;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: InternalsVisibleTo("jira.test")]

namespace Codice.Client.IssueTracker.Jira
{
    public class Component
    {
        public string Name;
    }

    public class JiraIssue
    {
        public string Summary
        {
            get { return Fields.Value<string>("summary"); }
        }

        public string Description
        {
            get { return Fields.Value<string>("description"); }
        }

        public string Assignee
        {
            get { return GetAssigneeFieldValue("assignee"); }
        }

        public string Status
        {
            get { return GetNamedFieldValue("status"); }
        }

        /// <summary>
        /// Returns null when the field is absent.
        /// </summary>
        public string GetCustomField(string name)
        {
            return Fields.Value<string>(name);
        }

        string GetNamedFieldValue(string key)
        {
            JToken namedObject = GetNamedObject(key);

            if (namedObject != null)
            {
                return namedObject.Value<string>("name");
            }

            return string.Empty;
        }

        string GetAssigneeFieldValue(string key)
        {
            JToken namedObject = GetNamedObject(key);

            if (namedObject == null)
            {
                return string.Empty;
            }

            // Prefers "name" and falls back to "displayName" when name is missing or null.
            return namedObject.Value<string>("name") ??
                namedObject.Value<string>("displayName");
        }

        JToken GetNamedObject(string key)
        {
            JToken jsonObject = Fields[key];

            // A missing key, JSON null or any other plain value, and an object with no properties
            // all count as absent.
            if (jsonObject == null || !jsonObject.HasValues || jsonObject is JValue)
            {
                return null;
            }

            return jsonObject;
        }

        public string Expand;
        public int Id;
        public string Self;
        public string Key;

        /// <summary>
        /// Every property and reader above dereferences this object, so it must be populated.
        /// </summary>
        public JObject Fields;
    }

}
