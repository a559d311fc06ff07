/*
 * Wraps a list of repositories under the JSON field "repositories".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WebAdmin.GalviLio.Models.Responses
{
    public class MigrationRepositoriesResponse
    {
        [JsonProperty("repositories")]
        public List<RepositoryResponse> Repositories { get; set; }
    }
}
