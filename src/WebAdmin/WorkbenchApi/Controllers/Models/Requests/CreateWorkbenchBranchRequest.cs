/*
 * Camel-cased request body naming a new branch; Changeset is a nullable guid that the body may
 * omit.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CreateWorkbenchBranchRequest
    {
        public Guid? Changeset { get; set; }
        public string Name { get; set; }
    }
}
