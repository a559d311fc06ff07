/*
 * Describes the JSON body that names an organization by GenesisOrgId and may carry a default
 * project. When the project is given, its name, Unity project id and admin and read-write group
 * names are all marked required. Checks come from DataAnnotations attributes, plus RepositoryName
 * on the project name.
 */
using System;

using Newtonsoft.Json;

using WebAdmin.Attributes;

namespace WebAdmin.GalviLio.Models.Requests
{
    public class ConvertToUnityRequest
    {
        [JsonProperty("genesisOrgId")]
        [System.ComponentModel.DataAnnotations.Required]
        public string GenesisOrgId { get; set; }

        /// <summary>
        /// Has no Required attribute, so a body may omit defaultProject altogether.
        /// </summary>
        [JsonProperty("defaultProject")]
        public DefaultProjectInfo DefaultProject { get; set; }

        public class DefaultProjectInfo
        {
            [JsonProperty("projectName")]
            [System.ComponentModel.DataAnnotations.Required]
            [System.ComponentModel.DataAnnotations.MaxLength(255)]
            [RepositoryName]
            public string ProjectName { get; set; }

            /// <summary>
            /// Nullable so that a missing value stays null and fails Required; a plain Guid would
            /// default to Guid.Empty and pass.
            /// </summary>
            [JsonProperty("unityProjectId")]
            [System.ComponentModel.DataAnnotations.Required]
            public Guid? UnityProjectId { get; set; }

            [JsonProperty("defaultGroups")]
            [System.ComponentModel.DataAnnotations.Required]
            public DefaultGroupsInfo DefaultGroups { get; set; }
        }

        public class DefaultGroupsInfo
        {
            [JsonProperty("admin")]
            [System.ComponentModel.DataAnnotations.Required]
            public string Admin { get; set; }

            [JsonProperty("readWrite")]
            [System.ComponentModel.DataAnnotations.Required]
            public string ReadWrite { get; set; }
        }
    }
}
