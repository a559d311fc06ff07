/*
 * Which workspaces a search includes, serialized as the camelCase strings "onlyShared" or "all".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum FindWorkspacesIncludeType
    {
        OnlyShared,
        All
    }
}
