/*
 * Wraps a workspace list with a Count and nullable Offset and Limit values, which carry no Ignore
 * setting.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkspacesResponse
    {
        public int? Offset { get; set; }
        public int? Limit { get; set; }
        public int Count { get; set; }
        public List<WorkspaceResponse> Workspaces { get; set; }
    }
}
