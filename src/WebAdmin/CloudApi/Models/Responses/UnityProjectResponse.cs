/*
 * Describes a repository along with its organization and optional project details; the camelCase
 * strategy derives each JSON key from the field name.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.CloudApi.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UnityProjectResponse
    {
        /// <summary>
        /// The required modifier forces object initializers to set OrganizationName and
        /// RepositoryName; it is written as organizationName.
        /// </summary>
        public required string OrganizationName;

        /// <summary>
        /// NullValueHandling.Ignore leaves these optional fields out of the output when null
        /// instead of writing null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid? ProjectGuid;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ProjectName;

        /// <summary>
        /// Non-nullable, so RepositoryGuid and UpdatedAt are always written, even at their default
        /// values.
        /// </summary>
        public Guid RepositoryGuid;
        public required string RepositoryName;
        public DateTime UpdatedAt;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsEncrypted;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UnityProjectId;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UnityProjectVersion;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Path;
    }
}
