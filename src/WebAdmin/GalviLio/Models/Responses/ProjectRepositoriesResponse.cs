/*
 * Wraps the JSON "repositories" list of project repositories; callers must set the list.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace WebAdmin.GalviLio.Models.Responses
{
    public class ProjectRepositoriesResponse
    {
        [JsonProperty("repositories")]
        public required List<ProjectRepositoryResponse> Repositories { get; set; }
    }
}
