/*
 * Defines repository states that Newtonsoft.Json writes as camel-case strings, such as "active",
 * rather than as numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.CloudApi.Models.Responses
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum RepositoryStatus
    {
        Active,
        Moved,
        Deleted
    }
}
