/*
 * Builds the body of a field update, serialized as a single "fields" object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JiraPlug.Api.Serialization
{
    public class JiraIssueFieldUpdate
    {
        [JsonProperty(PropertyName = "fields")]
        public Dictionary<string, object> Fields;

        /// <summary>
        /// Nests the value one level down. For example, ("priority", "name", "High") serializes as
        /// {"fields":{"priority":{"name":"High"}}}.
        /// </summary>
        internal static JiraIssueFieldUpdate Create(
            string fieldName,
            string fieldPropertyName,
            object newValue)
        {
            var fields = new Dictionary<string, object>();
            fields[fieldPropertyName] = newValue;

            var fieldUpdate = new Dictionary<string, object>();
            fieldUpdate[fieldName] = fields;

            return new JiraIssueFieldUpdate { Fields = fieldUpdate };
        }

        /// <summary>
        /// Sets the field directly. For example, ("summary", "x") serializes as
        /// {"fields":{"summary":"x"}}.
        /// </summary>
        internal static JiraIssueFieldUpdate Create(
            string fieldName,
            object newValue)
        {
            var fieldAction = new Dictionary<string, object>();
            fieldAction[fieldName] = newValue;
            return new JiraIssueFieldUpdate { Fields = fieldAction };
        }
    }
}
