/*
 * Repository kinds, serialized by Newtonsoft.Json as camel-case strings, for example
 * BuildArtifacts as "buildArtifacts".
 */
#nullable enable

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.CloudApi.Models.Responses
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum RepoType
    {
        Vcs,
        Workspace,
        BuildArtifacts,
        BuildCache,
        Assets,
        Project,
        UnityPipeline,
        All,
        Workbench,
    }
}
