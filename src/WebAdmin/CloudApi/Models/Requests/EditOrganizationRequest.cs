/*
 * JSON body holding the changes to apply to an organization. Every property is optional, so null
 * means the caller sent nothing for it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class EditOrganizationRequest
    {
        [JsonProperty("name")]
        public string NewName { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("unityOrgId")]
        public string UnityOrgId { get; set; }

        /// <summary>
        /// Serialized as camel-case strings, so the values read "disabled" and "enabled".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public enum ReadOnlyModeState
        {
            Disabled,
            Enabled
        }

        /// <summary>
        /// Also camel case: for example, UgoQuotaExceeded is written as "ugoQuotaExceeded".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public enum ReadonlyReasonType
        {
            None,
            Migration,
            UgoQuotaExceeded
        }

        /// <summary>
        /// Nullable, so an omitted readOnlyMode stays null instead of defaulting to Disabled.
        /// </summary>
        [JsonProperty("readOnlyMode")]
        public ReadOnlyModeState? ReadOnlyMode { get; set; }

        [JsonProperty("readOnlyReason")]
        public ReadonlyReasonType? ReadOnlyReason { get; set; }
    }
}
