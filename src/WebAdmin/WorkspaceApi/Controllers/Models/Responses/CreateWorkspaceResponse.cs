/*
 * Returns the created workspace's GUID as a single camel-cased "guid" key.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public record CreateWorkspaceResponse(Guid Guid);
}
