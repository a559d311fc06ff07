/*
 * Carries the body for creating a repository: the name is required and checked by RepositoryName,
 * the owner is required, and the type is optional.
 */
using Newtonsoft.Json;

using WebAdmin.Attributes;

using System.ComponentModel.DataAnnotations;

namespace WebAdmin.GalviLio.Models.Requests
{
    public class CreateUnityVcsRepositoryRequest
    {
        [JsonProperty("name")]
        [Required]
        [RepositoryName]
        public required string Name { get; set; }

        [JsonProperty("owner")]
        [Required]
        public required string Owner { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
