/*
 * Models a list of projects sent with snake_case keys, each with identifiers, its owning
 * organization, an active flag, service flags, an update time and a version string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class LegacyUnityProjectsResponse
    {
        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        [JsonProperty("projects")]
        public List<UnityProject> Projects { get; set; }

        /// <summary>
        /// Uses public fields rather than properties; Newtonsoft binds both the same way through
        /// the JsonProperty names.
        /// </summary>
        public class UnityProject
        {
            [JsonProperty("id")]
            public string Id;

            [JsonProperty("name")]
            public string Name;

            [JsonProperty("guid")]
            public string Guid;

            [JsonProperty("repGuid")]
            public string RepGuid;

            [JsonProperty("org_id")]
            public string OrgId;

            [JsonProperty("org_name")]
            public string OrgName;

            /// <summary>
            /// A missing key leaves IsActive false.
            /// </summary>
            [JsonProperty("active")]
            public bool IsActive;

            [JsonProperty("service_flags")]
            public ServiceFlags ServiceFlags;

            /// <summary>
            /// Nullable, so a missing or null timestamp stays null instead of becoming
            /// DateTime.MinValue.
            /// </summary>
            [JsonProperty("updated_at")]
            public System.DateTime? UpdatedAt;

            [JsonProperty("unity_version")]
            public string UnityVersion;
        }

        /// <summary>
        /// Nested object under service_flags; if the key is absent, ServiceFlags stays null, so
        /// code reading IsCollab has to check for null first.
        /// </summary>
        public class ServiceFlags
        {
            [JsonProperty("collab")]
            public bool IsCollab;
        }
    }
}
