/*
 * Describes the JSON body for creating a project: a name of at most 255 characters checked by
 * RepositoryName, a required Unity project id and required group names.
 */
using System;

using Newtonsoft.Json;

using WebAdmin.Attributes;

namespace WebAdmin.GalviLio.Models.Requests
{
    public class CreateUnityProjectRequest
    {
        [JsonProperty("projectName")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(255)]
        [RepositoryName]
        public string ProjectName { get; set; }

        /// <summary>
        /// Nullable so that an absent id fails Required instead of becoming Guid.Empty.
        /// </summary>
        [JsonProperty("unityProjectId")]
        [System.ComponentModel.DataAnnotations.Required]
        public Guid? UnityProjectId { get; set; }

        [JsonProperty("groupNames")]
        [System.ComponentModel.DataAnnotations.Required]
        public GroupNameInfo GroupNames { get; set; }
    }
}
