/*
 * Camel-cased request body for creating a project; Guid is nullable, so a client may leave it out.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CreateProjectRequest
    {
        public string Name { get; set; }
        public Guid? Guid { get; set; }
    }
}
