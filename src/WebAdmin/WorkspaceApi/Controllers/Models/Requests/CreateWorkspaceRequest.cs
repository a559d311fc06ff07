/*
 * Binds a workspace name, an optional nested connection given by name, server, repository and
 * branch names, and an optional project GUID.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CreateWorkspaceRequest
    {
        public string Name { get; set; }
        public CreateUvcsConnection UvcsConnection { get; set; }
        /// <summary>
        /// With Ignore, a null ProjectGuid is left out of serialized output and a JSON null is
        /// skipped on reading, so the property stays null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid? ProjectGuid { get; set; }

        public class CreateUvcsConnection
        {
            public string Name { get; set; }
            public string TargetServer { get; set; }
            public string TargetRepositoryName { get; set; }
            public string TargetBranchName { get; set; }
        }
    }
}
