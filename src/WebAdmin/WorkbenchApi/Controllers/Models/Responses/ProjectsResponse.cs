/*
 * Camel-cased response body wrapping ProjectModel entries under a "projects" key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ProjectsResponse
    {
        public List<ProjectModel> Projects { get; set; }
    }
}
