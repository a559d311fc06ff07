/*
 * Immutable lock rule shape serialized with camelCase names; optional members default to an empty
 * target branch and null lists, and the two attributed nullable members are left out of the JSON
 * when null.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public record LockRuleModel(
        string Name,
        string Rules,
        string TargetBranch = "",
        List<string> ExcludedBranches = null,
        List<string> DestinationBranches = null,
        [property: JsonConverter(typeof(StringEnumConverter)), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        RepositoryType? RepositoryType = null,
        [property: JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        bool? OverrideOrganizationRules = null);
}
