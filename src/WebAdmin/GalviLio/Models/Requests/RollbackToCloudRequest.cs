/*
 * Carries the body for rolling a unity organization back to cloud. MigrationController uses
 * OrganizationName as the target cloud name and echoes Owner in its response.
 */
using Newtonsoft.Json;

using System;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.GalviLio.Models.Requests
{
    public class RollbackToCloudRequest
    {
        [Required]
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        [Required]
        [JsonProperty("owner")]
        public string Owner { get; set; }

        /// <summary>
        /// DefaultProject is optional, but when it is present its own members carry Required
        /// markers.
        /// </summary>
        [JsonProperty("defaultProject")]
        public DefaultProjectInfo DefaultProject { get; set; }

        public class DefaultProjectInfo
        {
            [JsonProperty("unityProjectId")]
            [Required]
            public Guid? UnityProjectId { get; set; }

            [JsonProperty("groupNames")]
            [Required]
            public GroupNamesInfo GroupNames { get; set; }
        }

        public class GroupNamesInfo
        {
            [JsonProperty("admin")]
            [Required]
            public string Admin { get; set; }

            [JsonProperty("readWrite")]
            [Required]
            public string ReadWrite { get; set; }
        }
    }
}
