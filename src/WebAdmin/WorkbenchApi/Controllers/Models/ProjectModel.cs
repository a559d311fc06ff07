/*
 * Camel-cased JSON pair of a project's guid and name, as listed in ProjectsResponse.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ProjectModel
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
    }
}
