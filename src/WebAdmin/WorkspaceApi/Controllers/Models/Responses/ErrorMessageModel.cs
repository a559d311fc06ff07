/*
 * Pairs a path with a text reason, serialized under the keys "path" and "reason".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ErrorMessageModel
    {
        public string Path;
        public string Reason;
    }
}
